/*
 * Covers docx.overlayRender, which fills a template from a manifest of field, if and each nodes.
 * Those nodes point at paragraphs by dp_ id and by search text. The overlay helpers are also
 * tested directly: condition evaluation, cloning with id remapping, insertion, and lookup through
 * a remap. Template and Overlay build the five-paragraph document and four-node manifest that the
 * render tests share. Overlay's two parameters let a test break one search text or one operator.
 */
using Dorroza.NorraTo.OverlayFill;
using static Dorroza.NorraTo.Tests.TestDocs;

namespace Dorroza.NorraTo.Tests;

public class DocxOverlayRenderTests
{
    private static string Template(string dir) => Docx(Path.Combine(dir, "tpl.docx"),
        P("20000001", "Name: ", "____"), P("20000002", "VIP section"), P("20000006", "Gold perks"),
        P("20000003", "Item: ITEM"), P("20000004", "Unrelated text"));

    /// <summary>
    /// A blocks range that begins and ends at the same paragraph, so it covers just that one
    /// paragraph.
    /// </summary>
    private static object Range(string dp) => new { fileId = "a", scope = "blocks", begin = new { dp }, end = new { dp } };

    private static object Overlay(string nameFind = "____", string tierOp = "in") => new
    {
        nodes = new object[]
        {
            new { kind = "field", id = "f1", name = "name", locations = new[] { new { fileId = "a", dp = "dp_20000001", find = nameFind } } },
            new { kind = "if", id = "c1", name = "vip", test = new { fieldId = "vip", op = "truthy" }, ranges = new[] { Range("dp_20000002") } },
            new { kind = "if", id = "c2", name = "tier", test = new { fieldId = "tier", op = tierOp, values = new[] { "gold" } }, ranges = new[] { Range("dp_20000006") } },
            new { kind = "each", id = "e1", name = "items", ranges = new[] { Range("dp_20000003") },
                  children = new object[] { new { kind = "field", id = "f2", name = "title", locations = new[] { new { fileId = "a", dp = "dp_20000003", find = "ITEM" } } } } },
        },
    };

    /// <summary>
    /// tier is bronze, so the c2 test (in [gold]) fails and its paragraph is dropped.
    /// </summary>
    private static readonly object Data = new { name = "Ann", vip = "yes", tier = "bronze", items = new[] { new { title = "one" }, new { title = "two" } } };

    [Fact]
    public void OverlayFillsFieldsConditionsAndLoops()
    {
        string dir = Service.TempDir();
        string template = Template(dir);
        string output = Path.Combine(dir, "out", "o.docx");
        using var service = new Service();
        var r = service.Result("docx.overlayRender", new { templatePath = template, @out = output, overlay = Overlay(), data = Data });
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.Equal(output, r.GetProperty("file").GetString());
        // Worked: ____ becomes Ann, and vip "yes" is truthy so VIP section stays. Bronze is not in
        // [gold], so Gold perks goes. Two items give two copies of the Item line, each with ITEM
        // replaced.
        Assert.Equal(["Name: Ann", "VIP section", "Item: one", "Item: two", "Unrelated text"], BodyTexts(output));

        string clipped = Path.Combine(dir, "clipped.docx");
        service.Result("docx.overlayRender", new { templatePath = template, @out = clipped, overlay = Overlay(), data = Data, clip = true });
        // With clip set, the paragraph that no node refers to is left out, while the body still
        // ends with its section properties.
        Assert.Equal(["Name: Ann", "VIP section", "Item: one", "Item: two"], BodyTexts(clipped));
        using (var doc = Open(clipped)) Assert.NotNull(doc.MainDocumentPart!.Document!.Body!.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.SectionProperties>());
    }

