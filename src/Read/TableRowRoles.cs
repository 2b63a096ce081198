namespace Dorroza.NorraTo.Read;

using A = DocumentFormat.OpenXml.Drawing;
using DCF = DocumentFormat.OpenXml.ExtendedProperties;
using DCP = DocumentFormat.OpenXml.CustomProperties;
using DCU = DocumentFormat.OpenXml.CustomXmlDataProperties;
using DDS = DocumentFormat.OpenXml.Drawing.Diagrams;
using DGC = DocumentFormat.OpenXml.Drawing.Charts;
using DGS = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DOP = DocumentFormat.OpenXml.ExtendedProperties;
using DP = DocumentFormat.OpenXml.Packaging;
using DVML = DocumentFormat.OpenXml.Vml;
using M = DocumentFormat.OpenXml.Math;
using O = DocumentFormat.OpenXml.Office;
using VT = DocumentFormat.OpenXml.VariantTypes;
using W = DocumentFormat.OpenXml.Wordprocessing;
using ACX = DocumentFormat.OpenXml.Office.ActiveX;
using W14 = DocumentFormat.OpenXml.Office2010.Word;
using W15 = DocumentFormat.OpenXml.Office2013.Word;

using System.Text.RegularExpressions;

public static class TableRowRoles
{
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
