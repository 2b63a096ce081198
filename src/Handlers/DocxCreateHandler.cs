/*
 * Creates a Word document from a JSON request. It loads the style template's bytes into a writable
 * copy and swaps the template body for blocks built from the "content" array. It then strips what
 * the template brought with it: non-styling parts, relationships, comment and note markers, and
 * file metadata. Section properties are rebuilt, the result is checked against a baseline taken
 * before any edit, and the file is written to the "out" path. The order matters: the baseline,
 * template section and template relationship ids are all captured before the content is built and
 * the old body is cleared.
 */
using System.Text.Json;
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;
using Dorroza.NorraTo.StyleTemplate;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Handlers;

public static class DocxCreateHandler
{
    /// <summary>
    /// Does all work synchronously and returns an already completed task. Params must be an object
    /// with a string "out" and an array "content". Any top-level "cover" key is rejected whatever
    /// its value.
    /// </summary>
    public static Task<object?> HandleAsync(JsonElement? @params, CancellationToken ct)
    {
        if (@params is not { } p) throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");
        var outPath = GetString(p, "out") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing out");
        if (!p.TryGetProperty("content", out var contentEl) || contentEl.ValueKind != JsonValueKind.Array)
            throw new RpcException(RpcErrorCodes.InvalidParams, "missing content array");
        if (p.TryGetProperty("cover", out _))
            throw new RpcException(RpcErrorCodes.InvalidParams,
                "docx.create 不支持顶层 cover。下一步：题目用 Title，签署页、落款用普通段落或表格。");
        // GetDirectoryName gives an empty string for a bare file name, so in that case no
        // directory is created and the file lands in the working directory.
        var dir = Path.GetDirectoryName(outPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var style = StyleTemplateCreateSpec.Parse(p);
        using var writable = DocxIo.OpenWritableBytes(File.ReadAllBytes(style.TemplatePath));
        var docId = BuildDocument(writable.Doc, p, contentEl, style);
        // Nothing is written unless BuildDocument returns, so a validation failure leaves no
        // output file behind.
        File.WriteAllBytes(outPath, writable.CommitToBytes());
        return Task.FromResult<object?>(new
        {
            ok = true,
            path = outPath,
            docId,
        });
    }

    private static string BuildDocument(
        WordprocessingDocument doc,
        JsonElement p,
        JsonElement content,
        StyleTemplateCreateSpec styleTemplate)
    {
        // Each missing level is created, so an empty template package still yields a Document with
        // a Body to fill.
        var mainDocumentPart = doc.MainDocumentPart ?? doc.AddMainDocumentPart();
        mainDocumentPart.Document ??= new Document(new Body());
        mainDocumentPart.Document!.Body ??= new Body();
        var body = mainDocumentPart.Document.Body!;

        // The baseline is taken before anything changes, so only errors introduced by generation
        // are reported later.
        var baseline = DocxValidate.CreateBaseline(doc);
        // The section is captured as a clone before the body is cleared. That lets it survive
        // RemoveAllChildren and become the final sectPr.
        var section = TemplateSection(body);
        // Only ids that exist before BuildBlocks count as template parts, so any part the content
        // adds stays. Style parts and headers or footers are left out of this set, which keeps
        // them, since a kept section may still point at headers and footers.
        var templatePartIds = mainDocumentPart.Parts
            .Where(pair => !IsStyleInfrastructure(pair.OpenXmlPart) && !IsHeaderOrFooter(pair.OpenXmlPart))
            .Select(pair => pair.RelationshipId)
            .ToHashSet(StringComparer.Ordinal);
        var templateExternalIds = mainDocumentPart.ExternalRelationships.Select(r => r.Id)
            .ToHashSet(StringComparer.Ordinal);
        var templateHyperlinkIds = mainDocumentPart.HyperlinkRelationships.Select(r => r.Id)
            .ToHashSet(StringComparer.Ordinal);
        var templateThumbnail = doc.ThumbnailPart;
        var blocks = styleTemplate.BuildBlocks(doc, content, section);
        body.RemoveAllChildren();
        SanitizeTemplateContent(
            doc,
            blocks,
            templatePartIds,
            templateExternalIds,
            templateHyperlinkIds,
            templateThumbnail);
        foreach (var block in blocks) body.AppendChild(block);

        // A paragraph whose pPr holds a sectPr ends a section inside the body.
        var boundaryParagraphs = body.Elements<Paragraph>()
            .Where(paragraph => paragraph.ParagraphProperties?.GetFirstChild<SectionProperties>() is not null)
            .ToList();
        if (boundaryParagraphs.Count > 0)
        {
            // Section settings shift one place forward. With boundaries A and B, the first gets
            // the template section T, the second gets A's settings, and B's settings become the
            // body's final section.
            var remainingSections = boundaryParagraphs
                .Select(paragraph => (SectionProperties)paragraph.ParagraphProperties!.GetFirstChild<SectionProperties>()!.CloneNode(true))
                .ToList();
            for (var index = 0; index < boundaryParagraphs.Count; index++)
            {
                var sourceSection = index == 0 ? section : remainingSections[index - 1];
                var boundarySection = (SectionProperties)sourceSection.CloneNode(true);
                var paragraphProperties = boundaryParagraphs[index].ParagraphProperties!;
                paragraphProperties.RemoveAllChildren<SectionProperties>();
                paragraphProperties.AppendChild(boundarySection);
            }
            // Count is at least one here, so [^1] is always valid.
            section = remainingSections[^1];
        }
        // The body-level sectPr is appended after every block so it is the body's last child.
        body.AppendChild(section);
        TocMaterialize.Fill(doc);
        var title = GetString(p, "title");
        // The title is set after the sanitize step cleared all core properties, so only this
        // request's title remains.
        if (!string.IsNullOrEmpty(title)) doc.PackageProperties.Title = title;
        DocSanitize.Normalize(doc);
        var errors = DocxValidate.NewErrors(baseline, doc);
        if (errors.Count > 0)
            throw new RpcException(-32003, "生成的文档校验失败：" + string.Join("；", errors.Take(5)));
        // Paragraph ids are made unique, then a new document id is generated, then the template
        // stamp is applied. Save runs only after all of these.
        ParaIds.EnsureUnique(doc);
        var docId = DocId.Regenerate(doc);
        styleTemplate.Stamp(doc);
        doc.Save();
        return docId;
    }

    private static void SanitizeTemplateContent(
        WordprocessingDocument doc,
        IEnumerable<OpenXmlElement> blocks,
        IReadOnlySet<string> templatePartIds,
        IReadOnlySet<string> templateExternalIds,
        IReadOnlySet<string> templateHyperlinkIds,
        ThumbnailPart? templateThumbnail)
    {
        var mainPart = doc.MainDocumentPart!;
        // The blocks are materialized once because they are walked twice and edited during the
        // walk.
        var blockList = blocks.ToList();
        // Note references are removed only where the notes part they point into is one of the
        // template's parts deleted below; notes that the content built in a new part stay.
        var stripFootnotes = mainPart.FootnotesPart is { } footnotes && templatePartIds.Contains(mainPart.GetIdOfPart(footnotes));
        var stripEndnotes = mainPart.EndnotesPart is { } endnotes && templatePartIds.Contains(mainPart.GetIdOfPart(endnotes));
        foreach (var block in blockList)
        {
            // Comment markers are removed because the template's comment part is deleted along
            // with its other non-styling parts.
            block.Descendants<CommentRangeStart>().ToList()
                .ForEach(x => x.Remove());
            block.Descendants<CommentRangeEnd>().ToList()
                .ForEach(x => x.Remove());
            block.Descendants<CommentReference>().ToList()
                .ForEach(x => x.Remove());
            if (stripFootnotes) block.Descendants<FootnoteReference>().ToList()
                .ForEach(x => x.Remove());
            if (stripEndnotes) block.Descendants<EndnoteReference>().ToList()
                .ForEach(x => x.Remove());
        }

        // Every relationship id the template's main part carried, whether to a part, an external
        // target or a hyperlink, counts as stale.
        var staleRelationshipIds = templatePartIds
            .Concat(templateExternalIds)
            .Concat(templateHyperlinkIds)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var node in blockList.SelectMany(NodeAndDescendants).ToList())
        {
            // Any element with an attribute in the relationships namespace that names a stale id
            // is removed. Its nearest enclosing Run goes with it, so no empty run is left; if
            // there is no Run, only the element goes.
            var hasStaleRelationship = node.GetAttributes().Any(attribute =>
                attribute.NamespaceUri == "http://schemas.openxmlformats.org/officeDocument/2006/relationships"
                && attribute.Value is not null && staleRelationshipIds.Contains(attribute.Value!));
            if (hasStaleRelationship)
                (node.Ancestors<Run>().FirstOrDefault() as OpenXmlElement ?? node).Remove();
        }

        // Each delete runs only if the id is still present on the main part.
        foreach (var id in templatePartIds)
            if (mainPart.Parts.Any(pair => pair.RelationshipId == id)) mainPart.DeletePart(id);
        foreach (var id in templateExternalIds)
            if (mainPart.ExternalRelationships.Any(r => r.Id == id)) mainPart.DeleteExternalRelationship(id);
        foreach (var id in templateHyperlinkIds)
            if (mainPart.HyperlinkRelationships.Any(r => r.Id == id)) mainPart.DeleteReferenceRelationship(id);
        // The thumbnail is deleted only if it is still the same part object the template had.
        if (templateThumbnail is not null && doc.ThumbnailPart == templateThumbnail)
            doc.DeletePart(templateThumbnail);

        // Style parts are kept, but each one is emptied of its own outgoing relationships.
        foreach (var sourcePart in mainPart.Parts.Select(pair => pair.OpenXmlPart)
            .Where(IsStyleInfrastructure).ToList())
            SanitizeStyleInfrastructure(sourcePart);
        // The custom properties part and every core property are cleared, so no template metadata
        // carries over.
        if (doc.CustomFilePropertiesPart is { } customPart) doc.DeletePart(customPart);
        var properties = doc.PackageProperties;
        properties.Title = null;
        properties.Creator = null;
        properties.LastModifiedBy = null;
        properties.Subject = null;
        properties.Description = null;
        properties.Keywords = null;
        properties.Category = null;
        properties.ContentStatus = null;
        properties.Identifier = null;
        properties.Language = null;
        properties.Version = null;
        properties.Revision = null;
        properties.LastPrinted = null;
        properties.Created = null;
        properties.Modified = null;
    }

