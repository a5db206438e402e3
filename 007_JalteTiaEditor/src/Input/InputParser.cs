using System.Globalization;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Editor.Input;

/// <summary>Turns typed text into numbers, angles, and points.</summary>
public static class InputParser {
    /// <summary>Forwards to <see cref="UnitFormat.TryParseAngle"/>, so commands accept
    /// exactly what UNITS shows.</summary>
    public static bool TryParseAngle(string text, out double degrees)
        => UnitFormat.TryParseAngle(text, out degrees);

    /// <summary>
    /// The invariant culture keeps ',' from ever being read as a decimal point, since points use it
    /// between coordinates. NaN and infinity are rejected.
    /// </summary>
    public static bool TryParseNumber(string text, out double value) {
        return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && double.IsFinite(value);
    }

    /// <summary>
    /// Absolute ("10,5"), relative ("@10,5"), and polar ("@10&lt;45" or "10&lt;45")
    /// points. Polar angles follow the drawing's settings (ANGBASE / ANGDIR) by
    /// default; an explicit radian marker in the text overrides that. A leading
    /// "#" or "*" is stripped.
    /// </summary>
    public static bool TryParsePoint(
            string text, Vector3d lastPoint, AngleConvention angles, out Vector3d point) {
        point = default;
        var s = text.Trim();

        bool relative = false;
        if (s.StartsWith('@')) {
            relative = true;
            s = s[1..].TrimStart();
            // A bare "@" means the last point itself, a zero offset.
            if (s.Length == 0) {
                point = lastPoint;
                return true;
            }
        }

        if (s.StartsWith('#') || s.StartsWith('*')) {
            s = s[1..].TrimStart();
        }

        // Relative input is offset from lastPoint. Absolute input is offset from the world origin.
        var origin = relative ? lastPoint : Vector3d.Zero;

        int polar = s.IndexOf('<');
        if (polar >= 0) {
            bool radians = s.AsSpan(polar + 1).StartsWith("r");
            if (!TryParseNumber(s[..polar], out double distance)
                || !UnitFormat.TryParseAngle(s[(polar + (radians ? 2 : 1))..], out double angleDegrees)) {
                return false;
            }

            // With the radian marker, the angle runs from world zero counterclockwise and ignores
            // ANGBASE and ANGDIR. Example: "@10<90", base 0, counterclockwise, from (1,1,0) gives
            // (1,11,0).
            double worldRadians = radians
                ? angleDegrees * Math.PI / 180.0
                : angles.DirectionToWorld(angleDegrees);
            // Polar input never changes Z. It keeps the origin's Z.
            point = new Vector3d(
                origin.X + distance * Math.Cos(worldRadians),
                origin.Y + distance * Math.Sin(worldRadians),
                origin.Z);
            return true;
        }

        var parts = s.Split(',');
        // Only two or three coordinates are accepted. With two, Z is taken from the origin, so a
        // relative entry keeps lastPoint's Z.
        if (parts.Length is < 2 or > 3) {
            return false;
        }

        var number = new double[3];
        for (int i = 0; i < parts.Length; i++) {
            if (!TryParseNumber(parts[i], out number[i])) {
                return false;
            }
        }

        point = new Vector3d(
            origin.X + number[0],
            origin.Y + number[1],
            parts.Length == 3 ? origin.Z + number[2] : origin.Z);
        return true;
    }
}
