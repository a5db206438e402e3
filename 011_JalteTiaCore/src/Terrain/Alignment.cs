namespace JalteTia.Core.Terrain;

// Alinhamento planimétrico como polilinha indexada por estação (distância acumulada).
public sealed class Alignment
{
    readonly double[] _stations;
    readonly IReadOnlyList<(double X, double Y)> _points;

    public Alignment(IReadOnlyList<(double X, double Y)> points)
    {
        var pts = new List<(double X, double Y)>();
        foreach (var p in points)
        {
            // pontos repetidos consecutivos são descartados
            if (pts.Count == 0 || Math.Abs(p.X - pts[^1].X) + Math.Abs(p.Y - pts[^1].Y) > 1e-9)
                pts.Add(p);
        }
        // Duplicates are removed first, so every segment has positive length.
        if (pts.Count < 2)
            throw new ArgumentException("Alignment requires at least two distinct points.", nameof(points));
        _points = pts;
        _stations = new double[pts.Count];
        for (int i = 1; i < pts.Count; i++)
        {
            double dx = pts[i].X - pts[i - 1].X, dy = pts[i].Y - pts[i - 1].Y;
            // _stations holds the cumulative distance at each point, starting at 0; it is strictly
            // increasing.
            _stations[i] = _stations[i - 1] + Math.Sqrt(dx * dx + dy * dy);
        }
    }

    public IReadOnlyList<(double X, double Y)> Points => _points;

    public double Length => _stations[^1];

    // Posição e direção (rad) na estação, limitada ao trecho [0, Length].
    public (double X, double Y, double Heading) At(double station)
    {
        double s = Math.Clamp(station, 0, Length);
        // An exact match at index 0 is moved to 1, and a miss uses the insertion index, so i
        // always names the segment end point.
        int i = Array.BinarySearch(_stations, s);
        i = i < 0 ? ~i : Math.Max(1, i);
        // The upper clamp covers a station equal to Length.
        i = Math.Clamp(i, 1, _stations.Length - 1);
        double seg = _stations[i] - _stations[i - 1];
        double t = seg > 0 ? (s - _stations[i - 1]) / seg : 0;
        var a = Points[i - 1];
        var b = Points[i];
        // Heading is the direction of the segment, so at an interior vertex it belongs to the
        // segment that ends there.
        return (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, Math.Atan2(b.Y - a.Y, b.X - a.X));
    }

    // Estações a cada intervalo, sempre incluindo o fim do alinhamento.
    public IReadOnlyList<double> Stations(double interval)
    {
        var list = new List<double>();
        // A non-positive interval returns only the two ends instead of looping forever.
        if (interval <= 0)
            return [0.0, Length];
        // The tolerance avoids a near-duplicate station just short of the end. With Length 45 and
        // interval 20 the result is 0, 20, 40, 45.
        for (double s = 0; s < Length - 1e-6; s += interval)
            list.Add(s);
        list.Add(Length);
        return list;
    }

    // Linha de seção transversal: esquerda pela normal à esquerda, direita pelo lado oposto.
    public ((double X, double Y) Left, (double X, double Y) Right) SectionLine(double station, double left, double right)
    {
        var (x, y, heading) = At(station);
        // (nx, ny) is the heading rotated 90° counterclockwise, which is the left normal.
        double nx = -Math.Sin(heading);
        double ny = Math.Cos(heading);
        return ((x + nx * left, y + ny * left), (x - nx * right, y - ny * right));
    }
}
