using JalteTia.Core.Geometry;

namespace JalteTia.Core.Terrain;

/// <summary>
/// A point where drained water is allowed to leave the ground, with the reason it was chosen and the number of the route it belongs to.
/// </summary>
public sealed record DrainageOutlet(double X, double Y, string Reason, int Route);
