/*
 * Fills a Word document with a JSON data object, following an overlay manifest. Render resolves
 * which file the manifest nodes belong to, checks that data is an object, can clip the document
 * first, then hands the nodes to Engine. Engine walks the node tree one level at a time. At each
 * level it applies every condition and loop first, then fills that level's fields. Conditions
 * delete ranges or recurse, and loops clone ranges per item or join items inline. Field edits are
 * grouped per paragraph and written in one rebuild each. The engine keeps a mutable data scope,
 * the ids of paragraphs deleted by conditions, and the warnings that Render returns.
 */
using System.Text.Json;
using Dorroza.NorraTo.FillTemplate;
using Dorroza.NorraTo.Rpc;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.OverlayFill;

/// <summary>
/// docx_fill 的覆盖层模式：按叠层清单把 data 填进 Word。
/// </summary>
public static class OverlayRender
{
    /// <summary>
    /// 把 data 填进文档。返回告警：对不上原文而被跳过的出处、与已填区间相交而被跳过的替换。
    /// </summary>
    public static string[] Render(WordprocessingDocument doc, OverlayBook book, JsonElement data, string? fileId, bool clip = false)
    {
        // An explicit fileId wins. Otherwise the manifest must yield a single file id, and a null
        // result stops the call before the document is touched.
        string fid = fileId ?? OverlayModel.SoleFileId(book)
            ?? throw new RpcException(RpcErrorCodes.InvalidParams,
                "这份清单对应多份 Word，请指定 fileId。正确形态：{templatePath, overlay, data, fileId, out}。");

        // Arrays, strings and missing data are all rejected here, before clipping or any edit.
        if (data.ValueKind != JsonValueKind.Object)
            throw new RpcException(RpcErrorCodes.InvalidParams, "缺少 data：overlayRender 需要一个 data 对象。");
        IReadOnlyList<OverlayNode> nodes = OverlayModel.ForFile(book.Nodes, fid);
        // Clipping runs before the engine starts, so every later lookup works on the clipped
        // document.
        if (clip) OverlayClip.KeepCovering(doc, nodes);
        var engine = new Engine(doc, book, OverlayScope.Root(data));
        // At the top level no ids are remapped. Only cloned loop copies pass their own id map
        // down, and keys are matched case-insensitively.
        engine.Apply(nodes, new(StringComparer.OrdinalIgnoreCase));
        return [.. engine.Warnings];
    }

    /// <summary>
    /// One instance serves one Render call. It carries the document, the current scope and the
    /// removed-paragraph set through all recursion.
    /// </summary>
    private sealed class Engine
    {
        private readonly WordprocessingDocument _doc;
        private readonly OverlayBook _book;
        /// <summary>
        /// Lets FillFields tell a location that vanished because a condition deleted its paragraph
        /// from one that no longer matches the document.
        /// </summary>
        private readonly HashSet<string> _conditionallyRemovedDps = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Warnings { get; } = [];

        public Engine(WordprocessingDocument doc, OverlayBook book, OverlayScope scope)
        {
            _doc = doc;
            _book = book;
            Scope = scope;
        }

        /// <summary>
        /// ApplyLoopItem swaps this for a pushed scope while one item's children are filled, then
        /// puts the outer scope back.
        /// </summary>
        private OverlayScope Scope { get; set; }

        /// <summary>
        /// Conditions and loops go first so that deleted paragraphs are already recorded, and
        /// cloned copies already exist, before this level's fields are matched. Fields with no
        /// locations are never looked up, so missing data for them raises nothing.
        /// </summary>
        public void Apply(IReadOnlyList<OverlayNode> nodes, Dictionary<string, string> remap)
        {
            // 先处理条件与循环，再填本层的字段
            foreach (OverlayNode node in nodes)
                if (node is OverlayIf condition) ApplyIf(condition, nodes, remap);
                else if (node is OverlayEach each) ApplyEach(each, remap);

            FillFields(
                nodes.OfType<OverlayField>().Where(f => f.Locations.Count > 0).ToList(), remap);
        }

