using System.Runtime.CompilerServices;
using JalteTia.Geo.Sgl;

namespace JalteTia.Geo.Areas;

/// <summary>Cálculos geométricos sobre os polígonos das camadas.</summary>
public static class AreaMath
{
    /// <summary>Indica se o ponto está dentro do anel (teste de paridade do raio).</summary>
    public static bool InRing(IReadOnlyList<LonLat> ring, LonLat p)
    {
        bool inside = false;
        // j trails i, so each step pairs a vertex with the one before it, including the edge from
        // the last vertex back to the first; the ring does not need to repeat its first point.
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            LonLat a = ring[i];
            LonLat b = ring[j];
            // The first test skips horizontal edges, so the division never has a zero denominator.
            // The result flips for each edge crossed to the right of the point.
            if ((a.Lat > p.Lat) != (b.Lat > p.Lat) && p.Lon < (b.Lon - a.Lon) * (p.Lat - a.Lat) / (b.Lat - a.Lat) + a.Lon)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    private static readonly ConditionalWeakTable<IReadOnlyList<AreaPolygon>, StrongBox<double>> hectaresByPolygons = new();

    /// <summary><see cref="SglHectares"/> de uma lista de polígonos, calculada uma vez por lista.</summary>
    public static double CachedSglHectares(IReadOnlyList<AreaPolygon> polygons) =>
        hectaresByPolygons.GetValue(polygons, p => new StrongBox<double>(SglHectares(p))).Value;

    /// <summary>Área total dos polígonos em hectares, descontados os furos.</summary>
    public static double SglHectares(IReadOnlyList<AreaPolygon> polygons)
    {
        double total = 0d;
        foreach (AreaPolygon polygon in polygons.Where(p => p.Outer.Count >= 3))
        {
            total += SglMath.Compute(
                ToSglPoints(polygon.Outer),
                [.. polygon.Holes.Where(h => h.Count >= 3).Select(h => ToSglPoints(h))],
                false).Area;
        }

        // Converts square metres to hectares, e.g. 25 000 m² becomes 2.5 ha.
        return total / 10000d;
    }

    /// <summary>
    /// SglPoint takes latitude first, then longitude, the reverse of LonLat.
    /// </summary>
    internal static List<SglPoint> ToSglPoints(IReadOnlyList<LonLat> ring)
        => ring.Select(p => new SglPoint(p.Lat, p.Lon, null)).ToList();
}
