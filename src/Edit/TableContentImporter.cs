using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.Edit;

// Relocates the style ids and numbering ids / abstract ids referenced by blocks copied between
// documents, together with the corresponding definitions, so the copied content does not dangle
// (image and embedded-object bytes are not moved).
public static class TableContentImporter
{
    // After the clones have been appended, remap every style reference (and the styles it names) and
    // every numbering reference to identifiers that are valid in the destination, since the source's
    // ids may collide with (or differ from) ids already there.
    public static void Import(WordprocessingDocument destination, WordprocessingDocument source, IReadOnlyCollection<OpenXmlElement> blocks)
    {
        // Copying within one document needs no remapping, because every id already resolves there.
        if (ReferenceEquals(destination, source)) return;

        var importedStyles = ImportStyles(destination, source, blocks);
        // Styles run first so that numbering references inside imported styles' properties are
        // remapped along with the blocks' own references.
        ImportNumbering(destination, source, blocks.Concat(importedStyles).ToArray());
    }

    private static IReadOnlyCollection<Style> ImportStyles(WordprocessingDocument destination, WordprocessingDocument source, IReadOnlyCollection<OpenXmlElement> blocks)
    {
        var sourceStyles = source.MainDocumentPart?.StyleDefinitionsPart?.Styles;
        if (sourceStyles is null) return [];

        var styles = destination.MainDocumentPart!.StyleDefinitionsPart ?? destination.MainDocumentPart.AddNewPart<StyleDefinitionsPart>();
        var destinationRoot = styles.Styles ?? (styles.Styles = new Styles());
        // Styles with blank ids are ignored. Duplicate ids make ToDictionary throw.
        var sourceById = sourceStyles.Elements<Style>().Where(style => !string.IsNullOrWhiteSpace(style.StyleId?.Value)).ToDictionary(style => style.StyleId!.Value!, StringComparer.Ordinal);
        var destinationById = destinationRoot.Elements<Style>().Where(style => !string.IsNullOrWhiteSpace(style.StyleId?.Value)).ToDictionary(style => style.StyleId!.Value!, StringComparer.Ordinal);
        var mapping = new Dictionary<string, string>(StringComparer.Ordinal);
        var imported = new List<Style>();

        string Map(string id)
        {
            if (mapping.TryGetValue(id, out var already)) return already;
            // Ids the source does not define are kept unchanged, and they are not cached.
            if (!sourceById.TryGetValue(id, out var sourceStyle)) return id;

            var replacement = id;
            // A destination style with the same id and identical XML is reused as is. A differing
            // one gets a new id instead: if "Heading1" clashes, it becomes
            // "DorrozaCopy1_Heading1", or "DorrozaCopy2_Heading1" when that is taken too.
            if (destinationById.TryGetValue(id, out var existing) && existing.OuterXml != sourceStyle.OuterXml)
            {
                var copy = 1;
                do { replacement = $"DorrozaCopy{copy++}_{id}"; } while (destinationById.ContainsKey(replacement));
            }

            // The mapping is recorded before the clone's links are rewritten. A basedOn or linked
            // cycle then resolves to the pending replacement instead of recursing forever.
            mapping[id] = replacement;
            // This is false only when an identical style already exists, so nothing is appended
            // twice.
            if (!destinationById.ContainsKey(replacement))
            {
                var clone = (Style)sourceStyle.CloneNode(true);
                clone.StyleId = new StringValue(replacement);
                // This recursion imports each style that the clone is based on, links to or uses
                // as its next style, all under the same collision rules.
                RewriteStyleLinks(clone, Map);
                destinationRoot.Append(clone);
                destinationById[replacement] = clone;
                imported.Add(clone);
            }

            return replacement;
        }

        foreach (var reference in StyleReferences(blocks))
        {
            var current = StyleValue(reference);
            if (!string.IsNullOrEmpty(current)) SetStyleValue(reference, Map(current!));
        }
        destinationRoot.Save();
        return imported;
    }

    /// <summary>
    /// The root is prepended so that a block which is itself a style reference is also remapped.
    /// </summary>
    private static IEnumerable<OpenXmlElement> StyleReferences(IEnumerable<OpenXmlElement> roots) =>
        roots.SelectMany(root => root.Descendants().Prepend(root)).Where(reference =>
            reference is ParagraphStyleId or RunStyle or TableStyle);

    private static void RewriteStyleLinks(Style style, Func<string, string> map)
    {
        foreach (var link in style.Descendants().Where(link => link is BasedOn or NextParagraphStyle or LinkedStyle))
        {
            var current = StyleValue(link);
            if (!string.IsNullOrEmpty(current)) SetStyleValue(link, map(current!));
        }
    }

