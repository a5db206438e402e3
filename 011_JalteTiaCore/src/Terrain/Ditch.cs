using System;
using System.Collections.Generic;

namespace JalteTia.Core.Terrain;

/// <summary>One sampled cross-section of a ditch along its route.</summary>
public readonly record struct DitchSection(double Station, double X, double Y,
    double Ground, double Bottom, double TopWidth, DitchState State)
{
    /// <summary>The depth from ground to bottom.</summary>
    public double Depth => Ground - Bottom;
}

/// <summary>One produced ditch route.</summary>
public sealed record DitchMeshRoute
{
    public required DrainageRoute Route { get; init; }

    public bool OpenEnd { get; init; }

    /// <summary>
    /// Water and State are not required, so they stay null unless the initializer sets them.
    /// </summary>
    public IReadOnlyList<float> Water { get; init; }

    public Func<double, DitchState> State { get; init; }
}