        private void ApplyIf(OverlayIf cond, IReadOnlyList<OverlayNode> siblings, Dictionary<string, string> remap)
        {
            // With effect "hide" the result is inverted. A test that passes then deletes the
            // ranges.
            bool pass = EvalTest(cond, siblings);
            if (string.Equals(cond.Effect, "hide", StringComparison.OrdinalIgnoreCase)) pass = !pass;
            if (!pass)
            {
                // 条件不成立：声明的范围整个删掉，记下删掉的段落，之后落在这些段里的字段出处不算对不上
                foreach (OverlayRange range in cond.Ranges)
                {
                    // Ids are recorded before the elements are removed.
                    IReadOnlyList<OpenXmlElement> removed = OverlayLocate.ConditionRangeElements(_doc, range, remap);
                    RememberConditionallyRemovedParagraphs(removed);
                    OverlayClone.RemoveAll(removed);
                }
                return;
            }
            // Children are filled in their own Apply, so their edits are rebuilt separately from
            // this level's fields.
            Apply(cond.Children, remap);
        }

        private void ApplyEach(OverlayEach loop, Dictionary<string, string> remap)
        {
            // Throws when the loop's data is missing or is not an array.
            IReadOnlyList<JsonElement> items = Scope.RequireArray(loop);
            // range.scope inline：循环写在一个段的文字里，只重复输出被重复的那个字段
            foreach (OverlayRange range in loop.Ranges)
                if (range.Scope == "inline") ExpandInline(loop, range, items, remap);
                else ExpandClone(loop, range, items, remap);
        }

        // 循环是段内的一小段文字：各项的值用 Join 连起来，替换第一个字段的第一处出处。
        private void ExpandInline(OverlayEach loop, OverlayRange range, IReadOnlyList<JsonElement> items, Dictionary<string, string> remap)
        {
            // Only the first child field is repeated, and only at its first location.
            if (loop.Children.OfType<OverlayField>().FirstOrDefault() is not { } field)
                throw new RpcException(RpcErrorCodes.InvalidParams,
                    $"段内循环「{loop.Name}」没有可重复的字段。下一步：给它加一个子字段，或改成整段/整行循环。");
            OverlayLocation loc = field.Locations.FirstOrDefault()
                ?? throw new RpcException(RpcErrorCodes.InvalidParams, $"段内循环「{loop.Name}」的字段没有出处。");
            Paragraph para = OverlayLocate.Para(_doc, loc.Dp, remap);
            // Span throws if the find text is absent or the nth hit does not exist.
            var span = OverlayText.Span(RunFlatten.Flatten(para), loc.Find, loc.Nth, loc.Dp);
            var pieces = new List<string>(items.Count);
            // Each item gets its own pushed scope, and a scalar item becomes the field value
            // itself. For items ["A","B"] with Join "、" the find text becomes "A、B". With Join
            // null it becomes "AB".
            foreach (JsonElement item in items) pieces.Add(OverlayScope.Stringify(Scope.Push(item).Require(field)));
            OverlayText.Replace(para, span.Start, span.End, string.Join(loop.Join ?? "", pieces));
        }

        private void ExpandClone(OverlayEach loop, OverlayRange range, IReadOnlyList<JsonElement> items, Dictionary<string, string> remap)
        {
            IReadOnlyList<OpenXmlElement> source = OverlayLocate.RangeElements(_doc, range, remap);
            if (source.Count == 0) return;                       // 设计稿里就是空的

            // An empty array deletes the whole range and makes no copies.
            if (items.Count == 0) { OverlayClone.RemoveAll(source); return; }

            IReadOnlyList<OpenXmlElement> prototype = OverlayLocate.LoopPrototype(loop, source, remap);
            var copies = new List<OverlayClone.Copy>();
            // Each insert returns the new last element. For 3 items the order is: original range,
            // copy 1, copy 2.
            OpenXmlElement anchor = source[^1];                  // 复本排在范围后面，原稿在最前
            for (int i = 1; i < items.Count; i++)
            {
                OverlayClone.Copy copy = OverlayClone.Clone(_doc, prototype, remap);
                anchor = OverlayClone.InsertAfter(anchor, copy.Elements);
                copies.Add(copy);
            }

            // Every copy is cloned before any item is filled, so each copy still holds the
            // unfilled prototype text. The original uses the outer id map and each copy uses its
            // own.
            ApplyLoopItem(loop, items[0], remap);                // 原稿填第一项
            for (int i = 0; i < copies.Count; i++) ApplyLoopItem(loop, items[i + 1], copies[i].Remap);

            // 范围里不属于原型的元素删掉
            var keep = new HashSet<OpenXmlElement>(prototype);
            // Only the prototype survives as the first item. Other source elements go after
            // filling.
            OverlayClone.RemoveAll(source.Where(e => !keep.Contains(e)).ToList());
        }

