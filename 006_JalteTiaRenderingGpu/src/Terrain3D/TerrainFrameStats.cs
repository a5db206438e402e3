namespace JalteTia.Rendering.Gpu.Terrain3D;

/// <summary>
/// Zaehlwerte eines gezeichneten Gelaende-Rahmens.
/// </summary>
/// <param name="Tiles">aktuell sichtbare Tiles</param>
/// <param name="Triangles">sichtbare Dreiecke</param>
/// <param name="Pending">angeforderte, noch ladende Tiles</param>
/// <param name="Loaded">geladene Tiles</param>
/// <param name="CellPixels">Kachelgroesse auf dem Schirm in Pixeln</param>
public readonly record struct TerrainFrameStats(
    int Tiles, int Triangles, int Pending, int Loaded, double CellPixels)
{
}
