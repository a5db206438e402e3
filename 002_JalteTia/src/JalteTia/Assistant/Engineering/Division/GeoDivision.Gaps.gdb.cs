using System.Globalization;

namespace JalteTia.Assistant.Engineering.Division;

public static partial class GeoDivision
{
    // Numbers and dates are written and read culture-free.
    static readonly CultureInfo numericCulture = CultureInfo.InvariantCulture;
    static readonly CultureInfo formatCulture = CultureInfo.InvariantCulture;
}
