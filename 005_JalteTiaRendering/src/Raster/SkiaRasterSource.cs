/*
 * Exposes an image file as a pyramid of RGBA levels. Open reads only the size and alpha type, and
 * the constructor plans the levels. The first ReadRgba of a level decodes the whole level and
 * caches it under a lock. Later reads copy a clipped rectangle out of that cache. Dispose drops
 * the cached pixels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;
using JalteTia.Core.Raster;

namespace JalteTia.Rendering.Raster;

/// <summary>
/// Decodes raster images through SkiaSharp into a pyramid of halved levels, each decoded on first use.
/// </summary>
public sealed class SkiaRasterSource : IRasterSource, IDisposable
{
  /// <summary>
  /// Largest pixel count a level may have to be kept.
  /// </summary>
  public const long MaxPixels = 1L << 26;

  readonly byte[][] Cache;
  readonly object Lock = new();

  SkiaRasterSource(string path, int width, int height, bool alpha)
  {
    Path = path;
    Width = width;
    Height = height;
    HasTransparency = alpha;

    var levels = new List<RasterLevel>();
    // Each step halves the size, rounding up, so 3001 becomes 1501. Levels above MaxPixels are
    // skipped, and the loop stops once the longer side is at most 512. For example, a 3000x2000
    // image yields 3000x2000, 1500x1000, 750x500 and 375x250. The last level always fits, so
    // Levels is never empty.
    for (int w = width, h = height; ;)
    {
      if ((long)w * h <= MaxPixels)
      {
        levels.Add(new RasterLevel(w, h, Math.Min(w, 1024), Math.Min(h, 1024)));
      }

      if (Math.Max(w, h) <= 512)
      {
        break;
      }

      var (nextW, nextH) = (Math.Max(1, (w + 1) / 2), Math.Max(1, (h + 1) / 2));
      w = nextW;
      h = nextH;
    }

    Levels = levels;
    Cache = new byte[levels.Count][];
  }

  public string Path { get; }

  public int Width { get; }

  public int Height { get; }

  public IReadOnlyList<RasterLevel> Levels { get; }

  public bool HasTransparency { get; }

  public static SkiaRasterSource Open(string path)
  {
    using var input = File.OpenRead(path);
    using var codec = SKCodec.Create(input)
      ?? throw new InvalidDataException(RasterCore.Panel.Raster.InvalidFormat + System.IO.Path.GetFileName(path));
    return new SkiaRasterSource(path, codec.Info.Width, codec.Info.Height, codec.Info.AlphaType != SKAlphaType.Opaque);
  }

  public byte[] ReadRgba(int level, int x, int y, int width, int height)
  {
    // An out-of-range level is clamped rather than rejected.
    level = Math.Clamp(level, 0, Levels.Count - 1);
    var pixels = Pixels(level);
    var info = Levels[level];
    var raster = new byte[(long)width * height * 4];
    // The requested rectangle is clipped to the level, and pixels outside it stay zero. For
    // example, x=-10 with width 100 on a 50-pixel-wide level copies 50 pixels to offset 10 of each
    // row.
    var (left, top) = (Math.Max(0, x), Math.Max(0, y));
    var (right, bottom) = (Math.Min(info.Width, x + width), Math.Min(info.Height, y + height));
    for (var row = top; row < bottom && right > left; row++)
    {
      // Indexing in int is fine here, since MaxPixels*4 is 2^28 bytes.
      pixels.AsSpan((row * info.Width + left) * 4, (right - left) * 4)
        .CopyTo(raster.AsSpan((int)(((long)(row - y) * width + (left - x)) * 4)));
    }

    return raster;
  }

  byte[] Pixels(int level)
  {
    lock (Lock)
    {
      // Decoding happens inside the lock, so each level is decoded once even when reads run in
      // parallel.
      return Cache[level] ??= Decode(Levels[level]);
    }
  }

  byte[] Decode(RasterLevel info)
  {
    {
      using var input = File.OpenRead(Path);
      using var codec = SKCodec.Create(input)
        ?? throw new InvalidDataException(RasterCore.Panel.Raster.CodecFailed);

      // A 1500-wide level of a 3000-wide image asks the codec for scale 0.5. The codec may return
      // a nearby size, which is then resized to the exact level size.
      var scale = (float)info.Width / Width;
      var decoded = scale < 1 ? codec.GetScaledDimensions(scale) : codec.Info.Size;
      var source = new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
      using var bitmap = new SKBitmap(source);
      var result = codec.GetPixels(source, bitmap.GetPixels());
      // Incomplete input is accepted, so a truncated file still yields the rows that did decode.
      if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
      {
        throw new InvalidDataException(RasterCore.Panel.Raster.CodecFailed);
      }

      var target = new SKImageInfo(info.Width, info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
      using var resized = decoded == target.Size ? null : bitmap.Resize(target, SKFilterQuality.Medium);
      var image = resized ?? bitmap;
      // The image is decoded premultiplied, but the pixels are read out unpremultiplied into a
      // managed array. That array stays pinned for the native read.
      var buffer = target.WithAlphaType(SKAlphaType.Unpremul);
      var rgba = new byte[buffer.BytesSize];
      var pin = System.Runtime.InteropServices.GCHandle.Alloc(rgba, System.Runtime.InteropServices.GCHandleType.Pinned);
      try
      {
        using var pixmap = image.PeekPixels();
        if (!pixmap.ReadPixels(buffer, pin.AddrOfPinnedObject(), buffer.RowBytes))
        {
          throw new InvalidDataException(RasterCore.Panel.Raster.CodecFailed);
        }
      }
      finally
      {
        pin.Free();
      }

      return rgba;
    }
  }

  public void Dispose()
  {
    lock (Lock)
    {
      // Only the cache is cleared, so a later read decodes the level again.
      Array.Clear(Cache);
    }
  }
}
