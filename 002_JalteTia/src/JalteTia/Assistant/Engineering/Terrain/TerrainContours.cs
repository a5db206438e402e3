/*
 * Turns a triangulated terrain surface into contour lines and writes them as polylines into a
 * block, with major and minor contours on two separate layers. Interval takes the spacing from the
 * style or derives it from the view extent and project scale. Generate caches the lines for each
 * model and reuses them until interval, major frequency or smoothing changes. MinorMinScale
 * samples triangles to estimate mean slope and turns it into a scale threshold. Layers go straight
 * into the document with an undo record, or, inside BeginLayerScope, collect in PendingLayers
 * until CommitLayers runs.
 */
using System.Runtime.CompilerServices;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Core.Work;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering.Terrain;

public static class TerrainContours
{
    public const string MajorLayer = "UMB-CURVA-MESTRA", MinorLayer = "UMB-CURVA-INTERMEDIARIA",
        ViewScaleRecord = "UMB_VISTA_ESCALA";
    /// <summary>Papel-alvo para o intervalo de equidistância (m).</summary>
    public const double SheetMeters = 0.8;

    /// <summary>
    /// Keyed by model identity without keeping the model alive; an entry goes away when its model
    /// is collected.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ISurfaceModel, ContourCacheEntry> ContourCache = new();

    private sealed record ContourCacheEntry(double Interval, int MajorEvery, bool Smooth, List<ContourLine> Lines);

    public static double Interval(EditorSession s, TerrainDefinition def, ISurfaceModel model)
    {
        if (def.Style.Interval > 0) return def.Style.Interval;  // intervalo fixo
        var k = model.Statistics;
        // o maior dos dois eixos da vista
        var t = Math.Max(k.MaxX - k.MinX, k.MaxY - k.MinY) * PaperUnits.MetersPerUnit(s.Document);
        // A non-finite extent gives 0, so only the project scale drives the suggestion. Example: a
        // 400 m extent gives 400 / 0.8 = 500, and the larger of 500 and the current scale is used.
        var sv = double.IsFinite(t) ? t / SheetMeters : 0;
        return ContourIntervals.Suggest(Math.Max(ProjectScale.Current(s.Document), sv), k.MaxZ - k.MinZ);
    }

    public static List<ContourLine> Generate(EditorSession s, TerrainDefinition def, ISurfaceModel model)
    {
        // Non-mesh models yield an empty list, and Fill then creates no layers.
        if (model is not ITriangleMesh mesh) return new();
        var opt = new ContourGenerator.Options
        {
            Interval = Interval(s, def, model),
            MajorEvery = Math.Max(1, def.Style.MajorEvery),
            Smooth = def.Style.Smooth,
        };
        // reaproveita as curvas do modelo enquanto intervalo, mestra e suavização não mudam
        if (ContourCache.TryGetValue(model, out var hit) && hit.Interval == opt.Interval && hit.MajorEvery == opt.MajorEvery && hit.Smooth == opt.Smooth) return hit.Lines;
        var lines = ContourGenerator.Generate(mesh, opt, LongWork.Token);
        // The stored list is the same instance returned to callers, so changing it changes the
        // cached curves.
        ContourCache.AddOrUpdate(model, new ContourCacheEntry(opt.Interval, opt.MajorEvery, opt.Smooth, lines));
        return lines;
    }

    public static List<ContourLine> Fill(EditorSession s, Transaction tr, BlockDefinition block, TerrainDefinition def, ISurfaceModel model)
    {
        var doc = s.Document;
        var lines = Generate(s, def, model);
        if (lines.Count == 0) return lines;
        var major = GetOrCreateLayer(doc, tr, MajorLayer, 32, weight: 35);
        var minor = GetOrCreateLayer(doc, tr, MinorLayer, 42, weight: 13);
        foreach (var l in lines)
        {
            var p = new Polyline(l.Major ? major : minor) { IsClosed = l.Closed, Elevation = l.Level };
            // Vertices sit at z 0; the contour height is carried by Elevation.
            foreach (var (x, y) in l.Points) p.Vertices.Add(new(new(x, y, 0)));
            block.Entities.Add(p);
        }
        return lines;
    }

