/*
 * Exercises docx.edit through Service against small documents built with TestDocs helpers. Their
 * paragraphs carry fixed paragraph ids, which selectors of the form dp_<id> address. The tests
 * cover a mixed batch of format, insert, replace and delete operations, base64 input and output,
 * and unit conversion of inserted paragraph and run properties. They also cover schema reordering
 * by DocSanitize.Normalize, and how formatting, drawing ids, TOC fields and the document id come
 * through edits. Failing batches must answer an error code and leave the file's bytes exactly as
 * before.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using static Dorroza.NorraTo.Tests.TestDocs;

namespace Dorroza.NorraTo.Tests;

public class DocxEditTests
{
    /// <summary>
    /// Base64 image bytes, written to a logo.png file wherever a test needs an image;
    /// DocxCreateTests uses them too.
    /// </summary>
    internal const string Png1x1 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

    /// <summary>
    /// Four body paragraphs in order: a Heading1 "Intro", "Hello world" split over two runs, "to
    /// delete" and "replace me".
    /// </summary>
    private static string Sample(string dir) => Docx(Path.Combine(dir, "a.docx"),
        Styled("1000000A", "Heading1", "Intro"), P("1000000B", "Hello ", "world"), P("1000000C", "to delete"), P("1000000D", "replace me"));

    [Fact]
    public void EditAppliesFormatInsertReplaceAndDelete()
    {
        string dir = Service.TempDir();
        string path = Sample(dir);
        string png = Path.Combine(dir, "logo.png");
        File.WriteAllBytes(png, Convert.FromBase64String(Png1x1));
        using var service = new Service();
        // Five operations in one batch: bold on paragraph B, an insert after B, a paragraph
        // replacement, a text replacement and a delete.
        var r = service.Result("docx.edit", new { path, ops = new object[] {
            new { op = "format", selector = "dp_1000000B", props = new { bold = true } },
            new { op = "insert", selector = "dp_1000000B", position = "after", content = new object[] {
                new { text = "plain para" },
                new { list = new { ordered = true, items = new[] { "one", "two" } } },
                new { toc = new { } },
                new { image = new { path = png, alt = "logo", width = 20, height = 10 } } } },
            new { op = "replacePara", selector = "dp_1000000D", content = new[] { new { text = "replaced para" } } },
            new { op = "replaceText", find = "world", with = "there" },
            new { op = "delete", selector = "dp_1000000C" } } });
        Assert.Equal(5, r.GetProperty("applied").GetInt32());
        Assert.Equal(1, r.GetProperty("replacements").GetInt32());
        Assert.False(string.IsNullOrEmpty(r.GetProperty("docId").GetString()));
        // At least one entry in changes must carry the inserted paragraph's text.
        Assert.Contains(r.GetProperty("changes").EnumerateArray(), c => c.GetProperty("text").GetString() == "plain para");

        using var doc = Open(path);
        var paras = doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().ToList();
        var texts = paras.Select(p => p.InnerText).ToList();
        // Expected body order is Intro, then "Hello there", then plain para, one and two, then the
        // TOC field paragraph and its Intro entry, then the image. Because "to delete" is gone,
        // "replaced para" ends the list.
        Assert.Equal("Intro", texts[0]);
        Assert.Equal("Hello there", texts[1]);
        Assert.Equal("plain para", texts[2]);
        Assert.Equal(["one", "two"], texts.Skip(3).Take(2));
        // The TOC field, filled with an entry that links to the heading.
        Assert.Contains(paras[5].Descendants<FieldCode>(), f => f.Text.Contains("TOC"));
        Assert.StartsWith("Intro", texts[6]);
        // The TOC is filled when inserted: its entry links to the heading through a _Toc bookmark
        // anchor.
        Assert.Contains(paras[6].Descendants<Hyperlink>(), h => h.Anchor!.Value!.StartsWith("_Toc"));
        Assert.Single(paras.SelectMany(p => p.Descendants<Drawing>()));
        Assert.DoesNotContain("to delete", texts);
        Assert.Equal("replaced para", texts[^1]);
        // The format op ran before replaceText in the batch, yet every run of paragraph B must
        // still be bold afterwards.
        Assert.All(paras[1].Elements<Run>(), run => Assert.NotNull(run.RunProperties?.Bold));
        var numIds = paras.Skip(3).Take(2).Select(p => p.ParagraphProperties?.NumberingProperties?.NumberingId?.Val?.Value).ToList();
        // Both list items need a numbering id above 0, and the same one.
        Assert.All(numIds, id => Assert.True(id > 0));
        Assert.Single(numIds.Distinct());
        var blip = doc.MainDocumentPart.Document.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Single();
        // The image's relationship id must resolve to a part of the main document part.
        Assert.NotNull(doc.MainDocumentPart.GetPartById(blip.Embed!.Value!));
    }

    [Fact]
    public void EditOnBytesAnswersBytesAndMistakesLeaveFileUntouched()
    {
        string dir = Service.TempDir();
        string path = Sample(dir);
        byte[] before = File.ReadAllBytes(path);
        using var service = new Service();
        // Sending docxBase64 instead of a path makes the answer carry the edited package as base64
        // too.
        var r = service.Result("docx.edit", new { docxBase64 = Convert.ToBase64String(before), ops = new object[] {
            new { op = "replaceText", find = "replace me", with = "done" } } });
        string output = Path.Combine(dir, "out.docx");
        File.WriteAllBytes(output, Convert.FromBase64String(r.GetProperty("docxBase64").GetString()!));
        Assert.Equal("done", BodyTexts(output)[^1]);

        // The first op alone would succeed; the second finds nothing, and the whole batch must
        // fail without keeping the first.
        Assert.Equal(-32602, service.ErrorCode("docx.edit", new { path, ops = new object[] {
            new { op = "replaceText", find = "replace me", with = "x" }, new { op = "replaceText", find = "absent", with = "x" } } }));
        Assert.Equal(-32602, service.ErrorCode("docx.edit", new { path, ops = new object[] { new { op = "frobnicate" } } }));
        // A bare number for size is refused in a format op, whereas a bare run size of 9 is
        // accepted in InsertedParagraphAndRunPropertiesAreConverted.
        Assert.Equal(-32602, service.ErrorCode("docx.edit", new { path, ops = new object[] { new { op = "format", selector = "dp_1000000B", props = new { size = 20 } } } }));
        // A table that has rows but no template is refused.
        Assert.Equal(-32602, service.ErrorCode("docx.edit", new { path, ops = new object[] { new { op = "insert", selector = "dp_1000000B", content = new object[] { new { table = new { rows = new[] { new[] { "a" } } } } } } } }));
        // An unknown paragraph id answers -32000, a different code from the invalid-params cases
        // above.
        Assert.Equal(-32000, service.ErrorCode("docx.edit", new { path, ops = new object[] { new { op = "delete", selector = "dp_0FFFFFFF" } } }));
        // None of the failed calls may have touched the file.
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void InsertedParagraphAndRunPropertiesAreConverted()
    {
        string path = Sample(Service.TempDir());
        using var service = new Service();
        // The paragraph is inserted before the second paragraph, so the new one becomes body
        // paragraph index 1.
        service.Result("docx.edit", new { path, ops = new object[] {
            new { op = "insert", selector = "/body/p[2]", position = "before", content = new object[] {
                new { props = new { align = "center", lineSpacing = 1.5, spaceAfter = "6pt", indentLeft = "24pt", hangingIndent = 12 },
                      runs = new object[] { new { text = "big", size = "14pt", highlight = "darkBlue", color = "#FF0000" }, new { text = " small", size = 9 } } } } } } });
        using (var doc = Open(path))
        {
            var p = doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().ElementAt(1);
            var pPr = p.ParagraphProperties!;
            Assert.Equal(JustificationValues.Center, pPr.Justification!.Val!.Value);
            // Unit trace: line spacing 1.5 gives 1.5 × 240 = 360 with the auto rule, and 6pt after
            // gives 6 × 20 = 120 twips. A 24pt indent gives 480 twips, and hanging 12 with no unit
            // is read as points, giving 240 twips.
            Assert.Equal("360", pPr.SpacingBetweenLines!.Line!.Value);
            Assert.Equal(LineSpacingRuleValues.Auto, pPr.SpacingBetweenLines.LineRule!.Value);
            Assert.Equal("120", pPr.SpacingBetweenLines.After!.Value);
            Assert.Equal("480", pPr.Indentation!.Left!.Value);
            Assert.Equal("240", pPr.Indentation.Hanging!.Value);
            var runs = p.Elements<Run>().ToList();
            // Font sizes are in half-points, so 14pt gives 28 and a bare 9 gives 18; the colour
            // loses its leading #.
            Assert.Equal("28", runs[0].RunProperties!.FontSize!.Val!.Value);
            Assert.Equal(HighlightColorValues.DarkBlue, runs[0].RunProperties!.Highlight!.Val!.Value);
            Assert.Equal("FF0000", runs[0].RunProperties!.Color!.Val!.Value);
            Assert.Equal("18", runs[1].RunProperties!.FontSize!.Val!.Value);
        }
        byte[] before = File.ReadAllBytes(path);
        // Past the 360pt limit for a left indent, and a line spacing that is neither a multiple nor points.
        Assert.Equal(-32602, service.ErrorCode("docx.edit", new { path, ops = new object[] {
            new { op = "insert", selector = "/body/p[1]", content = new object[] { new { text = "x", props = new { indentLeft = "400pt" } } } } } }));
        Assert.Equal(-32602, service.ErrorCode("docx.edit", new { path, ops = new object[] {
            new { op = "insert", selector = "/body/p[1]", content = new object[] { new { text = "x", props = new { lineSpacing = "wide" } } } } } }));
        // Both refused inserts leave the file as it was.
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void SanitizePutsChildrenBackInSchemaOrderAndIsStable()
    {
        using var stream = new MemoryStream();
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        // Every properties element here lists its children out of schema order, the table puts its
        // grid before tblPr, and the numbering puts num before abstractNum, so the validator has
        // errors to find.
        var cellProps = new TableCellProperties(new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }, new NoWrap(), new TableCellWidth { Width = "100", Type = TableWidthUnitValues.Dxa });
        var table = new Table(new TableGrid(new GridColumn { Width = "100" }), new TableProperties(new TableWidth { Width = "0", Type = TableWidthUnitValues.Auto }),
            new TableRow(new TableCell(cellProps, new Paragraph())));
        var paraProps = new ParagraphProperties(new Justification { Val = JustificationValues.Center }, new Tabs(new TabStop { Val = TabStopValues.Left, Position = 100 }), new ParagraphStyleId { Val = "Normal" });
        main.Document = new Document(new Body(new Paragraph(paraProps), table));
        var numbering = main.AddNewPart<DocumentFormat.OpenXml.Packaging.NumberingDefinitionsPart>();
        numbering.Numbering = new Numbering(new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 },
            new AbstractNum(new Level(new NumberingFormat { Val = NumberFormatValues.Decimal }) { LevelIndex = 0 }) { AbstractNumberId = 1 });
        var validator = new DocumentFormat.OpenXml.Validation.OpenXmlValidator();
        // The validator must find errors before normalizing, or the later empty result would prove
        // nothing.
        Assert.NotEmpty(validator.Validate(doc));

        Edit.DocSanitize.Normalize(doc);
        Assert.Empty(validator.Validate(doc));
        // After Normalize, the same element objects hold their children in schema order: pStyle,
        // tabs, jc for the paragraph and tcW, noWrap, vAlign for the cell.
        Assert.Equal([typeof(ParagraphStyleId), typeof(Tabs), typeof(Justification)], paraProps.ChildElements.Select(e => e.GetType()));
        Assert.Equal([typeof(TableCellWidth), typeof(NoWrap), typeof(TableCellVerticalAlignment)], cellProps.ChildElements.Select(e => e.GetType()));
        Assert.IsType<TableProperties>(table.FirstChild);
        Assert.IsType<AbstractNum>(numbering.Numbering.FirstChild);
        // A second Normalize must produce exactly the same XML as the first.
        string once = main.Document.OuterXml + numbering.Numbering.OuterXml;
        Edit.DocSanitize.Normalize(doc);
        Assert.Equal(once, main.Document.OuterXml + numbering.Numbering.OuterXml);
    }

    [Fact]
    public void ReplaceParaGivesEveryNewParagraphItsOwnCopyOfTheRunFormatting()
    {
        Paragraph bold = P("1000000B", "bold text");
        // Bold sits in the run properties of the paragraph being replaced.
        bold.GetFirstChild<Run>()!.PrependChild(new RunProperties(new Bold()));
        string path = Docx(Path.Combine(Service.TempDir(), "b.docx"), P("1000000A", "keep"), bold);
        using var service = new Service();
        service.Result("docx.edit", new { path, ops = new object[] {
            new { op = "replacePara", selector = "dp_1000000B", content = new object[] { new { text = "A" }, new { text = "B" } } } } });
        using var doc = Open(path);
        var paras = doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().ToList();
        Assert.Equal(["keep", "A", "B"], paras.Select(p => p.InnerText));
        // Each of the two new paragraphs must carry the bold run formatting.
        Assert.All(paras.Skip(1), p => Assert.NotNull(p.GetFirstChild<Run>()!.RunProperties!.Bold));
    }

    [Fact]
    public void TwoImagesInOneInsertTakeTwoDrawingIds()
    {
        string dir = Service.TempDir();
        string path = Sample(dir);
        string png = Path.Combine(dir, "logo.png");
        File.WriteAllBytes(png, Convert.FromBase64String(Png1x1));
        using var service = new Service();
        service.Result("docx.edit", new { path, ops = new object[] { new { op = "insert", selector = "dp_1000000B", content = new object[] {
            new { image = new { path = png } }, new { image = new { path = png } } } } } });
        using var doc = Open(path);
        var ids = doc.MainDocumentPart!.Document!.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().Select(d => d.Id!.Value).ToList();
        Assert.Equal(2, ids.Distinct().Count());
    }

    [Fact]
    public void InsertedTocLeavesTheTableOfFiguresAlone()
    {
        // A paragraph holding a TOC field with the \c "Figure" switch and the cached text "Figure
        // 1 caption".
        var figures = new Paragraph(Field("TOC \\h \\c \"Figure\"", "Figure 1 caption")) { ParagraphId = "1000000E" };
        string path = Docx(Path.Combine(Service.TempDir(), "toc.docx"), Styled("1000000A", "Heading1", "Intro"), figures);
        using var service = new Service();
        service.Result("docx.edit", new { path, ops = new object[] { new { op = "insert", selector = "dp_1000000E", position = "after", content = new object[] { new { toc = new { } } } } } });
        using var doc = Open(path);
        var body = doc.MainDocumentPart!.Document!.Body!;
        // The figures field keeps its cached caption, and the only hyperlink in the body is the
        // new TOC's entry for Intro.
        Assert.Contains(body.Descendants<Paragraph>(), p => p.InnerText.EndsWith("Figure 1 caption"));
        Assert.StartsWith("Intro", Assert.Single(body.Descendants<Hyperlink>()).InnerText);
    }

    [Fact]
    public void EmptyDocIdPropertyIsReplacedOnce()
    {
        string path = Sample(Service.TempDir());
        // Adds a DorrozaDocId custom property with an empty string value before any edit.
        using (var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, true))
            doc.AddCustomFilePropertiesPart().Properties = new DocumentFormat.OpenXml.CustomProperties.Properties(new DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty(
                new DocumentFormat.OpenXml.VariantTypes.VTLPWSTR("")) { FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}", PropertyId = 2, Name = "DorrozaDocId" });
        using var service = new Service();
        object Edit(string with) => service.Result("docx.edit", new { path, ops = new object[] { new { op = "replaceText", find = "replace me", with } } }).GetProperty("docId").GetString()!;
        // The id reported by the first edit must equal the one the second edit reports, so the
        // blank value is replaced once and then kept.
        Assert.Equal(Edit("again"), service.Result("docx.edit", new { path, ops = new object[] { new { op = "replaceText", find = "again", with = "done" } } }).GetProperty("docId").GetString());
    }
}
