using System.Linq;

namespace JalteTia.Core.Raster;

/// <summary>
/// GeoTIFF key interpretation (OGC GeoTIFF 1.1, CRS-relevant keys only).
/// </summary>
public sealed class GeoTiffInfo
{
    public const int ModelTypeKey = 1024, RasterTypeKey = 1025, CitationKey = 1026, GeographicTypeKey = 2048,
        GeogCitationKey = 2049, GeodeticDatumKey = 2050, GeogAngularUnitsKey = 2054, EllipsoidKey = 2056,
        ProjectedTypeKey = 3072, ProjCitationKey = 3073, ProjectionKey = 3074, ProjCoordTransKey = 3075,
        ProjLinearUnitsKey = 3076, ProjNatOriginLongKey = 3080, ProjNatOriginLatKey = 3081,
        ProjFalseEastingKey = 3082, ProjFalseNorthingKey = 3083, ProjCenterLongKey = 3088,
        ProjScaleAtNatOriginKey = 3092, UserDefined = 32767;

    public IReadOnlyDictionary<int, GeoKey> Keys { get; init; } = new Dictionary<int, GeoKey>();
    public GeoTransform? Transform { get; init; }

    /// <summary>1=projected, 2=geographic, 3=geocentric; 0/absent undefined.</summary>
    public int ModelType => Short(ModelTypeKey) ?? 0;
    /// <summary>True when GeoKey RasterType=2 (PixelIsPoint) — the origin sits at corner vertices, not pixel centers.</summary>
    public bool PixelIsPoint => Short(RasterTypeKey) == 2;
    public int? ProjectedEpsg
    {
        // Codes at or above 32767 are user-defined or out of range, so they report as no EPSG
        // code; zero means undefined.
        get { var v = Short(ProjectedTypeKey); return v is > 0 and < UserDefined ? v : null; }
    }
    public int? GeographicEpsg
    {
        get { var v = Short(GeographicTypeKey); return v is > 0 and < UserDefined ? v : null; }
    }
    /// <summary>Concatenated non-blank GeoASCII citation strings.</summary>
    public string? Citation => string.Join(" ", new[] { CitationKey, ProjCitationKey, GeogCitationKey }
        .Select(Text).Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Keys stored from a GeoDoubleParams or GeoAsciiParams slot carry no Short value, so this
    /// returns null for them even when the key is present.
    /// </summary>
    public int? Short(int key) => Keys.TryGetValue(key, out var k) ? k.Short : null;
    /// <summary>
    /// An out-of-range offset in the key directory leaves an empty array, which reads here as null
    /// rather than throwing.
    /// </summary>
    public double? Double(int key) => Keys.TryGetValue(key, out var k) && k.Doubles is { Length: >= 1 } d ? d[0] : null;
    public string? Text(int key) => Keys.TryGetValue(key, out var k) ? k.Text : null;

    /// <summary>Parse the GeoTIFF key directory and pixel→map geometry from the first TIFF directory.</summary>
    public static GeoTiffInfo? Read(TiffDirectory d)
    {
        var keys = Parse(d);
        var transform = Geometry(d, keys);
        // Null only when the file has neither keys nor geometry; a file with geometry and no CRS
        // keys still yields an info object.
        return keys.Count == 0 && transform is null ? null : new GeoTiffInfo { Keys = keys, Transform = transform };
    }

    /// <summary>GeoTIFF key directory: header (version, revision, minor, count) then count×(id, location, count, value-or-offset).</summary>
    private static Dictionary<int, GeoKey> Parse(TiffDirectory d)
    {
        var keys = new Dictionary<int, GeoKey>();
        var dir = d.GeoKeys;
        // Fewer than four entries means no header, so an empty key set is returned.
        if (dir.Length < 4) return keys;
        ushort n = dir[3];
        // The loop also stops at the end of the array, so a header count larger than the entries
        // present reads only the complete ones.
        for (int i = 1; i <= n && i * 4 + 3 < dir.Length; i++)
        {
            ushort key = dir[i * 4], loc = dir[i * 4 + 1];
            ushort count = dir[i * 4 + 2], valueOrOffset = dir[i * 4 + 3];
            switch (loc)
            {
                case 0: // inline in the value slot
                    keys[key] = new GeoKey(key, (int)valueOrOffset, null, null);
                    break;
                case 34736: // GeoDoubleParams
                    var doubles = valueOrOffset + count <= d.GeoDoubles.Length
                        ? d.GeoDoubles.AsSpan(valueOrOffset, count).ToArray() : [];
                    keys[key] = new GeoKey(key, null, doubles, null);
                    break;
                case 34737: // GeoAsciiParams
                    var text = valueOrOffset + count <= d.GeoAscii.Length
                        ? d.GeoAscii.Substring(valueOrOffset, count) : string.Empty;
                    // GeoASCII values are stored '|'-terminated and may carry trailing NULs; both
                    // are stripped before trimming.
                    keys[key] = new GeoKey(key, null, null, text.TrimEnd('|', '\0').Trim());
                    break;
                case 34735: // GeoShortParams — indirect SHORT
                    // The offset indexes the key directory array itself; out of range gives a key
                    // with a null Short.
                    keys[key] = new GeoKey(key, valueOrOffset < dir.Length ? dir[valueOrOffset] : null, null, null);
                    break;
            }
        }
        return keys;
    }

    /// <summary>ModelTransformation wins; else ModelTiepoint+PixelScale; else a least-squares fit over the tiepoint grid.</summary>
    private static GeoTransform? Geometry(TiffDirectory d, Dictionary<int, GeoKey> keys)
    {
        // PixelIsPoint keys: the tiepoint marks the corner vertex, so shift the origin by half a pixel.
        bool pixelIsPoint = keys.TryGetValue(RasterTypeKey, out var rt) && rt.Short == 2;
        // Half a pixel in both axes: for scale 10 with no rotation the origin moves 5 map units
        // back in X and 5 forward in Y.
        double half = pixelIsPoint ? 0.5 : 0;
        var m = d.ModelTransformation;
        if (m is { Length: >= 16 })   // 4x4: mapX = m0*col + m1*row + m3, mapY = m4*col + m5*row + m7
            return new GeoTransform(m[3] - half * (m[0] + m[1]), m[0], m[1], m[7] - half * (m[4] + m[5]), m[4], m[5]);
        var tp = d.Tiepoints;
        // A zero pixel scale would make a degenerate transform, so that case falls through to the
        // grid fit.
        if (tp.Length >= 6 && d.PixelScale is { Length: >= 2 } p && p[0] != 0 && p[1] != 0)
            return new GeoTransform(tp[3] - (tp[0] + half) * p[0], p[0], 0, tp[4] + (tp[1] + half) * p[1], 0, -p[1]);
        // Eighteen values means at least three tiepoints, the minimum for an affine fit.
        if (tp.Length >= 18)        // grid: a first-degree fit over all tiepoints
            return FitAffine(tp, half);
        return null;
    }

    /// <summary>Least-squares first-degree fit of mapX = a0*col + a1*row + a2 (and mapY likewise) over raster↔map
    /// control points; PixelIsPoint tiepoints get the half-pixel shift.</summary>
    private static GeoTransform? FitAffine(double[] grid, double half)
    {
        var pts = Enumerable.Range(0, grid.Length / 6)
            .Select(i => (c: grid[i * 6] + half, r: grid[i * 6 + 1] + half, x: grid[i * 6 + 3], y: grid[i * 6 + 4]))
            .ToList();
        return FitAffine(pts);
    }

    /// <summary>Least-squares first-degree fit of mapX = a0*col + a1*row + a2 (and mapY likewise) over
    /// (col, row, mapX, mapY) control points; null for an under-determined set or a degenerate
    /// (collinear / near-zero-spread) geometry.</summary>
    public static GeoTransform? FitAffine(
        IReadOnlyList<(double c, double r, double x, double y)> pts)
    {
        if (pts.Count < 3) return null;
        // Solve the two 2x2 normal-equation systems centered at the means: at raw map-unit
        // magnitudes (UTM-scale coordinates) determinant round-off swamps a real fit.
        double scc = 0, srr = 0, scr = 0, sx = 0, sy = 0, scxd = 0, srxd = 0, scyd = 0, sryd = 0;
        // Centering on the mean column and row removes the constant term, so only 2x2 systems
        // remain and the intercept is recovered from the means.
        double mc = pts.Average(p => p.c), mr = pts.Average(p => p.r);
        foreach (var (c0, r0, x, y) in pts)
        {
            double c = c0 - mc, r = r0 - mr;
            scc += c * c; srr += r * r; scr += c * r;
            sx += x; sy += y; scxd += c * x; srxd += r * x; scyd += c * y; sryd += r * y;
        }
        // normal matrix [[Scc,Scr],[Scr,Srr]], solved via Cramer's rule
        double det = scc * srr - scr * scr;
        // Collinear control points (all on one row, for example) give a zero determinant and no
        // unique fit.
        if (Math.Abs(det) < 1e-12) return null;
        double a = (scxd * srr - srxd * scr) / det;
        double b = (srxd * scc - scxd * scr) / det;
        double d = (scyd * srr - sryd * scr) / det;
        double e = (sryd * scc - scyd * scr) / det;
        // Map means are used uncentered, so the intercept is mean(x) minus the slopes applied to
        // the mean pixel position.
        return new GeoTransform(sx / pts.Count - a * mc - b * mr, a, b, sy / pts.Count - d * mc - e * mr, d, e);
    }
}
