/*
 * Converts between A1-style cell addresses and 1-based row and column numbers, and splits a sheet
 * prefix off an address.
 */
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.Xlsx;

public static class XlsxAddr
{
    /// <summary>A1 → (row, col)，1-based。</summary>
    public static (int Row, int Col) Parse(string a)
    {
        if (string.IsNullOrEmpty(a) || a.Length > 10)
            throw new RpcException(RpcErrorCodes.InvalidParams, "无效单元格地址：" + a);
        int i = 0;
        int col = 0;
        // Letters are read as bijective base 26, so "AB" gives 1*26+2 = 28; the loop stops once
        // the value passes the column limit, so long letter runs cannot overflow.
        while (i < a.Length && char.IsAsciiLetter(a[i]))
        {
            col = col * 26 + (char.ToUpperInvariant(a[i]) - 'A' + 1);
            i++;
            if (col > 16384)
            {
                break;
            }
        }

        // The digit check rejects the signs and spaces that int.TryParse would accept, and a range
        // such as "A1:B2" also fails here.
        if (col < 1 || col > 16384 || i == a.Length || !a[i..].All(char.IsAsciiDigit) || !int.TryParse(a[i..], out int row) || row is < 1 or > 1048576)
        {
            throw new RpcException(RpcErrorCodes.InvalidParams, "需要 A1 到 XFD1048576 内的单个单元格地址（不支持范围）：" + a);
        }

        return (row, col);
    }

    public static int ColOf(string addr) => Parse(addr).Col;

    public static string ColName(int col)
    {
        string s = "";
        while (col > 0)
        {
            // Decrementing first maps 1..26 to A..Z: 28 yields B, then 1 yields A, giving "AB".
            col--;
            s = ((char)('A' + col % 26)) + s;
            col /= 26;
        }

        return s.Length == 0 ? "A" : s;
    }

    /// <summary>拆出跨表引用：("Sheet2", "B3")；无前缀返回 (null, addr)。</summary>
    public static (string? Sheet, string Cell) Split(string addr)
    {
        int i = addr.IndexOf('!');
        // Splits at the first '!': "Sheet2!B3" gives ("Sheet2", "B3").
        return i < 0 ? (null, addr) : (addr[..i], addr[(i + 1)..]);
    }
}
