using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Read;

namespace Dorroza.NorraTo.Html;

/// <summary>Tracks numbered-list counters so HtmlRenderer can emit literal "1."/"2."/"a." markers.
/// Mirrors StyleResolver.ComputeNumbering's stateful behavior but exposes a per-paragraph Next.
/// Also exposes <see cref="Info"/> for callers (e.g. HtmlRenderer) that only need to know whether a
/// paragraph sits inside a list and what its level is, without consuming a counter value.</summary>
public sealed class NumberingCounter
{
    private readonly Numbering? _numbering;
    private readonly StyleResolver _resolver;
    private readonly Dictionary<int, int> _numIdToAbs = new();              // numId -> abstractNumId
    private readonly Dictionary<(int numId, int level), int> _counts = new(); // running counts

    public NumberingCounter(WordprocessingDocument doc, StyleResolver resolver)
    {
        // This is null when the document has no numbering part, and then Info and Next always
        // return null.
        _numbering = doc.MainDocumentPart?.NumberingDefinitionsPart?.Numbering;
        _resolver = resolver;
    }

    /// <summary>Returns numbering metadata for a paragraph if it has numbering, otherwise null.
    /// Tuple: (ordered, levelIndex, numId). Does NOT advance counters.</summary>
    public (bool ordered, int level, int numId)? Info(Paragraph para)
    {
        if (_numbering == null) return null;
        var numProps = _resolver.EffectiveNumberingProperties(para);
        // A numId of 0 means the paragraph has no list, even when a style supplies numbering.
        if (numProps?.NumberingId?.Val?.Value is not int id || id == 0) return null;
        var ilvl = numProps.NumberingLevelReference?.Val?.Value ?? 0;

        var abs = AbstractId(id);
        var level = abs != null
            ? (FindAbstract(abs.Value)?.Elements<Level>().FirstOrDefault(l => (l.LevelIndex?.Value ?? 0) == ilvl))
            : null;
        if (level == null) return null;
        var fmt = level.NumberingFormat?.Val?.Value;
        // Format None is grouped with Bullet here, matching how Format renders both through
        // VisibleBullet.
        var ordered = fmt != NumberFormatValues.Bullet && fmt != NumberFormatValues.None;
        return (ordered, ilvl, id);
    }

    /// <summary>Advance counter and return the rendered marker text, or null if paragraph has no numbering.</summary>
    public string? Next(Paragraph para)
    {
        if (_numbering == null) return null;
        var numProps = _resolver.EffectiveNumberingProperties(para);
        if (numProps?.NumberingId?.Val?.Value is not int numId || numId == 0) return null;
        var ilvl = numProps.NumberingLevelReference?.Val?.Value ?? 0;

        var abs = AbstractId(numId);
        if (abs == null) return null;
        var node = FindAbstract(abs.Value);
        var level = node?.Elements<Level>().FirstOrDefault(l => (l.LevelIndex?.Value ?? 0) == ilvl);
        if (level == null) return null;

        var key = (numId, ilvl);
        // The first paragraph at a level starts at that level's start value (default 1), and each
        // later one adds one. Deeper levels are removed just below, so they restart from their own
        // start value when this level advances.
        if (_counts.TryGetValue(key, out var c)) _counts[key] = c + 1;
        else _counts[key] = level.StartNumberingValue?.Val?.Value ?? 1;

        // Reset deeper levels
        foreach (var k in _counts.Keys.Where(k => k.numId == numId && k.level > ilvl).ToList())
            _counts.Remove(k);

        // The non-null assertion holds because a level was found inside node above.
        return Format(node!, numId, ilvl) + " ";
    }

