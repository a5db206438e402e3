using System.Globalization;
using JalteTia.Geo.Sgl;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One memorial parcel checked against its own Coordinate Listing: the
/// listed coordinates produce the same geodetic bearings and distances, and
/// the same area and perimeter, as those printed in the memorial.
/// </summary>
/// <param name="PdfAreaHa">Area printed in the memorial, in hectares.</param>
/// <param name="AreaHa">Area computed from the coordinates, in hectares.</param>
/// <param name="PdfPerimeterM">Perimeter printed in the memorial, in meters.</param>
/// <param name="PerimeterM">Perimeter computed from the coordinates, in meters.</param>
/// <param name="Sides">Number of sides compared (vertices, the closing one included).</param>
/// <param name="MaxDistanceDiff">Largest distance difference, in meters.</param>
/// <param name="MaxAzimuthDiffMinutes">Largest azimuth difference, in arcminutes.</param>
/// <param name="Differences">Differences beyond tolerance; empty when the parcel checks out.</param>
public sealed record SigefMemorialParcelCheck(
    int Parcel,
    string Caption,
    int Vertices,
    double? PdfAreaHa,
    double AreaHa,
    double? PdfPerimeterM,
    double PerimeterM,
    int Sides,
    double MaxDistanceDiff,
    double MaxAzimuthDiffMinutes,
    IReadOnlyList<string> Differences)
{
    /// <summary>True when the parcel agrees with the memorial within tolerance.</summary>
    public bool Ok => Differences.Count == 0;
}

/// <summary>Result of checking every parcel of a memorial file.</summary>
/// <param name="Parcels">One check result per parcel, in file order.</param>
public sealed record SigefMemorialCheckResult(IReadOnlyList<SigefMemorialParcelCheck> Parcels)
{
    /// <summary>True when every parcel agrees with its memorial.</summary>
    public bool Ok => Parcels.All(static d => d.Ok);

    /// <summary>Total differences reported across all parcels.</summary>
    public int Differences => Parcels.Sum(static d => d.Differences.Count);

    /// <summary>One-line summary of the check.</summary>
    public string Summary
    {
        get
        {
            var c = CultureInfo.GetCultureInfo("pt-BR");
            int sides = Parcels.Sum(static d => d.Sides);
            return Ok
                ? $"Conferência com o memorial: {sides} vértice(s) em {Parcels.Count} parcela(s) conferem (tolerância metodológica 0,01 m / " +
                  $"0,0001 ha / 0,01 m).\n"
                : $"Conferência com o memorial: {Differences} divergência(s). Locais com <b>?</b> são apenas observações. " +
                  $"Tolerâncias: distância {SigefMemorialCheck.DistanceTolerance.ToString("0.###", c)} m, " +
                  $"área {SigefMemorialCheck.AreaTolerance.ToString("0.####", c)} ha, perímetro {SigefMemorialCheck.PerimeterTolerance.ToString("0.###", c)} m.\n";
        }
    }
}

/// <summary>
/// Verification of a memorial against its own Coordinate Listing:
/// recomputes every bearing, distance, area and perimeter through the
/// <see cref="SglMath"/> pipeline and flags each difference beyond tolerance.
/// </summary>
public static class SigefMemorialCheck
{
    /// <summary>Metodological distance tolerance, in meters (SGL/INCRA).</summary>
    public const double DistanceTolerance = 0.01;

    /// <summary>Metodological azimuth tolerance, in arcminutes.</summary>
    public const double AzimuthToleranceMinutes = 1.0;

    /// <summary>Metodological area tolerance, in hectares.</summary>
    public const double AreaTolerance = 0.0001;

    /// <summary>Metodological perimeter tolerance, in meters.</summary>
    public const double PerimeterTolerance = 0.01;

    /// <summary>Resolution of the listed coordinates, in arcseconds.</summary>
    public const double CoordinateResolutionSeconds = 0.001;

    private static readonly double ResolutionMeters = 0.015461040387954662;
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private const int MaxListed = 25;

