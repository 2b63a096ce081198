/*
 * Applies row and column edits, described by JSON operations, to a Word table. Each edit changes
 * the physical row and cell elements and, for column edits, the table's grid columns too.
 * Positions in the operations are 1-based. Row deletes, row copies and column deletes finish by
 * calling NormalizeVerticalMerges so the vertical merges stay consistent after the structure
 * changes.
 */
using System.Text.Json;
using Dorroza.NorraTo.Read;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Edit;

public static partial class TableEditEngine
{
    private static void InsertRows(Table table, JsonElement operation, ProtectionPolicy policy)
    {
        // The protection check runs before any row is built, so a rejected operation leaves the
        // table unchanged.
        RejectProtectedFormatSource(table, operation, policy);
        var at = Integer(operation, "at");
        var count = OptionalInteger(operation, "count") ?? 1;
        var format = Property(operation, "format");
        var mode = String(format, "mode");
        // This snapshot is only used to find the copy donor, so the donor row is looked up in the
        // table as it was before any insertion.
        var rows = table.Elements<TableRow>().ToList();
        TableRow? donor = null;
        if (mode == "copy")
        {
            var fromRow = Integer(Property(format, "from"), "row");
            donor = rows.ElementAtOrDefault(fromRow - 1) ?? throw Invalid($"format donor row {fromRow} is outside table");
        }
        else if (mode != "clear")
        {
            throw Invalid($"insertRows does not support format mode '{mode}'");
        }

        for (var i = 0; i < count; i++)
        {
            // In copy mode every new row uses the same donor. In clear mode the formatting row is
            // looked up again for each new position.
            var formatRow = donor ?? FormatNeighborRow(table, at + i, policy);
            var newRow = formatRow is null ? EmptyRow(table) : CloneEmptyRow(formatRow);
            if (formatRow is not null && RowIsProtected(table, formatRow, policy))
            {
                // Neighbor formatting preserves grid shape; protected run formatting must not spread with it.
                StripProtectedTypography(newRow);
            }
            // New rows go before the row currently at at+i. For example, with at=2 and count=2,
            // the first row goes before the old row 2 and the second goes before index 2 again,
            // which is still the old row 2. The new rows therefore stay in order. If the position
            // is past the end, the row is appended.
            var before = table.Elements<TableRow>().ElementAtOrDefault(at - 1 + i);
            if (before is null) table.Append(newRow);
            else before.InsertBeforeSelf(newRow);
        }
    }

    private static TableRow EmptyRow(Table table)
    {
        var row = new TableRow();
        // The row gets one cell per logical column, and at least one cell even when the grid
        // reports zero columns.
        var count = Math.Max(1, LogicalTableGrid.Build(table).ColumnCount);
        for (var i = 0; i < count; i++) row.Append(new TableCell(new Paragraph()));
        return row;
    }

    private static TableRow CloneEmptyRow(TableRow donor)
    {
        var row = (TableRow)donor.CloneNode(true);
        foreach (var cell in row.Elements<TableCell>())
        {
            var properties = cell.TableCellProperties;
            // Dropping the vertical merge keeps the cloned row from joining a merge in the donor's
            // column.
            if (properties != null) properties.VerticalMerge = null;
            Clear(cell);
        }
        return row;
    }

    private static void DeleteRows(Table table, JsonElement operation)
    {
        var rows = table.Elements<TableRow>().ToList();
        var indices = IndexSelection(operation, "rows");
        // Delete from the bottom up so earlier row indices remain valid throughout the selection.
        foreach (var index in indices.OrderDescending()) rows[index - 1].Remove();
        NormalizeVerticalMerges(table);
    }

    private static void CopyRows(Table table, JsonElement operation, bool move)
    {
        // Sorting the indices keeps the selected rows in their original order when they are
        // reinserted.
        var indices = IndexSelection(operation, "rows").Order().ToArray();
        var rows = table.Elements<TableRow>().ToList();
        var selected = indices.Select(index => rows[index - 1]).ToList();
        var clones = move ? selected : selected.Select(row => (TableRow)row.CloneNode(true)).ToList();
        if (move) foreach (var row in selected) row.Remove();
        // In move mode, "to" is resolved after the selected rows are removed. For example, moving
        // row 1 to 3 in a four-row table inserts it before the old row 4.
        var before = table.Elements<TableRow>().ElementAtOrDefault(Integer(operation, "to") - 1);
        foreach (var clone in clones)
        {
            if (before is null) table.Append(clone);
            else before.InsertBeforeSelf(clone);
        }
        NormalizeVerticalMerges(table);
    }

    private static void InsertColumns(Table table, JsonElement operation)
    {
        var at = Integer(operation, "at");
        var count = OptionalInteger(operation, "count") ?? 1;
        var format = Property(operation, "format");
        var mode = String(format, "mode");
        int? donorColumn = null;
        if (mode == "copy") donorColumn = Integer(Property(format, "from"), "column");
        else if (mode != "clear") throw Invalid($"insertColumns does not support format mode '{mode}'");

        foreach (var row in table.Elements<TableRow>())
        {
            // The donor is the logical cell covering the donor column in this row, so a merged
            // cell can act as donor.
            var donor = donorColumn is { } column ? LogicalTableGrid.Build(table).At(RowIndex(row), column).Element : null;
            // The anchor cell is found before insertion, so all count new cells land before it in
            // order. If no cell starts at that position, the new cells are appended.
            var before = PhysicalCellStartingAt(row, at);
            for (var i = 0; i < count; i++)
            {
                var cell = donor is null ? EmptyCell(row, at) : CloneEmptyCell(donor);
                if (before is null) row.Append(cell);
                else before.InsertBeforeSelf(cell);
            }
        }
        InsertGridColumns(table, at, count, donorColumn);
    }

