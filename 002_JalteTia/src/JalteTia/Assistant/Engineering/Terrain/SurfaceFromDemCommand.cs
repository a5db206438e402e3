/*
 * Builds a terrain surface from a raster file and can set the drawing's geographic location from
 * that same file. The file path comes from a one-shot static value set by UseFile, or else from a
 * dialog or prompt. The surface name and an optional closed clip polyline come from one form or
 * from prompts one at a time. Those answers become a TerrainDefinition, which is created inside a
 * transaction. The transaction is committed only when a model was built, and only then is the
 * surface reported and the location seeded.
 */
using System.IO;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Geo.Raster;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// TSURFACE — builds a terrain surface from a picked DEM and seeds the
/// drawing's CRS from it.
/// </summary>
public sealed class SurfaceFromDemCommand : EditorCommand
{
    // One-shot path for automation, skipping the dialog. Consumed once.
    private static string? CannedFile;

    public override string Name => Strings.TSURFACE;
    public override string LocalName => Strings.tsurface;
    public override IReadOnlyList<string> Aliases => [Strings.TSF, Strings.MKTERRAIN];
    public override string Description => Strings.Create_a_surface_from_a_DEM_or_point_file;

    /// <summary>
    /// Arranges for the next TSURFACE to read <paramref name="path"/> instead
    /// of prompting.
    /// </summary>
    public static void UseFile(string path) =>
        Interlocked.Exchange(ref CannedFile, path);

    public override async Task RunAsync(EditorSession s)
    {
        TerrainSurfaces.EnsureReactor();
        // Exchange reads and clears the canned path in one step, so only one run gets it even if
        // two runs start at once; null falls through to asking the user.
        string? file = Interlocked.Exchange(ref CannedFile, null)
            ?? await TerrainFileInput.PathAsync(s, Strings.file_for_the_surface,
                Strings.DEM_points,
                [Strings.ASTERISK_PERIOD_tif, Strings.ASTERISK_PERIOD_dem]);
        if (file is null) return;

        Document doc = s.Document;
        // The default name is the file's base name, so "site.tif" gives "site", made unique
        // against the surfaces already in the document.
        string name = TerrainSurfaces.UniqueName(doc,
            Path.GetFileNameWithoutExtension(file));

        // The form asks everything at once; without it, one prompt at a time.
        FormValues? form = null;
        bool ask;
        if (TerrainForms.Available(s))
        {
            form = await s.Ui.ShowFormAsync(TerrainForms.Dem(
                doc, TerrainSurfaces.ResolvePath(doc, file), name));
            if (form is null) return;
            name = form.Text(Strings.TB_Name);
            ask = form.Check(Strings.ST_moreops);
        }
        else
        {
            PromptResult nr = await s.GetStringAsync(
                Strings.New_surface_name_0Enter_for_that + name + Strings.New_surface_name_suffix);
            if (nr.IsCancel) return;
            // A blank reply keeps the default name; either way the name goes through UniqueName
            // again.
            name = TerrainSurfaces.UniqueName(doc,
                string.IsNullOrWhiteSpace(nr.Text) ? name : nr.Text);

            PromptResult more2 = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = Strings.Add_datums_from_other_objects__Want_to_add,
                Keywords = KeywordList.Parse(Strings.yes_no, Strings.Yes_No),
                Default = Strings.no,
            });
            if (more2.IsCancel) return;
            ask = more2.IsKeyword(Strings.YEs);
        }

        // The picked closed polyline's vertices, as x/y pairs, clip the raster.
        List<double> clip = [];
        if (ask)
        {
            var sel = await ObjectSelector.PickOneAsync(s,
                PickFilters.Of<Polyline>(Strings.Pick_a_datum_polyline,
                    p => p.IsClosed, rejected: Strings.I_need_a_closed_polyline),
                Strings.Select_datum_polyline_0Enter_when_done);
            // A cancelled pick ends the command with nothing created, even though name and options
            // were already answered.
            if (sel?.Item1 is not Polyline pl) return;
            // Vertices are flattened as x then y, so a square (0,0),(10,0),(10,10),(0,10) becomes
            // [0,0,10,0,10,10,0,10]; without a pick the clip list stays empty.
            foreach (var v in pl.GetVerticesWcs()) { clip.Add(v.X); clip.Add(v.Y); }
        }

        // An unsaved drawing has no file path, so the raster path is then stored as given.
        var dir = string.IsNullOrEmpty(doc.FilePath) ? null
            : Path.GetDirectoryName(doc.FilePath);
        // A file under the drawing's folder is stored relative to it, for example drawing
        // C:\p\a.dwg with raster C:\p\dem\x.tif gives dem\x.tif; the prefix test ignores case.
        string rasterRef = dir is not null
            && file.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
            ? Path.GetRelativePath(dir, file) : file;
        // Read from the form when it was shown; else from the prompts.
        TerrainDefinition def = form is null
            ? new TerrainDefinition
            {
                Name = name,
                Kind = TerrainKind.Dem,
                Raster = new TerrainRasterSource { Path = rasterRef, Clip = clip },
                Style = new TerrainStyle { ShowBorder = true },
            }
            : TerrainForms.ReadDem(form, rasterRef, clip);

        Transaction tr = s.StartTransaction(Strings.tsurface);
        try
        {
            Insert host = await TerrainSurfaces.CreateAsync(s, tr, def, null, null,
                Strings.Created_by_tsurface);
            TerrainBuild build = TerrainSurfaces.Model(doc, host);
            foreach (string warning in build.Warnings) s.WriteLine(warning);
            // Warnings are printed before the abort, so the user sees why no model was built.
            if (build.Model is null) { tr.Abort(); return; }
            tr.Commit();
            TerrainPick.Report(s, new TerrainSurface(host,
                TerrainSurfaces.Read(host) ?? def), build.Model);
            // Seeding runs only after the commit, and it uses the file path as picked rather than
            // the stored relative path.
            ApplyGeoFromDem(s, file);
        }
        finally { tr.Dispose(); }
    }

    /// <summary>
    /// Seeds the drawing's CRS from the raster. Silent where the raster
    /// declares no CRS, or the drawing already carries one.
    /// </summary>
    internal static void ApplyGeoFromDem(EditorSession s, string path)
    {
        Document doc = s.Document;
        // A location the drawing already has is never overwritten.
        if (doc.Settings.Geo is not null) return;
        // IO, data-format and unsupported-format errors are swallowed, so a raster without usable
        // georeferencing cannot fail a surface that is already committed.
        try
        {
            var seeded = TerrainSurfaces.AutoSystem(OrthoImage.Read(
                TerrainSurfaces.ResolvePath(doc, path)));
            // The message is shown only when a system was found and SetGeoLocation reports
            // success.
            if (seeded is (var system, var location) && doc.SetGeoLocation(location,
                    Strings.seeded_from_a_DEM))
                s.WriteLine(Strings.Location_set_from_the_DEM_1
                    + system.Name + Strings._with_the_location_marked);
        } catch (Exception x) when (x is IOException or InvalidDataException
            or NotSupportedException) { }
    }
}
