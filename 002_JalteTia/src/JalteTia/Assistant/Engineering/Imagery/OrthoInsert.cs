using System.Globalization;
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Raster;
using JalteTia.Editor.Commands;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Raster;

namespace JalteTia.Assistant.Engineering.Imagery;

/// <summary>
/// `MAPIINSERT` — map insertion as a normal command. The image's placement is read
/// from the file, and the image goes in either as the source with the appraised plan or
/// as a copy reprojected into the drawing's system, which goes in upright. Per-image
/// attribution travels with the image as app data.
/// </summary>
public static class OrthoInsert
{
    public const string UndoName = "MAPIINSERT";
    public const string CopyFolderName = "Ortofotos reprojetadas";

    /// <summary>App-data key under which an inserted image carries its acquisition (attribution).</summary>
    public static string AppDataKey => StringTable.GetCachedString12295();

    /// <summary>Reads the image and plans its placement against the drawing's
    /// georeference. Nothing here touches the document.</summary>
    public static OrthoAnalysis Analyze(string path, JalteTia.Core.Model.Document doc)
    {
        var info = OrthoImage.Read(path);
        var geo = doc.Settings.Geo;
        // Without a drawing georeference the plan is made against no system, and the analysis
        // carries no drawing system; later steps test that null to choose between reprojecting and
        // plain placement.
        var system = geo is null ? null : DrawingGeoreference.Create(geo);
        return new OrthoAnalysis(info, OrthoPlacement.Plan(info, system is null ? null : geo), system?.System);
    }

    /// <summary>Assigns the image's CRS to the drawing, placed at the image's centre.
    /// Stored as the drawing georeference, so every later layer/criterion/MAPIMPORT sees
    /// it like any other.</summary>
    public static JalteTia.Core.Model.GeoLocation AssignImageSystem(JalteTia.Core.Model.Document doc,
        OrthoAnalysis a, string undoName)
    {
        // Assigning needs the image's own system; an image read without one cannot give the
        // drawing a CRS.
        var system = a.Info.System ?? throw new InvalidOperationException(StringTable.GetCachedString12291());
        // The image centre in its own coordinates, e.g. a 4000×3000 image maps pixel (2000, 1500)
        // through the transform, becomes the drawing's origin.
        var (ox, oy) = a.Info.Transform.Apply(a.Info.Width / 2.0, a.Info.Height / 2.0);
        var geo = OrthoPlacement.AssignSystem(system, ox, oy);
        doc.SetGeoLocation(geo, undoName);
        return geo;
    }

    /// <summary>Where the reprojected copy goes: <c>Ortofotos reprojetadas\</c> beside
    /// the drawing (or the image when unsaved), with the target EPSG in the name.</summary>
    public static string CopyPath(JalteTia.Core.Model.Document doc, OrthoAnalysis a)
    {
        // An unsaved drawing falls back to the image's folder, so the copy always lands beside
        // some file the user chose.
        var here = doc.FilePath is { Length: > 0 } fp
            ? Path.GetDirectoryName(Path.GetFullPath(fp))!
            : Path.GetDirectoryName(Path.GetFullPath(a.Info.Path))!;
        // A drawing without a georeference still gets a copy, named "-upright" instead of an EPSG
        // tag, so copies for different target systems never overwrite each other.
        var tag = a.DrawingSystem is { } ds ? "-epsg" + ds.Epsg.ToString(CultureInfo.InvariantCulture)
                                            : "-upright";
        return Path.Combine(here, CopyFolderName,
            Path.GetFileNameWithoutExtension(a.Info.Path) + "-reprojetado" + tag + ".png");
    }

    /// <summary>The cancelable copy write (worker).</summary>
    public static ReprojectedOrtho? Reproject(OrthoAnalysis a, string output,
        IProgress<double>? progress, CancellationToken ct)
    {
        using var src = RasterFormats.Open(a.Info.Path);
        return OrthoReprojector.Reproject(src, a.Info, a.Plan, output,
            a.DrawingSystem?.Epsg, a.DrawingSystem?.Name, progress, ct);
    }

