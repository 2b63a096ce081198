using System.Text.Json;
using System.Text.RegularExpressions;
using Dorroza.NorraTo.FillTemplate;
using Dorroza.NorraTo.Rpc;
using Dorroza.NorraTo.StyleTemplate;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AText = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace Dorroza.NorraTo.Edit;

/// <summary>
/// Block-level edit primitives over the flat /body grid: insert / replace existing content, or
/// delete a block. Paragraph and table selectors are both supported on the same read grid
/// (/body/p[N], /body/tbl[N]); insert content is formatting-aware via <see cref="BuildBlocks"/>.
/// </summary>
public static partial class EditApply
{
    /// <summary>
    /// 把 <paramref name="props"/> 叠加到段落标记的 run 属性上：先照搬已有的段落标记属性，
    /// 再应用 props（size/bold/颜色…）。
    /// </summary>
    private static void ApplyMarkRunProps(ParagraphProperties pPr, JsonElement props)
    {
        RunProperties rPr = new();
        if (pPr.ParagraphMarkRunProperties is { } existing)
        {
            // A snapshot is taken so the source mark properties stay untouched while they are
            // being cloned.
            foreach (OpenXmlElement child in existing.ChildElements.ToList())
            {
                OpenXmlElement cloned = child.CloneNode(true);
                // Known rPr children go through their typed property, which places them in schema
                // order and replaces any duplicate. Unknown ones are appended at the end.
                if (!TrySetRunChild(rPr, cloned)) rPr.AppendChild(cloned);
            }
        }
        // The props are applied after the existing mark properties are copied, so the props win
        // where both set the same thing.
        ApplyRunProps(rPr, props);
        // The children are cloned again because they already have rPr as their parent, and an
        // element can belong to only one parent.
        pPr.ParagraphMarkRunProperties = new ParagraphMarkRunProperties(rPr.ChildElements
            .Select(c => c.CloneNode(true)).ToArray());
    }

    /// <summary>把 <c>rPr/*</c> 的子元素(字体/字号/颜色/加粗…)写进 <paramref name="rPr"/> 里对应名字的位置。</summary>
    private static bool TrySetRunChild(RunProperties rPr, OpenXmlElement e)
    {
        switch (e)
        {
            case RunStyle:
                rPr.RunStyle = (RunStyle)e;
                return true;
            case RunFonts:
                rPr.RunFonts = (RunFonts)e;
                return true;
            case Bold:
                rPr.Bold = (Bold)e;
                return true;
            case Italic:
                rPr.Italic = (Italic)e;
                return true;
            case Strike:
                rPr.Strike = (Strike)e;
                return true;
            case DoubleStrike:
                rPr.DoubleStrike = (DoubleStrike)e;
                return true;
            case Underline:
                rPr.Underline = (Underline)e;
                return true;
            case FontSize:
                rPr.FontSize = (FontSize)e;
                return true;
            case DocumentFormat.OpenXml.Wordprocessing.Color:
                rPr.Color = (DocumentFormat.OpenXml.Wordprocessing.Color)e;
                return true;
            case Highlight:
                rPr.Highlight = (Highlight)e;
                return true;
            case VerticalTextAlignment:
                rPr.VerticalTextAlignment = (VerticalTextAlignment)e;
                return true;
            case Caps:
                rPr.Caps = (Caps)e;
                return true;
            case SmallCaps:
                rPr.SmallCaps = (SmallCaps)e;
                return true;
        }
        return false;
    }

    public static void Delete(WordprocessingDocument doc, string selector)
    {
        OpenXmlElement node = LocateBlock(doc.MainDocumentPart!.Document!.Body!, selector);
        node.Remove();
    }

