/*
 * Formats a station distance as 20 m stations plus remainder, or as kilometres plus metres, always
 * with invariant-culture digits.
 */
using System.Globalization;

namespace JalteTia.Core.Terrain;

// Estaqueamento: estaca brasileira de 20 m ("estaca+resto") ou quilômetro+metros.
public static class Stationing
{
    public const double BrazilianStation = 20.0;

    static readonly CultureInfo I = CultureInfo.InvariantCulture;

    public static string Format(double station, StationFormat format = StationFormat.Brazilian20, int decimals = 2)
    {
        // Rounding first keeps 19.999 with two decimals from printing as "0+20.00": it becomes
        // 20.00, floors to station 1 and prints "1+0.00".
        double s = Math.Round(station, decimals);
        string fmt = "0." + new string('0', decimals);
        if (format == StationFormat.KilometerMeter)
        {
            double km = Math.Floor((s + 1e-9) / 1000.0);
            // Metres are zero-padded to three integer digits, so 5.5 becomes "0+005.50".
            return km.ToString("0", I) + "+" + (s - km * 1000.0).ToString(fmt, I).PadLeft(decimals > 0 ? 4 + decimals : 3, '0');
        }
        double st = Math.Floor((s + 1e-9) / BrazilianStation);
        return st.ToString("0", I) + "+" + (s - st * BrazilianStation).ToString(fmt, I);
    }
}
