using JalteTia.Core.Geometry;

namespace JalteTia.Core.Hatching;

/// <summary>
/// A pattern's line family filled into a square preview tile, sized from the pattern's row
/// spacing and dash lengths, with the resulting segments normalized to the unit square.
/// </summary>
public static class HatchSwatch {
    /// <summary>
    /// The swatch's segments in unit coordinates; zero-length dashes get a short visible length.
    /// </summary>
    public static List<(Vector3d Start, Vector3d End)> Segments(HatchPatternDefinition definition) {
        const double Across = 5.0;
        List<HatchPatternLine> family = definition.Build(1.0, 0.0);
        // Zero row offsets are ignored so they cannot shrink the tile; when every line has a zero
        // offset, the value falls back to 0.
        double deepestDashExtent = definition.Lines
            .Select(line => Math.Abs(line.DeltaY))
            .Where(value => value > 1e-12)
            .DefaultIfEmpty(0).Max();
        double longestDash = definition.Lines
            .Select(line => line.Dashes.Sum(Math.Abs))
            .DefaultIfEmpty(0).Max();
        // The tile shows about five rows, or two full dash cycles, whichever is larger; if both
        // are zero, a unit tile stops the division by side from failing.
        double side = Math.Max(Across * deepestDashExtent, 2.0 * longestDash);
        if (side <= 1e-12) {
            side = 1.0;
        }

        var loop = new List<Vector3d> {
            new(0, 0, 0), new(side, 0, 0), new(side, side, 0), new(0, side, 0) };
        var segments = new List<(Vector3d Start, Vector3d End)>();
        HatchFiller.TryGenerate([loop], family, (start, end) => {
            // A dot would draw as nothing in a preview, so it is stretched to 2% of the tile
            // width.
            if (start.IsAlmostEqualTo(end, 1e-12)) {
                end = start + new Vector3d(side * 0.02, 0, 0);
            }
            // Dividing by side maps the tile onto the unit square for any pattern size.
            segments.Add((start / side, end / side));
        }, 400, 4000);
        return segments;
    }
}
