/*
 * Builds two kinds of body blocks for edits: a paragraph that carries a section break with new
 * page settings, and a table copied from an existing table (a "like" reference) whose rows are
 * then overwritten with JSON cell values. For the table, the donor is cloned and its columns are
 * resized first, with widths redistributed or rebuilt. Rows are then filled, padded or trimmed.
 * Finally the clone's fields, numbering and paragraph ids are made fit for the target document.
 * Every new paragraph id is drawn from the shared `used` set so ids stay unique across the edit.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;
using Dorroza.NorraTo.StyleTemplate;
using System.Text.Json;

namespace Dorroza.NorraTo.Edit;

public static partial class EditApply
{
    // ---------- 页设置 ----------

    private static Paragraph BuildSectionBreak(WordprocessingDocument doc, JsonElement sec, HashSet<string> used, SectionProperties? baseSection)
    {
        // 新分节点结束"它之前"的那一节，所以版式从下一页起才变
        baseSection ??= doc.MainDocumentPart?.Document?.Body
            ?.Elements<SectionProperties>().LastOrDefault();
        // Page size falls back to 11906 by 16838 twips when the previous section has none. Edges
        // are sorted so orientation only decides which edge becomes the width.
        var srcSize = baseSection?.GetFirstChild<PageSize>();
        var landscape = sec.TryGetProperty("orientation", out var o) && o.ValueKind == JsonValueKind.String
            && string.Equals(o.GetString(), "landscape", StringComparison.OrdinalIgnoreCase);
        var w = srcSize?.Width?.Value ?? 11906u;
        var h = srcSize?.Height?.Value ?? 16838u;
        var shortEdge = Math.Min(w, h);
        var longEdge = Math.Max(w, h);
        // For landscape, 11906x16838 becomes width 16838 and height 11906. Portrait leaves Orient
        // null, so the attribute is omitted.
        var section = new SectionProperties(
            new SectionType { Val = SectionMarkValues.NextPage },
            new PageSize
            {
                Width = landscape ? longEdge : shortEdge,
                Height = landscape ? shortEdge : longEdge,
                Orient = landscape ? PageOrientationValues.Landscape : null,
            },
            // 沿用前一节的页边距：横竖切换只是换盒子，不用再报一遍 margin
            (baseSection?.GetFirstChild<PageMargin>()?.CloneNode(true) as PageMargin) ?? new PageMargin
            {
                Top = 1440, Bottom = 1440, Left = 1800u, Right = 1800u,
                Header = 851u, Footer = 992u, Gutter = 0u,
            });
        // Only counts of two or more add a Columns element; a single column needs none.
        if (sec.TryGetProperty("columns", out var cols) && cols.ValueKind == JsonValueKind.Number && cols.GetInt32() >= 2)
            section.Append(new Columns { ColumnCount = (short)cols.GetInt32(), Space = "720" });
        var p = new Paragraph(new ParagraphProperties(section));
        // 分节符自带一个段落，也要给它一个 paraId
        p.ParagraphId = ParaIds.New(used);
        return p;
    }

    // ---------- 整表照搬（like） ----------
    private static Table BuildTableLike(WordprocessingDocument doc, JsonElement tbl, HashSet<string> used, string likeSel, WordprocessingDocument? source = null, StyleCloneContext? styleClone = null)
    {
        // The reference is looked up in the source document when one is given. Cell values are
        // still written against the target document `doc`.
        var located = LocateBlock((source ?? doc).MainDocumentPart!.Document!.Body!, likeSel);
        // A selector that hits a paragraph inside a table resolves to its nearest enclosing table.
        var like = located as Table ?? (located as Paragraph)?.Ancestors<Table>().FirstOrDefault()
            ?? throw new RpcException(RpcErrorCodes.InvalidParams, $"like 指向的 '{likeSel}' 不是表格，没法照搬它的格式。");
        var clone = (Table)like.CloneNode(true);
        var donorRows = clone.Elements<TableRow>().ToList();
        if (donorRows.Count == 0)
            throw new RpcException(RpcErrorCodes.InvalidParams, "like 参照表没有行。");

        // A row that is not a JSON array becomes an empty list, so every cell in it gets the
        // empty-string spec.
        var rows = tbl.TryGetProperty("rows", out var rr) && rr.ValueKind == JsonValueKind.Array
            ? rr.EnumerateArray().Select(row => row.ValueKind == JsonValueKind.Array
                ? row.EnumerateArray().ToList() : new List<JsonElement>()).ToList()
            : new List<List<JsonElement>>();
        // The widest data row sets the column count; for example, rows of 2 and 3 values give 3.
        // With no data rows, the donor's own column count is kept. If every row is empty the
        // result is 0 and no resize happens.
        var targetCols = rows.Select(row => row.Count).DefaultIfEmpty(TotalCols(clone)).Max();
        if (targetCols > 0) ResizeSimpleTableColumns(clone, targetCols, used);

        // 先采模板表的真段落，只有没有真段落才退到文档正文模板。
        var donorParagraph = FirstDonorParagraph(clone) ?? BodyDonorParagraph(source ?? doc, styleClone);

        for (int r = 0; r < rows.Count; r++)
        {
            // 模板行不够时复制最后一行 —— 表头套一份、正文行数漂移都不该让生成失败
            TableRow tr;
            if (r < donorRows.Count)
                tr = donorRows[r];
            else
            {
                // `donorRows[^1]` was already overwritten at the previous index. The copy
                // therefore carries that row's values until OverlayCell replaces them, and cells
                // past the data get empty values.
                tr = (TableRow)donorRows[^1].CloneNode(true);
                clone.AppendChild(tr);
            }
            var cells = tr.Elements<TableCell>().ToList();
            var vals = rows[r];
            // 每格先保证有模板段落，覆写时和其余格走同一套统一写法
            foreach (var cell in cells)
                EnsureCellParagraph(cell, donorParagraph);
            for (int c = 0; c < cells.Count; c++)
                OverlayCell(doc, cells[c], c < vals.Count ? vals[c] : EmptyCellSpec());
        }

        // 模板行比数据多就打掉尾巴，覆写完的才是该保留的前几行；没有数据行时模板行原样保留
        for (int r = rows.Count; rows.Count > 0 && r < donorRows.Count; r++)
            donorRows[r].Remove();
        // Paragraph ids are reassigned last, so they also cover paragraphs added by
        // EnsureCellParagraph and any ids copied from the donor.
        CloneSafety.Prepare(clone, CloneSafety.DocPropertyIds(doc));
        // 共享同一 num 的直接 numPr 要 fork，免得表内各段互相牵连
        HeadingNumbering.ForkSharedDirectNumbering(doc, clone);
        // 每个段落换成名册里的新 id
        foreach (var para in clone.Descendants<Paragraph>())
            para.ParagraphId = ParaIds.New(used);
        return clone;
    }

    private static JsonElement EmptyCellSpec()
    {
        // Clone detaches the element from the JsonDocument, which is disposed when this method
        // returns.
        using var parsed = JsonDocument.Parse("\"\"");
        return parsed.RootElement.Clone();
    }

    /// <summary>
    /// Only tables without merged cells are resized. Any gridSpan or vMerge other than 1 leaves the
    /// table untouched.
    /// </summary>
    private static void ResizeSimpleTableColumns(Table table, int targetCols, HashSet<string> used)
    {
        var rows = table.Elements<TableRow>().ToList();
        if (rows.Count == 0) return;
        if (rows.Any(row => row.Elements<TableCell>().ToList().Any(cell => CellSpan(cell) != 1)))
            return;
        // 宽度可能在 tblGrid.gridCol.w，也可能只写在 tcW，改列数前先读出来。
        var oldWidths = ReadColumnWidths(table);
        foreach (var row in rows)
        {
            var cells = row.Elements<TableCell>().ToList();
            while (cells.Count < targetCols)
            {
                // A padded cell copies the row's last cell, formatting included. A row with no
                // cells gets a fresh empty cell.
                TableCell clone = cells.LastOrDefault() is { } last
                    ? (TableCell)last.CloneNode(true)
                    : NewEmptyCell(used);
                row.AppendChild(clone);
                cells.Add(clone);
            }
            while (cells.Count > targetCols)
            {
                cells[^1].Remove();
                cells.RemoveAt(cells.Count - 1);
            }
        }
        var grid = EnsureTableGrid(table);
        grid.RemoveAllChildren<GridColumn>();
        var writeWidth = RedistributeColumnWidths(oldWidths, targetCols) ?? FallbackColumnWidths(table, targetCols);
        // When no width source works, the grid gets bare columns and tcW is cleared, leaving
        // layout to the renderer.
        if (writeWidth is null)
        {
            for (int i = 0; i < targetCols; i++) grid.AppendChild(new GridColumn());
            ClearSimpleCellSpans(table, null);
            return;
        }
        foreach (var width in writeWidth)
            grid.AppendChild(new GridColumn { Width = width.ToString() });
        ClearSimpleCellSpans(table, writeWidth);
    }

    private static TableGrid EnsureTableGrid(Table table)
    {
        var grid = table.GetFirstChild<TableGrid>();
        if (grid is not null) return grid;
        grid = new TableGrid();
        var props = table.GetFirstChild<TableProperties>();
        // tblGrid must follow tblPr in the schema, so it goes right after it, or first when there
        // is no tblPr.
        if (props is not null) table.InsertAfter(grid, props);
        else table.PrependChild(grid);
        return grid;
    }

    private static List<int>? ReadColumnWidths(Table table)
    {
        var grid = table.GetFirstChild<TableGrid>();
        var gridWidths = grid?.Elements<GridColumn>().Select(col => ParsePositiveTwips(col.Width?.Value)).ToList();
        // Grid widths are used only if every gridCol has a positive value. Otherwise the first
        // row's tcW values are used, but only when all are in dxa.
        if (IsCompleteWidths(gridWidths)) return gridWidths!.ConvertAll(width => width!.Value);
        var firstRow = table.Elements<TableRow>().FirstOrDefault();
        if (firstRow is null) return null;
        var cellWidths = firstRow.Elements<TableCell>().Select(cell =>
        {
            var width = cell.TableCellProperties?.TableCellWidth;
            return width?.Type?.Value == TableWidthUnitValues.Dxa ? ParsePositiveTwips(width.Width?.Value) : null;
        }).ToList();
        return IsCompleteWidths(cellWidths) ? cellWidths.ConvertAll(width => width!.Value) : null;
    }

    private static bool IsCompleteWidths(List<int?>? widths) =>
        widths is { Count: > 0 } && widths.TrueForAll(width => width.HasValue && width.Value > 0);

    private static int? ParsePositiveTwips(string? value) =>
        int.TryParse(value, out var width) && width > 0 ? width : null;

    private static List<int>? RedistributeColumnWidths(List<int>? source, int targetCols)
    {
        if (source is not { Count: > 0 } || targetCols <= 0) return null;
        // Growing pads with the average width and then rescales. For example, [2000,4000] grown to
        // 3 becomes [2000,4000,3000], which rescales to [1333,2667,2000] and keeps the 6000 total.
        // Shrinking keeps the leading columns: [1000,2000,3000] cut to 2 gives [2000,4000].
        if (source.Count == targetCols) return source;
        var total = source.Sum();
        if (total <= 0) return null;
        var fitted = targetCols > source.Count
            ? source.Concat(Enumerable.Repeat(Math.Max(1, (int)Math.Round((double)total / source.Count)), targetCols - source.Count)).ToList()
            : source.Take(targetCols).ToList();
        return NormalizeWidths(fitted, total);
    }

    private static List<int> NormalizeWidths(List<int> widths, int total)
    {
        // Equal widths are split evenly from the total rather than scaled, e.g. 3 columns of 3000
        // cut to 2 give 4500 each and keep the original 9000; the last column takes the remainder.
        if (widths.TrueForAll(width => width == widths[0]))
            return Enumerable.Range(0, widths.Count).Select(i => Math.Max(1, total / widths.Count + (i == widths.Count - 1 ? total % widths.Count : 0))).ToList();
        var current = widths.Sum();
        // A zero or negative sum cannot be scaled proportionally, so each column gets an equal
        // share instead.
        if (current <= 0) return Enumerable.Repeat(Math.Max(1, total / widths.Count), widths.Count).ToList();
        var scaled = widths.Select(width => Math.Max(1, (int)Math.Round(width * (double)total / current))).ToList();
        scaled[^1] = Math.Max(1, scaled[^1] + (total - scaled.Sum())); // 必须守住原总宽
        return scaled;
    }

    private static List<int>? FallbackColumnWidths(Table table, int targetCols)
    {
        // A pct width of 5000 means full width, since pct is in fiftieths of a percent. Only then
        // is the body width split evenly.
        if (!IsFullWidthPercent(table) || targetCols <= 0) return null;
        return Enumerable.Repeat(Math.Max(1, BodyWidthTwips / targetCols), targetCols).ToList();
    }

    private static bool IsFullWidthPercent(Table table)
    {
        var width = table.GetFirstChild<TableProperties>()?.GetFirstChild<TableWidth>();
        return width?.Type?.Value == TableWidthUnitValues.Pct
            && string.Equals(width.Width?.Value, "5000", StringComparison.Ordinal);
    }

    /// <summary>
    /// 删掉模板表的 gridSpan/vMerge，并按新列宽重写每格的 tcW；没有列宽时清掉 tcW。
    /// </summary>
    private static void ClearSimpleCellSpans(Table table, List<int>? writeWidth)
    {
        var cellIndex = 0;
        foreach (var cell in table.Elements<TableRow>().SelectMany(row => row.Elements<TableCell>()))
        {
            var props = cell.TableCellProperties ?? (cell.TableCellProperties = new TableCellProperties());
            props.GridSpan = null;
            props.VerticalMerge = null;
            if (writeWidth is not { Count: > 0 })
            {
                props.TableCellWidth = null;
                continue;
            }
            // The index wraps after each full set of widths. Every row was already sized to the
            // width count, so each row restarts at the first width. The Math.Min call only guards
            // a shorter list.
            var width = writeWidth[Math.Min(cellIndex, writeWidth.Count - 1)];
            props.TableCellWidth = new TableCellWidth { Width = width.ToString(), Type = TableWidthUnitValues.Dxa };
            cellIndex++;
            if (cellIndex >= writeWidth.Count) cellIndex = 0;
        }
    }
}
