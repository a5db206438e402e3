using System.Globalization;
using System.Text.RegularExpressions;

namespace JalteTia.Geo;

/// <summary>
/// A named time zone and its code in units of 1/1000 of an hour.
/// </summary>
public sealed record GeoTimeZone (int Code, string Name)
{
    public override string ToString () => Name ;
}

/// <summary>
/// Coordinate formatting and parsing: decimal and degrees-minutes-seconds display with
/// the N/S/E/W letters, and a list of world time zones.
/// </summary>
public static partial class GeoFormat
{
    /// <summary>Display format codes: 0 decimal degrees, 1 degrees/minutes/seconds.</summary>
    public const int Decimal = 0 ;
    public const int Dms = 1 ;

    /// <summary>World time zones, in units of 1/1000 of an hour.</summary>
    public static IReadOnlyList<GeoTimeZone> TimeZones { get ; } = BuildTimeZones () ;

    /// <summary>Formats a latitude (-90..90) in the given display format.</summary>
    public static string Latitude (double degrees, int format)
        => Format (degrees, format, "N", "S") ;

    /// <summary>Formats a longitude (-180..180) in the given display format.</summary>
    public static string Longitude (double degrees, int format)
        => Format (degrees, format, "E", "W") ;

    /// <summary>Formats a latitude;longitude pair in the given display format.</summary>
    public static string LatLong (double lat, double lon, int format)
        => Latitude (lat, format) + ';' + Longitude (lon, format) ;

    private static string Format (double c, int d, string pos, string neg)
    {
        if (d == Decimal)
            return c.ToString ("F7", CultureInfo.InvariantCulture) + '°' ;

        double a = Math.Abs (c) ;
        double o = Math.Floor (a) ;
        double m = Math.Floor ((a - o) * 60) ;
        double s = Math.Round (((a - o) * 60 - m) * 60, 2) ;
        // Rounding seconds to two places can give 60.00, for example 59.996 seconds; carry it into
        // the minutes so the text never reads 60 seconds.
        if (s >= 60) { s = 0 ; m++ ; }
        // The minute carry can itself reach 60, so carry once more into the degrees: 10.9999999
        // becomes 11°00'00.00".
        if (m >= 60) { m = 0 ; o++ ; }
        // The letter comes from the sign of the input, so -0.5 reads 0°30'00.00"S even though the
        // whole degrees are 0.
        return string.Create (CultureInfo.InvariantCulture, $"{o:0}°{m:00}'{s:00.00}\"{(c < 0 ? neg : pos)}") ;
    }

    /// <summary>
    /// Parses a latitude or longitude: decimal degrees, or degrees/minutes/seconds with
    /// letter separators anywhere ("45D20M8.5754S"). Returns false for text that is not a
    /// single angle.
    /// </summary>
    public static bool TryParseAngle (string text, bool latitude, out double degrees)
    {
        degrees = 0 ;
        string s = (text ?? string.Empty).Trim ().ToUpperInvariant () ;
        if (s.Length == 0)
            return false ;

        int hemisphere = 1 ;
        var mark = CardinalLetter() .Match (s) ;
        if (mark.Success)
        {
            string letter = mark.Groups["h"].Value ;
            bool valid = latitude
                ? letter == "N" || letter == "S"
                : letter == "E" || letter == "O" || letter == "W" || letter == "L" ;
            if (!valid)
                return false ;
            // O counts as west and L as east alongside E and W; a latitude accepts only N or S.
            hemisphere = letter == "S" || letter == "W" || letter == "O" ? -1 : 1 ;
            // The letter is removed before the numbers are read, so a letter between numbers can
            // still split them into separate parts.
            s = s.Remove (mark.Index, mark.Length).Trim () ;
        }

        // A comma counts as a decimal point here, so "45,5" reads as 45.5 rather than as two
        // numbers.
        var parts = NumberPattern() .Matches (s.Replace (',', '.')) ;
        if (parts.Count is > 3 or 0)
            return false ;
        var v = new double[parts.Count] ;
        for (int i = 0 ; i < parts.Count ; i++)
            if (!double.TryParse (parts[i].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v[i]))
                return false ;

        // A leading minus flips the hemisphere, so "-45 S" gives +45. Only the first number may be
        // negative; later ones are rejected below.
        if (v[0] < 0)
        {
            hemisphere = -hemisphere ; v[0] = -v[0] ;
        }
        if (v.Skip (1) .Any (c => c < 0 || c >= 60))
            return false ;                                            // minutes and seconds are bounded

        // Example: 45, 20 and 8.5754 give 45 + 20/60 + 8.5754/3600, about 45.3357 degrees.
        double e = v[0] + (v.Length > 1 ? v[1] / 60 : 0) + (v.Length > 2 ? v[2] / 3600 : 0) ;
        degrees = hemisphere * e ;
        // The range is checked after the sign is applied, so 90 passes for a latitude and 90.1
        // fails.
        return Math.Abs (degrees) <= (latitude ? 90.0 : 180.0) ;
    }

