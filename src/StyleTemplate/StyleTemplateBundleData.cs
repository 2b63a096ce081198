namespace Dorroza.NorraTo.StyleTemplate;

/// <summary>
/// block 级的"连贯内容范围"声明：Selector 标记内容范围，
/// Fields 是范围内可覆盖的原子段/表 selector。
/// </summary>
public sealed record StyleTemplateBlockSpec(
    string Id,
    string Label,
    string Selector,
    IReadOnlyList<StyleTemplateBlockFieldSpec> Fields);

/// <summary>
/// Selector names one paragraph or table within the owning block's range.
/// </summary>
public sealed record StyleTemplateBlockFieldSpec(string Id, string Label, string Selector);
