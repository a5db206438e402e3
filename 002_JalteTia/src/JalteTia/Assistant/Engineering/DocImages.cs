using System.Collections.Concurrent;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;

namespace JalteTia.Assistant.Engineering;

/// <summary>Loads a document as image pages under a brand crop: a scan or photo is one page, and a .pdf page is
/// the largest image it draws. Each page fits within MaxSide pixels.</summary>
public static class DocImages
{
    /// <summary>Loaded images cache under the path, write time, page, crop and border: a document region renders once.</summary>
    private static readonly ConcurrentDictionary<string, Loaded> Cache =
        new(StringComparer.Ordinal);

    /// <summary>The widest or tallest side of a page image sent to the model, in pixels.</summary>
    public const int MaxSide = 2400;

    /// <summary>Loads, crops and encodes a document's pages. A scan, photo or image is one page; each page of a
    /// .pdf contributes its largest embedded image, and a page without one is reported as skipped. Everything fits
    /// under the MaxSide cap. Output is cached by path, file write time, page, crop and border.
    /// Returns the document's pages with the reason loading failed, if it did.</summary>
    /// <param name="path">The document's file.</param>
    /// <param name="page">The one page to load; 0 loads them all.</param>
    /// <param name="crop">The brand's crop settings; null crops whole at the cap.</param>
    /// <param name="border">Draw a black border along the cropped page's four edges.</param>
    public static Loaded Load(string path, int page, BrandCrop? crop, bool border)
    {
        DateTime written;
        try
        {
            written = File.GetLastWriteTimeUtc(path);
            // File.GetLastWriteTimeUtc does not throw for a missing file but returns a placeholder
            // time, so existence is checked separately.
            if (!File.Exists(path)) return new([], [], Localization.StringTable.BCl() + Path.GetFileName(path) + Localization.StringTable.GetString165());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                       or NotSupportedException)
        {
            return new([], [], Localization.StringTable.BCM() + Path.GetFileName(path) + Localization.StringTable.GetString165());
        }

        // The key includes the write time in ticks, so a rewritten file gets a fresh key and its
        // pages render again.
        var key = string.Join(Localization.StringTable.BCm(), path, written.Ticks, page, crop?.ToString() ?? string.Empty, border);
        // A Loaded that carries an Error is cached under its key just like a successful load.
        return Cache.GetOrAdd(key, _ => LoadCore(path, page, crop, border));
    }

    private static Loaded LoadCore(string path, int page, BrandCrop? crop, bool border)
    {
        try
        {
            var rasters = new List<SKBitmap>();
            var skipped = new List<int>();
            if (Path.GetExtension(path).Equals(Localization.StringTable.RC(), StringComparison.OrdinalIgnoreCase))
            {
                using var pdf = PdfDocument.Open(path);
                // The largest image each page draws stands for that page.
                for (var number = 1; number <= pdf.NumberOfPages; number++)
                {
                    // Page 0 keeps every page; otherwise only the requested page is read.
                    if (page > 0 && number != page)
                        continue;
                    // The largest image is chosen by its drawn area on the page, not by its pixel
                    // count.
                    var image = pdf.GetPage(number).GetImages().OrderByDescending(i => i.Bounds.Width * i.Bounds.Height)
                        .FirstOrDefault();
                    if (image is null)
                    {
                        skipped.Add(number);
                        continue;
                    }

                    // Image data that cannot be converted to PNG is decoded from its raw stream;
                    // if neither decodes, the page is skipped.
                    var raster = image.TryGetPng(out var png)
                        ? SKBitmap.Decode(png)
                        : SKBitmap.Decode(image.RawBytes.ToArray());
                    if (raster is null)
                        skipped.Add(number);
                    else
                        rasters.Add(raster);
                }

                // A page beyond the document's length matched nothing in the loop, so it is
                // reported as out of range.
                if (page > pdf.NumberOfPages)
                    return new([], [],
                        Localization.StringTable.BCN() + Path.GetFileName(path) + Localization.StringTable.aPF() + pdf.NumberOfPages
                        + Localization.StringTable.tJ());
            }
            else
            {
                var raster = SKBitmap.Decode(path);
                if (raster is not null)
                    rasters.Add(raster);
                else
                    return new([], [], Localization.StringTable.BCM() + Path.GetFileName(path) + Localization.StringTable.BCn());
            }

            var images = new List<DocImage>();
            // Each raster is disposed here after Finish, because Finish leaves its source to the
            // caller.
            foreach (var raster in rasters)
                using (raster)
                    images.Add(Finish(raster, crop, border));

            return new(images, skipped, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or ArgumentException or PdfDocumentFormatException)
        {
            return new([], [], Localization.StringTable.BCM() + Path.GetFileName(path) + Localization.StringTable.GetString1043() + ex.Message + Localization.StringTable.kR());
        }
    }

    /// <summary>Crops, fits under the cap, optionally frames and encodes a raster.</summary>
    /// <param name="source">The bitmap to take apart; the caller owns it.</param>
    /// <param name="crop">The brand's crop settings; null crops whole.</param>
    /// <param name="border">Frames the cropped page.</param>
    public static DocImage Finish(SKBitmap source, BrandCrop? crop, bool border)
    {
        // White replaces whatever background the brand sets, even when a crop is given.
        var settings = (crop ?? new BrandCrop(CropMode.Fit, 0.5, 0.5, 1, 0, CropBackground.Transparent)).Normalized()
            with
        {
            // A document's exposed edges fill with paper white.
            Background = CropBackground.White,
        };

        var quarter = settings.Turned(source.Width, source.Height);
        var width = quarter.Item1;
        var height = quarter.Item2;
        // The scale is never above 1, so pages are only shrunk. For example, 4800×3000 becomes
        // 2400×1500, while 1200×800 stays as it is.
        var scale = Math.Min(1d, MaxSide / (double)Math.Max(width, height));
        // This keeps a very thin side from rounding to zero; 9600×1 scales to 2400×0.25, and the
        // height becomes 1.
        var targetWidth = Math.Max(1, (int)Math.Round(width * scale));
        int targetHeight = Math.Max(1, (int)Math.Round(height * scale));

        using var bitmap = settings.Render(source, targetWidth, targetHeight);
        if (border)
            using (var canvas = new SKCanvas(bitmap))
            {
                // The stroke is at least 2 px and grows by 1 px per 600 px of the longer side, so
                // 2400 px gives 4.
                var line = (float)Math.Max(2, Math.Max(targetWidth, targetHeight) / 600.0);
                using var paint = new SKPaint
                {
                    Color = SKColors.Black,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = line,
                    IsAntialias = false,
                };
                // A stroke is centred on its path, so insetting by half the line keeps the whole
                // frame inside the bitmap.
                canvas.DrawRect(line / 2f, line / 2f, targetWidth - line, targetHeight - line, paint);
                canvas.Flush();
            }

        using var buffer = SKImage.FromBitmap(bitmap);
        using var encoded = buffer.Encode(SKEncodedImageFormat.Png, 100);
        return new(encoded.ToArray(), targetWidth, targetHeight);
    }

    /// <summary>The page images a document yields, with the pages that had to be skipped.</summary>
    /// <param name="Images">Each loaded page.</param>
    /// <param name="Skipped">Pages the loader had to skip.</param>
    /// <param name="Error">Why loading failed; null on success.</param>
    public sealed record Loaded(
        IReadOnlyList<DocImage> Images,
        IReadOnlyList<int> Skipped,
        string? Error);
}
