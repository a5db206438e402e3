using System.Collections.Generic;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Result of projecting a traverse forward from an existing starting point.
/// </summary>
public sealed record ProjectionResult(
    IReadOnlyList<VirtualVertex> Vertices,
    double? LinearErrorM,
    double? AngularErrorSeconds,
    double PerimeterM)
{
    /// <summary>
    /// Items created alongside the projection, defaulted to empty so
    /// 4-arg construction sites keep compiling unchanged.
    /// </summary>
    public IReadOnlyList<VirtualCreated> Created { get; init; } = System.Array.Empty<VirtualCreated>();
}