    /// <summary>Paths are portable with the rest of the project: relative to the drawing
    /// when the file is under it (prefixed with <c>./</c>), absolute otherwise.</summary>
    public static string StoredPath(JalteTia.Core.Model.Document doc, string file)
    {
        var full = Path.GetFullPath(file);
        // An unsaved drawing has no folder to be relative to, so the full path is stored.
        if (doc.FilePath is not { Length: > 0 } fp) return full;
        var root = Path.GetDirectoryName(Path.GetFullPath(fp))!;
        // Other drive / not under the drawing → absolute. `GetRelativePath` from
        // C:\work to D:\data gives an unrooted nonsense `..\..\..\..\D:\data`, which the
        // re-open then rejects as traversal — the round-trip lie: save OK, reopen fails.
        if (!string.Equals(Path.GetPathRoot(root), Path.GetPathRoot(full),
                StringComparison.OrdinalIgnoreCase)) return full;
        var rel = Path.GetRelativePath(root, full);
        // A relative path that climbs out with ".." or comes back rooted is replaced by the
        // absolute path, so only files under the drawing's folder are marked as
        // drawing-relative.
        return !rel.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(rel)
            ? "./" + rel : full;
    }

    /// <summary>Creates the reference card — ALWAYS a committed plan-plane
    /// <see cref="RasterImage"/>, sent to the bottom of the draw order.</summary>
    public static OrthoInsertResult Insert(JalteTia.Core.Model.Document doc,
        OrthoAnalysis a, ReprojectedOrtho? copy, string undoName = UndoName)
    {
        var info = a.Info;
        var plan = a.Plan;
        // The reprojected copy goes in upright; the source goes in with the
        // appraisal's plan.
        string inPath;
        int w, h;
        Core.Geometry.Vector3d ip, u, v;
        if (copy is not null)
        {
            inPath = copy.Path; w = copy.Width; h = copy.Height;
            // The copy's transform maps pixel to plan with y growing up, so pixel row Height is
            // the bottom edge in raster terms and gives the corner the card is anchored at.
            var (tlx, tly) = copy.Transform.Apply(0, copy.Height);
            ip = new(tlx, tly, 0);
            u = new(copy.Transform.A, copy.Transform.D, 0);   // +x right
            // Both axes are taken straight from the transform's coefficients, so a rotated or
            // sheared copy would still place correctly; V is negated because image rows grow
            // downward while plan y grows upward.
            v = new(-copy.Transform.B, -copy.Transform.E, 0); // +y down
        }
        else
        {
            inPath = info.Path; w = info.Width; h = info.Height;
            ip = plan.InsertPoint; u = plan.PixelXAxis; v = plan.PixelYAxis;
        }
        // A current layer name that no longer resolves falls back to the default layer, so the
        // card is always placed on some layer.
        var layer = doc.Layers[doc.Settings.CurrentLayerName] ?? doc.DefaultLayer;
        var stored = StoredPath(doc, inPath);
        var image = new RasterImage(layer, stored, ip, u, v, w, h);
        // Attribution is set before the transaction so the image is committed with it in a single
        // undo step.
        image.SetAppData(AppDataKey, Attribution(a, copy).ToJsonString());

        using (var tr = doc.StartTransaction(undoName))
        {
            tr.Add(image);
            var space = doc.CurrentSpace;
            // Reordering happens inside the same transaction as the add, so one undo removes the
            // card and restores the previous draw order together.
            tr.SetDrawOrder(JalteTia.Editor.Commands.DrawOrderEdit.Reorder(
                space.DrawOrder(), [image], DrawOrderMove.Back));
            tr.Commit();
        }
        return new OrthoInsertResult(image, stored, Lines(a, copy, image), copy, a);
    }

    /// <summary>The per-image attribution that travels with the image.</summary>
    private static JsonObject Attribution(OrthoAnalysis a, ReprojectedOrtho? copy)
    {
        var info = a.Info;
        return new JsonObject
        {
            ["source"] = Path.GetFullPath(info.Path),
            ["format"] = info.Format,
            ["transformSource"] = info.TransformSource,
            ["system"] = info.System?.ToString(),
            ["systemSource"] = info.SystemSource,
            ["drawingSystem"] = a.DrawingSystem?.ToString(),
            ["method"] = a.Plan.Method,
            ["maxErrorPixels"] = Math.Round(a.Plan.MaxErrorPixels, 4),
            ["reprojected"] = copy is not null,
            ["interpolation"] = copy is not null ? StringTable.GetCachedString12302() : "none",
            ["credit"] = Attribution(info.Path),
        };
    }

