/*
 * Applies structural edits to an open workbook from JSON op parameters: inserting and deleting
 * rows or columns, column widths, row heights, frozen panes, and find-and-replace across every
 * sheet. Row and column edits first rewrite formulas on all sheets through RewriteFormulas. They
 * then renumber the edited sheet's cells and afterwards move its merged ranges, and column edits
 * also move its column definitions. Sheet-level edits locate their target with ResolveSheet and
 * read parameters with the JSON helpers. A missing required value raises InvalidParams, and each
 * edit saves the worksheets it touched.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.Xlsx;

/// <summary>
/// 表格结构类写操作：插入/删除 行·列、列宽、行高、冻结、查找替换。
/// 结构变化要同步公式/合并区域/列定义，全部手工做 OOXML 标记移动。
/// 不改样式/图片/图表。
/// </summary>
public static class XlsxStructure
{
    /// <summary>插入/删除前重写所有公式的 Shift；at 处往下成片移动单元格 ref、往后移动合并区域。</summary>
    public static void InsertRow(WorkbookPart wb, JsonElement op) => RowOp(wb, op, true);
    public static void DeleteRow(WorkbookPart wb, JsonElement op) => RowOp(wb, op, false);

    /// <summary>
    /// Shared body of InsertRow and DeleteRow. delta is +count for an insert and -count for a
    /// delete, and every later step shifts by it. An insert creates no rows: rows at or below at
    /// are renumbered, which leaves count empty row numbers.
    /// </summary>
    private static void RowOp(WorkbookPart wb, JsonElement op, bool insert)
    {
        var (name, ws) = ResolveSheet(wb, op);
        var at = IntProp(op, "at") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "缺 at（行号，1-based）");
        var count = IntProp(op, "count") ?? 1;
        if (at < 1 || count < 1) throw new RpcException(RpcErrorCodes.InvalidParams, "at / count 非法");
        var delta = insert ? count : -count;

        // Runs before any cell moves, and also when this sheet has no SheetData, so formulas on
        // any sheet that point at this sheet are shifted even for an empty sheet.
        RewriteFormulas(wb, name, "row", at, delta);

        var sd = ws.GetFirstChild<SheetData>();
        // With no SheetData there are no rows to renumber, and merge ranges are left as they are.
        if (sd is null) { ws.Save(); return; }

        // Deleted rows (at through at+count-1) are removed first, so the renumbering pass below
        // never sees them.
        if (!insert) // 先从 DOM 摘掉要删的行
            foreach (var r in sd.Elements<Row>().Where(r => r.RowIndex?.Value is uint rr && rr >= at && rr < at + count).ToList())
                r.Remove();
        // Example: deleting at=3 count=2 removes rows 3 and 4, giving a threshold of 5, so row 5
        // becomes row 3 and its cell B5 becomes B3.
        int threshold = insert ? at : at + count;     // >= threshold 的行号整体平移 delta
        foreach (var r in sd.Elements<Row>().Where(r => r.RowIndex is not null && r.RowIndex.Value >= (uint)threshold).ToList())
        {
            var newRow = (int)r.RowIndex!.Value + delta;
            r.RowIndex = (uint)newRow;
            foreach (var c in r.Elements<Cell>())
            {
                // A cell without a reference parses as A1, so it ends up in column A of the new
                // row.
                var (col, _) = XlsxRef.Parse(c.CellReference?.Value ?? "A1");
                c.CellReference = XlsxRef.ColName(col) + newRow;    // 行号随 r 一起平移
            }
        }
        ShiftMerges(ws, "row", at, delta);
        ws.Save();
    }

    public static void InsertCol(WorkbookPart wb, JsonElement op) => ColOp(wb, op, true);
    public static void DeleteCol(WorkbookPart wb, JsonElement op) => ColOp(wb, op, false);

    /// <summary>
    /// Column counterpart of RowOp; at may be a number or column letters, read through ColAt.
    /// </summary>
    private static void ColOp(WorkbookPart wb, JsonElement op, bool insert)
    {
        var (name, ws) = ResolveSheet(wb, op);
        int at = ColAt(op) ?? throw new RpcException(RpcErrorCodes.InvalidParams, "缺 at（列号或列字母，如 3 / C）");
        int count = IntProp(op, "count") ?? 1;
        if (at < 1 || count < 1) throw new RpcException(RpcErrorCodes.InvalidParams, "at / count 非法");
        int delta = insert ? count : -count;

        RewriteFormulas(wb, name, "col", at, delta);

        var sd = ws.GetFirstChild<SheetData>();
        if (sd is not null)
        {
            foreach (var r in sd.Elements<Row>())
            {
                // ToList lets cells be removed while iterating. On a delete, cells in columns
                // at..at+count-1 are dropped. Cells at or right of the threshold get column
                // col+delta and keep their row; for example, inserting at=3 count=2 turns C5 into
                // E5.
                foreach (var c in r.Elements<Cell>().ToList())
                {
                    var (col, rr) = XlsxRef.Parse(c.CellReference?.Value ?? "A1");
                    if (!insert && col >= at && col < at + count) { c.Remove(); continue; }
                    int threshold = insert ? at : at + count;
                    if (col >= threshold) c.CellReference = XlsxRef.ColName(col + delta) + rr;
                }
            }
        }
        ShiftColumnDefs(ws, at, delta, count, insert);
        ShiftMerges(ws, "col", at, delta);
        ws.Save();
    }

    /// <summary>列宽（<c>at</c> = 列字母或序号，<c>to</c> 可选 → 同宽到该列）。</summary>
    public static void ColWidth(WorkbookPart wb, JsonElement op)
    {
        var ws = ResolveSheet(wb, op).Item2;
        int at = ColAt(op) ?? throw new RpcException(RpcErrorCodes.InvalidParams, "缺 at（列）");
        // When to is absent, only the single column at is set.
        int to = IntProp(op, "to") ?? at;
        double width = DblProp(op, "width") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "缺 width");
        var cols = ws.GetFirstChild<Columns>();
        // A new Columns element has to sit before SheetData, so InsertWsChild places it by schema
        // order.
        if (cols is null) { cols = new Columns(); InsertWsChild(ws, cols); }
        // Existing definitions give up the columns of the new range, keeping their parts left and
        // right of it, and the new range goes in its place by column order.
        foreach (var col in cols.Elements<Column>().ToList())
        {
            // A definition missing Min or Max is read as starting or ending at column 1.
            int min = (int)(col.Min?.Value ?? 1), max = (int)(col.Max?.Value ?? 1);
            if (max < at || min > to) continue;
            // Example: an existing 2..8 with at=4 and to=5 gets a clone 6..8 inserted after it,
            // and the original is cut to 2..3 on the next line.
            if (max > to) { var right = (Column)col.CloneNode(true); right.Min = (uint)(to + 1); col.InsertAfterSelf(right); }
            if (min < at) col.Max = (uint)(at - 1); else col.Remove();
        }
        var column = new Column { Min = (uint)at, Max = (uint)to, Width = width, CustomWidth = true };
        // The new definition goes before the first one starting right of to, which keeps the list
        // ordered by Min; without such a definition it is appended.
        var next = cols.Elements<Column>().FirstOrDefault(c => (c.Min?.Value ?? 1) > to);
        if (next is null) cols.Append(column); else next.InsertBeforeSelf(column);
        ws.Save();
    }

    /// <summary>行高。</summary>
    public static void RowHeight(WorkbookPart wb, JsonElement op)
    {
        var ws = ResolveSheet(wb, op).Item2;
        int at = IntProp(op, "at") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "缺 at（行）");
        double height = DblProp(op, "height") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "缺 height");
        var sd = ws.GetFirstChild<SheetData>() ?? ws.AppendChild(new SheetData());
        var row = sd.Elements<Row>().FirstOrDefault(r => r.RowIndex?.Value == (uint)at);
        // Rows stay sorted by RowIndex, so a missing row is created before the first row with a
        // higher index, or appended when there is none.
        if (row is null)
        {
            row = new Row { RowIndex = (uint)at };
            var before = sd.Elements<Row>().FirstOrDefault(r => r.RowIndex?.Value > (uint)at);
            if (before is not null) sd.InsertBefore(row, before); else sd.AppendChild(row);
        }
        row.Height = height;
        row.CustomHeight = true;
        ws.Save();
    }

    /// <summary>冻结窗格 — <c>rows</c>（顶部 N 行）、<c>cols</c>（左侧 N 列）；都 0 则解除冻结。</summary>
    public static void Freeze(WorkbookPart wb, JsonElement op)
    {
        var ws = ResolveSheet(wb, op).Item2;
        // A missing rows or cols value counts as 0.
        int rows = IntProp(op, "rows") ?? 0, cols = IntProp(op, "cols") ?? 0;
        var views = ws.GetFirstChild<SheetViews>();
        if (views is null) { views = new SheetViews(); InsertWsChild(ws, views); }
        var view = views.GetFirstChild<SheetView>() ?? views.AppendChild(new SheetView { WorkbookViewId = 0U });
        // Any existing pane is removed first, so each call replaces the previous freeze, and both
        // values at 0 leave the sheet unfrozen.
        view.RemoveAllChildren<Pane>();
        if (rows <= 0 && cols <= 0) { ws.Save(); return; }
        // The top-left cell of the scrolling area is the first cell past the frozen block; for
        // example, rows=1 and cols=2 give C2.
        string tl = XlsxRef.ColName(cols + 1) + (rows + 1);
        // With rows and columns both frozen the bottom-right pane is active; with only columns it
        // is the top-right pane, and with only rows the bottom-left.
        var active = cols > 0 && rows > 0 ? PaneValues.BottomRight : cols > 0 ? PaneValues.TopRight : PaneValues.BottomLeft;
        // Inserted at position 0 because a pane has to precede the selection elements inside a
        // sheet view.
        view.InsertAt(new Pane
        {
            HorizontalSplit = cols > 0 ? (DoubleValue)cols : null,
            VerticalSplit = rows > 0 ? (DoubleValue)rows : null,
            TopLeftCell = tl,
            ActivePane = active,
            State = PaneStateValues.Frozen,
        }, 0);
        ws.Save();
    }

    /// <summary>查找替换（遍历全部 sheet；含公式的单元格不替换）。返回替换处数。</summary>
    public static int FindReplace(WorkbookPart wb, JsonElement op)
    {
        string find = Str(op, "find") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "缺 find");
        // A missing replace value deletes every match.
        string rep = Str(op, "replace") ?? "";
        // String.Replace throws on an empty search value, so an empty find is rejected up front.
        if (find.Length == 0) throw new RpcException(RpcErrorCodes.InvalidParams, "find 不能为空");
        var sst = XlsxSst.Load(wb);
        int count = 0;
        foreach (var sheet in wb.Workbook.Sheets?.Elements<Sheet>() ?? Enumerable.Empty<Sheet>())
        {
            // Skips sheets whose relationship id is missing or points to a part other than a
            // worksheet.
            if (sheet.Id?.Value is not { } rid || wb.GetPartById(rid) is not WorksheetPart wp) continue;
            foreach (var c in wp.Worksheet.Descendants<Cell>())
            {
                if (c.CellFormula is not null) continue;        // 公式格不替换
                // Only shared, inline and str-typed cells yield text, so numbers, booleans and
                // untyped cells are never searched.
                var text = ResolveText(c, sst);
                if (text is null || !text.Contains(find, StringComparison.Ordinal)) continue;
                // Ordinal matching is case-sensitive. count grows once per cell, not once per
                // occurrence.
                var replaced = text.Replace(find, rep, StringComparison.Ordinal);
                // 写回：统一走 InlineString（不改写 SST）
                c.DataType = CellValues.InlineString;
                c.CellValue = null;
                // Preserve keeps leading and trailing whitespace of the replaced text.
                c.InlineString = new InlineString(new Text(replaced) { Space = SpaceProcessingModeValues.Preserve });
                count++;
            }
            // Every worksheet is saved, whether or not any cell in it changed.
            wp.Worksheet.Save();
        }
        return count;
    }

    // ---------- 公式位移 ----------

    /// <summary>重写每个 sheet 每个 cell 公式里属于受编辑 sheet 的引用。</summary>
    private static void RewriteFormulas(WorkbookPart wb, string editedSheet, string axis, int at, int delta)
    {
        // Every sheet is scanned because formulas anywhere can reference the edited sheet. The
        // host name is passed to XlsxRef.Shift together with the edited sheet's name.
        foreach (var sheet in wb.Workbook.Sheets?.Elements<Sheet>() ?? Enumerable.Empty<Sheet>())
        {
            if (sheet.Id?.Value is not { } rid || wb.GetPartById(rid) is not WorksheetPart wp) continue;
            string hostName = sheet.Name?.Value ?? "";
            foreach (var c in wp.Worksheet.Descendants<Cell>())
            {
                var f = c.CellFormula?.Text;
                if (string.IsNullOrEmpty(f)) continue;
                // A shared or array formula keeps its type and index; its range moves with its cells.
                if (c.CellFormula!.Reference?.Value is { } range) c.CellFormula.Reference = XlsxRef.Shift(range, hostName, editedSheet, axis, at, delta);
                var shifted = XlsxRef.Shift(f, hostName, editedSheet, axis, at, delta);
                // When the formula text is unchanged, the cell keeps its cached value.
                if (shifted == f) continue;
                c.CellFormula.Text = shifted;
                c.CellValue = null;                 // 公式挪了，旧缓存无效 → Excel 打开时重算
                // The data type described the cached value, so it is cleared along with that
                // value.
                c.DataType = null;
            }
        }
    }

    /// <summary>合并区域随行/列同步移动（整块被删除 → 删掉该合并）。</summary>
    private static void ShiftMerges(Worksheet ws, string axis, int at, int delta)
    {
        var mcs = ws.GetFirstChild<MergeCells>();
        if (mcs is null) return;
        foreach (var m in mcs.Elements<MergeCell>().ToList())
        {
            var reference = m.Reference?.Value;
            if (reference is null) continue;
            var parts = reference.Split(':');
            if (parts.Length != 2) continue;
            // Both corners move independently. Example: deleting row 3 (at=3, delta=-1) turns
            // B2:D6 into B2:D5, but B3:D6 is removed entirely because its top corner falls in the
            // deleted block, even though rows 4 to 6 remain.
            var a = ShiftPoint(parts[0], axis, at, delta);
            var b = ShiftPoint(parts[1], axis, at, delta);
            if (a is null || b is null) m.Remove();                  // 端点落在删除块内 → 删掉该合并
            else m.Reference = a + ":" + b;
        }
        // An empty mergeCells element is removed rather than left behind.
        if (!mcs.Elements<MergeCell>().Any()) mcs.Remove();
    }

    /// <summary>
    /// Only the coordinate on the given axis changes. Returns null when that coordinate lands
    /// inside a deleted block.
    /// </summary>
    private static string? ShiftPoint(string a1, string axis, int at, int delta)
    {
        var (col, row) = XlsxRef.Parse(a1);
        if (axis == "row") { row = ShiftIdx(row, at, delta); if (row < 0) return null; }
        else { col = ShiftIdx(col, at, delta); if (col < 0) return null; }
        return XlsxRef.ColName(col) + row;
    }

    /// <summary>
    /// Insert example: at=3 delta=2 keeps 2 and maps 3 to 5. Delete example: at=3 delta=-2 keeps 2,
    /// maps 3 and 4 to -1 as deleted, and maps 5 to 3.
    /// </summary>
    private static int ShiftIdx(int idx, int at, int delta)
    {
        if (delta >= 0) return idx < at ? idx : idx + delta;
        int count = -delta;
        if (idx < at) return idx;
        if (idx < at + count) return -1;        // 命中删除块
        return idx - count;
    }

    /// <summary>&lt;cols&gt; 的列定义随编辑平移（跨 at 的定义只移动右端）。</summary>
    private static void ShiftColumnDefs(Worksheet ws, int at, int delta, int count, bool insert)
    {
        var cols = ws.GetFirstChild<Columns>();
        if (cols is null) return;
        foreach (var col in cols.Elements<Column>().ToList())
        {
            int min = (int)(col.Min?.Value ?? 1), max = (int)(col.Max?.Value ?? 1);
            // A definition lying wholly inside the deleted columns has nothing left and is
            // dropped.
            if (!insert && min >= at && max < at + count) { col.Remove(); continue; }
            // An insert moves only ends at or right of at, so a definition spanning at widens by
            // count. A delete moves ends at or past at+count, and an end inside the block is cut
            // to it. Example: cols 2..6, delete at=3 count=2 gives 2..4; cols 4..8 gives 3..6.
            if (min >= (insert ? at : at + count)) col.Min = (uint)(min + delta);
            else if (!insert && min >= at) col.Min = (uint)at;
            if (max >= (insert ? at : at + count)) col.Max = (uint)(max + delta);
            else if (!insert && max >= at) col.Max = (uint)(at - 1);
        }
    }

    /// <summary>&lt;cols&gt; / &lt;sheetViews&gt; 必须在 SheetData 之前 — 插入时按顺序位置放。</summary>
    private static readonly Type[] WsOrder = { typeof(SheetProperties), typeof(SheetDimension), typeof(SheetViews), typeof(SheetFormatProperties), typeof(Columns), typeof(SheetData) };
    /// <summary>
    /// The child goes before the first existing element whose type comes later in WsOrder. Unlisted
    /// types get index -1 and are never chosen, so with no later listed element the child is
    /// appended. Example: Columns added to a sheet holding SheetViews and SheetData lands between
    /// them.
    /// </summary>
    private static void InsertWsChild(Worksheet ws, OpenXmlElement child)
    {
        int mine = Array.IndexOf(WsOrder, child.GetType());
        OpenXmlElement? before = null;
        foreach (var el in ws.ChildElements)
        {
            if (Array.IndexOf(WsOrder, el.GetType()) > mine) { before = el; break; }
        }
        if (before is not null) ws.InsertBefore(child, before);
        else ws.AppendChild(child);
    }

    private static (string Name, Worksheet) ResolveSheet(WorkbookPart wb, JsonElement op)
    {
        string name = Str(op, "sheet") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "缺 sheet");
        // Names match case-insensitively. The stored name is returned, so formula rewriting uses
        // the workbook's own spelling. A missing sheet raises error code -32000.
        var sheet = wb.Workbook.Sheets?.Elements<Sheet>()
            .FirstOrDefault(s => string.Equals(s.Name?.Value, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new RpcException(-32000, "没找到 sheet：" + name);
        var wp = (WorksheetPart)wb.GetPartById(sheet.Id!.Value!)!;
        return (sheet.Name!.Value!, wp.Worksheet);
    }

    private static int? ColAt(JsonElement op)
    {
        // Accepts a JSON number or a string. A string beginning with a letter goes through
        // XlsxRef.ColNum and any other string through int.Parse, which throws on non-numeric text.
        // Other kinds, and empty strings, count as missing.
        if (!op.TryGetProperty("at", out var e)) return null;
        if (e.ValueKind == JsonValueKind.Number)
        {
            return e.GetInt32();
        }

        if (e.ValueKind != JsonValueKind.String) return null;
        var str = e.GetString();
        if (str is null || str.Length == 0) return null;
        return char.IsLetter(str[0]) ? XlsxRef.ColNum(str) : int.Parse(str);
    }

    /// <summary>
    /// Only JSON numbers are read, so a quoted "3" counts as missing. GetInt32 throws for
    /// fractional or out-of-range numbers.
    /// </summary>
    private static int? IntProp(JsonElement op, string k) =>
        op.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : null;
    private static double? DblProp(JsonElement op, string k) =>
        op.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : null;
    private static string? Str(JsonElement op, string k) =>
        op.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>
    /// A shared string is looked up by the index held in the cell value. An inline string returns
    /// the text of all its runs, and a str cell returns its cached value. Every other type yields
    /// null.
    /// </summary>
    private static string? ResolveText(Cell c, XlsxSst sst)
    {
        switch (c.DataType?.Value)
        {
            case CellValues v when v == CellValues.SharedString:
                return int.TryParse(c.CellValue?.InnerText, out int i) ? sst.Get(i) : null;
            case CellValues v2 when v2 == CellValues.InlineString:
                return c.InlineString?.InnerText;
            case CellValues v3 when v3 == CellValues.String:
                return c.CellValue?.InnerText;
            default:
                return null;
        }
    }
}
