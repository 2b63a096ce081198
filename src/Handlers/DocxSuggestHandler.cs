/*
 * Writes a tracked-change suggestion into one paragraph of a .docx file, found by its paraId.
 * HandleAsync reads the JSON params, opens the file for writing and finds the paragraph. For every
 * kind except delete, it refuses text that starts with a hand-typed number when the paragraph or
 * its style numbers automatically. It then builds w:del and w:ins elements through
 * TrackDeleteRuns, TrackInsertText, TryApplyDiffRevision and the paragraph-mark helpers, all
 * taking ids from one RevMeta counter seeded above the document's highest w:id. Validation errors
 * already in the file are tolerated; only new ones abort the write.
 */
using System.Globalization;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.Handlers;

/// <summary>`docx_suggest`：落红线改。
/// 删除/修改/追加/前插 生成带 w:author 的真 w:ins / w:del，文件里留红线。
/// edit=删旧+插新（一个 w:ins + 一个 w:del）；append/prepend 整段插入。自动编号段落会拒绝以手写编号开头的修订内容。</summary>
public static class DocxSuggestHandler
{
    /// <summary>
    /// Namespace URI that MaxRevisionId compares attribute namespaces against, so only id
    /// attributes in this namespace count.
    /// </summary>
    private const string WNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Scans every element of every root that DocRoots.AllRoots yields and keeps the largest
    /// numeric w:id, whatever element carries it. Ids that don't parse as long are skipped. A
    /// document without a main part gives 0, so the first new revision id is then 1.
    /// </summary>
    internal static long MaxRevisionId(WordprocessingDocument doc)
    {
        var main = doc.MainDocumentPart;
        if (main is null) return 0;

        long max = 0;
        foreach (var root in DocRoots.AllRoots(main))
        {
            foreach (var el in root.Descendants())
            {
                foreach (var attr in el.GetAttributes())
                {
                    if (attr.LocalName == "id" && attr.NamespaceUri == WNs &&
                        long.TryParse(attr.Value, out var n) && n > max)
                    {
                        max = n;
                    }
                }
            }
        }
        return max;
    }

