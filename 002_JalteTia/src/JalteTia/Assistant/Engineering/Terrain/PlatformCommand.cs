/*
 * Levels a closed area of a terrain surface into a platform at a chosen elevation, and can also
 * measure the resulting cut and fill. RunAsync picks a surface model and asks for an axis, then
 * closes the axis into a ring. It samples the mean ground elevation inside the ring and computes
 * the ring's area. When forms are available, Form shows these values and takes the elevation, both
 * slopes and the section flag from the user. One transaction then erases any platform with the
 * same id, builds the new one and can add a volume section tagged with that id before committing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AreaTracing;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;



public sealed class PlatformCommand : EditorCommand
{
    /// <summary>
    /// Culture used for every number formatted in the form intro and the result messages.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.GetCultureInfo(StringTable.kc());

    public override string Name => "TERPLATFORM";

    public override string LocalName => "TERAŞMAN";

    public override IReadOnlyList<string> Aliases =>
    [
        StringTable.boA(),
    ];

    public override string Description =>
        "Sınır çevrildiğinde yüksekliği O kotunda tesviye eder + düz palye ve şev ile kazı/dolgu çizer";

    /// <summary>
    /// Clamps both slopes to at least 0.05 in the live preview, so that a zero or negative entry
    /// never reaches the renderer. The fallbacks of 1 and 1.5 match the defaults in RunAsync.
    /// </summary>
    private static FormRequest Form(double mean, double area, ISurfaceModel surface,
        IReadOnlyList<(double X, double Y)> ring)
    {
        var elevation = System.Math.Round(mean, 2);
        return new()
        {
            Name = StringTable.boB(),
            Title = StringTable.bob(),
            HelpCommand = StringTable.bOz(),
            AcceptLabel = StringTable.bKM(),
            Width = 860,
            PictureWidth = 400,
            Picture = (values, place) => ProfileRenderer.RenderSurfaceSection(place, surface, ring,
                values.Number(StringTable.Eu(), elevation),
                System.Math.Max(values.Number(StringTable.bod(), 1), 0.05),
                System.Math.Max(values.Number(StringTable.bof(), 1.5), 0.05)),
            Intro = StringTable.boC() + area.ToString(StringTable.BEQ(), Inv) +
                    StringTable.boc(),
            Fields =
            [
                new FormField
                {
                    // Starts from the mean rounded to two decimals, and accepts values from -1000
                    // to 10000 in steps of 0.1.
                    Key = StringTable.Eu(), Label = StringTable.boD(),
                    Kind = FormFieldKind.Number, Value = FormField.Num(elevation), Unit = StringTable.GetString64(),
                    Minimum = -1000, Maximum = 10000, Step = .1, Decimals = 2
                },
                new FormField
                {
                    Key = StringTable.bod(), Label = StringTable.boE(),
                    Kind = FormFieldKind.Number, Value = StringTable.aLU(), Unit = StringTable.bjE(),
                    Minimum = 0.05, Maximum = 20, Step = .5, Decimals = 2,
                    Section = StringTable.boe(), Tip = StringTable.boF()
                },
                new FormField
                {
                    Key = StringTable.bof(), Label = StringTable.boG(),
                    Kind = FormFieldKind.Number, Value = StringTable.bog(), Unit = StringTable.bjE(),
                    Minimum = 0.05, Maximum = 20, Step = .5, Decimals = 2,
                    Section = StringTable.boe(), Tip = StringTable.boH()
                },
                new FormField
                {
                    Key = StringTable.boh(), Label = StringTable.boI(),
                    Kind = FormFieldKind.Check, Value = StringTable.aLU(), Section = StringTable.boi()
                },
            ],
        };
    }

    public override async Task RunAsync(EditorSession s)
    {
        TerrainSurfaces.EnsureReactor();
        var doc = s.Document;
        var surfaces = TerrainSurfaces.All(doc).ToList();
        // Prefers the surface whose insert is the main sheet's insert, and falls back to the first
        // surface. Either way, inserts carrying the app data that stores the platform id are
        // skipped.
        var surface = surfaces.FirstOrDefault(d => d.Insert.GetAppData(StringTable.bOR()) is null &&
                                                  d.Insert == TerrainSheet.Main(doc)?.Insert) ??
                      surfaces.FirstOrDefault(d => d.Insert.GetAppData(StringTable.bOR()) is null);
        if (surface is null ||
            TerrainSurfaces.Model(doc, surface.Insert).Model is not { } model)
        {
            s.WriteLine(StringTable.aRS());
            return;
        }

        var axis = await TerrainAxis.AskAsync(s, model);
        if (axis is null) return;
        // Reusing the existing axis's id makes a rerun replace that platform. Otherwise the id is
        // the first 12 characters of a new Guid.
        var quadId = axis.Existing?.GetAppData(StringTable.bOR()) ??
                     Guid.NewGuid().ToString(StringTable.vx())[..12];
        var alignment = axis.Existing is { } line
            ? TerrainProfiles.AlignmentOf(line).Points.ToList()
            : axis.Points.Select(d => (d.X, d.Y)).ToList();
        var ring = TerrainPlatform.Ring(alignment);
        // A ring needs at least three points to enclose an area.
        if (ring.Count < 3)
        {
            s.WriteLine(StringTable.cXW());
            return;
        }

        // A non-finite mean ends the command before any form or transaction.
        var mean = TerrainPlatform.MeanElevation(model, ring);
        if (!double.IsFinite(mean))
        {
            s.WriteLine(StringTable.CachedString16465());
            return;
        }

        // Shoelace sum, positive for counterclockwise rings, hence Math.Abs when it is passed to
        // the form. For the square (0,0),(10,0),(10,10),(0,10), the terms are 0, 50, 50 and 0,
        // giving 100.
        var area = 0.0;
        for (var i = 0; i < ring.Count; i++)
        {
            var (ax, ay) = ring[i];
            var (bx, by) = ring[(i + 1) % ring.Count];
            area += (ax * by - bx * ay) / 2;
        }

        // When the picked axis already carries a platform id, its stored Elevation becomes the
        // default instead of the sampled mean.
        var defaultMean = axis.Existing is { } made && made.GetAppData(StringTable.bOR()) is not null
            ? made.Elevation
            : mean;
        var elevation = System.Math.Round(defaultMean, 2);
        var padSlope = 1.0;
        var sideSlope = 1.5;
        var section = true;
        // Without forms, the defaults stand: the rounded elevation, slopes of 1 and 1.5, and a
        // section.
        if (TerrainForms.Available(s))
        {
            var values = await s.Ui.ShowFormAsync(Form(defaultMean, System.Math.Abs(area), model, ring));
            // A null result means the form was cancelled, so nothing is changed.
            if (values is null) return;
            elevation = values.Number(StringTable.Eu(), elevation);
            padSlope = values.Number(StringTable.bod(), 1);
            sideSlope = values.Number(StringTable.bof(), 1.5);
            section = values.Check(StringTable.boh());
        }

        VolumeReport? measured = null;
        TerrainPlatform.Result result;
        using (var tx = s.StartTransaction(StringTable.CachedString16466()))
        {
            // remade - the old platform goes
            var old = TerrainPlatform.Made(doc, quadId);
            // The old platform is erased before the extents are computed, so the new layout
            // ignores it.
            if (old.Count > 0) tx.Erase(old, doc.ModelSpace);

            var extents = doc.ComputeExtents(new GeometryContext(doc, s.TextMeasurer));
            // Span is the larger extent side, or 100 for an empty drawing. It sets the plan scale
            // that gives the text height.
            var span = extents.IsEmpty ? 100.0 : System.Math.Max(
                extents.Max.X - extents.Min.X, extents.Max.Y - extents.Min.Y);
            var text = TerrainProfiles.TextHeight(doc, new()
            {
                Kind = StringTable.bju(), Alignment = string.Empty, SheetScale = TerrainProfiles.PlanScale(doc, span)
            });
            result = TerrainPlatform.Build(s, tx, surface, model, ring, elevation, padSlope, sideSlope, quadId,
                text);

            if (section)
            {
                // Places the section to the right of the drawing by max(text*60, span*0.6). For
                // example, text 2.5 and span 200 give max(150, 120) = 150.
                var measurement = new TerrainViewDefinition
                {
                    Kind = StringTable.boh(), Alignment = string.Empty,
                    Surfaces = [surface.Name, result.SurfaceName], Method = StringTable.arb(),
                    Exaggeration = 1, CutFillMap = false,
                    OriginX = extents.IsEmpty ? 0 : extents.Max.X + System.Math.Max(text * 60, span * .6),
                    OriginY = extents.IsEmpty ? 0 : extents.Max.Y
                };
                // Compares the original surface with the platform surface. A null report skips the
                // section, but the platform is still committed.
                var report = await s.WorkAsync(StringTable.czt(), _ => TerrainVolumes.Compute(doc, measurement));
                measured = report;
                if (report is not null)
                {
                    var sectionResult = await TerrainProfiles.CreateAsync(s, tx, measurement,
                        StringTable.czu(), report);
                    // The section gets the same id as the platform it measures.
                    sectionResult.SetAppData(StringTable.bOR(), quadId);
                }
            }

            // Commit is reached only when no step above throws. Leaving the using block without it
            // ends the transaction uncommitted.
            tx.Commit();
        }

        // Reports the elevation, each slope with its cut or fill width, and the new surface name.
        s.WriteLine(StringTable.bOw() +
                    elevation.ToString(StringTable.BEQ(), Inv) + StringTable.CachedString16467() +
                    padSlope.ToString(StringTable.kB(), Inv) + StringTable.GetString11162() +
                    result.CutWidth.ToString(StringTable.bfI(), Inv) + StringTable.CachedString16468() +
                    sideSlope.ToString(StringTable.kB(), Inv) + StringTable.GetString11162() +
                    result.FillWidth.ToString(StringTable.bfI(), Inv) + StringTable.CachedString16469() +
                    result.SurfaceName + StringTable.bv());
        // Prints the volume summary except for the one item that the filter excludes.
        if (measured is not null)
            foreach (var (item, value) in TerrainVolumes.Summary(measured)
                         .Where(x => x.Item1 != StringTable.bOD()))
                s.WriteLine(StringTable.bMO() + item + StringTable.bf() + value);
        s.WriteLine(StringTable.CachedString16470());
    }
}
