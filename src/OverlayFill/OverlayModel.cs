/*
 * Turns a JSON overlay manifest into a typed tree of field, if and each nodes, and answers queries
 * over that tree. Parse hands the nodes array to ParseNode, which switches on kind and reads
 * locations, ranges, test and children, recursing for children. Structural errors raise an
 * InvalidParams RpcException, but an optional scalar of the wrong JSON type is read as null.
 * SoleFileId and ForFile both walk into if/each children: the first gathers every file id, the
 * second builds a pruned copy with record `with`. FindField does a depth-first search by id or
 * name.
 */
using System.Text.Json;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.OverlayFill;

/// <summary>
/// overlay_fill 的叠层清单。每节点一个 kind ∈ {field,if,each}，解出来是带类型的节点树。
/// 清单结构错（非法 kind/缺 id/缺 name/类型不对）一律 -32602。
/// </summary>
public abstract record OverlayNode
{
    /// <summary>
    /// ParseNode requires id and name as JSON strings, so parsed nodes always hold non-null values
    /// here, though they may be empty strings.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
}

public sealed record OverlayField : OverlayNode
{
    public string? Type { get; init; }
    public string? Format { get; init; }
    public int? Decimals { get; init; }
    public List<string>? Options { get; init; }
    /// <summary>
    /// An empty Locations list means the field is bound to no file, and KeepForFile keeps such a
    /// field in every file's slice.
    /// </summary>
    public List<OverlayLocation> Locations { get; init; } = new();
}

public sealed record OverlayIf : OverlayNode
{
    public OverlayTest Test { get; init; } = new();
    public string? Effect { get; init; }
    public List<OverlayRange> Ranges { get; init; } = new();
    /// <summary>
    /// This is IReadOnlyList so that the result of ForFile can be assigned straight back through
    /// `with`.
    /// </summary>
    public IReadOnlyList<OverlayNode> Children { get; init; } = new List<OverlayNode>();
}

public sealed record OverlayEach : OverlayNode
{
    public string? Join { get; init; }
    public List<OverlayRange> Ranges { get; init; } = new();
    public IReadOnlyList<OverlayNode> Children { get; init; } = new List<OverlayNode>();
}

/// <summary>字段出处：哪份文件的哪个段落（dp）、片语、第几处。</summary>
public sealed record OverlayLocation
{
    public string FileId { get; init; } = "";
    public string Dp { get; init; } = "";
    public string Find { get; init; } = "";
    /// <summary>
    /// ParseLocations falls back to 1 when nth is absent, is not an integer, or is below 1.
    /// </summary>
    public int Nth { get; init; } = 1; // 第几个（1 起）
    public string? Part { get; init; }
    public string? Place { get; init; }
}

/// <summary>条件 if 的判断：看哪个字段、用什么 op、比哪些值。</summary>
public sealed record OverlayTest
{
    public string FieldId { get; init; } = "";
    public string Op { get; init; } = "";
    public List<string>? Values { get; init; }
}

/// <summary>圈住的范围：哪份文件、什么 scope、起止端点。</summary>
public sealed record OverlayRange
{
    public string FileId { get; init; } = "";
    /// <summary>
    /// Parsing requires scope to be present but does not check it against these three values.
    /// </summary>
    public string Scope { get; init; } = ""; // inline/blocks/rows
    public OverlayRef Begin { get; init; } = new();
    public OverlayRef End { get; init; } = new();
}

/// <summary>圈住范围的一个端点：kind 缺省为 para。</summary>
public sealed record OverlayRef
{
    public string Kind { get; init; } = "para"; // paragraph/table
    public string? Dp { get; init; }
    public List<string>? Dps { get; init; }

    /// <summary>
    /// 本定位的见证 dp：段=dp，表=dps 最后一个（dps 为空时退回 dp）。
    /// </summary>
    public string WitnessDp()
    {
        // Example: Kind "table" with Dps ["a","b"] yields "b". If Dps is null or empty, Dp is
        // used. Any kind other than "table" uses Dp even when Dps is set, and an empty Dp throws
        // InvalidParams.
        if (Kind == "table" && Dps is { Count: >0 } dps) return dps[^1];
        return string.IsNullOrEmpty(Dp) ? throw new RpcException(RpcErrorCodes.InvalidParams, "清单里的段/表定位缺 dp。") : Dp;
    }
}

// 叠层清单：域名+定位（+效果+测试），不含值。
public sealed record OverlayBook
{
    public List<OverlayNode> Nodes { get; init; } = new();
}

public static class OverlayModel
{
    public static OverlayBook Parse(JsonElement overlay)
    {
        // A null or non-object root, or a missing or non-array nodes, all give the same error.
        // Only nodes is read, so version is ignored.
        if (overlay.ValueKind != JsonValueKind.Object || !overlay.TryGetProperty("nodes", out var nodesEl)
            || nodesEl.ValueKind != JsonValueKind.Array)
            throw new RpcException(RpcErrorCodes.InvalidParams, "缺少 overlay.nodes：叠层清单要对成 {version, nodes}。");
        return new OverlayBook { Nodes = ParseNodes(nodesEl) };
    }

