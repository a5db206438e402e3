using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering;

/// <summary>One vertex label to try on the sheet: its name, its point, the symbol's radius, the text's size and whether it is shown.</summary>
public sealed record LabelSeed(string Name, Vector3d Center, double Radius, double Width, double Height, bool Labeled);

public static partial class PointLabels
{
    /// <summary>
    /// Places the labels without drawing them, as <see cref="Arrange"/> does: each at the first of the
    /// eight positions round its symbol that meets no symbol, no label placed and no edge; failing
    /// that, three label heights farther out on a leader; failing that, it is unplaced (its index goes
    /// to <paramref name="unplacedList"/>). Then the cards are laid out against what the labels hold.
    /// </summary>
    public static (int Unplaced, int Leaders, List<(Vector3d A, Vector3d B)> LeaderBoxes, List<(Vector3d A, Vector3d B)> CardBoxes) Simulate(
        IReadOnlyList<LabelSeed> labels, IReadOnlyList<(Vector3d A, Vector3d B)> edges,
        Func<Func<Vector3d, Vector3d, bool>, List<(Vector3d A, Vector3d B)>> cards, List<int> unplacedList)
    {
        var taken = labels.Select(l => Square(l.Center, l.Radius)).ToList();
        var leaderBoxes = new List<(Vector3d A, Vector3d B)>();
        int unplaced = 0, leaders = 0;
        for (int i = 0; i < labels.Count; i++)
        {
            LabelSeed l = labels[i];
            if (!l.Labeled) continue;
            Rect2d own = Square(l.Center, l.Radius);
            bool Free(Rect2d box) => taken.All(t => t == own || !t.Intersects(box)) && edges.All(e => !Crosses(e.A, e.B, box));
            if (Around(l, l.Radius * 1.2).Where(Free).Select(b => (Rect2d?)b).FirstOrDefault() is { } near)
            {
                taken.Add(near);
                continue;
            }
            if (Around(l, l.Radius * 1.2 + 3 * l.Height).Where(Free).Select(b => (Rect2d?)b).FirstOrDefault() is { } far)
            {
                taken.Add(far);
                leaders++;
                leaderBoxes.Add((new Vector3d(far.MinX, far.MinY, 0), new Vector3d(far.MaxX, far.MaxY, 0)));
                continue;
            }
            unplaced++;
            unplacedList.Add(i);
        }
        bool Blocked(Vector3d min, Vector3d max) => taken.Any(t => t.Intersects(new Rect2d(min.X, min.Y, max.X, max.Y)));
        return (unplaced, leaders, leaderBoxes, cards(Blocked));
    }

    /// <summary>The eight boxes round a label's point at distance <paramref name="r"/>, in <see cref="Directions"/> order.</summary>
    private static IEnumerable<Rect2d> Around(LabelSeed l, double r) => Directions.Select(d =>
    {
        double x0 = d.Item1 > 0 ? l.Center.X + r : d.Item1 < 0 ? l.Center.X - r - l.Width : l.Center.X - l.Width / 2;
        double y0 = d.Item2 > 0 ? l.Center.Y + r : d.Item2 < 0 ? l.Center.Y - r - l.Height : l.Center.Y - l.Height / 2;
        return new Rect2d(x0, y0, x0 + l.Width, y0 + l.Height);
    });

    /// <summary>Whether the segment a–b passes through the box (Liang–Barsky clipping).</summary>
    private static bool Crosses(Vector3d a, Vector3d b, Rect2d box)
    {
        double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
        foreach (var (p, q) in new[] { (-dx, a.X - box.MinX), (dx, box.MaxX - a.X), (-dy, a.Y - box.MinY), (dy, box.MaxY - a.Y) })
        {
            if (p == 0) { if (q < 0) return false; continue; }
            double t = q / p;
            if (p < 0) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
            if (t0 > t1) return false;
        }
        return true;
    }
}
