/*
 * Resolves paragraph references from an overlay list into Open XML elements of a Word document.
 * Each dp is reduced to a bare id, mapped through the remap table, and searched for by paragraph
 * id in every root of the main part except comments. Range lookups build on that: inline scope
 * yields the begin paragraph, rows scope with both ends in tables yields whole table rows, and
 * anything else yields the sibling blocks between the two ends. LoopPrototype then narrows those
 * elements to the span holding the loop children's paragraph ids. A miss raises RpcException,
 * except in TryPara, which returns null.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.OverlayFill
{
    // 把叠层清单里的「段落定位」（一个或多个 dp）走恢复表译成段落、走成范围的元素。
    // 找不到就直说——报错，不能偷偷不动。
    // 这里只做定位（译+找）；动哪一段由各个印戳器自己判断。
    public static class OverlayLocate
    {
        /// <summary>
        /// dp_0022 / 0022 统一成裸 id。
        /// </summary>
        public static string StripDp(string dp)
        {
            // Example: " DP_0022 " trims to "DP_0022", and the case-insensitive prefix check cuts
            // it to "0022"; "0022" comes back unchanged.
            string value = dp.Trim();
            return value.StartsWith("dp_", StringComparison.OrdinalIgnoreCase) ? value[3..] : value;
        }

        /// <summary>
        /// 在文档的各个根容器（批注除外）里按段落 id 找段落；找不到就报错。
        /// </summary>
        public static Paragraph Para(WordprocessingDocument doc, string dp, IReadOnlyDictionary<string, string> remap)
        {
            return TryPara(doc, dp, remap) ?? throw new RpcException(-32000, "段落 " + FormatDp(dp) + " 没找到。正确形态：locations / begin / end 的 dp 必须是这份 Word 里还在的段。下一步：重新读这份文件的叠层清单，核对 dp。", null);
        }

        public static Paragraph? TryPara(WordprocessingDocument doc, string dp, IReadOnlyDictionary<string, string> remap)
        {
            string id = StripDp(dp);
            // The remap value replaces the id being searched; an empty mapped value is ignored, so
            // the id itself is searched.
            if (remap.TryGetValue(id, out string? old) && !string.IsNullOrEmpty(old)) id = old;
            // Roots are scanned in the order DocRoots.AllRoots gives, and the first root holding a
            // match wins, so a duplicate id in a later root is never returned.
            foreach (OpenXmlElement root in DocRoots.AllRoots(doc.MainDocumentPart
                     ?? throw new RpcException(RpcErrorCodes.InvalidParams, "文档缺少主体部件", null)))
            {
                if (root is Comments) continue; // 批注正文不是定位的作用域
                // Ids compare without case, and within one root the first matching paragraph in
                // document order is taken.
                Paragraph? para = root.Descendants<Paragraph>().FirstOrDefault(p =>
                    string.Equals(p.ParagraphId?.Value, id, StringComparison.OrdinalIgnoreCase));
                if (para != null) return para;
            }
            return null;
        }

        /// <summary>
        /// Used for error messages: "0022" becomes "dp_0022", while a value already carrying the
        /// prefix is only trimmed.
        /// </summary>
        public static string FormatDp(string dp) => dp.Trim().StartsWith("dp_", StringComparison.OrdinalIgnoreCase) ? dp.Trim() : "dp_" + dp.Trim();

        public static IReadOnlyList<OpenXmlElement> RangeElements(WordprocessingDocument doc, OverlayRange range, IReadOnlyDictionary<string, string> remap)
        {
            // Both ends are resolved before scope is checked, so even an inline range fails when
            // its end paragraph is missing.
            Paragraph begin = Para(doc, range.Begin.WitnessDp(), remap);
            Paragraph end = Para(doc, range.End.WitnessDp(), remap);
            if (range.Scope == "inline") return new List<OpenXmlElement> { begin };
            bool inTable = begin.Ancestors<Table>().Any();
            bool endInTable = end.Ancestors<Table>().Any();
            // If scope is rows but either end lies outside a table, this falls through to block
            // slicing instead of failing.
            if (range.Scope == "rows" && inTable && endInTable) return RowSlice(begin, end, range).Cast<OpenXmlElement>().ToList();
            return BlockSlice(begin, end);
        }

        /// <summary>
        /// 条件范围：scope=rows 而两端是同一单元格里的不同段落时，只取两端之间的块。
        /// </summary>
        public static IReadOnlyList<OpenXmlElement> ConditionRangeElements(WordprocessingDocument doc, OverlayRange range, IReadOnlyDictionary<string, string> remap)
        {
            Paragraph begin = Para(doc, range.Begin.WitnessDp(), remap);
            Paragraph end = Para(doc, range.End.WitnessDp(), remap);
            // When both ends share one innermost cell, only the blocks between them inside that
            // cell are taken, not the whole row. The same paragraph at both ends goes on to
            // RangeElements.
            if (range.Scope == "rows" && !ReferenceEquals(begin, end) && SameCell(begin, end)) return BlockSlice(begin, end);
            return RangeElements(doc, range, remap);
        }

        /// <summary>
        /// 行范围：begin 与 end 所在行及其间的行，都是同一张表自己的直接子行。
        /// </summary>
        public static List<TableRow> RowSlice(Paragraph begin, Paragraph end, OverlayRange range)
        {
            Table table = CommonTable(begin, end, range);
            List<TableRow> rows = table.Elements<TableRow>().ToList();
            TableRow first = RowIn(begin, table);
            TableRow last = RowIn(end, table);
            int firstIndex = rows.IndexOf(first);
            int lastIndex = rows.IndexOf(last);
            if (firstIndex < 0 || lastIndex < 0) throw new RpcException(RpcErrorCodes.InvalidParams, $"循环/条件「行」范围对不上表。begin {FormatDp(range.Begin.WitnessDp())}、end {FormatDp(range.End.WitnessDp())} 必须落在同一张表的行里。", null);
            // Ends may come in either order and the slice includes both: begin in row 4 and end in
            // row 2 give GetRange(2, 3), rows 2 to 4.
            int lo = Math.Min(firstIndex, lastIndex);
            int hi = Math.Max(firstIndex, lastIndex);
            return rows.GetRange(lo, hi - lo + 1);
        }

        /// <summary>
        /// 范围两端所在的这张表：表定位按清单的套层取；否则取 begin 一端最内层、同时也包着 end 的那张表。
        /// </summary>
        public static Table CommonTable(Paragraph a, Paragraph b, OverlayRange range)
        {
            // For a table reference the table is picked by the nesting depth of the begin witness
            // alone; an end outside its rows is caught later by RowIn.
            if (range.Begin.Kind == "table")
                return TableByRef(a, range.Begin);
            HashSet<Table> tables = new HashSet<Table>(b.Ancestors<Table>());
            // Ancestors runs from innermost outward, so the first of a's tables that also encloses
            // b is the innermost shared table.
            Table? table = a.Ancestors<Table>().FirstOrDefault(tables.Contains);
            if (table == null) throw new RpcException(RpcErrorCodes.InvalidParams, $"scope=rows 但 {FormatDp(range.Begin.WitnessDp())} 和 {FormatDp(range.End.WitnessDp())} 不在同一张表里。行循环的 begin/end 必须落在同一张表。", null);
            return table;
        }

        /// <summary>
        /// 表套层定位：dps 自顶向下，有几个 dp 就取第几层表（没写 dps 时取最外层）。
        /// </summary>
        public static Table TableByRef(Paragraph witness, OverlayRef refer)
        {
            // After reversing, index 0 is the outermost table. Example: a reference with two dps
            // returns tables[1], the table nested one level inside the outermost.
            List<Table> tables = witness.Ancestors<Table>().Reverse().ToList(); // 自顶向下
            int need = refer.Dps is { Count: > 0 } ? refer.Dps.Count : 1;
            if (tables.Count < need) throw new RpcException(RpcErrorCodes.InvalidParams, $"表定位 {FormatDp(refer.WitnessDp())} 套层不够：清单写了 {need} 层表，文档里只有 {tables.Count} 层。", null);
            return tables[need - 1];
        }

        /// <summary>
        /// A paragraph inside a nested table skips the nested rows and gets the row of this table
        /// that contains the nested table.
        /// </summary>
        public static TableRow RowIn(Paragraph para, Table table) =>
            para.Ancestors<TableRow>().FirstOrDefault(r => ReferenceEquals(r.Parent, table))
            ?? throw new RpcException(RpcErrorCodes.InvalidParams, "段落 " + FormatDp(para.ParagraphId?.Value ?? "") + " 不在这张表自己的行里（可能掉进了嵌套表）。", null);

        /// <summary>
        /// 段落的「最顶入口」：在正文流根下的表里就是整张最外层表；否则沿父链上走到正文流的直接子元素。
        /// </summary>
        public static OpenXmlElement TopBlock(Paragraph para)
        {
            // LastOrDefault on Ancestors gives the outermost table. It counts as the block only
            // when it sits directly under a flow root; otherwise the walk in BodyLevel decides.
            Table? outer = para.Ancestors<Table>().LastOrDefault();
            if (outer != null && IsFlowRoot(outer.Parent!)) return outer;
            return BodyLevel(para);
        }

        public static OpenXmlElement BodyLevel(OpenXmlElement el)
        {
            while (el.Parent != null && !IsFlowRoot(el.Parent)) el = el.Parent;
            return el;
        }

        /// <summary>
        /// Comments is not a flow root here, matching its exclusion in TryPara.
        /// </summary>
        public static bool IsFlowRoot(OpenXmlElement el) =>
            el is Body or Header or Footer or Footnote or Endnote;

        /// <summary>
        /// 循环原型：行范围取第一行；否则取循环子项定位到的块（首个到末个命中），末块后紧跟的空段一并带上。
        /// </summary>
        public static IReadOnlyList<OpenXmlElement> LoopPrototype(OverlayEach loop, IReadOnlyList<OpenXmlElement> circled, IReadOnlyDictionary<string, string> remap)
        {
            if (circled.Count == 0) return circled;
            if (circled.All(e => e is TableRow)) // 行范围：取第一行。
                return new[] { circled[0] };
            // Ids come from every nested child; with none collected, or no block matching, the
            // whole circled list is the prototype.
            HashSet<string> witnessIds = WitnessIds(loop.Children, remap);
            if (witnessIds.Count == 0) return circled;
            int first = -1, last = -1;
            for (int i = 0; i < circled.Count; i++)
                if (BlockHasId(circled[i], witnessIds)) { if (first < 0) first = i; last = i; }
            if (first < 0) return circled;
            // At most one trailing blank paragraph is added, and only if it directly follows the
            // last matching block.
            if (last + 1 < circled.Count && IsBlankPara(circled[last + 1])) last++;
            return circled.Skip(first).Take(last - first + 1).ToList();
        }

        private static List<OpenXmlElement> BlockSlice(Paragraph begin, Paragraph end)
        {
            TableCell? cell = CommonCell(begin, end);
            // When both ends share a cell, the slice is taken among that cell's children;
            // otherwise among the ends' top blocks.
            OpenXmlElement first = cell == null ? TopBlock(begin) : ChildUnder(begin, cell);
            OpenXmlElement last = cell == null ? TopBlock(end) : ChildUnder(end, cell);
            // Ends with different parents, such as one in the body and one in a header, cannot
            // form a block slice.
            if (first.Parent == null || !ReferenceEquals(first.Parent, last.Parent))
                throw new RpcException(RpcErrorCodes.InvalidParams, $"scope=blocks 的两端不在同一层：{FormatDp(begin.ParagraphId?.Value ?? "")} 和 {FormatDp(end.ParagraphId?.Value ?? "")}。", null);
            // Section properties are left out, so a slice never carries them; indices below are
            // positions in this filtered list.
            List<OpenXmlElement> all = first.Parent.ChildElements.Where(e => e is not SectionProperties).ToList();
            int i0 = all.IndexOf(first), i1 = all.IndexOf(last);
            if (i0 < 0 || i1 < 0) throw new RpcException(RpcErrorCodes.InvalidParams, "scope=blocks 的两端不是容器的直接子节点。", null);
            int a = Math.Min(i0, i1), b = Math.Max(i0, i1);
            return all.GetRange(a, b - a + 1);
        }

        private static bool SameCell(Paragraph begin, Paragraph end) => CommonCell(begin, end) != null;

        private static TableCell? CommonCell(Paragraph begin, Paragraph end)
        {
            TableCell? a = begin.Ancestors<TableCell>().FirstOrDefault();
            TableCell? b = end.Ancestors<TableCell>().FirstOrDefault();
            // Only the innermost cells are compared: two paragraphs in different nested cells of
            // one outer cell give null.
            return a == null || !ReferenceEquals(a, b) ? null : a;
        }

        private static OpenXmlElement ChildUnder(OpenXmlElement element, OpenXmlElement parent)
        {
            while (element.Parent != null && !ReferenceEquals(element.Parent, parent)) element = element.Parent;
            return element;
        }

        private static HashSet<string> WitnessIds(IReadOnlyList<OverlayNode> nodes, IReadOnlyDictionary<string, string> remap)
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectWitnessIds(nodes, remap, ids);
            return ids;
        }

        // 收集子项定位用到的段落 id（经恢复表映射）：域的定位，以及循环/条件范围的两端，逐层递归。
        private static void CollectWitnessIds(IReadOnlyList<OverlayNode> nodes, IReadOnlyDictionary<string, string> remap, HashSet<string> ids)
        {
            foreach (OverlayNode node in nodes)
            {
                // Field locations and each/if range ends are gathered, recursing into children;
                // other node kinds add nothing.
                if (node is OverlayField field) { foreach (OverlayLocation l in field.Locations) ids.Add(ResolveId(l.Dp, remap)); }
                else if (node is OverlayEach each) { CollectRangeIds(each.Ranges, remap, ids); CollectWitnessIds(each.Children, remap, ids); }
                else if (node is OverlayIf condition) { CollectRangeIds(condition.Ranges, remap, ids); CollectWitnessIds(condition.Children, remap, ids); }
            }
        }

        private static void CollectRangeIds(IReadOnlyList<OverlayRange> ranges, IReadOnlyDictionary<string, string> remap, HashSet<string> ids)
        {
            foreach (OverlayRange range in ranges) { ids.Add(ResolveId(range.Begin.WitnessDp(), remap)); ids.Add(ResolveId(range.End.WitnessDp(), remap)); }
        }

        private static string ResolveId(string dp, IReadOnlyDictionary<string, string> remap)
        {
            string id = StripDp(dp);
            // Same remap rule as TryPara, so these ids match what the lookup actually searched
            // for.
            return remap.TryGetValue(id, out string? old) && !string.IsNullOrEmpty(old) ? old : id;
        }

        /// <summary>
        /// A paragraph block is checked itself; a table or other container matches if any paragraph
        /// inside it does.
        /// </summary>
        private static bool BlockHasId(OpenXmlElement block, HashSet<string> ids) =>
            block is Paragraph paragraph && MatchId(paragraph, ids)
            || block.Descendants<Paragraph>().Any(p => MatchId(p, ids));

        /// <summary>
        /// Paragraphs without an id never match; the set compares without case because WitnessIds
        /// builds it that way.
        /// </summary>
        private static bool MatchId(Paragraph para, HashSet<string> ids) =>
            para.ParagraphId?.Value is { Length: > 0 } id && ids.Contains(id);

        // 「空段」：段落里的文字全是空白。
        internal static bool IsBlankPara(OpenXmlElement block)
        {
            if (block is not Paragraph paragraph) return false;
            // A paragraph with no Text elements concatenates to an empty string and so counts as
            // blank.
            return string.IsNullOrWhiteSpace(string.Concat(paragraph.Descendants<Text>().Select(t => t.Text)));
        }
    }
}
