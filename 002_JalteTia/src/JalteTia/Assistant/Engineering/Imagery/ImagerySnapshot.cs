using System.Globalization;
using System.Runtime.CompilerServices;
using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Rendering;

namespace JalteTia.Assistant.Engineering.Imagery;

/// One recent rendering of the imagery layer: its id, the grid it was drawn on, the
/// raster, whether the coordinate grid was drawn over it, and that grid's step.
public sealed record ImagerySnapshotInfo(string Id, RasterGrid Grid, GeoRaster Raster, bool Overlay, double GridStep);

/// Snapshots of rendered imagery, per document, so a recent one can be looked at
/// again. Held in a weak table, so the raster goes when its document does.
public static class ImagerySnapshot
{
    /// <summary>
    /// Beyond this many snapshots a document drops its oldest, so ids stay few and the rasters held
    /// stay bounded.
    /// </summary>
    private const int MaxPerDocument = 8;

    private static readonly ConditionalWeakTable<Document, List<ImagerySnapshotInfo>> Recent = new();

    /// <summary>
    /// Labels use a fixed culture so the decimal mark is a point whatever the machine's locale;
    /// "0.###" keeps at most three decimals, so 1234.5 prints as "1234.5".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.GetCultureInfo("en-GB");

    internal static string FormatCoordinate(double d) => d.ToString("0.###", Inv);

    /// Keep a snapshot and return it; the newest few per document stay addressable.
    public static ImagerySnapshotInfo Remember(Document d, RasterGrid grid, GeoRaster raster, bool overlay, double step)
    {
        // The per-document list is also the lock, so two renders of one document cannot hand out
        // the same id.
        var list = Recent.GetOrCreateValue(d);
        lock (list)
        {
            // Ids are "i" and a number one above the highest still held, so "i1".."i8" followed by
            // dropping "i1" gives "i9" next. If every snapshot were dropped, numbering would start
            // again at 1; it cannot be empty here once one was added.
            int n = list.Count == 0 ? 1 : list.Max(s => int.Parse(s.Id[1..], CultureInfo.InvariantCulture)) + 1;
            var snapshot = new ImagerySnapshotInfo("i" + n.ToString("0", CultureInfo.InvariantCulture),
                grid, raster, overlay, step);
            list.Add(snapshot);
            // The list is in order of adding, so index 0 is the oldest.
            if (list.Count > MaxPerDocument)
                list.RemoveAt(0);
            return snapshot;
        }
    }

