/*
 * Checks the property objects that format, style and named edits carry, and applies table
 * properties and structural table edits to the body of an open Word document. TableOp reads the
 * action, selector and position from a JSON op and hands off to a per-action routine. Cell
 * selectors of the form /body/tbl[N]/tr[M]/tc[K] are turned into zero-based indices. Column work
 * translates between physical cell positions and logical grid columns by adding up each cell's
 * gridSpan. Every rejected input surfaces as an RpcException: InvalidParams for bad requests,
 * -32000 for targets that cannot be found.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.Edit;

/// <summary>
/// 把模型发来的"操作提议"真的落到文档上。操作是声明式的小动词（insert / replace / delete /
/// format），本身不包含如何改 XML 的细节 —— 只说"要什么"，下面这一层负责"怎么做"。
/// </summary>
public static partial class EditApply
{
    // 正文内容区可用宽度（twips）：A4(11906) 页宽 − 左右页边距各 1800 = 8306。
    // 竖向四宫格（横线）单格宽 = 此值 ÷ 列数，作内容必然对齐、溢出不了。
    internal const int BodyWidthTwips = 8306;

    // 横排「标签：值」键值格左列宽（twips）：左 2400，右取余下的 5906。
    private const int KvKeyColTwips = 2400;

    /// <summary>
    /// Rejects anything other than a JSON object, and any key outside KnownEmphasisProps after
    /// lowercasing, so "Bold" passes while "size" throws with guidance text.
    /// </summary>
    private static void ValidateEmphasisProps(JsonElement props)
    {
        if (props.ValueKind != JsonValueKind.Object)
            throw new RpcException(RpcErrorCodes.InvalidParams, "format 的 props 必须是对象。");
        foreach (var p in props.EnumerateObject())
        {
            // Keys are compared in lower case, so the known set must hold lower-case names for a
            // match to succeed.
            if (!KnownEmphasisProps.Contains(p.Name.ToLowerInvariant()))
                throw new RpcException(RpcErrorCodes.InvalidParams, string.Join("\n",
                    $"format 不支持 \"{p.Name}\"。",
                    "正确形态：{\"op\":\"format\",\"selector\":\"dp_<paraId>\",\"props\":{\"bold\":true}}，还可 italic / underline / strike。",
                    "下一步：去掉字号、颜色、对齐、样式名等字段；要换皮用 like 复制已有段落，或文档头部有 styleId 时用已绑定槽位。"));
        }
    }

    /// 段落样式 /styles：除 style 外复用 run/para 两张表
    private static void ValidateStyleProps(JsonElement props)
    {
        // A non-object props value is let through silently here, unlike the emphasis check, which
        // throws.
        if (props.ValueKind != JsonValueKind.Object)
            return;
        foreach (var p in props.EnumerateObject())
        {
            var k = p.Name.ToLowerInvariant();
            // "style" is refused before the table lookup, even if a run or paragraph table
            // happened to list it.
            if (k == "style")
                throw new RpcException(RpcErrorCodes.InvalidParams, "样式定义 /styles 不能再设 style（套另一段落样式）。要让一个样式继承另一个用 basedOn，不走这里");
            // A key passes if either the run or the paragraph property table knows it.
            if (!KnownRunProps.Contains(k) && !KnownParaProps.Contains(k))
                throw new RpcException(RpcErrorCodes.InvalidParams, $"不支持的格式属性 \"{p.Name}\"。改字体用 font / fontEastAsia / fontLatin，或抄 docx_read 的 font.ascii / font.eastAsia 等回写");
        }
    }

    private static void ValidateNamed(JsonElement props, HashSet<string> known, string what)
    {
        // Same tolerance for non-objects as the style check; the error lists every entry of the
        // known set, joined by " / ".
        if (props.ValueKind != JsonValueKind.Object)
            return;
        foreach (var p in props.EnumerateObject())
            if (!known.Contains(p.Name.ToLowerInvariant()))
                throw new RpcException(RpcErrorCodes.InvalidParams, $"{what}不支持的属性 \"{p.Name}\"。支持：{string.Join(" / ", known)}");
    }

    /// 定位单元格词法形式 /body/tbl[T]/tr[R]/tc[C]（1-based 三段），缺则抛错
    private static TableCell LocateCell(Body body, Match m, string selector)
    {
        // Groups are 1-based in the selector; tc[0] becomes -1, and ElementAtOrDefault then yields
        // null, so it is reported as not found rather than crashing.
        var ti = int.Parse(m.Groups[1].Value) - 1;
        var ri = int.Parse(m.Groups[2].Value) - 1;
        var ci = int.Parse(m.Groups[3].Value) - 1;
        // Only tables directly under the body are counted, so a table nested inside a cell is not
        // reachable by tbl[N].
        var tbl = body.Elements<Table>().ElementAtOrDefault(ti)
            ?? throw new RpcException(-32000, "table not found: " + selector);
        var row = tbl.Elements<TableRow>().ElementAtOrDefault(ri)
            ?? throw new RpcException(-32000, "row not found: " + selector);
        return row.Elements<TableCell>().ElementAtOrDefault(ci)
            ?? throw new RpcException(-32000, "cell not found: " + selector);
    }

    /// 表格级属性：tableStyle / align / width / borders
    private static void ApplyTableProps(Table tbl, JsonElement props)
    {
        // tblPr is prepended because the schema requires it to be the first child of tbl; existing
        // properties are reused and only the named ones are overwritten.
        var tp = tbl.GetFirstChild<TableProperties>() ?? tbl.PrependChild(new TableProperties());
        foreach (var p in props.EnumerateObject())
        {
            // Keys not handled in the switch are ignored without error.
            switch (p.Name.ToLowerInvariant())
            {
                case "tablestyle":
                    tp.TableStyle = new TableStyle { Val = StrOf(p.Value) };
                    break;
                case "align":
                    tp.TableJustification = new TableJustification { Val = TableAlignOf(StrOf(p.Value)) };
                    break;
                case "width":
                {
                    // For example, "50%" becomes 2500 of type pct and "12pt" becomes 240 of type
                    // dxa.
                    var (w, t) = ParseWidth(p.Value);
                    tp.TableWidth = new TableWidth { Width = w, Type = t };
                    break;
                }
                case "borders":
                    // Replaces the whole border set instead of merging, so any side left out of
                    // the value is dropped from the table.
                    tp.TableBorders = BuildBorders<TableBorders>(p.Value);
                    break;
            }
        }
    }

    /// 单元格描边
    private static void ApplyCellProps(TableCell cell, JsonElement props)
    {
        // Same approach as the table props: tcPr goes first inside tc, and unrecognised keys are
        // skipped.
        var cp = cell.GetFirstChild<TableCellProperties>() ?? cell.PrependChild(new TableCellProperties());
        foreach (var p in props.EnumerateObject())
        {
            switch (p.Name.ToLowerInvariant())
            {
                case "shading":
                    // ShadingOf can return null, which removes any existing shading from the cell.
                    cp.Shading = ShadingOf(StrOf(p.Value));
                    break;
                case "valign":
                    cp.TableCellVerticalAlignment = new TableCellVerticalAlignment { Val = VAlignOf(StrOf(p.Value)) };
                    break;
                case "width":
                {
                    var (w, t) = ParseWidth(p.Value);
                    cp.TableCellWidth = new TableCellWidth { Width = w, Type = t };
                    break;
                }
                case "borders":
                    cp.TableCellBorders = BuildBorders<TableCellBorders>(p.Value);
                    break;
            }
        }
    }

    /// 表格对齐词法值
    private static TableRowAlignmentValues TableAlignOf(string s) => s.ToLowerInvariant() switch
    {
        "center" => TableRowAlignmentValues.Center,
        "right" => TableRowAlignmentValues.Right,
        _ => TableRowAlignmentValues.Left,
    };

    /// 单元格垂直对齐词法值
    private static TableVerticalAlignmentValues VAlignOf(string s) => s.ToLowerInvariant() switch
    {
        "top" => TableVerticalAlignmentValues.Top,
        "bottom" => TableVerticalAlignmentValues.Bottom,
        _ => TableVerticalAlignmentValues.Center,
    };

    /// 单元格底纹 —— 空 / none / clear / auto 视为无底纹
    private static Shading? ShadingOf(string v)
    {
        // A leading # is stripped, so "#FFEE00" ends up with fill FFEE00 on a clear pattern.
        var s = v.Trim().TrimStart('#');
        if (s is "" or "none" or "clear" or "auto")
            return null;
        return new Shading
        {
            Val = ShadingPatternValues.Clear,
            Color = "auto",
            Fill = s,
        };
    }

    /// 宽度字符串 —— 百分比（×50 记 pct）或 pt（×20 记 dxa，pt 后缀可省）
    private static (string width, TableWidthUnitValues type) ParseWidth(JsonElement v)
    {
        // Percent values are stored in fiftieths of a percent and point values in twentieths of a
        // point; the parse is culture-invariant, so a decimal comma fails.
        var s = StrOf(v).Trim();
        if (s.EndsWith("%", StringComparison.Ordinal))
            return (((int)Math.Round(double.Parse(s[..^1], System.Globalization.CultureInfo.InvariantCulture) * 50)).ToString(), TableWidthUnitValues.Pct);
        return (((int)Math.Round(double.Parse(s.Replace("pt", "", StringComparison.OrdinalIgnoreCase).Trim(), System.Globalization.CultureInfo.InvariantCulture) * 20)).ToString(), TableWidthUnitValues.Dxa);
    }

    /// 边框线描述（"single 4pt #FF0000" / "none"）
    private static (BorderValues kind, UInt32Value? size, string color) ParseBorder(string v)
    {
        // For example, "double 1pt #FF0000" yields kind double, size 8 (eighths of a point) and
        // colour FF0000.
        var s = v.Trim();
        if (s is "none" or "nil" or "")
            return (BorderValues.Nil, null, "auto");
        var kind = BorderValues.Single;
        UInt32Value? size = null;
        var color = "auto";
        foreach (var tok in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Sizes are read as points and converted to eighth-points: 4pt gives 32.
            if (tok.EndsWith("pt", StringComparison.OrdinalIgnoreCase) && double.TryParse(tok[..^2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var q))
                size = (uint)Math.Round(q * 8);
            else if (Regex.IsMatch(tok, "^#?[0-9A-Fa-f]{6}$"))
                color = tok.TrimStart('#');
            else
                kind = new BorderValues(char.ToLowerInvariant(tok[0]) + tok[1..]);
        }
        // When no size token is present the width defaults to 4, which is half a point.
        return (kind, size ?? 4u, color);
    }

    /// 表格级 / 单元格级的边框集合
    private static T BuildBorders<T>(JsonElement v) where T : OpenXmlCompositeElement, new()
    {
        // perCell decides whether the inside borders are emitted, since only tables have them.
        var box = new T();
        var perCell = typeof(T) == typeof(TableCellBorders);

        void One<B>(string name) where B : BorderType, new()
        {
            // An object supplies each side separately and a missing key leaves that side out; any
            // other value is parsed once per side, so "single" draws every edge the same way.
            if (v.ValueKind == JsonValueKind.Object)
            {
                if (!v.TryGetProperty(name, out var jv)) return;
                var (kind, size, color) = ParseBorder(StrOf(jv));
                box.AppendChild(new B { Val = kind, Size = size, Color = color });
            }
            else
            {
                var (kind, size, color) = ParseBorder(StrOf(v));
                box.AppendChild(new B { Val = kind, Size = size, Color = color });
            }
        }

        // 四边框：整表 / 单元格都有
        One<TopBorder>("top"); One<LeftBorder>("left"); One<BottomBorder>("bottom"); One<RightBorder>("right");
        // 表格级还有中间隔线；单元格级没有
        if (!perCell)
        {
            // The insideH and insideV keys are looked up with exactly this casing, because
            // TryGetProperty is case-sensitive.
            One<InsideHorizontalBorder>("insideH"); One<InsideVerticalBorder>("insideV");
        }
        return box;
    }

    /// 表格结构操作：插删行列、合并拆分、复制表格
    public static void TableOp(WordprocessingDocument doc, JsonElement op)
    {
        // Falls back to the default, 1 unless stated, when the key is absent or not an Int32, so
        // count, rows and cols default to 1.
        int IntProp(string name, int dflt = 1)
        {
            if (!op.TryGetProperty(name, out var j)) return dflt;
            if (!j.TryGetInt32(out var n)) return dflt;
            return n;
        }
        var body = doc.MainDocumentPart!.Document!.Body!;
        var action = StrProp(op, "action");
        var selector = StrProp(op, "selector");
        var position = StrProp(op, "position");
        // A null or empty position becomes "after".
        position = position is { Length: > 0 } p ? p : "after";

        switch (action)
        {
            case "insertRow":
                InsertRow(body, selector, position, IntProp("count"), StrArrProp(op, "cells"));
                break;
            case "deleteRow":
                DeleteRow(body, selector);
                break;
            case "insertCol":
                InsertCol(body, selector, position, IntProp("count"));
                break;
            case "deleteCol":
                DeleteCol(body, selector);
                break;
            case "merge":
                MergeCells(body, selector, IntProp("rows"), IntProp("cols"));
                break;
            case "split":
                SplitCell(body, selector);
                break;
            case "copy":
                CopyTable(doc, body, selector, StrProp(op, "to"), position);
                break;
            default:
                throw new RpcException(RpcErrorCodes.InvalidParams, "暂不支持的表格操作：" + action);
        }
    }

    /// 把列/单元格选择器落地成 (表, 行, 物理格)
    private static (Table tbl, int row, int cell) LocateCellPos(Body body, string selector)
    {
        // CellSel must match; the resulting table index is bounds-checked here, but row and cell
        // indices are only checked later by the caller's own lookups.
        var m = CellSel.Match(selector);
        if (!m.Success)
            throw new RpcException(RpcErrorCodes.InvalidParams, "列/单元格操作的 selector 要是 /body/tbl[N]/tr[M]/tc[K]：" + selector);
        return (body.Elements<Table>().ElementAtOrDefault(int.Parse(m.Groups[1].Value) - 1)
                ?? throw new RpcException(-32000, "table not found: " + selector),
            int.Parse(m.Groups[2].Value) - 1, int.Parse(m.Groups[3].Value) - 1);
    }

    /// 新建一个空白单元格
    private static TableCell NewEmptyCell(HashSet<string> used) => new(
        new Paragraph { ParagraphId = ParaIds.New(used) });

    /// 单元格横跨的网格列数，默认为 1
    private static int CellSpan(TableCell c) => c.TableCellProperties?.GridSpan?.Val?.Value ?? 1;

    /// 设置/去除横跨
    private static void SetSpan(TableCell c, int span)
    {
        var tcp = c.TableCellProperties ?? (c.TableCellProperties = new TableCellProperties());
        // 只在真的横跨时才写 gridSpan；跨 1 等于没有
        tcp.GridSpan = span > 1 ? new GridSpan { Val = span } : null;
    }

    /// 物理格在「逻辑列」上的起止 —— 逻辑列就是把每格的 gridSpan 铺平后的列下标，插列按它对齐
    private static (int startCol, int span) LogicalColOf(TableRow row, int physIdx)
    {
        // Walks the cells, adding up spans until it reaches physIdx: with spans [1,2,1], index 2
        // returns column 3 with span 1.
        var col = 0;
        var p = 0;
        foreach (var c in row.Elements<TableCell>())
        {
            var span = CellSpan(c);
            if (p == physIdx) return (col, span);
            col += span;
            p++;
        }
        // Reached when physIdx is at least the number of cells in the row.
        throw new RpcException(-32000, "cell index out of range");
    }

    /// 表格横跨多少列（取最宽行）
    private static int TotalCols(Table tbl) =>
        tbl.Elements<TableRow>().Select(r => r.Elements<TableCell>().Sum(CellSpan)).DefaultIfEmpty(0).Max();

    /// 在表格网格（tblGrid）里加 count 列定义
    private static void InsertGridCols(Table tbl, int at, int count)
    {
        // Tables without a tblGrid are left as they are.
        var grid = tbl.GetFirstChild<TableGrid>();
        if (grid is null) return;
        // Snapshot of the original columns: inserting each new column before the same cols[at]
        // stacks them in order, and an index past the end appends.
        var cols = grid.Elements<GridColumn>().ToList();
        for (var i = 0; i < count; i++)
        {
            if (at < cols.Count)
                cols[at].InsertBeforeSelf(new GridColumn());
            else
                grid.AppendChild(new GridColumn());
        }
    }

    /// 插列：在逻辑列 `position` ∈ {before, after} 处插入新列；目标格上的横跨会被撑大（不拆同类合并格，保证行内格宽仍齐）
    private static void InsertCol(Body body, string selector, string position, int count)
    {
        // The anchor row fixes the logical target column; every row is then edited against that
        // same column.
        var (tbl, ri, ci) = LocateCellPos(body, selector);
        var (col, anchorSpan) = LogicalColOf(tbl.Elements<TableRow>().ElementAt(ri), ci);
        // With after and an anchor at column 1 spanning 2, the target is column 3.
        var target = position == "before" ? col : col + anchorSpan;
        var used = ParaIdSet(body);

        foreach (var row in tbl.Elements<TableRow>())
        {
            var p = 0;
            var handled = false;
            foreach (var cell in row.Elements<TableCell>().ToList())
            {
                var span = CellSpan(cell);
                // A cell that begins exactly at the target gets count new cells placed before it.
                if (p == target) { for (var i = 0; i < count; i++) cell.InsertBeforeSelf(NewEmptyCell(used)); handled = true; break; }
                // A target strictly inside a spanning cell widens that cell instead: with spans
                // [1,2,1] and target 2, the middle cell grows to a span of 2+count.
                if (p < target && target < p + span) { SetSpan(cell, span + count); handled = true; break; }
                p += span;
            }
            // Rows that end before the target get their new cells appended.
            if (!handled) for (var i = 0; i < count; i++) row.AppendChild(NewEmptyCell(used));
        }
        InsertGridCols(tbl, target, count);
    }

    /// 合并单元格（横向 colSpan / 纵向 rowSpan）：锚格设 gridSpan/vMerge，横向被吃掉的格删掉（首行内容并入锚格），纵向延续格清空文字
    private static void MergeCells(Body body, string selector, int rowSpan, int colSpan)
    {
        // Validation is finished before anything changes, so a rejected merge leaves the table
        // untouched.
        var (tbl, ri, ci) = LocateCellPos(body, selector);
        var rows = tbl.Elements<TableRow>().ToList();
        if (rowSpan < 1 || colSpan < 1 || (rowSpan == 1 && colSpan == 1))
            throw new RpcException(RpcErrorCodes.InvalidParams, "merge 至少要跨 2 行或 2 列（rows/cols）");
        if (ri + rowSpan > rows.Count)
            throw new RpcException(RpcErrorCodes.InvalidParams, $"纵向合并 {rowSpan} 行超出表格（共 {rows.Count} 行）");

        // 1. 校验每行在 colSpan 范围内有足够的独立格。ci 是「物理格下标」（0-based）：
        //    同一 tc[K] 在各行的物理位置可能并不同列（横跨格会错位），
        //    所以每行都先换算成「逻辑列」，再去找它实际占的物理格。
        var anchorLogicalCol = LogicalColOfPhysical(rows[ri], ci);
        // Inside the range, a physical index maps to a logical column one-to-one, because any cell
        // with a span or vMerge there is rejected; that makes the physIdx + colSpan count check
        // valid.
        for (var r = ri; r < ri + rowSpan; r++)
        {
            var rowCells = rows[r].Elements<TableCell>().ToList();
            var physIdx = PhysicalIndexForLogicalCol(rows[r], anchorLogicalCol);
            if (physIdx < 0 || physIdx + colSpan > rowCells.Count)
                throw new RpcException(RpcErrorCodes.InvalidParams, $"第 {r + 1} 行在逻辑列 {anchorLogicalCol} 起横向合并 {colSpan} 列超出该行");
            for (var c = physIdx; c < physIdx + colSpan; c++)
            {
                var existingSpan = rowCells[c].TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                var hasVMerge = rowCells[c].TableCellProperties?.VerticalMerge != null;
                if (existingSpan > 1 || hasVMerge)
                    throw new RpcException(RpcErrorCodes.InvalidParams, "目标区域已有合并单元格，先 split 拆开再合");
            }
        }

        // Paragraph ids already in the body, used when cleared cells get fresh paragraphs.
        var used = ParaIdSet(body);

        // 2. 设置横跨/纵向合并标记
        for (var r = ri; r < ri + rowSpan; r++)
        {
            // Each row's cell list is snapshotted before removals, so physIdx and the indices of
            // absorbed cells stay valid while cells are removed.
            var rowCells = rows[r].Elements<TableCell>().ToList();
            var physIdx = PhysicalIndexForLogicalCol(rows[r], anchorLogicalCol);
            var cell = rowCells[physIdx];
            var tcp = cell.TableCellProperties ?? (cell.TableCellProperties = new TableCellProperties());
            if (colSpan > 1)
            {
                tcp.GridSpan = new GridSpan { Val = colSpan };
                // 被横向吃掉的格删掉
                for (var c = physIdx + 1; c < physIdx + colSpan; c++)
                {
                    // For rows=2, cols=2 at tc[1], the first row's anchor takes the second cell's
                    // content before that cell is removed; in the second row the extra cell is
                    // simply removed.
                    if (r == ri) AbsorbContent(rowCells[c], cell); // 首行把被吃掉格的内容并入锚格
                    rowCells[c].Remove();
                }
            }
            if (rowSpan > 1)
            {
                // The first row restarts the vertical merge and later rows continue it, following
                // the Word convention in which only the restart cell's content is shown.
                tcp.VerticalMerge = new VerticalMerge { Val = r == ri ? MergedCellValues.Restart : MergedCellValues.Continue };
                if (r != ri) ClearCell(cell, used); // 纵向延续格清空文字
            }
        }
    }

    /// 物理格 physIdx 在当前行的起始逻辑列（前面各格的横跨累加）
    private static int LogicalColOfPhysical(TableRow row, int physIdx)
    {
        // Stops at the row's cell count, so an oversized physIdx gives the row's total span
        // instead of throwing.
        var col = 0;
        var cells = row.Elements<TableCell>().ToList();
        for (var i = 0; i < physIdx && i < cells.Count; i++)
            col += cells[i].TableCellProperties?.GridSpan?.Val?.Value ?? 1;
        return col;
    }

    /// 当前行逻辑列 logicalCol 所在的物理格下标（含横跨覆盖），找不到返回 -1
    private static int PhysicalIndexForLogicalCol(TableRow row, int logicalCol)
    {
        // With spans [1,2,1], logical columns 1 and 2 both map to physical index 1, and column 4
        // returns -1.
        var col = 0;
        var cells = row.Elements<TableCell>().ToList();
        for (var i = 0; i < cells.Count; i++)
        {
            var span = cells[i].TableCellProperties?.GridSpan?.Val?.Value ?? 1;
            if (logicalCol >= col && logicalCol < col + span) return i;
            col += span;
        }
        return -1;
    }
}