        private void ApplyLoopItem(OverlayEach loop, JsonElement item, Dictionary<string, string> remap)
        {
            OverlayScope outer = Scope;
            Scope = Scope.Push(item);
            Apply(loop.Children, remap);
            Scope = outer;
        }

        /// <summary>
        /// 按出处收集各段的替换，每段一次重建。对不上原文的出处记告警跳过；
        /// 一个字段所有出处都对不上、又不是因条件删段落造成的，整份报错。
        /// </summary>
        private void FillFields(IReadOnlyList<OverlayField> fields, Dictionary<string, string> remap)
        {
            // All offsets are taken from unchanged paragraphs and applied in one rebuild per
            // paragraph, so an earlier field's edit cannot shift a later field's positions.
            var edits = new Dictionary<Paragraph, List<(int, int, string)>>();
            foreach (OverlayField field in fields)
            {
                // The value is required before any location is tried, so a missing value throws
                // even if every location would have failed.
                string value = OverlayScope.Stringify(Scope.Require(field));
                int filled = 0;
                for (int i = 0; i < field.Locations.Count; i++)
                {
                    OverlayLocation loc = field.Locations[i];
                    Paragraph? para = OverlayLocate.TryPara(_doc, loc.Dp, remap);
                    if (para is null)
                    {
                        // A location inside a paragraph deleted by a condition is skipped without
                        // a warning.
                        if (!WasConditionallyRemoved(loc.Dp, remap))
                            Warnings.Add($"字段「{field.Name}」在 {OverlayLocate.FormatDp(loc.Dp)} 的原文已不在文中，这处跳过。");
                        continue;
                    }
                    List<(int Start, int End)> hits = OverlayText.Hits(RunFlatten.Flatten(para), loc.Find);
                    if (hits.Count == 0)
                    {
                        Warnings.Add($"字段「{field.Name}」在 {OverlayLocate.FormatDp(loc.Dp)} 找不到「{loc.Find}」，这处跳过。");
                        continue;
                    }
                    // An nth below 1 counts as the first hit.
                    int nth = loc.Nth < 1 ? 1 : loc.Nth;
                    if (nth > hits.Count)
                    {
                        Warnings.Add($"字段「{field.Name}」在 {OverlayLocate.FormatDp(loc.Dp)} 只有 {hits.Count} 处「{loc.Find}」，没有第 {nth} 处，这处跳过。");
                        continue;
                    }
                    (int start, int end) = hits[nth - 1];
                    if (!edits.TryGetValue(para, out List<(int, int, string)>? list))
                    {
                        list = [];
                        edits[para] = list;
                    }
                    // With "after" the find text stays and the value is inserted at its end as a
                    // zero-width edit. Otherwise the matched span is replaced.
                    if (string.Equals(loc.Place, "after", StringComparison.OrdinalIgnoreCase))
                        list.Add((end, end, value));
                    else
                        list.Add((start, end, FieldReplacement(field, loc, i, value)));
                    filled++;
                }
                // Throws only when no location was filled and at least one failure is not
                // explained by a condition deletion. Example: one location deleted by a condition
                // plus one find miss still throws.
                if (filled == 0 && field.Locations.Count > 0
                    && !field.Locations.All(location => WasConditionallyRemoved(location.Dp, remap)))
                    throw new RpcException(-32001,
                        $"字段「{field.Name}」的出处都对不上原文。正确形态：find 必须是该段里的连续文字。下一步：重新读这份 Word 的叠层清单，核对 find / nth / dp。");
            }
            // Fields that share a paragraph can produce intersecting edits. The later ones are
            // dropped with a warning before the rebuild.
            foreach ((Paragraph para, List<(int, int, string)> list) in edits)
                OverlayText.ReplaceMany(para, DropOverlaps(list));
        }

