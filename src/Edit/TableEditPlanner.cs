/*
 * Checks a JSON list of table-edit operations against an in-memory model of a Word table's logical
 * grid and reports each operation's row and column count before and after it. Plan builds the
 * model once with FromTable and then runs the operations in order through Apply, so each operation
 * is judged against the grid left by the ones before it. The model is a State holding one Owner
 * reference per grid position. Positions that share one Owner object form a merged cell, and a
 * null entry marks a position the grid reports as unoccupied. Any invalid operation throws
 * RpcException, which ends the whole plan, and ResolveTable separately maps a slash path to a
 * Table element.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;
namespace Dorroza.NorraTo.Edit;
public static class TableEditPlanner
{
    /// <summary>
    /// Plans table edit operations or throws RpcException with message for invalid/unsafe ops.
    /// </summary>
    public static PlanResult Plan(Table table, JsonElement operations)
    {
        // The ValueKind test must come first because JsonElement.GetArrayLength throws on a
        // non-array, and the || short-circuit skips it in that case.
        if (operations.ValueKind != JsonValueKind.Array || operations.GetArrayLength() == 0)
        {
            throw Invalid("operations must be a non-empty array");
        }

        // The model is mutated by structural actions, so the starting size is captured before the
        // loop runs.
        var state = FromTable(table);
        var initialSize = state.Size;
        var trace = new List<PlannedOperation>(operations.GetArrayLength());
        var index = 0;
        foreach (var operation in operations.EnumerateArray())
        {
            // Incremented before use, so the first operation is reported as number 1.
            index++;
            var before = state.Size;
            // A missing or empty action throws here, and an unknown non-empty action throws in
            // Apply's default branch.
            var action = String(operation, "action");
            // The caller runs one operation at a time and names its number and action itself.
            Apply(state, action, operation);

            // Validation-only actions leave the model untouched, so their Before and After sizes
            // are equal.
            trace.Add(new PlannedOperation(index, action, before, state.Size));
        }

        return new PlanResult(initialSize, state.Size, trace);
    }

    /// <summary>
    /// Resolves table object at path (e.g., /body/tbl[1]) with 1-based indexes.
    /// </summary>
    public static Table ResolveTable(Body body, string path)
    {
        // RemoveEmptyEntries drops the leading slash and any doubled slashes, so "/body/tbl[1]"
        // splits into ["body", "tbl[1]"].
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Requires at least one segment after "body", so a bare "/body" is rejected.
        if (segments.Length < 2 || segments[0] != "body")
        {
            throw Invalid("table path must start with /body/tbl[N]: " + path);
        }

        OpenXmlElement current = body;
        foreach (var segment in segments.Skip(1))
        {
            // Only plain digits match, so a sign can never reach int.Parse, but "tbl[0]" still
            // matches and is caught by the check below.
            var match = Regex.Match(segment, @"^(tbl|tr|tc)\[(\d+)\]$");
            if (!match.Success)
            {
                throw Invalid("unsupported table path segment '" + segment + "': " + path);
            }

            var index = int.Parse(match.Groups[2].Value) - 1;
            if (index < 0)
            {
                throw Invalid("table path indexes are 1-based: " + path);
            }

            // tbl is searched among the direct children of any element, so a nested table is
            // reached through a cell, as in /body/tbl[2]/tr[1]/tc[3]/tbl[1]. tr is accepted only
            // under a Table and tc only under a TableRow. Any other combination, or an index past
            // the end, reports "not found" with code -32000 instead of the invalid-params code.
            current = match.Groups[1].Value switch
            {
                "tbl" => (OpenXmlElement?)current.Elements<Table>().ElementAtOrDefault(index),
                "tr" when current is Table => current.Elements<TableRow>().ElementAtOrDefault(index),
                "tc" when current is TableRow => current.Elements<TableCell>().ElementAtOrDefault(index),
                _ => null,
            } ?? throw new RpcException(-32000, "table path not found: " + path);
        }

        // A path that resolves to a row or a cell is rejected, because callers need a Table.
        return current as Table ?? throw Invalid("table path must end at tbl[N]: " + path);
    }

    private static State FromTable(Table table)
    {
        // grid.At gives, for each 1-based position, the coordinates of the cell that owns it.
        var grid = LogicalTableGrid.Build(table);
        // Keying owners by their coordinates gives every position of one merged cell the same
        // Owner instance. All later merge checks depend on this, because they compare Owners by
        // reference.
        var owners = new Dictionary<(int Row, int Column), Owner>();
        var cells = new List<List<Owner>>(grid.RowCount);
        for (var row = 1; row <= grid.RowCount; row++)
        {
            var line = new List<Owner>(grid.ColumnCount);
            for (var column = 1; column <= grid.ColumnCount; column++)
            {
                try
                {
                    var position = grid.At(row, column);
                    var key = (position.OwnerRow, position.OwnerColumn);
                    if (!owners.TryGetValue(key, out var owner))
                    {
                        owner = new Owner(key.OwnerRow, key.OwnerColumn);
                        owners[key] = owner;
                    }

                    line.Add(owner);
                }
                catch (InvalidOperationException)
                {
                    line.Add(null!);
                }
            }

            cells.Add(line);
        }

        return new State(cells);
    }

    private static void Apply(State state, string action, JsonElement operation)
    {
        // Row and column actions and merge and split change the model. The cell actions only check
        // addresses against it and leave the size unchanged.
        switch (action)
        {
            case "insertRows":
                state.InsertRows(Integer(operation, "at"), OptionalInteger(operation, "count") ?? 1);
                break;
            case "deleteRows":
                state.DeleteRows(IndexSelection(operation, "rows"));
                break;
            case "copyRows":
                state.CopyRows(IndexSelection(operation, "rows"), Integer(operation, "to"));
                break;
            case "moveRows":
                state.MoveRows(IndexSelection(operation, "rows"), Integer(operation, "to"));
                break;
            case "insertColumns":
                state.InsertColumns(Integer(operation, "at"), OptionalInteger(operation, "count") ?? 1);
                break;
            case "deleteColumns":
                state.DeleteColumns(IndexSelection(operation, "columns"));
                break;
            case "copyColumns":
                state.CopyColumns(IndexSelection(operation, "columns"), Integer(operation, "to"));
                break;
            case "moveColumns":
                state.MoveColumns(IndexSelection(operation, "columns"), Integer(operation, "to"));
                break;
            // Content writes are allowed only on an owner cell, that is, the top-left anchor of a
            // merge or an unmerged cell.
            case "setCellContent":
                RequireWritableCell(state, Property(operation, "cell"));
                break;
            case "setCells":
                foreach (var entry in Array(operation, "cells"))
                {
                    RequireWritableCell(state, Property(entry, "cell"));
                }
                break;
            case "clearCells":
            case "setCellProperties":
                ValidateCellSelection(state, operation);
                break;
            // The source is a single owner cell or a whole range, and its shape sets the size of
            // the destination rectangle.
            case "copyCells":
            {
                var from = Property(operation, "from");
                int rows, columns;
                if (from.TryGetProperty("cell", out var cell))
                {
                    state.RequireWritableCell(Integer(cell, "row"), Integer(cell, "column"));
                    rows = columns = 1;
                }
                else
                {
                    var (fromRow, fromColumn, toRow, toColumn) = Range(from);
                    state.ValidateWholeRange(fromRow, fromColumn, toRow, toColumn);
                    // Example: a source range (2,1)..(3,2) gives rows = 2 and columns = 2.
                    rows = toRow - fromRow + 1;
                    columns = toColumn - fromColumn + 1;
                }

                // With that 2x2 shape, a destination of (5,4) validates (5,4)..(6,5). It must lie
                // inside the table and must not cut through any merged cell.
                var destination = Property(operation, "to");
                state.ValidateWholeRange(
                    Integer(destination, "row"),
                    Integer(destination, "column"),
                    Integer(destination, "row") + rows - 1,
                    Integer(destination, "column") + columns - 1);
                break;
            }
            // These actions are accepted without any check and do not affect the planned size.
            case "appendData":
            case "upsertData":
            case "replaceData":
            case "patchData":
            case "clearData":
            case "setTableProperties":
            case "setRowProperties":
            case "setColumnProperties":
                break;
            case "mergeCells":
            {
                var (row, column, rowTo, columnTo) = Range(operation);
                state.Merge(row, column, rowTo, columnTo);
                break;
            }
            // The requested rows and columns must equal the merge's current span. State.Split
            // rejects any other split shape.
            case "splitCell":
            {
                var cell = Property(operation, "cell");
                state.Split(Integer(cell, "row"), Integer(cell, "column"), Integer(operation, "rows"), Integer(operation, "columns"));
                break;
            }
            default:
                throw Invalid("planner does not support action '" + action + "' yet");
        }
    }

    private static void ValidateCellSelection(State state, JsonElement operation)
    {
        // An explicit "cells" array takes precedence, and "range" is read only when "cells" is
        // absent.
        if (operation.TryGetProperty("cells", out var selected))
        {
            if (selected.ValueKind != JsonValueKind.Array || selected.GetArrayLength() == 0)
            {
                throw Invalid("'cells' must be a non-empty array");
            }

            foreach (var entry in selected.EnumerateArray())
            {
                RequireWritableCell(state, entry);
            }

            return;
        }

        var (row, column, rowTo, columnTo) = Range(operation);
        state.ValidateWholeRange(row, column, rowTo, columnTo);
    }

    /// <summary>
    /// Reads the nested shape {"range": {"from": {row, column}, "to": {row, column}}}.
    /// </summary>
    private static (int Row, int Column, int RowTo, int ColumnTo) Range(JsonElement operation)
    {
        var range = Property(operation, "range");
        var from = Property(range, "from");
        var to = Property(range, "to");
        return (Integer(from, "row"), Integer(from, "column"), Integer(to, "row"), Integer(to, "column"));
    }

    private static void RequireWritableCell(State state, JsonElement address)
    {
        state.RequireWritableCell(Integer(address, "row"), Integer(address, "column"));
    }

    private static IReadOnlyCollection<int> IndexSelection(JsonElement operation, string name)
    {
        var selection = Property(operation, name);
        if (selection.ValueKind == JsonValueKind.Array)
        {
            // Distinct makes [2, 2, 3] count as two rows. DeleteRows and DeleteColumns depend on
            // this when they compare the count against the table size.
            return selection.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var index) ? index : throw Invalid(name + " must hold integers")).Distinct().ToArray();
        }

        if (selection.ValueKind == JsonValueKind.Object)
        {
            var start = Integer(selection, "start");
            var end = Integer(selection, "end");
            if (end < start)
            {
                throw Invalid(name + " range end must not precede start");
            }

            // Example: {"start": 2, "end": 4} gives [2, 3, 4]. An empty array still passes here
            // and is rejected later by ValidateSelection.
            return Enumerable.Range(start, end - start + 1).ToArray();
        }

        throw Invalid(name + " must be an index array or range");
    }

    private static void ValidateSelection(IReadOnlyCollection<int> selected, int maximum, string kind)
    {
        if (selected.Count == 0)
        {
            throw Invalid(kind + " selection must not be empty");
        }

        // Only the first out-of-range index, in selection order, is reported.
        var invalid = selected.Where(index => index < 1 || index > maximum).ToArray();
        if (invalid.Length > 0)
        {
            throw Invalid($"{kind} {invalid[0]} is outside 1..{maximum}");
        }
    }

    /// <summary>
    /// Expects ascending input. Example: [2, 3, 5] fails at 5 because 5 is not 3 + 1.
    /// </summary>
    private static void RequireContiguous(IReadOnlyList<int> indexes, string action)
    {
        for (var i = 1; i < indexes.Count; i++)
        {
            if (indexes[i] != indexes[i - 1] + 1)
            {
                throw Invalid(action + " requires one contiguous range");
            }
        }
    }

    private static JsonElement Property(JsonElement value, string name)
    {
        // A non-object parent is reported as a missing property too, so a scalar given where an
        // object is expected reads "missing 'name'".
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out var property))
        {
            throw Invalid("missing '" + name + "'");
        }

        return property;
    }

    private static IEnumerable<JsonElement> Array(JsonElement value, string name)
    {
        var property = Property(value, name);
        if (property.ValueKind != JsonValueKind.Array)
        {
            throw Invalid("'" + name + "' must be an array");
        }

        return property.EnumerateArray();
    }

    private static string String(JsonElement value, string name)
    {
        var property = Property(value, name);
        // Rejects non-strings and empty strings alike.
        return property.ValueKind == JsonValueKind.String && property.GetString() is { Length: > 0 } text ? text : throw Invalid("'" + name + "' must be a non-empty string");
    }

    private static int Integer(JsonElement value, string name)
    {
        var property = Property(value, name);
        return property.TryGetInt32(out var number) ? number : throw Invalid("'" + name + "' must be an integer");
    }

    private static int? OptionalInteger(JsonElement value, string name)
    {
        // Returns null only when the property is absent. A present value such as 1.5 or "2"
        // throws.
        if (!value.TryGetProperty(name, out var property)) return null;
        return property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var number) ? number : throw Invalid("'" + name + "' must be an integer");
    }

    /// <summary>
    /// Every validation failure uses the invalid-params code. The one exception is ResolveTable's
    /// "not found" path.
    /// </summary>
    private static RpcException Invalid(string message) => new(RpcErrorCodes.InvalidParams, message);

    public sealed record Size(int Rows, int Columns);
    public sealed record PlannedOperation(int Index, string Action, Size Before, Size After);
    public sealed record PlanResult(Size Before, Size After, IReadOnlyList<PlannedOperation> Operations);
    /// <summary>
    /// Row and Column hold the anchor coordinates of a logical cell. They are mutable so that
    /// NormalizeOwners can move the anchor after rows or columns shift.
    /// </summary>
    private sealed class Owner(int row, int column)
    {
        internal int Row { get; set; } = row;
        internal int Column { get; set; } = column;
    }

    private sealed class State(List<List<Owner>> cells)
    {
        /// <summary>
        /// Indexed as Cells[row - 1][column - 1]. Every operation inserts into or removes from all
        /// rows alike, so all rows keep the same length and Columns can read the first row.
        /// </summary>
        internal List<List<Owner>> Cells { get; } = cells;
        internal int Rows => Cells.Count;
        internal int Columns => Cells.Count == 0 ? 0 : Cells[0].Count;
        internal Size Size => new(Rows, Columns);

        internal Owner RequireWritableCell(int row, int column)
        {
            // The bounds are 1-based and inclusive, and an empty table rejects every address.
            if (row < 1 || column < 1 || row > Rows || column > Columns)
            {
                throw Invalid($"cell ({row},{column}) is outside {Rows}x{Columns} table");
            }

            var owner = Cells[row - 1][column - 1] ?? throw Invalid($"logical cell ({row},{column}) is an unoccupied grid position");
            // A position whose owner sits elsewhere is covered by a merge. Example: after merging
            // (2,2)..(3,3), writing (3,3) fails and names owner (2,2) and the range (2,2)..(3,3).
            if (owner.Row != row || owner.Column != column)
            {
                // Each group's entries all hold the same Owner, so group[0].Owner identifies the
                // group. The range end is the largest row and column in it.
                var group = AllOwnerCells().Single(group => ReferenceEquals(group[0].Owner, owner));
                var rowTo = group.Max(position => position.Row);
                var columnTo = group.Max(position => position.Column);
                throw Invalid(
                    $"cell ({row},{column}) is covered by owner ({owner.Row},{owner.Column}); " +
                    $"merged range is ({owner.Row},{owner.Column})..({rowTo},{columnTo}). " +
                    $"Write the owner cell ({owner.Row},{owner.Column}) instead");
            }

            return owner;
        }

        internal void InsertRows(int at, int count)
        {
            // at = Rows + 1 appends after the last row.
            if (at < 1 || at > Rows + 1)
            {
                throw Invalid($"row insertion point {at} is outside 1..{Rows + 1}");
            }

            if (count < 1)
            {
                throw Invalid("insertRows count must be at least 1");
            }

            // Inserting must not split a merge that spans the boundary between rows at - 1 and at.
            RejectRowBoundaryInsideMerge(at);
            for (var offset = 0; offset < count; offset++)
            {
                var row = new List<Owner>(Columns);
                for (var column = 1; column <= Columns; column++)
                {
                    row.Add(new Owner(at + offset, column));
                }

                // Example: at = 2 and count = 2 insert at list indexes 1 and 2, and the old row 2
                // becomes row 4.
                Cells.Insert(at - 1 + offset, row);
            }

            // Owners below the insertion point have moved down, so their stored coordinates are
            // recomputed.
            NormalizeOwners();
        }

        internal void DeleteRows(IReadOnlyCollection<int> rows)
        {
            ValidateSelection(rows, Rows, "row");
            // The selection is distinct, so Count is the number of rows removed. Removing all of
            // them is refused.
            if (rows.Count >= Rows)
            {
                throw Invalid("deleteRows cannot remove the table's last row");
            }

            // Removing from the bottom up keeps the remaining indexes valid. Example: [2, 4]
            // removes list index 3 and then 1.
            foreach (var row in rows.OrderDescending())
            {
                Cells.RemoveAt(row - 1);
            }

            // If a merge's top row was deleted, its anchor moves to the smallest remaining row.
            NormalizeOwners();
        }

        internal void InsertColumns(int at, int count)
        {
            // at = Columns + 1 appends after the last column.
            if (at < 1 || at > Columns + 1)
            {
                throw Invalid($"column insertion point {at} is outside 1..{Columns + 1}");
            }

            if (count < 1)
            {
                throw Invalid("insertColumns count must be at least 1");
            }

            RejectColumnBoundaryInsideMerge(at);
            for (var row = 0; row < Rows; row++)
            {
                for (var offset = 0; offset < count; offset++)
                {
                    // The stored coordinates are provisional, and NormalizeOwners sets the final
                    // values.
                    Cells[row].Insert(at - 1 + offset, new Owner(row + 1, at + offset));
                }
            }

            NormalizeOwners();
        }

        internal void DeleteColumns(IReadOnlyCollection<int> columns)
        {
            ValidateSelection(columns, Columns, "column");
            if (columns.Count >= Columns)
            {
                throw Invalid("deleteColumns cannot remove the table's last column");
            }

            foreach (var row in Cells)
            {
                // The same descending order is applied in every row, so all rows stay the same
                // length.
                foreach (var column in columns.OrderDescending())
                {
                    row.RemoveAt(column - 1);
                }
            }

            NormalizeOwners();
        }

        internal void CopyRows(IReadOnlyCollection<int> rows, int to)
        {
            ValidateSelection(rows, Rows, "row");
            // to is a position in the table before the insert, and Rows + 1 appends.
            if (to < 1 || to > Rows + 1)
            {
                throw Invalid($"row destination {to} is outside 1..{Rows + 1}");
            }

            // Each merge must lie wholly inside or wholly outside the copied rows.
            EnsureWholeOwners(rows, byRow: true);
            RejectRowBoundaryInsideMerge(to);
            // Rows are copied in ascending order whatever the selection order was, and they are
            // cloned so the copies get their own Owners.
            var copied = CloneRows(rows.Order().Select(index => Cells[index - 1]));
            Cells.InsertRange(to - 1, copied);
            NormalizeOwners();
        }

        internal void MoveRows(IReadOnlyCollection<int> rows, int to)
        {
            ValidateSelection(rows, Rows, "row");
            var ordered = rows.Order().ToArray();
            RequireContiguous(ordered, "moveRows");
            EnsureWholeOwners(rows, byRow: true);
            // The row lists themselves are moved, so merges inside the block keep their shared
            // Owner references.
            var moved = ordered.Select(index => Cells[index - 1]).ToList();
            foreach (var row in ordered.OrderDescending())
            {
                Cells.RemoveAt(row - 1);
            }

            // to is checked against the table after the rows are removed. Example: moving [2, 3]
            // in 5 rows to 4 appends them, giving the order 1, 4, 5, 2, 3. If the check throws,
            // Plan ends and the mutated model is dropped.
            if (to < 1 || to > Rows + 1)
            {
                throw Invalid($"row destination {to} is outside post-removal range 1..{Rows + 1}");
            }

            RejectRowBoundaryInsideMerge(to);

            Cells.InsertRange(to - 1, moved);
            NormalizeOwners();
        }

        internal void CopyColumns(IReadOnlyCollection<int> columns, int to)
        {
            ValidateSelection(columns, Columns, "column");
            if (to < 1 || to > Columns + 1)
            {
                throw Invalid($"column destination {to} is outside 1..{Columns + 1}");
            }

            // Any merged cell touching a selected column blocks copying and moving, even a purely
            // vertical merge.
            EnsureUnmergedColumns(columns);
            RejectColumnBoundaryInsideMerge(to);
            foreach (var row in Cells)
            {
                // Each copied position gets its own Owner with placeholder coordinates, so copied
                // columns are always unmerged.
                var copied = columns.Order().Select(_ => new Owner(1, 1)).ToList();
                row.InsertRange(to - 1, copied);
            }

            NormalizeOwners();
        }

        internal void MoveColumns(IReadOnlyCollection<int> columns, int to)
        {
            ValidateSelection(columns, Columns, "column");
            var ordered = columns.Order().ToArray();
            RequireContiguous(ordered, "moveColumns");
            EnsureUnmergedColumns(columns);
            foreach (var row in Cells)
            {
                // Moved entries are taken per row before removal, so each row keeps its own Owner
                // references.
                var moved = ordered.Select(index => row[index - 1]).ToList();
                foreach (var column in ordered.OrderDescending())
                {
                    row.RemoveAt(column - 1);
                }

                if (to < 1 || to > row.Count + 1)
                {
                    throw Invalid($"column destination {to} is outside post-removal range 1..{row.Count + 1}");
                }

                // Refuses to insert between two positions that share an Owner, which would split a
                // horizontal merge.
                if (to > 1 && to <= row.Count && row[to - 2] is { } left && ReferenceEquals(left, row[to - 1]))
                {
                    throw Invalid($"moveColumns to {to} crosses merged owner ({left.Row},{left.Column})");
                }

                row.InsertRange(to - 1, moved);
            }

            NormalizeOwners();
        }

        /// <summary>
        /// A range passes only if every position in it is occupied and every merge is either fully
        /// inside it or fully outside it.
        /// </summary>
        internal void ValidateWholeRange(int rowFrom, int columnFrom, int rowTo, int columnTo)
        {
            ValidateRangeBounds(rowFrom, columnFrom, rowTo, columnTo);
            var selected = new HashSet<(int Row, int Column)>();
            for (var row = rowFrom; row <= rowTo; row++)
            {
                for (var column = columnFrom; column <= columnTo; column++)
                {
                    if (Cells[row - 1][column - 1] is null)
                    {
                        throw Invalid($"logical cell ({row},{column}) is an unoccupied grid position");
                    }

                    selected.Add((row, column));
                }
            }

            // Example: with (2,2)..(2,3) merged, the range (1,1)..(2,2) touches (2,2) but not
            // (2,3), so it cuts through the merge.
            foreach (var group in AllOwnerCells())
            {
                var touches = group.Any(position => selected.Contains((position.Row, position.Column)));
                var contained = group.All(position => selected.Contains((position.Row, position.Column)));
                if (touches && !contained)
                {
                    var owner = group[0].Owner;
                    throw Invalid($"range cuts through merged owner ({owner.Row},{owner.Column})");
                }
            }
        }

        internal void Merge(int rowFrom, int columnFrom, int rowTo, int columnTo)
        {
            ValidateWholeRange(rowFrom, columnFrom, rowTo, columnTo);
            // One new Owner replaces every position in the range, including any smaller merges
            // that ValidateWholeRange found fully inside it. Its coordinates are already the
            // top-left, so no normalization is needed.
            var owner = new Owner(rowFrom, columnFrom);
            for (var row = rowFrom; row <= rowTo; row++)
            {
                for (var column = columnFrom; column <= columnTo; column++)
                {
                    Cells[row - 1][column - 1] = owner;
                }
            }
        }

        internal void Split(int row, int column, int requestedRows, int requestedColumns)
        {
            var owner = RequireWritableCell(row, column);
            var group = AllOwnerCells().Single(group => ReferenceEquals(group[0].Owner, owner));
            // The span is counted as distinct rows and columns. Example: a 2x3 merge gives rows =
            // 2 and columns = 3, and only splitCell with rows 2 and columns 3 is accepted.
            var rows = group.Select(position => position.Row).Distinct().Count();
            var columns = group.Select(position => position.Column).Distinct().Count();
            if (rows == 1 && columns == 1)
            {
                throw Invalid($"cell ({row},{column}) is not merged");
            }

            if (requestedRows != rows || requestedColumns != columns)
            {
                throw Invalid($"splitCell requested {requestedRows}x{requestedColumns}, but owner ({row},{column}) spans {rows}x{columns}");
            }

            foreach (var position in group)
            {
                // Each position gets a separate Owner at its own coordinates, so the cells are
                // plain again.
                Cells[position.Row - 1][position.Column - 1] = new Owner(position.Row, position.Column);
            }
        }

        private void RejectRowBoundaryInsideMerge(int at)
        {
            // Inserting at the first row or after the last row cannot fall inside a merge. The
            // same check runs for copy and move destinations.
            if (at <= 1 || at > Rows)
            {
                return;
            }

            for (var column = 0; column < Columns; column++)
            {
                // Example: an Owner covering rows 2–3 in one column makes at = 3 fail, because
                // Cells[1] and Cells[2] share it in that column.
                var above = Cells[at - 2][column];
                if (above is not null && ReferenceEquals(above, Cells[at - 1][column]))
                {
                    throw Invalid($"insertRows at {at} crosses merged owner ({above.Row},{above.Column})");
                }
            }
        }

        private void RejectColumnBoundaryInsideMerge(int at)
        {
            // The column counterpart of the row boundary check: inserting before the first or
            // after the last column is always allowed.
            if (at <= 1 || at > Columns)
            {
                return;
            }

            for (var row = 0; row < Rows; row++)
            {
                var left = Cells[row][at - 2];
                if (left is not null && ReferenceEquals(left, Cells[row][at - 1]))
                {
                    throw Invalid($"insertColumns at {at} crosses merged owner ({left.Row},{left.Column})");
                }
            }
        }

        private void ValidateRangeBounds(int rowFrom, int columnFrom, int rowTo, int columnTo)
        {
            if (rowTo < rowFrom || columnTo < columnFrom)
            {
                // Reversed ranges are rejected before the bounds check, so (3,1)..(2,1) reports
                // ordering rather than bounds.
                throw Invalid("range 'to' must not precede 'from'");
            }

            if (rowFrom < 1 || columnFrom < 1 || rowTo > Rows || columnTo > Columns)
            {
                throw Invalid($"range ({rowFrom},{columnFrom})..({rowTo},{columnTo}) is outside {Rows}x{Columns} table");
            }
        }

        private List<List<(int Row, int Column, Owner Owner)>> AllOwnerCells()
        {
            // Groups positions by Owner identity, so two separate Owners with equal coordinates
            // never merge into one group.
            var groups = new Dictionary<Owner, List<(int Row, int Column, Owner Owner)>>(ReferenceEqualityComparer.Instance);
            for (var row = 0; row < Rows; row++)
            {
                for (var column = 0; column < Columns; column++)
                {
                    var owner = Cells[row][column];
                    if (owner is null)
                    {
                        continue;
                    }

                    if (!groups.TryGetValue(owner, out var group))
                    {
                        group = [];
                        groups[owner] = group;
                    }

                    // Positions are scanned row by row, so each group's first entry is its
                    // topmost, then leftmost, position. The order of the groups themselves is left
                    // to the dictionary.
                    group.Add((row + 1, column + 1, owner));
                }
            }

            return groups.Values.ToList();
        }

        private List<List<Owner>> CloneRows(IEnumerable<List<Owner>> sourceRows)
        {
            // One map per call makes copied cells that shared an Owner also share a single clone,
            // so a merge inside the copied rows is reproduced as a new, separate merge.
            var ownerMap = new Dictionary<Owner, Owner>(ReferenceEqualityComparer.Instance);
            return [.. sourceRows.Select(row => row.Select(owner =>
            {
                if (owner is null)
                {
                    return null!;
                }

                if (!ownerMap.TryGetValue(owner, out var clone))
                {
                    // The placeholder coordinates are corrected by NormalizeOwners after the rows
                    // are inserted.
                    clone = new Owner(1, 1);
                    ownerMap[owner] = clone;
                }

                return clone;
            }).ToList())];
        }

        private void EnsureWholeOwners(IReadOnlyCollection<int> selection, bool byRow)
        {
            var selected = selection.ToHashSet();
            foreach (var group in AllOwnerCells())
            {
                // Collects the rows, or columns, that a group occupies. Example: with a merge over
                // rows 2–3, selecting [3, 4] includes row 3 but not row 2, so it throws.
                var indexes = group.Select(position => byRow ? position.Row : position.Column).Distinct().ToArray();
                if (indexes.Any(selected.Contains) && indexes.Any(index => !selected.Contains(index)))
                {
                    var owner = group[0].Owner;
                    throw Invalid($"selection cuts through merged owner ({owner.Row},{owner.Column})");
                }
            }
        }

        private void EnsureUnmergedColumns(IReadOnlyCollection<int> columns)
        {
            var selected = columns.ToHashSet();
            foreach (var group in AllOwnerCells())
            {
                // A group with more than one position is a merge. One matching cell in any
                // selected column is enough to reject.
                if (group.Any(position => selected.Contains(position.Column)) && group.Count > 1)
                {
                    var owner = group[0].Owner;
                    throw Invalid($"moving or copying merged column owner ({owner.Row},{owner.Column}) is not supported");
                }
            }
        }

        private void NormalizeOwners()
        {
            // Resets each Owner to the smallest row and column its group occupies.
            // RequireWritableCell compares addresses to these values, so every structural change
            // that shifts positions calls this afterward.
            foreach (var group in AllOwnerCells())
            {
                var owner = group[0].Owner;
                owner.Row = group.Min(position => position.Row);
                owner.Column = group.Min(position => position.Column);
            }
        }
    }
}
