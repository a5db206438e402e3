// Getters the callers use and no table holds; each returns its own name.
namespace JalteTia.Core;

internal static class Br
{
    public const string DrainageCouldNotBeRouted = nameof(DrainageCouldNotBeRouted);
    public const string DrainageSurfaceNoDataDetected = nameof(DrainageSurfaceNoDataDetected);
    public const string DrainageGroundNotMeasurable = nameof(DrainageGroundNotMeasurable);
}
