/*
 * Evaluates a subset of Excel formulas by recursive descent straight over the formula text, with
 * no separate token list. Eval resets the shared text _s and cursor _i. Each parse level then
 * calls the next tighter one: comparison, '&', '+'/'-', '*'/'/', '^', unary signs, and finally
 * primaries such as numbers, strings, references and calls. Values travel as object: double, bool,
 * string, or a RangeRef that only functions expand. Cell values come from the caller's resolve
 * callback, and anything unsupported throws NotEvalException.
 */
namespace Dorroza.NorraTo.Xlsx;

/// <summary>公式无法求值时抛出。</summary>
public sealed class NotEvalException : Exception
{
    public NotEvalException(string m) : base(m) { }
}

/// <summary>最小 Excel 公式求值器（覆盖常用子集，递归下降，无外库）。</summary>
public sealed class XlsxFormula
{
    /// <summary>
    /// Given a reference with '$' removed, possibly sheet-prefixed, returns its value; null counts
    /// as 0 in a bare reference and is skipped inside a range.
    /// </summary>
    private readonly Func<string, object?> _resolve;
    /// <summary>
    /// Read position in _s; every Match and Parse method advances it, so parse calls must follow
    /// formula order.
    /// </summary>
    private int _i;
    private string _s = "";

    public XlsxFormula(Func<string, object?> resolve) => _resolve = resolve;

    public object Eval(string formula)
    {
        _s = formula.TrimStart('='); _i = 0;
        var v = ParseExpr(); SkipWs();
        // Text left after a full expression, as in "1 2", fails instead of being ignored.
        if (_i < _s.Length) throw new NotEvalException("公式残留：" + _s[_i..]);
        return v;
    }

    private object ParseExpr()
    {
        var l = ParseConcat(); SkipWs();
        // Two-character operators are tried first so "<=" is not taken as "<". Only one comparison
        // is parsed, so in "1<2<3" the "<3" is left over and Eval rejects it.
        foreach (var op in new[] { ("<=", 2), (">=", 2), ("<>", 2), ("=", 1), ("<", 1), (">", 1) })
        {
            if (Match(op.Item1))
            {
                var r = ParseConcat();
                return Compare(op.Item1, l, r);
            }
        }
        return l;
    }

    private object ParseConcat()
    {
        var l = ParseAdd();
        while (true)
        {
            SkipWs();
            if (!Match("&")) break;
            l = ToStr(l) + ToStr(ParseAdd());
        }
        return l;
    }

    private object ParseAdd()
    {
        var l = ParseMul();
        while (true)
        {
            SkipWs();
            // Num turns non-numeric text into 0, so "a"+1 gives 1.
            if (Match("+")) { l = Num(l) + Num(ParseMul()); continue; }
            if (Match("-")) { l = Num(l) - Num(ParseMul()); continue; }
            break;
        }
        return l;
    }

    private object ParseMul()
    {
        var l = ParsePow();
        while (true)
        {
            SkipWs();
            if (Match("*")) { l = Num(l) * Num(ParsePow()); continue; }
            if (Match("/")) { var d = Num(ParsePow()); if (d == 0) throw new NotEvalException("除零"); l = Num(l) / d; continue; }
            break;
        }
        return l;
    }

    private object ParsePow()
    {
        var l = ParseUnary(); SkipWs();
        // '^' binds left to right, as in Excel: 2^3^2 is 8^2 = 64.
        while (Match("^")) l = Math.Pow(Num(l), Num(ParseUnary()));
        return l;
    }

    private object ParseUnary()
    {
        SkipWs();
        // The sign is applied below '^', so -2^2 is (-2)^2 = 4.
        if (Match("-")) return -Num(ParseUnary());
        if (Match("+")) return ParseUnary();
        return ParsePrimary();
    }

    private object ParsePrimary()
    {
        SkipWs();
        if (Match("(")) { var v = ParseExpr(); SkipWs(); Expect(")"); return v; }
        if (Peek() == '"') return ParseString();
        if (char.IsDigit(Peek()) || Peek() == '.') return ParseNumber();
        var name = ParseIdent();
        SkipWs();
        // Peek skips spaces, so "SUM (A1)" is still a call; upper-casing the name makes function
        // names case-insensitive.
        if (Peek() == '(') return CallFunc(name.ToUpperInvariant());
        if (name.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
        // 区域或单元格引用
        SkipWs();
        if (Match(":"))
        {
            var second = ParseIdent();
            // Only Flatten and COUNTA expand a RangeRef; in arithmetic it counts as 0.
            return new RangeRef(name, second);
        }
        return _resolve(name) ?? 0d;
    }

