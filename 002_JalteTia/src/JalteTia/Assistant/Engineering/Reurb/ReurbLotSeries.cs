using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// A front carried along a row of lots: the direction a lot's front faces, the closed boundaries
/// met walking from one lot to a clicked point, and the side of each that faces the same way.
/// </summary>
public static class ReurbLotSeries
{
    /// <summary>The direction from the lot's inside to its front point (unit length), or null when the lot has none.</summary>
    public static Vector3d? FrontDirection(ReurbLot lot)
    {
        var outline = LotOutline.FromPolyline(lot.Polyline, 0.01);
        if (outline is null) return null;
        var from = outline.Contains(outline.Centroid) ? outline.Centroid : outline.Pole().Point;
        var d = lot.Lot.Front - from;
        var len = Math.Sqrt(d.X * d.X + d.Y * d.Y);
        return len < 1e-9 ? null : new Vector3d(d.X / len, d.Y / len, 0);
    }

    /// <summary>
    /// The closed boundaries the straight walk from <paramref name="start"/> to <paramref name="end"/> crosses,
    /// in walking order, each once; samples every <paramref name="step"/> units, keeping those <paramref name="keep"/> accepts.
    /// </summary>
    public static List<LotBoundaryResult> Between(LotBoundary.Scene scene, Vector3d start, Vector3d end, double step,
        Func<LotBoundaryResult, bool> keep)
    {
        var found = new List<LotBoundaryResult>();
        var d = end - start;
        var len = Math.Sqrt(d.X * d.X + d.Y * d.Y);
        var n = Math.Max(1, (int)Math.Ceiling(len / Math.Max(step, 1e-9)));
        for (var i = 0; i <= n; i++)
        {
            var p = start + d * ((double)i / n);
            if (LotBoundary.Find(scene, p) is not { } b || !keep(b)) continue;
            if (found.Exists(f => Same(f.Outline, b.Outline))) continue;
            found.Add(b);
        }
        return found;
    }

    /// <summary>Two outlines of the same lot: the same vertices, whatever the start and winding.</summary>
    public static bool Same(LotOutline a, LotOutline b)
    {
        if (a.Count != b.Count) return false;
        var tol = Math.Max(1e-6, Math.Sqrt(Math.Max(a.Area, b.Area)) * 1e-6);
        return a.Vertices.All(p => b.Vertices.Any(q => Math.Abs(p.X - q.X) <= tol && Math.Abs(p.Y - q.Y) <= tol))
            && Math.Abs(a.Area - b.Area) <= tol * Math.Max(1, Math.Sqrt(a.Area));
    }

    /// <summary>The index of the side whose outward direction is closest to <paramref name="direction"/> (clockwise outline).</summary>
    public static int SideFacing(LotOutline clockwise, Vector3d direction)
    {
        var best = 0;
        var bestDot = double.MinValue;
        var c = clockwise.Centroid;
        var edges = clockwise.Edges();
        for (var i = 0; i < edges.Count; i++)
        {
            // The side's outward direction: from the lot's centre to the side's midpoint.
            var m = edges[i].Mid - c;
            var len = Math.Sqrt(m.X * m.X + m.Y * m.Y);
            if (len < 1e-12) continue;
            var dot = (m.X * direction.X + m.Y * direction.Y) / len;
            if (dot > bestDot) { bestDot = dot; best = i; }
        }
        return best;
    }
}
