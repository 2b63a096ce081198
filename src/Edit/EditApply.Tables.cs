using System.Text.Json;
using Dorroza.NorraTo.StyleTemplate;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Edit;

public static partial class EditApply
{
    private static void OverlayCell(
        WordprocessingDocument doc, TableCell cell, JsonElement spec)
    {
        Paragraph para = cell.Elements<Paragraph>().FirstOrDefault()
                         ?? cell.AppendChild(new Paragraph());
        // Only the first paragraph is kept; the overlay always leaves the cell with exactly one
        // paragraph.
        foreach (Paragraph more in cell.Elements<Paragraph>().Skip(1).ToList())
        {
            more.Remove();
        }
        if (spec.ValueKind == JsonValueKind.Object
            && spec.TryGetProperty("runs", out JsonElement runsP)
            && runsP.ValueKind == JsonValueKind.Array)
        {
            // Styled cell content: structured runs, each carrying its own
            // formatting. The template cell's run properties carry over to
            // the runs at the same positions.
            List<RunProperties?> template = CellTemplateRunProperties(para);
            // The template run properties are cloned before the runs are cleared, so they outlive
            // the removal.
            ClearParagraphRuns(para);
            int index = 0;
            foreach (JsonElement run in runsP.EnumerateArray())
            {
                // Spec run i is paired with template entry i.
                AppendRun(doc, para, run, PickRunRpr(template, index));
                index++;
            }
        }
        else
        {
            ReplaceParagraphText(para, CellTextOf(spec));
        }
    }

    // Ensures `cell` holds at least one real content paragraph; otherwise
    // its paragraphs are replaced by a clone of the donor paragraph.
    private static void EnsureCellParagraph(TableCell cell, Paragraph? donor)
    {
        // A cell that already has content, or no donor, is left untouched.
        if (HasCellParagraph(cell) || donor is null)
        {
            return;
        }
        foreach (Paragraph p in cell.Elements<Paragraph>().ToList())
        {
            p.Remove();
        }
        Paragraph clone = (Paragraph)donor.CloneNode(true);
        // The donor may carry section properties; stripping them keeps a section break from being
        // copied into the cell.
        clone.ParagraphProperties?.RemoveAllChildren<SectionProperties>();
        cell.AppendChild(clone);
    }

    // True when the cell holds at least one real content paragraph (one
    // with runs or paragraph properties).
    private static bool HasCellParagraph(TableCell cell) =>
        cell.Elements<Paragraph>().Any(IsRealParagraph);

    // Content paragraphs carry runs or explicit paragraph properties; a
    // bare <w:p/> carries neither.
    private static bool IsRealParagraph(Paragraph para) =>
        para.Elements<Run>().Any()
        || (para.ParagraphProperties?.ChildElements.Any() ?? false);

    private static Paragraph? FirstDonorParagraph(Table table)
    {
        foreach (TableRow row in table.Elements<TableRow>())
        {
            // Header rows are skipped, so the donor comes from a body row. Null means no body row
            // has a content paragraph.
            if (IsHeaderRow(row))
            {
                continue;
            }
            foreach (TableCell cell in row.Elements<TableCell>())
            {
                Paragraph? para = cell.Elements<Paragraph>().FirstOrDefault(IsRealParagraph);
                if (para is not null)
                {
                    return para;
                }
            }
        }
        return null;
    }

    // The prototype paragraph: the style template's named "body"
    // paragraph when present, else the first real paragraph of the body.
    private static Paragraph? BodyDonorParagraph(
        WordprocessingDocument source, StyleCloneContext? styleClone)
    {
        Body? body = source.MainDocumentPart?.Document?.Body;
        if (body is null)
        {
            return null;
        }
        // A slot that is blank, or that does not locate a paragraph, falls through to the first
        // content paragraph of the body.
        if (styleClone?.Spec.Slots.TryGetValue("body", out string? locator) == true
            && !string.IsNullOrWhiteSpace(locator)
            && LocateBlock(body, locator) is Paragraph named)
        {
            return named;
        }
        return body.Elements<Paragraph>().FirstOrDefault(IsRealParagraph);
    }

    // A row is a header row per its <w:tblHeader/> flag.
    private static bool IsHeaderRow(TableRow row)
    {
        TableHeader? header =
            row.TableRowProperties?.GetFirstChild<TableHeader>();
        return header is not null && OpenXmlOnOff.IsOn(header);
    }

