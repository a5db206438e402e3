/*
 * Measures how far a point lies from an entity's exact curve, and cuts that curve to a rectangle
 * as point runs. Load turns a line, arc, circle or polyline into OsnapEngine snap shapes and
 * returns null for anything else, so callers can tell that no exact geometry exists. Distance
 * takes the smallest Nearest distance over those shapes. Within clips segments and sampled arcs
 * with the Liang-Barsky Clip/Cut pair, joining pieces that meet end to start into one run.
 */
using System;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Rendering;

namespace JalteTia.Editor.Drafting;

/// <summary>The app's IExactGeometry: distance and clipping on the exact curves of a
/// line, arc, circle or polyline — the same curve set the OSNAPs use.</summary>
public sealed class ExactGeometry : JalteTia.Rendering.IExactGeometry
{
    public double? Distance(Entity entity, object? stamp, double x, double y, double reach)
    {
        var curves = Load(entity, stamp, Rect2d.Around(x, y, reach));
        if (curves is null) return null;
        var p = new Vector3d(x, y, 0); double best = double.MaxValue;
        foreach (var c in curves)
        {
            var d = OsnapEngine.Nearest(c, p).Item2;
            if (d < best) best = d;
        }
        // When no curve is loaded, the result is double.MaxValue rather than null.
        return best;
    }

    public System.Collections.Generic.IReadOnlyList<Vector3d[]>? Within(
        Entity entity, object? stamp, Rect2d area, double chord)
    {
        var curves = Load(entity, stamp, area);
        if (curves is null) return null;
        var parts = new System.Collections.Generic.List<Vector3d[]>();
        var run = new System.Collections.Generic.List<Vector3d>();
        void Break()
        {
            if (run.Count >= 2) parts.Add(run.ToArray());
            run.Clear();
        }
        void Emit(Vector3d a, Vector3d b)
        {
            if (!Clip(ref a, ref b, area)) return;
            // A piece joins the current run only when it starts within 1e-12 of the run's last
            // point; otherwise the run is closed and a new one begins.
            if (run.Count == 0 || Math.Abs(run[^1].X - a.X) > 1e-12
                || Math.Abs(run[^1].Y - a.Y) > 1e-12)
            { Break(); run.Add(a); }
            run.Add(b);
        }
        foreach (var c in curves)
        {
            if (c is OsnapEngine.SnapSegment seg) { Emit(seg.Start, seg.End); continue; }
            if (c is not OsnapEngine.SnapArc arc) continue;
            double sweep = arc.Full ? 2 * Math.PI : OsnapEngine.NormalizeAngle(arc.End - arc.Start);
            if (sweep <= 0 || arc.Radius <= 0) continue;
            // chord tolerance → angular step
            double step = 2 * Math.Acos(Math.Clamp(1 - chord / arc.Radius, -1, 1));
            // A zero or negative tolerance gives 0, and NaN fails the test; both fall back to one
            // segment per cell.
            if (!(step > 0)) step = sweep;
            const int cells = 256; // arc pieces, each conservatively boxed before sampling
            double ad = sweep / cells;
            for (int k = 0; k < cells; k++)
            {
                double a0 = arc.Start + k * ad, a1 = arc.Start + (k + 1) * ad;
                var l = arc.PointAt(a0); var m = arc.PointAt(a1);
                // conservative box with bulge clearance, so fully outside pieces never sample
                double bulge = arc.Radius * (1 - Math.Cos(ad / 2));
                var pieceBox = new Rect2d(
                    Math.Min(l.X, m.X) - bulge, Math.Min(l.Y, m.Y) - bulge,
                    Math.Max(l.X, m.X) + bulge, Math.Max(l.Y, m.Y) + bulge);
                if (!pieceBox.Intersects(area)) continue;
                // pieces touching the area are sampled at the chord step, at most 100000 samples
                int n = (int)Math.Clamp(Math.Ceiling(ad / step), 1, 100000);
                var prev = l;
                for (int j = 1; j <= n; j++)
                {
                    // The last sample reuses m, which is computed the same way as the next cell's
                    // start, so neighbouring cells meet exactly and Emit keeps them in one run.
                    var cur = j == n ? m : arc.PointAt(a0 + ad * j / n);
                    Emit(prev, cur); prev = cur;
                }
            }
        }
        Break();
        return parts;
    }

    private static System.Collections.Generic.List<OsnapEngine.SnapShape>? Load(Entity entity, object? stamp, Rect2d near)
    {
        // exact curves only for lines, arcs, circles and polylines with at least two vertices
        if (entity is Line or Arc or Circle)
        {
            var cs = new OsnapEngine.CurveSet();
            OsnapEngine.Collect(entity, JalteTia.Core.Geometry.Matrix3d.Identity, cs, 0, 2000);
            // A line, arc or circle must yield exactly one curve; any other count is treated as
            // having no exact geometry.
            return cs.Curves.Count == 1 ? cs.Curves : null;
        }
        if (entity is Polyline pl && pl.Vertices.Count >= 2)
            return OsnapEngine.CollectPolyline(pl, stamp, near);
        return null;
    }

    /// <summary>Liang-Barsky segment-to-rect clip; shortens a/b in place.</summary>
    private static bool Clip(ref Vector3d a, ref Vector3d b, Rect2d r)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        var t = new T { t0 = 0, t1 = 1 };
        if (!Cut(-dx, a.X - r.MinX, ref t) || !Cut(dx, r.MaxX - a.X, ref t)
            || !Cut(-dy, a.Y - r.MinY, ref t) || !Cut(dy, r.MaxY - a.Y, ref t))
        { return false; }
        // Both new ends are computed from the saved start, so b is set before a is moved; clipped
        // ends get Z = 0.
        var p0 = a;
        if (t.t1 < 1) b = new Vector3d(p0.X + dx * t.t1, p0.Y + dy * t.t1, 0);
        if (t.t0 > 0) a = new Vector3d(p0.X + dx * t.t0, p0.Y + dy * t.t0, 0);
        return true;
    }
    private struct T { public double t0, t1; }
    private static bool Cut(double p, double q, ref T t)
    {
        if (p == 0) return q >= 0; // parallel outside: out; inside: all clear
        double r = q / p;
        // p < 0 means the segment enters across this edge, which raises t0, and p > 0 means it
        // leaves, which lowers t1. The clip fails once t0 would pass t1.
        if (p < 0) { if (r > t.t1) return false; if (r > t.t0) t.t0 = r; }
        else { if (r < t.t0) return false; if (r < t.t1) t.t1 = r; }
        return true;
    }
}
