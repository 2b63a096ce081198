using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.Model;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;
using Dorroza.NorraTo.StyleTemplate;

namespace Dorroza.NorraTo.Handlers;

/// <summary>
/// 读文档：正文按顺序列出段落 /body/p[N] 与表格 /body/tbl[N]（带 paraId、文字、当前编号），
/// selector 可按路径 / id 取节点和文档部件（样式、页眉页脚、脚注、节…），或按类型条件筛选。只读，不写回文件。
/// </summary>
public static class DocxReadHandler
{
    private static readonly Regex IndexedPart = new(@"^/(header|footer)\[(\d+)\]$");

    public static Task<object?> HandleAsync(JsonElement? @params, CancellationToken ct)
    {
        // docx.read({path | docxBase64, selector?, mode?, depth?, withRevision?, limit?})
        if (@params is null) throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");
        JsonElement p = @params.Value;
        string? inB64 = GetString(p, "docxBase64");
        string? path = GetString(p, "path");
        if (inB64 is null)
        {
            if (path is null) throw new RpcException(RpcErrorCodes.InvalidParams, "missing path or docxBase64");
            if (!File.Exists(path)) throw new RpcException(RpcErrorCodes.InvalidParams, $"file not found: {path}");
        }
        byte[] bytes = inB64 is not null ? Convert.FromBase64String(inB64) : File.ReadAllBytes(path!);
        string? selector = GetString(p, "selector");
        // "annotated" adds resolved formatting with its provenance; anything else reads plain text.
        bool annotated = GetString(p, "mode") == "annotated";
        // Tables come with their rows and cells unless a smaller depth is asked for.
        int depth = p.TryGetProperty("depth", out JsonElement d) && d.TryGetInt32(out int dv) ? dv : 2;
        // Tracked changes read marked (<ins> / <del>) when asked, otherwise as if accepted.
        bool withRevision = p.TryGetProperty("withRevision", out JsonElement wr) && wr.ValueKind == JsonValueKind.True;
        int? limit = p.TryGetProperty("limit", out JsonElement l) && l.TryGetInt32(out int lv) && lv > 0 ? lv : null;

        using WordprocessingDocument doc = DocxIo.Open(bytes);
        Body body = doc.MainDocumentPart?.Document?.Body ?? throw new RpcException(RpcErrorCodes.InvalidParams, "文档缺少正文");
        var resolver = new StyleResolver(doc);
        resolver.ComputeNumbering(body);

        var blocks = new List<DocNode>();
        int paragraphs = 0, tables = 0;
        foreach (var block in BodyFlow.Blocks(body))
        {
            if (block is Paragraph para)
                blocks.Add(NodeBuilders.Paragraph(para, $"/body/p[{++paragraphs}]", resolver, annotated, withRevision));
            else if (block is Table table)
                blocks.Add(NodeBuilders.Table(table, $"/body/tbl[{++tables}]", depth, resolver, annotated, withRevision));
        }

        List<DocNode> nodes = selector is null ? blocks : Select(doc, resolver, blocks, selector);
        int total = nodes.Count;
        bool truncated = limit is { } max && total > max;
        if (truncated) nodes = nodes.Take(limit!.Value).ToList();

        return Task.FromResult<object?>(new DocReadResult
        {
            Nodes = nodes,
            Total = total,
            Truncated = truncated ? true : null,
            DorrozaDocId = DocId.Read(doc),
            BackfillPending = BackfillPending(doc, bytes),
            Revisions = RevisionOps.CountInBody(body),
            StyleId = StyleTemplateStamp.Read(doc),
        });
    }

