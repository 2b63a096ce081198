/*
 * Serves xlsx.toHtml for .xlsx workbooks and .csv files. With all set to true it returns every
 * sheet's HTML at once. Otherwise it reads a sheet name, an optional highlight rectangle, row
 * paging and a fragment flag, and renders one sheet. A CSV is rendered as its single pseudo-sheet.
 * Both branches return html, the sheet list, the chosen sheet and the row range in the same shape.
 * The sheet is chosen from the requested name, then the highlight's sheet, then the first sheet.
 */
using Dorroza.NorraTo.Rpc;
using Dorroza.NorraTo.Xlsx;
using System.Text.Json;

namespace Dorroza.NorraTo.Handlers
{
    public static class XlsxToHtmlHandler
    {
        public static Task<object> HandleAsync(JsonElement? @params, CancellationToken ct)
        {
            // xlsx.toHtml({path, sheet?, all?, highlight?, rowStart?, rowLimit?, fragment?})
            // `.csv` 走 CsvHtml,这两条分支的返回形状一样 —— 调用方不用分支。
            if (@params is null) throw new RpcException(RpcErrorCodes.InvalidParams, "missing params");
            var p = @params.Value;

            var path = (p.TryGetProperty("path", out var pe) && pe.ValueKind == JsonValueKind.String ? pe.GetString() : null)
                ?? throw new RpcException(RpcErrorCodes.InvalidParams, "missing path");
            if (!File.Exists(path)) throw new RpcException(-32000, "文件不存在：" + path);
            // The extension match ignores case, so "DATA.CSV" counts as CSV; every other extension
            // takes the xlsx branch.
            bool isCsv = string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase);

            // --- 一次返回全部工作表(查看页 Prev/Next 按钮用):无状态,每个 sheet 一段 <div id="sheet-i"> ---
            if (p.TryGetProperty("all", out var allEl) && allEl.ValueKind == JsonValueKind.True)
            {
                // This returns before any other parameter is read, so sheet, highlight and paging
                // are ignored in all mode.
                return Task.FromResult<object>(new { html = isCsv ? CsvHtml.RenderAll(path) : XlsxHtml.RenderAll(path) });
            }

            // --- 读请求 ---
            string sheet = p.TryGetProperty("sheet", out var se) && se.ValueKind == JsonValueKind.String ? se.GetString() : null;

            // 高亮:AI 读表要在表格里把"它看中的格子"圈出来 ——
            // cell 是起点(不带范围 = 就是那一格),cellEnd 给定则是个矩形。
            int hlC = 0, hlR = 0, hlCEnd = 0, hlREnd = 0;
            // Any coordinate not supplied stays 0. A cell without cellEnd therefore passes 0 for
            // both end values, and XlsxHtml.Render decides what that means.
            string hlSheet = null;
            if (p.TryGetProperty("highlight", out var hlEl) && hlEl.ValueKind == JsonValueKind.Object)
            {
                if (hlEl.TryGetProperty("sheet", out var hs) && hs.ValueKind == JsonValueKind.String) hlSheet = hs.GetString();
                if (hlEl.TryGetProperty("cell", out var hc) && hc.ValueKind == JsonValueKind.String)
                {
                    var cell = hc.GetString();
                    if (cell != null) { var rc = XlsxRef.Parse(cell);          hlR = rc.row;    hlC = rc.col;    }
                }
                if (hlEl.TryGetProperty("cellEnd", out var he) && he.ValueKind == JsonValueKind.String)
                {
                    var cellEnd = he.GetString();
                    if (cellEnd != null) { var rcE = XlsxRef.Parse(cellEnd);   hlREnd = rcE.row; hlCEnd = rcE.col; }
                }
            }
            // Both values default to 0 when absent or not a number. GetInt32 throws on a
            // fractional number such as 1.5, or on a value outside the int range.
            int rowStart = p.TryGetProperty("rowStart", out var rse) && rse.ValueKind == JsonValueKind.Number ? rse.GetInt32() : 0;
            int rowLimit = p.TryGetProperty("rowLimit", out var rle) && rle.ValueKind == JsonValueKind.Number ? rle.GetInt32() : 0;
            bool fragment = p.TryGetProperty("fragment", out var fe) && fe.ValueKind == JsonValueKind.True;

            // --- CSV 分支:按 row 切(每页一片) ---
            if (isCsv)
            {
                // The CSV branch ignores sheet and highlight entirely and reports
                // CsvHtml.SheetName as its only sheet.
                var (html, totalRows, csvRowStart, rowEnd) = CsvHtml.Render(path, rowStart, rowLimit, fragment);
                // `sheets`/`sheet` 两个字段保留、值给占位,和 xlsx 分支的返回形状一致。
                return Task.FromResult<object>(new { html, sheets = new[] { CsvHtml.SheetName }, sheet = CsvHtml.SheetName, totalRows, rowStart = csvRowStart, rowEnd });
            }

            // --- xlsx 分支 ---
            var names = XlsxHtml.SheetNames(path);

            // 三条线索取工作表,优先级"请求 > 高亮 > 第一张"(highlight 必然指向它自己的那张表)
            string want = ResolveSheet(names, sheet) ?? ResolveSheet(names, hlSheet);
            // 还是没有 → 第一张
            want ??= names.FirstOrDefault() ?? "";

            // With sheets ["Sheet1","Data"]: sheet "data" picks "Data". Sheet "x" with highlight
            // sheet "sheet1" picks "Sheet1". Nothing matching falls back to "Sheet1", and an empty
            // workbook yields "". hlSheet is passed alongside the chosen sheet rather than
            // replacing it.
            var (markup, totalR, firstR, lastR) = XlsxHtml.Render(path, want, hlSheet, hlR, hlREnd, hlC, hlCEnd, rowStart, rowLimit, fragment);

            // `sheets`/`sheet` 两个字段保留、值随实际工作表给。
            return Task.FromResult<object>(new { html = markup, sheets = names, sheet = want, totalRows = totalR, rowStart = firstR, rowEnd = lastR });
        }

        // 大小写无关匹配(Excel 表的 "Sheet1" 和公式里写的 "sheet1" 是同一张表),找不到就 null —— 上层按优先级兜底
        private static string ResolveSheet(List<string> names, string want) =>
            want is null ? null : names.FirstOrDefault(n => string.Equals(n, want, StringComparison.OrdinalIgnoreCase));
    }
}
