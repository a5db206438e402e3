using JalteTia.Core.Databases;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Rendering;

namespace JalteTia.Editor;

/// <summary>
/// A screen-space selection region: a polygon and whether it selects by crossing or by window.
/// </summary>
public sealed record SelectionRegion(IReadOnlyList<Vector3d> Polygon, bool Crossing) {
  /// <summary>The region's vertices, in screen space.</summary>
  public IReadOnlyList<Vector3d> Polygon { get; init; } = Polygon;

  /// <summary>Whether the region selects by crossing rather than by window.</summary>
  public bool Crossing { get; init; } = Crossing;

  /// <summary>
  /// Whether a point lies inside the polygon (even-odd rule).
  /// </summary>
  public bool Contains(Vector3d p) {
    // Each edge the horizontal ray from p crosses flips this flag, so an odd count ends inside.
    var inside = false;
    for (var i = 0; i < Polygon.Count; i++) {
      // Pairs the first vertex with the last, which closes the polygon without repeating a point.
      var j = i == 0 ? Polygon.Count - 1 : i - 1;
      var a = Polygon[i];
      var b = Polygon[j];
      // The test on Y sides makes this edge span p.Y, so b.Y never equals a.Y in the division
      // below.
      if (a.Y > p.Y != b.Y > p.Y &&
          p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) {
        inside = !inside;
      }
    }

    // A polygon with fewer than three vertices never flips the flag, so it contains no point.
    return inside;
  }

  /// <summary>
  /// A region spanning the rectangle between two screen points, aligned to the given twist.
  /// </summary>
  public static SelectionRegion FromRectangle(Vector3d a, Vector3d b, bool crossing, double twist =
    0) => new(ScreenRectangle(a, b, twist), crossing);

  /// <summary>
  /// The four corners of the rectangle between two screen points, aligned to the given twist.
  /// </summary>
  public static Vector3d[] ScreenRectangle(Vector3d a, Vector3d b, double twist) {
    // Turns both points into the twisted frame, takes the box there, then turns its corners back;
    // with zero twist the corners are plain min and max.
    var cos = Math.Cos(twist);
    var sin = Math.Sin(twist);

    (double X, double Y) Unrotate(Vector3d p) =>
      (cos * p.X - sin * p.Y, sin * p.X + cos * p.Y);

    // For a twist of 90 degrees, the point (1, 0) becomes (0, 1).
    var (ax, ay) = Unrotate(a);
    var (bx, by) = Unrotate(b);
    var minX = Math.Min(ax, bx);
    var maxX = Math.Max(ax, bx);
    var minY = Math.Min(ay, by);
    var maxY = Math.Max(ay, by);
    (double X, double Y) Rotate(double x, double y) =>
      (cos * x + sin * y, -sin * x + cos * y);

    // Corners in order around the box, as Contains and polygon selection need; the Z value is
    // always zero.
    return [
      new Vector3d(Rotate(minX, minY).X, Rotate(minX, minY).Y, 0),
      new Vector3d(Rotate(maxX, minY).X, Rotate(maxX, minY).Y, 0),
      new Vector3d(Rotate(maxX, maxY).X, Rotate(maxX, maxY).Y, 0),
      new Vector3d(Rotate(minX, maxY).X, Rotate(minX, maxY).Y, 0)
    ];
  }

  /// <summary>
  /// Whether the corner lies to the left of the first point on screen, given the twist.
  /// </summary>
  public static bool LeftOnScreen(Vector3d first, Vector3d corner, double twist) =>
    Math.Cos(twist) * (corner.X - first.X) - Math.Sin(twist) * (corner.Y - first.Y) < 0;

  /// <summary>
  /// The entities of the display list within the screen rectangle between two points.
  /// </summary>
  public static List<Entity> SelectScreenRectangle(
    JalteTia.Rendering.DisplayList list, Vector3d a, Vector3d b, bool crossing, double twist) => twist != 0
    ? HitTester.SelectPolygon(list, ScreenRectangle(a, b, twist), crossing)
    : HitTester.SelectRectangle(list, a.X, a.Y, b.X, b.Y, crossing);
}
