using System.Globalization;

namespace JalteTia.Assistant.Engineering.Division;

public static partial class GeoDivision
{
    // Numbers and dates are written and read culture-free.
    static readonly CultureInfo numericCulture = CultureInfo.InvariantCulture;

    /// <summary>Square metres as the table prints them, two decimals (beside FormatHaNumber).</summary>
    public static string MetersNumber(double m2) => m2.ToString("F2", numericCulture);
}
