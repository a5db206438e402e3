using System.Globalization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// DRAINAGE ROUTE — ditch and culvert routes for a terrain surface. A route is drawn along a
/// line the engineer picks, or planned by the automatic router across the surface's
/// accumulations; PROFILE shows a route's cross-section against the ground and the terrain
/// after drainage.
/// </summary>
public sealed class DrainageRouteCommand : EditorCommand
{
    /// <summary>The command's title, in its prompt, its work and its undo.</summary>
    const string Title = "Drainage route";

    public override string Name => nameof(DrainageRoute);
    public override string LocalName => Title;
    public override IReadOnlyList<string> Aliases =>
        new[] { nameof(DrainageRoute).ToUpperInvariant(), nameof(DrainageRoute), nameof(DrainageRoute).ToLowerInvariant() };
    public override string Description => "Drainage ditch and outlet routes for a surface";

    public override async Task RunAsync(EditorSession s)
    {
        var surface = await DrainagePick.SurfaceAsync(s);
        if (surface == null) return;
        var studied = await DrainagePick.StudyAsync(s, surface);
        if (studied is not { } k) return;
        var (model, study) = k;

        if (TerrainForms.Available(s))
        {
            await DrainageForms.RouteAsync(s, surface, model!, study!);
            return;
        }
        var settings = TerrainDrainage.Settings(s.Document, surface.Name);
        // Only accumulations marked Drain are listed as culverts; the count decides whether
        // routing can go further.
        var culverts = study!.All.Where(g => g.Drain).ToList();
        s.WriteLine(culverts.Count == 0
            ? "No culverts have been found beneath a depression yet — a surface with none cannot be drained."
            : $"Culverts: {string.Join(", ", culverts.Select(g => $"{g.Id}  {TerrainWaterDrawing.Volume(g.Volume)} m³"))}.");
        var choice = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = Title,
            Keywords = KeywordList.Parse("D/S/N/Pick/Fg/Settings/Profile/Exit", "Draw/Single/Network/Pick/Surface/Settings/Profile/Exit"),
            Default = "Exit"
        });

        if (choice.IsKeyword("Profile"))
        {
            await ProfileAsync(s, surface);
            return;
        }
        // Drawing is the engineer's own line, so there is nothing to study: it needs none.
        if (choice.IsKeyword("Draw"))
        {
            await DrawnAsync(s, surface, model!, settings);
            return;
        }
        // Cancel is checked only after the keywords that end the command themselves.
        if (choice.IsCancel || !choice.IsKeyword("Network")) return;

        // Only Network goes to the network router, which has nothing to route without
        // culverts.
        if (culverts.Count == 0)
        {
            s.WriteLine("There are no culverts to route to here.");
            return;
        }

        // Null ids and target mean every culvert with automatic targets; generated routes are the
        // ones replaced.
        await NetworkAsync(s, surface, model!, study, settings.Ditch, settings.BlockedLayers,
            null, null, TerrainDrainage.NetworkReplace.Generated);
    }

    /// <summary>
    /// Routes a ditch along a line the engineer picks: its points are handed to
    /// <see cref="AddDrawnAsync"/> with the ditch chosen for it.
    /// </summary>
    public static async Task DrawnAsync(EditorSession s, TerrainSurface surface, JalteTia.Core.Terrain.ISurfaceModel model,
        TerrainDrainageSettings settings)
    {
        // A line needs at least two vertices, and one already carrying route data is refused so
        // the same line never becomes two routes.
        var f = JalteTia.Editor.Input.PickFilters.Of<Polyline>("a line to route along",
            p => p.Vertices.Count >= 2 && TerrainDrainage.ReadRoute(p) == null,
            null, "That line is already a drainage route");
        var got = await ObjectSelector.PickOneAsync(s, f, "Select the line of the ditch", false);
        // A cancelled pick, or an object that is not a Polyline, ends the command with nothing
        // added.
        if (got?.Item1 is not Polyline line) return;

        var ditch = await DrainagePick.DitchAsync(s, settings.Ditch);
        if (ditch == null) return;

        // A 3D line keeps its own vertices with their elevations; a 2D line is flattened at 0.05
        // so arcs become short chords, falling back to the bare vertices when it yields no path.
        var path = line.Is3D
            ? line.GetVerticesWcs().ToList()
            : line.BuildLocalPath()?.Flatten(0.05) ?? line.GetVerticesWcs().ToList();
        // Only plan positions go to the router; elevations come from the surface model.
        var points = path.Select(v => (v.X, v.Y)).ToList();
        await AddDrawnAsync(s, surface, model, points, ditch, null);
    }

    /// <summary>
    /// An engineer's ditch or culvert through the given points, evaluated against the surface
    /// model. When <paramref name="study"/> is given and the first point lies over one of its
    /// accumulations, the ditch starts at that accumulation's bottom less the ditch depth and
    /// the volume it drains is recorded on the route.
    /// </summary>
    public static async Task<Polyline?> AddDrawnAsync(EditorSession s, TerrainSurface surface, JalteTia.Core.Terrain.ISurfaceModel model,
        IReadOnlyList<(double X, double Y)> points, DitchOptions ditch, DrainageStudy? study = null)
    {
        double? start = null;
        JalteTia.Core.Terrain.AccumulationItem? culvert = null;
        if (study is not null)
        {
            // Only the first point is looked up: a route starts at the accumulation it drains. An
            // id of zero or less means the point lies over none.
            var outlet = study.ItemAt(points[0].X, points[0].Y);
            if (outlet > 0)
            {
                culvert = study.Find(outlet)!;
                // The ditch floor starts one minimum depth below the accumulation bottom, so with
                // a bottom at 412.0 and a depth of 0.8 the route begins at 411.2.
                start = culvert.BottomZ - ditch.MinDepth;
            }
        }
        var done = await s.WorkAsync(Title, w =>
            JalteTia.Core.Terrain.DrainageRouter.Evaluate(model, points, ditch, start), true);
        // Fewer than two evaluated points is no route at all; the warnings are the only output
        // then and nothing is written to the drawing.
        if (done.Points.Count < 2)
        {
            foreach (var w in done.Warnings) s.WriteLine(w);
            return null;
        }

        // The drained volume is measured from the first evaluated bottom, which may differ from
        // the requested start, so it is worked out only after evaluation.
        if (culvert is not null)
            done = done with
            {
                DrainedVolume = JalteTia.Core.Terrain.DrainageRouter.DrainedVolume(study!, culvert, done.Bottoms[0]),
                AccumulationId = culvert.Id
            };

        using var tr = s.StartTransaction(Title);
        var line = TerrainDrainage.AddDrawnRoute(s, tr, surface.Name, done, culvert, ditch, start);
        tr.Commit();

        // The line was just written with route data inside the committed transaction, so reading
        // it back is expected to succeed.
        var route = TerrainDrainage.ReadRoute(line)!;
        s.WriteLine($"RD-{route.Number} — {(done.FlowsOnGround ? "flows under gravity" : "sits above the ground")}.");
        foreach (var line2 in DrainagePick.Describe(done)) s.WriteLine(line2);
        s.WriteLine("Checked by " + FlowText(route.Flow)
            + (route.Flow == DrainageFlowStatus.Ok ? "." : "  " + route.FlowReason));
        s.WriteLine("Select it and run DRAINAGE ROUTE ▸ PROFILE to see the ground it follows.");
        return line;
    }

    /// <summary>Plans ditches and culverts by the automatic router and lays them on the surface.</summary>
    public static async Task<List<Polyline>> NetworkAsync(EditorSession s, TerrainSurface surface, JalteTia.Core.Terrain.ISurfaceModel model,
        DrainageStudy study, DitchOptions ditch, IReadOnlyList<string> blockedLayers,
        IReadOnlyList<int>? onlyIds, DrainageTarget? target,
        TerrainDrainage.NetworkReplace replace)
    {
        // Blocked layers are resolved into geometry before the background work starts, so the
        // router does not read the document.
        var blocked = TerrainDrainage.Blocked(s.Document, blockedLayers);
        var done = await s.WorkAsync(Title, w =>
            JalteTia.Core.Terrain.DrainageNetworkBuilder.Build(study, ditch, model,
                blocked: blocked, onlyIds: onlyIds, token: w.Token, target: target), true);

        foreach (var w in done.Warnings) s.WriteLine(w);
        // An empty result leaves the drawing untouched: no transaction is opened.
        if (done.Routes.Count == 0) return new List<Polyline>();

        List<Polyline> lines;
        // The transaction is closed before reporting, so the report reads the routes as committed.
        using (var tr = s.StartTransaction("Drainage route"))
        {
            lines = TerrainDrainage.AddNetwork(s, tr, surface.Name, study, done, ditch, replace);
            tr.Commit();
        }

        foreach (var line in Report(surface.Name, lines)) s.WriteLine(line);
        s.WriteLine($"FGDRAIN{TerrainDrainage.AfterName(surface.Name)} is written: terrain after drainage.");
        return lines;
    }

    /// <summary>The words written about a result: surface, area, volume, and how they were checked.</summary>
    public static IEnumerable<string> Report(string surface, IReadOnlyList<Polyline> routes)
    {
        // Routes that join no other come first, then the rest by rising excavation; lines without
        // route data are dropped.
        var data = routes.Select(TerrainDrainage.ReadRoute).Where(d => d is not null)
            .Select(d => d!)
            .OrderByDescending(d => d.Joins == 0)
            .ThenBy(d => d.Excavation)
            .ToList();
        foreach (var r in data)
            yield return $"{surface} {TerrainDrainage.LabelOf(r.Number),-6} a={r.Area,9:0.0} m² " +
                         $"v={r.Volume:0.00} m³  exc={r.Excavation:0.0} m³  {FlowText(r.Flow)}" +
                         (r.Joins == 0 ? "" : $"  joins #{r.Joins}") +
                         (r.Diverts ? "  diverts a drained close" : "") +
                         (r.Culvert == 0 ? "" : $"  culvert #{r.Culvert}");
    }

    /// <summary>
    /// Any status other than Ok or Fail (backflow) reads as stopping on the way.
    /// </summary>
    public static string FlowText(DrainageFlowStatus flow) => flow switch
    {
        DrainageFlowStatus.Ok => "flows",
        DrainageFlowStatus.Fail => "BACKFLOWS — re-run with a deeper ditch",
        _ => "stops on the way",
    };

    /// <summary>
    /// The target the user chose: lost drainage, the main outlet, an accumulation larger than
    /// <paramref name="sticky"/> chosen by id, a point, or automatic.
    /// </summary>
    private static async Task<DrainageTarget?> TargetAsync(EditorSession s, DrainageStudy study,
        JalteTia.Core.Terrain.AccumulationItem sticky)
    {
        var choice = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = "Drain to",
            Keywords = KeywordList.Parse("AUto/Go/Lost/Outlet/Volume/Spot/Exit", "AUto/Go/Lost/Outlet/Volume/Spot/Exit"),
            Default = "AUto",
            AllowNone = true
        });
        if (choice.IsCancel) return null;

        if (choice.IsKeyword("Lost")) return new DrainageTarget { Kind = DrainageTargetKind.Ground };
        if (choice.IsKeyword("Outlet")) return new DrainageTarget { Kind = DrainageTargetKind.Border };
        if (choice.IsKeyword("Volume"))
        {
            // Only larger, non-noise accumulations other than the current one are offered, and at
            // most twenty are listed.
            var all = study.All.Where(g => g.Id != sticky.Id && g.Volume > sticky.Volume
                                                             && g.Class != AccumulationClass.Negligible)
                .Select(g => g.Id).ToList();
            s.WriteLine(all.Count == 0
                ? "No other accumulation to drain into."
                : $"Accumulations: {string.Join(", ", all.Take(20))}.");
            // The bounds follow the number of accumulations, and a maximum of at least one keeps
            // the prompt valid when the study is empty.
            var id = await s.GetIntegerAsync(new IntegerPrompt
            {
                Message = "Accumulation #",
                Min = 1,
                Max = Math.Max(1, study.All.Count),
                AllowNone = true
            });
            // An empty answer that is not a cancel gives a target with id zero.
            return id.IsCancel ? null : new DrainageTarget
            {
                Kind = DrainageTargetKind.Pond,
                AccumulationId = id.IsOk ? (int)id.Value : 0
            };
        }
        if (choice.IsKeyword("Spot"))
        {
            var p = await s.GetPointAsync(new PointPrompt { Message = "Drain to point" });
            return p.IsOk ? new DrainageTarget
            {
                Kind = DrainageTargetKind.Point,
                X = p.Point.X,
                Y = p.Point.Y
            } : null;
        }
        // Go, AUto, an empty answer and Exit all end here as the automatic target.
        return DrainageTarget.Auto;
    }

    /// <summary>The profile of a route already drawn.</summary>
    public static async Task ProfileAsync(EditorSession s, TerrainSurface surface)
    {
        var f = JalteTia.Editor.Input.PickFilters.Of<Polyline>("a route to",
            p => TerrainDrainage.ReadRoute(p) != null,
            p => $"RD-{TerrainDrainage.ReadRoute(p)?.Number}",
            "That line is not this surface's drainage");
        var got = await ObjectSelector.PickOneAsync(s, f, "Select a route", true);
        if (got?.Item1 is Polyline route) await ProfileOfAsync(s, surface, route);
    }

    /// <summary>The cross-section of a route at a picked point, against the ground and the terrain after drainage.</summary>
    public static async Task ProfileOfAsync(EditorSession s, TerrainSurface surface, Polyline route)
    {
        var at = await s.GetPointAsync(new PointPrompt
        {
            Message = "Across the route at"
        });
        if (!at.IsOk) return;

        using var tr = s.StartTransaction("Drainage profile");
        // The after-drainage surface must exist before the view names it as its second surface.
        TerrainDrainage.EnsureAfter(s, tr, surface);
        // The route handle is written in invariant lowercase hex so the alignment reference does
        // not depend on culture; the vertical scale is exaggerated tenfold so shallow ditch depths
        // show.
        TerrainProfiles.Create(s, tr, new TerrainViewDefinition { Kind = TerrainViewDefinition.SectionKind, Alignment = route.Handle.ToString("x", System.Globalization.CultureInfo.InvariantCulture), Surfaces = new[] { surface.Name, TerrainDrainage.AfterName(surface.Name) }, OriginX = at.Point.X, OriginY = at.Point.Y, Exaggeration = 10 });
        tr.Commit();
        s.WriteLine($"The profile at the point, the ground it sits in and its drainage — {surface.Name} the ground, " +
                    TerrainDrainage.AfterName(surface.Name) + " after the ditch.");
    }
}
