/*
 * Resolves style-template selectors against a Word document body. A single selector "dp_<hex>" is
 * trimmed and matched case-insensitively. Its hex part is looked up by paragraph id through
 * EditApply.FindByParaId, and a table is reached as the nearest table around that paragraph. A
 * range selector "[dp_x]~[dp_y]" resolves both ends, maps each to its top-level block from
 * BodyFlow.Blocks, and returns the blocks between them. DpOf builds the selector form back from a
 * paragraph's id.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.StyleTemplate;

public static class StyleSelectors
{
    private static readonly Regex Para = new(@"^dp_([0-9A-Fa-f]+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex Range = new(@"^\[(dp_[0-9A-Fa-f]+)\]~\[(dp_[0-9A-Fa-f]+)\]$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static string StripDp(string selector)
    {
        var match = Para.Match(selector.Trim());
        if (!match.Success)
            throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板 selector 必须是段落身份：" + selector);
        // Group 1 is the hex part without the "dp_" prefix, e.g. " dp_1A2B " yields "1A2B".
        return match.Groups[1].Value;
    }

    public static bool TryParseRange(string selector, out string begin, out string end)
    {
        var match = Range.Match(selector.Trim());
        if (!match.Success) { begin = ""; end = ""; return false; }
        // Both groups keep the "dp_" prefix, so each end can be passed to RequireParagraph and
        // stripped there.
        begin = match.Groups[1].Value;
        end = match.Groups[2].Value;
        return true;
    }

    public static Paragraph RequireParagraph(Body body, string selector) =>
        EditApply.FindByParaId(body, StripDp(selector))
        ?? throw new RpcException(-32000, "样式模板 selector 不存在：" + selector);

    public static Table RequireTable(Body body, string selector)
    {
        var paragraph = RequireParagraph(body, selector);
        return paragraph.Ancestors<Table>().FirstOrDefault()
            ?? throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板 selector 不是表格里的段落：" + selector);
    }

    public static List<OpenXmlElement> RequireRange(Body body, string selector, string label = "结构片段")
    {
        if (!TryParseRange(selector, out var begin, out var end))
            throw new RpcException(RpcErrorCodes.InvalidParams, label + " selector 必须是两端段落身份：" + selector);
        var first = RequireParagraph(body, begin);
        var second = RequireParagraph(body, end);
        var blocks = BodyFlow.Blocks(body).ToList();
        var a = IndexOfBlock(blocks, first, selector);
        var b = IndexOfBlock(blocks, second, selector);
        // The span does not depend on order, so "[dp_b]~[dp_a]" with b after a returns the same
        // blocks as "[dp_a]~[dp_b]".
        var lo = Math.Min(a, b);
        var hi = Math.Max(a, b);
        // Blocks that are neither a Paragraph nor a Table are dropped from the span.
        return blocks.GetRange(lo, hi - lo + 1).Where(element =>
            element is Paragraph || element is Table).ToList();
    }

    public static string? DpOf(Paragraph? para)
    {
        var id = para?.ParagraphId?.Value;
        // A missing or empty id gives null instead of a bare "dp_".
        return string.IsNullOrEmpty(id) ? null : "dp_" + id;
    }

    public static Paragraph? FirstWitness(Table table)
    {
        // This prefers a paragraph whose nearest table is this one, which skips paragraphs in
        // nested tables. If there is none, it falls back to the first descendant paragraph, or
        // null.
        foreach (var p in table.Descendants<Paragraph>())
            if (p.Ancestors<Table>().FirstOrDefault() == table)
                return p;
        return table.Descendants<Paragraph>().FirstOrDefault();
    }

    private static int IndexOfBlock(IReadOnlyList<OpenXmlElement> blocks, Paragraph para, string selector)
    {
        for (var i = 0; i < blocks.Count; i++)
        {
            if (ReferenceEquals(blocks[i], para)) return i;
            // A paragraph inside a table maps to the top-level table block that contains it.
            if (blocks[i] is Table t && para.Ancestors<Table>().Contains(t)) return i;
        }
        throw new RpcException(-32000, "样式模板 selector 不存在：" + selector);
    }
}
