using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Tests;

/// <summary>Builds small input documents for the tests with the OpenXml SDK.</summary>
public static class TestDocs
{
    /// <summary>A paragraph with a paraId, its text split into one run per part.</summary>
    public static Paragraph P(string? paraId, params string[] runs)
    {
        var p = new Paragraph();
        if (paraId != null) p.ParagraphId = paraId;
        foreach (string text in runs)
            p.AppendChild(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
        return p;
    }

    /// <summary>The runs of a complex field: begin, instruction, separate, the cached result, end.</summary>
    public static Run[] Field(string instruction, string result) =>
    [
        new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
        new Run(new FieldCode(instruction) { Space = SpaceProcessingModeValues.Preserve }),
        new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }),
        new Run(new Text(result)),
        new Run(new FieldChar { FieldCharType = FieldCharValues.End }),
    ];

    /// <summary>A paragraph with a paraId and a paragraph style.</summary>
    public static Paragraph Styled(string paraId, string styleId, string text)
    {
        Paragraph p = P(paraId, text);
        p.PrependChild(new ParagraphProperties(new ParagraphStyleId { Val = styleId }));
        return p;
    }

    /// <summary>A table of plain text cells, each cell paragraph with a paraId of prefix + row + column.</summary>
    public static Table Table(string idPrefix, string[][] rows)
    {
        var table = new Table(new TableProperties(new TableWidth { Width = "0", Type = TableWidthUnitValues.Auto }));
        var grid = new TableGrid();
        foreach (string _ in rows[0]) grid.AppendChild(new GridColumn { Width = "2000" });
        table.AppendChild(grid);
        for (int r = 0; r < rows.Length; r++)
        {
            var row = new TableRow();
            for (int c = 0; c < rows[r].Length; c++)
                row.AppendChild(new TableCell(P($"{idPrefix}{r}{c}".PadRight(8, '0')[..8], rows[r][c])));
            table.AppendChild(row);
        }
        return table;
    }

    /// <summary>Writes a document whose body holds the given blocks, then a section.</summary>
    public static string Docx(string path, params OpenXmlElement[] blocks)
    {
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        MainDocumentPart main = doc.AddMainDocumentPart();
        var body = new Body();
        foreach (OpenXmlElement block in blocks) body.AppendChild(block);
        body.AppendChild(new SectionProperties(new PageSize { Width = 11906U, Height = 16838U }));
        main.Document = new Document(body);
        return path;
    }

    public static WordprocessingDocument Open(string path) => WordprocessingDocument.Open(path, false);

    /// <summary>The body's top-level paragraphs' text.</summary>
    public static List<string> BodyTexts(string path)
    {
        using var doc = Open(path);
        return doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().Select(p => p.InnerText).ToList();
    }

    /// <summary>
    /// The smallest style template pair that docx.create accepts: a .docx holding one sample paragraph
    /// per slot (title, subtitle, six headings, body, a bullet and a numbered list item) and one
    /// table, and its styles.json (version 2) pointing each slot at its sample by paraId.
    /// </summary>
    public static (string Docx, string StylesJson) StyleTemplate(string dir)
    {
        var list = (string id, string text, int numId) =>
        {
            Paragraph p = Styled(id, "ListParagraph", text);
            p.ParagraphProperties!.AppendChild(new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = numId }));
            return p;
        };
        string[] headings = ["Heading1", "Heading2", "Heading3", "Heading4", "Heading5", "Heading6"];
        var blocks = new List<OpenXmlElement> { Styled("00000001", "Title", "Title sample"), Styled("00000002", "Subtitle", "Subtitle sample") };
        blocks.AddRange(headings.Select((h, i) => (OpenXmlElement)Styled($"0000000{i + 3}", h, h + " sample")));
        blocks.Add(Styled("00000009", "BodyText", "Body sample"));
        blocks.Add(list("0000000A", "Bullet sample", 1));
        blocks.Add(list("0000000B", "Number sample", 2));
        blocks.Add(Table("C", [["Head A", "Head B"], ["Cell A", "Cell B"]]));
        string path = Docx(Path.Combine(dir, "template.docx"), blocks.ToArray());
        using (var doc = WordprocessingDocument.Open(path, true))
        {
            var styles = doc.MainDocumentPart!.AddNewPart<StyleDefinitionsPart>();
            styles.Styles = new Styles(headings.Select((h, i) => new Style(new StyleName { Val = "heading " + (i + 1) },
                new StyleParagraphProperties(new OutlineLevel { Val = i })) { Type = StyleValues.Paragraph, StyleId = h }));
            doc.MainDocumentPart.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering(
                new AbstractNum(new Level(new NumberingFormat { Val = NumberFormatValues.Bullet }, new LevelText { Val = "•" }) { LevelIndex = 0 }) { AbstractNumberId = 0 },
                new AbstractNum(new Level(new StartNumberingValue { Val = 1 }, new NumberingFormat { Val = NumberFormatValues.Decimal }, new LevelText { Val = "%1." }) { LevelIndex = 0 }) { AbstractNumberId = 1 },
                new NumberingInstance(new AbstractNumId { Val = 0 }) { NumberID = 1 },
                new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 2 });
        }
        var slots = new Dictionary<string, object>
        {
            ["documentTitle"] = new { selector = "dp_00000001" }, ["documentSubtitle"] = new { selector = "dp_00000002" },
            ["unorderedList"] = new { selector = "[dp_0000000A]~[dp_0000000A]" },
            ["orderedList"] = new { selector = "[dp_0000000B]~[dp_0000000B]" },
            ["multilevelOrderedList"] = new { selector = "[dp_0000000B]~[dp_0000000B]" },
        };
        for (int i = 0; i < 6; i++) slots["heading" + (i + 1)] = new { selector = $"dp_0000000{i + 3}" };
        string json = Path.Combine(dir, "styles.json");
        File.WriteAllText(json, System.Text.Json.JsonSerializer.Serialize(new
        {
            version = 2, slots,
            paragraphs = new[] { new { id = "body", selector = "dp_00000009" } },
            tables = new[] { new { id = "default", selector = "dp_C0000000" } },
            blocks = Array.Empty<object>(),
        }));
        return (path, json);
    }
}
