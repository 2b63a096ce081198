using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Read;

/// <summary>
/// 文档里装段落的 OOXML 根：正文、页眉、页脚、脚注、尾注、批注。
/// </summary>
public static class DocRoots
{
    /// <summary>
    /// The roots come in a fixed order: body, headers, footers, footnotes, endnotes, comments. A
    /// part or root element that is absent is skipped.
    /// </summary>
    public static IEnumerable<OpenXmlElement> AllRoots(MainDocumentPart main)
    {
        if (main.Document?.Body is { } body) yield return body;
        foreach (var part in main.HeaderParts)
            if (part.Header is { } h) yield return h;
        foreach (var part in main.FooterParts)
            if (part.Footer is { } f) yield return f;
        if (main.FootnotesPart?.Footnotes is { } fn) yield return fn;
        if (main.EndnotesPart?.Endnotes is { } en) yield return en;
        if (main.WordprocessingCommentsPart?.Comments is { } cm) yield return cm;
    }
}

/// <summary>
/// 正文的块流：body 的直接子元素，按文档顺序。表的序号因此与 body.Elements&lt;Table&gt;() 一致。
/// </summary>
public static class BodyFlow
{
    /// <summary>
    /// These are all direct children, so section properties and other non-paragraph blocks are
    /// included.
    /// </summary>
    public static IEnumerable<OpenXmlElement> Blocks(Body body) => body.ChildElements;

    public static IEnumerable<Paragraph> Paragraphs(Body body) => Blocks(body).OfType<Paragraph>();
}
