/*
 * Collects the drawing property ids already in use in a document or subtree, then strips a cloned
 * element of bookmark and comment markers and renumbers its drawing properties with unused ids.
 * Passing the same set to later Prepare calls keeps their new ids distinct as well.
 */
namespace Dorroza.NorraTo.Edit;

using Dorroza.NorraTo.Read;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DWP = DocumentFormat.OpenXml.Drawing.Wordprocessing;

public static class CloneSafety
{
    public static HashSet<uint> DocPropertyIds(WordprocessingDocument doc)
    {
        var mp = doc.MainDocumentPart;
        return mp is null
            ? []
            : DocRoots.AllRoots(mp)
                .SelectMany(root => root.Descendants<DWP.DocProperties>())
                .Select(properties => properties.Id?.Value ?? 0)
                .Where(id => id != 0)
                .ToHashSet();
    }

    public static HashSet<uint> DocPropertyIds(OpenXmlElement scope) =>
        scope.Descendants<DWP.DocProperties>()
            .Select(properties => properties.Id?.Value ?? 0)
            .Where(id => id != 0)
            .ToHashSet();

    public static void Prepare(OpenXmlElement clone, HashSet<uint> usedDocPropertyIds)
    {
        // Each list is copied first because removing elements while enumerating live descendants
        // would break the enumeration.
        foreach (var start in clone.Descendants<BookmarkStart>().ToList())
            start.Remove();
        foreach (var end in clone.Descendants<BookmarkEnd>().ToList())
            end.Remove();
        foreach (var start in clone.Descendants<CommentRangeStart>().ToList())
            start.Remove();
        foreach (var end in clone.Descendants<CommentRangeEnd>().ToList())
            end.Remove();
        foreach (var reference in clone.Descendants<CommentReference>().ToList())
            reference.Remove();

        foreach (var properties in clone.Descendants<DWP.DocProperties>())
        {
            // Takes the lowest free id: with {1, 2, 4} used, this gets 3 and records it, so the
            // next element gets 5.
            uint id = 1;
            while (usedDocPropertyIds.Contains(id)) id++;
            properties.Id = id;
            usedDocPropertyIds.Add(id);
        }
    }
}
