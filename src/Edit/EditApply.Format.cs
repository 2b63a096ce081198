/*
 * Resolves format selectors to a paragraph and an optional run, and applies JSON property bags as
 * direct run or paragraph formatting, or as style-level formatting. LocateParagraphOrRun tries
 * selector forms in a fixed order: #paraId (and the legacy dp_ prefix), then header/footer paths,
 * then /body/p paths. It throws an RpcException when the target is missing. Run and paragraph keys
 * share one JSON object, and each side ignores keys it does not know. Run keys pass through
 * ApplyOneRunProp, which builds elements and hands them to a per-container setter, so direct and
 * style formatting share one key table.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.Edit;

// EditApply —— format 各变体的 RunProperties/ParagraphProperties 修改逻辑 + 段落/run 定位辅助
public static partial class EditApply
{
    /// <summary>
    /// Matching ignores case, and the body is searched first. Headers are scanned in part order,
    /// then footers, and the first hit wins. The fallback only runs when the body sits under a
    /// Document that has a MainDocumentPart; otherwise an id missing from the body yields null.
    /// </summary>
    public static Paragraph? FindByParaId(Body body, string paraId) =>
        body.Descendants<Paragraph>().FirstOrDefault(p =>
            string.Equals(p.ParagraphId?.Value, paraId, StringComparison.OrdinalIgnoreCase))
        // 正文没找到 → 依次扫页眉、页脚部件
        ?? (body.Parent is Document doc && doc.MainDocumentPart is MainDocumentPart mdp
            ? mdp.HeaderParts.Select(hp => hp.Header).OfType<OpenXmlElement>()
                 .Concat(mdp.FooterParts.Select(fp => fp.Footer).OfType<OpenXmlElement>())
                 .Select(part => part.Descendants<Paragraph>()
                                     .FirstOrDefault(p => string.Equals(
                                         p.ParagraphId?.Value, paraId, StringComparison.OrdinalIgnoreCase)))
                 .FirstOrDefault(p => p != null)
            : null);

    // ── format 各变体（RunProperties / ParagraphProperties 低层 SDK 包装） ────

    /// <summary>定位 header/footer 段落：/header[N]/p[M](/r[K])、/footer[N]/p[M](/r[K]) → (段落, run索引或0)。</summary>
    private static Paragraph? FindHeaderFooterPara(Body body, string selector, out int runIdx)
    {
        // runIdx stays 0 when there is no /r[K] suffix or the paragraph is not found, and callers
        // treat 0 as whole paragraph. An explicit /r[0] also leaves 0, so it formats the whole
        // paragraph.
        runIdx = 0;
        var m = Regex.Match(selector, @"^/(header|footer)\[(\d+)\]/p\[(\d+)\](?:/r\[(\d+)\])?$");
        if (!m.Success)
            return null;
        if (body.Parent is not Document doc || doc.MainDocumentPart is not MainDocumentPart mdp)
            return null;
        // Both indexes are 1-based. /header[0] gives -1, ElementAtOrDefault returns null, and the
        // method returns null. Digit strings too large for int make int.Parse throw
        // OverflowException.
        int partIdx = int.Parse(m.Groups[2].Value) - 1;
        OpenXmlElement? part = m.Groups[1].Value == "header"
            ? mdp.HeaderParts.ElementAtOrDefault(partIdx)?.Header
            : mdp.FooterParts.ElementAtOrDefault(partIdx)?.Footer;
        // Descendants counts every paragraph in the part, including ones nested in tables. So
        // /header[1]/p[3] is the third paragraph in document order.
        var p = part?.Descendants<Paragraph>().ElementAtOrDefault(int.Parse(m.Groups[3].Value) - 1);
        if (p != null && m.Groups[4].Success)
            runIdx = int.Parse(m.Groups[4].Value);
        return p;
    }

    /// <summary>旧版 dp_XXXX 选择器转回 #paraId 兼容。</summary>
    private static string NormParaSel(string s) =>
        s.StartsWith("dp_", StringComparison.Ordinal) ? "#" + s.Substring(3) : s;

    /// <summary>定位 format 目标：返回 (段落, run可空)。
    /// run 可空 = 整段 format；支持 #paraId、/body/p[N] 及 /body/p[N]/r[M]（高亮选区切出的片段靠它 format 单 run）。</summary>
    private static (Paragraph Para, Run? Run) LocateParagraphOrRun(Body body, string selector)
    {
        // Example: dp_1A2B becomes #1A2B before any matching.
        selector = NormParaSel(selector);
        if (selector.StartsWith('#'))
        {
            // #paraId 或 #paraId/r[M]
            var m = Regex.Match(selector, @"^#([0-9A-Fa-f]+)(?:/r\[(\d+)\])?$");
            // When the hex/run pattern does not match, everything after '#' is taken as the id.
            // #abc/x therefore looks up the id abc/x and fails with not found.
            var pid = m.Success ? m.Groups[1].Value : selector[1..];
            var p = FindByParaId(body, pid)
                ?? throw new RpcException(-32000, $"段落 #{pid} 没找到（可能被删了，重新 docx_read）");
            if (m.Success && m.Groups[2].Success)
            {
                // The run index counts only direct Run children, so runs inside hyperlinks or
                // other wrappers are skipped. r[0] maps to ElementAtOrDefault(-1), which is null,
                // so it throws.
                int ri = int.Parse(m.Groups[2].Value);
                var rr = p.Elements<Run>().ElementAtOrDefault(ri - 1)
                    ?? throw new RpcException(-32000, $"run not found: {selector}");
                return (p, rr);
            }
            return (p, null);
        }
        // /header[N]/p[M](/r[K]) 或 /footer[N]/p[M](/r[K]) — 页眉/页脚改 run
        var para = FindHeaderFooterPara(body, selector, out int parsedRunIdx);
        if (para != null)
        {
            if (parsedRunIdx > 0)
            {
                var rr = para.Elements<Run>().ElementAtOrDefault(parsedRunIdx - 1)
                    ?? throw new RpcException(-32000, $"run not found: {selector}");
                return (para, rr);
            }
            return (para, null);
        }

        // Unlike #paraId, /body/p[N] counts only direct children of body, so paragraphs inside
        // tables are not numbered. Example: /body/p[2]/r[1] is the first direct run of the second
        // top-level paragraph.
        var mm = Regex.Match(selector, @"^/body/p\[(\d+)\](?:/r\[(\d+)\])?$");
        if (!mm.Success)
            throw new RpcException(RpcErrorCodes.InvalidParams, $"format 目标支持 #<paraId> / /body/p[N] / /body/p[N]/r[M] / /header[N]/p[M] / /footer[N]/p[M]：{selector}");
        int paraIdx = int.Parse(mm.Groups[1].Value);
        var bp = body.Elements<Paragraph>().ElementAtOrDefault(paraIdx - 1)
            ?? throw new RpcException(-32000, $"paragraph not found: {selector}");
        if (!mm.Groups[2].Success)
            return (bp, null);
        int rIdx = int.Parse(mm.Groups[2].Value);
        var br = bp.Elements<Run>().ElementAtOrDefault(rIdx - 1)
            ?? throw new RpcException(-32000, $"run not found: {selector}");
        return (bp, br);
    }

    /// <summary>run 级属性 set：直接格式 format（ApplyToStyle 另有一份 styleRPr 版，字段集不同）。
    /// 未知属性忽略。</summary>
    private static void ApplyRunProps(RunProperties rPr, JsonElement props)
    {
        // Keys are lower-cased, so Bold and bold are the same key. If a key repeats, the later
        // value replaces the earlier element through the setter.
        foreach (var kv in props.EnumerateObject())
        {
            // The fonts delegate creates RunFonts only when a font key appears, so other keys
            // never add an empty RunFonts.
            ApplyOneRunProp(kv.Name.ToLowerInvariant(), kv.Value,
                fonts: () => rPr.RunFonts ?? (rPr.RunFonts = new RunFonts()),
                set: e => SetRunProp(rPr, e));
        }
    }

    /// <summary>style 级 run 属性（向 StyleRunProperties 塞 RunProperties 元素会触发类型不兼容，
    /// 所以单独走 SetStyleRunProp）。</summary>
    private static void ApplyStyleRunProps(StyleRunProperties rPr, JsonElement props)
    {
        foreach (var kv in props.EnumerateObject())
        {
            ApplyOneRunProp(kv.Name.ToLowerInvariant(), kv.Value,
                fonts: () => rPr.RunFonts ?? (rPr.RunFonts = new RunFonts()),
                set: e => SetStyleRunProp(rPr, e));
        }
    }

    /// <summary>
    /// Element-valued keys go through set, which lets one table serve both RunProperties and
    /// StyleRunProperties. Font keys instead edit the RunFonts returned by fonts, touching only the
    /// named slots and keeping the others.
    /// </summary>
    private static void ApplyOneRunProp(string name, JsonElement v, Func<RunFonts> fonts, Action<OpenXmlElement> set)
    {
        switch (name)
        {
            case "bold": set(new Bold { Val = BoolOf(v) }); break;
            case "italic": set(new Italic { Val = BoolOf(v) }); break;
            case "strike": set(new Strike { Val = BoolOf(v) }); break;
            case "dstrike": set(new DoubleStrike { Val = BoolOf(v) }); break;
            // false writes an explicit Underline None instead of removing the element.
            case "underline": set(new Underline { Val = BoolOf(v) ? UnderlineValues.Single : UnderlineValues.None }); break;
            case "size": set(new FontSize { Val = HalfPoints(v) }); break;
            // Example: "#FF0000" is stored as FF0000.
            case "color": set(new Color { Val = StrOf(v).TrimStart('#') }); break;
            case "highlight": set(new Highlight { Val = HighlightOf(StrOf(v)) }); break;
            // superscript, subscript and vertalign all write the same VerticalTextAlignment
            // element. Whichever key comes last wins, and a false value resets it to Baseline.
            case "superscript": set(new VerticalTextAlignment { Val = BoolOf(v) ? VerticalPositionValues.Superscript : VerticalPositionValues.Baseline }); break;
            case "subscript": set(new VerticalTextAlignment { Val = BoolOf(v) ? VerticalPositionValues.Subscript : VerticalPositionValues.Baseline }); break;
            // Any string other than superscript or subscript resets to Baseline.
            case "vertalign": set(new VerticalTextAlignment { Val = StrOf(v) switch { "superscript" => VerticalPositionValues.Superscript, "subscript" => VerticalPositionValues.Subscript, _ => VerticalPositionValues.Baseline } }); break;
            case "caps": set(new Caps { Val = BoolOf(v) }); break;
            case "smallcaps": set(new SmallCaps { Val = BoolOf(v) }); break;
            case "font":   // 字体分组写法 ── 一次设 4 个 RunFonts 槽
                string font = StrOf(v);
                var fAll = fonts();
                // Sets Ascii, HighAnsi, EastAsia and ComplexScript in one step. Later per-slot
                // keys in the same object can still override single slots.
                fAll.Ascii = font; fAll.HighAnsi = font; fAll.EastAsia = font; fAll.ComplexScript = font;
                break;
            case "fonteastasia": fonts().EastAsia = StrOf(v); break;
            case "fontlatin":   // Ascii + HighAnsi 一起
                string lat = StrOf(v);
                var fl = fonts();
                fl.Ascii = lat; fl.HighAnsi = lat;
                break;
            case "font.ascii": fonts().Ascii = StrOf(v); break;
            case "font.hansi": fonts().HighAnsi = StrOf(v); break;
            case "font.eastasia": fonts().EastAsia = StrOf(v); break;
            case "font.cs": fonts().ComplexScript = StrOf(v); break;
        }
    }

    /// <summary>
    /// Each assignment replaces any existing element of that kind. Element types without a case are
    /// dropped.
    /// </summary>
    private static void SetRunProp(RunProperties rPr, OpenXmlElement e)
    {
        switch (e)
        {
            case Bold b: rPr.Bold = b; break;
            case Italic i: rPr.Italic = i; break;
            case Strike s: rPr.Strike = s; break;
            case DoubleStrike d: rPr.DoubleStrike = d; break;
            case Underline u: rPr.Underline = u; break;
            case FontSize fs: rPr.FontSize = fs; break;
            case Color c: rPr.Color = c; break;
            case Highlight h: rPr.Highlight = h; break;
            case VerticalTextAlignment v: rPr.VerticalTextAlignment = v; break;
            case Caps ca: rPr.Caps = ca; break;
            case SmallCaps sc: rPr.SmallCaps = sc; break;
        }
    }

    /// <summary>
    /// There is no Highlight case, so a highlight key has no effect when formatting a style.
    /// </summary>
    private static void SetStyleRunProp(StyleRunProperties rPr, OpenXmlElement e)
    {
        switch (e)
        {
            case Bold b: rPr.Bold = b; break;
            case Italic i: rPr.Italic = i; break;
            case Strike s: rPr.Strike = s; break;
            case DoubleStrike d: rPr.DoubleStrike = d; break;
            case Underline u: rPr.Underline = u; break;
            case FontSize fs: rPr.FontSize = fs; break;
            case Color c: rPr.Color = c; break;
            case VerticalTextAlignment v: rPr.VerticalTextAlignment = v; break;
            case Caps ca: rPr.Caps = ca; break;
            case SmallCaps sc: rPr.SmallCaps = sc; break;
        }
    }

    private static void ApplyParaProps(ParagraphProperties pPr, JsonElement props)
    {
        foreach (var p in props.EnumerateObject())
        {
            switch (p.Name.ToLowerInvariant())
            {
                case "style": pPr.ParagraphStyleId = new ParagraphStyleId { Val = StrOf(p.Value) }; break;
                case "align": pPr.Justification = new Justification { Val = AlignOf(StrOf(p.Value)) }; break;
                // The spacing element is created lazily and edited in place, so spaceBefore leaves
                // an existing After or line setting as is.
                case "spacebefore": (pPr.SpacingBetweenLines ??= new SpacingBetweenLines()).Before = TwipsStr(p.Value); break;
                case "spaceafter": (pPr.SpacingBetweenLines ??= new SpacingBetweenLines()).After = TwipsStr(p.Value); break;
                case "linespacing": SetLineSpacing(pPr, p.Value); break;
                case "indentleft": (pPr.Indentation ??= new Indentation()).Left = IndentTwips(p.Value, 7200); break;
                case "indentright": (pPr.Indentation ??= new Indentation()).Right = IndentTwips(p.Value, 7200); break;
                // FirstLine and Hanging exclude each other, so setting one clears the other. With
                // both keys present, the later key decides.
                case "firstlineindent":
                    var ind = pPr.Indentation ??= new Indentation();
                    ind.FirstLine = IndentTwips(p.Value, 2880);
                    ind.Hanging = null;
                    break;
                case "hangingindent":
                    var ind2 = pPr.Indentation ??= new Indentation();
                    ind2.Hanging = IndentTwips(p.Value, 2880);
                    ind2.FirstLine = null;
                    break;
                // false removes the element rather than writing a false flag, so the paragraph
                // falls back to its style.
                case "keepnext": pPr.KeepNext = BoolOf(p.Value) ? new KeepNext() : null; break;
                case "keeplines": pPr.KeepLines = BoolOf(p.Value) ? new KeepLines() : null; break;
                case "pagebreakbefore": pPr.PageBreakBefore = BoolOf(p.Value) ? new PageBreakBefore() : null; break;
            }
        }
    }

    /// <summary>style 级属性应用：run 侧走 ApplyStyleRunProps；
    /// 段落侧借 ApplyParaProps 算出完整 ParagraphProperties 后，逐个子元素搬进
    /// StyleParagraphProperties（两者结构相同，只是元素类型不同）。</summary>
    private static void ApplyToStyle(Style style, JsonElement props)
    {
        // StyleRunProperties is always created here, even when props has no run keys.
        ApplyStyleRunProps(style.StyleRunProperties ??= new StyleRunProperties(), props);
        // A throwaway ParagraphProperties lets ApplyParaProps be reused unchanged.
        // StyleParagraphProperties is only created when some paragraph key produced a child.
        var pseudo = new ParagraphProperties();
        ApplyParaProps(pseudo, props);
        if (pseudo.HasChildren)
        {
            var spPr = style.StyleParagraphProperties ??= new StyleParagraphProperties();
            // ToList snapshots the children because Remove inside the loop would otherwise change
            // the collection being enumerated.
            foreach (var child in pseudo.ChildElements.ToList())
            {
                child.Remove();   // 先从临时 pPr 摘下，再搬进 style 的段落属性
                SetStyleParaProp(spPr, child);
            }
        }
    }
}
