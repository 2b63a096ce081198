/*
 * Applies a JSON array of table edit operations to a WordprocessingML table while guarding rows
 * that act as headers, summaries or notes. CreateProtectionPolicy turns an optional rowRoles
 * object into sets of row elements, after rejecting bad, duplicate and overlapping declarations.
 * Apply plans the whole batch, repairs the column grid, and then handles each operation in turn:
 * it works out which 1-based rows the operation writes, checks them against the policy, and
 * dispatches on the action name. Protected positions are recomputed from the live table on every
 * check, so they follow rows moved by earlier operations. Other helpers pick a formatting
 * neighbour for inserted rows and infer grid widths from cell widths.
 */
using System.Globalization;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Read;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace Dorroza.NorraTo.Edit;

public static partial class TableEditEngine {
    /// <summary>
    /// Declared roles are kept as TableRow references rather than indexes, so they stay with the
    /// same rows after later inserts, deletes or moves. Validation runs in a fixed order: each list
    /// is checked on its own, then the lists are checked pairwise for overlap, then against rows
    /// the table already marks as headers. A declared header that is also a system header is
    /// accepted; only summary or note declarations on such rows fail.
    /// </summary>
    public static ProtectionPolicy CreateProtectionPolicy(
        Table table,
        bool allowHeaderWrite,
        bool allowSummaryWrite,
        bool allowNoteWrite,
        JsonElement? rowRoles) {
        var rows = table.Elements<TableRow>().ToList();
        var declaredHeaders = ResolveDeclaredRows(rows, rowRoles, "headerRows");
        var declaredSummaries = ResolveDeclaredRows(rows, rowRoles, "summaryRows");
        var declaredNotes = ResolveDeclaredRows(rows, rowRoles, "noteRows");
        RejectRoleOverlap(declaredHeaders, declaredSummaries, "headerRows", "summaryRows", rows);
        RejectRoleOverlap(declaredHeaders, declaredNotes, "headerRows", "noteRows", rows);
        RejectRoleOverlap(declaredSummaries, declaredNotes, "summaryRows", "noteRows", rows);
        RejectExplicitHeaderConflicts(rows, declaredSummaries, declaredNotes);
        return new ProtectionPolicy(allowHeaderWrite, allowSummaryWrite, allowNoteWrite, declaredHeaders, declaredSummaries, declaredNotes);
    }

    /// <summary>
    /// Returns how many operations ran. Planning covers the whole batch before any edit, and the
    /// grid is repaired before the first operation. A null policy means every write flag is false
    /// and no rows are declared, so explicit headers and heuristic summaries are still protected.
    /// The table is edited in place, so when a later operation throws, the earlier ones stay
    /// applied.
    /// </summary>
    public static int Apply(
        Table table,
        JsonElement operations,
        Func<JsonElement, ResolvedContent>? contentResolver = null,
        WordprocessingDocument? document = null,
        ProtectionPolicy? protection = null) {
        TableEditPlanner.Plan(table, operations);
        EnsureConsistentGrid(table);
        protection ??= new ProtectionPolicy(false, false, false, null, null, null);
        var count = 0;
        foreach (var operation in operations.EnumerateArray()) {
            var action = String(operation, "action");
            // This check runs before the edit, using row positions as they stand after the
            // previous operations in the batch.
            ProtectSpecialRows(table, operation, action, protection);
            switch (action) {
                case "setCellContent":
                    SetContent(Cell(table, Property(operation, "cell")), operation, contentResolver, document);
                    break;
                case "setCells":
                    foreach (var cell in Array(operation, "cells")) SetContent(Cell(table, Property(cell, "cell")), cell, contentResolver, document);
                    break;
                case "clearCells":
                    foreach (var cell in SelectedCells(table, operation)) Clear(cell);
                    break;
                case "copyCells":
                    CopyCells(table, operation);
                    break;
                case "insertRows":
                    InsertRows(table, operation, protection);
                    break;
                case "deleteRows":
                    DeleteRows(table, operation);
                    break;
                case "copyRows":
                    CopyRows(table, operation, false);
                    break;
                case "moveRows":
                    CopyRows(table, operation, true);
                    break;
                case "insertColumns":
                    InsertColumns(table, operation);
                    break;
                case "deleteColumns":
                    DeleteColumns(table, operation);
                    break;
                case "copyColumns":
                    CopyColumns(table, operation, false);
                    break;
                case "moveColumns":
                    CopyColumns(table, operation, true);
                    break;
                case "mergeCells":
                    MergeCells(table, operation, document);
                    break;
                case "splitCell":
                    SplitCell(table, operation);
                    break;
                case "setTableProperties":
                    SetTableProperties(table, Property(operation, "properties"));
                    break;
                case "setRowProperties":
                    SetRowProperties(table, operation);
                    break;
                case "setColumnProperties":
                    SetColumnProperties(table, operation);
                    break;
                case "setCellProperties":
                    foreach (var cell in SelectedCells(table, operation)) SetCellProperties(cell, Property(operation, "properties"));
                    break;
                case "replaceData":
                    ReplaceData(table, operation, append: false, document, protection);
                    break;
                case "appendData":
                    ReplaceData(table, operation, append: true, document, protection);
                    break;
                case "patchData":
                    PatchData(table, operation, document, protection);
                    break;
                case "upsertData":
                    UpsertData(table, operation, document, protection);
                    break;
                case "clearData":
                    ClearData(table, operation, protection);
                    break;
                default:
                    // Unknown actions fail here, and no operation after them runs.
                    throw Invalid($"table edit engine does not support action '{action}' yet");
            }
            ActivateDirectContentRows(table, operation, action, document);
            count++;
        }
        return count;
    }

