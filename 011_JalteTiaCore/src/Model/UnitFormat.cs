/*
 * Turns distances and angles into display text from unit codes, precision and dimzin bits, and
 * parses typed angles back into degrees. Distance and Angle clamp precision to 0–8 and choose a
 * formatter by unit code. They share Num, DmsText and Fraction64Text, and feet-and-inch forms end
 * in Compose. TryParseAngle hands bearing, grad, radian and degree-minute-second input to the Try
 * helpers, which return false instead of throwing.
 */
using System.Globalization;

namespace JalteTia.Core.Model;

/// <summary>
/// Number and angle formatting driven by the unit and precision settings.
/// Distance units: 1=Scientific, 2=Decimal, 3=Engineering, 4=Architectural,
/// 5=Fractional. Angle units: 0=Decimal degrees, 1=Degrees/minutes/seconds,
/// 2=Grads, 3=Radians, 4=Surveyor bearings.
/// </summary>
public static class UnitFormat
{
    public static string Distance(double value, int units, int precision, int dimzin = 0, bool unitMode = false)
    {
        precision = Math.Clamp(precision, 0, 8);
        string sign = value < 0 ? wa.aab.Mw() : string.Empty;
        double magnitude = Math.Abs(value);

        // Units 2 and any unlisted code fall to plain Num. For unit 5 at precision 3, 2.3 becomes
        // 18 eighths, which Fraction64Text shows as 2 and 1 over 4.
        string body = units switch
        {
            1 => ScientificText(magnitude, precision),
            3 => EngineeringText(magnitude, precision, dimzin, unitMode, v => Num(v, precision, dimzin)),
            4 => ArchitecturalText(magnitude, precision, dimzin, unitMode),
            5 => Fraction64Text(Math.Round(magnitude * (1 << precision), MidpointRounding.AwayFromZero), 1 << precision, unitMode),
            _ => Num(magnitude, precision, dimzin),
        };
        // A body of only zeros, dots, dashes and quote marks means the value rounded away, so no
        // sign is shown.
        return IsZeroText(body) ? body : sign + body;
    }

    public static string Angle(double radians, int units, int precision, double angleBase = 0.0,
        bool clockwise = false, int dimzin = 0, bool unitMode = false)
    {
        precision = Math.Clamp(precision, 0, 8);
        // The angle is measured from angleBase, reversed when clockwise, then folded into 0–360:
        // −π/2 counterclockwise from base 0 gives 270.
        double degrees = Mod360((clockwise ? angleBase - radians : radians - angleBase) * 180.0 / Math.PI);

        // Wrap and WrapRounded compare the rounded value with a full turn in that unit, so
        // 359.9996° at precision 3 shows as 0 rather than 360.
        string body = units switch
        {
            1 => DmsText(WrapRounded(degrees, precision, Wrapping(precision)), precision),
            2 => Num(Wrap(degrees * 400.0 / 360.0, precision, 400.0), precision, dimzin) + wa.aab.MX(),
            3 => Num(Wrap(degrees * Math.PI / 180.0, precision, 2.0 * Math.PI), precision, dimzin) + wa.aab.Mx(),
            4 => AzimuthText(degrees, precision, unitMode),
            _ => Num(Wrap(degrees, precision, 360.0), precision, dimzin),
        };
        return body;
    }

    private static double Mod360(double d)
    {
        double m = d % 360.0;
        return m < 0 ? m + 360.0 : m;
    }

