/*
 * Drives the docx service's locate, suggestApply, styleExtract, templateScan and templateRender
 * methods by name. Each call passes an anonymous object as its parameters, and the test checks
 * either the JSON result or the error code. Every test first writes a small document to a temp
 * folder. The suggest tests dispose the Service before reopening the file with the Open XML SDK,
 * so they can inspect the deleted and inserted runs it wrote. Bad parameters are expected to come
 * back as -32602, the JSON-RPC code for invalid params.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using static Dorroza.NorraTo.Tests.TestDocs;

namespace Dorroza.NorraTo.Tests;

/// <summary>The docx jobs that need no class beyond the first commit's own.</summary>
public class DocxJobTests
{
    [Fact]
    public void LocateFindsParagraphByIdWithItsNumber()
    {
        string path = Docx(Path.Combine(Service.TempDir(), "a.docx"), P("1000000A", "first"), P("1000000B", "sec", "ond"));
        using var service = new Service();
        // The id is given in lower case yet must find the paragraph written as 1000000B, so
        // matching ignores case. The mode and body describe a pending append whose text is checked
        // for a leading number.
        var found = service.Result("docx.locate", new { path, paraId = "1000000b", mode = "append", body = "3. more" });
        Assert.True(found.GetProperty("found").GetBoolean());
        Assert.Equal(2, found.GetProperty("n").GetInt32());
        Assert.Equal("second", found.GetProperty("text").GetString());
        Assert.False(found.GetProperty("autoNum").GetBoolean());
        // Neither paragraph has numbering properties, so autoNum is false. The "3." can only come
        // from the start of body "3. more", since the paragraph text "second" holds no number.
        Assert.Equal("3.", found.GetProperty("manualNum").GetString());
        // An unknown id is an ordinary result with found set to false, not an error.
        Assert.False(service.Result("docx.locate", new { path, paraId = "FFFFFFFF" }).GetProperty("found").GetBoolean());
        // Leaving out paraId is refused as invalid params.
        Assert.Equal(-32602, service.ErrorCode("docx.locate", new { path }));
    }

    [Fact]
    public void LocateTakesDirectNumIdZeroAsNumberingOff()
    {
        Paragraph off = Styled("1000000A", "ListNumber", "not numbered");
        // A direct numId of 0 goes on top of the ListNumber style, which the style part added
        // below numbers with numId 1.
        off.ParagraphProperties!.AppendChild(new NumberingProperties(new NumberingId { Val = 0 }));
        string path = Docx(Path.Combine(Service.TempDir(), "a.docx"), off, Styled("1000000B", "ListNumber", "numbered"));
        // The style part is added after the document is written and is saved when the package is
        // disposed, before the Service opens the file.
        using (var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, true))
            doc.MainDocumentPart!.AddNewPart<DocumentFormat.OpenXml.Packaging.StyleDefinitionsPart>().Styles = new Styles(new Style(
                new StyleParagraphProperties(new NumberingProperties(new NumberingId { Val = 1 }))) { Type = StyleValues.Paragraph, StyleId = "ListNumber" });
        using var service = new Service();
        // The direct numId 0 wins over the style's numbering. The second paragraph, which has only
        // the style, counts as auto-numbered.
        Assert.False(service.Result("docx.locate", new { path, paraId = "1000000A" }).GetProperty("autoNum").GetBoolean());
        Assert.True(service.Result("docx.locate", new { path, paraId = "1000000B" }).GetProperty("autoNum").GetBoolean());
    }

    [Fact]
    public void SuggestApplyMarksEditDeleteAndAppendAsRevisions()
    {
        string path = Docx(Path.Combine(Service.TempDir(), "a.docx"), P("1000000A", "old text"), P("1000000B", "gone"), P("1000000C", "anchor"));
        using (var service = new Service())
        {
            var r = service.Result("docx.suggestApply", new { path, paraId = "1000000A", kind = "edit", body = "new text", author = "Li" });
            Assert.True(r.GetProperty("ok").GetBoolean());
            service.Result("docx.suggestApply", new { path, paraId = "1000000B", kind = "delete" });
            service.Result("docx.suggestApply", new { path, paraId = "1000000C", kind = "append", body = "added" });
            // Two more calls are refused as invalid params: an edit without a body, and a kind
            // outside edit, delete and append.
            Assert.Equal(-32602, service.ErrorCode("docx.suggestApply", new { path, paraId = "1000000C", kind = "edit" }));
            Assert.Equal(-32602, service.ErrorCode("docx.suggestApply", new { path, paraId = "1000000C", kind = "shout", body = "x" }));
        }
        using var doc = Open(path);
        var paras = doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().ToList();
        // There are four paragraphs because the deleted one stays in place as a tracked deletion
        // and the append adds a new paragraph after 1000000C. That is why the appended text is
        // read from paras[3].
        Assert.Equal(4, paras.Count);
        // The edit keeps the old text as deleted text and puts the new text in inserted runs of
        // the same paragraph, with the author stored on the insertion.
        Assert.Equal("old text", string.Concat(paras[0].Descendants<DeletedRun>().SelectMany(d => d.Descendants<DeletedText>()).Select(t => t.Text)));
        Assert.Equal("new text", string.Concat(paras[0].Descendants<InsertedRun>().Select(i => i.InnerText)));
        Assert.Equal("Li", paras[0].Descendants<InsertedRun>().First().Author!.Value);
        Assert.Equal("gone", string.Concat(paras[1].Descendants<DeletedText>().Select(t => t.Text)));
        Assert.Equal("added", string.Concat(paras[3].Descendants<InsertedRun>().Select(i => i.InnerText)));
        // Each revision takes its own id.
        var ids = doc.MainDocumentPart.Document.Body.Descendants().Select(e => e.GetAttributes().FirstOrDefault(a => a.LocalName == "id").Value).Where(v => v != null).ToList();
        // Elements without an attribute named id give a null value and are dropped before
        // counting, so a repeated revision id would make the distinct count smaller.
        Assert.Equal(ids.Count, ids.Distinct().Count());
    }

    [Fact]
    public void SuggestKeepsTabsAndFormattedParagraphMarks()
    {
        Paragraph tabbed = P("1000000A", "a");
        // The first run now holds a, a tab and b, while the diff below names only "ab", without
        // the tab.
        tabbed.GetFirstChild<Run>()!.Append(new TabChar(), new Text("b"));
        Paragraph bold = P("1000000B", "bold mark");
        // The paragraph mark's run properties already hold Bold before the paragraph is deleted.
        bold.PrependChild(new ParagraphProperties(new ParagraphMarkRunProperties(new Bold())));
        string path = Docx(Path.Combine(Service.TempDir(), "s.docx"), tabbed, bold, P("1000000C", "end"));
        using (var service = new Service())
        {
            service.Result("docx.suggestApply", new { path, paraId = "1000000A", kind = "edit", body = "ab!",
                diff = new object[] { new { type = "equal", value = "ab" }, new { type = "insert", value = "!" } } });
            service.Result("docx.suggestApply", new { path, paraId = "1000000B", kind = "delete" });
        }
        using var doc = Open(path);
        var paras = doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().ToList();
        // Exactly one tab must remain anywhere in the paragraph after the edit, neither lost nor
        // duplicated.
        Assert.Single(paras[0].Descendants<TabChar>());
        // Deleting the paragraph records a Deleted element inside the mark's existing run
        // properties.
        Assert.NotNull(paras[1].ParagraphProperties!.ParagraphMarkRunProperties!.GetFirstChild<Deleted>());
    }

    [Fact]
    public void SuggestDiffMarksOnlyChangedSpansAndFallsBackWhenItDoesNotLineUp()
    {
        string path = Docx(Path.Combine(Service.TempDir(), "d.docx"), P("1000000A", "old ", "text"), P("1000000B", "keep me"));
        using (var service = new Service())
        {
            // On the old side the equal and delete spans must add up to the paragraph text. Here
            // "old " plus "text" does, across the two pieces the paragraph was built from.
            service.Result("docx.suggestApply", new { path, paraId = "1000000A", kind = "edit", body = "old words",
                diff = new object[] { new { type = "equal", value = "old " }, new { type = "delete", value = "text" }, new { type = "insert", value = "words" } } });
            // The diff does not add up to the paragraph's text, so the whole paragraph is replaced.
            service.Result("docx.suggestApply", new { path, paraId = "1000000B", kind = "edit", body = "kept",
                diff = new object[] { new { type = "equal", value = "nope" } } });
        }
        using var doc = Open(path);
        var paras = doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().ToList();
        // Only the equal span stays as plain runs; the delete and insert spans become tracked
        // deletion and insertion runs.
        Assert.Equal("old ", string.Concat(paras[0].Elements<Run>().Select(r => r.InnerText)));
        Assert.Equal("text", string.Concat(paras[0].Descendants<DeletedText>().Select(t => t.Text)));
        Assert.Equal("words", string.Concat(paras[0].Elements<InsertedRun>().Select(r => r.InnerText)));
        // The fallback deletes all of "keep me" and inserts all of "kept", even though the two
        // share the prefix "kep".
        Assert.Equal("keep me", string.Concat(paras[1].Descendants<DeletedText>().Select(t => t.Text)));
        Assert.Equal("kept", string.Concat(paras[1].Elements<InsertedRun>().Select(r => r.InnerText)));
        Assert.Empty(paras[1].Elements<Run>());
    }

    [Fact]
    public void StyleExtractReadsFileStylesAndBuiltins()
    {
        string dir = Service.TempDir();
        using var service = new Service();
        // With no path, the result describes the built-in styles, the document defaults and the
        // page size.
        var builtin = service.Result("docx.styleExtract", new { });
        Assert.Contains(builtin.GetProperty("styles").EnumerateArray(), s => s.ToString().Contains("Normal"));
        Assert.True(builtin.TryGetProperty("docDefaults", out _));
        Assert.True(builtin.TryGetProperty("page", out var page));
        Assert.Equal("595.3pt", page.GetProperty("width").GetString());

        string path = Docx(Path.Combine(dir, "a.docx"), P("1000000A", "x"));
        using (var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, true))
        {
            var part = doc.MainDocumentPart!.AddNewPart<DocumentFormat.OpenXml.Packaging.StyleDefinitionsPart>();
            // The file gets its own style part holding a single paragraph style, QuoteBox.
            part.Styles = new Styles(new Style(new StyleName { Val = "Quote Box" }, new StyleRunProperties(new Bold())) { Type = StyleValues.Paragraph, StyleId = "QuoteBox" });
        }
        var extracted = service.Result("docx.styleExtract", new { path });
        Assert.Contains(extracted.GetProperty("styles").EnumerateArray(), s => s.ToString().Contains("QuoteBox"));
        Assert.Equal(-32602, service.ErrorCode("docx.styleExtract", new { path = Path.Combine(dir, "none.docx") }));
    }

    [Fact]
    public void TemplateScanFindsPlaceholdersSplitAcrossRuns()
    {
        // The placeholder name is split into {{na and me}}. The if and each blocks open and close
        // in paragraphs of their own.
        string path = Docx(Path.Combine(Service.TempDir(), "t.docx"),
            P("1000000A", "Dear {{na", "me}},"),
            P("1000000B", "{{#if vip}}"), P("1000000C", "Welcome back"), P("1000000D", "{{/if}}"),
            P("1000000E", "{{#each items}}"), P("1000000F", "- {{title}}"), P("10000010", "{{/each}}"));
        using var service = new Service();
        var scan = service.Result("docx.templateScan", new { path });
        string text = scan.ToString();
        // The quotes make this match name as a JSON string, not as part of another word.
        Assert.Contains("\"name\"", text);
        Assert.Contains("vip", text);
        Assert.Contains("items", text);
        Assert.Contains("title", text);
        Assert.True(scan.TryGetProperty("need", out _));
        // The same template passed as base64 bytes must give exactly the same scan.
        var bytes = service.Result("docx.templateScan", new { docxBase64 = Convert.ToBase64String(File.ReadAllBytes(path)) });
        Assert.Equal(text, bytes.ToString());

        // A placeholder inside a /* */ comment is no block control and no field.
        string commented = Docx(Path.Combine(Service.TempDir(), "c.docx"), P("1000000A", "note /* {{#if Cover}} */"), P("1000000B", "Hi {{name}}"));
        Assert.DoesNotContain("Cover", service.Result("docx.templateScan", new { path = commented }).ToString());

        string empty = Docx(Path.Combine(Service.TempDir(), "e.docx"), P("1000000A", "no fields"));
        // A template with no placeholders is refused unless allowEmpty is set.
        Assert.Equal(-32602, service.ErrorCode("docx.templateScan", new { path = empty }));
        service.Result("docx.templateScan", new { path = empty, allowEmpty = true });
    }

    [Fact]
    public void TemplateRenderFillsVariablesConditionsAndLoops()
    {
        string dir = Service.TempDir();
        string template = Docx(Path.Combine(dir, "t.docx"),
            P("1000000A", "Dear {{na", "me}},"),
            P("1000000B", "{{#if vip}}"), P("1000000C", "Welcome back"), P("1000000D", "{{/if}}"),
            P("10000011", "{{#if banned}}"), P("10000012", "Go away"), P("10000013", "{{/if}}"),
            P("1000000E", "{{#each items}}"), P("1000000F", "- {{title}}"), P("10000010", "{{/each}}"));
        string output = Path.Combine(dir, "out", "o.docx");
        using var service = new Service();
        service.Result("docx.templateRender", new { templatePath = template, @out = output,
            data = new { name = "Ann", vip = true, banned = false, items = new[] { new { title = "one" }, new { title = "two" } } } });
        // Worked through: name becomes Ann, vip true keeps Welcome back, banned false drops Go
        // away, and two items repeat the "- {{title}}" line. Every paragraph holding only a block
        // tag is gone, leaving four paragraphs.
        Assert.Equal(["Dear Ann,", "Welcome back", "- one", "- two"], BodyTexts(output));

        string missing = Path.Combine(dir, "m.docx");
        // Data without name is refused and no output file is created. Leaving data out entirely is
        // refused too.
        Assert.Equal(-32602, service.ErrorCode("docx.templateRender", new { templatePath = template, @out = missing, data = new { vip = false, banned = false, items = Array.Empty<object>() } }));
        Assert.False(File.Exists(missing));
        Assert.Equal(-32602, service.ErrorCode("docx.templateRender", new { templatePath = template, @out = missing }));
    }

    [Fact]
    public void TemplateRenderGivesEachLoopCopyItsOwnParagraphId()
    {
        string dir = Service.TempDir();
        string template = Docx(Path.Combine(dir, "t.docx"),
            P("1000000E", "{{#each items}}"), P("1000000F", "- {{title}}"), P("10000011", "  {{note}}"), P("10000010", "{{/each}}"),
            Table("2", [["{{#each items}}"], ["{{title}}"], ["{{/each}}"]]));
        string output = Path.Combine(dir, "o.docx");
        using var service = new Service();
        service.Result("docx.templateRender", new { templatePath = template, @out = output,
            data = new { items = new[] { new { title = "a", note = "n1" }, new { title = "b", note = "n2" }, new { title = "c", note = "n3" } } } });
        using var doc = Open(output);
        var paras = doc.MainDocumentPart!.Document!.Body!.Descendants<Paragraph>().ToList();
        // Nine paragraphs: three items times the two body paragraphs gives six, plus three table
        // rows of title. The tag paragraphs and tag rows are removed.
        Assert.Equal(9, paras.Count);
        // Every paragraph id is distinct, and each one resolves through docx.read to a paragraph
        // with the same text.
        Assert.Equal(paras.Count, paras.Select(p => p.ParagraphId!.Value).Distinct().Count());
        foreach (var p in paras)
            Assert.Equal(p.InnerText, service.Result("docx.read", new { path = output, selector = "dp_" + p.ParagraphId!.Value }).GetProperty("nodes")[0].GetProperty("text").GetString());
    }
}
