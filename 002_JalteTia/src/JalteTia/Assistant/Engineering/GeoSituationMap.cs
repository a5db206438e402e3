using System.Globalization;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// The Situação block's regional map: Web Mercator arithmetic for a static map request
/// around the property's outline, and the WORLD file that puts the downloaded image on
/// the grid.
/// </summary>
public static class GeoSituationMap
{
    public const int MaxSize = 640;
    public const int Scale = 2;
    public const int MaxZoom = 20;
    /// <summary>The viewed area's share of the image width, before zooming in or out.</summary>
    public const double Share = 0.15;

    /// <summary>World pixels at Mercator zoom 0.</summary>
    private const double WorldPixels = 256.0;

    /// <summary>Mercator's valid latitude band end.</summary>
    private const double MercLat = 85.05112878;

    /// <summary>The notice shown when no Google Maps key is configured.</summary>
    public const string NoKey = "Sem chave do Google Maps: a situação saiu com o "
        + "contorno do imóvel, o município e a malha. Cadastre a chave em Opções › "
        + "Sistema e use Atualizar imagem (botão direito na situação).";

    /// <summary>Mercator pixel of a coordinate at <paramref name="world"/> pixel width.</summary>
    public static (double X, double Y) ToPixel(double lat, double lon, double world)
    {
        // Latitude is clamped to Mercator's band because the log below diverges at the poles.
        var phi = Math.Clamp(lat, -MercLat, MercLat) * Math.PI / 180;
        var e = Math.Sin(phi);
        return ((lon + 180) / 360 * world,
                (0.5 - Math.Log((1 + e) / (1 - e)) / (4 * Math.PI)) * world);
    }

    /// <summary>Coordinate of a Mercator pixel at <paramref name="world"/> pixel width.</summary>
    public static (double Lat, double Lon) FromPixel(double x, double y, double world)
    {
        // Inverse of the Mercator y: the top edge gives about 85.05°, the middle 0°.
        var phi = Math.PI - 2 * Math.PI * y / world;
        return (180 / Math.PI * Math.Atan(Math.Sinh(phi)), x / world * 360 - 180);
    }

    /// <summary>
    /// The request plan: an image at most 640 pixels on its longer side at the given
    /// aspect, centred on the outline's bounds, with the zoom chosen so the outline takes
    /// the viewed share of the width scaled by <paramref name="zoom"/>. Null without an
    /// outline.
    /// </summary>
    public static GeoStaticMap? Plan(IReadOnlyList<(double Lat, double Lon)> outline,
        double aspect, double zoom, string mapType, bool labels = true)
    {
        if (outline.Count == 0) return null;
        // Non-finite aspects fall back to 1.45 and all aspects are held to 0.4–2.5, so the short
        // side stays at least 256 pixels.
        aspect = Math.Clamp(double.IsFinite(aspect) ? aspect : 1.45, 0.4, 2.5);
        var (width, height) = aspect >= 1
            ? (MaxSize, (int)Math.Round(MaxSize / aspect))
            : ((int)Math.Round(MaxSize * aspect), MaxSize);
        var pixels = outline.Select(p => ToPixel(p.Lat, p.Lon, WorldPixels)).ToList();
        var left = pixels.Min(p => p.X);
        var right = pixels.Max(p => p.X);
        var top = pixels.Min(p => p.Y);
        var bottom = pixels.Max(p => p.Y);
        // Vertical extent is stretched by width/height so it competes with the horizontal one in
        // width terms; at 640×441 a 10-pixel-tall outline counts as about 14.5.
        var verticalMetres = (bottom - top) * (double)width / height;
        // The target width in image pixels: 0.15 of 640 is 96 at zoom factor 1, and the factor is
        // held to 0.2–6.
        var metres = Share * Math.Clamp(zoom, 0.2, 6) * width;
        var mpp = Math.Max(right - left, verticalMetres);
        // A single-point or zero-size outline has no extent to fit, so zoom 18 is used instead of
        // a logarithm of infinity.
        var chosen = mpp <= 1e-12 ? 18
            : Math.Clamp((int)Math.Round(Math.Log2(metres / mpp)), 1, MaxZoom);
        var (lat, lon) = FromPixel((left + right) / 2, (top + bottom) / 2, WorldPixels);
        return new GeoStaticMap(lat, lon, chosen, width, height, Scale,
            GeoSheetBlocks.MapType(mapType) ?? "hybrid", mpp * Math.Pow(2, chosen) / width, labels);
    }

