/*
 * Sorts Word table rows into header rows, marked by an on tableHeader property, and summary rows,
 * where some cell's trimmed text is a listed total label; header rows never count as summaries.
 */
namespace Dorroza.NorraTo.Read;

using W = DocumentFormat.OpenXml.Wordprocessing;

using System.Text.RegularExpressions;

public static class TableRowRoles
{
    /// <summary>
    /// The whole text must match: a label alone or followed by a full-width or ASCII colon, so a
    /// label then a space and a number fails.
    /// </summary>
    private static readonly Regex SummaryPattern = new(
        "^(合计|总计|小计|共计|累计)(?:[：:].*)?$",
        RegexOptions.Compiled);

    public static bool IsHeader(W.TableRow row)
    {
        var header = row.TableRowProperties?.GetFirstChild<W.TableHeader>();
        return header is not null && OpenXmlOnOff.IsOn(header);
    }

    public static bool IsSummary(W.TableRow row)
    {
        if (IsHeader(row))
            return false;

        return row.Elements<W.TableCell>()
            .Any(cell => IsSummaryText(cell.InnerText));
    }

    public static bool IsSummaryText(string text)
        => SummaryPattern.IsMatch(text.Trim());
}
