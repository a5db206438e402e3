namespace JalteTia.App.Dialogs;

/// <summary>The columns of the points panel, in display order (the panel casts a column index to it).</summary>
public enum PointsColumn
{
    Name,
    Type,
    Elevation,
    Precision,
}
