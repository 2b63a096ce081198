using Dorroza.NorraTo.Rpc;
using Dorroza.NorraTo.Xlsx;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace Dorroza.NorraTo.Handlers
{
    public static class XlsxCreateHandler
    {
        public static Task<object> HandleAsync(JsonElement? @params, CancellationToken ct)
        {
            // xlsx.create({out, sheets:[{name, data:[[…]]}]})
            // AI 要“做一个 Excel”走这条。xlsx.edit 的 ops 里没有 add_sheet。
            if (@params is null) throw new RpcException(-32602, "missing params");
            var p = @params.Value;

            var outPath = (p.TryGetProperty("out", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null)
                ?? throw new RpcException(-32602, "missing out");
            // An existing target is rejected rather than overwritten. Changes to an existing
            // workbook go through xlsx.edit.
            if (File.Exists(outPath)) throw new RpcException(-32602, "目标已存在，改现有文档用 xlsx.edit：" + outPath);

            // Parent folders are created before XlsxCreate runs, so they remain if it then fails.
            var parent = Path.GetDirectoryName(outPath);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

            // The whole params object is passed on, so sheets is parsed by XlsxCreate, not here.
            return Task.FromResult<object>(XlsxCreate.Create(outPath, p));
        }
    }
}
