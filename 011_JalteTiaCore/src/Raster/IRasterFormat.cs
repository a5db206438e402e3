namespace JalteTia.Core.Raster;

public interface IRasterFormat
{
    /// <summary>Short lowercase label for manifests/UI, e.g. "geotiff", "png", "bmp".</summary>
    string Name { get; }
    bool CanOpen(string path, ReadOnlySpan<byte> header);
    IRasterSource Open(string path);

    /// <summary>Format-embedded georeferencing — null for the default; a format that owns
    /// its world in-file (GeoTIFF) overrides so opening stops looking for sidecars.</summary>
    public RasterEmbeddedGeo? ReadGeo(string path) => null;
}
