using System.Globalization;
using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Lots;

/// <summary>Geometria de um contorno FECHADO no plano XY.</summary>
public static class LotGeometry
{
    // Cultura fixa pt-BR: vírgula decimal nas medidas.
    private static readonly CultureInfo MedidasCulture = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Bulge mínimo de uma aresta; abaixo disto a aresta é tratada como RETA.</summary>
    public const double MinBulge = 1e-9;

    /// <summary>Azimute em radianos de 0 a 2π, NORTE=0 e LESTE=90 (x=sin, y=cos).</summary>
    public static double Azimuth(Vector3d d)
    {
        // Arguments are swapped relative to the math convention (x first), which gives north-based
        // clockwise bearings: (1,0) gives π/2 and (0,-1) gives π.
        var a = Math.Atan2(d.X, d.Y);
        return a < 0 ? a + 2 * Math.PI : a;
    }

    /// <summary>Graus-minutos-segundos de um ângulo em radianos, normalizado entre 0° e 360°, com minutos e segundos
    /// em dois dígitos.</summary>
    public static string Dms(double radians)
    {
        // Rounds to whole arcseconds before splitting, so a value near 59.9995″ carries into the
        // minute instead of printing 60″.
        var arcsec = (int)Math.Round(radians * 180.0 / Math.PI * 3600.0);
        // Folds any whole turn back into 0 to 1295999 arcseconds (360*3600), so 360° prints as
        // 0°00′00″ and -1″ prints as 359°59′59″.
        arcsec = ((arcsec % 1296000) + 1296000) % 1296000;     // 360° INTEIROS voltam a 0.
        return $"{arcsec / 3600}°{arcsec / 60 % 60:00}′{arcsec % 60:00}″";
    }

    /// <summary>Metragem com duas casas, SEM separador de milhar, com VÍRGULA decimal: "13,60".</summary>
    public static string Meters(double v) => v.ToString("F2", MedidasCulture);

    /// <summary>Idem com área, identificada PELA UNIDADE: "359,67m²".</summary>
    public static string SquareMeters(double v) => v.ToString("F2", MedidasCulture) + "m²";

    /// <summary>Angulo legivel para texto: gira de 180 graus ate ficar entre -90 e +90 graus, para que o numero do lote
    /// nao nasca de ponta-cabeca.</summary>
    public static double Readable(double angle)
    {
        while (angle > Math.PI / 2 + 1e-9) angle -= Math.PI;
        while (angle <= -Math.PI / 2 + 1e-9) angle += Math.PI;
        // The bounds are offset by 1e-9, so exactly +90° is kept and exactly -90° turns into +90°;
        // the result lies in (-90°, +90°].
        return angle;
    }

