using System.Text.RegularExpressions;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace Dorroza.NorraTo.Pdf;

public static class PdfTables
{
    public sealed record PdfTable(string Markdown, int[] BboxTopLeft);

    // Axis-tolerance (points) for "horizontal" / "vertical".
    private const double AxisTol = 1.5;

    // Rulings shorter than this are noise, not table borders.
    private const double MinLen = 3.0;

    // How close a band edge must be to a ruling for it to count as an edge.
    private const double SnapTol = 3.0;

    // Slack when testing whether a horizontal and vertical ruling meet.
    private const double IntersectEps = 3.0;

    /// <summary>
    /// Finds ruled grids on the page and turns each into a markdown table. The consumed array is
    /// indexed like words and is shared by every grid in turn, so a word placed in one table is
    /// skipped by later grids. When the early exit below is taken, no table is returned and
    /// consumed stays all false.
    /// </summary>
    public static List<PdfTable> Extract(Page page, IReadOnlyList<Word> words, double pageHeight, out bool[] consumed)
    {
        consumed = new bool[words.Count];

        var (hLines, vLines) = ExtractRulings(page);
        if (hLines.Count < 2 || vLines.Count < 2)
            return [];

        var tables = new List<PdfTable>();
        foreach (var grid in ConnectedGrids(hLines, vLines))
        {
            var colXs = Cluster(grid.VLines.Select(v => v.X));
            var rowYs = Cluster(grid.HLines.Select(h => h.Y));
            if (colXs.Count < 2 || rowYs.Count < 2)
                continue;
            // Two edges in both directions make a single boxed cell, so that case is skipped. A
            // grid with three column edges and two row edges, one row of two cells, is kept.
            if (colXs.Count < 3 && rowYs.Count < 3)
                continue;   // a single ruling boxing off one word, not a grid

            var table = BuildTable(words, consumed, colXs, rowYs, pageHeight);
            if (table is not null)
                tables.Add(table);
        }

        return tables;
    }

    // ------------------------------------------------------------------ rulings

    private readonly record struct HLine(double Y, double X1, double X2);

    private readonly record struct VLine(double X, double Y1, double Y2);

    // Collect axis-aligned segments and the boxes of thin filled rectangles (rules/borders).
    // In PDF space: horizontal segments have equal Y; vertical segments have equal X.
    private static (List<HLine> H, List<VLine> V) ExtractRulings(Page page)
    {
        var hs = new List<HLine>();
        var vs = new List<VLine>();

        // Rulings are gathered from stroked line commands and from thin filled rectangles, across
        // all the page's drawn paths.
        foreach (var path in page.ExperimentalAccess.Paths)
        {
            if (!path.IsStroked && !path.IsFilled)
                continue;

            foreach (var subpath in path)
            {
                foreach (var command in subpath.Commands)
                {
                    // Only straight line commands count, so curved borders add no rulings.
                    if (command is PdfSubpath.Line l)
                        AddSegment(hs, vs, l.From.X, l.From.Y, l.To.X, l.To.Y);
                }

                // A filled thin box is what drawn cell borders often look like.
                if (path.IsFilled && subpath.IsDrawnAsRectangle)
                {
                    var rect = subpath.GetBoundingRectangle();
                    if (rect.HasValue)
                        AddThinRect(hs, vs, rect.Value);
                }
            }
        }

        return (hs, vs);
    }

    private static void AddSegment(List<HLine> hs, List<VLine> vs, double x1, double y1, double x2, double y2)
    {
        // A segment is kept if it is nearly flat along one axis and long enough along the other.
        // For example, (10,100) to (60,101) has dy=1, which is at most 1.5, and dx=50, so it
        // becomes HLine(100.5, 10, 60). Diagonal segments are dropped, and so are segments shorter
        // than MinLen on both axes.
        var dx = Math.Abs(x2 - x1);
        var dy = Math.Abs(y2 - y1);
        if (dy <= AxisTol && dx >= MinLen)
            hs.Add(new HLine((y1 + y2) / 2, Math.Min(x1, x2), Math.Max(x1, x2)));
        else if (dx <= AxisTol && dy >= MinLen)
            vs.Add(new VLine((x1 + x2) / 2, Math.Min(y1, y2), Math.Max(y1, y2)));
    }

