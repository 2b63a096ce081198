/*
 * Reads the style template id stored as a custom document property and returns null when the part,
 * the property or its string value is absent. StyleTemplateImport copies the image parts behind
 * cloned drawing markup from one package into another and repoints each reference.
 */
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;

namespace Dorroza.NorraTo.StyleTemplate;

/// <summary>
/// 读文档上的样式模板印记：StyleTemplateCreateSpec.Stamp 写入的自定义属性。
/// </summary>
public static class StyleTemplateStamp
{
    /// <summary>The bound style template id, or null when the document carries none.</summary>
    public static string? Read(WordprocessingDocument doc) =>
        doc.CustomFilePropertiesPart?.Properties?.Elements<CustomDocumentProperty>()
            .FirstOrDefault(p => string.Equals(p.Name?.Value, StyleTemplateCreateSpec.StylePropertyName, StringComparison.Ordinal))
            ?.VTLPWSTR?.Text;
}

/// <summary>
/// 从样式模板克隆过来的块里若有图片，图片部件要一并复制到目标文档，并改写引用。
/// </summary>
public static class StyleTemplateImport
{
    /// <summary>
    /// Every blip gets a fresh image part in dest, so two blips that share one source image produce
    /// two copies.
    /// </summary>
    public static void CopyImages(WordprocessingDocument source, WordprocessingDocument dest, IEnumerable<DocumentFormat.OpenXml.OpenXmlElement> roots)
    {
        // Cloned within one package the references already resolve.
        if (ReferenceEquals(source, dest)) return;
        MainDocumentPart from = source.MainDocumentPart!, to = dest.MainDocumentPart!;
        foreach (var blip in roots.SelectMany(root => root.Descendants<DocumentFormat.OpenXml.Drawing.Blip>()))
        {
            // Blips with no embed id, or whose id does not name an image part in source, are left
            // as they are.
            if (blip.Embed?.Value is not { } id || from.GetPartById(id) is not ImagePart image) continue;
            ImagePart copy = to.AddImagePart(image.ContentType);
            using (Stream data = image.GetStream()) copy.FeedData(data);
            // The new relationship id replaces the old one, which belonged to the source package.
            blip.Embed = to.GetIdOfPart(copy);
        }
    }
}
