using JalteTia.Core.Geometry;

namespace JalteTia.App.Controls;

/// <summary>A point label to place: its text, the symbol centre and radius, the text box size, and whether it is shown at all.</summary>
public sealed record LabelSeed(string Name, Vector3d At, double Radius, double Width, double Height, bool Shown);

/// <summary>Where a label goes: the text's baseline-left insertion point and, when it was pushed away from its symbol, the leader line back to it.</summary>
public sealed record LabelSpot(Vector3d Insertion, (Vector3d, Vector3d)? Leader);

/// <summary>
/// Outward label layout for point maps (Y up): each label tries the eight places around its symbol,
/// first free one wins (a box is free when it overlaps no symbol and no label placed before it);
/// when none is free it moves outward, away from the points' centre, in steps of its height, and a
/// leader joins it to the symbol.
/// </summary>
public static class PointMapLabels
{
    private const double Gap = 2;
    private const int MaxSteps = 12;

    public static LabelSpot?[] Layout(IReadOnlyList<LabelSeed> seeds)
    {
        var spots = new LabelSpot?[seeds.Count];
        var taken = new List<(double X0, double Y0, double X1, double Y1)>();
        foreach (var s in seeds)
            taken.Add((s.At.X - s.Radius, s.At.Y - s.Radius, s.At.X + s.Radius, s.At.Y + s.Radius));
        var shown = seeds.Where(s => s.Shown).ToList();
        double cx = shown.Count > 0 ? shown.Average(s => s.At.X) : 0, cy = shown.Count > 0 ? shown.Average(s => s.At.Y) : 0;
        for (int i = 0; i < seeds.Count; i++)
        {
            var s = seeds[i];
            if (!s.Shown) continue;
            var r = s.Radius + Gap;
            // Right, upper right, upper left, left, lower right, lower left, above, below: the
            // bottom-left corner of the text box for each.
            (double X, double Y)[] corners =
            [
                (s.At.X + r, s.At.Y - s.Height / 2), (s.At.X + r, s.At.Y + r * 0.5), (s.At.X - r - s.Width, s.At.Y + r * 0.5),
                (s.At.X - r - s.Width, s.At.Y - s.Height / 2), (s.At.X + r, s.At.Y - r * 0.5 - s.Height), (s.At.X - r - s.Width, s.At.Y - r * 0.5 - s.Height),
                (s.At.X - s.Width / 2, s.At.Y + r), (s.At.X - s.Width / 2, s.At.Y - r - s.Height),
            ];
            (double X, double Y)? place = corners.Cast<(double X, double Y)?>().FirstOrDefault(c => Free(c!.Value, s, taken));
            (Vector3d, Vector3d)? leader = null;
            if (place is null)
            {
                // Outward from the centre of all labelled points; a point at the centre goes right.
                double dx = s.At.X - cx, dy = s.At.Y - cy, len = Math.Sqrt(dx * dx + dy * dy);
                (dx, dy) = len > 1e-9 ? (dx / len, dy / len) : (1, 0);
                var step = Math.Max(s.Height, 1);
                (double X, double Y) corner = corners[0];
                for (int k = 1; k <= MaxSteps; k++)
                {
                    corner = (s.At.X + dx * (r + k * step) - (dx < 0 ? s.Width : 0), s.At.Y + dy * (r + k * step) - s.Height / 2);
                    if (Free(corner, s, taken)) break;
                }
                place = corner;
                var end = new Vector3d(dx < 0 ? corner.X + s.Width : corner.X, corner.Y + s.Height / 2, 0);
                leader = (new Vector3d(s.At.X + dx * s.Radius, s.At.Y + dy * s.Radius, 0), end);
            }
            var p = place.Value;
            taken.Add((p.X, p.Y, p.X + s.Width, p.Y + s.Height));
            spots[i] = new LabelSpot(new Vector3d(p.X, p.Y, 0), leader);
        }
        return spots;
    }

    private static bool Free((double X, double Y) corner, LabelSeed seed, List<(double X0, double Y0, double X1, double Y1)> taken)
    {
        double x0 = corner.X, y0 = corner.Y, x1 = x0 + seed.Width, y1 = y0 + seed.Height;
        return !taken.Any(b => x0 < b.X1 && b.X0 < x1 && y0 < b.Y1 && b.Y0 < y1);
    }
}
