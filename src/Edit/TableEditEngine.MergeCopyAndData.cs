/*
 * Merges a rectangular cell range, copies cells through a logical grid, sets table-level
 * properties, and replaces, appends, patches, upserts or clears rows inside a data region. Row and
 * column arguments are 1-based and are turned into list positions by subtracting one. Each data
 * operation first gets its region from DataRegion under the protection policy. Replace and upsert
 * clone a template row from inside that region, chosen by DataTemplateRow, clear its cells and
 * fill them through WriteRecord.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Read;

namespace Dorroza.NorraTo.Edit;

/// <summary>Applies localized, protection-aware edits to physical Word tables without positional target shifting.</summary>
public static partial class TableEditEngine
{
    private static void MergeCells(Table table, JsonElement operation, WordprocessingDocument document)
    {
        var (top, left, bottom, right) = LogicalRange(operation);
        var policy = String(operation, "contentPolicy");
        var rows = table.Elements<TableRow>().ToList();
        var cells = new List<TableCell>();
        // Gathers the distinct physical cells over all rows of the range, using reference equality
        // so a cell found more than once is listed only once.
        for (var rowIndex = top; rowIndex <= bottom; rowIndex++)
            foreach (var cell in PhysicalCellsInRange(rows[rowIndex - 1], left, right))
                if (!cells.Contains(cell, ReferenceEqualityComparer.Instance)) cells.Add(cell);
        var topLeft = PhysicalCellCovering(rows[top - 1], left) ?? throw Invalid("merge top-left cell not found");
        // Contributors are the non-blank cells other than the top-left owner, and they are what
        // each content policy acts on.
        var contributors = cells.Where(cell => cell != topLeft).Where(cell => !string.IsNullOrWhiteSpace(cell.InnerText)).ToList();
        if (policy == "rejectNonEmpty" && contributors.Count > 0) throw Invalid("mergeCells found non-empty cells outside the top-left owner");
        if (policy == "appendParagraphs")
        {
            // The paragraph list is copied with ToList before moving, because Remove changes the
            // collection being walked; blank paragraphs are left behind and vanish with their
            // cell.
            foreach (var cell in contributors)
                foreach (var paragraph in cell.Elements<Paragraph>().Where(p => !string.IsNullOrWhiteSpace(p.InnerText)).ToList())
                {
                    paragraph.Remove();
                    topLeft.Append(paragraph);
                }
        }
        else if (policy == "separator")
        {
            // Example: top-left "A", contributors "B" and "C", separator "; " gives "A; B; C".
            // Empty texts are dropped so no doubled separators appear.
            var separator = OptionalString(operation, "separator") ?? " ";
            var leftValue = topLeft.InnerText;
            var joined = string.Join(separator, new[] { leftValue }.Concat(contributors.Select(cell => cell.InnerText)).Where(value => !string.IsNullOrEmpty(value)));
            // The joined text is wrapped in a JSON object shaped like an operation's content so
            // SetContent can take it as a single paragraph value.
            SetContent(topLeft, JsonDocument.Parse(JsonSerializer.Serialize(new { content = new[] { joined } })).RootElement, null, document);
        }
        else if (policy is not ("keepTopLeft" or "rejectNonEmpty")) throw Invalid("unsupported merge content policy: " + policy);
        // The span counts logical columns, so left 2 and right 4 give a span of 3.
        var span = right - left + 1;
        for (var rowIndex = top; rowIndex <= bottom; rowIndex++)
        {
            var covered = PhysicalCellsInRange(rows[rowIndex - 1], left, right).ToList();
            // The first physical cell in the range keeps the row's merged cell, and every later
            // one in the range is deleted.
            var owner = covered.First();
            foreach (var extra in covered.Skip(1)) extra.Remove();
            SetSpan(owner, span);
            var properties = owner.TableCellProperties ??= new TableCellProperties();
            // A vertical merge is set only for multi-row ranges, Restart on the top row and
            // Continue below; a single-row merge sets it to null, dropping any earlier vertical
            // merge.
            properties.VerticalMerge = bottom > top ? new VerticalMerge { Val = rowIndex == top ? MergedCellValues.Restart : MergedCellValues.Continue } : null;
            // Continuation cells are emptied so that only the top row's cell carries content.
            if (rowIndex != top) Clear(owner);
        }
    }

    private static void CopyCells(Table table, JsonElement operation)
    {
        var source = Property(operation, "from");
        int sourceTop, sourceLeft, sourceBottom, sourceRight;
        // The source is either a single cell or a range read by LogicalRange.
        if (source.TryGetProperty("cell", out var sourceCell))
        {
            sourceTop = sourceBottom = Integer(sourceCell, "row");
            sourceLeft = sourceRight = Integer(sourceCell, "column");
        }
        else (sourceTop, sourceLeft, sourceBottom, sourceRight) = LogicalRange(source);
        var target = Property(operation, "to");
        var targetRow = Integer(target, "row");
        var targetColumn = Integer(target, "column");
        var include = String(operation, "include");
        // The grid is built once, before any change, so every lookup uses the table's layout as it
        // was.
        var logicalGrid = LogicalTableGrid.Build(table);
        // All clones are taken before any write, so overlapping source and target ranges still
        // copy the original content.
        var copiedCells = new List<(TableCell Target, List<OpenXmlElement>? Content, TableCellProperties? Format)>();
        for (var row = sourceTop; row <= sourceBottom; row++)
            for (var column = sourceLeft; column <= sourceRight; column++)
            {
                var originSource = logicalGrid.At(row, column).Element;
                // Offsets keep relative position: with source top 2 and target row 5, source row 3
                // lands on row 6.
                var originTarget = logicalGrid.At(targetRow + row - sourceTop, targetColumn + column - sourceLeft).Element;
                // Content clones leave out the cell properties; an include value other than the
                // four listed yields null for both parts, so that cell is left unchanged.
                copiedCells.Add((originTarget,
                    include is "content" or "contentAndFormat" ? originSource.ChildElements.Where(child => child is not TableCellProperties).Select(child => child.CloneNode(true)).ToList() : null,
                    include is "format" or "contentAndFormat" ? originSource.TableCellProperties?.CloneNode(true) as TableCellProperties : null));
            }
        foreach (var item in copiedCells)
        {
            // Copied formatting replaces the target's whole properties element rather than merging
            // into it.
            if (item.Format is not null) item.Target.TableCellProperties = item.Format;
            if (item.Content is null) continue;
            RemoveContent(item.Target);
            foreach (var child in item.Content) item.Target.Append(child);
            // A cell left without a paragraph or table gets an empty paragraph, because a Word
            // cell must contain a block element.
            if (!item.Target.ChildElements.Any(child => child is Paragraph || child is Table)) item.Target.Append(new Paragraph());
        }
    }

    private static void SetTableProperties(Table table, JsonElement input)
    {
        var properties = table.TableProperties ?? (table.TableProperties = new TableProperties());
        // Properties apply in input order, so an unsupported name throws after the earlier names
        // have already been applied.
        foreach (var item in input.EnumerateObject())
        {
            switch (item.Name)
            {
                case "style": properties.TableStyle = item.Value.ValueKind == JsonValueKind.Null ? null : new TableStyle { Val = Text(item.Value) }; break;
                case "align": properties.TableJustification = new TableJustification { Val = TableAlignment(Text(item.Value)) }; break;
                case "width": var (widthValue, widthType) = Width(item.Value); properties.TableWidth = new TableWidth { Width = widthValue, Type = widthType }; break;
                // Indent stores the twips value as an integer, while cellSpacing keeps the string.
                case "indent": properties.TableIndentation = new TableIndentation { Width = int.Parse(Twips(Text(item.Value))), Type = TableWidthUnitValues.Dxa }; break;
                case "layout": properties.TableLayout = new TableLayout { Type = Text(item.Value) == "fixed" ? TableLayoutValues.Fixed : TableLayoutValues.Autofit }; break;
                case "cellSpacing": properties.TableCellSpacing = new TableCellSpacing { Width = Twips(Text(item.Value)), Type = TableWidthUnitValues.Dxa }; break;
                case "title": properties.TableCaption = item.Value.ValueKind == JsonValueKind.Null ? null : new TableCaption { Val = Text(item.Value) }; break;
                case "description": properties.TableDescription = item.Value.ValueKind == JsonValueKind.Null ? null : new TableDescription { Val = Text(item.Value) }; break;
                // The fill drops a leading '#', so "#FFEEDD" is stored as "FFEEDD".
                case "shading": properties.Shading = item.Value.ValueKind == JsonValueKind.Null ? null : new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = Text(item.Value).TrimStart('#') }; break;
                case "look": ApplyTableLook(properties, item.Value); break;
                case "borders": properties.TableBorders = Borders<TableBorders>(item.Value); break;
                default: throw Invalid($"unsupported table property '{item.Name}'");
            }
        }
    }

    private static void ReplaceData(Table table, JsonElement operation, bool append, WordprocessingDocument document, ProtectionPolicy policy)
    {
        var records = Property(operation, "records");
        if (records.ValueKind != JsonValueKind.Array) throw Invalid("records must be an array");
        var region = DataRegion(table, operation, policy);
        var start = region.Start; var end = region.End;
        var rows = table.Elements<TableRow>().ToList();
        var templateIndex = DataTemplateRow(operation, region, start);
        // The template is cloned before the region rows are removed, since it may be one of them.
        var template = (TableRow)rows[templateIndex - 1].CloneNode(true);
        // Replace inserts where the region began, after deleting its rows; append inserts right
        // after the region's last row.
        var insertIndex = append ? end + 1 : start;
        if (!append) foreach (var oldRow in rows.Skip(start - 1).Take(end - start + 1).ToList()) oldRow.Remove();
        foreach (var record in records.EnumerateArray())
        {
            var row = (TableRow)template.CloneNode(true);
            foreach (var cell in row.Elements<TableCell>()) Clear(cell);
            WriteRecord(row, Property(operation, "columns"), record, document);
            // The reference row is re-read from the live table each time, so each record lands
            // after the one before; past the end, the row is appended. With an empty records
            // array, replace only deletes the region rows.
            var reference = table.Elements<TableRow>().ElementAtOrDefault(insertIndex - 1);
            if (reference is null) table.Append(row); else reference.InsertBeforeSelf(row);
            insertIndex++;
        }
    }

    private static void PatchData(Table table, JsonElement operation, WordprocessingDocument document, ProtectionPolicy policy)
    {
        var region = DataRegion(table, operation, policy);
        var match = Property(operation, "match"); var keyColumn = Integer(match, "column"); var expected = Scalar(Property(match, "equals"));
        var columns = Property(operation, "columns"); var changes = Property(operation, "changes");
        // Every row in the region whose key text equals the expected value gets the changes, not
        // just the first such row.
        foreach (var row in table.Elements<TableRow>().Skip(region.Start - 1).Take(region.End - region.Start + 1))
        {
            var key = PhysicalCellStartingAt(row, keyColumn);
            if (key is not null && key.InnerText == expected) WriteRecord(row, columns, changes, document);
        }
    }

    private static void UpsertData(Table table, JsonElement operation, WordprocessingDocument document, ProtectionPolicy policy)
    {
        var region = DataRegion(table, operation, policy); var records = Property(operation, "records"); var columns = Property(operation, "columns");
        var keys = Property(operation, "keyColumns").EnumerateArray().Select(item => item.GetString() ?? "").ToArray();
        // With no templateRow given, the template is the region's last row.
        var templateIndex = DataTemplateRow(operation, region, region.End);
        var template = (TableRow)table.Elements<TableRow>().ElementAt(templateIndex - 1).CloneNode(true);
        var end = region.End;
        foreach (var record in records.EnumerateArray())
        {
            // The search range grows with end, so later records can match rows inserted by earlier
            // ones. A row matches only when all key columns match, and an empty keyColumns array
            // matches the region's first row.
            var match = table.Elements<TableRow>().Skip(region.Start - 1).Take(end - region.Start + 1).FirstOrDefault(row => keys.All(key => { var column = Integer(columns, key); return PhysicalCellStartingAt(row, column)?.InnerText == Scalar(Property(record, key)); }));
            if (match is not null) { WriteRecord(match, columns, record, document); continue; }
            var row = (TableRow)template.CloneNode(true); foreach (var cell in row.Elements<TableCell>()) Clear(cell); WriteRecord(row, columns, record, document);
            // Index end, counted from zero, is the row just after the current region, so a new
            // record goes there; end then grows to include it.
            var reference = table.Elements<TableRow>().ElementAtOrDefault(end);
            if (reference is null) table.Append(row); else reference.InsertBeforeSelf(row);
            end++;
        }
    }

    private static void ClearData(Table table, JsonElement operation, ProtectionPolicy policy)
    {
        var region = DataRegion(table, operation, policy);
        var start = region.Start; var end = region.End;
        var rows = table.Elements<TableRow>().Skip(start - 1).Take(end - start + 1).ToList();
        // Any behavior other than removeRows keeps the rows and only empties their cells.
        if (String(operation, "behavior") == "removeRows") foreach (var row in rows) row.Remove();
        else foreach (var cell in rows.SelectMany(row => row.Elements<TableCell>())) Clear(cell);
    }

    private static int DataTemplateRow(JsonElement operation, ValidatedDataRegion region, int fallback)
    {
        // The chosen row must lie within the region, bounds included, so a header or summary row
        // outside it can't serve as a template.
        var templateRow = OptionalInteger(operation, "templateRow") ?? fallback;
        if (templateRow < region.Start || templateRow > region.End)
            throw Invalid($"templateRow {templateRow} must be inside region.dataRows {region.Start}-{region.End}; " +
                "copy a data row, not a protected header or summary row");
        return templateRow;
    }
}
