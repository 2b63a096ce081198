/*
 * Builds a catalog of built-in Word style definitions and adds any missing ones to a document's
 * styles part on demand. Ensure looks up a spec and returns an existing style with the same id
 * untouched. Otherwise it creates the style from the spec's Build delegate and appends it.
 * Paragraph styles are based on Normal, so Normal is ensured before them. EnsureAll adds document
 * defaults and then every catalog entry. The formatting helpers write into a style's run,
 * paragraph or table property blocks, create each block lazily, and convert points into Word's
 * units.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Edit;

/// <summary>내장 스타일 카탈로그. 본문/제목/목차/인용/목록/머리글·바닥글/각주/표 스타일.</summary>
public static class BuiltinStyles
{
    /// <summary>
    /// Id is the style id written into the document and Name its display name; a null Kind means a
    /// paragraph style.
    /// </summary>
    public sealed record Spec(string Id, string Name, Action<Style> Build, StyleValues? Kind = null);

    /// <summary>
    /// Keys are lowercased ids, so lookups ignore case: "heading1" and "HEADING1" both find the
    /// Heading1 spec.
    /// </summary>
    static readonly Dictionary<string, Spec> Catalog = BuildCatalog();

    /// <summary>
    /// styleId must be non-null, because ToLowerInvariant is called on it.
    /// </summary>
    public static bool Has(string styleId) => Catalog.ContainsKey(styleId.ToLowerInvariant());

    /// <summary>기존이면 유지, 없으면 생성.</summary>
    public static Style? Ensure(WordprocessingDocument doc, string styleId)
    {
        // An id not in the catalog returns null and leaves the document unchanged.
        if (!Catalog.TryGetValue(styleId.ToLowerInvariant(), out var spec)) return null;

        var stylesPart = StylesPart(doc);
        // The match uses spec.Id in its catalog casing, not the caller's string. A style already
        // present is returned as is, even if its formatting differs from the catalog.
        var existing = stylesPart.Elements<Style>().FirstOrDefault(s => s.StyleId?.Value == spec.Id);
        if (existing is not null) return existing;

        var kind = spec.Kind ?? StyleValues.Paragraph;
        // The recursive call adds Normal before any paragraph style that depends on it, so the
        // BasedOn set in NewStyle names a style already in the part. Character and table styles
        // skip this step.
        if (spec.Id != "Normal" && kind == StyleValues.Paragraph) Ensure(doc, "Normal");

        var s = NewStyle(spec);
        stylesPart.Append(s);
        return s;
    }

    public static void EnsureAll(WordprocessingDocument doc)
    {
        EnsureDocDefaults(doc);
        Ensure(doc, "Normal");
        // Normal was added just above, so its turn in this loop returns early; already-present
        // styles are skipped the same way.
        foreach (var k in Catalog.Keys) Ensure(doc, k);
    }

    static void EnsureDocDefaults(WordprocessingDocument doc)
    {
        var sp = StylesPart(doc);
        // A DocDefaults element that already exists is kept as it is.
        if (sp.Elements<DocDefaults>().Any()) return;
        // Prepended so the defaults precede the style entries; size 21 is in half-points, i.e.
        // 10.5 pt.
        sp.PrependChild(new DocDefaults(new RunPropertiesDefault(new RunPropertiesBaseStyle(
            new RunFonts { Ascii = "Times New Roman", HighAnsi = "Times New Roman", EastAsia = "KaiTi" },
            new FontSize { Val = "21" }, new FontSizeComplexScript { Val = "21" }))));
    }

    static Styles StylesPart(WordprocessingDocument doc)
    {
        // A document without a styles part gets a new one; MainDocumentPart must exist.
        var part = doc.MainDocumentPart!.StyleDefinitionsPart
                   ?? doc.MainDocumentPart.AddNewPart<StyleDefinitionsPart>();
        part.Styles ??= new Styles();
        return part.Styles;
    }

    static Style NewStyle(Spec spec)
    {
        var kind = spec.Kind ?? StyleValues.Paragraph;
        // CustomStyle false marks the entry as a built-in style rather than a user-defined one.
        var s = new Style { Type = kind, StyleId = spec.Id, CustomStyle = false };
        s.Append(new StyleName { Val = spec.Name });
        if (kind == StyleValues.Paragraph && spec.Id != "Normal")
            s.Append(new BasedOn { Val = "Normal" });
        // Build runs after the name and BasedOn are appended, so the property blocks it creates
        // come after them.
        spec.Build(s);
        return s;
    }

    // === 서식 컴포넌트 ===
    static StyleRunProperties RPr(Style s) => s.StyleRunProperties ??= new StyleRunProperties();
    static StyleParagraphProperties PPr(Style s) => s.StyleParagraphProperties ??= new StyleParagraphProperties();

    /// <summary>
    /// Assigns a new RunFonts, so any other font slots set earlier on this style are dropped.
    /// </summary>
    static void EastAsia(Style s, string font) => RPr(s).RunFonts = new RunFonts { EastAsia = font };
    /// <summary>
    /// Word stores sizes in half-points: 12 pt becomes "24" and 10.5 pt "21"; the int cast
    /// truncates, so 10.3 pt gives "20".
    /// </summary>
    static void Size(Style s, double pt) => RPr(s).FontSize = new FontSize { Val = ((int)(pt * 2)).ToString() };
    static void Bold(Style s) => RPr(s).Bold = new Bold();
    static void Underline(Style s) => RPr(s).Underline = new Underline { Val = UnderlineValues.Single };
    static void Italic(Style s) => RPr(s).Italic = new Italic();
    static void Color(Style s, string hex) => RPr(s).Color = new Color { Val = hex };

    static void Align(Style s, JustificationValues v)
        => PPr(s).Justification = new Justification { Val = v };

    static void Outline(Style s, int lvl) => PPr(s).OutlineLevel = new OutlineLevel { Val = lvl };

    /// <summary>twips(1200 = 60pt)</summary>
    static void Spacing(Style s, int beforePt, int afterPt) => PPr(s).SpacingBetweenLines =
        new SpacingBetweenLines { Before = (beforePt * 20).ToString(), After = (afterPt * 20).ToString() };

    /// <summary>
    /// Points times 20 gives twips: FirstLine(s, 24) writes "480".
    /// </summary>
    static void FirstLine(Style s, int pt)
    {
        var p = PPr(s);
        (p.Indentation ??= new Indentation()).FirstLine = (pt * 20).ToString();
    }

    static void LeftRight(Style s, int leftPt, int rightPt)
    {
        var p = PPr(s);
        // The Indentation element is shared with FirstLine and TocStyle, so calling several of
        // them keeps each one's values.
        var ind = p.Indentation ??= new Indentation();
        ind.Left = (leftPt * 20).ToString();
        ind.Right = (rightPt * 20).ToString();
    }

    static Dictionary<string, Spec> BuildCatalog()
    {
        // Ids must stay unique after lowercasing, or ToDictionary below throws.
        var specs = new List<Spec>
        {
            // Normal → 본문 바닥(pt12, 양쪽맞춤, sa6, 첫줄2char).
            new("Normal","Normal",s=>{EastAsia(s,"KaiTi");Size(s,12);Align(s,JustificationValues.Both);Spacing(s,0,6);FirstLine(s,24);}),
            new("Title","Title",s=>{EastAsia(s,"KaiTi");Size(s,12);Bold(s);Align(s,JustificationValues.Center);Spacing(s,12,12);FirstLine(s,0);}),
            new("Subtitle","Subtitle",s=>{EastAsia(s,"KaiTi");Size(s,12);Color(s,"595959");Align(s,JustificationValues.Center);Spacing(s,6,18);FirstLine(s,0);}),
            new("Heading1","heading 1",s=>{HeadingStyle(s,0);Bold(s);}),
            new("Heading2","heading 2",s=>{HeadingStyle(s,1);Underline(s);}),
            new("Heading3","heading 3",s=>HeadingStyle(s,2)),
            new("Heading4","heading 4",s=>HeadingStyle(s,3)),
            new("Heading5","heading 5",s=>HeadingStyle(s,4)),
            new("Heading6","heading 6",s=>HeadingStyle(s,5)),
            new("TOC1","toc 1",s=>TocStyle(s,0)),
            new("TOC2","toc 2",s=>TocStyle(s,1)),
            new("TOC3","toc 3",s=>TocStyle(s,2)),
            new("Quote","Quote",s=>{EastAsia(s,"FangSong");Size(s,11);Italic(s);Color(s,"595959");
                // 24 pt on each side gives 480 twips left and right; the border Size of 18 is in
                // eighths of a point (2.25 pt) and Space is in points.
                FirstLine(s,0);LeftRight(s,24,24);Spacing(s,6,6);
                var p=PPr(s);
                p.ParagraphBorders=new ParagraphBorders(new LeftBorder{Val=BorderValues.Single,Size=18,Color="B7B7B7",Space=8});
            }),
            new("ListNumber","List Number",s=>{FirstLine(s,0);var p=PPr(s);var ind=p.Indentation??=new Indentation();
                // Raw twip strings: a 480 left indent with a 480 hanging indent.
                ind.Left="480";ind.Hanging="480"; Spacing(s,0,3);}),
            new("ListBullet","List Bullet",s=>{FirstLine(s,0);var p=PPr(s);var ind=p.Indentation??=new Indentation();
                ind.Left="480";ind.Hanging="240"; Spacing(s,0,3);}),
            new("Header","header",s=>{Size(s,9);Align(s,JustificationValues.Right);FirstLine(s,0);Spacing(s,0,0);}),
            new("Footer","footer",s=>{Size(s,9);Align(s,JustificationValues.Center);FirstLine(s,0);Spacing(s,0,0);}),
            // === 글자 스타일(하이퍼링크·각주 참조)과 각주 텍스트 ===
            new("Hyperlink", "Hyperlink",
                s => { RPr(s).Color = new Color { Val = "0563C1" };
                       // Character styles get no BasedOn, and Ensure does not add Normal for them.
                       RPr(s).Underline = new Underline { Val = UnderlineValues.Single }; },
                StyleValues.Character),
            new("FootnoteReference", "footnote reference",
                s => RPr(s).VerticalTextAlignment = new VerticalTextAlignment
                    { Val = VerticalPositionValues.Superscript }, StyleValues.Character),
            new("FootnoteText", "footnote text",
                s => { Size(s, 9); FirstLine(s, 0); Spacing(s, 0, 0); }),
            // === 표 스타일 ===
            new("TableGrid", "Table Grid", s => { TblPr(s).TableBorders = FullBorders();
                // TableGrid shades and bolds the header row, while TableKv below does the same for
                // the first column, the key side of a key-value table.
                s.Append(BandStylePr(TableStyleOverrideValues.FirstRow)); },
                StyleValues.Table),
            new("TableKv", "Table Kv", s => { TblPr(s).TableBorders = FullBorders();
                s.Append(BandStylePr(TableStyleOverrideValues.FirstColumn)); },
                StyleValues.Table),
            new("TablePlain", "Table Plain", s => TblPr(s).TableBorders = new TableBorders(
                new TopBorder { Val = BorderValues.None },
                new LeftBorder { Val = BorderValues.None },
                new BottomBorder { Val = BorderValues.None },
                new RightBorder { Val = BorderValues.None },
                new InsideHorizontalBorder { Val = BorderValues.None },
                new InsideVerticalBorder { Val = BorderValues.None }),
                StyleValues.Table),
        };
        // Keyed by lowercased id to match the lookups in Has and Ensure.
        return specs.ToDictionary(x => x.Id.ToLowerInvariant());
    }

    /// <summary>
    /// Creates the table-property block on first use, like RPr and PPr.
    /// </summary>
    static StyleTableProperties TblPr(Style s) => s.StyleTableProperties ??= new StyleTableProperties();

    /// <summary>실선: top/left/bottom/right + 내부 h/v 전부.</summary>
    static TableBorders FullBorders() => new(
        new TopBorder { Val = BorderValues.Single, Size = 4, Color = "auto" },
        new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "auto" },
        new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "auto" },
        new RightBorder { Val = BorderValues.Single, Size = 4, Color = "auto" },
        new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "auto" },
        new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "auto" });

    /// <summary>FirstRow/FirstColumn 조건부 셀 음영(볼드+회색 `D9D9D9`) — 키·값 표 헤더에 표시.</summary>
    static TableStyleProperties BandStylePr(TableStyleOverrideValues type) => new(
        new RunPropertiesBaseStyle(new Bold()),
        new TableStyleConditionalFormattingTableCellProperties(
            new Shading { Val = ShadingPatternValues.Clear, Fill = "D9D9D9" }))
    { Type = type };

    /// <summary>
    /// The outline level is zero-based: Heading1 passes 0 and Heading6 passes 5. Every heading uses
    /// the same 12 pt size; only Heading1 adds bold and Heading2 underline.
    /// </summary>
    static void HeadingStyle(Style s, int outlineLvl)
    {
        EastAsia(s, "KaiTi"); Size(s, 12);
        Align(s, JustificationValues.Left);
        FirstLine(s, 0); Outline(s, outlineLvl);
        Spacing(s, 12, 6);
        // KeepNext keeps a heading on the same page as the paragraph after it.
        PPr(s).KeepNext = new KeepNext();
    }

    static void TocStyle(Style s, int level)
    {
        Align(s, JustificationValues.Left);
        FirstLine(s, 0);
        var p = PPr(s);
        var ind = p.Indentation ??= new Indentation();
        // Each level adds 240 twips (12 pt): TOC1 gets 0, TOC3 gets 480.
        ind.Left = (level * 240).ToString();
        // The right-aligned dot-leader tab set next is placed at EditApply.BodyWidthTwips, so
        // entry text is followed by dots out to that position.
        Spacing(s, 0, 0);
        p.Tabs = new Tabs(new TabStop { Val = TabStopValues.Right, Leader = TabStopLeaderCharValues.Dot,
                                         Position = EditApply.BodyWidthTwips });
    }
}
