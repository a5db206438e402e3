/*
 * Maps viewport scale factors to display names and back: NameOf finds the first Standard entry
 * within a relative tolerance, and TryParse turns typed ratios or plain numbers into a positive
 * factor.
 */
namespace JalteTia.Core.Model;

/// <summary>
/// Görünüm (viewport) ölçeği için standart ölçek adları ve oranları.
/// </summary>
public static class ViewportScales
{
    /// <summary>
    /// Order matters because NameOf returns the first close entry; the custom entry also carries
    /// 1.0, so NameOf(1.0) yields the same name as an unmatched factor.
    /// </summary>
    public static IReadOnlyList<(string Name, double Factor)> Standard { get; } = new[]
    {
        (Strings.ScaleCustom, 1.0),
        (Strings.ScaleFull, 1.0 / 2),
        (Strings.ScaleFullQuarter, 1.0 / 4),
        (Strings.ScaleFifth, 1.0 / 5),
        (Strings.ScaleEighth, 1.0 / 8),
        (Strings.ScaleTenth, 1.0 / 10),
        (Strings.ScaleSixteenth, 1.0 / 16),
        (Strings.ScaleTwentieth, 1.0 / 20),
        (Strings.ScaleThen1, 1.0 / 30),
        (Strings.ScaleTwentyFifth, 1.0 / 40),
        (Strings.ScaleFiftieth, 1.0 / 50),
        (Strings.ScaleHundredth, 1.0 / 100),
        (Strings.ScaleThousandth, 1.0 / 200),
        (Strings.ScaleThen4, 1.0 / 250),
        (Strings.ScaleThen1Hundredth, 1.0 / 500),
        (Strings.ScaleThousandthOne, 1.0 / 1000),
        (Strings.ScaleTwoThousandth, 1.0 / 2000),
        (Strings.ScaleFiveThousandth, 1.0 / 5000),
        (Strings.ScaleOneThousandth, 2.0),
        (Strings.ScaleHundredthTwo, 4.0),
        (Strings.ScaleHundredthFour, 8.0),
        (Strings.ScaleThen10, 10.0),
        (Strings.ScaleThen100, 100.0),
    };

    /// <param name="factor">Ölçek oranı.</param>
    public static string NameOf(double factor)
    {
        foreach (var s in Standard)
        {
            var expected = s.Factor;
            // The allowed difference scales with the entry, so 0.01000000001 matches 1/100, while
            // for 1/5000 only 2e-10 is allowed.
            if (Math.Abs(expected - factor) <= expected * 1e-6)
                return s.Name;
        }
        return Strings.ScaleCustom;
    }

    /// <summary>"1:50", "1:100x", "1:25P", "1.5:1" veya "1/50" biçiminden ya da düz bir sayıdan ölçek oranı çeker.</summary>
    public static bool TryParse(string text, out double factor)
    {
        factor = 0;
        // Any trailing run of x, X, p or P is removed and commas become dots, so "1,5:1P" becomes
        // "1.5:1" and parses to 1.5.
        var cleaned = text.Trim().TrimEnd('x', 'X', 'p', 'P').Replace(',', '.');
        var ratioIndex = cleaned.IndexOfAny(new[] { ':', '/' });
        // A separator at index 0, as in ":50", is not treated as a ratio and falls through to the
        // plain-number parse, which fails.
        if (ratioIndex > 0)
        {
            if (double.TryParse(cleaned[..ratioIndex], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var numerator)
                && double.TryParse(cleaned[(ratioIndex + 1)..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var denominator)
                && numerator > 0 && denominator > 0)
            {
                factor = numerator / denominator;
                return true;
            }
            return false;
        }
        // Zero and negative numbers fail here as they do in the ratio branch.
        return double.TryParse(cleaned, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out factor) && factor > 0;
    }
}
