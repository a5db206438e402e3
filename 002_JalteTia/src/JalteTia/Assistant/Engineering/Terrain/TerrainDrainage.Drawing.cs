using System.Globalization;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering.Terrain;

public static partial class TerrainDrainage
{
    /// <summary>App-data record of the drawn study's insert: the name of its surface.</summary>
    public const string StudyRecord = "UMB_DRENAGEM_ESTUDO";

    /// <summary>App-data record of a route's label: the route polyline's handle (hex).</summary>
    public const string LabelRecord = "UMB_DRENAGEM_ROTULO";

    public const string RouteLayer = "UMB-DRENAGEM";
    public const string StudyLayer = "UMB-DRENAGEM-ESTUDO";
    public const string TextLayer = "UMB-DRENAGEM-TEXTO";

    const string StudyBlockPrefix = "UMB_DRENAGEM_ESTUDO_";

    /// <summary>
    /// Draws the study of <paramref name="surface"/> as one block insert (replacing the one drawn
    /// before): each shown accumulation as a circle of its area in its class's colour (red where it
    /// is to be drained) with its id, class and volume. Returns the number of accumulations drawn.
    /// </summary>
    public static int DrawStudy(EditorSession s, Transaction tr, TerrainSurface surface, DrainageStudy study)
    {
        var d = s.Document;
        tr.Erase(d.ModelSpace.Entities.OfType<Insert>()
            .Where(i => string.Equals(i.GetAppData(StudyRecord), surface.Name, StringComparison.OrdinalIgnoreCase)).ToList(),
            d.ModelSpace);

        var layer = PointSurvey.EnsureLayer(d, tr, StudyLayer, 5);
        var block = new BlockDefinition(StudyBlockPrefix + Guid.NewGuid().ToString("N")[..12]);
        double height = Math.Max(study.Grid.Cell * 2, 0.5);
        var items = study.Shown.ToList();
        foreach (var item in items)
        {
            var color = item.Drain ? CadColor.FromIndex(1)
                : item.Class == AccumulationClass.Natural ? CadColor.FromRgb(NaturalRgb.Item1, NaturalRgb.Item2, NaturalRgb.Item3)
                : CadColor.FromIndex(2);
            var at = new Vector3d(item.X, item.Y, item.BottomZ);
            block.Entities.Add(new Circle(layer, at, Math.Max(Math.Sqrt(item.Area / Math.PI), study.Grid.Cell / 2)) { Color = color });
            block.Entities.Add(new MText(layer, $"#{item.Id} {DrainageStudy.ClassName(item.Class)} {TerrainWaterDrawing.Volume(item.Volume)} m³", at, height)
                { Attachment = MTextAttachment.MiddleCenter, Color = color });
        }
        foreach (Entity e in block.Entities) e.Handle = d.AllocateHandle();
        Subdivision2.ToolCatalog3.AddNamedItem(tr, d.Blocks, block);
        var insert = new Insert(layer, block, Vector3d.Zero);
        insert.SetAppData(StudyRecord, surface.Name);
        tr.Add(insert, d.ModelSpace);
        // Study blocks no insert uses any longer (the ones replaced above) are removed, undoably.
        var used = d.ModelSpace.Entities.OfType<Insert>().Select(i => i.Block).ToHashSet();
        foreach (var orphan in d.Blocks.Where(b => b.Name.StartsWith(StudyBlockPrefix, StringComparison.Ordinal) && !used.Contains(b)).ToList())
        {
            d.Blocks.Remove(orphan);
            tr.Record(() => d.Blocks.Add(orphan), () => d.Blocks.Remove(orphan), false);
        }
        return items.Count;
    }

