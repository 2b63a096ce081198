using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Read;

/// <summary>
/// 表格的逻辑网格（1 起的行、列）：每个格位指向占住它的物理单元格（合并区的左上角 owner）。
/// 几何来自 TableMergeGrid 的 owner 矩阵。
/// </summary>
public sealed class LogicalTableGrid
{
    private readonly TableMergeGrid.Cell?[][] _owners;

    private LogicalTableGrid(TableMergeGrid.Cell?[][] owners, int columnCount)
    {
        _owners = owners;
        ColumnCount = columnCount;
    }

    public int RowCount => _owners.Length;
    public int ColumnCount { get; }

    public static LogicalTableGrid Build(Table table)
    {
        TableMergeGrid.Build(table, out var owners, out int cols);
        return new LogicalTableGrid(owners, cols);
    }

    /// <summary>
    /// The slot at (row, column), 1-based. Out of range → ArgumentOutOfRangeException; a slot that
    /// no cell occupies (gridBefore / gridAfter, a short row) → InvalidOperationException.
    /// </summary>
    public Position At(int row, int column)
    {
        if (row < 1 || row > RowCount || column < 1 || column > ColumnCount)
            throw new ArgumentOutOfRangeException(nameof(row), $"cell ({row},{column}) is outside the {RowCount}x{ColumnCount} grid");
        var owner = _owners[row - 1][column - 1]
            ?? throw new InvalidOperationException($"grid slot ({row},{column}) is not occupied by any cell");
        // The owner's first row is the topmost row above that still holds the same owner here.
        int ownerRow = row;
        while (ownerRow > 1 && ReferenceEquals(_owners[ownerRow - 2][column - 1], owner)) ownerRow--;
        return new Position(owner.Tc, row, column, ownerRow, owner.Start + 1,
            ownerRow + owner.RowSpan - 1, Math.Min(ColumnCount, owner.Start + owner.Span));
    }

    public sealed record Position(TableCell Element, int Row, int Column, int OwnerRow, int OwnerColumn, int RowEnd, int ColumnEnd)
    {
        /// <summary>True when this slot belongs to a merged cell whose owner sits elsewhere.</summary>
        public bool IsCovered => Row != OwnerRow || Column != OwnerColumn;
    }
}
