/*
 * Applies a batch of table operations to one .docx file opened for writing and replies with sizes,
 * paths and a diff receipt. HandleAsync checks the parameters, resolves the starting table, then
 * runs each operation in order. Whole-table actions (insert, replace, copy, move, delete) go
 * through ApplyWholeTable; every other action goes to TableEditEngine.Apply against the current
 * target. The target carries over from one operation to the next, so each step sees the result of
 * the steps before it. Content taken from another element or document is located by ResolveElement
 * and cloned by ResolveContent, and Commit is reached only after every operation and check has
 * passed.
 */
using System.Text.Json;
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.Rpc;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Handlers;

/// <summary>
/// Validated table edits. Preview is not a separate RPC: validate, diff and receipt are returned together.
/// </summary>
public static class DocxTableEditHandler
{
    /// <summary>
    /// Runs synchronously and returns an already completed task. Any RpcException thrown before
    /// writable.Commit() leaves the method before the commit.
    /// </summary>
    public static Task<object?> HandleAsync(JsonElement? @params, CancellationToken ct)
    {
        if (@params is not { } p)
            throw Invalid("missing params");
        var path = String(p, "path");
        var tableSelector = OptionalString(p, "table");
        var ops = Property(p, "operations");
        if (ops.ValueKind != JsonValueKind.Array || ops.GetArrayLength() == 0)
            throw Invalid("operations must be a non-empty array");
        if (!File.Exists(path)) throw Invalid($"file not found: {path}");
        DocxIo.SweepStaleTemp(path);
        using var writable = DocxIo.OpenWritable(path);
        var body = writable.Doc.MainDocumentPart?.Document?.Body ?? throw Invalid("document body not found");
        // Read before the loop because the table selector may be left out only when the batch
        // starts with insertTable. First() cannot fail here, since the array was checked to be
        // non-empty above.
        var firstAction = String(ops.EnumerateArray().First(), "action");
        Table? target = null;
        if (!string.IsNullOrEmpty(tableSelector)) target = TableEditPlanner.ResolveTable(body, tableSelector);
        else if (firstAction != "insertTable") throw Invalid("缺少 table。第一项是 insertTable 且文档还没有表时才能省略。");
        // Captured once for the reply's top-level beforeSize; both values are 0 when no starting
        // table was selected.
        var beforeRows = target is null ? 0 : Read.LogicalTableGrid.Build(target).RowCount;
        var beforeColumns = target is null ? 0 : Read.LogicalTableGrid.Build(target).ColumnCount;
        // A snapshot of the problems already in the file, so that NewErrors below rejects only the
        // errors this batch introduces.
        var hardBefore = DocxValidate.Signatures(writable.Doc);
        // The policy is built once from the starting table and reused for every operation,
        // including operations on tables inserted later. When no table is selected, it is built
        // from a new empty Table.
        var protection = TableEditEngine.CreateProtectionPolicy(target ?? new Table(), OptionalBoolean(p, "allowHeaderWrite"),
            OptionalBoolean(p, "allowSummaryWrite"), OptionalBoolean(p, "allowNoteWrite"),
            p.TryGetProperty("rowRoles", out var roles) ? roles : null);
        var results = new List<object?>();
        var operationNumber = 0;
        Table? copied = null;
        var wholeTableChanged = false;
        foreach (var op in ops.EnumerateArray())
        {
            operationNumber++;
            var action = String(op, "action");
            // Per-operation sizes come from the logical grid, so merged cells do not change the
            // counts.
            var before = target is null ? new TableEditPlanner.Size(0, 0) : Size(target);
            try
            {
                if (action is "replaceTable" or "copyTable" or "moveTable" or "deleteTable" or "insertTable")
                {
                    // replaceTable does not set the flag, because the replacement is inserted
                    // directly after the old table before that table is removed, so its
                    // /body/tbl[N] index stays the same.
                    wholeTableChanged = wholeTableChanged || action is "copyTable" or "moveTable" or "deleteTable" or "insertTable";
                    // The result becomes the new target: the new table for insertTable and
                    // replaceTable, the unchanged table for copyTable and moveTable, and null
                    // after deleteTable.
                    target = ApplyWholeTable(writable.Doc, path, body, target, op, protection, out var newCopied);
                    // Only the most recent copy is kept for the receipt and targetTable.
                    if (newCopied != null) copied = newCopied;
                }
                else
                {
                    if (target is null) throw Invalid("cannot edit a table after deleteTable");
                    // The engine receives a one-element array built from this operation's raw
                    // JSON. The JsonDocument is disposed at the end of the iteration, so elements
                    // taken from it must not be kept afterwards.
                    using var operationValues = JsonDocument.Parse("[" + op.GetRawText() + "]");
                    TableEditEngine.Apply(target, operationValues.RootElement,
                        from => ResolveContent(writable.Doc, path, from), writable.Doc, protection);
                }
            }
            catch (RpcException ex)
            {
                // Re-wraps the error with the 1-based operation number and its action, keeping the
                // original code and error data.
                throw new RpcException(ex.Code, $"operation {operationNumber} ({action}): {ex.Message}", ex.ErrorData);
            }
            var after = target is null ? new TableEditPlanner.Size(0, 0) : Size(target);
            results.Add(new { operation = operationNumber, action, beforeSize = new { rows = before.Rows, columns = before.Columns }, afterSize = new { rows = after.Rows, columns = after.Columns } });
        }
        // Normalizes before validation, so the check below sees the document as it will be saved.
        DocSanitize.Normalize(writable.Doc);
        var newError = DocxValidate.NewErrors(hardBefore, writable.Doc);
        // Reports at most five new errors; the throw comes before Commit.
        if (newError.Count > 0) throw new RpcException(-32003, "表格编辑产物校验失败，已放弃（文件未改动）：" + string.Join("；", newError.Take(5)));
        // Paragraph ids are made unique after cloned or imported content has entered the body, and
        // before the reply's selectors are computed and the file is committed.
        Read.ParaIds.EnsureUnique(writable.Doc);
        var grid = target is null ? null : Read.LogicalTableGrid.Build(target);
        // A failed validate throws here, before Commit, so the batch is abandoned.
        if (p.TryGetProperty("validate", out var validate))
        {
            if (target is null || grid is null)
                throw Invalid("validate cannot target a deleted table");
            Validate(target, grid, validate);
        }
        var protectedRows = target is null ? Array.Empty<object>() : TableEditEngine.ProtectedRows(target, protection).Select(item => (object)new { row = item.Row, role = item.Role, source = item.Source }).ToArray();
        var newSelector = target is null ? null : PathOf(body, target);
        // Null when no copy was made or the copy is no longer attached.
        var targetSelector = copied?.Parent is null ? null : PathOf(body, copied);
        var allTables = body.Descendants<Table>().Where(TableRemainderScan.HasBodyPath).Select(item => PathOf(body, item)).ToArray();
        // The diff receipt points at the copy when there is one, otherwise at the edited table.
        var receiptSelector = targetSelector ?? newSelector;
        // Also flags a change when the caller's selector string differs from the computed path,
        // even if both name the same table in different spellings.
        wholeTableChanged = wholeTableChanged || (newSelector is not null && newSelector != tableSelector);
        writable.Commit();
        return Task.FromResult<object?>(new
        {
            operations = operationNumber,
            table = newSelector ?? tableSelector ?? "",
            targetTable = targetSelector,
            allTables,
            beforeSize = new { rows = beforeRows, columns = beforeColumns },
            afterSize = new { rows = grid?.RowCount ?? 0, columns = grid?.ColumnCount ?? 0 },
            results,
            protectedRows,
            diffReceipt = receiptSelector is null ? null : new { path, scope = receiptSelector, style = "full", granularity = "model", summaryLines = new[] { 0, 20 } },
            nextActions = wholeTableChanged ? new[] { "/body/tbl[N] 是当前位置编号，本批复制/移动/删除后已变化，不要再用旧路径。" } : Array.Empty<string>(),
            existingTableWarnings = TableRemainderScan.Scan(body, newSelector, item => PathOf(body, item))
        });
    }