    [Fact]
    public void StaleManifestAndUnknownOpWriteNothing()
    {
        string dir = Service.TempDir();
        string template = Template(dir);
        string output = Path.Combine(dir, "o.docx");
        using var service = new Service();
        // A search text that does not occur in its paragraph gives -32001, a code in the JSON-RPC
        // server-error range. An unknown operator is invalid params, as is data lacking name with
        // an empty item list. None of the three calls writes the output file.
        Assert.Equal(-32001, service.ErrorCode("docx.overlayRender", new { templatePath = template, @out = output, overlay = Overlay(nameFind: "????"), data = Data }));
        Assert.Equal(-32602, service.ErrorCode("docx.overlayRender", new { templatePath = template, @out = output, overlay = Overlay(tierOp: "resembles"), data = Data }));
        Assert.Equal(-32602, service.ErrorCode("docx.overlayRender", new { templatePath = template, @out = output, overlay = Overlay(), data = new { vip = "no", tier = "gold", items = Array.Empty<object>() } }));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void ConditionOpsFollowTheTruthRule()
    {
        var truthy = new OverlayTest { FieldId = "f", Op = "truthy" };
        Assert.True(OverlayConditionEval.Pass(truthy, "yes"));
        // A non-empty value can still count as not truthy, as this padded one does.
        Assert.False(OverlayConditionEval.Pass(truthy, " 否 "));
        Assert.True(OverlayConditionEval.Pass(truthy with { Op = "falsy" }, "0"));
        var oneOf = new OverlayTest { FieldId = "f", Op = "in", Values = ["gold", "silver"] };
        Assert.True(OverlayConditionEval.Pass(oneOf, "silver"));
        // in compares exactly, so a difference in letter case does not match.
        Assert.False(OverlayConditionEval.Pass(oneOf, "Gold"));
        Assert.True(OverlayConditionEval.Pass(oneOf with { Op = "notIn" }, "bronze"));
        // With no values list, in returns false rather than throwing; an unknown op does throw
        // RpcException.
        Assert.False(OverlayConditionEval.Pass(oneOf with { Values = null }, "gold"));
        Assert.Throws<Rpc.RpcException>(() => OverlayConditionEval.Pass(oneOf with { Op = "like" }, "gold"));
    }

    [Fact]
    public void CloneRemapsManifestIdsToTheCopy()
    {
        string path = Docx(Path.Combine(Service.TempDir(), "c.docx"), P("30000001", "row"), P("30000002", "next"));
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, true);
        var body = doc.MainDocumentPart!.Document!.Body!;
        var proto = body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().First();
        // The manifest's "AAAA0001" already resolves to the prototype through an outer remap.
        var outer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["AAAA0001"] = "30000001" };
        var copy = OverlayClone.Clone(doc, [proto], outer);
        var clone = Assert.IsType<DocumentFormat.OpenXml.Wordprocessing.Paragraph>(Assert.Single(copy.Elements));
        string fresh = clone.ParagraphId!.Value!;
        Assert.NotEqual("30000001", fresh);
        // The copy's remap is looked up in lower case. It sends both the outer key and the
        // prototype's own id to the clone's fresh id, while the outer map is left as it was.
        Assert.Equal(fresh, copy.Remap["aaaa0001"]);
        Assert.Equal(fresh, copy.Remap["30000001"]);
        Assert.Equal("30000001", outer["AAAA0001"]);
        // InsertAfter returns the inserted clone, which lands directly after the prototype and
        // gives the order row, row, next.
        Assert.Same(clone, OverlayClone.InsertAfter(proto, copy.Elements));
        Assert.Equal(["row", "row", "next"], body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
        // Resolving dp_AAAA0001 through the copy's remap reaches the clone, not the prototype.
        Assert.Same(clone, OverlayLocate.Para(doc, "dp_AAAA0001", copy.Remap));
    }

    [Fact]
    public void SelectMarksTheChosenOptionsOwnBox()
    {
        string dir = Service.TempDir();
        // The first option text in the first paragraph ends with the second option's text plus a
        // box. A plain search for the second option would therefore also hit inside the first.
        string template = Docx(Path.Combine(dir, "s.docx"), P("40000001", "不同意□ 同意□"), P("40000002", "yes □"), P("40000003", "no □"));
        string output = Path.Combine(dir, "o.docx");
        var overlay = new { nodes = new object[] {
            new { kind = "field", id = "f1", name = "consent", type = "select", options = new[] { "同意", "不同意" },
                  locations = new[] { new { fileId = "a", dp = "dp_40000001", find = "不同意□ 同意□" } } },
            new { kind = "field", id = "f2", name = "answer", type = "select", options = new[] { "Y", "N" },
                  locations = new[] { new { fileId = "a", dp = "dp_40000002", find = "□" }, new { fileId = "a", dp = "dp_40000003", find = "□" } } } } };
        using var service = new Service();
        // answer N is the second option, so of its two single-box locations, taken in order, the
        // second is the one marked.
        service.Result("docx.overlayRender", new { templatePath = template, @out = output, overlay, data = new { consent = "同意", answer = "N" } });
        // The chosen box becomes √ and every other box becomes ¨. In the first paragraph only the
        // box after the standalone option gets √.
        Assert.Equal(["不同意¨ 同意√", "yes ¨", "no √"], BodyTexts(output));
    }
}