    public static Task<object?> HandleAsync(JsonElement? @params, CancellationToken ct)
    {
        // Params must be present; a missing or non-string field reads as null through GetString,
        // which lets the defaults below apply.
        if (@params is not { } p) throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");

        var path = GetString(p, "path") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing path");
        var paraId = GetString(p, "paraId") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing paraId");
        var kind = GetString(p, "kind") ?? "edit";
        var body = GetString(p, "body") ?? "";
        JsonElement? diff = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("diff", out var diffEl) && diffEl.ValueKind == JsonValueKind.Array
            ? diffEl
            : null;
        var author = GetString(p, "author") ?? "Dorroza";
        // The default is the current UTC time in round-trip format, which RevMeta parses back with
        // RoundtripKind.
        var date = GetString(p, "date") ?? DateTime.UtcNow.ToString("o");

        if (!File.Exists(path)) throw new RpcException(RpcErrorCodes.InvalidParams, $"file not found: {path}");
        // Only delete may run without body; edit, append and prepend all write body text into the
        // document.
        if (kind != "delete" && string.IsNullOrEmpty(body))
            throw new RpcException(RpcErrorCodes.InvalidParams, $"kind={kind} 需要 body（改后/新增文字）");

        DocxIo.SweepStaleTemp(path);
        using var writable = DocxIo.OpenWritable(path);
        var doc = writable.Doc;
        if (doc.MainDocumentPart?.Document?.Body is not { } bodyEl)
            throw new RpcException(RpcErrorCodes.InvalidParams, "文档缺少正文");

        // Searches all paragraphs under the body, nested ones included, and takes the first whose
        // paraId matches ignoring case.
        var para = bodyEl.Descendants<Paragraph>()
            .FirstOrDefault(x => string.Equals(x.ParagraphId?.Value, paraId, StringComparison.OrdinalIgnoreCase))
            ?? throw new RpcException(-32000, $"段落 {paraId} 没找到（可能被删了，重新 docx_read）");

        if (kind is not "delete")
        {
            // Append and prepend create a new paragraph that copies only the style id, so only the
            // style's numbering matters there. Edit checks the target paragraph itself.
            bool needsGuard = kind is "append" or "prepend"
                ? NumberingGuard.StyleHasAutoNumbering(doc, para.ParagraphProperties?.ParagraphStyleId?.Val?.Value)
                : NumberingGuard.HasAutoNumbering(doc, para);
            if (needsGuard)
            {
                var lead = NumberingGuard.LeadingManualNumber(body, false);
                if (lead is not null)
                    throw new RpcException(RpcErrorCodes.InvalidParams,
                        $"该段是自动编号，修订内容却以 '{lead}' 开头会双重。去掉开头编号，只留文字。");
            }
        }

        // Snapshot of the validation result before any change, so NewErrors reports only problems
        // this suggestion introduces.
        var oldErrors = DocxValidate.Signatures(doc);
        if (kind is "edit" or "delete")
        {
            // Called only for the kinds that rewrite the paragraph's existing runs; append and
            // prepend leave the target paragraph as it is.
            RevisionOps.AcceptAll(para);
        }

        // Starting one above the highest existing w:id keeps each new w:ins and w:del id distinct
        // from ids already in the file. Each NextId call then moves up by one.
        var meta = new RevMeta(author, date, MaxRevisionId(doc) + 1);
        switch (kind)
        {
            case "edit":
                // The diff path is tried first. When it returns false it has not touched the
                // paragraph, so the fallback still sees the original runs: all of them are struck
                // out and body is appended as one inserted run.
                if (diff is { } diffArr && TryApplyDiffRevision(para, diffArr, meta))
                    break;
                TrackDeleteRuns(para, meta);
                TrackInsertText(para, body, meta);
                break;
            case "delete":
                TrackDeleteRuns(para, meta);
                // Marking the paragraph mark as deleted as well means accepting the change removes
                // the paragraph, not just its text.
                MarkParagraphDeleted(para, meta);
                break;
            case "append":
            case "prepend":
                {
                    var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Ids already in the body are passed to ParaIds.New for the new paragraph's
                    // id.
                    foreach (var v in bodyEl.Descendants<Paragraph>().Select(x => x.ParagraphId?.Value).Where(v => !string.IsNullOrEmpty(v))) existing.Add(v!);
                    var newPara = new Paragraph { ParagraphId = ParaIds.New(existing) };
                    if (para.ParagraphProperties?.ParagraphStyleId is { } sid)
                    {
                        newPara.ParagraphProperties = new ParagraphProperties(sid.CloneNode(true));
                    }
                    TrackInsertText(newPara, body, meta);
                    MarkParagraphInserted(newPara, meta);
                    if (kind == "append") para.InsertAfterSelf(newPara);
                    else para.InsertBeforeSelf(newPara);
                    break;
                }
            default:
                throw new RpcException(RpcErrorCodes.InvalidParams, $"未知 kind：{kind}（edit/delete/append/prepend）");
        }

        // At most five new errors go into the message. Commit is reached only when there are none.
        var newErrors = DocxValidate.NewErrors(oldErrors, doc);
        if (newErrors.Count > 0)
            throw new RpcException(-32003, "落红线后校验失败：" + string.Join("；", newErrors.Take(5)));

        writable.Commit();
        return Task.FromResult<object?>(new { ok = true });
    }

