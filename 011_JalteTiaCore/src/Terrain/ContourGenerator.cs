namespace JalteTia.Core.Terrain;

// Curvas de nível de uma malha de triângulos: em cada cota múltipla do intervalo, os trechos em que
// o plano corta os triângulos são encadeados pelas arestas que compartilham.
public static class ContourGenerator
{
    public sealed class Options
    {
        /// <summary>Equidistância entre curvas; zero ou menos não gera nada.</summary>
        public double Interval { get; init; } = 1;

        /// <summary>Cada n-ésima curva (contando da cota zero) é mestra.</summary>
        public int MajorEvery { get; init; } = 5;

        /// <summary>Suaviza as linhas (um passo de corte de cantos, mantendo as pontas das abertas).</summary>
        public bool Smooth { get; init; }
    }

    public static List<ContourLine> Generate(ITriangleMesh mesh, Options options, CancellationToken cancel = default)
    {
        var lines = new List<ContourLine>();
        double interval = options.Interval;
        if (!(interval > 0) || !double.IsFinite(interval))
            return lines;

        var triangles = new List<(long A, long B, long C)>();
        double minZ = double.PositiveInfinity, maxZ = double.NegativeInfinity;
        for (long t = 0; t < mesh.TriangleSlots; t++)
        {
            if (!mesh.Triangle(t, out long a, out long b, out long c))
                continue;
            triangles.Add((a, b, c));
            foreach (long v in new[] { a, b, c })
            {
                double z = mesh.VertexAt(v).Z;
                if (!double.IsFinite(z)) continue;
                minZ = Math.Min(minZ, z);
                maxZ = Math.Max(maxZ, z);
            }
        }
        if (triangles.Count == 0 || !(maxZ >= minZ))
            return lines;

        long first = (long)Math.Ceiling(minZ / interval), last = (long)Math.Floor(maxZ / interval);
        int majorEvery = Math.Max(1, options.MajorEvery);
        for (long k = first; k <= last; k++)
        {
            cancel.ThrowIfCancellationRequested();
            double level = k * interval;
            bool major = k % majorEvery == 0;
            foreach (var points in Trace(mesh, triangles, level))
            {
                var pts = options.Smooth ? Chaikin(points.Points, points.Closed) : points.Points;
                lines.Add(new ContourLine(level, major, pts, points.Closed));
            }
        }
        return lines;
    }

    // The crossing segments of one level, chained end to end through the edges they share.
    private static List<(List<(double X, double Y)> Points, bool Closed)> Trace(
        ITriangleMesh mesh, List<(long A, long B, long C)> triangles, double level)
    {
        var segments = new List<((long, long) P, (long, long) Q)>();
        var at = new Dictionary<(long, long), (double X, double Y)>();
        var byEdge = new Dictionary<(long, long), List<int>>();
        foreach (var (a, b, c) in triangles)
        {
            var crossings = new List<(long, long)>(2);
            foreach (var (u, v) in new[] { (a, b), (b, c), (c, a) })
            {
                var pu = mesh.VertexAt(u);
                var pv = mesh.VertexAt(v);
                if (!double.IsFinite(pu.Z) || !double.IsFinite(pv.Z)) { crossings.Clear(); break; }
                // A vertex exactly on the level counts as above, so every crossing is a proper one.
                if ((pu.Z >= level) == (pv.Z >= level)) continue;
                var key = u < v ? (u, v) : (v, u);
                if (!at.ContainsKey(key))
                {
                    double s = (level - pu.Z) / (pv.Z - pu.Z);
                    at[key] = (pu.X + (pv.X - pu.X) * s, pu.Y + (pv.Y - pu.Y) * s);
                }
                crossings.Add(key);
            }
            if (crossings.Count != 2) continue;
            int index = segments.Count;
            segments.Add((crossings[0], crossings[1]));
            foreach (var key in crossings)
            {
                if (!byEdge.TryGetValue(key, out var list)) byEdge[key] = list = new List<int>(2);
                list.Add(index);
            }
        }

        var used = new bool[segments.Count];
        var result = new List<(List<(double X, double Y)>, bool)>();
        // Open chains are started from an edge used by one segment only (a border), so each is walked whole.
        var starts = Enumerable.Range(0, segments.Count)
            .OrderBy(i => byEdge[segments[i].P].Count == 1 || byEdge[segments[i].Q].Count == 1 ? 0 : 1);
        foreach (int s0 in starts)
        {
            if (used[s0]) continue;
            var (p, q) = segments[s0];
            var start = byEdge[q].Count == 1 && byEdge[p].Count > 1 ? q : p;
            var edge = start;
            var chain = new List<(double X, double Y)> { at[edge] };
            int seg = s0;
            bool closed = false;
            while (true)
            {
                used[seg] = true;
                var (sp, sq) = segments[seg];
                edge = sp == edge ? sq : sp;
                if (edge == start) { closed = true; break; }
                chain.Add(at[edge]);
                int next = byEdge[edge].FirstOrDefault(i => !used[i], -1);
                if (next < 0) break;
                seg = next;
            }
            if (chain.Count >= 2) result.Add((chain, closed));
        }
        return result;
    }

    // One corner-cutting pass: each leg is replaced by its quarter points.
    private static List<(double X, double Y)> Chaikin(List<(double X, double Y)> points, bool closed)
    {
        if (points.Count < 3) return points;
        var result = new List<(double X, double Y)>(points.Count * 2);
        int legs = closed ? points.Count : points.Count - 1;
        if (!closed) result.Add(points[0]);
        for (int i = 0; i < legs; i++)
        {
            var (ax, ay) = points[i];
            var (bx, by) = points[(i + 1) % points.Count];
            result.Add((0.75 * ax + 0.25 * bx, 0.75 * ay + 0.25 * by));
            result.Add((0.25 * ax + 0.75 * bx, 0.25 * ay + 0.75 * by));
        }
        if (!closed) result.Add(points[^1]);
        return result;
    }
}
