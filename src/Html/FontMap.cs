using System.Text;

namespace Dorroza.NorraTo.Html;

/// <summary>
/// The font mapping the converter uses, applied identically to every family the
/// document names: a CJK family resolves to the bundled Source Han / LXGW face followed
/// by its system equivalents; a Latin family to its metric-compatible twins; anything
/// else keeps its own name.
/// </summary>
internal static class FontMap
{
    private const string SerifCjk = "Source Han Serif SC";
    private const string SansCjk  = "Source Han Sans SC";
    private const string KaiCjk   = "LXGW WenKai";

    /// <summary>Normalized family (lowercased, cut at the first underscore) → ordered
    /// substitution candidates.</summary>
    private static readonly Dictionary<string, string[]> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["宋体"] = [SerifCjk, "SimSun", "Songti SC", "STSong", "serif"],
        ["simsun"] = [SerifCjk, "SimSun", "Songti SC", "STSong", "serif"],
        ["新宋体"] = [SerifCjk, "NSimSun", "SimSun", "Songti SC", "serif"],
        ["nsimsun"] = [SerifCjk, "NSimSun", "SimSun", "Songti SC", "serif"],
        ["华文中宋"] = [SerifCjk, "STZhongsong", "Songti SC", "serif"],
        ["仿宋"] = [SerifCjk, "FangSong", "STFangsong", "FangSong SC", "serif"],
        ["fangsong"] = [SerifCjk, "FangSong", "STFangsong", "FangSong SC", "serif"],
        ["黑体"] = [SansCjk, "SimHei", "Heiti SC", "STHeiti", "sans-serif"],
        ["simhei"] = [SansCjk, "SimHei", "Heiti SC", "STHeiti", "sans-serif"],
        ["微软雅黑"] = [SansCjk, "Microsoft YaHei", "PingFang SC", "Heiti SC", "sans-serif"],
        ["microsoft yahei"] = [SansCjk, "Microsoft YaHei", "PingFang SC", "Heiti SC", "sans-serif"],
        ["等线"] = [SansCjk, "DengXian", "PingFang SC", "sans-serif"],
        ["dengxian"] = [SansCjk, "DengXian", "PingFang SC", "sans-serif"],
        ["楷体"] = [KaiCjk, "KaiTi", "STKaiti", "Kaiti SC", "serif"],
        ["kaiti"] = [KaiCjk, "KaiTi", "STKaiti", "Kaiti SC", "serif"],
        ["calibri"] = ["Calibri", "Carlito", "Helvetica Neue", "sans-serif"],
        ["cambria"] = ["Cambria", "Caladea", "Georgia", "serif"],
        ["times new roman"] = ["Times New Roman", "Tinos", "Times", "serif"],
        ["arial"] = ["Arial", "Arimo", "Helvetica Neue", "sans-serif"],
    };

    private static string Normalize(string name)
    {
        // Lowercasing only matters for the split; the tables already compare case-insensitively.
        var n = name.Trim().ToLowerInvariant();
        var under = n.IndexOf('_');
        // A leading underscore (index 0) is kept, so a name like "_x" is not cut to an empty key;
        // "SimSun_GB2312" becomes "simsun".
        return under > 0 ? n[..under] : n;
    }

    /// <summary>Bundled face a family selects: "serif" (Source Han Serif SC), "sans"
    /// (Source Han Sans SC), "kai" (LXGW WenKai).</summary>
    private static readonly Dictionary<string, string> Bundle = new(StringComparer.OrdinalIgnoreCase)
    {
        ["宋体"] = "serif", ["simsun"] = "serif", ["新宋体"] = "serif", ["nsimsun"] = "serif",
        ["华文中宋"] = "serif", ["仿宋"] = "serif", ["fangsong"] = "serif",
        ["黑体"] = "sans", ["simhei"] = "sans", ["微软雅黑"] = "sans",
        ["microsoft yahei"] = "sans", ["等线"] = "sans", ["dengxian"] = "sans",
        ["楷体"] = "kai", ["kaiti"] = "kai",
    };

    /// <summary>
    /// Null or blank names yield null rather than a lookup, and unknown families also yield null.
    /// </summary>
    public static string? BundleFor(string name) =>
        string.IsNullOrWhiteSpace(name) ? null : Bundle.GetValueOrDefault(Normalize(name));

    private static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase)
    {
        "serif", "sans-serif", "monospace", "cursive", "fantasy", "system-ui"
    };

    /// <summary>Expand chain: the named family, then the table's substitution candidates
    /// for its normalized name.</summary>
    private static IEnumerable<string> Expand(string name)
    {
        var n = name.Trim();
        // The name as written always comes first, so an installed copy of the exact family wins
        // over any substitute.
        yield return n;
        if (Table.TryGetValue(Normalize(name), out var candidates))
        {
            foreach (var c in candidates) yield return c;
        }
    }

    /// <summary>Render the resolved stack: the ascii family's chain first, then the
    /// eastAsia family's, generic keywords last, deduplicated case-insensitively, non-generic
    /// names quoted.</summary>
    public static string FamilyStack(string? ascii, string? eastAsia)
    {
        var families = new List<string>();

        void Push(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            foreach (var c in Expand(name))
            {
                // Linear scan is fine for stacks of a dozen entries; the first occurrence keeps
                // its position, so ascii candidates outrank eastAsia ones.
                if (!families.Contains(c, StringComparer.OrdinalIgnoreCase)) families.Add(c);
            }
        }

        // Ascii goes first because CSS picks per glyph: Latin characters take the Latin face, and
        // CJK characters fall through to the eastAsia chain.
        Push(ascii);
        Push(eastAsia);

        // Both names blank gives an empty string, not an empty quoted list.
        if (families.Count == 0) return "";
        // Generic keywords go last, so CJK glyphs reach the eastAsia chain before a generic default.
        families = families.OrderBy(Generic.Contains).ToList();
        var sb = new StringBuilder();
        for (var i = 0; i < families.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(Quote(families[i]));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Generic keywords must stay unquoted; quoted, CSS would treat "serif" as a family literally
    /// named serif.
    /// </summary>
    private static string Quote(string family) => Generic.Contains(family) ? family : $"'{EscapeCssString(family)}'";

    /// <summary>Escape a value for a single-quoted CSS string: quotes, backslashes,
    /// markup-significant and control characters become CSS hex escapes.</summary>
    private static string EscapeCssString(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Escaping <, > and & as well keeps the value inert when the CSS sits inside an HTML
            // style element or attribute.
            if (ch is '\\' or '\'' or '"' or '<' or '>' or '&' || char.IsControl(ch))
                sb.Append('\\').Append(((int)ch).ToString("x")).Append(' ');
            else
                sb.Append(ch);
        }
        return sb.ToString();
    }
}