    /// <summary>The per-source credit: a fixed credit for files named with the
    /// <c>Prefeitura-</c> prefix, otherwise a credit naming the file.</summary>
    public static string Attribution(string path)
    {
        var name = Path.GetFileName(path);
        // The prefix test ignores case, so "prefeitura-" and "PREFEITURA-" names get the same
        // fixed credit.
        return name.StartsWith("Prefeitura-", StringComparison.OrdinalIgnoreCase)
            ? StringTable.GetCachedString12305()
            : StringTable.GetCachedString12304() + name;
    }

    /// <summary>The report of the insertion: the source, its georeference, the placement
    /// (reprojected, rotated or plain) and the card as it was created.</summary>
    public static List<string> Lines(OrthoAnalysis a, ReprojectedOrtho? copy, RasterImage image)
    {
        var info = a.Info;
        var plan = a.Plan;
        var lines = new List<string>();
        lines.Add($"{StringTable.GetCachedString12304()}{Path.GetFileName(info.Path)}{StringTable.GetString1043()}{info.Format}{StringTable.GetString205()}{info.Details}{StringTable.GetString1126()}");

        var systemText = info.System is { } system
            ? $"{system}{StringTable.GetString1043()}{info.SystemSource}{StringTable.GetString922()}"
            : StringTable.GetCachedString12309()
              + (info.SystemProblem is { } problem ? StringTable.GetString167() + problem : string.Empty);
        lines.Add(StringTable.GetCachedString12306() + info.TransformSource
            + (info.Rotated ? StringTable.GetCachedString12307() : string.Empty)
            + StringTable.GetCachedString12308() + systemText + StringTable.GetString165());

        if (copy is not null)
        {
            lines.Add($"{StringTable.GetCachedString12310()}{plan.From}{StringTable.GetString1652()}{plan.To}{StringTable.GetString167()}{plan.Method}{StringTable.GetCachedString12311()}{plan.MaxErrorPixels.ToString(StringTable.GetString1094(), DisplayCulture)}{StringTable.GetCachedString12312()}");
            lines.Add($"{StringTable.GetCachedString12313()}{copy.Width.ToString(StringTable.GetCachedString4450(), DisplayCulture)}{StringTable.GetString1191()}{copy.Height.ToString(StringTable.GetCachedString4450(), DisplayCulture)}{StringTable.GetCachedString12314()}{copy.PixelSize.ToString(StringTable.GetCachedString3654(), DisplayCulture)}{StringTable.GetString205()}{copy.Overviews}{StringTable.GetCachedString12315()}{copy.Elapsed.TotalSeconds.ToString(StringTable.GetString2054(), DisplayCulture)}{StringTable.GetCachedString12316()}{copy.Path}");
            lines.Add(StringTable.GetCachedString12317());
        }
        else if (plan.From != plan.To && info.System is not null && a.DrawingSystem is not null)
        {
            lines.Add($"{StringTable.GetCachedString9752()}{plan.From}{StringTable.GetString1652()}{plan.To}{StringTable.GetString167()}{plan.Method}{StringTable.GetCachedString12318()}{plan.MaxErrorPixels.ToString(StringTable.GetCachedString3654(), DisplayCulture)}{StringTable.GetCachedString12319()}");
        }
        else
        {
            // Capitalizes the method's first letter for the sentence; an empty method string would
            // throw here.
            lines.Add($"{char.ToUpper(plan.Method[0], DisplayCulture)}{plan.Method.Substring(1)}{StringTable.GetCachedString12320()}");
        }

        // The card's extent in plan units is pixel count times the length of one pixel's axis
        // vector, e.g. 4000 px × 0.25 = 1000.
        var width = image.UVector.Length * image.PixelWidth;
        var height = image.VVector.Length * image.PixelHeight;
        lines.Add($"{StringTable.GetCachedString12321()}{image.Layer.Name}{StringTable.GetString167()}{width.ToString(StringTable.GetCachedString5856(), DisplayCulture)}{StringTable.GetString1191()}{height.ToString(StringTable.GetCachedString5856(), DisplayCulture)}{StringTable.GetCachedString12322()}{image.UVector.Length.ToString(StringTable.GetString211(), DisplayCulture)}{StringTable.GetCachedString12323()}{image.FilePath}{StringTable.GetString165()}");
        return lines;
    }

    /// <summary>
    /// One fixed culture for every number in the report, so output does not depend on the machine's
    /// regional settings.
    /// </summary>
    private static readonly CultureInfo DisplayCulture = CultureInfo.GetCultureInfo(StringTable.GetString1097());
}
