/*
 * Turns JSON table models into WordprocessingML tables and JSON paragraph blocks into formatted
 * paragraphs and runs, and converts text values such as point sizes, widths and alignment names
 * into OpenXML values. BuildTable lays out the grid, rows and cells, then hands each cell's
 * "blocks" to BuildBlocks. Paragraph and Run copy formatting from an optional template paragraph
 * or run properties first, then let JSON formatting override it. Bad input raises the Invalid
 * exception rather than being skipped, and small helpers clear, replace or toggle child elements
 * of existing cells and property nodes.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Edit;

/// <summary>Structured table creation and nested cell editing.</summary>
public static partial class TableEditEngine
{
    /// <summary>
    /// Rows are numbered from 1, and each model cell covers an inclusive row and column range. A
    /// cell appears in every row its range touches, with content only in its first row. For
    /// example, a cell with rows 1–2 and columns 1–2 gives GridSpan 2 in both rows: row 1 gets
    /// Restart and the blocks, and row 2 gets Continue and an empty paragraph.
    /// </summary>
    public static Table BuildTable(JsonElement model)
    {
        var grid = Property(model, "grid");
        var columnCount = Integer(grid, "columnCount");
        var table = new Table();
        // The table always gets a TableProperties element, even when the model has no
        // "properties".
        if (model.TryGetProperty("properties", out var properties)) SetTableProperties(table, properties);
        else table.Append(new TableProperties());
        var tableGrid = new TableGrid();
        // Widths are matched to grid columns by position, so there can be fewer "columns" entries
        // than columnCount.
        var widths = Property(grid, "columns").EnumerateArray().Select(column => OptionalString(column, "width")).ToList();
        for (var gridIndex = 0; gridIndex < columnCount; gridIndex++) tableGrid.Append(new GridColumn { Width = widths.ElementAtOrDefault(gridIndex) is { } value ? (StringValue)Twips(value) : null! });
        table.Append(tableGrid);
        var rows = Property(model, "rows").EnumerateArray().ToList();
        var cells = rows.SelectMany(row => Property(row, "cells").EnumerateArray())
            .Select(cell => { var range = Property(cell, "range"); return new ModelCell(Integer(range, "rowStart"), Integer(range, "rowEnd"), Integer(range, "columnStart"), Integer(range, "columnEnd"), cell.Clone()); }).ToList();
        for (var rowNumber = 1; rowNumber <= rows.Count; rowNumber++)
        {
            var sourceRow = rows[rowNumber - 1];
            var row = new TableRow();
            if (sourceRow.TryGetProperty("properties", out var rowProperties)) ApplyRowProperties(row, rowProperties);
            // Cells are placed left to right by their starting column, whatever order the model
            // lists them in.
            foreach (var owner in cells.Where(owner => owner.RowStart <= rowNumber && owner.RowEnd >= rowNumber).OrderBy(owner => owner.ColumnStart))
            {
                var cell = new TableCell();
                if (owner.Value.TryGetProperty("properties", out var cellProperties)) SetCellProperties(cell, cellProperties);
                var cellPropertiesNode = cell.TableCellProperties ?? (cell.TableCellProperties = new TableCellProperties());
                var span = owner.ColumnEnd - owner.ColumnStart + 1;
                if (span > 1) cellPropertiesNode.GridSpan = new GridSpan { Val = span };
                // Vertical merging is set only for cells that cover more than one row.
                if (owner.RowEnd > owner.RowStart) cellPropertiesNode.VerticalMerge = new VerticalMerge { Val = rowNumber == owner.RowStart ? MergedCellValues.Restart : MergedCellValues.Continue };
                if (rowNumber == owner.RowStart) foreach (var child in BuildBlocks(cell, Property(owner.Value, "blocks"))) cell.Append(child);
                // A cell needs at least one paragraph or table, so cells in continuation rows or
                // with empty blocks get a blank paragraph.
                if (!cell.ChildElements.Any(child => child is Paragraph || child is Table)) cell.Append(new Paragraph());
                row.Append(cell);
            }
            table.Append(row);
        }
        return table;
    }

    /// <summary>
    /// Builds a one-run paragraph of plain text that takes the template's paragraph and run
    /// formatting.
    /// </summary>
    private static Paragraph Paragraph(string text, Paragraph? template, RunProperties? runTemplate)
    {
        var paragraph = NewParagraph(template);
        paragraph.Append(Run(text, runTemplate, null));
        return paragraph;
    }

    /// <summary>
    /// When both "runs" and "text" are present, "runs" wins. "runs" must be a non-empty array,
    /// "text" must be a string, and a block with neither throws. A non-empty "style" replaces any
    /// style copied from the template.
    /// </summary>
    private static Paragraph Paragraph(JsonElement block, Paragraph? template, RunProperties? runTemplate)
    {
        var paragraph = NewParagraph(template);
        if (OptionalString(block, "style") is { Length: > 0 } style) (paragraph.ParagraphProperties ??= new ParagraphProperties()).ParagraphStyleId = new ParagraphStyleId { Val = style };
        if (block.TryGetProperty("runs", out var runs))
        {
            if (runs.ValueKind != JsonValueKind.Array || runs.GetArrayLength() == 0) throw Invalid("paragraph runs must be a non-empty array");
            foreach (var run in runs.EnumerateArray()) paragraph.Append(Run(String(run, "text"), runTemplate, run));
            return paragraph;
        }
        if (block.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String) { paragraph.Append(Run(text.GetString() ?? "", runTemplate, null)); return paragraph; }
        throw Invalid("paragraph block must contain text or runs");
    }

    private static Paragraph NewParagraph(Paragraph? template)
    {
        var paragraph = new Paragraph();
        // A deep clone is needed because an OpenXML element can belong to only one parent, and the
        // template must stay unchanged.
        if (template?.ParagraphProperties?.CloneNode(true) is ParagraphProperties properties) paragraph.ParagraphProperties = properties;
        return paragraph;
    }

    private static Run Run(string text, RunProperties? template, JsonElement? input)
    {
        var run = new Run();
        // Template properties are copied first so that the JSON formatting applied next overrides
        // them one property at a time.
        if (template?.CloneNode(true) is RunProperties properties) run.RunProperties = properties;
        if (input is { } formatting)
            ApplyRunProperties(run, formatting);
        // Preserve keeps leading and trailing spaces in the text.
        run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        return run;
    }

    /// <summary>
    /// Each setting is read directly on the run object or under its nested "properties" object, and
    /// missing keys leave the inherited formatting alone.
    /// </summary>
    private static void ApplyRunProperties(Run run, JsonElement input)
    {
        var properties = run.RunProperties ?? (run.RunProperties = new RunProperties());
        if (RunBool(input, "bold") is { } bold) properties.Bold = new Bold { Val = bold };
        if (RunBool(input, "italic") is { } italic) properties.Italic = new Italic { Val = italic };
        if (RunBool(input, "strike") is { } strike) properties.Strike = new Strike { Val = strike };
        var underline = RunValue(input, "underline");
        // A boolean true gives a single underline. A string "none" or "None" turns underlining
        // off, and any other non-empty string gives a single underline.
        if (underline.ValueKind is JsonValueKind.True or JsonValueKind.False) properties.Underline = new Underline { Val = underline.GetBoolean() ? UnderlineValues.Single : UnderlineValues.None };
        else if (underline.ValueKind == JsonValueKind.String && underline.GetString() is { Length: > 0 } value) properties.Underline = new Underline { Val = value is "none" or "None" ? UnderlineValues.None : UnderlineValues.Single };
        if (RunString(input, "size") is { } size) properties.FontSize = new FontSize { Val = PointsToHalfPoints(size) };
        if (RunString(input, "color") is { } color) properties.Color = new DocumentFormat.OpenXml.Wordprocessing.Color { Val = color };
        // Lowercasing only the first letter turns a name like "Yellow" into "yellow". RunString
        // already makes sure the string is not empty, so highlight[0] exists.
        if (RunString(input, "highlight") is { } highlight) properties.Highlight = new Highlight { Val = new HighlightColorValues(char.ToLowerInvariant(highlight[0]) + highlight[1..]) };
        ApplyRunFonts(properties, input);
        var superscript = RunValue(input, "superscript");
        // Order matters for vertical alignment: a subscript flag set after superscript wins, and a
        // "vertAlign" string overrides both. A false flag clears the alignment.
        if (superscript.ValueKind is JsonValueKind.True or JsonValueKind.False) properties.VerticalTextAlignment = superscript.GetBoolean() ? new VerticalTextAlignment { Val = VerticalPositionValues.Superscript } : null;
        var subscript = RunValue(input, "subscript");
        if (subscript.ValueKind is JsonValueKind.True or JsonValueKind.False) properties.VerticalTextAlignment = subscript.GetBoolean() ? new VerticalTextAlignment { Val = VerticalPositionValues.Subscript } : null;
        var alignment = RunString(input, "vertAlign");
        if (alignment == "superscript") properties.VerticalTextAlignment = new VerticalTextAlignment { Val = VerticalPositionValues.Superscript };
        else if (alignment == "subscript") properties.VerticalTextAlignment = new VerticalTextAlignment { Val = VerticalPositionValues.Subscript };
    }

    private static void ApplyRunFonts(RunProperties properties, JsonElement input)
    {
        // Fallbacks chain: {"font":"Arial"} alone sets Ascii and HighAnsi to Arial and leaves
        // EastAsia and ComplexScript untouched.
        var simple = RunString(input, "font");
        var eastAsia = RunString(input, "fontEastAsia") ?? RunString(input, "font.eastAsia");
        var latin = RunString(input, "fontLatin") ?? RunString(input, "font.ascii") ?? simple;
        var highAnsi = RunString(input, "font.hAnsi") ?? latin;
        var complexScript = RunString(input, "font.cs");
        if (eastAsia is null && latin is null && highAnsi is null && complexScript is null) return;
        // Existing RunFonts, for example from a template, are merged, so slots not named in the
        // input keep their values.
        var fonts = properties.RunFonts ?? new RunFonts();
        if (eastAsia is not null) fonts.EastAsia = eastAsia;
        if (latin is not null) fonts.Ascii = latin;
        if (highAnsi is not null) fonts.HighAnsi = highAnsi;
        if (complexScript is not null) fonts.ComplexScript = complexScript;
        // The new values are never empty, so this drops only empty slots that came from the
        // existing fonts.
        OmitEmptyFontSlots(fonts);
        properties.RunFonts = fonts;
    }

    private static void OmitEmptyFontSlots(RunFonts fonts)
    {
        if (string.IsNullOrEmpty(fonts.Ascii?.Value)) fonts.Ascii = null;
        if (string.IsNullOrEmpty(fonts.HighAnsi?.Value)) fonts.HighAnsi = null;
        if (string.IsNullOrEmpty(fonts.EastAsia?.Value)) fonts.EastAsia = null;
        if (string.IsNullOrEmpty(fonts.ComplexScript?.Value)) fonts.ComplexScript = null;
    }

    private static bool? RunBool(JsonElement input, string name) { var value = RunValue(input, name); return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null; }
    private static string? RunString(JsonElement input, string name) { var value = RunValue(input, name); return value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text ? text : null; }
    /// <summary>
    /// A missing key returns default(JsonElement), whose ValueKind is Undefined, so RunBool and
    /// RunString treat it as absent.
    /// </summary>
    private static JsonElement RunValue(JsonElement input, string name) { if (input.TryGetProperty(name, out var direct)) return direct; return input.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object && properties.TryGetProperty(name, out var nested) ? nested : default; }

    /// <summary>
    /// Word font sizes are in half-points. "10.5pt" becomes 21, and "10.25" becomes 20.5, which
    /// rounds away from zero to 21.
    /// </summary>
    internal static string PointsToHalfPoints(string value)
    {
        var trimmed = value.EndsWith("pt", StringComparison.OrdinalIgnoreCase) ? value[..^2] : value;
        // Parsing uses the invariant culture, so the decimal separator is always a dot.
        if (!decimal.TryParse(trimmed, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var points)) throw Invalid("invalid font size: " + value);
        return decimal.Round(points * 2, 0, MidpointRounding.AwayFromZero).ToString();
    }

    /// <summary>
    /// The template is taken before the content is removed. The new paragraph keeps the first
    /// paragraph's properties and passes its run formatting to the paragraph mark, so later text
    /// added to the cleared cell can look the same.
    /// </summary>
    private static void Clear(TableCell cell)
    {
        var template = cell.Elements<Paragraph>().FirstOrDefault();
        var replacement = NewParagraph(template);
        RunFormatting.PreserveOnParagraphMark(replacement, RunFormatting.ReplacementRunProperties(template));
        RemoveContent(cell);
        cell.Append(replacement);
    }

    private static void RemoveContent(TableCell cell)
    {
        // ToList takes a snapshot first, because removing children while enumerating ChildElements
        // would change the sequence being iterated. Cell properties are kept so width, merge and
        // shading survive.
        foreach (var child in cell.ChildElements.Where(child => child is not TableCellProperties).ToList()) child.Remove();
    }

    /// <summary>
    /// All existing children of type T are removed before the new one is appended, leaving exactly
    /// one; the new one goes at the end of the parent.
    /// </summary>
    private static void Replace<T>(OpenXmlCompositeElement parent, T value) where T : OpenXmlElement
    {
        parent.RemoveAllChildren<T>();
        parent.Append(value);
    }

    /// <summary>
    /// Treats an empty element such as a toggle as an on/off flag: it is removed, then added back
    /// only when present is true.
    /// </summary>
    private static void SetPresence<T>(OpenXmlCompositeElement parent, bool present) where T : OpenXmlElement, new()
    {
        parent.RemoveAllChildren<T>();
        if (present) parent.Append(new T());
    }

    /// <summary>
    /// Non-string JSON values throw, and a null string becomes an empty string.
    /// </summary>
    private static string Text(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : throw Invalid("property value must be a string");
    /// <summary>
    /// Twips are twentieths of a point, so "12pt" or "12" gives 240 and "0.3" gives 6. An optional
    /// "pt" suffix is accepted in any case.
    /// </summary>
    internal static string Twips(string value)
    {
        var trimmed = value.EndsWith("pt", StringComparison.OrdinalIgnoreCase) ? value[..^2] : value;
        if (!double.TryParse(trimmed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var points)) throw Invalid("invalid point value '" + value + "'");
        return ((int)Math.Round(points * 20)).ToString();
    }

    /// <summary>
    /// "auto" maps to zero with the Auto unit. Percentages are stored in fiftieths of a percent, so
    /// "50%" gives 2500 Pct. Anything else is read as points and converted to twips with the Dxa
    /// unit.
    /// </summary>
    private static (string Value, TableWidthUnitValues Type) Width(JsonElement value)
    {
        var text = Text(value).Trim();
        if (string.Equals(text, "auto", StringComparison.OrdinalIgnoreCase)) return ("0", TableWidthUnitValues.Auto);
        if (text.EndsWith('%') && double.TryParse(text[..^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var percent)) return (((int)Math.Round(percent * 50)).ToString(), TableWidthUnitValues.Pct);
        return (Twips(text), TableWidthUnitValues.Dxa);
    }

    /// <summary>
    /// Any unrecognized value, including "left", falls back to Left.
    /// </summary>
    private static TableRowAlignmentValues TableAlignment(string value) => value switch { "center" => TableRowAlignmentValues.Center, "right" => TableRowAlignmentValues.Right, _ => TableRowAlignmentValues.Left };

    /// <summary>
    /// Any value other than center, right or both becomes Left.
    /// </summary>
    internal static JustificationValues ParagraphAlignment(string value) => value switch { "center" => JustificationValues.Center, "right" => JustificationValues.Right, "both" => JustificationValues.Both, _ => JustificationValues.Left };

    /// <summary>
    /// Unrecognized values fall back to Center, not Top.
    /// </summary>
    private static TableVerticalAlignmentValues VerticalAlignment(string value) => value switch { "top" => TableVerticalAlignmentValues.Top, "bottom" => TableVerticalAlignmentValues.Bottom, _ => TableVerticalAlignmentValues.Center };

    /// <summary>
    /// Only the six listed direction names are accepted, case-sensitively, and any other value
    /// throws.
    /// </summary>
    private static TextDirectionValues TextDirection(string value) => value is "lrTb" or "tbRl" or "btLr" or "lrTbV" or "tbRlV" or "tbLrV" ? new TextDirectionValues(value) : throw Invalid("unsupported textDirection '" + value + "'");
}
