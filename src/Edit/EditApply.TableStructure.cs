/*
 * Edits the structure of tables in a WordprocessingML body: it splits merged cells, copies whole
 * tables, inserts and deletes rows and columns, and applies bold, italic, underline or strike to
 * paragraphs and runs. A cell is addressed either by its physical index in a row or by its logical
 * grid column, where a cell with gridSpan N covers N columns. The column and split code convert
 * between the two, so rows with different cell counts stay aligned. Cloned rows and tables get
 * fresh paragraph ids, drawn against the set that ParaIdSet collects. Malformed requests raise
 * InvalidParams, and a missing element raises -32000.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.Edit;

public static partial class EditApply
{
    // 拆单元格：拆开横向合并（GridSpan）与纵向合并（VMerge）
    static void SplitCell(Body body, string selector)
    {
        // Resolves the selector to the table, the zero-based row index and the physical cell index
        // within that row.
        var (tbl, r0, ci) = LocateCellPos(body, selector);
        var rows = tbl.Elements<TableRow>().ToList();
        var cell = rows[r0].Elements<TableCell>().ElementAtOrDefault(ci)
            ?? throw new RpcException(-32000, "cell not found: " + selector);
        var tcp = cell.TableCellProperties;
        int gridSpan = tcp?.GridSpan?.Val?.Value ?? 1;
        // The logical start column is taken before any cells are inserted, so lookups in lower
        // rows use the original grid position.
        int startCol = LogicalColOfPhysical(rows[r0], ci);
        bool vRestart = tcp?.VerticalMerge?.Val?.Value == MergedCellValues.Restart;
        bool vContinue = !vRestart && IsVMergeContinue(cell);
        // A cell with no vMerge of its own still counts as merged when the cell directly below it,
        // at the same logical column, is a continuation.
        bool vContAbove = !vRestart && !vContinue && NextIsVMergeContinue(rows, r0, startCol);

        if (gridSpan <= 1 && !vRestart && !vContinue && !vContAbove)
        {
            throw new RpcException(RpcErrorCodes.InvalidParams, "该单元格没有合并，无可拆分（把普通格拆成多格请用 insertCol / insertRow）");
        }
        var used = ParaIdSet(body);

        // Dropping gridSpan and adding span-1 empty cells after the cell keeps the row's logical
        // width. For example, span 3 becomes the original cell plus two new ones.
        if (gridSpan > 1)
        {
            tcp!.GridSpan = null;
            for (int i = 0; i < gridSpan - 1; i++)
                cell.InsertAfterSelf(NewEmptyCell(used));
        }

        if (vRestart || vContAbove)
        {
            // A restart cell loses its marker. In the vContAbove case the cell has no marker, so
            // only the cells below change.
            if (tcp is not null) tcp.VerticalMerge = null;
            ClearContinueBelow(rows, r0, startCol);
        }
        else if (vContinue)
        {
            // For a continuation cell, only its own marker and the continuations below it are
            // cleared. Cells above are left as they are.
            tcp!.VerticalMerge = null;
            ClearContinueBelow(rows, r0, startCol);
        }
    }

    /// <summary>
    /// In OOXML, a vMerge element with no val, or with val continue, marks a continuation.
    /// </summary>
    static bool IsVMergeContinue(TableCell c)
    {
        var vm = c.TableCellProperties?.VerticalMerge;
        return vm is not null && vm.Val?.Value != MergedCellValues.Restart;
    }

    static bool NextIsVMergeContinue(List<TableRow> rows, int r0, int startCol)
    {
        // Looks only at the row directly below. It returns false on the last row or when that row
        // has no cell at startCol.
        if (r0 + 1 >= rows.Count) return false;
        int pi = PhysicalIndexForLogicalCol(rows[r0 + 1], startCol);
        if (pi < 0) return false;
        var below = rows[r0 + 1].Elements<TableCell>().ElementAtOrDefault(pi);
        return below is not null && IsVMergeContinue(below);
    }

    static void ClearContinueBelow(List<TableRow> rows, int r0, int startCol)
    {
        // Walks down and clears continuation markers. It stops at the first row whose cell at
        // startCol is missing or is not a continuation, so a separate merge further down is left
        // untouched.
        for (int r = r0 + 1; r < rows.Count; r++)
        {
            int pi2 = PhysicalIndexForLogicalCol(rows[r], startCol);
            if (pi2 < 0) break;
            var below = rows[r].Elements<TableCell>().ElementAtOrDefault(pi2);
            if (below is null || !IsVMergeContinue(below)) break;
            if (below.TableCellProperties is not null)
                below.TableCellProperties.VerticalMerge = null;
        }
    }

    // 整表复制（深克隆插旁）
    static void CopyTable(WordprocessingDocument doc, Body body, string selector, string? to, string position)
    {
        // Group 1 is a one-based index over the body's top-level tables only.
        var tm = TableSel.Match(selector);
        if (!tm.Success) throw new RpcException(RpcErrorCodes.InvalidParams, "copy 的 selector 要是整表 /body/tbl[N]：" + selector);
        var src = body.Elements<Table>().ElementAtOrDefault(int.Parse(tm.Groups[1].Value) - 1)
            ?? throw new RpcException(-32000, "table not found: " + selector);
        if (string.IsNullOrEmpty(to)) throw new RpcException(RpcErrorCodes.InvalidParams,
            "copy 需要 to（复制到哪个锚点旁）");
        var anchor = LocateBlock(body, to);
        var clone = (Table)src.CloneNode(true);
        var used = ParaIdSet(body);
        // Gives every paragraph in the clone a new id, so the copy does not repeat the source's
        // ids.
        foreach (var p in clone.Descendants<Paragraph>()) p.ParagraphId = ParaIds.New(used);
        CloneSafety.Prepare(clone, CloneSafety.DocPropertyIds(body));
        HeadingNumbering.ForkSharedDirectNumbering(doc, clone);
        // Any position other than "before" inserts the copy after the anchor.
        if (position == "before") anchor.InsertBeforeSelf(clone);
        else anchor.InsertAfterSelf(clone);
        // 克隆表若直接挨着另一个表会合进去：补段落隔开
        if (clone.PreviousSibling() is Table)
            clone.InsertBeforeSelf(new Paragraph { ParagraphId = ParaIds.New(used) });
        if (clone.NextSibling() is Table)
            clone.InsertAfterSelf(new Paragraph { ParagraphId = ParaIds.New(used) });
    }

    // 单元格吃掉另一格的内容：非空段落搬过来
    static void AbsorbContent(TableCell from, TableCell into)
    {
        // ToList takes a snapshot because paragraphs are removed during the loop. Paragraphs that
        // are only whitespace stay in from, and moved ones are appended after into's existing
        // content.
        foreach (var p in from.Elements<Paragraph>().ToList())
        {
            if (string.IsNullOrWhiteSpace(p.InnerText)) continue;
            p.Remove();
            into.AppendChild(p);
        }
    }

    static void ClearCell(TableCell cell, HashSet<string> used)
    {
        // Only direct paragraph children are removed. One fresh empty paragraph is then added, so
        // the cell still ends with a paragraph.
        foreach (var p in cell.Elements<Paragraph>().ToList()) p.Remove();
        cell.AppendChild(new Paragraph { ParagraphId = ParaIds.New(used) });
    }

    // 表格列操作：按"逻辑列"裁 tr（各行物理格数可能不同，列要对齐）
    static void DeleteCol(Body body, string selector)
    {
        var (tbl, r0, ci) = LocateCellPos(body, selector);
        int total = TotalCols(tbl);
        // Uses the logical width, so a table whose only cell spans two columns still passes this
        // check.
        if (total <= 1) throw new RpcException(RpcErrorCodes.InvalidParams, "只剩一列，删它会清空表格结构；要删整表用 delete /body/tbl[N]");
        int startCol = LogicalColOf(tbl.Elements<TableRow>().ElementAt(r0), ci).startCol;
        foreach (var tr in tbl.Elements<TableRow>())
        {
            int col = 0;
            foreach (var c in tr.Elements<TableCell>().ToList())
            {
                int span = CellSpan(c);
                // Example: with startCol 2 and row spans [1,2,1], the second cell covers columns
                // 1–2, so its span drops to 1 and the cell stays. A row whose cells never reach
                // startCol is left unchanged.
                if (col <= startCol && startCol < col + span)
                {
                    if (span > 1) { SetSpan(c, span - 1); break; }
                    c.Remove();
                    break;
                }
                col += span;
            }
        }
        var grid = tbl.GetFirstChild<TableGrid>();   // tblGrid 同步：删掉对应的 gridCol
        // Removing the gridCol at the same logical index keeps tblGrid matching the new width.
        grid?.Elements<GridColumn>().ElementAtOrDefault(startCol)?.Remove();
    }

    /// <summary>
    /// Returns "" when the property is missing or is not a string.
    /// </summary>
    static string StrProp(JsonElement op, string name) =>
        op.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>
    /// Returns null when the property is missing or is not an array. Non-string items become "", so
    /// later items keep their positions.
    /// </summary>
    static string[]? StrArrProp(JsonElement op, string name) =>
        op.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : "").ToArray()
            : null;

    static (Table table, TableRow row, int rowIdx) LocateRow(Body body, string selector)
    {
        // Example: "/body/tbl[2]/tr[3]" gives the second top-level table, its third row and rowIdx
        // 2.
        string[] segs = selector.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segs.Length < 3 || segs[0] != "body")
            throw new RpcException(RpcErrorCodes.InvalidParams, "行操作的 selector 要是 /body/tbl[N]/tr[M]（嵌套表再往里接 /tc[K]/tbl[J]/tr[I]）：" + selector);
        OpenXmlElement scope = body;
        Table? tbl = null; TableRow? row = null; int rowIdx = -1;
        for (int i = 1; i < segs.Length; i++)
        {
            var m = Regex.Match(segs[i], @"^(tbl|tr|tc)\[(\d+)\]$");
            if (!m.Success) throw new RpcException(RpcErrorCodes.InvalidParams, "行操作的 selector 认不出这一段「" + segs[i] + "」：" + selector);
            // tr[0] gives index -1, which finds nothing and raises "not found". A number too large
            // for int makes int.Parse throw.
            int idx = int.Parse(m.Groups[2].Value) - 1;
            switch (m.Groups[1].Value)
            {
                case "tbl":
                    // Searches the current scope, which is the body or a cell reached by tc.
                    // Resetting row means the final tr must belong to the innermost table.
                    tbl = scope.Elements<Table>().ElementAtOrDefault(idx)
                        ?? throw new RpcException(-32000, "table not found: " + selector);
                    scope = tbl; row = null;
                    break;
                case "tr":
                    // tr is only valid directly after tbl. Otherwise scope is not a Table and the
                    // lookup raises "row not found".
                    row = (scope as Table)?.Elements<TableRow>().ElementAtOrDefault(idx)
                        ?? throw new RpcException(-32000, "row not found: " + selector);
                    rowIdx = idx; scope = row;
                    break;
                default:
                    scope = (scope as TableRow)?.Elements<TableCell>().ElementAtOrDefault(idx)
                        ?? throw new RpcException(-32000, "cell not found: " + selector);
                    break;
            }
        }
        // Catches selectors that stop at a table or never name a row.
        if (tbl is null || row is null) throw new RpcException(RpcErrorCodes.InvalidParams, "行操作的 selector 要指到某一行（…/tr[M]）：" + selector);
        return (tbl, row, rowIdx);
    }

    // 文档里已用的段落 id 集合（插行克隆要分配新 id）
    static HashSet<string> ParaIdSet(OpenXmlElement scope) => new(
        scope.Descendants<Paragraph>().Select(p => p.ParagraphId?.Value).Where(v => !string.IsNullOrEmpty(v))!,
        StringComparer.OrdinalIgnoreCase);

    // 插行：克隆参考行（带版式）插前/后；给了 cells 就替换各格文字
    static void InsertRow(Body body, string selector, string position, int count, string[]? cells)
    {
        var (tbl, refRow, _) = LocateRow(body, selector);
        // Uses the enclosing body so ids are unique across the document, or the table itself if it
        // is detached.
        var scope = tbl.Ancestors<Body>().FirstOrDefault() as OpenXmlElement ?? tbl;
        var used = ParaIdSet(scope);
        var docIds = CloneSafety.DocPropertyIds(scope);
        OpenXmlElement pos = refRow;
        // Each pass clones refRow, not the previous copy. With "before", each copy goes directly
        // above refRow. With "after", pos advances so the copies chain in order below refRow. A
        // count of zero or less inserts nothing.
        for (int n = 0; n < count; n++)
        {
            var newRow = (TableRow)refRow.CloneNode(true);
            foreach (var p in newRow.Descendants<Paragraph>()) p.ParagraphId = ParaIds.New(used);
            CloneSafety.Prepare(newRow, docIds);
            if (cells != null) FillClonedCells(newRow, cells, used);
            if (position == "before") refRow.InsertBeforeSelf(newRow);
            else { pos.InsertAfterSelf(newRow); pos = newRow; }
        }
    }

    // 克隆行填字：每格只剩首段，去掉编号，沿用首个 run 的格式换上新文字
    static void FillClonedCells(TableRow row, string[] cells, HashSet<string> usedParaIds)
    {
        var cellList = row.Elements<TableCell>().ToList();
        for (int i = 0; i < cellList.Count; i++)
        {
            // Cells beyond the array get "", so their text is cleared. Extra array entries are
            // ignored.
            string s = i < cells.Length ? cells[i] : "";
            var paras = cellList[i].Elements<Paragraph>().ToList();
            for (int p = 1; p < paras.Count; p++) paras[p].Remove();   // 多余段落删掉
            var first = paras.FirstOrDefault();
            if (first is null)
            {
                first = new Paragraph { ParagraphId = ParaIds.New(usedParaIds) };
                cellList[i].AppendChild(first);
            }
            // Removes numbering so the new row does not continue the source row's list.
            first.ParagraphProperties?.NumberingProperties?.Remove();   // 编号别带过来
            // The properties are cloned before the runs are removed, so the new text keeps the
            // first run's formatting.
            var firstRunProps = first.Elements<Run>().FirstOrDefault()?.RunProperties?.CloneNode(true) as RunProperties;
            // Only direct Run children are removed. Other inline children of the first paragraph
            // remain.
            foreach (var r in first.Elements<Run>().ToList()) r.Remove();
            if (s.Length > 0)
            {
                // Space preserve keeps leading and trailing spaces in the text.
                var run = new Run(new Text(s) { Space = SpaceProcessingModeValues.Preserve });
                if (firstRunProps is not null) run.RunProperties = firstRunProps;
                first.AppendChild(run);
            }
        }
    }

    // 删行：表格至少保留一行
    static void DeleteRow(Body body, string selector)
    {
        var (tbl, r, _) = LocateRow(body, selector);
        // Counts only the direct rows of the row's own table.
        if (tbl.Elements<TableRow>().Count() <= 1)
            throw new RpcException(RpcErrorCodes.InvalidParams, "这是表格最后一行，删它会清空表格结构；要删整表用 delete /body/tbl[N]");
        r.Remove();
    }

    // 格式补充：字/段的 bold/italic/underline/strike（直接格式，不管样式）。
    // 指到 run 时只改该 run；指到段落时改段内每个 run 及段落标记。
    public static void Format(WordprocessingDocument doc, string selector, JsonElement props)
    {
        var body = doc.MainDocumentPart!.Document!.Body!;
        ValidateEmphasisProps(props);
        // format 只管段/run 的强调；改不了的东西要响亮指出来
        if (selector.StartsWith("/styles/", StringComparison.Ordinal))
            throw new RpcException(RpcErrorCodes.InvalidParams,
                "format 不能改样式定义。\n"
              + "正确形态：selector 用 dp_<paraId> 或 /body/p[N]（可加 /r[M]），props 只含 bold / italic / underline / strike。\n"
              + "下一步：改这段或这个 run 的强调；要换皮用 like 复制已有段落。");
        if (TableSel.IsMatch(selector) || CellSel.IsMatch(selector))
            throw new RpcException(RpcErrorCodes.InvalidParams,
                "format 不能改表格或单元格的边框、底纹、对齐。\n"
              + "正确形态：改表里的字用 replaceText / replacePara；改表结构用 table op。\n"
              + "下一步：把 selector 换成段落或 run。");
        var (para, run) = LocateParagraphOrRun(body, selector);
        if (run is not null)
        {
            // A run with no properties gets an empty RunProperties, so ApplyRunProps always has a
            // target.
            var rProps = run.RunProperties ?? (run.RunProperties = new RunProperties());
            ApplyRunProps(rProps, props);
            return;
        }
        var pProps = para.ParagraphProperties ?? (para.ParagraphProperties = new ParagraphProperties());
        // Only direct Run children are changed. Runs nested inside other elements, such as
        // hyperlinks, are not reached.
        foreach (var r in para.Elements<Run>())
        {
            var rp = r.RunProperties ?? (r.RunProperties = new RunProperties());
            ApplyRunProps(rp, props);
        }
        // The paragraph mark's run properties sit in pPr and are updated as well, so the mark
        // matches the runs.
        ApplyMarkRunProps(pProps, props);
    }
}
