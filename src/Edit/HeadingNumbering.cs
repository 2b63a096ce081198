/*
 * Adds and copies list numbering definitions in a Word document's numbering part. NewListNumId
 * builds a nine-level abstract definition, either decimal or bullet, plus a num instance that
 * points to it, and returns the new instance id for paragraphs to reference.
 * ForkSharedDirectNumbering works on a cloned element: each numId it uses that also appears
 * elsewhere in the document is copied under a new id, every level of the copy restarts at 1, and
 * the clone's references are rewritten to the copies. New ids are always the largest existing id
 * plus one.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

using Dorroza.NorraTo.Read;

namespace Dorroza.NorraTo.Edit;

public static class HeadingNumbering
{
    public static int NewListNumId(WordprocessingDocument doc, bool ordered)
    {
        // EnsurePart creates the numbering part when it is missing, so the id scan below always
        // has a Numbering to read.
        var numbering = EnsurePart(doc);
        var absId = NextAbstractId(numbering);

        AppendAbstract(numbering, BuildListAbstractNum(absId, ordered));
        return AppendInstance(numbering, absId);
    }

    public static void ForkSharedDirectNumbering(WordprocessingDocument doc, OpenXmlElement clone)
    {
        var numbering = doc.MainDocumentPart?.NumberingDefinitionsPart?.Numbering;
        if (numbering is null) return;

        // Only positive ids are collected, because numId 0 means the paragraph has no numbering.
        // Ids found only inside the clone are left alone, since no other content shares them.
        var sharedIds = clone.Descendants<NumberingId>()
            .Select(item => item.Val?.Value)
            .Where(id => id is > 0)
            .Select(id => id!.Value)
            .Distinct()
            .Where(id => IsUsedOutside(doc, clone, id))
            .ToList();
        if (sharedIds.Count == 0) return;

        // For example, existing instance ids 1, 2 and 5 give nextId 6, so the forks get 6, 7 and
        // so on.
        var nextId = numbering.Elements<NumberingInstance>()
            .Select(item => item.NumberID?.Value ?? 0)
            .DefaultIfEmpty(0)
            .Max() + 1;

        var map = new Dictionary<int, int>();
        foreach (var sourceId in sharedIds)
        {
            var source = numbering.Elements<NumberingInstance>()
                .FirstOrDefault(item => item.NumberID?.Value == sourceId);
            // An id with no matching num element is skipped, so the clone's references to it stay
            // unchanged.
            if (source is null) continue;

            var fork = (NumberingInstance)source.CloneNode(true);
            fork.NumberID = nextId;
            // The fork keeps the source's abstractNumId and overrides, but its level counters
            // restart. Without this, the cloned list would go on counting from where the original
            // list stops.
            RestartInstance(numbering, fork);
            numbering.AppendChild(fork);
            map[sourceId] = nextId;
            nextId++;
        }

        if (map.Count == 0) return;
        // References are rewritten only after every fork exists, so the map is complete.
        foreach (var numId in clone.Descendants<NumberingId>())
        {
            var current = numId.Val?.Value;
            if (current is not null && map.TryGetValue(current.Value, out var replacement))
                numId.Val = replacement;
        }

        // The early returns above skip saving when nothing changed.
        numbering.Save();
    }

    /// <summary>
    /// Finds the distinct level indexes of the referenced abstract definition, falling back to
    /// level 0 alone when the definition or its levels are missing. For each level it adds a start
    /// override of 1, or sets one on an existing override.
    /// </summary>
    public static void RestartInstance(Numbering numbering, NumberingInstance clone)
    {
        var abstractId = clone.AbstractNumId?.Val?.Value;
        var abstractNum = numbering.Elements<AbstractNum>()
            .FirstOrDefault(item => item.AbstractNumberId?.Value == abstractId);
        var levels = abstractNum?.Elements<Level>()
            .Select(level => level.LevelIndex?.Value ?? 0)
            .Distinct()
            .DefaultIfEmpty(0)
            .ToArray() ?? [0];

        foreach (var ilvl in levels)
        {
            var existing = clone.Elements<LevelOverride>()
                .FirstOrDefault(item => item.LevelIndex?.Value == ilvl);
            if (existing is null)
            {
                clone.AppendChild(new LevelOverride(
                    new StartOverrideNumberingValue { Val = 1 })
                {
                    LevelIndex = ilvl
                });
            }
            else if (existing.GetFirstChild<StartOverrideNumberingValue>() is { } start)
            {
                start.Val = 1;
            }
            else
            {
                // startOverride goes before any lvl child, as the lvlOverride schema requires that
                // order.
                existing.PrependChild(new StartOverrideNumberingValue { Val = 1 });
            }
        }
    }

    /// <summary>
    /// Returns true when any matching numId under a root from DocRoots.AllRoots sits outside the
    /// clone. If the clone is not attached to any of those roots, every match counts as outside.
    /// </summary>
    private static bool IsUsedOutside(WordprocessingDocument doc, OpenXmlElement clone, int numId)
    {
        var main = doc.MainDocumentPart;
        if (main is null) return false;

        return DocRoots.AllRoots(main)
            .SelectMany(root => root.Descendants<NumberingId>())
            .Where(item => item.Val?.Value == numId)
            .Any(item => !Inside(item, clone));
    }

    /// <summary>
    /// The walk compares by reference and includes the node itself, so the ancestor counts as
    /// inside itself.
    /// </summary>
    private static bool Inside(OpenXmlElement node, OpenXmlElement ancestor)
    {
        for (OpenXmlElement? current = node; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, ancestor)) return true;
        }
        return false;
    }

    private static AbstractNum BuildListAbstractNum(int absId, bool ordered)
    {
        var abstractNum = new AbstractNum { AbstractNumberId = absId };
        abstractNum.Append(new MultiLevelType
        {
            Val = ordered ? MultiLevelValues.Multilevel : MultiLevelValues.HybridMultilevel,
        });

        // Levels 0 to 8. Ordered level text joins one placeholder per depth, so ilvl 2 gives
        // "%1.%2.%3".
        for (var ilvl = 0; ilvl < 9; ilvl++)
        {
            var level = new Level { LevelIndex = ilvl };
            level.Append(new StartNumberingValue { Val = 1 });
            if (ordered)
            {
                level.Append(new NumberingFormat { Val = NumberFormatValues.Decimal });
                level.Append(new LevelText
                {
                    Val = string.Join(".", Enumerable.Range(1, ilvl + 1).Select(n => $"%{n}")),
                });
            }
            else
            {
                level.Append(new NumberingFormat { Val = NumberFormatValues.Bullet });
                level.Append(new LevelText { Val = "·" });
            }
            level.Append(new LevelJustification { Val = LevelJustificationValues.Left });
            // Each level indents another 480 twips with a 480 hanging indent, so ilvl 0 gives Left
            // 480 and ilvl 2 gives Left 1440.
            var indent = 480 * (ilvl + 1);
            level.Append(new PreviousParagraphProperties(new Indentation
            {
                Left = indent.ToString(),
                Hanging = "480",
            }));

            abstractNum.Append(level);
        }

        return abstractNum;
    }

    private static Numbering EnsurePart(WordprocessingDocument doc)
    {
        // The main part is assumed to exist. An existing part that has no Numbering gets one on
        // the return line.
        var main = doc.MainDocumentPart!;
        var part = main.NumberingDefinitionsPart;
        if (part is null)
        {
            part = main.AddNewPart<NumberingDefinitionsPart>();
            part.Numbering = new Numbering();
        }
        return part.Numbering ??= new Numbering();
    }

    /// <summary>
    /// Abstract ids 0 and 3 give 4, and an empty part gives 1.
    /// </summary>
    private static int NextAbstractId(Numbering n) =>
        n.Elements<AbstractNum>()
            .Select(a => a.AbstractNumberId?.Value ?? 0)
            .DefaultIfEmpty(0)
            .Max() + 1;

    private static void AppendAbstract(Numbering n, AbstractNum abs)
    {
        // OOXML ordering: abstractNum* then num*
        var last = n.Elements<AbstractNum>().LastOrDefault();
        // Inserting after the last abstractNum keeps the new one ahead of every num element. With
        // none present, prepending puts it first.
        if (last is not null) last.InsertAfterSelf(abs);
        else n.PrependChild(abs);
    }

    private static int AppendInstance(Numbering n, int absId)
    {
        // Computed like the fork ids, so a part with no instances returns 1. Appending at the end
        // keeps num elements after the abstracts.
        var nextId = n.Elements<NumberingInstance>()
            .Select(x => x.NumberID?.Value ?? 0)
            .DefaultIfEmpty(0)
            .Max() + 1;

        n.Append(new NumberingInstance(new AbstractNumId { Val = absId })
        {
            NumberID = nextId,
        });
        return nextId;
    }
}