    /// <summary>Distância de um ponto até um segmento.</summary>
    public static double DistanceToSegment(Vector3d p, Vector3d a, Vector3d b)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        if (len2 <= 1e-12)
            return Math.Sqrt(((p.X - a.X) * (p.X - a.X)) + ((p.Y - a.Y) * (p.Y - a.Y)));
        var t = Math.Clamp((((p.X - a.X) * dx) + ((p.Y - a.Y) * dy)) / len2, 0, 1);
        var cx = a.X + (t * dx) - p.X;
        var cy = a.Y + (t * dy) - p.Y;
        return Math.Sqrt((cx * cx) + (cy * cy));
    }

    /// <summary>Área assinada (positiva = sentido anti-horário).</summary>
    public static double SignedArea(IReadOnlyList<Vector3d> pts)
    {
        if (pts.Count < 3)
            return 0;

        // Coordinates are made relative to the first vertex to keep the cross products small when
        // points have large survey coordinates.
        var origin = pts[0];
        double sum = 0;
        for (var i = 0; i < pts.Count; i++)
        {
            var p1 = pts[i] - origin;
            var p2 = pts[(i + 1) % pts.Count] - origin;
            sum += (p1.X * p2.Y) - (p2.X * p1.Y);
        }

        return sum / 2;
    }

    /// <summary>Centroide do poligono.</summary>
    public static Vector3d Centroid(IReadOnlyList<Vector3d> pts)
    {
        if (pts.Count == 0)
            return Vector3d.Zero;

        var origin = pts[0];
        var area = SignedArea(pts);
        // Zero or collinear area would divide by zero below, so it falls back to the vertex
        // average.
        if (Math.Abs(area) < 1e-12) // area degenerada = centroide da media simples
            return new Vector3d(pts.Average(p => p.X), pts.Average(p => p.Y), 0);

        double cx = 0, cy = 0;
        for (var i = 0; i < pts.Count; i++)
        {
            var p1 = pts[i] - origin;
            var p2 = pts[(i + 1) % pts.Count] - origin;
            var cross = (p1.X * p2.Y) - (p2.X * p1.Y);
            cx += (p1.X + p2.X) * cross;
            cy += (p1.Y + p2.Y) * cross;
        }
        // Classic polygon centroid: sums divided by 6·area, then shifted back by the origin. Works
        // for either winding because the area sign cancels.
        return new Vector3d(cx / (6 * area) + origin.X, cy / (6 * area) + origin.Y, 0);
    }

    /// <summary>Ponto no poligono usando ray casting.</summary>
    public static bool Contains(IReadOnlyList<Vector3d> poly, Vector3d p)
    {
        var inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var xi = poly[i].X; var yi = poly[i].Y; var xj = poly[j].X; var yj = poly[j].Y;
            // Half-open test on Y counts a vertex shared by two edges only once; a horizontal edge
            // never passes it, so the division is not reached with yj == yi.
            if ((yi > p.Y) != (yj > p.Y) && p.X < (xj - xi) * (p.Y - yi) / (yj - yi) + xi)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>Menor distância do ponto as arestas do poligono, positiva dentro e negativa fora.</summary>
    public static double SignedDistance(IReadOnlyList<Vector3d> poly, Vector3d p)
    {
        var min = double.MaxValue;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            min = Math.Min(min, DistanceToSegment(p, poly[j], poly[i]));
        return Contains(poly, p) ? min : -min;
    }

    /// <summary>Centro visual para rotulo: o centroide quando tem folga suficiente, senão o ponto mais próximo dele, na
    /// direção do polo de inacessibilidade, que guarda a fração <paramref name="keep"/> da folga do polo.</summary>
    public static (Vector3d Point, double Distance) VisualCenter(IReadOnlyList<Vector3d> poly, double precision, double keep = 0.88)
    {
        var (pole, dist) = Pole(poly, precision);
        var centroid = Centroid(poly);
        var target = dist * keep;
        // The centroid is kept when its clearance reaches keep times the pole clearance, e.g. with
        // a pole at 5.0 m, a centroid with 4.4 m or more is used.
        if (Contains(poly, centroid) && SignedDistance(poly, centroid) >= target)
            return (centroid, SignedDistance(poly, centroid));

        // Busca binária no segmento centroide -> polo: o ponto mais perto do centroide com a folga mínima.
        double lo = 0, hi = 1;
        // 24 halvings narrow the fraction to about 6e-8 of the centroid-pole segment. hi always
        // keeps a point that passed, or the pole itself.
        for (var step = 0; step < 24; step++)
        {
            var mid = (lo + hi) / 2;
            var p = centroid + ((pole - centroid) * mid);
            if (Contains(poly, p) && SignedDistance(poly, p) >= target) hi = mid; else lo = mid;
        }

        var chosen = centroid + ((pole - centroid) * hi);
        return (chosen, SignedDistance(poly, chosen));
    }

    /// <summary>Polo de inacessibilidade: ponto interno mais distante das arestas, com a precisão dada.</summary>
    public static (Vector3d Point, double Distance) Pole(IReadOnlyList<Vector3d> poly, double precision)
    {
        var minX = poly.Min(p => p.X); var minY = poly.Min(p => p.Y);
        var maxX = poly.Max(p => p.X); var maxY = poly.Max(p => p.Y);
        var step = Math.Min(maxX - minX, maxY - minY);
        // A flat bounding box (all points on one line) has no interior; the box corner is returned
        // with zero clearance.
        if (step <= 0) return (new Vector3d(minX, minY, 0), 0);

        var h = step / 2;
        var cell = new PriorityQueue<(double X, double Y, double H, double D), double>();
        void Push(double cx, double cy)
        {
            var d = SignedDistance(poly, new Vector3d(cx, cy, 0));
            // The priority is the negated upper bound d + h√2 (distance to the cell corner), so
            // the cell with the best possible clearance is dequeued first.
            cell.Enqueue((cx, cy, h, d), -(d + h * Math.Sqrt(2)));
        }

        for (var x = minX; x < maxX; x += step)
            for (var y = minY; y < maxY; y += step)
                Push(x + h, y + h);

        var centroid = Centroid(poly);
        // The centroid and the box centre seed the best value so that pruning works from the
        // start.
        var best = (X: centroid.X, Y: centroid.Y, D: SignedDistance(poly, centroid));
        var geo = new Vector3d(minX + ((maxX - minX) / 2), minY + ((maxY - minY) / 2), 0);
        var gd = SignedDistance(poly, geo);
        if (gd > best.D) best = (geo.X, geo.Y, gd);

        var iterations = 0;
        // The cap of 20000 cells bounds the runtime with small precision values; the result is
        // then the best found so far.
        while (cell.Count > 0 && iterations++ < 20000)
        {
            var c = cell.Dequeue();
            if (c.D > best.D) best = (c.X, c.Y, c.D);
            // The cell is dropped when even its corner cannot beat the current best by more than
            // precision.
            if (c.D + (c.H * Math.Sqrt(2)) - best.D <= precision) continue;
            h = c.H / 2;
            Push(c.X - h, c.Y - h); Push(c.X + h, c.Y - h); Push(c.X - h, c.Y + h); Push(c.X + h, c.Y + h);
        }

        return (new Vector3d(best.X, best.Y, 0), best.D);
    }

    /// <summary>Menor retângulo orientado em radianos, largura e comprimento.</summary>
    public static (double Angle, double Width, double Height) MinimumRectangle(IReadOnlyList<Vector3d> pts)
    {
        var hull = Hull(pts);
        var best = (Angle: 0.0, Width: 0.0, Height: 0.0, Area: double.MaxValue);
        for (var i = 0; i < hull.Count; i++)
        {
            var a = hull[i];
            var b = hull[(i + 1) % hull.Count];
            var angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            var xs = hull.Select(p => (p.X * cos) + (p.Y * sin)).ToList();
            var ys = hull.Select(p => (-p.X * sin) + (p.Y * cos)).ToList();
            var w = xs.Max() - xs.Min();
            var h = ys.Max() - ys.Min();

            // Evaluates only one orientation per hull edge (rotating calipers); Width is always
            // the longer side, and the angle is turned 90° when needed.
            if (w * h < best.Area)
                best = w >= h ? (angle, w, h, w * h) : (angle + (Math.PI / 2), h, w, w * h);
        }

        return (best.Angle, best.Width, best.Height);
    }

    /// <summary>Convex hull em anti-horário.</summary>
    public static List<Vector3d> Hull(IReadOnlyList<Vector3d> pts)
    {
        // Sorting by X then Y is required by the monotone chain; duplicates are removed so that
        // zero-length steps do not break the turn tests.
        var sorted = pts.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        if (sorted.Count < 3) return sorted;

        var hull = new List<Vector3d>();
        foreach (var chain in new[] { sorted, sorted.AsEnumerable().Reverse().ToList() })
        {
            var start = hull.Count;
            foreach (var p in chain)
            {
                // Popping while the turn is <= 0 also removes collinear points, so only the true
                // corners remain.
                while (hull.Count >= start + 2 && Cross(hull[^2], hull[^1], p) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            // Drops the last point of each chain, because it starts the other chain.
            hull.RemoveAt(hull.Count - 1);
        }

        return hull;
    }

    // Interseção própria de dois segmentos no plano (toque em vértice ou colinearidade não conta).
    public static bool SegmentsCross(Vector3d a, Vector3d b, Vector3d c, Vector3d d)
    {
        var d1 = Cross(c, d, a); var d2 = Cross(c, d, b);
        var d3 = Cross(a, b, c); var d4 = Cross(a, b, d);
        // Strict signs on both sides: an endpoint touching a segment or overlapping collinear
        // segments returns false.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    private static double Cross(Vector3d a, Vector3d b, Vector3d c)
        => ((b.X - a.X) * (c.Y - a.Y)) - ((b.Y - a.Y) * (c.X - a.X));
}