    public static double MinorMinScale(EditorSession s, TerrainDefinition def, ISurfaceModel model)
    {
        if (def.Style.HideMinorBelowMm <= 0 || model is not ITriangleMesh) return 0;
        double area = 0, total = 0;
        // Integer division samples about 200,000 triangles at most: 1,000,000 triangles give
        // stride 5, and anything under 400,000 gives stride 1.
        var stride = Math.Max(1L, model.TriangleCount / 200_000);
        long i = 0;
        model.ForEachTriangle((a, b, c) =>
        {
            if (i++ % stride != 0) return;
            var ax = b.X - a.X; var ay = b.Y - a.Y; var az = b.Z - a.Z; var bx = c.X - a.X; var by = c.Y - a.Y; var bz = c.Z - a.Z;
            // det is twice the signed area of the triangle projected onto XY; near-vertical
            // triangles are skipped.
            var det = ax * by - ay * bx;
            if (Math.Abs(det) < 1e-12) return;
            // nx and ny are the plane's gradient dz/dx and dz/dy, so their length is the
            // triangle's slope.
            var nx = -(ay * bz - az * by) / det; var ny = -(az * bx - ax * bz) / det;
            var coslat = Math.Abs(det) / 2;
            // Weighting by projected area makes slope an area-weighted mean gradient.
            area += Math.Sqrt(nx * nx + ny * ny) * coslat; total += coslat;
        });
        var slope = total > 0 ? area / total : 0;
        if (slope < 1e-6) return 0;
        // Example: a 1 m interval on slope 0.1 puts minor contours 10 m apart.
        var d = Interval(s, def, model) / slope; // m entre duas intermediárias
        // Converts millimetres to pixels at 96 per inch; 1 mm gives about 3.78, and divided by 10
        // m that is about 0.378.
        var mm = def.Style.HideMinorBelowMm * 96.0 / 25.4;
        return Math.Round(mm / d, 9);
    }

    /// <summary>
    /// AsyncLocal lets the scope follow async calls without leaking into unrelated flows.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<PendingLayers?> Single = new();

    internal static IDisposable BeginLayerScope(PendingLayers a)
    { var old = Single.Value; Single.Value = a; return new LayerScopeRestorer(old); }

    /// <summary>
    /// Disposing restores the previous scope, so scopes can nest.
    /// </summary>
    private sealed class LayerScopeRestorer(PendingLayers? old) : IDisposable { public void Dispose() => Single.Value = old; }

    internal sealed class PendingLayers
    {
        public Dictionary<string, Layer> New { get; } = new(StringComparer.OrdinalIgnoreCase);

        public void CommitLayers(Document doc, Transaction tr)
        {
            foreach (var l in New.Values)
                if (doc.Layers[l.Name] == null) { doc.Layers.Add(l); tr.Record(() => doc.Layers.Remove(l), () => doc.Layers.Add(l)); }
        }
    }

    internal static Layer GetOrCreateLayer(Document doc, Transaction tr, string name, int color, short weight = -3)
    {
        if (doc.Layers[name] != null) return doc.Layers[name]!;
        var acc = Single.Value;
        // The lock guards the shared dictionary; because the lookup ignores case, differently
        // cased names reuse the first layer.
        if (acc != null) lock (acc) return acc.New.TryGetValue(name, out var p) ? p : acc.New[name] = Lay(name, color, weight);
        var l = Lay(name, color, weight);
        doc.Layers.Add(l);
        tr.Record(() => doc.Layers.Remove(l), () => doc.Layers.Add(l));
        return l;
    }

    private static Layer Lay(string name, int color, short weight)
    {
        var l = new Layer(name) { Color = CadColor.FromIndex(color) };
        // -3 leaves the layer's default line weight.
        if (weight != -3) l.LineWeight = new(weight);
        return l;
    }
}
