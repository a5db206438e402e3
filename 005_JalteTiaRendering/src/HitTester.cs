using SkiaSharp;

namespace JalteTia.Rendering;

/// <summary>Geometry tests behind picking and window/crossing selection.</summary>
public static class HitTester
{
    /// <summary>Distance from <paramref name="p"/> to the segment <paramref name="a"/>-<paramref name="b"/>.</summary>
    public static float Distance(SKPoint p, SKPoint a, SKPoint b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        float length = dx * dx + dy * dy;
        // A zero-length segment is its end point.
        float t = length > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length, 0, 1) : 0;
        return SKPoint.Distance(p, new SKPoint(a.X + t * dx, a.Y + t * dy));
    }

    /// <summary>Whether the segment <paramref name="a"/>-<paramref name="b"/> meets the rectangle (edges included).</summary>
    public static bool Intersects(SKPoint a, SKPoint b, SKRect r)
    {
        if (r.Contains(a) || r.Contains(b)) return true;
        // Liang-Barsky clip of the segment against the rectangle.
        float t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
        ReadOnlySpan<(float P, float Q)> edges = [(-dx, a.X - r.Left), (dx, r.Right - a.X), (-dy, a.Y - r.Top), (dy, r.Bottom - a.Y)];
        foreach (var (p, q) in edges)
        {
            if (p == 0)
            {
                if (q < 0) return false;
                continue;
            }
            float t = q / p;
            if (p < 0) { if (t > t1) return false; t0 = Math.Max(t0, t); }
            else { if (t < t0) return false; t1 = Math.Min(t1, t); }
        }
        return t0 <= t1;
    }
}
