namespace JalteTia.Geo.Points;

using JalteTia.Core.Geometry;

/// <summary>Geometria de um perimetro plano (UTM/SIGEF): area (shoelace), intersecoes
/// entre lados nao adjacentes (topologia, SRTM-40 ss9.7.1 a-d), vertices muito proximos
/// e ordenacao canonica iniciando no vertice mais ao norte e em sentido horario. Les a
/// ordem original das listas Entity, nunca re-ordena internamente com perda.</summary>
public static class PerimeterMath
{
    /// <summary>Tolerancia em metros abaixo da qual dois vertices ja sao suspeitos
    /// (SRTM-40 ss9.7.1 e): leitura de placa da a 0--2,9 m.</summary>
    public const double MinVertexDistance = 2.0;

    /// <summary>Area com sinal (shoelace). Em coordenadas {y=Norte; x=Este}, o valor
    /// NEGATIVO = horario. Contorno degenerado = 0.</summary>
    public static double SignedArea(IReadOnlyList<Vector3d> v)
    {
        // Calcula um signed area only when at least three vertices are available.
        if (v.Count < 3)
        {
            // Fewer than three points enclose no area.
            return 0;
        }

        double area = 0;

        // Runs the area calculation across the vertex loop.
        for (int i = 0; i < v.Count; i++)
        {
            // Captures the current vertex.
            var a = v[i];

            // Uses the next vertex as the segment end.
            var b = v[(i + 1) % v.Count];

            // Coordinates are taken relative to v[0] so that large UTM eastings and northings do
            // not lose precision in the products. The sum is unchanged because the ring is closed.
            area += (a.X - v[0].X) * (b.Y - v[0].Y) - (b.X - v[0].X) * (a.Y - v[0].Y);
        }

        return area / 2;
    }

    /// <summary>Area (m2) em valor absoluto independente do sentido de percurso.</summary>
    public static double Area(IReadOnlyList<Vector3d> v) => Math.Abs(SignedArea(v));

    /// <summary>Perimetro na ordem informada. <paramref name="closed"/> adiciona o
    /// segmento final fechando o anel (vertice VII).</summary>
    public static double Length(IReadOnlyList<Vector3d> v, bool closed = true)
    {
        double length = 0;

        // Runs the length calculation across the vertex pairs.
        for (int i = 1; i < v.Count; i++)
        {
            length += Distance(v[i - 1], v[i]);
        }

        // With two or fewer vertices the closing side would only repeat or double an existing
        // segment, so it is not added.
        return closed && v.Count > 2 ? length + Distance(v[^1], v[0]) : length;
    }

    /// <summary>
    /// A degenerate ring has an area of 0, so it reports false.
    /// </summary>
    public static bool IsClockwise(IReadOnlyList<Vector3d> v) => SignedArea(v) < 0;