    private static string? StyleValue(OpenXmlElement element) => element switch
    {
        ParagraphStyleId value => value.Val?.Value,
        RunStyle value => value.Val?.Value,
        TableStyle value => value.Val?.Value,
        BasedOn value => value.Val?.Value,
        NextParagraphStyle value => value.Val?.Value,
        LinkedStyle value => value.Val?.Value,
        _ => null
    };

    private static void SetStyleValue(OpenXmlElement element, string value)
    {
        switch (element)
        {
            case ParagraphStyleId paragraph: paragraph.Val = value; break;
            case RunStyle run: run.Val = value; break;
            case TableStyle table: table.Val = value; break;
            case BasedOn based: based.Val = value; break;
            case NextParagraphStyle next: next.Val = value; break;
            case LinkedStyle linked: linked.Val = value; break;
        }
    }

    private static void ImportNumbering(WordprocessingDocument destination, WordprocessingDocument source, IReadOnlyCollection<OpenXmlElement> roots)
    {
        // Collect every numId referenced by the copied blocks. If none is present, leave the
        // numbering part untouched so an import without lists costs nothing.
        // numId 0 switches inherited numbering off and names no instance, so it is left as it is.
        var sourceNumIds = roots.SelectMany(root => root.Descendants<NumberingId>()).Where(numId => numId.Val?.Value != 0).ToList();
        // With no references, the destination numbering part is neither created nor saved.
        if (sourceNumIds.Count == 0) return;

        var sourceNumbering = source.MainDocumentPart?.NumberingDefinitionsPart?.Numbering
            ?? throw new RpcException(RpcErrorCodes.InvalidParams, "contentFrom source uses numbering "
                + "but has no numbering definitions");
        var numbering = destination.MainDocumentPart!.NumberingDefinitionsPart
            ?? destination.MainDocumentPart.AddNewPart<NumberingDefinitionsPart>();
        var root = numbering.Numbering ?? (numbering.Numbering = new Numbering());

        // Destination numIds/abstractIds must stay unique, so start past the highest ids already
        // in the document (an empty destination starts each at 1).
        var nextNumId = root.Elements<NumberingInstance>().Select(item => item.NumberID?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;
        var nextAbstractId = root.Elements<AbstractNum>().Select(item => item.AbstractNumberId?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;

        // Each source numId maps to exactly one new instance, so repeated references keep
        // continuing the same list.
        var mapped = new Dictionary<int, int>();
        foreach (var numIdRef in sourceNumIds)
        {
            // References without a numeric value are left untouched.
            if (numIdRef.Val?.Value is not int sourceNumId) continue;
            if (!mapped.TryGetValue(sourceNumId, out var newNumId))
            {
                var instance = sourceNumbering.Elements<NumberingInstance>().FirstOrDefault(item => item.NumberID?.Value == sourceNumId)
                    ?? throw new RpcException(RpcErrorCodes.InvalidParams, $"contentFrom numbering {sourceNumId} not found");
                if (instance.AbstractNumId?.Val?.Value is not int sourceAbstractId)
                    throw new RpcException(RpcErrorCodes.InvalidParams, $"contentFrom numbering {sourceNumId} has no abstract definition");

                var abstractNum = sourceNumbering.Elements<AbstractNum>().FirstOrDefault(item => item.AbstractNumberId?.Value == sourceAbstractId)
                    ?? throw new RpcException(RpcErrorCodes.InvalidParams, $"contentFrom abstract numbering {sourceAbstractId} not found");

                // Append a fresh abstract definition, ahead of the instances as the schema orders
                // them, plus an instance pointing at it.
                var abstractClone = (AbstractNum)abstractNum.CloneNode(true);
                abstractClone.AbstractNumberId = nextAbstractId;
                if (root.GetFirstChild<NumberingInstance>() is { } firstInstance) root.InsertBefore(abstractClone, firstInstance);
                else root.Append(abstractClone);

                var instanceClone = (NumberingInstance)instance.CloneNode(true);
                instanceClone.NumberID = nextNumId;
                (instanceClone.AbstractNumId ?? (instanceClone.AbstractNumId = new AbstractNumId())).Val = nextAbstractId;
                root.Append(instanceClone);

                newNumId = nextNumId;
                mapped[sourceNumId] = newNumId;
                nextNumId++;
                nextAbstractId++;
            }
            // This rewrites the reference in place on the copied element.
            numIdRef.Val = newNumId;
        }
        root.Save();
    }
}