    /// <summary>
    /// Row and column counts of the table's logical grid.
    /// </summary>
    private static TableEditPlanner.Size Size(Table table)
    {
        var grid = Read.LogicalTableGrid.Build(table);
        return new TableEditPlanner.Size(grid.RowCount, grid.ColumnCount);
    }

    /// <summary>
    /// Runs one whole-table action and returns the table that later operations should edit. The
    /// copy, if one was made, is returned separately through copied.
    /// </summary>
    private static Table? ApplyWholeTable(WordprocessingDocument document, string path, Body body, Table? current, JsonElement operation,
        TableEditEngine.ProtectionPolicy protection, out Table? copied)
    {
        copied = null;
        var action = String(operation, "action");
        // After deleteTable has set current to null, only insertTable can run. That guard is what
        // makes the null-forgiving uses of current below hold.
        if (current is null && action != "insertTable") throw Invalid($"{action} cannot run after deleteTable");
        switch (action)
        {
            case "insertTable":
            {
                // The new table is built, given table properties, and has its numbering forked
                // before it is placed at the anchor.
                var inserted = PrepareIndependentTable(document, BuildWholeTable(document, path, operation));
                InsertAt(body, inserted, String(operation, "to"), String(operation, "position"));
                return inserted;
            }
            case "replaceTable":
            {
                // Protection is checked against the whole table before anything is built, so a
                // refused replace changes nothing.
                TableEditEngine.ProtectWholeTable(current!, protection, action);
                var replacement = PrepareIndependentTable(document, BuildWholeTable(document, path, operation));
                // Inserting after and then removing keeps the replacement at the old table's
                // index.
                current!.InsertAfterSelf(replacement);
                current.Remove();
                return replacement;
            }
            case "copyTable":
            {
                Table source;
                if (operation.TryGetProperty("from", out var from))
                {
                    // ResolveContent has already cloned and imported the blocks. If it yields no
                    // table, the copy is refused.
                    source = ResolveContent(document, path, from).Blocks.OfType<Table>().SingleOrDefault()
                             ?? throw Invalid("copyTable.from must select exactly one table");
                }
                else
                {
                    source = current ?? throw Invalid("copyTable needs the current table or from");
                }
                // Deep clone, so later edits to the source do not reach the copy.
                var clone = (Table)source.CloneNode(true);
                if (clone.TableProperties is null) clone.PrependChild(new TableProperties());
                // Prepared against the destination's existing doc property ids.
                CloneSafety.Prepare(clone, CloneSafety.DocPropertyIds(document));
                HeadingNumbering.ForkSharedDirectNumbering(document, clone);
                InsertAt(body, clone, String(operation, "to"), String(operation, "position"));
                copied = clone;
                // The current table stays the target, so following operations keep editing the
                // original rather than the copy.
                return current;
            }
            case "moveTable":
            {
                var destinationElement = ResolveElement(body, String(operation, "to"));
                // The destination may not be the moved table or anything inside it; removing the
                // table first would detach the anchor.
                if (destinationElement == current || destinationElement.Ancestors<Table>().Any(table => table == current))
                    throw Invalid("moveTable destination cannot be inside the moved table");
                current!.Remove();
                if (String(operation, "position") == "before") destinationElement.InsertBeforeSelf(current);
                else destinationElement.InsertAfterSelf(current);
                SeparateAdjacentTables(current!);
                return current;
            }
            case "deleteTable":
                TableEditEngine.ProtectWholeTable(current!, protection, action);
                current!.Remove();
                return null;
            default: throw Invalid($"unsupported whole table action '{action}'");
        }
    }