    /// <summary>
    /// Selects every row from 1 to n, so the call throws if any protected row's write flag is off.
    /// An empty table selects nothing and passes.
    /// </summary>
    public static void ProtectWholeTable(Table table, ProtectionPolicy policy, string action) {
        var rows = Enumerable.Range(1, table.Elements<TableRow>().Count()).ToArray();
        ProtectRows(table, rows, policy, action);
    }

    /// <summary>
    /// Maps each action to the rows it may write. Column actions select every row because a column
    /// crosses all of them. insertRows and the data actions select nothing here; insertRows and
    /// most data actions receive the policy themselves. For copyCells only the destination rows
    /// count, not the source rows.
    /// </summary>
    private static void ProtectSpecialRows(Table table, JsonElement operation, string action, ProtectionPolicy policy) {
        IReadOnlyCollection<int> rows = action switch {
            "setCellContent" => [Integer(Property(operation, "cell"), "row")],
            "setCells" => Array(operation, "cells")
                .Select(item => Integer(Property(item, "cell"), "row"))
                .Distinct()
                .ToArray(),
            "clearCells" or "setCellProperties" => SelectedRowIndexes(operation),
            "copyCells" => CopyDestinationRows(operation),
            "moveRows" or "copyRows" or "deleteRows" or "setRowProperties" => IndexSelection(operation, "rows"),
            "mergeCells" => RowsInRange(Property(operation, "range")),
            "splitCell" => [Integer(Property(operation, "cell"), "row")],
            "insertRows" => System.Array.Empty<int>(),
            "insertColumns" or "deleteColumns" or "copyColumns" or "moveColumns" or "setColumnProperties" =>
                Enumerable.Range(1, table.Elements<TableRow>().Count()).ToArray(),
            _ => System.Array.Empty<int>()
        };
        ProtectRows(table, rows, policy, action);
    }

    /// <summary>
    /// Checks run in this order: headers, then summaries, then declared notes. Only the first hit
    /// in the first failing category is reported. Row numbers are 1-based, so the 0 that
    /// FirstOrDefault returns means no match. Example: selected rows {2,5}, header row 1, summary
    /// row 5, allowSummaryWrite false: there is no header hit, so the call throws for summary row
    /// 5.
    /// </summary>
    private static void ProtectRows(Table table, IReadOnlyCollection<int> rows, ProtectionPolicy policy, string action) {
        if (rows.Count == 0) return;
        var selected = rows.ToHashSet();
        var protectedHeader = HeaderRows(table, policy).FirstOrDefault(selected.Contains);
        if (protectedHeader > 0 && !policy.AllowHeaderWrite) {
            throw Invalid($"{action} 会修改受保护的表头行 {protectedHeader}；只有明确要改表头时才传 allowHeaderWrite=true");
        }
        var protectedSummary = SummaryRows(table, policy).FirstOrDefault(selected.Contains);
        if (protectedSummary > 0 && !policy.AllowSummaryWrite) {
            throw Invalid($"{action} 会修改受保护的总结行 {protectedSummary}；只有明确要改合计/总计时才传 allowSummaryWrite=true");
        }
        // Note rows come from the declared set directly, not from the role ranking in
        // ProtectedRows.
        var protectedNote = DeclaredRowIndexes(table, policy.DeclaredNoteRows).FirstOrDefault(selected.Contains);
        if (protectedNote > 0 && !policy.AllowNoteWrite) {
            throw Invalid($"{action} 会修改模型声明的说明行 {protectedNote}；只有明确要修改该说明行时才传 allowNoteWrite=true");
        }
    }

