using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Dorroza.NorraTo.Xlsx;

// sharedStrings：文本单元格存的是下标，读取时查表。
public sealed class XlsxSst
{
    private readonly string[] _items;
    private XlsxSst(string[] items) { _items = items; }

    public static XlsxSst Load(WorkbookPart wb)
    {
        var part = wb.SharedStringTablePart;
        if (part == null) return Empty;
        var list = new List<string>();
        using var r = OpenXmlReader.Create(part);
        while (r.Read())
        {
            // Only items are collected, in document order, so the array index equals the index
            // stored in a shared-string cell. Phonetic guide runs (rPh) are no part of the text.
            if (r.IsStartElement && r.ElementType == typeof(SharedStringItem))
                list.Add(string.Concat(r.LoadCurrentElement()!.Descendants<Text>().Where(t => t.Parent is not PhoneticRun).Select(t => t.Text)));
        }
        return new XlsxSst(list.ToArray());
    }

    /// <summary>
    /// The uint cast rejects negative and too-large indexes in one comparison; the caller treats
    /// null as empty text.
    /// </summary>
    public string? Get(int idx) => (uint)idx >= (uint)_items.Length ? null : _items[idx];

    public static readonly XlsxSst Empty = new XlsxSst(Array.Empty<string>());
}