    /// <summary>
    /// Makes sure the table has table properties and its own numbering before it enters the body.
    /// </summary>
    private static Table PrepareIndependentTable(WordprocessingDocument document, Table table)
    {
        if (table.TableProperties is null) table.PrependChild(new TableProperties());
        HeadingNumbering.ForkSharedDirectNumbering(document, table);
        return table;
    }

    /// <summary>
    /// When both model and contentFrom are present, model is used.
    /// </summary>
    private static Table BuildWholeTable(WordprocessingDocument document, string path, JsonElement operation)
    {
        var action = String(operation, "action");
        if (operation.TryGetProperty("model", out var model)) return TableEditEngine.BuildTable(model);
        if (operation.TryGetProperty("contentFrom", out var from))
        {
            return ResolveContent(document, path, from).Blocks.OfType<Table>().SingleOrDefault()
                   ?? throw Invalid($"{action} contentFrom must select exactly one table");
        }
        throw Invalid($"{action} requires exactly one of model or contentFrom");
    }

    private static void InsertAt(Body body, Table table, string selector, string position)
    {
        var anchor = ResolveElement(body, selector);
        if (position == "before") anchor.InsertBeforeSelf(table);
        else anchor.InsertAfterSelf(table);
        SeparateAdjacentTables(table);
    }

