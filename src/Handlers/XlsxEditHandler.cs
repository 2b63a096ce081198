/*
 * Serves xlsx.edit: it takes a string path to an existing workbook and an ops array, and passes
 * the raw array to XlsxEdit.Apply, which interprets each op.
 */
using Dorroza.NorraTo.Rpc;
using Dorroza.NorraTo.Xlsx;
using System.Text.Json;

namespace Dorroza.NorraTo.Handlers
{
    public static class XlsxEditHandler
    {
        public static Task<object> HandleAsync(JsonElement? @params, CancellationToken ct)
        {
            // xlsx.edit({path, ops:[{op:"setCell", addr:"Sheet1!A1", value}, …]})
            // 对齐 docx.edit:按单元格名把字填进去。
            if (@params is null) throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");
            var p = @params.Value;

            var path = (p.TryGetProperty("path", out var pe) && pe.ValueKind == JsonValueKind.String ? pe.GetString() : null)
                ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing path");
            // A missing path is InvalidParams, but a missing file is code -32000. The file check
            // runs before ops is inspected.
            if (!File.Exists(path)) throw new RpcException(-32000, "文件不存在：" + path);

            // ops must be a JSON array; an empty array passes this check and goes on to Apply.
            if (!p.TryGetProperty("ops", out var opsEl) || opsEl.ValueKind != JsonValueKind.Array)
            {
                throw new RpcException(RpcErrorCodes.InvalidParams, "missing ops");
            }

            return Task.FromResult<object>(XlsxEdit.Apply(path, opsEl));
        }
    }
}