    /// <summary>
    /// Matching is by the trailing segment of the relationship type URI, so it works whatever
    /// namespace prefix comes before it.
    /// </summary>
    private static bool IsStyleInfrastructure(OpenXmlPart part) =>
        part.RelationshipType.EndsWith("/styles", StringComparison.Ordinal)
        || part.RelationshipType.EndsWith("/numbering", StringComparison.Ordinal)
        || part.RelationshipType.EndsWith("/theme", StringComparison.Ordinal)
        || part.RelationshipType.EndsWith("/fontTable", StringComparison.Ordinal)
        || part.RelationshipType.EndsWith("/settings", StringComparison.Ordinal)
        || part.RelationshipType.EndsWith("/webSettings", StringComparison.Ordinal);

    private static bool IsHeaderOrFooter(OpenXmlPart part) =>
        part is HeaderPart or FooterPart;

    /// <summary>
    /// Finds the XML root for the known style part types. Any other type gives null, and then only
    /// its relationships are removed.
    /// </summary>
    private static void SanitizeStyleInfrastructure(OpenXmlPart part)
    {
        OpenXmlElement? root = part switch
        {
            DocumentSettingsPart settingsPart => settingsPart.Settings,
            StyleDefinitionsPart styles => styles.Styles,
            NumberingDefinitionsPart numbering => numbering.Numbering,
            ThemePart theme => theme.Theme,
            FontTablePart fonts => fonts.Fonts,
            WebSettingsPart web => web.WebSettings,
            _ => null,
        };

        // From settings it drops the attached template, mail merge, document variables, and the
        // document-wide footnote and endnote properties.
        if (root is Settings settings)
        {
            settings.RemoveAllChildren<AttachedTemplate>();
            settings.RemoveAllChildren<MailMerge>();
            settings.RemoveAllChildren<DocumentVariables>();
            settings.RemoveAllChildren<FootnoteDocumentWideProperties>();
            settings.RemoveAllChildren<EndnoteDocumentWideProperties>();
        }

        // Every relationship this part owns is treated as stale, because all of them are deleted
        // below.
        var staleIds = part.Parts.Select(pair => pair.RelationshipId)
            .Concat(part.ExternalRelationships.Select(relationship => relationship.Id))
            .Concat(part.HyperlinkRelationships.Select(relationship => relationship.Id))
            .ToHashSet(StringComparer.Ordinal);
        if (root is not null)
        {
            foreach (var node in NodeAndDescendants(root).ToList())
            {
                var hasStaleRelationship = node.GetAttributes().Any(attribute =>
                    attribute.NamespaceUri == "http://schemas.openxmlformats.org/officeDocument/2006/relationships"
                    && attribute.Value is not null && staleIds.Contains(attribute.Value!));
                if (hasStaleRelationship) node.Remove();
            }
        }

        // The ids are copied to lists first so that deleting does not change a collection that is
        // still being enumerated.
        foreach (var id in part.Parts.Select(pair => pair.RelationshipId).ToList()) part.DeletePart(id);
        foreach (var relationship in part.ExternalRelationships.ToList())
            part.DeleteExternalRelationship(relationship.Id);
        foreach (var relationship in part.HyperlinkRelationships.ToList())
            part.DeleteReferenceRelationship(relationship.Id);
    }

