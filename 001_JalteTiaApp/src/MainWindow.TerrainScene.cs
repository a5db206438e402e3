/*
 * Builds the layer list for the 3D terrain scene from a drawing document, and defines the Home and
 * Farm ribbon tab layouts and two window properties. BuildGroupScenes first reads the site
 * perimeter; if it is usable, it adds layers for the outline, the vertices, the side names and an
 * area and length summary. It then walks the model-space entities and groups lines, polylines and
 * marked points by layer name. Only entities that touch the perimeter are kept, and each layer has
 * a coordinate cap. The ribbon builders nest Item and Split calls into Panel calls inside a
 * RibbonTabDef.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Terrain;
using JalteTia.Editor.Spelling;

using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;

namespace JalteTia.App
{
    public partial class MainWindow : Window, ICadHost
    {
        /// <summary>Scene layers: the site perimeter plus one group per visible drawing layer.</summary>
        internal static IReadOnlyList<SceneLayer> BuildGroupScenes(Document doc, ISurfaceModel surface)
        {
            // This culture formats every number built below: the area summary and the counts
            // passed to FormatCount.
            CultureInfo culture = CultureInfo.GetCultureInfo(AppStrings.cpk.bR());

            // Converts a CAD color with ToRgb(true), then builds a new RgbColor from only its R, G
            // and B components.
            static RgbColor Rgb(CadColor color)
            {
                RgbColor value = color.ToRgb(true);
                return new RgbColor(value.R, value.G, value.B);
            }

            SurfaceStatistics stats = surface.Statistics;

            // Perimeter layers are added first, in a fixed order. The grouped drawing layers
            // follow in sorted name order.
            var list = new List<SceneLayer>();

            // Stays null when no usable perimeter is read. It is then passed as is to OnFarm, and
            // it is compared against each entity so the perimeter polyline is not drawn twice.
            Polyline? boundary = null;
            GeoState geo = GeoPerimeter.Read(doc, null);
            // The perimeter needs at least three vertices, and at least one of them must have X
            // and Y that are both not NaN. A single valid vertex is enough; otherwise no perimeter
            // layers are added.
            if (geo is not null && geo.Vertices is not null && geo.Vertices.Count >= 3 && geo.Vertices.Any(static (v) => !double.IsNaN(v.Position.X) && !double.IsNaN(v.Position.Y)))
            {
                boundary = geo.Polyline;
                // Flattened 2D vertex coordinates. They are reused for the outline, the vertex
                // markers, the side-label midpoints and the summary label position.
                var geoPoints = geo.Vertices.Select(static v => (v.Position.X, v.Position.Y)).ToList();
                // The outline is one closed SceneLine through all the vertices, drawn in the fixed
                // color (1, 0.84, 0.25).
                list.Add(new SceneLayer(AppStrings.cpk.Bqf(), AppStrings.cpk.BqG(), true,
                    (1f, 0.84f, 0.25f), [new SceneLine(geoPoints, true)], [], [], true));

                // One label per vertex, placed on the vertex and showing its Name.
                var vertLabels = new List<SceneLabel>();
                vertLabels.AddRange(geo.Vertices.Select(static v => new SceneLabel(v.Position.X, v.Position.Y, v.Name, true)));
                list.Add(new SceneLayer(AppStrings.cpk.Bqg(), AppStrings.cpk.BqH(), true,
                    (1f, 1f, 1f), [], geoPoints, vertLabels, true));

                // Consecutive sides that share the same trimmed name collapse into a single label
                // for the whole run.
                var sideLabels = new List<SceneLabel>();
                // Clamped to the shorter of Sides and geoPoints, so the run indexes and the mid
                // and mid+1 lookups stay in range.
                int sideCount = Math.Min(geo.Sides.Count, geoPoints.Count);
                int run = 0;
                while (run < sideCount)
                {
                    string runName = geo.Sides[run].Name.Trim();
                    int end = run;
                    while (end + 1 < sideCount && geo.Sides[end + 1].Name.Trim() == runName) end++;
                    // Runs with a blank name get no label, but the loop still skips past them.
                    if (runName.Length > 0)
                    {
                        // The label sits at the midpoint of the run's middle side, the segment
                        // from vertex mid to vertex mid+1. For a run over sides 2 to 5, mid is 3,
                        // so the label goes between vertices 3 and 4. With four points and mid 3,
                        // the modulo wraps the second vertex to index 0.
                        int mid = (run + end) / 2;
                        var (ax, ay) = geoPoints[mid];
                        var (bx, by) = geoPoints[(mid + 1) % geoPoints.Count];
                        sideLabels.Add(new SceneLabel((ax + bx) / 2, (ay + by) / 2, runName, false));
                    }
                    run = end + 1;
                }
                // The side-name layer is added only when at least one run had a non-blank name.
                if (sideLabels.Count > 0)
                    list.Add(new SceneLayer(AppStrings.cpk.Bqh(), AppStrings.cpk.UU(), true,
                        (1f, 1f, 1f), [], [], sideLabels, true));

                // The area is divided by 10000 before formatting, and both values use up to two
                // decimals with grouping. An area of 123456 becomes 12.3456, which prints as 12.35
                // in this culture.
                string areaText = string.Create(culture, $"{AppStrings.cpk.aSt()}{geo.Area / 10000:##,0.##}{AppStrings.cpk.BqI()}{geo.Length:##,0.##}{AppStrings.cpk.RX()}");
                // The summary label is placed at the plain average of the vertex coordinates, not
                // at the centroid of the enclosed area.
                list.Add(new SceneLayer(AppStrings.cpk.Bqi(), AppStrings.cpk.BqJ(), true,
                    (1f, 1f, 1f), [], [],
                    [new SceneLabel(
                        geoPoints.Average(p => p.X),
                        geoPoints.Average(p => p.Y),
                        areaText, true)], true));

            }

            // Keys compare case-insensitively, so layer names that differ only in case share one
            // group. The sorted dictionary gives a stable output order. The stored Layer, used for
            // the group's color, comes from the first entity added.
            var grouped = new SortedDictionary<string, (List<SceneLine> Lines, List<(double X, double Y)> Points, Layer Layer)>(StringComparer.OrdinalIgnoreCase);
            // Running count of coordinates per layer name, checked against the per-layer cap
            // below.
            var pointTotals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Entity entity in doc.ModelSpace.Entities)
            {
                string name = entity.Layer.Name;
                // Skips the perimeter polyline itself, invisible entities and entities on frozen
                // layers.
                if (entity == boundary || entity.IsInvisible || entity.Layer.IsFrozen) continue;
                if (TerrainSurfaces.IsSurface(entity)) continue;
                // Layers whose names start with any of these four prefixes are excluded, ignoring
                // case.
                if (name.StartsWith(AppStrings.cpk.Bqj(), StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(AppStrings.cpk.BqK(), StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(AppStrings.cpk.Bqk(), StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(AppStrings.cpk.BqL(), StringComparison.OrdinalIgnoreCase)) continue;

                List<(double X, double Y)>? path = null;
                (double X, double Y)? point = null;
                bool closed = false;

                // Polylines with at least two vertices give a world-coordinate path and keep their
                // closed flag. Lines give a two-point path, Points give a point, and Inserts
                // carrying this application-data entry give their insertion point. Every other
                // entity leaves both values null and is dropped by the check below.
                switch (entity)
                {
                    case Polyline poly when poly.Vertices.Count >= 2:
                        path = poly.GetVerticesWcs().Select(v => (v.X, v.Y)).ToList();
                        closed = poly.IsClosed;
                        break;
                    case Line line:
                        path = [(line.Start.X, line.Start.Y), (line.End.X, line.End.Y)];
                        break;
                    case JalteTia.Core.Entities.Point pt:
                        point = (pt.Location.X, pt.Location.Y);
                        break;
                    case Insert ins when ins.GetAppData(AppStrings.cpk.Bql()) is not null:
                        point = (ins.InsertPoint.X, ins.InsertPoint.Y);
                        break;
                }

                // A path is kept if any one of its vertices passes OnFarm, so a line that only
                // partly crosses the perimeter is drawn in full.
                bool inBoundary = path is not null && path.Any(p => OnFarm(boundary, p.X, p.Y));
                if (!inBoundary && !(point is { } loc && OnFarm(boundary, loc.X, loc.Y))) continue;

                int counted = pointTotals.GetValueOrDefault(name);
                int added = path?.Count ?? 1;
                // Each layer name is capped at 20000 coordinates. An entity that would push past
                // the cap is skipped, but later smaller ones may still fit. With 19999 counted, a
                // two-point line (20001) is skipped, while a single point (20000) is added.
                if (counted + added > 20000) continue;
                pointTotals[name] = counted + added;

                // The group is created on the first entity that passes every filter, so each group
                // holds at least one line or point.
                if (!grouped.TryGetValue(name, out var g))
                    grouped[name] = g = (new List<SceneLine>(), new List<(double, double)>(), entity.Layer);
                if (path is not null)
                    g.Lines.Add(new SceneLine(path, closed));
                else
                    g.Points.Add(point!.Value);
            }

            // Runs in the case-insensitive sorted order of layer names.
            foreach (var (name, (lines, points, layer)) in grouped)
            {
                // The layer color is converted here and scaled from 0–255 into 0–1 floats for the
                // SceneLayer below.
                RgbColor color = Rgb(layer.Color);
                var parts = new List<string>(2);
                if (lines.Count > 0) parts.Add(FormatCount(lines.Count, AppStrings.cpk.Bqm(), AppStrings.cpk.FE(), culture));
                if (points.Count > 0) parts.Add(FormatCount(points.Count, AppStrings.cpk.BqM(), AppStrings.cpk.aq(), culture));
                // The caption gives the line count, the point count, or both joined by a separator
                // string, each formatted with the same culture.
                string label = parts.Count == 0 ? FormatCount(points.Count, AppStrings.cpk.BqM(), AppStrings.cpk.aq(), culture) : string.Join(AppStrings.cpk.Bj(), parts);

                // The layer id is a fixed prefix plus the layer name. Unlike the perimeter layers,
                // these pass false for both boolean flags.
                list.Add(new SceneLayer(AppStrings.cpk.BqN() + name, $"{AppStrings.cpk.Bqn()}{name}{AppStrings.cpk.fe()}{label}{AppStrings.cpk.lH()}",
                    false, (color.R / 255f, color.G / 255f, color.B / 255f), lines, points, [], false));
            }

            return list;
        }
        /// <summary>
        /// The Home tab has six panels, each built with Panel and then copied by a with expression
        /// to set KeepLabels. Its final argument is false, while the Farm tab passes true.
        /// </summary>
        RibbonTabDef BuildHomeTab() => new RibbonTabDef(AppStrings.cpk.BqO(), AppStrings.cpk.Bqo(),
            [
                Panel(AppStrings.cpk.Bep(), [
                    Split(AppStrings.cpk.BqP(), AppStrings.cpk.Bqp(), [
                        Item(AppStrings.cpk.BqQ(), AppStrings.cpk.Jd(), AppStrings.cpk.Bqq(), AppStrings.cpk.BqR()),
                        Item(AppStrings.cpk.Bqr(), AppStrings.cpk.BqS(), AppStrings.cpk.Bqs(), AppStrings.cpk.BqT()),
                        Item(AppStrings.cpk.BqQ(), AppStrings.cpk.Bqt(), AppStrings.cpk.BqU(), AppStrings.cpk.Bqu()),
                        Item(AppStrings.cpk.BqV(), AppStrings.cpk.aQT(), AppStrings.cpk.Bqv(), AppStrings.cpk.BqW()),
                        Item(AppStrings.cpk.Bqw(), AppStrings.cpk.BqX(), AppStrings.cpk.Bqx(), AppStrings.cpk.BqY())])],
                    [], null) with { KeepLabels = true },
                Panel(AppStrings.cpk.Bqy(), [
                        RibbonDrawingTool(),
                    ],
                    [
                        Item(AppStrings.cpk.BlL(), AppStrings.cpk.BqZ(), AppStrings.cpk.Bqz(), AppStrings.cpk.BRA()),
                        Item(AppStrings.cpk.Blo(), AppStrings.cpk.BlP(), AppStrings.cpk.BRa(), AppStrings.cpk.BRB())], null) with { KeepLabels = true },
                Panel(AppStrings.cpk.BRb(), [
                        Split(AppStrings.cpk.BRC(), AppStrings.cpk.LC(), [
                            Item(AppStrings.cpk.BRc(), AppStrings.cpk.BRD(), AppStrings.cpk.LC(), AppStrings.cpk.BRd()),
                            Item(AppStrings.cpk.BRc(), AppStrings.cpk.BRE(), AppStrings.cpk.BRe(), AppStrings.cpk.BRF()),
                            Item(AppStrings.cpk.BRf(), AppStrings.cpk.BRG(), AppStrings.cpk.BRg(), AppStrings.cpk.BRH())]),
                        Split(AppStrings.cpk.BRh(), AppStrings.cpk.BRI(), [
                            Item(AppStrings.cpk.BRi(), AppStrings.cpk.BRJ(), AppStrings.cpk.Ld(), AppStrings.cpk.BRj()),
                            Item(AppStrings.cpk.BRi(), AppStrings.cpk.BRK(), AppStrings.cpk.BRk(), AppStrings.cpk.BRL())])
                    ], [], null) with { KeepLabels = true },
                Panel(AppStrings.cpk.BRl(), [
                        Item(
                        AppStrings.cpk.BRM(), AppStrings.cpk.aQk(), AppStrings.cpk.LI(), AppStrings.cpk.BRm())],
                    [
                        RibbonDtmPoints(),
                        Split(AppStrings.cpk.BRN(), AppStrings.cpk.BRn(), [
                            Item(AppStrings.cpk.BRO(), AppStrings.cpk.BRo(), AppStrings.cpk.BRP(), AppStrings.cpk.BRp()),
                            Item(AppStrings.cpk.BRQ(), AppStrings.cpk.aQk(), AppStrings.cpk.BRq(), AppStrings.cpk.BRR()),
                            Item(AppStrings.cpk.BRr(), AppStrings.cpk.BRS(), AppStrings.cpk.LL(), AppStrings.cpk.BRs())])
                    ], null
                    ) with { KeepLabels = true},
                Panel(AppStrings.cpk.BRT(),[
                        Item(AppStrings.cpk.BRt(), AppStrings.cpk.BRU(), AppStrings.cpk.LO(), AppStrings.cpk.BRu())], [], null) with { KeepLabels = true },
                Panel(AppStrings.cpk.aMT(), [], [
                    Split(AppStrings.cpk.BRV(), AppStrings.cpk.YD(), [
                        Item(AppStrings.cpk.BRv(), AppStrings.cpk.aqF(), AppStrings.cpk.kE(), AppStrings.cpk.BRW()),
                        Item(AppStrings.cpk.BRw(), AppStrings.cpk.aqG(), AppStrings.cpk.kf(), AppStrings.cpk.BRX()),
                        Item(AppStrings.cpk.BRx(), AppStrings.cpk.BRY(), AppStrings.cpk.BRy(), AppStrings.cpk.BRZ()),
                        Item(AppStrings.cpk.BRx(), AppStrings.cpk.BRz(), AppStrings.cpk.BrA(), AppStrings.cpk.Bra()),
                        Item(AppStrings.cpk.BrB(), AppStrings.cpk.aQO(), AppStrings.cpk.Brb(), AppStrings.cpk.BrC()),
                        Item(AppStrings.cpk.Brc(), AppStrings.cpk.aqL(), AppStrings.cpk.kK(), AppStrings.cpk.BrD())]),
                    Split(AppStrings.cpk.Brd(), AppStrings.cpk.BrE(), [
                        Item(AppStrings.cpk.Bre(), AppStrings.cpk.apt(), AppStrings.cpk.ov(), AppStrings.cpk.BrF()),
                        Item(AppStrings.cpk.Brf(), AppStrings.cpk.BqF(), AppStrings.cpk.BrG(), AppStrings.cpk.Brg()),
                        Item(AppStrings.cpk.BrH(), AppStrings.cpk.Brh(), AppStrings.cpk.kr(), AppStrings.cpk.BrI()),
                        Item(AppStrings.cpk.Bri(), AppStrings.cpk.BrJ(), AppStrings.cpk.Brj(), AppStrings.cpk.BrK()),
                        Item(AppStrings.cpk.Bri(), AppStrings.cpk.Brk(), AppStrings.cpk.BrL(), AppStrings.cpk.Brl()),
                        Item(AppStrings.cpk.Bri(), AppStrings.cpk.BrM(), AppStrings.cpk.Brm(), AppStrings.cpk.BrN())]),
                    Split(AppStrings.cpk.Brn(), AppStrings.cpk.BrO(), [
                        Item(AppStrings.cpk.BlL(),AppStrings.cpk.Bll(),AppStrings.cpk.Bro(),AppStrings.cpk.BrP()),
                        Item(AppStrings.cpk.BlQ(),AppStrings.cpk.Blq(),AppStrings.cpk.Brp(),AppStrings.cpk.BrQ())])], null) with { KeepLabels= true}], false);
        /// <summary>
        /// A split button of six items, placed as the only first-list entry of the Home tab's
        /// second panel.
        /// </summary>
        static RibbonItem RibbonDrawingTool() => Split(AppStrings.cpk.Brq(), AppStrings.cpk.kl(), [
            Item(AppStrings.cpk.BrR(), AppStrings.cpk.Brr(), AppStrings.cpk.BrS(), AppStrings.cpk.Brs()),
            Item(AppStrings.cpk.BrR(), AppStrings.cpk.BrT(), AppStrings.cpk.Brt(), AppStrings.cpk.BrU()),
                Item(AppStrings.cpk.BrR(), AppStrings.cpk.Bru(), AppStrings.cpk.BrV(), AppStrings.cpk.Brv()),
                    Item(AppStrings.cpk.BrR(), AppStrings.cpk.BrW(), AppStrings.cpk.Brw(), AppStrings.cpk.BrX()),
                    Item(AppStrings.cpk.BrR(), AppStrings.cpk.Brx(), AppStrings.cpk.BrY(), AppStrings.cpk.Bry()),
                    Item(AppStrings.cpk.BrZ(), AppStrings.cpk.aQC(), AppStrings.cpk.Brz(), AppStrings.cpk.BSA())]);
        /// <summary>
        /// A split button of three items, placed first in the second item list of the Home tab's
        /// fourth panel.
        /// </summary>
        static RibbonItem RibbonDtmPoints() => Split(AppStrings.cpk.BSa(), AppStrings.cpk.BSB(), [
                Item(AppStrings.cpk.BSb(), AppStrings.cpk.BSC(), AppStrings.cpk.BSc(), AppStrings.cpk.BSD()),
                Item(AppStrings.cpk.BlQ(), AppStrings.cpk.BSd(), AppStrings.cpk.BSE(), AppStrings.cpk.BSe()),
                Item(AppStrings.cpk.BSF(), AppStrings.cpk.BSf(), AppStrings.cpk.BSG(), AppStrings.cpk.BSg())]);
        /// <summary>
        /// The Farm tab has five panels, none of which set KeepLabels, and its final argument is
        /// true.
        /// </summary>
        RibbonTabDef BuildFarmTab() => new RibbonTabDef(AppStrings.cpk.apw(), AppStrings.cpk.BSH(),
            [
                Panel(AppStrings.cpk.BKE(), [
                        Item(AppStrings.cpk.Bre(), AppStrings.cpk.apt(), AppStrings.cpk.Kt(), AppStrings.cpk.BSh())],
                    [
                    Item(AppStrings.cpk.BSI(), AppStrings.cpk.aQD(), AppStrings.cpk.aqW(), AppStrings.cpk.BSi()),
                    Item(AppStrings.cpk.BSJ(), AppStrings.cpk.apV(), AppStrings.cpk.apu(), AppStrings.cpk.BSj()),
                    Item(AppStrings.cpk.BSK(), AppStrings.cpk.aQE(), AppStrings.cpk.BSk(), AppStrings.cpk.BSL())], null),
                Panel(AppStrings.cpk.BkH(), [],
                    [
                    Item(AppStrings.cpk.BSl(), AppStrings.cpk.BSM(), AppStrings.cpk.BSm(), AppStrings.cpk.BSN()),
                    Item(AppStrings.cpk.BSn(), AppStrings.cpk.BSO(), AppStrings.cpk.BSo(), AppStrings.cpk.BSP()),
                    Item(AppStrings.cpk.BSp(), AppStrings.cpk.BSQ(), AppStrings.cpk.BSq(), AppStrings.cpk.BSR())], null),
                Panel(AppStrings.cpk.BSr(), [
                        Item(AppStrings.cpk.BSS(), AppStrings.cpk.BSs(), AppStrings.cpk.kB(), AppStrings.cpk.BST())],
                    [
                    Item(AppStrings.cpk.BSt(), AppStrings.cpk.BSU(), AppStrings.cpk.BSu(), AppStrings.cpk.BSV()),
                    Item(AppStrings.cpk.BSv(),  AppStrings.cpk.BSW(), AppStrings.cpk.kc(), AppStrings.cpk.BSw())], null),
                Panel(AppStrings.cpk.Bmc(), [
                        Item(AppStrings.cpk.BRM(), AppStrings.cpk.aQk(), AppStrings.cpk.LI(), AppStrings.cpk.BSX())],
                    [
                    Item(AppStrings.cpk.BSx(), AppStrings.cpk.BSY(), AppStrings.cpk.BSy(), AppStrings.cpk.BSZ())], null),
                Panel(AppStrings.cpk.Bbj(), [],
                    [
                    Item(AppStrings.cpk.aok(), AppStrings.cpk.apW(), AppStrings.cpk.aNJ(), AppStrings.cpk.BSz())], null),
            ], true);

        internal SpellService Spelling
        {
            // The SpellService is created on the first get, using CreateSpelling, and cached. If
            // the setter stores null, the next get creates a new service.
            get => _spelling ??= new SpellService(CreateSpelling);
            set => _spelling = value;
        }

        internal Func<Task<bool?>> TextDiscardQuestion
        {
            // Plain pass-through to the backing field. The delegate returns a task with a nullable
            // bool answer.
            get => _textDiscardQuestion;
            set => _textDiscardQuestion = value;
        }
    }
}
