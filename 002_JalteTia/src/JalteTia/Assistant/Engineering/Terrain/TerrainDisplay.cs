using System;
using System.Collections.Generic;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Fills a block with the display of a surface. This can include analysis maps, the border, the
/// triangles, the points of a TIN, and the contours with their labels, each on its own layer.
/// </summary>
public static class TerrainDisplay
{
    /// <summary>The names of the layers the points of a large TIN are spread over.</summary>
    public const string PointLayerMid = "UMB-SUPERFICIE-PONTOS-MEDIO";
    public const string PointLayerNear = "UMB-SUPERFICIE-PONTOS-PERTO";

    /// <summary>Past this many drawn points, the points of a TIN are spread over several layers.</summary>
    public const int AlwaysDrawnPoints = 4000;

    /// <summary>The spacing, in points of the sheet, that the recorded scales are computed for.</summary>
    public const double MinScreenSpacing = 5.0;

    // A fixed locale, so that the numbers in a note are always written in the same way
    // whatever the locale of the machine it runs on.
    private static readonly System.Globalization.CultureInfo cmp = System.Globalization.CultureInfo.GetCultureInfo(StringTable.kc());

    /// <summary>The border chains of a TIN, or the outline of a grid through its four corner nodes.</summary>
    private static IEnumerable<ContourPath> Borders(ISurfaceModel model)
    {
        switch (model)
        {
            case TinModel tin:
                foreach (var chain in tin.BorderLoops())
                    yield return new ContourPath(chain.Points, chain.Closed, model);
                break;
            case GridModel grid:
                int lastColumn = grid.Columns - 1, lastRow = grid.Rows - 1;
                var corners = new List<(double X, double Y)>();
                // The corners are taken in order around the grid, so the closed chain runs along
                // its edges rather than across it.
                foreach (var (column, row) in new[] { (0, 0), (lastColumn, 0), (lastColumn, lastRow), (0, lastRow) })
                    corners.Add(grid.NodePosition(column, row));
                // The grid outline takes its elevations from a surface that answers zero
                // everywhere, so it is drawn flat at elevation zero; only ElevationAt is called on
                // it, never Statistics, which throws.
                yield return new ContourPath(corners, true, new EmptySurfaceModel());
                break;
        }
    }

    /// <summary>A border chain: its points, whether it closes, and the surface its elevations come from.</summary>
    private sealed record ContourPath(List<(double X, double Y)> Points, bool Closed, ISurfaceModel Model)
    {
        /// <summary>The chain as a polyline on the given layer, at the elevations of its surface.</summary>
        public Polyline ToPolyline(Layer layer)
        {
            Polyline polyline = new(layer, PolylineKind.Polyline2D) { IsClosed = Closed };
            foreach (var (cx, cy) in Points)
            {
                double z = Model.ElevationAt(cx, cy);
                // An elevation that is not finite is drawn at zero rather than put into the
                // polyline.
                polyline.Vertices.Add(new PolylineVertex(new Vector3d(cx, cy, double.IsFinite(z) ? z : 0.0)));
            }
            return polyline;
        }
    }

    /// <summary>No surface at all: every elevation is zero.</summary>
    private sealed class EmptySurfaceModel : ISurfaceModel
    {
        public SurfaceStatistics Statistics => throw new NotSupportedException();
        public double ElevationAt(double x, double y) => 0.0;
        public long TriangleCount => 0;
        public void ForEachTriangle(Action<SurfacePoint, SurfacePoint, SurfacePoint> visit, (double MinX, double MinY, double MaxX, double MaxY)? area = null) { }
        public IReadOnlyList<SurfacePoint> LowestPoints(int max = 100) => [];
        public IReadOnlyList<ProfileSample> Profile(IReadOnlyList<(double X, double Y)> line) => [];
        public SlopeInfo? SlopeAt(double x, double y) => null;
    }