    /// <summary>Paths and ids resolve to their nodes; other entries match nodes and their children by type and conditions.</summary>
    private static List<DocNode> Select(WordprocessingDocument doc, StyleResolver resolver, List<DocNode> blocks, string raw)
    {
        var result = new List<DocNode>();
        foreach (string entry in Selector.SplitList(raw))
        {
            Selector selector = Selector.Parse(entry);
            if (selector.IsPath)
            {
                result.AddRange(ResolvePath(doc, resolver, blocks, selector.Raw)
                    ?? throw new RpcException(-32000, $"没找到：{selector.Raw}（重新 docx.read 看当前路径和 paraId）"));
                continue;
            }
            foreach (DocNode node in Flatten(blocks))
                if (selector.MatchesNode(node)) result.Add(node);
        }
        return result;
    }

    private static List<DocNode>? ResolvePath(WordprocessingDocument doc, StyleResolver resolver, List<DocNode> blocks, string raw)
    {
        if (raw.StartsWith('#') || raw.StartsWith("dp_", StringComparison.Ordinal))
        {
            string id = raw.StartsWith('#') ? raw[1..] : raw[3..];
            var byId = Flatten(blocks).FirstOrDefault(n => string.Equals(n.ParaId, id, StringComparison.OrdinalIgnoreCase));
            return byId is null ? null : [byId];
        }
        switch (raw)
        {
            case "/body": return blocks;
            case "/styles": return resolver.AllStyles.Select(s => NodeBuilders.StyleDefinition(s, resolver)).ToList();
            case "/docDefaults": return [NodeBuilders.DocDefaults(doc)];
            case "/theme": return [NodeBuilders.Theme(doc)];
            case "/numbering": return [NodeBuilders.Numbering(doc)];
            case "/headers": return NodeBuilders.Headers(doc, resolver);
            case "/footers": return NodeBuilders.Footers(doc, resolver);
            case "/footnotes": return NodeBuilders.Notes(resolver, endnotes: false);
            case "/endnotes": return NodeBuilders.Notes(resolver, endnotes: true);
            case "/sections": return NodeBuilders.Sections(doc);
        }
        if (raw.StartsWith("/styles/", StringComparison.Ordinal))
            return resolver.FindStyle(raw["/styles/".Length..]) is { } style ? [NodeBuilders.StyleDefinition(style, resolver)] : null;
        if (IndexedPart.Match(raw) is { Success: true } part)
        {
            var parts = part.Groups[1].Value == "header" ? NodeBuilders.Headers(doc, resolver) : NodeBuilders.Footers(doc, resolver);
            return parts.ElementAtOrDefault(int.Parse(part.Groups[2].Value) - 1) is { } one ? [one] : null;
        }
        // The body is searched first; the other parts are built only when the path is not in it.
        DocNode? Find(IEnumerable<DocNode> nodes) => nodes.FirstOrDefault(n => string.Equals(n.Path, raw, StringComparison.OrdinalIgnoreCase));
        DocNode? node = Find(Flatten(blocks)) ?? Find(NodeBuilders.Sections(doc))
            ?? Find(Flatten(NodeBuilders.Headers(doc, resolver).Concat(NodeBuilders.Footers(doc, resolver))))
            ?? Find(NodeBuilders.Notes(resolver, false).Concat(NodeBuilders.Notes(resolver, true)));
        return node is null ? null : [node];
    }

    private static IEnumerable<DocNode> Flatten(IEnumerable<DocNode> nodes)
    {
        foreach (DocNode node in nodes)
        {
            yield return node;
            if (node.Children is { } children)
                foreach (DocNode child in Flatten(children)) yield return child;
        }
    }

    /// <summary>True when paragraph ids or the document id would still have to be written into the file.</summary>
    private static bool BackfillPending(WordprocessingDocument doc, byte[] bytes)
    {
        if (DocId.Read(doc) is null) return true;
        // The ids are filled on a throwaway copy, only to learn whether any were missing.
        using WritableDocx copy = DocxIo.OpenWritableBytes(bytes);
        return ParaIds.EnsureAll(copy.Doc);
    }

    private static string? GetString(JsonElement obj, string key)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        return obj.TryGetProperty(key, out JsonElement el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    }
}
