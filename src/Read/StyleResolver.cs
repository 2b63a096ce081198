/*
 * Computes the effective formatting of Word paragraphs, runs and style definitions in an Open XML
 * document, tagging each value with the layer it came from, and also renders list numbers and
 * footnote/endnote text. The constructor indexes styles by id once. ResolveRun and
 * ResolveParagraph then fold layers from docDefaults through the basedOn chain to direct
 * formatting into one dictionary, where Set lets each later layer overwrite a key. All numbering
 * lookups share one path: the effective numPr comes from the paragraph or its style chain,
 * LevelsOf maps a numId to nine level slots, and FormatNumber renders them. ComputeNumbering must
 * run over a body before CurrentNumber returns anything for its paragraphs.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Level = DocumentFormat.OpenXml.Wordprocessing.Level;

namespace Dorroza.NorraTo.Read;

/// <summary>样式解析器：DocDefaults → basedOn 链(自底向上)→ 段落标记 rPr → direct rPr，
/// 逐格并记录每个有效值的来源。注意 w:rFonts 按属性逐个取值(ascii/hAnsi/eastAsia/cs 各自覆盖)。</summary>
public sealed class StyleResolver
{
    private readonly WordprocessingDocument _doc;
    private readonly Styles? _styles;
    /// <summary>
    /// Style lookup by exact, case-sensitive id; if two styles share an id, the later one in
    /// styles.xml replaces the earlier.
    /// </summary>
    private readonly Dictionary<string, Style> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// Paragraph style used when a paragraph has no pStyle; if several paragraph styles are marked
    /// default, the last one read wins.
    /// </summary>
    private string? _defaultParaStyleId;
    /// <summary>
    /// Note caches, built on first access and kept for the resolver's lifetime; null means not
    /// built yet.
    /// </summary>
    private Dictionary<long, string>? _footnotes, _endnotes;

    public StyleResolver(WordprocessingDocument doc)
    {
        _doc = doc;
        // A missing part anywhere along this path leaves _styles null, and then no docDefaults or
        // style layer contributes to any resolution.
        _styles = doc.MainDocumentPart?.StyleDefinitionsPart?.Styles;
        if (_styles is not null)
            foreach (var st in _styles.Elements<Style>())
            {
                var id = st.StyleId?.Value;
                if (id is not null) _byId[id] = st;
                if (st.Type?.Value == StyleValues.Paragraph && st.Default?.Value == true) _defaultParaStyleId = id;
            }
    }

    /// <summary>解析一个 run 继承到的所有有效属性(来源 → 值)。</summary>
    public Dictionary<string, ResolvedValue> ResolveRun(Run run, Paragraph para)
    {
        // Every layer below merges into this one dictionary in order, so a key set by a later
        // layer overwrites an earlier one and records the later source.
        var acc = new Dictionary<string, ResolvedValue>(StringComparer.Ordinal);

        // 1) docDefaults
        if (_styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle is { } def)
            MergeRunProps(acc, ToRunProperties(def), "/docDefaults");

        // 2) 段落样式链(按 basedOn 自底向上)
        var pstyle = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? _defaultParaStyleId;
        // Chain returns the root first, so for Heading1 basedOn Normal, Normal's run properties
        // merge before Heading1's and Heading1 wins any shared key.
        foreach (var st in Chain(pstyle))
            if (st.StyleRunProperties is { } srp)
                MergeRunProps(acc, ToRunProperties(srp), $"/styles/{st.StyleId?.Value}");

        // 3) 段落标记 rPr(部分样式属性实际取自此处,须一并解析)
        if (para.ParagraphProperties?.ParagraphMarkRunProperties is { } pmrPr)
            MergeRunProps(acc, ToRunProperties(pmrPr), "/direct");

        // 4) 字符样式(w:rStyle)
        var rstyle = run.RunProperties?.RunStyle?.Val?.Value;
        // The character style chain merges after the paragraph style and paragraph mark layers, so
        // its values override theirs key by key.
        foreach (var st in Chain(rstyle))
            if (st.StyleRunProperties is { } srp)
                MergeRunProps(acc, ToRunProperties(srp), $"/styles/{st.StyleId?.Value}");

        // 5) direct 格式
        if (run.RunProperties is { } direct)
            MergeRunProps(acc, direct, "/direct");

        // A key that no layer supplied is absent rather than filled with a default.
        return acc;
    }

    /// <summary>解析一个样式定义本身(非继承视角)的有效属性(来源 → 值)。
    /// 用于 styles.xml 层的样式模板：字符样式(rStyle)、段落样式(pStyle)都是
    /// 各自独立的可继承特征集合，应当直接剖取而不是反走引用方向求公共后代。</summary>
    public Dictionary<string, ResolvedValue> ResolveStyleDefinition(Style style)
    {
        // Only the style's own elements are read; its basedOn ancestors are not merged, so
        // inherited values do not appear here.
        var acc = new Dictionary<string, ResolvedValue>(StringComparer.Ordinal);
        var sid = style.StyleId?.Value;

        if (style.StyleRunProperties is { } srp)
            MergeRunProps(acc, ToRunProperties(srp), $"/styles/{sid}");
        if (style.StyleParagraphProperties is { } spp)
            MergeParaProps(acc, spp, $"/styles/{sid}");
        if (style.StyleTableProperties is { } tps)
        {
            // A null result from BordersRead leaves the borders key out.
            if (NodeBuilders.BordersRead(tps.TableBorders, isCell: false) is { } borders)
                Set(acc, "borders", borders, $"/styles/{sid}");
            // A fill of auto, in any letter case, counts as no shading and is not recorded.
            if (tps.Shading?.Fill?.Value is { } fill
                && !string.Equals(fill, "auto", StringComparison.OrdinalIgnoreCase))
                Set(acc, "shading", fill, $"/styles/{sid}");
        }
        return acc;
    }

    /// <summary>
    /// Walks basedOn upward and returns the styles root first. The walk stops at a null id, an id
    /// not in _byId, or an id already visited, so A basedOn B basedOn A yields [B, A] for A; a null
    /// or unknown styleId gives an empty list.
    /// </summary>
    public List<Style> Chain(string? styleId)
    {
        var list = new List<Style>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? id = styleId;
        while (id is not null && seen.Add(id) && _byId.TryGetValue(id, out var st))
        {
            list.Add(st);
            id = st.BasedOn?.Val?.Value;
        }
        list.Reverse();
        return list;
    }

    /// <summary>
    /// Returns null for an unknown id; the comparison is case-sensitive.
    /// </summary>
    public Style? FindStyle(string styleId) => _byId.GetValueOrDefault(styleId);
    /// <summary>
    /// Same list as Chain, root first.
    /// </summary>
    internal IEnumerable<Style> TableStyleChain(string? styleId) => Chain(styleId);
    public IEnumerable<Style> AllStyles => _byId.Values;

    // ---------- 脚注/尾注 ----------

    public string? FootnoteText(long id) => (_footnotes ??= BuildNotes(_doc.MainDocumentPart?.FootnotesPart?.Footnotes?.Elements<Footnote>())).GetValueOrDefault(id);
    /// <summary>
    /// Each cache is filled by the first call to either its Text method or its All property, and
    /// every later call reuses it.
    /// </summary>
    public string? EndnoteText(long id) => (_endnotes ??= BuildNotes(_doc.MainDocumentPart?.EndnotesPart?.Endnotes?.Elements<Endnote>())).GetValueOrDefault(id);
    public IReadOnlyDictionary<long, string> AllFootnotes => _footnotes ??= BuildNotes(_doc.MainDocumentPart?.FootnotesPart?.Footnotes?.Elements<Footnote>());
    public IReadOnlyDictionary<long, string> AllEndnotes => _endnotes ??= BuildNotes(_doc.MainDocumentPart?.EndnotesPart?.Endnotes?.Elements<Endnote>());

    /// <summary>
    /// Maps each note id to the note's InnerText, which concatenates all its text without
    /// separators; a missing part gives an empty map, and a repeated id keeps the last note.
    /// </summary>
    private static Dictionary<long, string> BuildNotes(IEnumerable<OpenXmlElement>? notes)
    {
        var dict = new Dictionary<long, string>();
        if (notes is null) return dict;
        foreach (var n in notes)
        {
            // Ids of 0 and below are skipped, which excludes the separator notes that usually carry
            // those ids.
            var id = (n as Footnote)?.Id?.Value ?? (n as Endnote)?.Id?.Value;
            if (id is > 0) dict[id.Value] = n.InnerText; // 按注释自身 w:id 对齐取文本
        }
        return dict;
    }

    /// <summary>样式的 w:outlineLvl(0..8) → 标题等级 1..9；非标题返回 null。</summary>
    public int? StyleHeadingLevel(string? styleId)
    {
        if (styleId is null || !_byId.TryGetValue(styleId, out var sty)) return null;
        var o = sty.StyleParagraphProperties?.OutlineLevel?.Val?.Value;
        // outlineLvl 0 gives level 1 and 8 gives 9; 9, any other value, or no outlineLvl on this
        // style itself gives null, since basedOn is not followed.
        return o is >= 0 and <= 8 ? o.Value + 1 : null;
    }

    /// <summary>
    /// Takes RunProperties so its typed accessors work; docDefaults and style run properties reach
    /// here through ToRunProperties.
    /// </summary>
    private static void MergeRunProps(Dictionary<string, ResolvedValue> acc, RunProperties rPr, string source)
    {
        void Set(string key, object? value) => StyleResolver.Set(acc, key, value, source);

        if (rPr.RunFonts is { } f)
        {
            // ↓ 关键：按属性逐个取值，不能"整体覆盖"
            Set("font.ascii", f.Ascii?.Value);
            // An attribute absent from this rFonts yields null, which Set ignores, so a run that
            // sets only eastAsia keeps the ascii font from its style.
            Set("font.eastAsia", f.EastAsia?.Value);
            Set("font.hAnsi", f.HighAnsi?.Value);
            Set("font.cs", f.ComplexScript?.Value);
        }
        // A toggle element without w:val means on, so <w:b/> stores true; an explicit false is
        // stored too and overrides an inherited true.
        if (rPr.Bold is not null) Set("bold", rPr.Bold.Val?.Value ?? true);
        if (rPr.Italic is not null) Set("italic", rPr.Italic.Val?.Value ?? true);
        if (rPr.Strike is not null) Set("strike", rPr.Strike.Val?.Value ?? true);
        // Enumerated values are stored as their XML text through InnerText.
        if (rPr.Underline?.Val is { } u) Set("underline", u.InnerText);
        // sz is in half-points: 21 becomes 10.5pt and 24 becomes 12pt; a non-integer value is
        // skipped and the earlier layer's size stays.
        if (rPr.FontSize?.Val?.Value is { } fs && int.TryParse(fs, out var half))
            Set("size", FormattableString.Invariant($"{half / 2.0:0.#}pt")); // OOXML 字号单位为半磅
        if (rPr.Color?.Val?.Value is { } c) Set("color", c);
        if (rPr.Highlight?.Val is { } h) Set("highlight", h.InnerText);
        if (rPr.Caps is not null) Set("caps", rPr.Caps.Val?.Value ?? true);
        if (rPr.VerticalTextAlignment?.Val is { } v) Set("vertAlign", v.InnerText);
    }

    // ---------- 段落属性解析 ----------

    /// <summary>解析段落生效属性：DocDefaults → 段落样式 basedOn 链 → 段落直接格式。</summary>
    public Dictionary<string, ResolvedValue> ResolveParagraph(Paragraph para)
    {
        var acc = new Dictionary<string, ResolvedValue>(StringComparer.Ordinal);
        if (_styles?.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle is { } def)
            MergeParaProps(acc, def, "/docDefaults");
        // Same default-style fallback as ResolveRun, so a paragraph without pStyle inherits the
        // default paragraph style's chain.
        var pstyle = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? _defaultParaStyleId;
        foreach (var st in Chain(pstyle))
            if (st.StyleParagraphProperties is { } spp)
                MergeParaProps(acc, spp, $"/styles/{st.StyleId?.Value}");
        // Direct paragraph properties merge last and override the style chain key by key.
        if (para.ParagraphProperties is { } direct)
            MergeParaProps(acc, direct, "/direct");
        return acc;
    }

    /// <summary>
    /// Takes OpenXmlElement because docDefaults pPr, style pPr and paragraph pPr are different SDK
    /// types; GetFirstChild reads the same children from each.
    /// </summary>
    private static void MergeParaProps(Dictionary<string, ResolvedValue> acc, OpenXmlElement pPr, string source)
    {
        // 对齐
        if (pPr.GetFirstChild<Justification>()?.Val is { } jc)
            StyleResolver.Set(acc, "align", jc.InnerText, source);

        // 行距 / 段前 / 段后
        if (pPr.GetFirstChild<SpacingBetweenLines>() is { } sb)
        {
            // Twip values become points, e.g. before=240 gives 12pt.
            if (sb.Before?.Value is { } bef) StyleResolver.Set(acc, "spaceBefore", TwipsToPt(bef), source);
            if (sb.After?.Value is { } aft) StyleResolver.Set(acc, "spaceAfter", TwipsToPt(aft), source);
            // The meaning of the line value depends on lineRule; LineSpacingDesc handles both
            // cases.
            if (sb.Line?.Value is { } lv) StyleResolver.Set(acc, "lineSpacing", LineSpacingDesc(lv, sb.LineRule?.Value), source);
        }

        // 缩进（twip → pt）
        if (pPr.GetFirstChild<Indentation>() is { } ind)
        {
            if (ind.Left?.Value is { } l) StyleResolver.Set(acc, "indentLeft", TwipsToPt(l), source);
            if (ind.Right?.Value is { } r) StyleResolver.Set(acc, "indentRight", TwipsToPt(r), source);
            // firstLine and hanging use separate keys, so a layer that sets hanging does not
            // remove a firstLine inherited from another layer.
            if (ind.FirstLine?.Value is { } fl) StyleResolver.Set(acc, "firstLineIndent", TwipsToPt(fl), source);
            if (ind.Hanging?.Value is { } h) StyleResolver.Set(acc, "hangingIndent", TwipsToPt(h), source);
        }

        // 分页控制（KeepNext / KeepLines / PageBreakBefore 均为 PPr 直接子）
        // An explicit off is stored too, so it overrides an on inherited from the style.
        if (pPr.GetFirstChild<KeepNext>() is { } keepNext) StyleResolver.Set(acc, "keepNext", IsOn(keepNext), source);
        if (pPr.GetFirstChild<KeepLines>() is { } keepLines) StyleResolver.Set(acc, "keepLines", IsOn(keepLines), source);
        if (pPr.GetFirstChild<PageBreakBefore>() is { } pageBreak) StyleResolver.Set(acc, "pageBreakBefore", IsOn(pageBreak), source);
    }

    /// <summary>按 OOXML 语义判定布尔型"On/Off"属性是"开启还是关闭"。
    /// <code>
    /// 元素                      | val 属性取值           | 语义
    /// --------------------------|------------------------|-----
    /// 不存在的元素              |                        | 假
    /// &lt;w:b/&gt;                    | 不存在                 | 真（省略 val 等价于 val="true"）
    /// &lt;w:b w:val="true"/&gt;       | "1" / "true"           | 真
    /// &lt;w:b w:val="false"/&gt;      | "0" / "false"          | 假（显式关闭）
    /// </code></summary>
    private static bool IsOn(OnOffType? e) => e is not null && (e.Val?.Value ?? true);

    /// <summary>
    /// Divides by 20 because a point is 20 twips, e.g. 360 gives 18pt and 90 gives 4.5pt; text that
    /// does not parse is returned unchanged, without a unit.
    /// </summary>
    private static string TwipsToPt(string twips) =>
        double.TryParse(twips, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? FormattableString.Invariant($"{v / 20.0:0.#}pt") : twips;

    /// <summary>
    /// For exact and atLeast the value is in twips; otherwise, a missing lineRule included, it is
    /// in 240ths of a line, so 360 gives 1.5 and 276 gives 1.15.
    /// </summary>
    private static string LineSpacingDesc(string line, LineSpacingRuleValues? rule)
    {
        if (!double.TryParse(line, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) return line;
        return rule == LineSpacingRuleValues.Exact || rule == LineSpacingRuleValues.AtLeast
            ? FormattableString.Invariant($"{v / 20.0:0.#}pt")   // exact/atLeast：twip → pt
            : FormattableString.Invariant($"{v / 240.0:0.##}");  // auto：240/line → 倍数
    }

    /// <summary>
    /// A null value leaves any earlier entry in place, which is how a layer that does not mention a
    /// property keeps the inherited one.
    /// </summary>
    private static void Set(Dictionary<string, ResolvedValue> acc, string key, object? value, string source)
    {
        if (value is null) return;
        acc[key] = new ResolvedValue(value, source);   // 单个键，后来者覆盖
    }

    // ---------------------------------------------------------------
    // 自动编号
    // ---------------------------------------------------------------

    private static RunProperties ToRunProperties(OpenXmlElement src)
    {
        // Deep-clones each child into a new RunProperties so MergeRunProps can read style and
        // docDefaults run properties with the same typed accessors, leaving the source elements in
        // their own tree.
        var rPr = new RunProperties();
        foreach (var child in src.ChildElements) rPr.AppendChild(child.CloneNode(true));
        return rPr;
    }

    /// <summary>沿样式 basedOn 链自底向上找 numPr（StyleParagraphProperties 即可，无需 Descendants）。</summary>
    private NumberingProperties? StyleNumPr(Style? style)
    {
        // Records visited basedOn ids so a cycle ends the loop.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (style is not null)
        {
            // A numPr without numId is passed over, so a style that only sets ilvl does not stop
            // the search; the first numPr with a numId, nearest the starting style, is returned
            // whole.
            if (style.StyleParagraphProperties?.NumberingProperties is { NumberingId: not null } np) return np;
            var basedOn = style.BasedOn?.Val?.Value;
            if (basedOn is null || !seen.Add(basedOn)) break;
            style = _byId.GetValueOrDefault(basedOn);   // 用已有的 ById 索引，不调 FindStyle
        }
        return null;
    }

    /// <summary>段落的有效编号定义：id 和 ilvl 在同一处链上各自沿着查找(段落 → Normal → basedOn …)，
    /// 而不是各自独立地找第一个出现的——否则直接设了 numId 的正文段落会继承到 Normal 的 ilvl。</summary>
    public NumberingProperties? EffectiveNumberingProperties(Paragraph para)
    {
        var direct = para.ParagraphProperties?.NumberingProperties;
        // A direct numPr counts only when it carries numId; its ilvl then comes from the same
        // element and is never mixed with a style's.
        if (direct?.NumberingId is not null) return direct;
        var styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? _defaultParaStyleId;
        return StyleNumPr(styleId is null ? null : _byId.GetValueOrDefault(styleId));
    }

    /// <summary>段落有效 numPr 对应层级（ilvl）的缩进。
    /// 列表项的缩进从 numbering.xml 的 w:lvl/w:pPr/w:ind 取；
    /// numId 为 0(不编号)、编号定义或该层级不存在时返回 null。</summary>
    public Indentation? NumberingLevelIndent(Paragraph para)
    {
        var eff = EffectiveNumberingProperties(para);
        // numId 0 explicitly turns numbering off, so it returns null just like a missing numId.
        if (eff?.NumberingId?.Val?.Value is not int numId || numId == 0) return null;
        var ilvl = eff.NumberingLevelReference?.Val?.Value ?? 0;
        // ilvl is clamped into 0..8, so 12 reads level 8; a missing ilvl means level 0.
        var lvl = LevelsOf(numId)?[Math.Clamp(ilvl, 0, 8)];
        // Inside w:lvl the SDK exposes w:pPr as PreviousParagraphProperties.
        return lvl?.GetFirstChild<PreviousParagraphProperties>()?.GetFirstChild<Indentation>();
    }

    /// <summary>numId + ilvl → 该编号定义的描述文本。</summary>
    private string? Describe(int numId, int ilvl, string source)
    {
        var numbering = _doc.MainDocumentPart?.NumberingDefinitionsPart?.Numbering;
        if (numbering is null) return null;

        // Resolves numId to its w:num, then to the abstractNum it names; either one missing gives
        // null.
        var inst = numbering.Elements<NumberingInstance>()
                            .FirstOrDefault(n => n.NumberID?.Value == numId);
        var absId = inst?.AbstractNumId?.Val?.Value;
        if (absId is null) return null;

        var abs = numbering.Elements<AbstractNum>()
                           .FirstOrDefault(a => a.AbstractNumberId?.Value == absId);
        // A level without an ilvl attribute counts as level 0; when none matches, the text gives
        // numId and ilvl instead of format and pattern.
        var lvl = abs?.Elements<Level>().FirstOrDefault(l => (l.LevelIndex?.Value ?? 0) == ilvl);
        if (lvl is null) return $"自动编号 源={source} numId={numId} lvl={ilvl}";

        var fmt = lvl.NumberingFormat?.Val?.InnerText;
        var text = lvl.LevelText?.Val?.Value;
        return $"自动编号 源={source} fmt={fmt} 形态=\"{text}\"";
    }

    /// <summary>判定段落编号是否属于有序列表(非 bullet / none)。
    /// 优先 direct，否则走样式 StyleNumPr；格式读不到时返回 false。</summary>
    public bool ParagraphNumberingIsOrdered(NumberingProperties? direct, string? styleId)
    {
        // Same direct-first rule as EffectiveNumberingProperties, but with the style id supplied
        // by the caller.
        var np = direct?.NumberingId is not null ? direct : StyleNumPr(styleId is null ? null : _byId.GetValueOrDefault(styleId));
        if (np?.NumberingId?.Val?.Value is not int numId) return false;

        var levels = LevelsOf(numId);
        var ilvl = np.NumberingLevelReference?.Val?.Value ?? 0;
        // ilvl outside 0..8 returns false here instead of being clamped as in
        // NumberingLevelIndent.
        if (levels is null || ilvl < 0 || ilvl > 8) return false;

        var fmt = levels[ilvl]?.NumberingFormat?.Val?.InnerText;
        // Any format other than bullet or none counts as ordered, e.g. decimal, lowerLetter or
        // chineseCounting.
        return fmt is not null && fmt != "bullet" && fmt != "none";
    }

    /// <summary>样式编号定义描述；沿样式及祖先样式取 numPr，并沿 numId 链查 abstractNum。</summary>
    public string? StyleNumberingDesc(Style style)
    {
        // Follows basedOn ancestors, so a style inherits numbering from a parent that defines it.
        var np = StyleNumPr(style);
        if (np?.NumberingId?.Val?.Value is not int numId) return null;
        return Describe(numId, np.NumberingLevelReference?.Val?.Value ?? 0, source: "样式");
    }

    // ---- 分页控制 ----

    /// <summary>段落是否生效 keepNext：段落直接格式优先，否则沿样式 basedOn 链
    /// 自顶向下取首个非 null 设定（direct > 后代样式 > 祖先样式）。</summary>
    public bool ParagraphKeepNext(Paragraph para)
    {
        var direct = para.ParagraphProperties?.KeepNext;
        // Direct keepNext decides even when it is an explicit false; a bare <w:keepNext/> means
        // true.
        if (direct is not null) return direct.Val?.Value ?? true;
        var sid = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? _defaultParaStyleId;
        var chain = Chain(sid);
        // Scans from the most derived style toward the root, so a child's setting beats its
        // parent's; no setting anywhere gives false, and docDefaults are not consulted.
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            var kn = chain[i].StyleParagraphProperties?.KeepNext;
            if (kn is not null) return kn.Val?.Value ?? true;
        }
        return false;
    }

    /// <summary>段落编号定义描述。
    /// direct 优先；direct 不存在时合并样式及祖先样式 numPr（后代覆盖祖先）。</summary>
    public string? ParagraphNumberingDesc(NumberingProperties? direct, string? styleId)
    {
        var fromDirect = direct?.NumberingId is not null;
        var np = fromDirect ? direct : StyleNumPr(styleId is null ? null : _byId.GetValueOrDefault(styleId));
        if (np?.NumberingId?.Val?.Value is not int numId) return null;
        return Describe(numId, np.NumberingLevelReference?.Val?.Value ?? 0, source: fromDirect ? "段落" : "样式");
    }

    // ---- 自动编号显示文本(计数器) ----

    /// <summary>正文段落 → 显示文本(如 "1." / "(1)" / "一、")。
    /// 按 (numId, ilvl) 维护计数器：同层递增，更深层重置；编号定义缺失或层级越界的段落跳过(不占位)。</summary>
    public void ComputeNumbering(Body body)
    {
        var result = new Dictionary<Paragraph, string>();
        // One counter array per numId, slot i holding the last number shown at ilvl i; two numIds
        // sharing one abstractNum count independently.
        var counters = new Dictionary<int, int[]>();

        // Descendants visits paragraphs in document order, including those nested in tables, so
        // counting continues through them.
        foreach (var p in body.Descendants<Paragraph>())
        {
            var pr = EffectiveNumPr(p);
            // Paragraphs without numbering, with numId 0, or with ilvl outside 0..8 get no entry
            // and leave the counters untouched.
            if (pr is not (int numId, int ilvl) || ilvl is < 0 or > 8) continue;
            var levels = LevelsOf(numId);
            if (levels is null) continue;

            if (!counters.TryGetValue(numId, out var arr))
            {
                arr = new int[9];
                // Each slot starts at start minus one so its first increment yields the start
                // value.
                for (var l = 0; l < 9; l++) arr[l] = StartOf(levels, l) - 1;
                counters[numId] = arr;
            }
            arr[ilvl]++;
            // Deeper levels reset, so with every start at 1 the ilvl sequence 0,1,1,0,1 gives
            // counters 1, 1.1, 1.2, 2, 2.1.
            for (var l = ilvl + 1; l < 9; l++) arr[l] = StartOf(levels, l) - 1;

            // With template %1.%2. the last step of that sequence renders "2.1.".
            result[p] = FormatNumber(levels, ilvl, arr);
        }
        // Replaces earlier results wholesale, so numbers from a previously computed body are
        // dropped.
        _currentNumbers = result;
    }

    private Dictionary<Paragraph, string>? _currentNumbers;
    /// <summary>
    /// Null before any ComputeNumbering call and for paragraphs the last call did not number;
    /// lookup is by paragraph instance.
    /// </summary>
    public string? CurrentNumber(Paragraph p) => _currentNumbers?.GetValueOrDefault(p);

    private (int numId, int ilvl)? EffectiveNumPr(Paragraph para)
    {
        var np = EffectiveNumberingProperties(para);
        if (np?.NumberingId?.Val?.Value is not int numId || numId == 0) return null;
        return (numId, np.NumberingLevelReference?.Val?.Value ?? 0);
    }

    /// <summary>
    /// Nine slots indexed by ilvl, null where the abstractNum defines no level; the whole result is
    /// null when the numbering part, the w:num or its abstractNum is missing. Rebuilt on every
    /// call.
    /// </summary>
    private Level?[]? LevelsOf(int numId)
    {
        var numbering = _doc.MainDocumentPart?.NumberingDefinitionsPart?.Numbering;
        var inst = numbering?.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId);
        if (inst?.AbstractNumId?.Val?.Value is not { } absId) return null;
        var abs = numbering!.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == absId);
        if (abs is null) return null;
        var levels = new Level?[9];
        foreach (var l in abs.Elements<Level>())
        {
            var i = l.LevelIndex?.Value ?? 0;
            // A missing ilvl attribute counts as 0; indexes outside 0..8 are dropped and a
            // repeated index keeps the later level.
            if (i is >= 0 and < 9) levels[i] = l;
        }
        return levels;
    }

    /// <summary>
    /// A level without w:start, or an undefined level, starts at 1.
    /// </summary>
    private static int StartOf(Level?[] levels, int l) =>
        levels[l]?.StartNumberingValue?.Val?.Value ?? 1;

    /// <summary>按 lvlText 模板拼显示文本：%1~%9 是对应层级的当前计数值，其余字符原样输出(如 "."、"("、")")。</summary>
    private static string FormatNumber(Level?[] levels, int ilvl, int[] arr)
    {
        var template = levels[ilvl]?.LevelText?.Val?.Value ?? "";
        var sb = new System.Text.StringBuilder();
        for (var c = 0; c < template.Length; c++)
        {
            // A % at the end of the template or before a non-digit is copied literally.
            if (template[c] == '%' && c + 1 < template.Length)
            {
                var digit = template[c + 1];
                if (digit is >= '1' and <= '9')
                {
                    var refLvl = digit - '1';
                    // A placeholder for a level deeper than the current one is dropped along with
                    // its digit, so %2 in a level-0 template renders nothing.
                    if (refLvl <= ilvl && refLvl < 9)
                    {
                        // Each placeholder uses its own level's numFmt, so one template can mix
                        // chineseCounting and decimal; no numFmt means decimal.
                        var fmt = levels[refLvl]?.NumberingFormat?.Val?.Value ?? NumberFormatValues.Decimal;
                        sb.Append(FormatOne(arr[refLvl], fmt));
                    }
                    c++;
                    continue;
                }
            }
            sb.Append(template[c]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Indexed by digit value 0..9; ToChinese covers 1..99 with it and falls back to Arabic digits
    /// from 100.
    /// </summary>
    private static readonly string[] CnDigits = ["零", "一", "二", "三", "四", "五", "六", "七", "八", "九"];

    private static string FormatOne(int v, NumberFormatValues fmt)
    {
        // Negative counts render as 0.
        if (v < 0) v = 0;
        if (fmt == NumberFormatValues.ChineseCounting || fmt == NumberFormatValues.ChineseCountingThousand
            || fmt == NumberFormatValues.IdeographDigital || fmt == NumberFormatValues.IdeographTraditional)
            return ToChinese(v);
        if (fmt == NumberFormatValues.UpperLetter) return ToLetter(v, upper: true);
        if (fmt == NumberFormatValues.LowerLetter) return ToLetter(v, upper: false);
        if (fmt == NumberFormatValues.UpperRoman) return ToRoman(v).ToUpperInvariant();
        if (fmt == NumberFormatValues.LowerRoman) return ToRoman(v);
        // Pads to two digits: 5 gives 05, 12 stays 12.
        if (fmt == NumberFormatValues.DecimalZero) return v.ToString("D2");
        // Every other format falls back to plain decimal.
        return v.ToString();
    }

    /// <summary>1→"一"…10→"十"，11→"十一"，20→"二十"，21→"二十一"(常用中文数字形式)。</summary>
    private static string ToChinese(int n) => n <= 0 ? "零" : n switch
    {
        < 10 => CnDigits[n],
        10 => "十",
        < 20 => "十" + CnDigits[n % 10],
        < 100 => CnDigits[n / 10] + "十" + (n % 10 == 0 ? "" : CnDigits[n % 10]),
        _ => n.ToString(),
    };

    /// <summary>26 进制字母计数：1→A，26→Z，27→AA(upper=false 时小写)。</summary>
    private static string ToLetter(int n, bool upper)
    {
        var sb = new System.Text.StringBuilder();
        var baseCh = upper ? 'A' : 'a';
        while (n > 0)
        {
            // Bijective base 26: decrementing before each digit makes 26 give Z and 27 give AA; 28
            // traces as 27 → B, then 1 → 0 → A, giving AB.
            n--;
            sb.Insert(0, (char)(baseCh + n % 26));
            n /= 26;
        }
        // Zero or negative input falls back to A.
        return sb.Length == 0 ? (upper ? "A" : "a") : sb.ToString();
    }

    private static string ToRoman(int n)
    {
        // Non-positive values come back as plain digits.
        if (n <= 0) return n.ToString();
        int[] values = [1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1];
        string[] symbols = ["m", "cm", "d", "cd", "c", "xc", "l", "xl", "x", "ix", "v", "iv", "i"];
        var sb = new System.Text.StringBuilder();
        // Greedy subtraction from the largest value, e.g. 1994 gives m, cm, xc, iv → mcmxciv;
        // output is lowercase and FormatOne uppercases it for upperRoman.
        for (var i = 0; i < values.Length; i++)
            while (n >= values[i]) { sb.Append(symbols[i]); n -= values[i]; }
        return sb.ToString();
    }
}
