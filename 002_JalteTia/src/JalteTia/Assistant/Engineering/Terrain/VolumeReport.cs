using JalteTia.Core.Terrain;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>Volume report with raw and adjusted quantities and arbitrary stations.</summary>
public sealed record VolumeReport(
    TerrainViewDefinition Definition,
    VolumeResult Raw,
    VolumeResult Adjusted,
    IReadOnlyList<SectionVolume> Stations,
    string Title);
