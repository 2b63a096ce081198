/*
 * Turns the parts of an OpenXML word-processing package into DocNode trees that carry a path, text
 * and a formatting dictionary: body paragraphs and tables, style definitions, document defaults,
 * theme, numbering, headers, footers, notes and sections. Paragraph and Table are the recursive
 * entry points. Paragraph walks inline content through BuildInline and RunNode, and Table lays out
 * rows and cells from TableMergeGrid and calls Paragraph and Table again for cell content. Table
 * and cell formatting is built in layers (style chain, table defaults, conditional style blocks,
 * direct properties), and each write goes through Set so a parallel provenance map keeps the
 * source of the value that wins. StyleResolver supplies resolved run and paragraph formatting,
 * style chains, numbering text and note text. The class holds no state of its own.
 */
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.Model;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Read;

/// <summary>Assembles the model node tree: every element becomes a node with a stable path, the full
/// list-item context and effective formatting, so the model is a complete, round-trip-able description of
/// the document (the 不丢信息 guarantee).</summary>
public static class NodeBuilders
{
    /// <summary>
    /// Builds one paragraph node. With annotated set, children are the full inline walk from
    /// BuildInline and Format holds resolved formatting with provenance plus any numbering
    /// description. Without it, only pictures become children and only ordered numbering is
    /// reported. Revision descriptions are added in both modes.
    /// </summary>
    public static DocNode Paragraph(Paragraph para, string path, StyleResolver resolver,
        bool annotated, bool withRevision = false)
    {
        string? styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        var node = new DocNode
        {
            Path = path,
            ParaId = para.ParagraphId?.Value,
            Type = "paragraph",
            Text = withRevision ? RevisionOps.MarkedText(para) : RevisionOps.AcceptedText(para),
            Style = styleId,
        };
        // Collected before the branch but used only by the plain branch, which numbers the
        // pictures drawing[1], drawing[2] and so on in document order.
        var drawings = para.Descendants<Drawing>().ToList();
        if (annotated)
        {
            // In annotated mode pictures are emitted by RunNode at their run position with an r[n]
            // path, not as drawing[n].
            node.Children = BuildInline(para, path, resolver);
            Dictionary<string, object?> fmt = WithProvenance(resolver.ResolveParagraph(para));
            // A non-null description means the paragraph takes part in a list. The resolver's
            // current number is appended when it can compute one, and the bare description is kept
            // otherwise.
            string? listing = resolver.ParagraphNumberingDesc(para.ParagraphProperties?.NumberingProperties, styleId);
            if (listing != null)
            {
                string? number = resolver.CurrentNumber(para);
                fmt["numbering"] = number != null ? $"{listing} 当前编号={number}" : listing;
            }
            // Format stays null when nothing resolved, so a node with no formatting carries no
            // empty dictionary.
            if (fmt.Count > 0) node.Format = fmt;
        }
        else
        {
            if (drawings.Count > 0)
                node.Children = drawings.Select((d, i) => Image(d, $"{path}/drawing[{i + 1}]")).ToList();
            // Only ordered lists are reported here; a bulleted paragraph gets no numbering entry
            // in plain mode.
            if (resolver.ParagraphNumberingIsOrdered(para.ParagraphProperties?.NumberingProperties, styleId))
            {
                string? number = resolver.CurrentNumber(para);
                node.Format = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["numbering"] = number != null ? $"自动编号 当前={number}" : "自动编号",
                };
            }
        }
        string? revisions = RevisionOps.Describe(para);
        // ??= creates Format when neither branch set one, so revisions can appear on a node that
        // has no other formatting.
        if (revisions != null) (node.Format ??= new Dictionary<string, object?>())["revisions"] = revisions;
        return node;
    }

    /// <summary>The inline children of a paragraph: runs with resolved formatting, complex and simple fields
    /// (instruction plus cached result text), footnote/endnote references with their text, hyperlinks,
    /// bookmarks and tracked insertions/deletions. A paragraph without runs still gets one empty run.</summary>
    private static List<DocNode> BuildInline(Paragraph para, string path, StyleResolver resolver)
    {
        var children = new List<DocNode>();
        // Counts only nodes that get an r[n] path: ordinary runs, hyperlinks, and each run inside
        // an insertion or deletion. Field runs and note-reference runs do not advance it, so r[3]
        // is the third emitted run and not necessarily the third w:r.
        int index = 0;
        // inField is true from the outer begin until FlushField runs; inResult becomes true at the
        // outer separate and marks runs as cached result text.
        bool inField = false;
        bool inResult = false;
        // Nesting depth of complex fields; only the outermost one becomes a field node.
        int depth = 0;
        var instr = new System.Text.StringBuilder();
        var resultText = new System.Text.StringBuilder();

        // Emits the collected field and resets all collection state. Example: collected
        // instruction " PAGE \* MERGEFORMAT " with no result runs gives instr "PAGE \*
        // MERGEFORMAT", fieldType "PAGE" and Text null.
        void FlushField()
        {
            string instruction = instr.ToString().Trim();
            // Split with null separators splits on any whitespace, so the first token is the field
            // type. An empty instruction yields an empty type.
            string fieldType = instruction.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            children.Add(new DocNode
            {
                Path = path + "/field",
                Type = "field",
                Text = resultText.Length > 0 ? resultText.ToString() : null,
                Format = new Dictionary<string, object?> { ["fieldType"] = fieldType, ["instr"] = instruction },
            });
            instr.Clear();
            resultText.Clear();
            inField = false;
            inResult = false;
        }

        foreach (OpenXmlElement child in para.ChildElements)
        {
            // Children that match no case, such as content controls, proofing marks or bookmark
            // ends, add nothing to the output.
            switch (child)
            {
                case Run run:
                    // Complex fields span several sibling runs: begin, instruction runs, separate,
                    // result runs, end. The flags track which part the next run belongs to. A run
                    // holding a field character is consumed whole, even if it also holds text. A
                    // field nested in another only counts towards the outer one's text.
                    if (run.GetFirstChild<FieldChar>() is { } fieldChar)
                    {
                        FieldCharValues? charType = fieldChar.FieldCharType?.Value;
                        // Trace for a field nested in the result: the outer begin raises depth 0→1
                        // and starts collecting, and the outer separate sets inResult. The inner
                        // begin raises depth to 2, its instruction is dropped and its separate is
                        // ignored. Its result runs are appended to resultText, and its end lowers
                        // depth to 1 without a flush. The outer end brings depth to 0 and calls
                        // FlushField.
                        if (charType == FieldCharValues.Begin && depth++ == 0)
                        {
                            inField = true;
                            inResult = false;
                            instr.Clear();
                            resultText.Clear();
                        }
                        else if (charType == FieldCharValues.Separate && depth == 1)
                            inResult = true;
                        else if (charType == FieldCharValues.End && (depth == 0 || --depth == 0))
                            FlushField();
                        break;
                    }
                    // Instruction text is collected only between the outer begin and separate; a
                    // nested field's instruction in the result is dropped. A stray instrText
                    // outside a field falls through and is read as an ordinary run.
                    if (run.GetFirstChild<FieldCode>() is { } fieldCode && inField && (!inResult || depth > 1))
                    {
                        // The append applies only to the instruction part, which also picks up
                        // instruction text of a field nested there. In the result part at depth
                        // above 1 the run is just swallowed.
                        if (!inResult) instr.Append(fieldCode.Text);
                        break;
                    }
                    // Result runs contribute their InnerText only, so the cached result keeps its
                    // text but not its run formatting.
                    if (inField && inResult)
                    {
                        resultText.Append(run.InnerText);
                        break;
                    }
                    // A reference with no id attribute is treated as id 0. The note's text comes
                    // from the resolver and may be null.
                    if (run.GetFirstChild<FootnoteReference>() is { } fref)
                    {
                        long footnoteId = fref.Id?.Value ?? 0;
                        children.Add(NoteRef(path + "/footnote", "footnoteRef", footnoteId, resolver.FootnoteText(footnoteId)));
                        break;
                    }
                    if (run.GetFirstChild<EndnoteReference>() is { } eref)
                    {
                        long endnoteId = eref.Id?.Value ?? 0;
                        children.Add(NoteRef(path + "/endnote", "endnoteRef", endnoteId, resolver.EndnoteText(endnoteId)));
                        break;
                    }
                    index++;
                    // RunNode turns a run that holds a drawing into a picture node, still at this
                    // r[n] path.
                    children.Add(RunNode(run, para, resolver, $"{path}/r[{index}]"));
                    break;
                case SimpleField simple:
                    // A simple field stores its instruction in an attribute; the node text is the
                    // InnerText of all runs inside it, and the field type is its first
                    // whitespace-separated token, as in FlushField.
                    string simpleInstr = (simple.Instruction?.Value ?? "").Trim();
                    string simpleType = simpleInstr.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                    children.Add(new DocNode
                    {
                        Path = path + "/field",
                        Type = "field",
                        Text = simple.InnerText,
                        Format = new Dictionary<string, object?> { ["fieldType"] = simpleType, ["instr"] = simpleInstr },
                    });
                    break;
                case Hyperlink hyperlink:
                    index++;
                    // Formatting comes from the first run anywhere inside the hyperlink only. With
                    // no run, RunNode returns a bare run node. The text is then replaced by the
                    // whole hyperlink's text.
                    var linked = RunNode(hyperlink.Descendants<Run>().FirstOrDefault(), para, resolver,
                        $"{path}/r[{index}]");
                    linked.Type = "hyperlink";
                    linked.Text = hyperlink.InnerText;
                    // Only an internal bookmark anchor is recorded; a relationship id for an
                    // external target is not read here.
                    if (hyperlink.Anchor?.Value is { } anchor) (linked.Format ??= new Dictionary<string, object?>())["anchor"] = anchor;
                    children.Add(linked);
                    break;
                case BookmarkStart bookmark:
                    // Only the bookmark start is represented, by name; the matching end element
                    // falls outside every case.
                    children.Add(new DocNode
                    {
                        Path = path + "/bookmark",
                        Type = "bookmark",
                        Format = new Dictionary<string, object?> { ["name"] = bookmark.Name?.Value },
                    });
                    break;
                case InsertedRun inserted:
                    // Only direct Run children of the insertion wrapper are read. Each becomes a
                    // normal run node tagged revision "ins", and a deletion below is tagged "del"
                    // the same way.
                    foreach (Run r in inserted.Elements<Run>())
                    {
                        index++;
                        DocNode node = RunNode(r, para, resolver, $"{path}/r[{index}]");
                        (node.Format ??= new Dictionary<string, object?>())["revision"] = "ins";
                        children.Add(node);
                    }
                    break;
                case DeletedRun deleted:
                    foreach (Run r in deleted.Elements<Run>())
                    {
                        index++;
                        DocNode node = RunNode(r, para, resolver, $"{path}/r[{index}]");
                        (node.Format ??= new Dictionary<string, object?>())["revision"] = "del";
                        children.Add(node);
                    }
                    break;
            }
        }
        // A field whose end never arrived is still emitted with whatever instruction and result
        // text were collected.
        if (inField) FlushField();
        // Picture nodes are not counted here, so a paragraph whose only content is a picture also
        // gets an empty run after it. index += 1 gives that run the next free position.
        if (!children.Any(child => child.Type is "run" or "hyperlink")) children.Add(RunNode(new Run(), para, resolver, $"{path}/r[{index += 1}]"));
        return children;
    }

    /// <summary>
    /// The note id goes into Format so the reference can be matched to the note nodes that Notes
    /// builds.
    /// </summary>
    private static DocNode NoteRef(string path, string type, long id, string? text)
        => new() { Path = path, Type = type, Text = text, Format = new Dictionary<string, object?> { ["id"] = id } };

    /// <summary>
    /// A run holding a drawing is reported as a picture only, and any text in the same run is not
    /// kept. Other runs take formatting from ResolveRun with provenance.
    /// </summary>
    private static DocNode RunNode(Run? run, Paragraph para, StyleResolver resolver, string path)
    {
        if (run is null) return new DocNode { Path = path, Type = "run" };
        var drawing = run.Descendants<Drawing>().FirstOrDefault();
        if (drawing != null) return Image(drawing, path);
        return new DocNode
        {
            Path = path,
            Type = "run",
            Text = run.InnerText,
            Format = WithProvenance(resolver.ResolveRun(run, para)),
        };
    }

    /// <summary>A picture's own metadata (alt text, size in pixels), read straight off wp:inline / wp:anchor —
    /// the inline geometry lives on the Drawing, not in the run's property tree.</summary>
    public static DocNode Image(Drawing drawing, string path)
    {
        // Format keys appear only for values actually present. When none are found, Format is
        // null.
        var fmt = new Dictionary<string, object?>();
        if (drawing.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().FirstOrDefault() is { } props)
        {
            string? description = props.Description?.Value;
            if (!string.IsNullOrEmpty(description)) fmt["alt"] = description;
            string? title = props.Title?.Value;
            if (!string.IsNullOrEmpty(title)) fmt["title"] = title;
        }
        // Extents are in EMUs and 9525 EMUs make one pixel at 96 DPI. Example: Cx 4762500 gives
        // width 500. The long division truncates, so 4762499 gives 499.
        if (drawing.Descendants<DocumentFormat.OpenXml.Drawing.Extents>().FirstOrDefault() is { } extent)
        {
            if (extent.Cx != null) fmt["width"] = (int)(extent.Cx.Value / 9525);
            if (extent.Cy != null) fmt["height"] = (int)(extent.Cy.Value / 9525);
        }
        return new DocNode { Path = path, Type = "picture", Format = fmt.Count > 0 ? fmt : null };
    }

    /// <summary>
    /// depth controls how far the tree is expanded: below 1 only the table node with its row count
    /// and format, 1 adds row nodes, 2 or more adds cells. Nested tables receive the same depth, so
    /// they are expanded as far as the outer one.
    /// </summary>
    public static DocNode Table(Table tbl, string path, int depth, StyleResolver resolver,
        bool annotated, bool withRevision = false)
    {
        List<TableRow> rows = new(tbl.Elements<TableRow>());
        var node = new DocNode { Path = path, Type = "table", ChildCount = rows.Count, Format = TableFormat(tbl, resolver) };
        if (depth < 1) return node;
        node.Children = new List<DocNode>();
        // The merge grid is read by row position ri next to rows, so it has to hold one cell list
        // per w:tr in document order. Row ChildCount is the grid's cell count for that row.
        List<List<TableMergeGrid.Cell>> grid = TableMergeGrid.Build(tbl);
        for (int ri = 0; ri < rows.Count; ri++)
        {
            TableRow row = rows[ri];
            string rowPath = $"{path}/tr[{ri + 1}]";
            var rowNode = new DocNode
            {
                Path = rowPath,
                Type = "tableRow",
                ChildCount = grid[ri].Count,
                Format = RowFormat(row),
            };
            if (depth >= 2)
            {
                rowNode.Children = new List<DocNode>();
                int cellIndex = 0;
                foreach (TableMergeGrid.Cell cell in grid[ri])
                {
                    cellIndex++;
                    // cell.Start is used as 0-based and columnStart as 1-based. Example: a cell
                    // starting in the third grid column has Start 2 and columnStart 3.
                    rowNode.Children.Add(Cell(cell.Tc, $"{rowPath}/tc[{cellIndex}]", depth, resolver, annotated, withRevision,
                        columnStart: cell.Start + 1, rowspan: cell.RowSpan, mergedUp: cell.MergedUp));
                }
            }
            node.Children.Add(rowNode);
        }
        return node;
    }

    private static bool IsTblHeader(TableRow row) => TableRowRoles.IsHeader(row);

    /// <summary>
    /// Only direct row properties are read. gridBefore, gridAfter and summary carry no provenance
    /// entry, while the other keys record "/direct".
    /// </summary>
    private static Dictionary<string, object?>? RowFormat(TableRow row)
    {
        var fmt = new Dictionary<string, object?>();
        var provenance = new Dictionary<string, string>();
        TableHeader? header = row.TableRowProperties?.GetFirstChild<TableHeader>();
        if (header != null) Set("header", OpenXmlOnOff.IsOn(header), "/direct", fmt, provenance);
        if (TableRowRoles.IsSummary(row)) fmt["summary"] = true;
        if (row.TableRowProperties?.GetFirstChild<GridBefore>()?.Val?.Value is { } before && before > 0) fmt["gridBefore"] = before;
        if (row.TableRowProperties?.GetFirstChild<GridAfter>()?.Val?.Value is { } after && after > 0) fmt["gridAfter"] = after;
        // The flag means the row may not split, so its On value is inverted into
        // allowBreakAcrossPages.
        if (row.TableRowProperties?.GetFirstChild<CantSplit>() is { } cantSplit) Set("allowBreakAcrossPages", !OpenXmlOnOff.IsOn(cantSplit), "/direct", fmt, provenance);
        if (row.TableRowProperties?.GetFirstChild<TableRowHeight>() is { } rowHeight)
        {
            // Row height is in twips. Example: 360 gives "18pt" and 290 gives "14.5pt".
            if (rowHeight.Val?.Value is { } height) Set("height", FormattableString.Invariant($"{height / 20.0:0.#}pt"), "/direct", fmt, provenance);
            // The three known rules map to fixed names; any other value falls back to the enum's
            // ToString text.
            if (rowHeight.HeightType?.Value is { } rule)
                Set("heightRule", rule == HeightRuleValues.Auto ? "auto" : rule == HeightRuleValues.AtLeast ? "atLeast" : rule == HeightRuleValues.Exact ? "exact" : rule.ToString(), "/direct", fmt, provenance);
        }
        if (provenance.Count > 0) fmt["provenance"] = provenance;
        return fmt.Count > 0 ? fmt : null;
    }

    private static DocNode Cell(TableCell cell, string path, int depth, StyleResolver resolver,
        bool annotated, bool withRevision, int columnStart, int rowspan, bool mergedUp)
    {
        var children = new List<DocNode>();
        // Paragraphs and tables in the cell are numbered separately, as p[n] and tbl[n]; other
        // cell children are skipped and not counted.
        int cp = 0, tp = 0;
        foreach (OpenXmlElement child in cell.ChildElements)
        {
            switch (child)
            {
                case Paragraph p:
                    children.Add(Paragraph(p, $"{path}/p[{++cp}]", resolver, annotated, withRevision));
                    break;
                case Table t:
                    children.Add(Table(t, $"{path}/tbl[{++tp}]", depth, resolver, annotated, withRevision));
                    break;
            }
        }
        return new DocNode
        {
            Path = path,
            Type = "tableCell",
            ChildCount = children.Count,
            Children = children,
            Format = CellFormat(cell, columnStart, rowspan, mergedUp, resolver),
        };
    }

    /// <summary>
    /// Applies table properties from every style in the resolver's chain first, in chain order,
    /// then the table's own tblPr, so a later layer overwrites a key and its provenance entry.
    /// </summary>
    private static Dictionary<string, object?>? TableFormat(Table tbl, StyleResolver resolver)
    {
        TableProperties? pr = tbl.GetFirstChild<TableProperties>();
        var fmt = new Dictionary<string, object?>();
        var provenance = new Dictionary<string, string>();
        string? styleId = pr?.TableStyle?.Val?.Value;
        foreach (Style style in resolver.TableStyleChain(styleId))
            if (style.StyleTableProperties != null)
                ReadTableProperties(style.StyleTableProperties, fmt, provenance, $"/styles/{style.StyleId?.Value}");
        if (pr != null)
        {
            // The style id is recorded only when tblPr exists, and only after the style layers
            // have been applied.
            if (styleId != null) Set("tableStyle", styleId, "/direct", fmt, provenance);
            ReadTableProperties(pr, fmt, provenance, "/direct");
            // bandedRows and bandedColumns are the negation of the noHBand and noVBand flags; a
            // missing flag counts as off, so banding reads as on.
            if (pr.TableLook is { } look)
                Set("look", new Dictionary<string, bool>
                {
                    ["firstRow"] = On(look.FirstRow), ["lastRow"] = On(look.LastRow),
                    ["firstColumn"] = On(look.FirstColumn), ["lastColumn"] = On(look.LastColumn),
                    ["bandedRows"] = !On(look.NoHorizontalBand), ["bandedColumns"] = !On(look.NoVerticalBand),
                }, "/direct", fmt, provenance);
        }
        List<GridColumn> grid = tbl.GetFirstChild<TableGrid>()?.Elements<GridColumn>().ToList() ?? new List<GridColumn>();
        int inferredColumns = TableMergeGrid.InferredColumnCount(tbl);
        // tblGrid widths are reported only when tblGrid has columns and its count matches the
        // column count inferred from the rows, or nothing could be inferred. Example: a 3-column
        // tblGrid on rows that span 4 columns gives gridSource "inferred" and no gridColumns.
        if (grid.Count > 0 && (inferredColumns == 0 || grid.Count == inferredColumns))
        {
            fmt["gridSource"] = "tblGrid";
            fmt["gridColumns"] = grid.Select(column => GridWidthDesc(column.Width?.Value)).ToList();
        }
        else fmt["gridSource"] = "inferred";
        if (provenance.Count > 0) fmt["provenance"] = provenance;
        return fmt.Count > 0 ? fmt : null;
    }

    /// <summary>
    /// Shared by style-level and direct table properties; source is the provenance tag each key
    /// gets. Unlike cells, a shading fill of "auto" is kept here.
    /// </summary>
    private static void ReadTableProperties(OpenXmlCompositeElement properties, Dictionary<string, object?> fmt, Dictionary<string, string> provenance, string source)
    {
        if (properties.GetFirstChild<TableWidth>() is { } width)
        {
            string? w = WidthDesc(width.Type?.Value, width.Width?.Value);
            if (w != null) Set("width", w, source, fmt, provenance);
        }
        if (properties.GetFirstChild<TableJustification>()?.Val is { } align)
            Set("align", align.InnerText, source, fmt, provenance);
        if (BordersRead(properties.GetFirstChild<TableBorders>(), isCell: false) is { } borders)
            Set("borders", borders, source, fmt, provenance);
        if (properties.GetFirstChild<TableIndentation>()?.Width?.Value is { } indent)
            Set("indent", FormattableString.Invariant($"{indent / 20.0:0.#}pt"), source, fmt, provenance);
        if (properties.GetFirstChild<TableLayout>()?.Type?.Value is { } layout)
            Set("layout", layout == TableLayoutValues.Fixed ? "fixed" : "autofit", source, fmt, provenance);
        if (properties.GetFirstChild<TableCellSpacing>() is { } spacing
            && WidthDesc(spacing.Type?.Value, spacing.Width?.Value) is { } spacingText)
            Set("cellSpacing", spacingText, source, fmt, provenance);
        if (properties.GetFirstChild<TableCaption>()?.Val?.Value is { } caption)
            Set("title", caption, source, fmt, provenance);
        if (properties.GetFirstChild<TableDescription>()?.Val?.Value is { } description)
            Set("description", description, source, fmt, provenance);
        if (properties.GetFirstChild<Shading>()?.Fill?.Value is { } shading)
            Set("shading", shading, source, fmt, provenance);
    }

    /// <summary>
    /// Layers cell formatting from lowest to highest precedence: style default margins and cell
    /// properties, table-level default margins, conditional style blocks that match the cell's
    /// position, then the cell's own tcPr. The last writer of each key wins in both fmt and
    /// provenance. columnStart is always set, so the result is never null.
    /// </summary>
    private static Dictionary<string, object?>? CellFormat(TableCell cell, int columnStart, int rowspan, bool mergedUp, StyleResolver resolver)
    {
        var fmt = new Dictionary<string, object?> { ["columnStart"] = columnStart };
        var provenance = new Dictionary<string, string>();
        // The nearest ancestor is taken, so a cell of a nested table uses the inner table's style.
        Table? tbl = cell.Ancestors<Table>().FirstOrDefault();
        TableRow? row = cell.Ancestors<TableRow>().FirstOrDefault();
        string? styleId = tbl?.TableProperties?.TableStyle?.Val?.Value;
        var chain = resolver.TableStyleChain(styleId).ToList();
        foreach (Style style in chain)
        {
            if (style.StyleTableProperties?.GetFirstChild<TableCellMarginDefault>() is { } defaults)
                ReadDefaultMargins(defaults, fmt, provenance, $"/styles/{style.StyleId?.Value}/tableCellMargins");
            if (style.StyleTableCellProperties is { } cellProperties)
                ReadCellProperties(cellProperties, fmt, provenance, $"/styles/{style.StyleId?.Value}");
        }
        if (tbl?.TableProperties?.TableCellMarginDefault is { } tableDefaults)
            ReadDefaultMargins(tableDefaults, fmt, provenance, "/direct/tableCellMargins");
        // Conditional blocks are applied only after the base properties of every style in the
        // chain. A conditional block in a base style therefore overrides whole-table cell
        // properties from a derived style.
        if (tbl != null && row != null)
        {
            foreach (Style style in chain)
            {
                foreach (TableStyleProperties conditional in ActiveTableStyleConditions(tbl, row, columnStart, style))
                    if (conditional.TableStyleConditionalFormattingTableCellProperties is { } conditionalCell)
                        ReadCellProperties(conditionalCell, fmt, provenance, $"/styles/{style.StyleId?.Value}/{conditional.Type?.InnerText}");
            }
        }
        TableCellProperties? pr = cell.GetFirstChild<TableCellProperties>();
        if (pr != null)
        {
            ReadCellProperties(pr, fmt, provenance, "/direct");
            if (pr.GridSpan?.Val?.Value is { } span && span > 1) fmt["colspan"] = span;
            if (pr.GetFirstChild<TableCellMargin>() is { } margin)
            {
                // Merges per side: a side the cell does not set keeps the value and provenance
                // from the style or table defaults. Example: table default left 5.4pt plus direct
                // top 2pt gives both keys, with provenance "/direct/tableCellMargins" and
                // "/direct".
                var effectiveMargins = fmt.TryGetValue("margins", out object? existing) ? new Dictionary<string, string>((Dictionary<string, string>)existing!) : new Dictionary<string, string>();
                string? top = WidthDesc(margin.TopMargin?.Type?.Value, margin.TopMargin?.Width?.Value);
                string? bottom = WidthDesc(margin.BottomMargin?.Type?.Value, margin.BottomMargin?.Width?.Value);
                string? left = WidthDesc(margin.LeftMargin?.Type?.Value, margin.LeftMargin?.Width?.Value);
                string? right = WidthDesc(margin.RightMargin?.Type?.Value, margin.RightMargin?.Width?.Value);
                if (top != null) effectiveMargins["top"] = top;
                if (bottom != null) effectiveMargins["bottom"] = bottom;
                if (left != null) effectiveMargins["left"] = left;
                if (right != null) effectiveMargins["right"] = right;
                if (effectiveMargins.Count > 0) fmt["margins"] = effectiveMargins;
                if (top != null) provenance["margins.top"] = "/direct";
                if (bottom != null) provenance["margins.bottom"] = "/direct";
                if (left != null) provenance["margins.left"] = "/direct";
                if (right != null) provenance["margins.right"] = "/direct";
            }
        }
        // paragraphAlign is reported only when the cell's paragraphs agree on a single
        // justification. Paragraphs without jc are ignored, and two different values give no key.
        List<string> alignments = cell.Elements<Paragraph>()
            .Select(paragraph => paragraph.ParagraphProperties?.Justification?.Val?.InnerText)
            .Where(value => value != null).Distinct().ToList()!;
        if (alignments.Count == 1) Set("paragraphAlign", alignments[0], "/direct", fmt, provenance);
        if (rowspan > 1) fmt["rowspan"] = rowspan;
        if (mergedUp) fmt["mergedUp"] = true;
        // When no layer set noWrap, it is reported as false with provenance "/default", so every
        // cell node carries the key.
        if (!fmt.ContainsKey("noWrap"))
        {
            fmt["noWrap"] = false;
            provenance["noWrap"] = "/default";
        }
        if (provenance.Count > 0) fmt["provenance"] = provenance;
        return fmt.Count > 0 ? fmt : null;
    }

    private static void ReadCellProperties(OpenXmlCompositeElement properties, Dictionary<string, object?> fmt, Dictionary<string, string> provenance, string source)
    {
        // A fill of "auto" is skipped, so it does not overwrite a colour set by an earlier layer.
        if (properties.GetFirstChild<Shading>()?.Fill?.Value is { } shading && !string.Equals(shading, "auto", StringComparison.OrdinalIgnoreCase))
            Set("shading", shading, source, fmt, provenance);
        if (properties.GetFirstChild<TableCellVerticalAlignment>()?.Val is { } align)
            Set("vAlign", align.InnerText, source, fmt, provenance);
        if (properties.GetFirstChild<TableCellWidth>() is { } width &&
            WidthDesc(width.Type?.Value, width.Width?.Value) is { } widthText)
            Set("width", widthText, source, fmt, provenance);
        if (BordersRead(properties.GetFirstChild<TableCellBorders>(), isCell: true) is { } borders)
            Set("borders", borders, source, fmt, provenance);
        if (properties.GetFirstChild<TextDirection>()?.Val is { } textDirection)
            Set("textDirection", textDirection.InnerText, source, fmt, provenance);
        if (properties.GetFirstChild<NoWrap>() is { } noWrap) Set("noWrap", OpenXmlOnOff.IsOn(noWrap), source, fmt, provenance);
    }

    /// <summary>
    /// Builds a new merged margins dictionary on top of any margins already in fmt, changing only
    /// the sides this element sets and tagging each of them with source.
    /// </summary>
    private static void ReadDefaultMargins(TableCellMarginDefault margins, Dictionary<string, object?> fmt, Dictionary<string, string> provenance, string source)
    {
        var result = fmt.TryGetValue("margins", out object? existing) ? new Dictionary<string, string>((Dictionary<string, string>)existing!) : new Dictionary<string, string>();
        void SetSide(string side, string? value) { if (value == null) return; result[side] = value; provenance["margins." + side] = source; }
        SetSide("top", WidthDesc(margins.TopMargin?.Type?.Value, margins.TopMargin?.Width?.Value));
        SetSide("bottom", WidthDesc(margins.BottomMargin?.Type?.Value, margins.BottomMargin?.Width?.Value));
        // Left and right come from the left and right margin elements, whose widths are read as
        // twips through LegacyMarginDesc.
        SetSide("left", LegacyMarginDesc(margins.TableCellLeftMargin?.Width?.Value));
        SetSide("right", LegacyMarginDesc(margins.TableCellRightMargin?.Width?.Value));
        if (result.Count > 0) fmt["margins"] = result;
    }

    /// <summary>
    /// Twips to points. Example: 108 gives "5.4pt".
    /// </summary>
    private static string? LegacyMarginDesc(short? twips) => twips is { } value ? FormattableString.Invariant($"{value / 20.0:0.#}pt") : null;

    /// <summary>
    /// Returns the conditional blocks of one style that apply to this cell. Row index and column
    /// are 1-based; column is the grid column where the cell starts. For example, in a table with 4
    /// rows and 3 grid columns, the cell at row 4, column 3 gets LastRow, LastColumn,
    /// Band2Horizontal and Band1Vertical, provided the look flags allow them and set no first row
    /// or column apart.
    /// </summary>
    private static IEnumerable<TableStyleProperties> ActiveTableStyleConditions(Table table, TableRow row, int column, Style style)
    {
        List<TableRow> rows = table.Elements<TableRow>().ToList();
        // IndexOf gives -1 for a row that is not a direct child of the table, so rowIndex is then
        // 0 and neither the first-row nor the last-row test can match.
        int rowIndex = rows.IndexOf(row) + 1;
        var grid = TableMergeGrid.Build(table);
        // The column count is the furthest end of any cell in the grid. Example: cells starting at
        // 0 with span 2 and at 2 with span 1 give 3.
        int columns = grid.SelectMany(item => item).Select(item => item.Start + item.Span).DefaultIfEmpty(0).Max();
        // A merged cell is in the last column when its span reaches it.
        int columnEnd = grid.ElementAtOrDefault(rowIndex - 1)?.FirstOrDefault(item => item.Start + 1 == column) is { } cell ? column + cell.Span - 1 : column;
        TableLook? look = table.TableProperties?.TableLook;
        var enabled = new HashSet<TableStyleOverrideValues>();
        if (rowIndex == 1 && On(look?.FirstRow)) enabled.Add(TableStyleOverrideValues.FirstRow);
        if (rowIndex == rows.Count && On(look?.LastRow)) enabled.Add(TableStyleOverrideValues.LastRow);
        if (column == 1 && On(look?.FirstColumn)) enabled.Add(TableStyleOverrideValues.FirstColumn);
        if (columnEnd == columns && On(look?.LastColumn)) enabled.Add(TableStyleOverrideValues.LastColumn);
        // Banding is on unless the look explicitly disables it. A missing tblLook therefore
        // enables horizontal and vertical bands but not first or last row or column. A header row
        // or first column set apart by the look is not counted, so the band after it is band 1.
        int bandRow = On(look?.FirstRow) ? rowIndex - 1 : rowIndex, bandColumn = On(look?.FirstColumn) ? column - 1 : column;
        if (!On(look?.NoHorizontalBand)) enabled.Add(bandRow % 2 == 1 ? TableStyleOverrideValues.Band1Horizontal : TableStyleOverrideValues.Band2Horizontal);
        if (!On(look?.NoVerticalBand)) enabled.Add(bandColumn % 2 == 1 ? TableStyleOverrideValues.Band1Vertical : TableStyleOverrideValues.Band2Vertical);
        // Blocks without a type never match. Style order is kept, so in CellFormat a later
        // matching block overwrites an earlier one.
        return style.Elements<TableStyleProperties>().Where(item => item.Type?.Value is { } value && enabled.Contains(value));
    }

    /// <summary>
    /// Every formatting write that should be traceable goes through here, so fmt and provenance
    /// always name the same key.
    /// </summary>
    private static void Set(string key, object? value, string source, Dictionary<string, object?> fmt, Dictionary<string, string> provenance)
    {
        fmt[key] = value;
        provenance[key] = source;
    }

    /// <summary>
    /// Grid widths are twips as text. Example: "2880" gives "144pt". A missing or unparsable value
    /// gives "auto".
    /// </summary>
    private static string GridWidthDesc(string? twips)
        => double.TryParse(twips, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? FormattableString.Invariant($"{d / 20:0.#}pt") : "auto";

    /// <summary>
    /// Width units: auto and nil give "auto" whatever the value; pct is in fiftieths of a percent
    /// ("5000" gives "100%"); dxa is twips ("1440" gives "72pt"). A missing type, any other unit or
    /// an unparsable value gives null, so callers set nothing.
    /// </summary>
    private static string? WidthDesc(TableWidthUnitValues? type, string? val)
    {
        if (type == TableWidthUnitValues.Auto || type == TableWidthUnitValues.Nil) return "auto";
        if (val == null || !double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double width)) return null;
        return type == TableWidthUnitValues.Pct
            ? FormattableString.Invariant($"{width / 50:0.#}%")
            : type == TableWidthUnitValues.Dxa ? FormattableString.Invariant($"{width / 20:0.#}pt") : null;
    }

    /// <summary>
    /// An absent flag reads as off.
    /// </summary>
    private static bool On(OnOffValue? value) => value?.Value ?? false;

    /// <summary>
    /// Reads top, left, bottom and right, plus insideH and insideV for tables. Returns null when
    /// none are present, a single description when every side is present and all are identical, and
    /// otherwise a dictionary of only the present sides. Example: a table with four identical outer
    /// borders but no inside borders yields a dictionary, because 4 of 6 sides are present.
    /// </summary>
    internal static object? BordersRead(OpenXmlCompositeElement? el, bool isCell)
    {
        if (el == null) return null;
        var sides = new List<(string Name, BorderType? B)>
        {
            ("top", el.GetFirstChild<TopBorder>()),
            ("left", el.GetFirstChild<LeftBorder>()),
            ("bottom", el.GetFirstChild<BottomBorder>()),
            ("right", el.GetFirstChild<RightBorder>()),
        };
        if (!isCell)
        {
            sides.Add(("insideH", el.GetFirstChild<InsideHorizontalBorder>()));
            sides.Add(("insideV", el.GetFirstChild<InsideVerticalBorder>()));
        }
        var present = sides.Where(s => s.B != null).ToList();
        if (present.Count == 0) return null;
        var descs = present.Select(s => (s.Name, Desc: BorderDesc(s.B!))).ToList();
        if (present.Count == sides.Count && descs.Select(d => d.Desc).Distinct().Count() == 1)
            return descs[0].Desc;
        return descs.ToDictionary(d => d.Name, d => (object?)d.Desc);
    }

    /// <summary>
    /// A missing style reads as "single". Size is in eighths of a point: 4 gives " 0.5pt" and 12
    /// gives " 1.5pt". A colour of "auto" is left out, and nil or none collapse to "none" with no
    /// size or colour.
    /// </summary>
    private static string BorderDesc(BorderType b)
    {
        string kind = b.Val?.InnerText ?? "single";
        string size = b.Size?.Value is { } s ? FormattableString.Invariant($" {s / 8.0:0.#}pt") : "";
        string color = b.Color?.Value is { } hex && !string.Equals(hex, "auto", StringComparison.OrdinalIgnoreCase) ? " " + hex : "";
        return kind is "nil" or "none" ? "none" : kind + size + color;
    }

    /// <summary>
    /// Identity keys are written first, then the resolver's resolved properties without provenance,
    /// so a resolved key of the same name replaces them. A style without an id gets the path
    /// "/styles/".
    /// </summary>
    public static DocNode StyleDefinition(Style style, StyleResolver resolver)
    {
        string styleId = style.StyleId?.Value ?? "";
        var fmt = new Dictionary<string, object?>
        {
            ["id"] = styleId, ["name"] = style.StyleName?.Val?.Value,
            ["type"] = style.Type?.InnerText,
        };
        if (style.BasedOn?.Val?.Value is { } basedOn)
        {
            fmt["basedOn"] = basedOn;
            fmt["basedOn.path"] = $"/styles/{basedOn}";
        }
        if (style.Default?.Value == true) fmt["default"] = true;
        if (resolver.StyleHeadingLevel(styleId) is { } level) fmt["headingLevel"] = level;
        foreach (var (key, rv) in resolver.ResolveStyleDefinition(style)) fmt[key] = rv.Value;
        if (resolver.StyleNumberingDesc(style) is { } numbering) fmt["numbering"] = numbering;
        return new DocNode { Path = $"/styles/{styleId}", Type = "style", Text = style.StyleName?.Val?.Value, Format = fmt };
    }

    /// <summary>
    /// Only run defaults are read: fonts for three scripts and the size. The node is returned with
    /// an empty Format when the styles part or defaults are missing.
    /// </summary>
    public static DocNode DocDefaults(WordprocessingDocument doc)
    {
        var fmt = new Dictionary<string, object?>();
        RunPropertiesBaseStyle? defaults = doc.MainDocumentPart?.StyleDefinitionsPart?.Styles?.DocDefaults
            ?.RunPropertiesDefault?.RunPropertiesBaseStyle;
        if (defaults?.RunFonts is { } fonts)
        {
            AddIf(fmt, "font.ascii", fonts.Ascii?.Value);
            AddIf(fmt, "font.eastAsia", fonts.EastAsia?.Value);
            AddIf(fmt, "font.hAnsi", fonts.HighAnsi?.Value);
        }
        // Size is in half-points. Example: 21 gives "10.5pt". A non-numeric value is skipped.
        if (defaults?.FontSize?.Val is { } size && int.TryParse(size.Value, out int halfPoints))
            fmt["size"] = FormattableString.Invariant($"{halfPoints / 2.0:0.#}pt");
        return new DocNode { Path = "/docDefaults", Type = "docDefaults", Format = fmt };
    }

    public static DocNode Theme(WordprocessingDocument doc)
    {
        var fmt = new Dictionary<string, object?>();
        DocumentFormat.OpenXml.Drawing.Theme? theme = doc.MainDocumentPart?.ThemePart?.Theme;
        DocumentFormat.OpenXml.Drawing.FontScheme? fonts = theme?.ThemeElements?.FontScheme;
        if (fonts != null)
        {
            AddIf(fmt, "font.major.latin", fonts.MajorFont?.LatinFont?.Typeface?.Value);
            AddIf(fmt, "font.major.eastAsia", fonts.MajorFont?.EastAsianFont?.Typeface?.Value);
            AddIf(fmt, "font.minor.latin", fonts.MinorFont?.LatinFont?.Typeface?.Value);
            AddIf(fmt, "font.minor.eastAsia", fonts.MinorFont?.EastAsianFont?.Typeface?.Value);
        }
        DocumentFormat.OpenXml.Drawing.ColorScheme? colors = theme?.ThemeElements?.ColorScheme;
        // Each scheme slot becomes "color." plus its element name, for example color.accent1. An
        // sRGB value is used first, then a system colour's last computed value; a slot with
        // neither is skipped.
        if (colors != null)
            foreach (DocumentFormat.OpenXml.Drawing.Color2Type slot in colors.Elements<DocumentFormat.OpenXml.Drawing.Color2Type>())
            {
                string name = slot.LocalName;
                string? color = slot.RgbColorModelHex?.Val?.Value ?? slot.SystemColor?.LastColor?.Value;
                if (color != null) fmt["color." + name] = color;
            }
        return new DocNode { Path = "/theme", Type = "theme", Format = fmt };
    }

    /// <summary>
    /// Lists only abstract numbering definitions and their levels' format and level text; num
    /// instances and overrides are not read. Without a numbering part, the node has null Children.
    /// </summary>
    public static DocNode Numbering(WordprocessingDocument doc)
    {
        Numbering? numbering = doc.MainDocumentPart?.NumberingDefinitionsPart?.Numbering;
        var node = new DocNode { Path = "/numbering", Type = "numbering" };
        if (numbering == null) return node;
        node.Children = new List<DocNode>();
        foreach (AbstractNum abstractNum in numbering.Elements<AbstractNum>())
        {
            int? id = abstractNum.AbstractNumberId?.Value;
            // A definition without an id gets the path "abstractNum[]".
            var item = new DocNode { Path = $"/numbering/abstractNum[{id}]", Type = "abstractNum", Children = new List<DocNode>() };
            foreach (DocumentFormat.OpenXml.Wordprocessing.Level level in abstractNum.Elements<DocumentFormat.OpenXml.Wordprocessing.Level>())
            {
                int? levelIndex = level.LevelIndex?.Value;
                item.Children.Add(new DocNode
                {
                    Path = $"/numbering/abstractNum[{id}]/lvl[{levelIndex}]",
                    Type = "level",
                    Format = new Dictionary<string, object?>
                    {
                        ["numFmt"] = level.NumberingFormat?.Val?.InnerText,
                        ["lvlText"] = level.LevelText?.Val?.Value,
                    },
                });
            }
            node.Children.Add(item);
        }
        return node;
    }

    public static List<DocNode> Headers(WordprocessingDocument doc, StyleResolver resolver)
    {
        MainDocumentPart? main = doc.MainDocumentPart;
        var result = new List<DocNode>();
        int i = 0;
        // Headers are numbered in the order the package enumerates the main part's header parts,
        // not by section or header type. Footers below follow the same scheme.
        foreach (HeaderPart headerPart in main?.HeaderParts ?? Array.Empty<HeaderPart>())
            result.Add(PartParagraphs(headerPart.Header, $"/header[{++i}]", "header", resolver));
        return result;
    }

    public static List<DocNode> Footers(WordprocessingDocument doc, StyleResolver resolver)
    {
        MainDocumentPart? main = doc.MainDocumentPart;
        var result = new List<DocNode>();
        int i = 0;
        foreach (FooterPart footerPart in main?.FooterParts ?? Array.Empty<FooterPart>())
            result.Add(PartParagraphs(footerPart.Footer, $"/footer[{++i}]", "footer", resolver));
        return result;
    }

    /// <summary>
    /// Takes every paragraph at any depth under the part root, including those inside tables, as a
    /// flat numbered list. They are always annotated and are built without revision marking.
    /// </summary>
    private static DocNode PartParagraphs(OpenXmlElement root, string path, string type, StyleResolver resolver)
    {
        List<Paragraph> paragraphs = root.Descendants<Paragraph>().ToList();
        return new DocNode
        {
            Path = path,
            Type = type,
            ChildCount = paragraphs.Count,
            Children = paragraphs.Select((p, i) => Paragraph(p, $"{path}/p[{i + 1}]", resolver, annotated: true)).ToList(),
        };
    }

    /// <summary>
    /// Notes come from the resolver's maps sorted by id, and the path uses the note id, not a
    /// position. Example: footnote id 3 gets "/footnotes/footnote[3]", matching the id stored on
    /// its reference node.
    /// </summary>
    public static List<DocNode> Notes(StyleResolver resolver, bool endnotes)
    {
        IReadOnlyDictionary<long, string> notes = endnotes ? resolver.AllEndnotes : resolver.AllFootnotes;
        string kind = endnotes ? "endnote" : "footnote";
        string root = endnotes ? "/endnotes" : "/footnotes";
        return notes.OrderBy(kv => kv.Key).Select(kv => new DocNode
        {
            Path = $"{root}/{kind}[{kv.Key}]",
            Type = kind,
            Text = kv.Value,
            Format = new Dictionary<string, object?> { ["id"] = kv.Key },
        }).ToList();
    }

    public static List<DocNode> Sections(WordprocessingDocument doc)
    {
        Body? body = doc.MainDocumentPart?.Document?.Body;
        if (body == null) return new List<DocNode>();
        // All section properties at any depth are taken in document order, which covers those
        // inside paragraph properties as well as the body's last one.
        List<SectionProperties> all = body.Descendants<SectionProperties>().ToList();
        var result = new List<DocNode>();
        for (int i = 0; i < all.Count; i++) result.Add(Section(all[i], $"/sections/sect[{i + 1}]"));
        return result;
    }

    /// <summary>
    /// Page size and margins are stored as raw twip values, without the point conversion used for
    /// tables. Orientation is set only when a page size element exists, and defaults to portrait
    /// when no orientation is given.
    /// </summary>
    private static DocNode Section(SectionProperties sectPr, string path)
    {
        var fmt = new Dictionary<string, object?>();
        if (sectPr.GetFirstChild<PageSize>() is { } pageSize)
        {
            if (pageSize.Width?.Value is not null) fmt["pageWidth"] = pageSize.Width.Value;
            if (pageSize.Height?.Value is not null) fmt["pageHeight"] = pageSize.Height.Value;
            fmt["orientation"] = pageSize.Orient?.Value == PageOrientationValues.Landscape ? "landscape" : "portrait";
        }
        if (sectPr.GetFirstChild<PageMargin>() is { } margin)
        {
            if (margin.Top?.Value is not null) fmt["marginTop"] = margin.Top.Value;
            if (margin.Bottom?.Value is not null) fmt["marginBottom"] = margin.Bottom.Value;
            if (margin.Left?.Value is not null) fmt["marginLeft"] = margin.Left.Value;
            if (margin.Right?.Value is not null) fmt["marginRight"] = margin.Right.Value;
        }
        if (sectPr.GetFirstChild<Columns>() is { } columns && columns.ColumnCount?.Value is not null)
            fmt["columns"] = (int)columns.ColumnCount.Value;
        return new DocNode { Path = path, Type = "section", Format = fmt };
    }

    /// <summary>
    /// Splits resolved values into the formatting map and a provenance map of their sources; the
    /// provenance key is added only when at least one value was resolved.
    /// </summary>
    private static Dictionary<string, object?> WithProvenance(Dictionary<string, ResolvedValue> resolved)
    {
        var fmt = new Dictionary<string, object?>();
        var provenance = new Dictionary<string, string>();
        foreach (var (key, rv) in resolved)
        {
            fmt[key] = rv.Value;
            provenance[key] = rv.Source;
        }
        if (provenance.Count > 0) fmt["provenance"] = provenance;
        return fmt;
    }

    /// <summary>
    /// Skips null and empty strings, so a theme or default font that is blank produces no key.
    /// </summary>
    private static void AddIf(Dictionary<string, object?> fmt, string key, string? value)
    {
        if (!string.IsNullOrEmpty(value)) fmt[key] = value;
    }
}