    private static TableCell EmptyCell(TableRow row, int at)
    {
        // In clear mode, a new cell copies the formatting of the cell starting at the column to
        // its left, or of the row's first cell. A bare cell is built only when the row has no
        // cells.
        var donor = PhysicalCellStartingAt(row, Math.Max(1, at - 1)) ?? row.Elements<TableCell>().FirstOrDefault();
        if (donor is not null) return CloneEmptyCell(donor);
        return new TableCell(new Paragraph());
    }

    private static TableCell CloneEmptyCell(TableCell donor)
    {
        var cell = (TableCell)donor.CloneNode(true);
        var properties = cell.TableCellProperties;
        if (properties != null)
        {
            // Removing the span and the merge makes each new cell cover exactly one column.
            properties.GridSpan = null;
            properties.VerticalMerge = null;
        }
        Clear(cell);
        return cell;
    }
    private static void InsertGridColumns(Table table, int at, int count, int? donorColumn)
    {
        // If the table has no grid, an empty one is created so the grid columns can still be
        // inserted.
        var grid = table.GetFirstChild<TableGrid>() ?? table.PrependChild(new TableGrid());
        var columns = grid.Elements<GridColumn>().ToList();
        var donorGrid = donorColumn is { } column ? columns.ElementAtOrDefault(column - 1) : null;
        for (var i = 0; i < count; i++)
        {
            // In copy mode, the donor grid column is cloned, which keeps its width. Otherwise a
            // new GridColumn with no properties set is used.
            var next = donorGrid is null ? new GridColumn() : (GridColumn)donorGrid.CloneNode(true);
            var before = grid.Elements<GridColumn>().ElementAtOrDefault(at - 1 + i);
            if (before is null) grid.Append(next);
            else before.InsertBeforeSelf(next);
        }
    }

    private static void DeleteColumns(Table table, JsonElement operation)
    {
        // Columns are deleted from the right so that lower column numbers still point to the same
        // positions.
        foreach (var column in IndexSelection(operation, "columns").OrderDescending().ToArray())
        {
            foreach (var row in table.Elements<TableRow>())
            {
                var cell = PhysicalCellCovering(row, column);
                if (cell is null) { DeleteHole(row, column); continue; }
                var span = Span(cell);
                // A merged cell covering the column keeps its place and loses one column of span.
                // A cell covering only that column is removed.
                if (span > 1) SetSpan(cell, span - 1);
                else cell.Remove();
            }
            var grid = table.GetFirstChild<TableGrid>();
            grid?.Elements<GridColumn>().ElementAtOrDefault(column - 1)?.Remove();
        }
        NormalizeVerticalMerges(table);
    }

    private static void DeleteHole(TableRow row, int column)
    {
        var properties = row.TableRowProperties;
        var before = GridBefore(row);
        // Occupied counts the leading gridBefore positions plus every cell's span. For example,
        // with gridBefore=2, spans totalling 3 and gridAfter=1, occupied is 5. Column 6 then falls
        // in gridAfter, which drops to 0.
        var occupied = before + row.Elements<TableCell>().Sum(Span);
        if (column <= before) { SetGridHoleCount<GridBefore>(properties, before - 1); return; }
        var after = properties?.GetFirstChild<GridAfter>()?.Val?.Value ?? 0;
        if (column > occupied && column <= occupied + after)
        {
            SetGridHoleCount<GridAfter>(properties, after - 1);
            return;
        }
        // A column past both the cells and gridAfter falls through with no change. An uncovered
        // column inside the row is an error.
        if (column <= occupied) throw Invalid($"logical column {column} is an unoccupied interior position in row {RowIndex(row)}");
    }

    private static void SetGridHoleCount<T>(TableRowProperties? properties, int count)
        where T : DecimalNumberType, new()
    {
        if (properties is null) return;
        // The old value is removed first so the row never holds two entries. A count of zero
        // leaves no element at all.
        properties.RemoveAllChildren<T>();
        if (count > 0)
        {
            properties.Append(new T { Val = count });
        }
    }

    private static void CopyColumns(Table table, JsonElement operation, bool move)
    {
        var indices = IndexSelection(operation, "columns").Order().ToArray();
        var target = Integer(operation, "to");
        foreach (var row in table.Elements<TableRow>())
        {
            // A horizontally merged cell is one physical column. Copying its visual span
            // into every covered column would duplicate contents and distort geometry.
            var selected = indices.Select(index => PhysicalCellStartingAt(row, index) ??
                throw Invalid($"logical column {index} is not an independent cell in row {RowIndex(row)}")).ToList();
            var clones = move ? selected : selected.Select(cell => (TableCell)cell.CloneNode(true)).ToList();
            if (move) foreach (var cell in selected) cell.Remove();
            // The target is resolved per row after removal, the same way as in CopyRows.
            var before = PhysicalCellStartingAt(row, target);
            foreach (var clone in clones)
            {
                if (before is null) row.Append(clone); else before.InsertBeforeSelf(clone);
            }
        }
        var grid = table.GetFirstChild<TableGrid>();
        if (grid is null) return;
        // ElementAt throws when a selected index is past the grid's column count.
        var selectedColumns = indices.Select(index => grid.Elements<GridColumn>().ElementAt(index - 1)).ToList();
        var columnClones = move ? selectedColumns : selectedColumns.Select(column => (GridColumn)column.CloneNode(true)).ToList();
        if (move) foreach (var column in selectedColumns) column.Remove();
        var beforeColumn = grid.Elements<GridColumn>().ElementAtOrDefault(target - 1);
        foreach (var clone in columnClones)
        {
            if (beforeColumn is null) grid.Append(clone); else beforeColumn.InsertBeforeSelf(clone);
        }
    }
}
