/*
 * Applies a JSON-described format to one cell by adding new stylesheet records instead of editing
 * records that other cells may share. Apply reads the font, fill, number format and border ids
 * from the cell's current cell format. For each group of keys present in the JSON, it appends a
 * modified clone or a new record and takes that record's position as the new id. It then appends a
 * fresh cell format pointing at those ids and points the cell at it. EnsureStylesheet runs first
 * so the lists exist. Every call appends at least one cell format, and each list's Count is
 * recomputed after each append.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Dorroza.NorraTo.Xlsx;

/// <summary>
/// Applies font/fill/border/numfmt/alignment to a cell by cloning/extending the stylesheet.
/// </summary>
public static class XlsxStyleWrite
{
    public static void Apply(WorkbookPart wb, Cell cell, JsonElement fmt)
    {
        var ss = EnsureStylesheet(wb);
        uint fontId = 0, fillId = 0, numFmt = 0, borderId = 0;
        // A missing style index counts as format 0.
        uint idx = cell.StyleIndex?.Value ?? 0;
        // An index past the end falls back to the first format, or to an empty one. For example,
        // style index 7 with three formats uses format 0.
        CellFormat? baseXf = ss.CellFormats!.Elements<CellFormat>().ElementAtOrDefault((int)idx)
            ?? ss.CellFormats!.Elements<CellFormat>().FirstOrDefault() ?? new CellFormat();
        fontId = baseXf.FontId?.Value ?? 0;
        fillId = baseXf.FillId?.Value ?? 0;
        numFmt = baseXf.NumberFormatId?.Value ?? 0;
        borderId = baseXf.BorderId?.Value ?? 0;

        if (HasAny(fmt, "bold", "italic", "underline", "size", "font", "color"))
        {
            // Cloning keeps the font properties the JSON does not mention. A font id with no
            // matching font starts from an empty font.
            var f = (Font?)ss.Fonts!.Elements<Font>().ElementAtOrDefault((int)fontId)?.CloneNode(true) ?? new Font();
            if (Bool(fmt, "bold")) f.Bold = new Bold();
            else if (Has(fmt, "bold")) f.Bold = null; // false
            if (Bool(fmt, "italic")) f.Italic = new Italic();
            else if (Has(fmt, "italic")) f.Italic = null; // false
            if (Bool(fmt, "underline")) f.Underline = new Underline();
            else if (Has(fmt, "underline")) f.Underline = null; // false
            // For example, "12pt" gives 12, and unparsable text gives 11.
            if (Str(fmt, "size") is { } sz) f.FontSize = new FontSize { Val = Pt(sz) };
            if (Str(fmt, "font") is { } faceName) f.FontName = new FontName { Val = faceName };
            if (Str(fmt, "color") is { } col) f.Color = new Color { Rgb = HexRgb(col) };
            ss.Fonts!.Append(f); ss.Fonts.Count = (uint)ss.Fonts.Elements<Font>().Count();
            // The new font is last, so with two fonts before the append its id is 2.
            fontId = (uint)(ss.Fonts.Elements<Font>().Count() - 1);
        }
        if (Str(fmt, "shading") is { } sh)
        {
            // Fill 0 is the None pattern fill that EnsureStylesheet places first.
            if (sh is "none" or "" or "clear") fillId = 0;
            else
            {
                ss.Fills!.Append(new Fill(new PatternFill
                {
                    PatternType = PatternValues.Solid,
                    ForegroundColor = new ForegroundColor { Rgb = HexRgb(sh) },
                    BackgroundColor = new BackgroundColor { Indexed = 64 },
                }));
                ss.Fills.Count = (uint)ss.Fills.Elements<Fill>().Count();
                fillId = (uint)(ss.Fills.Elements<Fill>().Count() - 1);
            }
        }
        if (Str(fmt, "numFmt") is { } nf)
        {
            // When no NumberingFormats element exists, one is inserted as the stylesheet's first
            // child and stored in the property.
            var nfs = ss.NumberingFormats ??= ss.InsertAt(new NumberingFormats(), 0);
            // Ids start above 163. With no custom formats the id is 164. With existing ids 164 and
            // 170 it is 171.
            uint id = System.Math.Max(163u, nfs.Elements<NumberingFormat>().Select(n => n.NumberFormatId?.Value ?? 0u).DefaultIfEmpty(163u)
                .Max()) + 1;
            nfs.Append(new NumberingFormat { NumberFormatId = id, FormatCode = nf });
            nfs.Count = (uint)nfs.Elements<NumberingFormat>().Count();
            numFmt = id;
        }
        // The border is built from the cell's current border, so sides the JSON leaves out are
        // kept.
        if (Has(fmt, "border")) borderId = BuildBorder(ss, borderId, fmt.GetProperty("border"));

        Alignment? align = null;
        if (HasAny(fmt, "align", "valign", "wrap"))
        {
            align = (Alignment?)baseXf.Alignment?.CloneNode(true) ?? new Alignment();
            // Only the first letter is lower-cased, so "Center" becomes "center" and
            // "centerContinuous" keeps its inner capital.
            if (Str(fmt, "align") is { } h) align.Horizontal = new EnumValue<HorizontalAlignmentValues>(new HorizontalAlignmentValues(char.ToLowerInvariant(h[0]) + h[1..]));
            if (Str(fmt, "valign") is { } v) align.Vertical = new EnumValue<VerticalAlignmentValues>(new VerticalAlignmentValues(v.ToLowerInvariant()));
            // A wrap key that is present but not true turns wrapping off.
            if (Has(fmt, "wrap")) align.WrapText = Bool(fmt, "wrap");
        }

        // ApplyFont is always set. The other flags are set only when their id is nonzero.
        var xf = new CellFormat
        {
            FontId = fontId, FillId = fillId, BorderId = borderId, NumberFormatId = numFmt,
            ApplyFont = true, ApplyFill = fillId != 0, ApplyBorder = borderId != 0, ApplyNumberFormat = numFmt != 0,
        };
        if (align != null) { xf.Alignment = align; xf.ApplyAlignment = true; }
        ss.CellFormats!.Append(xf); ss.CellFormats.Count = (uint)ss.CellFormats.Elements<CellFormat>().Count();
        // The cell points at the format just appended, the last one in the list.
        cell.StyleIndex = (uint)(ss.CellFormats.Elements<CellFormat>().Count() - 1);
    }

    private static Stylesheet EnsureStylesheet(WorkbookPart wb)
    {
        // Creates the styles part and stylesheet when absent, then adds any missing list with
        // default entries.
        var sp = wb.WorkbookStylesPart ?? wb.AddNewPart<WorkbookStylesPart>();
        var ss = sp.Stylesheet ?? (sp.Stylesheet = new Stylesheet());
        if (ss.Fonts == null) ss.Fonts = ss.AppendChild(new Fonts(new Font()) { Count = 1 });
        if (ss.Fills == null)
        {
            // The two default fills are None and Gray125, so fill ids from Apply start at 2. Fills
            // go after fonts, and borders after fills.
            ss.Fills = ss.InsertAfter(new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 })) { Count = 2 }, ss.Fonts);
        }
        if (ss.Borders == null) ss.Borders = ss.InsertAfter(new Borders(new Border()) { Count = 1 }, ss.Fills);
        if (ss.CellFormats == null) ss.CellFormats = ss.AppendChild(new CellFormats(new CellFormat()) { Count = 1 });
        return ss;
    }

    private static uint BuildBorder(Stylesheet ss, uint baseId, JsonElement bv)
    {
        // These values map to border 0, the empty default border.
        if (bv.ValueKind == JsonValueKind.String && bv.GetString() is "none" or "" or "clear")
            return 0;
        var b = (Border?)ss.Borders!.Elements<Border>().ElementAtOrDefault((int)baseId)?.CloneNode(true) ?? new Border();
        // All four sides are made to exist so SetSide and ApplySide always get a non-null element.
        b.LeftBorder ??= new LeftBorder(); b.RightBorder ??= new RightBorder();
        b.TopBorder ??= new TopBorder(); b.BottomBorder ??= new BottomBorder();
        // A string applies one style and color to all four sides. An object changes only the sides
        // it names.
        if (bv.ValueKind == JsonValueKind.String)
        {
            var (st, col) = ParseSide(bv.GetString()!);
            SetSide(b.LeftBorder, st, col); SetSide(b.RightBorder, st, col);
            SetSide(b.TopBorder, st, col); SetSide(b.BottomBorder, st, col);
        }
        else if (bv.ValueKind == JsonValueKind.Object)
        {
            ApplySide(bv, "top", b.TopBorder);
            ApplySide(bv, "bottom", b.BottomBorder);
            ApplySide(bv, "left", b.LeftBorder);
            ApplySide(bv, "right", b.RightBorder);
        }
        ss.Borders.Append(b); ss.Borders.Count = (uint)ss.Borders.Elements<Border>().Count();
        return (uint)(ss.Borders.Elements<Border>().Count() - 1);
    }

    private static void ApplySide(JsonElement obj, string key, BorderPropertiesType side)
    {
        // Side values that are not strings are ignored, and the cloned side is left as is.
        if (obj.TryGetProperty(key, out var sv) && sv.ValueKind == JsonValueKind.String)
        {
            var (st, col) = ParseSide(sv.GetString()!);
            SetSide(side, st, col);
        }
    }

    private static void SetSide(BorderPropertiesType side, string style, string? color)
    {
        // No style clears the color as well.
        if (style is null or "" or "none") { side.Style = BorderStyleValues.None; side.Color = null; return; }
        side.Style = new BorderStyleValues(style);
        // Without a color, any color cloned from the base border stays.
        if (color != null) side.Color = new Color { Rgb = HexRgb(color) };
    }

    private static (string, string?) ParseSide(string s)
    {
        var p = (s ?? "").Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        // "medium #FF0000" gives ("medium", "#FF0000"), "MediumDashed" gives "mediumDashed". Input
        // with no words gives ("thin", null). Any words after the second are ignored.
        return (p.Length > 0 ? char.ToLowerInvariant(p[0][0]) + p[0][1..] : "thin", p.Length > 1 ? p[1] : null);
    }

    private static bool Has(JsonElement o, string k) => o.TryGetProperty(k, out _);
    private static bool HasAny(JsonElement o, params string[] ks) => ks.Any(k => o.TryGetProperty(k, out _));
    /// <summary>
    /// Only JSON true or the string "true" count as true.
    /// </summary>
    private static bool Bool(JsonElement o, string k) => o.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString() == "true"));
    private static string? Str(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static double Pt(string s) => double.TryParse(s.Replace("pt", "", System.StringComparison.OrdinalIgnoreCase).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 11;
    /// <summary>
    /// A six-digit color gets an opaque alpha prefix, so "#FF0000" becomes "FFFF0000". Other
    /// lengths only lose the leading '#'.
    /// </summary>
    private static string HexRgb(string c) { c = c.TrimStart('#'); return c.Length == 6 ? "FF" + c : c; }
}
