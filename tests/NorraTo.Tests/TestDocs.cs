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
}