    /// <summary>
    /// Includes both explicit header rows and model-declared header rows.
    /// </summary>
    private static IReadOnlyCollection<int> HeaderRows(Table table, ProtectionPolicy policy) =>
        ProtectedRows(table, policy).Where(item => item.Role == "header").Select(item => item.Row).ToArray();

    /// <summary>
    /// Includes heuristic summaries and declared summaries, but only for rows that no higher-ranked
    /// role has claimed.
    /// </summary>
    private static IReadOnlyCollection<int> SummaryRows(Table table, ProtectionPolicy policy) =>
        ProtectedRows(table, policy).Where(item => item.Role == "summary").Select(item => item.Row).ToArray();

    /// <summary>
    /// Turns element references back into current 1-based positions. Declared rows that have since
    /// been removed from the table simply drop out.
    /// </summary>
    private static IReadOnlyCollection<int> DeclaredRowIndexes(Table table, IReadOnlySet<TableRow>? declared) {
        if (declared is null) return System.Array.Empty<int>();
        return table.Elements<TableRow>()
            .Select((row, index) => (row, index))
            .Where(item => declared.Contains(item.row))
            .Select(item => item.index + 1)
            .ToArray();
    }

    /// <summary>
    /// Each row gets at most one role, in this priority order: explicit header, declared header,
    /// declared note, heuristic summary, declared summary. Example: a row that looks like a summary
    /// but is declared a note is reported as a note. The source field records where the role came
    /// from: explicit, model or heuristic.
    /// </summary>
    public static IReadOnlyList<ProtectedRow> ProtectedRows(Table table, ProtectionPolicy policy) {
        var result = new List<ProtectedRow>();
        foreach (var (row, zeroBased) in table.Elements<TableRow>().Select((row, index) => (row, index))) {
            if (TableRowRoles.IsHeader(row)) result.Add(new ProtectedRow(zeroBased + 1, "header", "explicit"));
            else if (policy.DeclaredHeaderRows?.Contains(row) == true) result.Add(new ProtectedRow(zeroBased + 1, "header", "model"));
            else if (policy.DeclaredNoteRows?.Contains(row) == true) result.Add(new ProtectedRow(zeroBased + 1, "note", "model"));
            else if (TableRowRoles.IsSummary(row)) result.Add(new ProtectedRow(zeroBased + 1, "summary", "heuristic"));
            else if (policy.DeclaredSummaryRows?.Contains(row) == true) result.Add(new ProtectedRow(zeroBased + 1, "summary", "model"));
        }
        return result;
    }

    /// <summary>
    /// If rowRoles is absent, is not an object, or lacks the property, the result is an empty set.
    /// A present property must be an array of integers from 1 to the row count. Example: with 4
    /// rows, [0] or [5] throws, 2.5 fails TryGetInt32 and throws, and [2,2] throws as a duplicate.
    /// </summary>
    private static IReadOnlySet<TableRow> ResolveDeclaredRows(
        IReadOnlyList<TableRow> rows,
        JsonElement? rowRoles,
        string property) {
        var result = new HashSet<TableRow>();
        if (rowRoles is not { ValueKind: JsonValueKind.Object } roles || !roles.TryGetProperty(property, out var declared)) return result;
        if (declared.ValueKind != JsonValueKind.Array) throw Invalid($"rowRoles.{property} must be an array");
        foreach (var item in declared.EnumerateArray()) {
            if (!item.TryGetInt32(out var row) || row < 1 || row > rows.Count) {
                throw Invalid($"rowRoles.{property} contains row outside 1-{rows.Count}");
            }
            if (!result.Add(rows[row - 1])) throw Invalid($"rowRoles.{property} contains duplicate row {row}");
        }
        return result;
    }

    /// <summary>
    /// Reports the first shared row by its 1-based position, found by reference through IndexOf.
    /// </summary>
    private static void RejectRoleOverlap(
        IReadOnlySet<TableRow> left,
        IReadOnlySet<TableRow> right,
        string leftName,
        string rightName,
        IReadOnlyList<TableRow> rows) {
        var overlap = left.FirstOrDefault(right.Contains);
        if (overlap is null) return;
        throw Invalid($"rowRoles.{leftName} and rowRoles.{rightName} overlap at row {rows.ToList().IndexOf(overlap) + 1}");
    }

