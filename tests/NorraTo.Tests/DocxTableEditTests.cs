/*
 * Drives docx.tableEdit on the TwoTables fixture and unit-tests Read.LogicalTableGrid directly.
 * Rows and columns count from one on the logical grid, where a slot covered by a merge belongs to
 * its owner cell. The operations of one call run in order, each seeing the table as the previous
 * one left it. Refused calls answer -32602 and, as several tests check by comparing bytes, leave
 * the file unchanged. Cells reads a table back as rows of cell texts so results can be compared as
 * nested lists.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Wordprocessing;
using static Dorroza.NorraTo.Tests.TestDocs;

namespace Dorroza.NorraTo.Tests;

public class DocxTableEditTests
{
    /// <summary>Table 1: a header row (tblHeader) over three data rows; table 2: a first row merged across two columns.</summary>
    private static string TwoTables(string dir)
    {
        Table first = Table("3", [["Name", "Qty", "Note"], ["a", "1", "x"], ["b", "2", "y"], ["c", "3", "z"]]);
        // Marks the first row as a repeating header row, which tableEdit reports and guards as
        // protected.
        first.Elements<TableRow>().First().PrependChild(new TableRowProperties(new TableHeader()));
        Table second = Table("4", [["Merged", "gone"], ["l", "r"]]);
        var top = second.Elements<TableRow>().First().Elements<TableCell>().ToList();
        // Table 2's first cell spans both grid columns, and the cell it covers is removed.
        top[0].PrependChild(new TableCellProperties(new GridSpan { Val = 2 }));
        top[1].Remove();
        return Docx(Path.Combine(dir, "t.docx"), P("10000001", "before"), first, P("10000002", "between"), second, P("10000003", "after"));
    }

    private static List<List<string>> Cells(string path, int table)
    {
        using var doc = Open(path);
        // table is a zero-based index among the body-level tables.
        return doc.MainDocumentPart!.Document!.Body!.Elements<Table>().ElementAt(table).Elements<TableRow>()
            .Select(r => r.Elements<TableCell>().Select(c => c.InnerText).ToList()).ToList();
    }

    private static object Range(int row, int column, int rowTo, int columnTo) =>
        new { from = new { row, column }, to = new { row = rowTo, column = columnTo } };

    [Fact]
    public void TableEditAppliesCellRowColumnAndTableOperations()
    {
        string path = TwoTables(Service.TempDir());
        using var service = new Service();
        // Worked through in order. setCells gives [A,1,x] and [b,20,y]. insertRows adds an empty
        // row at 3 with its format copied from row 2. deleteColumns drops Note. mergeCells joins A
        // and 1 on row 2 as A/1, leaving five rows of two columns.
        var r = service.Result("docx.tableEdit", new { path, table = "/body/tbl[1]", allowHeaderWrite = true, operations = new object[] {
            new { action = "setCells", cells = new object[] { new { cell = new { row = 2, column = 1 }, content = new[] { "A" } }, new { cell = new { row = 3, column = 2 }, content = new[] { "20" } } } },
            new { action = "insertRows", at = 3, count = 1, format = new { mode = "copy", from = new { row = 2 } } },
            new { action = "deleteColumns", columns = new[] { 3 } },
            new { action = "mergeCells", range = Range(2, 1, 2, 2), contentPolicy = "separator", separator = "/" } } });
        Assert.Equal(4, r.GetProperty("operations").GetInt32());
        Assert.Equal(5, r.GetProperty("afterSize").GetProperty("rows").GetInt32());
        Assert.Equal(2, r.GetProperty("afterSize").GetProperty("columns").GetInt32());
        // The header row is still listed as protected, even though allowHeaderWrite lets this call
        // through.
        Assert.Contains(r.GetProperty("protectedRows").EnumerateArray(), p => p.GetProperty("row").GetInt32() == 1);
        Assert.Equal([["Name", "Qty"], ["A/1"], ["", ""], ["b", "20"], ["c", "3"]], Cells(path, 0));

        service.Result("docx.tableEdit", new { path, table = "/body/tbl[1]", operations = new object[] {
            new { action = "splitCell", cell = new { row = 2, column = 1 }, rows = 1, columns = 2 },
            new { action = "replaceData", region = new { dataRows = new { start = 2, end = 5 } }, columns = new { name = 1, qty = 2 },
                  records = new object[] { new { name = "pear", qty = 4 }, new { name = "plum", qty = 5 } } } } });
        Assert.Equal([["Name", "Qty"], ["pear", "4"], ["plum", "5"]], Cells(path, 0));

        // Deleting table 2 first makes the new table the second one, which is reported as
        // /body/tbl[2].
        service.Result("docx.tableEdit", new { path, table = "/body/tbl[2]", operations = new object[] { new { action = "deleteTable" } } });
        // The first row has one cell whose range covers columns 1 to 2, and it reads back as a
        // single cell. A grid column may set a width or leave it empty.
        var inserted = service.Result("docx.tableEdit", new { path, operations = new object[] { new { action = "insertTable", to = "dp_10000003", position = "after",
            model = new { grid = new { columnCount = 2, columns = new object[] { new { width = "60pt" }, new { } } },
                rows = new object[] {
                    new { cells = new object[] { new { range = new { rowStart = 1, rowEnd = 1, columnStart = 1, columnEnd = 2 }, blocks = new[] { "wide" } } } },
                    new { cells = new object[] { new { range = new { rowStart = 2, rowEnd = 2, columnStart = 1, columnEnd = 1 }, blocks = new[] { "left" } },
                                                 new { range = new { rowStart = 2, rowEnd = 2, columnStart = 2, columnEnd = 2 }, blocks = new[] { "right" } } } } } } } } });
        Assert.Equal("/body/tbl[2]", inserted.GetProperty("table").GetString());
        Assert.Equal([["wide"], ["left", "right"]], Cells(path, 1));
        using var doc = Open(path);
        Assert.Equal(2, doc.MainDocumentPart!.Document!.Body!.Elements<Table>().Count());
        // The new table sits directly after the paragraph dp_10000003.
        Assert.Equal("after", doc.MainDocumentPart.Document.Body.Elements<Table>().Last().PreviousSibling()!.InnerText);
    }

    [Fact]
    public void ProtectedRowsRangeErrorsAndFailedValidateLeaveFileUntouched()
    {
        string path = TwoTables(Service.TempDir());
        byte[] before = File.ReadAllBytes(path);
        using var service = new Service();
        var header = new object[] { new { action = "setCellContent", cell = new { row = 1, column = 1 }, content = new[] { "Renamed" } } };
        // Row 1 is the header and allowHeaderWrite is not set, so the write is refused.
        Assert.Equal(-32602, service.ErrorCode("docx.tableEdit", new { path, table = "/body/tbl[1]", operations = header }));
        // Row 9 is past the table's four rows.
        Assert.Equal(-32602, service.ErrorCode("docx.tableEdit", new { path, table = "/body/tbl[1]", operations = new object[] {
            new { action = "setCellContent", cell = new { row = 9, column = 1 }, content = new[] { "x" } } } }));
        // The edit itself is valid, but validate expects 7 rows where the table has 4, so the
        // whole call is refused.
        Assert.Equal(-32602, service.ErrorCode("docx.tableEdit", new { path, table = "/body/tbl[1]", operations = new object[] {
            new { action = "setCellContent", cell = new { row = 2, column = 1 }, content = new[] { "x" } } }, validate = new { rows = 7 } }));
        // A data row declared as a summary row is protected too.
        Assert.Equal(-32602, service.ErrorCode("docx.tableEdit", new { path, table = "/body/tbl[1]", rowRoles = new { summaryRows = new[] { 4 } }, operations = new object[] {
            new { action = "setCellContent", cell = new { row = 4, column = 1 }, content = new[] { "x" } } } }));
        // Writing the covered half of a merged cell is refused; the owner is named.
        Assert.Equal(-32602, service.ErrorCode("docx.tableEdit", new { path, table = "/body/tbl[2]", operations = new object[] {
            new { action = "setCellContent", cell = new { row = 1, column = 2 }, content = new[] { "x" } } } }));
        // None of the refused calls above changed the file.
        Assert.Equal(before, File.ReadAllBytes(path));

        // With header writes allowed and validate matching the 4 x 3 size, the same header edit
        // now goes through.
        service.Result("docx.tableEdit", new { path, table = "/body/tbl[1]", allowHeaderWrite = true, operations = header, validate = new { rows = 4, columns = 3 } });
        Assert.Equal("Renamed", Cells(path, 0)[0][0]);
    }

    [Fact]
    public void MergeContentPoliciesKeepJoinOrRefuse()
    {
        using var service = new Service();
        // Each policy gets a fresh copy of the fixture and merges rows 2-3 across columns 1-2,
        // whose cells hold a, 1, b and 2.
        List<string> Merge(string policy)
        {
            string path = TwoTables(Service.TempDir());
            service.Result("docx.tableEdit", new { path, table = "/body/tbl[1]", operations = new object[] {
                new { action = "mergeCells", range = Range(2, 1, 3, 2), contentPolicy = policy } } });
            return Cells(path, 0)[1];
        }
        Assert.Equal(["a", "x"], Merge("keepTopLeft"));
        // Read back through InnerText, appendParagraphs gives the four texts run together.
        // separator, with none given, puts a space between them. x in column 3 is untouched either
        // way.
        Assert.Equal(["a1b2", "x"], Merge("appendParagraphs"));
        Assert.Equal(["a 1 b 2", "x"], Merge("separator"));
        string refused = TwoTables(Service.TempDir());
        // rejectNonEmpty refuses the merge because the range holds text.
        Assert.Equal(-32602, service.ErrorCode("docx.tableEdit", new { path = refused, table = "/body/tbl[1]", operations = new object[] {
            new { action = "mergeCells", range = Range(2, 1, 3, 2), contentPolicy = "rejectNonEmpty" } } }));
    }

    [Fact]
    public void LogicalGridMapsMergedSlotsToTheirOwner()
    {
        Table table = Table("5", [["a", "b", "c"], ["d", "e", "f"], ["g", "h", "i"]]);
        var rows = table.Elements<TableRow>().ToList();
        // "a" spans two columns and two rows; row 3 starts one grid column late.
        var a = rows[0].Elements<TableCell>().First();
        // a starts a vertical merge and spans two columns. d below continues it with the same
        // span, so a owns the 2 x 2 block.
        a.PrependChild(new TableCellProperties(new GridSpan { Val = 2 }, new VerticalMerge { Val = MergedCellValues.Restart }));
        rows[0].Elements<TableCell>().ElementAt(1).Remove();
        var d = rows[1].Elements<TableCell>().First();
        d.PrependChild(new TableCellProperties(new GridSpan { Val = 2 }, new VerticalMerge()));
        rows[1].Elements<TableCell>().ElementAt(1).Remove();
        // Row 3 skips one grid column before its first cell, and its last cell is dropped, so g
        // and h fill columns 2 and 3.
        rows[2].PrependChild(new TableRowProperties(new GridBefore { Val = 1 }));
        rows[2].Elements<TableCell>().Last().Remove();

        var grid = Read.LogicalTableGrid.Build(table);
        // The grid is 3 x 3 despite fewer cells per row, because spans, vertical merges and the
        // skipped column all take slots.
        Assert.Equal((3, 3), (grid.RowCount, grid.ColumnCount));
        var covered = grid.At(2, 2);
        Assert.True(covered.IsCovered);
        Assert.Same(a, covered.Element);
        // The covered slot reports its owner a at (1, 1) and the block's far corner at (2, 2).
        Assert.Equal((1, 1, 2, 2), (covered.OwnerRow, covered.OwnerColumn, covered.RowEnd, covered.ColumnEnd));
        Assert.False(grid.At(1, 1).IsCovered);
        Assert.Equal("f", grid.At(2, 3).Element.InnerText);
        Assert.Equal("g", grid.At(3, 2).Element.InnerText);
        // The slot that row 3 skips holds no cell and throws InvalidOperationException. Indexes
        // outside the grid, including column 0, throw ArgumentOutOfRangeException.
        Assert.Throws<InvalidOperationException>(() => grid.At(3, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => grid.At(4, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => grid.At(1, 0));
    }

    [Fact]
    public void ErrorNamesTheFailingOperationOnce()
    {
        string path = TwoTables(Service.TempDir());
        using var service = new Service();
        // Call returns the whole response, so the error message can be read from it.
        string Message(object operations) => service.Call("docx.tableEdit", new { path, table = "/body/tbl[1]", operations })
            .GetProperty("error").GetProperty("message").GetString()!;
        string cells = Message(new object[] {
            new { action = "setCells", cells = new object[] { new { cell = new { row = 2, column = 1 }, content = new[] { "A" } } } },
            new { action = "setCells", cells = new object[] { new { cell = new { row = 2, column = 7 }, content = new[] { "B" } } } } });
        // The message names the failing operation by its one-based position and action, and does
        // not mention the first, valid operation.
        Assert.StartsWith("operation 2 (setCells): ", cells);
        Assert.DoesNotContain("operation 1", cells);
        // An action tableEdit does not know fails in the same way.
        Assert.StartsWith("operation 1 (moveTable): ", Message(new object[] { new { action = "moveTable" } }));
    }

    [Fact]
    public void DestinationsInsideAMergeAreRefused()
    {
        // 4x4: row 1 merges columns 3-4, column 1 merges rows 2-3.
        Table table = Table("6", [["a", "b", "c", "d"], ["e", "f", "g", "h"], ["i", "j", "k", "l"], ["m", "n", "o", "p"]]);
        var rows = table.Elements<TableRow>().ToList();
        rows[0].Elements<TableCell>().ElementAt(2).PrependChild(new TableCellProperties(new GridSpan { Val = 2 }));
        rows[0].Elements<TableCell>().Last().Remove();
        rows[1].Elements<TableCell>().First().PrependChild(new TableCellProperties(new VerticalMerge { Val = MergedCellValues.Restart }));
        rows[2].Elements<TableCell>().First().PrependChild(new TableCellProperties(new VerticalMerge()));
        string path = Docx(Path.Combine(Service.TempDir(), "m.docx"), table);
        byte[] before = File.ReadAllBytes(path);
        using var service = new Service();
        // Each destination index falls inside one of the two merges, rows 2-3 or columns 3-4, and
        // every one of these calls is refused.
        foreach (object operation in new object[] {
            new { action = "copyRows", rows = new[] { 1 }, to = 3 },
            new { action = "moveRows", rows = new[] { 4 }, to = 3 },
            new { action = "copyColumns", columns = new[] { 2 }, to = 4 },
            new { action = "moveColumns", columns = new[] { 2 }, to = 3 } })
            Assert.Equal(-32602, service.ErrorCode("docx.tableEdit", new { path, table = "/body/tbl[1]", operations = new[] { operation } }));
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void RunHighlightPointWidthsAndUnnumberedImportsAreWritten()
    {
        string dir = Service.TempDir();
        string path = TwoTables(dir);
        // numId 0 switches numbering off; the source has no numbering part at all.
        Paragraph plain = P("20000001", "plain");
        plain.PrependChild(new ParagraphProperties(new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = 0 })));
        string source = Docx(Path.Combine(dir, "src.docx"), plain);
        using var service = new Service("de_DE.UTF-8");
        // Three edits: a highlighted run in row 2, content imported from dp_20000001 of the source
        // file into row 3, and a table width given in points under a comma-decimal locale.
        service.Result("docx.tableEdit", new { path, table = "/body/tbl[1]", operations = new object[] {
            new { action = "setCellContent", cell = new { row = 2, column = 1 }, content = new object[] { new { runs = new[] { new { text = "hi", highlight = "darkBlue" } } } } },
            new { action = "setCellContent", cell = new { row = 3, column = 1 }, contentFrom = new { path = source, selector = "dp_20000001", include = "content" } },
            new { action = "setTableProperties", properties = new { width = "10.5pt" } } } });
        using var doc = Open(path);
        var table = doc.MainDocumentPart!.Document!.Body!.Elements<Table>().First();
        Assert.Equal(HighlightColorValues.DarkBlue, table.Descendants<Run>().First(r => r.InnerText == "hi").RunProperties!.Highlight!.Val!.Value);
        Assert.Equal("plain", table.Elements<TableRow>().ElementAt(2).Elements<TableCell>().First().InnerText);
        // The width is stored in twentieths of a point: 10.5 x 20 = 210.
        Assert.Equal("210", table.GetFirstChild<TableProperties>()!.TableWidth!.Width!.Value);
    }

    [Fact]
    public void TableInAContentControlDoesNotStopEdits()
    {
        string dir = Service.TempDir();
        string path = TwoTables(dir);
        using (var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, true))
        {
            var body = doc.MainDocumentPart!.Document!.Body!;
            // A second table, wrapped in a block content control, is added before the body's
            // section properties.
            body.InsertBefore(new SdtBlock(new SdtContentBlock(Table("7", [["in control"]]))), body.Elements<SectionProperties>().Single());
        }
        using var service = new Service();
        var r = service.Result("docx.tableEdit", new { path, table = "/body/tbl[1]", operations = new object[] {
            new { action = "setCellContent", cell = new { row = 2, column = 3 }, content = new[] { "edited" } } } });
        // The table inside the control is still listed, as /body/tbl[2], and tbl[1] is edited as
        // usual.
        Assert.Equal(["/body/tbl[1]", "/body/tbl[2]"], r.GetProperty("allTables").EnumerateArray().Select(t => t.GetString()));
        // Row 2, column 3 held x before the edit.
        Assert.Equal("edited", Cells(path, 0)[1][2]);
    }
}
