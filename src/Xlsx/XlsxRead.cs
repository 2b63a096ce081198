/*
 * Streams a workbook read-only and turns its cells into DocNode trees. The result is one sheet
 * node per picked sheet, holding cell nodes unless outline mode wants only sheet metadata; stats
 * mode instead returns a single workbook node with totals. A selector picks one sheet by
 * case-insensitive name and can add a rectangle, and find mode keeps only rows where some cell's
 * text contains the search string. Plain and annotated reads share a cell and byte budget across
 * the picked sheets, and a cut sheet carries a selector hint for the next chunk. Merge ranges are
 * attached afterwards to the cell at each range's top-left corner.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Dorroza.NorraTo.Model;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.Xlsx;

public static class XlsxRead
{
    /// <summary>
    /// Cap on cell nodes across the whole read, applied only outside outline, stats and find modes.
    /// </summary>
    private const int TotalCellCap = 5000;
    /// <summary>
    /// Floor for one sheet's even share of the remaining cells; the share is still capped by what
    /// remains in total.
    /// </summary>
    private const int PerSheetMin = 200;
    /// <summary>
    /// Estimated output bytes for the whole read; find mode also stops emitting hit rows once this
    /// is reached.
    /// </summary>
    private const int TotalBudgetBytes = 131072;
    private const int PerSheetByteMin = 8192;
    /// <summary>
    /// Hit rows emitted per read in find mode; hits beyond this are still counted in matches.
    /// </summary>
    private const int MaxFindRows = 200;
    /// <summary>
    /// Longer display text is cut to this length and gets an ellipsis appended.
    /// </summary>
    private const int MaxCellTextLen = 2000;

    /// <summary>
    /// Mode is compared against "annotated", "outline" and "stats"; any other value gives plain
    /// cells. The selector is a sheet name, optionally followed by "!" and a cell or range.
    /// </summary>
    public static DocReadResult Read(string path, string selector, string mode, string? find = null)
    {
        // The package is opened read-only and disposed when Read returns, so every part must be
        // read inside this method.
        using var sd = SpreadsheetDocument.Open(path, false);
        var wb = sd.WorkbookPart ?? throw new RpcException(-32603, "workbook 缺失");
        var sst = XlsxSst.Load(wb);
        var sheets = (wb.Workbook.Sheets?.Elements<Sheet>().ToList()) ?? new List<Sheet>();
        bool findMode = !string.IsNullOrEmpty(find);

        string? sheetSel = null;
        (int r1, int c1, int r2, int c2)? range = null;
        if (!string.IsNullOrWhiteSpace(selector))
        {
            int q = selector.IndexOf('!');
            if (q >= 0)
            {
                sheetSel = selector[..q];
                // Address parts that fail to parse become 0, so a malformed range can still
                // filter.
                range = ParseRange(selector[(q + 1)..]);
            }
            else sheetSel = selector;
        }

        // A find string overrides outline and stats, because hits must be emitted as cells;
        // annotated still applies to hits.
        bool annotated = mode == "annotated", outline = !findMode && mode == "outline", stats = !findMode && mode == "stats";
        // Without a style object, number formats are not looked up and nothing is annotated.
        var style = (outline || stats) ? null : new XlsxStyle(wb);
        var outSheets = new List<DocNode>();
        int outTotalCounts = 0, outFormula = 0, outError = 0, outText = 0, outNumber = 0;
        int outEmitted = 0;         // 全书已输出的 cell 数
        int outTotalSize = 0;       // 全书已输出的字节数
        int outMatches = 0;         // find 模式全书已输出的命中行数

        // 先把要遍历的 sheet 收齐，再按 5000 cells / 128KB 的预算均分给它们（被截断的部分
        // 由调用方按提示再分段读）
        var picked = new List<(Sheet s, WorksheetPart wp, string name, int idx)>();
        // Counts every workbook sheet, including skipped ones, so sheetIndex keeps the 1-based
        // workbook position.
        int sheetIdx = 0;
        foreach (var sh in sheets)
        {
            sheetIdx++;
            string name = sh.Name?.Value ?? "";
            if (sheetSel != null && !string.Equals(name, sheetSel, StringComparison.OrdinalIgnoreCase)) continue;
            var rid = sh.Id?.Value;
            if (rid == null) continue;
            // Sheets whose relationship does not lead to a worksheet part, such as chart sheets,
            // are skipped.
            if (wb.GetPartById(rid) is not WorksheetPart wp) continue;
            picked.Add((sh, wp, name, sheetIdx));
        }
        for (int si = 0; si < picked.Count; si++)
        {
            // outline / stats / find 不按单表预算截断；其余模式把剩余额度均分给余下的 sheet
            var (sh, worksheetPart, name, sheetIdx2) = picked[si];
            // Example with 3 picked sheets and nothing emitted yet: the first gets 5000/3 = 1666.
            // If it emits 1000, the second gets 4000/2 = 2000. With 100 left and two sheets to go,
            // Max gives 200 but Min lowers it to 100.
            int cellBudget = (outline || stats || findMode) ? int.MaxValue
                : Math.Min(TotalCellCap - outEmitted,
                           Math.Max(PerSheetMin, (TotalCellCap - outEmitted) / (picked.Count - si)));
            // Same split for bytes, e.g. two sheets and nothing emitted give 131072/2 = 65536
            // each.
            int sizeBudget = (outline || stats || findMode) ? int.MaxValue
                : Math.Min(TotalBudgetBytes - outTotalSize,
                           Math.Max(PerSheetByteMin, (TotalBudgetBytes - outTotalSize) / (picked.Count - si)));

            // ---- 顺序读一遍，攒节点；不用 LINQ 进大表 ----
            var mergeStartIndex = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<DocNode>();
            // Kept index-aligned with list, so the merge pass can add mergeStart to each node's
            // format.
            var formats = new List<(string Ref, Dictionary<string,object?> Fmt)>();
            int maxRowSeen = 0, maxColSeen = 0, formulaCount = 0, errorCount = 0;
            string? dimRef = null;
            int emitted = 0;
            int emittedBytes = 0;
            int matches = 0;
            bool truncated = false;
            // Once set, later rows are skipped but the reader keeps going, so mergeCells after the
            // sheet data is still collected.
            bool sheetBudgetHit = false;
            // The row where a budget stopped the read, partly read or not; the next chunk starts there.
            int resumeRow = 0;

            using var reader = OpenXmlReader.Create(worksheetPart);
            while (reader.Read())
            {
                if (!reader.IsStartElement) continue;
                if (reader.ElementType == typeof(SheetDimension))
                {
                    var dimension = (SheetDimension)reader.LoadCurrentElement()!;
                    dimRef = dimension.Reference?.Value;
                    // Dimension comes before the rows, so a budget already at zero stops here and
                    // the sheet yields no cells.
                    if (cellBudget > 0 && sizeBudget > 0) continue;    // 把 dimension 读掉仍然很便宜
                    truncated = true;
                    break;
                }
                if (reader.ElementType == typeof(MergeCells))
                {
                    foreach (var mc in ((MergeCells)reader.LoadCurrentElement()!).Elements<MergeCell>())
                    {
                        var rr = mc.Reference?.Value;
                        if (rr == null) continue;
                        mergeStartIndex.Add(rr);
                    }
                    continue;
                }
                if (reader.ElementType != typeof(Row) || sheetBudgetHit) continue;
                // Only one row is materialised at a time, which keeps memory bounded on large
                // sheets.
                var row = (Row)reader.LoadCurrentElement()!;

                // find 模式：先判定本行是否命中，只对命中行产出节点；超出上限时整行跳过并标 truncated，
                // 不做行内截断，命中行仍继续计数
                if (findMode)
                {
                    // The row is buffered so that it can be emitted whole once any cell hits.
                    // Matching uses raw cell text, not formatted display, so 0.5 shown as 50%
                    // matches "0.5".
                    var rowCells = new List<(string Ref, int c, int r, string Text, string? Formula, string? Type, Cell Cell)>();
                    bool hit = false;
                    foreach (var c in row.Elements<Cell>())
                    {
                        string reference = c.CellReference?.Value ?? "";
                        if (reference.Length == 0) continue;
                        var (row0, col0) = ParseAddr(reference);
                        if (range != null && (col0 < range.Value.c1 || col0 > range.Value.c2 || row0 < range.Value.r1 || row0 > range.Value.r2)) continue;
                        string text = CellText(c, sst);
                        string? formula = c.CellFormula?.Text;
                        if (string.IsNullOrEmpty(text) && formula == null) continue;
                        rowCells.Add((reference, col0, row0, text, formula, TypeOf(c), c));
                        if (text.Contains(find!, StringComparison.OrdinalIgnoreCase)) hit = true;
                    }
                    if (!hit) continue;
                    matches++;
                    // The limits are checked before a row, so one row can push the byte total past
                    // the budget.
                    if (outMatches >= MaxFindRows || outTotalSize >= TotalBudgetBytes) { truncated = true; continue; }
                    foreach (var (refStr, nc, nr, text, formula, ctype, cell) in rowCells)
                    {
                        maxColSeen = Math.Max(maxColSeen, nc);
                        maxRowSeen = Math.Max(maxRowSeen, nr);
                        var hitDisplay = XlsxFmt.Display(text, style?.NumFmtFor(cell), ctype is "text" or "bool" or "error");
                        if (hitDisplay.Length > MaxCellTextLen) hitDisplay = hitDisplay[..MaxCellTextLen] + "…";
                        var hitFmt = new Dictionary<string,object?>();
                        if (!string.IsNullOrEmpty(formula)) hitFmt["formula"] = "=" + formula;
                        if (ctype != null) hitFmt["type"] = ctype;
                        if (annotated) style?.Apply(hitFmt, cell);
                        list.Add(new DocNode { Path = $"{name}!{refStr}", Type = "cell", Text = hitDisplay });
                        formats.Add((refStr, hitFmt));
                        outEmitted++;
                        // Estimate is UTF-8 display bytes plus address length plus 4; "abc" at B2
                        // counts 3+2+4 = 9.
                        outTotalSize += Encoding.UTF8.GetByteCount(hitDisplay) + refStr.Length + 4;
                    }
                    outMatches++;
                    continue;
                }

                foreach (var cell in row.Elements<Cell>())
                {
                    string reference = cell.CellReference?.Value ?? "";
                    if (reference.Length == 0) continue;
                    var (rdx, col) = ParseAddr(reference);
                    if (range != null && (col < range.Value.c1 || col > range.Value.c2 || rdx < range.Value.r1 || rdx > range.Value.r2)) continue;

                    string text = CellText(cell, sst);
                    string? formula = cell.CellFormula?.Text;
                    // Cells with neither text nor formula are dropped, but a formula with no
                    // cached value is kept.
                    if (string.IsNullOrEmpty(text) && formula == null) continue;
                    string? ctype = TypeOf(cell);

                    // Outline and stats only count cells. A formula cell has type "formula", so it
                    // is never also counted as number or text.
                    if (outline || stats)
                    {
                        maxColSeen = Math.Max(maxColSeen, col);
                        maxRowSeen = Math.Max(maxRowSeen, rdx);
                        if (formula != null) formulaCount++;
                        if (ctype == "error") errorCount++;
                        outTotalCounts++;
                        if (formula != null) outFormula++;
                        if (ctype == "error") outError++;
                        else if (ctype == "number") outNumber++;
                        else if (ctype == "text") outText++;
                        continue;
                    }

                    // The cells of this row that were already emitted stay, and the hint's next
                    // chunk re-reads the row from resumeRow. The break leaves only the cell loop.
                    if (emitted >= cellBudget) { truncated = true; sheetBudgetHit = true; resumeRow = rdx; break; }

                    string display = XlsxFmt.Display(text, style?.NumFmtFor(cell), ctype is "text" or "bool" or "error");
                    if (display.Length > MaxCellTextLen) display = display[..MaxCellTextLen] + "…";
                    int estBytes = Encoding.UTF8.GetByteCount(display) + reference.Length + 4;
                    // 字节预算：超出即截断；单 cell 兜底只在 emitted==0 时放行
                    if (emitted > 0 && emittedBytes + estBytes > sizeBudget) { truncated = true; sheetBudgetHit = true; resumeRow = rdx; break; }
                    maxColSeen = Math.Max(maxColSeen, col);
                    maxRowSeen = Math.Max(maxRowSeen, rdx);
                    if (formula != null) formulaCount++;
                    if (ctype == "error") errorCount++;
                    var fmt = new Dictionary<string,object?>();
                    if (!string.IsNullOrEmpty(formula)) fmt["formula"] = "=" + formula;
                    if (ctype != null) fmt["type"] = ctype;
                    if (annotated) style?.Apply(fmt, cell);
                    list.Add(new DocNode { Path = $"{name}!{reference}", Type = "cell", Text = display });
                    formats.Add((reference, fmt));
                    outEmitted++;
                    emitted++;
                    emittedBytes += estBytes;
                    outTotalSize += estBytes;
                }
            }

            // ---- mergeStart：合并区左上角 cell → 合并区 ref ----
            var mergeByStart = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mr in mergeStartIndex)
            {
                int colon = mr.IndexOf(':');
                // The key is the part before the colon, i.e. the top-left cell; references without
                // a colon are ignored, and TryAdd keeps the first range per corner.
                if (colon > 0) mergeByStart.TryAdd(mr[..colon], mr);
            }
            for (int j = 0; j < list.Count; j++)
            {
                var (cellRef, cellFmt) = formats[j];
                if (mergeByStart.TryGetValue(cellRef, out var start)) cellFmt["mergeStart"] = start;
                // An empty format dictionary becomes null rather than an empty object.
                list[j].Format = cellFmt.Count > 0 ? cellFmt : null;
            }

            // Stats sheets feed only the workbook totals, and find sheets without hits are omitted
            // from the result.
            if (stats || (findMode && matches == 0)) continue;
            (int rows, int cols) declaredSize = (maxRowSeen, maxColSeen);
            if (dimRef != null)
            {
                var d = ParseRange(dimRef);
                if (d != null) declaredSize = (d.Value.r2, d.Value.c2);
            }
            // The reported ref spans A1 to the largest row and column actually seen, and falls
            // back to the dimension only when nothing was seen.
            string sheetRef = maxRowSeen > 0 ? $"A1:{XlsxRef.ColName(maxColSeen)}{maxRowSeen}" : (dimRef ?? "(空)");
            // When no cell was seen, size comes from the dimension's bottom-right corner, or 0
            // without one.
            int rows = maxRowSeen > 0 ? maxRowSeen : declaredSize.rows;
            int cols = maxColSeen > 0 ? maxColSeen : declaredSize.cols;
            var sheetFmt = new Dictionary<string,object?> { ["sheetIndex"] = sheetIdx2,
                ["ref"] = sheetRef,
                ["rows"] = rows,
                ["cols"] = cols };
            if (findMode)
            {
                sheetFmt["matches"] = matches;
                if (truncated) sheetFmt["truncated"] = $"命中 {matches} 行，超出单次输出上限只显示了一部分。用更具体的关键词，或配 selector:\"{name}\" 限定本表再搜";
            }
            else if (truncated)
            {
                string lastCol = XlsxRef.ColName(Math.Max(maxColSeen, declaredSize.cols));
                // The suggested next chunk starts at the row the budget stopped in (the one after
                // maxRowSeen when no row was cut) and is 200 rows, capped at the declared last row
                // when that is known to be further down. Example: maxRowSeen 350, dimension to row
                // 400, gives A351:…400.
                int fromRow = resumeRow > 0 ? resumeRow : maxRowSeen + 1;
                int nextRow = declaredSize.rows > maxRowSeen ? Math.Min(fromRow + 199, declaredSize.rows) : fromRow + 199;
                // The first hint is for a sheet that got no cells at all; the second points to the
                // next chunk.
                sheetFmt["truncated"] = maxRowSeen == 0
                    ? $"本次未读入内容（整表 {dimRef ?? "范围未知"}）。单独读本表用 selector:\"{name}\"，或指定区域如 selector:\"{name}!A1:{XlsxRef.ColName(Math.Max(declaredSize.cols, 1))}50\""
                    : $"已截断：本表只读到第 {maxRowSeen} 行（整表 {dimRef ?? sheetRef}）。继续读下一段用 selector:\"{name}!A{fromRow}:{lastCol}{nextRow}\"，或按需指定区域";
            }
            if (outline)
            {
                // Counts appear only when nonzero; merges counts every merge reference found.
                if (formulaCount > 0) sheetFmt["formulaCells"] = formulaCount;
                if (errorCount > 0) sheetFmt["errorCells"] = errorCount;
                if (mergeStartIndex.Count > 0) sheetFmt["merges"] = mergeStartIndex.Count;
            }
            // ChildCount is the grid area, not the number of emitted cells; 350 rows by 12 columns
            // gives 4200.
            outSheets.Add(new DocNode {
                Path = "/" + name, Type = "sheet", Text = name, Format = sheetFmt,
                ChildCount = rows * cols,
                Children = outline ? null : list
            });
        }

        if (stats)
        {
            // sheets counts every sheet in the workbook; the cell totals cover only picked sheets
            // and the selected range.
            var workbookMeta = new Dictionary<string,object?> { ["sheets"] = sheets.Count, ["cells"] = outTotalCounts, ["formula"] = outFormula, ["error"] = outError, ["text"] = outText, ["number"] = outNumber };
            return new DocReadResult { Total = 1, Nodes = new List<DocNode> { new() { Path = "/", Type = "workbook", Format = workbookMeta } } };
        }
        // An unknown sheet name is an error; a known sheet that yields no sheet node (find without
        // hits) gives an empty result.
        if (sheetSel != null && picked.Count == 0) throw new RpcException(-32000, $"没找到 sheet：{sheetSel}");
        return new DocReadResult { Total = outSheets.Count, Nodes = outSheets };
    }

    // ---- 单 cell 值 ----
    private static string CellText(Cell c, XlsxSst sst)
    {
        string? v = c.CellValue?.InnerText;
        var dt = c.DataType?.Value;
        if (dt == CellValues.SharedString)
        {
            // A non-numeric index yields empty text, and so does an out-of-range index through Get
            // returning null.
            if (!int.TryParse(v, out int ix)) return "";
            return sst.Get(ix) ?? "";
        }
        if (dt == CellValues.InlineString)
            return c.InlineString?.InnerText ?? "";
        if (dt == CellValues.Boolean)
            return v == "1" ? "TRUE" : "FALSE";
        // Numbers, dates, errors and formula string results come back as the raw stored value;
        // number formatting is applied later in Display.
        return v ?? "";
    }

    private static string? TypeOf(Cell c)
    {
        // A formula takes precedence over the data type, so a formula cell never reports text,
        // bool or error.
        if (c.CellFormula != null) return "formula";
        var dt = c.DataType?.Value;
        if (dt == CellValues.SharedString || dt == CellValues.InlineString || dt == CellValues.String) return "text";
        if (dt == CellValues.Boolean) return "bool";
        if (dt == CellValues.Error) return "error";
        if (dt == CellValues.Date) return "date";
        // With no data type, a stored value means number, and a cell without a value has no type.
        return c.CellValue != null ? "number" : null;
    }

    // A1 → (row, col)；解析不到的部分记 0
    private static (int row, int col) ParseAddr(string a)
    {
        int i = 0, col = 0;
        // Letters build a base-26 column, then digits the row: "AB12" gives col 1*26+2 = 28 and
        // row 12.
        while (i < a.Length && char.IsLetter(a[i])) { col = col * 26 + (char.ToUpperInvariant(a[i]) - 'A' + 1); i++; }
        int.TryParse(a[i..], out int row);
        return (row, col);
    }

    private static string ColName(int col) => XlsxRef.ColName(col);

    // selector 里的范围写法：B2 / B2:D5
    private static (int r1, int c1, int r2, int c2)? ParseRange(string r)
    {
        // Only the first two parts are used, and corners are normalised, so "D5:B2" gives rows 2
        // to 5 and columns 2 to 4.
        var parts = r.Split(':');
        if (parts.Length == 1)
        {
            var (pr, pc) = ParseAddr(parts[0]);
            return (pr, pc, pr, pc);
        }
        var a = ParseAddr(parts[0]); var b = ParseAddr(parts[1]);
        return (Math.Min(a.row, b.row), Math.Min(a.col, b.col), Math.Max(a.row, b.row), Math.Max(a.col, b.col));
    }
}
