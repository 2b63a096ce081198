using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Edit;

/// <summary>
/// Formatting rescue for RPC-built bodies. A paragraph whose ONLY run is the
/// paragraph-mark marker reads with an EMPTY format/font_size: run[0] is the
/// marker, so the read-back shows neither the clone source's font nor its
/// size. Fresh edits must not look unformatted — the clone source's direct
/// formatting rides along.
/// </summary>
internal static class RunFormatting
{
    /// <summary>The first text Run's RunProperties, else the first Run with
    /// properties (the marker-only built paragraph), else the marker's rPr
    /// shape, else null (truly bare paragraph).</summary>
    public static RunProperties? ReplacementRunProperties(Paragraph? paragraph) =>
        (paragraph?.Elements<Run>().FirstOrDefault(run =>
             run.GetFirstChild<Text>() != null && run.RunProperties != null)
         ?? paragraph?.Elements<Run>().FirstOrDefault(run => run.RunProperties != null))
        is { RunProperties: { } runProperties }
            ? (RunProperties)runProperties.CloneNode(true)
            : paragraph?.ParagraphProperties?.ParagraphMarkRunProperties is { } marker
                ? CloneContent(marker)
                : null;

    /// <summary>
    /// The marker's children are copied into a new RunProperties, turning paragraph-mark formatting
    /// into run formatting. An empty marker gives null rather than an empty rPr.
    /// </summary>
    static RunProperties? CloneContent(ParagraphMarkRunProperties marker)
    {
        var properties = new RunProperties();
        foreach (var child in marker.ChildElements)
            properties.AppendChild(child.CloneNode(true));
        return properties.HasChildren ? properties : null;
    }

    /// <summary>Copy the run formatting onto the paragraph mark, unless the
    /// mark already carries its own formatting.</summary>
    public static void PreserveOnParagraphMark(Paragraph paragraph, RunProperties? properties)
    {
        if (properties == null) return;
        // This creates pPr if it is missing, even when the method later returns without adding a
        // marker.
        var paragraphProperties = paragraph.ParagraphProperties ??= new ParagraphProperties();
        // A mark that already carries formatting is left alone. An empty marker element counts as
        // unformatted and is replaced.
        if (paragraphProperties.ParagraphMarkRunProperties?.HasChildren == true) return;
        var marker = new ParagraphMarkRunProperties();
        foreach (var child in properties.ChildElements)
            marker.AppendChild(child.CloneNode(true));
        // If the supplied properties have no children, nothing is written, so an empty marker is
        // never added.
        if (!marker.HasChildren) return;
        paragraphProperties.ParagraphMarkRunProperties = marker;
    }
}
