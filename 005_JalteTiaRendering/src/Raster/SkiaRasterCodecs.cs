using SkiaSharp;
using JalteTia.Core.Raster;

namespace JalteTia.Rendering.Raster;

/// <summary>
/// Hooks the rendering part's raster readers into <see cref="RasterFormats"/>: the image files
/// Skia decodes (PNG, JPEG, BMP, GIF, WebP) and ECW/JP2 through the ERDAS SDK when installed.
/// </summary>
public static class SkiaRasterCodecs
{
    /// <summary>Registers the formats; registering twice adds nothing.</summary>
    public static void Register()
    {
        RasterFormats.Register(new SkiaFormat());
        RasterFormats.Register(new EcwFormat());
    }

    /// <summary>An image over unpremultiplied RGBA pixels (copied).</summary>
    public static SKImage ToImage(byte[] rgba, int width, int height)
    {
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var data = SKData.CreateCopy(rgba);
        return SKImage.FromPixels(info, data, width * 4);
    }

    private sealed class SkiaFormat : IRasterFormat
    {
        public string Name => "Skia";

        public bool CanOpen(string path, ReadOnlySpan<byte> header) =>
            header.StartsWith((ReadOnlySpan<byte>)[0x89, (byte)'P', (byte)'N', (byte)'G'])
            || header.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])
            || header.StartsWith("BM"u8)
            || header.StartsWith("GIF8"u8)
            || (header.Length >= 12 && header.StartsWith("RIFF"u8) && header.Slice(8, 4).SequenceEqual("WEBP"u8));

        public IRasterSource Open(string path) => SkiaRasterSource.Open(path);
    }
}