    /// <summary>
    /// Adds an empty paragraph between this table and a neighbouring table, so that consecutive
    /// w:tbl elements stay separate tables.
    /// </summary>
    private static void SeparateAdjacentTables(Table table)
    {
        if (table.PreviousSibling() is Table) table.InsertBeforeSelf(new Paragraph());
        if (table.NextSibling() is Table) table.InsertAfterSelf(new Paragraph());
    }

    /// <summary>
    /// Builds a 1-based path by counting same-type siblings while walking up to the body. For
    /// example, the first table nested in the third cell of the second row of the first table gives
    /// /body/tbl[1]/tr[2]/tc[3]/tbl[1]. Any other ancestor type, such as a content control, throws.
    /// </summary>
    private static string PathOf(Body body, Table target)
    {
        var segments = new Stack<string>();
        OpenXmlElement? current = target;
        while (current is not Body)
        {
            var parent = current.Parent ?? throw Invalid("edited table is detached");
            var name = current switch { Table => "tbl", TableRow => "tr", TableCell => "tc", _ => throw Invalid("table has unsupported parent chain") };
            var index = current switch
            {
                Table => parent.Elements<Table>().TakeWhile(item => item != current).Count() + 1,
                TableRow => parent.Elements<TableRow>().TakeWhile(item => item != current).Count() + 1,
                TableCell => parent.Elements<TableCell>().TakeWhile(item => item != current).Count() + 1,
                _ => 0
            };
            segments.Push($"{name}[{index}]");
            current = parent;
        }
        return "/body/" + string.Join('/', segments);
    }

    /// <summary>
    /// Clones the selected paragraph, table or cell contents and imports their resources into the
    /// destination. A source document other than the destination is opened only for this call and
    /// disposed in the finally block, after the blocks have been cloned out of it.
    /// </summary>
    private static TableEditEngine.ResolvedContent ResolveContent(WordprocessingDocument destination, string destinationPath, JsonElement from)
    {
        var source = from.TryGetProperty("path", out var sourcePath) && sourcePath.ValueKind == JsonValueKind.String ? sourcePath.GetString() : null;
        WordprocessingDocument? opened = null;
        try
        {
            WordprocessingDocument? doc;
            // Full paths are compared so that a relative and an absolute path to the same file
            // both use the in-memory destination, which already holds this batch's earlier edits.
            if (!string.IsNullOrWhiteSpace(source) && Path.GetFullPath(source) != Path.GetFullPath(destinationPath))
            {
                doc = opened = DocxIo.Open(source!);
            }
            else
            {
                doc = destination;
            }
            var sourceBody = doc.MainDocumentPart?.Document?.Body ?? throw Invalid("contentFrom source document body not found");
            var selector = String(from, "selector");
            var element = ResolveElement(sourceBody, selector);
            // Hyperlinks are refused only when they come from another document.
            if (!ReferenceEquals(doc, destination) && element.Descendants<Hyperlink>().Any())
                throw Invalid($"contentFrom 暂不复制跨文档超链接：{selector}");
            // Drawings, pictures, altChunks and fields anywhere inside the selection are refused.
            var unsupported = element.Descendants<OpenXmlElement>().FirstOrDefault(item =>
                item is Drawing or Picture or AltChunk or SimpleField or FieldChar);
            if (unsupported is not null) throw Invalid($"contentFrom 只支持段落或表格，选择器 {selector} 含不支持的 {unsupported.LocalName}");
            var blocks = element switch
            {
                Paragraph paragraph => new List<OpenXmlElement> { paragraph.CloneNode(true) },
                Table table => new List<OpenXmlElement> { table.CloneNode(true) },
                TableCell cell => cell.ChildElements.Where(child => child is Paragraph or Table).Select(child => child.CloneNode(true)).ToList(),
                _ => throw Invalid($"contentFrom selector 必须指向段落、单元格或整表：{selector}")
            };
            TableContentImporter.Import(destination, doc, blocks);
            foreach (var block in blocks) CloneSafety.Prepare(block, CloneSafety.DocPropertyIds(destination));
            // Cell or paragraph formatting is passed alongside the blocks, so the engine can apply
            // it to the destination.
            var properties = element is TableCell sourceCell ? sourceCell.TableCellProperties?.CloneNode(true) as TableCellProperties : null;
            var paragraphProperties = element is Paragraph sourceParagraph ? sourceParagraph.ParagraphProperties?.CloneNode(true) as ParagraphProperties : null;
            return new TableEditEngine.ResolvedContent(blocks, properties, paragraphProperties);
        }
        finally { opened?.Dispose(); }
    }