    private static void AddThinRect(List<HLine> hs, List<VLine> vs, PdfRectangle r)
    {
        // A thin rectangle collapses to its centre line, using the same thickness and length
        // limits as AddSegment.
        if (r.Height <= AxisTol && r.Width >= MinLen)
            hs.Add(new HLine((r.Bottom + r.Top) / 2, r.Left, r.Right));
        else if (r.Width <= AxisTol && r.Height >= MinLen)
            vs.Add(new VLine((r.Left + r.Right) / 2, r.Bottom, r.Top));
    }

    private static bool Intersects(HLine h, VLine v)
    {
        // The slack lets rulings that stop just short of each other still join. An HLine spanning
        // X 10..60 meets a VLine at X 62, because 62 ≤ 60 + 3.
        return v.X >= h.X1 - IntersectEps
               && v.X <= h.X2 + IntersectEps
               && h.Y >= v.Y1 - IntersectEps
               && h.Y <= v.Y2 + IntersectEps;
    }

    // ------------------------------------------------------------------ grid building

    private sealed class Grid
    {
        public readonly List<HLine> HLines = [];
        public readonly List<VLine> VLines = [];
    }

    /// <summary>
    /// Union-find joins each horizontal and vertical ruling that touch, so each connected set of
    /// rulings becomes one candidate grid. Horizontal ruling i takes slot i, and vertical ruling j
    /// takes slot hLines.Count + j. Every horizontal and vertical pair is tested.
    /// </summary>
    private static List<Grid> ConnectedGrids(List<HLine> hLines, List<VLine> vLines)
    {
        var n = hLines.Count + vLines.Count;
        var parent = new int[n];
        for (var i = 0; i < n; i++)
            parent[i] = i;

        int Find(int x)
        {
            while (parent[x] != x)
            {
                // Path halving points each visited node at its grandparent, which keeps the trees
                // shallow for later Find calls.
                parent[x] = parent[parent[x]];
                x = parent[x];
            }

            return x;
        }

        void Union(int a, int b) => parent[Find(a)] = Find(b);

        for (var i = 0; i < hLines.Count; i++)
        for (var j = 0; j < vLines.Count; j++)
        {
            if (Intersects(hLines[i], vLines[j]))
                Union(i, hLines.Count + j);
        }

        var groups = new Dictionary<int, Grid>();
        for (var i = 0; i < hLines.Count; i++)
        {
            var root = Find(i);
            if (!groups.TryGetValue(root, out var g))
                groups[root] = g = new Grid();
            g.HLines.Add(hLines[i]);
        }

        for (var j = 0; j < vLines.Count; j++)
        {
            var root = Find(hLines.Count + j);
            if (!groups.TryGetValue(root, out var g))
                groups[root] = g = new Grid();
            g.VLines.Add(vLines[j]);
        }

        // A stray ruling that touches nothing forms a group of its own and is dropped here.
        return groups.Values.Where(g => g.HLines.Count >= 2 && g.VLines.Count >= 2).ToList();
    }

    // Merge values that sit within SnapTol of each other into representative band edges.
    private static List<double> Cluster(IEnumerable<double> values)
    {
        // After sorting, each value is compared with the running, already-averaged cluster value
        // rather than with the cluster's first member. For 100, 102 and 104.5: 102 is within 3 of
        // 100, so the cluster becomes 101. Then 104.5 − 101 = 3.5 > 3, so the result is [101,
        // 104.5].
        var sorted = values.OrderBy(x => x).ToList();
        var clusters = new List<double>();
        foreach (var v in sorted)
        {
            if (clusters.Count == 0 || v - clusters[^1] > SnapTol)
                clusters.Add(v);
            else
                clusters[^1] = (clusters[^1] + v) / 2;
        }

        return clusters;
    }

    // ------------------------------------------------------------------ word assignment

    private sealed record Cell(List<Word> Words)
    {
        public Cell() : this(new List<Word>())
        {
        }
    }

