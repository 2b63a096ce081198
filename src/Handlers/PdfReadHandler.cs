/*
 * Serves pdf.textLayer: it requires a string path to an existing file and returns
 * PdfTextLayer.Extract's result for it.
 */
using Dorroza.NorraTo.Pdf;
using Dorroza.NorraTo.Rpc;
using System.Text.Json;

namespace Dorroza.NorraTo.Handlers
{
    public static class PdfReadHandler
    {
        public static Task<object> HandleAsync(JsonElement? @params, CancellationToken ct)
        {
            // pdf.textLayer({path})：解 PDF 自带的文本层,按页分开返回。见 PdfTextLayer。
            if (@params is null) throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");
            var p = @params.Value;

            var path = GetString(p, "path") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing path");
            // A missing path is reported as InvalidParams, but a missing file uses code -32000.
            if (!File.Exists(path)) throw new RpcException(-32000, "文件不存在：" + path);

            return Task.FromResult<object>(PdfTextLayer.Extract(path));
        }

        private static string GetString(JsonElement p, string name) =>
            p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
