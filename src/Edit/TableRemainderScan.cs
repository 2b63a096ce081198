/*
 * Scans a Word body for placeholder text without changing it. Each table reached by a body path
 * has its direct cell texts matched against the placeholder pattern, and it is reported when it
 * has hits or looks unfilled. Paragraphs outside every table are matched separately as stray hits.
 * The caller's pathOf names each table, and that name is compared with currentPath to flag the
 * current table.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Edit;

/// <summary>
/// 全文“剩余项”扫描——只读，不改动任何一行。
///
/// 找出还留着占位符（【…】、待核实、待补充、未获取、待目标公司提供）的地方：
///   tables —— 含占位符或看起来一行都没填过的表（最多 12 张，超出部分只计数）；
///   stray  —— 表格之外的段落命中（只给前 5 条样例）。
/// </summary>
public static class TableRemainderScan
{
    private const int TableLimit = 12;
    private const int SampleLimit = 5;

    private static readonly Regex Placeholder = new(
        @"【[^】]*】|待核实|待补充|未获取|待目标公司提供",
        RegexOptions.Compiled);

    /// <summary>
    /// Whether a /body/tbl[..]/tr[..]/tc[..] path reaches the table: a table inside a content
    /// control or another non-cell wrapper has none.
    /// </summary>
    public static bool HasBodyPath(Table table) =>
        table.Ancestors().TakeWhile(a => a is not Body).All(a => a is Table or TableRow or TableCell);

    /// <returns>(总命中数, 表外命中数, 表外命中样例, 有剩余项或未填写的表, 超额截断数)</returns>
    public static object Scan(
        Body body, string currentPath, Func<Table, string> pathOf)
    {
        var tables = new List<object>();
        var total = 0;
        // Tables without a path are left out.
        foreach (var table in body.Descendants<Table>().Where(HasBodyPath))
        {
            var path = pathOf(table);
            // Only paragraphs directly in a cell are read, so a nested table's text is not counted
            // in its outer table; the nested table is scanned on its own pass.
            var hits = CollectHits(DirectCellTexts(table));
            // The total includes hits from tables later dropped by TableLimit.
            total += hits.Count;
            var unfilled = LooksUnfilled(table);
            if (hits.Count == 0 && !unfilled)
            {
                continue;
            }
            tables.Add(new
            {
                path,
                remainders = hits.Count,
                unfilled,
                current = path == currentPath,
                firstRemainder = hits.Count == 0 ? null : hits[0]
            });
        }

        var stray = new List<string>();
        foreach (var paragraph in body.Descendants<Paragraph>())
        {
            // Paragraphs inside any table are skipped here, including tables that have no body
            // path.
            if (paragraph.Ancestors<Table>().Any())
            {
                continue;
            }
            var text = paragraph.InnerText.Trim();
            if (text.Length == 0 || !Placeholder.IsMatch(text))
            {
                continue;
            }
            stray.Add(TrimSample(text));
        }

        // For example, 15 reported tables return the first 12 with tablesTruncated 3.
        return new
        {
            remainders = total + stray.Count,
            stray = stray.Count,
            strayFirst = stray.Take(SampleLimit).ToArray(),
            tables = tables.Take(TableLimit).ToArray(),
            tablesTruncated = Math.Max(0, tables.Count - TableLimit)
        };
    }

    private static List<string> CollectHits(IEnumerable<string> texts)
    {
        var hits = new List<string>();
        foreach (var text in texts)
        {
            if (Placeholder.IsMatch(text))
            {
                hits.Add(TrimSample(text));
            }
        }
        return hits;
    }

    private static bool LooksUnfilled(Table table)
    {
        var rows = table.Elements<TableRow>().ToList();
        // The first row is treated as a header, so a one-row table is never unfilled.
        if (rows.Count < 2)
        {
            return false;
        }
        var cells = rows.Skip(1).SelectMany(DirectCellTexts).ToList();
        // For example, data cells "" and "待补充" give true, while one cell with real text gives
        // false.
        return cells.Count > 0
            && cells.All(text => text.Length == 0 || Placeholder.IsMatch(text));
    }

    private static IEnumerable<string> DirectCellTexts(Table table)
    {
        return table.Elements<TableRow>().SelectMany(DirectCellTexts);
    }

    private static IEnumerable<string> DirectCellTexts(TableRow row)
    {
        return row.Elements<TableCell>()
            .Select(cell => string.Concat(cell.Elements<Paragraph>().Select(paragraph => paragraph.InnerText)).Trim());
    }

    private static string TrimSample(string text)
    {
        return text.Length > 80 ? text[..80] : text;
    }
}
