/*
 * Holds an axis-aligned XY rectangle, built from a 3D box or a centre and radius, and tests it for
 * overlap and containment.
 */
namespace JalteTia.Core.Geometry;

/// <summary>
/// Axis-aligned rectangle in the XY plane, with overlap and containment tests.
/// </summary>
public readonly record struct Rect2d (double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>
    /// Keeps only the box's X and Y extents; Z is dropped.
    /// </summary>
    public static Rect2d FromBox (BoundingBox3d box) => new(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
    public static Rect2d Around (double x, double y, double radius) => new(x - radius, y - radius, x + radius, y + radius);

    /// <summary>
    /// Comparisons are inclusive, so rectangles that only share an edge count as intersecting:
    /// (0,0,1,1) and (1,0,2,1) meet at x = 1.
    /// </summary>
    public bool Intersects (Rect2d o) => MinX <= o.MaxX && o.MinX <= MaxX && MinY <= o.MaxY && o.MinY <= MaxY;
    public bool Contains (Rect2d o) => MinX <= o.MinX && o.MaxX <= MaxX && MinY <= o.MinY && o.MaxY <= MaxY;

    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
}
