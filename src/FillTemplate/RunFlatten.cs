/*
 * Turns a paragraph's runs into one flat string, plus segments that map each stretch of it back to
 * the Text node it came from, so a placeholder split across several runs can be found by plain
 * string search. Rebuild goes the other way: it takes replacements given as flat offsets and
 * rewrites the Text nodes those offsets fall in. Edits passed to Rebuild are only valid against
 * the FlatPara built from the paragraph before any change.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.FillTemplate;

public static class RunFlatten
{
    /// <summary>段落里手打换行/分页的哨兵：写进展平串、恢复时原样放回。</summary>
    private const char BarrierChar = '\n';

    public static FlatPara Flatten(Paragraph para)
    {
        // The builder, segment list and field depth are shared by the local functions below. Each
        // segment's Start is read from sb.Length before appending, so it always equals that
        // segment's offset in Text.
        var sb = new StringBuilder();
        var segs = new List<FlatSeg>();
        var fieldDepth = 0;
        Walk(para);
        return new FlatPara { Text = sb.ToString(), Segs = segs };

        void AddBarrier()
        {
            segs.Add(new FlatSeg(sb.Length, 1, null, true));
            sb.Append(BarrierChar);
        }

        void AddText(Text t)
        {
            var s = t.Text ?? "";
            if (s.Length == 0)
            {
                return;
            }
            segs.Add(new FlatSeg(sb.Length, s.Length, t, false));
            sb.Append(s);
        }

        void Walk(OpenXmlElement container)
        {
            // Only the kinds named in the switch contribute; any other child of a paragraph or
            // hyperlink falls through and adds nothing.
            foreach (var child in container.ChildElements)
            {
                switch (child)
                {
                    case ParagraphProperties:
                    case ProofError:
                    case BookmarkStart:
                    case BookmarkEnd:
                        break;
                    case Run run:
                        var fieldChar = run.GetFirstChild<FieldChar>();
                        if (fieldChar is not null)
                        {
                            // A field begin adds one barrier and raises the depth. While the depth
                            // is above zero, plain runs are skipped, so a complex field's
                            // instruction and its shown result both stay out. An end at depth zero
                            // is ignored so the depth never goes negative.
                            if (fieldChar.FieldCharType?.Value == FieldCharValues.Begin)
                            {
                                fieldDepth++;
                                AddBarrier();
                            }
                            else if (fieldChar.FieldCharType?.Value == FieldCharValues.End && fieldDepth > 0)
                            {
                                fieldDepth--;
                            }
                        }
                        else if (fieldDepth == 0)
                        {
                            foreach (var r in run.ChildElements)
                            {
                                if (r is Text t)
                                {
                                    AddText(t);
                                }
                                else if (r is Break or TabChar or CarriageReturn)
                                {
                                    // Breaks, tabs and carriage returns all become the same
                                    // barrier, so a placeholder typed across a tab never matches.
                                    AddBarrier();
                                }
                            }
                        }
                        break;
                    case Hyperlink link:
                        Walk(link);
                        break;
                    case SimpleField:
                        AddBarrier();
                        break;
                }
            }
        }
    }

    /// <summary>
    /// 把一批"展平坐标 → 新文字"的改动写回各段的 Text 节点：改动覆盖到的第一段换成新文字，
    /// 其余覆盖到的段删去相应文字；空区间的插入落在结束于该位置的那一段（没有就落在从该位置
    /// 开始的那一段）。改写过的节点保留空白。
    /// </summary>
    public static void Rebuild(FlatPara flat, IReadOnlyList<(int Start, int End, string Text)> edits)
    {
        if (edits.Count == 0)
        {
            return;
        }
        // Barrier segments have no node, so an edit covering a barrier leaves the break, tab or
        // field it stands for in place.
        var leafSegs = flat.Segs.Where(s => !s.Barrier && s.Leaf is not null).ToList();

        var perLeaf = new Dictionary<Text, List<(int Start, int End, string NewText)>>();
        void Queue(Text leaf, int start, int end, string text)
        {
            if (!perLeaf.TryGetValue(leaf, out var es))
            {
                es = [];
                perLeaf[leaf] = es;
            }
            es.Add((start, end, text));
        }

        foreach (var (editStart, editEnd, newText) in edits)
        {
            if (editStart == editEnd)
            {
                // With "ab" at [0,2) and "cd" at [2,4), an insert at 2 matches "ab" (0 < 2 <= 2)
                // and is appended to it. An insert at 0 has no segment ending there, so the
                // fallback picks the one starting at 0. If neither exists, the insert is dropped.
                var victim = leafSegs.LastOrDefault(s => s.Start < editStart && editStart <= s.Start + s.Len)
                             ?? leafSegs.FirstOrDefault(s => s.Start == editStart);
                if (victim?.Leaf is { } vleaf)
                {
                    var insertAt = Math.Clamp(editStart - victim.Start, 0, victim.Len);
                    Queue(vleaf, insertAt, insertAt, newText);
                }
                continue;
            }
            var overlapping = leafSegs
                .Where(s => s.Start < editEnd && s.Start + s.Len > editStart)
                .OrderBy(s => s.Start)
                .ToList();
            if (overlapping.Count == 0)
            {
                continue;
            }
            for (var i = 0; i < overlapping.Count; i++)
            {
                var seg = overlapping[i];
                var lo = Math.Max(editStart, seg.Start);
                var hi = Math.Min(editEnd, seg.Start + seg.Len);
                var localStart = lo - seg.Start;
                var localEnd = hi - seg.Start;
                // The whole replacement goes into the first overlapped node; the others only lose
                // their covered part. For example, edit [1,3) → "X" over "ab","cd" yields "aX" and
                // "d", and each run keeps its own formatting.
                Queue(seg.Leaf, localStart, localEnd, i == 0 ? newText : "");
            }
        }

        foreach (var (leaf, es) in perLeaf)
        {
            var full = leaf.Text ?? "";
            // Edits are applied from the highest start down, so the lower offsets still point at
            // the original characters.
            foreach (var (s, e, ins) in es.OrderByDescending(e => e.Start))
            {
                full = string.Concat(full.AsSpan(0, s), ins.AsSpan(), full.AsSpan(e));
            }
            leaf.Text = full;
            // Preserve keeps leading and trailing spaces of the new text.
            leaf.Space = SpaceProcessingModeValues.Preserve;
        }
    }
}
