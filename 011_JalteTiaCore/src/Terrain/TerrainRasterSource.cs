namespace JalteTia.Core.Terrain;

/// Raster topográfico para extração de pontos antes de triangular.
public sealed record TerrainRasterSource
{
    /// Caminho do arquivo.
    public required string Path { get; init; }

    /// Recorte [minX, minY, maxX, maxY] em metros (vazio = raster inteiro).
    public IReadOnlyList<double> Clip { get; init; } = [];

    /// CRS de destino dos pontos.
    public int? Epsg { get; init; }

    /// <summary>
    /// Free-text kind with no default. It is null unless set.
    /// </summary>
    public string Kind { get; init; }
}
