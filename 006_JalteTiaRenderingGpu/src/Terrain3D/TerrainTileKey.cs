namespace JalteTia.Rendering.Gpu.Terrain3D;

/// <summary>
/// A tile's place in the pyramid: its level, and the X/Y of its
/// cell at that level.
/// </summary>
public readonly record struct TileKey(int Level, int X, int Y)
{
    /// <summary>The tile one level up the pyramid.
    /// </summary>
    public TileKey Parent => new(Level + 1, X >> 1, Y >> 1);

    /// <summary>One of a tile's four children by bit: bit 0 X, bit 1 Y.
    /// </summary>
    public TileKey Child(int i) => new(Level - 1, (X << 1) + (i & 1), (Y << 1) + (i >> 1));
}

/// <summary>
/// One tile's worth of geometry: its key, its vertex data, its height range
/// (MinZ..MaxZ), and whether it is empty.
/// </summary>
public sealed class TileData
{
    public required TileKey Key { get; init; }
    public required float[] Vertices { get; init; }
    public required float MinZ { get; init; }
    public required float MaxZ { get; init; }
    public required bool Empty { get; init; }
}
