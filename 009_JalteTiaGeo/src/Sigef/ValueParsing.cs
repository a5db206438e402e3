using System.Globalization;
using System.Text;

namespace JalteTia.Geo.Sigef;

/// <summary>Reads the values of SIGEF files: numbers with either decimal mark, angles, parcel
/// codes, and text folded for comparison.</summary>
public static class ValueParsing
{
    /// <summary>A number written with a decimal point or comma (thousands marks allowed); null
    /// when blank or not a number.</summary>
    public static double? Number(string? text)
    {
        var t = (text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace('\u2212', '-');
        if (t.Length == 0) return null;
        int dot = t.LastIndexOf('.'), comma = t.LastIndexOf(',');
        // The mark that comes last is the decimal one; the other separates thousands.
        if (dot >= 0 && comma >= 0)
            t = comma > dot ? t.Replace(".", string.Empty).Replace(',', '.') : t.Replace(",", string.Empty);
        else if (comma >= 0)
            t = t.Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : null;
    }

    /// <summary>An angle in degrees: a decimal number, or degrees, minutes and seconds with their
    /// hemisphere; null when it is neither or out of range.</summary>
    public static double? Number(string? text, bool latitude)
    {
        var t = (text ?? string.Empty).Trim();
        if (t.Length == 0) return null;
        if (Number(t) is { } plain) return Math.Abs(plain) <= (latitude ? 90 : 180) ? plain : null;
        return GeoFormat.TryParseAngle(t.Replace(':', ' '), latitude, out var dms) ? dms : null;
    }

    /// <summary>Same as <see cref="Number(string?)"/>.</summary>
    public static double? CDbl(string? text) => Number(text);

    /// <summary>Whether a text is a SIGEF parcel code (a UUID).</summary>
    public static bool IsParcelCode(string? text) => Guid.TryParse((text ?? string.Empty).Trim(), out _);

    /// <summary>Lower case without accents.</summary>
    public static string Fold(string? text)
    {
        var decomposed = (text ?? string.Empty).ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Lower case without accents, every run of other than letters and digits made one
    /// space, trimmed: "Código do Vértice" gives "codigo do vertice".</summary>
    public static string Sanitize(string? text)
    {
        var folded = Fold(text);
        var sb = new StringBuilder(folded.Length);
        foreach (var c in folded)
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        }
        return sb.ToString().Trim();
    }

    /// <summary>A label for comparison: see <see cref="Sanitize"/>.</summary>
    public static string Normalize(string? text) => Sanitize(text);

    /// <summary>Same as <see cref="Normalize"/>.</summary>
    public static string Normalizar(string? text) => Sanitize(text);
}
