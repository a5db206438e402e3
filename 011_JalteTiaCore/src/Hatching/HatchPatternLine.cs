/*
 * Describes one family of parallel hatch lines and maps it through a transform.
 */
using JalteTia.Core.Geometry;

namespace JalteTia.Core.Hatching;

public sealed record HatchPatternLine(
    double Angle, Vector3d Origin, Vector3d Offset, IReadOnlyList<double> Dashes)
{
    /// <summary>
    /// The matrix maps the angle, origin and offset, all flattened to Z=0, while dash lengths are
    /// only multiplied by scale.
    /// </summary>
    public HatchPatternLine Transform(Matrix3d m, double scale)
    {
        var d = m.TransformVector(new Vector3d(Math.Cos(Angle), Math.Sin(Angle), 0.0));
        double angle = Math.Atan2(d.Y, d.X);
        var origin = Flat(m.Transform(Origin));
        var offset = Flat(m.TransformVector(Offset));
        var dashes = Dashes.Select(v => v * scale).ToList();
        return new HatchPatternLine(angle, origin, offset, dashes.AsReadOnly());
    }

    private static Vector3d Flat(Vector3d v) => new(v.X, v.Y, 0.0);
}
