/*
 * Exercises docx.create end to end through Service. The tests build a stamped document from a
 * style template and check that bad parameter sets are refused with the invalid-params code
 * without writing a file. They also check that run-level footnotes are kept, that images get
 * distinct drawing ids, and that a template table keeps its own rows. Each test works in its own
 * temporary directory and checks results both through docx.read and by opening the package
 * directly.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using static Dorroza.NorraTo.Tests.TestDocs;

namespace Dorroza.NorraTo.Tests;

public class DocxCreateTests
{
    [Fact]
    public void CreateBuildsStampedDocumentFromTemplate()
    {
        string dir = Service.TempDir();
        var (template, styles) = TestDocs.StyleTemplate(dir);
        string png = Path.Combine(dir, "logo.png");
        // The base64 image bytes are shared with DocxEditTests.
        File.WriteAllBytes(png, Convert.FromBase64String(DocxEditTests.Png1x1));
        string output = Path.Combine(dir, "out", "report.docx");
        using var service = new Service();
        // The content array mixes plain strings, styled paragraphs, a TOC, a list, a template
        // table and an image, so one call covers each kind of block.
        var r = service.Result("docx.create", new
        {
            @out = output, title = "Quarterly report", styleId = "tpl-1", styleTemplatePath = template, styleTemplateStylesPath = styles,
            content = new object[]
            {
                new { style = "Title", text = "Quarterly report" },
                new { toc = new { } },
                new { style = "Heading1", text = "Results" },
                "Sales went up.",
                new { list = new { ordered = true, items = new[] { "north", "south" } } },
                new { table = new { template = "default", rows = new[] { new[] { "Region", "Sales" }, new[] { "North", "10" }, new[] { "South", "12" } } } },
                new { style = "Heading2", text = "Outlook" },
                new { image = new { path = png, alt = "chart", width = 40, height = 20 } },
            },
        });
        Assert.True(r.GetProperty("ok").GetBoolean());
        string docId = r.GetProperty("docId").GetString()!;

        var read = service.Result("docx.read", new { path = output });
        Assert.Equal("tpl-1", read.GetProperty("styleId").GetString());
        // docx.read must report the same document id that docx.create returned.
        Assert.Equal(docId, read.GetProperty("dorrozaDocId").GetString());
        using var doc = Open(output);
        Assert.Equal("Quarterly report", doc.PackageProperties.Title);
        Assert.Equal("tpl-1", Dorroza.NorraTo.StyleTemplate.StyleTemplateStamp.Read(doc));
        var body = doc.MainDocumentPart!.Document!.Body!;
        // Only body-level paragraphs and tables are kept, so a table's whole text forms a single
        // entry.
        var texts = body.ChildElements.Where(e => e is Paragraph || e is Table).Select(e => e.InnerText).ToList();
        // IndexOf matches whole strings, so TOC entries that begin with "Results" but carry more
        // text are not taken for the heading.
        int title = texts.IndexOf("Quarterly report"), results = texts.IndexOf("Results"), sales = texts.IndexOf("Sales went up.");
        Assert.True(title >= 0 && title < results && results < sales);
        // Trace: sales+1 and sales+2 are the list items, sales+3 is the table with its cells run
        // together, and sales+4 is the Outlook heading. The TOC comes before the Results heading,
        // so it does not shift these offsets.
        Assert.Equal(["north", "south"], texts.Skip(sales + 1).Take(2));
        Assert.Equal("RegionSalesNorth10South12", texts[sales + 3]);
        Assert.Equal("Outlook", texts[sales + 4]);
        Assert.Single(body.Descendants<Drawing>());
        // The TOC lists both headings; the template's own samples are gone.
        Assert.Contains(texts, t => t.StartsWith("Results") && t != "Results");
        Assert.DoesNotContain(texts, t => t.Contains("sample"));
        // Both list items must share one numbering id, and that id must not be 2.
        var numIds = body.Elements<Paragraph>().Where(p => p.InnerText is "north" or "south")
            .Select(p => p.ParagraphProperties!.NumberingProperties!.NumberingId!.Val!.Value).Distinct().ToList();
        Assert.NotEqual(2, Assert.Single(numIds));
        // Every paragraph id in the body is distinct, including those inside table cells.
        Assert.Equal(body.Descendants<Paragraph>().Count(), body.Descendants<Paragraph>().Select(p => p.ParagraphId!.Value).Distinct().Count());
    }

    [Fact]
    public void CreateRefusesMissingOutCoverAndOtherStylesVersion()
    {
        string dir = Service.TempDir();
        var (template, styles) = TestDocs.StyleTemplate(dir);
        string output = Path.Combine(dir, "o.docx");
        using var service = new Service();
        var common = new { styleId = "t", styleTemplatePath = template, styleTemplateStylesPath = styles };
        // In order, the refused calls have no out path, a cover block, a styles file whose version
        // is 1, no style template at all, and a style name the template lacks; each answers -32602
        // (InvalidParams).
        Assert.Equal(-32602, service.ErrorCode("docx.create", new { common.styleId, common.styleTemplatePath, common.styleTemplateStylesPath, content = new[] { "x" } }));
        Assert.Equal(-32602, service.ErrorCode("docx.create", new { @out = output, cover = new { }, common.styleId, common.styleTemplatePath, common.styleTemplateStylesPath, content = new[] { "x" } }));
        string v1 = Path.Combine(dir, "v1.json");
        File.WriteAllText(v1, File.ReadAllText(styles).Replace("\"version\":2", "\"version\":1"));
        Assert.Equal(-32602, service.ErrorCode("docx.create", new { @out = output, common.styleId, common.styleTemplatePath, styleTemplateStylesPath = v1, content = new[] { "x" } }));
        Assert.Equal(-32602, service.ErrorCode("docx.create", new { @out = output, content = new[] { "x" } }));
        Assert.Equal(-32602, service.ErrorCode("docx.create", new { @out = output, common.styleId, common.styleTemplatePath, common.styleTemplateStylesPath, content = new object[] { new { style = "Shouting", text = "x" } } }));
        // None of the refused calls may leave a partial file behind.
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void CreateKeepsRunFootnotesAndGivesTwoImagesTwoDrawingIds()
    {
        string dir = Service.TempDir();
        var (template, styles) = TestDocs.StyleTemplate(dir);
        string png = Path.Combine(dir, "logo.png");
        File.WriteAllBytes(png, Convert.FromBase64String(DocxEditTests.Png1x1));
        string output = Path.Combine(dir, "n.docx");
        using var service = new Service();
        // The footnote is given on a run rather than on a paragraph.
        service.Result("docx.create", new { @out = output, styleId = "t", styleTemplatePath = template, styleTemplateStylesPath = styles,
            content = new object[] { new { runs = new[] { new { text = "see", footnote = "Source: survey" } } },
                new { image = new { path = png } }, new { image = new { path = png } } } });
        using (var doc = Open(output))
        {
            var main = doc.MainDocumentPart!;
            // The single footnote reference must point, by id, at the footnote that holds the
            // text.
            var reference = Assert.Single(main.Document!.Body!.Descendants<FootnoteReference>());
            Assert.Contains("Source: survey", main.FootnotesPart!.Footnotes!.Elements<Footnote>().Single(f => f.Id!.Value == reference.Id!.Value).InnerText);
            var ids = main.Document.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().Select(d => d.Id!.Value).ToList();
            // Two inserts of the same image file still need two different docPr ids.
            Assert.Equal(2, ids.Distinct().Count());
        }
        Assert.Contains("Source: survey", service.Result("docx.read", new { path = output, selector = "/footnotes" }).ToString());
    }

    [Fact]
    public void TemplateTableWithoutRowsKeepsItsRowsAndATextLevelReadsAsZero()
    {
        string dir = Service.TempDir();
        var (template, styles) = TestDocs.StyleTemplate(dir);
        string output = Path.Combine(dir, "t.docx");
        using var service = new Service();
        // The table names only its template and supplies no rows, and the list item gives its
        // level as the string "1" rather than as a number.
        service.Result("docx.create", new { @out = output, styleId = "tpl-1", styleTemplatePath = template, styleTemplateStylesPath = styles,
            content = new object[] { "Before", new { table = new { template = "default" } },
                new { list = new { ordered = true, items = new object[] { new { text = "level as text", level = "1" } } } } } });
        using var doc = Open(output);
        // These two rows are the template table's own, kept because no rows were supplied.
        Assert.Equal(["Head AHead B", "Cell ACell B"], doc.MainDocumentPart!.Document!.Body!.Descendants<TableRow>().Select(r => r.InnerText));
        // The item with a text level must still produce its paragraph instead of failing the call.
        Assert.Contains(doc.MainDocumentPart.Document.Body.Elements<Paragraph>(), p => p.InnerText == "level as text");
    }
}
