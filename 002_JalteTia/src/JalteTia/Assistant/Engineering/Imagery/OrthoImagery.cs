using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Raster;
using JalteTia.Rendering;
using JalteTia.Rendering.Raster;

namespace JalteTia.Assistant.Engineering.Imagery;

/// The drawing's own georeferenced rasters as one `IImagerySource`: every raster image
/// that is placed in model space and still has its file next to the drawing — a
/// mosaic of ortho tiles, say — resampled on to the request's grid. Nothing is
/// fetched; where none of them covers a pixel, that pixel stays transparent.
public sealed class OrthoImagery : IImagerySource
{
    private readonly Document _doc;
    private readonly IReadOnlyList<RasterImage> _images;

    public OrthoImagery(Document document)
    {
        _doc = document;
        // The image list is taken once at construction; later edits to the drawing are not seen by
        // this instance.
        _images = Find(_doc);
    }

    public string Name => Images.Count == 1
        ? "drawn orthophoto " + Path.GetFileName(Images[0].FilePath)
        : $"drawn orthophoto ({Images.Count} images)";

    /// The providers of the drawn rasters — each image's own, from `OrthoAttribution`.
    public string Attribution => string.Join("; ",
        Images.Select(OrthoAttribution).Distinct());

    /// The rasters that would be drawn: placed in model space, visible, not unloaded,
    /// with a file to read. A mosaic's many tiles, together.
    public IReadOnlyList<RasterImage> Images => _images;

    public static IReadOnlyList<RasterImage> Find(Document document)
    {
        // Relative image paths are resolved against the drawing's folder; an unsaved drawing has
        // none.
        string? dir = document.FilePath is { Length: > 0 } path ? Path.GetDirectoryName(Path.GetFullPath(path)) : null;
        var images = new List<RasterImage>();
        // Draw order is kept, so later images paint over earlier ones where they overlap.
        images.AddRange(document.ModelSpace.DrawOrder().OfType<RasterImage>()
            .Where(i => i.ShowImage
                && !document.Settings.UnloadedImages.Contains(i.FilePath)
                && RasterImageCache.ResolvePath(i.FilePath, dir) is not null));
        return images;
    }

    /// Where the image says its pixels come from: the stamped app data names the
    /// acquisition; otherwise the attribution for the image's file.
    public static string OrthoAttribution(RasterImage image)
    {
        string? stamped = image.GetAppData(OrthoInsert.AppDataKey);
        if (stamped is not null)
        {
            try
            {
                // Stamped data that is not valid JSON, or has no usable attribution, falls back to
                // the file's attribution. A non-string value there throws something other than
                // JsonException.
                string? a = JsonNode.Parse(stamped)?["attribution"]?.GetValue<string>();
                if (a is { Length: > 0 })
                    return a;
            }
            catch (JsonException) { }
        }

        return OrthoInsert.Attribution(image.FilePath);
    }

    public Task<GeoRaster> RenderAsync(GeoToLatLong toLatLong, RasterGrid grid, CancellationToken ct = default)
        => Task.Run(() => Render(grid, ct), ct);

