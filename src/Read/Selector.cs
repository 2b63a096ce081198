/*
 * Turns selector text into a Selector and tests document nodes against it. Parse first decides
 * between a path/id form and a chain: the chain text is cut at top-level '>' and each piece
 * becomes a Compound. A Compound's regexes pull out the type, the attribute conditions and the
 * pseudo filters. MatchesNode runs only the last compound, which checks type, then every AttrCond,
 * then every pseudo, and stops at the first failure. SplitList separately cuts a comma list into
 * selector strings for Parse.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Dorroza.NorraTo.Model;

namespace Dorroza.NorraTo.Read;

/// <summary>CSS-like selector over document nodes. A selector starting with
/// `/`, `#` or `dp_` is a path/id selector; otherwise it is a `>`-separated
/// chain of compounds, each holding a type, [attr op val] conditions and
/// :pseudo filters. Only the last compound is matched against a node.</summary>
public sealed class Selector
{
    public bool IsPath { get; }
    public string Raw { get; }
    public IReadOnlyList<Compound> Chain { get; }

    Selector(string raw, bool isPath, List<Compound> chain)
    { Raw = raw; IsPath = isPath; Chain = chain; }

    /// <summary>
    /// Splits only on commas outside [...] and "...", so `p[text="a,b"], r` gives `p[text="a,b"]`
    /// and `r`; quote and bracket characters are kept in the parts.
    /// </summary>
    public static List<string> SplitList(string raw)
    {
        var parts = new List<string>();
        var sb = new System.Text.StringBuilder();
        int depth = 0;
        bool inStr = false;
        foreach (var c in raw)
        {
            if (c == '"') inStr = !inStr;
            else if (!inStr && c == '[') depth++;
            else if (!inStr && c == ']') depth--;
            else if (!inStr && depth == 0 && c == ',')
            {
                parts.Add(sb.ToString().Trim());
                sb.Clear();
                continue;
            }
            sb.Append(c);
        }
        // The text after the last comma is added here; parts that are blank after Trim are then
        // dropped, so "a,,b" yields two parts.
        parts.Add(sb.ToString().Trim());
        return parts.Where(p => p.Length > 0).ToList();
    }

    public static Selector Parse(string raw)
    {
        raw = raw.Trim();
        // Path/id selectors get an empty chain, so MatchesNode is always false for them.
        if (raw.StartsWith('/') || raw.StartsWith('#') || raw.StartsWith("dp_", StringComparison.Ordinal))
            return new(raw, true, new());
        var chain = SplitChain(raw)
            .Select(Compound.Parse)
            .ToList();
        return new(raw, false, chain);
    }

    /// <summary>
    /// Uses the same bracket and quote tracking as SplitList, so `table &gt; p[size&gt;12]` splits
    /// into "table" and "p[size&gt;12]" and the '&gt;' inside the condition is kept.
    /// </summary>
    static List<string> SplitChain(string raw)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        bool inStr = false;
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (c == '"') inStr = !inStr;
            else if (!inStr && c == '[') depth++;
            else if (!inStr && c == ']') depth--;
            else if (!inStr && depth == 0 && c == '>')
            { parts.Add(raw[start..i].Trim()); start = i + 1; }
        }
        parts.Add(raw[start..].Trim());
        return parts.Where(p => p.Length > 0).ToList();
    }

    public bool MatchesNode(DocNode node)
    {
        if (Chain.Count == 0) return false; // path/id selectors never match element list
        // Earlier compounds in the chain are parsed but not checked here.
        return Chain[^1].Matches(node);
    }

    public sealed class Compound
    {
        /// <summary>
        /// Two-character operators come first in the alternation, so "&gt;=" is not read as "&gt;"
        /// followed by "=". The value runs up to the first ']'.
        /// </summary>
        static readonly Regex AttrRe = new(@"\[([a-zA-Z.]+)\s*(>=|<=|!=|\^=|\*=|~=|=|>|<)\s*([^\]]+)\]",
            RegexOptions.Compiled);
        /// <summary>
        /// An argument is captured only in the ("...") form; a bare :name leaves group 2 empty.
        /// </summary>
        static readonly Regex PseudoRe = new(@":([a-zA-Z-]+)(?:\(""([^""]*)""\))?",
            RegexOptions.Compiled);

        public string? Type { get; private init; }
        public List<AttrCond> Attrs { get; private init; } = new();
        public List<string> Pseudos { get; private init; } = new();
        public string? ContainsArg { get; private init; }

        public static Compound Parse(string s)
        {
            var attrs = new List<AttrCond>();
            foreach (Match m in AttrRe.Matches(s))
                attrs.Add(new(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value.Trim().Trim('"')));
            var pseudos = new List<string>();
            string? arg = null;
            foreach (Match m in PseudoRe.Matches(s))
            {
                var name = m.Groups[1].Value;
                pseudos.Add(name);
                // With several :contains filters, the last argument is the one kept.
                if (name == "contains") arg = m.Groups[2].Value;
            }
            // The type is the run of letters at the very start, e.g. "p[style=Title]" gives "p"
            // and then "paragraph"; a selector starting with '[' or ':' has a null type, which
            // matches any node type.
            var typeMatch = Regex.Match(s, "^([a-zA-Z]+)");
            string? type = typeMatch.Success ? NormalizeType(typeMatch.Groups[1].Value) : null;
            return new() { Type = type, Attrs = attrs, Pseudos = pseudos, ContainsArg = arg };
        }

        public bool Matches(DocNode node)
        {
            if (Type is not null && !TypeMatches(Type, node.Type)) return false;
            foreach (var a in Attrs) if (!a.Matches(node)) return false;
            foreach (var p in Pseudos)
            {
                switch (p)
                {
                    case "contains":
                        // A bare :contains leaves an empty argument, which passes for any node
                        // whose text is not null; a null Text always fails.
                        if (ContainsArg is not null &&
                            node.Text?.Contains(ContainsArg, StringComparison.OrdinalIgnoreCase) is not true)
                            return false;
                        break;
                    case "empty":
                        // Passes for text that is null, empty or whitespace only.
                        if (!string.IsNullOrWhiteSpace(node.Text)) return false;
                        break;
                    case "no-alt":
                        // Fails only when Format holds a non-empty string under "alt".
                        if (node.Format is { } f && f.GetValueOrDefault("alt") is string s && s.Length > 0)
                            return false;
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Short aliases map to canonical names; any other name is only lowercased.
        /// </summary>
        static string NormalizeType(string t) => t.ToLowerInvariant() switch
        {
            "p" => "paragraph",
            "r" => "run",
            "tbl" => "table",
            "image" => "picture",
            _ => t.ToLowerInvariant(),
        };

        /// <summary>
        /// want is already lowercase from NormalizeType; only nodeType needs lowercasing.
        /// </summary>
        static bool TypeMatches(string want, string nodeType) =>
            // 'heading' matches both heading and plain paragraph nodes.
            (want, nodeType.ToLowerInvariant()) switch
            {
                ("heading", var t) => t == "heading" || t == "paragraph",
                (var w, var t) => w == t,
            };
    }

    public sealed record AttrCond(string Key, string Op, string Val)
    {
        public bool Matches(DocNode node)
        {
            var actual = ReadAttr(node, Key);
            // A missing attribute satisfies only "!=".
            if (actual is null) return Op == "!=";
            if (Op is ">=" or "<=" or ">" or "<")
            {
                // Each side is reduced to its first number, e.g. actual "12pt" with [size>10]
                // gives 12 > 10; if either side has no number, the test is false.
                var a = ParseNum(actual.ToString() ?? "");
                var b = ParseNum(Val);
                if (a is null || b is null) return false;
                return Op switch
                {
                    ">=" => a >= b,
                    "<=" => a <= b,
                    ">" => a > b,
                    "<" => a < b,
                    _ => false
                };
            }
            // String operators ignore case; "~=" behaves the same as "*=".
            var s = actual.ToString() ?? "";
            return Op switch
            {
                "=" => s.Equals(Val, StringComparison.OrdinalIgnoreCase),
                "!=" => !s.Equals(Val, StringComparison.OrdinalIgnoreCase),
                "^=" => s.StartsWith(Val, StringComparison.OrdinalIgnoreCase),
                "*=" or "~=" => s.Contains(Val, StringComparison.OrdinalIgnoreCase),
                _ => false,
            };
        }

        /// <summary>
        /// Three keys read node properties; any other key is looked up in Format, and a null Format
        /// gives null.
        /// </summary>
        static object? ReadAttr(DocNode n, string key) => key switch
        {
            "style" => n.Style,
            "text" => n.Text,
            "type" => n.Type,
            _ => n.Format?.GetValueOrDefault(key),
        };

        static double? ParseNum(string s)
        {
            // Takes the first signed decimal substring, e.g. "-3.5cm" gives -3.5; exponents are
            // not read.
            var m = Regex.Match(s, @"-?\d+(\.\d+)?");
            return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
        }
    }
}