    private object CallFunc(string name)
    {
        Expect("(");
        var args = new List<object>();
        SkipWs();
        if (Peek() != ')')
        {
            // Each argument is a full expression, so IF(A1>0,1,2) works; all arguments are
            // evaluated before Apply runs.
            do { args.Add(ParseExpr()); SkipWs(); } while (Match(","));
        }
        Expect(")");
        return Apply(name, args);
    }

    private IEnumerable<double> Flatten(IEnumerable<object> args)
    {
        foreach (var a in args)
        {
            // Range cells are resolved one by one and kept only when numeric. A direct argument is
            // kept only if it is a double or numeric text, so TRUE is skipped.
            if (a is RangeRef rr)
                foreach (var addr in rr.Expand())
                {
                    var v = _resolve(addr);
                    if (v is not null && IsNum(v)) yield return Num(v);
                }
            else if (IsNum(a)) yield return Num(a);
        }
    }

    private object Apply(string name, List<object> a)
    {
        switch (name)
        {
            case "SUM": return Flatten(a).Sum();
            case "AVERAGE":
                var nums = Flatten(a).ToList();
                if (nums.Count == 0) throw new NotEvalException("AVERAGE 空");
                return nums.Average();
            case "COUNT": return (double)Flatten(a).Count();
            case "COUNTA":
                // Range cells count unless they are null or empty text; any non-range argument
                // counts as 1.
                return (double)a.Sum(x =>
                {
                    if (x is RangeRef rr)
                        return rr.Expand().Count(ad => { var v = _resolve(ad); return v is not null && !(v as string == ""); });
                    return 1;
                });
            case "MAX": { var m = Flatten(a).ToList(); return m.Count > 0 ? m.Max() : 0d; }
            case "MIN": { var m = Flatten(a).ToList(); return m.Count > 0 ? m.Min() : 0d; }
            case "PRODUCT": return Flatten(a).Aggregate(1d, (x, y) => x * y);
            // AwayFromZero makes ROUND(2.5,0) equal 3; the digit count is truncated to int.
            case "ROUND": return Math.Round(Num(a[0]), (int)Num(a[1]), MidpointRounding.AwayFromZero);
            // Scales by 10^n, takes the ceiling and scales back: ROUNDUP(1.21,1) goes 12.1 → 13 →
            // 1.3. Since Ceiling moves toward positive infinity, -1.21 gives -1.2.
            case "ROUNDUP": return Math.Ceiling(Num(a[0]) * Math.Pow(10, Num(a[1]))) / Math.Pow(10, Num(a[1]));
            case "ROUNDDOWN": return Math.Floor(Num(a[0]) * Math.Pow(10, Num(a[1]))) / Math.Pow(10, Num(a[1]));
            case "ABS": return Math.Abs(Num(a[0]));
            case "INT": return Math.Floor(Num(a[0]));
            case "SQRT": return Math.Sqrt(Num(a[0]));
            case "MOD": return Num(a[0]) % Num(a[1]);
            case "POWER": return Math.Pow(Num(a[0]), Num(a[1]));
            // Both branches were already evaluated in CallFunc, so IF(TRUE,1,1/0) still throws; a
            // missing else branch gives false.
            case "IF": return Bool(a[0]) ? a[1] : (a.Count > 2 ? a[2] : false);
            case "AND": return a.All(Bool);
            case "OR": return a.Any(Bool);
            case "NOT": return !Bool(a[0]);
            case "LEN": return (double)ToStr(a[0]).Length;
            // The count defaults to 1 and is capped at the length: LEFT("abc",5) is "abc".
            case "LEFT": return ToStr(a[0])[..Math.Min((int)Num(a.ElementAtOrDefault(1) ?? 1d), ToStr(a[0]).Length)];
            case "RIGHT": { var s = ToStr(a[0]); var n = Math.Min((int)Num(a.ElementAtOrDefault(1) ?? 1d), s.Length); return s[^n..]; }
            case "UPPER": return ToStr(a[0]).ToUpperInvariant();
            case "LOWER": return ToStr(a[0]).ToLowerInvariant();
            case "TRIM": return ToStr(a[0]).Trim();
            case "CONCAT":
            case "CONCATENATE": return string.Concat(a.Select(ToStr));
            default: throw new NotEvalException("不支持的函数 " + name);
        }
    }