        /// <summary>
        /// 单选字段的替换文字。多处出处时，每处按它自己的选项（找不到时按清单次序对位）打标；
        /// 单处出处时，出处里的每个选项各自打标。没有可打标的选项就直接填 value。
        /// </summary>
        private static string FieldReplacement(OverlayField field, OverlayLocation loc, int locationIndex, string value)
        {
            // Non-select fields, and select fields without options, get the raw value.
            if (!string.Equals(field.Type, "select", StringComparison.OrdinalIgnoreCase)
                || field.Options is not { Count: > 0 } options)
                return value;

            if (field.Locations.Count > 1)
            {
                // The longest option contained in this location's find text wins. With options 同意
                // and 不同意, the find "不同意□" picks 不同意.
                string? mine = options
                    .OrderByDescending(o => o.Length)
                    .FirstOrDefault(o => loc.Find.Contains(o, StringComparison.Ordinal));
                // 兜底：出处里没带上本条自己的选项，按清单次序对位。
                if (mine is null && field.Locations.Count == options.Count)
                {
                    mine = options[locationIndex];
                    // The option's name is not in the text, so its box there takes the mark; with
                    // no box, the value is written.
                    int box = loc.Find.ToList().FindIndex(IsChoiceMarker);
                    if (box < 0) return value;
                    return loc.Find[..box] + (string.Equals(value, mine, StringComparison.Ordinal) ? '√' : '¨') + loc.Find[(box + 1)..];
                }
                // With no option found and unequal counts, the raw value is written.
                if (mine is null) return value;
                return MarkOption(loc.Find, mine, string.Equals(value, mine, StringComparison.Ordinal));
            }

            // 单处：这条出处里每个选项各自判定选没选；一个选项都不在出处里，直接填 value。
            if (field.Locations.Count != 1) return value;
            string text = loc.Find;
            // Longest first, each option takes its first occurrence that is not inside a longer
            // option's, so "同意" is not found inside "不同意". The marks then go in from right to
            // left, which keeps the earlier positions in place.
            var claimed = new List<(int Start, int End, string Option)>();
            // Example: text "同意□ 不同意□". 不同意 claims [4,7) and 同意 claims [0,2). In "不同意□" alone, 同意
            // at index 1 lies inside [0,3), so the search moves on and 同意 is not claimed.
            foreach (string option in options.OrderByDescending(o => o.Length))
            {
                int at = text.IndexOf(option, StringComparison.Ordinal);
                while (at >= 0 && claimed.Any(c => at < c.End && at + option.Length > c.Start))
                    at = text.IndexOf(option, at + 1, StringComparison.Ordinal);
                if (at >= 0) claimed.Add((at, at + option.Length, option));
            }
            // Working from the highest start means an inserted mark never moves a start that is
            // still waiting to be marked.
            foreach (var (start, _, option) in claimed.OrderByDescending(c => c.Start))
                text = MarkOption(text, option, string.Equals(value, option, StringComparison.Ordinal), start);
            // When no option appears in the text, the plain value replaces it.
            return claimed.Count > 0 ? text : value;
        }

