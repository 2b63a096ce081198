using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Edit;

/// <summary>
/// Track-changes awareness and operations: paragraph text read with pending
/// revisions accepted or marked inline, pending revisions counted and
/// described, and revisions accepted in place.
/// </summary>
public static class RevisionOps
{
    /// <summary>
    /// Revision marks on the paragraph mark count as well, so a paragraph whose only change is an
    /// inserted or deleted paragraph break is still seen as revised.
    /// </summary>
    public static bool HasRevisions(Paragraph para) =>
        para.Descendants<InsertedRun>().Any() ||
        para.Descendants<DeletedRun>().Any() ||
        para.ParagraphProperties?.ParagraphMarkRunProperties
            is { } mark
            && (mark.GetFirstChild<Inserted>() != null || mark.GetFirstChild<Deleted>() != null);

    /// <summary>
    /// Paragraph text with existing tracked revisions resolved: <w:del> content
    /// and paragraph-mark deletion dropped, <w:ins> content kept.
    /// </summary>
    public static string AcceptedText(Paragraph para)
    {
        // Clone first, so that reading the text never accepts revisions in the live document.
        if (!HasRevisions(para)) return VisibleText(para);
        var clone = (Paragraph)para.CloneNode(true);
        AcceptAll(clone);
        return VisibleText(clone);
    }

    public static string VisibleText(OpenXmlElement root)
    {
        var sb = new StringBuilder();
        AppendVisible(root, sb);
        return sb.ToString();
    }

    static void AppendVisible(OpenXmlElement el, StringBuilder sb)
    {
        foreach (var child in el.ChildElements)
        {
            switch (child)
            {
                // Properties, field instructions, proofing marks and bookmarks are not visible
                // text and are skipped. Field results inside normal runs are still read.
                case ParagraphProperties:
                case RunProperties:
                case FieldCode:
                case ProofError:
                case BookmarkStart:
                case BookmarkEnd:
                    continue;
                case TabChar:
                    sb.Append('\t');
                    continue;
                case Break:
                case CarriageReturn:
                    sb.Append('\n');
                    continue;
                case Text t:
                    sb.Append(t.Text);
                    continue;
                default:
                    // All other containers (runs, hyperlinks, w:ins, w:del, smart tags) are read
                    // recursively. Deleted text sits in DelText, not Text, so it is never emitted
                    // here.
                    if (child.HasChildren) AppendVisible(child, sb);
                    continue;
            }
        }
    }

    /// <summary>
    /// Tracked revisions rendered INLINE in text: pending insertions wrapped in
    /// <b>&lt;ins&gt; text &lt;/ins&gt;</b>, pending deletions in
    /// <b>&lt;del&gt; text &lt;/del&gt;</b>. Touching spans of the same kind are
    /// merged into one tag. Paragraph-mark revisions are not rendered.
    /// </summary>
    public static string MarkedText(Paragraph para)
    {
        if (!HasRevisions(para)) return VisibleText(para);
        var segs = new List<(RevKind Kind, string Text)>();
        Collect(para, RevKind.None, segs);
        var sb = new StringBuilder();
        var open = RevKind.None;
        foreach (var (kind, txt) in segs)
        {
            // Empty segments are dropped, so they cannot open or close an empty tag pair.
            if (txt.Length == 0) continue;
            if (kind != open)
            {
                // Closing and then opening on every change of kind keeps the tags flat and never
                // nested. A run of several adjacent w:ins collapses into one <ins>...</ins>.
                AppendTag(sb, open, closing: true);
                AppendTag(sb, kind, closing: false);
                open = kind;
            }
            sb.Append(txt);
        }
        AppendTag(sb, open, closing: true);
        return sb.ToString();
    }

    static void AppendTag(StringBuilder sb, RevKind kind, bool closing)
    {
        if (kind == RevKind.None) return;
        sb.Append(closing ? "</" : "<").Append(kind == RevKind.Ins ? "ins" : "del").Append('>');
    }

