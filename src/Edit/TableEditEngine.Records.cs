/*
 * Declares the records the table edit engine passes around: resolved content and its optional
 * formatting, a validated data region, and a model cell spanning row and column ranges with a JSON
 * value. Two of the records define their own copy constructors, which `with` expressions use.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Edit;

public static partial class TableEditEngine
{
    public sealed record ResolvedContent(
        IReadOnlyList<OpenXmlElement> Blocks,
        TableCellProperties? CellProperties = null,
        ParagraphProperties? ParagraphProperties = null)
    {
        /// <summary>
        /// Because this copy constructor is written by hand, `with` uses it; it assigns the same
        /// references, so a copy shares the original's Blocks list and property objects.
        /// </summary>
        private ResolvedContent(ResolvedContent original)
        {
            Blocks = original.Blocks;
            CellProperties = original.CellProperties;
            ParagraphProperties = original.ParagraphProperties;
        }
    }

    private sealed record ValidatedDataRegion(
        int Start,
        int End);

    private sealed record ModelCell(
        int RowStart,
        int RowEnd,
        int ColumnStart,
        int ColumnEnd,
        JsonElement Value);

    public sealed partial record ProtectionPolicy
    {
        /// <summary>
        /// A `with` copy gets only what is assigned here, so any property added to ProtectionPolicy
        /// must also be copied here or it keeps its default value.
        /// </summary>
        private ProtectionPolicy(ProtectionPolicy original)
        {
            AllowHeaderWrite = original.AllowHeaderWrite;
            AllowSummaryWrite = original.AllowSummaryWrite;
            AllowNoteWrite = original.AllowNoteWrite;
            DeclaredHeaderRows = original.DeclaredHeaderRows;
            DeclaredSummaryRows = original.DeclaredSummaryRows;
            DeclaredNoteRows = original.DeclaredNoteRows;
        }
    }
}
