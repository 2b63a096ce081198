/*
 * Fills a Word document from JSON data. Every story part except comments is rebuilt from clones of
 * its original children. A paragraph or table row that is an opening block marker is expanded once
 * for an if, or once per array item for a loop. Variable placeholders in the remaining paragraphs
 * are replaced with resolved values. Each loop item pushes a scope frame, so its names shadow
 * outer ones. After all parts are filled, any "{{" left over fails the call.
 */
using System.Text.Json;
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.Read;
using Dorroza.NorraTo.Rpc;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.FillTemplate;

public static class TemplateRender
{
    public static string[] Render(WordprocessingDocument doc, JsonElement data)
    {
        var main = doc.MainDocumentPart ?? throw new RpcException(RpcErrorCodes.InvalidParams, "文档缺少主体部件");

        var scope = Scope.Root(data);
        // The same set goes to every CloneSafety.Prepare call of this render, across all parts and
        // all loop copies.
        var usedDocPropertyIds = CloneSafety.DocPropertyIds(doc);
        foreach (var container in DocRoots.AllRoots(main))
        {
            if (container is Comments)
            {
                continue;
            }
            RenderContainer(container, scope, usedDocPropertyIds);
        }

        // The check runs only after every part is filled, and it reports the first leftover found
        // in any part.
        var residual = FindResidual(main);
        if (residual is not null)
        {
            throw new RpcException(-32003,
                $"填充后模板里仍留着未处理的占位符：{residual}。多半是 data 里少了对应字段，或字段名跟模板对不上。请核对 data 的键名后重填。");
        }
        return Array.Empty<string>();
    }

    private static void RenderContainer(OpenXmlElement container, Scope scope, HashSet<uint> usedDocPropertyIds)
    {
        // Each note is rendered on its own children, so a block cannot open in one note and close
        // in another. The note elements themselves are kept.
        if (container is Footnotes or Endnotes)
        {
            foreach (var note in container.ChildElements.ToList())
            {
                ReplaceChildren(note, RenderElements(note.ChildElements.ToList(), scope, usedDocPropertyIds));
            }
            return;
        }
        ReplaceChildren(container, RenderElements(container.ChildElements.ToList(), scope, usedDocPropertyIds));
    }

    private static void ReplaceChildren(OpenXmlElement parent, IReadOnlyList<OpenXmlElement> children)
    {
        parent.RemoveAllChildren();
        foreach (var child in children)
        {
            parent.AppendChild(child);
        }
    }

    private static List<OpenXmlElement> RenderElements(
        IReadOnlyList<OpenXmlElement> items, Scope scope, HashSet<uint> usedDocPropertyIds)
    {
        var output = new List<OpenXmlElement>();
        var index = 0;
        while (index < items.Count)
        {
            // Marker paragraphs are consumed and never copied to the output. A close with no open
            // is simply dropped.
            var marker = items[index] is Paragraph p ? ParaMarker(p) : null;
            if (marker is not null && Placeholder.IsOpen(marker.Kind))
            {
                var closeIdx = FindClose(items, index);
                var body = items.Skip(index + 1).Take(closeIdx - index - 1).ToList();
                // For example, an open at 2 with its close at 5 gives a body of items 3 and 4, and
                // the loop resumes at 6. If no close is found, FindClose returns items.Count, so
                // the body runs to the end.
                output.AddRange(ExpandBlock(marker, body, scope, usedDocPropertyIds, RenderElements));
                index = closeIdx + 1;
                continue;
            }
            if (marker is not null && Placeholder.IsClose(marker.Kind))
            {
                index++;
                continue;
            }

            // Cloning before any change means a loop body rendered several times starts each time
            // from the untouched template.
            var element = items[index].CloneNode(true);
            CloneSafety.Prepare(element, usedDocPropertyIds);
            if (element is Table table)
            {
                // Tables are not substituted here; RenderRows substitutes each row it keeps, after
                // row-level blocks are expanded.
                RenderTableRows(table, scope, usedDocPropertyIds);
            }
            else
            {
                SubstituteVars(element, scope);
            }
            output.Add(element);
            index++;
        }
        return output;
    }

    private static void RenderTableRows(Table table, Scope scope, HashSet<uint> usedDocPropertyIds)
    {
        var templateRows = table.Elements<TableRow>().ToList();
        var expanded = RenderRows(templateRows, scope, usedDocPropertyIds);
        foreach (var old in templateRows)
        {
            old.Remove();
        }
        foreach (var row in expanded)
        {
            table.AppendChild(row);
        }
    }

