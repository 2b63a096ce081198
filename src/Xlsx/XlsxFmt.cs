/*
 * Turns a cell's raw stored value into display text by reading a few features of its number format
 * code: date and time parts, percent, thousands grouping and decimal count. Display strips
 * bracketed and quoted sections before looking for date letters and '%', and takes the decimal
 * count from Decimals. Anything it cannot parse or classify comes back unchanged.
 */
using System.Globalization;

namespace Dorroza.NorraTo.Xlsx;

/// <summary>极简数字格式翻译。</summary>
public static class XlsxFmt
{
    /// <summary>numberFormat 代码 → 显示文本。已是 text/“@”/General/无法识别 → 原样。</summary>
    public static string Display(string raw, string code, bool isText)
    {
        if (isText || string.IsNullOrEmpty(code) || code == "@" || code.StartsWith("General", StringComparison.OrdinalIgnoreCase))
            return raw;
        if (!double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out double v))
            return raw;
        // Colour and locale sections such as [Red] or [$-409], and quoted text, name no date part;
        // elapsed-time sections such as [h] stay.
        string fc = System.Text.RegularExpressions.Regex.Replace(code, @"\[(?![hms]+\])[^\]]*\]|""[^""]*""", "").ToLowerInvariant();
        bool hasDate = fc.Contains('y') || fc.Contains('d');
        bool hasTime = fc.Contains('h');
        // Any '%' sends the value to percent formatting, even when date letters appear in the
        // code.
        if ((hasDate || hasTime) && !fc.Contains('%'))
        {
            // Excel 日期序列 1899-12-30 起算
            try
            {
                // Values outside DateTime's range make AddDays throw, and the raw text is returned
                // instead.
                var dt = new DateTime(1899, 12, 30).AddDays(v);
                if (hasDate && hasTime) return dt.ToString("yyyy-MM-dd HH:mm");
                if (hasDate) return dt.ToString("yyyy-MM-dd");
                return dt.ToString("HH:mm:ss");
            }
            catch { return raw; }
        }
        int decs = Decimals(code);
        if (fc.Contains('%'))
            return (v * 100).ToString("F" + decs, CultureInfo.InvariantCulture) + "%";
        if (code.Contains("#,#"))
            return v.ToString("#,##0" + (decs > 0 ? "." + new string('0', decs) : ""), CultureInfo.InvariantCulture);
        if (decs > 0)
            return v.ToString("F" + decs, CultureInfo.InvariantCulture);
        return raw;
    }

    private static int Decimals(string code)
    {
        // Counts the '0' and '#' characters right after the first '.': "#,##0.00" gives 2, and "0"
        // gives 0.
        int i = code.IndexOf('.'); if (i < 0) return 0;
        int n = 0; i++;
        while (i < code.Length && (code[i] == '#' || code[i] == '0')) { n++; i++; }
        return n;
    }
}