    /// <summary>
    /// The WORLD mapping of a planned image: image pixels onto grid metres, with
    /// <paramref name="toGrid"/> converting a coordinate to the grid.
    /// </summary>
    public static GeoWorld World(GeoStaticMap map, Func<double, double, (double X, double Y)> toGrid)
    {
        var (centreX, centreY) = ToPixel(map.Lat, map.Lon, map.World);
        var halfX = map.PixelWidth / 2.0 - 0.5;
        var halfY = map.PixelHeight / 2.0 - 0.5;
        (double X, double Y) At(double u, double v)
        {
            // The +0.5 moves from a pixel's corner to its centre; u=0 on a 640-wide image lands on
            // the world pixel centreX-319.5.
            var (lat, lon) = FromPixel(centreX - map.PixelWidth / 2.0 + u + 0.5,
                centreY - map.PixelHeight / 2.0 + v + 0.5, map.World);
            return toGrid(lat, lon);
        }
        // Central differences over a quarter of the image each way average the Mercator curvature
        // into one affine; a 640×441 image samples 160 and about 110 pixels from the centre.
        var stepX = map.PixelWidth / 4.0;
        var stepY = map.PixelHeight / 4.0;
        var origin = At(halfX, halfY);
        var right = At(halfX + stepX, halfY);
        var left = At(halfX - stepX, halfY);
        var down = At(halfX, halfY + stepY);
        var up = At(halfX, halfY - stepY);
        var a = (right.X - left.X) / (2 * stepX);
        var d = (right.Y - left.Y) / (2 * stepX);
        var b = (down.X - up.X) / (2 * stepY);
        var e = (down.Y - up.Y) / (2 * stepY);
        // Translation terms come from solving the affine at the centre pixel back to pixel (0,0),
        // so the world file's origin is the grid position of the top-left pixel's centre.
        return new GeoWorld(a, d, b, e, origin.X - a * halfX - b * halfY, origin.Y - d * halfX - e * halfY);
    }

    /// <summary>The similarity mapping two grids' metres onto one another's.</summary>
    public static GeoWorld? FromTwoPoints((double X, double Y) p1, (double X, double Y) g1,
        (double X, double Y) p2, (double X, double Y) g2)
    {
        var dx = p2.X - p1.X;
        // Image rows grow downward while grid Y grows upward, so the pixel Y difference is
        // negated.
        var dy = -(p2.Y - p1.Y);
        var lr = g2.X - g1.X;
        var fr = g2.Y - g1.Y;
        var denom = dx * dx + dy * dy;
        // Coincident image points or coincident grid points cannot fix a scale and rotation, so no
        // mapping is returned.
        if (denom < 1e-9 || lr * lr + fr * fr < 1e-12) return null;
        var a = (lr * dx + fr * dy) / denom;
        var d = (fr * dx - lr * dy) / denom;
        // A similarity with flipped Y: the row terms are (d, -a), so scale and rotation are shared
        // by both axes.
        return new GeoWorld(a, d, d, -a,
            g1.X - a * p1.X - d * p1.Y, g1.Y - d * p1.X + a * p1.Y);
    }

    /// <summary>
    /// The grid → image-point mapping of a world — answers null when singular.
    /// </summary>
    public static Func<double, double, (double X, double Y)>? Invert(GeoWorld w)
    {
        // Determinant of the 2×2 linear part; a zero or non-finite one has no inverse.
        var det = w.MinX * w.MaxY - w.MinY * w.MaxX;
        if (!double.IsFinite(det) || Math.Abs(det) < 1e-18) return null;
        return (x, y) =>
        {
            var u = x - w.MinZ;
            var v = y - w.MaxZ;
            return ((w.MaxY * u - w.MinY * v) / det, (w.MinX * v - w.MaxX * u) / det);
        };
    }