    /// <summary>
    /// Accepts two forms. "dp_" followed by an id matches, ignoring case, the first paragraph
    /// anywhere in the body with that paragraph id. Otherwise a path such as
    /// /body/tbl[2]/tr[1]/tc[3]/p[1] is used, where tr is allowed only under tbl and tc only under
    /// tr.
    /// </summary>
    private static OpenXmlElement ResolveElement(Body body, string selector)
    {
        if (selector.StartsWith("dp_", StringComparison.OrdinalIgnoreCase))
        {
            var id = selector[3..];
            return body.Descendants<Paragraph>().FirstOrDefault(paragraph => string.Equals(paragraph.ParagraphId?.Value, id, StringComparison.OrdinalIgnoreCase))
                   ?? throw new RpcException(-32000, $"paragraph not found: {selector}");
        }
        var parts = selector.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The path needs "body" plus at least one segment; "/body" alone is rejected.
        if (parts.Length < 2 || parts[0] != "body") throw Invalid($"unsupported contentFrom selector: {selector}");
        OpenXmlElement current = body;
        foreach (var part in parts.Skip(1))
        {
            var match = System.Text.RegularExpressions.Regex.Match(part, "^(p|tbl|tr|tc)\\[(\\d+)\\]$");
            if (!match.Success) throw Invalid($"unsupported contentFrom path segment '{part}'");
            // Indices are 1-based. p[0] becomes -1, ElementAtOrDefault returns null, and that is
            // reported as not found.
            var index = int.Parse(match.Groups[2].Value) - 1;
            OpenXmlElement? next = (match.Groups[1].Value, current) switch
            {
                ("p", _) => current.Elements<Paragraph>().ElementAtOrDefault(index),
                ("tbl", _) => current.Elements<Table>().ElementAtOrDefault(index),
                ("tr", Table) => current.Elements<TableRow>().ElementAtOrDefault(index),
                ("tc", TableRow) => current.Elements<TableCell>().ElementAtOrDefault(index),
                _ => null
            };
            current = next ?? throw new RpcException(-32000, $"contentFrom selector not found: {selector}");
        }
        return current;
    }

