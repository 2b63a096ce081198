/*
 * Drives the service's docx.toHtml method end to end. Each test builds a .docx with the OpenXml
 * SDK, either through TestDocs helpers or by editing a built file, and closes it. It then passes
 * the path to a separate Service process and searches the returned HTML string for expected
 * markers. The file must be fully written before the call, because the service reads it from disk.
 * The tests cover merged table cells, list kinds and auto numbers, a single highlighted paragraph,
 * base64 input, page breaks, header images, footer fields, section counts and font stacks.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using static Dorroza.NorraTo.Tests.TestDocs;

namespace Dorroza.NorraTo.Tests;

public class DocxToHtmlTests
{
    /// <summary>RichDoc with its table's first row merged across both columns and a second table whose first column is merged down.</summary>
    private static string MergedDoc(string dir)
    {
        // Opened for editing; the using declaration disposes it when the method returns, which
        // writes the changes before the caller gets the path.
        string path = DocxReadTests.RichDoc(dir);
        using var doc = WordprocessingDocument.Open(path, true);
        var body = doc.MainDocumentPart!.Document!.Body!;
        // Single() requires the RichDoc body to hold exactly one table; its first row's cells are
        // listed so one of them can be removed.
        var first = body.Elements<Table>().Single().Elements<TableRow>().First().Elements<TableCell>().ToList();
        // A grid span of 2 on the first cell, with the second cell removed, keeps the row two grid
        // columns wide, which the HTML should show as colspan="2".
        first[0].PrependChild(new TableCellProperties(new GridSpan { Val = 2 }));
        first[1].Remove();
        // Cell paragraph ids are prefix, row and column padded to eight characters, e.g. row 1
        // column 0 gives E1000000.
        var down = Table("E", [["a", "b"], ["", "c"]]);
        var rows = down.Elements<TableRow>().ToList();
        rows[0].Elements<TableCell>().First().PrependChild(new TableCellProperties(new VerticalMerge { Val = MergedCellValues.Restart }));
        // A VerticalMerge with no value continues the merge restarted above, so the first column
        // covers both rows and should render as rowspan="2".
        rows[1].Elements<TableCell>().First().PrependChild(new TableCellProperties(new VerticalMerge()));
        // Placed before the body's section properties; the test then expects it as the second
        // top-level table, /body/tbl[2].
        body.InsertBefore(down, body.Elements<SectionProperties>().Single());
        return path;
    }

    [Fact]
    public void ToHtmlRendersListsMergedCellsHeaderAndHighlight()
    {
        string dir = Service.TempDir();
        string path = MergedDoc(dir);
        using var service = new Service();
        // highlight names one paragraph by paraId, which the answer should mark with the
        // cite-target id and class.
        string html = service.Result("docx.toHtml", new { path, highlight = new { paraId = "10000003" }, embedCjkFonts = false }).GetProperty("html").GetString()!;
        Assert.StartsWith("<!", html);
        Assert.Contains("Chapter", html);
        Assert.Contains("Running head", html);
        Assert.Contains("data-list-kind=\"ordered\"", html);
        Assert.Contains("data-auto-num>1. </span>first", html);
        Assert.Contains("colspan=\"2\"", html);
        Assert.Contains("rowspan=\"2\"", html);
        Assert.Contains("data-path=\"/body/tbl[2]\"", html);
        // Only the asked paragraph is marked.
        int mark = html.IndexOf("class=\"cite-target\"", StringComparison.Ordinal);
        // A position above zero shows the marker exists; the equal first and last positions show
        // it appears only once.
        Assert.True(mark > 0);
        Assert.Equal(mark, html.LastIndexOf("class=\"cite-target\"", StringComparison.Ordinal));
        // The mark sits on the paragraph element itself, ahead of its auto-number span, so the
        // highlighted paragraph is the second ordered item.
        Assert.Contains("data-pid=\"10000003\" id=\"cite-target\" class=\"cite-target\"><span class=\"num\" data-auto-num>2. </span>second", html);

        // The same document is passed as base64 bytes instead of a path.
        var bytes = service.Result("docx.toHtml", new { docxBase64 = Convert.ToBase64String(File.ReadAllBytes(path)), embedCjkFonts = false });
        Assert.Contains("Chapter", bytes.GetProperty("html").GetString());
        // A path to a file that does not exist is answered with -32602, invalid params.
        Assert.Equal(-32602, service.ErrorCode("docx.toHtml", new { path = Path.Combine(dir, "none.docx") }));
    }

    [Fact]
    public void BulletItemsRenderUnorderedWithoutAutoNumber()
    {
        string path = Docx(Path.Combine(Service.TempDir(), "b.docx"), P("1000000A", "intro"));
        using var service = new Service();
        // Inserts a one-item list with ordered=false at the dp_1000000A selector, through the same
        // edit method a client uses.
        service.Result("docx.edit", new { path, ops = new object[] { new { op = "insert", selector = "dp_1000000A",
            content = new object[] { new { list = new { ordered = false, items = new[] { "dot" } } } } } } });
        string html = service.Result("docx.toHtml", new { path, embedCjkFonts = false }).GetProperty("html").GetString()!;
        Assert.Contains("data-list-kind=\"unordered\"", html);
        Assert.DoesNotContain("data-numbering=\"auto\"", html);
        Assert.DoesNotContain("data-list-kind=\"ordered\"", html);
    }

    [Fact]
    public void BreakOnlyParagraphGivesOnePageBreak()
    {
        // The only content of this paragraph is a page-break run, with no text.
        var breakOnly = new Paragraph(new Run(new Break { Type = BreakValues.Page })) { ParagraphId = "1000000B" };
        string path = Docx(Path.Combine(Service.TempDir(), "p.docx"), P("1000000A", "before"), breakOnly, P("1000000C", "after"));
        using var service = new Service();
        string html = service.Result("docx.toHtml", new { path, embedCjkFonts = false }).GetProperty("html").GetString()!;
        int before = html.IndexOf(">before<", StringComparison.Ordinal), after = html.IndexOf(">after<", StringComparison.Ordinal);
        // Slicing from the "before" text to the "after" text isolates the break-only paragraph,
        // and exactly one pb class there means the break is rendered once.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(html[before..after], "class=\"pb\""));
    }

    [Fact]
    public void HeaderImageFooterPageFieldSectionsAndFontsRender()
    {
        var spaced = P("1000000A", "first");
        spaced.GetFirstChild<Run>()!.PrependChild(new RunProperties(new RunFonts { Ascii = "Calibri", EastAsia = "SimSun" }));
        // Each of these two paragraphs ends a section through its own properties. Together with
        // the body's final section, the document has three sections, which data-section="3"
        // checks.
        var continuous = new Paragraph(new ParagraphProperties(new SectionProperties(new SectionType { Val = SectionMarkValues.Continuous }))) { ParagraphId = "1000000B" };
        var nextPage = new Paragraph(new ParagraphProperties(new SectionProperties(new SectionType { Val = SectionMarkValues.NextPage }))) { ParagraphId = "1000000C" };
        string path = Docx(Path.Combine(Service.TempDir(), "h.docx"), spaced, continuous, nextPage, P("1000000D", "last"));
        // Closing this block saves the package before the service opens the file.
        using (var doc = WordprocessingDocument.Open(path, true))
        {
            var main = doc.MainDocumentPart!;
            var header = main.AddNewPart<HeaderPart>();
            var image = header.AddImagePart(ImagePartType.Png);
            using (var png = new MemoryStream(Convert.FromBase64String(DocxEditTests.Png1x1))) image.FeedData(png);
            header.Header = new Header(new Paragraph(new Run(new Drawing(new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
                new DocumentFormat.OpenXml.Drawing.Graphic(new DocumentFormat.OpenXml.Drawing.GraphicData(new DocumentFormat.OpenXml.Drawing.Blip { Embed = header.GetIdOfPart(image) })))))));
            var footer = main.AddNewPart<FooterPart>();
            // The PAGE field's cached result is stale-7; the HTML must carry a page field marker
            // and drop that cached text.
            footer.Footer = new Footer(new Paragraph(Field(" PAGE ", "stale-7")));
            var section = main.Document!.Body!.Elements<SectionProperties>().Single();
            section.PrependChild(new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(footer) });
            // Prepended after the footer reference, so the header reference ends up first among
            // the section's children.
            section.PrependChild(new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(header) });
        }
        using var service = new Service();
        string html = service.Result("docx.toHtml", new { path, embedCjkFonts = false }).GetProperty("html").GetString()!;
        Assert.Contains("<img", html);
        Assert.Contains("data-docx-field=\"page\"", html);
        Assert.DoesNotContain("stale-7", html);
        Assert.Contains("data-section=\"3\"", html);
        // The run's stack: the CJK chain comes before any generic keyword.
        string stack = System.Text.RegularExpressions.Regex.Match(html, "font-family:('Calibri'[^\"]*)").Groups[1].Value;
        Assert.True(stack.IndexOf("'SimSun'", StringComparison.Ordinal) < stack.IndexOf("sans-serif", StringComparison.Ordinal), stack);
    }
}
