using System.Text;
using System.Text.RegularExpressions;

namespace Dorroza.NorraTo.Xlsx;

// 公式引用的移位。行/列插入删除会把下面的格子往后顶，公式引用不跟着改的话，
// Excel 算出的值会不对。策略：指向被编辑表的引用按行/列挪动（$ 标记原样保留），
// 删除时落在被删区域里的引用记为 #REF!。指向其他表的引用不动。
public static class XlsxRef
{
    // 紧跟 '(' 的匹配是函数名（如 LOG10( 这类结尾像地址的东西），在 Shift 里排除，
    // 否则会把函数名也挪动。
    private static readonly Regex RefRe = new(@"(?<sheet>(?:'[^']*'|[A-Za-z_\u4e00-\u9fff][\w.\u4e00-\u9fff]*)!)?(?<col>\$?[A-Za-z]{1,3})(?<row>\$?[1-9][0-9]*)", RegexOptions.Compiled);

    public static string Shift(string formula, string formulaSheet, string editedSheet, string axis, int at, int delta)
    {
        string? startSheet = null; int startEnd = -1;
        return RefRe.Replace(formula, m =>
        {
            int idx = m.Index;
            // A match preceded by a letter, digit or '_' is part of a longer name, not a
            // reference, so it is left unchanged.
            if (idx > 0) { var pc = formula[idx - 1]; if (char.IsLetterOrDigit(pc) || pc == '_') return m.Value; }
            int after = m.Index + m.Length;
            if (after < formula.Length && formula[after] == '(') return m.Value;
            // A match inside a "text" literal (odd count of quotes before it) is text, not a reference.
            if (formula.Take(idx).Count(ch => ch == '"') % 2 == 1) return m.Value;
            string sheetPart = m.Groups["sheet"].Value;
            // An unqualified reference belongs to the sheet that holds the formula, except the end
            // of a range, which is on the sheet its start names; quotes are stripped before comparing.
            string sheetName = sheetPart.Length > 0 ? sheetPart[..^1].Trim('\'')
                : startSheet is not null && idx == startEnd + 1 && formula[startEnd] == ':' ? startSheet : formulaSheet;
            startSheet = sheetName; startEnd = after;
            if (!string.Equals(sheetName, editedSheet, StringComparison.OrdinalIgnoreCase))
                return m.Value;                                       // 跨表引用不动
            string colAbs = m.Groups["col"].Value;
            string rowStr = m.Groups["row"].Value;
            bool c = colAbs.StartsWith('$'), r = rowStr.StartsWith('$');
            int colNum = ColNum(colAbs.TrimStart('$')), row = int.Parse(rowStr.TrimStart('$'));
            // A reference inside the deleted span becomes #REF! as a whole, dropping any sheet
            // prefix.
            if (axis == "row") { int ni = ShiftIndex(row, at, delta); if (ni < 0) return "#REF!"; row = ni; }
            else { int ni = ShiftIndex(colNum, at, delta); if (ni < 0) return "#REF!"; colNum = ni; }
            return $"{sheetPart}{(c ? "$" : "")}{ColName(colNum)}{(r ? "$" : "")}{row}";
        });
    }

    // 插入（delta ≥ 0）时 at 及之后的序号后移；删除时落在被删区间里的返回 -1
    private static int ShiftIndex(int idx, int at, int delta)
    {
        if (delta >= 0) return idx < at ? idx : idx + delta;
        int removed = -delta;
        if (idx < at) return idx;
        // Example: deleting 2 at 5 maps 4→4, 5 and 6→-1, 7→5.
        if (idx < at + removed) return -1;
        return idx - removed;
    }

    public static int ColNum(string letters)
    {
        int n = 0;
        foreach (char ch in letters) n = n * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        return n;
    }

    public static string ColName(int col)
    {
        var sb = new StringBuilder();
        // Bijective base 26: 1→A, 26→Z, 27→AA, 703→AAA. A column of 0 or less gives "A".
        while (col > 0) { col--; sb.Insert(0, (char)('A' + col % 26)); col /= 26; }
        return sb.Length == 0 ? "A" : sb.ToString();
    }

    /// <summary>
    /// Unlike ParseAddr, this returns (col, row) order.
    /// </summary>
    public static (int col, int row) Parse(string a1)
    {
        int i = 0, col = 0;
        while (i < a1.Length && char.IsLetter(a1[i])) { col = col * 26 + (char.ToUpperInvariant(a1[i]) - 'A' + 1); i++; }
        int.TryParse(a1[i..], out int row);
        return (col, row);
    }
}