        /// <summary>
        /// 给选项打标：选中写 "√"，没选写 "¨"。选项后（隔着空白）已有方框字符就把它换掉，
        /// 否则把标记插在选项后面。
        /// </summary>
        private static string MarkOption(string text, string option, bool selected, int start = -1)
        {
            // Without a given position, the option's first occurrence is marked.
            if (start < 0) start = text.IndexOf(option, StringComparison.Ordinal);
            // An option that is not found leaves the text unchanged.
            if (start < 0) return text;
            int end = start + option.Length;
            char mark = selected ? '√' : '¨';
            int j = end;
            while (j < text.Length && char.IsWhiteSpace(text[j])) j++;
            if (j < text.Length && IsChoiceMarker(text[j]))
            {
                char[] a = text.ToCharArray();
                a[j] = mark;
                return new string(a);
            }
            return text.Insert(end, mark.ToString());
        }

        // 方框这一族常用字符
        private static bool IsChoiceMarker(char c) => c is '¨' or '√' or '□' or '☑' or '☒' or '✓' or '✔';

        /// <summary>
        /// Descendants does not include the element itself, hence the separate check. Paragraphs
        /// nested in deleted tables are caught by Descendants.
        /// </summary>
        private void RememberConditionallyRemovedParagraphs(IReadOnlyList<OpenXmlElement> elements)
        {
            foreach (OpenXmlElement element in elements)
            {
                if (element is Paragraph paragraph) RememberParagraph(paragraph);
                foreach (Paragraph nested in element.Descendants<Paragraph>()) RememberParagraph(nested);
            }
        }

        private void RememberParagraph(Paragraph paragraph)
        {
            // Paragraphs without a ParagraphId are not recorded. A location in one of them
            // therefore gets a warning.
            string? id = paragraph.ParagraphId?.Value;
            if (!string.IsNullOrEmpty(id)) _conditionallyRemovedDps.Add(id);
        }

        /// <summary>
        /// 这个段落是否因条件不成立而被删掉。这样的出处没有位置可填，不能当成清单过期。
        /// </summary>
        private bool WasConditionallyRemoved(string dp, IReadOnlyDictionary<string, string> remap)
        {
            // The location's id is translated through the copy's id map when present, so locations
            // in a deleted cloned paragraph match the recorded real id.
            string id = OverlayLocate.StripDp(dp);
            if (remap.TryGetValue(id, out string? realId) && !string.IsNullOrEmpty(realId)) id = realId;
            return _conditionallyRemovedDps.Contains(id);
        }

        /// <summary>
        /// Edits are sorted by start, with the longer one first at equal starts. An edit is kept
        /// only if it misses all kept ones. Example: (2,6) is kept and (4,8) is dropped. An insert
        /// at 6 touches (2,6) only at its end, so it is kept.
        /// </summary>
        private List<(int, int, string)> DropOverlaps(List<(int Start, int End, string Value)> edits)
        {
            var kept = new List<(int, int, string)>();
            foreach ((int s, int e, string v) in edits.OrderBy(e => e.Start).ThenByDescending(e => e.End - e.Start))
            {
                if (kept.Any(k => OverlayText.Overlaps(k, (s, e, v))))
                {
                    Warnings.Add($"同一段里「{v}」和已填区间相交，这处跳过。");
                    continue;
                }
                kept.Add((s, e, v));
            }
            return kept;
        }

        /// <summary>
        /// 一个 if 按同一层里第一个同名字段判真假（先按它的 Id 取值，再按名字）；
        /// 没有同名字段就按 if 的名字取值。取不到或为 null 按空串判定。
        /// </summary>
        private bool EvalTest(OverlayIf cond, IReadOnlyList<OverlayNode> siblings)
        {
            // Names are compared exactly and only against fields on the same level.
            OverlayField? field = siblings.OfType<OverlayField>().FirstOrDefault(f => f.Name == cond.Name);
            JsonElement value = default;
            bool has = field is not null ? Scope.TryGet(field.Id, out value) || Scope.TryGet(field.Name, out value) : Scope.TryGet(cond.Name, out value);
            // Unlike Require, a scalar loop item is not used as a fallback here. Missing or null
            // values are tested as an empty string.
            bool empty = !has || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;
            return OverlayConditionEval.Pass(cond.Test, empty ? "" : OverlayScope.Stringify(value));
        }
    }
}
