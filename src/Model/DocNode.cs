/*
 * JSON shapes returned when a document tree is read. Each node carries its type, path and optional
 * text, paragraph id, style, format values and children. The read result wraps the node list with
 * a total and optional flags about truncation, the document id, pending backfill, open revisions
 * and a style id.
 */
using System.Text.Json.Serialization;

namespace Dorroza.NorraTo.Model;

/// <summary>文档树遍历中的一个节点。path 是节点路径，如 /body/p[1]、/body/p[2]/r[1]、/body/tbl[1]/tr[1]/tc[1]/p[1]。</summary>
public sealed class DocNode
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("paraId")] public string? ParaId { get; set; }
    [JsonPropertyName("style")] public string? Style { get; set; }
    /// <summary>
    /// Values are left as object, so each entry can hold any JSON value the writer supplies.
    /// </summary>
    [JsonPropertyName("format")] public Dictionary<string, object?>? Format { get; set; }
    [JsonPropertyName("childCount")] public int? ChildCount { get; set; }
    [JsonPropertyName("children")] public List<DocNode>? Children { get; set; }
}

public sealed class DocReadResult
{
    [JsonPropertyName("nodes")] public List<DocNode> Nodes { get; set; } = new();
    /// <summary>
    /// Total is set separately from Nodes, so it need not equal Nodes.Count.
    /// </summary>
    [JsonPropertyName("total")] public int Total { get; set; }
    [JsonPropertyName("truncated")] public bool? Truncated { get; set; }
    [JsonPropertyName("dorrozaDocId")] public string? DorrozaDocId { get; set; }
    [JsonPropertyName("backfillPending")] public bool? BackfillPending { get; set; }
    /// <summary>当前未被 accept/reject 的修订数。</summary>
    [JsonPropertyName("revisions")] public int? Revisions { get; set; }
    [JsonPropertyName("styleId")] public string? StyleId { get; set; }
}
