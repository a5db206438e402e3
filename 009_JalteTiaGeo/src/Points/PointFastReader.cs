/*
 * Reads survey point text files into a list of surface points, then converts their coordinates
 * toward the drawing's system. Read checks the profile and finds the northing or latitude, easting
 * or longitude, and elevation columns. It then streams each file line by line, skipping blank,
 * comment, header and discard-prefix lines and counting rows that fail to parse or lack an
 * elevation. After all files are read, ConversionFunction picks a conversion from the profile's
 * system kind and the drawing georeference, and the chosen function is applied to every point in
 * parallel.
 */
using JalteTia.Core.Model;
using JalteTia.Core.Terrain;
using JalteTia.Core.Work;
using JalteTia.Geo.Projections;

namespace JalteTia.Geo.Points;

/// <summary>
/// FirstErrors holds at most KeptErrors messages, and AutoEpsg is set only when GuessUtmZone chose
/// the target system.
/// </summary>
public sealed record PointFastResult(
    List<SurfacePoint> Points, int Errors, int WithoutElevation,
    IReadOnlyList<string> FirstErrors, string SystemNote, int? AutoEpsg);

/// <summary>Fast path for reading survey point files. Coordinate conversion
/// runs in parallel after a sequential read.</summary>
public static class PointFastReader
{
    /// <summary>Maximum number of error messages kept.</summary>
    public const int KeptErrors = 20;