    /// <summary>
    /// Checks run in this order: row count, column count, required text, expected cells, then
    /// emptiness. The first failure throws. Grid positions are 1-based.
    /// </summary>
    private static void Validate(Table table, Read.LogicalTableGrid grid, JsonElement validate)
    {
        if (validate.TryGetProperty("rows", out var rows) && rows.GetInt32() != grid.RowCount)
            throw Invalid($"validate.rows expected {rows.GetInt32()}, actual {grid.RowCount}");
        if (validate.TryGetProperty("columns", out var columns) && columns.GetInt32() != grid.ColumnCount)
            throw Invalid($"validate.columns expected {columns.GetInt32()}, actual {grid.ColumnCount}");
        if (validate.TryGetProperty("requiredText", out var required))
            foreach (var text in required.EnumerateArray())
            {
                var value = text.GetString() ?? "";
                // InnerText joins the text of all cells without separators. So "ab" is found when
                // one cell ends in "a" and the next begins with "b".
                if (!table.InnerText.Contains(value, StringComparison.Ordinal)) throw Invalid($"validate.requiredText missing '{value}'");
            }
        if (validate.TryGetProperty("expectedCells", out var expected))
            foreach (var item in expected.EnumerateArray())
            {
                var cell = Property(item, "cell");
                var row = Property(cell, "row").GetInt32();
                var column = Property(cell, "column").GetInt32();
                Read.LogicalTableGrid.Position position;
                try { position = grid.At(row, column); }
                catch (Exception ex) when (ex is ArgumentOutOfRangeException or InvalidOperationException)
                { throw Invalid($"validate.expectedCells cell ({row},{column}) is invalid: {ex.Message}"); }
                // A covered position lies inside a merge; its text belongs to the owner cell, so
                // the expectation is rejected.
                if (position.IsCovered) throw Invalid($"validate.expectedCells cell ({row},{column}) is covered by owner ({position.OwnerRow},{position.OwnerColumn})");
                var text = position.Element.InnerText;
                // When both equals and contains are given, only equals is checked.
                if (item.TryGetProperty("equals", out var equals))
                {
                    if (!string.Equals(text, equals.GetString() ?? "", StringComparison.Ordinal))
                        throw Invalid($"validate.expectedCells cell ({row},{column}) expected '{equals.GetString()}', actual '{text}'");
                }
                else if (item.TryGetProperty("contains", out var contains) && !text.Contains(contains.GetString() ?? "", StringComparison.Ordinal))
                    throw Invalid($"validate.expectedCells cell ({row},{column}) missing '{contains.GetString()}', actual '{text}'");
            }
        // Emptiness is enforced only when allowEmpty is explicitly false. Covered positions are
        // skipped, and whitespace-only text counts as empty.
        if (validate.TryGetProperty("allowEmpty", out var allowEmpty) && !allowEmpty.GetBoolean())
        {
            for (var row = 1; row <= grid.RowCount; row++)
                for (var column = 1; column <= grid.ColumnCount; column++)
                {
                    var position = grid.At(row, column);
                    if (!position.IsCovered && string.IsNullOrWhiteSpace(position.Element.InnerText))
                        throw Invalid($"validate.allowEmpty=false: cell ({row},{column}) is empty");
                }
        }
    }

    /// <summary>
    /// Throws invalid params when the value is not an object or lacks the property.
    /// </summary>
    private static JsonElement Property(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out var property))
            throw Invalid($"missing '{name}'");
        return property;
    }

    /// <summary>
    /// Rejects non-string values and empty strings alike.
    /// </summary>
    private static string String(JsonElement value, string name)
    {
        var property = Property(value, name);
        if (property.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(property.GetString()))
            throw Invalid($"'{name}' must be a non-empty string");
        return property.GetString()!;
    }

    /// <summary>
    /// A missing or non-boolean value reads as false, so protections stay on unless a caller passes
    /// true.
    /// </summary>
    private static bool OptionalBoolean(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out var property) || property.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return false;
        return property.GetBoolean();
    }

    /// <summary>
    /// A missing or non-string value gives null.
    /// </summary>
    private static string? OptionalString(JsonElement value, string name)
    {
        return value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() : null;
    }

    /// <summary>
    /// Every parameter or selector problem uses the invalid-params code; not-found selectors and
    /// validation failures use their own codes above.
    /// </summary>
    private static RpcException Invalid(string message) => new(RpcErrorCodes.InvalidParams, message);
}
