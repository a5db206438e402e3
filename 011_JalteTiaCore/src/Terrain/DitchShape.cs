namespace JalteTia.Core.Terrain;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A drainage ditch as plain data: the route and the parameters it is cut from.
/// </summary>
public sealed record DitchShape {
	/// <summary>
	/// The route's points in plan, each with the bottom elevation there.
	/// </summary>
	public required IReadOnlyList<(double X, double Y, double Z)> Points { get; init; }

	/// <summary>
	/// The ditch's design parameters.
	/// </summary>
	public DitchOptions Options { get; init; } = new();

	/// <summary>
	/// The ditch's maximum depth, in model units.
	/// </summary>
	public double MaxDepth { get; init; } = 3.0;

	/// <summary>
	/// Captures a route as plain data; the depth is at least the options' minimum depth.
	/// </summary>
	/// <param name="route">The route to capture</param>
	public static DitchShape From(DrainageRoute route) {
		// Points and Bottoms are paired by index, and the depth is never below the options'
		// minimum depth.
		return new DitchShape() { Points = [.. route.Points.Select((p, c) => (p.Item1, p.Item2, route.Bottoms[c]))],
			Options = route.Options, MaxDepth = System.Math.Max(route.MaxDepth, route.Options.MinDepth)
		};
	}
}