    public static OverlayBook Parse(string json)
    {
        // Malformed JSON raises JsonException from JsonDocument.Parse, not an RpcException. The
        // document is disposed only after the tree has copied out its strings.
        using var doc = JsonDocument.Parse(json);
        return Parse(doc.RootElement);
    }

    /// <summary>清单里涉及的源文件 id：恰好一份时返回它，一份都没有时返回空串，多份时返回 null。</summary>
    public static string? SoleFileId(OverlayBook book)
    {
        // Ordinal comparison, so file ids that differ only in case count as separate files.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        CollectFileIds(book.Nodes, ids);
        if (ids.Count > 1) return null;
        // FirstOrDefault on an empty set gives null, which becomes "". Callers can then tell "no
        // file" ("") apart from "several files" (null).
        return ids.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// 取一份文件的清单：只留落在该文件的字段出处与范围；fileId 为空时原样返回。
    /// </summary>
    public static IReadOnlyList<OverlayNode> ForFile(IReadOnlyList<OverlayNode> nodes, string fileId)
    {
        // An empty fileId skips pruning and returns the same list instance, not a copy.
        if (string.IsNullOrEmpty(fileId)) return nodes;
        var result = new List<OverlayNode>();
        foreach (var node in nodes)
        {
            var rebuilt = KeepForFile(node, fileId);
            // A node with nothing left for this file is dropped, and node order is kept.
            if (rebuilt != null) result.Add(rebuilt);
        }
        return result;
    }

    /// <summary>清单里叫 fieldId 的那个字段节点（树里找，含容器里的字段；不存在返回 null）。</summary>
    public static OverlayField? FindField(IReadOnlyList<OverlayNode> nodes, string fieldId)
    {
        foreach (var node in nodes)
        {
            switch (node)
            {
                // The match is on Id or Name, and the first hit in depth-first document order
                // wins. So if one field's id equals another's name, the earlier one is returned.
                case OverlayField f when f.Id == fieldId || f.Name == fieldId:
                    return f;
                case OverlayIf i:
                {
                    var hit = FindField(i.Children, fieldId);
                    if (hit != null) return hit;
                    break;
                }
                case OverlayEach e:
                {
                    var hit = FindField(e.Children, fieldId);
                    if (hit != null) return hit;
                    break;
                }
            }
        }
        return null;
    }

    // ---------- 按文件裁清单 ----------

    private static OverlayNode? KeepForFile(OverlayNode node, string fileId)
    {
        switch (node)
        {
            case OverlayField f:
            {
                // Example: locations in files A and B with fileId A keeps only A's location.
                // Locations only in B returns null. No locations at all keeps the field with an
                // empty list.
                var locs = f.Locations.Where(l => l.FileId == fileId).ToList();
                return locs.Count == 0 && f.Locations.Count > 0
                    ? null
                    : f with { Locations = locs };
            }
            case OverlayIf i:
            {
                var ranges = i.Ranges.Where(r => r.FileId == fileId).ToList();
                var children = ForFile(i.Children, fileId);
                // A container survives if it has a range in this file or any surviving child. A
                // child field with no locations always survives, so it keeps its parent alive even
                // with zero ranges.
                return ranges.Count == 0 && children.Count == 0 ? null : i with { Ranges = ranges, Children = children };
            }
            case OverlayEach e:
            {
                var ranges = e.Ranges.Where(r => r.FileId == fileId).ToList();
                var children = ForFile(e.Children, fileId);
                return ranges.Count == 0 && children.Count == 0 ? null : e with { Ranges = ranges, Children = children };
            }
            // Only the three node kinds that ParseNode produces are handled, and any other subtype
            // is pruned away.
            default:
                return null;
        }
    }

    private static void CollectFileIds(IReadOnlyList<OverlayNode> nodes, HashSet<string> ids)
    {
        foreach (var node in nodes)
        {
            switch (node)
            {
                case OverlayField f:
                    // The same id from several locations is stored once because ids is a set.
                    foreach (var l in f.Locations) ids.Add(l.FileId);
                    break;
                case OverlayIf i:
                    foreach (var r in i.Ranges) ids.Add(r.FileId);
                    CollectFileIds(i.Children, ids);
                    break;
                case OverlayEach e:
                    foreach (var r in e.Ranges) ids.Add(r.FileId);
                    CollectFileIds(e.Children, ids);
                    break;
            }
        }
    }

    // ---------- 解析 ----------

    private static List<OverlayNode> ParseNodes(JsonElement arr)
    {
        var list = new List<OverlayNode>();
        // A failing element aborts the whole parse, so no partial tree is returned.
        foreach (var el in arr.EnumerateArray()) list.Add(ParseNode(el));
        return list;
    }

    private static OverlayNode ParseNode(JsonElement el)
    {
        // kind, id and name are checked in that order, before kind is validated. Str treats a
        // non-string value as absent, so "id": 5 is reported as a missing id.
        var kind = Str(el, "kind") ?? throw Bad("节点缺 kind");
        var id = Str(el, "id") ?? throw Bad("节点缺 id");
        var name = Str(el, "name") ?? throw Bad("节点缺 name");
        switch (kind)
        {
            case "field":
                return new OverlayField
                {
                    Id = id, Name = name,
                    Type = Str(el, "type"), Format = Str(el, "format"), Decimals = Int(el, "decimals"), Options = Strs(el, "options"),
                    Locations = ParseLocations(el)
                };
            case "if":
                return new OverlayIf
                {
                    Id = id, Name = name, Test = ParseTest(el), Effect = Str(el, "effect"), Ranges = ParseRanges(el), Children = ParseChildren(el)
                };
            case "each":
                return new OverlayEach
                {
                    Id = id, Name = name, Join = Str(el, "join"), Ranges = ParseRanges(el), Children = ParseChildren(el)
                };
            default:
                throw Bad("不认识的节点 kind「" + kind + "」，只要 field / if / each。");
        }
    }

    private static List<OverlayLocation> ParseLocations(JsonElement el)
    {
        var list = new List<OverlayLocation>();
        // A missing or non-array locations gives an empty list rather than an error.
        if (!el.TryGetProperty("locations", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in arr.EnumerateArray())
        {
            list.Add(new OverlayLocation
            {
                FileId = Str(item, "fileId") ?? throw Bad("字段出处缺 fileId"),
                Dp = Str(item, "dp") ?? throw Bad("字段出处缺 dp"),
                Find = Str(item, "find") ?? "",
                Nth = item.TryGetProperty("nth", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var nth) && nth >= 1 ? nth : 1,
                Part = Str(item, "part"),
                Place = Str(item, "place")
            });
        }
        return list;
    }

    private static List<OverlayRange> ParseRanges(JsonElement el)
    {
        var list = new List<OverlayRange>();
        // As with locations, a missing or non-array ranges is treated as none.
        if (!el.TryGetProperty("ranges", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in arr.EnumerateArray())
        {
            list.Add(new OverlayRange
            {
                FileId = Str(item, "fileId") ?? throw Bad("圈住范围缺 fileId"),
                Scope = Str(item, "scope") ?? throw Bad("圈住范围缺 scope（blocks / rows / inline）"),
                Begin = ParseRef(item, "begin"),
                End = ParseRef(item, "end")
            });
        }
        return list;
    }

    private static OverlayRef ParseRef(JsonElement parent, string key)
    {
        // begin and end are both required and must be JSON objects.
        if (!parent.TryGetProperty(key, out var el) || el.ValueKind != JsonValueKind.Object)
            throw Bad("圈住范围缺 " + key);
        // kind is not validated, and WitnessDp treats any value other than "table" as a paragraph.
        var kind = Str(el, "kind") ?? "para";
        List<string>? dps = null;
        if (el.TryGetProperty("dps", out var dpsEl) && dpsEl.ValueKind == JsonValueKind.Array)
            dps = dpsEl.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : throw Bad("圈住范围的 dps 只能是字符串")).Where(s => s.Length > 0).ToList();
        return new OverlayRef { Kind = kind, Dp = Str(el, "dp"), Dps = dps };
    }

    private static OverlayTest ParseTest(JsonElement el)
    {
        if (!el.TryGetProperty("test", out var t) || t.ValueKind != JsonValueKind.Object)
            throw Bad("条件缺 test");
        List<string>? values = null;
        if (t.TryGetProperty("values", out var vals) && vals.ValueKind == JsonValueKind.Array)
            values = vals.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : throw Bad("条件 test 的 values 只能是字符串")).ToList();
        return new OverlayTest
        {
            FieldId = Str(t, "fieldId") ?? throw Bad("条件 test 缺 fieldId"),
            Op = Str(t, "op") ?? throw Bad("条件 test 缺 op"),
            Values = values
        };
    }

    private static List<OverlayNode> ParseChildren(JsonElement el)
    {
        // A missing or non-array children is treated as no children, including for if/each nodes.
        if (!el.TryGetProperty("children", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return new List<OverlayNode>();
        return ParseNodes(arr);
    }

    private static string? Str(JsonElement el, string key)
        => el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int? Int(JsonElement el, string key)
        => el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    private static List<string>? Strs(JsonElement el, string key)
    {
        if (!el.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Array) return null;
        // Non-string entries are mapped to "" and then dropped along with real empty strings,
        // without error. An all-dropped list comes back as null.
        var list = v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "").Where(s => s.Length > 0).ToList();
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// This returns the exception instead of throwing it, so callers can use it inside `?? throw`
    /// expressions.
    /// </summary>
    private static RpcException Bad(string msg) => new(RpcErrorCodes.InvalidParams, msg);
}
