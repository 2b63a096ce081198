using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.Edit;

/// <summary>
/// Blocks the "double numbering" defect: Word's style-numbering engine
/// prepends its own "1." / "1.1" to a heading / ordered-list paragraph, so a
/// body that starts with a manually typed number renders twice ("1. 1.
/// 引言", "第三章第三章..."). Here it is refused before the edit is made.
/// </summary>
public static class NumberingGuard
{
    /// <summary>
    /// Leading manual number/marker: 第N条/章/节, N.N, N.N.N (no trailing
    /// period), a number followed by one of .．、)）, a parenthesised number,
    /// a Chinese-numeral ordinal, or a circled number. No bare-number
    /// alternative: an arbitrary leading number in quoted body text is not a
    /// promoted heading.
    /// </summary>
    public static readonly Regex ManualNumberLead = new(
        @"^\s*(?:" +
        @"第[0-9０-９一二三四五六七八九十百零]+[条章节款项目编部篇回]" +     // 第三条 / 第一章 / 第十五节
        @"|[0-9０-９]+(?:[．.、][0-9０-９]+)+(?=[\s．.、)）]|$)" +  // N.N / N.N.N — no dot-terminator: "20." may open a real item
        @"|[0-9０-９]+[．.、)）](?![0-9０-９])" +                     // 1. / 1、 / 2)（X.X decimals are handled above）
        @"|[(（][0-9０-９一二三四五六七八九十]+[)）]" +              // (1) / （一）
        @"|[一二三四五六七八九十]+[、．.]" +                           // 一、
        @"|[①-⑳⒈-⒛]" +                                            // ①② / ⒈⒉
        @")",
        RegexOptions.Compiled);

    /// <summary>
    /// Fallback for a marker that is only digits, with no punctuation after it. It is kept out of
    /// ManualNumberLead, so a number opening ordinary body text is not refused unless the caller
    /// asks for it.
    /// </summary>
    static readonly Regex BareNumber = new(@"^\s*[0-9０-９]+\s*$", RegexOptions.Compiled);

    /// <summary>The leading manual number element of `text`, or null. A bare "3" (no 。 / 、 / space) is
    /// only treated as a leading marker when `includeBareNumber`.</summary>
    public static string? LeadingManualNumber(string? text, bool includeBareNumber = false)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var m = ManualNumberLead.Match(text);
        // The pattern allows leading whitespace, so the match is trimmed to leave just the marker,
        // e.g. "  1." gives "1.".
        if (m.Success) return m.Value.Trim();
        if (!includeBareNumber) return null;
        var bare = BareNumber.Match(text);
        return bare.Success ? bare.Value.Trim() : null;
    }

    /// <summary>Direct numPr numId, or the resolved style chain provides one.
    /// Inspecting numPr alone misses the Heading / List-Number style route.
    /// numId 0 is Word's explicit "no numbering" sentinel.</summary>
    public static bool HasAutoNumbering(WordprocessingDocument doc, Paragraph para)
    {
        // A direct numId of 0 turns numbering off for this paragraph; the style chain is not checked.
        var numId = para.ParagraphProperties?.NumberingProperties?.NumberingId?.Val?.Value;
        if (numId is > 0) return true;
        if (numId == 0) return false;
        return StyleHasAutoNumbering(doc, para.ParagraphProperties?.ParagraphStyleId?.Val?.Value);
    }

    public static bool StyleHasAutoNumbering(WordprocessingDocument doc, string? styleId)
    {
        var styles = doc.MainDocumentPart?.StyleDefinitionsPart?.Styles;
        if (styles == null || string.IsNullOrEmpty(styleId)) return false;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? id = styleId;
        // seen.Add stops a basedOn cycle (A based on B based on A) from looping forever. A style
        // met a second time ends the walk with false.
        while (id != null && seen.Add(id))
        {
            var style = styles.Elements<Style>().FirstOrDefault(s => s.StyleId?.Value == id);
            // If a style in the chain is not defined, the walk stops there. Its ancestors are
            // unknown, so no numbering is assumed.
            if (style == null) return false;
            var numId = style.StyleParagraphProperties?.NumberingProperties?.NumberingId?.Val?.Value;
            // The first style in the chain with a numId counts: above 0 is numbered, a 0 removes
            // the numbering a parent style would supply.
            if (numId != null) return numId > 0;
            id = style.BasedOn?.Val?.Value;
        }
        return false;
    }

    /// <summary>
    /// Strict mode: refuse when a manual-number paragraph resolves to an
    /// ordered auto-numbering — through its own numPr or its paragraph style.
    /// `text` defaults to the paragraph's inner text; a bare number counts
    /// as a leading marker when `rejectBareNumber`.
    /// </summary>
    public static void RejectManualNumberOnOrderedParagraph(
        WordprocessingDocument doc, Paragraph paragraph, string? text = null, bool rejectBareNumber = false)
    {
        // If no explicit text is given, the paragraph's InnerText is used. This checks the text
        // already in the document rather than the text of a pending edit.
        var prefix = LeadingManualNumber(text ?? paragraph.InnerText, rejectBareNumber);
        if (prefix == null) return;
        var numPr = paragraph.ParagraphProperties?.NumberingProperties;
        var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        var resolver = new StyleResolver(doc);
        // Bullet numbering is let through. Only an ordered format makes a typed number render
        // twice.
        if (!resolver.ParagraphNumberingIsOrdered(numPr, styleId)) return;
        var directNumId = numPr?.NumberingId?.Val?.Value;
        // The error message depends on the route: a direct numPr tells the user the paragraph
        // itself is numbered, otherwise the style is named.
        if (directNumId is > 0)
            throw new RpcException(RpcErrorCodes.InvalidParams,
                $"该段已接入自动编号，正文却以 '{prefix}' 开头会双重。去掉开头编号，只留文字。", null);
        throw new RpcException(RpcErrorCodes.InvalidParams,
            $"样式 '{styleId}' 自带自动编号，正文却以 '{prefix}' 开头 —— Word 会自动加编号，" +
            "手敲会双重（变 '1. 1. ...' / '第一条第一条'）。去掉开头编号，只留标题文字。", null);
    }
}