    private static List<TableRow> RenderRows(
        IReadOnlyList<TableRow> rows, Scope scope, HashSet<uint> usedDocPropertyIds)
    {
        var output = new List<TableRow>();
        var index = 0;
        while (index < rows.Count)
        {
            var marker = RowMarker(rows[index]);
            if (marker is not null && Placeholder.IsOpen(marker.Kind))
            {
                var closeIdx = FindCloseRow(rows, index);
                var body = rows.Skip(index + 1).Take(closeIdx - index - 1).ToList();
                output.AddRange(ExpandBlock(marker, body, scope, usedDocPropertyIds, RenderRows));
                index = closeIdx + 1;
                continue;
            }
            if (marker is not null && Placeholder.IsClose(marker.Kind))
            {
                index++;
                continue;
            }

            var row = (TableRow)rows[index].CloneNode(true);
            CloneSafety.Prepare(row, usedDocPropertyIds);
            // Nested tables get their own row expansion under the current scope before this row's
            // paragraphs are substituted.
            foreach (var nested in row.Descendants<Table>().ToList())
            {
                RenderTableRows(nested, scope, usedDocPropertyIds);
            }
            SubstituteVars(row, scope);
            output.Add(row);
            index++;
        }
        return output;
    }

    private static IEnumerable<T> ExpandBlock<T>(
        Token marker, IReadOnlyList<T> body, Scope scope, HashSet<uint> usedDocPropertyIds,
        Func<IReadOnlyList<T>, Scope, HashSet<uint>, List<T>> recur) where T : OpenXmlElement
    {
        if (marker.Kind == TokenKind.IfOpen)
        {
            // An if renders its body once with the unchanged scope, or not at all. Every other
            // open kind is treated as a loop, with each array item as the innermost frame.
            return Truthy(scope, marker.Name) ? recur(body, scope, usedDocPropertyIds) : [];
        }
        var output = new List<T>();
        foreach (var item in ResolveArray(scope, marker.Name))
        {
            output.AddRange(recur(body, scope.Push(item), usedDocPropertyIds));
        }
        return output;
    }

    private static int FindClose(IReadOnlyList<OpenXmlElement> items, int openIdx)
    {
        // The open marker itself is counted first. The close that brings the depth back to zero is
        // therefore the matching one, and inner pairs are passed over.
        var depth = 0;
        for (var i = openIdx; i < items.Count; i++)
        {
            if (items[i] is not Paragraph p)
            {
                continue;
            }
            var marker = ParaMarker(p);
            if (marker is null)
            {
                continue;
            }
            if (Placeholder.IsOpen(marker.Kind))
            {
                depth++;
            }
            else if (Placeholder.IsClose(marker.Kind) && --depth == 0)
            {
                return i;
            }
        }
        return items.Count;
    }

    private static int FindCloseRow(IReadOnlyList<TableRow> rows, int openIdx)
    {
        var depth = 0;
        for (var i = openIdx; i < rows.Count; i++)
        {
            var marker = RowMarker(rows[i]);
            if (marker is null)
            {
                continue;
            }
            if (Placeholder.IsOpen(marker.Kind))
            {
                depth++;
            }
            else if (Placeholder.IsClose(marker.Kind) && --depth == 0)
            {
                return i;
            }
        }
        return rows.Count;
    }

    private static Token? ParaMarker(Paragraph para)
    {
        var flat = RunFlatten.Flatten(para);
        return Blocks.AsBlockMarker(flat, Blocks.LiveTokens(flat));
    }

    private static Token? RowMarker(TableRow row)
    {
        foreach (var para in row.Descendants<Paragraph>())
        {
            // The nearest row ancestor must be this row, so markers inside a nested table do not
            // count. The first marker paragraph found is used.
            if (para.Ancestors<TableRow>().FirstOrDefault() == row && ParaMarker(para) is { } marker)
            {
                return marker;
            }
        }
        return null;
    }

