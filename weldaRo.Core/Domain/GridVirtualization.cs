namespace weldaRo.Core.Domain;

/// <summary>
/// Row arithmetic shared by both guides.
/// </summary>
/// <remarks>
/// Only the rows intersecting the viewport, padded by <see cref="CacheRows"/> on
/// each side, are realized; the full catalogue contributes only scroll extent.
/// Kept pure so the recycling arithmetic is covered away from a bound view.
/// </remarks>
public static class GridVirtualization
{
    /// <summary>Rows kept realized and bound strictly either side of the viewport.</summary>
    public const int CacheRows = 1;

    public static int ColumnsFor(double viewportWidth, double cellWidth)
    {
        if (cellWidth <= 0)
        {
            return 1;
        }

        // A viewport narrower than one cell still gets one column, e.g. width 250 with cell 300
        // gives 1; width 950 with cell 300 gives 3.
        return Math.Max(1, (int)Math.Floor(viewportWidth / cellWidth));
    }

    public static int RowsFor(int itemCount, int columns)
    {
        if (itemCount <= 0)
        {
            return 0;
        }

        var safeColumns = Math.Max(1, columns);
        // Ceiling division: 10 items in 3 columns need 4 rows.
        return (itemCount + safeColumns - 1) / safeColumns;
    }

    public static double ExtentHeightFor(int itemCount, int columns, double cellHeight) =>
        RowsFor(itemCount, columns) * cellHeight;

    /// <summary>
    /// Inclusive item range whose cells intersect the viewport padded by <see cref="CacheRows"/>
    /// rows; false when that window holds no item.
    /// </summary>
    public static bool TryGetRealizedRange(
        int itemCount,
        int columns,
        double cellHeight,
        double verticalOffset,
        double viewportHeight,
        out int firstIndex,
        out int lastIndex)
    {
        firstIndex = 0;
        lastIndex = -1;

        if (itemCount <= 0 || cellHeight <= 0 || viewportHeight <= 0)
        {
            return false;
        }

        var safeColumns = Math.Max(1, columns);
        var totalRows = RowsFor(itemCount, safeColumns);
        // Offsets past the last full viewport are clamped so an overscrolled offset still realizes
        // the final rows.
        var maxOffset = Math.Max(0, totalRows * cellHeight - viewportHeight);
        var offset = Math.Clamp(verticalOffset, 0, maxOffset);

        var firstRow = Math.Max(0, (int)Math.Floor(offset / cellHeight) - CacheRows);
        // The -1 keeps a viewport ending exactly on a row boundary from realizing the row below
        // it; e.g. offset 0, height 200, cell 100 gives rows 0..1 before padding.
        var lastRow = Math.Min(totalRows - 1, (int)Math.Floor((offset + viewportHeight - 1) / cellHeight) + CacheRows);
        if (lastRow < firstRow)
        {
            return false;
        }

        firstIndex = firstRow * safeColumns;
        // The last row may be partial, so the index is capped at the final item.
        lastIndex = Math.Min(itemCount - 1, (lastRow + 1) * safeColumns - 1);
        return firstIndex <= lastIndex;
    }

    public static bool SameRealizedRange(
        int itemCount,
        int columns,
        double cellHeight,
        double offsetA,
        double offsetB,
        double viewportHeight)
    {
        var realizedA = TryGetRealizedRange(itemCount, columns, cellHeight, offsetA, viewportHeight, out var firstA, out var lastA);
        var realizedB = TryGetRealizedRange(itemCount, columns, cellHeight, offsetB, viewportHeight, out var firstB, out var lastB);
        // Two offsets that both fail to realize compare equal, since the out values are reset to 0
        // and -1.
        return realizedA == realizedB && firstA == firstB && lastA == lastB;
    }

    /// <summary>Left x and top y of the cell at an item index.</summary>
    public static (double X, double Y) CellOrigin(int index, int columns, double cellWidth, double cellHeight)
    {
        var safeColumns = Math.Max(1, columns);
        return ((index % safeColumns) * cellWidth, (index / safeColumns) * cellHeight);
    }

    /// <summary>
    /// Vertical offset that makes the cell's row fully visible, leaving the offset
    /// untouched when the row is already in view.
    /// </summary>
    public static double OffsetToReveal(int index, int columns, double cellHeight, double verticalOffset, double viewportHeight)
    {
        if (index < 0 || cellHeight <= 0)
        {
            return verticalOffset;
        }

        // Integer division maps the index to its row; e.g. index 7 with 3 columns is row 2.
        var cellTop = (index / Math.Max(1, columns)) * cellHeight;
        var cellBottom = cellTop + cellHeight;

        if (cellTop < verticalOffset)
        {
            return cellTop;
        }

        // A row taller than the viewport is aligned to its top, since the top check runs first.
        return cellBottom > verticalOffset + viewportHeight ? cellBottom - viewportHeight : verticalOffset;
    }
}
