using System.Collections.Generic;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Records a stamp field that could not be filled: the field key, its display label, the source it
/// was read from, and the list of items found absent.
/// </summary>
public sealed record GeoStampMissing(string Field, string Label, GeoStampSource Source, IReadOnlyList<string> Missing);

// Absolute placement of one cell.
public sealed record GeoStampBox(
    Rect2d Box,
    GeoStampCell Cell,
    GeoStampContent Content,
    IReadOnlyList<GeoStampText> Texts,
    IReadOnlyList<(double X, double Y, double Length)> SignatureLines,
    Rect2d? ImageBox,
    GeoStampBoxStyle Style = GeoStampBoxStyle.Grid,
    Rect2d? Frame = null,
    (double X, double Y)? LabelGap = null,
    GeoStampFill Fill = null,
    GeoStampCorners Corners = GeoStampCorners.All)
{
    /// <summary>
    /// Defaults to an empty array, so a box created without seals never holds null.
    /// </summary>
    public IReadOnlyList<Rect2d> Seals { get; init; } = System.Array.Empty<Rect2d>();
}

/// <summary>
/// Radius and Shadow default to zero, and Bars defaults to null when the panel has none.
/// </summary>
public sealed record GeoStampLayout(
    double Width,
    double Height,
    IReadOnlyList<GeoStampBox> Boxes,
    double Radius = 0,
    bool Outline = true,
    IReadOnlyList<(Rect2d Rect, short Color)>? Bars = null,
    double Shadow = 0,
    bool RoundedOutline = false)
{
    /// <summary>
    /// A stamp point (millimetres from the lower left of the stamp) in the drawing, for a stamp
    /// placed by its lower right corner at <paramref name="scale"/> drawing units per millimetre.
    /// </summary>
    public Vector3d ToWorld(Vector3d lowerRight, double scale, double x, double y) =>
        new(lowerRight.X + (x - Width) * scale, lowerRight.Y + y * scale, lowerRight.Z);
}