    /// <summary>
    /// Rows the table itself marks as headers cannot also be declared summaries or notes.
    /// </summary>
    private static void RejectExplicitHeaderConflicts(
        IReadOnlyList<TableRow> rows,
        IReadOnlySet<TableRow> declaredSummaries,
        IReadOnlySet<TableRow> declaredNotes) {
        for (var zeroBased = 0; zeroBased < rows.Count; zeroBased++) {
            var row = rows[zeroBased];
            if (TableRowRoles.IsHeader(row) && (declaredSummaries.Contains(row) || declaredNotes.Contains(row))) {
                throw Invalid($"rowRoles conflicts with system header at row {zeroBased + 1}");
            }
        }
    }

    /// <summary>
    /// A cells list takes precedence over a range when both are present. Each entry's row is read
    /// from the entry itself, not from a nested cell object as in setCells.
    /// </summary>
    private static IReadOnlyCollection<int> SelectedRowIndexes(JsonElement operation) {
        if (operation.TryGetProperty("cells", out var cells)) {
            return cells.EnumerateArray().Select(cell => Integer(cell, "row")).Distinct().ToArray();
        }
        var range = Property(operation, "range");
        return RowsInRange(range);
    }

    /// <summary>
    /// The range is inclusive at both ends. Example: from.row 2 to to.row 4 gives [2,3,4].
    /// </summary>
    private static IReadOnlyCollection<int> RowsInRange(JsonElement range) {
        var from = Property(range, "from");
        var to = Property(range, "to");
        var start = Integer(from, "row");
        var end = Integer(to, "row");
        return Enumerable.Range(start, end - start + 1).ToArray();
    }

    /// <summary>
    /// A single-cell source covers one row, and a range source covers its full height. Example: a
    /// source range over rows 3–5 copied to row 8 gives destination rows [8,9,10].
    /// </summary>
    private static IReadOnlyCollection<int> CopyDestinationRows(JsonElement operation) {
        var from = Property(operation, "from");
        var height = from.TryGetProperty("cell", out _) ? 1 : RowsInRange(Property(from, "range")).Count;
        return Enumerable.Range(Integer(Property(operation, "to"), "row"), height).ToArray();
    }

    /// <summary>
    /// Acts only when format.mode is "copy". A protected source row is refused only while the table
    /// still has at least one unprotected row. When every row is protected, copying format from a
    /// header, summary or note row is allowed.
    /// </summary>
    private static void RejectProtectedFormatSource(Table table, JsonElement operation, ProtectionPolicy policy) {
        var format = Property(operation, "format");
        if (String(format, "mode") != "copy") return;
        var sourceIndex = Integer(Property(format, "from"), "row");
        var source = ProtectedRows(table, policy).FirstOrDefault(item => item.Row == sourceIndex);
        if (source is null || !HasUnprotectedRow(table, policy)) return;
        throw Invalid(ProtectedFormatSourceMessage(source));
    }

    private static string ProtectedFormatSourceMessage(ProtectedRow source) {
        // Any role other than summary or note gets the header label.
        var role = source.Role switch {
            "summary" => "总结",
            "note" => "说明",
            _ => "表头"
        };
        return $"insertRows 不能用{role}行 {source.Row} 当数据行的格式来源：表里还有数据样例。" +
               $"抄表头会把段落标记上的加粗、字体带进新行。" +
               $"正确形态：{{\"action\":\"insertRows\",\"at\":3,\"count\":2,\"format\":{{\"mode\":\"copy\",\"from\":{{\"row\":2}}}}}}，from.row 必须是数据行。" +
               $"下一步：改选数据行作 from.row。只剩表头时可以插行，工具会留列宽边框、去掉表头加粗。";
    }

    private static bool HasUnprotectedRow(Table table, ProtectionPolicy policy) {
        var protectedRows = ProtectedRows(table, policy).Select(item => item.Row).ToHashSet();
        return Enumerable.Range(1, table.Elements<TableRow>().Count()).Any(row => !protectedRows.Contains(row));
    }

    /// <summary>
    /// Compares the row's current position from RowIndex, and rebuilds the protected list on every
    /// call.
    /// </summary>
    private static bool RowIsProtected(Table table, TableRow row, ProtectionPolicy policy) =>
        ProtectedRows(table, policy).Any(item => item.Row == RowIndex(row));

