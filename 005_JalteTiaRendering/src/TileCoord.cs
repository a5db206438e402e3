namespace JalteTia.Rendering;

/// <summary>
/// 2D integer tile coordinates identifying the tile a <see cref="RenderBatch"/> belongs to.
/// </summary>
public readonly record struct TileCoord(int X, int Y);
