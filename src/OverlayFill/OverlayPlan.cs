using System.Collections.Generic;

namespace Dorroza.NorraTo.OverlayFill
{
    // 叠层清单：域名+定位（+效果+测试），不含值。
    public sealed class OverlayBook
    {
        /// <summary>
        /// The book holds only names and locations, with no values.
        /// </summary>
        public required IReadOnlyList<OverlayNode> Nodes { get; init; }
    }

    public abstract class OverlayNode
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
    }

    public sealed class OverlayField : OverlayNode
    {
        public string? Type { get; init; }
        public string? Format { get; init; }
        public int? Decimals { get; init; }
        public IReadOnlyList<string>? Options { get; init; }
        public required IReadOnlyList<OverlayLocation> Locations { get; init; }
    }

    public sealed class OverlayIf : OverlayNode
    {
        public required OverlayTest Test { get; init; }
        public string? Effect { get; init; }
        public required IReadOnlyList<OverlayRange> Ranges { get; init; }
        public required IReadOnlyList<OverlayNode> Children { get; init; }
    }

    public sealed class OverlayEach : OverlayNode
    {
        public string? Join { get; init; }
        public required IReadOnlyList<OverlayRange> Ranges { get; init; }
        public required IReadOnlyList<OverlayNode> Children { get; init; }
    }

    public sealed class OverlayLocation
    {
        public required string FileId { get; init; }
        public required string Dp { get; init; }
        public required string Find { get; init; }
        /// <summary>
        /// Nth starts at 1, so 1 means the first occurrence of Find.
        /// </summary>
        public int Nth { get; init; } = 1; // 第几个（1 起）
        public string? Part { get; init; }
        public string? Place { get; init; }
    }

    public sealed class OverlayRange
    {
        public required string FileId { get; init; }
        /// <summary>
        /// Any value other than "inline" or "rows" is handled as a block range.
        /// </summary>
        public required string Scope { get; init; } // inline/blocks/rows
        public required OverlayRef Begin { get; init; }
        public required OverlayRef End { get; init; }
    }

    public sealed class OverlayRef
    {
        /// <summary>
        /// Only "table" changes behaviour; any other kind is handled as a paragraph ref.
        /// </summary>
        public required string Kind { get; init; } // paragraph/table
        public string? Dp { get; init; }
        /// <summary>
        /// For a table ref, Dps goes from the outermost table inward. Its count sets the nesting
        /// depth, and its last entry is the witness paragraph.
        /// </summary>
        public IReadOnlyList<string>? Dps { get; init; }

        /// <summary>
        /// 本定位的见证 dp：段=dp，表=dps 最后一个（dps 为空时退回 dp）。
        /// </summary>
        public string WitnessDp()
        {
            // The last dp is the innermost one, so it is the paragraph that places the ref.
            if (Kind == "table" && Dps is { Count: >0 } dps) return dps[^1];
            // A table ref with no dps falls back to Dp. A missing or empty dp is an error and is
            // never treated as "no location".
            return string.IsNullOrEmpty(Dp) ? throw new Rpc.RpcException(-32602, "清单里的段/表定位缺 dp。", null) : Dp;
        }
    }

    public sealed class OverlayTest
    {
        public required string FieldId { get; init; }
        public required string Op { get; init; }
        public IReadOnlyList<string>? Values { get; init; }
    }
}
