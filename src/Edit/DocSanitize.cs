using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Read;

namespace Dorroza.NorraTo.Edit;

/// <summary>
/// 编辑之后、校验之前把子元素排回 schema 要求的次序（pPr、tcPr、tbl、numbering），
/// 免得编辑本身追加在末尾的元素（克隆 pPr 后补的 w:tabs、tblGrid 在 tblPr 前、tcMar / noWrap 在 vAlign 后、
/// abstractNum 在 num 后）让校验失败。只重排，不增删；跑两次结果不变。
/// </summary>
public static class DocSanitize
{
    private static readonly Type[] ParagraphOrder =
    [
        typeof(ParagraphStyleId), typeof(KeepNext), typeof(KeepLines), typeof(PageBreakBefore), typeof(FrameProperties),
        typeof(WidowControl), typeof(NumberingProperties), typeof(SuppressLineNumbers), typeof(ParagraphBorders), typeof(Shading),
        typeof(Tabs), typeof(SuppressAutoHyphens), typeof(Kinsoku), typeof(WordWrap), typeof(OverflowPunctuation),
        typeof(TopLinePunctuation), typeof(AutoSpaceDE), typeof(AutoSpaceDN), typeof(BiDi), typeof(AdjustRightIndent),
        typeof(SnapToGrid), typeof(SpacingBetweenLines), typeof(Indentation), typeof(ContextualSpacing), typeof(MirrorIndents),
        typeof(SuppressOverlap), typeof(Justification), typeof(TextDirection), typeof(TextAlignment), typeof(TextBoxTightWrap),
        typeof(OutlineLevel), typeof(DivId), typeof(ConditionalFormatStyle), typeof(ParagraphMarkRunProperties),
        typeof(SectionProperties), typeof(ParagraphPropertiesChange),
    ];

    private static readonly Type[] CellOrder =
    [
        typeof(ConditionalFormatStyle), typeof(TableCellWidth), typeof(GridSpan), typeof(HorizontalMerge), typeof(VerticalMerge),
        typeof(TableCellBorders), typeof(Shading), typeof(NoWrap), typeof(TableCellMargin), typeof(TextDirection),
        typeof(TableCellFitText), typeof(TableCellVerticalAlignment), typeof(HideMark), typeof(CellInsertion),
        typeof(CellDeletion), typeof(CellMerge), typeof(TableCellPropertiesChange),
    ];

    private static readonly Type[] TableOrder = [typeof(TableProperties), typeof(TableGrid)];

    private static readonly Type[] NumberingOrder =
        [typeof(NumberingPictureBullet), typeof(AbstractNum), typeof(NumberingInstance), typeof(NumberingIdMacAtCleanup)];

    public static void Normalize(WordprocessingDocument doc)
    {
        if (doc.MainDocumentPart is not { } main) return;
        foreach (OpenXmlElement root in DocRoots.AllRoots(main))
        {
            foreach (var pPr in root.Descendants<ParagraphProperties>().ToList()) Reorder(pPr, ParagraphOrder);
            foreach (var tcPr in root.Descendants<TableCellProperties>().ToList()) Reorder(tcPr, CellOrder);
            foreach (var table in root.Descendants<Table>().ToList()) Reorder(table, TableOrder);
        }
        if (main.NumberingDefinitionsPart?.Numbering is { } numbering) Reorder(numbering, NumberingOrder);
    }

    /// <summary>
    /// Stable sort of the children by their place in <paramref name="order"/>; children of other
    /// kinds keep their relative order after the listed ones.
    /// </summary>
    private static void Reorder(OpenXmlElement parent, Type[] order)
    {
        var children = parent.ChildElements.ToList();
        int Rank(OpenXmlElement e) { int i = Array.IndexOf(order, e.GetType()); return i < 0 ? order.Length : i; }
        var sorted = children.OrderBy(Rank).ToList();
        if (sorted.SequenceEqual(children)) return;
        parent.RemoveAllChildren();
        foreach (OpenXmlElement child in sorted) parent.AppendChild(child);
    }
}
