/*
 * Serves docx.toHtml. It reads an optional paragraph id to highlight and a CJK font flag from the
 * params. It then opens the document from inline base64, or from a path when no base64 is given.
 * The result is HtmlRenderer's output wrapped as an object with an html field.
 */
using Dorroza.NorraTo.Html;
using Dorroza.NorraTo.Rpc;
using DocumentFormat.OpenXml.Packaging;
using System.Text.Json;

namespace Dorroza.NorraTo.Handlers
{
    public static class DocxToHtmlHandler
    {
        public static Task<object> HandleAsync(JsonElement? @params, CancellationToken ct)
        {
            // docx.toHtml({path, highlight?})。highlight.paraId 的段落渲染成 <p id="cite-target" class="cite-target">。
            if (@params is null)
            {
                throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");
            }
            var p = @params.Value;

            // highlight stays null unless params.highlight is an object whose paraId is a string;
            // any other shape is ignored without error.
            string highlight = null;
            if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("highlight", out var hl))
            {
                if (hl.ValueKind == JsonValueKind.Object && hl.TryGetProperty("paraId", out var pid))
                {
                    if (pid.ValueKind == JsonValueKind.String) highlight = pid.GetString();
                }
            }

            // 是否内嵌中日韩字体。默认开着 —— 想省浏览器流量可以 opt out。
            bool embedCjkFonts = !(p.ValueKind == JsonValueKind.Object
                && p.TryGetProperty("embedCjkFonts", out var ecf) && ecf.ValueKind == JsonValueKind.False);

            // docxBase64 优先，其次 path。
            var b64doc = GetString(p, "docxBase64");
            // A string docxBase64 wins even when path is also present. OpenFromPath is reached
            // only when docxBase64 is absent or not a string.
            using var doc = b64doc is not null ? DocxIo.Open(Convert.FromBase64String(b64doc)) : OpenFromPath(p);
            // Only a JSON false turns embedCjkFonts off; a missing key, null or a string keeps it
            // on.
            return Task.FromResult<object>(new { html = HtmlRenderer.Render(doc, highlight, embedCjkFonts) });
        }

        /// <summary>
        /// An empty path string is treated the same as a missing one. The not-found message here is
        /// in English, unlike the template handlers.
        /// </summary>
        private static WordprocessingDocument OpenFromPath(JsonElement p)
        {
            var path = GetString(p, "path");
            if (string.IsNullOrEmpty(path))
            {
                throw new RpcException(RpcErrorCodes.InvalidParams, "missing path or docxBase64");
            }
            if (!File.Exists(path))
            {
                throw new RpcException(RpcErrorCodes.InvalidParams, "file not found: " + path);
            }
            return DocxIo.Open(path);
        }

        /// <summary>
        /// Returns null for a non-object params element, a missing key or a non-string value, so
        /// callers treat all three as absent.
        /// </summary>
        private static string GetString(JsonElement obj, string key)
        {
            if (obj.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            if (!obj.TryGetProperty(key, out var v))
            {
                return null;
            }
            if (v.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            return v.GetString();
        }
    }
}