    /// <summary>
    /// Returns the elements added, in document order. When <paramref name="afterCursors"/> is given
    /// it records, per selector, the last element inserted after that selector — so later items in a
    /// batch with the same selector append after the previously-inserted ones (in order) instead of
    /// stacking up before the original.
    /// </summary>
    public static IReadOnlyList<OpenXmlElement> Insert(
        WordprocessingDocument doc, string selector, string position, JsonElement content,
        StyleCloneContext? styleClone = null,
        IDictionary<string, OpenXmlElement>? afterCursors = null)
    {
        Body body = doc.MainDocumentPart!.Document!.Body!;
        OpenXmlElement anchor = LocateBlock(body, selector);
        OpenXmlElement cursor = anchor;
        // A recorded cursor is used only for "after" inserts and only while it is still in the
        // tree. If a later edit removed it, the insert falls back to the original anchor.
        if (position != "before" && afterCursors?.TryGetValue(selector, out OpenXmlElement? prev) == true
            && prev.Parent != null)
            cursor = prev;
        // The selector is passed through so BuildBlocks can shape content by anchor kind.
        // Paragraph properties are not inherited on insert.
        List<OpenXmlElement> built = BuildBlocks(doc, content, null, null, null, styleClone, selector);
        if (position == "before")
        {
            // InsertBeforeSelf on the same anchor in forward order keeps the built order, so no
            // reversal is needed here, and no cursor is recorded.
            foreach (OpenXmlElement el in built) anchor.InsertBeforeSelf(el);
        }
        else
        {
            // Each element is placed directly after the cursor, so walking the list backwards
            // leaves it in its original order: built [A,B,C] ends up as cursor,A,B,C.
            foreach (OpenXmlElement el in built.AsEnumerable().Reverse()) cursor.InsertAfterSelf(el);
            // Recording the last built element is what lets the next item with the same selector
            // land after this batch rather than between the anchor and it.
            if (afterCursors != null && built.Count > 0) afterCursors[selector] = built[^1];
        }
        return built;
    }

    /// <summary>
    /// Replace a block with new content. A replaced <i>paragraph</i> is a position in its own right
    /// — typically just a label — so it supplies the new content's paragraph properties and its
    /// replacement run properties. A replaced <i>table</i> (or anything else) is content
    /// being swapped in place, so the new block is taken as authored and only a replaced first
    /// paragraph keeps its paraId, so an earlier read's `#!paraId` selector still resolves.
    /// </summary>
    public static void Replace(WordprocessingDocument doc, string selector, JsonElement content, StyleCloneContext? styleClone = null)
    {
        Body body = doc.MainDocumentPart!.Document!.Body!;
        OpenXmlElement target = LocateBlock(body, selector);
        ParagraphProperties? inheritPPr = (target as Paragraph)?.ParagraphProperties;
        // This is computed before removal because the template comes from the target paragraph's
        // runs.
        RunProperties? replRprTemplate = RunFormatting.ReplacementRunProperties(target as Paragraph);
        List<OpenXmlElement> built = BuildBlocks(doc, content, inheritPPr, null, replRprTemplate, styleClone, null);
        // The paraId is read from the old paragraph and moved to the first built paragraph only. A
        // table or empty build drops it.
        string? paraId = (target as Paragraph)?.ParagraphId?.Value;
        if (paraId != null && built.Count > 0
            && built[0] is Paragraph firstBuilt)
            firstBuilt.ParagraphId = paraId;
        // The new blocks are placed after the target before it is removed, so the position is
        // fixed by the target itself. Reversing keeps the built order.
        foreach (OpenXmlElement el in built.AsEnumerable().Reverse()) target.InsertAfterSelf(el);
        target.Remove();
    }

