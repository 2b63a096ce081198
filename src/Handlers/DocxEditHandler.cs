using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.Rpc;
using Dorroza.NorraTo.StyleTemplate;

namespace Dorroza.NorraTo.Handlers;

/// <summary>
/// 编辑文档：正文的改 / 删 / 插入内容块 / 改格式 / 替换文字。带 table 的 content 被拒
/// （表格由 docx_table_edit 处理）。
/// </summary>
public static class DocxEditHandler
{
    public static Task<object?> HandleAsync(JsonElement? @params, CancellationToken ct)
    {
        if (@params is null) throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");
        JsonElement p = @params.Value;

        if (p.TryGetProperty("markdown", out _))
            throw new RpcException(RpcErrorCodes.InvalidParams, "docx_edit 不支持 markdown；请在 insert.content 或 replacePara.content 中传入结构化 content。");
        if (!p.TryGetProperty("ops", out JsonElement ops) || ops.ValueKind != JsonValueKind.Array)
            throw new RpcException(RpcErrorCodes.InvalidParams, "missing ops");
        foreach (JsonElement op in ops.EnumerateArray())
        {
            if (op.TryGetProperty("content", out JsonElement opContent) && opContent.ValueKind == JsonValueKind.Array)
                ValidateEditContent(opContent);
        }

        string? inB64 = GetString(p, "docxBase64");
        if (inB64 is not null)
        {
            using WritableDocx wd = DocxIo.OpenWritableBytes(Convert.FromBase64String(inB64));
            using StyleCloneHolder? loadedStyle = OpenStyleClone(p, wd.Doc, ops);
            (int appliedFb, int totalRepFb, object[] changesFb) = ApplyAll(wd.Doc, ops, loadedStyle);
            byte[] outBytes = wd.CommitToBytes();
            return Task.FromResult<object?>(new
            {
                applied = appliedFb,
                replacements = totalRepFb,
                changes = changesFb,
                docxBase64 = Convert.ToBase64String(outBytes)
            });
        }

        string path = GetString(p, "path") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing path or docxBase64");
        if (!System.IO.File.Exists(path)) throw new RpcException(RpcErrorCodes.InvalidParams, $"file not found: {path}");
        DocxIo.SweepStaleTemp(path);
        using WritableDocx wd2 = DocxIo.OpenWritable(path);
        using StyleCloneHolder? loaded = OpenStyleClone(p, wd2.Doc, ops);
        (int applied, int totalRep, object[] changes) = ApplyAll(wd2.Doc, ops, loaded);
        // 保证产物带 docId。
        string docIdOut = DocId.Ensure(wd2.Doc).Id;
        wd2.Commit();

        return Task.FromResult<object?>(new { applied, replacements = totalRep, changes, docId = docIdOut });
    }

    /// <summary>应用所有 op；返回应用数、总替换数和插入记录，并校验结构未坏。save 由调用方做。
    /// 编辑后做一次结构检查，发现新错误就拒收并抛错。</summary>
    private static (int Applied, int TotalRep, object[] Changes) ApplyAll(
        WordprocessingDocument doc, JsonElement ops, StyleCloneContext? styleClone)
    {
        HashSet<string> structureBefore = DocxValidate.Signatures(doc);
        int applied = 0; int totalRep = 0;
        var afterCursors = new Dictionary<string, OpenXmlElement>(StringComparer.Ordinal);
        var inserted = new List<OpenXmlElement>();
        foreach (JsonElement op in ops.EnumerateArray())
        {
            int? rep = ApplyOne(doc, op, styleClone, afterCursors, inserted);
            if (rep is not null) totalRep += rep.Value;
            applied++;
        }
        if (ContainsToc(ops))
            TocMaterialize.Fill(doc);
        DocSanitize.Normalize(doc);
        List<string> structureErrors = DocxValidate.NewErrors(structureBefore, doc);
        if (structureErrors.Count > 0)
            throw new RpcException(-32003,
                "编辑产物校验失败，已放弃（文件未改动）：" + string.Join("；", structureErrors.Take(5)));
        Read.ParaIds.EnsureUnique(doc);
        // 已 append 的元素可能被后续 op 删除；返回前留在树上的才是真实插入。
        var changes = inserted.Where(element => element.Parent is not null).Select(DescribeInserted).ToArray();
        return (applied, totalRep, changes);
    }

    private static object DescribeInserted(OpenXmlElement element)
    {
        if (element is Paragraph paragraph)
        {
            string? paraId = paragraph.ParagraphId?.Value;
            return new
            {
                sel = string.IsNullOrEmpty(paraId) ? null : "dp_" + paraId,
                kind = "paragraph",
                text = ClipInsertedText(paragraph.InnerText)
            };
        }

        if (element is Table)
            return new { sel = (string?)null, kind = "table", text = "表格" };
        return new { sel = (string?)null, kind = "block", text = "" };
    }

