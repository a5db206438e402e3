/*
 * Identifies a catalogued CoordinateSystem from raster metadata: GeoTIFF keys, WKT text, or ECW
 * datum and projection names. Each entry point tries an exact EPSG code first, then rebuilds a
 * Transverse Mercator from parameters, then parses a UTM name, and finally may fall back to the
 * datum's geographic system. TransverseMercatorFromName never creates a system; it only matches
 * existing catalogue entries with UTM's false easting and scale. DatumOfName recognises datums by
 * substrings of a folded name.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using JalteTia.Core.Raster;
using JalteTia.Geo.Projections;

namespace JalteTia.Geo.Raster;

public static partial class RasterCrs
{
    /// <summary>
    /// A null System together with a Problem message marks a failed detection; Source records where
    /// the answer came from, such as "GeoTIFF citation".
    /// </summary>
    public sealed record Detection(CoordinateSystem? System, string Source, string? Problem = null);

    public static Detection FromGeoTiff(GeoTiffInfo info)
    {
        // A projected EPSG code is decisive: the result is either that catalogued system or a
        // failure, with no fallback to parameters, citation or datum.
        if (info.ProjectedEpsg is { } projected)
            return CoordinateSystems.Find(projected) is { } projectedSystem
                ? new Detection(projectedSystem, "GeoTIFF")
                : new Detection(null, "GeoTIFF",
                    $"{projected.ToString(CultureInfo.InvariantCulture)} is not a coordinate reference system JalteTia knows");
        // The geographic code is looked up as a system in its own right only when ModelType is 2.
        if (info.ModelType == 2 && info.GeographicEpsg is { } code)
            return CoordinateSystems.Find(code) is { } geographicSystem
                ? new Detection(geographicSystem, "GeoTIFF")
                : new Detection(null, "GeoTIFF",
                    $"{code.ToString(CultureInfo.InvariantCulture)} is not a coordinate reference system JalteTia knows");
        // A code of 0 matches no case in DatumOfCode, so the citation text is then searched for a
        // datum name.
        var datum = DatumOfCode(info.GeographicEpsg ?? info.Short(2050) ?? 0) ?? DatumOfName(info.Citation);
        // Missing parameters default to UTM values (scale 0.9996, false easting 500000), so a file
        // that omits them can still match a catalogued UTM zone.
        if (info.ModelType == 1 && info.Short(3075) == 1 && datum is not null)
        {
            // Without a longitude from either key, no Transverse Mercator is attempted.
            var projected2 = info.Double(3080) ?? info.Double(3088);
            var centre = info.Double(3083) ?? 0;
            var scale = info.Double(3092) ?? 0.9996;
            var false_ = info.Double(3082) ?? 500000;
            if (projected2 is { } lon &&
                TransverseMercatorFromName(datum, lon, false_, centre, scale) is { } tmCoded)
                return new Detection(tmCoded, "GeoTIFF projection");
        }

        // The citation is tried after the coded parameters, so explicit projection keys take
        // precedence over a name such as "SIRGAS 2000 / UTM zone 22S".
        if (FromName(info.Citation) is { } named)
            return new Detection(named, "GeoTIFF citation");
        // Only a geographic model falls back to the datum's own geographic system; a projected
        // model whose parameters matched nothing is reported as unknown.
        if (info.ModelType == 2 && datum is not null && WellKnown(datum) is { } guessed)
            return new Detection(guessed, "GeoTIFF datum");
        // An empty key set means no reference system was written at all, as opposed to one that is
        // present but uncatalogued.
        return new Detection(null, "GeoTIFF", info.Keys.Count == 0
            ? "The GeoTIFF names no coordinate reference system"
            : "No catalogued coordinate system matches this GeoTIFF's reference system");
    }

    public static Detection FromWkt(string wkt, string source)
    {
        var text = wkt.Trim();

        // The pattern is anchored to the end of the text, so it only catches the AUTHORITY or ID
        // clause closing the top-level CRS, not one inside a nested datum or base CRS.
        var epsg = WktTopAuthority().Match(text);
        if (epsg.Success && int.TryParse(epsg.Groups["c"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code)
                         && CoordinateSystems.Find(code) is { } known)
            return new Detection(known, source);

        var geographic = text.StartsWith("GEODCRS", StringComparison.OrdinalIgnoreCase)
                         || text.StartsWith("GEODETICCRS", StringComparison.OrdinalIgnoreCase);
        // Without a DATUM clause, the whole text is searched for a datum name.
        var datumName = WktDatum().Match(text) is { Success: true } d ? d.Groups[1].Value : text;
        var datum = DatumOfName(datumName);
        if (!geographic && datum is not null)
        {
            var lon = WktNumber(text, "LONGITUDE OF NATURAL ORIGIN", "LONGITUDE OF ORIGIN", "CENTRAL MERIDIAN");
            // False northing defaults to 0 and false easting and scale to UTM values, matching a
            // northern UTM zone when the parameters are absent.
            var falseNorthing = WktNumber(text, "FALSE NORTHING", "NORTHING AT FALSE ORIGIN") ?? 0;
            var false_ = WktNumber(text, "FALSE EASTING", "EASTING AT FALSE ORIGIN") ?? 500000;
            var scale = WktNumber(text, "SCALE FACTOR", "SCALE FACTOR AT NATURAL ORIGIN") ?? 0.9996;
            // Matching "TM" anywhere, ignoring case, makes this test broad; the required meridian
            // and the catalogue match do the narrowing.
            if (Regex.IsMatch(text, "TRANSVERSE[_ ]MERCATOR|TM", RegexOptions.IgnoreCase) && lon is { } meridian)
                if (TransverseMercatorFromName(datum, meridian, false_, falseNorthing, scale) is { } tm)
                    return new Detection(tm, source);
        }

        // The top name is the first quoted string after the leading keyword; PROJCS["SIRGAS 2000 /
        // UTM zone 23S", ...] passes that name to FromName.
        var name = WktTopName().Match(text) is { Success: true } n ? n.Groups[1].Value : text;
        if (FromName(name) is { } byName)
            return new Detection(byName, source);

        // The datum's geographic system is used only when the text is not a projected CRS.
        if (!text.StartsWith("PROJ", StringComparison.OrdinalIgnoreCase) && datum is not null && WellKnown(datum) is { } gcs)
            return new Detection(gcs, source);

        // When an EPSG code was found but is not catalogued, the message quotes the code.
        return new Detection(null, source, epsg.Success
            ? $"{epsg.Groups["c"].Value} in {source} is not a coordinate reference system JalteTia knows"
            : $"The reference system in {source} could not be identified");
    }

    public static Detection FromEcw(string? datumName, string? projectionName)
    {
        var datum = DatumOfName(datumName ?? string.Empty);
        var projection = (projectionName ?? string.Empty).Trim().ToUpperInvariant();
        // A recognised datum is required before the projection is examined.
        if (datum is null)
            return new Detection(null, "ECW", $@"Datum ""{datumName}"" is not one JalteTia knows");
        switch (projection)
        {
            // An empty or geodetic projection selects the datum's geographic system.
            case "" or "GEO" or "GEODETIC":
                return new Detection(WellKnown(datum), "ECW");
        }

        // Accepts upper-cased names such as UTMS23, hemisphere letter before zone digits: zone 23
        // gives central meridian -183 + 138 = -45 degrees and false northing 10000000.
        var match = Regex.Match(projection, @"^UTM(N|S)(\d+)$");
        if (match.Success && int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var zone))
        {
            var south = match.Groups[1].Value == "S";
            var utm = TransverseMercatorFromName(datum, -183 + 6 * zone, 500000,
                                                 south ? 10000000 : 0, 0.9996);
            return utm is { } made
                ? new Detection(made, "ECW", null)
                : new Detection(null, "ECW", $"Projection {projection} is not a coordinate reference system JalteTia knows");
        }

        return new Detection(null, "ECW",
            $@"Projection ""{projectionName}"" is not catalogued");
    }

    /// <summary>Resolves a coordinate-system name, such as a GeoTIFF citation, to a catalogued
    /// UTM system.  The name must name a known datum and a zone (``UTM zone 22S``), case being
    /// disregarded; a zone without a hemisphere is taken as south.</summary>
    public static CoordinateSystem? FromName(string? name)
    {
        // The datum must also be recognisable in the same string, so "UTM zone 22S" alone resolves
        // to nothing.
        if (string.IsNullOrWhiteSpace(name) || DatumOfName(name) is not { } baseDatum)
            return null;

        // The zone has one or two digits: "SIRGAS 2000 / UTM zone 22S" gives zone 22, south,
        // central meridian -183 + 132 = -51 degrees.
        var match = Regex.Match(name, @"utm(?:\s+zone)?\s+(\d{1,2})\s*([ns])?", RegexOptions.IgnoreCase);
        if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var zone))
        {
            var south = !match.Groups[2].Success || match.Groups[2].Value.Equals("s", StringComparison.OrdinalIgnoreCase);
            return TransverseMercatorFromName(baseDatum, -183 + 6 * zone, 500000, south ? 10000000 : 0, 0.9996);
        }

        return null;
    }

    /// <summary>
    /// The datum is matched by reference, and the first non-deprecated geographic entry wins, so
    /// catalogue order decides among several.
    /// </summary>
    private static CoordinateSystem? WellKnown(GeodeticDatum datum) =>
        CoordinateSystems.All.FirstOrDefault(s => s.IsGeographic && s is GeographicSystem &&
                                                   ReferenceEquals(s.Datum, datum) && !s.Deprecated);

    /// <summary>
    /// Rejects anything but UTM's false easting (within 0.5 m) and scale (within 1e-7) before
    /// searching, then compares the central meridian in degrees after converting from the
    /// projection's radians.
    /// </summary>
    private static CoordinateSystem? TransverseMercatorFromName(GeodeticDatum datum, double lon, double false_,
                                                                double false_y, double scale)
    {
        if (Math.Abs(false_ - 500000) > 0.5 || Math.Abs(scale - 0.9996) > 1e-7)
            return null;
        return CoordinateSystems.All.OfType<TransverseMercatorSystem>().FirstOrDefault(
            s => ReferenceEquals(s.Datum, datum) && !s.Deprecated &&
                 Math.Abs(s.Projection.CentralMeridian * 180 / Math.PI - lon) < 1e-6 &&
                 Math.Abs(s.Projection.FalseNorthing - false_y) < 0.5);
    }

    /// <summary>
    /// Each datum is recognised under two codes.
    /// </summary>
    private static GeodeticDatum? DatumOfCode(int code) =>
        code switch
        {
            4674 or 6674 => GeodeticDatum.Sirgas2000,
            4326 or 6326 => GeodeticDatum.Wgs84,
            4618 or 6618 => GeodeticDatum.Sad69,
            4225 or 6225 => GeodeticDatum.CorregoAlegre,
            _ => null
        };

    public static GeodeticDatum? DatumOfName(string name)
    {
        // Underscores become spaces so names like SIRGAS_2000 match; the checks run in this order,
        // so a name mentioning two datums resolves to the first one tested.
        var folded = CoordinateSystems.Fold(name).Replace('_', ' ');
        if (folded.Contains("SIRGAS 2000", StringComparison.Ordinal))
            return GeodeticDatum.Sirgas2000;
        if ((folded.Contains("DATUM 1969", StringComparison.Ordinal) ||
             folded.Contains("SOUTH AMERICAN 1969", StringComparison.Ordinal) ||
             folded.Contains("SAD 69", StringComparison.Ordinal) || folded.Contains("SAD69", StringComparison.Ordinal) ||
             folded.Contains("SAD 1969", StringComparison.Ordinal)))
            return GeodeticDatum.Sad69;
        if (folded.Contains("CORREGO ALEGRE", StringComparison.Ordinal))
            return GeodeticDatum.CorregoAlegre;
        if (folded.Contains("WGS 84", StringComparison.Ordinal) || folded.Contains("WGS84", StringComparison.Ordinal) ||
            folded.Contains("WGS 1984", StringComparison.Ordinal) ||
            folded.Contains("WORLD GEODETIC SYSTEM", StringComparison.Ordinal))
            return GeodeticDatum.Wgs84;
        return null;
    }

    /// <summary>
    /// Names are tried in the order given, so aliases are listed by preference; the value may carry
    /// a sign and an exponent, and null lets callers apply their defaults.
    /// </summary>
    private static double? WktNumber(string text, params string[] names)
    {
        foreach (var name in names)
        {
            var m = Regex.Match(text, $@"PARAMETER\s*\[\s*""{Regex.Escape(name)}""\s*,\s*([-+]?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)", RegexOptions.IgnoreCase);
            if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return value;
        }
        return null;
    }

    [GeneratedRegex(@"(?:AUTHORITY\[\s*""EPSG""\s*,\s*""?(?<c>\d+)""?\s*\]|ID\[\s*""EPSG""\s*,\s*(?<c>\d+)\s*\])\s*\]\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex WktTopAuthority();

    /// <summary>
    /// Only the first DATUM clause's quoted name is taken.
    /// </summary>
    [GeneratedRegex(@"DATUM\[\s*""([^""]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex WktDatum();

    [GeneratedRegex(@"^\w+\[\s*""([^""]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex WktTopName();
}
