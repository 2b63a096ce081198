/*
 * Interprets an on/off element by its val attribute in the WordprocessingML namespace. A missing
 * or blank value means on, and only false, 0 or off mean off, ignoring case and surrounding
 * spaces, so " Off " reads as off.
 */
using DocumentFormat.OpenXml;

namespace Dorroza.NorraTo;

internal static class OpenXmlOnOff
{
    private const string WordprocessingNamespace =
        "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    internal static bool IsOn(OpenXmlElement element)
    {
        var value = element.GetAttributes().FirstOrDefault(attribute =>
            attribute.LocalName == "val" && attribute.NamespaceUri == WordprocessingNamespace).Value;
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var normalized = value.Trim().ToLowerInvariant();
        return normalized is not ("false" or "0" or "off");
    }
}