    internal static void TrackDeleteRuns(Paragraph para, RevMeta meta)
    {
        // The list is a snapshot because the loop rewraps runs and so changes the tree it walks.
        // Descendants also reaches runs nested inside other elements.
        foreach (var run in para.Descendants<Run>().ToList())
        {
            var parent = run.Parent;
            if (parent is null) continue;
            foreach (var text in run.Elements<Text>().ToList())
            {
                // Deleted text must live in w:delText rather than w:t. Space is copied so leading
                // and trailing blanks survive.
                run.ReplaceChild(new DeletedText(text.Text)
                {
                    Space = text.Space,
                }, text);
            }
            var wrapper = new DeletedRun
            {
                Author = meta.Author,
                Date = meta.Date,
                Id = meta.NextId(),
            };
            // The run is swapped out for the wrapper first, which detaches it from its parent;
            // only then can it be appended inside the wrapper.
            parent.ReplaceChild(wrapper, run);
            wrapper.AppendChild(run);
        }
    }

    internal static void TrackInsertText(Paragraph para, string text, RevMeta meta)
    {
        // Preserve keeps leading and trailing spaces of the text. No run properties are set, so
        // the run takes the paragraph's formatting.
        var run = new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        var ins = new InsertedRun(run)
        {
            Author = meta.Author,
            Date = meta.Date,
            Id = meta.NextId(),
        };
        para.AppendChild(ins);
    }

    internal static bool TryApplyDiffRevision(Paragraph para, JsonElement diff, RevMeta meta)
    {
        // A run holding more than text (a tab, a break, a picture) cannot be rebuilt from
        // characters, so that paragraph takes the whole-paragraph replace.
        if (para.Elements<Run>().Any(run => run.ChildElements.Any(child => child is not RunProperties and not Text)))
            return false;
        // Flattens the text of the paragraph's direct runs into one character list. Each character
        // keeps a reference to its source run's properties, so the diff can be replayed character
        // by character.
        var originalChars = new List<(char Char, RunProperties? Props)>();
        foreach (var run in para.Elements<Run>())
        {
            var props = run.RunProperties;
            foreach (var text in run.Elements<Text>())
            {
                var value = text.Text ?? "";
                for (int i = 0; i < value.Length; i++)
                {
                    char ch = value[i];
                    originalChars.Add((ch, props));
                }
            }
        }

        // Only equal and delete entries consume original text. For original "abcd", the diff equal
        // "ab", delete "cd", insert "xy" gives 2 + 2 = 4, which matches. Any mismatch returns
        // false before the paragraph is changed.
        int expectedOriginalLength = 0;
        foreach (var entry in diff.EnumerateArray())
        {
            string? type = entry.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
            int length = entry.TryGetProperty("value", out var valueEl) ? (valueEl.GetString() ?? "").Length : 0;
            if (type == "equal" || type == "delete")
                expectedOriginalLength += length;
        }
        if (expectedOriginalLength != originalChars.Count)
            return false;

        // Runs are removed only after both checks have passed; paragraph properties and other
        // non-run children stay.
        foreach (var child in para.Elements<Run>().ToList())
            child.Remove();

        int cursor = 0;
        foreach (var entry in diff.EnumerateArray())
        {
            string? type = entry.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
            string value = entry.TryGetProperty("value", out var valueEl) ? (valueEl.GetString() ?? "") : "";
            // Entries with any other type are skipped, in this pass and in the length count above.
            switch (type)
            {
                case "equal":
                    EmitOriginalRuns(para, originalChars, ref cursor, value.Length, meta, deleted: false);
                    break;
                case "delete":
                    EmitOriginalRuns(para, originalChars, ref cursor, value.Length, meta, deleted: true);
                    break;
                case "insert":
                    // Inserted text borrows the formatting of the original character at the
                    // cursor, or of the last character when the cursor is at the end. It has none
                    // when the paragraph had no text.
                    RunProperties? insertProps = cursor < originalChars.Count
                        ? originalChars[cursor].Props
                        : (originalChars.Count > 0 ? originalChars[^1].Props : null);
                    var insertRun = new Run(new Text(value) { Space = SpaceProcessingModeValues.Preserve });
                    if (insertProps is not null)
                        insertRun.RunProperties = (RunProperties)insertProps.CloneNode(true);
                    para.AppendChild(new InsertedRun(insertRun)
                    {
                        Author = meta.Author,
                        Date = meta.Date,
                        Id = meta.NextId(),
                    });
                    break;
            }
        }

        return true;
    }

