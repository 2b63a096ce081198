/*
 * Scans the body, headers, footers, footnotes and endnotes of a Word document for template markers
 * and reports what needs filling. For each root in turn, it builds one entry per paragraph, works
 * out which loop and if-conditions enclose each entry, pairs block openers with closers, and then
 * merges variables by name. Errors, warnings and variable aggregates are shared across roots, so a
 * name used in both the body and a header becomes one field. Once every root is done, body tables
 * get a separate check for hand-typed ordinals. Errors are thrown together as one exception;
 * otherwise the result lists variables in first-seen order, followed by blocks.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Rpc;
using Dorroza.NorraTo.Read;

namespace Dorroza.NorraTo.FillTemplate;

/// <summary>
/// 扫描模板里的标注：
/// 行克隆块 —— <c>{{#each N}} … {{/each}}</c>
/// <c>{{name}}</c> —— 要填的占位符变量
/// <c>{{#if 条件}} … {{/if}}</c> —— 按条件保留或删除的块。
/// </summary>
public static class TemplateScan
{
    /// <summary>
    /// Cap on a block's context summary: if the joined text is 75 characters, it becomes the first
    /// 60 plus "…".
    /// </summary>
    private const int SummaryMax = 60;

    /// <summary>
    /// Matches cell text that is only an ordinal: an optional opening bracket, then 1–3 digits or
    /// 1–4 Chinese numeral characters, then an optional closing mark. For example "12", "（三）" and
    /// "3." match, but "12a" does not.
    /// </summary>
    private static readonly Regex PureOrdinal = new(@"^[（(]?(?:\d{1,3}|[一二三四五六七八九十百]{1,4})[)）.．、]?$");

    /// <summary>
    /// Whole-text, case-insensitive match on a header cell, so "No.", "no" and "序号" all count as an
    /// ordinal column.
    /// </summary>
    private static readonly Regex OrdinalHeader = new(@"^(序号|编号|序|№|no\.?)$",
        RegexOptions.IgnoreCase);

    /// <summary>扫出模板里所有占位符：返回 {fields, need} 结构。</summary>
    public static object Scan(WordprocessingDocument doc, bool allowEmpty = false)
    {
        var main = doc.MainDocumentPart ?? throw new RpcException(RpcErrorCodes.InvalidParams, "文档缺少主体部件");
        var errors = new List<string>();
        // A set, so an identical warning raised by repeated occurrences is reported once.
        var warnings = new HashSet<string>(StringComparer.Ordinal);
        var vars = new Dictionary<string, VarAgg>(StringComparer.Ordinal);
        // Records the order in which names are first seen, so the output fields follow document
        // order rather than dictionary order.
        var varOrder = new List<string>();
        var blockFields = new List<object>();

        // Pairing starts from an empty stack on each root, so a block opened in the body cannot be
        // closed in a header; it is reported as unclosed.
        foreach (var root in Roots(main))
        {
            var entries = BuildEntries(root, errors, warnings);
            AssignOwners(entries);
            PairBlocks(entries, errors, blockFields);
            CollectVars(entries, vars, varOrder);
        }

        // Runs on body tables only, after all roots, and only ever adds warnings.
        WarnHandTypedOrdinals(main, warnings);

        // allowEmpty suppresses only this error; problems found earlier still throw.
        if (vars.Count == 0 && blockFields.Count == 0 && !allowEmpty)
            errors.Add("模板里没有找到任何 {{占位符}}。填充模板需要用 {{字段名}} 标出要 AI 填的位置，块用 {{#if …}}/{{/if}} 或 {{#each …}}/{{/each}}。请先在 Word 里标注再上传。");

        // All problems are joined into one message so the author sees every one in a single pass.
        if (errors.Count > 0)
            throw new RpcException(RpcErrorCodes.InvalidParams, string.Join("；", errors));

        var fields = new List<object>();
        foreach (var name in varOrder)
        {
            var v = vars[name];
            fields.Add(new
            {
                v.Name,
                kind = "var",
                v.Occurrences,
                context = v.Context,
                locations = v.Locations.ToArray(),
                loops = v.Loops.ToArray(),
                v.TopLevel,
                conditions = (v.Conditions ?? []).ToArray(),
            });
        }
        // Block fields follow all variables, in the order their closers were reached.
        fields.AddRange(blockFields);
        return new { fields, need = warnings.ToArray() };
    }

    /// <summary>一个段落的扁平文本，加上它里面的占位符 token 与「归属」。</summary>
    private sealed class Entry
    {
        /// <summary>段落的稳定锚 dp_X（段落没有 paraId 时为 null）。</summary>
        public string? Anchor;

        public required Paragraph Para;
        public required FlatPara Flat;
        public required IReadOnlyList<Token> Tokens;
        /// <summary>段内若有块标记（独占一段），它的 token。</summary>
        public Token? Marker;
        /// <summary>标记所在段落在表格单元格里。</summary>
        public bool IsRow;
        /// <summary>这个条目「属于」的最内层循环（null = 顶层）。</summary>
        public string? EachOwner;
        /// <summary>这个条目处在哪些 if 块里（由外向内）。</summary>
        public string[] Conditions = [];
    }

    /// <summary>一个占位符变量的聚合。</summary>
    private sealed class VarAgg
    {
        public required string Name;
        public int Occurrences;
        public string? Context;
        /// <summary>
        /// One item per occurrence: the paragraph anchor plus a 1-based ordinal among same-name
        /// tokens in that paragraph.
        /// </summary>
        public readonly List<object> Locations = [];
        public readonly List<string> Loops = [];
        /// <summary>只要任一出现处不在循环里就为真。</summary>
        public bool TopLevel;
        /// <summary>出现处拥有的 if 条件的集合（各出现处求交）。</summary>
        public List<string>? Conditions;
    }

    /// <summary>需要扫的 OOXML 根：正文、页眉、页脚、脚注、尾注。</summary>
    private static IEnumerable<OpenXmlElement> Roots(MainDocumentPart main) =>
        DocRoots.AllRoots(main).Where(root => root is not Comments);

    /// <summary>
    /// 扫一棵 OOXML 树：每个段落一个条目（跨 run 拆开的占位符也能抓到）；
    /// 被换行 / 制表符 / 域打断的占位符不登记，只收进 <paramref name="warnings"/>。
    /// </summary>
    private static List<Entry> BuildEntries(OpenXmlElement root, List<string> errors, HashSet<string> warnings)
    {
        var entries = new List<Entry>();
        foreach (var para in root.Descendants<Paragraph>())
        {
            var flat = RunFlatten.Flatten(para);
            var all = Placeholder.Parse(flat.Text);
            // Tokens that cross a line break, tab or field barrier are dropped here and only
            // reported as warnings, so they never reach block pairing or field collection; tokens
            // inside a /* */ comment are dropped too.
            var tokens = Blocks.LiveTokens(flat).ToList();
            // Checks every parsed token, not just the live ones, so tokens dropped for crossing a
            // barrier still produce a warning.
            foreach (var broken in all.Where(t => flat.SpansBarrier(t.Start, t.End)))
                warnings.Add($"占位符 {{{{{broken.Raw.Trim()}}}}} 被换行 / 制表符 / 域打断，未登记；把它放进同一段连续文字里再试。");

            // 两侧留空格的 {{ x }} 按去空格识别；这里报一条，让作者知道实际识别成了什么。
            foreach (var padded in tokens.Where(t => t.HadSpaces))
                warnings.Add($"占位符 {{{{{padded.Raw.Trim()}}}}} 两侧留了空格，已按去空格识别为「{padded.Name}」。");

            // Paragraphs without a paraId get a null anchor, and that null flows into locations
            // and block anchors.
            var e = new Entry { Anchor = para.ParagraphId?.Value is { Length: > 0 } pid ? $"dp_{pid}" : null, Para = para, Flat = flat, Tokens = tokens };
            // A non-null result becomes the paragraph's block marker; if it is null but block
            // tokens are present, the mixed-text error below applies.
            var marker = Blocks.AsBlockMarker(flat, tokens);
            if (marker != null)
            {
                e.Marker = marker;
                // Only the nearest enclosing cell counts, so a marker in a nested table is judged
                // against that inner cell.
                if (para.Ancestors<TableCell>().FirstOrDefault() is { } cell)
                {
                    e.IsRow = true;
                    // Every other paragraph in the cell, including those in nested tables, must
                    // flatten to blank text.
                    if (cell.Descendants<Paragraph>().Where(p => p != para)
                        .Any(p => !string.IsNullOrWhiteSpace(RunFlatten.Flatten(p).Text)))
                        errors.Add($"块标记 {{{{{marker.Raw.Trim()}}}}} 所在单元格里还有别的文字：块标记要独占一个段落，或（表格循环）独占一个单元格，不能和正文混在一起。");
                }
            }
            else if (tokens.Any(t => Placeholder.IsBlock(t.Kind)))
            {
                // Only the first stray block token is named, even when there are several.
                var stray = tokens.First(t => Placeholder.IsBlock(t.Kind)).Raw.Trim();
                errors.Add($"块标记 {{{{{stray}}}}} 和别的文字混在同一段：#if/#each 及其闭合必须独占一个段落（或表格里独占一个单元格），把它单独放一段再试。");
            }
            entries.Add(e);
        }
        return entries;
    }

    /// <summary>
    /// 给条目分归属：每个条目记下它所在的最内层循环和全部生效的 if 条件。
    /// 块标记本身算在它的块外面。
    /// </summary>
    private static void AssignOwners(List<Entry> entries)
    {
        var open = new List<Token>();
        foreach (var e in entries)
        {
            // The closer pops before ownership is set, and the opener is pushed afterwards, so
            // both markers sit outside their own block. The pop ignores kind, because mismatches
            // are reported in PairBlocks. The count guard tolerates a stray closer.
            if (e.Marker is { } m && Placeholder.IsClose(m.Kind) && open.Count > 0) open.RemoveAt(open.Count - 1);
            e.EachOwner = InnermostEach(open);
            // Trace: in the sequence each rows, if x, "{{a}}", /if, the "{{a}}" entry gets owner
            // rows and conditions [x], and /if gets owner rows and conditions []. Distinct
            // collapses nested ifs that share a name.
            e.Conditions = open.Where(t => t.Kind == TokenKind.IfOpen)
                .Select(t => t.Name).Distinct(StringComparer.Ordinal).ToArray();
            if (e.Marker is { } m2 && Placeholder.IsOpen(m2.Kind)) open.Add(m2);
        }
    }

    /// <summary>
    /// Walks from the innermost open block outward, so an if nested inside a loop does not hide the
    /// loop.
    /// </summary>
    private static string? InnermostEach(List<Token> open)
    {
        for (var i = open.Count - 1; i >= 0; i--)
            if (open[i].Kind == TokenKind.EachOpen) return open[i].Name;
        return null;
    }

    private static void PairBlocks(List<Entry> entries, List<string> errors, List<object> blockFields)
    {
        // Holds the entry indexes of openers that are still waiting for a closer.
        var stack = new Stack<int>();
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i].Marker is not { } m) continue;

            if (Placeholder.IsOpen(m.Kind))
            {
                stack.Push(i);
                continue;
            }

            if (stack.Count == 0)
            {
                errors.Add($"多出一个 {{{{{m.Raw.Trim()}}}}}：找不到与它配对的开始标记。");
                continue;
            }
            var openIdx = stack.Pop();
            var open = entries[openIdx].Marker!;
            // A mismatched pair still consumes the opener, so pairing of the later markers
            // continues normally.
            if (!(open.Kind == TokenKind.IfOpen && m.Kind == TokenKind.IfClose ||
                open.Kind == TokenKind.EachOpen && m.Kind == TokenKind.EachClose))
                errors.Add($"块标记没对齐：{{{{{open.Raw.Trim()}}}}} 却用 {{{{{m.Raw.Trim()}}}}} 收尾。");
            else if (entries[openIdx].IsRow != entries[i].IsRow)
                errors.Add($"块 {{{{{open.Raw.Trim()}}}}} 的开始和结束一个在段落、一个在表格单元格：要一致。");
            // 嵌套是允许的：if / each 都可以。
            else
            {
                // loops holds only the opener's innermost loop, whereas a variable lists every
                // loop it appears in. conditions are the ifs that enclose the block itself.
                blockFields.Add(new
                {
                    name = open.Name,
                    kind = open.Kind == TokenKind.IfOpen ? "if" : "each",
                    context = Summarize(entries, openIdx, i),
                    loops = entries[openIdx].EachOwner is { } o ? new[] { o } : Array.Empty<string>(),
                    topLevel = entries[openIdx].EachOwner == null,
                    conditions = entries[openIdx].Conditions,
                    anchors = new { opener = entries[openIdx].Anchor, closer = entries[i].Anchor },
                });
            }
        }

        // Whatever remains on the stack is an opener with no closer; each one gets its own error.
        foreach (var idx in stack)
        {
            var open = entries[idx].Marker!;
            errors.Add($"块 {{{{{open.Raw.Trim()}}}}} 没有对应的结束标记（缺 {{{{/{(open.Kind == TokenKind.IfOpen ? "if" : "each")}}}}}）。");
        }
    }

    private static string Summarize(List<Entry> entries, int openIdx, int closeIdx)
    {
        var parts = new List<string>();
        // Only entries strictly between the opener and the closer are used; empty cleaned texts
        // are dropped before joining with spaces.
        for (var j = openIdx + 1; j < closeIdx; j++)
        {
            if (entries[j].Marker is not null) continue; // 嵌套块的标记自己登记
            var text = Clean(entries[j].Flat.Text);
            if (text.Length > 0) parts.Add(text);
        }
        var joined = string.Join(" ", parts);
        return joined.Length <= SummaryMax ? joined : joined[..SummaryMax] + "…";
    }

    /// <summary>把每个条目里的 <c>{{name}}</c> 按名字聚合（出现次数、位置、循环、条件）。</summary>
    private static void CollectVars(List<Entry> entries, Dictionary<string, VarAgg> vars, List<string> varOrder)
    {
        foreach (var e in entries)
        {
            if (e.Marker != null) continue; // 块标记段落跳过
            var vs = e.Tokens.Where(t => t.Kind == TokenKind.Variable).ToList();
            if (vs.Count == 0) continue;
            var context = Clean(e.Flat.Text);
            // Counts same-name tokens within this paragraph only. For "{{a}} and {{a}}", the
            // locations are (anchor,1) and (anchor,2).
            var perName = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var v in vs)
            {
                if (!vars.TryGetValue(v.Name, out var agg))
                {
                    agg = new VarAgg { Name = v.Name };
                    vars[v.Name] = agg;
                    varOrder.Add(v.Name);
                }
                agg.Occurrences++;
                // The context is the cleaned text of the first paragraph where the name appears.
                agg.Context ??= context;
                // A variable can both list loops and be TopLevel if some occurrences are inside a
                // loop and others are not.
                if (e.EachOwner is { } owner)
                {
                    if (!agg.Loops.Contains(owner, StringComparer.Ordinal)) agg.Loops.Add(owner);
                }
                else agg.TopLevel = true;
                // The first occurrence copies its conditions, and later ones intersect with them.
                // For example, [x,y] followed by [y] gives [y]; an occurrence outside every if
                // empties the list.
                agg.Conditions = agg.Conditions == null ? e.Conditions.ToList() : agg.Conditions.Where(c => e.Conditions.Contains(c, StringComparer.Ordinal)).ToList();
                perName.TryGetValue(v.Name, out var seen);
                perName[v.Name] = seen + 1;
                agg.Locations.Add(new { e.Anchor, ord = seen + 1 });
            }
        }
    }

    /// <summary>把段落里的换行 / 制表符收成空格（做上下文摘要用）。</summary>
    private static string Clean(string flat) => flat.Replace('\n', ' ').Replace('\t', ' ').Trim();

    /// <summary>表格单元格的全部文字。</summary>
    private static string CellText(TableCell cell) =>
        string.Concat(cell.Elements<Paragraph>().Select(p => RunFlatten.Flatten(p).Text)).Trim();

    /// <summary>这行是不是块标记行（开头是 <paramref name="prefix"/>，如 <c>{{#each</c>）。</summary>
    private static bool IsMarkerRow(TableRow row, string prefix)
    {
        // A row counts as a marker row when the joined text of all its cells starts with the
        // prefix. Only loop markers bound the cloned rows; a conditional block clones nothing.
        var text = string.Concat(row.Elements<TableCell>().Select(CellText)).Trim();
        // The prefix test is ordinal, so "{{#Each" does not count.
        return text.StartsWith(prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// 模板里有没有「手敲编号 + 行克隆」的表
    ///  —— 行克隆会把循环行原样复制，手打的序号也跟着复制成同一个数。
    ///  表头里是「序号」一类的列、循环行里又是手敲的纯编号时，报一条提醒
    ///  —— 把这一列也标成字段，或者改成 Word 自动编号。
    /// </summary>
    private static void WarnHandTypedOrdinals(MainDocumentPart main, HashSet<string> warnings)
    {
        foreach (var table in main.Document?.Body?.Descendants<Table>() ?? Enumerable.Empty<Table>())
        {
            var rows = table.Elements<TableRow>().ToList();
            // Uses the first row whose joined cell text starts with the loop opener.
            var open = rows.FindIndex(row => IsMarkerRow(row, "{{#each"));
            // -1 means there is no loop row; 0 means the loop starts at row one, with no header
            // above it.
            if (open <= 0) continue; // 表头行在前的才是「手敲编号 + 行克隆」
            // Searches for the closer only after the opener.
            var close = rows.FindIndex(open + 1, row => IsMarkerRow(row, "{{/each"));
            if (close < 0) continue;
            // The header is always row 0, even if other rows lie between it and the opener.
            var header = rows[0].Elements<TableCell>().Select(CellText).ToList();
            // Names the table in the warning using up to 4 non-empty header texts, such as "序号 /
            // 名称 / 数量".
            var label = string.Join(" / ", header.Where(h => h.Length > 0).Take(4));
            for (var r = open + 1; r < close; r++)
            {
                var cells = rows[r].Elements<TableCell>().ToList();
                // Columns are matched to header labels by position, stopping at whichever of the
                // row and the header is shorter.
                for (var c = 0; c < cells.Count && c < header.Count; c++)
                {
                    if (!OrdinalHeader.IsMatch(header[c])) continue;
                    var cell = CellText(cells[c]);
                    // Warns only when both the header label and the non-empty cell text match.
                    if (cell.Length == 0 || !PureOrdinal.IsMatch(cell)) continue;
                    warnings.Add($"「{label}」那张表的「{header[c]}」列里是手敲的「{cell}」，不是 Word 自动编号 —— " +
                        "出稿时重复出来的每一行都会是这个数。把这一列也标成字段，或者在 Word 里改成自动编号。");
                }
            }
        }
    }
}
