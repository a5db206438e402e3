using System.Globalization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

// The raster-image commands: IMAGEATTACH, IMAGETRANSPARENCY and IMAGEQUALITY.

/// <summary>
/// <c>IMAGEATTACH</c>: picks an image file, then places it by insertion point, scale and rotation.
/// The pixel size is read via <c>RasterFormats.Open</c>; a sibling world file or GeoTIFF tags
/// produce a note. The image is added in its own transaction.
/// </summary>
public sealed class ImageAttachCommand : EditorCommand
{
    public override string Name => aho.aqe.Up();
    public override string LocalName => aho.aqe.UQ();
    public override IReadOnlyList<string> Aliases => new[] { aho.aqe.Uq() };
    public override string Description => aho.aqe.UR();

    /// <summary>Filter file types to all supported raster formats.</summary>
    public static readonly string[] Patterns =
        { aho.aqe.Us(), aho.aqe.UT(), aho.aqe.Ut(), aho.aqe.UU(), aho.aqe.Uu(),
          aho.aqe.UV(), aho.aqe.Uv(), aho.aqe.UW(), aho.aqe.Uw() };

    public override async Task RunAsync(EditorSession s)
    {
        string? file;
        if (s.Ui.HasFileDialog)
        {
            file = await s.Ui.PickFileAsync(aho.aqe.aDL(), aho.aqe.aDl(), Patterns);
            if (file is null) return;
        }
        else
        {
            var input = await s.GetStringAsync(aho.aqe.aDM(), true);
            // Surrounding quotes are stripped so a pasted quoted path is accepted; a cancel or
            // blank entry ends the command.
            file = input.IsCancel ? null : input.Text.Trim().Trim('"');
            if (string.IsNullOrEmpty(file)) return;
        }
        if (!File.Exists(file))
        {
            s.WriteLine(aho.aqe.aDm() + file);
            return;
        }

        // The Skia codecs are registered before RasterFormats.Open so the decoders it relies on
        // are available.
        JalteTia.Rendering.Raster.SkiaRasterCodecs.Register();
        int pixelWidth, pixelHeight;
        try
        {
            // The image is opened only to read its pixel size and is disposed straight after.
            using var img = Core.Raster.RasterFormats.Open(file);
            pixelWidth = img.Width;
            pixelHeight = img.Height;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException
                                        or UnauthorizedAccessException)
        {
            s.WriteLine(aho.aqe.aDN() + ex.Message);
            return;
        }

        // The georeferencing note is informational only; placement below still uses the picked
        // point, scale and rotation.
        if (Core.Raster.GeoSidecars.FindWorldFile(file) is not null || IsGeoTiff(file))
            s.WriteLine(aho.aqe.aDn());

        var p = await s.GetPointAsync(new PointPrompt { Message = aho.aqe.aDO(), AllowNone = true });
        if (p.IsCancel) return;
        // Accepting the point prompt without a point places the image at the origin.
        var origin = p.IsOk ? p.Point : Vector3d.Zero;

        // This is the height-to-width ratio, the image height per unit of width; e.g. 3000 by 4000
        // pixels prints 0.75.
        double zoomMm = (double)pixelHeight / pixelWidth;
        s.WriteLine(aho.aqe.aDo()
                     + zoomMm.ToString(aho.aqe.aDP(), CultureInfo.GetCultureInfo(aho.aqe.cb()))
                     + aho.aqe.aDp());

        // The scale is the image width in drawing units; one pixel covers scale / pixel width.
        var scale = await s.GetDistanceAsync(new DistancePrompt
            { Message = aho.aqe.aDQ(), Default = 1, BasePoint = origin, AllowNone = true });
        if (scale.IsCancel) return;
        // A zero, negative or skipped scale falls back to 1, which keeps the per-pixel size
        // positive.
        double widthMm = scale.IsOk && scale.Value > 0 ? scale.Value : 1;
        var rotation = await s.GetAngleAsync(new AnglePrompt
            { Message = aho.aqe.aDq(), Default = 0, BasePoint = origin, AllowNone = true });
        if (rotation.IsCancel) return;
        double rot = rotation.IsOk ? rotation.Value : 0;

        // One pixel spans widthMm / pixelWidth drawing units; e.g. a width of 200 over 4000 pixels
        // gives 0.05 per pixel, applied along both axes so pixels stay square.
        double mmPerPx = widthMm / pixelWidth;
        var (sin, cos) = Math.SinCos(rot);
        string path = StoredPath(s.Document, file);
        // The u and v vectors are the pixel axes rotated by rot and scaled to one pixel; v is u
        // turned 90 degrees counter-clockwise, so the image is never skewed.
        var entity = new RasterImage(s.Document.CurrentLayer, path, origin,
            uVector: new Vector3d(cos * mmPerPx, sin * mmPerPx, 0),
            vVector: new Vector3d(-sin * mmPerPx, cos * mmPerPx, 0),
            pixelWidth: pixelWidth, pixelHeight: pixelHeight);

        using var tr = s.StartTransaction(LocalName);
        tr.Add(entity);
        tr.Commit();
    }

