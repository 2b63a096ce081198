/*
 * Converts a WordprocessingML package into one self-contained HTML string, with headers, body and
 * footers inside a single #doc div. Render builds a StyleResolver and a body NumberingCounter,
 * maps table-of-contents paragraphs to group ids, and reads page size and margins from the last
 * body-level sectPr to size the CSS sheet. Body blocks then flow through RenderParagraph and
 * RenderTable, which recurse through RenderInlines and RenderRun, all appending to one shared
 * StringBuilder, so the order of calls is the order of the output. Page and section breaks become
 * empty div.pb markers, headers and footers become div.hf blocks tagged with data-section and
 * data-hf, and PAGE/NUMPAGES fields become empty span placeholders.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.StyleTemplate;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using D = DocumentFormat.OpenXml.Drawing;

namespace Dorroza.NorraTo.Html;

/// <summary>
/// DOCX → HTML。页面尺寸由 sectPr 决定（<c>&lt;div id="doc"&gt;</c> 带纸张像素宽高），样式解析注入 resolver。
/// </summary>
public static class HtmlRenderer
{
    /// <summary>
    /// Emission order of header/footer variants within each section; the names are also the keys of
    /// the Roots dictionaries built by CollectHeaderFooterSections.
    /// </summary>
    private static readonly string[] HfRoles = { "default", "first", "even" };

    /// <param name="embedCjkFonts">
    /// true（默认，成稿/导出用）：按文档直接设到的字族收集品牌 CJK 字族并内联 <c>@font-face</c>。
    /// false（编辑器）：不收集字族，预览用系统字体栈。
    /// </param>
    public static string Render(WordprocessingDocument doc, string? highlightParaId = null, bool embedCjkFonts = true)
    {
        // One resolver serves every paragraph, run, table and header/footer rendered in this call.
        var resolver = new StyleResolver(doc);
        // Body-only counter; each header or footer root gets its own counter, so lists there never
        // advance body list numbers.
        var counter = new NumberingCounter(doc, resolver);
        var body = doc.MainDocumentPart?.Document?.Body;
        // Maps each grouped paragraph to an id such as "toc-1"; paragraphs outside any group look
        // up as null through GetValueOrDefault.
        var tocGroups = body is null ? new Dictionary<Paragraph, string>() : DetectTocGroups(body);
        var geom = ReadGeom(doc);
        // 成稿导出时按本次渲染内容收集字族；编辑器（embedCjkFonts=false）不需要。
        var fonts = embedCjkFonts ? CollectFontBundles(doc) : new HashSet<string>(StringComparer.Ordinal);
        var sb = new StringBuilder();
        // PageHead opens html, head and body; body and html are closed only at the end of this
        // method.
        sb.Append(PageHead(geom, fonts));
        sb.Append($"<div id=\"doc\" data-w=\"{geom.W}\" data-h=\"{geom.H}\">");
        // All header variants of all sections are written before the body and all footers after
        // it, each tagged with its section index and role.
        RenderHeaderFooter(sb, doc, resolver, isHeader: true);
        if (body is not null)
        {
            // Keeps a page-break-before on the very first block from emitting a break marker ahead
            // of all content.
            var isFirstBlock = true;
            // One-based count of top-level body tables for their data-path, so the third table
            // gets /body/tbl[3]; nested tables derive their own paths inside RenderTable.
            var tableIndex = 0;
            foreach (var child in BodyFlow.Blocks(body))
            {
                // Only paragraphs and tables are rendered; any other block kind from BodyFlow is
                // skipped.
                if (child is Paragraph para)
                {
                    if (!isFirstBlock && ParagraphStartsNewPage(para))
                        sb.Append("<div class=\"pb\"></div>");
                    RenderParagraph(sb, para, resolver, counter, doc, highlightParaId,
                        StyleSelectors.DpOf(para), tocId: tocGroups.GetValueOrDefault(para), bodyFlow: true);
                    isFirstBlock = false;
                    // A trailing page break and a section break can both apply to one paragraph,
                    // which then emits two markers, the page one first.
                    if (ParagraphEndsWithPageBreak(para))
                        sb.Append("<div class=\"pb\"></div>");
                    // The section marker carries the index of the section that begins after this
                    // paragraph, matching the data-section numbers on header/footer blocks.
                    if (SectionBreakStartsNewPage(para))
                        sb.Append($"<div class=\"pb section-break\" data-section=\"{SectionIndexAfter(para)}\"></div>");
                    continue;
                }
                if (child is Table table)
                {
                    // Tables emit no page-break markers of their own; only paragraphs are checked
                    // for breaks.
                    RenderTable(sb, table, resolver, counter, doc, highlightParaId, path: $"/body/tbl[{++tableIndex}]");
                    isFirstBlock = false;
                }
            }
        }
        RenderHeaderFooter(sb, doc, resolver, isHeader: false);
        sb.Append("</div>");  // #doc
        sb.Append("</body></html>");
        return sb.ToString();
    }
    /// <summary>一遍扫描收集文档正文与样式里直接设到的字族（ascii / eastAsia / hAnsi），折叠到有品牌字族的 ID 集合。</summary>
    private static HashSet<string> CollectFontBundles(WordprocessingDocument doc)
    {
        // Collects bundle ids, not font names; several font names may fold into one id.
        var used = new HashSet<string>(StringComparer.Ordinal);
        void Scan(OpenXmlElement? root)
        {
            if (root is null) return;
            // Only the body and the style definitions are scanned, and only the ascii, eastAsia
            // and hAnsi attributes of each rFonts are read.
            foreach (var fonts in root.Descendants<RunFonts>())
            {
                var names = new[] { fonts.Ascii?.Value, fonts.EastAsia?.Value, fonts.HighAnsi?.Value };
                foreach (var name in names)
                {
                    // Null or unmapped names yield a null bundle and add nothing.
                    var b = FontMap.BundleFor(name);
                    if (b is not null) used.Add(b);
                }
            }
        }
        Scan(doc.MainDocumentPart?.Document?.Body);
        Scan(doc.MainDocumentPart?.StyleDefinitionsPart?.Styles);
        return used;
    }
    /// <summary>WD 1440 twip = 96px CSS 1in → 1:1 像素映射，纸张边距走 CSS padding。</summary>
    internal static int TwipsToPx(double tw) => (int)Math.Round(tw / 15.0);

    /// <summary>
    /// All six values are CSS pixels, already converted from twips.
    /// </summary>
    private readonly record struct PageGeom(int W, int H, int PadTop, int PadRight, int PadBottom, int PadLeft);

    /// <summary>
    /// A missing role key means no variant of that kind; a key with a null value means the variant
    /// exists but is blank.
    /// </summary>
    private sealed record HeaderFooterSection(int Index, Dictionary<string, OpenXmlElement?> Roots);

    /// <summary>纸张像素尺寸 + 四边边距 padding（缺省 A4）。</summary>
    private static PageGeom ReadGeom(WordprocessingDocument doc)
    {
        // Only the final section's properties, the sectPr that is a direct child of body, decide
        // paper size and padding; earlier sections' sizes are ignored.
        var sect = doc.MainDocumentPart?.Document?.Body?.Elements<SectionProperties>().LastOrDefault();
        // With no usable size the sheet is 794 by 1123 px, and the fallback margins become 96 px
        // top and bottom and 120 px left and right.
        double wTw = 11906, hTw = 16838;     // A4 portrait fallback
        double mTop = 1440, mRight = 1800, mBottom = 1440, mLeft = 1800;
        var pgSz = sect?.GetFirstChild<PageSize>();
        // Zero or missing width and height keep the fallback values.
        if (pgSz?.Width?.Value is { } pw && pw > 0) wTw = pw;
        if (pgSz?.Height?.Value is { } ph && ph > 0) hTw = ph;
        var pgMar = sect?.GetFirstChild<PageMargin>();
        // Top and bottom margins are signed in OOXML, so their magnitude is taken; left and right
        // are unsigned and used as read.
        if (pgMar?.Top?.Value is { } mt) mTop = Math.Abs((double)mt);
        if (pgMar?.Right?.Value is { } mr) mRight = mr;
        if (pgMar?.Bottom?.Value is { } mb) mBottom = Math.Abs((double)mb);
        if (pgMar?.Left?.Value is { } ml) mLeft = ml;
        return new PageGeom(TwipsToPx(wTw), TwipsToPx(hTw), TwipsToPx(mTop), TwipsToPx(mRight), TwipsToPx(mBottom), TwipsToPx(mLeft));
    }

    /// <summary>段标记本身 pageBreakBefore，或段首空 run 里的 w:br type=page。</summary>
    private static bool ParagraphStartsNewPage(Paragraph para)
    {
        var pbb = para.ParagraphProperties?.PageBreakBefore;
        // The element counts when its val is absent or true; only an explicit false is ignored.
        if (pbb is not null && pbb.Val?.Value is not false) return true;
        // Only the leading runs with empty text are examined, so [page break][text "A"] starts a
        // new page while [text "A"][page break] does not; a run holding just a break has empty
        // text.
        return para.Elements<Run>()
            .TakeWhile(run => string.IsNullOrEmpty(run.InnerText))
            .Any(run => run.Elements<Break>().Any(b => b.Type?.Value == BreakValues.Page));
    }

    /// <summary>段末 run 里的 w:br type=page。</summary>
    private static bool ParagraphEndsWithPageBreak(Paragraph para)
    {
        // When pageBreakBefore is in effect, no trailing break is reported for this paragraph.
        if (para.ParagraphProperties?.PageBreakBefore is { } pbb && pbb.Val?.Value is not false)
            return false;
        // A paragraph without text whose break starts a new page has that one break placed before
        // it already.
        if (string.IsNullOrEmpty(para.InnerText) && ParagraphStartsNewPage(para)) return false;
        // Walks runs from the end: the first run met with a page break decides, and a run with
        // text met first means the paragraph ends in text, so [text "A"][page break][empty run]
        // gives true.
        var runs = para.Elements<Run>().ToList();
        for (var i = runs.Count - 1; i >= 0; i--)
        {
            var run = runs[i];
            if (run.Elements<Break>().Any(b => b.Type?.Value == BreakValues.Page))
                return runs.Skip(i + 1).All(after => string.IsNullOrEmpty(after.InnerText));
            if (!string.IsNullOrEmpty(run.InnerText))
                return false;
        }
        // No runs, or no page break anywhere in them, gives false.
        return false;
    }

    /// <summary>
    /// Section numbers start at 1 and the break belongs to the section that follows, so the count
    /// of earlier section breaks, continuous ones included as the header sections count them, plus
    /// 2 is the next section's index; for example the third break gives 4.
    /// </summary>
    private static int SectionIndexAfter(Paragraph para) =>
        para.ElementsBefore().OfType<Paragraph>().Count(p => p.ParagraphProperties?.GetFirstChild<SectionProperties>() is not null) + 2;

    /// <summary>段落的 sectPr 是否让下一节从新页开始。</summary>
    private static bool SectionBreakStartsNewPage(Paragraph para)
    {
        // Only a sectPr inside the paragraph properties marks a section break; the final
        // body-level sectPr is never seen here.
        var sectPr = para.ParagraphProperties?.GetFirstChild<SectionProperties>();
        if (sectPr is null) return false;
        var type = sectPr.GetFirstChild<SectionType>()?.Val?.Value;
        // A missing section type counts as nextPage; continuous and nextColumn breaks return
        // false.
        return type is null || type == SectionMarkValues.NextPage
            || type == SectionMarkValues.OddPage || type == SectionMarkValues.EvenPage;
    }

    /// <summary>页眉/页脚带 section 与页类型，分页按页码选正确页眉（默认 / 首页 / 偶数页）。</summary>
    private static void RenderHeaderFooter(StringBuilder sb, WordprocessingDocument doc,
        StyleResolver resolver, bool isHeader)
    {
        var mainPart = doc.MainDocumentPart;
        if (mainPart?.Document is null) return;
        // Every section gets its variants emitted even when they repeat the previous section's
        // inherited root.
        var sections = CollectHeaderFooterSections(mainPart, isHeader);
        foreach (var section in sections)
            foreach (var role in HfRoles)
            {
                // Roles missing from the section's dictionary produce no output at all.
                if (!section.Roots.TryGetValue(role, out var root)) continue;
                var cls = isHeader ? "hf hf-header" : "hf hf-footer";
                // null root：该类型留空（空页眉或首页未设引用），只输出空白标记。
                if (root is null)
                {
                    // A blank default variant writes nothing, while a blank first or even variant
                    // writes an empty marker with data-blank so it stays distinct from an absent
                    // variant.
                    if (role != "default") sb.Append($"<div class=\"{cls}\" data-section=\"{section.Index}\" data-hf=\"{role}\" data-blank=\"1\"></div>");
                    continue;
                }
                // A fresh counter per root keeps list numbering in each header or footer
                // independent of the body and of the other variants.
                var counter = new NumberingCounter(doc, resolver);
                sb.Append($"<div class=\"{cls}\" data-section=\"{section.Index}\" data-hf=\"{role}\"");
                // The selector comes from the root's first paragraph, at any depth, including one
                // inside a table.
                var headerSelector = StyleSelectors.DpOf(root.Descendants<Paragraph>().FirstOrDefault());
                if (!string.IsNullOrEmpty(headerSelector))
                    sb.Append($" data-selector=\"{HtmlEncode(headerSelector)}\" data-selector-kind=\"{(isHeader ? "header" : "footer")}\"");
                sb.Append('>');
                // Only direct paragraph and table children are rendered, and without highlight id,
                // selector or body-flow flag.
                foreach (var child in root.ChildElements)
                {
                    if (child is Paragraph p) RenderParagraph(sb, p, resolver, counter, doc);
                    else if (child is Table tbl) RenderTable(sb, tbl, resolver, counter, doc);
                }
                sb.Append("</div>");
            }
    }

    /// <summary>按 section 聚合页眉 / 页脚：未设的类型沿用前一节（first 不继承），空页眉记为 null。</summary>
    private static List<HeaderFooterSection> CollectHeaderFooterSections(MainDocumentPart mainPart, bool isHeader)
    {
        var sections = new List<HeaderFooterSection>();
        // Holds the default and even variants carried over from the previous section; first is
        // never carried.
        var effective = new Dictionary<string, OpenXmlElement?>(StringComparer.Ordinal);
        // Without evenAndOddHeaders in settings, no section gets an even variant.
        var evenAndOddHeaders = mainPart.DocumentSettingsPart?.Settings?.Elements<EvenAndOddHeaders>().Any() == true;
        var sectionIndex = 0;
        // Document order visits paragraph-level sectPrs before the final body one, so indexes run
        // 1, 2, 3 for a document with two section breaks, matching SectionIndexAfter.
        foreach (var sectPr in mainPart.Document!.Descendants<SectionProperties>())
        {
            sectionIndex++;
            // Each section starts as a copy of the inherited variants and overwrites only the
            // roles it references.
            var next = new Dictionary<string, OpenXmlElement?>(effective, StringComparer.Ordinal);
            var hasTitlePage = sectPr.Elements<TitlePage>().Any();
            foreach (var (role, type) in new[]
            {
                ("default", HeaderFooterValues.Default),
                ("first", HeaderFooterValues.First),
                ("even", HeaderFooterValues.Even)
            })
            {
                // Without titlePg there is no first-page variant, inherited or otherwise.
                if (role == "first" && !hasTitlePage)
                {
                    next.Remove(role);
                    continue;
                }
                if (role == "first" && RefId(sectPr, type, isHeader) is null)
                {
                    next[role] = null; // Word suppresses the default variant on a linked first page
                    continue;
                }
                if (role == "even" && !evenAndOddHeaders)
                {
                    next.Remove(role);
                    continue;
                }
                // A role with no reference keeps the value inherited from the previous section.
                var id = RefId(sectPr, type, isHeader);
                if (string.IsNullOrEmpty(id)) continue;
                OpenXmlElement? root = isHeader
                    ? (mainPart.GetPartById(id) as HeaderPart)?.Header
                    : (mainPart.GetPartById(id) as FooterPart)?.Footer;
                // A reference to a missing part also keeps the inherited value; a part with no
                // text and no drawing is stored as null.
                if (root is not null) next[role] = IsBlank(root) ? null : root;
            }
            sections.Add(new HeaderFooterSection(sectionIndex, next));
            // The carried-over dictionary is a new copy, so the default fallback filled in below
            // never leaks into later sections.
            effective = next.Where(pair => pair.Key != "first").ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        }
        // With no sectPr at all there is one empty section 1, for which nothing is emitted.
        if (sections.Count == 0) sections.Add(new HeaderFooterSection(1, new Dictionary<string, OpenXmlElement?>(StringComparer.Ordinal)));
        // A section without a default entry takes its first non-blank root as the default.
        foreach (var section in sections)
        {
            // A section whose default key exists, even with a null value, keeps it; only a section
            // lacking the key borrows a non-blank first or even root, for example a title-page
            // section with only a first header.
            if (section.Roots.ContainsKey("default")) continue;
            foreach (var root in section.Roots.Values.Where(r => r is not null && !IsBlank(r!))) { section.Roots["default"] = root; break; }
        }
        return sections;
    }

    /// <summary>没有任何文本或绘图对象的页眉/页脚等同于不存在。</summary>
    private static bool IsBlank(OpenXmlElement root) =>
        string.IsNullOrWhiteSpace(root.InnerText) && !root.Descendants<Drawing>().Any();

    /// <summary>节属性里首个非空 header/footer 引用 ID。</summary>
    private static string? AnyRefId(SectionProperties sectPr, bool isHeader) =>
        isHeader
            ? sectPr.Elements<HeaderReference>().Select(r => r.Id?.Value).FirstOrDefault(v => !string.IsNullOrEmpty(v))
            : sectPr.Elements<FooterReference>().Select(r => r.Id?.Value).FirstOrDefault(v => !string.IsNullOrEmpty(v));

    /// <summary>节属性里指定类型的引用 ID（无则该类型无页眉）。</summary>
    private static string? RefId(SectionProperties sectPr, HeaderFooterValues type, bool isHeader) =>
        (isHeader
            ? sectPr.Elements<HeaderReference>().Cast<HeaderFooterReferenceType>()
            : sectPr.Elements<FooterReference>().Cast<HeaderFooterReferenceType>())
        .FirstOrDefault(r => (r.Type?.Value ?? HeaderFooterValues.Default) == type)
        ?.Id?.Value;

    /// <summary>纸张 + 页面背景 + 字体栈 + 内容样式。
    /// <paramref name="fontBundles"/> 为需内联 <c>@font-face</c> 的 CJK 字族 ID。</summary>
    private static string PageHead(PageGeom g, IReadOnlySet<string> fontBundles) =>
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>" + FontFace.CssFor(fontBundles)
        + "*{box-sizing:border-box;}html{background:#f5f5f5;}body{margin:0;padding:24px;background:#f5f5f5;}"
        + "#pages{margin:0 auto;}"
        // min-height 非定高：正文超页时撑高不裁。
        + ".sheet{width:" + g.W + "px;min-height:" + g.H + "px;margin:0 auto 24px;background:#fff;padding:"
        + g.PadTop + "px " + g.PadRight + "px " + g.PadBottom + "px " + g.PadLeft + "px;"
        + "display:flex;flex-direction:column;box-shadow:0 1px 5px rgba(0,0,0,.15);border-radius:2px;overflow:hidden;font-family:'PingFang SC','Microsoft YaHei',SimSun,system-ui,sans-serif;font-size:10.5pt;line-height:1.7;color:#1a1a1a;word-wrap:break-word;}.sheet:last-child{margin-bottom:0;}"
        + "p{margin:0;white-space:pre-wrap;}"
        + "table{border-collapse:collapse;width:100%;margin:8px 0;}"
        + "table:has(> colgroup){table-layout:fixed;}"
        + "table:has(> colgroup):has(td[rowspan]){table-layout:auto;}"
        + "td{border:1px solid #bfbfbf;padding:5px 8px;vertical-align:top;}img{max-width:100%;height:auto;}"
        + ".num{margin-right:.4em;}"
        + ".cite-target{border-radius:2px;}"
        + "@keyframes citeFlash{0%{background:#ffe89e;box-shadow:inset 3px 0 0 #eab308}15%{background:#fff8c5}35%{background:#ffe89e}55%{background:#fff8c5}100%{background:transparent;box-shadow:inset 3px 0 0 transparent}}"
        + ".cite-flash{animation:citeFlash 1.8s ease-out;}"
        + ".rev-ins{color:#009e59;text-decoration:underline;}.rev-del{color:#185abd;text-decoration:line-through;}"
        + ".hf{color:#8c8c8c;font-size:9pt;line-height:1.5;}"
        + ".hf-header{border-bottom:1px solid #e8e8e8;padding-bottom:8px;margin-bottom:18px;}"
        + ".hf-footer{border-top:1px solid #e8e8e8;padding-top:8px;margin-top:auto;}"
        + ".docx-tab{display:inline-block;width:.5in;}"
        // 目录段：在 <p> 级布局 Tab（章名左、页码右），而非文字间塞大块留白
        + "p.docx-tabs{display:flex;align-items:baseline;width:100%;text-indent:0;}"
        + "p.docx-tabs>.num{flex:0 0 auto;}"
        + "p.docx-tabs>.docx-tab-fill,p.docx-tabs>a>.docx-tab-fill{flex:1 1 auto;min-width:.5em;width:auto;}"
        + "p[data-selector-kind=toc]>.docx-tab-fill,p[data-selector-kind=toc]>a>.docx-tab-fill{border-bottom:1px dotted currentColor;height:.85em;margin:0 .25em;align-self:flex-end;}"
        + "p.docx-tabs>a:has(>.docx-tab-fill){display:flex;flex:1 1 auto;align-items:baseline;min-width:0;}"
        + ".sheet-body{flex:0 0 auto;}"
        + "</style></head><body>";

    /// <summary>
    /// Serves body paragraphs, table-cell paragraphs and header/footer paragraphs; bodyFlow is true
    /// only for top-level body paragraphs passed from Render.
    /// </summary>
    private static void RenderParagraph(StringBuilder sb, Paragraph para, StyleResolver resolver, NumberingCounter counter,
        WordprocessingDocument doc, string? highlightParaId = null, string? selector = null,
        string? tocId = null, bool bodyFlow = false)
    {
        var pCss = ParagraphCss(para, resolver);
        // List metadata (ordered flag, level, numId) or null when the paragraph is not numbered.
        var numInfo = counter.Info(para);
        // A TOC title line, for example "Contents" followed by a page number in a TOC style, is
        // dropped when it belongs to a TOC group or is itself a TOC entry; it returns before
        // counter.Next, so it never consumes a list number.
        if (IsTocTitleEntry(para))
        {
            if (tocId is not null || IsTocEntryParagraph(para, doc)) return;
        }
        sb.Append("<p");
        if (bodyFlow) sb.Append(" data-flow=\"body\"");
        // Kind precedence is toc, then list, then paragraph.
        var kind = tocId is not null || IsTocEntryParagraph(para, doc) ? "toc" : (numInfo is not null ? "list" : "paragraph");
        // Selector attributes, including list metadata, are written only for body-flow paragraphs,
        // paragraphs with a selector, or TOC-grouped paragraphs; header and footer paragraphs get
        // none.
        if (!string.IsNullOrEmpty(selector) || bodyFlow || tocId is not null)
        {
            if (!string.IsNullOrEmpty(selector)) sb.Append($" data-selector=\"{HtmlEncode(selector!)}\"");
            sb.Append($" data-selector-kind=\"{kind}\"");
            if (kind == "toc" && tocId is not null) sb.Append($" data-toc-id=\"{HtmlEncode(tocId)}\"");
            if (numInfo is { } meta) sb.Append($" data-list-kind=\"{(meta.ordered ? "ordered" : "unordered")}\" data-list-level=\"{meta.level}\" data-list-id=\"{meta.numId}\"");
        }
        // Set for every ordered list paragraph, whether or not the selector attributes were
        // written.
        if (numInfo is { ordered: true }) sb.Append(" data-numbering=\"auto\"");
        var pidValue = para.ParagraphId?.Value;
        if (!string.IsNullOrEmpty(pidValue)) sb.Append($" data-pid=\"{HtmlEncode(pidValue)}\"");
        var pStyleVal = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        if (pStyleVal is { Length: > 0 }) sb.Append($" data-style-id=\"{HtmlEncode(pStyleVal)}\"");
        if (resolver.ParagraphKeepNext(para)) sb.Append(" data-keep-next=\"1\"");
        var classes = new List<string>();
        // Paragraph ids are compared case-insensitively against the requested highlight.
        if (highlightParaId is not null
            && string.Equals(para.ParagraphId?.Value, highlightParaId, StringComparison.OrdinalIgnoreCase))
        {
            sb.Append(" id=\"cite-target\"");
            classes.Add("cite-target");
        }
        // A tab after visible text switches the paragraph to the flex layout defined in PageHead.
        if (TabSplitsText(para)) classes.Add("docx-tabs");
        if (classes.Count > 0) sb.Append($" class=\"{string.Join(' ', classes)}\"");
        if (pCss.Length > 0) sb.Append($" style=\"{pCss}\"");
        sb.Append('>');
        // Next advances the counter, so numbering follows render order, which is document order
        // within each counter.
        var prefix = counter.Next(para);
        if (prefix is not null) sb.Append($"<span class=\"num\" data-auto-num>{HtmlEncode(prefix)}</span>");

        RenderInlines(sb, para, resolver, doc);

        // An empty paragraph gets a br so it keeps a line's height; a drawing or tab counts as
        // content.
        if (para.InnerText.Length == 0 && !para.Descendants<Drawing>().Any() && !para.Descendants<TabChar>().Any())
            sb.Append("<br>");
        sb.Append("</p>");
    }

    /// <summary>
    /// Finds TOC blocks three ways, tried in this order per paragraph: a title line followed by
    /// static tab-and-page-number entries, a TOC field spanning paragraphs, and a run of TOC-styled
    /// paragraphs; ids count up as toc-1, toc-2 in document order.
    /// </summary>
    private static Dictionary<Paragraph, string> DetectTocGroups(Body body)
    {
        var groups = new Dictionary<Paragraph, string>();
        // Materialized so the scan can look ahead and behind by index.
        var blocks = BodyFlow.Blocks(body).ToList();
        var number = 0;

        for (var index = 0; index < blocks.Count; index++)
        {
            if (blocks[index] is not Paragraph paragraph) continue;
            if (IsTocTitleText(paragraph.InnerText))
            {
                // Blank paragraphs after the title are grouped only if at least one static entry
                // follows them; the title itself is never added to the group.
                var gap = new List<Paragraph>();
                var entries = new List<Paragraph>();
                var cursor = index + 1;
                while (cursor < blocks.Count && blocks[cursor] is Paragraph blank && IsBlankTocGap(blank))
                {
                    gap.Add(blank);
                    cursor++;
                }
                // Each entry needs a tab and trailing digits, such as "Introduction\t3".
                while (cursor < blocks.Count && blocks[cursor] is Paragraph entry && IsStaticTocEntry(entry))
                {
                    entries.Add(entry);
                    cursor++;
                }
                if (entries.Count > 0)
                {
                    var id = $"toc-{++number}";
                    foreach (var item in gap.Concat(entries)) groups[item] = id;
                    // Resumes after the last entry; the loop's increment lands on the first block
                    // past the group.
                    index = cursor - 1;
                    continue;
                }
            }
            // TOC field: absorb preceding blank paragraphs, then group every paragraph up to the end of
            // the TOC field under one id.
            if (paragraph.Descendants<FieldCode>().Any(code => Regex.IsMatch(code.Text ?? "", @"(^|\s)TOC(\s|$)", RegexOptions.IgnoreCase)))
            {
                var id = $"toc-{++number}";
                var depth = 0;
                int? tocDepth = null;
                var cursor = index;
                // Absorbs preceding blank paragraphs that no earlier group has claimed.
                while (cursor > 0 && blocks[cursor - 1] is Paragraph previous && IsBlankTocGap(previous)
                    && !groups.ContainsKey(previous))
                    cursor--;
                // Grouping stops at the first non-paragraph block or at the paragraph where the
                // TOC field closes.
                for (; cursor < blocks.Count && blocks[cursor] is Paragraph current; cursor++)
                {
                    groups[current] = id;
                    var ended = false;
                    // Tracks field nesting so only the TOC field's own end closes the group: begin
                    // moves depth to 1 and the TOC code records 1, a nested PAGEREF begin goes to
                    // 2 and its end back to 1, and the end seen at depth 1 closes the TOC.
                    foreach (var node in current.Descendants())
                    {
                        if (node is FieldChar fieldBegin && fieldBegin.FieldCharType?.Value == FieldCharValues.Begin)
                            depth++;
                        else if (node is FieldCode code && Regex.IsMatch(code.Text ?? "", @"(^|\s)TOC(\s|$)", RegexOptions.IgnoreCase))
                            tocDepth = depth;
                        else if (node is FieldChar fieldEnd && fieldEnd.FieldCharType?.Value == FieldCharValues.End)
                        {
                            if (tocDepth is not null && depth == tocDepth) ended = true;
                            // Clamped at zero so an unmatched end cannot drive the depth negative.
                            depth = Math.Max(0, depth - 1);
                        }
                    }
                    if (ended) break;
                }
                // The ending paragraph is already grouped; the loop increment skips past it.
                index = cursor;
                continue;
            }
            // Groups a run of consecutive paragraphs whose style id starts with TOC, such as TOC1
            // followed by TOC2.
            if (paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value is { } tocStyle
                && tocStyle.StartsWith("TOC", StringComparison.OrdinalIgnoreCase))
            {
                var id = $"toc-{++number}";
                var cursor = index;
                while (cursor < blocks.Count && blocks[cursor] is Paragraph entry
                    && (entry.ParagraphProperties?.ParagraphStyleId?.Val?.Value?.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) == true))
                {
                    groups[entry] = id;
                    cursor++;
                }
                index = cursor - 1;
            }
        }
        return groups;
    }

    /// <summary>TOC title requires the whole localized/literal paragraph text to be the title, so body headings stay blocks.</summary>
    internal static bool IsTocTitleText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Removes everything but letters and digits, so "Table of Contents" becomes
        // "TableofContents" and matches, while "Contents of the report" does not.
        var collapsed = Regex.Replace(text, @"[^\p{L}\p{N}]+", "");
        return Regex.IsMatch(
            collapsed,
            @"^(?:(?:目录|目次)(?:contents|tableofcontents)?|(?:contents|tableofcontents)(?:目录|目次)?)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        );
    }

    /// <summary>
    /// Paragraphs holding a field code are never gaps, so the TOC field paragraph itself is not
    /// absorbed as blank.
    /// </summary>
    private static bool IsBlankTocGap(Paragraph paragraph) =>
        string.IsNullOrWhiteSpace(paragraph.InnerText) && !paragraph.Descendants<FieldCode>().Any();

    /// <summary>
    /// "Introduction\t12" qualifies; "Introduction\tiv" does not, since it needs trailing ASCII or
    /// Unicode digits.
    /// </summary>
    private static bool IsStaticTocEntry(Paragraph paragraph) =>
        paragraph.Descendants<TabChar>().Any() && Regex.IsMatch(paragraph.InnerText.Trim(), @"\d+$");

    /// <summary>
    /// True only when a tab comes after visible text, so "\tA" is false and "A\t5" is true.
    /// </summary>
    private static bool TabSplitsText(Paragraph para)
    {
        var sawText = false;
        foreach (var node in para.Descendants())
        {
            if (node is TabChar && sawText) return true;
            if (node is Text t && !string.IsNullOrWhiteSpace(t.Text)) sawText = true;
        }
        return false;
    }

    /// <summary>
    /// A spring tab gets the docx-tab-fill class, which the flex CSS stretches to fill the line.
    /// </summary>
    private static bool IsSpringTab(Paragraph? para, OpenXmlElement tab, WordprocessingDocument? doc)
    {
        if (para is null) return false;
        // In a TOC entry only the last tab stretches, so "1.\tIntro\t5" fills only before "5";
        // elsewhere every tab after visible text stretches.
        if (IsTocEntryParagraph(para, doc))
        {
            TabChar? lastTab = null;
            foreach (var node in para.Descendants<TabChar>()) lastTab = node;
            return lastTab is not null && ReferenceEquals(lastTab, tab);
        }
        var sawText = false;
        foreach (var node in para.Descendants())
        {
            if (node is Text t && !string.IsNullOrWhiteSpace(t.Text)) sawText = true;
            if (ReferenceEquals(node, tab)) return sawText;
        }
        return false;
    }

    /// <summary>
    /// Three tests in order: a style id starting with TOC, a PAGEREF field code in the paragraph,
    /// then the style's display name looked up by id in the styles part.
    /// </summary>
    private static bool IsTocEntryParagraph(Paragraph para, WordprocessingDocument? doc)
    {
        var styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        if (styleId is not null
            && styleId.StartsWith("TOC", StringComparison.OrdinalIgnoreCase))
            return true;
        if (para.Descendants<FieldCode>().Any(code =>
            (code.Text ?? "").Contains("PAGEREF", StringComparison.OrdinalIgnoreCase)))
            return true;
        if (string.IsNullOrEmpty(styleId) || doc is null) return false;
        var name = doc.MainDocumentPart?.StyleDefinitionsPart?.Styles?.Elements<Style>()
            .FirstOrDefault(style => style.StyleId?.Value == styleId)?.StyleName?.Val?.Value;
        return IsTocStyleName(name);
    }

    private static bool IsTocStyleName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Whitespace is removed first, so a style named "toc 1" compacts to "toc1" and matches.
        var compact = Regex.Replace(name, "\\s+", "");
        return compact.StartsWith("toc", StringComparison.OrdinalIgnoreCase)
            || compact.StartsWith("目录", StringComparison.Ordinal)
            || compact.StartsWith("目次", StringComparison.Ordinal);
    }

    private static bool IsTocTitleEntry(Paragraph paragraph)
    {
        // Only Text elements are joined, so tabs vanish; trailing digits are then stripped,
        // turning "Contents3" into "Contents".
        var text = string.Concat(paragraph.Descendants<Text>().Select(t => t.Text)).Trim();
        return IsTocTitleText(Regex.Replace(text, @"\d+$", "").Trim());
    }

    private static void RenderInlines(StringBuilder sb, OpenXmlElement container,
        StyleResolver resolver, WordprocessingDocument? doc)
    {
        // Runs inside hyperlinks, fields or revisions still find their enclosing paragraph for
        // style resolution and tab handling.
        var para = container.Ancestors<Paragraph>().FirstOrDefault() ?? container as Paragraph;
        // Only runs, hyperlinks, simple fields and inserted or deleted run wrappers are rendered;
        // other inline children are skipped.
        foreach (var child in container.ChildElements)
        {
            if (child is Run run)
            {
                RenderRun(sb, run, para, resolver, doc);
            }
            else if (child is Hyperlink link)
            {
                // The anchor carries no href; only link styling is applied.
                sb.Append("<a style=\"color:#0563c1;text-decoration:underline\">");
                RenderInlines(sb, link, resolver, doc);
                sb.Append("</a>");
            }
            else if (child is SimpleField field)
            {
                RenderSimpleField(sb, field, resolver, doc);
            }
            else if (child is InsertedRun ins)
            {
                sb.Append("<span class=\"rev-ins\">");
                RenderInlines(sb, ins, resolver, doc);
                sb.Append("</span>");
            }
            else if (child is DeletedRun del)
            {
                sb.Append("<span class=\"rev-del\">");
                RenderInlines(sb, del, resolver, doc);
                sb.Append("</span>");
            }
        }
    }

    /// <summary>w:fldSimple（单指令域）：PAGE/NUMPAGES 走页码 span，其他取内部子节点文本。</summary>
    private static void RenderSimpleField(StringBuilder sb, SimpleField field,
        StyleResolver resolver, WordprocessingDocument? doc)
    {
        // PAGE is tested first; word boundaries keep it from matching NUMPAGES or PAGEREF.
        var instr = field.Instruction?.Value ?? "";
        if (Regex.IsMatch(instr, @"\bPAGE\b", RegexOptions.IgnoreCase))
        {
            sb.Append("<span data-docx-field=\"page\"></span>");
            return;
        }
        if (Regex.IsMatch(instr, @"\bNUMPAGES\b", RegexOptions.IgnoreCase))
        {
            sb.Append("<span data-docx-field=\"numpages\"></span>");
            return;
        }
        // Any other field renders its cached child content.
        RenderInlines(sb, field, resolver, doc);
    }

    private static void RenderRun(StringBuilder sb, Run run, Paragraph? para,
        StyleResolver resolver, WordprocessingDocument? doc)
    {
        // A run with instruction text outputs only a page placeholder or nothing; the instruction
        // text itself is never written.
        var fieldCode = run.Elements<FieldCode>().ToList();
        if (fieldCode.Count > 0)
        {
            var instr = string.Join(" ", fieldCode.Select(c => c.Text ?? ""));
            if (Regex.IsMatch(instr, @"\bPAGE\b", RegexOptions.IgnoreCase))
                sb.Append("<span data-docx-field=\"page\"></span>");
            else if (Regex.IsMatch(instr, @"\bNUMPAGES\b", RegexOptions.IgnoreCase))
                sb.Append("<span data-docx-field=\"numpages\"></span>");
            return;
        }
        // The cached result of a PAGE or NUMPAGES field is stale; its placeholder stands for it.
        if (InPageFieldResult(run)) return;
        var drawing = run.Descendants<Drawing>().FirstOrDefault();
        // Only the first drawing is rendered and the rest of the run is skipped.
        if (drawing is not null) { RenderImage(sb, drawing, doc); return; }
        var hasTab = run.Elements<TabChar>().Any();
        var hasBreak = run.Elements<Break>().Any();
        var text = run.InnerText;
        if (text.Length == 0 && !hasTab && !hasBreak) return;  // 空 run

        // Without an enclosing paragraph no run styling is resolved.
        var css = para is not null ? RunCss(resolver.ResolveRun(run, para)) : "";
        // Plain text runs take one span, or none when no CSS applies.
        if (!hasTab && !hasBreak)
        {
            if (css.Length > 0) sb.Append($"<span style=\"{css}\">{HtmlEncode(text)}</span>");
            else sb.Append(HtmlEncode(text));
            return;
        }
        // Tab / Break 都按 run 内顺序还原（目录条目 "名\t页码" 必须保留 Tab 位置）。
        var inline = false;
        foreach (var c in run.ChildElements)
        {
            if (c is Text t)
            {
                if (css.Length > 0 && !inline) { sb.Append($"<span style=\"{css}\">"); inline = true; }
                sb.Append(HtmlEncode(t.Text ?? ""));
            }
            else if (c is TabChar)
            {
                if (inline) { sb.Append("</span>"); inline = false; }
                sb.Append(IsSpringTab(para, c, doc) ? "<span class=\"docx-tab docx-tab-fill\"></span>" : "<span class=\"docx-tab\"></span>");
            }
            else if (c is Break)
            {
                if (inline) { sb.Append("</span>"); inline = false; }
                sb.Append("<br>");
            }
        }
        if (inline) sb.Append("</span>");
    }

    /// <summary>
    /// Reads the property map from ResolveRun; keys not listed in the switch produce no CSS.
    /// </summary>
    private static string RunCss(Dictionary<string, ResolvedValue> props)
    {
        var sb = new StringBuilder();
        var textDecor = new List<string>();
        var ea = props.TryGetValue("font.eastAsia", out var e) ? e.Value as string : null;
        var ascii = props.TryGetValue("font.ascii", out var a) ? a.Value as string : null;
        // The family stack is built from both the ascii and eastAsia names together.
        var family = FontMap.FamilyStack(ascii, ea);
        if (family.Length > 0) sb.Append($"font-family:{family};");
        foreach (var (key, rv) in props)
        {
            var v = rv.Value;
            switch (key)
            {
                case "bold" when v is true: sb.Append("font-weight:bold;"); break;
                case "italic" when v is true: sb.Append("font-style:italic;"); break;
                case "underline" when v is string us && us != "none": textDecor.Add("underline"); break;
                case "strike" when v is true: textDecor.Add("line-through"); break;
                case "size" when v is string size: sb.Append($"font-size:{size};"); break;
                // An "auto" color is skipped, and anything not three or six hex digits is dropped
                // by SafeHex.
                case "color" when v is string color && !color.Equals("auto", StringComparison.OrdinalIgnoreCase):
                    if (SafeHex(color) is { } hex) sb.Append($"color:#{hex};"); break;
                case "highlight" when v is string hl && hl != "none":
                    // The highlight value is emitted as given.
                    sb.Append($"background-color:{hl};"); break;
                case "caps" when v is true: sb.Append("text-transform:uppercase;"); break;
                case "vertAlign" when v is string va:
                    // Values other than superscript and subscript add nothing.
                    sb.Append(va == "superscript" ? "vertical-align:super;font-size:.75em;"
                           : va == "subscript" ? "vertical-align:sub;font-size:.75em;" : ""); break;
            }
        }
        if (textDecor.Count > 0) sb.Append($"text-decoration:{string.Join(' ', textDecor)};");
        return sb.ToString();
    }

    /// <summary>
    /// Precedence rises from the style chain, then the numbering level's indent, then direct
    /// paragraph properties; each element is replaced whole rather than merged attribute by
    /// attribute.
    /// </summary>
    private static string ParagraphCss(Paragraph para, StyleResolver resolver)
    {
        var sb = new StringBuilder();
        var styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        Justification? jc = null;
        SpacingBetweenLines? space = null;
        Indentation? ind = null;
        // 样式默认段距/对齐：沿 styleId 的样式链逐级覆盖。
        foreach (var s in resolver.Chain(styleId))
        {
            var st = s.StyleParagraphProperties;
            if (st?.Justification is not null) jc = st.Justification;
            if (st?.SpacingBetweenLines is not null) space = st.SpacingBetweenLines;
            if (st?.Indentation is not null) ind = st.Indentation;
        }
        var pPr = para.ParagraphProperties;
        var numInd = resolver.NumberingLevelIndent(para);
        if (numInd is not null) ind = numInd;         // 该段列表层级的真实 indent
        if (pPr?.Justification is not null) jc = pPr.Justification;
        if (pPr?.SpacingBetweenLines is not null) space = pPr.SpacingBetweenLines;
        if (pPr?.Indentation is not null) ind = pPr.Indentation;
        if (jc?.Val?.Value is { } a)
        {
            var align = a == JustificationValues.Center   ? "center"
                      : a == JustificationValues.Right    ? "right"
                      : a == JustificationValues.Both     ? "justify"
                      : "left";
            sb.Append($"text-align:{align};");
        }
        // Spacing is in twentieths of a point, so before="240" becomes margin-top:12pt.
        if (space?.Before?.Value is { } before && int.TryParse(before, out var b))
            sb.Append($"margin-top:{(b / 20.0).ToString("0.#", CultureInfo.InvariantCulture)}pt;");
        if (space?.After?.Value is { } after && int.TryParse(after, out var af))
            sb.Append($"margin-bottom:{(af / 20.0).ToString("0.#", CultureInfo.InvariantCulture)}pt;");
        // For exact and atLeast the value is twentieths of a point (360 gives 18pt); otherwise it
        // is 240ths of a line, so 360 gives line-height 1.5.
        if (space?.Line?.Value is { } line && int.TryParse(line, out var ln))
        {
            var rule = space.LineRule?.Value ?? LineSpacingRuleValues.Auto;
            if (rule == LineSpacingRuleValues.Exact)
                sb.Append($"line-height:{(ln / 20.0).ToString("0.#", CultureInfo.InvariantCulture)}pt;");
            else if (rule == LineSpacingRuleValues.AtLeast)
                // OOXML atLeast = 至少：用 max 仿 OOXML，不可用绝对值截断空间
                sb.Append($"line-height:max(1.2em,{(ln / 20.0).ToString("0.#", CultureInfo.InvariantCulture)}pt);");
            else
                sb.Append($"line-height:{(ln / 240.0).ToString("0.##", CultureInfo.InvariantCulture)};");
        }
        // A positive hanging indent wins over firstLine: 420 becomes text-indent:-21pt.
        if (ind?.Hanging?.Value is { } hg && int.TryParse(hg, out var hanValue) && hanValue > 0)
            sb.Append($"text-indent:-{(hanValue / 20.0).ToString("0.#", CultureInfo.InvariantCulture)}pt;");
        else if (ind?.FirstLine?.Value is { } fl && int.TryParse(fl, out var flValue))
            sb.Append($"text-indent:{(flValue / 20.0).ToString("0.#", CultureInfo.InvariantCulture)}pt;");
        // Only the left indent sets a margin.
        if (ind?.Left?.Value is { } left && int.TryParse(left, out var ilft))
            sb.Append($"margin-left:{(ilft / 20.0).ToString("0.#", CultureInfo.InvariantCulture)}pt;");
        return sb.ToString();
    }

    /// <summary>
    /// The path is non-null only for top-level body tables and the tables nested in them; header
    /// and footer tables get none.
    /// </summary>
    private static void RenderTable(StringBuilder sb, Table table, StyleResolver resolver,
        NumberingCounter counter, WordprocessingDocument doc,
        string? highlightParaId = null, string? path = null)
    {
        // 正文顶层表格标记 data-flow=body，并带首个见证段的 selector。
        var isBodyFlowTable = path != null && path.Length > 0
            && Regex.IsMatch(path, @"^/body/tbl\[[1-9]\d*\]$");
        var tableSel = isBodyFlowTable ? StyleSelectors.DpOf(StyleSelectors.FirstWitness(table)) : null;
        // data-path：表格在文档中的路径（/body/tbl[1]，嵌套表 …/tr[i]/tc[j]/tbl[k]）
        if (path is { Length: > 0 })
        {
            sb.Append("<table");
            sb.Append($" data-path=\"{HtmlEncode(path)}\"");
            if (isBodyFlowTable)
            {
                sb.Append(" data-flow=\"body\"");
                if (!string.IsNullOrEmpty(tableSel))
                    sb.Append($" data-selector=\"{HtmlEncode(tableSel!)}\" data-selector-kind=\"table\"");
            }
            sb.Append('>');
        }
        else sb.Append("<table>");
        AppendColgroup(sb, table);
        // Row properties are read by the grid row index, which assumes grid rows align with the
        // table's rows.
        var rows = table.Elements<TableRow>().ToList();
        var grid = TableMergeGrid.Build(table);
        for (var ri = 0; ri < grid.Count; ri++)
        {
            // One-based positions used only to build nested table paths.
            int rowPos = ri + 1;
            sb.Append(IsTblHeader(rows.ElementAtOrDefault(ri))
                ? "<tr data-tbl-header=\"1\">"
                : "<tr>");
            for (var ci = 0; ci < grid[ri].Count; ci++)
            {
            var item = grid[ri][ci];
            var tc = item.Tc;
            int colPos = ci + 1;
            var tcPr = tc.TableCellProperties;
            // 纵向合并续行不输出 td（被上方 td 的 rowSpan 覆盖）
            if (item.MergedUp) continue;
            var attrs = "";
            if (item.Span > 1) attrs += $" colspan=\"{item.Span}\"";
            if (item.RowSpan > 1) attrs += $" rowspan=\"{item.RowSpan}\"";
            var bgStyle = "";
            if (tcPr?.Shading?.Fill?.Value is { } fill
                && !fill.Equals("auto", StringComparison.OrdinalIgnoreCase)
                && SafeHex(fill) is { } hex)
                bgStyle = $" style=\"background-color:#{hex}\"";
            sb.Append("<td").Append(attrs).Append(bgStyle);
            // A cell is flagged when any of its direct paragraphs is an ordered list item.
            if (tc.Elements<Paragraph>().Any(p => counter.Info(p) is { ordered: true })) sb.Append(" data-numbering=\"auto\"");
            sb.Append('>');
            // 单元格内按文档序渲染段落与嵌套表
            var nestedTables = 0;
            foreach (var child in tc.ChildElements)
            {
                if (child is Paragraph cp)
                {
                    // Cell paragraphs get a selector but no body-flow flag or TOC id.
                    RenderParagraph(sb, cp, resolver, counter, doc, highlightParaId, StyleSelectors.DpOf(cp));
                }
                else if (child is Table nested)
                {
                    nestedTables++;
                    // The second nested table in row 2, cell 3 of /body/tbl[1] becomes
                    // /body/tbl[1]/tr[2]/tc[3]/tbl[2]; without a parent path nested tables get
                    // none.
                    var nestedPath = path is { Length: > 0 }
                        ? $"{path}/tr[{rowPos}]/tc[{colPos}]/tbl[{nestedTables}]"
                        : null;
                    RenderTable(sb, nested, resolver, counter, doc, highlightParaId, path: nestedPath);
                }
            }
            sb.Append("</td>");
            }
            sb.Append("</tr>");
        }
        sb.Append("</table>");
    }

    /// <summary>w:tblGrid → &lt;colgroup&gt;：按 Word 网格宽还原列比例。</summary>
    private static void AppendColgroup(StringBuilder sb, Table table)
    {
        // Unparseable or non-positive widths count as 0, so widths 2000 and 6000 give 25% and 75%.
        var grid = table.GetFirstChild<TableGrid>();
        var widths = grid?.Elements<GridColumn>()
            .Select(c => int.TryParse(c.Width?.Value, out var w) && w > 0 ? w : 0)
            .ToList();
        if (widths is not { Count: > 0 }) return;
        var total = widths.Sum();
        // With no grid or an all-zero total no colgroup is written.
        if (total <= 0) return;
        sb.Append("<colgroup>");
        foreach (var w in widths)
            sb.Append($"<col style=\"width:{(100.0 * w / total).ToString("0.###", CultureInfo.InvariantCulture)}%\">");
        sb.Append("</colgroup>");
    }

    private static bool IsTblHeader(TableRow? row) =>
        row?.TableRowProperties?.GetFirstChild<TableHeader>() is { } th && OpenXmlOnOff.IsOn(th);

    /// <summary>Whether the run lies between the separate and end marks of a PAGE or NUMPAGES field.</summary>
    private static bool InPageFieldResult(Run run)
    {
        // Walks back over earlier sibling runs in the same parent: a begin or end mark found first
        // means outside any field result, and a separate mark found first means inside, provided
        // the runs back to its begin hold a PAGE or NUMPAGES code.
        foreach (var before in run.ElementsBefore().OfType<Run>().Reverse())
        {
            var mark = before.GetFirstChild<FieldChar>()?.FieldCharType?.Value;
            if (mark == FieldCharValues.Begin || mark == FieldCharValues.End) return false;
            if (mark == FieldCharValues.Separate)
                return before.ElementsBefore().OfType<Run>().Reverse()
                    .TakeWhile(r => r.GetFirstChild<FieldChar>()?.FieldCharType?.Value != FieldCharValues.Begin)
                    .Any(r => r.Elements<FieldCode>().Any(c => Regex.IsMatch(c.Text ?? "", @"\b(PAGE|NUMPAGES)\b", RegexOptions.IgnoreCase)));
        }
        return false;
    }

    private static void RenderImage(StringBuilder sb, Drawing drawing, WordprocessingDocument doc)
    {
        // Only the first picture in the drawing is rendered.
        var blip = drawing.Descendants<D.Blip>().FirstOrDefault();
        var rId = blip?.Embed?.Value;
        if (rId is null) return;
        // The relationship belongs to the part that holds the drawing, e.g. a header's logo to the
        // header part.
        OpenXmlPart? owner = drawing.Ancestors<OpenXmlPartRootElement>().FirstOrDefault()?.OpenXmlPart ?? doc.MainDocumentPart;
        var imgPart = owner is not null && owner.TryGetPartById(rId, out var found) ? found as ImagePart : null;
        if (imgPart is null) return;
        using var s = imgPart.GetStream();
        byte[] bytes;
        // The whole image is read into memory and inlined as a base64 data URI.
        using (var ms = new MemoryStream()) { s.CopyTo(ms); bytes = ms.ToArray(); }
        var b64 = Convert.ToBase64String(bytes);
        var extents = drawing.Descendants<D.Extents>().FirstOrDefault();
        // Extents are EMUs at 9525 per pixel, so 1905000 gives width 200; height is left to the
        // CSS height:auto.
        var w = extents?.Cx?.Value is { } cx && cx > 0 ? $" width=\"{cx / 9525}\"" : "";
        sb.Append($"<img{w} src=\"data:{imgPart.ContentType};base64,{b64}\">");
    }

    /// <summary>
    /// Ampersand is replaced first so the entities added afterwards are not encoded again.
    /// </summary>
    private static string HtmlEncode(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
        .Replace("\"", "&quot;").Replace("'", "&#39;");
    /// <summary>
    /// Returns the value without a leading #: "FF0000" and "F00" pass, while "#FF0000" and "red"
    /// give null.
    /// </summary>
    private static string? SafeHex(string? v) => v is not null && Regex.IsMatch(v, "^(?:[0-9A-Fa-f]{6}|[0-9A-Fa-f]{3})$") ? v : null;
}
