/*
 * Finds one body paragraph by its paraId in a docx opened through DocxIo.Open and reports its
 * 1-based position, its text with revisions accepted, whether it carries automatic numbering, and
 * any manual number prefix in the caller's body string. Paragraphs are scanned in document order,
 * including those nested inside tables, and the first match wins.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.Handlers;

/// <summary>
/// 定位一条段落：按 paraId 找到段落，返回段号、接受修订后的文字、是否自动编号，
/// 以及 body 自带的数字前缀。只读。
/// </summary>
public static class DocxLocateHandler
{
    public static Task<object?> HandleAsync(JsonElement? @params, CancellationToken ct)
    {
        if (@params is null) throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");
        JsonElement p = @params.Value;
        string path = GetString(p, "path") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing path");
        string paraId = GetString(p, "paraId") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing paraId");
        // Any mode other than append or prepend, including an unknown one, takes the edit branch
        // below.
        string mode = GetString(p, "mode") ?? "edit";
        string? body = GetString(p, "body");
        if (!File.Exists(path)) throw new RpcException(RpcErrorCodes.InvalidParams, $"file not found: {path}");

        using WordprocessingDocument doc = DocxIo.Open(path);
        List<Paragraph> all = doc.MainDocumentPart?.Document?.Body?.Descendants<Paragraph>().ToList() ?? [];
        for (int i = 0; i < all.Count; i++)
        {
            // Ids match case-insensitively; paragraphs without a paraId never match because paraId
            // is non-null here.
            if (!string.Equals(all[i].ParagraphId?.Value, paraId, StringComparison.OrdinalIgnoreCase)) continue;
            Paragraph para = all[i];
            // append / prepend 沿段落样式链看自动编号；edit 看命中段自身。
            bool inheritsStyle = mode == "append" || mode == "prepend";
            bool autoNum = inheritsStyle
                ? NumberingGuard.StyleHasAutoNumbering(doc, para.ParagraphProperties?.ParagraphStyleId?.Val?.Value)
                : NumberingGuard.HasAutoNumbering(doc, para);
            // manualNum is null when no body was sent.
            string? manualNum = body is null ? null : NumberingGuard.LeadingManualNumber(body, false);
            return Task.FromResult<object?>(new
            {
                found = true,
                n = i + 1,
                text = RevisionOps.AcceptedText(para),
                autoNum,
                manualNum,                         // body 自带的数字前缀
            });
        }
        // Reached only when no paragraph carries the id, including when the document has no body.
        return Task.FromResult<object?>(new { found = false });
    }

    private static string? GetString(JsonElement obj, string key)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        return obj.TryGetProperty(key, out JsonElement el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    }
}
