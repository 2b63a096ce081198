namespace Dorroza.NorraTo.Read;

using W = DocumentFormat.OpenXml.Wordprocessing;

/// <summary>
/// Shared vMerge placement: rows are scanned in order; each cell keeps its declared
/// gridSpan; a vMerge="continue" cell joins the vertically merged region above it at
/// the same starting column. This yields uniform rectangular merge geometry regardless
/// of how the source numbered its cells.
/// </summary>
internal static class TableMergeGrid
{
    internal sealed class Cell
    {
        internal Cell(W.TableCell tc, int start, int span, bool mergedUp)
        {
            Tc = tc; Start = start; Span = span; MergedUp = mergedUp; RowSpan = 1;
        }

        internal W.TableCell Tc { get; }
        internal int Start { get; }
        internal int Span { get; }
        internal int RowSpan { get; set; }

        /// <summary>True when the cell continued a vertically merged region from the row above.</summary>
        internal bool MergedUp { get; }
    }

    internal static List<List<Cell>> Build(W.Table table) => Build(table, out _, out _);

    /// <summary>Also hands out the owner matrix (row, grid column → owning cell, null for a hole) and its width.</summary>
    internal static List<List<Cell>> Build(W.Table table, out Cell[][] owners, out int cols)
    {
        // Rows are materialised once so that every later pass indexes the same row list the owner
        // matrix was sized from.
        List<W.TableRow> rows = [.. table.Elements<W.TableRow>()];
        // The widest row wins over the tblGrid column count. The grid count is used only when no
        // row reports any width, so that every row's full width fits in the matrix.
        cols = ColCount(table, rows);
        owners = new Cell[rows.Count][];
        for (int i = 0; i < rows.Count; i++)
            owners[i] = new Cell[cols];

        var result = new List<List<Cell>>(rows.Count);
        for (int r = 0; r < rows.Count; r++)
            result.Add(PlaceRow(rows, owners, r, cols));
        return result;
    }

    private static bool IsContinue(W.TableCell c)
    {
        var vm = c.TableCellProperties?.VerticalMerge;
        // A vMerge element with no val counts as a continue. Only an explicit restart opens a new
        // region.
        return vm is not null && vm.Val?.Value != W.MergedCellValues.Restart;
    }

    private static bool HasVMerge(W.TableCell c) => c.TableCellProperties?.VerticalMerge is not null;

    private static List<Cell> PlaceRow(
        List<W.TableRow> rows,
        Cell[][] owners,
        int r,
        int cols)
    {
        var placed = new List<Cell>();
        var row = rows[r];
        // This must run before the cells are placed, because SkipOccupied relies on the columns
        // claimed here to push this row's first real cell rightward.
        ExtendLeadingHoles(rows, owners, r, cols);

        int col = GridBefore(row);
        foreach (var c in row.Elements<W.TableCell>())
        {
            int span = GridSpan(c);
            // Once every column is claimed, col can reach cols. A cell placed there gets Start >=
            // cols, and Mark writes nothing for it.
            col = SkipOccupied(owners[r], col, cols);

            Cell owner;
            if (IsContinue(c))
            {
                // Only the owner at this exact start column is looked up. With no row above or a
                // hole above, the continue cell falls through and opens a new region.
                owner = OwnerAbove(owners, r, col);
                if (owner is not null)
                {
                    owner.RowSpan++;
                    // The owner's full span is marked, not this cell's, so the region stays a
                    // rectangle. col still advances by this cell's own span.
                    Mark(owners, r, owner.Start, owner.Span, owner);
                    placed.Add(new Cell(c, col, span, mergedUp: true));
                    col += span;
                    continue;
                }
            }

            owner = new Cell(c, col, span, mergedUp: false);
            Mark(owners, r, col, span, owner);
            placed.Add(owner);
            col += span;
        }
        return placed;
    }

