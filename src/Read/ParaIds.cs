using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Read;

public static class ParaIds
{
    /// <summary>EVERY paragraph in the body AND inside header/footer parts.</summary>
    internal static List<Paragraph> AllParagraphs(WordprocessingDocument doc)
    {
        var mdp = doc.MainDocumentPart;
        if (mdp is null) return new();
        return DocRoots.AllRoots(mdp).SelectMany(r => r.Descendants<Paragraph>()).ToList();
    }

    /// <summary>Ensure every body paragraph has a w14:paraId. Existing ids are
    /// kept; missing ones get a new 8-hex-uppercase id that is not yet used.</summary>
    public static bool EnsureAll(WordprocessingDocument doc)
    {
        var document = doc.MainDocumentPart?.Document;
        if (document is null) return false;
        // Runs first so cells filled here also get ids.
        bool changed = EnsureCellParagraphs(document);
        var ps = document.Descendants<Paragraph>().ToList();
        if (ps.Count == 0) return changed;
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in ps)
        {
            var existing = p.ParagraphId?.Value;
            if (!string.IsNullOrEmpty(existing)) used.Add(existing!);
        }
        // Runs as a second pass so generated ids avoid every existing id, including ones further
        // down.
        foreach (var p in ps)
            if (string.IsNullOrEmpty(p.ParagraphId?.Value))
            { p.ParagraphId = New(used); changed = true; }
        return changed;
    }

    /// <summary>Ensure every paragraph (incl. header/footer) has a UNIQUE
    /// w14:paraId and a non-empty w14:textId. Empty or duplicate paraIds are
    /// replaced; an empty textId gets a content fingerprint.</summary>
    public static bool EnsureUnique(WordprocessingDocument doc)
    {
        var mdp = doc.MainDocumentPart;
        if (mdp is null) return false;
        bool changed = false;
        // EnsureCellParagraphs for every root (body + hf).
        foreach (var root in DocRoots.AllRoots(mdp))
            changed |= EnsureCellParagraphs(root);
        var ps = AllParagraphs(doc);
        if (ps.Count == 0) return changed;
        var seenParaId = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in ps)
        {
            var id = p.ParagraphId?.Value;
            // Single pass: the first holder of an id keeps it and later duplicates are renumbered.
            // A later paragraph whose id equals a freshly generated one is renumbered as well.
            if (string.IsNullOrEmpty(id) || !seenParaId.Add(id!))
            { p.ParagraphId = New(seenParaId); changed = true; }
            if (string.IsNullOrEmpty(p.TextId?.Value))
            { p.TextId = TextIdFor(p); changed = true; }
        }
        return changed;
    }

    /// <summary>8-hex-uppercase content fingerprint from the paragraph's inner
    /// text, MS-DOCX non-zero: 32-bit FNV-1a, 0 mapped to 1.</summary>
    static string TextIdFor(Paragraph p)
    {
        uint h = 2166136261u;
        var t = p.InnerText;
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            // Each UTF-16 char is mixed in whole, not byte by byte. The multiply relies on
            // unchecked 32-bit wrap-around.
            h = (h ^ c) * 16777619u;
        }
        // Clearing the top bit keeps the id below 80000000 hex, and zero becomes 1, so it is never
        // 00000000. Empty text keeps the start value 811C9DC5, which masks to 011C9DC5.
        h &= 0x7FFFFFFFu;
        if (h == 0u) h = 1u;
        return h.ToString("X8");
    }

    /// <summary>Append an empty <Paragraph/> to every <c>w:tc</c> under
    /// <paramref name="root"/> that has no own-direct paragraph.</summary>
    public static bool EnsureCellParagraphs(OpenXmlElement root)
    {
        bool changed = false;
        // Snapshot, since appending paragraphs changes the tree being walked.
        foreach (var cell in root.Descendants<TableCell>().ToList())
        {
            if (HasOwnParagraph(cell)) continue;
            cell.AppendChild(new Paragraph());
            changed = true;
        }
        return changed;
    }

    /// <summary>True iff this cell has at least one <Paragraph/> whose
    /// nearest <TableCell> ancestor IS this cell (i.e. not inside a
    /// nested table).</summary>
    static bool HasOwnParagraph(TableCell cell) =>
        cell.Descendants<Paragraph>().Any(p => p.Ancestors<TableCell>().FirstOrDefault() == cell);

    /// <summary>New uppercase-hex id not yet in <paramref name="used"/>; the
    /// generated id is registered in <paramref name="used"/>, so a second call
    /// never returns the same id.</summary>
    public static string New(HashSet<string> used)
    {
        string id;
        // Next(1, int.MaxValue) yields 1 to 7FFFFFFE, so ids are always eight digits and never
        // 00000000. It retries until the id is new to the set.
        do { id = Random.Shared.Next(1, int.MaxValue).ToString("X8"); } while (!used.Add(id));
        return id;
    }
}