    private static string ClipInsertedText(string text)
    {
        string normalized = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return normalized.Length > 80 ? normalized[..79] + "…" : normalized;
    }

    /// <summary>应用单个 op；仅 replaceText 返回替换数。</summary>
    private static int? ApplyOne(
        WordprocessingDocument doc,
        JsonElement op,
        StyleCloneContext? styleClone,
        Dictionary<string, OpenXmlElement>? afterCursors,
        List<OpenXmlElement>? insertedElements)
    {
        string opName = GetString(op, "op") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "op missing 'op'");
        switch (opName)
        {
            case "format":
            {
                if (!op.TryGetProperty("props", out JsonElement props) || props.ValueKind != JsonValueKind.Object)
                    throw new RpcException(RpcErrorCodes.InvalidParams, "format op missing 'props'");
                string sel = ReqSelector(op);
                EditApply.Format(doc, sel, props);
                return null;
            }
            case "delete":
            {
                string sel = ReqSelector(op);
                RejectTableSelector(sel, "delete");
                EditApply.Delete(doc, sel);
                return null;
            }
            case "insert":
            {
                JsonElement contentI = RequireArray(op, "content");
                ValidateEditContent(contentI);
                string sel = ReqSelector(op);
                string position = GetString(op, "position") ?? "after";
                insertedElements!.AddRange(EditApply.Insert(doc, sel, position, contentI, styleClone, afterCursors));
                return null;
            }
            case "replacePara":
            {
                string sel = ReqSelector(op);
                RejectTableSelector(sel, "replacePara");
                JsonElement contentR = RequireArray(op, "content");
                ValidateEditContent(contentR);
                EditApply.Replace(doc, sel, contentR, styleClone);
                return null;
            }
            case "replaceText":
            {
                string find = GetString(op, "find") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "replaceText op missing 'find'");
                string with = GetString(op, "with") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "replaceText op missing 'with'");
                bool all = op.TryGetProperty("all", out JsonElement allEl) && allEl.ValueKind == JsonValueKind.True;
                string? sel = GetString(op, "selector");
                int nth = op.TryGetProperty("nth", out JsonElement nthEl) && nthEl.TryGetInt32(out int nthV) ? nthV : 1;
                int rep = EditApply.ReplaceText(doc, find, with, all, sel, nth);
                if (rep == 0)
                    throw new RpcException(RpcErrorCodes.InvalidParams,
                        $"replaceText 没找到 \"{find}\"（0 处命中，文档未改动）。可能原因：这段文字被拆到多个 run（如占位符 {{{{甲方}}}} 被拆成 {{{{ / 甲方 / }}}}），或与文档实际文字不完全一致（多余空格 / 全半角 / 换行）。下一步：改用 replacePara 整段替换（先 docx_read 取该段 dp_ 锚点当 selector），或核对 find 是否跟文档里一字不差。");
                return rep;
            }
            case "table":
            {
                // docx_edit.ops 不再改表格，表格的建 / 改交给 docx_table_edit。
                throw new RpcException(RpcErrorCodes.InvalidParams, string.Join("\n",
                    "docx_edit 不再改表格。",
                    "正确形态：docx_table_edit 的 insertTable / copyTable / setCells / replaceData 等。",
                    "下一步：加表用 insertTable 或 copyTable，改格用 setCells，填数据用 replaceData。"));
            }
            default:
                throw new RpcException(RpcErrorCodes.InvalidParams, $"unknown op: {opName}");
        }
    }

    private static StyleCloneHolder? OpenStyleClone(JsonElement request, WordprocessingDocument target, JsonElement ops)
    {
        bool hasBoundBlockOrTable = HasBoundBlockOrTable(ops);
        bool hasStyleLanguage = HasStyleLanguage(ops);
        if (!hasBoundBlockOrTable && !hasStyleLanguage) return null;

        string? boundStyleId = StyleTemplateStamp.Read(target);
        if (string.IsNullOrWhiteSpace(boundStyleId))
        {
            if (HasBareStyle(ops))
                throw new RpcException(RpcErrorCodes.InvalidParams, string.Join("\n",
                    "这份文档没有关联样式模板，不能用 style。",
                    "正确形态：用 like 复制本文档已有段落，例如 {text:\"同级条款\",like:\"dp_12AB34CD\"}。",
                    "下一步：去掉 style，改用 like。"));
            if (!hasBoundBlockOrTable) return null;
            throw new RpcException(RpcErrorCodes.InvalidParams, string.Join("\n",
                "这份文档没有关联样式模板，不能插入模板表格。",
                "正确形态：用 like 复制本文档已有段落或表格，例如 {text:\"同级条款\",like:\"dp_12AB34CD\"}。",
                "下一步：改用 like；若需要模板表格，请用该样式模板重新创建文档。"));
        }

        string? requested = GetString(request, "styleId");
        if (string.IsNullOrEmpty(requested) ||
            GetString(request, "styleTemplatePath") is null ||
            GetString(request, "styleTemplateStylesPath") is null)
            throw new RpcException(RpcErrorCodes.InvalidParams, string.Join("\n",
                $"这份文档关联的样式模板（id: {boundStyleId}）已经不在，不能再插入该模板的表格或文档标题。",
                "正确形态：用 like 复制本文档已有段落或表格。",
                "下一步：改用 like；若仍要模板样例，请用户重新导入该样式模板。"));
        if (!string.Equals(requested, boundStyleId, StringComparison.Ordinal))
            throw new RpcException(RpcErrorCodes.InvalidParams, string.Join("\n",
                $"这份文档使用样式模板 {boundStyleId}，不能改用 {requested}。",
                $"正确形态：docx_templates({{kind:\"style\",id:\"{boundStyleId}\"}})，再按详情插入 Title / table。",
                $"下一步：把模板 id 改成 {boundStyleId} 再试。"));

        var create = StyleTemplateCreateSpec.Parse(request);
        var source = WordprocessingDocument.Open(create.TemplatePath, false);
        return new StyleCloneHolder(new StyleCloneContext(create, source), source);
    }

    private static bool HasBoundBlockOrTable(JsonElement ops)
        => ContentItems(ops).Any(item =>
            item.TryGetProperty("table", out JsonElement table) &&
            table.ValueKind == JsonValueKind.Object &&
            table.TryGetProperty("template", out _));

    private static bool HasStyleLanguage(JsonElement ops)
        => ContentItems(ops).Any(item =>
        {
            if (HasNonEmptyLike(item)) return false;
            if (item.TryGetProperty("list", out _)) return true;
            return item.TryGetProperty("style", out JsonElement style) &&
                style.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(style.GetString());
        });

    private static bool HasBareStyle(JsonElement ops)
        => ContentItems(ops).Any(item => !HasNonEmptyLike(item)
            && item.TryGetProperty("style", out JsonElement style)
            && style.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(style.GetString()));

    private static bool HasNonEmptyLike(JsonElement item)
        => item.TryGetProperty("like", out JsonElement like)
           && like.ValueKind == JsonValueKind.String
           && !string.IsNullOrWhiteSpace(like.GetString());

    private static bool ContainsToc(JsonElement ops)
        => ContentItems(ops).Any(item => item.TryGetProperty("toc", out _));

    private static IEnumerable<JsonElement> ContentItems(JsonElement ops)
    {
        foreach (JsonElement op in ops.EnumerateArray())
        {
            if (op.TryGetProperty("content", out JsonElement content) &&
                content.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in content.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.Object) yield return item;
            }
        }
    }

    private sealed class StyleCloneHolder : IDisposable
    {
        private readonly WordprocessingDocument _source;
        public StyleCloneHolder(StyleCloneContext context, WordprocessingDocument source)
        {
            Context = context;
            _source = source;
        }
        public StyleCloneContext Context { get; }
        public static implicit operator StyleCloneContext?(StyleCloneHolder? holder) => holder?.Context;
        public void Dispose() => _source.Dispose();
    }

    private static string ReqSelector(JsonElement op)
        => GetString(op, "selector") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "op missing 'selector'");

    private static JsonElement RequireArray(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out JsonElement el) || el.ValueKind != JsonValueKind.Array)
            throw new RpcException(RpcErrorCodes.InvalidParams, $"op missing array '{key}'");
        return el;
    }

    /// <summary>selector 末级是 /tbl[n] 时表示「整张表」，docx_edit 的删 / 换语义不安全。</summary>
    private static void RejectTableSelector(string selector, string op)
    {
        if (!Regex.IsMatch(selector.Trim(), @"/tbl\[\d+\]$", RegexOptions.IgnoreCase)) return;
        throw new RpcException(RpcErrorCodes.InvalidParams, string.Join("\n",
            $"docx_edit.{op} 不能以整表为对象。",
            "正确形态：删表用 docx_table_edit.deleteTable，换表用 replaceTable。",
            "下一步：把 table 设为该表路径，改用 docx_table_edit。"));
    }

    /// <summary>edit 不接受 table content，表格由 docx_table_edit 处理。</summary>
    private static void ValidateEditContent(JsonElement content)
    {
        foreach (JsonElement item in content.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("table", out _))
                throw new RpcException(RpcErrorCodes.InvalidParams, string.Join("\n",
                    "docx_edit 不能插入或替换表格。",
                    "正确形态：docx_table_edit({operations:[{action:\"insertTable\",to,position,model}]})，或 copyTable 复制已有表。",
                    "下一步：改用 docx_table_edit；有现成表要抄皮用 copyTable。"));
        }
    }

    private static string? GetString(JsonElement obj, string key)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        return obj.TryGetProperty(key, out JsonElement el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    }
}
