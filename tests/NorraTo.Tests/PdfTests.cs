/*
 * Checks the pdf.textLayer method on PDFs built with PdfPig's writer and saved to temporary files.
 * It should return one entry per page, each with a 1-based page number and the page text in
 * reading order. Any ruled grid should come back as a markdown table with a bounding box, and the
 * table's words should be left out of the page text. A single boxed word must not count as a
 * table, and an absent or missing path maps to its own error code.
 */
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Dorroza.NorraTo.Tests;

public class PdfTests
{
    private static string TwoPagesAndTable(string dir)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var first = builder.AddPage(595, 842);
        // Written bottom line first, right word first: the layer must still read top-down, left-right.
        first.AddText("second line", 12, new PdfPoint(72, 700), font);
        first.AddText("world", 12, new PdfPoint(140, 740), font);
        first.AddText("Hello", 12, new PdfPoint(72, 740), font);
        var second = builder.AddPage(595, 842);
        second.AddText("Before table", 12, new PdfPoint(72, 760), font);
        // A 2x2 ruled grid from (72,600) to (272,680), rows split at 640 and columns at 172.
        foreach (double y in new[] { 600.0, 640, 680 }) second.DrawLine(new PdfPoint(72, y), new PdfPoint(272, y));
        foreach (double x in new[] { 72.0, 172, 272 }) second.DrawLine(new PdfPoint(x, 600), new PdfPoint(x, 680));
        second.AddText("Name", 10, new PdfPoint(80, 655), font);
        second.AddText("Qty", 10, new PdfPoint(180, 655), font);
        second.AddText("Apple", 10, new PdfPoint(80, 615), font);
        second.AddText("7", 10, new PdfPoint(180, 615), font);
        second.AddText("After table", 12, new PdfPoint(72, 560), font);
        string path = Path.Combine(dir, "t.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    [Fact]
    public void TextLayerGivesEachPageItsTextAndTables()
    {
        string dir = Service.TempDir();
        string path = TwoPagesAndTable(dir);
        using var service = new Service();
        var pages = service.Result("pdf.textLayer", new { path }).GetProperty("pages").EnumerateArray().ToList();
        Assert.Equal(2, pages.Count);
        Assert.Equal(1, pages[0].GetProperty("page").GetInt32());
        // PDF y grows upward, so y=740 is above y=700. Words on one line are joined by a space in
        // x order, and lines are joined by a newline.
        Assert.Equal("Hello world\nsecond line", pages[0].GetProperty("text").GetString());
        Assert.Empty(pages[0].GetProperty("tables").EnumerateArray());

        // The grid's four words are absent from the page text; they appear only in the table's
        // markdown.
        Assert.Equal("Before table\nAfter table", pages[1].GetProperty("text").GetString());
        var table = Assert.Single(pages[1].GetProperty("tables").EnumerateArray());
        Assert.Equal("| Name | Qty |\n| --- | --- |\n| Apple | 7 |", table.GetProperty("markdown").GetString());
        // The box uses top-down page coordinates. The grid spans y 600 to 680 on an 842-high page,
        // so its top is 842-680=162 and its bottom 842-600=242, giving [x0, top, x1, bottom].
        Assert.Equal([72, 162, 272, 242], table.GetProperty("bbox").EnumerateArray().Select(v => v.GetInt32()));

        // No path at all gives -32602 (invalid params), while a path to a missing file on the next
        // line gives -32000, a server error code.
        Assert.Equal(-32602, service.ErrorCode("pdf.textLayer", new { }));
        Assert.Equal(-32000, service.ErrorCode("pdf.textLayer", new { path = Path.Combine(dir, "none.pdf") }));
    }

    [Fact]
    public void SingleBoxedWordIsNotATable()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(595, 842);
        // The 60 by 20 rectangle from (70,695) encloses the word at (75,700): one closed cell with
        // no inner rule.
        page.DrawRectangle(new PdfPoint(70, 695), 60, 20);
        page.AddText("Boxed", 12, new PdfPoint(75, 700), font);
        string path = Path.Combine(Service.TempDir(), "b.pdf");
        File.WriteAllBytes(path, builder.Build());
        using var service = new Service();
        var only = Assert.Single(service.Result("pdf.textLayer", new { path }).GetProperty("pages").EnumerateArray());
        Assert.Equal("Boxed", only.GetProperty("text").GetString());
        Assert.Empty(only.GetProperty("tables").EnumerateArray());
    }
}
