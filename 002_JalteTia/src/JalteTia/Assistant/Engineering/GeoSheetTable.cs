namespace JalteTia.Assistant.Engineering;

using JalteTia.Core.Geometry;

/// <summary>One sheet of a gleba's owner/area table, with where its content sits on the drawing.</summary>
/// <remarks>
/// <see cref="Part"/> and <see cref="Parts"/> number the sheets of one gleba's table,
/// <see cref="Rows"/> is the rows on this sheet, <see cref="Sheet"/> is the sheet number.
/// </remarks>
public sealed record GeoSheetTable(
    string Gleba,
    string Name,
    int Part,
    int Parts,
    int Rows,
    int RowsPerPart,
    int Sheet,
    Rect2d Box,
    Vector3d Insert);