    /// <summary>
    /// Sibling merge sets can overlap from either orientation. A short header row may
    /// therefore start later than the columns owned by a taller grouped header above it.
    /// Word allows one row to have fewer cells than the grid; do not let those holes
    /// become open-ended span placeholders. Extend only exact existing vMerge owners,
    /// until this row's logical width matches the widest row in the table.
    /// </summary>
    private static void ExtendLeadingHoles(
        List<W.TableRow> rows,
        Cell[][] owners,
        int r,
        int cols)
    {
        if (r == 0)
            return;
        var row = rows[r];
        // A row that states its own continue cells is left to the normal vMerge placement.
        if (row.Elements<W.TableCell>().Any(IsContinue))
            return;
        if (FirstSpan(row) > 1)
            return; // A wide leading cell is a banner, not proof of an orphaned left edge.

        // The deficit against the widest row, plus gridBefore. Example: widest row 6, this row 4
        // wide with gridBefore 1, target 2 + 1 = 3.
        int target = Math.Max(
                         0,
                         rows.Max(RowWidth) - RowWidth(row))
                     + GridBefore(row);
        if (target <= 0)
            return;

        int col = 0, added = 0;
        int gridBefore = GridBefore(row);
        while (col < cols && added < target)
        {
            var owner = owners[r - 1][col];
            // Only a vMerge owner that starts exactly at this column can be extended.
            if (owner is null || !HasVMerge(owner.Tc) || owner.Start != col)
            {
                // Inside the row's gridBefore columns keep scanning for vMerge owners;
                // past them, stop.
                if (col >= gridBefore)
                    break;
                col++;
                continue;
            }
            if (owners[r][col] is not null)
            {
                col += owner.Span;
                continue;
            }
            // An owner wider than the remaining target is never extended, so the row never grows
            // past the widest row.
            if (owner.Span > target - added)
                break;
            owner.RowSpan++;
            Mark(owners, r, owner.Start, owner.Span, owner);
            added += owner.Span;
            col += owner.Span;
        }
    }

    private static int FirstSpan(W.TableRow row)
    {
        var cell = row.Elements<W.TableCell>().FirstOrDefault();
        // An empty row reports 1, so it is not treated as a banner.
        return cell is null ? 1 : GridSpan(cell);
    }

    private static Cell OwnerAbove(Cell[][] owners, int r, int col)
        => r > 0 && col >= 0 && col < owners[r - 1].Length
            ? owners[r - 1][col]
            : null;

    private static int SkipOccupied(Cell[] line, int col, int cols)
    {
        while (col < cols && line[col] is not null)
            col++;
        return col;
    }

    private static void Mark(Cell[][] owners, int r, int start, int span, Cell owner)
    {
        // Clamped to the row bounds. Out-of-range starts or spans write nothing and never throw.
        int end = Math.Min(owners[r].Length, start + span);
        int begin = Math.Max(0, start);
        for (int c = begin; c < end; c++)
            owners[r][c] = owner;
    }

    private static int ColCount(W.Table table, List<W.TableRow> rows)
    {
        var fromGrid = table.GetFirstChild<W.TableGrid>()?.Elements<W.GridColumn>().Count() ?? 0;
        int fromRows = rows.Select(RowWidth).DefaultIfEmpty(0).Max();
        return fromRows > 0 ? fromRows : fromGrid;
    }

    internal static int InferredColumnCount(W.Table table)
    {
        return table.Elements<W.TableRow>()
                .Select(RowWidth)
                .DefaultIfEmpty(0)
                .Max();
    }

    private static int RowWidth(W.TableRow row)
        => GridBefore(row) + row.Elements<W.TableCell>().Sum(GridSpan) + GridAfter(row);

    /// <summary>
    /// A missing gridSpan means the cell occupies one column.
    /// </summary>
    private static int GridSpan(W.TableCell c)
        => c.TableCellProperties?.GridSpan?.Val?.Value ?? 1;

    private static int GridBefore(W.TableRow row)
        => row.TableRowProperties?.GetFirstChild<W.GridBefore>()?.Val?.Value ?? 0;

    private static int GridAfter(W.TableRow row)
        => row.TableRowProperties?.GetFirstChild<W.GridAfter>()?.Val?.Value ?? 0;
}