    /// <summary>
    /// Plain string find/replace: the whole document (body, tables,
    /// headers/footers) by default; <paramref name="selector"/> (--paraId) narrows to one
    /// paragraph; <paramref name="nth"/> (one-based) picks the nth match when not doing all.
    /// Returns the number of replacement sites.
    /// </summary>
    public static int ReplaceText(
        WordprocessingDocument doc, string find, string @with,
        bool all, string? selector = null, int nth = 1)
    {
        if (string.IsNullOrEmpty(find))
            throw new RpcException(RpcErrorCodes.InvalidParams, "replaceText 的 find 不能为空");
        return selector != null
            ? ReplaceTextInPara(doc, selector, find, @with, all, nth)
            : ReplaceTextAll(doc, find, @with, all);
    }

    /// <summary>
    /// Run-aware replace inside one paragraph: among <i>barrier-free</i> matches (see
    /// <see cref="FlatPara.SpansBarrier"/>), it replaces every one (<paramref name="all"/>) or the
    /// nth one (<paramref name="nth"/>).
    /// </summary>
    private static int ReplaceTextInPara(
        WordprocessingDocument doc, string selector, string find, string replacement, bool all, int nth)
    {
        Body body = doc.MainDocumentPart!.Document!.Body!;
        // A "dp_" or "#" prefix is stripped to leave the bare paraId. Any other string is used as
        // the id itself.
        string pid = selector.StartsWith("dp_", StringComparison.Ordinal) ? selector[3..]
            : selector.StartsWith('#') ? selector[1..] : selector;
        Paragraph target = FindByParaId(body, pid)
            ?? throw new RpcException(-32000,
                $"段落 {selector} 没找到（可能被删了，重新读一次）");
        FlatPara fp = RunFlatten.Flatten(target);
        List<(int Start, int End)> spans = [];
        for (int pos = fp.Text.IndexOf(find, StringComparison.Ordinal); pos >= 0;
             pos = fp.Text.IndexOf(find, pos + find.Length, StringComparison.Ordinal))
        {
            // Matches crossing a barrier are dropped before counting, so nth counts only the
            // replaceable matches.
            if (!fp.SpansBarrier(pos, pos + find.Length)) spans.Add((pos, pos + find.Length));
        }
        if (spans.Count == 0) return 0;
        List<(int Start, int End, string Text)> reps;
        // nth is one-based. An nth past the last match replaces nothing and returns 0.
        if (!all) reps = nth > spans.Count
            ? []
            : [(spans[nth - 1].Start, spans[nth - 1].End, replacement)];
        else reps = spans.Select(s => (s.Start, s.End, replacement)).ToList();
        if (reps.Count == 0) return 0;
        RunFlatten.Rebuild(fp, reps);
        return reps.Count;
    }

    /// <summary>
    /// Whole-document string replace (the no-selector case): the body in document order, then
    /// every header, then every footer. Replaced runs keep their own properties. Known limitation:
    /// text split across runs (mid-sentence format / revision boundaries) is not matched.
    /// </summary>
    private static int ReplaceTextAll(WordprocessingDocument doc, string find, string replacement, bool all)
    {
        int n = 0;
        foreach (OpenXmlElement root in TextSearchRoots(doc.MainDocumentPart))
        {
            foreach (AText at in root.Descendants<AText>())
            {
                // In single mode the walk stops after the first text element that changed. Only
                // its first occurrence is replaced, so nth has no effect without a selector.
                if (!all && n > 0) return n;
                string existing = at.Text;
                // Each text element is checked alone, so a match split across runs is never seen
                // here.
                if (existing.Length == 0 || !existing.Contains(find, StringComparison.Ordinal)) continue;
                if (all)
                {
                    // The number of matches is the length removed divided by the length of find.
                    // For "aXbXc" with find "X", that is (5 - 3) / 1 = 2. Matches do not overlap.
                    n += (existing.Length - existing.Replace(find, "").Length) / find.Length;
                    at.Text = existing.Replace(find, replacement);
                }
                else
                {
                    int i = existing.IndexOf(find, StringComparison.Ordinal);
                    at.Text = existing[..i] + replacement + existing[(i + find.Length)..];
                    n += 1;
                }
                // Preserve is set so that leading or trailing spaces in the new text are not
                // collapsed by Word.
                at.Space = SpaceProcessingModeValues.Preserve;
            }
        }
        return n;
    }

