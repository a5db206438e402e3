using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Geometry;

namespace B;

/// <summary>Area and perimeter for the inquiry commands.</summary>
internal static class PolygonMeasure
{
    /// <summary>Signed area (counter-clockwise positive, arcs included; an open polyline is taken as
    /// closed) and length of a polyline.</summary>
    public static (double Area, double Perimeter) AreaAndPerimeter(Polyline polyline)
    {
        if (PlanarCurve.From(polyline) is not { } curve) return (0, 0);
        var vertices = curve.Segs.Select(s => s.Start).ToList();
        double area = AreaAndPerimeter(vertices).Area;
        foreach (Seg seg in curve.Segs)
            if (seg is ArcSeg arc)
                area += Math.Sign(arc.Sweep) * arc.Radius * arc.Radius * 0.5 * (Math.Abs(arc.Sweep) - Math.Sin(Math.Abs(arc.Sweep)));
        return (area, curve.Segs.Sum(s => s.Length));
    }

    /// <summary>Signed area and perimeter of the closed polygon through <paramref name="corners"/>.</summary>
    public static (double Area, double Perimeter) AreaAndPerimeter(IReadOnlyList<Vector3d> corners)
    {
        double area = 0, perimeter = 0;
        for (int i = 0; i < corners.Count; i++)
        {
            Vector3d a = corners[i], b = corners[(i + 1) % corners.Count];
            area += a.X * b.Y - b.X * a.Y;
            perimeter += Seg.Dist(a, b);
        }
        return (area / 2, perimeter);
    }
}
