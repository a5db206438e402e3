using JalteTia.Core.Geometry;

namespace JalteTia.Core.Terrain;

using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

/// <summary>
/// Rain acceleration contract owned by the interactive simulation. A backend advances one synchronized
/// batch and returns the time progress that remains.
/// </summary>
public interface IRainAccelerator : IDisposable
{
	/// <summary>
	/// Callers pass depth and maxDepth spans that the backend updates in place, unsorted.
	/// </summary>
	string Name { get; }

	/// <summary>
	/// Advances at most <paramref name="budget"/>, but always at least one batch. Backends may add depth to
	/// either or both target spans while remaining unsorted. <paramref name="maxDepth"/>, when present,
	/// receives the post-pour single-route batch maximum lazily, only for batches that poured.
	/// </summary>
	RainProgress Advance(double seconds, double time, TimeSpan? budget, CancellationToken cancel,
		double[] depth, float[] maxDepth);

	/// <summary>Bounded model partial sums, not an exact bitwise ledger of the current depths.</summary>
	(double RainfallIn, double VolumeM3) Totals();
}
