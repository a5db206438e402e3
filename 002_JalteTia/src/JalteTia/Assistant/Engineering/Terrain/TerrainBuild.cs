using JalteTia.Core.Terrain;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// A built terrain model with its warnings and the number of points the
/// source held.
/// </summary>
public sealed record TerrainBuild(
    ISurfaceModel Model,
    IReadOnlyList<string> Warnings,
    int SourcePoints);