    public static PointFastResult Read(IEnumerable<(string Name, string Path)> files,
        PointProfile p, GeoLocation? drawing, double elevationOffset = 0)
    {
        var geo = p.System == PointSystemKind.Geographic;
        string? problem = PointParser.ProfileProblem(p);
        if (problem != null) throw new ArgumentException(problem);
        var columns = p.Columns.ToList();
        // Geographic profiles read latitude and longitude columns, others north and east; IndexOf
        // yields -1 for a field the profile lacks.
        int ci = columns.IndexOf(geo ? PointField.Latitude : PointField.North);
        int cj = columns.IndexOf(geo ? PointField.Longitude : PointField.East);
        int ck = columns.IndexOf(PointField.Elevation);
        // Ellipsoidal height is the fallback; if neither column exists ck stays -1 and every valid
        // row is counted in WithoutElevation.
        if (ck < 0) ck = columns.IndexOf(PointField.EllipsoidalHeight);
        // need is the smallest column count a row must have, e.g. columns P,N,E,Z give indices
        // 1,2,3, so need is 4.
        int need = Math.Max(ci, Math.Max(cj, ck)) + 1;
        var prefixes = p.DiscardPrefixes.Select(d => d.Trim()).Where(d => d.Length > 0).ToArray();
        var points = new List<SurfacePoint>();
        int errors = 0, without = 0;
        var firstErrors = new List<string>();

        foreach (var (name, path) in files)
        {
            using var checkStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, FileOptions.SequentialScan);
            // At most the first 64 KiB is probed, and detection is used only when the profile
            // names no encoding.
            int headLength = (int)Math.Min(checkStream.Length, 64 * 1024);
            var probeBytes = new byte[headLength];
            int probeRead = checkStream.Read(probeBytes, 0, probeBytes.Length);
            var encoding = PointText.Get(PointText.Normalize(p.Encoding)
                ?? PointText.Detect(probeBytes.AsSpan(0, probeRead)));
            // The work counter runs smoothly over bytes read.
            checkStream.Position = 0;
            // The stream is rewound after the probe so reading starts at byte zero; the true flag
            // lets a byte order mark override the chosen encoding.
            using var reader = new StreamReader(
                new ProgressReadStream(checkStream, 0, 1), encoding, true, 64 * 1024);
            int headerLeft = p.HeaderLines;
            int lineNumber = 0;
            for (; ; )
            {
                string? rawLine = reader.ReadLine();
                if (rawLine == null) break;
                lineNumber++;
                // Cancellation is polled once every 4096 lines, when the low 12 bits of the count
                // are zero, to keep the loop cheap.
                if ((lineNumber & 0xFFF) == 0) LongWork.ThrowIfCancelled();
                ReadOnlySpan<char> span = rawLine.AsSpan().Trim();
                // Only the first non-blank character decides a comment, and blank or comment lines
                // do not use up the header count.
                if (span.Length == 0 || p.Comment.Contains(span[0])) continue;
                if (headerLeft > 0) { headerLeft--; continue; }
                if (prefixes.Length > 0 && HasPrefix(span, prefixes)) continue;
                // Fixed-width splitting gets the untrimmed line so column offsets stay aligned;
                // other separators get the trimmed text.
                var cols = PointParser.Split(p.Separator == PointSeparator.FixedWidth
                    ? rawLine : span.ToString(), p);
                string? err = null;
                double? n1 = null, e1 = null, z1 = null;
                if (cols.Count < need) err = $"{Phrases.CoordinateMissing}{need}{Phrases.ParserFileHas}{cols.Count}.";
                else
                {
                    n1 = geo ? PointParser.Angle(cols[ci], true, p.Decimal) : PointParser.Number(cols[ci], p.Decimal);
                    e1 = geo ? PointParser.Angle(cols[cj], false, p.Decimal) : PointParser.Number(cols[cj], p.Decimal);
                    // A null elevation is not an error; the row is counted as without elevation
                    // below instead of being rejected.
                    z1 = ck < 0 ? null : PointParser.Number(cols[ck], p.Decimal);
                    if (n1 == null || e1 == null) err = geo ? "Problem reading lat/long." : "Problem reading E/N.";
                }
                if (err != null)
                {
                    errors++;
                    if (firstErrors.Count < KeptErrors) firstErrors.Add($"{name}, line {lineNumber}: {err}");
                    continue;
                }
                if (z1 == null) { without++; continue; }
                // East becomes X and north becomes Y, and the elevation offset is added here,
                // before any conversion.
                points.Add(new SurfacePoint(e1!.Value, n1!.Value, z1.Value + elevationOffset));
            }
        }
        // Conversion waits until every file is read so the UTM guess can sample the whole point
        // set.
        var (func, sysNote, autoEpsg) = ConversionFunction(p, drawing, points);
        if (func != null)
        {
            LongWork.Step(Phrases.PointsConversionCollecting, 0);
            // Each iteration replaces only its own index, so the parallel writes never touch the
            // same element.
            Parallel.For(0, points.Count, new ParallelOptions { CancellationToken = LongWork.Token }, k =>
            {
                var (x1, y1) = func(points[k].X, points[k].Y);
                points[k] = new SurfacePoint(x1, y1, points[k].Z);
            });
        }
        return new PointFastResult(points, errors, without, firstErrors, sysNote, autoEpsg);
    }

    // Discard-prefix check, case-insensitive.
    private static bool HasPrefix(ReadOnlySpan<char> text, string[] prefixes)
    {
        foreach (var d in prefixes)
            if (text.StartsWith(d.AsSpan(), StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static (Func<double, double, (double X, double Y)>? Func, string Note, int? AutoEpsg)
        ConversionFunction(PointProfile p, GeoLocation? drawing, List<SurfacePoint> points)
    {
        var sys = PointCoordinates.SourceSystem(p);
        var hint = drawing == null ? null : DrawingGeoreference.Create(drawing);
        switch (p.System)
        {
            case PointSystemKind.Local:
                return (null, Phrases.PointsLocalCoordinatesNoReference, null);
            case PointSystemKind.Geographic:
                if (hint == null) return (null, sys == null ? Phrases.PointsNoKnownGeographicGeoreference
                    : $"{Phrases.PointsSourceGeographicSystem}{sys.Name}{Phrases.PointsNoTargetGeoreference}", null);
                // With no known source system, or one matching the drawing's EPSG code, points go
                // straight through FromSystem; otherwise they pass through latitude and longitude.
                if (sys == null || sys.Epsg == hint.System.Epsg)
                    return ((x, y) =>
                    {
                        var v = hint.FromSystem(x, y);
                        return (v.X, v.Y);
                    }, $"{Phrases.PointsGeographicCoordinatesPrefix}{hint.System.Name}{Phrases.PointsConversionSuffix}", null);
                return ((x, y) =>
                {
                    var (lat, lon) = sys.ToLatLong(x, y);
                    var v = hint.FromLatLong(lat, lon);
                    return (v.X, v.Y);
                }, $"{Phrases.PointsConvertingSourcePrefix}{sys.Name}{Phrases.PointsToTargetPrefix}{hint.System.Name}{Phrases.PointsConversionSuffix}", null);
        }
        // Any kind other than Local or Geographic is treated as projected; without a drawing
        // reference an empty set gets only a note, otherwise a UTM zone is guessed.
        if (hint == null) return points.Count == 0 ? (null, Phrases.PointsNoReferencePoint, null) : GuessUtmZone(sys!, points);
        return ((x, y) =>
        {
            var (lat, lon) = sys!.ToLatLong(x, y);
            var v = hint.FromLatLong(lat, lon);
            return (v.X, v.Y);
        }, $"{Phrases.PointsProjectedCoordinatesPrefix}{sys!.Name}{Phrases.PointsProjectedToTargetPrefix}{hint.System.Name}{Phrases.PointsConversionSuffix}", null);
    }

    private static (Func<double, double, (double X, double Y)>? Func, string Note, int? AutoEpsg)
        GuessUtmZone(CoordinateSystem sys, List<SurfacePoint> points)
    {
        // Sample only, over millions of points.
        int step = Math.Max(1, points.Count / 2000);
        // With 1,000,000 points step is 500, giving about 2,000 samples; n is at least 1 because
        // the caller passes a non-empty list.
        double slon = 0, slat = 0; int n = 0;
        for (int k = 0; k < points.Count; k += step)
        {
            var (lat, lon) = sys.ToLatLong(points[k].X, points[k].Y);
            slon += lon; slat += lat; n++;
        }
        // The zone comes from the mean longitude, and a negative mean latitude selects the
        // southern hemisphere.
        int? epsg = PointCoordinates.SirgasUtm(PointCoordinates.Zone(slon / n), slat / n < 0);
        // When SirgasUtm returns no code, 31984 is used, and whichever code is chosen is reported
        // back as AutoEpsg.
        int code = epsg ?? 31984;
        var utm = CoordinateSystems.Find(code)!;
        return ((x, y) =>
        {
            var (lat, lon) = sys.ToLatLong(x, y);
            return utm.FromLatLong(lat, lon);
        }, $"{Phrases.PointsUtmPrefix}{utm.Name}{Phrases.PointsConversionSuffix}", code);
    }
}