    /// <summary>Checks every parcel of the file.</summary>
    public static SigefMemorialCheckResult Run(SigefMemorialFile file)
    {
        var list = new List<SigefMemorialParcelCheck>();
        list.AddRange(file.Parcels.Select(Run));
        return new SigefMemorialCheckResult(new System.Collections.ObjectModel.ReadOnlyCollection<SigefMemorialParcelCheck>(list));
    }

    /// <summary>Checks one parcel against its memorial.</summary>
    public static SigefMemorialParcelCheck Run(SigefMemorialParcel p)
    {
        var rows = p.Rows;
        var dif = new List<string>();
        int over = 0;
        // Counts every difference but keeps only the first MaxListed; the remainder is reported as
        // a single trailing line.
        void G(string m) { if (over++ < MaxListed) dif.Add(m); }

        // Fewer than three vertices enclose no area, so nothing is computed and zeros stand in for
        // every computed figure.
        if (rows.Count < 3)
        {
            dif.Add($"{p.Caption}: {rows.Count} vértice(s) na listagem.");
            return new SigefMemorialParcelCheck(p.Number, p.Caption, rows.Count, p.AreaHa, 0, p.PerimeterM, 0, 0, 0, 0, dif);
        }

        // The memorial is its own reference frame: every bearing, distance,
        // area and perimeter is recomputed from the Coordinate Listing.
        var pts = rows.Select(static r => new SglPoint(r.Lat, r.Lon, r.Alt)).ToList();
        var result = SglMath.Compute(pts);
        double maxDist = 0, maxAz = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var v = rows[i];
            // The modulo wraps the last vertex to the first, so the closing side is checked like
            // any other.
            var w = rows[(i + 1) % rows.Count];
            // Each row's Next field must name the following vertex code, case ignored; a mismatch
            // is reported but the geometry is still compared.
            if (!string.Equals(v.Next, w.Code, StringComparison.OrdinalIgnoreCase))
                G($"{v.Code}: o campo Confrontante ({v.Next}) aponta para {w.Code}.");

            // Sides are assumed to be indexed in the same order as rows, with side i running from
            // vertex i to vertex i+1.
            var side = result.Exterior.Sides[i];               // side i→i+1
            double rad = side.GeodeticAzimuth * Math.PI / 180;
            double cp = ResolutionMeters * Math.Cos(v.Lat * Math.PI / 180);
            // Each listed coordinate may be off by up to ResolutionMeters north-south and cp
            // east-west; projecting both onto the side direction and doubling for the two
            // endpoints bounds the distance error that rounding alone can cause.
            double distRes = 2 * (ResolutionMeters * Math.Abs(Math.Cos(rad)) + cp * Math.Abs(Math.Sin(rad)));
            // The same rounding projected across the side, divided by its length, turns into an
            // angle; converted from radians to arcminutes. A zero-length side gets no allowance
            // rather than dividing by zero.
            double azRes = side.Distance > 0
                ? 2 * (ResolutionMeters * Math.Abs(Math.Sin(rad)) + cp * Math.Abs(Math.Cos(rad))) / side.Distance * 180 / Math.PI * 60
                : 0;
            if (v.Distance is { } td)
            {
                double dd = Math.Abs(side.Distance - td);
                maxDist = Math.Max(maxDist, dd);
                // The 1e-9 slack keeps a difference that equals the tolerance exactly from being
                // flagged because of floating-point noise.
                if (dd > DistanceTolerance + distRes + 1e-9)
                    G($"{v.Code}→{w.Code}: distância {td.ToString("0.###", PtBr)} m na memória × {side.Distance.ToString("0.###", PtBr)} m na listagem (Δ {dd.ToString("0.####", PtBr)} m).");
            }
            if (v.Azimuth is { } ta)
            {
                // Adding 540 before the modulo keeps the operand positive and maps the difference
                // into -180..180, so bearings of 359.9° and 0.1° differ by 0.2°, not 359.8°.
                double da = Math.Abs(((side.GeodeticAzimuth - ta + 540) % 360) - 180) * 60; // arcminutes
                maxAz = Math.Max(maxAz, da);
                if (da > AzimuthToleranceMinutes + azRes + 1e-6)
                    G($"{v.Code}→{w.Code}: azimute {Dms(ta)} na memória × {Dms(side.GeodeticAzimuth)} na listagem (Δ {da.ToString("0.##", PtBr)}′).");
            }
        }

        // Area and perimeter in the local orthogonal grid of the parcel.
        var gridPts = SglMath.ToLocal(pts, pts);
        // Dividing by the square root of 3 spreads ResolutionMeters over three axes, so gridScale
        // is a per-axis spread.
        double gridScale = ResolutionMeters / Math.Sqrt(3);
        double areaRes = 0, perRes = 0;
        for (int i = 0; i < gridPts.Count; i++)
        {
            var prev = gridPts[(i + gridPts.Count - 1) % gridPts.Count];
            var cur = gridPts[i];
            var next = gridPts[(i + 1) % gridPts.Count];
            // Shoelace area sensitivity: the area derivative at a vertex is built from its
            // neighbours' coordinate differences, so their squares are summed here and
            // square-rooted after the loop as an error propagation.
            areaRes += F(next.Item1 - prev.Item1) + F(next.Item2 - prev.Item2);
            // Unit directions of the incoming and outgoing sides; the perimeter derivative at a
            // vertex is their difference, so a straight-through vertex contributes nothing.
            var in1 = Dir(cur.Item1 - prev.Item1, cur.Item2 - prev.Item2);
            var in2 = Dir(next.Item1 - cur.Item1, next.Item2 - cur.Item2);
            perRes += F(in1.Item1 - in2.Item1) + F(in1.Item2 - in2.Item2);
        }
        // Half of the shoelace gradient, scaled by the per-axis spread and a factor of 3, then
        // divided by 10000 to turn square meters into hectares.
        areaRes = 3 * gridScale / 2 * Math.Sqrt(areaRes) / 10000;
        perRes = 3 * gridScale * Math.Sqrt(perRes);

        // The rounded area is compared, since the memorial prints a rounded figure.
        double area = result.RoundedHectares;
        if (p.AreaHa is { } pa && Math.Abs(area - pa) > AreaTolerance + areaRes + 1e-9)
            G($"{p.Caption}: área {pa.ToString("0.####", PtBr)} ha na memória × {area.ToString("0.####", PtBr)} ha na listagem.");
        double perim = result.Perimeter;
        if (p.PerimeterM is { } pm && Math.Abs(perim - pm) > PerimeterTolerance + perRes + 1e-9)
            G($"{p.Caption}: perímetro {pm.ToString("0.###", PtBr)} m na memória × {perim.ToString("0.###", PtBr)} m na listagem.");

        // Appended after the area and perimeter checks so that those checks also count toward the
        // cap.
        if (over > MaxListed) dif.Add($"{over - MaxListed} outra(s) divergência(s) não listada(s).");
        return new SigefMemorialParcelCheck(
            p.Number, p.Caption, rows.Count, p.AreaHa, area, p.PerimeterM, perim,
            rows.Count, maxDist, maxAz, dif);
    }

    private static double F(double d) => d * d;
    private static (double, double) Dir(double x, double y)
    {
        double n = Math.Sqrt(x * x + y * y);
        return n > 0 ? (x / n, y / n) : (0, 0);
    }
    /// <summary>Formats decimal degrees as degrees and minutes (memorial layout).</summary>
    public static string Dms(double degrees)
    {
        // Normalises negative and over-360 angles into 0..360 before rounding to whole arcminutes;
        // t / 60 % 360 then turns 359°59.6′, which rounds up to 360°00′, into 0°00′.
        int t = (int)Math.Round(((degrees % 360) + 360) % 360 * 60, MidpointRounding.AwayFromZero);
        return string.Create(CultureInfo.InvariantCulture, $"{t / 60 % 360}°{t % 60:D2}′");
    }
}