    /// <summary>
    /// Parses angle input: decimal degrees or dddDmm'ss" forms, quadrant
    /// bearings (N/S with L/O), grads (G suffix) and radians (R suffix).
    /// </summary>
    public static bool TryParseAngle(string text, out double degrees)
    {
        degrees = 0;
        string value = (text ?? string.Empty).Replace(wa.aab.bJ(), string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        if (value.Length == 0)
        {
            return false;
        }

        /* Bearing forms: L/N/O/S-prefixed (N2D30'15"L). */
        if (value[0] is 'L' or 'N' or 'O' or 'S')
        {
            return TryParseAzimuth(value, out degrees);
        }

        // TryInvariant accepts no sign, so one leading sign is removed here and applied after
        // conversion; a second sign makes parsing fail.
        bool negative = value[0] == '-';
        if (value[0] is '+' or '-')
        {
            value = value.Substring(1);
        }

        double magnitude;
        if (value.EndsWith('G'))
        {
            if (!TryInvariant(value[..^1], out magnitude))
            {
                return false;
            }
            // A full turn is 400 grads or 360°, so each grad is 0.9°: 100G parses to 90.
            magnitude *= 0.9;
        }
        else if (value.EndsWith('R'))
        {
            if (!TryInvariant(value[..^1], out magnitude))
            {
                return false;
            }
            magnitude *= 180.0 / Math.PI;
        }
        else if (!TryDms(value, out magnitude))
        {
            return false;
        }

        degrees = negative ? -magnitude : magnitude;
        return double.IsFinite(degrees);
    }

    private static bool TryInvariant(string text, out double value)
        => double.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    /// <summary>
    /// Without D the whole text is one plain number. Minutes are optional, but any text left after
    /// them must end in a double quote: 10D30'15" gives about 10.504, while 10D30 fails.
    /// </summary>
    private static bool TryDms(string value, out double degrees)
    {
        degrees = 0;
        int deg = value.IndexOf('D', StringComparison.Ordinal);
        if (deg < 0)
        {
            return TryInvariant(value, out degrees);
        }

        if (!TryInvariant(value[..deg], out double d))
        {
            return false;
        }
        string rest = value[(deg + 1)..];
        double m = 0, s = 0;
        int min = rest.IndexOf('\'', StringComparison.Ordinal);
        if (min >= 0)
        {
            if (!TryInvariant(rest[..min], out m))
            {
                return false;
            }
            rest = rest[(min + 1)..];
        }
        if (rest.Length > 0)
        {
            if (!rest.EndsWith('"') || !TryInvariant(rest[..^1], out s))
            {
                return false;
            }
        }
        degrees = d + m / 60 + s / 3600;
        return true;
    }

    private static bool TryParseAzimuth(string value, out double degrees)
    {
        degrees = 0;
        if (value.Length == 1)
        {
            // A lone letter maps straight to a direction: N 90, O 180, S 270, and L, the only
            // other letter that can reach here, 0.
            degrees = value[0] switch { 'N' => 90, 'S' => 270, 'O' => 180, _ => 0 };
            return true;
        }
        char starter = value[0];
        char ender = value[^1];
        if (starter is not ('N' or 'S'))
        {
            return false;
        }
        bool east = ender == 'L';
        // The offset must be 90 or less, and the last letter picks the side: N30DL gives 60 and
        // S30DO gives 240.
        if (ender is not ('L' or 'O') || !TryDms(value[1..^1], out double d) || d > 90)
        {
            return false;
        }
        degrees = starter == 'N'
            ? (east ? 90 - d : 90 + d)
            : (east ? 270 + d : 270 - d);
        return true;
    }

    private static double Wrap(double v, int precision, double limit)
        => Math.Round(v, precision, MidpointRounding.AwayFromZero) >= limit ? 0 : v;

    private static double WrapRounded(double v, int precision, Func<double, double> rounding)
        => rounding(v) >= 360 ? 0 : v;

    /// <summary>
    /// Rounds at the resolution DmsText shows. At precision 2, 359.995° becomes 21600 minutes,
    /// which is 360, so the angle wraps to 0.
    /// </summary>
    private static Func<double, double> Wrapping(int precision)
        => (precision == 0 ? (Func<double, double>)(v => Math.Round(v, MidpointRounding.AwayFromZero))
        : precision <= 2 ? v => Math.Round(v * 60, MidpointRounding.AwayFromZero) / 60
        : precision <= 4 ? v => Math.Round(v * 3600, MidpointRounding.AwayFromZero) / 3600
        : v => Math.Round(v * 3600, precision - 4, MidpointRounding.AwayFromZero) / 3600);

    private static bool IsZeroText(string body)
        => body.All(c => c is '"' or '\'' or '-' or '.' or '0');

    /// <summary>
    /// Rounds away from zero, then formats with a pattern built from wa.aab.aQ() and the precision.
    /// Bit 8 trims trailing zeros and a bare dot (2.500 to 2.5, 3.000 to 3). Bit 4 drops the first
    /// character when the text starts with wa.aab.JN().
    /// </summary>
    private static string Num(double value, int precision, int dimzin)
    {
        string text = Math.Round(value, precision, MidpointRounding.AwayFromZero)
            .ToString(wa.aab.aQ() + precision.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        if ((dimzin & 8) != 0 && text.Contains('.', StringComparison.Ordinal))
        {
            text = text.TrimEnd('0').TrimEnd('.');
        }
        if ((dimzin & 4) != 0 && text.StartsWith(wa.aab.JN(), StringComparison.Ordinal))
        {
            text = text.Substring(1);
        }
        return text;
    }

    private static string ScientificText(double value, int precision)
    {
        // The mantissa is scaled into [1,10). If rounding pushes it to 10, the exponent moves up:
        // 9.996 at precision 2 becomes 1.00 with exponent 1. Zero keeps exponent 0.
        int exponent = value == 0 ? 0 : (int)Math.Floor(Math.Log10(value));
        double mantissa = value == 0 ? 0 : value / Math.Pow(10, exponent);
        if (Math.Round(mantissa, precision, MidpointRounding.AwayFromZero) >= 10)
        {
            exponent++;
            mantissa /= 10;
        }

        string number = Math.Round(mantissa, precision, MidpointRounding.AwayFromZero)
            .ToString(wa.aab.aQ() + precision.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        return $"{number}{wa.aab.MY()}{(exponent < 0 ? '-' : '+')}{Math.Abs(exponent).ToString(wa.aab.My(), CultureInfo.InvariantCulture)}";
    }

    private static string EngineeringText(double value, int precision, int dimzin, bool unitMode, Func<double, string> inchesText)
    {
        double total = Math.Round(value, precision, MidpointRounding.AwayFromZero);
        // The value is in inches. The 1e-12 nudge keeps a quotient just under a whole number from
        // losing a foot, and Math.Max blocks a negative remainder. For example, 30.5 gives 2 feet
        // and 6.5 inches.
        double feet = Math.Floor(total / 12 + 1e-12);
        double inches = Math.Max(total - feet * 12, 0);
        return Compose(
            (long)feet,
            inches == 0,
            inchesText(inches),
            dimzin,
            unitMode);
    }

    private static string Compose(long whole, bool wholeZero, string inches, int dimzin, bool unitMode)
    {
        // Modes 1 and 2 keep a zero feet part, and modes 0 and 2 drop zero inches after nonzero
        // feet. With whole 0 and mode 0, only the inches text and wa.aab.JP() remain.
        int mode = dimzin & 3;
        bool wholeAllowed = mode is 1 or 2;
        bool inchesAllowed = mode is 0 or 2;
        if (whole == 0 && !wholeAllowed)
        {
            return inches + wa.aab.JP();
        }

        string feetPart = whole.ToString(CultureInfo.InvariantCulture) + wa.aab.MZ();
        if (wholeZero && inchesAllowed && whole != 0)
        {
            return feetPart;
        }

        return feetPart + (unitMode ? string.Empty : wa.aab.Mw()) + inches + wa.aab.JP();
    }

    private static string ArchitecturalText(double value, int precision, int dimzin, bool unitMode)
    {
        // Counting in 1/2^precision inch steps splits feet and inches exactly in integers. For
        // example, 14.25 at precision 2 is 57 quarters: one foot of 48, remainder 9, shown as 2
        // and 1 over 4.
        long den = 1L << precision;
        long num = (long)Math.Round(value * den, MidpointRounding.AwayFromZero);
        long perFoot = 12 * den;
        long feet = num / perFoot;
        long r = num % perFoot;

        int mode = dimzin & 3;
        string inches = Fraction64Text(r, den, unitMode);
        bool wholeAllowed = feet != 0 || mode is 1 or 2;
        // When feet will be shown and only a fraction under one inch remains, wa.aab.aq() and a
        // separator go in front of that fraction.
        if (wholeAllowed && r != 0 && r < den)
        {
            inches = wa.aab.aq() + (unitMode ? wa.aab.Mw() : wa.aab.bJ()) + inches;
        }
        return Compose(feet, r == 0, inches, dimzin, unitMode);
    }

    private static string Fraction64Text(double value, long den, bool unitMode)
    {
        // Truncates to a whole count of 1/den steps, since callers pass rounded values. Every den
        // here is a power of two, so halving while both parts are even fully reduces the fraction.
        long whole = (long)value;
        long n = whole / den, r = whole % den;
        if (r == 0)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }
        long d = den;
        while (r % 2 == 0 && d % 2 == 0)
        {
            r /= 2; d /= 2;
        }
        string frac = r.ToString(CultureInfo.InvariantCulture) + wa.aab.Mz() + d.ToString(CultureInfo.InvariantCulture);
        return n == 0 ? frac : n.ToString(CultureInfo.InvariantCulture) + (unitMode ? wa.aab.Mw() : wa.aab.bJ()) + frac;
    }

    private static string DmsText(double value, int precision)
    {
        // Precision 0 shows whole degrees. Precision 1 and 2 both show whole minutes: 10.51°
        // rounds to 631 minutes, which is 10 and 11.
        if (precision == 0)
        {
            return ((long)Math.Round(value, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture) + wa.aab.mA();
        }
        if (precision <= 2)
        {
            long m = (long)Math.Round(value * 60, MidpointRounding.AwayFromZero);
            return $"{m / 60}{wa.aab.mA()}{m % 60}{wa.aab.MZ()}";
        }
        int extra = Math.Max(precision - 4, 0);
        double scale = Math.Pow(10, extra);
        // Rounding once to a scaled count of seconds before splitting keeps carries exact. At
        // precision 5, 10.504167° is 378150 tenth-seconds, which is 10, 30 and 15.0.
        double m3 = Math.Round(value * 3600 * scale, MidpointRounding.AwayFromZero);
        long hours = (long)Math.Floor(m3 / scale / 3600);
        double sub = m3 - hours * 3600L * scale;
        long minutes = (long)Math.Floor(sub / scale / 60);
        double seconds = (sub - minutes * 60L * scale) / scale;
        string secondsText = seconds.ToString(wa.aab.aQ() + extra.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        return $"{hours}{wa.aab.mA()}{minutes}{wa.aab.MZ()}{secondsText}{wa.aab.JP()}";
    }

    private static string AzimuthText(double degrees, int precision, bool unitMode)
    {
        string modeSep = unitMode ? string.Empty : wa.aab.bJ();
        // At nonzero precision, an angle within 1e-9 of a cardinal angle returns only that name;
        // precision 0 never does.
        if (precision > 0)
        {
            (double angle, string name)[] cardinals =
            {
                (0, wa.aab.ma()), (90, wa.aab.mB()), (180, wa.aab.mb()), (270, wa.aab.mC()), (360, wa.aab.ma())
            };
            foreach (var (angle, name) in cardinals)
            {
                if (Math.Abs(degrees - angle) < 1e-9)
                {
                    return name;
                }
            }
        }
        (string starter, double deg, string ender) = degrees switch
        {
            < 90 => (wa.aab.mB(), 90 - degrees, wa.aab.ma()),
            < 180 => (wa.aab.mB(), degrees - 90, wa.aab.mb()),
            < 270 => (wa.aab.mC(), 270 - degrees, wa.aab.mb()),
            _ => (wa.aab.mC(), degrees - 270, wa.aab.ma()),
        };

        // Each quadrant measures the offset from its starter's axis: 60° gives 30, 100° gives 10,
        // 200° gives 70 and 300° gives 30.
        return starter + modeSep + DmsText(deg, precision) + modeSep + ender;
    }
}
