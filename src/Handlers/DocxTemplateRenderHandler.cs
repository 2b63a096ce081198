/*
 * Two RPC handlers for templates. Render copies the template bytes into memory and fills
 * placeholders there. It then makes paragraph ids unique and compares validation results before
 * and after the fill. The output file is written only when no new validation error appeared. Scan
 * opens the template from inline base64 or from a path and returns TemplateScan's report without
 * writing anything.
 */
using DocumentFormat.OpenXml.Packaging;
using System.Text.Json;
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.FillTemplate;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.Handlers;

/// <summary>
/// docx.templateRender 的落地：把模板里的占位符按 data 替换掉,另存到 out。
/// 数据从内存传 = 敏感数据不落磁盘。返回的 warnings 会回给调用方。
/// </summary>
public static class DocxTemplateRenderHandler {
    /// <summary>
    /// Checks run in this order: params, templatePath, out, data (must be a JSON object), then
    /// template existence. The output directory is created before rendering, so it exists even if
    /// rendering later throws.
    /// </summary>
    public static Task<object> HandleAsync(JsonElement? @params, CancellationToken ct) {
        if (@params is null) throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");
        var p = @params.Value;

        var templatePath = GetString(p, "templatePath") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing templatePath");
        var outPath      = GetString(p, "out")          ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing out");
        if (!p.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) {
            throw new RpcException(RpcErrorCodes.InvalidParams, "缺少 data：templateRender 需要一个 data 对象，键是模板里的字段名。");
        }
        if (!File.Exists(templatePath)) throw new RpcException(RpcErrorCodes.InvalidParams, "文件不存在：" + templatePath);

        var parent = Path.GetDirectoryName(outPath);
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

        // The document is opened on an in-memory copy, so the template file on disk is never
        // changed.
        var before = File.ReadAllBytes(templatePath);
        using var memory = new MemoryStream();
        memory.Write(before);
        memory.Position = 0;

        string[] warnings;
        using (var doc = WordprocessingDocument.Open(memory, isEditable: true)) {
            // The snapshot must be taken before Render; NewErrors compares against it so that only
            // errors introduced by the fill count.
            var preSigs = DocxValidate.Signatures(doc);      // 模板本来就有的问题不算
            warnings = TemplateRender.Render(doc, data);
            // Loop copies keep the prototype's paragraph ids until they are made unique here.
            Read.ParaIds.EnsureUnique(doc);

            // 有新错就拒绝写盘。
            var errs = DocxValidate.NewErrors(preSigs, doc);
            // At most five errors are joined into the message. Throwing here leaves the using
            // block without Save and skips WriteAllBytes, so no output file is produced.
            if (errs.Count > 0) throw new RpcException(-32003, "填充后的文档校验失败：" + string.Join("；", errs.Take(5)));

            // Save flushes the parts into the memory stream. ToArray is read after the document is
            // disposed, which MemoryStream still allows.
            doc.Save();
        }

        File.WriteAllBytes(outPath, memory.ToArray());
        return Task.FromResult<object>(new { ok = true, path = outPath, warnings });
    }

    private static string? GetString(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}

/// <summary>
/// docx.templateScan 的落地：列出文档里每个占位符用了哪些字段,给填表/排障用。
/// 不会产出文件 —— 改 data 之前先拉一遍,免得填到一半才发现字段名写错。
/// </summary>
public static class DocxTemplateScanHandler {
    public static Task<object> HandleAsync(JsonElement? @params, CancellationToken ct) {
        if (@params is null) throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");
        var p = @params.Value;

        // Only a literal JSON true enables allowEmpty; a string "true" or the number 1 leaves it
        // false.
        bool allowEmpty  = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("allowEmpty",  out var ae) && ae.ValueKind == JsonValueKind.True;

        // 模板可以经由 docxBase64 内联传入 —— 和 validate 一样,把 base64 落临时文件反而要管临时文件泄露。
        var inline = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("docxBase64", out var b64) && b64.ValueKind == JsonValueKind.String
            ? b64.GetString() : null;
        // docxBase64 takes precedence over path whenever it is a string. Malformed base64 makes
        // Convert.FromBase64String throw a FormatException.
        if (inline is not null) {
            using var docFromBytes = DocxIo.Open(Convert.FromBase64String(inline));
            return Task.FromResult<object>(TemplateScan.Scan(docFromBytes, allowEmpty));
        }

        var path = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("path", out var pe) && pe.ValueKind == JsonValueKind.String
            ? pe.GetString() : null;
        if (string.IsNullOrEmpty(path)) throw new RpcException(RpcErrorCodes.InvalidParams, "missing path or docxBase64");
        if (!File.Exists(path)) throw new RpcException(RpcErrorCodes.InvalidParams, "文件不存在：" + path);

        using var doc = DocxIo.Open(path);
        return Task.FromResult<object>(TemplateScan.Scan(doc, allowEmpty));
    }
}
