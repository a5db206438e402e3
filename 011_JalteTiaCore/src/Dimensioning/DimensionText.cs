/*
 * Turns a measured length or angle into dimension text using the style's scale factor, rounding
 * step, unit format, decimals, zero suppression, decimal separator and suffix. Numbers are
 * formatted with '.' and the style's separator is swapped in last, so the zero-suppression and
 * sign checks see invariant text. Compose then merges the result into user-entered text.
 */
using System.Globalization;
using JalteTia.Core.Model;

namespace JalteTia.Core.Dimensioning;

/// <summary>Číselné a textové hodnoty kót podle DXF stylu (DIMLUNIT/DIMDEC/DIMPOST).</summary>
public static class DimensionText
{
    public static string Linear(double measurement, DimensionStyle style)
    {
        double value = measurement * style.Real(DimensionStyleVariables.DimlFac);
        double rnd = style.Real(DimensionStyleVariables.DimRnd);
        // Snaps the value to a multiple of the rounding step. For example, 12.37 with step 0.25 is
        // 49.48 steps, which rounds to 49, giving 12.25.
        if (rnd > 0) value = Math.Round(value / rnd, MidpointRounding.AwayFromZero) * rnd;
        int d = Math.Clamp(style.Decimals, 0, 8);
        string num;
        if (style.Int(DimensionStyleVariables.DimLunit) == 1)
        {
            // Uses scientific format, so 1234.5 with 2 decimals gives 1.23E+3. Zero suppression is
            // skipped on this path.
            num = value.ToString("0." + new string('0', d) + "E+0", CultureInfo.InvariantCulture);
        }
        else
        {
            num = Math.Round(value, d, MidpointRounding.AwayFromZero).ToString("F" + d, CultureInfo.InvariantCulture);
            num = ApplyZeroSuppression(num, style.Int(DimensionStyleVariables.DimZin));
        }
        // Drops a minus sign left on a value that is zero after rounding, for example "-0.00".
        if (num.StartsWith('-') && num.Trim('-', '0', '.') == "") num = num[1..];
        num = num.Replace('.', style.DecimalSeparator);
        return ApplySuffix(num, style.Text(DimensionStyleVariables.DimPost));
    }

    public static string Radial(double measurement, DimensionStyle style, bool diameter)
        => (diameter ? "⌀" : "R") + Linear(measurement, style);

    public static string Angular(double radians, DimensionStyle style, bool symbol = true)
    {
        int fit = style.Int(DimensionStyleVariables.DimAUnit);
        int ad = style.AngularDecimals < 0 ? style.Decimals : style.AngularDecimals;
        ad = Math.Clamp(ad, 0, 8);
        double deg = fit switch
        { 2 => radians * 200.0 / Math.PI, 3 => radians, _ => radians * 180.0 / Math.PI };
        string sym = fit switch { 2 => "ᵍ", 3 => "r", _ => "°" };
        string num = Math.Round(deg, ad, MidpointRounding.AwayFromZero).ToString("F" + ad, CultureInfo.InvariantCulture);
        int az = style.Int(DimensionStyleVariables.DimAZin);
        // Remaps the angular flags onto the linear bits: angular bit 1 drives leading-zero removal
        // (4) and bit 2 drives trailing-zero removal (8).
        num = ApplyZeroSuppression(num, ((az & 2) != 0 ? 8 : 0) | ((az & 1) != 0 ? 4 : 0));
        num = num.Replace('.', style.DecimalSeparator);
        return symbol ? num + sym : num;
    }

    /// <summary>Uživatelský text kóty: "<>" → naměřená hodnota; "" = hodnota.</summary>
    public static string Compose(string measured, string userText)
    {
        if (string.IsNullOrEmpty(userText) || userText == "<>") return measured;
        // A single space hides the text entirely. Otherwise every "<>" is replaced, so "<> TYP"
        // gives "12.5 TYP".
        if (userText == " ") return string.Empty;
        return userText.Replace("<>", measured, StringComparison.Ordinal);
    }

    private static string ApplyZeroSuppression(string c, int d)
    {
        // Trailing zeros are trimmed only when a '.' is present, so "100" keeps its zeros. With
        // both bits set, "0.50" ends as ".5".
        if ((d & 8) != 0 && c.Contains('.')) c = c.TrimEnd('0').TrimEnd('.');
        if ((d & 4) != 0)
        {
            if (c.StartsWith("0.", StringComparison.Ordinal)) c = c[1..];
            else if (c.StartsWith("-0.", StringComparison.Ordinal)) c = "-" + c[2..];
        }
        return c.Length == 0 ? "0" : c;
    }

    private static string ApplySuffix(string c, string d)
    {
        if (string.IsNullOrEmpty(d)) return c;
        // A suffix of "<> mm" wraps the number as "12.5 mm". A suffix without "<>" is appended
        // directly.
        return d.Contains("<>", StringComparison.Ordinal) ? d.Replace("<>", c, StringComparison.Ordinal) : c + d;
    }
}
