/*
 * Builds a new workbook file from a JSON description of sheets, rows and cell styles. Create adds
 * one worksheet per sheet spec through AddSheet. AddSheet turns each JSON value into a cell with
 * BuildCell, then applies styles to cells it finds by address. Formulas are recomputed over the
 * whole workbook before it is saved and the document disposed.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Dorroza.NorraTo.Xlsx;

public static class XlsxCreate
{
    /// <summary>AI 友好的新建表格。p：sheets:[{name,rows:[["文本","=公式",12]],styles:[...]}]，不传 sheets 给一张空 Sheet1。</summary>
    public static object Create(string outPath, JsonElement p)
    {
        using SpreadsheetDocument doc = SpreadsheetDocument.Create(outPath, SpreadsheetDocumentType.Workbook);
        WorkbookPart wb = doc.AddWorkbookPart();
        wb.Workbook = new Workbook();
        Sheets sheets = wb.Workbook.AppendChild(new Sheets());
        // Sheet ids run from 1 in spec order, so an unnamed third spec is named Sheet3.
        uint sid = 1;
        // A missing, non-array or empty sheets property yields a single empty Sheet1.
        if (p.TryGetProperty("sheets", out JsonElement sheetSpecs) && sheetSpecs.ValueKind == JsonValueKind.Array && sheetSpecs.GetArrayLength() > 0)
        {
            foreach (JsonElement sp in sheetSpecs.EnumerateArray())
            {
                string name = sp.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String
                    ? n.GetString()!
                    : "Sheet" + sid;
                AddSheet(wb, sheets, name, sid++, sp);
            }
        }
        else
        {
            // default passes an Undefined element, which AddSheet treats as having no rows and no
            // styles.
            AddSheet(wb, sheets, "Sheet1", 1, default);
        }

        XlsxEdit.RecomputeFormulas(wb); // 公式带上缓存值
        wb.Workbook.Save();
        return new { ok = true, path = outPath };
    }

    private static void AddSheet(WorkbookPart wb, Sheets sheets, string name, uint sid, JsonElement sp)
    {
        WorksheetPart wsp = wb.AddNewPart<WorksheetPart>();
        SheetData sd = new();

        // A spec that is not an object has no rows and gives an empty sheet.
        JsonElement rows = sp.ValueKind == JsonValueKind.Object && sp.TryGetProperty("rows", out JsonElement r) ? r : default;
        if (rows.ValueKind == JsonValueKind.Array)
        {
            uint rn = 1;
            foreach (JsonElement row in rows.EnumerateArray())
            {
                // Rows are numbered by position, and a non-array entry still adds an empty Row and
                // uses up its number: in [["a"], null, ["b"]] the b lands in A3.
                Row xr = new() { RowIndex = rn };
                if (row.ValueKind == JsonValueKind.Array)
                {
                    int ci = 1;
                    foreach (JsonElement cv in row.EnumerateArray())
                    {
                        // Columns likewise follow array position, so the third value of row 2 goes
                        // to C2.
                        string addr = XlsxAddr.ColName(ci) + rn;
                        xr.Append(BuildCell(addr, cv));
                        ci++;
                    }
                }

                sd.Append(xr);
                rn++;
            }
        }

        wsp.Worksheet = new Worksheet(sd);
        // The relationship id links the Sheet entry to its worksheet part, and sheets appear in
        // the workbook in call order.
        sheets.Append(new Sheet { Id = wb.GetIdOfPart(wsp), SheetId = sid, Name = name });

        // Styles run after the cell data exists because FindCell searches it; entries lacking a
        // string addr or an object format are skipped, as are addresses with no cell.
        if (sp.ValueKind == JsonValueKind.Object && sp.TryGetProperty("styles", out JsonElement styles) && styles.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement st in styles.EnumerateArray())
            {
                if (st.ValueKind != JsonValueKind.Object || !st.TryGetProperty("addr", out JsonElement ad) || ad.ValueKind != JsonValueKind.String || !st.TryGetProperty("format", out JsonElement f) || f.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                Cell? c = FindCell(sd, ad.GetString()!);
                if (c is not null)
                {
                    XlsxStyleWrite.Apply(wb, c, f);
                }
            }
        }
    }

    private static Cell? FindCell(SheetData sd, string addr)
    {
        // Linear scan with case-insensitive matching, so "b2" finds B2.
        return sd.Elements<Row>().SelectMany(r => r.Elements<Cell>()).FirstOrDefault(c => string.Equals(c.CellReference?.Value, addr, StringComparison.OrdinalIgnoreCase));
    }

    private static Cell BuildCell(string addr, JsonElement v)
    {
        Cell c = new() { CellReference = addr };
        switch (v.ValueKind)
        {
            case JsonValueKind.Number:
                // The raw JSON text, such as 12 or 1.5e3, is stored unchanged with no data type,
                // so the cell reads as a number.
                c.CellValue = new CellValue(v.GetRawText());
                break;
            case JsonValueKind.True:
            case JsonValueKind.False:
                c.DataType = CellValues.Boolean;
                c.CellValue = new CellValue(v.GetBoolean() ? "1" : "0");
                break;
            default:
                // JSON null becomes an empty string, and text starting with '=' becomes a formula
                // with no cached value.
                string s = v.GetString() ?? "";
                if (s.StartsWith('='))
                {
                    // TrimStart removes every leading '=', so "==A1" stores A1.
                    c.CellFormula = new CellFormula(s.TrimStart('='));
                }
                else
                {
                    c.DataType = CellValues.InlineString;
                    // Preserve keeps leading and trailing spaces in the text.
                    c.InlineString = new InlineString(new Text(s) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                }

                break;
        }

        return c;
    }
}