    // Clones of the template paragraph's run properties, one per run;
    // when no run carries any, the paragraph-mark run properties stand
    // in as a single entry.
    private static List<RunProperties?> CellTemplateRunProperties(
        Paragraph firstPara)
    {
        // Null entries are kept so positions still line up with the template runs.
        List<RunProperties?> runs = firstPara.Elements<Run>()
            .Select(rn =>
                rn.RunProperties is null
                    ? null
                    : (RunProperties)rn.RunProperties.CloneNode(true))
            .ToList();
        if (runs.Any(rp => rp is not null))
        {
            return runs;
        }
        ParagraphMarkRunProperties? mark =
            firstPara.ParagraphProperties?.ParagraphMarkRunProperties;
        if (mark is null)
        {
            // No run carries properties and there is no mark either, so the list is all nulls, or
            // empty when the paragraph has no runs.
            return runs;
        }
        var props = new RunProperties();
        // The mark's children are copied one by one into a fresh RunProperties, because a
        // ParagraphMarkRunProperties element cannot stand in for one.
        foreach (var child in mark.Elements())
        {
            props.AppendChild(child.CloneNode(true));
        }
        return [props];
    }

    private static string CellTextOf(JsonElement cell)
    {
        if (cell.ValueKind == JsonValueKind.String)
        {
            return cell.GetString() ?? "";
        }
        if (cell.ValueKind == JsonValueKind.Object
            && cell.TryGetProperty("text", out JsonElement t)
            && t.ValueKind == JsonValueKind.String)
        {
            return t.GetString() ?? "";
        }
        // Anything that is neither a string nor an object with a string "text" becomes an empty
        // cell.
        return "";
    }

    // kv:true is shorthand for variant:"kv"; a variant naming
    // grid/kv/plain wins when present.
    private static string ResolveTableVariant(JsonElement tbl)
    {
        // A variant string other than grid, kv or plain is ignored, so it falls back to the kv
        // flag, then to grid.
        if (tbl.TryGetProperty("variant", out JsonElement variant)
            && variant.ValueKind == JsonValueKind.String
            && variant.GetString() is "grid" or "kv" or "plain")
        {
            return variant.GetString()!;
        }
        return tbl.TryGetProperty("kv", out JsonElement kv)
            && BoolOf(kv) ? "kv" : "grid";
    }

