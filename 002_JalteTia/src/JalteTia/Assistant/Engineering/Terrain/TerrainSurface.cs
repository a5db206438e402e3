using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Terrain;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// One terrain surface in the document: the block insert that places it
/// and its terrain definition.
/// </summary>
public sealed record TerrainSurface(Insert Insert, TerrainDefinition Definition)
{
    /// <summary>
    /// The surface name always comes from its definition, not from the insert.
    /// </summary>
    public string Name => Definition.Name;
}