    private static void SubstituteVars(OpenXmlElement element, Scope scope)
    {
        var paragraphs = element is Paragraph p ? [p] : element.Descendants<Paragraph>().ToList();
        foreach (var para in paragraphs)
        {
            var flat = RunFlatten.Flatten(para);
            var vars = Blocks.LiveTokens(flat).Where(t => t.Kind == TokenKind.Variable).ToList();
            if (vars.Count == 0)
            {
                continue;
            }
            // The edits use the same FlatPara that produced the tokens, as Rebuild needs.
            var edits = vars
                .Select(t => (t.Start, t.End, Resolve(scope, t)))
                .ToList();
            RunFlatten.Rebuild(flat, edits);
        }
    }

    private static string Resolve(Scope scope, Token token)
    {
        // Unlike conditions, a variable that is absent or JSON null is an error rather than an
        // empty string.
        if (!scope.TryResolve(token.Name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            throw new RpcException(RpcErrorCodes.InvalidParams,
                $"缺少字段「{token.Name}」的值：模板这个位置要填它，但 data 里没给（或给了 null）。" +
                $"请在 data 里补上 \"{token.Name}\"。");
        }
        return Stringify(value);
    }

    /// <summary>
    /// Strings are inserted unquoted and booleans in lower case. Numbers, arrays and objects use
    /// raw JSON text, so 3.50 stays "3.50".
    /// </summary>
    private static string Stringify(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => value.GetRawText(),
    };

    private static bool Truthy(Scope scope, string name)
    {
        if (!scope.TryResolve(name, out var value))
        {
            return false;
        }
        // A missing name is false here, not an error. A number is true only if it parses as a
        // non-zero decimal, so a value beyond decimal range is false. Any object, even an empty
        // one, is true.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False or JsonValueKind.Null or JsonValueKind.Undefined => false,
            JsonValueKind.String => value.GetString()?.Length > 0,
            JsonValueKind.Number => value.TryGetDecimal(out var n) && n != 0,
            JsonValueKind.Array => value.GetArrayLength() > 0,
            JsonValueKind.Object => true,
            _ => false,
        };
    }

    private static IEnumerable<JsonElement> ResolveArray(Scope scope, string name)
    {
        // Loops are strict: a missing name or a non-array value throws instead of rendering zero
        // items.
        if (!scope.TryResolve(name, out var value))
        {
            throw new RpcException(RpcErrorCodes.InvalidParams,
                $"缺少循环数据「{name}」：模板有 {{{{#each {name}}}}}，但 data 里没有 \"{name}\"。" +
                "请在 data 里补一个数组。");
        }
        if (value.ValueKind != JsonValueKind.Array)
        {
            throw new RpcException(RpcErrorCodes.InvalidParams,
                $"字段「{name}」用于 {{{{#each}}}} 循环，但它不是数组。请把 \"{name}\" 传成数组（每项一个循环体）。");
        }
        return value.EnumerateArray();
    }

    private static string? FindResidual(MainDocumentPart main)
    {
        foreach (var container in DocRoots.AllRoots(main))
        {
            if (container is Comments)
            {
                continue;
            }
            foreach (var para in container.Descendants<Paragraph>())
            {
                var text = RunFlatten.Flatten(para).Text;
                var i = text.IndexOf("{{", StringComparison.Ordinal);
                if (i >= 0)
                {
                    // The snippet is at most 40 characters from the first "{{", with barriers
                    // shown as spaces. For example, "Dear {{nmae}}," yields "{{nmae}},".
                    return text.Substring(i, Math.Min(40, text.Length - i)).Replace('\n', ' ').Trim();
                }
            }
        }
        return null;
    }

    private sealed class Scope
    {
        private readonly IReadOnlyList<JsonElement> _frames;
        private Scope(IReadOnlyList<JsonElement> frames) => _frames = frames;

        public static Scope Root(JsonElement data) => new([data]);

        public Scope Push(JsonElement element)
        {
            // The frame list is copied, so the parent scope shared by sibling loop items never
            // changes.
            var frames = new List<JsonElement>(_frames) { element };
            return new Scope(frames);
        }

        public bool TryResolve(string name, out JsonElement value)
        {
            // The innermost frame is the only way to reach a loop item that is not an object.
            if (name == "this")
            {
                value = _frames[^1];
                return true;
            }
            // The search runs innermost first and skips frames that are not objects. The name is
            // looked up as one property key; no dotted path is split here.
            for (var i = _frames.Count - 1; i >= 0; i--)
            {
                if (_frames[i].ValueKind == JsonValueKind.Object &&
                    _frames[i].TryGetProperty(name, out value))
                {
                    return true;
                }
            }
            value = default;
            return false;
        }
    }
}