    /// <summary>
    /// Parses a "latitude;longitude" (or comma-separated) pair, either side in any angle
    /// format <see cref="TryParseAngle"/> accepts.
    /// </summary>
    /// <remarks>The text is split on ';' first, and on ',' only when that does not give
    /// two halves.</remarks>
    public static bool TryParseLatLong (string text, out double lat, out double lon)
    {
        lat = lon = 0 ;
        string s = (text ?? string.Empty).Trim () ;
        // A ';' split comes first because a comma can also be a decimal separator within each
        // half.
        string[] half = s.Split (';') ;
        if (half.Length != 2)
            half = s.Split (',') ;
        if (half.Length != 2)
        {
            // When neither split gives two halves, only two plain decimal numbers separated by a
            // comma or whitespace are accepted.
            var m = LatLongCommaPair() .Match (s) ;
            if (!m.Success)
                return false ;
            half = new[] { m.Groups[1].Value,
                           m.Groups[2].Value } ;
        }
        return TryParseAngle (half[0], true, out lat)
            && TryParseAngle (half[1], false, out lon) ;
    }

    /// <summary>The named time zone with this code, or a custom one.</summary>
    public static GeoTimeZone TimeZone (int code)
        => TimeZones.FirstOrDefault (t => t.Code == code) is { } named ? named : new GeoTimeZone (code, GmtName (code)) ;

    /// <summary>
    /// The suggested time zone code for a position: the GMT offset in hours from the
    /// longitude in 15-degree bands, with the zones of Brazil set apart.
    /// </summary>
    public static int SuggestTimeZone (double lat, double lon)
    {
        // Inside this rough box around Brazil the offset comes from fixed longitude cut-offs
        // instead of 15-degree bands.
        if (lat is > -34 and < 6 && lon is > -74 and < -28)
            return lon < -67 ? -5000 : lon < -57.5 ? -4000 : lon > -33 ? -2000 : -3000 ;
        // Example: longitude -47 gives -47/15 ≈ -3.13, which rounds to -3 and gives code -3000.
        return (int)Math.Round (lon / 15) * 1000 ;
    }

    /// <summary>The GMT label for a code.</summary>
    private static string GmtName (int code)
    {
        // The remainder is printed as minutes, so a code of 5500 prints as GMT+05:500 rather than
        // GMT+05:30.
        int hours = Math.Abs (code) / 1000, minutes = Math.Abs (code) % 1000 ;
        return string.Create (CultureInfo.InvariantCulture, $"GMT{(code < 0 ? "-" : "+")}{hours:00}:{minutes:00}") ;
    }

    private static List<GeoTimeZone> BuildTimeZones ()
    {
        // The named zones come first, and the loop below adds a plain GMT entry only for each
        // whole-hour code not already listed.
        var list = new List<GeoTimeZone>
        {
            new (-2000, "American-Fernando De Noronha"),
            new (-1000, "Greenwich-Azores"),
            new (-4000, "American-Santiago"),
            new (-3500, "Western Africa US-Newfoundland"),
        } ;
        for (int h = -12 ; h <= 14 ; h++)
            if (list.All (t => t.Code != h * 1000))
                list.Add (new GeoTimeZone (h * 1000, GmtName (h * 1000) + (h == 0 ? " Greenwich" : string.Empty))) ;
        return list ;
    }

    [GeneratedRegex ("(?<![A-Z])(?<h>[NSLEOW])(?![A-Z])")]
    private static partial Regex CardinalLetter () ;

    [GeneratedRegex (@"-?\d+(?:\.\d+)?")]
    private static partial Regex NumberPattern () ;

    [GeneratedRegex (@"^\s*(-?\d+(?:[.]\d+)?)\s*[,\s]\s*(-?\d+(?:[.]\d+)?)\s*$")]
    private static partial Regex LatLongCommaPair () ;
}
