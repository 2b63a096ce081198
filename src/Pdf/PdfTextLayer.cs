using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Dorroza.NorraTo.Pdf;

/// <summary>
/// PDF 自带的文本层，按页返回：每页先用 PdfTables 取出有框线的表格，
/// 剩下没被表格吃掉的词按阅读顺序（自上而下、自左而右）拼成正文。
/// </summary>
public static class PdfTextLayer
{
    // Words whose baselines differ by less than this (points) sit on one line.
    private const double LineTol = 3.0;

    public static object Extract(string path)
    {
        using var document = PdfDocument.Open(path);
        var pages = new List<object>();
        foreach (Page page in document.GetPages())
        {
            var words = page.GetWords().ToList();
            var tables = PdfTables.Extract(page, words, page.Height, out bool[] consumed);
            var rest = words.Where((_, i) => !consumed[i]).ToList();
            pages.Add(new
            {
                page = page.Number,
                text = ReadingOrder(rest),
                tables = tables.Select(t => new { markdown = t.Markdown, bbox = t.BboxTopLeft }).ToList(),
            });
        }
        return new { pages };
    }

    /// <summary>Lines top to bottom (PDF y grows upward), words left to right within a line.</summary>
    private static string ReadingOrder(List<Word> words)
    {
        var lines = new List<List<Word>>();
        foreach (Word word in words.OrderByDescending(w => w.BoundingBox.Bottom))
        {
            if (lines.Count > 0 && Math.Abs(lines[^1][0].BoundingBox.Bottom - word.BoundingBox.Bottom) < LineTol)
                lines[^1].Add(word);
            else
                lines.Add([word]);
        }
        return string.Join("\n", lines.Select(line => string.Join(" ", line.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))));
    }
}