    /// <summary>
    /// Yields the node itself first, then every descendant in document order, so attributes on the
    /// root are checked as well.
    /// </summary>
    private static IEnumerable<OpenXmlElement> NodeAndDescendants(OpenXmlElement node)
    {
        yield return node;
        foreach (var child in node.Descendants()) yield return child;
    }

    /// <summary>
    /// Prefers the last body-level sectPr, then the last one inside a paragraph, then a default.
    /// The result is cloned so it is detached from the body that gets cleared.
    /// </summary>
    private static SectionProperties TemplateSection(Body body) =>
        (body.Elements<SectionProperties>().LastOrDefault()
         ?? body.Elements<Paragraph>().Select(p => p.ParagraphProperties?.GetFirstChild<SectionProperties>())
            .LastOrDefault(s => s is not null))?.CloneNode(true) as SectionProperties
        ?? DefaultSection();

    /// <summary>
    /// Sizes are in twentieths of a point: 11906 by 16838 is A4 portrait, 1440 is one inch and 1800
    /// is 1.25 inches.
    /// </summary>
    private static SectionProperties DefaultSection() => new(
        new PageSize { Width = 11906, Height = 16838 },
        new PageMargin
        {
            Top = 1440, Bottom = 1440, Left = 1800U, Right = 1800U,
            Header = 851U, Footer = 992U, Gutter = 0U,
        });

    /// <summary>
    /// Returns null when obj is not an object, when the key is missing, or when the value is not a
    /// JSON string.
    /// </summary>
    private static string? GetString(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