    private static void EmitOriginalRuns(
        Paragraph para,
        List<(char Char, RunProperties? Props)> chars,
        ref int cursor,
        int len,
        RevMeta meta,
        bool deleted)
    {
        // The end is clamped to the list length, so an overlong entry cannot index past it.
        int end = Math.Min(cursor + len, chars.Count);
        while (cursor < end)
        {
            var props = chars[cursor].Props;
            var text = new System.Text.StringBuilder();
            // Consecutive characters are grouped by the identity of their properties object, which
            // in practice means by source run. For example, "ab" from one run and "cd" from
            // another, replayed as equal "abc", give a run "ab" and a run "c". The next delete "d"
            // then becomes its own w:del run with the second run's properties.
            while (cursor < end && ReferenceEquals(chars[cursor].Props, props))
            {
                text.Append(chars[cursor].Char);
                cursor++;
            }

            string chunk = text.ToString();
            if (deleted)
            {
                var delRun = new Run(new DeletedText(chunk) { Space = SpaceProcessingModeValues.Preserve });
                if (props is not null)
                    delRun.RunProperties = (RunProperties)props.CloneNode(true);
                para.AppendChild(new DeletedRun(delRun)
                {
                    Author = meta.Author,
                    Date = meta.Date,
                    Id = meta.NextId(),
                });
            }
            else
            {
                var wordRun = new Run(new Text(chunk) { Space = SpaceProcessingModeValues.Preserve });
                if (props is not null)
                    wordRun.RunProperties = (RunProperties)props.CloneNode(true);
                para.AppendChild(wordRun);
            }
        }
    }

    internal static void MarkParagraphDeleted(Paragraph para, RevMeta meta)
    {
        // Gets or creates the paragraph mark's run properties, where paragraph-level insert and
        // delete marks are stored.
        var mark = MarkRunProps(para);
        // The mark's revision comes first, after an insertion mark, ahead of its formatting.
        mark.InsertAfter(new Deleted
        {
            Author = meta.Author,
            Date = meta.Date,
            Id = meta.NextId(),
        }, mark.GetFirstChild<Inserted>());
    }

    internal static void MarkParagraphInserted(Paragraph para, RevMeta meta)
    {
        var mark = MarkRunProps(para);
        // PrependChild puts the insertion mark first, ahead of any formatting already in the
        // mark's properties.
        mark.PrependChild(new Inserted
        {
            Author = meta.Author,
            Date = meta.Date,
            Id = meta.NextId(),
        });
    }

    private static ParagraphMarkRunProperties MarkRunProps(Paragraph para)
    {
        // Creates paragraph properties and the mark's run properties only when absent; existing
        // ones are reused, not replaced.
        var pPr = para.ParagraphProperties ?? (para.ParagraphProperties = new ParagraphProperties());
        return pPr.ParagraphMarkRunProperties ?? (pPr.ParagraphMarkRunProperties = new ParagraphMarkRunProperties());
    }

    private static string? GetString(JsonElement obj, string key)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(key, out var v)) return null;
        // Numbers, booleans and null values yield null, the same as a missing key.
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>
    /// Shared by every element one request writes, so all of them carry the same author and date
    /// and take ids from one counter.
    /// </summary>
    internal sealed class RevMeta
    {
        public string Author { get; }
        public DateTime Date { get; }
        private long _id;
        public RevMeta(string author, string date, long startId)
        {
            Author = author;
            // An unparseable date falls back to the current UTC time instead of failing the
            // request.
            Date = DateTime.TryParse(date, null, DateTimeStyles.RoundtripKind, out var d) ? d : DateTime.UtcNow;
            _id = startId;
        }
        /// <summary>
        /// Post-increment returns the current id and then advances it. With startId 8, the calls
        /// give "8", "9" and so on.
        /// </summary>
        public string NextId() => (_id++).ToString();
    }
}