    private GeoRaster Render(RasterGrid grid, CancellationToken ct)
    {
        SkiaRasterCodecs.Register();
        int w = grid.Width, h = grid.Height;
        var rgba = new byte[w * h * 4];
        // Resolved again at render time, as files may have moved since construction; a missing one
        // is skipped.
        var dir = _doc.FilePath is { Length: > 0 } path ? Path.GetDirectoryName(Path.GetFullPath(path)) : null;
        double minSource = 0;

        foreach (var image in Images)
        {
            ct.ThrowIfCancellationRequested();
            string? file = RasterImageCache.ResolvePath(image.FilePath, dir);
            if (file is null)
                continue;
            using var source = RasterFormats.Open(file);
            // Source pixels per image pixel: an image whose file is 4000 wide and whose placed
            // pixel width is 2000 gives 2.
            double pxPerU = source.Width / image.PixelWidth;
            double pxPerV = source.Height / image.PixelHeight;
            double metersPerPixel = Math.Min(image.UVector.Length / pxPerU, image.VVector.Length / pxPerV);
            // Zero stands for "none yet", so the result is the finest resolution among the images,
            // and 0 if there were none.
            minSource = minSource == 0 ? metersPerPixel : Math.Min(minSource, metersPerPixel);

            // The coarsest level at or finer than one output pixel.
            int level = 0;
            // Searching from the coarsest level down takes the first that is still at least as
            // fine as the output; the 1.0001 stops rounding from passing over an exact match. With
            // none, level 0, the full resolution, is used.
            for (int i = source.Levels.Count - 1; i >= 0; i--)
                if (metersPerPixel * ((double)source.Width / source.Levels[i].Width) <= grid.PixelSize * 1.0001)
                {
                    level = i;
                    break;
                }
            var lv = source.Levels[level];
            // Scales from image pixels to pixels of the chosen level.
            double sx = (double)lv.Width / source.Width * pxPerU;
            double sy = (double)lv.Height / source.Height * pxPerV;

            // Only the part of this level that the output can sample — the window the
            // output's corners reach.
            double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y1 = double.NegativeInfinity;
            // Only the output's corners are mapped, which bounds the window for a flat affine
            // placement; a corner the image cannot map leaves its part out.
            foreach (var (px, py) in new[] { (0d, 0d), (w, 0d), (0d, h), (w, h) })
            {
                if (image.WorldToPixel(grid.ToDrawing(px, py)) is not { } src)
                    continue;
                x0 = Math.Min(x0, (src.X + 0.5) * sx);
                x1 = Math.Max(x1, (src.X + 0.5) * sx);
                y0 = Math.Min(y0, (src.Y + 0.5) * sy);
                y1 = Math.Max(y1, (src.Y + 0.5) * sy);
            }
            // One pixel of margin each side gives the bilinear sample its neighbours at the
            // window's edge.
            int cx = Math.Max(0, (int)Math.Floor(x0) - 1), cy = Math.Max(0, (int)Math.Floor(y0) - 1);
            int cw = Math.Min(lv.Width, (int)Math.Ceiling(x1) + 1) - cx, ch = Math.Min(lv.Height, (int)Math.Ceiling(y1) + 1) - cy;
            // An output entirely outside this image reads nothing.
            if (cw <= 0 || ch <= 0)
                continue;
            byte[] window = source.ReadRgba(level, cx, cy, cw, ch);

            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    if (image.WorldToPixel(grid.ToDrawing(i + 0.5, j + 0.5)) is not { } src)
                        continue;
                    // The half-pixel shifts turn pixel centres into sample positions within the
                    // window.
                    double fx = (src.X + 0.5) * sx - cx - 0.5, fy = (src.Y + 0.5) * sy - cy - 0.5;
                    // Within half a pixel outside the window, edge pixels are stretched; further
                    // out, the pixel is left as it was.
                    if (fx < -0.5 || fy < -0.5 || fx > cw - 0.5 || fy > ch - 0.5)
                        continue;
                    Sample(window, cw, ch, fx, fy, rgba, (j * w + i) * 4);
                }
        }

        long covered = 0;
        // Coverage counts only pixels that ended up at least half opaque.
        for (int i = 3; i < rgba.Length; i += 4)
            if (rgba[i] >= 128)
                covered++;
        return new GeoRaster(grid, rgba)
        {
            Source = Name,
            Attribution = Attribution,
            SourceMetersPerPixel = minSource,
            Coverage = (double)covered / Math.Max(1L, (long)w * h),
            Error = Images.Count == 0 ? "the drawing has no image with a file to read" : null,
        };
    }

    /// Bilinear and opacity-aware, reading a window of a level that is `ww` wide
    /// and `wh` high.
    private static void Sample(byte[] src, int ww, int wh, double fx, double fy, byte[] dst, int o)
    {
        // Clamping keeps the four taps inside the window when the position lies on or just past an
        // edge.
        int x0 = Math.Clamp((int)Math.Floor(fx), 0, ww - 1), y0 = Math.Clamp((int)Math.Floor(fy), 0, wh - 1);
        int x1 = Math.Min(x0 + 1, ww - 1), y1 = Math.Min(y0 + 1, wh - 1);
        double tx = Math.Clamp(fx - x0, 0, 1), ty = Math.Clamp(fy - y0, 0, 1);
        int I(int x, int y) => (y * ww + x) * 4;
        double a = (1 - tx) * (1 - ty) * src[I(x0, y0) + 3] + tx * (1 - ty) * src[I(x1, y0) + 3]
                 + (1 - tx) * ty * src[I(x0, y1) + 3] + tx * ty * src[I(x1, y1) + 3];
        // Colour is taken only where the blended opacity is at least half, and then written as
        // fully opaque; otherwise an earlier image's pixel is left unchanged.
        if (a < 128) // where nothing covers, it is nothing at all
            return;
        for (int c = 0; c < 3; c++)
        {
            double v = (1 - tx) * (1 - ty) * src[I(x0, y0) + c] + tx * (1 - ty) * src[I(x1, y0) + c]
                     + (1 - tx) * ty * src[I(x0, y1) + c] + tx * ty * src[I(x1, y1) + c];
            dst[o + c] = (byte)Math.Clamp(Math.Round(v), 0, 255);
        }
        dst[o + 3] = 255;
    }
}
