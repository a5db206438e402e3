using System.Globalization;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Union;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Numbers of the water study (ponds, floods, drained volumes) as they are written in messages
/// and drawn labels; the unit (m², m³) is written by the caller.
/// </summary>
public static class TerrainWaterDrawing
{
    /// <summary>A volume in cubic meters, one decimal.</summary>
    public static string Volume(double m3) => m3.ToString("N1", CultureInfo.CurrentCulture);

    /// <summary>An area in square meters, one decimal.</summary>
    public static string Area(double m2) => m2.ToString("N1", CultureInfo.CurrentCulture);

    public const string PitLayer = "UMB-AGUA-POCAS";
    public const string PathLayer = "UMB-AGUA-ESCOAMENTO";
    public const string FloodLayer = "UMB-AGUA-ALAGAMENTO";

    /// <summary>What <see cref="Draw"/> placed: the pits marked, the flow paths and the flooded area (m²).</summary>
    public sealed record Drawn(int Depressions, int Paths, double FloodArea);

    /// <summary>The pits worth showing: those that hold water, the largest first, at most <paramref name="max"/>.</summary>
    public static IReadOnlyList<Depression> Significant(WaterAnalysis analysis, int max) =>
        analysis.Depressions.Where(d => d.Volume > 0).OrderByDescending(d => d.Volume).Take(Math.Max(0, max)).ToList();

    /// <summary>What a pit holds, as the viewer and the drawn label write it.</summary>
    public static string Describe(Depression d) => Volume(d.Volume) + " m³";

    /// <summary>
    /// Draws a water study into model space: each significant pit as a circle of its area with its
    /// label, the main flow paths (cells draining 1% of the grid or more) as polylines, and the
    /// cells a flood leaves under water (depth above 1 cm) as outlines.
    /// </summary>
    public static Drawn Draw(EditorSession s, Transaction tr, WaterAnalysis analysis, float[]? flood, string label)
    {
        var d = s.Document;
        var grid = analysis.Grid;
        // Labels two cells high, so they read at the scale the study was sampled at.
        var height = Math.Max(grid.Cell * 2, 0.5);

        var pits = Significant(analysis, 40);
        var pitLayer = pits.Count > 0 ? EnsureLayer(d, tr, PitLayer, 5) : null;
        foreach (var pit in pits)
        {
            var at = new Vector3d(pit.X, pit.Y, pit.BottomZ);
            tr.Add(new Circle(pitLayer!, at, Math.Max(Math.Sqrt(pit.Area / Math.PI), grid.Cell / 2)), d.ModelSpace);
            tr.Add(new MText(pitLayer!, $"{label} {pit.Id}: {Describe(pit)}", at, height)
                { Attachment = MTextAttachment.MiddleCenter }, d.ModelSpace);
        }

        var paths = analysis.MainPaths(grid.Columns * grid.Rows * grid.CellArea * 0.01);
        var pathLayer = paths.Count > 0 ? EnsureLayer(d, tr, PathLayer, 4) : null;
        foreach (var (points, _) in paths)
        {
            var line = new Polyline(pathLayer!);
            foreach (var (x, y) in points) line.Vertices.Add(new PolylineVertex(new Vector3d(x, y, 0)));
            tr.Add(line, d.ModelSpace);
        }

        double floodArea = 0;
        if (flood is not null)
        {
            var factory = new GeometryFactory();
            var cells = new List<Geometry>();
            for (var i = 0; i < Math.Min(flood.Length, grid.Z.Length); i++)
            {
                if (!(flood[i] > 0.01f)) continue;
                var (cx, cy) = grid.Center(i);
                var h = grid.Cell / 2;
                cells.Add(factory.ToGeometry(new Envelope(cx - h, cx + h, cy - h, cy + h)));
            }
            floodArea = cells.Count * grid.CellArea;
            if (cells.Count > 0)
            {
                var floodLayer = EnsureLayer(d, tr, FloodLayer, 150);
                var union = CascadedPolygonUnion.Union(cells);
                for (var g = 0; g < union.NumGeometries; g++)
                {
                    if (union.GetGeometryN(g) is not Polygon polygon) continue;
                    var outline = new Polyline(floodLayer) { IsClosed = true };
                    var ring = polygon.ExteriorRing.Coordinates;
                    // The ring repeats its first point at the end; the closed polyline does not.
                    foreach (var c in ring.Take(ring.Length - 1)) outline.Vertices.Add(new PolylineVertex(new Vector3d(c.X, c.Y, 0)));
                    tr.Add(outline, d.ModelSpace);
                }
            }
        }
        return new Drawn(pits.Count, paths.Count, floodArea);
    }

    static Layer EnsureLayer(JalteTia.Core.Model.Document d, Transaction tr, string name, int color)
    {
        if (d.Layers[name] is { } found) return found;
        var layer = new Layer(name) { Color = CadColor.FromIndex(color) };
        d.Layers.Add(layer);
        tr.Record(() => d.Layers.Remove(layer), () => d.Layers.Add(layer));
        return layer;
    }
}
