using JalteTia.Geo;

namespace JalteTia.Assistant.Engineering.Imagery;

/// <summary>Uma fonte que já entrega imagem alinhada à moldura (WMS ou WMTS-REST);
/// o fatiamento em ladrilhos XYZ vive isolado na implementação, não na rota.</summary>
public interface IImagerySource
{
    /// <summary>
    /// Name and Attribution have no summary; the interface only requires that they are readable.
    /// </summary>
    string Name { get; }
    string Attribution { get; }

    /// <summary>A imagem da moldura — trânsito na memória. Falha (rede, status,
    /// resposta sem imagem) é exceção; a camada degrada, nunca quebra o carimbo.</summary>
    Task<GeoRaster> RenderAsync(GeoToLatLong toLatLong, RasterGrid grid,
        CancellationToken ct = default);
}

/// <summary>Endereçamento XYZ de uma fonte por ladrilhos (leaflet).</summary>
public interface ITileSource
{
    string Name { get; }
    string Attribution { get; }
    /// <summary>
    /// MaxZoom bounds the zoom level the source is meant to be asked for in a TileKey.
    /// </summary>
    int MaxZoom { get; }

    /// <summary>O ladrilho 256×256 PNG; null quando o mundo saiu do aceito da fonte
    /// (mar alto, ártico, fora da cobertura) — nunca uma imagem falsa; o porquê fica
    /// em <see cref="LastError"/>.</summary>
    Task<byte[]> GetTileAsync(TileKey key, CancellationToken ct = default);
    /// <summary>
    /// LastError carries the reason when GetTileAsync returns null, so it is read after a failed
    /// call, not before.
    /// </summary>
    string? LastError { get; }
}
