using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The IBGE name found for one street, with the share of the street's samples that voted for it.</summary>
public sealed record IbgeStreetName(string Name, double Share);

/// <summary>One found street to name: its axis (drawing units), half its mean width and its length (metres).</summary>
public sealed record IbgeStreetQuery(IReadOnlyList<Vector3d> Points, double HalfWidth, double Length);

/// <summary>
/// Names streets from IBGE block faces: samples are taken along each street's axis, every sample
/// votes for the names of the faces that run beside it (within half the street's width plus a
/// margin), and the name with most votes wins when enough of the street voted for it.
/// </summary>
public static class IbgeStreetMatch
{
    /// <summary>Metres beyond half the width within which a face still runs beside the axis.</summary>
    private const double Margin = 12;

    /// <summary>Metres between two samples along the axis.</summary>
    private const double Step = 5;

    /// <summary>Share of the samples the winning name needs.</summary>
    private const double MinShare = 0.3;

    /// <summary>One name per query, in order; null where no face runs beside enough of the street.</summary>
    public static IReadOnlyList<IbgeStreetName?> Match(IReadOnlyList<(string, IReadOnlyList<Vector3d>)> faces,
        IReadOnlyList<IbgeStreetQuery> queries, double metersPerUnit)
    {
        var result = new IbgeStreetName?[queries.Count];
        if (metersPerUnit <= 0) return result;
        for (var q = 0; q < queries.Count; q++)
        {
            var query = queries[q];
            var samples = Samples(query.Points, Step / metersPerUnit);
            if (samples.Count == 0) continue;
            var reach = (Math.Max(0, query.HalfWidth) + Margin) / metersPerUnit;
            var votes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in samples)
            {
                // A sample votes once per name, however many faces of that name run beside it.
                var near = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (name, line) in faces)
                {
                    if (string.IsNullOrWhiteSpace(name) || near.Contains(name)) continue;
                    if (Distance(p, line) <= reach) near.Add(name);
                }
                foreach (var n in near) votes[n] = votes.GetValueOrDefault(n) + 1;
            }
            if (votes.Count == 0) continue;
            var best = votes.OrderByDescending(v => v.Value).ThenBy(v => v.Key, StringComparer.Ordinal).First();
            var share = (double)best.Value / samples.Count;
            if (share >= MinShare) result[q] = new IbgeStreetName(best.Key.Trim(), share);
        }
        return result;
    }

    /// <summary>Points every <paramref name="step"/> units along the polyline, both ends included.</summary>
    private static List<Vector3d> Samples(IReadOnlyList<Vector3d> line, double step)
    {
        var list = new List<Vector3d>();
        if (line.Count == 0) return list;
        list.Add(line[0]);
        for (var i = 1; i < line.Count; i++)
        {
            var a = line[i - 1];
            var b = line[i];
            var len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            var n = step > 0 ? (int)Math.Floor(len / step) : 0;
            for (var k = 1; k <= n; k++)
            {
                var t = k * step / len;
                if (t < 1) list.Add(new Vector3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, 0));
            }
            list.Add(b);
        }
        return list;
    }

    /// <summary>The plan distance from a point to a polyline (a single point when it has one vertex).</summary>
    private static double Distance(Vector3d p, IReadOnlyList<Vector3d> line)
    {
        if (line.Count == 0) return double.PositiveInfinity;
        if (line.Count == 1) return Math.Sqrt((p.X - line[0].X) * (p.X - line[0].X) + (p.Y - line[0].Y) * (p.Y - line[0].Y));
        var best = double.PositiveInfinity;
        for (var i = 1; i < line.Count; i++)
        {
            var a = line[i - 1];
            var b = line[i];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            var l2 = dx * dx + dy * dy;
            var t = l2 <= 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2, 0, 1);
            double ex = a.X + dx * t - p.X, ey = a.Y + dy * t - p.Y;
            best = Math.Min(best, Math.Sqrt(ex * ex + ey * ey));
        }
        return best;
    }
}