    private static Table BuildTable(
        WordprocessingDocument doc, JsonElement tbl, HashSet<string> used)
    {
        // A missing or non-array "rows" leaves the default element, so the table gets no spec rows
        // and a single empty grid column.
        JsonElement rows = tbl.TryGetProperty("rows", out JsonElement r)
            && r.ValueKind == JsonValueKind.Array
                ? r : default;
        var rowSpecs = new List<List<CellSpec>>();
        if (rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
            {
                var specs = new List<CellSpec>();
                // A row that is not an array still adds a row, with no cells; padding later fills
                // it with empty cells up to the grid width.
                if (row.ValueKind == JsonValueKind.Array)
                {
                    foreach (var cell in row.EnumerateArray())
                    {
                        specs.Add(ParseCellSpec(cell));
                    }
                }
                rowSpecs.Add(specs);
            }
        }
        // Span layout: plain strings are 1x1 cells.
        var (layout, gridCols) = LayoutTable(rowSpecs);

        // The variant picks the default table style and its look flags.
        string variant = ResolveTableVariant(tbl);
        bool plain = variant == "plain";
        bool kv = variant == "kv";
        (string styleDefault, bool firstRow, bool firstCol) =
            kv
                ? ("TableKv", false, true)
                : plain ? ("TablePlain", false, false) : ("TableGrid", true, false);
        // A blank or non-string style uses the variant default.
        string styleId = tbl.TryGetProperty("style", out JsonElement st)
            && st.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(st.GetString())
                ? st.GetString()!
                : styleDefault;
        // Optional explicit per-column widths (dx twips), one per grid
        // column; a table carrying them is laid out fixed instead of
        // autofit.
        List<string>? widths = null;
        if (tbl.TryGetProperty("widths", out JsonElement wEl)
            && wEl.ValueKind == JsonValueKind.Array)
        {
            widths = wEl.EnumerateArray()
                .Select(w => w.ValueKind == JsonValueKind.Number
                    ? w.ToString() : "")
                .ToList();
        }
        // Ensure the named style exists in the styles part.
        BuiltinStyles.Ensure(doc, styleId);
        var table = new Table();
        // A pct width is in fiftieths of a percent, so 5000 spans the full text width.
        var props = new TableProperties(
            new TableStyle { Val = styleId },
            new TableWidth
            {
                Width = "5000",
                Type = TableWidthUnitValues.Pct,
            },
            new TableLook
            {
                FirstRow = OnOffValue.FromBoolean(firstRow),
                FirstColumn = OnOffValue.FromBoolean(firstCol),
                NoHorizontalBand = OnOffValue.FromBoolean(true),
                NoVerticalBand = OnOffValue.FromBoolean(true)
            });
        // Optional "borders" override: an object or a string border spec.
        if (tbl.TryGetProperty("borders", out JsonElement borders)
            && borders.ValueKind is JsonValueKind.Object or JsonValueKind.String)
        {
            props.TableBorders =
                BuildBorders<TableBorders>(borders);
        }
        if (widths is not null)
        {
            // Explicit widths are honoured with a fixed layout.
            props.TableLayout = new TableLayout
            {
                Type = TableLayoutValues.Fixed,
            };
        }
        table.AppendChild(props);
        var grid = new TableGrid();
        for (int c = 0; c < gridCols; c++)
        {
            // Entries that were not numbers became "" above, so those columns fall back to the kv
            // split or an auto column. Widths beyond the grid count are ignored.
            if (widths is not null && c < widths.Count
                && !string.IsNullOrWhiteSpace(widths[c]))
            {
                grid.Append(new GridColumn
                {
                    Width = DxTwips(widths[c])
                });
            }
            else if (kv && gridCols >= 2)
            {
                // A kv table's key column gets a fixed width; the other
                // columns share the rest.
                grid.Append(new GridColumn
                {
                    Width = c == 0
                        ? KvKeyColTwips.ToString()
                        : ((BodyWidthTwips - KvKeyColTwips) / (gridCols - 1)).ToString()
                });
            }
            else
            {
                grid.Append(new GridColumn());
            }
        }
        table.AppendChild(grid);
        foreach (var all in layout)
        {
            var row = new TableRow();
            int covered = 0;
            foreach (var (spec, cs, vMerge) in all)
            {
                row.AppendChild(CellOf(spec, cs, vMerge, used));
                covered += cs;
            }
            // Rows shorter than the widest row are padded so every row covers all grid columns.
            while (covered < gridCols)
            {
                // Short rows are padded with empty cells up to the grid.
                row.AppendChild(CellOf(null, 1, "none", used));
                covered += 1;
            }
            table.AppendChild(row);
        }
        return table;
    }

