/*
 * Turns a create request into a style-template spec and uses it to build Word content. Parse
 * checks the request's three template parameters and reads a version-2 styles.json. It fills one
 * dictionary that maps slot and paragraph ids to selectors, and another that maps table ids to
 * selectors. BuildBlocks then rewrites each content item into a flat block whose "like" selector
 * comes from those dictionaries, and passes it to EditApply.BuildBlocks. List items take a
 * separate route: BuildList clones prototype paragraphs that the list slot's selector finds in the
 * document's own body, and binds ordered lists to a freshly cloned numbering instance. Stamp
 * records the template id as a custom document property.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;
using JsonArray = System.Text.Json.Nodes.JsonArray;
using JsonNode = System.Text.Json.Nodes.JsonNode;
using JsonObject = System.Text.Json.Nodes.JsonObject;

namespace Dorroza.NorraTo.StyleTemplate;

/// <summary>
/// Slots can hold null values for slots that are declared but unbound, because Selector returns
/// null and Parse stores it. Parse always returns an empty Blocks dictionary.
/// </summary>
public sealed record StyleTemplateCreateSpec(
    string Id,
    string TemplatePath,
    IReadOnlyDictionary<string, string> Slots,
    IReadOnlyDictionary<string, string> Tables,
    IReadOnlyDictionary<string, StyleTemplateBlockSpec> Blocks)
{
    /// <summary>
    /// Name of the custom document property that Stamp writes. Stamp replaces an existing property
    /// with this name rather than adding a duplicate.
    /// </summary>
    internal const string StylePropertyName = "dorroza_style_tpl_id";
    /// <summary>
    /// Standard FMTID of the OLE user-defined property set, which Word uses for custom document
    /// properties.
    /// </summary>
    private const string UserDefinedFmtId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}";

    /// <summary>
    /// Parse checks only that each of these keys is present. A key whose selector is null still
    /// passes here, and RequireSlot rejects it later when it is used.
    /// </summary>
    private static readonly string[] RequiredSlots =
    [
        "documentTitle", "documentSubtitle", "heading1", "heading2", "heading3", "heading4",
        "heading5", "heading6", "unorderedList", "orderedList", "multilevelOrderedList",
    ];

    /// <summary>
    /// Ids that the paragraphs array must define. They land in the same dictionary as the slots.
    /// </summary>
    private static readonly string[] RequiredParagraphs = ["body"];
    public const string RetiredStructureBlockMessage =
        "样式模板不再支持结构片段。不要传 block.template。签署页、落款用普通段落或表格。";

    /// <summary>
    /// Validates in a fixed order and throws an InvalidParams RpcException at the first problem.
    /// Nothing is built until every check has passed.
    /// </summary>
    public static StyleTemplateCreateSpec Parse(JsonElement request)
    {
        var id = String(request, "styleId");
        var path = String(request, "styleTemplatePath");
        var stylesPath = String(request, "styleTemplateStylesPath");
        // No template parameter at all gives one error. Only some of the three gives a different
        // error asking for all of them together.
        var hasStyleTemplate = id is not null || path is not null || stylesPath is not null;
        if (!hasStyleTemplate)
            throw new RpcException(RpcErrorCodes.InvalidParams,
                "docx.create 必须提供样式模板参数：styleId、styleTemplatePath、styleTemplateStylesPath");
        if (id is null || path is null || stylesPath is null)
            throw new RpcException(RpcErrorCodes.InvalidParams, "模板创建需要同时提供 styleId、styleTemplatePath、styleTemplateStylesPath");
        if (!File.Exists(path)) throw new RpcException(RpcErrorCodes.InvalidParams, $"样式模板文件不存在：{path}");
        if (!File.Exists(stylesPath)) throw new RpcException(RpcErrorCodes.InvalidParams, $"样式模板 styles.json 不存在：{stylesPath}");
        // The parsed document is disposed when Parse returns. Every value kept from it has already
        // been copied out as a string.
        using var stylesJson = JsonDocument.Parse(File.ReadAllText(stylesPath));
        var root = stylesJson.RootElement;
        // Requires a numeric version equal to 2 and a "slots" property that is a JSON object.
        if (!root.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.Number ||
            version.GetInt32() != 2 || !root.TryGetProperty("slots", out var stylesJsonSlots) ||
            stylesJsonSlots.ValueKind != JsonValueKind.Object)
            throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板 styles.json 不是当前 version=2 格式");

        var slots = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in stylesJsonSlots.EnumerateObject())
        {
            // These three slot names are skipped and never stored, so they cannot be resolved
            // later through RequireSlot.
            if (property.Name is "header" or "footer" or "tableOfContents") continue;
            if (property.Value.ValueKind != JsonValueKind.Object)
                throw new RpcException(RpcErrorCodes.InvalidParams, $"样式模板槽位 {property.Name} 必须是对象");
            // A later paragraph entry with the same id as a slot overwrites that slot's selector,
            // because both loops write to this dictionary.
            slots[property.Name] = Selector(property.Value, $"样式模板槽位 {property.Name}");
        }
        // Checks key presence only, not whether the selector is bound.
        if (RequiredSlots.Any(slot => !slots.ContainsKey(slot)))
            throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板 styles.json 缺少当前版本要求的槽位");
        if (!root.TryGetProperty("paragraphs", out var paragraphs) || paragraphs.ValueKind != JsonValueKind.Array)
            throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板 styles.json 缺少 paragraphs 数组");
        foreach (var paragraph in paragraphs.EnumerateArray())
        {
            var paragraphId = String(paragraph, "id");
            if (string.IsNullOrWhiteSpace(paragraphId))
                throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板 paragraphs 项缺少 id");
            // Paragraph ids share the slot dictionary, so a custom paragraph id can also be
            // reached through RoleForOrNull's fallback.
            slots[paragraphId] = Selector(paragraph, $"段落样式 {paragraphId}");
        }
        if (RequiredParagraphs.Any(slot => !slots.ContainsKey(slot)))
            throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板 styles.json 缺少当前版本要求的段落样式");
        if (!root.TryGetProperty("tables", out var tables) || tables.ValueKind != JsonValueKind.Array)
            throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板 styles.json 缺少 tables 数组");
        // Table ids are compared ordinally. A repeated id keeps the last selector.
        var tableSlots = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var table in tables.EnumerateArray())
        {
            var tableId = String(table, "id");
            if (string.IsNullOrWhiteSpace(tableId))
                throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板 tables 项缺少 id");
            tableSlots[tableId] = Selector(table, $"表格样式 {tableId}");
        }
        // At least one table entry is required, so RequireTableSlot's fallback to the first key
        // always has a key to use.
        if (tableSlots.Count == 0)
            throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板 styles.json 至少需要一个表格样式");
        // The "blocks" array must exist, but its contents are never read.
        if (!root.TryGetProperty("blocks", out var blocks) || blocks.ValueKind != JsonValueKind.Array)
            throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板 styles.json 缺少 blocks 数组");
        // Blocks is passed as an empty dictionary.
        return new StyleTemplateCreateSpec(id, path, slots, tableSlots, new Dictionary<string, StyleTemplateBlockSpec>(StringComparer.Ordinal));
    }

    /// <summary>
    /// Stamps the style template id onto the produced document as a custom property.
    /// </summary>
    public void Stamp(WordprocessingDocument doc)
    {
        // Creates the custom properties part and its root element when they are missing.
        var cp = doc.CustomFilePropertiesPart ?? doc.AddCustomFilePropertiesPart();
        var properties = cp.Properties ?? (cp.Properties = new DocumentFormat.OpenXml.CustomProperties.Properties());
        // Removes the first property with the stamp name, so stamping again replaces the value
        // instead of adding a second entry.
        properties.Elements<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>()
            .FirstOrDefault(p => string.Equals(p.Name?.Value, StylePropertyName, StringComparison.Ordinal))?.Remove();
        // The new id is the largest existing id plus one, and a missing id counts as 1. With ids 2
        // and 3 this gives 4; with no properties it gives 1 + 1 = 2.
        var nextPropertyId = properties.Elements<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>()
            .Select(p => p.PropertyId?.Value ?? 1).DefaultIfEmpty(1).Max() + 1;
        // Math.Max keeps the property id at 2 or above, since ids 0 and 1 are reserved in OLE
        // property sets.
        properties.AppendChild(new DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty
        {
            VTLPWSTR = new DocumentFormat.OpenXml.VariantTypes.VTLPWSTR(Id),
            FormatId = UserDefinedFmtId,
            PropertyId = Math.Max(2, nextPropertyId),
            Name = StylePropertyName,
        });
        // Saves the part's root element so the change is written to the package.
        properties.Save();
    }

    // ---- content mapping ----------------------------------------------------

    public List<OpenXmlElement> BuildBlocks(WordprocessingDocument doc, JsonElement content,
        SectionProperties? section)
    {
        // Each content item is built separately, and the results are appended in request order.
        var output = new List<OpenXmlElement>();
        // One id set is shared by every item so that drawing ids stay unique across the whole
        // call, not just within one item.
        var drawingIds = CloneSafety.DocPropertyIds(doc);
        // content must be a JSON array, because EnumerateArray throws on any other kind.
        var requestBlocks = content.EnumerateArray().ToList();
        for (var index = 0; index < requestBlocks.Count; index++)
        {
            var item = requestBlocks[index];
            // Retired: no active template has structure blocks. Fail loudly rather than
            // silently falling into the body path.
            if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("block", out var retiredBlock) &&
                retiredBlock.ValueKind == JsonValueKind.Object)
                throw new RpcException(RpcErrorCodes.InvalidParams, RetiredStructureBlockMessage);
            // A list object bypasses MapBlock. The same document is both the destination and the
            // prototype source, so list prototypes are found in this document's own body.
            if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("list", out var listNode) &&
                listNode.ValueKind == JsonValueKind.Object)
            {
                output.AddRange(BuildList(doc, listNode, doc));
                continue;
            }
            // Headings get the outline level of their slot, so they appear in the heading tree.
            var headingSlot = item.ValueKind == JsonValueKind.Object &&
                item.TryGetProperty("style", out var styleNode) && styleNode.ValueKind == JsonValueKind.String &&
                TryStyleSlot(styleNode.GetString()!, out var stampedSlot)
                    ? stampedSlot : null;
            // Any style that resolves to a slot sets headingSlot, including "body" or a custom
            // paragraph id. ApplyHeadingOutline then does nothing for slots that are not headings.
            var mapped = MapBlock(item);
            // EditApply.BuildBlocks takes a JSON array, so the one mapped block is wrapped in a
            // single-element array and parsed again.
            using var single = JsonDocument.Parse(new JsonArray(mapped).ToJsonString());
            // The StyleCloneContext gives EditApply access to this spec while it copies styles
            // into doc.
            var built = EditApply.BuildBlocks(doc, single.RootElement, null, section,
                styleClone: new StyleCloneContext(this, doc), drawingIds: drawingIds);
            // The outline level goes on every paragraph the item produced.
            if (headingSlot is not null)
                foreach (var paragraph in built.OfType<Paragraph>())
                    ApplyHeadingOutline(paragraph, headingSlot);
            output.AddRange(built);
        }
        return output;
    }

    /// <summary>
    /// Produces a fresh JsonObject, so removing or adding keys never touches the request's
    /// JsonElement.
    /// </summary>
    private JsonNode MapBlock(JsonElement item)
    {
        JsonObject block;
        // A bare string becomes {"text": ...}. A JSON null string value becomes empty text.
        if (item.ValueKind == JsonValueKind.String) block = new JsonObject { ["text"] = item.GetString() ?? "" };
        else if (JsonNode.Parse(item.GetRawText())?.AsObject() is { } parsed) block = parsed;
        else throw new RpcException(RpcErrorCodes.InvalidParams, "content 块必须是字符串或对象");

        // For tables, the table's "template" name is swapped for a table selector in "like".
        // Template is dropped from the nested table object so that only the selector is passed on.
        if (block["table"] is not null)
        {
            block["like"] = RequireTableSlot(
                block["table"]?["template"]?.GetValue<string>());
            if (block["table"] is JsonObject table) table.Remove("template");
            return block;
        }
        // Images, breaks, section breaks and tables of contents take no style selector and keep
        // whatever fields they came with.
        if (block["image"] is not null || block["break"] is not null ||
            block["sectionBreak"] is not null || block["toc"] is not null)
            return block;

        // Every other block gets the selector of its style's slot. For example,
        // {"text":"x","style":"h2"} becomes {"text":"x","like":Slots["heading2"]}, and a missing
        // style maps to "body".
        block["like"] = RequireSlot(RoleFor(block["style"]?.GetValue<string>()));
        block.Remove("style");
        return block;
    }

    /// <summary>
    /// Prototypes come from prototypesFrom's body, and numbering instances and drawing ids are
    /// created in dest. BuildBlocks passes the same document for both.
    /// </summary>
    public List<OpenXmlElement> BuildList(WordprocessingDocument dest, JsonElement list, WordprocessingDocument prototypesFrom)
    {
        // Only a literal JSON true makes the list ordered.
        var ordered = list.TryGetProperty("ordered", out var o) && o.ValueKind == JsonValueKind.True;
        var items = list.TryGetProperty("items", out var it) && it.ValueKind == JsonValueKind.Array
            ? it.EnumerateArray().ToList() : [];
        // An empty or absent items array returns nothing and creates no numbering instance.
        if (items.Count == 0) return [];
        // One item with a level above 0, after clamping, is enough to choose the multilevel slot.
        var multilevel = items.Any(item => ListLevel(item) > 0);
        // All items are checked for manual numbers before anything is cloned, so a rejected list
        // leaves the documents untouched.
        foreach (var item in items)
            RejectManualNumberOnOrderedList(ordered, multilevel, ListItemText(item));
        // Unordered lists use "unorderedList" whatever their levels. Ordered lists choose between
        // the flat slot and the multilevel slot.
        var slot = !ordered ? "unorderedList" : multilevel ? "multilevelOrderedList" : "orderedList";
        var selector = RequireSlot(slot);
        var body = prototypesFrom.MainDocumentPart?.Document?.Body
            ?? throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板缺少 Word 正文");
        // The selector's range may contain non-paragraph elements, which are ignored. An empty
        // result fails on the next line.
        var prototypes = ResolveListPrototypes(body, selector);
        if (prototypes.Count == 0) throw new RpcException(RpcErrorCodes.InvalidParams, "列表槽位没有绑定列表段落：" + selector);
        var resolver = new StyleResolver(prototypesFrom);
        // Prototypes are grouped by their effective list level. Paragraphs with no numbering count
        // as level 0.
        var prototypesByLevel = prototypes.GroupBy(paragraph => ParagraphListLevel(resolver, paragraph))
            .ToDictionary(group => group.Key, group => group.ToList());
        // Per-level counters that cycle through the prototypes available at each level.
        var nextByLevel = new Dictionary<int, int>();
        // The first prototype's effective numbering is the source for the cloned instance, and it
        // is the fallback numId for unordered levels.
        NumberingProperties? sourceNumbering = resolver.EffectiveNumberingProperties(prototypes[0]);
        // Word needs a concrete num instance owned by list content. Reusing the template's
        // selected prototype num id would let repeated generated lists continue numbering.
        int? listNumId = ordered
            ? CloneNumberingInstance(dest, sourceNumbering, prototypesFrom)
            : null;
        // Computed once, so every cloned item gets drawing ids that do not collide with each
        // other.
        var docPropertyIds = CloneSafety.DocPropertyIds(dest);
        var output = new List<OpenXmlElement>();
        foreach (var item in items)
        {
            var level = ListLevel(item);
            // A missing level is an error only for the multilevel ordered slot. Other slots fall
            // back to the level-0 prototypes, or to all prototypes when there are none at level 0.
            if (!prototypesByLevel.TryGetValue(level, out var candidates) || candidates.Count == 0)
            {
                if (slot == "multilevelOrderedList") throw MissingListLevel(slot, level);
                candidates = prototypesByLevel.GetValueOrDefault(0) ?? prototypes;
            }
            // Round-robin pick. With level-0 prototypes A and B, three level-0 items use A, B, A.
            var index = nextByLevel.GetValueOrDefault(level);
            nextByLevel[level] = index + 1;
            var prototype = candidates[index % candidates.Count];
            var clone = CloneListParagraph(prototype, ListItemText(item));
            // Clone ids are prepared before numbering is bound. The numbering steps below only
            // touch paragraph properties.
            CloneSafety.Prepare(clone, docPropertyIds);
            // Ordered items all share the one fresh instance at their own level. Unordered items
            // keep the prototype's numbering unless the level differs.
            if (ordered)
                BindClonedListNumbering(clone, listNumId!.Value, level, slot,
                    resolver.EffectiveNumberingProperties(prototype));
            else
                AlignUnorderedListLevel(clone, prototype, resolver, sourceNumbering, level, slot);
            output.Add(clone);
        }
        return output;
    }

    /// <summary>
    /// Renumbers one cloned instance without changing its shared abstract level format.
    /// </summary>
    private static void BindClonedListNumbering(
        Paragraph paragraph,
        int listNumId,
        int level,
        string selector,
        NumberingProperties? sourceNumbering)
    {
        // The clone's direct numPr is used when present. Otherwise the prototype's effective
        // numbering, which may come from its style, is copied in.
        paragraph.ParagraphProperties ??= new ParagraphProperties();
        var numbering = paragraph.ParagraphProperties.NumberingProperties;
        if (numbering is null)
        {
            if (sourceNumbering is null)
                throw new RpcException(RpcErrorCodes.InvalidParams, "列表样例缺少编号属性：" + selector);
            numbering = (NumberingProperties)sourceNumbering.CloneNode(true);
        }
        paragraph.ParagraphProperties.NumberingProperties = numbering;
        // Only the instance id and level change. The abstract definition the instance points to
        // still controls glyphs and indentation.
        numbering.NumberingId = new NumberingId { Val = listNumId };
        numbering.NumberingLevelReference = new NumberingLevelReference { Val = level };
    }

    /// <summary>
    /// Matches Word's live level when the cloned prototype's direct numPr is absent or points
    /// elsewhere. The abstract level still owns glyph, indentation, and text formatting.
    /// </summary>
    private static void AlignUnorderedListLevel(
        Paragraph paragraph,
        Paragraph prototype,
        StyleResolver resolver,
        NumberingProperties? sourceNumbering,
        int level,
        string selector)
    {
        // When the requested level equals the prototype's effective level, the clone is left
        // untouched, so numbering inherited from the style stays inherited.
        if (level == ParagraphListLevel(resolver, prototype)) return;
        // The prototype's direct numId is preferred. The first prototype's effective numId is the
        // fallback.
        var numId = prototype.ParagraphProperties?.NumberingProperties?.NumberingId?.Val?.Value
            ?? sourceNumbering?.NumberingId?.Val?.Value
            ?? throw new RpcException(RpcErrorCodes.InvalidParams, "列表样例缺少编号属性：" + selector);
        paragraph.ParagraphProperties ??= new ParagraphProperties();
        // Replaces any numPr the clone had with one that names the requested level.
        paragraph.ParagraphProperties.NumberingProperties = new NumberingProperties(
            new NumberingLevelReference { Val = level },
            new NumberingId { Val = numId });
    }

    /// <summary>
    /// Level 0 when the paragraph has no effective numbering or no ilvl.
    /// </summary>
    private static int ParagraphListLevel(StyleResolver resolver, Paragraph paragraph) =>
        resolver.EffectiveNumberingProperties(paragraph)?.NumberingLevelReference?.Val?.Value ?? 0;

    /// <summary>
    /// Section properties are stripped so that cloning a prototype that ends a section does not
    /// insert a section break into the list.
    /// </summary>
    private static Paragraph CloneListParagraph(Paragraph prototype, string text)
    {
        var clone = (Paragraph)prototype.CloneNode(true);
        clone.ParagraphProperties?.RemoveAllChildren<SectionProperties>();
        EditApply.ReplaceParagraphText(clone, text);
        return clone;
    }

    /// <summary>
    /// RequireRange resolves the selector against the body and throws when it cannot. Only
    /// paragraphs are kept.
    /// </summary>
    private static List<Paragraph> ResolveListPrototypes(Body body, string selector) =>
        StyleSelectors.RequireRange(body, selector, "列表槽位").OfType<Paragraph>().ToList();

    /// <summary>
    /// Word numbering is document state, not disposable clone decoration. Each generated list
    /// is bound to a fresh w:num instance so it does not continue an earlier list's numbering.
    /// </summary>
    private static int CloneNumberingInstance(
        WordprocessingDocument dest,
        NumberingProperties? numberingProperties,
        WordprocessingDocument numberingSource)
    {
        // The prototype must carry an effective numId. Without one the list cannot be given its
        // own instance, and an error is raised.
        var sourceId = numberingProperties?.NumberingId?.Val?.Value
            ?? throw new RpcException(RpcErrorCodes.InvalidParams,
                "列表样例的编号定义不完整，无法让每个列表从 1 重新编号。请用户到样式模板详情页重新绑定列表样例。");
        // Makes sure the source instance and its abstract definition exist in dest. When dest is
        // the source document this returns at once.
        EnsureNumberingInstance(dest, numberingSource, sourceId);
        var destination = dest.MainDocumentPart?.NumberingDefinitionsPart?.Numbering
            ?? throw new RpcException(RpcErrorCodes.InvalidParams,
                "列表样例的编号定义不完整，无法让每个列表从 1 重新编号。请用户到样式模板详情页重新绑定列表样例。");
        // The clone is taken from dest's own copy of the instance.
        var source = destination.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == sourceId)
            ?? throw new RpcException(RpcErrorCodes.InvalidParams,
                "列表样例的编号定义不完整，无法让每个列表从 1 重新编号。请用户到样式模板详情页重新绑定列表样例。");
        // The new id is the highest existing numId plus one. With ids 1, 2 and 5 it is 6.
        var nextId = destination.Elements<NumberingInstance>()
            .Select(n => n.NumberID?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;
        var instance = (NumberingInstance)source.CloneNode(true);
        instance.NumberID = nextId;
        // HeadingNumbering.RestartInstance works on the clone before it is appended, and each
        // BuildList call gets its own instance.
        HeadingNumbering.RestartInstance(destination, instance);
        destination.AppendChild(instance);
        // Saved right away so the returned id is backed by the part.
        destination.Save();
        return nextId;
    }

    private static void EnsureNumberingInstance(
        WordprocessingDocument dest,
        WordprocessingDocument source,
        int sourceId)
    {
        // Creates the numbering part when dest has none. An error is raised only when the main
        // part itself is missing.
        var destinationPart = dest.MainDocumentPart?.NumberingDefinitionsPart
            ?? dest.MainDocumentPart?.AddNewPart<NumberingDefinitionsPart>()
            ?? throw new RpcException(RpcErrorCodes.InvalidParams, "目标文档缺少正文");
        destinationPart.Numbering ??= new Numbering();
        // An instance with the same id already in dest is reused as is, without comparing its
        // content.
        if (destinationPart.Numbering.Elements<NumberingInstance>().Any(item => item.NumberID?.Value == sourceId))
            return;

        var sourceNumbering = source.MainDocumentPart?.NumberingDefinitionsPart?.Numbering
            ?? throw new RpcException(RpcErrorCodes.InvalidParams,
                "列表样例的编号定义不完整，无法让每个列表从 1 重新编号。请用户到样式模板详情页重新绑定列表样例。");
        var instance = sourceNumbering.Elements<NumberingInstance>()
            .FirstOrDefault(item => item.NumberID?.Value == sourceId)
            ?? throw new RpcException(RpcErrorCodes.InvalidParams,
                "列表样例的编号定义不完整，无法让每个列表从 1 重新编号。请用户到样式模板详情页重新绑定列表样例。");
        // The abstract definition is copied only when dest lacks that abstract id. If the source
        // lacks it too, the instance is still copied.
        var abstractId = instance.AbstractNumId?.Val?.Value;
        if (abstractId.HasValue && destinationPart.Numbering.Elements<AbstractNum>()
            .All(item => item.AbstractNumberId?.Value != abstractId))
        {
            var sourceAbstract = sourceNumbering.Elements<AbstractNum>()
                .FirstOrDefault(item => item.AbstractNumberId?.Value == abstractId);
            if (sourceAbstract is not null)
                destinationPart.Numbering.AppendChild((AbstractNum)sourceAbstract.CloneNode(true));
        }
        // The instance is appended after its abstract definition, which keeps abstract definitions
        // ahead of the instances that use them.
        destinationPart.Numbering.AppendChild((NumberingInstance)instance.CloneNode(true));
        destinationPart.Numbering.Save();
    }

    /// <summary>
    /// BuildBlocks reaches this only for the multilevel ordered slot, so in that path the message
    /// uses the last switch arm and the ordered example.
    /// </summary>
    private static RpcException MissingListLevel(string slot, int level)
    {
        var kind = slot switch { "unorderedList" => "无序列表", "orderedList" => "有序列表", _ => "有序列表（层级）" };
        var shape = slot == "unorderedList"
            ? """{"list":{"ordered":false,"items":["事项"]}}"""
            : """{"list":{"ordered":true,"items":["岗位安排"]}}""";
        return new RpcException(RpcErrorCodes.InvalidParams,
            $"这份样式的{kind}样例没有 level:{level} 这一层。\n正确形态：{shape}\n下一步：请用户到样式模板详情页把「{kind}」绑到含该层的样例，或不要写 level:{level}。");
    }

    /// <summary>
    /// Unordered lists are never rejected. For ordered lists, any prefix that NumberingGuard
    /// reports fails the whole request.
    /// </summary>
    internal static void RejectManualNumberOnOrderedList(bool ordered, bool multilevel, string text)
    {
        if (ordered && NumberingGuard.LeadingManualNumber(text, false) is { } prefix)
        {
            var kind = multilevel ? "有序列表（层级）" : "有序列表";
            var shape = multilevel
                ? """{"list":{"ordered":true,"items":[{"text":"子项","level":1}]}}"""
                : """{"list":{"ordered":true,"items":["岗位安排"]}}""";
            throw new RpcException(RpcErrorCodes.InvalidParams,
                $"这段{kind}由样式提供自动编号，列表项却以「{prefix}」开头会双重编号。\n正确形态：{shape}\n下一步：去掉开头序号，只留正文再试。");
        }
    }

    /// <summary>
    /// String items are used as they are, and object items use their "text" property.
    /// </summary>
    internal static string ListItemText(JsonElement item) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty("text", out var text)
            ? text.GetString() ?? ""
            : item.GetString() ?? "";

    /// <summary>
    /// Levels are clamped to Word's nine list levels, 0 to 8. So 12 becomes 8 and -1 becomes 0, and
    /// a missing or non-integer level is 0.
    /// </summary>
    internal static int ListLevel(JsonElement item) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty("level", out var level) &&
        level.ValueKind == JsonValueKind.Number && level.TryGetInt32(out var value)
            ? Math.Clamp(value, 0, 8)
            : 0;

    // ---- template block → flat block object ---------------------------------

    public bool TryStyleSlot(string style, out string slot)
    {
        // The out value is empty whenever the method returns false.
        slot = "";
        if (string.IsNullOrWhiteSpace(style)) return false;
        // Accepts the fixed aliases and any exact slot key, but not an empty style. RoleFor would
        // map an empty style to body.
        if (RoleForOrNull(style) is not { } role) return false;
        slot = role;
        return true;
    }

    /// <summary>
    /// An empty style maps to the body selector, and an unknown style throws.
    /// </summary>
    public string RequireStyleSlot(string style) => RequireSlot(RoleFor(style));

    /// <summary>
    /// Gives a paragraph of a heading slot the matching outline level.
    /// </summary>
    internal static void ApplyHeadingOutline(Paragraph paragraph, string slot)
    {
        // OOXML outline levels start at zero, so heading1 gets 0 and heading6 gets 5. Other slots
        // get no outline level.
        int? level = slot switch
        {
            "heading1" => 0, "heading2" => 1, "heading3" => 2, "heading4" => 3, "heading5" => 4,
            "heading6" => 5,
            _ => null,
        };
        if (level is not { } value) return;
        paragraph.ParagraphProperties ??= new ParagraphProperties();
        paragraph.ParagraphProperties.OutlineLevel =
            new OutlineLevel { Val = value };
    }

    /// <summary>
    /// A slot that is missing, null or whitespace counts as unbound and raises an error naming it.
    /// </summary>
    private string RequireSlot(string slot)
    {
        if (Slots.TryGetValue(slot, out var selector) && !string.IsNullOrWhiteSpace(selector)) return selector;
        throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板 " + Id + " 尚未绑定槽位：" + SlotLabel(slot));
    }

    /// <summary>
    /// Unknown slots, such as custom paragraph ids, appear in messages under their raw key.
    /// </summary>
    private static string SlotLabel(string slot) => slot switch
    {
        "documentTitle" => "文档标题",
        "documentSubtitle" => "文档副标题",
        "heading1" => "一级标题",
        "heading2" => "二级标题",
        "heading3" => "三级标题",
        "heading4" => "四级标题",
        "heading5" => "五级标题",
        "heading6" => "六级标题",
        "body" => "正文",
        "quote" => "引用",
        "unorderedList" => "无序列表",
        "orderedList" => "有序列表",
        "multilevelOrderedList" => "有序列表（层级）",
        _ => slot,
    };

    /// <summary>Named-template lookup for body tables ("template" omitted → "default", else the first named).
    /// Fails — rather than silently dropping the template's table style — when that name has no
    /// style.</summary>
    public string TableSelector(string? template)
    {
        // Same rules as RequireTableSlot: a blank name picks the default table, and an unknown
        // name throws.
        return RequireTableSlot(template);
    }

    // ---- helpers ------------------------------------------------------------

    /// <summary>
    /// Retired: structure blocks are no longer supported, so a stray block.template fails loudly.
    /// </summary>
    public List<OpenXmlElement> CloneBoundBlock(WordprocessingDocument source, JsonElement item) =>
        throw new RpcException(RpcErrorCodes.InvalidParams, RetiredStructureBlockMessage);

    /// <summary>
    /// A blank template picks "default" when that key exists, otherwise the first key the
    /// dictionary enumerates. A named template is never replaced by another one.
    /// </summary>
    private string RequireTableSlot(string? template)
    {
        var key = string.IsNullOrWhiteSpace(template) ? Tables.ContainsKey("default") ? "default" : Tables.Keys.First() : template;
        if (Tables.TryGetValue(key, out var selector) && !string.IsNullOrWhiteSpace(selector)) return selector;
        throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板 " + Id + " 尚未绑定表格样式：" + key);
    }

    /// <summary>
    /// Every call throws the structure-block error.
    /// </summary>
    private StyleTemplateBlockSpec RequireBlockSlot(JsonElement block) =>
        throw new RpcException(
            RpcErrorCodes.InvalidParams,
            RetiredStructureBlockMessage);

    /// <summary>
    /// An unstyled block is body text.
    /// </summary>
    private string RoleFor(string? style)
    {
        if (string.IsNullOrWhiteSpace(style)) return "body";
        return RoleForOrNull(style)
            ?? throw new RpcException(RpcErrorCodes.InvalidParams, $"未知的语义样式：{style}");
    }

    /// <summary>
    /// Aliases match without regard to case, so "H2" gives heading2. The fallback checks Slots with
    /// the original casing, so a custom id must match exactly.
    /// </summary>
    private string? RoleForOrNull(string style) => style.ToLowerInvariant() switch
    {
        "title" => "documentTitle",
        "subtitle" => "documentSubtitle",
        "heading1" or "h1" => "heading1",
        "heading2" or "h2" => "heading2",
        "heading3" or "h3" => "heading3",
        "heading4" or "h4" => "heading4",
        "heading5" or "h5" => "heading5",
        "heading6" or "h6" => "heading6",
        "body" or "normal" => "body",
        "quote" => "quote",
        _ => Slots.ContainsKey(style) ? style : null,
    };

    /// <summary>
    /// Clones the selector's range from doc's body, gives the copies fresh drawing and paragraph
    /// ids, and then fills in the request's fields.
    /// </summary>
    private static List<OpenXmlElement> CloneTemplateBlock(
        WordprocessingDocument doc,
        StyleTemplateBlockSpec spec,
        JsonElement requestBlock)
    {
        var body = doc.MainDocumentPart?.Document?.Body
            ?? throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板缺少 Word 正文");
        var source = StyleSelectors.RequireRange(body, spec.Selector, "结构片段");
        // Existing paragraph ids are compared without regard to case and passed to ParaIds.New, so
        // the new ids avoid those already in the document.
        var destinationIds = new HashSet<string>(
            doc.MainDocumentPart?.Document?.Descendants<Paragraph>()
                .Select(p => p.ParagraphId?.Value).Where(id => !string.IsNullOrEmpty(id))
                .Select(id => id!) ?? [],
            StringComparer.OrdinalIgnoreCase);
        var clones = source.Select(element => element.CloneNode(true)).ToList();
        var docPropertyIds = CloneSafety.DocPropertyIds(doc);
        foreach (var clone in clones) CloneSafety.Prepare(clone, docPropertyIds);
        // Top-level paragraphs are included, as well as paragraphs nested in tables.
        foreach (var paragraph in clones.SelectMany(NodeAndDescendants<Paragraph>))
            paragraph.ParagraphId = ParaIds.New(destinationIds);
        // The source elements are passed along so field selectors, which resolve against the
        // original body, can be mapped onto the clones.
        ApplyBlockFields(body, spec, requestBlock, source, clones);
        return clones;
    }

    private static void ApplyBlockFields(
        Body body,
        StyleTemplateBlockSpec spec,
        JsonElement requestBlock,
        IReadOnlyList<OpenXmlElement> source,
        IReadOnlyList<OpenXmlElement> clones)
    {
        // A block without a fields object keeps its cloned text unchanged.
        if (!requestBlock.TryGetProperty("fields", out var fields) || fields.ValueKind != JsonValueKind.Object)
            return;
        foreach (var property in fields.EnumerateObject())
        {
            // Field ids are matched exactly. Unknown, unbound or out-of-range fields each raise
            // their own error.
            var field = spec.Fields.FirstOrDefault(f => string.Equals(f.Id, property.Name, StringComparison.Ordinal));
            if (field is null)
                throw new RpcException(RpcErrorCodes.InvalidParams, $"结构片段 {spec.Id} 未定义字段：{property.Name}");
            if (string.IsNullOrWhiteSpace(field.Selector))
                throw new RpcException(RpcErrorCodes.InvalidParams, $"结构片段 {spec.Id} 字段尚未绑定：{property.Name}");
            var paragraph = ParagraphInClones(body, source, clones, field.Selector);
            if (paragraph is null)
                throw new RpcException(RpcErrorCodes.InvalidParams, $"结构片段 {spec.Id} 字段只能绑定该片段范围内的段落：{property.Name}");
            ReplaceParagraphText(paragraph, ValueText(property.Value));
        }
    }

    private static Paragraph? ParagraphInClones(
        Body body,
        IReadOnlyList<OpenXmlElement> source,
        IReadOnlyList<OpenXmlElement> clones,
        string selector)
    {
        // If a block source range starts/ends inside a table, the clone has the same
        // descendant order. Map the selected paragraph occurrence back to its paired object.
        Paragraph targetParagraph = ResolveParagraph(body, selector);
        // Finds the top-level source element that contains the target, then the target's position
        // among its paragraphs in document order. A deep clone keeps that order, so the same
        // position in the paired clone is the copy. For example, the third paragraph inside
        // source[1] maps to the third paragraph inside clones[1].
        for (var i = 0; i < source.Count; i++)
        {
            var descendants = NodeAndDescendants<Paragraph>(source[i]).ToList();
            var occurrence = descendants.FindIndex(p => ReferenceEquals(p, targetParagraph));
            if (occurrence >= 0)
                return i < clones.Count
                    ? NodeAndDescendants<Paragraph>(clones[i]).ElementAtOrDefault(occurrence)
                    : null;
        }
        // Null when the target lies outside the cloned range.
        return null;
    }

    private static Paragraph ResolveParagraph(Body body, string selector) =>
        StyleSelectors.RequireParagraph(body, selector);

    /// <summary>
    /// Numbers keep their raw JSON text, so 1.50 stays "1.50". Booleans become "true" or "false",
    /// and null becomes empty text.
    /// </summary>
    private static string ValueText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
        JsonValueKind.Null => "",
        _ => throw new RpcException(RpcErrorCodes.InvalidParams, "结构片段字段值只支持字符串、数字、布尔或 null"),
    };

    /// <summary>
    /// Puts the field text into the paragraph's first text element and clears the others,
    /// keeping paragraph and run properties. A paragraph without text gets a new run.
    /// </summary>
    private static void ReplaceParagraphText(Paragraph paragraph, string text)
    {
        // Text is written with space preservation, so leading and trailing spaces survive. Emptied
        // text elements stay in place with their runs.
        var texts = paragraph.Descendants<Text>().ToList();
        if (texts.Count == 0)
        {
            paragraph.AppendChild(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
            return;
        }
        texts[0].Text = text;
        texts[0].Space = SpaceProcessingModeValues.Preserve;
        foreach (var extra in texts.Skip(1)) extra.Text = "";
    }

    /// <summary>
    /// Yields the element itself first when it matches, then its matching descendants in document
    /// order, since Descendants leaves out the element itself.
    /// </summary>
    private static IEnumerable<T> NodeAndDescendants<T>(OpenXmlElement element) where T : OpenXmlElement
    {
        if (element is T self) yield return self;
        foreach (var descendant in element.Descendants<T>()) yield return descendant;
    }

    // ---- small JSON readers ----------------------------------------------

    private static string? String(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// An absent property reads as false. A present value that is not a boolean is an error.
    /// </summary>
    private static bool Boolean(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) &&
        value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : element.TryGetProperty(name, out _)
                ? throw new RpcException(RpcErrorCodes.InvalidParams, "样式模板目录属性 " + name + " 必须是布尔值")
                : false;

    // A missing or null selector reads as unbound; any other non-string value fails.
    private static string? Selector(JsonElement element, string label)
    {
        // An empty string is returned as it is, and RequireSlot and RequireTableSlot treat it as
        // unbound.
        if (!element.TryGetProperty("selector", out var selector) || selector.ValueKind == JsonValueKind.Null) return null;
        if (selector.ValueKind == JsonValueKind.String) return selector.GetString();
        throw new RpcException(RpcErrorCodes.InvalidParams, label + " 的 selector 必须是字符串或 null");
    }
}
