/*
 * Rebuilds each table-of-contents field in a Word body as explicit paragraphs, so that converters
 * which read only paragraph text still see the contents. Fill locates the fields by scanning the
 * body's paragraph flow with a field-depth counter. For each field it collects the headings in the
 * field's outline range, bookmarks them, builds one hyperlinked entry per heading and splices the
 * new paragraphs into the place of the old ones. One set of TOC paragraphs is shared by all fields
 * and grows after each rebuild, so no field's paragraphs, old or new, are taken as headings by
 * another field.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Html;
using Dorroza.NorraTo.Read;
namespace Dorroza.NorraTo.Edit;

/// <summary>将 Word 的 TOC 域段落改写成显式条目，让外部转换器看得见目录。</summary>
/// <remarks>
/// <para>docx 里的目录通常不是写死的段落，而是一条 TOC 域。只认段落文字的转换器
/// 看到的只是域指令，于是目录页会丢掉。这里把目录还原成看得见的段落。</para>
///
/// <para>每个条目写成一个指向标题书签的超链接：标题文字 → 制表符 → PAGEREF 域。
/// 标题没有 <c>_Toc</c> 书签时会补上一个。</para>
///
/// <para>条目的段落格式取自原目录结果里同层级的样例段落；没有样例时，文档里有
/// TOC N 段落样式就用它。</para>
/// </remarks>
public static class TocMaterialize
{
    /// <summary>
    /// Returns without change when the document has no main body. Fields are all found before any
    /// is rebuilt, so splicing one field never disturbs the scan for the rest.
    /// </summary>
    public static void Fill(WordprocessingDocument doc)
    {
        Body? body = doc.MainDocumentPart?.Document?.Body;
        if (body == null) { return; }
        var resolver = new StyleResolver(doc);
        List<TocField> fields = FindFields(body);
        // The paragraphs of every TOC field, old and rebuilt, are never headings of another one.
        var tocParagraphs = fields.SelectMany(field => field.Paragraphs).ToHashSet();
        foreach (TocField field in fields) { ReplaceResult(doc, body, resolver, field, tocParagraphs); }
    }

    // A TOC with a caption switch (\c or \a) is a table of figures, not built from headings.
    private static readonly Regex TocInstruction =
        new(@"(^|\s)TOC(\s|$)(?!.*\\[ac](\s|$))", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Captures the two numbers of an outline switch; for example, \o "1-3" gives groups "1" and
    /// "3".
    /// </summary>
    private static readonly Regex OutlineRange =
        new(@"\\o\s+""(\d+)-(\d+)""", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Instruction is the matched field code text. Paragraphs runs in flow order from the one
    /// holding the TOC instruction to the one holding its matching End mark.
    /// </summary>
    private sealed record TocField(string Instruction, List<Paragraph> Paragraphs);

    /// <summary>改写一个 TOC 域：它的段落范围 + 域指令 + 全部目录结果段落。</summary>
    private static void ReplaceResult(WordprocessingDocument doc, Body body, StyleResolver resolver, TocField field, HashSet<Paragraph> fieldSet)
    {
        (int minLevel, int maxLevel) = ParseRange(field.Instruction);

        // The TOC fields' own paragraphs are excluded so that the old entries, which may carry outline
        // levels, never become headings themselves.
        var entries = BodyFlow.Paragraphs(body)
            .Where(paragraph => !fieldSet.Contains(paragraph))
            .Select(paragraph => (paragraph, level: HeadingLevel(paragraph, resolver)))
            .Where(item => item.level is int level && level >= minLevel && level <= maxLevel)
            .Select(item => (item.paragraph, level: item.level!.Value, text: PlainText(item.paragraph)))
            .Where(item => item.text.Length > 0 && !HtmlRenderer.IsTocTitleText(item.text))
            .ToList();

        // Computed once per field from the whole body, so bookmarks added while rebuilding an
        // earlier field are already counted here.
        int nextId = NextBookmarkId(body);
        // Samples must be taken before Splice removes the old result paragraphs.
        Dictionary<int, Paragraph> samples = CollectSamples(field.Paragraphs);

        // The instruction paragraph holds only Begin, code and Separate. With no entries, the End
        // mark appended below lands in this paragraph, leaving a field with an empty result.
        var replacement = new List<Paragraph> { InstructionParagraph(field.Instruction) };
        foreach ((Paragraph heading, int level, string text) in entries)
        {
            // Adds a bookmark to the heading paragraph in the body when it lacks a _Toc one,
            // advancing nextId.
            string bookmark = BookmarkHeading(heading, ref nextId);
            replacement.Add(EntryParagraph(doc, level, text, bookmark, samples));
        }
        // 域的结束标记放在最后一段里。
        Paragraph final = replacement[^1];
        // Placed after the entry's hyperlink, so the whole rebuilt field still has one Begin and
        // one End at its outer level.
        final.AppendChild(new Run(new FieldChar { FieldCharType = FieldCharValues.End }));

        // Added before splicing so that any later field also skips these rebuilt entries.
        fieldSet.UnionWith(replacement);
        Splice(field.Paragraphs, replacement);
    }

    /// <summary>正文段落流里的 TOC 域：从含 TOC 指令的段落起，到与它同层的域结束标记所在段落止。</summary>
    private static List<TocField> FindFields(Body body)
    {
        var result = new List<TocField>();
        var paragraphs = BodyFlow.Paragraphs(body).ToList();
        for (int index = 0; index < paragraphs.Count; index++)
        {
            // Only the first field code in the paragraph that passes TocInstruction counts; a
            // table-of-figures code with \c or \a is rejected by the regex.
            string? instruction = paragraphs[index].Descendants<FieldCode>()
                .Select(code => code.Text ?? "")
                .FirstOrDefault(text => TocInstruction.IsMatch(text));
            if (instruction == null) { continue; }

            // 记下 TOC 指令所在的域深度，只在同一深度的 End 处收尾，嵌套的域不算。
            int depth = 0;
            // Holds the depth at which the TOC code was seen. Only an End at that same depth
            // closes the field, so nested HYPERLINK or PAGEREF fields inside the result do not end
            // it early.
            int? separateAt = null;
            var fieldParagraphs = new List<Paragraph>();
            for (int next = index; next < paragraphs.Count; next++)
            {
                fieldParagraphs.Add(paragraphs[next]);
                bool closesAtNext = false;
                foreach (OpenXmlElement element in paragraphs[next].Descendants())
                {
                    if (element is FieldChar fieldChar && fieldChar.FieldCharType?.Value == FieldCharValues.Begin)
                    {
                        depth++;
                        continue;
                    }
                    // Depth here already includes the TOC field's own Begin. For example, a TOC
                    // that opens the paragraph sets separateAt to 1, a nested PAGEREF raises depth
                    // to 2, and its End drops it back to 1.
                    if (element is FieldCode code && TocInstruction.IsMatch(code.Text ?? "")) { separateAt = depth; continue; }
                    // The check comes before the decrement below, so the closing End is compared
                    // at the depth of its own Begin.
                    if (element is FieldChar { FieldCharType.Value: var ty } && ty == FieldCharValues.End
                        && separateAt is int s && depth == s)
                    {
                        closesAtNext = true;
                    }
                    // Clamped at zero so that an End whose Begin lies before the starting
                    // paragraph cannot push depth negative.
                    if (element is FieldChar { FieldCharType.Value: var ty2 } && ty2 == FieldCharValues.End)
                        depth = Math.Max(0, depth - 1);
                }
                if (closesAtNext)
                {
                    result.Add(new TocField(instruction, fieldParagraphs));
                    // Scanning resumes after the closing paragraph. If no matching End is found,
                    // no field is recorded and the outer loop moves on to the next paragraph.
                    index = next;
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>域指令 "TOC" 后带 \o "起-止"；缺省按 Word 给 1-6。</summary>
    private static (int min, int max) ParseRange(string instruction)
    {
        Match match = OutlineRange.Match(instruction);
        if (!match.Success) { return (1, 6); }
        int lo = int.Parse(match.Groups[1].Value), hi = int.Parse(match.Groups[2].Value);
        // Each bound is clamped to 1-9; for example, \o "0-12" gives (1, 9).
        return (Math.Clamp(lo, 1, 9), Math.Clamp(hi, 1, 9));
    }

    /// <summary>段落的目录层级：显式 outlineLvl 优先，其次样式链上的大纲层级与 Heading 样式。</summary>
    private static int? HeadingLevel(Paragraph paragraph, StyleResolver resolver)
    {
        // Only values 0-8 are used. Any other outline level falls through to the style checks.
        int? outline = paragraph.ParagraphProperties?.OutlineLevel?.Val?.Value;
        if (outline is >= 0 and <= 8) { return outline + 1; }  // outlineLvl 0-8 ⇒ 目录层级 1-9
        string? styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        // A paragraph with no style id gets no level. Otherwise the resolver's level is tried
        // first; failing that, an id such as "Heading2" gives 2, while "Heading10" or "HeadingX"
        // gives none.
        return string.IsNullOrEmpty(styleId) ? null
            : resolver.StyleHeadingLevel(styleId)
              ?? (styleId.StartsWith("Heading", StringComparison.Ordinal)
                  && int.TryParse(styleId.AsSpan("Heading".Length), out int heading) && heading is >= 1 and <= 9
                  ? heading : null);
    }

    internal static Paragraph InstructionParagraph(string instruction)
    {
        var paragraph = new Paragraph();
        paragraph.AppendChild(new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }));
        // The instruction is trimmed and padded with one space on each side. Preserve keeps those
        // spaces from being dropped.
        paragraph.AppendChild(new Run(new FieldCode($" {instruction.Trim()} ") { Space = SpaceProcessingModeValues.Preserve }));
        paragraph.AppendChild(new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }));
        return paragraph;
    }

    /// <summary>从原目录结果里按层级收集条目样例，每个层级取第一个。</summary>
    private static Dictionary<int, Paragraph> CollectSamples(IReadOnlyList<Paragraph> paragraphs)
    {
        var samples = new Dictionary<int, Paragraph>();
        var styleLevel = new Dictionary<string, int>(StringComparer.Ordinal);
        int nextLevel = 1;
        foreach (Paragraph paragraph in paragraphs)
        {
            if (!IsEntrySample(paragraph)) { continue; }
            int level = SampleLevel(paragraph, styleLevel, ref nextLevel);
            // TryAdd keeps the first paragraph met at each level.
            samples.TryAdd(level, paragraph);
        }
        return samples;
    }

    private static bool IsEntrySample(Paragraph paragraph)
    {
        // A paragraph with a tab or a direct hyperlink child counts at once. Otherwise only a
        // HYPERLINK or PAGEREF field code makes it an entry, which leaves out the old instruction
        // paragraph.
        if (!paragraph.Descendants<TabChar>().Any() && !paragraph.Elements<Hyperlink>().Any())
        {
            return paragraph.Descendants<FieldCode>().Any(code =>
            {
                string text = code.Text ?? "";
                return text.Contains("HYPERLINK", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("PAGEREF", StringComparison.OrdinalIgnoreCase);
            });
        }
        return true;
    }

    private static int SampleLevel(Paragraph paragraph, Dictionary<string, int> styleLevel, ref int nextLevel)
    {
        string style = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "";
        // A style id such as "TOC2" gives level 2. "TOC10" is out of range and is treated like any
        // other style below.
        if (style.StartsWith("TOC", StringComparison.Ordinal)
            && int.TryParse(style.AsSpan(3), out int tocLevel) && tocLevel is >= 1 and <= 9)
        { return tocLevel; }
        // A paragraph with no style is level 1.
        if (style.Length == 0) { return 1; }
        if (styleLevel.TryGetValue(style, out int level)) { return level; }
        // Each unfamiliar style gets the next level in order of first appearance. For example,
        // styles A, B, A give levels 1, 2, 1.
        styleLevel[style] = nextLevel;
        return nextLevel++;
    }

    private static Paragraph? SampleFor(Dictionary<int, Paragraph> samples, int level)
    {
        // Falls back to the nearest lower level, then to the lowest level present, and gives null
        // when there are no samples. For example, with samples at 1 and 3, level 2 uses 1, level 5
        // uses 3, and with only 3, level 1 uses 3.
        if (samples.TryGetValue(level, out Paragraph? sample)) { return sample; }
        for (int fallback = level - 1; fallback >= 1; fallback--)
        { if (samples.TryGetValue(fallback, out Paragraph? lower)) { return lower; } }
        return samples.OrderBy(item => item.Key).Select(item => item.Value).FirstOrDefault();
    }

    private static Paragraph EntryParagraph(WordprocessingDocument doc, int level, string text, string bookmark,
                                            Dictionary<int, Paragraph> samples)
    {
        Paragraph? sample = SampleFor(samples, level);
        var paragraph = new Paragraph();
        if (sample?.ParagraphProperties is { } properties)
        {
            // Cloned because an OpenXml node can belong to only one parent, and the sample is
            // still attached to the document.
            paragraph.ParagraphProperties = (ParagraphProperties)properties.CloneNode(true);
        }
        else
        {
            // Used only when no sample exists; a missing TOC style leaves the paragraph without a
            // style.
            string styleId = "TOC" + level;
            if (HasParagraphStyle(doc, styleId))
            { paragraph.ParagraphProperties = new ParagraphProperties(new ParagraphStyleId { Val = styleId }); }
        }
        // Runs after the style choice so that a paragraph using a named style keeps that style's
        // own tabs.
        EnsureDotLeaderTab(paragraph);
        RunProperties? title = TitleRunProperties(sample);

        // 条目：指向标题书签的超链接，内含标题文字、制表符和 PAGEREF 域（占位页码 1）。
        var hyperlink = new Hyperlink { Anchor = bookmark, History = true };
        hyperlink.AppendChild(new Run(
            new Text(text) { Space = SpaceProcessingModeValues.Preserve })
        { RunProperties = (RunProperties?)title?.CloneNode(true) });
        hyperlink.AppendChild(new Run(new TabChar()));
        hyperlink.AppendChild(new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }));
        hyperlink.AppendChild(new Run(new FieldCode(" PAGEREF " + bookmark + " \\h ")
            { Space = SpaceProcessingModeValues.Preserve }));
        hyperlink.AppendChild(new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }));
        // Page number 1 is a placeholder result until the field is updated.
        hyperlink.AppendChild(new Run(new Text("1")));
        hyperlink.AppendChild(new Run(new FieldChar { FieldCharType = FieldCharValues.End }));
        paragraph.AppendChild(hyperlink);
        return paragraph;
    }

    /// <summary>样例里第一个带文字的 run 的格式，用作条目标题文字的格式。</summary>
    private static RunProperties? TitleRunProperties(Paragraph? sample)
        => sample?.Descendants<Run>().FirstOrDefault(run => run.GetFirstChild<Text>() != null)?.RunProperties;

    /// <summary>段落既没有右对齐制表位、也没有段落样式时，补一个带点线前导的右对齐制表位，
    /// 让页码靠右排列。</summary>
    private static void EnsureDotLeaderTab(Paragraph paragraph)
    {
        ParagraphProperties properties = paragraph.ParagraphProperties ??= new ParagraphProperties();
        // A right-aligned tab already present, for example one copied from the sample, is left as
        // it is.
        if (properties.GetFirstChild<Tabs>()?.Elements<TabStop>().Any(tab => tab.Val?.Value == TabStopValues.Right) == true)
        { return; }
        // A paragraph with a style id is assumed to get its tab stops from the style.
        if (properties.GetFirstChild<ParagraphStyleId>() != null) { return; }
        (properties.Tabs ??= new Tabs()).AppendChild(new TabStop
        {
            Val = TabStopValues.Right,
            Leader = TabStopLeaderCharValues.Dot,
            Position = EditApply.BodyWidthTwips,
        });
    }

    /// <summary>文档的样式表里是否定义了给定 id 的段落样式。</summary>
    internal static bool HasParagraphStyle(WordprocessingDocument doc, string styleId)
        => doc.MainDocumentPart?.StyleDefinitionsPart?.Styles is { } styles
           && styles.Elements<Style>().Any(
               style => style.Type?.Value == StyleValues.Paragraph && string.Equals(style.StyleId?.Value, styleId, StringComparison.Ordinal));

    /// <summary>条目要有跳转目标，Word 的惯例也是给每个标题挂一个 <c>_Tocnnnn</c> 书签。
    /// 标题已有 <c>_Toc</c> 开头的书签就直接复用；否则用下一个可用 id 新建一个。</summary>
    private static string BookmarkHeading(Paragraph heading, ref int nextId)
    {
        // Only bookmarks that are direct children of the heading paragraph are looked at.
        string? existing = heading.Elements<BookmarkStart>()
            .FirstOrDefault(mark => mark.Name?.Value?.StartsWith("_Toc", StringComparison.Ordinal) == true)?.Name?.Value;
        if (existing is { Length: > 0 }) { return existing; }
        // For example, nextId 7 gives name "_Toc7" with id "7", and nextId becomes 8.
        int id = nextId++;
        string name = "_Toc" + id;
        var mark = new BookmarkStart { Id = id.ToString(), Name = name };
        // Placed after the paragraph properties, which must remain the paragraph's first child.
        if (heading.ParagraphProperties != null) { heading.InsertAfter(mark, heading.ParagraphProperties); }
        else { heading.PrependChild(mark); }
        // The end mark is appended last, so the bookmark spans the whole heading text.
        heading.AppendChild(new BookmarkEnd { Id = id.ToString() });
        return name;
    }

    /// <summary>
    /// Ids that are not integers count as 0. A body with no bookmarks gives 1, and ids 3 and 9 give
    /// 10.
    /// </summary>
    private static int NextBookmarkId(OpenXmlElement root)
        => root.Descendants<BookmarkStart>()
            .Select(mark => int.TryParse(mark.Id?.Value, out int id) ? id : 0)
            .DefaultIfEmpty(0).Max() + 1;

    /// <summary>删掉旧段落，在第一个旧段落原来的位置插入结果段落；父节点不变，
    /// 表格单元格里的 TOC 仍留在单元格里。</summary>
    private static void Splice(IReadOnlyList<Paragraph> oldParagraphs, IReadOnlyList<Paragraph> replacement)
    {
        OpenXmlElement parent = oldParagraphs[0].Parent ?? throw new InvalidOperationException("TOC 域段落缺少父节点");
        // Taken before the removal, because the first old paragraph will no longer have siblings
        // once it is removed.
        OpenXmlElement? anchor = oldParagraphs[0].PreviousSibling();
        foreach (Paragraph old in oldParagraphs) { old.Remove(); }
        if (anchor == null)
        {
            // Prepending in reverse keeps the replacement paragraphs in order when the field
            // started its parent.
            for (int index = replacement.Count - 1; index >= 0; index--) { parent.PrependChild(replacement[index]); }
            return;
        }
        foreach (Paragraph paragraph in replacement)
        {
            // Each inserted paragraph becomes the next anchor, so the order is kept.
            parent.InsertAfter(paragraph, anchor);
            anchor = paragraph;
        }
    }

    /// <summary>
    /// Joins the text of every run, including runs inside hyperlinks, and trims it. An empty result
    /// keeps the paragraph out of the entries.
    /// </summary>
    private static string PlainText(Paragraph paragraph)
        => string.Concat(paragraph.Descendants<Text>().Select(text => text.Text)).Trim();
}