    // A cell paragraph: a string, or an object with "text", "runs"
    // and "align".
    private static CellPara ParseCellPara(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.String)
        {
            return new CellPara(e.GetString() ?? "", null, null);
        }
        // Any other kind that is not an object, such as a number or null, is an empty paragraph.
        if (e.ValueKind != JsonValueKind.Object)
        {
            return new CellPara("", null, null);
        }
        string? text = e.TryGetProperty("text", out JsonElement t)
            && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        JsonElement? runs = e.TryGetProperty("runs", out JsonElement rs)
            && rs.ValueKind == JsonValueKind.Array ? rs : null;
        string? align = e.TryGetProperty("align", out JsonElement a)
            && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
        return new CellPara(text, runs, align);
    }

    // A cell: a string (one 1x1 paragraph) or an object with colspan,
    // rowspan, paras/runs/text, shading, align and valign.
    private static CellSpec ParseCellSpec(JsonElement c)
    {
        string? StringProp(string name) =>
            c.TryGetProperty(name, out JsonElement v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        if (c.ValueKind == JsonValueKind.String)
        {
            return new CellSpec(
                new List<CellPara> { new CellPara(c.GetString() ?? "", null, null) },
                1, 1, null, null, null);
        }
        if (c.ValueKind == JsonValueKind.Object)
        {
            // A missing, non-integer, zero or negative span becomes 1.
            int cs = c.TryGetProperty("colspan", out JsonElement csEl)
                && csEl.TryGetInt32(out int csVal) && csVal > 0 ? csVal : 1;
            int rs = c.TryGetProperty("rowspan", out JsonElement rsEl)
                && rsEl.TryGetInt32(out int rsVal) && rsVal > 0 ? rsVal : 1;
            var paras = new List<CellPara>();
            // Priority is paras, then runs, then text. An empty "paras" array still yields one
            // empty paragraph, through the check below.
            if (c.TryGetProperty("paras", out JsonElement parasEl)
                && parasEl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement p in parasEl.EnumerateArray())
                {
                    paras.Add(ParseCellPara(p));
                }
            }
            else if (c.TryGetProperty("runs", out JsonElement runsEl)
                && runsEl.ValueKind == JsonValueKind.Array)
            {
                paras.Add(new CellPara(null, runsEl, null));
            }
            else
            {
                paras.Add(new CellPara(StringProp("text") ?? "", null, null));
            }
            if (paras.Count == 0)
            {
                paras.Add(new CellPara("", null, null));
            }
            return new CellSpec(paras, cs, rs,
                StringProp("shading"), StringProp("align"), StringProp("valign"));
        }
        // Any other JSON kind, such as a number or null, becomes an empty 1x1 cell.
        return new CellSpec(
            new List<CellPara> { new CellPara("", null, null) },
            1, 1, null, null, null);
    }

    // Lays the cell specs out on the grid: each row lists its cells with
    // their column span and vertical merge state ("restart", "continue"
    // or "none"); cells covered by a row span above become "continue"
    // cells. Returns the rows and the grid's column count (at least 1).
    private static (List<List<(CellSpec? Spec, int ColSpan, string VMerge)>> Rows, int GridCols)
        LayoutTable(List<List<CellSpec>> rowSpecs)
    {
        var rows = new List<List<(CellSpec? Spec, int ColSpan, string VMerge)>>();
        // Open row spans by start column: rows still to cover, span width.
        var open = new Dictionary<int, (int Left, int ColSpan)>();
        int gridCols = 0;
        foreach (List<CellSpec> specs in rowSpecs)
        {
            var cells = new List<(CellSpec? Spec, int ColSpan, string VMerge)>();
            int col = 0;
            int next = 0;
            // The loop keeps going after this row's specs run out while a span from above is open
            // at or right of the current column, so trailing covered cells still get their
            // "continue" cell. For example, rows [[A rowspan 2, B], [C]] give row 1 as continue at
            // column 0, then C at column 1.
            while (next < specs.Count || open.Keys.Any(start => start >= col))
            {
                // Spans are keyed by start column. A spec cell is only placed where no span is
                // open, so a row's cells flow around the covered columns.
                if (open.TryGetValue(col, out var span) && span.Left > 0)
                {
                    cells.Add((null, span.ColSpan, "continue"));
                    span.Left--;
                    if (span.Left == 0)
                    {
                        open.Remove(col);
                    }
                    else
                    {
                        open[col] = span;
                    }
                    // A continue cell takes the full width of the span above it, so the grid
                    // columns stay aligned under the merged cell.
                    col += span.ColSpan;
                }
                else
                {
                    if (next >= specs.Count)
                    {
                        // No specs are left but a span is open further right: the columns up to
                        // it get empty cells.
                        cells.Add((null, 1, "none"));
                        col += 1;
                        continue;
                    }
                    CellSpec spec = specs[next++];
                    cells.Add((spec, spec.ColSpan, spec.RowSpan > 1 ? "restart" : "none"));
                    if (spec.RowSpan > 1)
                    {
                        // The number of rows still to cover excludes this row. For example,
                        // rowspan 3 leaves 2 continue cells.
                        open[col] = (spec.RowSpan - 1, spec.ColSpan);
                    }
                    col += spec.ColSpan;
                }
            }
            rows.Add(cells);
            gridCols = Math.Max(gridCols, col);
        }
        // A table whose rows are all empty still gets one grid column.
        return (rows, Math.Max(gridCols, 1));
    }

    // Builds a run from an object {"text":...} plus run-property keys,
    // over a clone of the base character properties.
    private static Run BuildRun(JsonElement r, RunProperties? baseRpr = null,
        bool hyperlink = false)
    {
        RunProperties props = baseRpr is not null
            ? (RunProperties)baseRpr.CloneNode(true)
            : new RunProperties();
        if (hyperlink)
        {
            // Hyperlink-styled text run
            props.RunStyle = new RunStyle { Val = "Hyperlink" };
        }
        if (r.ValueKind == JsonValueKind.Object)
        {
            ApplyRunProps(props, r);
        }
        string text = r.TryGetProperty("text", out JsonElement txt)
            && txt.ValueKind == JsonValueKind.String ? txt.GetString() ?? "" : "";
        // Empty properties are dropped, so the run carries no bare rPr.
        return TextRun(text, props.HasChildren ? props : null);
    }

    private static Run TextRun(string text, RunProperties? rPr)
    {
        var run = new Run();
        if (rPr is not null)
        {
            run.AppendChild(rPr);
        }
        // Preserve keeps leading and trailing spaces in the text.
        run.AppendChild(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        return run;
    }
}
