/*
 * Finds text in a paragraph flattened by RunFlatten and rewrites character ranges through
 * RunFlatten.Rebuild. Hits lists usable matches and Span picks the nth one or throws. Replace and
 * ReplaceMany write the changes, and Overlaps lets callers discard edits that collide before a
 * rebuild.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.OverlayFill;

/// <summary>
/// 段落内文字替换：经 <see cref="FillTemplate.RunFlatten"/> 展平段落，再按区间重建。
/// </summary>
public static class OverlayText
{
    /// <summary>
    /// find 在段落文字里的所有命中，跨过不可包住内容的命中不算。find 为空时命中整段。
    /// </summary>
    public static List<(int Start, int End)> Hits(FillTemplate.FlatPara flat, string find)
    {
        // An empty find covers the whole paragraph, so a replacement rewrites all of its text.
        if (string.IsNullOrEmpty(find)) return [(0, flat.Text.Length)];
        var hits = new List<(int, int)>();
        // Each search resumes after the previous match, so hits never overlap: "aaa" with find
        // "aa" yields one hit at 0. A match that crosses a barrier is skipped, but the search
        // still moves past it.
        for (int i = flat.Text.IndexOf(find, StringComparison.Ordinal);
             i >= 0;
             i = flat.Text.IndexOf(find, i + find.Length, StringComparison.Ordinal))
            if (!flat.SpansBarrier(i, i + find.Length)) hits.Add((i, i + find.Length));
        return hits;
    }

    public static (int Start, int End) Span(FillTemplate.FlatPara flat, string find, int nth, string dp)
    {
        List<(int Start, int End)> hits = Hits(flat, find);
        if (hits.Count == 0)
            throw new Rpc.RpcException(-32001,
                $"段落 {OverlayLocate.FormatDp(dp)} 里找不到「{find}」。" +
                $"正确形态：find 必须是该段原文里的一段连续文字。下一步：重新读这份 Word 的叠层清单，核对 find / dp。");
        // An nth below 1 means the first hit.
        if (nth < 1) nth = 1;
        if (nth > hits.Count)
            throw new Rpc.RpcException(-32001,
                $"段落 {OverlayLocate.FormatDp(dp)} 里「{find}」只有 {hits.Count} 处，没有第 {nth} 处。" +
                $"正确形态：nth 从 1 起，写这段里实际出现的那一处。下一步：重新读这份 Word 的叠层清单，核对 nth。");
        return hits[nth - 1];
    }

    /// <summary>替换 [start, end) 区间；段落没有文字时直接追加一个 run。</summary>
    public static void Replace(Paragraph para, int start, int end, string value)
    {
        FillTemplate.FlatPara flat = FillTemplate.RunFlatten.Flatten(para);
        if (flat.Text.Length == 0)
        {
            // An empty paragraph has no run to rebuild, so a new run is added with spaces
            // preserved.
            para.AppendChild(new Run(new Text(value) { Space = SpaceProcessingModeValues.Preserve }));
            return;
        }
        // Positions are clamped to the text. For text of length 5, start 7 and end 9 become 5 and
        // 5, an insert at the end.
        start = Math.Max(0, Math.Min(start, flat.Text.Length));
        end = Math.Max(start, Math.Min(end, flat.Text.Length));
        FillTemplate.RunFlatten.Rebuild(flat, [(start, end, value)]);
    }

    /// <summary>两个区间是否相交。两个插入点同位才算相交；插入点落在另一区间内（含起点）算相交；首尾相接不算。</summary>
    public static bool Overlaps((int Start, int End, string Value) a, (int Start, int End, string Value) b)
    {
        // Two inserts collide only at the same point. An insert collides with a range from its
        // start up to, but not including, its end.
        if (a.Start == a.End && b.Start == b.End) return a.Start == b.Start;
        if (a.Start == a.End) return b.Start <= a.Start && a.Start < b.End;
        if (b.Start == b.End) return a.Start <= b.Start && b.Start < a.End;
        return a.Start < b.End && b.Start < a.End;
    }

    /// <summary>同一段里多处替换放进一次重建。</summary>
    public static void ReplaceMany(Paragraph para, IReadOnlyList<(int Start, int End, string Value)> edits)
    {
        if (edits.Count == 0) return;
        FillTemplate.FlatPara flat = FillTemplate.RunFlatten.Flatten(para);
        // Only a single edit on an empty paragraph takes the append path. Several edits still go
        // to Rebuild.
        if (flat.Text.Length == 0 && edits.Count == 1)
        {
            Replace(para, 0, 0, edits[0].Value);
            return;
        }
        FillTemplate.RunFlatten.Rebuild(flat, edits.Select(e => (e.Start, e.End, e.Value)).ToList());
    }
}