    /// <summary>
    /// Draws the table of the routes of <paramref name="surface"/> with its top left corner at
    /// <paramref name="at"/>: one row per route with its label, length, least slope, greatest
    /// depth, excavation, drained volume and flow check.
    /// </summary>
    public static void DrawTable(EditorSession s, Transaction tr, string surface, Vector3d at)
    {
        var d = s.Document;
        var layer = PointSurvey.EnsureLayer(d, tr, TextLayer, 7);
        const double h = 1.0, row = 2.0;
        double[] widths = [12, 14, 12, 12, 16, 16, 14];
        var rows = new List<string[]> { new[] { "Route", "Length (m)", "Slope (%)", "Depth (m)", "Exc. (m³)", "Drained (m³)", "Flow" } };
        rows.AddRange(Routes(d, surface).Select(r => new[]
        {
            LabelOf(r.Data.Number), FormatNumber(r.Data.Length, 2), FormatNumber(r.Data.MinSlope * 100, 2),
            FormatNumber(r.Data.MaxDepth, 2), FormatNumber(r.Data.Excavation, 1), FormatNumber(r.Data.Drained, 1),
            FlowLabel(r.Data.Flow),
        }));
        double width = widths.Sum();
        for (int i = 0; i < rows.Count; i++)
        {
            double y = at.Y - i * row;
            tr.Add(new Line(layer, new Vector3d(at.X, y, 0), new Vector3d(at.X + width, y, 0)), d.ModelSpace);
            double x = at.X;
            for (int c = 0; c < widths.Length; c++)
            {
                tr.Add(new MText(layer, rows[i][c], new Vector3d(x + widths[c] / 2, y - row / 2, 0), h)
                    { Attachment = MTextAttachment.MiddleCenter }, d.ModelSpace);
                x += widths[c];
            }
        }
        double bottom = at.Y - rows.Count * row;
        tr.Add(new Line(layer, new Vector3d(at.X, bottom, 0), new Vector3d(at.X + width, bottom, 0)), d.ModelSpace);
        double cx = at.X;
        foreach (double w in widths.Prepend(0))
        {
            cx += w;
            tr.Add(new Line(layer, new Vector3d(cx, at.Y, 0), new Vector3d(cx, bottom, 0)), d.ModelSpace);
        }
    }

    /// <summary>The routes of <paramref name="surface"/> evaluated again, as a network, against <paramref name="model"/>.</summary>
    public static IReadOnlyList<DrainageNetworkRoute> Evaluate(Document d, string surface, ISurfaceModel model) =>
        DrainageNetworkEvaluator.Evaluate(model, [.. Routes(d, surface).Select(PlanOf)]);