    /// <summary>
    /// Maps a coordinate to the band between separators i and i+1, where seps must be ascending
    /// with at least two entries. For seps [0, 50, 100]: v=−2 gives 0, v=50 gives 1 because the
    /// test is strict, v=102 falls through to the last band 1, and v=104 gives −1.
    /// </summary>
    private static int BandIndex(List<double> seps, double v)
    {
        if (v < seps[0] - SnapTol || v > seps[^1] + SnapTol)
            return -1;
        for (var i = 0; i < seps.Count - 1; i++)
        {
            if (v < seps[i + 1])
                return i;
        }

        return seps.Count - 2;
    }

    private static PdfTable? BuildTable(IReadOnlyList<Word> words, bool[] consumed,
        List<double> colXs, List<double> rowYs, double pageHeight)
    {
        // Band counts are one less than edge counts, since n edges bound n−1 cells.
        var nCols = colXs.Count - 1;
        var nRows = rowYs.Count - 1;
        if (nCols < 1 || nRows < 1)
            return null;

        var x0 = colXs[0];
        var x1 = colXs[^1];
        var y0 = rowYs[0];
        var y1 = rowYs[^1];

        var grid = new Cell[nRows][];
        for (var ri = 0; ri < nRows; ri++)
        {
            grid[ri] = new Cell[nCols];
            for (var ci = 0; ci < nCols; ci++)
                grid[ri][ci] = new Cell();
        }

        var any = false;
        for (var wi = 0; wi < words.Count; wi++)
        {
            // Words taken by a grid handled earlier in Extract are not reassigned.
            if (consumed[wi])
                continue;
            var bb = words[wi].BoundingBox;
            // Only the centre of each word's box picks its cell, so a word straddling a border
            // goes wholly into the cell holding its centre.
            var cx = (bb.Left + bb.Right) / 2;
            var cy = (bb.Bottom + bb.Top) / 2;
            if (cx < x0 - SnapTol || cx > x1 + SnapTol || cy < y0 - SnapTol || cy > y1 + SnapTol)
                continue;

            var c = BandIndex(colXs, cx);
            var r = BandIndex(rowYs, cy); // 0 = bottommost (PDF space)
            if (c < 0 || r < 0)
                continue;

            // Row edges ascend in PDF y, so band 0 is the bottom row. With nRows=3, r=0 maps to
            // grid row 2.
            var gridRow = nRows - 1 - r; // top-down
            consumed[wi] = true;
            any = true;
            grid[gridRow][c].Words.Add(words[wi]);
        }

        // A grid with no words yields no table, and since consumed was never set for it, those
        // words stay free.
        if (!any)
            return null;

        var md = ToMarkdown(grid, nRows, nCols);
        if (md.Length == 0)
            return null;

        // The box is flipped to top-left page coordinates. With pageHeight 792, y0=100 and y1=300,
        // this gives top 492 and bottom 692.
        int[] bbox =
        [
            (int)Math.Round(x0), (int)Math.Round(pageHeight - y1),
            (int)Math.Round(x1), (int)Math.Round(pageHeight - y0),
        ];
        return new PdfTable(md, bbox);
    }

    // ------------------------------------------------------------------ rendering

    // First row becomes the markdown header.
    private static string ToMarkdown(Cell[][] grid, int nRows, int nCols)
    {
        // Every grid row becomes one pipe row, with an empty cell giving blank space between
        // pipes. A separator row of --- follows row 0, for example "| A | B |" then "| --- | ---
        // |".
        var lines = new List<string>();
        for (var r = 0; r < nRows; r++)
        {
            var cells = new string[nCols];
            for (var c = 0; c < nCols; c++)
                cells[c] = CellText(grid[r][c]);
            lines.Add("| " + string.Join(" | ", cells) + " |");
            if (r == 0)
                lines.Add("| " + string.Join(" | ", Enumerable.Repeat("---", nCols)) + " |");
        }

        return string.Join("\n", lines);
    }

    private static string CellText(Cell cell)
    {
        if (cell.Words.Count == 0)
            return "";

        // Words are ordered top to bottom by negated Bottom, then left to right. A word whose
        // Bottom differs even slightly sorts by height before Left.
        var ordered = cell.Words.OrderBy(w => -w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left);
        var text = string.Join(" ", ordered.Select(w => w.Text));
        // Collapsing all whitespace, newlines included, keeps each cell on a single markdown line.
        text = Regex.Replace(text, @"\s+", " ").Trim();
        return text.Replace("|", @"\|");  // keep the pipe grid intact
    }
}
