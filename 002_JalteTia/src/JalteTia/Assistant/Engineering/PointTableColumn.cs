namespace JalteTia.Assistant.Engineering;

/// <summary>The columns a point list can carry. The order of an enum is not the screen
/// order &mdash; that one belongs to the table being built; here what there is &mdash;
/// each reader takes what there is to take and adds none.</summary>
public enum PointTableColumn
{
    /// <summary>The number of the spot (the handle when it has none).</summary>
    Number,

    /// <summary>Easting (Autocad X).</summary>
    East,

    /// <summary>Northing (Autocad Y).</summary>
    North,

    /// <summary>Elevation (Autocad Z).</summary>
    Elevation,

    /// <summary>The description of the spot, when it has one.</summary>
    Description,

    /// <summary>The group &mdash; in the other part of the project or the country &mdash;
    /// when more than one comes from the same source.</summary>
    Group
}