    static void Collect(OpenXmlElement el, RevKind inherited, List<(RevKind, string)> segs)
    {
        foreach (var child in el.ChildElements)
        {
            // Field instructions are not visible text, as in VisibleText.
            if (child is ParagraphProperties or RunProperties or FieldCode or DeletedFieldCode) continue;
            // The innermost w:ins or w:del sets the kind for everything beneath it. Plain
            // containers pass down the kind they inherited.
            var kind = child is InsertedRun ? RevKind.Ins : child is DeletedRun ? RevKind.Del : inherited;
            switch (child)
            {
                case TabChar:
                    segs.Add((kind, "\t")); continue;
                case Break or CarriageReturn:
                    segs.Add((kind, "\n")); continue;
            }
            if (child.HasChildren) { Collect(child, kind, segs); continue; }
            // Text leaves, including DelText inside w:del, are emitted with their kind. This is
            // how deleted text appears between <del> tags.
            if (child.InnerText.Length > 0) segs.Add((kind, child.InnerText));
        }
    }

    /// <summary>Pending (unaccepted) tracked changes anywhere in the body,
    /// paragraph-mark edits included.</summary>
    public static int CountInBody(Body body)
    {
        // Each w:ins or w:del element counts as one change, however many runs it wraps.
        int n = body.Descendants<InsertedRun>().Count() + body.Descendants<DeletedRun>().Count();
        foreach (var p in body.Descendants<Paragraph>())
        {
            var mark = p.ParagraphProperties?.ParagraphMarkRunProperties;
            // Inserted and deleted markers on the paragraph mark each add one. A mark that has
            // both counts as two.
            if (mark?.GetFirstChild<Inserted>() != null) n++;
            if (mark?.GetFirstChild<Deleted>() != null) n++;
        }
        return n;
    }

    /// <summary>Human-readable description of a paragraph's pending tracked
    /// changes, or null when there are none.</summary>
    public static string? Describe(Paragraph para)
    {
        var mark = para.ParagraphProperties?.ParagraphMarkRunProperties;
        // These counts follow the same rules as CountInBody, so the per-paragraph totals match the
        // body count.
        int ins = para.Descendants<InsertedRun>().Count() + (mark?.GetFirstChild<Inserted>() != null ? 1 : 0);
        int del = para.Descendants<DeletedRun>().Count() + (mark?.GetFirstChild<Deleted>() != null ? 1 : 0);
        if (ins + del == 0) return null;
        var parts = new List<string>();
        if (ins > 0) parts.Add($"{ins} 增");
        if (del > 0) parts.Add($"{del} 删");
        return $"{ins + del} 处待接受修订（{string.Join(" ", parts)}）";
    }

    /// <summary>Accept in place: keep inserted content and paragraph marks,
    /// remove deleted content and paragraph-deletion markers.</summary>
    public static void AcceptAll(Paragraph para)
    {
        // Both loops take a snapshot with ToList before changing the tree. Removing nodes while
        // enumerating Descendants would otherwise break the iteration.
        foreach (var del in para.Descendants<DeletedRun>().ToList())
            del.Remove();
        foreach (var ins in para.Descendants<InsertedRun>().ToList())
        {
            // Clones of the children are put before the wrapper in their original order, then the
            // wrapper is removed. The content is unwrapped, and the runs stay at the same place in
            // the paragraph.
            foreach (var child in ins.ChildElements.ToList())
                ins.InsertBeforeSelf(child.CloneNode(true));
            ins.Remove();
        }
        var mark = para.ParagraphProperties?.ParagraphMarkRunProperties;
        mark?.GetFirstChild<Inserted>()?.Remove();
        mark?.GetFirstChild<Deleted>()?.Remove();
    }

    enum RevKind
    {
        None,
        Ins,
        Del,
    }
}
