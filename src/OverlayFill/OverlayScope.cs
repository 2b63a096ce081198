/*
 * Holds the stack of JSON data frames used while filling, with the root data at the bottom and one
 * frame per loop item above it. Push returns a new scope and leaves the caller's unchanged, so a
 * caller restores the outer level by reassigning. Lookups search from the innermost object frame
 * outward. The class also converts values to text and judges them true or false.
 */
using System.Text.Json;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.OverlayFill;

/// <summary>
/// 数据嵌套作用域。循环一层压一层，取值从最近那层往外找。
/// </summary>
public sealed class OverlayScope
{
    /// <summary>
    /// Index 0 is the root data and the last entry is the innermost loop item.
    /// </summary>
    private readonly IReadOnlyList<JsonElement> _frames;

    private OverlayScope(IReadOnlyList<JsonElement> frames) => _frames = frames;

    public static OverlayScope Root(JsonElement data) => new([data]);

    /// <summary>
    /// Builds a new list, so scopes pushed for sibling items never see each other's frames.
    /// </summary>
    public OverlayScope Push(JsonElement element) => new([.. _frames, element]);

    /// <summary>
    /// 按名字取值：从最近的一层往外，在每个对象层里找同名属性。
    /// </summary>
    public bool TryGet(string name, out JsonElement value)
    {
        // "this" 指当前这一层的数据本身
        if (name == "this")
        {
            value = _frames[^1];
            return true;
        }
        // Array and scalar frames are skipped. With frames {"name":"A"} then {"qty":2},
        // TryGet("name") finds "A" in the outer frame.
        for (int i = _frames.Count - 1; i >= 0; i--)
            if (_frames[i].ValueKind == JsonValueKind.Object && _frames[i].TryGetProperty(name, out value))
                return true;
        value = default;
        return false;
    }

    /// <summary>
    /// 字段的值：先按 Id，再按字段名，null 不算；当前这层本身是字符串、数或布尔时就取它。
    /// </summary>
    public JsonElement Require(OverlayField field)
    {
        // A property that exists but is null falls through to the name lookup, then to the
        // scalar-item rule.
        if (TryGet(field.Id, out JsonElement v) && v.ValueKind != JsonValueKind.Null) return v;
        if (TryGet(field.Name, out v) && v.ValueKind != JsonValueKind.Null) return v;
        // 循环项本身是标量时，字段就是这一项
        if (_frames[^1].ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
            return _frames[^1];
        throw new RpcException(RpcErrorCodes.InvalidParams,
            $"缺少字段「{field.Name}」的值：这份 Word 这个位置要填它，但 data 里没给（或给了 null）。" +
            $"请在 data 里补上 \"{field.Name}\"。");
    }

    public IReadOnlyList<JsonElement> RequireArray(OverlayEach loop)
    {
        // Id is tried before name. A null value is found here but then fails the array check.
        if (!TryGet(loop.Id, out JsonElement v) && !TryGet(loop.Name, out v))
            throw new RpcException(RpcErrorCodes.InvalidParams,
                $"缺少循环数据「{loop.Name}」：清单有这段循环，但 data 里没有 \"{loop.Name}\"。" +
                $"请在 data 里补一个数组。");
        if (v.ValueKind != JsonValueKind.Array)
            throw new RpcException(RpcErrorCodes.InvalidParams,
                $"字段「{loop.Name}」用于循环，但它不是数组。请把 \"{loop.Name}\" 传成数组（每项一个循环体）。");
        // Copied into a list so callers can index items and count them.
        return [.. v.EnumerateArray()];
    }

    /// <summary>字符串要字符串本身，对象与数组按原样 JSON 化，其它类型取字面量。</summary>
    public static string Stringify(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null or JsonValueKind.Undefined => "",
        _ => value.GetRawText(),
    };

    /// <summary>判真假：true、非零数、非空数组、对象为真；字符串按 <see cref="TruthyString"/> 判定；其余为假。</summary>
    public static bool Truthy(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => false,
        JsonValueKind.String => TruthyString(v.GetString()),
        JsonValueKind.Number => v.TryGetDecimal(out decimal n) && n != 0,
        JsonValueKind.Array => v.GetArrayLength() > 0,
        JsonValueKind.Object => true,
        _ => false,
    };

    /// <summary>
    /// Matching is done after trimming and lowercasing, so " No " is false. Values such as "0.0" or
    /// "off" count as true.
    /// </summary>
    internal static bool TruthyString(string? raw)
    {
        // 空串以及 "false"/"0"/"否"/"无"/"n"/"no" 按假，其余非空字符串视为真。
        string s = (raw ?? "").Trim();
        if (s.Length == 0) return false;
        string low = s.ToLowerInvariant();
        return !(low is "false" or "0" or "否" or "无" or "n" or "no");
    }
}
