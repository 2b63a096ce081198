/*
 * Serves xlsx.read: it gathers the path plus optional selector, mode and find strings and forwards
 * them unchanged to XlsxRead.Read.
 */
using Dorroza.NorraTo.Rpc;
using Dorroza.NorraTo.Xlsx;
using System.Text.Json;

namespace Dorroza.NorraTo.Handlers
{
    public static class XlsxReadHandler
    {
        public static Task<object> HandleAsync(JsonElement? @params, CancellationToken ct)
        {
            // xlsx.read({path, selector?, mode?, find?})
            if (@params is null) throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");
            var p = @params.Value;

            var path = GetString(p, "path") ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing path");
            var selector = GetString(p, "selector");     // "Sheet1!A1" / "Q&A" / "Sheet1!A1:C5" / "A1"
            // mode falls back to "text" when absent or not a string. selector and find simply stay
            // null in that case.
            var mode = GetString(p, "mode") ?? "text";   // "text" | "annotated" | "outline" | "stats"
            var find = GetString(p, "find");

            // Existence is checked only after all params are read. A missing file uses code
            // -32000, not InvalidParams.
            if (!File.Exists(path)) throw new RpcException(-32000, "文件不存在：" + path);

            return Task.FromResult<object>(XlsxRead.Read(path, selector, mode, find));
        }

        private static string GetString(JsonElement p, string name) =>
            p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
