using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// The operator's intent for one image: how it fills a slot and where it sits while
/// it does. Held beside the rendered image as <c>&lt;image&gt;.recorte.json</c>.
/// Centre figures are fractions of the image, so the crop holds at any size.
/// </summary>
public sealed record BrandCrop(
    CropMode Mode = CropMode.Fit,
    double CenterX = .5,
    double CenterY = .5,
    double Zoom = 1,
    int Rotation = 0,
    CropBackground Background = CropBackground.Transparent)
{
    /// <summary>Zoom below this shows too little of the image to trust.</summary>
    public const double MinZoom = .2;

    /// <summary>Zoom above this is noise rather than a crop.</summary>
    public const double MaxZoom = 8.0;

    /// <summary>Extension of the crop file written beside a rendered image.</summary>
    public const string SidecarExtension = ".recorte.json";

    /// <summary>Clamps every figure to its range. Total: whatever a file holds can be used.</summary>
    public BrandCrop Normalized() => this with
    {
        Zoom = double.IsFinite(Zoom) ? Math.Clamp(Zoom, MinZoom, MaxZoom) : 1,
        CenterX = double.IsFinite(CenterX) ? Math.Clamp(CenterX, 0, 1) : 0.5,
        CenterY = double.IsFinite(CenterY) ? Math.Clamp(CenterY, 0, 1) : 0.5,
        Rotation = ((int)Math.Round(Rotation / 90.0) * 90 % 360 + 360) % 360
    };

    /// <summary>Width and height of the decoded source after rotation.</summary>
    public (int W, int H) Turned(int width, int height) => Normalized().Rotation % 180 == 0
        ? (width, height)
        : (height, width);

    /// <summary>
    /// Horizontal and vertical scale from the rotated source to an
    /// <c>outW</c>&#215;<c>outH</c> slot, for this crop's mode and zoom.
    /// </summary>
    public (double SX, double SY) Scales(int width, int height, int outW, int outH)
    {
        // Every axis divides by at least 1, so a zero-sized source or slot never divides by zero;
        // a rotation of 90 or 270 swaps the axes before any scale is taken.
        var b = Normalized();
        var (w2, h2) = b.Turned(width, height);
        // The scale that makes the width fill the slot. For a 1000×500 source in a 500×500 slot,
        // fit is 0.5 and the height ratio is 1.
        var fit = (double)outW / Math.Max(1, w2);
        // The smaller of the two ratios shows the whole image. In that example it is 0.5, leaving
        // bands above and below.
        var whole = Math.Min(fit, (double)outH / Math.Max(1, h2));
        // Fill takes the larger ratio so both axes cover the slot, Stretch scales each axis on its
        // own, and every other mode falls back to the whole-image scale. Zoom multiplies all of
        // them.
        return b.Mode switch
        {
            CropMode.Fill => (Math.Max(fit, (double)outH / Math.Max(1, h2)) * b.Zoom,
                              Math.Max(fit, (double)outH / Math.Max(1, h2)) * b.Zoom),
            CropMode.Stretch => (fit * b.Zoom, (double)outH / Math.Max(1, h2) * b.Zoom),
            _ => (whole * b.Zoom, whole * b.Zoom)
        };
    }

    /// <summary>
    /// For <c>Fill</c>, the crop whose centre is kept where the zoomed image still
    /// covers the slot; any other mode returns the normalized crop unchanged.
    /// </summary>
    public BrandCrop Covering(int width, int height, int outW, int outH)
    {
        // The rotation is normalized before it reaches Turned and Scales, so the margins below use
        // the same axes the render uses.
        var b = Normalized();
        if (b.Mode != CropMode.Fill) return b;

        var (w2, h2) = b.Turned(width, height);
        // In Fill mode sx equals sy, so each margin is the half slot over the scaled image length.
        // A 1000 px image scaled by 1 in a 500 px slot gives a margin of 0.25, which keeps the
        // centre within 0.25 to 0.75.
        var (sx, sy) = b.Scales(width, height, outW, outH);

        // The margin is half the slot, as a fraction of the scaled image.
        return b with
        {
            CenterX = ClampCenter(b.CenterX, outW / 2.0 / (sx * Math.Max(1, w2))),
            CenterY = ClampCenter(b.CenterY, outH / 2.0 / (sy * Math.Max(1, h2)))
        };
    }

    /// <summary>
    /// The effective resolution, in dots per inch, of the source when the slot
    /// prints at 300&#160;DPI, taken on the more enlarged axis.
    /// </summary>
    public double Dpi(int width, int height, BrandSlot slot)
    {
        // The scales here are not bounded by Covering, because resolution depends only on mode,
        // zoom and rotation, never on the centre.
        var (sx, sy) = Scales(width, height, slot.WidthPx, slot.HeightPx);
        // The larger scale governs because it enlarges the source most. A scale of 2 gives 150
        // DPI, and the 1e-9 floor keeps a zero scale from dividing by zero.
        return 300.0 / Math.Max(1e-9, Math.Max(sx, sy));
    }

    /// <summary>
    /// A warning when the effective resolution falls below 150&#160;DPI, or <c>null</c>
    /// when the source renders sharply.
    /// </summary>
    public string? DpiWarning(int width, int height, BrandSlot slot)
    {
        var dpi = Dpi(width, height, slot);
        // Exactly 150 DPI gives no warning. The number is rounded to whole dots for display.
        return dpi < 150 ? $"only {dpi:F0} DPI for {150} px - prints soft (aim for {300} DPI)" : null;
    }

    /// <summary>
    /// Renders the crop over an <c>outW</c>&#215;<c>outH</c> frame, filled with the
    /// crop's background wherever the image does not reach.
    /// </summary>
    public SKBitmap Render(SKBitmap source, int outW, int outH)
    {
        // Bound first, so a Fill crop is drawn where it still covers the slot.
        var crop = Covering(source.Width, source.Height, outW, outH);

        // Rotate into a standalone bitmap first, then place it.
        using var sourceBitmap = Rotated(source, crop.Rotation);
        // The centre fractions are multiplied by the rotated size. A quarter turn of a 1000×500
        // source gives 500×1000, which matches the axes Scales used.
        var oriented = sourceBitmap;
        var (sx, sy) = crop.Scales(source.Width, source.Height, outW, outH);

        // The frame is at least 1×1, so a zero or negative slot still yields a bitmap, and the
        // caller owns and disposes it.
        var result = new SKBitmap(new SKImageInfo(Math.Max(1, outW), Math.Max(1, outH),
            SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(result);
        // Whatever the image leaves uncovered takes the crop's background.
        canvas.Clear(crop.Background == CropBackground.White ? SKColors.White : SKColors.Transparent);

        // Centre the chosen point of the image on the middle of the slot.
        canvas.Translate(outW / 2f, outH / 2f);
        // The transforms apply to the drawing in reverse order. The image point at the chosen
        // centre is moved to the origin, scaled, and then shifted to the slot's middle.
        canvas.Scale((float)sx, (float)sy);
        canvas.Translate(
            (float)(-crop.CenterX * oriented.Width),
            (float)(-crop.CenterY * oriented.Height));

        using var nearest = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };

        canvas.DrawBitmap(oriented, 0, 0, nearest);
        canvas.Flush();
        return result;
    }

    private static SKBitmap Rotated(SKBitmap source, int rotation)
    {
        // A copy is returned even when nothing turns, because the caller disposes the result and
        // must not dispose the caller's source.
        if (rotation == 0)
            return source.Copy(SKColorType.Rgba8888) ?? source.Copy();

        var swapsAxis = rotation % 180 != 0;
        var result = new SKBitmap(new SKImageInfo(
            swapsAxis ? source.Height : source.Width,
            swapsAxis ? source.Width : source.Height,
            SKColorType.Rgba8888, SKAlphaType.Premul));

        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);
        // Rotating about the middle of both bitmaps keeps a quarter turn inside the swapped frame
        // without cropping.
        canvas.Translate(result.Width / 2f, result.Height / 2f);
        canvas.RotateDegrees(rotation);
        canvas.Translate(-source.Width / 2f, -source.Height / 2f);
        canvas.DrawBitmap(source, 0, 0);
        canvas.Flush();
        return result;
    }

    /// <summary>
    /// Renders the crop of the image at <paramref name="path"/> into the slot and
    /// saves it as a PNG in the image folder, with the crop written beside it.
    /// The original is left in place. The file is named for its own bytes, so a
    /// differing crop lands on a fresh name.
    /// </summary>
    public string Apply(string path, BrandSlot slot)
    {
        // A styled image that remembers its original is rendered again from that original.
        var original = Stored(path)?.Path ?? path;
        // Styled images that record an original are rendered from that original, so repeated crops
        // do not compound earlier scaling or cropping.
        original = CompanyProfile.AdoptImage(original);
        using var source = SKBitmap.Decode(CompanyProfile.Rasterized(original))
            ?? throw new InvalidDataException("JalteTia's library could not render " + path);
        using var rendered = Render(source, slot.WidthPx, slot.HeightPx);

        using var image = SKImage.FromBitmap(rendered);
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        var bytes = png.ToArray();

        var folder = CompanyProfile.ImageFolder
            ?? Path.Combine(Path.GetTempPath(), Localization.StringTable.GetString903(), "jaltetia-assets");
        Directory.CreateDirectory(folder);

        // The name takes the first 12 hex characters of the PNG's SHA-256. Identical output maps
        // to the same file, which is written only once, while a different crop gets a new name.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).Substring(0, 12).ToLowerInvariant();
        var stable = Path.Combine(folder, Path.GetFileNameWithoutExtension(original) + ".cad." + hash + ".png");
        if (!File.Exists(stable))
            File.WriteAllBytes(stable, bytes);

        // The crop travels with the image: open the edited result later and the
        // editor finds where the operator left it.
        var crop = Covering(source.Width, source.Height, slot.WidthPx, slot.HeightPx);
        // The crop saved here is the one after Covering, so reopening it reproduces exactly what
        // was drawn.
        var sidecar = new JsonObject
        {
            ["image"] = original,
            ["slot"] = slot.Tag,
            ["mode"] = ModeName(crop.Mode),
            ["center_x"] = Math.Round(crop.CenterX, 4),
            ["center_y"] = Math.Round(crop.CenterY, 4),
            ["zoom"] = Math.Round(crop.Zoom, 4),
            ["rotation"] = crop.Rotation,
            ["background"] = crop.Background == CropBackground.White ? "white" : "transparent"
        };
        // The sidecar is rewritten on every apply, even when the PNG already existed. UTF-8 is
        // written without a BOM.
        File.WriteAllText(stable + SidecarExtension, sidecar.ToJsonString(), new UTF8Encoding(false));
        return stable;
    }

    /// <summary>
    /// The original image and crop stored beside a styled image as
    /// <c>&lt;path&gt;.recorte.json</c>, or <c>null</c> when there is none, it is
    /// unreadable, or the original it names no longer exists.
    /// </summary>
    public static (string Path, BrandCrop Crop)? Stored(string path)
    {
        try
        {
            var side = path + SidecarExtension;
            // A missing sidecar, a non-object root, an empty image path or a deleted original all
            // give null rather than a partial result.
            if (path.Length == 0 || !File.Exists(side) || JsonNode.Parse(File.ReadAllText(side)) is not JsonObject o
                || o["image"]?.GetValue<string>() is not { Length: > 0 } image
                || !File.Exists(image))
                return null;
            return (image, Parse(o));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            // A corrupt sidecar means "no crop remembered", never a blocked open.
            return null;
        }
    }

    public static string ModeName(CropMode mode) => mode switch
    {
        CropMode.Fill => "fill",
        CropMode.Stretch => "stretch",
        _ => "fit"
    };

    public static BrandCrop Parse(JsonObject o)
    {
        // A missing mode reads as fit, but an unrecognised mode throws FormatException, which
        // Stored turns into null.
        var mode = (o["mode"]?.ToString() ?? "fit").Trim().ToLowerInvariant() switch
        {
            "fit" => CropMode.Fit,
            "fill" => CropMode.Fill,
            "stretch" => CropMode.Stretch,
            var unknown => throw new FormatException(
                $"unknown crop mode '{unknown}' - expected fit, fill or stretch.")
        };

        // The center accepts either shape: two numbers, or the flat fields a
        // hand-edited sidecar most plausibly holds.
        double cx, cy;
        // An array is used only when it has exactly two entries, and any other shape falls back to
        // the flat fields.
        if (o["center"] is JsonArray center && center.Count == 2)
        {
            cx = ReadDouble(center[0], .5);
            cy = ReadDouble(center[1], .5);
        }
        else
        {
            cx = ReadDouble(o["center_x"], .5);
            cy = ReadDouble(o["center_y"], .5);
        }

        var background = (o["background"]?.ToString() ?? "transparent").Trim().ToLowerInvariant() switch
        {
            "white" or "branco" => CropBackground.White,
            "transparent" or "transparente" => CropBackground.Transparent,
            var unknown => throw new FormatException(
                $"unknown crop background '{unknown}' - expected transparent or white.")
        };

        // Rotation is rounded here and then snapped to a quarter turn by Normalized, so 100
        // becomes 90 and -90 becomes 270.
        return new BrandCrop(mode, cx, cy, ReadDouble(o["zoom"], 1),
            (int)Math.Round(ReadDouble(o["rotation"], 0)), background).Normalized();
    }

    /// <summary>
    /// Keeps a centre at least <paramref name="margin"/> from either edge; a margin
    /// of a half or more leaves only the middle.
    /// </summary>
    internal static double ClampCenter(double c, double margin) => margin >= .5 ? .5 : Math.Clamp(c, margin, 1 - margin);

    /// <summary>
    /// Numbers may arrive as JSON numbers or as strings. A comma is read as the decimal point, so
    /// "1,5" becomes 1.5, and anything else takes the fallback.
    /// </summary>
    internal static double ReadDouble(JsonNode? node, double fallback) => node is not JsonValue v
        ? fallback
        : v.TryGetValue<double>(out var number)
            ? number
            : v.TryGetValue<string>(out var text) && double.TryParse(text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : fallback;
}
