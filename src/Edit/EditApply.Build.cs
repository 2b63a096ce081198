/*
 * Turns a JSON array of content blocks into OpenXml body elements for a Word document. BuildBlocks
 * picks a builder for each block by the first key it matches. Paragraphs and tables take their
 * look from a like selector, a bound style template, a named style or the caller's inherited
 * properties. One set of paragraph ids, read from the body at the start, is passed to every
 * builder so new ids never repeat within a batch. Runs go through AppendRun, which can wrap a run
 * in an external hyperlink and follow it with a footnote reference whose text goes into a
 * footnotes part created on first use.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;
using Dorroza.NorraTo.StyleTemplate;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Edit;

// 把 JSON blocks 变成 OpenXml 元素。
public static partial class EditApply
{
    // 表格靠 like 或样式模板，新段落靠 like、style、继承或样式模板正文槽位。
    public static List<OpenXmlElement> BuildBlocks(WordprocessingDocument doc, JsonElement content,
        ParagraphProperties? inherit = null, SectionProperties? baseSection = null, RunProperties? inheritRun = null, StyleCloneContext? styleClone = null,
        string? defaultLike = null, HashSet<uint>? drawingIds = null)
    {
        // drawingIds holds the drawing ids in use. It is read from the document at the first
        // picture, unless a caller that builds items one call at a time passes one set for the
        // whole batch.
        // Collects every paragraph id already in the body, case-insensitively, so each new
        // paragraph gets an id that clashes with none of them or with ids handed out earlier in
        // this batch.
        var used = doc.MainDocumentPart!.Document!.Descendants<Paragraph>().Select(p => p.ParagraphId?.Value).OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var list = new List<OpenXmlElement>();
        // content must be a JSON array, since EnumerateArray throws on any other kind. Each item
        // must also be an object, because TryGetProperty throws on non-objects.
        var items = content.EnumerateArray().ToList();
        for (var i = 0; i < items.Count; i++)
        {
            var block = items[i];
            if (block.ValueKind == JsonValueKind.Object && block.TryGetProperty("block", out _))
                throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板不再支持结构片段。不要传 block.template。签署页、落款用普通段落或表格。");
            // Keys are tried in this order and the first match wins, so {table:{...},text:"x"}
            // becomes a table and its text is ignored. An object matching none of these keys
            // becomes a paragraph.
            if (block.TryGetProperty("table", out var tbl) && tbl.ValueKind == JsonValueKind.Object) list.Add(BuildStyledTable(doc, block, tbl, used, styleClone, defaultLike));
            else if (block.TryGetProperty("break", out var br) && br.ValueKind == JsonValueKind.String)
                list.Add(new Paragraph(new Run(new Break { Type = BreakValues.Page })) { ParagraphId = ParaIds.New(used) });
            else if (block.TryGetProperty("list", out var lst) && lst.ValueKind == JsonValueKind.Object) list.AddRange(BuildList(doc, lst, used, styleClone));
            else if (block.TryGetProperty("toc", out _)) list.Add(BuildToc(used));
            else if (block.TryGetProperty("image", out var img) && img.ValueKind == JsonValueKind.Object) list.Add(BuildImage(doc, img, used, drawingIds ??= CloneSafety.DocPropertyIds(doc)));
            else if (block.TryGetProperty("sectionBreak", out var sb) && sb.ValueKind == JsonValueKind.Object) list.Add(BuildSectionBreak(doc, sb, used, baseSection));
            else list.Add(BuildParagraph(doc, block, used, inherit, inheritRun, styleClone, defaultLike));
        }
        return list;
    }

    // 表格结构必须从已有表格 like，或当前文档已绑定的样式模板选出来。
    // 模板表格里的图片一并复制到本文档。
    static Table BuildStyledTable(WordprocessingDocument doc, JsonElement block, JsonElement tbl, HashSet<string> used, StyleCloneContext? styleClone, string? defaultLike = null)
    {
        // like is read from the block itself, while template lives inside the table object. An
        // empty like string counts as absent.
        var like = block.TryGetProperty("like", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString() : null;
        var hasLike = !string.IsNullOrEmpty(like);
        var hasTpl = tbl.TryGetProperty("template", out var tn) && tn.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(tn.GetString());
        if (hasLike && hasTpl)
            throw new RpcException(RpcErrorCodes.InvalidParams, "表格不能同时用 like 和 table.template。复制本文档已有表用 like，插入样式模板表用 table.template。");
        // A like selector copies a table from this same document, so no source document is passed.
        if (hasLike) return BuildTableLike(doc, tbl, used, like!, null, styleClone);
        if (hasTpl)
        {
            if (styleClone is null) throw new RpcException(RpcErrorCodes.InvalidParams, "这份文档没有关联样式模板，不能插入模板表格。正确形态：{table:{rows:[[\"列\"],[\"值\"]],like:\"/body/tbl[1]\"}}。下一步：改用 like 复制本文档已有表格。");
            var tname = tn.GetString()!;
            if (styleClone is { } sc)
            {
                // The template's table selector is resolved against the template document, which
                // is passed as the source of the copy.
                var t = BuildTableLike(doc, tbl, used, sc.Spec.TableSelector(tname), sc.Source, sc);
                StyleTemplateImport.CopyImages(sc.Source, doc, [t]);
                return t;
            }
        }
        // Without like or template, defaultLike is used only when it is a table selector. A
        // paragraph selector there falls through to the error.
        if (IsTableSelector(defaultLike))
            return BuildTableLike(doc, tbl, used, defaultLike!, null, styleClone);
        throw new RpcException(RpcErrorCodes.InvalidParams, string.Join("\n",
            "不能从零画表。",
            "正确形态：{table:{rows:[[...]]},like:\"/body/tbl[N]\"}，或文档头部有 styleId 时用 table.template。",
            "下一步：like 一张本文档已有表，或改用样式模板里的 table.template。"));
    }

    /// <summary>
    /// Picks the paragraph's base in a fixed order: explicit like, then style (a template slot
    /// first, otherwise a style defined in this document), then inherited paragraph properties,
    /// then the template's body slot, and otherwise a bare paragraph. props, runs or text are then
    /// laid over that base.
    /// </summary>
    static Paragraph BuildParagraph(WordprocessingDocument doc, JsonElement block, HashSet<string> used, ParagraphProperties? inherit, RunProperties? inheritRun = null, StyleCloneContext? styleClone = null,
        string? defaultLike = null)
    {
        var hasStyle = block.TryGetProperty("style", out var st) && st.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(st.GetString());
        var like = block.TryGetProperty("like", out var lk) && lk.ValueKind == JsonValueKind.String ? lk.GetString() : null;
        // defaultLike fills in only when the block names neither like nor style. For example,
        // {text:"a"} clones the default paragraph, while {text:"a",style:"Heading1"} ignores it.
        if (string.IsNullOrEmpty(like) && !hasStyle && IsParagraphSelector(defaultLike)) like = defaultLike;
        if (string.IsNullOrEmpty(like) && !hasStyle && IsTableSelector(defaultLike))
            throw new RpcException(RpcErrorCodes.InvalidParams, string.Join("\n",
                "跟在表格后面插入段落，不能抄这张表的长相。",
                "正确形态：{text:\"同级条款\",like:\"dp_<一段>\"}，或文档头部有 styleId 时用已绑定槽位 style:\"Heading1\"。",
                "下一步：给这段加上 like 指向已有段落，或改用样式模板槽位。"));
        List<RunProperties>? likeRunProps = null;
        Paragraph para;
        if (!string.IsNullOrEmpty(like))
        {
            // The clone comes from this same document. Its run properties are kept so that new
            // runs can reuse them in order.
            para = CloneLikeParagraph(doc, doc, like!, used);
            likeRunProps = RunRprsOf(para);
        }
        else if (hasStyle && styleClone is not null)
        {
            if (styleClone.Spec.TryStyleSlot(st.GetString()!, out var sloc))
            {
                // The slot's selector is fetched again with RequireStyleSlot, and the paragraph is
                // cloned from the template document into this one. The slot found above then sets
                // its heading outline.
                para = CloneLikeParagraph(styleClone.Source, doc, styleClone.Spec.RequireStyleSlot(st.GetString()!), used);
                StyleTemplateCreateSpec.ApplyHeadingOutline(para, sloc);
                likeRunProps = RunRprsOf(para);
            }
            else
            {
                var requestedStyle = st.GetString() ?? "";
                // A style that is not a template slot is checked against this document's own
                // styles before the paragraph is built.
                CheckStyleDefined(doc, requestedStyle);
                para = new Paragraph { ParagraphId = ParaIds.New(used) };
                para.ParagraphProperties = new ParagraphProperties { ParagraphStyleId = new ParagraphStyleId { Val = requestedStyle } };
                // Only the inherited numbering carries over, so the styled paragraph stays in the
                // surrounding list while its other inherited formatting is dropped.
                var numPr = inherit?.NumberingProperties;
                if (numPr is not null)
                    para.ParagraphProperties.NumberingProperties = (NumberingProperties)numPr.CloneNode(true);
            }
        }
        else if (hasStyle)
        {
            var requestedStyle = st.GetString() ?? "";
            CheckStyleDefined(doc, requestedStyle);
            para = new Paragraph { ParagraphId = ParaIds.New(used) };
            para.ParagraphProperties = new ParagraphProperties { ParagraphStyleId = new ParagraphStyleId { Val = requestedStyle } };
            var numPr = inherit?.NumberingProperties;
            if (numPr is not null)
                para.ParagraphProperties.NumberingProperties = (NumberingProperties)numPr.CloneNode(true);
        }
        else if (inherit is not null)
        {
            para = new Paragraph { ParagraphId = ParaIds.New(used) };
            // A deep clone leaves the caller's inherit element untouched, so it can serve later
            // blocks in the same batch.
            para.ParagraphProperties = (ParagraphProperties)inherit.CloneNode(true);
        }
        else if (styleClone is not null)
        {
            // With no like, style or inherit, the template's body slot gives the paragraph its
            // look. If that slot is missing, the paragraph is left bare.
            if (styleClone.Spec.TryStyleSlot("body", out _))
            {
                para = CloneLikeParagraph(styleClone.Source, doc, styleClone.Spec.RequireStyleSlot("body"), used);
                likeRunProps = RunRprsOf(para);
            }
            else
                para = new Paragraph { ParagraphId = ParaIds.New(used) };
        }
        else para = new Paragraph { ParagraphId = ParaIds.New(used) };
        // The block's leading text is checked against the paragraph as built so far, before props
        // or runs are added.
        NumberingGuard.RejectManualNumberOnOrderedParagraph(doc, para, LeadingText(block), false);
        // props are applied last over whichever base was chosen, so they override it.
        if (block.TryGetProperty("props", out var pp) && pp.ValueKind == JsonValueKind.Object)
        {
            para.ParagraphProperties ??= new ParagraphProperties();
            ApplyParaProps(para.ParagraphProperties, pp);
        }
        if (block.TryGetProperty("runs", out var runs) && runs.ValueKind == JsonValueKind.Array)
        {
            // A cloned paragraph's own runs are removed before the new ones go in. Their
            // properties were already captured in likeRunProps.
            if (likeRunProps is not null) ClearParagraphRuns(para);
            var ri = 0;
            foreach (var r in runs.EnumerateArray())
            {
                // Run number ri takes its base from the clone's runs through PickRunRpr. A
                // paragraph chosen by style alone gives runs no base, so the style governs.
                // Otherwise inheritRun applies.
                RunProperties? baseRpr = likeRunProps is not null ? PickRunRpr(likeRunProps, ri) : (hasStyle ? null : inheritRun);
                AppendRun(doc, para, r, baseRpr);
                ri++;
            }
        }
        else if (block.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
            if (likeRunProps is not null) ReplaceParagraphText(para, text.GetString() ?? "");
            else para.AppendChild(TextRun(text.GetString() ?? "", hasStyle ? null : (RunProperties?)inheritRun?.CloneNode(true)));
        return para;
    }

    /// <summary>
    /// Returns the block's text, or else the first run holding string text, or an empty string. For
    /// example, runs [{link:"…"},{text:"1."}] yield "1." because the first run has no text.
    /// </summary>
    static string LeadingText(JsonElement block)
    {
        if (block.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String) return t.GetString() ?? "";
        if (block.TryGetProperty("runs", out var runs) && runs.ValueKind == JsonValueKind.Array)
            foreach (var r in runs.EnumerateArray())
                if (r.TryGetProperty("text", out var v) && v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
        return "";
    }

    // run 级 link:"https://…" 变外链；footnote:"注文" 变 run 尾的脚注引用。
    // 同一个 run 同时带 link 和 footnote 时，锚点是链接，脚注引用落在它后面。
    static void AppendRun(WordprocessingDocument doc, Paragraph para, JsonElement r, RunProperties? baseRpr = null)
    {
        // A link that does not parse as an absolute URI is ignored, and the run is written as
        // plain text.
        if (r.TryGetProperty("link", out var lk) && lk.ValueKind == JsonValueKind.String && Uri.TryCreate(lk.GetString(), UriKind.Absolute, out var uri))
        {
            BuiltinStyles.Ensure(doc, "Hyperlink");
            // The relationship is added as external, and the hyperlink element refers to it by its
            // relationship id.
            var rid = doc.MainDocumentPart!.AddHyperlinkRelationship(uri, true).Id;
            para.AppendChild(new Hyperlink(BuildRun(r, baseRpr, true)) { Id = rid, History = true });
        }
        else para.AppendChild(BuildRun(r, baseRpr, false));
        // The footnote reference always follows the run or hyperlink just appended, so it sits
        // after the anchor text.
        if (r.TryGetProperty("footnote", out var fn) && fn.ValueKind == JsonValueKind.String)
            para.AppendChild(BuildFootnoteRef(doc, fn.GetString() ?? ""));
    }

    // 脚注注文进 footnotes.xml；Word 引用样式是 FootnoteReference，注文样式是 FootnoteText。
    static Run BuildFootnoteRef(WordprocessingDocument doc, string text)
    {
        BuiltinStyles.Ensure(doc, "FootnoteReference");
        BuiltinStyles.Ensure(doc, "FootnoteText");
        var fp = EnsureFootnotesPart(doc);
        // The new id is one above the largest existing id and never below 1. With only the
        // separators -1 and 0, max is 0 and the id is 1. With notes up to 4, it is 5. With an
        // empty list, DefaultIfEmpty gives 0, so the id is 1.
        var id = (int)Math.Max(fp.Footnotes!.Elements<Footnote>().Select(f => f.Id?.Value ?? 0).DefaultIfEmpty(0).Max() + 1, 1);
        fp.Footnotes.Append(new Footnote(new Paragraph(
            new ParagraphProperties(new ParagraphStyleId { Val = "FootnoteText" }),
            new Run(new RunProperties(new RunStyle { Val = "FootnoteReference" }), new FootnoteReferenceMark()),
            new Run(new Text(" " + text) { Space = SpaceProcessingModeValues.Preserve })
        )) { Id = id });
        return new Run(new RunProperties(new RunStyle { Val = "FootnoteReference" }), new FootnoteReference { Id = id });
    }

    static FootnotesPart EnsureFootnotesPart(WordprocessingDocument doc)
    {
        var main = doc.MainDocumentPart!;
        var part = main.FootnotesPart;
        if (part is null)
        {
            part = main.AddNewPart<FootnotesPart>();
            // A new part starts with the separator (-1) and continuation separator (0) notes, so
            // the first added footnote gets id 1.
            part.Footnotes = new Footnotes(
                new Footnote(new Paragraph(new Run(new SeparatorMark()))) { Type = FootnoteEndnoteValues.Separator, Id = -1 },
                new Footnote(new Paragraph(new Run(new ContinuationSeparatorMark()))) { Type = FootnoteEndnoteValues.ContinuationSeparator, Id = 0 });
        }
        // This covers an existing part whose Footnotes root is missing, so the caller can append
        // to it.
        part.Footnotes ??= new Footnotes();
        return part;
    }
}