    /// <summary>True when the TIFF's own tags georeference it (model tiepoints or GeoKeys).</summary>
    private static bool IsGeoTiff(string file)
    {
        try
        {
            using var tif = Core.Raster.TiffFile.Open(file);
            // Model tiepoints come in groups of six values, so at least six means one full
            // tiepoint is present.
            return tif.Main.HasGeoKeys || tif.Main.Tiepoints.Length >= 6;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        { return false; }
    }

    /// <summary>The path stored on the entity: relative to the saved drawing's folder when both sit on
    /// the same root (prefixed when inside that folder tree), else the absolute path.</summary>
    public static string StoredPath(JalteTia.Core.Model.Document doc, string file)
    {
        string full = Path.GetFullPath(file);
        // An unsaved drawing has no folder, so its images keep absolute paths.
        string? savedDir = doc.FilePath is { Length: > 0 } fp ? Path.GetDirectoryName(Path.GetFullPath(fp)) : null;
        // Paths on different roots cannot be made relative, so the absolute path is stored.
        if (savedDir is null || !string.Equals(Path.GetPathRoot(savedDir), Path.GetPathRoot(full),
                                               StringComparison.OrdinalIgnoreCase))
            return full;
        string rel = Path.GetRelativePath(savedDir, full);
        // A relative path that does not start with the parent-folder prefix is inside the
        // drawing's tree and gets the extra prefix.
        return !rel.StartsWith(aho.aqe.Ur(), StringComparison.Ordinal) && !Path.IsPathRooted(rel) ? aho.aqe.US() + rel : rel;
    }
}

/// <summary>
/// <c>IMAGETRANSPARENCY</c>: selects one or many images, then prompts for the mode and sets
/// <see cref="RasterImage.Transparent"/>.
/// </summary>
public sealed class ImageTransparencyCommand : EditorCommand
{
    /// <summary>The transparency mode prompt text.</summary>
    public const string ModePrompt = "Insira o modo de transparência [ATivado/DEsativado]";

    private static readonly KeywordList Modes = KeywordList.Parse(aho.aqe.Uy(), aho.aqe.Su());

    public override string Name => aho.aqe.UX();
    public override string LocalName => aho.aqe.Ux();
    public override string Description => aho.aqe.UY();

    public override async Task RunAsync(EditorSession s)
    {
        var images = await ImageEdits.SelectAsync(s);
        if (images is null || images.Count == 0) return;
        // The default mode mirrors the first selected image only, even when the selection mixes
        // modes.
        string def = images[0].Transparent ? aho.aqe.Sa() : aho.aqe.Sb();
        var res = await s.GetKeywordAsync(new KeywordPrompt
            { Message = aho.aqe.aDR() + (def == aho.aqe.Sa() ? aho.aqe.aAb() : aho.aqe.aDr()) + aho.aqe.pi(), Keywords = Modes, Default = def });
        if (res.IsCancel) return;
        ImageEdits.Apply(s, LocalName, images, b => b.Transparent = res.Keyword == aho.aqe.Sa());
    }
}

/// <summary>
/// <c>IMAGEQUALITY</c>: switches the drawing's image quality between normal and high
/// (<c>ImageQualityHigh</c>); the setting is shared by all images.
/// </summary>
public sealed class ImageQualityCommand : EditorCommand
{
    private static readonly KeywordList Modes = KeywordList.Parse(aho.aqe.ua(), aho.aqe.uB());

    public override string Name => aho.aqe.UZ();
    public override string LocalName => aho.aqe.Uz();
    public override string Description => aho.aqe.uA();

    public override async Task RunAsync(EditorSession s)
    {
        var settings = s.Document.Settings;
        string def = settings.ImageQualityHigh ? aho.aqe.aDs() : aho.aqe.aDS();
        var p = await s.GetKeywordAsync(new KeywordPrompt
            { Message = aho.aqe.aDT() + (settings.ImageQualityHigh ? aho.aqe.aDU() : aho.aqe.aDt()) + aho.aqe.pi(), Keywords = Modes, Default = def });
        if (p.IsCancel) return;
        bool high = p.Keyword == aho.aqe.aDs();
        // Picking the current mode records no undo step.
        if (high == settings.ImageQualityHigh) return;
        using var tr = s.StartTransaction(LocalName);
        // The undo step is recorded before the setting changes; undo restores !high, which equals
        // the prior value because of the check above.
        tr.Record(() => settings.ImageQualityHigh = !high, () => settings.ImageQualityHigh = high, true);
        settings.ImageQualityHigh = high;
        tr.Commit();
    }
}
