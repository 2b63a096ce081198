/*
 * Reads a Word package's style part and the body's final section properties and turns them into
 * nested string-keyed dictionaries, with lengths written as unit-tagged strings such as "12pt".
 * Extract passes every style with an id through OneStyle, which hands run, paragraph and table
 * formatting to RunOf, ParagraphOf and TableOf. Document defaults reuse RunOf and ParagraphOf, and
 * PageOf reads page geometry. Put drops null values and empty groups are left out, so missing
 * properties produce no key at all. Nothing is shared between calls, since every method is static
 * and builds fresh dictionaries.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;

namespace Dorroza.NorraTo.StyleTemplate;

/// <summary>Style templates: extract a Word file's split-out style definitions.</summary>
public static class StyleExtract
{
    /// <summary>
    /// The result always has the keys "docDefaults", "page" and "styles". The first two may hold
    /// null, and "styles" is an empty list when the package has no style part.
    /// </summary>
    public static Dictionary<string, object> Extract(WordprocessingDocument doc)
    {
        // The null-conditional chain means a document without a main part or style part yields no
        // styles instead of throwing.
        var styles = doc.MainDocumentPart?.StyleDefinitionsPart?.Styles;
        var list = new List<Dictionary<string, object?>>();
        if (styles != null)
            foreach (var s in styles.Elements<Style>())
            {
                var id = s.StyleId?.Value;
                // Styles whose id is missing or empty are skipped entirely.
                if (!string.IsNullOrEmpty(id)) list.Add(OneStyle(s));
            }
        return new Dictionary<string, object>
        {
            ["docDefaults"] = DocDefaultsOf(styles)!,
            ["page"] = PageOf(doc)!,
            ["styles"] = list,
        };
    }

    private static Dictionary<string, object?> OneStyle(Style s)
    {
        // These three keys are always written, even when their values are null; every later key
        // appears only when present in the XML.
        var d = new Dictionary<string, object?>
        {
            ["id"] = s.StyleId?.Value,
            ["name"] = s.StyleName?.Val?.Value,
            ["type"] = s.Type?.InnerText,
        };
        var based = s.BasedOn?.Val?.Value;
        if (based != null) d["basedOn"] = based;
        // Only a true default flag is recorded, so false and absent look the same in the output.
        if (s.Default?.Value == true) d["default"] = true;
        var run = RunOf(s.StyleRunProperties);
        if (run != null && run.Count > 0) d["run"] = run;
        var para = ParagraphOf(s.StyleParagraphProperties);
        if (para != null && para.Count > 0) d["paragraph"] = para;
        var tbl = TableOf(s);
        if (tbl != null && tbl.Count > 0) d["table"] = tbl;
        return d;
    }

    // ===================================================================
    // RunStyle — the character/run formatting of a <w:rPr>
    // ===================================================================

    private static Dictionary<string, object?> RunOf(OpenXmlElement? rPr)
    {
        var d = new Dictionary<string, object?>();
        if (rPr == null) return d;

        // Each of the four script slots is kept only if set, and the "font" group is added only
        // when at least one slot exists.
        var fonts = rPr.GetFirstChild<RunFonts>();
        if (fonts != null)
        {
            var f = new Dictionary<string, object?>();
            Put(f, "ascii", fonts.Ascii?.Value);
            Put(f, "eastAsia", fonts.EastAsia?.Value);
            Put(f, "hAnsi", fonts.HighAnsi?.Value);
            Put(f, "cs", fonts.ComplexScript?.Value);
            if (f.Count > 0) d["font"] = f;
        }

        // Font size is stored in half-points, so a value of "24" becomes "12pt".
        if (rPr.GetFirstChild<FontSize>()?.Val?.Value is { } sz) Put(d, "size", HalfPtToPt(sz));

        // A toggle written without a val means on, so it records true; an explicit val keeps its
        // value, so an explicit off is recorded as false rather than dropped.
        if (rPr.GetFirstChild<Bold>() is { } bold) d["bold"] = bold.Val?.Value ?? true;
        if (rPr.GetFirstChild<Italic>() is { } italic) d["italic"] = italic.Val?.Value ?? true;
        if (rPr.GetFirstChild<Strike>() is { } strike) d["strike"] = strike.Val?.Value ?? true;
        // Underline and the other enum-valued properties are written as their XML text, for
        // example "single".
        if (rPr.GetFirstChild<Underline>()?.Val is { } u) d["underline"] = u.InnerText;

        // Run color is copied as written, and unlike border and shading colors, "auto" is not
        // filtered out here.
        if (rPr.GetFirstChild<Color>()?.Val?.Value is { } color) d["color"] = color;
        if (rPr.GetFirstChild<Highlight>()?.Val is { } hl) d["highlight"] = hl.InnerText;
        if (rPr.GetFirstChild<Caps>() is { } caps) d["caps"] = caps.Val?.Value ?? true;
        if (rPr.GetFirstChild<VerticalTextAlignment>()?.Val is { } va) d["vertAlign"] = va.InnerText;
        return d;
    }

    // ===================================================================
    // ParagraphStyle — the formatting of a <w:pPr>
    // ===================================================================

    private static Dictionary<string, object?> ParagraphOf(OpenXmlElement? pPr)
    {
        var d = new Dictionary<string, object?>();
        if (pPr == null) return d;

        if (pPr.GetFirstChild<Justification>()?.Val is { } align) d["align"] = align.InnerText;

        if (pPr.GetFirstChild<SpacingBetweenLines>() is { } sp)
        {
            // Before and after spacing are in twips (twentieths of a point), so "240" becomes
            // "12pt".
            Put(d, "spaceBefore", TwipsToPt(sp.Before?.Value));
            Put(d, "spaceAfter", TwipsToPt(sp.After?.Value));
            // The line value is read only together with its rule, because its unit depends on the
            // rule; see LineSpacing.
            if (sp.Line?.Value is { } line) Put(d, "lineSpacing", LineSpacing(line, sp.LineRule?.Value));
        }

        if (pPr.GetFirstChild<Indentation>() is { } ind)
        {
            Put(d, "indentLeft", TwipsToPt(ind.Left?.Value));
            Put(d, "indentRight", TwipsToPt(ind.Right?.Value));
            Put(d, "firstLineIndent", TwipsToPt(ind.FirstLine?.Value));
            Put(d, "hangingIndent", TwipsToPt(ind.Hanging?.Value));
        }

        int? outline = pPr.GetFirstChild<OutlineLevel>()?.Val?.Value;
        // Outline levels 0 to 8 are stored one-based, so level 0 becomes 1, and any other value,
        // such as 9, is dropped.
        if (outline is >= 0 and <= 8) d["outlineLevel"] = outline.Value + 1;

        // These three flags are written only when on, so an element with val="0" leaves no key.
        if (IsOn(pPr.GetFirstChild<KeepNext>())) d["keepNext"] = true;
        if (IsOn(pPr.GetFirstChild<KeepLines>())) d["keepLines"] = true;
        if (IsOn(pPr.GetFirstChild<PageBreakBefore>())) d["pageBreakBefore"] = true;

        if (pPr.GetFirstChild<ParagraphBorders>() is { } pb)
        {
            var borders = ParaBorders(pb);
            if (borders.Count > 0) d["borders"] = borders;
        }

        if (pPr.GetFirstChild<Tabs>() is { } tabs)
        {
            var list = TabList(tabs);
            if (list.Count > 0) d["tabs"] = list;
        }

        // Numbering is recorded only when a numId child exists; a missing ilvl counts as level 0
        // and is stored one-based, so it becomes 1.
        if (pPr.GetFirstChild<NumberingProperties>() is { } numPr && numPr.NumberingId != null)
        {
            int? ilvl = numPr.NumberingLevelReference?.Val?.Value;
            d["numbering"] = new Dictionary<string, object?> { ["numId"] = numPr.NumberingId.Val?.Value, ["level"] = (ilvl ?? 0) + 1 };
        }
        return d;
    }

    // ===================================================================
    // TableStyle — table formatting and conditional overrides of a style
    // ===================================================================

    private static Dictionary<string, object?> TableOf(Style s)
    {
        var d = new Dictionary<string, object?>();
        var tblPr = s.StyleTableProperties;
        if (tblPr != null)
        {
            var borders = TableBordersOf(tblPr.TableBorders);
            if (borders.Count > 0) d["borders"] = borders;
            var shading = tblPr.Shading?.Fill?.Value;
            // Shading is kept only when its fill is a real color rather than "auto".
            if (shading != null && !IsAuto(shading)) d["shading"] = shading;
        }

        var cond = new List<Dictionary<string, object?>>();
        // Each conditional block, such as a first-row override, gives one entry whose "on" key
        // holds its condition type.
        foreach (var cfp in s.Elements<TableStyleProperties>())
        {
            var c = new Dictionary<string, object?> { ["on"] = cfp.Type?.InnerText };
            if (cfp.GetFirstChild<RunPropertiesBaseStyle>() is { } bp)
                foreach (var kv in RunOf(bp)) c[kv.Key] = kv.Value;
            var fill = cfp.GetFirstChild<TableStyleConditionalFormattingTableCellProperties>()
                        ?.GetFirstChild<Shading>()?.Fill?.Value;
            if (fill != null && !IsAuto(fill)) c["shading"] = fill;
            // A count above one means something besides "on" was found, so a block with no usable
            // formatting is discarded.
            if (c.Count > 1) cond.Add(c);
        }
        if (cond.Count > 0) d["conditional"] = cond;
        return d;
    }

    /// <summary>
    /// The run and paragraph defaults go into one flat dictionary; RunOf and ParagraphOf never
    /// write the same key, so merging loses nothing. Returns null when neither yields any key.
    /// </summary>
    private static Dictionary<string, object?>? DocDefaultsOf(Styles? styles)
    {
        var d = new Dictionary<string, object?>();
        var rpr = styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle;
        if (rpr != null) foreach (var kv in RunOf(rpr)) d[kv.Key] = kv.Value;
        var ppr = styles?.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle;
        if (ppr != null) foreach (var kv in ParagraphOf(ppr)) d[kv.Key] = kv.Value;
        return d.Count > 0 ? d : null;
    }

    // ===================================================================
    // PageLayout — the final section's geometry
    // ===================================================================

    private static Dictionary<string, object?>? PageOf(WordprocessingDocument doc)
    {
        var body = doc.MainDocumentPart?.Document?.Body;
        // Only direct children of the body are searched, so the last one found describes the
        // document's final section; section properties inside paragraphs are not read.
        var sectPr = body?.Elements<SectionProperties>().LastOrDefault();
        if (sectPr == null) return null;
        var d = new Dictionary<string, object?>();

        if (sectPr.GetFirstChild<PageSize>() is { } size)
        {
            // A missing width or height becomes null here, TwipsToPt returns null for it, and Put
            // then omits the key.
            Put(d, "width", TwipsToPt(size.Width?.Value.ToString()));
            Put(d, "height", TwipsToPt(size.Height?.Value.ToString()));
            if (size.Orient?.Value is { } o) d["orientation"] = o.ToString()!;
        }

        if (sectPr.GetFirstChild<PageMargin>() is { } m)
        {
            var margin = new Dictionary<string, object?>();
            // Margins are in twips, so 1440 becomes "72pt"; signed values such as a negative top
            // margin stay negative.
            Put(margin, "top", TwipsToPt(m.Top?.Value.ToString()));
            Put(margin, "bottom", TwipsToPt(m.Bottom?.Value.ToString()));
            Put(margin, "left", TwipsToPt(m.Left?.Value.ToString()));
            Put(margin, "right", TwipsToPt(m.Right?.Value.ToString()));
            Put(margin, "header", TwipsToPt(m.Header?.Value.ToString()));
            Put(margin, "footer", TwipsToPt(m.Footer?.Value.ToString()));
            Put(margin, "gutter", TwipsToPt(m.Gutter?.Value.ToString()));
            if (margin.Count > 0) d["margin"] = margin;
        }

        return d.Count > 0 ? d : null;
    }

    // ===================================================================
    // shared human-unit converters (unit-tagged strings)
    // ===================================================================

    /// <summary>paragraph border group → key→border object; absent sides omitted.</summary>
    private static Dictionary<string, object?> ParaBorders(ParagraphBorders pb)
    {
        var d = new Dictionary<string, object?>();
        PutBorder(d, "top", pb.TopBorder);
        PutBorder(d, "bottom", pb.BottomBorder);
        PutBorder(d, "left", pb.LeftBorder);
        PutBorder(d, "right", pb.RightBorder);
        return d;
    }

    /// <summary>table border group (incl. native insideH/insideV) → key→border object.</summary>
    private static Dictionary<string, object?> TableBordersOf(TableBorders? tb)
    {
        var d = new Dictionary<string, object?>();
        if (tb == null) return d;
        PutBorder(d, "top", tb.TopBorder);
        PutBorder(d, "bottom", tb.BottomBorder);
        PutBorder(d, "left", tb.LeftBorder);
        PutBorder(d, "right", tb.RightBorder);
        PutBorder(d, "insideH", tb.InsideHorizontalBorder);
        PutBorder(d, "insideV", tb.InsideVerticalBorder);
        return d;
    }

    private static void PutBorder(Dictionary<string, object?> m, string key, BorderType? b)
    {
        // A border without a style value is ignored, so no entry is made for that side.
        if (b?.Val == null) return;
        var o = new Dictionary<string, object?> { ["style"] = b.Val.InnerText };
        // Border width is given in eighths of a point, so a size of 4 becomes "0.5pt".
        if (b.Size?.Value is { } size) o["size"] = FormattableString.Invariant($"{size / 8.0:0.##}pt");   // 1/8 pt
        if (b.Color?.Value is { } color && !IsAuto(color)) o["color"] = color;
        // Border spacing is already in points and is recorded only when greater than zero.
        if (b.Space?.Value is { } sp && sp > 0) o["space"] = $"{sp}pt";
        m[key] = o;
    }

    private static List<Dictionary<string, object?>> TabList(Tabs tabs)
    {
        var list = new List<Dictionary<string, object?>>();
        foreach (var t in tabs.Elements<TabStop>())
        {
            var d = new Dictionary<string, object?>();
            if (t.Val is { } v) d["align"] = v.InnerText;
            if (t.Leader is { } l) d["leader"] = l.InnerText;
            // A tab stop is dropped only when it has no alignment, no leader and no position.
            Put(d, "position", TwipsToPt(t.Position?.Value.ToString()));
            if (d.Count > 0) list.Add(d);
        }
        return list;
    }

    /// <summary>
    /// Null or unparseable input returns null, so callers using Put leave the key out. Output is
    /// rounded to two decimals, so 283 twips gives "14.15pt".
    /// </summary>
    private static string? TwipsToPt(string? twips) =>
        double.TryParse(twips, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var t) ? FormattableString.Invariant($"{t / 20.0:0.##}pt") : null;

    /// <summary>
    /// Unlike TwipsToPt, an unparseable value is returned unchanged rather than dropped.
    /// </summary>
    private static string HalfPtToPt(string halfPt) =>
        double.TryParse(halfPt, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hp) ? FormattableString.Invariant($"{hp / 2.0:0.##}pt") : halfPt;

    /// <summary>w:line + rule → lineSpacing (exact/atLeast → pt; auto → multiple).</summary>
    private static string LineSpacing(string line, LineSpacingRuleValues? rule)
    {
        // Exact and at-least rules give twips, so 360 becomes "18pt"; any other rule, including
        // none, is read as 240ths of a line, so 360 becomes the unitless multiple "1.5".
        // Unparseable input is returned unchanged.
        if (!double.TryParse(line, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var l)) return line;
        return (rule == LineSpacingRuleValues.Exact || rule == LineSpacingRuleValues.AtLeast)
            ? FormattableString.Invariant($"{l / 20.0:0.##}pt")
            : FormattableString.Invariant($"{l / 240.0:0.##}");
    }

    /// <summary>toggle element: present (Word writes val="0" to turn off).</summary>
    private static bool IsOn(OnOffType? e) => e != null && (e.Val?.Value ?? true);

    /// <summary>
    /// The comparison ignores case, so "AUTO" and "Auto" also count as auto.
    /// </summary>
    private static bool IsAuto(string v) => string.Equals(v, "auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null values are skipped and any other value overwrites an existing key.
    /// </summary>
    private static void Put(Dictionary<string, object?> m, string key, object? value)
    {
        if (value != null) m[key] = value;
    }
}
