using JalteTia.Core.Model;

namespace JalteTia.Editor.Input;

/// <summary>
/// How the drawing's angle settings are applied. Immutable snapshot of UNITS'
/// ANGBASE / ANGDIR; build one from settings and pass it into <see cref="InputParser"/>
/// each time you need an angle.
/// </summary>
public readonly record struct AngleConvention(double Base, bool Clockwise) {
    public static AngleConvention From(DrawingSettings s) => new(s.AngleBase, s.AngleClockwise);

    /// <summary>Relative angle (as measured at a vertex, e.g. the included angle at a corner)
    /// to a world-space offset in radians.</summary>
    public double RelativeToWorld(double degrees) => (Clockwise ? -degrees : degrees) * Math.PI / 180.0;

    /// <summary>Direction to world-space radians: ANGBASE is the zero, so this differs from
    /// <see cref="RelativeToWorld"/> by the base.</summary>
    public double DirectionToWorld(double degrees) => Base + RelativeToWorld(degrees);

    /// <summary>
    /// Inverse of RelativeToWorld. No base offset and no wrap, so the result can be negative or
    /// over 360.
    /// </summary>
    public double WorldToRelative(double radians) => (Clockwise ? -radians : radians) * 180.0 / Math.PI;

    /// <summary>
    /// Result is always in [0, 360). Example: Base 0, counterclockwise, -π/2 radians gives -90,
    /// then 270.
    /// </summary>
    public double WorldToDirection(double radians) {
        var degrees = (radians - Base) * 180.0 / Math.PI;
        if (Clockwise) {
            degrees = -degrees;
        }

        // C# % keeps the sign of the dividend, so negative remainders need the +360 below.
        degrees %= 360.0;
        return degrees < 0.0 ? degrees + 360.0 : degrees;
    }
}