    /// <summary>Yield the body, then every header part, then every footer part, in that order.</summary>
    private static IEnumerable<OpenXmlElement> TextSearchRoots(MainDocumentPart? main)
    {
        if (main?.Document?.Body is { } body) yield return body;
        foreach (HeaderPart part in main?.HeaderParts ?? Enumerable.Empty<HeaderPart>())
            if (part.Header is { } h) yield return h;
        foreach (FooterPart part in main?.FooterParts ?? Enumerable.Empty<FooterPart>())
            if (part.Footer is { } f) yield return f;
    }

    /// <summary>
    /// Clone an existing paragraph for a copyLike template (新格式照搬模式): the whole paragraph
    /// is deep-copied, given a fresh paraId, stripped of any SectionProperties in its paragraph
    /// properties, and prepared for insertion into <paramref name="dest"/>.
    /// `like` accepts `#id` or a `/body/p[N]` address.
    /// </summary>
    private static Paragraph CloneLikeParagraph(
        WordprocessingDocument source, WordprocessingDocument dest, string selector, HashSet<string> used)
    {
        OpenXmlElement anchor = LocateBlock(source.MainDocumentPart!.Document!.Body!, selector);
        if (anchor is not Paragraph src)
            throw new RpcException(RpcErrorCodes.InvalidParams,
                $"like 指向的 '{selector}' 不是段落，没法照搬它的格式。");
        Paragraph like = (Paragraph)src.CloneNode(true);
        // A fresh paraId stops the copy from colliding with its source or any id already in used.
        like.ParagraphId = Read.ParaIds.New(used);
        // Section properties are removed so the copy does not bring in a section break.
        like.ParagraphProperties?.RemoveAllChildren<SectionProperties>();
        // Ids inside the clone are prepared against the destination's drawing ids, which may be a
        // different document from the source.
        CloneSafety.Prepare(like, CloneSafety.DocPropertyIds(dest));
        return like;
    }

    /// <summary>
    /// The run properties of each run in <paramref name="para"/>, in order (null for no rPr).
    /// </summary>
    private static List<RunProperties?> RunRprsOf(Paragraph para) =>
        para.Elements<Run>().Select(run => run.RunProperties is { } r ? (RunProperties?)r.CloneNode(true) : null).ToList();

    private static void ClearParagraphRuns(Paragraph para)
    {
        // Both loops take a snapshot first because removing while enumerating Elements would break
        // iteration. Only direct children are removed.
        foreach (Hyperlink h in para.Elements<Hyperlink>().ToList()) h.Remove();
        foreach (Run run in para.Elements<Run>().ToList()) run.Remove();
    }

    /// <summary>
    /// Set a paragraph's visible text, preserving its style and run properties: the style lives in
    /// its <see cref="ParagraphProperties"/> (re-fill only touches <see cref="AText"/>) and the first
    /// run's rPr holds the look. Every additional run and hyperlink is dropped (multi-run bodies
    /// such as inline marks must be templated with an array spec).
    /// </summary>
    internal static void ReplaceParagraphText(Paragraph para, string text)
    {
        foreach (Hyperlink link in para.Elements<Hyperlink>().ToList()) link.Remove();
        List<Run> runs = para.Elements<Run>().ToList();
        // A paragraph with no runs gets a bare run with no formatting.
        if (runs.Count == 0)
        {
            para.AppendChild(new Run(new AText(text) { Space = SpaceProcessingModeValues.Preserve }));
            return;
        }
        Run first = runs[0];
        // Everything except rPr is cleared from the first run, so its formatting stays while old
        // text, breaks and tabs go.
        foreach (OpenXmlElement child in first.ChildElements.Where(item => item is not RunProperties).ToList())
            child.Remove();
        first.AppendChild(new AText(text) { Space = SpaceProcessingModeValues.Preserve });
        foreach (Run run in runs.Skip(1)) run.Remove();
    }