    private int? AbstractId(int numId)
    {
        // Only successful lookups are cached, so a numId without a mapping is searched again on
        // every call.
        if (_numIdToAbs.TryGetValue(numId, out var cached)) return cached;
        var num = _numbering!.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId);
        var absId = num?.AbstractNumId?.Val?.Value;
        if (absId == null) return null;
        _numIdToAbs[numId] = absId.Value;
        return absId.Value;
    }

    /// <summary>
    /// The result is not cached, so the abstract definitions are scanned on each call.
    /// </summary>
    private AbstractNum? FindAbstract(int absId) =>
        _numbering!.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == absId);

    private static readonly string[] Digits = { "零","一","二","三","四","五","六","七","八","九" };

    private string Format(AbstractNum abs, int numId, int ilvl)
    {
        var level = abs.Elements<Level>().FirstOrDefault(l => (l.LevelIndex?.Value ?? 0) == ilvl);
        var fmt = level?.NumberingFormat?.Val?.Value ?? NumberFormatValues.Decimal;
        if (fmt == NumberFormatValues.Bullet || fmt == NumberFormatValues.None)
            return VisibleBullet(level?.LevelText?.Val?.Value);
        var lvlText = level?.LevelText?.Val?.Value ?? "%1."; // WML is 1-based (%1..%9)
        // Fills the placeholder for every level up to this one, each in that level's own format.
        // For example, "%1.%2." with counts 3 and 2 in decimal gives "3.2.". A level with no count
        // yet shows 1.
        for (var n = 1; n <= ilvl + 1; n++)
        {
            var def = abs.Elements<Level>().FirstOrDefault(l => (l.LevelIndex?.Value ?? 0) == n - 1);
            var f = def?.NumberingFormat?.Val?.Value ?? NumberFormatValues.Decimal;
            // A parent level that has not been counted yet is shown as 1.
            var count = _counts.GetValueOrDefault((numId, n - 1), 1);
            lvlText = lvlText.Replace($"%{n}", FormatNumber(count, f));
        }
        return lvlText;
    }

    // Word stores bullet glyphs in the Wingdings / Symbol font (Private Use Area) which cannot
    // render in HTML anywhere. Map a common subset to Unicode bullet shapes.
    private static string VisibleBullet(string? lvlText)
    {
        // A level text containing a '%' placeholder is not treated as a glyph, so it gets the
        // default bullet.
        if (string.IsNullOrWhiteSpace(lvlText) || lvlText.Contains('%'))
            return "•";
        var mapped = new string(lvlText.Select(MapBulletGlyph).ToArray());
        // This falls back to the default bullet when the mapped text is blank.
        return string.IsNullOrWhiteSpace(mapped) ? "•" : mapped;
    }

    private static char MapBulletGlyph(char ch)
    {
        // strip the Wingdings/Symbol PUA offset so we land on the printable codepoint
        var code = ch >= '\uF000' && ch <= '\uF0FF' ? (char)(ch & 0xFF) : ch;
        // The mask maps a private-use char such as U+F06C to 'l'. Any other private-use char falls
        // back to the plain bullet, and ordinary characters pass through unchanged.
        return code switch
        {
            'l' => '●', // round black (Wingdings l)
            'n' or '\u00A7' => '■', // square black (Wingdings n, 0xA7)
            'o' or '\u00A8' => '○', // round white (Wingdings o, 0xA8)
            'u' => '◆', // diamond (Symbol u)
            '\u00B7' => '•', // middle dot
            _ when ch >= '\uF000' && ch <= '\uF0FF' => '•', // unknown symbol-font bullet → safe default
            _ => ch,
        };
    }

    private static string FormatNumber(int n, NumberFormatValues fmt)
    {
        if (fmt == NumberFormatValues.ChineseCounting || fmt == NumberFormatValues.ChineseCountingThousand || fmt == NumberFormatValues.IdeographTraditional) return ChineseCounting(n);
        // Circled digits exist only for 1..20, so 3 becomes U+2462 and 21 becomes "21".
        if (fmt == NumberFormatValues.DecimalEnclosedCircle) return n is >= 1 and <= 20 ? ((char)(0x2460 + n - 1)).ToString() : n.ToString();
        // Letters wrap after 26, so 27 gives "A" again, not "AA".
        if (fmt == NumberFormatValues.UpperLetter) return ((char)('A' + ((n - 1) % 26))).ToString();
        if (fmt == NumberFormatValues.LowerLetter) return ((char)('a' + ((n - 1) % 26))).ToString();
        if (fmt == NumberFormatValues.UpperRoman) return Roman(n);
        if (fmt == NumberFormatValues.LowerRoman) return Roman(n).ToLowerInvariant();
        return n.ToString();
    }

    private static string ChineseCounting(int n)
    {
        if (n <= 0) return n.ToString();
        if (n < 10) return Digits[n];
        // 10 gives "十" and 15 gives "十五". The leading 一 is omitted in this range.
        if (n < 20) return "十" + (n % 10 == 0 ? "" : Digits[n % 10]);
        // 23 gives "二十三" and 40 gives "四十". Values of 100 and above fall back to plain digits.
        if (n < 100) return Digits[n / 10] + "十" + (n % 10 == 0 ? "" : Digits[n % 10]);
        return n.ToString();
    }

    private static string Roman(int n)
    {
        // Values outside 1..3999 fall back to plain digits.
        if (n <= 0 || n > 3999) return n.ToString();
        int[] vals = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        string[] syms = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
        var sb = new System.Text.StringBuilder();
        // Largest values are consumed first, so 1994 becomes M, CM, XC, IV, giving "MCMXCIV".
        for (int i = 0; i < vals.Length; i++)
            while (n >= vals[i]) { sb.Append(syms[i]); n -= vals[i]; }
        return sb.ToString();
    }
}
