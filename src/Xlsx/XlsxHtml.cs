/*
 * Builds HTML previews of an .xlsx workbook: a full document per sheet, an all-sheets overview, or
 * a bare row fragment for paging. Render and RenderAll open the package read-only, load the shared
 * strings and styles once, and pass them to RenderSheet, which appends to a shared StringBuilder.
 * RenderSheet streams a worksheet in a single pass, keeps only the rows inside the requested
 * window, then lays out a dense grid in which missing rows and cells become empty cells and merges
 * become rowspan/colspan. Cell text comes from CellText and inline styling from CellCss, and all
 * text is HTML-encoded.
 */
using System.Net;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Dorroza.NorraTo.Xlsx;

/// <summary>Worksheet → HTML preview (true grid: real row gaps, merged-cell spans).</summary>
public static class XlsxHtml
{
    // Demand-loaded window: a 100k-row sheet stays a screen of HTML, never a multi-MB string.
    public const int DefaultRowLimit = 200;

    /// <summary>
    /// Shared prelude for every full document, including the cite-target rules that paint the
    /// highlighted row or cell. Fragment output leaves it out because the host page is expected to
    /// have it already.
    /// </summary>
    internal const string Head = """
                                 <!doctype html><html><head><meta charset="utf-8"><style>
                                 body{font:13px/1.4 -apple-system,"PingFang SC",sans-serif;margin:16px;color:#1c1917}
                                 h3{margin:18px 0 6px;font-size:14px}
                                 table{border-collapse:collapse;margin-bottom:8px}
                                 td,th{border:1px solid #d6d3d1;padding:3px 7px;vertical-align:middle;white-space:nowrap;min-width:28px;height:21px;max-width:320px;overflow:hidden;text-overflow:ellipsis}
                                 th{background:#f5f5f4;color:#78716c;font-weight:600;text-align:center}
                                 tr.cite-target td{background:#fef9c3;box-shadow:inset 2px 0 0 #eab308}
                                 td.cite-target{background:#fef9c3;box-shadow:inset 0 0 0 2px #eab308}
                                 </style></head><body>
                                 """;