    /// <summary>
    /// Fills the block. When triangles or points are thinned or too many, the scales past which
    /// they are finer than <see cref="MinScreenSpacing"/> are stored in <paramref name="scales"/>
    /// under their layer names.
    /// </summary>
    /// <remarks>A note is added to <paramref name="notes"/> when the triangles are left out or the points are thinned.</remarks>
    public static void Fill(EditorSession s, Transaction tr, BlockDefinition block, TerrainDefinition def,
        ISurfaceModel model, Dictionary<string, double>? scales = null, List<string>? notes = null)
    {
        var doc = s.Document;
        var style = def.Style;
        // The extent of the drawing, which decides two of the spacings below.
        var statistics = model.Statistics;
        // Clamped at zero, so inverted bounds give no area and the scale steps below are skipped.
        double drawingArea = Math.Max((statistics.MaxX - statistics.MinX) * (statistics.MaxY - statistics.MinY), 0.0);

        // The maps come first: whatever is drawn on top of a flat colour stays readable on it.
        if (def.Analysis.Kind != TerrainAnalysisKind.None)
        {
            JalteTia.Core.Work.LongWork.Step(StringTable.blC(), double.NaN);

            TerrainAnalysisDisplay.Fill(s, tr, block, def, model);
        }

        // Cancellation is checked between phases, so a cancel skips the rest of the block rather
        // than stopping inside a phase.
        JalteTia.Core.Work.LongWork.ThrowIfCancelled();

        if (style.ShowBorder)
        {
            var layer = TerrainContours.GetOrCreateLayer(doc, tr, StringTable.blc(), 1, -3);
            foreach (var chain in Borders(model))
                block.Entities.Add(chain.ToPolyline(layer));
        }
        // A surface with more than 250,000 triangles has no faces drawn, and a note is added only
        // when notes is given.
        if (style.ShowTriangles && model.TriangleCount > 250_000)
            // Past this count the faces are left out, and a note says so.
            notes?.Add(StringTable.blD() + model.TriangleCount.ToString(StringTable.aqP(), cmp) + StringTable.bld()
                + 250_000L.ToString(StringTable.aqP(), cmp) + StringTable.blE());
        else if (style.ShowTriangles)
        {
            JalteTia.Core.Work.LongWork.Step(StringTable.ble(), double.NaN);

            var triangleLayer = TerrainContours.GetOrCreateLayer(doc, tr, StringTable.blF(), 8, -3);
            void renderTriangle(SurfacePoint a, SurfacePoint b, SurfacePoint c)
            {
                var polyline = new Polyline(triangleLayer, PolylineKind.Polyline2D) { IsClosed = true };
                polyline.Vertices.Add(new PolylineVertex(new Vector3d(a.X, a.Y, a.Z)));
                polyline.Vertices.Add(new PolylineVertex(new Vector3d(b.X, b.Y, b.Z)));
                polyline.Vertices.Add(new PolylineVertex(new Vector3d(c.X, c.Y, c.Z)));
                block.Entities.Add(polyline);
            }
            // Every face is drawn. The scale recorded below assumes each face covers drawingArea /
            // TriangleCount, a half-square of side √(2·area/count). For 1,000,000 units² and
            // 10,000 faces that side is √200 ≈ 14.14, giving 5 / 14.14 ≈ 0.354.
            model.ForEachTriangle(renderTriangle);
            // The scale past which the faces are closer than the spacing, recorded under the layer's name.
            if (model.TriangleCount > 4_000 && drawingArea > 0.0 && scales is not null)
                scales[StringTable.blF()] = Math.Round(MinScreenSpacing / Math.Sqrt(2.0 * drawingArea / model.TriangleCount), 9);
        }
        if (style.ShowPoints && model is TinModel pointTin)
        {
            JalteTia.Core.Work.LongWork.Step(StringTable.Ei(), double.NaN);

            // At most about 250,000 points are drawn: beyond that, only every step-th one is.
            int step = (int)Math.Max(1, Math.Ceiling(pointTin.PointCount / 250_000.0));
            // Ceiling division, so kept equals the number of passes of the loop below, which
            // visits indices 0, step, 2·step and so on.
            int kept = (pointTin.PointCount + step - 1) / step;
            if (step > 1 && notes is not null)
                notes.Add(StringTable.blD() + pointTin.PointCount.ToString(StringTable.aqP(), cmp) + StringTable.blf()
                    + kept.ToString(StringTable.aqP(), cmp) + StringTable.blG() + step.ToString(cmp) + StringTable.blg());
            // Past AlwaysDrawnPoints, the points are spread over three layers: one in every onePerPoints on the first,
            // one in every midPerPoints of the rest on the second, and the others on the third.
            bool subsample = kept > AlwaysDrawnPoints;
            // The last two layers are only created when the points are spread, so a small TIN adds
            // no empty layers.
            var pointLayer = TerrainContours.GetOrCreateLayer(doc, tr, StringTable.blH(), 2, -3);
            var midLayer = subsample ? TerrainContours.GetOrCreateLayer(doc, tr, StringTable.blh(), 2, -3) : pointLayer;
            var duplicateLayer = subsample ? TerrainContours.GetOrCreateLayer(doc, tr, StringTable.blI(), 2, -3) : pointLayer;
            // For 200,000 kept points, onePerPoints is 50 and midPerPoints is round(√50) = 7.
            // Without subsampling both are 1 and all three layers are the same, so every point
            // lands on the first.
            int onePerPoints = subsample ? (int)Math.Max(1, Math.Ceiling(kept / (double)AlwaysDrawnPoints)) : 1;
            int midPerPoints = Math.Max(1, (int)Math.Round(Math.Sqrt(onePerPoints)));
            int onScreen = 0, middles = 0;
            int index = 0;
            int seen = 0;
            while (seen < pointTin.PointCount)
            {
                var p = pointTin.Point(seen);
                // The pattern runs over the drawn count, index, not the source index, so thinning
                // and layer spreading do not interfere. The first test wins, so a point at a
                // multiple of both goes on the first layer.
                var layer = index % onePerPoints == 0 ? pointLayer : index % midPerPoints == 0 ? midLayer : duplicateLayer;
                if (ReferenceEquals(layer, pointLayer)) onScreen++;
                if (ReferenceEquals(layer, midLayer)) middles++;
                block.Entities.Add(new JalteTia.Core.Entities.Point(layer, new Vector3d(p.X, p.Y, p.Z)));
                seen += step;
                index++;
            }
            // The scales past which the points of the first two layers, and all the drawn points, are closer than the spacing.
            if (subsample && drawingArea > 0.0 && scales is not null)
            {
                // onScreen + middles is never zero here, since index 0 always goes to the first
                // layer; the Max only keeps the division defined.
                scales[StringTable.blh()] = Math.Round(MinScreenSpacing / Math.Sqrt(drawingArea / Math.Max(1, onScreen + middles)), 9);
                scales[StringTable.blI()] = Math.Round(MinScreenSpacing / Math.Sqrt(drawingArea / Math.Max(1, kept)), 9);
            }
        }

        JalteTia.Core.Work.LongWork.ThrowIfCancelled();

        if (style.ShowContours)
        {
            JalteTia.Core.Work.LongWork.Step(StringTable.bli(), 0.0);
        }
        // With contours off, the labeler still runs and gets an empty list.
        var contours = style.ShowContours ? TerrainContours.Fill(s, tr, block, def, model) : [];
        if (!def.Labels.IsEmpty)
        {
            JalteTia.Core.Work.LongWork.Step(StringTable.EM(), double.NaN);

            TerrainLabeler.Fill(s, tr, block, def, model, contours, notes);
        }
    }
}