    /// <summary>
    /// Returns the nearest unprotected row to the insertion point. If every row is protected, it
    /// falls back to the row above position at (zero-based index at-2, clamped to 0), then to the
    /// row at position at. Example: at=1 with all rows protected gives the first row. Returns null
    /// for an empty table, or when at is two or more past the end and every row is protected.
    /// </summary>
    private static TableRow? FormatNeighborRow(Table table, int at, ProtectionPolicy policy) {
        var rows = table.Elements<TableRow>().ToList();
        if (rows.Count == 0) return null;
        var protectedRows = ProtectedRows(table, policy).Select(item => item.Row).ToHashSet();
        foreach (var row in NeighborCandidateIndexes(at, rows.Count)) {
            if (!protectedRows.Contains(row)) return rows[row - 1];
        }
        return rows.ElementAtOrDefault(Math.Max(0, at - 2)) ?? rows.ElementAtOrDefault(at - 1);
    }

    /// <summary>
    /// Yields at itself first, then at-1, then alternates outward below and above. Example: at=3,
    /// count=5 yields 3, 2, 4, 1, 5. At distance 3 the value 0 is skipped, and from distance 4 all
    /// values fall outside 1–5.
    /// </summary>
    private static IEnumerable<int> NeighborCandidateIndexes(int at, int count) {
        if (at >= 1 && at <= count) yield return at;
        if (at - 1 >= 1) yield return at - 1;
        for (var distance = 2; distance <= count; distance++) {
            var above = at + distance - 1;
            if (above <= count) yield return above;
            var below = at - distance;
            if (below >= 1) yield return below;
        }
    }

    /// <summary>
    /// Removes the repeat-header marker, paragraph-mark run formatting, and run formatting from
    /// runs that are direct children of paragraphs. Runs nested in other containers such as
    /// hyperlinks, along with paragraph and cell properties, are left unchanged.
    /// </summary>
    private static void StripProtectedTypography(TableRow row) {
        row.TableRowProperties?.GetFirstChild<TableHeader>()?.Remove();
        foreach (var paragraph in row.Descendants<Paragraph>()) {
            paragraph.ParagraphProperties?.ParagraphMarkRunProperties?.Remove();
            foreach (var run in paragraph.Elements<Run>()) run.RunProperties?.Remove();
        }
    }

    /// <summary>
    /// The column count comes from the merge grid. Nothing changes when that count is zero or the
    /// existing grid already matches it. Otherwise the grid is rebuilt: existing widths are kept by
    /// position, extra columns get inferred widths (null when none can be inferred), and surplus
    /// old columns are dropped.
    /// </summary>
    private static void EnsureConsistentGrid(Table table) {
        var columns = TableMergeGrid.InferredColumnCount(table);
        if (columns <= 0) return;
        var existing = table.GetFirstChild<TableGrid>();
        if (existing is not null && existing.Elements<GridColumn>().Count() == columns) return;
        existing ??= new TableGrid();
        var widths = existing.Elements<GridColumn>().ToList();
        var repaired = new TableGrid();
        for (var column = 1; column <= columns; column++) {
            var width = widths.ElementAtOrDefault(column - 1)?.Width?.Value
                ?? InferredGridWidth(table, column);
            repaired.Append(new GridColumn { Width = width });
        }
        // A parent of null means there was no grid before. It goes right after the table
        // properties (first when there are none), because the grid has to come before the rows.
        if (existing.Parent is null) table.InsertAfter(repaired, table.GetFirstChild<TableProperties>());
        else table.ReplaceChild(repaired, existing);
    }

    /// <summary>
    /// Uses the first row whose covering cell has a dxa width and divides that width by the cell's
    /// span, rounding to a whole number. Example: 4000 dxa across 2 columns gives "2000".
    /// Percentage, auto and unparsable widths are skipped.
    /// </summary>
    private static string? InferredGridWidth(Table table, int column) {
        foreach (var row in table.Elements<TableRow>()) {
            var cell = PhysicalCellCovering(row, column);
            var width = cell?.TableCellProperties?.TableCellWidth;
            if (width?.Type?.Value != TableWidthUnitValues.Dxa) continue;
            var value = width.Width?.Value;
            if (value != null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var cellWidth)) {
                return ((int)Math.Round(cellWidth / Span(cell))).ToString(CultureInfo.InvariantCulture);
            }
        }
        return null;
    }
}