    /// A snapshot by its id; without one, the newest.
    public static ImagerySnapshotInfo? Find(Document d, string? id)
    {
        // A document that never had a snapshot has no list; this avoids creating one just to look.
        if (!Recent.TryGetValue(d, out var list))
            return null;
        lock (list)
            return string.IsNullOrWhiteSpace(id)
                ? list.LastOrDefault()
                : list.FirstOrDefault(s => string.Equals(s.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// A raster as a viewport underlay, on the image it was drawn from. The caller
    /// owns (and releases) the image.
    public static MapUnderlay Underlay(GeoRaster raster, out SKImage image)
    {
        using SKBitmap bmp = raster.ToBitmap();
        // The image outlives the bitmap it came from, which is disposed at the end of this method.
        image = SKImage.FromBitmap(bmp);
        var g = raster.Grid;
        // The raster's four pixel corners mapped into drawing space, so the tile lands where the
        // grid says, rotated or not.
        var corners = new[]
        {
            g.ToDrawing(0, 0),
            g.ToDrawing(g.Width, 0),
            g.ToDrawing(0, g.Height),
            g.ToDrawing(g.Width, g.Height),
        };
        return new MapUnderlay
        {
            Tiles = new[] { new MapTileDraw(image, corners, 1, 1f) },
        };
    }

    /// The grid step the overlay draws with: about six lines across the longer side,
    /// on a 1, 2 or 5 run of orders of ten.
    public static double Step(RasterGrid g)
    {
        // Worked example: a span of 900 gives raw 150, exp 100, f 1.5, so the step is 200; a span
        // of 6000 gives raw 1000, f 1, step 1000.
        double span = Math.Max(g.MaxX - g.MinX, g.MaxY - g.MinY);
        double raw = span / 6;
        // A span of zero gives a log of minus infinity and a step that is not a usable number, so
        // the grid must have extent.
        double exp = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double f = raw / exp;
        return f < 1.5 ? exp : f < 3.5 ? 2 * exp : f < 7.5 ? 5 * exp : 10 * exp;
    }

    /// The raster with the grid and its coordinates drawn over it, and the imagery's
    /// attribution in the corner. The lines are dark with a light core, so they read
    /// over light and dark ground alike.
    public static byte[] WithGrid(byte[] png, RasterGrid g, double step, string attribution)
    {
        using var bmp = SKBitmap.Decode(png)
            ?? throw new InvalidOperationException("could not decode the rendered imagery");
        using var surface = SKSurface.Create(new SKImageInfo(g.Width, g.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        // Where the decoded imagery is transparent the result shows black rather than stay
        // see-through.
        canvas.Clear(SKColors.Black);
        // The imagery is stretched to the grid's pixel size even if the PNG was encoded at another
        // size.
        canvas.DrawBitmap(bmp, new SKRect(0, 0, g.Width, g.Height));

        using var dark = new SKPaint { Color = new SKColor(0, 0, 0, 110), StrokeWidth = 3, IsAntialias = true, Style = SKPaintStyle.Stroke };
        using var light = new SKPaint { Color = new SKColor(255, 255, 255, 170), StrokeWidth = 1, IsAntialias = true, Style = SKPaintStyle.Stroke };
        using var font = new SKFont(SKTypeface.Default, 13);
        using var text = new SKPaint { Typeface = SKTypeface.Default, TextSize = 13 };
        using var label = new SKPaint { Color = SKColors.White, IsAntialias = true };
        using var labelBg = new SKPaint { Color = new SKColor(0, 0, 0, 170), IsAntialias = true };

        // Lines of easting/northing on multiples of the step, with the value at the end.
        for (double x = Math.Ceiling(g.MinX / step) * step; x < g.MaxX; x += step)
        {
            // Only X is used, so any Y inside the grid does; ToPixel turns north up into screen
            // rows down.
            float px = (float)g.ToPixel(new Vector3d(x, g.MaxY, 0)).Col;
            canvas.DrawLine(px, 0, px, g.Height, dark);
            // The wide dark stroke goes first so the thin light one sits in its middle.
            canvas.DrawLine(px, 0, px, g.Height, light);
            // Each easting is labelled at top and bottom, centred on its line.
            Label("E" + FormatCoordinate(x), px, 16, centre: true);
            Label("E" + FormatCoordinate(x), px, g.Height - 6, centre: true);
        }
        for (double y = Math.Ceiling(g.MinY / step) * step; y < g.MaxY; y += step)
        {
            float py = (float)g.ToPixel(new Vector3d(g.MinX, y, 0)).Row;
            canvas.DrawLine(0, py, g.Width, py, dark);
            canvas.DrawLine(0, py, g.Width, py, light);
            // Northings are labelled at both sides, just above the line; the right-hand one is
            // moved in by its measured width.
            Label("N" + FormatCoordinate(y), 6, py - 4);
            float w = text.MeasureText("N" + FormatCoordinate(y));
            Label("N" + FormatCoordinate(y), g.Width - w - 6, py - 4);
        }
        // An empty attribution draws nothing, not an empty box.
        if (attribution.Length > 0)
        {
            float w = text.MeasureText(attribution);
            Label(attribution, g.Width - w - 8, g.Height - 24);
        }

        void Label(string s, float x, float y, bool centre = false)
        {
            float w = text.MeasureText(s);
            float lx = centre ? x - w / 2 : x;
            // The box's 12 above and 4 below the baseline roughly fit 13-point text, with 3 pixels
            // of padding either side.
            canvas.DrawRoundRect(new SKRect(lx - 3, y - 12, lx + w + 3, y + 4), 3, 3, labelBg);
            canvas.DrawText(s, lx, y, font, label);
        }

        using var img = surface.Snapshot();
        using var encoded = img.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }
}
