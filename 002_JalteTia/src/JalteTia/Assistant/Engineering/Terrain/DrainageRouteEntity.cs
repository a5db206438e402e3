using JalteTia.Core.Entities;

namespace JalteTia.Assistant.Engineering.Terrain
{
    /// <summary>
    /// A routed drainage route: the <see cref="Polyline"/> tagged with the
    /// <see cref="DrainageRouteData"/> that reconstructs its solve.
    /// </summary>
    /// <param name="Polyline">The drawn route polyline.</param>
    /// <param name="Data">Inputs and outputs of the solve.</param>
    public sealed record DrainageRouteEntity(Polyline Polyline, DrainageRouteData Data);
}
