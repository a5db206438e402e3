using System.Globalization;
using System.Text.RegularExpressions;
using Localization;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Parsing and formatting for angles and bearings exactly as an AutoCAD surveyor reads and
/// types them: decimal degrees, a d.m.s string with any punctuation, a plain number, and the
/// quadrant bearing N 12d30'45" / S 5d20' E. Directions normalize to a clockwise azimuth in
/// [0, 360), the convention the survey commands expect, so a coordinate pasted from a field
/// book is never read the wrong way round.
/// </summary>
public static partial class SurveyAngles
{
    private static readonly CultureInfo FormatCulture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Parses any sensible angle text into decimal degrees. Accepts 12d30'45", 12.5,
    /// "12 30 45", a bare 12 (degrees), and a leading minus which negates the angle. The
    /// result is not normalized, so a copied angle of -12 stays -12.
    /// </summary>
    public static double ParseDegrees(string text)
    {
        // Curly quotes and the alternate degree mark become plain ASCII first, so text pasted from
        // a word processor parses like typed text.
        string d = Normalize(text);
        if (d.Length == 0) throw new FormatException("expected an angle");
        bool e = d.StartsWith('-');
        if (e) d = d.Substring(1).TrimStart();
        System.Collections.Generic.List<string> f = (from Match value in NumberPattern().Matches(d) select value.Value).ToList();
        // Each number is swapped for a placeholder, so after this only separators may remain; any
        // other leftover character rejects the whole string.
        string g = NumberPattern().Replace(d, "\ue8dd");
        // One to three numeric fields are allowed: degrees, then optional minutes and seconds.
        if (f.Count > 3 || f.Count == 0 || g.Any((char value) => !char.IsWhiteSpace(value) && StringTable.cWs().IndexOf(value) < 0))
            throw new FormatException("could not read \u0027" + text + "\u0027 as an angle. Use decimal degrees, d.m.s like 12d30\u00274\u002245\u0022, or 12 30 45.");
        System.Collections.Generic.List<double> h = (from value in f select double.Parse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture)).ToList();
        // Only the last field may carry a fraction, so "12.5 30" fails while "12 30.5" reads as 12
        // degrees 30.5 minutes.
        if (h.Count > 1 && h.Take(h.Count - 1).Any((double value) => value != Math.Floor(value)))
        {
            throw new FormatException("could not read \u0027" + text + "\u0027 as an angle (only the last field may be decimal). Use d.m.s like 12d30\u00274\u002245\u0022, or 12 30 45.");
        }
        if (h.Skip(1).Any((double value) => value >= 60.0))
        {
            throw new FormatException("could not read \u0027" + text + "\u0027 as an angle (minutes and seconds stay below 60). Use d.m.s like 12d30\u00274\u002245\u0022, or 12 30 45.");
        }
        // Example: 12 30 45 gives 12 + 30/60 + 45/3600 = 12.5125 degrees.
        double i = h[0] + ((h.Count > 1) ? (h[1] / 60.0) : 0.0) + ((h.Count > 2) ? (h[2] / 3600.0) : 0.0);
        if (!e) return i;
        return -i;
    }

    /// <summary>
    /// Parses a bearing/direction as a clockwise azimuth. Accepts a quadrant bearing N 12d30'45"
    /// E / S70W (letters in any case; L reads E, O reads W), an azimuth 0-360, an azimuth with a
    /// decimal like 9.25, or a bare angle which reads as degrees off north.
    /// </summary>
    public static double ParseDirection(string text)
    {
        // The upper-cased text still holds the quadrant letters; the unit words are stripped so
        // their letters are not taken for a quadrant.
        string d = Normalize(text).ToUpperInvariant().Replace("\ue8dd", StringTable.vx(), StringComparison.Ordinal)
            .Replace("DEG", "°", StringComparison.Ordinal)
            .Replace("AZ", "", StringComparison.Ordinal)
            .Replace("BEARING", "", StringComparison.Ordinal);
        string e = new string(d.Where((char value) => value == 'N' || value == 'S' || value == 'E' || value == 'L' || value == 'W' || value == 'O').ToArray());
        // With no quadrant letters the text is a plain azimuth, parsed from the original text and
        // wrapped into [0, 360).
        if (e.Length == 0) return Azimuth(ParseDegrees(text));
        e = e.Replace('L', 'E').Replace('O', 'W');
        // Exactly one N or S followed by one E or W is required, so "NE" passes but "EN" or "NSE"
        // fails.
        if (e.Length != 2 || e[0] != 'N' && e[0] != 'S' || e[1] != 'E' && e[1] != 'W')
        {
            throw new FormatException("could not read \u0027" + text + "\u0027 as a direction. Use an azimuth 0-360, a quadrant bearing N 12d30\u002745\u0022 E, or a decimal like 9.25.");
        }
        double f = ParseDegrees(new string(d.Where((char value) => value != 'N' && value != 'S' && value != 'E' && value != 'L' && value != 'W' && value != 'O').ToArray()).Trim());
        // A quadrant angle must lie in [0, 90]; a minus sign reaches this check as a negative
        // value and is rejected.
        if (f < 0.0 || f > 90.0) throw new FormatException("could not read \u0027" + text + "\u0027 as a direction. Use an azimuth 0-360, a quadrant bearing N 12d30\u002745\u0022 E, or a decimal like 9.25.");
        double num;
        if (e[0] == 'N' && e[1] == 'E')
        {
            num = f;
        }
        else if (e[0] == 'S' && e[1] == 'E')
        {
            // Example: S 30 E is 180 - 30 = 150 degrees; N 30 W is 360 - 30 = 330.
            num = 180.0 - f;
        }
        else if (e[0] == 'S' && e[1] == 'W')
        {
            num = 180.0 + f;
        }
        else
        {
            num = 360.0 - f;
        }
        return Azimuth(num);
    }

    /// <summary>Parses a plain distance or coordinate number, reading a comma as the decimal mark and dropping a metre unit.</summary>
    public static double ParseNumber(string text)
    {
        // Every "m" is removed in any case, so "12.5 m" and "12.5M" both read 12.5.
        string d = text.Trim().Replace("\ue8dd", string.Empty, StringComparison.Ordinal).Replace("m", string.Empty, StringComparison.OrdinalIgnoreCase);
        // When a comma is present the dots are taken as thousands separators: "1.234,5" reads
        // 1234.5.
        if (d.Contains(',', StringComparison.Ordinal)) d = d.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.');
        if (!double.TryParse(d, NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
        {
            throw new FormatException("could not read \u0027" + text + "\u0027 as a number.");
        }
        return result;
    }

    /// <summary>Normalizes a clockwise azimuth to [0, 360).</summary>
    public static double Azimuth(double degrees) => (degrees % 360.0 + 360.0) % 360.0;

    /// <summary>Formats decimal degrees as d.mm'ss", rounding through the seconds.</summary>
    public static string Dms(double degrees, int secondsDecimals = 0)
    {
        string d = ((degrees < 0.0) ? "-" : string.Empty);
        // Rounding is done on total seconds before the split, so 59.9999 seconds carries into the
        // minutes instead of printing as 60.
        double e = Math.Round(Math.Abs(degrees) * 3600.0, secondsDecimals, MidpointRounding.AwayFromZero);
        double f = Math.Floor(e / 3600.0);
        double g = Math.Floor((e - f * 3600.0) / 60.0);
        // Example: 12.5125 degrees is 45045 seconds, giving 12 degrees, 30 minutes, 45 seconds.
        double h = e - f * 3600.0 - g * 60.0;
        string i = ((secondsDecimals == 0) ? "00" : ("00." + new string('0', secondsDecimals)));
        return $"{d}{f.ToString(StringTable.GetString17(), FormatCulture)}\u00b0{g.ToString("00", FormatCulture)}\u2032{h.ToString(i, FormatCulture)}{StringTable.GetString103()}";
    }

    /// <summary>Formats an azimuth as a quadrant bearing: the angle off the north or south axis followed by its quadrant.</summary>
    public static string Bearing(double azimuth)
    {
        double num = Azimuth(azimuth);
        // An azimuth on a boundary goes to the lower quadrant, so 90 uses the first branch and 180
        // the second.
        string text = ((num <= 90.0) ? (Dms(num) + StringTable.BJS()) : ((num <= 180.0) ? (Dms(180.0 - num) + StringTable.BJs()) : ((num <= 270.0) ? (Dms(num - 180.0) + StringTable.BJT()) : (Dms(360.0 - num) + StringTable.BJt()))));
        return text;
    }

    /// <summary>Formats a plain number with invariant decimal separators, for boxes that round trip into the math.</summary>
    public static string Number(double value, int decimals = 2)
    {
        return value.ToString(StringTable.vx() + decimals.ToString(CultureInfo.InvariantCulture), FormatCulture);
    }

    private static string Normalize(string d)
    {
        return d.Trim().Replace('\u2019', '\'').Replace('\u2018', '\'').Replace('\u201d', '"').Replace('\u201c', '"')
            .Replace(StringTable.bem(), StringTable.GetString103(), StringComparison.Ordinal);
    }

    [GeneratedRegex("\\d+(?:[.,]\\d+)?")]
    private static partial Regex NumberPattern();
}
