/*
 * Validates a Word package against the Microsoft 365 schema and turns each error into an
 * "Id|Description|XPath" signature; CreateBaseline records the pre-edit errors outside w:body, and
 * NewErrors reports any later error whose signature is not in that set.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;

namespace Dorroza.NorraTo.Edit;

/// <summary>结构校验：基线 vs 编辑后。</summary>
public static class DocxValidate
{
    private static readonly OpenXmlValidator Validator = new OpenXmlValidator(
        DocumentFormat.OpenXml.FileFormatVersions.Microsoft365);

    public static HashSet<string> CreateBaseline(WordprocessingDocument doc)
    {
        // Ordinal comparison means two signatures match only when their text is identical.
        var set = new HashSet<string>(StringComparer.Ordinal);
        var errs = Validator.Validate(doc);
        foreach (var e in errs)
        {
            var path = e.Path?.XPath ?? "";
            // Body errors are kept out of the baseline, so every error under w:body is reported as
            // new after editing.
            if (!path.Contains("/w:body", StringComparison.Ordinal))
                set.Add($"{e.Id}|{e.Description}|{path}");
        }
        return set;
    }

    /// <summary>收集当前全部错误的签名（不排除 w:body）。</summary>
    public static HashSet<string> Signatures(WordprocessingDocument doc)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        var errs = Validator.Validate(doc);
        foreach (var e in errs)
            set.Add($"{e.Id}|{e.Description}|{e.Path?.XPath ?? ""}");
        return set;
    }

    public static List<string> NewErrors(HashSet<string> baseline, WordprocessingDocument doc)
    {
        var msgs = new List<string>();
        var errs = Validator.Validate(doc);
        foreach (var e in errs)
        {
            // A null path interpolates as empty text, which matches the "" that CreateBaseline
            // uses in its signatures.
            var sig = $"{e.Id}|{e.Description}|{e.Path?.XPath}";
            if (!baseline.Contains(sig))
                msgs.Add(e.Description + "（" + e.Path?.XPath + "）");
        }
        return msgs;
    }
}
