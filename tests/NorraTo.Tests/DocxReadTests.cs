/*
 * Checks docx.read on several fronts. First the block list: its /body paths, paraIds, numbering
 * text, revisions and table nesting. Then the selector forms, from kinds and dp_ ids to comma
 * lists, attribute filters and part paths, plus annotated mode with formatting and the source of
 * each value, and the error codes. RichDoc builds the shared fixture by writing the body first,
 * then adding style, numbering, header and footnote parts while the file is open for editing.
 * Other tests cover the document id and backfill flag after docx.edit, fields in revision-marked
 * text, nested fields, table banding, and point values read under a German locale.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using static Dorroza.NorraTo.Tests.TestDocs;

namespace Dorroza.NorraTo.Tests;

public class DocxReadTests
{
    /// <summary>Heading, numbered list, table, header, footnote, tracked insertion and a custom style.</summary>
    internal static string RichDoc(string dir)
    {
        // Gives a paragraph numId 1 at level 0, the decimal list that the numbering part below
        // defines.
        var numbered = (string id, string text) =>
        {
            Paragraph p = P(id, text);
            p.PrependChild(new ParagraphProperties(new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = 1 })));
            return p;
        };
        Paragraph tracked = P("10000006", "kept ");
        // A tracked insertion of "added" after "kept", and the only revision in the document.
        tracked.AppendChild(new InsertedRun(new Run(new Text("added"))) { Id = "1", Author = "Li" });
        Paragraph noted = P("10000007", "see note");
        noted.AppendChild(new Run(new FootnoteReference { Id = 1 }));
        string path = Docx(Path.Combine(dir, "rich.docx"),
            Styled("10000001", "Heading1", "Chapter"), numbered("10000002", "first"), numbered("10000003", "second"),
            Table("2", [["h1", "h2"], ["v1", "v2"]]), Styled("10000005", "QuoteBox", "quoted"), tracked, noted);
        using var doc = WordprocessingDocument.Open(path, true);
        var main = doc.MainDocumentPart!;
        // QuoteBox sets font size 28 in half-points, which the annotated read reports as 14pt.
        main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(
            new Style(new StyleName { Val = "heading 1" }, new StyleParagraphProperties(new OutlineLevel { Val = 0 }), new StyleRunProperties(new Bold())) { Type = StyleValues.Paragraph, StyleId = "Heading1" },
            new Style(new StyleName { Val = "Quote Box" }, new StyleRunProperties(new Italic(), new FontSize { Val = "28" })) { Type = StyleValues.Paragraph, StyleId = "QuoteBox" });
        // One decimal level starting at 1 with the text %1., so the two numbered paragraphs read
        // 1. and 2.
        main.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering(
            new AbstractNum(new Level(new StartNumberingValue { Val = 1 }, new NumberingFormat { Val = NumberFormatValues.Decimal }, new LevelText { Val = "%1." }) { LevelIndex = 0 }) { AbstractNumberId = 0 },
            new NumberingInstance(new AbstractNumId { Val = 0 }) { NumberID = 1 });
        var header = main.AddNewPart<HeaderPart>();
        header.Header = new Header(P("10000008", "Running head"));
        // The header is tied to the document through a default header reference on the body's
        // section properties.
        main.Document!.Body!.Elements<SectionProperties>().Single().PrependChild(new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(header) });
        main.AddNewPart<FootnotesPart>().Footnotes = new Footnotes(new Footnote(P(null, "The note text")) { Id = 1 });
        return path;
    }

    private static List<string> Paths(JsonElement result) =>
        result.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("path").GetString()!).ToList();

    [Fact]
    public void ReadListsBlocksAndResolvesSelectors()
    {
        string dir = Service.TempDir();
        string path = RichDoc(dir);
        byte[] before = File.ReadAllBytes(path);
        using var service = new Service();
        var plain = service.Result("docx.read", new { path });
        var nodes = plain.GetProperty("nodes").EnumerateArray().ToList();
        // Paragraphs and tables are counted separately: the table is the fourth block but is
        // tbl[1], and the QuoteBox paragraph after it is p[4].
        Assert.Equal(["/body/p[1]", "/body/p[2]", "/body/p[3]", "/body/tbl[1]", "/body/p[4]", "/body/p[5]", "/body/p[6]"], Paths(plain));
        Assert.Equal("10000002", nodes[1].GetProperty("paraId").GetString());
        Assert.Equal("second", nodes[2].GetProperty("text").GetString());
        // The numbering description carries the rendered "2." of the second numbered paragraph.
        Assert.Contains("当前=2.", nodes[2].GetProperty("format").GetProperty("numbering").GetString());
        // Plain text includes the inserted run, without any marks.
        Assert.Equal("kept added", nodes[5].GetProperty("text").GetString());
        // children go from the table to row 2, then cell 2, then the cell's paragraph holding v2.
        Assert.Equal("v2", nodes[3].GetProperty("children")[1].GetProperty("children")[1].GetProperty("children")[0].GetProperty("text").GetString());
        Assert.Equal(1, plain.GetProperty("revisions").GetInt32());
        // This fixture has not been through docx.edit, so backfill is still pending.
        Assert.True(plain.GetProperty("backfillPending").GetBoolean());
        Assert.Equal(7, plain.GetProperty("total").GetInt32());

        Assert.Equal(["/body/tbl[1]"], Paths(service.Result("docx.read", new { path, selector = "table" })));
        Assert.Equal(["/body/p[3]"], Paths(service.Result("docx.read", new { path, selector = "dp_10000003" })));
        // A comma list returns one node per selector in the order given, even though p[4] comes
        // after the table in the document.
        Assert.Equal(["/body/p[4]", "/body/tbl[1]/tr[2]/tc[1]"], Paths(service.Result("docx.read", new { path, selector = "/body/p[4], /body/tbl[1]/tr[2]/tc[1]" })));
        Assert.Equal(["/body/p[4]"], Paths(service.Result("docx.read", new { path, selector = "p[style=QuoteBox]" })));
        // limit 2 cuts the matches down to two and sets truncated.
        var limited = service.Result("docx.read", new { path, selector = "p", limit = 2 });
        Assert.True(limited.GetProperty("truncated").GetBoolean());
        Assert.Equal(2, limited.GetProperty("nodes").GetArrayLength());

        var annotated = service.Result("docx.read", new { path, selector = "dp_10000005", mode = "annotated" }).GetProperty("nodes")[0];
        var run = annotated.GetProperty("children")[0].GetProperty("format");
        Assert.True(run.GetProperty("italic").GetBoolean());
        Assert.Equal("14pt", run.GetProperty("size").GetString());
        // provenance names the style that supplied the size, using its /styles path.
        Assert.Equal("/styles/QuoteBox", run.GetProperty("provenance").GetProperty("size").GetString());
        // withRevision wraps inserted text in ins tags.
        Assert.Equal("kept <ins>added</ins>", service.Result("docx.read", new { path, selector = "dp_10000006", withRevision = true }).GetProperty("nodes")[0].GetProperty("text").GetString());

        Assert.Contains("/styles/QuoteBox", Paths(service.Result("docx.read", new { path, selector = "/styles" })));
        Assert.Equal(["/sections/sect[1]"], Paths(service.Result("docx.read", new { path, selector = "/sections" })));
        // Part paths reach the section list, the header's paragraphs and the footnote text.
        Assert.Equal("Running head", service.Result("docx.read", new { path, selector = "/header[1]" }).GetProperty("nodes")[0].GetProperty("children")[0].GetProperty("text").GetString());
        Assert.Equal("The note text", service.Result("docx.read", new { path, selector = "/footnotes" }).GetProperty("nodes")[0].GetProperty("text").GetString().Trim());

        // An id that matches nothing gives -32000, a JSON-RPC server-error code, while a missing
        // file is invalid params. The byte comparison shows that none of these reads changed the
        // file.
        Assert.Equal(-32000, service.ErrorCode("docx.read", new { path, selector = "dp_0FFFFFFF" }));
        Assert.Equal(-32602, service.ErrorCode("docx.read", new { path = Path.Combine(dir, "none.docx") }));
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void EditedFileHasNoBackfillPendingAndItsPathsWorkInEdit()
    {
        string path = RichDoc(Service.TempDir());
        using var service = new Service();
        // replaceText on the QuoteBox paragraph changes its text and also gives the file a
        // document id, which is returned as docId.
        string docId = service.Result("docx.edit", new { path, ops = new object[] { new { op = "replaceText", selector = "dp_10000005", find = "quoted", with = "cited" } } }).GetProperty("docId").GetString()!;
        var read = service.Result("docx.read", new { path });
        Assert.Equal(docId, read.GetProperty("dorrozaDocId").GetString());
        Assert.False(read.GetProperty("backfillPending").GetBoolean());
        // nodes[4] is /body/p[4], the fifth block, because the table sits at index 3.
        Assert.Equal("cited", read.GetProperty("nodes")[4].GetProperty("text").GetString());

        // With the document id in place, one paragraph without a paraId is still pending.
        using (var doc = WordprocessingDocument.Open(path, true))
            doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().Last().ParagraphId = null;
        Assert.True(service.Result("docx.read", new { path }).GetProperty("backfillPending").GetBoolean());
    }

    [Fact]
    public void MarkedTextLeavesFieldInstructionsOut()
    {
        var para = new Paragraph(new Run(new Text("page ") { Space = SpaceProcessingModeValues.Preserve }),
            new InsertedRun(new Run(new Text("no. ") { Space = SpaceProcessingModeValues.Preserve })) { Id = "1", Author = "Li" }) { ParagraphId = "10000001" };
        // A PAGE field with result 7 follows the plain and inserted runs, and the preserved spaces
        // keep "page" and "no." apart.
        para.Append(Field(" PAGE ", "7"));
        string path = Docx(Path.Combine(Service.TempDir(), "f.docx"), para);
        using var service = new Service();
        // The field's instruction text is left out; only its result, 7, appears.
        Assert.Equal("page <ins>no. </ins>7", service.Result("docx.read", new { path, selector = "dp_10000001", withRevision = true }).GetProperty("nodes")[0].GetProperty("text").GetString());
    }

    [Fact]
    public void NestedFieldsFirstRowBandsAndPointsUnderCommaCulture()
    {
        var nested = Field(" PAGE ", "3");
        var outer = Field("IF 1 = 1 ", " pages");
        // The whole PAGE field sits between the third and fourth pieces of the IF field. The
        // expected text "3 pages" joins the inner result with the outer one.
        var para = new Paragraph(outer[0], outer[1], outer[2], nested[0], nested[1], nested[2], nested[3], nested[4], outer[3], outer[4]) { ParagraphId = "10000001" };
        // Spacing before is in twentieths of a point: 150 / 20 = 7.5pt.
        para.PrependChild(new ParagraphProperties(new SpacingBetweenLines { Before = "150" }));
        Table table = Table("3", [["Head"], ["one"], ["two"]]);
        // The table uses the Banded style with the first-row look on, so row 1 stays outside the
        // bands.
        table.GetFirstChild<TableProperties>()!.Append(new TableStyle { Val = "Banded" }, new TableLook { FirstRow = true });
        string path = Docx(Path.Combine(Service.TempDir(), "n.docx"), para, table);
        using (var doc = WordprocessingDocument.Open(path, true))
            doc.MainDocumentPart!.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(new Style(
                new TableStyleProperties(new TableStyleConditionalFormattingTableCellProperties(new Shading { Val = ShadingPatternValues.Clear, Fill = "AAAAAA" })) { Type = TableStyleOverrideValues.Band1Horizontal },
                new TableStyleProperties(new TableStyleConditionalFormattingTableCellProperties(new Shading { Val = ShadingPatternValues.Clear, Fill = "BBBBBB" })) { Type = TableStyleOverrideValues.Band2Horizontal })
                { Type = StyleValues.Table, StyleId = "Banded" });
        // Under de_DE the decimal separator is a comma, yet the value must still read 7.5pt.
        using var service = new Service("de_DE.UTF-8");
        var node = service.Result("docx.read", new { path, selector = "dp_10000001", mode = "annotated" }).GetProperty("nodes")[0];
        Assert.Equal("7.5pt", node.GetProperty("format").GetProperty("spaceBefore").GetString());
        var field = Assert.Single(node.GetProperty("children").EnumerateArray(), c => c.GetProperty("type").GetString() == "field");
        // Only the outer field is reported as a child, and its type is IF.
        Assert.Equal("IF", field.GetProperty("format").GetProperty("fieldType").GetString());
        Assert.Equal("3 pages", field.GetProperty("text").GetString());
        JsonElement Cell(int row) => service.Result("docx.read", new { path, selector = $"/body/tbl[1]/tr[{row}]/tc[1]", mode = "annotated" }).GetProperty("nodes")[0];
        // Row 2, the first row after the header, takes band 1's fill, and row 3 takes band 2's.
        Assert.Equal("AAAAAA", Cell(2).GetProperty("format").GetProperty("shading").GetString());
        Assert.Equal("BBBBBB", Cell(3).GetProperty("format").GetProperty("shading").GetString());
    }
}
