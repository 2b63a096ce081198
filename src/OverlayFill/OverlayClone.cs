using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.Read;

namespace Dorroza.NorraTo.OverlayFill;

/// <summary>
/// 循环体复本：克隆原型块（或行），段落换新 id、绘图 id 去重；恢复表把清单里的 id 指到复本的新 id，
/// 这样循环项的出处落在复本上。
/// </summary>
public static class OverlayClone
{
    /// <summary>A cloned loop body and the remap under which its manifest ids resolve to the copy.</summary>
    public sealed record Copy(IReadOnlyList<OpenXmlElement> Elements, Dictionary<string, string> Remap);

    /// <summary>
    /// Paragraph ids are drawn against those in the document when the call starts. The caller's
    /// remap is copied, not changed, so each loop item gets its own remap.
    /// </summary>
    public static Copy Clone(WordprocessingDocument doc, IReadOnlyList<OpenXmlElement> prototype, IReadOnlyDictionary<string, string> remap)
    {
        // Paragraph ids are hex, so case is ignored: "1000000a" and "1000000A" count as the same
        // taken id.
        var used = ParaIds.AllParagraphs(doc).Select(p => p.ParagraphId?.Value).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var docPropertyIds = CloneSafety.DocPropertyIds(doc);
        var copyRemap = new Dictionary<string, string>(remap, StringComparer.OrdinalIgnoreCase);
        var elements = new List<OpenXmlElement>(prototype.Count);
        foreach (OpenXmlElement source in prototype)
        {
            OpenXmlElement clone = source.CloneNode(true);
            // The drawing ids already in the document are read once, before the loop, and passed
            // to every clone.
            CloneSafety.Prepare(clone, docPropertyIds);
            // A clone that is itself a paragraph is not among its own Descendants, so it is added
            // in front.
            var paragraphs = clone is Paragraph self ? [self, .. clone.Descendants<Paragraph>()] : clone.Descendants<Paragraph>().ToList();
            foreach (Paragraph paragraph in paragraphs)
            {
                string fresh = ParaIds.New(used);
                // A prototype paragraph without an id still gets a fresh one, but it adds nothing
                // to the remap.
                if (paragraph.ParagraphId?.Value is { Length: > 0 } old)
                {
                    // Manifest ids already pointed at the prototype paragraph now point at its copy;
                    // an id the manifest names directly maps to the copy too.
                    foreach (string key in copyRemap.Where(kv => string.Equals(kv.Value, old, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList())
                        copyRemap[key] = fresh;
                    // TryAdd leaves an existing entry for the old id as it is.
                    copyRemap.TryAdd(old, fresh);
                }
                paragraph.ParagraphId = fresh;
            }
            elements.Add(clone);
        }
        return new Copy(elements, copyRemap);
    }

    /// <summary>Inserts the elements after the anchor, in order, and returns the last one.</summary>
    public static OpenXmlElement InsertAfter(OpenXmlElement anchor, IReadOnlyList<OpenXmlElement> elements)
    {
        foreach (OpenXmlElement element in elements)
        {
            // The anchor moves to each inserted element so the list keeps its order; an empty list
            // returns the anchor itself.
            anchor.InsertAfterSelf(element);
            anchor = element;
        }
        return anchor;
    }

    /// <summary>
    /// This detaches each element that InsertAfter placed.
    /// </summary>
    public static void RemoveAll(IReadOnlyList<OpenXmlElement> elements)
    {
        foreach (OpenXmlElement element in elements) element.Remove();
    }
}

/// <summary>
/// clip：正文只留清单节点覆盖到的块（字段出处所在的块、条件与循环范围两端及其间的块），节属性保留。
/// </summary>
public static class OverlayClip
{
    /// <summary>
    /// Every body block no node covers is removed, so an empty node list leaves only the section
    /// properties.
    /// </summary>
    public static void KeepCovering(WordprocessingDocument doc, IReadOnlyList<OverlayNode> nodes)
    {
        if (doc.MainDocumentPart?.Document?.Body is not { } body) return;
        // Section properties are left out of the candidates, so they are never removed.
        List<OpenXmlElement> blocks = body.ChildElements.Where(e => e is not SectionProperties).ToList();
        var keep = new HashSet<OpenXmlElement>();
        // With an empty remap, manifest ids resolve against the paragraph ids as they stand in the
        // document.
        var noRemap = new Dictionary<string, string>();

        void Cover(string beginDp, string endDp)
        {
            // Locations outside the body (headers, footers, notes) and missing ones keep nothing.
            if (OverlayLocate.TryPara(doc, beginDp, noRemap) is not { } begin || OverlayLocate.TryPara(doc, endDp, noRemap) is not { } end) return;
            // IndexOf gives -1 for anything that is not a direct body child among the candidates.
            int a = blocks.IndexOf(OverlayLocate.TopBlock(begin)), b = blocks.IndexOf(OverlayLocate.TopBlock(end));
            if (a < 0 || b < 0) return;
            // Min and Max let a range whose end comes before its begin still keep the span between
            // them.
            for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++) keep.Add(blocks[i]);
        }

        void Walk(IReadOnlyList<OverlayNode> level)
        {
            foreach (OverlayNode node in level)
            {
                switch (node)
                {
                    case OverlayField field:
                        foreach (OverlayLocation location in field.Locations) Cover(location.Dp, location.Dp);
                        break;
                    case OverlayIf condition:
                        foreach (OverlayRange range in condition.Ranges) Cover(range.Begin.WitnessDp(), range.End.WitnessDp());
                        Walk(condition.Children);
                        break;
                    case OverlayEach loop:
                        foreach (OverlayRange range in loop.Ranges) Cover(range.Begin.WitnessDp(), range.End.WitnessDp());
                        Walk(loop.Children);
                        break;
                }
            }
        }

        Walk(nodes);
        // Removal waits until the walk ends, so the indices Cover reads stay valid.
        foreach (OpenXmlElement block in blocks)
            if (!keep.Contains(block)) block.Remove();
    }
}

/// <summary>
/// 条件 test：truthy / falsy 按 OverlayScope.TruthyString 判真假；in / notIn 看值在不在 values 里。
/// </summary>
public static class OverlayConditionEval
{
    /// <summary>
    /// in and notIn compare ordinally, so case counts. Null Values act as empty: "in" fails and
    /// "notIn" passes. Any other op is rejected as invalid params.
    /// </summary>
    public static bool Pass(OverlayTest test, string value) => test.Op switch
    {
        "truthy" => OverlayScope.TruthyString(value),
        "falsy" => !OverlayScope.TruthyString(value),
        "in" => (test.Values ?? []).Contains(value, StringComparer.Ordinal),
        "notIn" => !(test.Values ?? []).Contains(value, StringComparer.Ordinal),
        _ => throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams,
            $"条件 test 的 op「{test.Op}」不认识，只支持 truthy / falsy / in / notIn。"),
    };
}
