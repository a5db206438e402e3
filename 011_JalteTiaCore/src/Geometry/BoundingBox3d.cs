/*
 * Immutable axis-aligned 3D box that grows by taking per-axis minima and maxima, starting from the
 * inverted infinite Empty box. FromPoints, Union and Transform all build their results through
 * Include. ToString prints the corners together with the derived emptiness, width, height and
 * centre.
 */
using System.Text;

namespace JalteTia.Core.Geometry;

/// <summary>
/// Axis-aligned box. <see cref="Empty"/> is the identity for <see cref="Union"/>,
/// which lets a running extents accumulate without special-casing the first point.
/// </summary>
public readonly record struct BoundingBox3d(Vector3d Min, Vector3d Max)
{
    /// <summary>
    /// Inverted infinite box, so that including the first point collapses it onto
    /// that point - the identity for <see cref="Union"/>.
    /// </summary>
    public static readonly BoundingBox3d Empty = new(
        new Vector3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
        new Vector3d(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));

    /// <summary>
    /// Empty, or FromPoints given no points, is inverted on every axis, so any single inverted axis
    /// marks the box empty.
    /// </summary>
    public bool IsEmpty => Min.X > Max.X || Min.Y > Max.Y || Min.Z > Max.Z;

    /// <summary>
    /// Without this guard, Empty would give negative infinity minus positive infinity, which is
    /// negative infinity, rather than 0.
    /// </summary>
    public double Width => IsEmpty ? 0 : Max.X - Min.X;
    public double Height => IsEmpty ? 0 : Max.Y - Min.Y;
    public Vector3d Center => (Min + Max) * 0.5;

    public static BoundingBox3d FromPoints(IEnumerable<Vector3d> points)
    {
        BoundingBox3d box = Empty;
        foreach (Vector3d p in points)
            box = box.Include(p);

        return box;
    }

    /// <summary>
    /// For example, Empty.Include((1,2,3)) gives Min = Max = (1,2,3), because Math.Min(+∞, 1) is 1
    /// and Math.Max(-∞, 1) is 1.
    /// </summary>
    public BoundingBox3d Include(Vector3d p) => new(
        new Vector3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z)),
        new Vector3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z)));

    /// <summary>
    /// The emptiness checks matter because including Empty's corners would push Max to +∞ and make
    /// the box infinite.
    /// </summary>
    public BoundingBox3d Union(BoundingBox3d other)
        => other.IsEmpty ? this : (IsEmpty ? other : Include(other.Min).Include(other.Max));

    /// <summary>Touching edges count.</summary>
    public bool IntersectsXY(BoundingBox3d o)
        => !IsEmpty && !o.IsEmpty
            && Min.X <= o.Max.X && Max.X >= o.Min.X
            && Min.Y <= o.Max.Y && Max.Y >= o.Min.Y;

    /// <summary>
    /// Only X and Y are compared. An empty receiver is never inside anything.
    /// </summary>
    public bool IsInsideXY(BoundingBox3d o)
        => !IsEmpty && Min.X >= o.Min.X && Max.X <= o.Max.X
            && Min.Y >= o.Min.Y && Max.Y <= o.Max.Y;

    /// <summary>Transforms all eight corners, so the result bounds the true rotated/sheared box.</summary>
    public BoundingBox3d Transform(Matrix3d m)
    {
        if (IsEmpty)
            return this;

        BoundingBox3d result = Empty;
        // Bits 0, 1 and 2 of i choose Max over Min for X, Y and Z. For example, i = 5 gives
        // (Max.X, Min.Y, Max.Z).
        for (int i = 0; i < 8; i++)
        {
            var p = new Vector3d(
                (i & 1) == 0 ? Min.X : Max.X,
                (i & 2) == 0 ? Min.Y : Max.Y,
                (i & 4) == 0 ? Min.Z : Max.Z);
            result = result.Include(m.Transform(p));
        }

        return result;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(nameof(BoundingBox3d));
        sb.Append(" { ");
        // PrintMembers returns true, so a space always comes before the closing brace.
        if (PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// The derived properties are printed after Min and Max, such as "IsEmpty = False, Width = 2".
    /// </summary>
    private bool PrintMembers(StringBuilder sb)
    {
        sb.Append(nameof(Min));
        sb.Append(" = ");
        sb.Append(Min.ToString());
        sb.Append(", ");
        sb.Append(nameof(Max));
        sb.Append(" = ");
        sb.Append(Max.ToString());
        sb.Append(", ");
        sb.Append(nameof(IsEmpty));
        sb.Append(" = ");
        sb.Append(IsEmpty.ToString());
        sb.Append(", ");
        sb.Append(nameof(Width));
        sb.Append(" = ");
        sb.Append(Width.ToString());
        sb.Append(", ");
        sb.Append(nameof(Height));
        sb.Append(" = ");
        sb.Append(Height.ToString());
        sb.Append(", ");
        sb.Append(nameof(Center));
        sb.Append(" = ");
        sb.Append(Center.ToString());
        return true;
    }
}
