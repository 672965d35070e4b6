/*
 * Maps each multi-screen layout to the cells its panes occupy on a two-row, six-column grid, one
 * placement per pane in list order. Any layout without its own arm gets two side-by-side panes,
 * each spanning both rows and three columns.
 */
using weldaRo.Core.Domain;

namespace weldaRo.Core.Playback;

/// <summary>
/// Template layout map for the two-row, six-column Multi-screen player canvas.
/// </summary>
public static class MultiScreenLayoutMap
{
    /// <summary>
    /// Six columns split evenly into halves (span 3) and thirds (span 2), so every row in the map
    /// below fills the full width.
    /// </summary>
    public const int GridRows = 2;
    public const int GridColumns = 6;

    /// <summary>
    /// The list length is the pane count. For example, OneTopThree gives four panes, and its third
    /// pane starts at row 1, column 2, covering columns 2 and 3.
    /// </summary>
    public static IReadOnlyList<PanePlacement> PlacementsFor(MultiScreenLayout layout) => layout switch
    {
        MultiScreenLayout.Vertical =>
        [
            new PanePlacement(Row: 0, Column: 0, RowSpan: 1, ColumnSpan: 6),
            new PanePlacement(Row: 1, Column: 0, RowSpan: 1, ColumnSpan: 6),
        ],
        MultiScreenLayout.Quad =>
        [
            new PanePlacement(Row: 0, Column: 0, RowSpan: 1, ColumnSpan: 3),
            new PanePlacement(Row: 0, Column: 3, RowSpan: 1, ColumnSpan: 3),
            new PanePlacement(Row: 1, Column: 0, RowSpan: 1, ColumnSpan: 3),
            new PanePlacement(Row: 1, Column: 3, RowSpan: 1, ColumnSpan: 3),
        ],
        MultiScreenLayout.OneTopTwo =>
        [
            new PanePlacement(Row: 0, Column: 0, RowSpan: 1, ColumnSpan: 6),
            new PanePlacement(Row: 1, Column: 0, RowSpan: 1, ColumnSpan: 3),
            new PanePlacement(Row: 1, Column: 3, RowSpan: 1, ColumnSpan: 3),
        ],
        MultiScreenLayout.OneTopThree =>
        [
            new PanePlacement(Row: 0, Column: 0, RowSpan: 1, ColumnSpan: 6),
            new PanePlacement(Row: 1, Column: 0, RowSpan: 1, ColumnSpan: 2),
            new PanePlacement(Row: 1, Column: 2, RowSpan: 1, ColumnSpan: 2),
            new PanePlacement(Row: 1, Column: 4, RowSpan: 1, ColumnSpan: 2),
        ],
        _ =>
        [
            new PanePlacement(Row: 0, Column: 0, RowSpan: 2, ColumnSpan: 3),
            new PanePlacement(Row: 0, Column: 3, RowSpan: 2, ColumnSpan: 3),
        ],
    };
}

/// <summary>
/// Row and Column are zero-based. Column plus ColumnSpan stays within GridColumns in every
/// placement above.
/// </summary>
public sealed record PanePlacement(int Row, int Column, int RowSpan, int ColumnSpan);
