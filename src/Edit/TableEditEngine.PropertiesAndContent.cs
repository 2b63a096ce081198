/*
 * Validates and applies table edit operations on a Word table. It checks data-row regions against
 * protected rows, writes JSON records into row cells and sets row, column and cell properties. It
 * also splits merged cells, resolves cell addresses through a logical grid, and replaces, appends
 * or prepends cell content blocks. Operation values are read from JSON, cells are found through
 * LogicalTableGrid or physical-cell lookups, and new paragraphs take their formatting from the
 * cell's first paragraph. When a package document is supplied, numbering checks and
 * empty-numbering activation run; when it is null, both are skipped.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Read;

namespace Dorroza.NorraTo.Edit;

public static partial class TableEditEngine
{
    /// <summary>
    /// Checks the 1-based, inclusive region.dataRows range, then requires two things: each
    /// protected row inside the range has its role's write flag set, and each row outside the range
    /// is a protected row. For example, with 5 rows, header row 1 and summary row 5, dataRows 2-4
    /// passes, while dataRows 2-3 throws and names row 4 as unclassified.
    /// </summary>
    private static ValidatedDataRegion DataRegion(
        Table table,
        JsonElement operation,
        ProtectionPolicy policy)
    {
        var rows = Property(Property(operation, "region"), "dataRows");
        var start = Integer(rows, "start");
        var end = Integer(rows, "end");
        var rowCount = table.Elements<TableRow>().Count();
        if (start < 1 || end < start || end > rowCount)
        {
            throw Invalid($"region.dataRows {start}-{end} is outside 1-{rowCount}");
        }

        // Keyed by row number; ToDictionary throws if ProtectedRows yields the same row twice.
        var protectedRows = ProtectedRows(table, policy).ToDictionary(item => item.Row);
        for (var row = start; row <= end; row++)
        {
            if (!protectedRows.TryGetValue(row, out var protectedRow))
            {
                continue;
            }

            // Roles other than header, summary and note can never be written through a data
            // region.
            var allowed = protectedRow.Role switch
            {
                "header" => policy.AllowHeaderWrite,
                "summary" => policy.AllowSummaryWrite,
                "note" => policy.AllowNoteWrite,
                _ => false
            };
            if (!allowed)
            {
                // The flag name is built from the role, so role "note" suggests
                // allowNoteWrite=true.
                throw Invalid($"region.dataRows includes protected {protectedRow.Role} row {row}; " +
                    $"set allow{char.ToUpperInvariant(protectedRow.Role[0])}{protectedRow.Role[1..]}Write=true only when intentional");
            }
        }

        // Rows before start or after end must each be covered by a protected-row entry, so every
        // row ends up either data or declared.
        var unclassified = Enumerable.Range(1, rowCount)
            .Where(row => (row < start || row > end) && !protectedRows.ContainsKey(row))
            .ToArray();
        if (unclassified.Length != 0)
        {
            throw Invalid("region leaves unclassified row " + string.Join(",", unclassified) +
                " outside dataRows; declare it once in top-level rowRoles");
        }
        return new ValidatedDataRegion(start, end);
    }

    /// <summary>
    /// Each record field is mapped to a 1-based column number through the columns object. Fields
    /// with no mapping, or a mapping that is not an Int32, are skipped without error. The mapped
    /// column must begin a physical cell, so a position inside a horizontal span throws.
    /// </summary>
    private static void WriteRecord(
        TableRow row,
        JsonElement columns,
        JsonElement record,
        WordprocessingDocument? document)
    {
        foreach (var field in record.EnumerateObject())
        {
            if (!columns.TryGetProperty(field.Name, out var number) || !number.TryGetInt32(out var column))
            {
                continue;
            }
            var target = PhysicalCellStartingAt(row, column)
                ?? throw Invalid($"record column {column} is not independently writable");
            SetScalar(target, Scalar(field.Value), document);
        }
        // Runs after every field is written, so only paragraphs that remain empty get the filler
        // run.
        ActivateEmptyOrderedNumbering(row, document);
    }

    /// <summary>
    /// For each empty direct paragraph in the row's cells, asks the style resolver whether its
    /// direct numbering or its paragraph style makes it ordered-numbered. If so, it appends a run
    /// holding a no-break space, formatted like the paragraph's text. Returns without changes when
    /// no package is given, because style resolution needs it.
    /// </summary>
    private static void ActivateEmptyOrderedNumbering(
        TableRow row,
        WordprocessingDocument? document)
    {
        if (document is null)
        {
            return;
        }
        var styleResolver = new StyleResolver(document);
        foreach (var paragraph in row.Elements<TableCell>().SelectMany(cell => cell.Elements<Paragraph>()))
        {
            // InnerText counts only text, so a paragraph that holds just empty runs is still
            // treated as empty.
            if (paragraph.InnerText.Length > 0)
            {
                continue;
            }
            var numbering = paragraph.ParagraphProperties?.NumberingProperties;
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            if (styleResolver.ParagraphNumberingIsOrdered(numbering, styleId))
            {
                paragraph.Append(Run("\u00A0", RunFormatting.ReplacementRunProperties(paragraph), null));
            }
        }
    }

    /// <summary>
    /// Collects the rows touched by setCellContent (one cell) or setCells (many cells); any other
    /// action yields no rows. Distinct scans each row once, and row numbers outside 1..row count
    /// are ignored rather than rejected.
    /// </summary>
    private static void ActivateDirectContentRows(
        Table table,
        JsonElement operation,
        string action,
        WordprocessingDocument? document)
    {
        if (document is null)
        {
            return;
        }
        var rowIndexes = action switch
        {
            "setCellContent" => new[] { Integer(Property(operation, "cell"), "row") },
            "setCells" => Array(operation, "cells")
                .Select(item => Integer(Property(item, "cell"), "row"))
                .Distinct(),
            _ => System.Array.Empty<int>()
        };
        var rows = table.Elements<TableRow>().ToList();
        foreach (var rowIndex in rowIndexes)
        {
            if (rowIndex >= 1 && rowIndex <= rows.Count)
            {
                ActivateEmptyOrderedNumbering(rows[rowIndex - 1], document);
            }
        }
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 1.50 is written as "1.50" and not reformatted. JSON
    /// null becomes an empty string, and arrays or objects throw.
    /// </summary>
    private static string Scalar(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => "",
        _ => throw Invalid("table record values must be scalar")
    };

    /// <summary>
    /// Builds the replacement paragraph from the cell's first paragraph and its run formatting;
    /// that paragraph is null when the cell has none. The numbering check runs before
    /// RemoveContent, so a rejected value throws while the cell's old content is still in place.
    /// </summary>
    private static void SetScalar(
        TableCell cell,
        string value,
        WordprocessingDocument? document)
    {
        var existing = cell.Elements<Paragraph>().FirstOrDefault();
        var runProperties = RunFormatting.ReplacementRunProperties(existing);
        var replacement = Paragraph(value, existing, runProperties);
        if (document is not null)
        {
            NumberingGuard.RejectManualNumberOnOrderedParagraph(document, replacement, null, true);
        }
        RemoveContent(cell);
        cell.Append(replacement);
    }

    private static void SetRowProperties(Table table, JsonElement operation)
    {
        var properties = Property(operation, "properties");
        var rows = table.Elements<TableRow>().ToList();
        var selected = IndexSelection(operation, "rows");
        // Selected indexes are used as 1-based row numbers.
        foreach (var rowIndex in selected) ApplyRowProperties(rows[rowIndex - 1], properties);
    }

    /// <summary>
    /// Creates row properties when missing, then applies each JSON property in order. Unknown names
    /// throw, after any earlier properties in the same object have already been applied.
    /// </summary>
    private static void ApplyRowProperties(TableRow row, JsonElement input)
    {
        var properties = row.TableRowProperties ??= new TableRowProperties();
        foreach (var property in input.EnumerateObject())
        {
            switch (property.Name)
            {
                case "repeatHeader":
                    SetPresence<TableHeader>(properties, property.Value.GetBoolean());
                    break;
                case "allowBreakAcrossPages":
                    // The flag is inverted: allowBreakAcrossPages false adds CantSplit, and true
                    // removes it.
                    SetPresence<CantSplit>(properties, !property.Value.GetBoolean());
                    break;
                case "height":
                    // Null removes the height element entirely, which also drops any heightRule
                    // set earlier in the same object.
                    if (property.Value.ValueKind == JsonValueKind.Null)
                    {
                        properties.RemoveAllChildren<TableRowHeight>();
                        break;
                    }
                    (properties.GetFirstChild<TableRowHeight>()
                        ?? properties.AppendChild(new TableRowHeight())).Val =
                        uint.Parse(Twips(Text(property.Value)));
                    break;
                case "heightRule":
                    var height = properties.GetFirstChild<TableRowHeight>()
                        ?? properties.AppendChild(new TableRowHeight());
                    // Any value other than exact or atLeast falls back to Auto. If no height
                    // element exists yet, one is created to carry the rule.
                    height.HeightType = Text(property.Value) switch
                    {
                        "exact" => HeightRuleValues.Exact,
                        "atLeast" => HeightRuleValues.AtLeast,
                        _ => HeightRuleValues.Auto
                    };
                    break;
                default:
                    throw Invalid($"unsupported row property '{property.Name}'");
            }
        }
    }

    /// <summary>
    /// Only width is supported. For each selected 1-based column, the grid is padded with empty
    /// gridCol entries up to the logical column count, and the chosen gridCol gets the width. Every
    /// cell that starts at that column then gets the same width in dxa. Cells that reach the column
    /// only through a span from an earlier column are left unchanged.
    /// </summary>
    private static void SetColumnProperties(Table table, JsonElement operation)
    {
        var properties = Property(operation, "properties");
        var selected = IndexSelection(operation, "columns");
        foreach (var property in properties.EnumerateObject())
        {
            if (property.Name != "width") throw Invalid($"unsupported column property '{property.Name}'");
            foreach (var index in selected)
            {
                var grid = table.TableGrid ??= new TableGrid();
                // Padding makes ElementAt(index - 1) valid for any index up to the logical column
                // count.
                while (grid.Elements<GridColumn>().Count() <
                    LogicalTableGrid.Build(table).ColumnCount)
                {
                    grid.Append(new GridColumn());
                }
                grid.Elements<GridColumn>().ElementAt(index - 1).Width =
                    Twips(Text(property.Value));
                foreach (var row in table.Elements<TableRow>())
                {
                    var cell = PhysicalCellStartingAt(row, index);
                    if (cell is not null)
                    {
                        cell.TableCellProperties ??= new TableCellProperties();
                        cell.TableCellProperties.TableCellWidth = new TableCellWidth
                        {
                            Width = Twips(Text(property.Value)),
                            Type = TableWidthUnitValues.Dxa
                        };
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates cell properties when missing and applies each JSON property; unknown names throw.
    /// </summary>
    private static void SetCellProperties(TableCell cell, JsonElement input)
    {
        var properties = cell.TableCellProperties ??= new TableCellProperties();
        foreach (var property in input.EnumerateObject())
        {
            switch (property.Name)
            {
                case "shading":
                    properties.Shading = property.Value.ValueKind == JsonValueKind.Null
                        ? null
                        : new Shading
                        {
                            Val = ShadingPatternValues.Clear,
                            Color = "auto",
                            Fill = Text(property.Value).TrimStart('#')
                        };
                    break;
                case "width":
                    var (widthValue, widthType) = Width(property.Value);
                    properties.TableCellWidth = new TableCellWidth
                    {
                        Width = widthValue,
                        Type = widthType
                    };
                    break;
                case "borders":
                    properties.TableCellBorders = Borders<TableCellBorders>(property.Value);
                    break;
                case "verticalAlign":
                    properties.TableCellVerticalAlignment = new TableCellVerticalAlignment
                    {
                        Val = VerticalAlignment(Text(property.Value))
                    };
                    break;
                case "textDirection":
                    properties.TextDirection = new TextDirection
                    {
                        Val = TextDirection(Text(property.Value))
                    };
                    break;
                case "align":
                case "paragraphAlign":
                    // Alignment is set on the paragraphs already in the cell, and only on its
                    // direct children. Paragraphs inside nested tables, or added later, keep their
                    // own justification.
                    foreach (var paragraph in cell.Elements<Paragraph>())
                    {
                        (paragraph.ParagraphProperties ??= new ParagraphProperties()).Justification =
                            new Justification { Val = ParagraphAlignment(Text(property.Value)) };
                    }
                    break;
                case "margins":
                    ApplyMargins(properties, property.Value);
                    break;
                case "noWrap":
                    SetPresence<NoWrap>(properties, property.Value.GetBoolean());
                    break;
                default:
                    throw Invalid($"unsupported cell property '{property.Name}'");
            }
        }
    }

    /// <summary>
    /// Finds the owner and extent of the merged cell covering the given address. For each row of
    /// the span, it strips gridSpan and vMerge from the physical cell at the owner column and
    /// clears continuation rows. It then inserts colSpan - 1 empty cells cloned from a copy taken
    /// before the strip. For example, a 2x3 merge leaves each of its two rows with the original
    /// cell plus two new ones.
    /// </summary>
    private static void SplitCell(Table table, JsonElement operation)
    {
        var cellAddress = Property(operation, "cell");
        var logicalRow = Integer(cellAddress, "row");
        var logicalColumn = Integer(cellAddress, "column");
        var position = LogicalTableGrid.Build(table).At(logicalRow, logicalColumn);
        // Spans are inclusive, so owner row 2 with RowEnd 3 gives rowSpan 2.
        var rowSpan = position.RowEnd - position.OwnerRow + 1;
        var colSpan = position.ColumnEnd - position.OwnerColumn + 1;
        var rows = table.Elements<TableRow>().ToList();
        for (var rowIndex = position.OwnerRow; rowIndex <= position.RowEnd; rowIndex++)
        {
            var cell = PhysicalCellCovering(rows[rowIndex - 1], position.OwnerColumn)
                ?? throw Invalid($"split continuation missing at row {rowIndex}");
            var template = (TableCell)cell.CloneNode(true);
            var properties = cell.TableCellProperties ??= new TableCellProperties();
            properties.GridSpan = null;
            properties.VerticalMerge = null;
            // Only the owner row keeps its content; the former continuation cells are emptied.
            if (rowIndex != position.OwnerRow) Clear(cell);
            OpenXmlElement insertAfter = cell;
            for (var added = 1; added < colSpan; added++)
            {
                var inserted = CloneEmptyCell(template);
                insertAfter.InsertAfterSelf(inserted);
                insertAfter = inserted;
            }
        }
        // The requested rows and columns must equal the owner span, for example 2 and 3 for a 2x3
        // merge.
        if (Integer(operation, "rows") != rowSpan || Integer(operation, "columns") != colSpan)
        {
            throw Invalid($"splitCell dimensions do not match owner span {rowSpan}x{colSpan}");
        }
    }

    /// <summary>
    /// Resolves a 1-based logical address to its physical cell and rejects addresses covered by a
    /// merge. The error names the owner and the full merged range.
    /// </summary>
    private static TableCell Cell(Table table, JsonElement address)
    {
        var position = LogicalTableGrid.Build(table).At(
            Integer(address, "row"), Integer(address, "column"));
        if (position.IsCovered)
        {
            throw Invalid(
                $"cell ({position.Row},{position.Column}) is covered by owner ({position.OwnerRow},{position.OwnerColumn}); " +
                $"merged range is ({position.OwnerRow},{position.OwnerColumn})..({position.RowEnd},{position.ColumnEnd}). " +
                $"Write the owner cell ({position.OwnerRow},{position.OwnerColumn}) instead");
        }
        return position.Element;
    }

    /// <summary>
    /// An explicit cells list goes through Cell, so covered addresses throw there. A from/to range
    /// instead takes each grid position's element without that check. The set compares by
    /// reference, so a merged cell reached from several positions appears once, and a range whose
    /// to comes before from yields an empty set.
    /// </summary>
    private static IReadOnlyCollection<TableCell> SelectedCells(
        Table table,
        JsonElement operation)
    {
        var grid = LogicalTableGrid.Build(table);
        var result = new HashSet<TableCell>(ReferenceEqualityComparer.Instance);
        if (operation.TryGetProperty("cells", out var cells))
        {
            foreach (var address in cells.EnumerateArray()) result.Add(Cell(table, address));
            return result;
        }

        var range = Property(operation, "range");
        var from = Property(range, "from");
        var to = Property(range, "to");
        var firstRow = Integer(from, "row");
        var firstColumn = Integer(from, "column");
        var lastRow = Integer(to, "row");
        var lastColumn = Integer(to, "column");
        for (var row = firstRow; row <= lastRow; row++)
        {
            for (var column = firstColumn; column <= lastColumn; column++)
            {
                result.Add(grid.At(row, column).Element);
            }
        }
        return result;
    }

    /// <summary>
    /// With contentFrom, a resolver must be supplied, and include chooses the result. format copies
    /// the resolved cell properties and sets the resolved paragraph properties on the paragraphs
    /// present at that moment. content applies clones of the resolved blocks. contentAndFormat does
    /// both, formatting first. Any other include value changes nothing. Without contentFrom,
    /// content must be a non-empty JSON array and is built into blocks from the cell's current
    /// formatting.
    /// </summary>
    private static void SetContent(
        TableCell cell,
        JsonElement change,
        Func<JsonElement, ResolvedContent>? contentResolver = null,
        WordprocessingDocument? document = null)
    {
        if (change.TryGetProperty("contentFrom", out var source))
        {
            if (contentResolver is null)
            {
                throw Invalid("contentFrom requires a document content resolver");
            }
            var resolved = contentResolver(source);
            var include = String(source, "include");
            if (include is "format" or "contentAndFormat" &&
                resolved.CellProperties?.CloneNode(true) is TableCellProperties cellProperties)
            {
                cell.TableCellProperties = cellProperties;
            }
            if (include is "format" or "contentAndFormat")
            {
                if (resolved.ParagraphProperties is not null)
                {
                    foreach (var paragraph in cell.Elements<Paragraph>())
                    {
                        paragraph.ParagraphProperties =
                            (ParagraphProperties)resolved.ParagraphProperties.CloneNode(true);
                    }
                }
            }
            if (include is "content" or "contentAndFormat")
            {
                // Blocks are deep-cloned so the resolved source elements are not moved out of
                // their own tree.
                var cloned = resolved.Blocks.Select(block => block.CloneNode(true)).ToList();
                RejectManualNumbering(document, cloned);
                ApplyBlocks(cell, change, cloned);
            }
            return;
        }

        var content = Property(change, "content");
        if (content.ValueKind != JsonValueKind.Array || content.GetArrayLength() == 0)
        {
            throw Invalid("content must be a non-empty array");
        }
        var blocks = BuildBlocks(cell, content);
        RejectManualNumbering(document, blocks);
        ApplyBlocks(cell, change, blocks);
    }

    /// <summary>
    /// Checks every top-level paragraph block and every paragraph nested inside any block, such as
    /// those in a table. Descendants does not include the block itself, so top-level paragraphs are
    /// checked on their own. The check is skipped when no package is given.
    /// </summary>
    private static void RejectManualNumbering(
        WordprocessingDocument? document,
        IEnumerable<OpenXmlElement> blocks)
    {
        if (document is null)
        {
            return;
        }

        foreach (var block in blocks)
        {
            if (block is Paragraph p)
            {
                NumberingGuard.RejectManualNumberOnOrderedParagraph(document, p, null, true);
            }
            foreach (var paragraph in block.Descendants<Paragraph>())
            {
                NumberingGuard.RejectManualNumberOnOrderedParagraph(document, paragraph, null, true);
            }
        }
    }

    /// <summary>
    /// mode defaults to replace. replace clears existing content before appending, and append adds
    /// after it. prepend inserts each block before the first child that is not the cell properties,
    /// which keeps block order: blocks A, B before existing X give A, B, X. If the cell has only
    /// properties, prepend appends instead.
    /// </summary>
    private static void ApplyBlocks(
        TableCell cell,
        JsonElement change,
        IReadOnlyList<OpenXmlElement> blocks)
    {
        var mode = OptionalString(change, "mode") ?? "replace";
        switch (mode)
        {
            case "replace":
                RemoveContent(cell);
                foreach (var block in blocks) cell.Append(block);
                break;
            case "append":
                foreach (var block in blocks) cell.Append(block);
                break;
            case "prepend":
                var first = cell.ChildElements.FirstOrDefault(child => child is not TableCellProperties);
                foreach (var block in blocks)
                {
                    if (first is null) cell.Append(block);
                    else cell.InsertBefore(block, first);
                }
                break;
            default:
                throw Invalid($"unsupported setCellContent mode: {mode}");
        }
    }

    /// <summary>
    /// Turns each content item into a block. A string becomes a paragraph, and an object of type
    /// table is built from its model. Any other object is a paragraph, which is its default type.
    /// Every paragraph uses the cell's first existing paragraph and its run formatting as the
    /// template, and other JSON kinds or block types throw.
    /// </summary>
    private static List<OpenXmlElement> BuildBlocks(TableCell cell, JsonElement content)
    {
        var existing = cell.Elements<Paragraph>().FirstOrDefault();
        var template = RunFormatting.ReplacementRunProperties(existing);
        var blocks = new List<OpenXmlElement>();
        foreach (var item in content.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                blocks.Add(Paragraph(item.GetString() ?? "", existing, template));
                continue;
            }
            if (item.ValueKind != JsonValueKind.Object)
            {
                throw Invalid("cell content blocks must be strings, paragraphs, or tables");
            }
            var type = OptionalString(item, "type") ?? "paragraph";
            if (type == "table")
            {
                blocks.Add(BuildTable(Property(item, "model")));
                continue;
            }
            if (type != "paragraph") throw Invalid("unsupported cell content block: " + type);
            blocks.Add(Paragraph(item, existing, template));
        }
        return blocks;
    }
}
