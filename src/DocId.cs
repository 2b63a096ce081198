/*
 * Reads, creates and replaces a GUID string kept in the document's custom file properties under
 * one fixed name. Ensure calls Read first and writes only when no non-empty value is found.
 * Regenerate deletes every property of that name, saves, then calls Ensure so that a fresh GUID is
 * created. Both write paths save the properties part themselves.
 */
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.VariantTypes;

namespace Dorroza.NorraTo;

/// <summary>
/// Keeps a stable document identifier as a custom file property named DorrozaDocId, whose value is
/// a GUID string.
/// </summary>
public static class DocId
{
    private const string PropName = "DorrozaDocId";
    private const string UserDefinedFmtId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}";

    public static string? Read(WordprocessingDocument doc)
    {
        var props = doc.CustomFilePropertiesPart?.Properties;
        if (props is null) return null;
        foreach (var p in props.Elements<CustomDocumentProperty>())
        {
            if (string.Equals(p.Name?.Value, PropName, StringComparison.Ordinal))
            {
                var text = p.VTLPWSTR?.Text;
                // An empty or missing text value counts as no identifier, and only the first
                // property with the name is checked.
                return string.IsNullOrEmpty(text) ? null : text;
            }
        }

        return null;
    }

    public static (string Id, bool Created) Ensure(WordprocessingDocument doc)
    {
        var existing = Read(doc);
        if (existing is not null)
        {
            return (existing, false);
        }

        // Creates the custom properties part and its root element when the document has neither,
        // so the new property has somewhere to go.
        var part = doc.CustomFilePropertiesPart ?? doc.AddCustomFilePropertiesPart();
        var properties =
            part.Properties ??= new Properties();
        // A property of this name with an empty value is replaced, so Read finds the new one.
        foreach (var empty in properties.Elements<CustomDocumentProperty>()
                     .Where(p => string.Equals(p.Name?.Value, PropName, StringComparison.Ordinal)).ToList())
        {
            empty.Remove();
        }

        // Picks one more than the highest property id present, never below 2; with ids 2 and 5
        // already used, the new one gets 6.
        int nextPropId = 2;
        foreach (var existingProp in properties.Elements<CustomDocumentProperty>())
        {
            if (existingProp.PropertyId?.Value is int pid && pid >= nextPropId)
            {
                nextPropId = pid + 1;
            }
        }

        var id = Guid.NewGuid().ToString();
        properties.AppendChild(new CustomDocumentProperty
        {
            VTLPWSTR = new VTLPWSTR(id),
            FormatId = UserDefinedFmtId,
            PropertyId = nextPropId,
            Name = PropName
        });
        properties.Save();
        return (id, true);
    }

    public static string Regenerate(WordprocessingDocument doc)
    {
        var props = doc.CustomFilePropertiesPart?.Properties;
        if (props is not null)
        {
            foreach (var prop in props.Elements<CustomDocumentProperty>()
                         .Where(p => string.Equals(p.Name?.Value, PropName, StringComparison.Ordinal))
                         .ToList())
            {
                prop.Remove();
            }

            props.Save();
        }

        // Read now finds nothing, so Ensure appends a new GUID and reports Created as true.
        return Ensure(doc).Id;
    }
}
