namespace JalteTia.App.Dialogs;

/// <summary>
/// Line in the point table dialog. Immutable row model.
/// </summary>
public sealed class PointTableRow
{
    /// <summary>Position in the visible table.</summary>
    public int Position { get; }

    /// <summary>
    /// Underlying model row index.
    /// </summary>
    public int Row { get; }

    /// <summary>
    /// Stores both indices unchecked; no range or sign validation, so callers must supply valid
    /// values.
    /// </summary>
    public PointTableRow(int position, int row)
    {
        Position = position;
        // Row may differ from Position when the visible table is sorted or filtered.
        Row = row;
    }
}