    /// <summary>
    /// A WORLD file beside an image: its six values, decimal-point safe in every
    /// culture. Null when unreadable.
    /// </summary>
    public static GeoWorld? Read(string path)
    {
        try
        {
            var values = File.ReadAllLines(path)
                .Where(l => l.Trim().Length > 0)
                .Select(l => double.TryParse(l.Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : double.NaN)
                .Take(6).ToList();
            // Only the first six non-blank lines count, and all must be finite.
            return values.Count == 6 && values.All(double.IsFinite)
                ? new GeoWorld(values[0], values[1], values[2], values[3], values[4], values[5])
                : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the image's WORLD file beside it — the six values in the invariant
    /// culture — and answers the file's path.
    /// </summary>
    public static string Write(string image, GeoWorld w)
    {
        var extension = Path.GetExtension(image).ToLowerInvariant();
        var path = Path.ChangeExtension(image,
            extension.Length < 3 ? ".wld" : extension[1] + "" + extension[^1] + "w");
        File.WriteAllText(path, string.Join(Environment.NewLine,
            new[] { w.MinX, w.MaxX, w.MinY, w.MaxY, w.MinZ, w.MaxZ }.Select(v => v.ToString(CultureInfo.InvariantCulture)))
            + Environment.NewLine);
        return path;
    }

    /// <summary>The image aspect of the placed whole situation block, 1.45 without one.</summary>
    public static double Aspect(JalteTia.Core.Model.Document d)
    {
        var block = GeoSheetBlocks.Placed(d).FirstOrDefault(
                b => b.Data.Kind == GeoBlockKind.Situacao && b.Data.Part is null)?.Data;
        return block is null ? 1.45
            : Aspect(block.Width, block.Height, block.Section);
    }

    /// <summary>A situation box's image aspect, its height less the fixed bands.</summary>
    public static double Aspect(double width, double height, bool section) =>
        width / Math.Max(height - 7.5 - (section ? 8.5 : 0), 10);

    /// <summary>
    /// The static request around the drawing's included external glebas, at the given
    /// aspect or else the placed situation block's; null without a frame to name the
    /// grid and CRS.
    /// </summary>
    public static GeoStaticMap? Request(JalteTia.Core.Model.Document d, GeoBlockOptions o, double? aspect = null)
    {
        var frame = GeoSheetBlocks.Frame(d);
        if (frame is null) return null;
        var glebas = GeoSheet.SelectGlebas(GeoGlebas.All(d), GeoSheet.Current(d)?.Glebas, false);
        // Only included external glebas shape the outline; internal ones lie within it.
        var outline = glebas.Where(g => !g.Internal && g.Included)
            .SelectMany(g => g.State.Vertices)
            .Select(v =>
            {
                var (x, y) = frame.ToGrid(v.Position);
                return frame.System.ToLatLong(x, y);
            }).ToList();
        return Plan(outline, aspect ?? Aspect(d), o.SituationZoom, o.SituationMapType, o.SituationLabels);
    }

    /// <summary>
    /// Downloads the request beside the document (into a temporary folder when it was
    /// never saved), writes the image's WORLD file, and answers the image's name —
    /// relative to the document when saved, the full path otherwise.
    /// </summary>
    public static async Task<string> DownloadAsync(JalteTia.Core.Model.Document d, GeoBlockOptions o,
        Geo.GoogleMapsClient client, CancellationToken ct = default, double? aspect = null)
    {
        var map = Request(d, o, aspect) ?? throw new InvalidOperationException(
            Localization.StringTable.SituationNeedsFrame());
        var projection = GeoSheetBlocks.Frame(d)!.System;
        var file = "situacao-" + Guid.NewGuid().ToString("N")[..8] + ".png";
        var work = d.FilePath is { } path && Path.GetDirectoryName(path) is { Length: > 0 } folder
            ? Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + ".files", file)
            : Path.Combine(Path.GetTempPath(), "UMBRELLA", file);
        var name = d.FilePath == null ? work
            : Path.GetRelativePath(Path.GetDirectoryName(Path.GetFullPath(d.FilePath))!, work);
        var bytes = await client.StaticMapAsync(map.Lat, map.Lon, map.Zoom, map.Width, map.Height,
            map.Scale, map.MapType, ct, map.Labels).ConfigureAwait(false);
        // The folder is created only after the download succeeds, so a failed request leaves
        // nothing on disk.
        Directory.CreateDirectory(Path.GetDirectoryName(work)!);
        await File.WriteAllBytesAsync(work, bytes, ct).ConfigureAwait(false);
        // The world file uses the same projection that produced the outline's coordinates, so the
        // image lines up with the drawing.
        Write(work, World(map, (lat, lon) => projection.FromLatLong(lat, lon)));
        return name;
    }

    /// <summary>One line for a failed export, from the exception's message without its final period.</summary>
    public static string Failed(string reason) =>
        Localization.StringTable.SituationExportFailed(reason.TrimEnd('.'));

    /// <summary>
    /// Downloads the situation image a satellite situation block still lacks and answers
    /// the plan pointing at it, or the unchanged plan with a warning when that fails.
    /// </summary>
    public static async Task<(GeoSheetPlan Plan, string? Warning)> PrepareAsync(
        JalteTia.Core.Model.Document d, GeoSheetPlan plan,
        Geo.GoogleMapsClient? client, CancellationToken ct = default)
    {
        var options = plan.BlockOptions;
        // Nothing to do when the block is absent, not satellite, or its image already exists on
        // disk.
        if (!options.Has(GeoBlockKind.Situacao) || options.SituationSource != "satellite"
            || options.SituationImage.Length > 0
            && File.Exists(GeoSheetBlocks.ResolveImage(d, options.SituationImage)))
            return (plan, null);
        if (client is null)
            return (plan, Localization.StringTable.SituationOffline());
        var sheet = plan.Blocks.FirstOrDefault(b => b.Kind == GeoBlockKind.Situacao);
        // Box size is divided by the sheet factor so the aspect uses the same units as the placed
        // block.
        double? aspect = sheet is not { Factor: > 0 } ? null
            : GeoSituationMap.Aspect(sheet.Box.Width / sheet.Factor, sheet.Box.Height / sheet.Factor,
                sheet.Section);
        try
        {
            var image = await DownloadAsync(d, options, client, ct, aspect).ConfigureAwait(false);
            return (plan with { BlockOptions = options with { SituationImage = image } }, null);
        }
        catch (Exception err) when (err is Geo.GoogleMapsException or InvalidOperationException
            or IOException or UnauthorizedAccessException)
        {
            return (plan, Failed(err.Message));
        }
    }

}