    /// <summary>Pick the nth run's rPr (or the last non-null one past the end), or null when none exist.</summary>
    private static RunProperties? PickRunRpr(List<RunProperties?> rprs, int index)
    {
        if (rprs == null || rprs.Count == 0) return null;
        // An index past the end falls back to the last run that had properties. A result is still
        // null if all runs had none.
        var rpr = index < rprs.Count ? rprs[index] : rprs.LastOrDefault(rp => rp != null);
        // A clone is returned so that callers can attach it without taking it from the list.
        return rpr is { } r ? (RunProperties)r.CloneNode(true) : null;
    }

    /// <summary>
    /// A body-level element by selector: #paraId, /body/p[n] (paragraph), /body/tbl[n] (table),
    /// or body-level header[n]/footer[n]/p[m] (the p[m]'th paragraph of the nth header/footer).
    /// </summary>
    private static OpenXmlElement LocateBlock(Body body, string selector)
    {
        // Normalising first lets a "dp_" id reach the "#" branch.
        selector = NormParaSel(selector);
        if (selector.StartsWith('#'))
        {
            return FindByParaId(body, selector[1..])
                ?? throw new RpcException(-32000,
                    $"段落 #{selector[1..]} 没找到（可能被删了，重新 docx_read）");
        }
        // Header and footer addresses are tried before the /body pattern, which would reject them.
        Paragraph? hf = FindHeaderFooterPara(body, selector, out _);
        if (hf != null) return hf;
        Match m = Regex.Match(selector, @"^/body/(p|tbl)\[(\d+)\]$");
        if (!m.Success)
            throw new RpcException(RpcErrorCodes.InvalidParams,
                $"insert/replace 锚点支持 #<paraId> / /body/p[N] / /body/tbl[N] / /header[N]/p[M] / /footer[N]/p[M]：{selector}");
        // The index is one-based. p[0] becomes -1, which ElementAtOrDefault turns into null and so
        // reports not found.
        int i = int.Parse(m.Groups[2].Value) - 1;
        // Only direct children of the body are counted, so paragraphs inside tables are not
        // addressed by /body/p[N].
        OpenXmlElement? el = m.Groups[1].Value == "p"
            ? body.Elements<Paragraph>().ElementAtOrDefault(i)
            : body.Elements<Table>().ElementAtOrDefault(i);
        if (el == null) throw new RpcException(-32000, $"not found: {selector}");
        return el;
    }

    /// <summary>
    /// Whether a selector addresses a table (ends in `/tbl[N]`, case-insensitive).
    /// </summary>
    private static bool IsTableSelector(string? selector) =>
        !string.IsNullOrEmpty(selector) &&
        Regex.IsMatch(selector, @"/tbl\[\d+\]$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Whether a selector addresses a paragraph: a `dp_` or `#` paraId, `/body/p[N]`, or
    /// `/header[N]/p[M]` / `/footer[N]/p[M]`. Table and run selectors are not paragraphs.
    /// </summary>
    private static bool IsParagraphSelector(string? selector)
    {
        // Run and table selectors are excluded first, because a paraId prefix check alone would
        // also accept them.
        if (string.IsNullOrEmpty(selector) ||
            IsTableSelector(selector) ||
            Regex.IsMatch(selector, @"/r\[\d+\]$")) return false;
        // "dp_" is matched without regard to case here, while ReplaceTextInPara strips it only
        // when the case matches exactly.
        return selector.StartsWith("dp_", StringComparison.OrdinalIgnoreCase) ||
               selector.StartsWith('#') ||
               Regex.IsMatch(selector, @"^/body/p\[\d+\]$") ||
               Regex.IsMatch(selector, @"^/(header|footer)\[\d+\]/p\[\d+\]$");
    }
}
