using JalteTia.Core.Geometry;

namespace JalteTia.Core.Hatching;

/// <summary>
/// A named hatch pattern as stored in a <c>.pat</c> file: a set of definition lines, each a base
/// line's placement, row step and dash element. Values are in pattern units.
/// </summary>
public sealed class HatchPatternDefinition(
    string name,
    string description,
    IReadOnlyList<HatchPatternDefinition.DefinitionLine> lines) {

    public string Name { get; } = name;
    public string Description { get; } = description;
    public IReadOnlyList<DefinitionLine> Lines { get; } = lines;

    /// <summary>
    /// Expands the pattern into line families: each definition line's origin is scaled and rotated
    /// by <paramref name="angle"/>, its row step is scaled and rotated by the line's own angle plus
    /// <paramref name="angle"/>, and its dashes are scaled.
    /// </summary>
    public List<HatchPatternLine> Build(double scale, double angle, double unitFactor = 1.0) {
        // Scale and unit factor are combined once, so origins, row steps and dashes all scale by
        // the same factor; a scale of 2 with a unit factor of 25.4 multiplies every length by
        // 50.8.
        double rs = scale * unitFactor;
        var outputLines = new List<HatchPatternLine>(Lines.Count);
        foreach (DefinitionLine definitionLine in Lines) {
            double lineAngle = definitionLine.Angle + angle;
            // The origin turns only by the overall angle, because it is a point in the pattern's
            // frame.
            Vector3d lineOrigin = Rotate(new Vector3d(definitionLine.X * rs, definitionLine.Y * rs, 0.0), angle);
            // The row step is given along and across the base line, so it turns by the line's own
            // angle plus the overall angle; at 45° with a delta of (0, 1), the step becomes
            // (-0.707, 0.707).
            Vector3d lineDelta = Rotate(new Vector3d(definitionLine.DeltaX * rs, definitionLine.DeltaY * rs, 0.0), lineAngle);
            outputLines.Add(new HatchPatternLine(
                lineAngle,
                lineOrigin,
                lineDelta,
                [.. definitionLine.Dashes.Select(value => value * rs)]));
        }

        return outputLines;
    }

    /// <summary>
    /// A line family for a user-defined pattern: a continuous base line at <paramref name="angle"/>
    /// repeated perpendicular to it at <paramref name="spacing"/>; a double pattern adds the
    /// crossed line at <c>angle + π/2</c>.
    /// </summary>
    public static List<HatchPatternLine> UserDefined(double angle, double spacing, bool isDouble) {
        // An empty dash list gives a continuous line, and a step of (0, spacing) rotated by the
        // angle puts the rows exactly spacing apart, perpendicular to the line.
        var lines = new List<HatchPatternLine>
        {
            new(angle, Vector3d.Zero, Rotate(new Vector3d(0.0, spacing, 0.0), angle), []),
        };
        if (isDouble) {
            // The crossed family is a quarter turn from the first and reuses the same spacing, so
            // a double pattern forms a square grid.
            double crossed = angle + Math.PI / 2.0;
            lines.Add(new HatchPatternLine(crossed, Vector3d.Zero, Rotate(new Vector3d(0.0, spacing, 0.0), crossed), []));
        }

        return lines;
    }

    private static Vector3d Rotate(Vector3d v, double angle) {
        (double sin, double cos) = Math.SinCos(angle);
        // This is a plain 2D rotation about the origin, and Z is always dropped to zero.
        return new Vector3d(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos, 0.0);
    }

    /// <param name="Angle">Angle of the base line, radians.</param>
    /// <param name="X">Origin X, pattern units.</param>
    /// <param name="Y">Origin Y, pattern units.</param>
    /// <param name="DeltaX">Row step along the line, pattern units.</param>
    /// <param name="DeltaY">Row step across the line, pattern units.</param>
    /// <param name="Dashes">Dash element in pattern units.</param>
    public sealed record DefinitionLine(
        double Angle,
        double X,
        double Y,
        double DeltaX,
        double DeltaY,
        IReadOnlyList<double> Dashes);
}
