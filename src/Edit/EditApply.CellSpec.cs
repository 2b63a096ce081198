using System.Text.Json;

namespace Dorroza.NorraTo.Edit;

public static partial class EditApply
{
    /// <summary>
    /// Record equality compares Paras by list reference, not by contents.
    /// </summary>
    private sealed record CellSpec(
        List<CellPara> Paras,
        int ColSpan, int RowSpan,
        string? Shading,
        string? Align,
        string? VAlign);

    /// <summary>One paragraph of a cell: plain text, or runs, with an optional alignment.</summary>
    private sealed record CellPara(string? Text, JsonElement? Runs, string? Align);
}