    /// <summary>
    /// Writes (again) the label of a route polyline at the middle of its longest leg: its number,
    /// length, least slope and excavation as <paramref name="route"/> gives them now.
    /// </summary>
    public static void Annotate(EditorSession s, Transaction tr, Polyline line, DrainageRoute route)
    {
        var d = s.Document;
        string key = line.Handle.ToString("x", CultureInfo.InvariantCulture);
        tr.Erase(d.ModelSpace.Entities.OfType<MText>().Where(t => t.GetAppData(LabelRecord) == key).ToList(), d.ModelSpace);
        if (ReadRoute(line) is not { } data || line.SegmentCount == 0) return;
        int leg = Enumerable.Range(0, line.SegmentCount).MaxBy(i =>
            (line.Vertices[(i + 1) % line.Vertices.Count].Location - line.Vertices[i].Location).Length);
        var a = line.Vertices[leg].Location;
        var b = line.Vertices[(leg + 1) % line.Vertices.Count].Location;
        double angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
        // Turned half round where it would read upside down.
        if (Math.Cos(angle) < 0) angle += Math.PI;
        var label = new MText(PointSurvey.EnsureLayer(d, tr, TextLayer, 7),
            $"{LabelOf(data.Number)}  L={FormatNumber(route.Length, 1)} m  i={FormatNumber(route.MinBottomSlope * 100, 2)}%  exc={FormatNumber(route.Excavation, 1)} m³",
            new Vector3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0), 1.0)
            { Attachment = MTextAttachment.BottomCenter, Rotation = angle };
        label.SetAppData(LabelRecord, key);
        tr.Add(label, d.ModelSpace);
    }

    /// <summary>
    /// Adds the engineer's route <paramref name="done"/> as a 3D polyline along its bottom, with the
    /// next number of <paramref name="surface"/> and the data to rebuild it, and labels it.
    /// </summary>
    public static Polyline AddDrawnRoute(EditorSession s, Transaction tr, string surface, DrainageRoute done,
        AccumulationItem? culvert, DitchOptions ditch, double? start)
    {
        var data = RouteData(surface, NextNumber(s.Document, surface), done, ditch) with
        {
            Drawn = true,
            StartBottom = start ?? double.NaN,
            Flow = done.Climbs ? DrainageFlowStatus.Fail : done.WithinLimits ? DrainageFlowStatus.Ok : DrainageFlowStatus.Attention,
            FlowReason = done.Warnings.FirstOrDefault() ?? string.Empty,
            States = [.. done.Stretches.SelectMany(r => new[] { r.From, r.To, (double)(int)r.State })],
            Accumulation = culvert?.Id ?? 0,
            Culvert = culvert?.Id ?? 0,
            Area = culvert?.Area ?? 0,
            Volume = culvert?.Volume ?? 0,
        };
        return AddRoute(s, tr, done, data);
    }

    /// <summary>
    /// Lays the routes of a network the router built: first erases the routes it replaces (every
    /// generated route of the surface, or those draining the same accumulations), then adds each
    /// as a labelled 3D polyline numbered after the routes that stay.
    /// </summary>
    public static List<Polyline> AddNetwork(EditorSession s, Transaction tr, string surface, DrainageStudy study,
        DrainageNetworkResult done, DitchOptions ditch, NetworkReplace replace)
    {
        var d = s.Document;
        int PondOf(DrainagePlanRoute p) => study.ItemAt(p.Points[0].X, p.Points[0].Y);
        var ponds = done.Routes.Select(r => PondOf(r.Plan)).Where(id => id > 0).ToHashSet();
        var gone = Routes(d, surface).Where(r => replace == NetworkReplace.Generated
            ? !r.Data.Drawn : r.Data.Accumulation > 0 && ponds.Contains(r.Data.Accumulation)).ToList();
        foreach (var r in gone)
        {
            string key = r.Polyline.Handle.ToString("x", CultureInfo.InvariantCulture);
            tr.Erase(d.ModelSpace.Entities.OfType<MText>().Where(t => t.GetAppData(LabelRecord) == key).ToList(), d.ModelSpace);
        }
        tr.Erase(gone.Select(r => (Entity)r.Polyline).ToList(), d.ModelSpace);

        int first = NextNumber(d, surface) - 1;
        var drained = study.All.Where(g => g.Drain).Select(g => g.Id).ToHashSet();
        var lines = new List<Polyline>();
        foreach (var r in done.Routes)
        {
            int pond = PondOf(r.Plan);
            var item = pond > 0 ? study.Find(pond) : null;
            // The pond the far end falls in, when it is another one that is drained.
            int end = study.ItemAt(r.Plan.Points[^1].X, r.Plan.Points[^1].Y);
            var data = RouteData(surface, first + r.Number, r.Route, ditch) with
            {
                X = r.Plan.Points[0].X,
                Y = r.Plan.Points[0].Y,
                StartBottom = r.Plan.StartBottom,
                Plan = [.. r.Plan.Points.SelectMany(p => new[] { p.X, p.Y })],
                Joins = r.Joins == 0 ? 0 : first + r.Joins,
                Destination = r.Plan.Destination,
                Flow = r.Flow,
                FlowReason = r.FlowReason,
                States = [.. r.StateRuns().SelectMany(t => new[] { t.From, t.To, (double)(int)t.State })],
                Accumulation = pond,
                Culvert = pond,
                Area = item?.Area ?? 0,
                Volume = item?.Volume ?? 0,
                Diverts = end > 0 && end != pond && drained.Contains(end),
            };
            lines.Add(AddRoute(s, tr, r.Route, data));
        }
        return lines;
    }

    /// <summary>The next free route number of <paramref name="surface"/>.</summary>
    static int NextNumber(Document d, string surface) =>
        Routes(d, surface).Select(r => r.Data.Number).DefaultIfEmpty(0).Max() + 1;

    /// <summary>The record of a route with the figures measured on it.</summary>
    static DrainageRouteData RouteData(string surface, int number, DrainageRoute route, DitchOptions ditch) => new()
    {
        Surface = surface,
        Number = number,
        Ditch = ditch,
        Length = route.Length,
        MinSlope = route.MinBottomSlope,
        MaxDepth = route.MaxDepth,
        Excavation = route.Excavation,
        Drained = route.DrainedVolume,
        Destination = route.Destination,
        Plan = [.. route.Points.SelectMany(p => new[] { p.X, p.Y })],
    };

    /// <summary>Adds the route's 3D polyline (plan points at the ditch bottom) with its record, and labels it.</summary>
    static Polyline AddRoute(EditorSession s, Transaction tr, DrainageRoute route, DrainageRouteData data)
    {
        var line = new Polyline(PointSurvey.EnsureLayer(s.Document, tr, RouteLayer, 4), PolylineKind.Polyline3D);
        for (int i = 0; i < route.Points.Count; i++)
            line.Vertices.Add(new PolylineVertex(new Vector3d(route.Points[i].X, route.Points[i].Y, route.Bottoms[i])));
        line.SetAppData(RouteRecord, data.ToJson());
        tr.Add(line, s.Document.ModelSpace);
        Annotate(s, tr, line, route);
        return line;
    }
}
