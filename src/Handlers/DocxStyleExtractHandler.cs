/*
 * Returns a style specification for a Word document. If params hold a string "path", that existing
 * .docx is opened read-only and passed to StyleExtract.Extract. Otherwise an in-memory document is
 * built with a minimal body and the built-in styles, and extraction runs on that.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using Dorroza.NorraTo.Edit;
using Dorroza.NorraTo.Rpc;
using Dorroza.NorraTo.StyleTemplate;
using DW = DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Handlers;

public static class DocxStyleExtractHandler
{
    /// <summary>
    /// Work runs synchronously, and the result is wrapped in a completed task.
    /// </summary>
    public static Task<object?> HandleAsync(JsonElement? @params, CancellationToken ct)
    {
        // path 可选：传入时解 .docx 的样式规范；不传则指向内置 Normal 模板
        var path = (@params is { ValueKind: JsonValueKind.Object } p
                    && p.TryGetProperty("path", out var pp) && pp.ValueKind == JsonValueKind.String)
            ? pp.GetString()
            : null;

        if (path is null)
        {
            return Task.FromResult<object?>(ExtractBuiltin());
        }

        // A missing file surfaces as an InvalidParams RPC error.
        if (!File.Exists(path))
        {
            throw new RpcException(RpcErrorCodes.InvalidParams, "文件不存在：" + path);
        }

        using var doc = WordprocessingDocument.Open(path, false);
        return Task.FromResult<object?>(StyleExtract.Extract(doc));
    }

    /// <summary>抽取以双语通用字体为底色的默认模板样式规范（无需输出 docx）。</summary>
    private static Dictionary<string, object> ExtractBuiltin()
    {
        // Extract 只读 Styles 部件 / DocDefaults；主文档部件是必要宿主，仅给最小占位，不影响样式内容。
        using var ms = new MemoryStream();
        using var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new DW.Document(new DW.Body(DefaultSection()));
        // Must run before Extract so the built-in styles exist in the package being read.
        BuiltinStyles.EnsureAll(doc);
        return StyleExtract.Extract(doc);
    }

    /// <summary>
    /// Units are twips: 11906×16838 is A4 portrait, 1440 is one inch and 1800 is 1.25 inches.
    /// </summary>
    private static DW.SectionProperties DefaultSection() => new(
        new DW.PageSize { Width = 11906U, Height = 16838U },
        new DW.PageMargin { Top = 1440, Bottom = 1440, Left = 1800U, Right = 1800U, Header = 851U, Footer = 992U, Gutter = 0U });
}