    /// <summary>
    /// Lists sheet names in workbook order and substitutes an empty string for a nameless sheet, so
    /// the list positions stay aligned with the Sheet elements.
    /// </summary>
    public static List<string> SheetNames(string path)
    {
        using SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false);
        return doc.WorkbookPart!.Workbook.Sheets?.Elements<Sheet>().Select(s => s.Name?.Value ?? "").ToList() ?? [];
    }

    /// <summary>Render one demand-loaded window of one sheet. With <c>fragment</c> only the
    /// table rows are emitted; otherwise a full HTML document. Rows outside the window are
    /// never bound to elements. Returns (html, total, first, last).</summary>
    public static (string Html, int Total, int First, int Last) Render(
        string path, string? sheetName = null, string? highlightSheet = null,
        int highlightRow = 0, int highlightRowEnd = 0, int highlightCol = 0, int highlightColEnd = 0,
        int rowStart = 0, int rowLimit = 0, bool fragment = false)
    {
        using SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false);
        var wbp = doc.WorkbookPart!;
        // The shared-string table and the style resolver are loaded once per call and reused for
        // every cell in the window.
        var sst = XlsxSst.Load(wbp);
        var style = new XlsxStyle(wbp);
        var sheets = wbp.Workbook.Sheets?.Elements<Sheet>().ToList() ?? [];
        // Matches the sheet name case-insensitively and falls back to the first sheet when the
        // name is null or not found.
        Sheet? sheet = sheetName is null ? null
            : sheets.FirstOrDefault(s => string.Equals(s.Name?.Value, sheetName, StringComparison.OrdinalIgnoreCase));
        sheet ??= sheets.FirstOrDefault();
        var id = sheet?.Id?.Value;
        // A sheet with no id, or whose part is not a worksheet (for example a chartsheet), yields
        // an empty result with counts of 0, 0, 0.
        if (id is null || wbp.GetPartById(id) is not WorksheetPart wp)
            return (fragment ? "" : Head + "</body></html>", 0, 0, 0);
        // Highlight coordinates apply only when the rendered sheet is the highlight sheet.
        // Otherwise they are zeroed, and a zero highlightRow switches off all highlighting in
        // RenderSheet.
        bool isHighlightSheet = string.Equals(sheet!.Name?.Value ?? "", highlightSheet,
                                              StringComparison.OrdinalIgnoreCase);
        int hr  = isHighlightSheet ? highlightRow    : 0;
        int hre = isHighlightSheet ? highlightRowEnd : 0;
        int hc  = isHighlightSheet ? highlightCol    : 0;
        int hce = isHighlightSheet ? highlightColEnd : 0;
        var sb = new StringBuilder();
        if (!fragment) sb.Append(Head);
        // A rowLimit of zero or less falls back to DefaultRowLimit. A rowStart of zero or less
        // lets RenderSheet centre the window on the highlight row.
        var (total, first, last) =
            RenderSheet(sb, wp, sst, style, hr, hre, hc, hce, rowStart,
                        rowLimit > 0 ? rowLimit : DefaultRowLimit, fragment, true);
        if (!fragment) sb.Append("</body></html>");
        return (sb.ToString(), total, first, last);
    }

    /// <summary>Grid preview of every sheet, each rendered as a windowed table.</summary>
    public static string RenderAll(string path)
    {
        using SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false);
        var wbp = doc.WorkbookPart!;
        var sst = XlsxSst.Load(wbp);
        var style = new XlsxStyle(wbp);
        var sb = new StringBuilder();
        sb.Append(Head);
        foreach (var sheet in wbp.Workbook.Sheets?.Elements<Sheet>() ?? [])
        {
            var id = sheet.Id?.Value;
            // Sheets that do not resolve to a worksheet part are skipped silently, with no
            // heading.
            if (id is null || wbp.GetPartById(id) is not WorksheetPart wp) continue;
            sb.Append("<h3>").Append(WebUtility.HtmlEncode(sheet.Name?.Value ?? "")).Append("</h3>");
            var (total, _, last) =
                RenderSheet(sb, wp, sst, style, 0, 0, 0, 0, 1, DefaultRowLimit, false, gridId: false);
            // When the sheet has more rows than were shown, a grey note follows the table giving
            // the shown and total row counts.
            if (last < total)
                sb.Append("<p style=\"color:#a8a29e\">仅显示前 ").Append(last).Append(" 行（共 ").Append(total).Append(" 行）</p>");
        }
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>One worksheet → windowed grid table. A fresh <see cref="OpenXmlReader"/>
    /// streams the part once and binds only rows inside the window, while collecting all
    /// merges and the total row count (the larger of the last row seen and the
    /// <c>&lt;dimension&gt;</c> end). Rendering happens after the pass. Gaps render as empty
    /// rows; cells covered by a merge span are skipped. Returns (total, first, last).</summary>
    private static (int Total, int First, int Last) RenderSheet(
        StringBuilder sb, WorksheetPart wp, XlsxSst sst, XlsxStyle style,
        int highlightRow, int highlightRowEnd,
        int highlightCol, int highlightColEnd, int rowStart, int rowLimit, bool fragment,
        bool gridId = true)
    {
        // When no start row is given, the window is centred on the highlight row. For example,
        // highlightRow 500 with rowLimit 200 gives rowStart 400 and endTarget 599. With no
        // highlight the window starts at row 1.
        if (rowStart <= 0)
            rowStart = highlightRow > 0 ? Math.Max(1, highlightRow - rowLimit / 2) : 1;
        int endTarget = rowStart + rowLimit - 1;
        string? dim = null;
        // Holds only the cells of rows inside the window, keyed by A1 reference. References are
        // case-insensitive, so a lowercase reference still matches a generated uppercase one.
        var cells = new Dictionary<string, Cell>(StringComparer.OrdinalIgnoreCase);
        // Maps each windowed row to its lowest column that has a cell. It is used only to decide
        // whether a citation covers whole rows.
        var colMin = new Dictionary<int, int>();
        var merges = new List<(int R1, int C1, int R2, int C2)>();
        // curRow tracks the last row index seen, so a following row without an r attribute can
        // take curRow + 1.
        int maxRow = 0, maxCol = 0, curRow = 0;
        using (var reader = OpenXmlReader.Create(wp))
        {
            while (reader.Read())
            {
                // End elements are skipped, so each element is examined once, on its start.
                if (!reader.IsStartElement) continue;
                if (reader.ElementType == typeof(SheetDimension))
                    dim = ((SheetDimension)reader.LoadCurrentElement()!).Reference?.Value;
                else if (reader.ElementType == typeof(MergeCells))
                    foreach (var mc in ((MergeCells)reader.LoadCurrentElement()!).Elements<MergeCell>())
                    {
                        // Only two-part ranges such as "B2:D4" are recorded. A reference without a
                        // colon produces no merge.
                        var x = (mc.Reference?.Value ?? "").Split(':');
                        if (x.Length == 2)
                        {
                            var (r1, c1) = XlsxAddr.Parse(x[0]);
                            var (r2, c2) = XlsxAddr.Parse(x[1]);
                            merges.Add((r1, c1, r2, c2));
                        }
                    }
                else if (reader.ElementType == typeof(Row))
                {
                    // No r attr falls back to counter+1 (spec default).
                    int ri = int.TryParse(reader.Attributes.FirstOrDefault(a => a.LocalName == "r").Value, out int r)
                        ? r : curRow + 1;
                    // The row number is recorded before the window check, so maxRow and the
                    // fallback numbering still count rows that are never loaded.
                    curRow = ri;
                    maxRow = Math.Max(maxRow, ri);
                    // Rows outside the window are never loaded into DOM objects, which keeps
                    // memory bounded on large sheets.
                    if (ri < rowStart || ri > endTarget) continue;
                    var row = (Row)reader.LoadCurrentElement()!;
                    foreach (var c in row.Elements<Cell>())
                    {
                        var cellRef = c.CellReference?.Value;
                        if (cellRef is null) continue;
                        // A later cell with the same reference replaces an earlier one.
                        cells[cellRef] = c;
                        var (cellRow, col) = XlsxAddr.Parse(cellRef);
                        maxCol = Math.Max(maxCol, col);
                        // Keeps the minimum column per row. For example, cells B10 and D10 leave
                        // colMin[10] = 2.
                        colMin[cellRow] = colMin.TryGetValue(cellRow, out int m) ? Math.Min(m, col) : col;
                    }
                }
            }
        }
        int total = maxRow, cols = maxCol;
        if (dim is not null)
        {
            // dimension widens the bounds when present (covers trailing styled-empty cells)
            var x = dim.Split(':');
            // The last part of the dimension (the end cell, or the only cell when there is no
            // colon) can only widen the row and column counts.
            var (er, ec) = XlsxAddr.Parse(x[^1]);
            total = Math.Max(total, er);
            cols = Math.Max(cols, ec);
        }
        // A sheet with no rows and no dimension is treated as empty. The empty-sheet note is left
        // out in fragment mode.
        if (total == 0)
        {
            if (!fragment) sb.Append("<p style=\"color:#a8a29e\">（空表）</p>");
            return (0, 0, 0);
        }
        // The window is clipped to the sheet. A window of 400–599 on a 450-row sheet renders rows
        // 400–450.
        int last = Math.Min(endTarget, total);

        // span-anchor cells: (r,c) → (rowSpan, colSpan); covered members: render nothing
        var anchors = new Dictionary<string, (int RowSpan, int ColSpan)>(StringComparer.OrdinalIgnoreCase);
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (r1, c1, r2, c2) in merges)
        {
            // Merges entirely outside the window are ignored. Merges that cross the window edge
            // are clipped to it.
            if (r2 < rowStart || r1 > last) continue;
            int rr1 = Math.Max(r1, rowStart), rr2 = Math.Min(r2, last);
            // The anchor moves to the first visible row. For example, merge A3:C7 in a window
            // starting at row 5 anchors at A5 with rowspan 3 and colspan 3, and B5, C5 and A6–C7
            // are marked covered.
            anchors[XlsxAddr.ColName(c1) + rr1] = (rr2 - rr1 + 1, c2 - c1 + 1);
            for (int rr = rr1; rr <= rr2; rr++)
                for (int cc = c1; cc <= c2; cc++)
                    if (rr != rr1 || cc != c1) covered.Add(XlsxAddr.ColName(cc) + rr);
        }

        // An end row or column earlier than its start collapses to the start, making the range a
        // single row or column.
        int hrEnd = highlightRowEnd >= highlightRow ? highlightRowEnd : highlightRow;
        int hcEnd = highlightColEnd >= highlightCol ? highlightColEnd : highlightCol;
        // Column filter: highlight whole rows when cols are unset or the column range matches
        // the first recorded column of the start (and end) row; otherwise highlight only the
        // cells inside the column range.
        bool colHl = highlightCol <= 0
                     || (colMin.TryGetValue(highlightRow, out int hrCol) && hrCol == highlightCol
                         && (highlightColEnd <= 0
                             || (colMin.TryGetValue(hrEnd, out int tgtCol) && tgtCol == highlightColEnd)));
        // Ensures that only the first highlighted cell receives the cite-target id. Later cells
        // get just the class.
        bool colHlDone = false;
        if (!fragment) sb.Append(gridId ? "<table id=\"grid\">" : "<table>");
        // Every row from rowStart to last is emitted, including rows absent from the file, so gaps
        // stay visible as empty rows.
        for (int r = rowStart; r <= last; r++)
        {
            bool hl = highlightRow > 0 && r >= highlightRow && r <= hrEnd;
            // In whole-row mode the first highlighted row carries the cite-target id, giving the
            // page a single scroll target.
            if (colHl && hl) sb.Append(r == highlightRow ? "<tr id=\"cite-target\" class=\"cite-target\">" : "<tr class=\"cite-target\">");
            else sb.Append("<tr>");
            for (int col = 1; col <= cols; col++)
            {
                var addr = XlsxAddr.ColName(col) + r;
                // Cells hidden under a merge emit no td at all, because the anchor's span already
                // takes up their space.
                if (covered.Contains(addr)) continue;
                var (rs, cs) = anchors.GetValueOrDefault(addr, (1, 1));
                sb.Append("<td");
                // In per-cell mode, only cells inside both the highlighted row range and the
                // column range from highlightCol to hcEnd are marked.
                if (!colHl && hl && col >= highlightCol && col <= hcEnd) { sb.Append(colHlDone ? " class=\"cite-target\"" : " id=\"cite-target\" class=\"cite-target\""); colHlDone = true; }
                if (rs > 1) sb.Append(" rowspan=\"").Append(rs).Append('"');
                if (cs > 1) sb.Append(" colspan=\"").Append(cs).Append('"');
                // Positions with no stored cell render as empty td elements with no style.
                if (cells.TryGetValue(addr, out var cell))
                {
                    var css = CellCss(style, cell);
                    if (css.Length > 0) sb.Append(" style=\"").Append(css).Append('"');
                    sb.Append('>').Append(WebUtility.HtmlEncode(CellText(cell, sst)));
                }
                else sb.Append('>');
                sb.Append("</td>");
            }
            sb.Append("</tr>");
        }
        if (!fragment) sb.Append("</table>");
        return (total, rowStart, last);
    }

    /// <summary>
    /// Resolve a cell's formatting to an inline CSS declaration string.
    /// </summary>
    private static string CellCss(XlsxStyle style, Cell cell)
    {
        var props = new Dictionary<string, object?>();
        // XlsxStyle.Apply fills the property bag from the cell's formatting. Each key present adds
        // one CSS declaration, in this fixed order.
        style.Apply(props, cell);
        var sb = new StringBuilder();
        if (props.TryGetValue("bold", out _)) sb.Append("font-weight:bold;");
        if (props.TryGetValue("italic", out _)) sb.Append("font-style:italic;");
        // The color and shading values are appended after "#", so they are expected to be bare hex
        // digits.
        if (props.TryGetValue("color", out var color)) sb.Append("color:#").Append(color).Append(';');
        if (props.TryGetValue("shading", out var shade)) sb.Append("background:#").Append(shade).Append(';');
        if (props.TryGetValue("size", out var size)) sb.Append("font-size:").Append(size).Append(';');
        if (props.TryGetValue("align", out var align)) sb.Append("text-align:").Append(align).Append(';');
        return sb.ToString();
    }

    /// <summary>
    /// Converts a cell's stored value to display text without applying number formats. Numbers and
    /// dates therefore appear as their raw stored strings.
    /// </summary>
    private static string CellText(Cell c, XlsxSst sst)
    {
        var raw = c.CellValue?.InnerText;
        switch (c.DataType?.Value)
        {
            case var t when t == CellValues.SharedString:
                // A shared-string index that is not a valid number, or that yields no string,
                // produces an empty cell.
                return int.TryParse(raw, out int i) ? sst.Get(i) ?? "" : "";
            case var t when t == CellValues.InlineString:
                return c.InlineString?.InnerText ?? "";
            case var t when t == CellValues.Boolean:
                // Boolean cells store "1" or "0", and any value other than "1" renders as FALSE.
                return raw == "1" ? "TRUE" : "FALSE";
            default:
                return raw ?? "";
        }
    }
}
