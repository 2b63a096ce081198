/*
 * Serves xlsx.create. It requires a string out path and refuses one that already exists. It
 * creates the parent directory and passes the whole params object to XlsxCreate.Create, which
 * reads the sheet definitions itself.
 */
using Dorroza.NorraTo.Rpc;
using Dorroza.NorraTo.Xlsx;
using System.Text.Json;

namespace Dorroza.NorraTo.Handlers
{
    public static class XlsxCreateHandler
    {
        public static Task<object> HandleAsync(JsonElement? @params, CancellationToken ct)
        {
            // xlsx.create({out, sheets:[{name, rows:[[…]], styles?}]})
            // AI 要“做一个 Excel”走这条。
            if (@params is null) throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");
            var p = @params.Value;

            var outPath = (p.TryGetProperty("out", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null)
                ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing out");
            // An existing target is always rejected, so this call never overwrites a file.
            if (File.Exists(outPath)) throw new RpcException(RpcErrorCodes.InvalidParams, "目标已存在，改现有文档用 xlsx.edit：" + outPath);

            var parent = Path.GetDirectoryName(outPath);
            // A bare file name has no directory part, so nothing is created and the file lands
            // relative to the current directory.
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

            return Task.FromResult<object>(XlsxCreate.Create(outPath, p));
        }
    }
}
