/*
 * Reads a workbook's styles part once, into lists of cell formats, fonts, fills and borders. It
 * then answers per-cell questions by following the cell's StyleIndex into cellXfs, and from there
 * into those lists by index. Apply writes only the properties that are actually set into the
 * caller's dictionary. NumFmtFor resolves a format id first against the workbook's own numFmts,
 * then against the built-in table.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Dorroza.NorraTo.Xlsx;

// styles.xml：单元格存的是 cellXfs 下标，读取时查字体 / 填充 / 边框 / 数字格式 / 对齐。
// 键名与 xlsx.edit 写入时（XlsxStyleWrite）一致。
public sealed class XlsxStyle
{
    // 内置数字格式（id < 164 且没写进 numFmts 的那些）。
    private static readonly Dictionary<uint, string> Builtin = new()
    {
        [1] = "0", [2] = "0.00", [3] = "#,##0", [4] = "#,##0.00", [9] = "0%", [10] = "0.00%",
        [11] = "0.00E+00", [12] = "# ?/?", [13] = "# ??/??", [14] = "yyyy-mm-dd", [15] = "d-mmm-yy",
        [16] = "d-mmm", [17] = "mmm-yy", [18] = "h:mm AM/PM", [19] = "h:mm:ss AM/PM", [20] = "h:mm",
        [21] = "h:mm:ss", [22] = "yyyy-mm-dd h:mm", [37] = "#,##0 ;(#,##0)", [38] = "#,##0 ;[Red](#,##0)",
        [39] = "#,##0.00;(#,##0.00)", [40] = "#,##0.00;[Red](#,##0.00)", [45] = "mm:ss", [46] = "[h]:mm:ss",
        [47] = "mmss.0", [48] = "##0.0E+0", [49] = "@",
    };

    private readonly Stylesheet? _sheet;
    private readonly List<CellFormat> _xfs;
    private readonly List<Font> _fonts;
    private readonly List<Fill> _fills;
    private readonly List<Border> _borders;

    /// <summary>
    /// A workbook without a styles part leaves every list empty, so every lookup below yields null
    /// and Apply adds nothing.
    /// </summary>
    public XlsxStyle(WorkbookPart wb)
    {
        _sheet = wb.WorkbookStylesPart?.Stylesheet;
        _xfs = _sheet?.CellFormats?.Elements<CellFormat>().ToList() ?? [];
        _fonts = _sheet?.Fonts?.Elements<Font>().ToList() ?? [];
        _fills = _sheet?.Fills?.Elements<Fill>().ToList() ?? [];
        _borders = _sheet?.Borders?.Elements<Border>().ToList() ?? [];
    }

    /// <summary>
    /// A cell without a StyleIndex uses format 0; an index past the end of cellXfs gives null.
    /// </summary>
    private CellFormat? Xf(Cell cell) => _xfs.ElementAtOrDefault((int)(cell.StyleIndex?.Value ?? 0));

    /// <summary>单元格的数字格式代码；General / 没有格式 → null。</summary>
    public string? NumFmtFor(Cell cell)
    {
        uint id = Xf(cell)?.NumberFormatId?.Value ?? 0;
        // Id 0 is the General format.
        if (id == 0) return null;
        var custom = _sheet?.NumberingFormats?.Elements<NumberingFormat>().FirstOrDefault(n => n.NumberFormatId?.Value == id);
        if (custom?.FormatCode?.Value is { } code) return code;
        // Ids found in neither place, such as 5, give null.
        return Builtin.GetValueOrDefault(id);
    }

    /// <summary>把单元格上设了的格式加进 fmt，只加设了的。</summary>
    public void Apply(Dictionary<string, object?> fmt, Cell cell)
    {
        var xf = Xf(cell);
        if (xf == null) return;
        uint fontId = xf.FontId?.Value ?? 0;
        // An out-of-range font id skips every font key. When a font is found, _fonts is non-empty,
        // so the default-font lookup at index 0 stays in range.
        if (_fonts.ElementAtOrDefault((int)fontId) is { } font)
        {
            // Size and face count only where they differ from the workbook's default font (id 0).
            var baseFont = _fonts[0];
            // A bold or italic element with no val counts as on; only an explicit false turns it
            // off.
            if (font.Bold != null && font.Bold.Val?.Value != false) fmt["bold"] = true;
            if (font.Italic != null && font.Italic.Val?.Value != false) fmt["italic"] = true;
            if (font.Underline != null && font.Underline.Val?.Value != UnderlineValues.None) fmt["underline"] = true;
            // For example, a default size of 11 and a cell font size of 14 give "14pt"; a cell at
            // 11 reports no size.
            if (font.FontSize?.Val?.Value is { } size && size != baseFont.FontSize?.Val?.Value) fmt["size"] = size + "pt";
            if (font.FontName?.Val?.Value is { } face && face != baseFont.FontName?.Val?.Value) fmt["font"] = face;
            if (Rgb(font.Color?.Rgb?.Value) is { } color) fmt["color"] = color;
        }
        // Only solid pattern fills are reported, using the foreground colour without its alpha
        // byte.
        if (_fills.ElementAtOrDefault((int)(xf.FillId?.Value ?? 0))?.PatternFill is { } pf
            && pf.PatternType?.Value == PatternValues.Solid && Rgb(pf.ForegroundColor?.Rgb?.Value) is { } shading)
            fmt["shading"] = shading;
        if (NumFmtFor(cell) is { } numFmt) fmt["numFmt"] = numFmt;
        // Border id 0 is skipped outright, and a border whose four sides all lack a style adds no
        // key.
        if ((xf.BorderId?.Value ?? 0) != 0 && _borders.ElementAtOrDefault((int)xf.BorderId!.Value) is { } border)
        {
            var sides = new Dictionary<string, object?>();
            void Side(string key, BorderPropertiesType? side)
            {
                if (side?.Style == null || side.Style.Value == BorderStyleValues.None) return;
                string style = side.Style.InnerText;
                // A thin side coloured FF000000 becomes "thin #000000"; without an RGB colour it
                // is just "thin".
                sides[key] = Rgb(side.Color?.Rgb?.Value) is { } c ? style + " #" + c : style;
            }
            Side("top", border.TopBorder);
            Side("bottom", border.BottomBorder);
            Side("left", border.LeftBorder);
            Side("right", border.RightBorder);
            if (sides.Count > 0) fmt["border"] = sides;
        }
        if (xf.Alignment is { } align)
        {
            // align and valign carry the raw schema values, such as "center".
            if (align.Horizontal != null) fmt["align"] = align.Horizontal.InnerText;
            if (align.Vertical != null) fmt["valign"] = align.Vertical.InnerText;
            if (align.WrapText?.Value == true) fmt["wrap"] = true;
        }
    }

    /// <summary>"FF336699" → "336699"；其余原样。</summary>
    private static string? Rgb(string? argb) =>
        string.IsNullOrEmpty(argb) ? null : argb.Length == 8 ? argb[2..] : argb;
}
