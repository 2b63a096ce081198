/*
 * Turns a paragraph's flat text into placeholder tokens. Parse runs one regex over the whole
 * string and hands each match to Classify, so tokens come back in text order. Each token records
 * its character range, the untrimmed inner text and a kind. The predicates below let callers tell
 * block controls from plain fields, and openers from closers.
 */
using System.Text.RegularExpressions;

namespace Dorroza.NorraTo.FillTemplate;

/// <summary>
/// 镜像 CLI 的 ptx/template.ts tokenize()：先把整段纯文本切成 token(位置 + 类型)，
/// 再按位置和 run 对齐。保证一个占位符哪怕被切成好几段仍然整体匹配(次序 #if > {{/if}} > {{#each}} > {{/each}} > {{名}})。
/// </summary>
public sealed record Token(int Start, int End, string Raw, TokenKind Kind, string Name, bool HadSpaces);

public static partial class Placeholder {
    /// <summary>
    /// The inner part may contain no brace at all, so one match never spans two placeholders. In
    /// "{{{x}}}" the match is the inner "{{x}}", starting one character in.
    /// </summary>
    [GeneratedRegex(@"\{\{([^{}]+)\}\}")]
    private static partial Regex TokenRegex();

    public static IReadOnlyList<Token> Parse(string flat) {
        var tokens = new List<Token>();
        foreach (Match m in TokenRegex().Matches(flat)) {
            // End is exclusive (index plus length). Group 1 is the text between the braces before
            // any trimming.
            tokens.Add(Classify(m.Index, m.Index + m.Length, m.Groups[1].Value));
        }
        return tokens;
    }

    /// <summary>
    /// The keyword checks run in order, and each needs a following space. A bare "{{#if}}"
    /// therefore falls through to Variable with the name "#if". hadSpaces is true when the inner
    /// text had leading or trailing whitespace, e.g. " x ".
    /// </summary>
    private static Token Classify(int start, int end, string inner) {
        var trimmed = inner.Trim();
        var hadSpaces = trimmed.Length != inner.Length;

        if (trimmed.StartsWith("#if ", StringComparison.Ordinal))   return new Token(start, end, inner, TokenKind.IfOpen,   trimmed[4..].Trim(), hadSpaces);
        if (trimmed == "/if")                                       return new Token(start, end, inner, TokenKind.IfClose,  "", hadSpaces);
        if (trimmed.StartsWith("#each ", StringComparison.Ordinal)) return new Token(start, end, inner, TokenKind.EachOpen, trimmed[6..].Trim(), hadSpaces);
        if (trimmed == "/each")                                     return new Token(start, end, inner, TokenKind.EachClose,"", hadSpaces);

        // {{名字}}
        var name = trimmed;
        var pipe = trimmed.IndexOf('|');
        // For "{{amount | money}}" the name becomes "amount". Whatever follows the pipe survives
        // only in Raw.
        if (pipe >= 0) name = trimmed[..pipe].Trim();
        return new Token(start, end, inner, TokenKind.Variable, name, hadSpaces);
    }

    /// <summary>{{#if}}/{{#each}} 这类块控制(可以单独成行 = 段级块),而不是普通 {{字段}}。</summary>
    public static bool IsBlock(TokenKind kind) => kind != TokenKind.Variable;

    public static bool IsOpen(TokenKind kind)  => kind is TokenKind.IfOpen or TokenKind.EachOpen;
    public static bool IsClose(TokenKind kind) => kind is TokenKind.IfClose or TokenKind.EachClose;
}