    public static double Distance(Vector3d a, Vector3d b) => Math.Sqrt(
        (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Pares de lados (indices de inicio dos segmentos) que se cruzam ou se
    /// tocam: a figura "laco" do SRTM-40 ss9.7.1. Ignora a propria
    /// "emenda" entre ultimo e primeiro vertice (lados normalmente adjacentes).</summary>
    public static List<(int, int)> SelfIntersections(IReadOnlyList<Vector3d> v)
    {
        var pairs = new List<(int, int)>();

        int n = v.Count;

        // Returns pairs when there are not enough edges to form a loop.
        if (n < 4)
        {
            return pairs;
        }

        // Runs the intersection check for each non-adjacent edge pair.
        for (int i = 0; i < n; i++)
        {
            // Runs the inner edge-pair loop.
            for (int j = i + 2; j < n; j++)
            {
                // Skips the closing edge that links the first vertex back to the last one.
                if (i == 0 && j == n - 1)
                {
                    continue;
                }

                // Records the pair when the two segments intersect.
                if (SegmentsIntersect(v[i], v[(i + 1) % n], v[j], v[(j + 1) % n]))
                {
                    pairs.Add((i, j));
                }
            }
        }

        return pairs;
    }

    /// <summary>Vertices com distancia entre si menor que <paramref name="minimum"/>
    /// (Vertice IX). Pares (i,j) com a distancia em metros.</summary>
    public static List<(int, int, double)> CloseVertices(IReadOnlyList<Vector3d> v, double minimum = MinVertexDistance)
    {
        var pairs = new List<(int, int, double)>();

        // Runs the distance check over every pair of vertices.
        for (int i = 0; i < v.Count; i++)
        {
            // Runs the inner vertex loop.
            for (int j = i + 1; j < v.Count; j++)
            {
                // Every pair is compared, not just neighbours, so the cost is O(n²). Non-adjacent
                // vertices that are close are also reported.
                double distance = Distance(v[i], v[j]);

                // Records pairs that are closer than the configured threshold.
                if (distance < minimum)
                {
                    pairs.Add((i, j, distance));
                }
            }
        }

        return pairs;
    }

    /// <summary>Ordem canonica de vertices para o perimetro (Computador II ss5.17):
    /// comeca no mais ao norte, no sentido informado. A entrada NAO e reordenada,
    /// apenas desloca o ponto de partida e o sentido sobre uma copia de indices.</summary>
    public static List<int> Order(
        IReadOnlyList<Vector3d> v,
        PerimeterStart start = PerimeterStart.North,
        bool clockwise = true)
    {
        var order = Enumerable.Range(0, v.Count).ToList();
        if (v.Count < 3)
        {
            // With fewer than three vertices, a non-default start returns the identity order; only
            // the default North start hands off to SigefCatalog.Order.
            return start != default ? order : SigefCatalog.Order(v);
        }

        int first = start == PerimeterStart.First ? 0 : North(v);

        // Reverses the order when the current winding does not match the requested one.
        if (IsClockwise(v) != clockwise)
        {
            order.Reverse();
        }

        // Rotation happens after any reversal, so the chosen first vertex stays first and the rest
        // follow the requested winding. Example: order 0,1,2,3 reversed to 3,2,1,0 with first = 1
        // gives 1,0,3,2.
        int p = order.IndexOf(first);
        var r = new List<int>();
        r.AddRange(order.Skip(p));
        r.AddRange(order.Take(p));
        return r;
    }

    /// <summary>Indice do vertice mais ao norte (maior y ordenada local); empate pelo
    /// menor x (Computador II ss5.17, Datalogger ss5.11). Entrada associativa para
    /// ignorar qualquer permutacao previa dos pontos.</summary>
    public static int North(IReadOnlyList<Vector3d> v)
    {
        int first = 0;

        // Runs the north-point selection across the vertex list.
        for (int i = 1; i < v.Count; i++)
        {
            // The 1e-9 band makes nearly equal northings count as a tie, which is then broken by
            // the smaller X. This keeps the choice stable against rounding noise.
            if (v[i].Y > v[first].Y + 1e-9
                || (Math.Abs(v[i].Y - v[first].Y) <= 1e-9 && v[i].X < v[first].X))
            {
                first = i;
            }
        }

        return first;
    }

    /// <summary>Ordena indices pelo angulo decrescente (sentido horario) em torno do
    /// centroide.</summary>
    public static List<int> AngularOrder(IReadOnlyList<Vector3d> v)
    {
        // Returns an empty list when there are no vertices to sort.
        if (v.Count == 0)
        {
            return [];
        }

        // The centroid is the plain mean of the vertices, not the area centroid. For non-convex
        // rings the angular order can differ from the ring order.
        double cx = v.Average(p => p.X), cy = v.Average(p => p.Y);

        // Returns the vertex indices sorted by polar angle around the centroid.
        return Enumerable.Range(0, v.Count)
            .OrderByDescending(i => Math.Atan2(v[i].Y - cy, v[i].X - cx)).ToList();
    }

    /// <summary>Segmentos [b,c] e [d,e] se cruzam (inclui toque em extremidade/colinear)?</summary>
    private static bool SegmentsIntersect(Vector3d b, Vector3d c, Vector3d d, Vector3d e)
    {
        double d1 = Orientation(d, e, b);

        double d2 = Orientation(d, e, c);

        double d3 = Orientation(b, c, d);

        double d4 = Orientation(b, c, e);

        // Detects a proper X-crossing between the two segments.
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0))
            && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
        {
            return true;
        }

        // Includes collinear touching segments in the intersection result.
        return (Math.Abs(d1) < 1e-9 && OnSegment(d, e, b))
            || (Math.Abs(d2) < 1e-9 && OnSegment(d, e, c))
            || (Math.Abs(d3) < 1e-9 && OnSegment(b, c, d))
            || (Math.Abs(d4) < 1e-9 && OnSegment(b, c, e));
    }

    /// <summary>
    /// A positive result means d lies to the left of the direction b→c, that is, counter-clockwise.
    /// A negative result means right, and zero means collinear.
    /// </summary>
    internal static double Orientation(Vector3d b, Vector3d c, Vector3d d) =>
        ((c.X - b.X) * (d.Y - b.Y)) - ((c.Y - b.Y) * (d.X - b.X));

    internal static bool OnSegment(Vector3d b, Vector3d c, Vector3d d) =>
        Math.Min(b.X, c.X) - 1e-9 <= d.X && d.X <= Math.Max(b.X, c.X) + 1e-9
        && Math.Min(b.Y, c.Y) - 1e-9 <= d.Y && d.Y <= Math.Max(b.Y, c.Y) + 1e-9;
}
