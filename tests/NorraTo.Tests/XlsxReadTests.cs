/*
 * Tests the reading side of the service. xlsx.read returns one node per sheet, whose children are
 * cells keyed by a path such as "Data!A1", with text rendered through number formats and, in
 * annotated mode, a format object. xlsx.toHtml renders a sheet or a CSV file as an HTML table with
 * a row window and highlighted cells. Workbook builds the shared fixture with XlsxJobTests.Create
 * plus one merge edit, and Cells flattens a read result into a path-to-cell map. One test drives
 * XlsxStyle and XlsxFmt directly on a stylesheet built in memory.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Dorroza.NorraTo.Xlsx;

namespace Dorroza.NorraTo.Tests;

public class XlsxReadTests
{
    /// <summary>
    /// Data holds a header, a row with a date serial and a percentage, and a row with a formula and
    /// an empty string. Two holds one cell that is then merged over A1:B1.
    /// </summary>
    private static string Workbook(string dir)
    {
        string path = XlsxJobTests.Create(dir, new object[] {
            new { name = "Data", rows = new object[] { new object[] { "item", "when", "rate" }, new object[] { "a", 45000, 0.25 }, new object[] { "sum", "=1+2", "" } },
                  styles = new object[] { new { addr = "A1", format = new { bold = true, color = "#FF0000", shading = "#FFFF00" } },
                                          new { addr = "B2", format = new { numFmt = "yyyy-mm-dd" } },
                                          new { addr = "C2", format = new { numFmt = "0.0%", align = "center" } } } },
            new { name = "Two", rows = new object[] { new object[] { "x" } } } });
        using var service = new Service();
        service.Result("xlsx.edit", new { path, ops = new object[] { new { op = "merge", range = "Two!A1:B1" } } });
        return path;
    }

    /// <summary>
    /// Collects the children of every sheet node into one map from cell path to cell element. A
    /// duplicate path would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, JsonElement> Cells(JsonElement result) =>
        result.GetProperty("nodes").EnumerateArray().SelectMany(s => s.GetProperty("children").EnumerateArray())
            .ToDictionary(c => c.GetProperty("path").GetString()!, c => c);

    [Fact]
    public void ReadGivesValuesDatesAndFormats()
    {
        string path = Workbook(Service.TempDir());
        using var service = new Service();
        var cells = Cells(service.Result("xlsx.read", new { path, selector = "Data", mode = "annotated" }));
        Assert.Equal("item", cells["Data!A1"].GetProperty("text").GetString());
        var a1 = cells["Data!A1"].GetProperty("format");
        Assert.True(a1.GetProperty("bold").GetBoolean());
        Assert.Equal("FF0000", a1.GetProperty("color").GetString());
        Assert.Equal("FFFF00", a1.GetProperty("shading").GetString());
        // The serial 45000 shown with yyyy-mm-dd gives 2023-03-15.
        Assert.Equal("2023-03-15", cells["Data!B2"].GetProperty("text").GetString());
        // 0.25 under 0.0% gives 25.0%.
        Assert.Equal("25.0%", cells["Data!C2"].GetProperty("text").GetString());
        Assert.Equal("center", cells["Data!C2"].GetProperty("format").GetProperty("align").GetString());
        // A formula cell reports its formula inside format and its computed 3 as text.
        Assert.Equal("=1+2", cells["Data!B3"].GetProperty("format").GetProperty("formula").GetString());
        Assert.Equal("3", cells["Data!B3"].GetProperty("text").GetString());
        // The selector names only Data, so nothing from Two is read.
        Assert.DoesNotContain("Two!A1", cells.Keys);

        // C3 holds an empty string and is left out of the range result.
        Assert.Equal(["Data!B2", "Data!C2", "Data!B3"], Cells(service.Result("xlsx.read", new { path, selector = "Data!B2:C3" })).Keys);
        // The hit is A3's text, and B3 from the same row comes back with it.
        Assert.Equal(["Data!A3", "Data!B3"], Cells(service.Result("xlsx.read", new { path, find = "sum" })).Keys);
        // A missing file and an unknown sheet both give -32000.
        Assert.Equal(-32000, service.ErrorCode("xlsx.read", new { path = path + ".none" }));
        Assert.Equal(-32000, service.ErrorCode("xlsx.read", new { path, selector = "Nope" }));
    }

    [Fact]
    public void ToHtmlRendersStylesAndHighlightsTheAskedCells()
    {
        string dir = Service.TempDir();
        string path = Workbook(dir);
        using var service = new Service();
        var r = service.Result("xlsx.toHtml", new { path, highlight = new { sheet = "Data", cell = "B2", cellEnd = "C2" } });
        string html = r.GetProperty("html").GetString()!;
        // A1's style becomes inline CSS in the order weight, colour, background. Cell values in
        // the HTML stay raw, so the row below shows 45000 and 0.25 rather than formatted text.
        Assert.Contains("<td style=\"font-weight:bold;color:#FF0000;background:#FFFF00;\">item</td>", html);
        // The highlight lands on row 2, columns B and C, and nowhere else.
        Assert.Contains("<tr><td>a</td><td id=\"cite-target\" class=\"cite-target\">45000</td><td class=\"cite-target\" style=\"text-align:center;\">0.25</td></tr>", html);
        // Only the first highlighted cell gets the id, but both get the class, so the class
        // appears exactly twice.
        Assert.Equal(2, html.Split("class=\"cite-target\"").Length - 1);
        // With no window given, all 3 rows are rendered, and rowStart and rowEnd count from 1.
        Assert.Equal(3, r.GetProperty("totalRows").GetInt32());
        Assert.Equal(1, r.GetProperty("rowStart").GetInt32());
        Assert.Equal(3, r.GetProperty("rowEnd").GetInt32());
        // The sheet name is matched without regard to case, and the result gives the stored name.
        Assert.Equal("Two", service.Result("xlsx.toHtml", new { path, sheet = "two" }).GetProperty("sheet").GetString());

        string csv = Path.Combine(dir, "t.csv");
        File.WriteAllText(csv, "h1,h2\n1,2\n3,4\n5,6\n");
        // The CSV has 4 rows including the header. Starting at row 2 with a limit of 2 renders
        // rows 2 and 3 (1,2 and 3,4), so 3 appears and the 5 from row 4 does not.
        var c = service.Result("xlsx.toHtml", new { path = csv, rowStart = 2, rowLimit = 2 });
        Assert.Equal(4, c.GetProperty("totalRows").GetInt32());
        Assert.Equal(2, c.GetProperty("rowStart").GetInt32());
        Assert.Equal(3, c.GetProperty("rowEnd").GetInt32());
        Assert.Contains(">3<", c.GetProperty("html").GetString());
        Assert.DoesNotContain(">5<", c.GetProperty("html").GetString());
        Assert.Equal(-32000, service.ErrorCode("xlsx.toHtml", new { path = csv + ".none" }));
    }

    [Fact]
    public void BuiltinDateIdsGiveDateCodesAndDefaultFontIsNotReported()
    {
        // Font 0 is plain 11pt and font 1 is 14pt italic. Format 1 pairs built-in number format 14
        // with font 1, and format 2 uses number format 0.
        using var stream = new MemoryStream();
        using var doc = SpreadsheetDocument.Create(stream, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new Workbook();
        var styles = wb.AddNewPart<WorkbookStylesPart>();
        styles.Stylesheet = new Stylesheet(
            new Fonts(new Font(new FontSize { Val = 11 }, new FontName { Val = "Calibri" }), new Font(new FontSize { Val = 14 }, new FontName { Val = "Calibri" }, new Italic())),
            new Fills(new Fill(new PatternFill { PatternType = PatternValues.None })),
            new Borders(new Border()),
            new CellFormats(new CellFormat { FontId = 0 }, new CellFormat { NumberFormatId = 14, FontId = 1 }, new CellFormat { NumberFormatId = 0 }));
        var style = new XlsxStyle(wb);
        var date = new Cell { StyleIndex = 1, CellValue = new CellValue("45000") };
        // Built-in id 14 resolves to a date code, so 45000 shows as 2023-03-15.
        Assert.Equal("2023-03-15", XlsxFmt.Display("45000", style.NumFmtFor(date)!, false));
        // Id 0 gives no number format at all.
        Assert.Null(style.NumFmtFor(new Cell { StyleIndex = 2 }));

        var fmt = new Dictionary<string, object?>();
        style.Apply(fmt, date);
        // Only what differs from font 0 is reported: italic and size from font 1, plus the number
        // format, and not the font name.
        Assert.Equal(["italic", "size", "numFmt"], fmt.Keys);
        Assert.Equal("14pt", fmt["size"]);
        var plain = new Dictionary<string, object?>();
        style.Apply(plain, new Cell());
        // A cell with no style index reports nothing.
        Assert.Empty(plain);
    }

    [Fact]
    public void ColourSectionsAreNoDateFindWithoutHitsIsEmptyAndACutRowIsReadAgain()
    {
        string dir = Service.TempDir();
        // 1700 rows of 3 cells make 5100 cells on the Big sheet.
        var rows = Enumerable.Range(1, 1700).Select(r => new object[] { r, r, r }).ToArray();
        string path = XlsxJobTests.Create(dir, new object[] {
            new { name = "Data", rows = new object[] { new object[] { 1234.5 } }, styles = new object[] { new { addr = "A1", format = new { numFmt = "#,##0.00;[Red]-#,##0.00" } } } },
            new { name = "Big", rows } });
        using var service = new Service();
        // The [Red] colour section is not taken for a date code, so 1234.5 shows as 1,234.50.
        Assert.Equal("1,234.50", Cells(service.Result("xlsx.read", new { path, selector = "Data" }))["Data!A1"].GetProperty("text").GetString());
        // A find with no hits gives an empty nodes array, not an empty sheet node.
        Assert.Equal(0, service.Result("xlsx.read", new { path, selector = "Data", find = "absent" }).GetProperty("nodes").GetArrayLength());
        // 5000 cells: 1666 whole rows and two cells of row 1667, so the next chunk starts at 1667.
        var big = service.Result("xlsx.read", new { path, selector = "Big" }).GetProperty("nodes")[0];
        // The truncation note sits in the sheet node's format object and names the range to read
        // next.
        Assert.Contains("Big!A1667:", big.GetProperty("format").GetProperty("truncated").GetString());
    }
}
