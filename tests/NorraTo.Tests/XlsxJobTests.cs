/*
 * Tests the writing side of the service. Each test builds a workbook, either through an
 * xlsx.create request or by hand with the Open XML SDK, and may then send xlsx.edit requests. It
 * reopens the package read-only and checks cells, formulas, styles, merges and column ranges.
 * CellText and Create are also used by the reading tests. Error paths are checked only by the
 * numeric code that ErrorCode returns.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Dorroza.NorraTo.Tests;

public class XlsxJobTests
{
    /// <summary>
    /// Looks the sheet up by its tab name, follows its relationship id to the worksheet part and
    /// finds the cell by its A1 reference. Returns "" when the cell is absent, the inline text when
    /// there is one, and otherwise the stored value text. A formula cell therefore yields its
    /// cached result, such as "5" for the SUM in the create test. First throws if no sheet has that
    /// name.
    /// </summary>
    internal static string CellText(WorkbookPart wb, string sheet, string addr)
    {
        var s = wb.Workbook.Sheets!.Elements<Sheet>().First(x => x.Name == sheet);
        var ws = ((WorksheetPart)wb.GetPartById(s.Id!)).Worksheet;
        var cell = ws.Descendants<Cell>().FirstOrDefault(c => c.CellReference == addr);
        if (cell == null) return "";
        if (cell.InlineString != null) return cell.InlineString.InnerText;
        return cell.CellValue?.Text ?? "";
    }

    /// <summary>
    /// Always writes to dir/w.xlsx through a service that the using declaration disposes when the
    /// method ends.
    /// </summary>
    internal static string Create(string dir, object sheets)
    {
        string path = Path.Combine(dir, "w.xlsx");
        using var service = new Service();
        service.Result("xlsx.create", new { @out = path, sheets });
        return path;
    }

    [Fact]
    public void CreateWritesSheetsValuesFormulasAndStyles()
    {
        string dir = Service.TempDir();
        string path = Path.Combine(dir, "sub", "w.xlsx");
        using var service = new Service();
        // Data has a header row, two number rows and a SUM row, and its A1 gets a bold format. The
        // second sheet holds one boolean.
        var r = service.Result("xlsx.create", new { @out = path, sheets = new object[] {
            new { name = "Data", rows = new object[] { new object[] { "item", "qty" }, new object[] { "a", 2 }, new object[] { "b", 3 }, new object[] { "sum", "=SUM(B2:B3)" } },
                  styles = new[] { new { addr = "A1", format = new { bold = true } } } },
            new { name = "Other", rows = new object[] { new object[] { true } } } } });
        Assert.Equal(path, r.GetProperty("path").GetString());
        using (var doc = SpreadsheetDocument.Open(path, false))
        {
            var wb = doc.WorkbookPart!;
            Assert.Equal(["Data", "Other"], wb.Workbook.Sheets!.Elements<Sheet>().Select(s => s.Name!.Value!));
            Assert.Equal("item", CellText(wb, "Data", "A1"));
            Assert.Equal("3", CellText(wb, "Data", "B3"));
            // B4 reads back as the computed SUM(B2:B3), 2 + 3 = 5, so create stores a cached
            // result for the formula.
            Assert.Equal("5", CellText(wb, "Data", "B4"));
            // A boolean true is stored as "1".
            Assert.Equal("1", CellText(wb, "Other", "A1"));
            // Strings are written as inline strings, so A1 is found by its inline text. Its
            // StyleIndex picks a CellFormat, and that format's FontId picks the font that must
            // carry Bold.
            var a1 = wb.WorksheetParts.SelectMany(p => p.Worksheet.Descendants<Cell>()).First(c => c.CellReference == "A1" && c.InlineString?.InnerText == "item");
            var xf = wb.WorkbookStylesPart!.Stylesheet.CellFormats!.Elements<CellFormat>().ElementAt((int)a1.StyleIndex!.Value);
            Assert.NotNull(wb.WorkbookStylesPart.Stylesheet.Fonts!.Elements<Font>().ElementAt((int)xf.FontId!.Value).Bold);
        }
        // A request missing sheets and one missing out are both rejected with -32602.
        Assert.Equal(-32602, service.ErrorCode("xlsx.create", new { @out = path }));
        Assert.Equal(-32602, service.ErrorCode("xlsx.create", new { sheets = Array.Empty<object>() }));
    }

    [Fact]
    public void EditAppliesCellAndSheetOps()
    {
        string dir = Service.TempDir();
        // Sheet S starts as x,1 in row 1 and y,2 in row 2.
        string path = Create(dir, new object[] { new { name = "S", rows = new object[] { new object[] { "x", 1 }, new object[] { "y", 2 } } } });
        using var service = new Service();
        // Ops run in list order, so the findReplace at the end also sees the "note x" that the
        // first op writes into C1.
        var r = service.Result("xlsx.edit", new { path, ops = new object[] {
            new { op = "setCell", addr = "S!C1", value = "note x" },
            new { op = "setCell", addr = "S!B3", formula = "=SUM(B1:B2)" },
            new { op = "setCell", addr = "S!A1", format = new { italic = true } },
            new { op = "merge", range = "S!C1:D1" },
            new { op = "addSheet", name = "T" },
            new { op = "renameSheet", sheet = "T", name = "U" },
            new { op = "findReplace", find = "x", replace = "z" } } });
        Assert.Equal(7, r.GetProperty("ops").GetInt32());
        // The x in A1 and the x inside "note x" in C1 make two replacements, so matches inside
        // longer text count.
        Assert.Equal(2, r.GetProperty("replacements").GetInt32());
        using (var doc = SpreadsheetDocument.Open(path, false))
        {
            var wb = doc.WorkbookPart!;
            Assert.Equal("z", CellText(wb, "S", "A1"));
            Assert.Equal("note z", CellText(wb, "S", "C1"));
            // B3 holds the evaluated SUM(B1:B2), 1 + 2 = 3.
            Assert.Equal("3", CellText(wb, "S", "B3"));
            Assert.Equal(["S", "U"], wb.Workbook.Sheets!.Elements<Sheet>().Select(s => s.Name!.Value!));
            Assert.Contains(wb.WorksheetParts.SelectMany(p => p.Worksheet.Descendants<MergeCell>()), m => m.Reference == "C1:D1");
        }
        // Snapshot the bytes to show that a rejected batch writes nothing.
        byte[] before = File.ReadAllBytes(path);
        // A valid setCell comes before an unknown op, and the whole batch fails with -32602. The
        // byte comparison below shows that even the first op was not saved.
        Assert.Equal(-32602, service.ErrorCode("xlsx.edit", new { path, ops = new object[] { new { op = "setCell", addr = "S!A9", value = "ok" }, new { op = "explode" } } }));
        // A request without ops is rejected as well.
        Assert.Equal(-32602, service.ErrorCode("xlsx.edit", new { path }));
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void StructureEditsShiftCellsFormulasAndMerges()
    {
        string dir = Service.TempDir();
        // The sheet starts with a/1, b/2 and c/3 in rows 1 to 3 and SUM(B1:B3) in B4.
        string path = Create(dir, new object[] { new { name = "S", rows = new object[] { new object[] { "a", 1 }, new object[] { "b", 2 }, new object[] { "c", 3 }, new object[] { "sum", "=SUM(B1:B3)" } } } });
        using var service = new Service();
        // Trace: insertRow 2 moves the A3:B3 merge to A4:B4 and the sum to B5 as SUM(B1:B4), and
        // setCell fills the new B2 with 10. insertCol A pushes every cell, formula and merge one
        // column right. deleteRow 3 then drops b's row and pulls everything below it up by one,
        // and colWidth targets the new column B.
        service.Result("xlsx.edit", new { path, ops = new object[] {
            new { op = "merge", range = "S!A3:B3" },
            new { op = "insertRow", sheet = "S", at = 2, count = 1 },
            new { op = "setCell", addr = "S!B2", value = 10 },
            new { op = "insertCol", sheet = "S", at = "A", count = 1 },
            new { op = "deleteRow", sheet = "S", at = 3, count = 1 },
            new { op = "colWidth", sheet = "S", at = "B", width = 20 },
            new { op = "freeze", sheet = "S", cell = "A2" } } });
        using var doc = SpreadsheetDocument.Open(path, false);
        var wb = doc.WorkbookPart!;
        var ws = wb.WorksheetParts.Single().Worksheet;
        // A row came at 2 and went at 3 ("b"), a column came at A: "c" is B3, the sum is C4.
        Assert.Equal("10", CellText(wb, "S", "C2"));
        Assert.Equal("c", CellText(wb, "S", "B3"));
        var sum = ws.Descendants<Cell>().Single(c => c.CellReference == "C4");
        // The formula is stored without its leading =, and its range has followed the data: 1 + 10
        // + 3 = 14 after recalculation.
        Assert.Equal("SUM(C1:C3)", sum.CellFormula!.Text);
        Assert.Equal("14", sum.CellValue!.Text);
        Assert.Contains(ws.Descendants<MergeCell>(), m => m.Reference == "B3:C3");
        Assert.Contains(ws.Descendants<Column>(), c => c.Min == 2 && c.Width == 20);
        // Row positions start at 1, so 0 is rejected with -32602, while an unknown sheet name
        // fails with -32000.
        Assert.Equal(-32602, service.ErrorCode("xlsx.edit", new { path, ops = new object[] { new { op = "insertRow", sheet = "S", at = 0 } } }));
        Assert.Equal(-32000, service.ErrorCode("xlsx.edit", new { path, ops = new object[] { new { op = "deleteSheet", sheet = "Nope" } } }));
    }

    [Fact]
    public void RangeEndIsOnTheSheetItsStartNames()
    {
        // Each sheet has a formula that points at the other: Sales!D1 sums Notes!A1:B1 and
        // Notes!C1 sums Sales!B2:B3.
        string path = Create(Service.TempDir(), new object[] {
            new { name = "Sales", rows = new object[] { new object?[] { "x", 1, null, "=SUM(Notes!A1:B1)" }, new object[] { "y", 2 }, new object[] { "z", 3 } } },
            new { name = "Notes", rows = new object[] { new object?[] { 4, 5, "=SUM(Sales!B2:B3)" } } } });
        using var service = new Service();
        // Inserting above Sales row 1 may only shift ranges on Sales. The B1 in Notes!A1:B1
        // belongs to Notes and stays, while Sales!B2:B3 becomes B3:B4.
        service.Result("xlsx.edit", new { path, ops = new object[] { new { op = "insertRow", sheet = "Sales", at = 1, count = 1 } } });
        using var doc = SpreadsheetDocument.Open(path, false);
        var formulas = doc.WorkbookPart!.WorksheetParts.SelectMany(w => w.Worksheet.Descendants<CellFormula>()).Select(f => f.Text).ToList();
        Assert.Contains("SUM(Notes!A1:B1)", formulas);
        Assert.Contains("SUM(Sales!B3:B4)", formulas);
    }

    [Fact]
    public void FormulasEvaluateUnderCommaCultureAndUnsupportedChainsAreMarked()
    {
        string path = Path.Combine(Service.TempDir(), "w.xlsx");
        // The service runs under a German locale, whose decimal separator is a comma, yet numbers
        // in values and formulas still use a dot.
        using (var service = new Service("de_DE.UTF-8"))
            service.Result("xlsx.create", new { @out = path, sheets = new object[] { new { name = "S", rows = new object[] { new object[] { 1.5, "=A1*2+0.25", "=FOO(1)", "=C1+1" } },
                styles = new[] { new { addr = "A1", format = new { size = "10.5pt" } } } } } });
        using var doc = SpreadsheetDocument.Open(path, false);
        // 1.5 * 2 + 0.25 = 3.25, read back with a dot.
        Assert.Equal("3.25", CellText(doc.WorkbookPart!, "S", "B1"));
        // The "10.5pt" size string is parsed into a font size of 10.5.
        Assert.Contains(doc.WorkbookPart!.WorkbookStylesPart!.Stylesheet.Fonts!.Elements<Font>(), f => f.FontSize?.Val?.Value == 10.5);
        // D1 depends on C1, whose FOO call cannot be evaluated, so D1 is marked instead of
        // computed.
        Assert.Equal("#NOTEVAL", CellText(doc.WorkbookPart!, "S", "D1"));
    }

    [Fact]
    public void StructureEditsKeepTextLiteralsSharedFormulasColumnsAndPhoneticText()
    {
        string path = Path.Combine(Service.TempDir(), "w.xlsx");
        // Builds by hand a shared formula whose master B1 covers B1:B2, a shared string with a
        // phonetic run, a formula that mixes a string literal with a reference, and an autofilter.
        using (var doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
        {
            var wb = doc.AddWorkbookPart();
            wb.Workbook = new Workbook(new Sheets(new Sheet { Name = "S", SheetId = 1, Id = "rId1" }));
            var sheet = wb.AddNewPart<WorksheetPart>("rId1");
            sheet.Worksheet = new Worksheet(new SheetData(
                new Row(new Cell { CellReference = "A1", CellValue = new CellValue("1") },
                    new Cell { CellReference = "B1", CellFormula = new CellFormula("A1*2") { FormulaType = CellFormulaValues.Shared, SharedIndex = 0, Reference = "B1:B2" } },
                    new Cell { CellReference = "C1", DataType = CellValues.SharedString, CellValue = new CellValue("0") },
                    new Cell { CellReference = "D1", CellFormula = new CellFormula("INDIRECT(\"A1\")&A1") }) { RowIndex = 1 },
                new Row(new Cell { CellReference = "A2", CellValue = new CellValue("2") },
                    new Cell { CellReference = "B2", CellFormula = new CellFormula { FormulaType = CellFormulaValues.Shared, SharedIndex = 0 } }) { RowIndex = 2 }),
                new AutoFilter { Reference = "A1:D2" });
            wb.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable(
                new SharedStringItem(new Text("東京"), new PhoneticRun(new Text("トウキョウ")) { BaseTextStartIndex = 0, EndingBaseIndex = 2 }));
        }
        using var service = new Service();
        // insertRow at 1 pushes every row down one before the later ops run. The colWidth ops set
        // A:B to 10 and C:F to 20, then set D alone to 30, which must split the C:F range.
        service.Result("xlsx.edit", new { path, ops = new object[] {
            new { op = "insertRow", sheet = "S", at = 1, count = 1 },
            new { op = "merge", range = "S!E1:F1" },
            new { op = "setCell", addr = "S!A1", format = new { border = "mediumDashed #FF0000" } },
            new { op = "colWidth", sheet = "S", at = "A", to = 2, width = 10 },
            new { op = "colWidth", sheet = "S", at = "C", to = 6, width = 20 },
            new { op = "colWidth", sheet = "S", at = "D", width = 30 } } });
        // C2, the shared string moved from C1, reads as its base text only, without the phonetic
        // reading.
        Assert.Equal("東京", service.Result("xlsx.read", new { path, selector = "S!C2" }).GetProperty("nodes")[0].GetProperty("children")[0].GetProperty("text").GetString());
        using (var doc = SpreadsheetDocument.Open(path, false))
        {
            var ws = doc.WorkbookPart!.WorksheetParts.Single().Worksheet;
            var master = ws.Descendants<Cell>().Single(c => c.CellReference == "B2").CellFormula!;
            // The shared master moved to B2, and its text and covered range both shift by one row
            // while its index stays 0.
            Assert.Equal(("A2*2", CellFormulaValues.Shared, 0u, "B2:B3"), (master.Text, master.FormulaType!.Value, master.SharedIndex!.Value, master.Reference!.Value!));
            // The quoted "A1" inside INDIRECT is a text literal and stays as it is, while the bare
            // reference moves to A2.
            Assert.Equal("INDIRECT(\"A1\")&A2", ws.Descendants<Cell>().Single(c => c.CellReference == "D2").CellFormula!.Text);
            // After the split the column ranges are A:B, C, D and E:F.
            Assert.Equal([(1u, 2u), (3u, 3u), (4u, 4u), (5u, 6u)], ws.Descendants<Column>().Select(c => (c.Min!.Value, c.Max!.Value)));
        }
        // Deleting B:D trims A:B to A, drops the C and D ranges, and slides E:F left by three to
        // B:C with its width 20.
        service.Result("xlsx.edit", new { path, ops = new object[] { new { op = "deleteCol", sheet = "S", at = "B", count = 3 } } });
        using (var doc = SpreadsheetDocument.Open(path, false))
            Assert.Equal([(1u, 1u, 10.0), (2u, 3u, 20.0)], doc.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<Column>().Select(c => (c.Min!.Value, c.Max!.Value, c.Width!.Value)));
    }
}
