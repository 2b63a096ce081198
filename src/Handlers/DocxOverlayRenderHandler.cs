/*
 * Fills a docx template from a JSON-RPC request: the template is copied into memory, filled using
 * the overlay manifest and the data object, validated, and written to the output path. Validation
 * compares against signatures taken before filling, so only errors introduced by filling fail the
 * call. The response lists the chart-in-cell entries returned by rendering.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.OverlayFill;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;

namespace Dorroza.NorraTo.Handlers;

/// <summary>
/// 拿"叠层模板"（tier1 模板分析的 overlay 段）填值，套出一份 docx。`data` 的键是清单里的字段名
/// （收文类型名 / datasheet 表头 / 定/变量名 / seq_item 字段名），毫无业务知识——这里不解释值的
/// 含义。chart-in-cell（收文类型层4）不处理，只在结果里列出。
/// </summary>
public static class DocxOverlayRenderHandler
{
    public static Task<object?> HandleAsync(JsonElement? @params, CancellationToken ct)
    {
        if (@params is null) throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");
        var p = @params.Value;
        var templatePath = GetString(p, "templatePath") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing templatePath");
        var outPath      = GetString(p, "out") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing out");
        if (!p.TryGetProperty("overlay", out var overlayEl) || overlayEl.ValueKind != JsonValueKind.Object)
            throw new RpcException(RpcErrorCodes.InvalidParams, "缺少 overlay：overlayRender 需要叠层清单对象。");
        if (!p.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.Object)
            throw new RpcException(RpcErrorCodes.InvalidParams, "缺少 data：overlayRender 需要一个 data 对象，键是清单里的字段名。");
        if (!File.Exists(templatePath)) throw new RpcException(RpcErrorCodes.InvalidParams, "文件不存在：" + templatePath);

        var dir = Path.GetDirectoryName(outPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var overlay = OverlayModel.Parse(overlayEl);
        var fileId = GetString(p, "fileId");
        // Only the JSON literal true turns clipping on; a string "true" or a missing key leaves it
        // off.
        var clip = p.TryGetProperty("clip", out var cl) && cl.ValueKind == JsonValueKind.True;

        // Working on an in-memory copy keeps the template file untouched even though the package
        // is opened for writing.
        var bytes = File.ReadAllBytes(templatePath);
        using var ms = new MemoryStream();
        ms.Write(bytes, 0, bytes.Length);
        ms.Position = 0;

        string[] chartInCell;
        using (var doc = WordprocessingDocument.Open(ms, true))
        {
            // Taking the baseline first means errors already present in the template are not
            // reported.
            var baseline = DocxValidate.Signatures(doc);
            chartInCell = OverlayRender.Render(doc, overlay, dataEl, fileId, clip);
            // Runs before validation so the check sees the final paragraph ids.
            ParaIds.EnsureUnique(doc);
            var errs = DocxValidate.NewErrors(baseline, doc);
            if (errs.Count > 0)
                throw new RpcException(-32003, "填充后的文档校验失败：" + string.Join("；", errs.Take(5)));
            doc.Save();
        }
        // Reached only after validation passes, so a failed fill leaves no output file, though its
        // directory may already exist.
        File.WriteAllBytes(outPath, ms.ToArray());
        return Task.FromResult<object?>(new { ok = true, file = outPath, chartInCell });
    }

    /// <summary>
    /// Returns null when the key is absent, its value is not a string, or obj is not an object.
    /// </summary>
    private static string? GetString(JsonElement obj, string key)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
