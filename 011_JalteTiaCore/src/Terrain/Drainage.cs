using JalteTia.Core.Model;

namespace JalteTia.Core.Terrain;

using JalteTia.Core.Geometry.Primitives;
using JalteTia.Core.Model.Editing;

public enum DrainageFlowStatus
{
	Ok,
	Attention,
	Fail,
}

/// <summary>
/// A surface that flow simulation can query.
/// </summary>
public interface ISurfaceModel
{
	/// <summary>
	/// SlopeAt returns null where the surface is undefined, so callers must check before using
	/// slope data.
	/// </summary>
	double ElevationAt(double x, double y);

	/// <summary>Drop with a horizontally unit left normal. Null where the surface is undefined.</summary>
	SlopeInfo? SlopeAt(double x, double y);

	IReadOnlyList<ProfileSample> Profile(IReadOnlyList<(double X, double Y)> line);

	/// <summary>
	/// Returns at most max points, by default one hundred.
	/// </summary>
	IReadOnlyList<SurfacePoint> LowestPoints(int max = 100);

	SurfaceStatistics Statistics { get; }

	long TriangleCount { get; }

	/// <summary>
	/// When area is null every triangle is visited; otherwise only those touching the given bounds.
	/// </summary>
	void ForEachTriangle(Action<SurfacePoint, SurfacePoint, SurfacePoint> visit, (double MinX, double MinY, double MaxX, double MaxY)? area = null);
}

/// <summary>
/// Ponding depends on sets still to add being simulated, so the class can change as sets are added.
/// </summary>
public enum AccumulationClass
{
	/// <summary>A receiving slope that still has paths (or sets still to add) reaching it downstream.</summary>
	Natural,
	/// <summary>Water has stopped here and at least one set still to add is simulated: true ponding.</summary>
	Ponding,
	/// <summary>A receiving slope at the outlet or end of every branch: water that drained away, a basin.</summary>
	Negligible,
	// Names the Engineering code uses.
	Pond = Ponding, Pool = Ponding, Level = Negligible, Trap = Natural,
}
