using System.Text.RegularExpressions;

namespace Dorroza.NorraTo.FillTemplate;

/// <summary>
/// 段落级块控制(#if/#each …/)的识别 —— 两种写法,都支持:
///   · 自成一段   ：{{#each items}} 单独占一行(=Word 里短横后按 Enter)
///   · 和内容同段：条款是 {{#each items}}第{{序号}}款…{{/each}},写在同一段里
///
/// 为什么两种都要支持:模板是 Word 里写的,用户会把标签和正文排在同一行。只自成一段才拆块的话,
/// 那种写出来的模板 validate 会漏报(它本来就是块控制)。两种写法的差别只在“标签删除后段里还有没有
/// 别的字”:有字 = 内联块(每条自成一段、但共享它的 <w:pPr>);
///        没字 = 整段挪出块体(不留空段)。为避免任何段落被算两次,块体扫描跳过整块覆盖的段、
///        内联块焊死在它自己的段内;所以本文件只管“识别”这件事,不动文档。
/// </summary>
public static class Blocks {
    /// <summary>
    /// 段里真正生效的占位符(不被 /*…*/ C 注释套着的)。注释里的 {{#if}} 只是文档,
    /// 不算块控制 —— 否则 note="temporary" /* {{#if ProjectCoverIsNotice}} */ 这种段会被误判成 #if 块。
    /// </summary>
    public static IReadOnlyList<Token> LiveTokens(FlatPara flat) {
        var comments = Regex.Matches(flat.Text, @"/\*.*?\*/", RegexOptions.Singleline);
        return Placeholder.Parse(flat.Text).Where(t => !flat.SpansBarrier(t.Start, t.End)
            && !comments.Any(c => t.Start >= c.Index && t.End <= c.Index + c.Length)).ToList();
    }

    /// <summary>
    /// 这段是不是“块控制标记段”(自成一段的那种):
    ///   · 段里恰好 1 个占位符,且是块控制标记;
    ///   · 段里除了它没别的字(标记之外的部分只剩空白)。
    /// 和内容同段的块控制返回 null —— TemplateRender.FindBlocks 会把它识别成内联块。
    /// </summary>
    public static Token AsBlockMarker(FlatPara flat, IReadOnlyList<Token> tokens) {
        // Only block kinds are counted here, so variables sharing the paragraph don't change the
        // count. Any non-whitespace left after the marker is removed, including a variable, still
        // makes the result null.
        var ctrl = tokens.Where(t => Placeholder.IsBlock(t.Kind)).ToList();
        if (ctrl.Count != 1) return null;            // 0 个 = 普通段 / ≥2 个 = 内联块
        var token = ctrl[0];
        // Whitespace around the marker counts as empty. For example, "  {{/if}} " yields the
        // marker, while "{{/if}}x" yields null.
        var rest = flat.Text.Remove(token.Start, token.End - token.Start);
        return string.IsNullOrWhiteSpace(rest) ? token : null;   // 后面还有字 = 内联块(不拆段)
    }
}
