/*
 * Applies a JSON array of edit operations to an .xlsx workbook on a temporary copy, and replaces
 * the original only when every operation succeeds and validation finds no new errors. Apply makes
 * the copy. ApplyToCopy opens it, records the validation errors already present, runs each op in
 * order through local handlers or XlsxStructure, and then recomputes every formula's cached value.
 * RecomputeFormulas indexes all cells by sheet-qualified reference and evaluates formulas
 * recursively through XlsxFormula, using a shared in-progress set to stop cycles. The cell-level
 * handlers share GetOrCreateCell, which keeps rows and cells in sorted order.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using SS = DocumentFormat.OpenXml.Spreadsheet;

namespace Dorroza.NorraTo.Xlsx;

/// <summary>
/// excel-edit 的 C# 实现。按顺序执行 ops（setCell / merge / unmerge / addSheet / deleteSheet /
/// renameSheet / insertRow / deleteRow / insertCol / deleteCol / colWidth / rowHeight / freeze /
/// findReplace），随后重算公式。
/// 写盘换临时副本 + 落盘前后不新增校验错。
/// </summary>
public static class XlsxEdit
{
    /// <summary>
    /// One shared validator checks the workbook both before and after the edits, so both runs judge
    /// against the same Microsoft365 format rules.
    /// </summary>
    private static readonly OpenXmlValidator Validator =
        new(DocumentFormat.OpenXml.FileFormatVersions.Microsoft365);

    /// <summary>
    /// Returns the object built by ApplyToCopy, which holds the op count and the total findReplace
    /// replacements.
    /// </summary>
    public static object? Apply(string path, JsonElement ops)
    {
        var full = System.IO.Path.GetFullPath(path);
        // The temporary copy sits in the same directory as the target, under a dot-prefixed name
        // with a random GUID, so the final Move replaces the file in place.
        var tmp = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(full)!, $".dorroza-xlsx-{Guid.NewGuid():N}.xlsx");
        try
        {
            // If ApplyToCopy throws, the Move is skipped and the finally block deletes the copy,
            // so the original file is left unchanged.
            System.IO.File.Copy(full, tmp);
            var r = ApplyToCopy(tmp, ops);
            System.IO.File.Move(tmp, full, overwrite: true);
            return r;
        }
        finally
        {
            // After a successful Move the temporary path no longer exists, so this delete only
            // runs on the failure path.
            if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp);
        }
    }

    private static object? ApplyToCopy(string path, JsonElement ops)
    {
        // AutoSave is off, so nothing reaches the copy unless the explicit Save below runs; a
        // validation failure just disposes the document unsaved.
        using var doc = SpreadsheetDocument.Open(path, true,
            new DocumentFormat.OpenXml.Packaging.OpenSettings { AutoSave = false });
        var wb = doc.WorkbookPart ?? throw new Rpc.RpcException(-32603, "workbook 缺失");
        // These are the errors the file already had before any edit; they are excluded later, so
        // only errors introduced by the ops cause a rejection.
        var baseline = Validator.Validate(doc).Select(Sig).ToHashSet(StringComparer.Ordinal);

        int n = 0, repl = 0;
        // Ops run strictly in order, and each one sees the results of the earlier ones; an
        // exception from any op aborts the whole batch.
        foreach (var op in ops.EnumerateArray())
        {
            // Str returns null when "op" is missing or is not a string, so such an entry falls
            // through to the unknown-op error.
            switch (Str(op, "op"))
            {
                case "setCell": SetCell(wb, op); break;
                case "merge": Merge(wb, op, add: true); break;
                case "unmerge": Merge(wb, op, add: false); break;
                case "addSheet": AddSheet(wb, op); break;
                case "deleteSheet": DeleteSheet(wb, op); break;
                case "renameSheet": RenameSheet(wb, op); break;
                case "insertRow": XlsxStructure.InsertRow(wb, op); break;
                case "deleteRow": XlsxStructure.DeleteRow(wb, op); break;
                case "insertCol": XlsxStructure.InsertCol(wb, op); break;
                case "deleteCol": XlsxStructure.DeleteCol(wb, op); break;
                case "colWidth": XlsxStructure.ColWidth(wb, op); break;
                case "rowHeight": XlsxStructure.RowHeight(wb, op); break;
                case "freeze": XlsxStructure.Freeze(wb, op); break;
                case "findReplace": repl += XlsxStructure.FindReplace(wb, op); break;
                default: throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "未知 op：" + Str(op, "op"));
            }
            n++;
        }
        // Recalculation runs once, after all structural and value changes, so the cached values
        // reflect the final layout.
        RecomputeFormulas(wb);

        // At most five new errors are reported, each shown as its description followed by its
        // XPath.
        var newErrs = Validator.Validate(doc)
            .Where(e => !baseline.Contains(Sig(e)))
            .Select(e => (e.Description ?? "") + "（" + e.Path?.XPath + "）")
            .Take(5).ToList();
        if (newErrs.Count > 0)
            throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "改坏了（未落盘）：" + string.Join("；", newErrs));
        doc.Save();
        return new { ops = n, replacements = repl };
    }

    /// <summary>
    /// Two errors count as the same when their id, description and XPath all match, so a known
    /// error that moves to a new path counts as new.
    /// </summary>
    private static string Sig(ValidationErrorInfo e) => $"{e.Id}|{e.Description}|{e.Path?.XPath}";

    /// <summary>重算所有公式并写回缓存值：环按 0 计，未支持函数写 #NOTEVAL。</summary>
    internal static void RecomputeFormulas(WorkbookPart wb)
    {
        // Cells are keyed as "SheetName!A1" with case-insensitive comparison; a later cell with
        // the same reference overwrites an earlier entry.
        var sst = XlsxSst.Load(wb);
        var byKey = new Dictionary<string, (Cell c, string sheet)>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in wb.Workbook.Sheets?.Elements<Sheet>() ?? Enumerable.Empty<Sheet>())
        {
            var rid = s.Id?.Value;
            if (rid == null || wb.GetPartById(rid) is not WorksheetPart wp) continue;
            var sheetName = s.Name?.Value ?? "";
            foreach (var c in wp.Worksheet.Descendants<Cell>())
            {
                var r = c.CellReference?.Value;
                if (r != null) byKey[sheetName + "!" + r] = (c, sheetName);
            }
        }

        var computing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The loop walks a snapshot of the index, and each formula cell is marked as in progress
        // while it is evaluated.
        foreach (var (key, e) in byKey.ToList())
        {
            var f = e.c.CellFormula?.Text;
            if (f != null)
            {
                try
                {
                    computing.Add(key);
                    var v = new XlsxFormula(a => EvalCell(a, e.sheet)).Eval(f);
                    computing.Remove(key);
                    WriteCache(e.c, v);
                }
                catch (NotEvalException)
                {
                    computing.Remove(key);
                    // Any cell whose formula raises NotEvalException, directly or through a
                    // referenced cell, gets the text #NOTEVAL as its cached value.
                    e.c.DataType = CellValues.String;
                    e.c.CellValue = new CellValue("#NOTEVAL");
                }
            }
        }

        // Resolves a reference for XlsxFormula; an unqualified address belongs to the sheet of the
        // formula being evaluated.
        object? EvalCell(string addr, string curSheet)
        {
            var (sheet, cellRef) = XlsxAddr.Split(addr);
            var key = (sheet ?? curSheet) + "!" + cellRef;
            // A reference to a cell that has no element, including one on a deleted or unknown
            // sheet, evaluates as 0.0.
            if (!byKey.TryGetValue(key, out var e)) return 0.0;
            var f = e.c.CellFormula?.Text;
            if (f != null)
            {
                // This is how cycles are cut. When A1 refers to B1 and B1 refers back to A1,
                // evaluating A1 looks up B1, and B1's lookup of A1 finds A1 already in the set and
                // gets 0.0. Referenced formulas are recomputed from their text rather than read
                // from their cached value.
                if (!computing.Add(key)) return 0.0;
                // A formula that cannot be evaluated leaves the dependent one not evaluated too.
                try { return new XlsxFormula(a => EvalCell(a, e.sheet)).Eval(f); }
                finally { computing.Remove(key); }
            }
            return CellObj(e.c, sst);
        }
    }

    /// <summary>
    /// Converts a stored cell into the value the formula engine sees: text, bool, double, or the
    /// raw string when the value is not numeric.
    /// </summary>
    private static object? CellObj(Cell c, XlsxSst sst)
    {
        var raw = c.CellValue?.InnerText;
        var t = c.DataType?.Value;
        if (t == CellValues.SharedString)
            return int.TryParse(raw, out var i) ? sst.Get(i) ?? "" : "";
        if (t == CellValues.InlineString)
            return c.InlineString?.InnerText ?? "";
        if (t == CellValues.Boolean) return raw == "1";
        // Numbers are parsed with the invariant culture, so "1.5" reads as 1.5 whatever the
        // machine locale is.
        return raw != null && double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : raw;
    }

    private static void WriteCache(Cell c, object? v)
    {
        switch (v)
        {
            case double d:
                // With no DataType the value counts as numeric; the "R" format writes a string
                // that parses back to the same double.
                c.DataType = null; c.CellValue = new CellValue(d.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); break;
            case bool b:
                c.DataType = CellValues.Boolean; c.CellValue = new CellValue(b ? "1" : "0"); break;
            default:
                // Any other result, including null, is stored as string-typed text; null becomes
                // an empty string.
                c.DataType = CellValues.String; c.CellValue = new CellValue(v?.ToString() ?? ""); break;
        }
    }

    // ---------- 单元格 ----------

    private static void SetCell(WorkbookPart wb, JsonElement op)
    {
        var addr = Str(op, "addr") ?? throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "setCell 缺 addr");
        var (sheet, cellRef) = XlsxAddr.Split(addr);
        if (sheet == null) throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "addr 要带 sheet，如 Sheet1!A1：" + addr);
        var ws = SheetWs(wb, sheet);

        // A range such as Sheet1!A1:B2 only applies formatting, row by row: A1, B1, A2 and then
        // B2, creating any missing cells.
        if (cellRef.Contains(':'))
        {
            if (op.TryGetProperty("value", out _) || op.TryGetProperty("formula", out _)
                || !op.TryGetProperty("format", out var fmt0) || fmt0.ValueKind != JsonValueKind.Object)
                throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams,
                    "setCell 范围地址仅支持 format，不能带 value 或 formula；写值或公式请使用单个单元格地址");
            var parts = cellRef.Split(':');
            if (parts.Length != 2) throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "无效范围地址：" + addr);
            var (r1, c1) = XlsxAddr.Parse(parts[0]);
            var (r2, c2) = XlsxAddr.Parse(parts[1]);
            if (r1 > r2 || c1 > c2) throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "范围必须从左上到右下：" + addr);
            for (var r = r1; r <= r2; r++)
                for (var cc = c1; cc <= c2; cc++)
                    XlsxStyleWrite.Apply(wb, GetOrCreateCell(ws, XlsxAddr.ColName(cc) + r), fmt0);
            ws.Save();
            return;
        }

        var cell = GetOrCreateCell(ws, cellRef);
        if (op.TryGetProperty("formula", out var fv) && fv.ValueKind == JsonValueKind.String)
        {
            // Leading '=' characters are stripped, so "=SUM(A1:A3)" is stored as SUM(A1:A3); the
            // cached value is cleared and filled in later by RecomputeFormulas.
            var f = fv.GetString()!.TrimStart('=');
            cell.CellFormula = new CellFormula(f);
            cell.CellValue = null;
            cell.InlineString = null;
            cell.DataType = null;               // 公式默认数值；算出 bool 时 WriteCache 再换型
        }
        else if (op.TryGetProperty("value", out var v))
        {
            cell.CellFormula = null;
            cell.InlineString = null;
            switch (v.ValueKind)
            {
                case JsonValueKind.Number:
                    cell.DataType = null;       // 默认类型 = 数值
                    cell.CellValue = new CellValue(v.GetRawText());
                    break;
                case JsonValueKind.True or JsonValueKind.False:
                    cell.DataType = CellValues.Boolean;
                    cell.CellValue = new CellValue(v.GetBoolean() ? "1" : "0");
                    break;
                // JSON null becomes empty text here, because GetString returns null for a Null
                // element.
                default:
                    // 文本：一律写成 inlineStr，不写 s 索引。
                    cell.DataType = CellValues.InlineString;
                    cell.CellValue = null;
                    cell.InlineString = new InlineString(new Text(v.GetString() ?? "") { Space = SpaceProcessingModeValues.Preserve });
                    break;
            }
        }
        // Format is applied after any value or formula, so an op that carries only format just
        // restyles the cell and leaves its content alone.
        if (op.TryGetProperty("format", out var fmt) && fmt.ValueKind == JsonValueKind.Object)
            XlsxStyleWrite.Apply(wb, cell, fmt);
        ws.Save();
    }

    /// <summary>
    /// Rows stay sorted by RowIndex and cells by column: a new item goes before the first one with
    /// a greater index. For example, C3 goes between A3 and D3.
    /// </summary>
    private static Cell GetOrCreateCell(SS.Worksheet ws, string cellRef)
    {
        var sd = ws.GetFirstChild<SS.SheetData>() ?? ws.AppendChild(new SS.SheetData());
        var (rIdx, cIdx) = XlsxAddr.Parse(cellRef);
        var row = sd.Elements<Row>().FirstOrDefault(r => (int?)r.RowIndex?.Value == rIdx);
        if (row == null)
        {
            row = new Row { RowIndex = (uint)rIdx };
            var after = sd.Elements<Row>().FirstOrDefault(r => (int?)r.RowIndex?.Value > rIdx);
            if (after != null) sd.InsertBefore(row, after); else sd.AppendChild(row);
        }
        var cell = row.Elements<Cell>().FirstOrDefault(c =>
            string.Equals(c.CellReference?.Value, cellRef, StringComparison.OrdinalIgnoreCase));
        if (cell == null)
        {
            cell = new Cell { CellReference = cellRef };
            // A sibling cell with no reference is treated as column A when the insertion point is
            // chosen.
            var after = row.Elements<Cell>().FirstOrDefault(c =>
                XlsxAddr.ColOf(c.CellReference?.Value ?? "A1") > cIdx);
            if (after != null) row.InsertBefore(cell, after); else row.AppendChild(cell);
        }
        return cell;
    }

    // ---------- mergeCells ----------

    private static void Merge(WorkbookPart wb, JsonElement op, bool add)
    {
        var range = Str(op, "range") ?? throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "merge 缺 range");
        var (sheet, rng) = XlsxAddr.Split(range);
        if (sheet == null) throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "range 要带 sheet，如 Sheet1!A1:B2：" + range);
        var ws = SheetWs(wb, sheet);
        var mcs = ws.GetFirstChild<MergeCells>();
        if (add)
        {
            if (mcs == null)
            {
                mcs = new MergeCells();
                // mergeCells must follow sheetData and the elements the worksheet schema puts between
                // them (protection, autoFilter, ...); inserting elsewhere would fail validation.
                ws.InsertAfter(mcs, ws.Elements().LastOrDefault(e => e is SS.SheetData or SS.SheetCalculationProperties or SS.SheetProtection
                    or SS.ProtectedRanges or SS.Scenarios or SS.AutoFilter or SS.SortState or SS.DataConsolidate or SS.CustomSheetViews));
            }
            // Adding the same range again, compared case-insensitively, does nothing; only the
            // exact range text is compared.
            if (!mcs.Elements<MergeCell>().Any(m =>
                    string.Equals(m.Reference?.Value, rng, StringComparison.OrdinalIgnoreCase)))
                mcs.Append(new MergeCell { Reference = rng });
        }
        else if (mcs != null)
        {
            mcs.Elements<MergeCell>().FirstOrDefault(m =>
                string.Equals(m.Reference?.Value, rng, StringComparison.OrdinalIgnoreCase))?.Remove();
            // When the last merge is gone, the empty MergeCells element is removed rather than
            // left behind.
            if (!mcs.Elements<MergeCell>().Any()) mcs.Remove();
        }
        ws.Save();
    }

    // ---------- 工作表 ----------

    private static void AddSheet(WorkbookPart wb, JsonElement op)
    {
        var name = Str(op, "name") ?? throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "addSheet 缺 name");
        var sheets = wb.Workbook.Sheets ?? (wb.Workbook.Sheets = wb.Workbook.AppendChild(new Sheets()));
        if (sheets.Elements<Sheet>().Any(s => string.Equals(s.Name?.Value, name, StringComparison.OrdinalIgnoreCase)))
            throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "sheet 已存在：" + name);
        var wsPart = wb.AddNewPart<WorksheetPart>();
        wsPart.Worksheet = new SS.Worksheet(new SheetData());
        // The new SheetId is one more than the highest existing one. With ids 1 and 3 it gets 4;
        // with no sheets it gets 1.
        var sheetId = sheets.Elements<Sheet>().Select(s => s.SheetId?.Value ?? 0u).DefaultIfEmpty(0u).Max();
        sheets.Append(new Sheet { Id = wb.GetIdOfPart(wsPart), SheetId = sheetId + 1, Name = name });
    }

    private static void DeleteSheet(WorkbookPart wb, JsonElement op)
    {
        var name = Str(op, "sheet") ?? throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "deleteSheet 缺 sheet");
        var sheets = wb.Workbook.Sheets;
        var sheet = sheets?.Elements<Sheet>().FirstOrDefault(s =>
            string.Equals(s.Name?.Value, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new Rpc.RpcException(-32000, "没找到 sheet：" + name);
        // A workbook must keep at least one sheet, so deleting the only remaining sheet is
        // refused.
        if (sheets!.Elements<Sheet>().Count() <= 1)
            throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "不能删最后一个 sheet");
        var rid = sheet.Id?.Value;
        // The worksheet part is removed together with its Sheet entry, so no orphaned part stays
        // in the package.
        if (rid != null && wb.GetPartById(rid) is WorksheetPart wp) wb.DeletePart(wp);
        sheet.Remove();
    }

    private static void RenameSheet(WorkbookPart wb, JsonElement op)
    {
        var name = Str(op, "sheet") ?? throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "renameSheet 缺 sheet");
        var newName = Str(op, "name") ?? throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, "renameSheet 缺 name");
        var sheet = wb.Workbook.Sheets?.Elements<Sheet>().FirstOrDefault(s =>
            string.Equals(s.Name?.Value, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new Rpc.RpcException(-32000, "没找到 sheet：" + name);
        // Only the Sheet element's name changes; the worksheet part and its relationship id stay
        // the same.
        sheet.Name = newName;
    }

    /// <summary>
    /// Looks up a sheet by name case-insensitively and resolves its relationship id to the
    /// worksheet; an unknown name and a non-worksheet part raise the same not-found error.
    /// </summary>
    private static SS.Worksheet SheetWs(WorkbookPart wb, string name) =>
        (wb.Workbook.Sheets?.Elements<Sheet>().FirstOrDefault(s =>
             string.Equals(s.Name?.Value, name, StringComparison.OrdinalIgnoreCase))
         ?? throw new Rpc.RpcException(-32000, "没找到 sheet：" + name))
        is { } sh && wb.GetPartById(sh.Id!.Value!) is WorksheetPart wsp
            ? wsp.Worksheet
            : throw new Rpc.RpcException(-32000, "没找到 sheet：" + name);

    private static string? Str(JsonElement op, string name) =>
        op.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