    // --- 词法工具 ---
    private void SkipWs() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }
    /// <summary>
    /// Returns '\0' at the end so character tests fail without separate bounds checks.
    /// </summary>
    private char Peek() { SkipWs(); return _i < _s.Length ? _s[_i] : '\0'; }
    private bool Match(string t) { SkipWs(); if (_s.AsSpan(_i).StartsWith(t.AsSpan())) { _i += t.Length; return true; } return false; }
    private void Expect(string t) { if (!Match(t)) throw new NotEvalException("缺 '" + t + "'"); }

    private double ParseNumber()
    {
        // Digits, dots and 'E' are gathered and then handed to double.Parse: "1.5E3" gives 1500.
        int s0 = _i;
        while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.' || _s[_i] == 'E' || _s[_i] == 'e')) _i++;
        // Invariant parsing, as in XlsxFmt. A sign after 'E' is not consumed.
        return double.Parse(_s[s0.._i], System.Globalization.CultureInfo.InvariantCulture);
    }

    private string ParseString()
    {
        // "..." 内 "" 为转义
        _i++;
        var sb = new System.Text.StringBuilder();
        while (_i < _s.Length)
        {
            if (_s[_i] == '"')
            {
                // A doubled quote adds one quote, so "a""b" yields a"b; a missing closing quote
                // simply ends the string at the end of the formula.
                if (_i + 1 < _s.Length && _s[_i + 1] == '"') { sb.Append('"'); _i += 2; continue; }
                _i++; break;
            }
            sb.Append(_s[_i++]);
        }
        return sb.ToString();
    }

    private string ParseIdent()
    {
        // 字母数字 + $ . ! _（可带工作表前缀，如 Sheet1!A1）
        SkipWs();
        int s0 = _i;
        while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '$' || _s[_i] == '.' || _s[_i] == '!' || _s[_i] == '_'))
            _i++;
        if (_i == s0) throw new NotEvalException("意外字符 " + Peek());
        return _s[s0.._i].Replace("$", "");
    }

    private static bool IsNum(object v) => v is double || v is string s && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);
    private static double Num(object v) => v switch
    {
        double d => d,
        bool b => b ? 1 : 0,
        string s when double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
        _ => 0
    };

    /// <summary>
    /// Text is true unless it is empty or "0", so the text "FALSE" is true.
    /// </summary>
    private static bool Bool(object v) => v switch { bool b => b, double d => d != 0, string s => s.Length > 0 && s != "0", _ => false };
    /// <summary>
    /// Prints up to six decimals with trailing zeros dropped: 2.0 gives "2", and 1/3 gives
    /// "0.333333".
    /// </summary>
    private static string ToStr(object v) => v switch { double d => d.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture), bool b => b ? "TRUE" : "FALSE", _ => v?.ToString() ?? "" };

    private static object Compare(string op, object l, object r)
    {
        // Numeric order applies only when both sides are numeric; otherwise the text comparison
        // ignores case. So "abc"="ABC" is TRUE, and 10 against "x" compares "10" with "x".
        int cmp = IsNum(l) && IsNum(r)
            ? Num(l).CompareTo(Num(r))
            : string.Compare(ToStr(l), ToStr(r), StringComparison.OrdinalIgnoreCase);
        return op switch
        {
            "=" => cmp == 0,
            "<>" => cmp != 0,
            "<" => cmp < 0,
            ">" => cmp > 0,
            "<=" => cmp <= 0,
            ">=" => cmp >= 0,
            _ => false
        };
    }

    private sealed class RangeRef
    {
        private readonly string _a, _b;
        public RangeRef(string a, string b) { _a = a; _b = b; }

        public IEnumerable<string> Expand()
        {
            // Only the first endpoint's sheet part prefixes every address. Min/Max make B2:A1
            // cover the same cells as A1:B2, listed row by row.
            var (sa, a) = XlsxAddr.Split(_a);
            var (_, b) = XlsxAddr.Split(_b);
            var (r1, c1) = XlsxAddr.Parse(a);
            var (r2, c2) = XlsxAddr.Parse(b);
            for (int r = Math.Min(r1, r2); r <= Math.Max(r1, r2); r++)
                for (int c = Math.Min(c1, c2); c <= Math.Max(c1, c2); c++)
                    yield return (sa is null ? "" : sa + "!") + XlsxAddr.ColName(c) + r;
        }
    }
}
