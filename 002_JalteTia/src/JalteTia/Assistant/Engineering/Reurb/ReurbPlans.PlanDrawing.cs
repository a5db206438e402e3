/*
 * Lays out and draws one plan sheet of a lot on a SkiaSharp canvas. DrawPlanSheet first centres
 * the view with SolveViewOffset, then draws inside a clip rectangle: frontage bands, neighbour
 * lots, mirrored outlines from ComputeEdgeGroupBounds, the grid, the hatched lot or its parts, the
 * deed, labels and dimensions. Geometry passes through ClipOffsetSegments so lines stop at
 * frontage polygons. The shared occupied list fills up as each label or mark is placed, so later
 * labels can avoid earlier ones; the drawing order is also the placement priority.
 */
using System.Globalization;
using Localization;
using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;
using JalteTia.Assistant.Engineering.Urban;

namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbPlans
{
    /// <summary>
    /// Clips the segment start→end against every frontage polygon and returns the pieces that lie
    /// outside all of them. Each piece is kept as a parameter interval over [0,1]. Example: segment
    /// (0,0)→(10,0) and a square with x in [4,6] and y in [-1,1] give an entry at 0.4 and an exit
    /// at 0.6, leaving (0,0.4) and (0.6,1).
    /// </summary>
    private static List<(Vector3d A, Vector3d B)> ClipOffsetSegments(Vector3d start, Vector3d end, IEnumerable<Frontage> frontages)
    {
        List<(double On, double Off)> intervals = new() { (0, 1) };
        Vector3d origin = start;
        Vector3d direction = end - origin;
        foreach (Frontage frontage in frontages)
        {
            List<Vector3d> polygon = frontage.Polygon;
            // The sum of cross products of consecutive edge pairs has a sign that follows the
            // polygon's orientation, which decides below which side of each edge is the inside.
            double winding = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector3d a = polygon[i];
                Vector3d b = polygon[(i + 1) % polygon.Count];
                Vector3d c = polygon[(i + 2) % polygon.Count];
                winding += (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            }
            double maxEnd = 0;
            double minStart = 1;
            bool inside = true;
            for (int i = 0; i < polygon.Count && inside; i++)
            {
                Vector3d a = polygon[i];
                Vector3d b = polygon[(i + 1) % polygon.Count];
                // Chooses the edge normal so that numerator >= 0 means the point is on the inner
                // side, whichever way the polygon winds.
                double nx = (winding >= 0 ? -1 : 1) * (b.Y - a.Y);
                double ny = (winding >= 0 ? 1 : -1) * (b.X - a.X);
                // Here maxEnd is the latest entry parameter and minStart is the earliest exit.
                // Together they are the intersection of the edge half-planes, which is the polygon
                // interior when the polygon is convex.
                double denominator = nx * direction.X + ny * direction.Y;
                double numerator = nx * (origin.X - a.X) + ny * (origin.Y - a.Y);
                // If the segment runs parallel to an edge, it is either wholly on the inner side
                // of that edge or it misses the polygon entirely.
                if (Math.Abs(denominator) < 1e-12)
                    inside = numerator >= 0;
                else if (denominator > 0)
                    maxEnd = Math.Max(maxEnd, -numerator / denominator);
                else
                    minStart = Math.Min(minStart, -numerator / denominator);
            }
            // Skips this frontage when the segment never enters it or only grazes it.
            if (!inside || minStart - maxEnd < 1e-9)
                continue;
            // Splits every surviving interval into the part before entry and the part after exit,
            // and drops slivers shorter than 1e-6 of the segment.
            intervals = intervals
                .SelectMany(d => new (double On, double Off)[] { (d.On, Math.Min(d.Off, maxEnd)), (Math.Max(d.On, minStart), d.Off) })
                .Where(d => d.Off - d.On >= 1e-6).ToList();
        }
        return intervals.Select(d => (origin + direction * d.On, origin + direction * d.Off)).ToList();
    }

    /// <summary>
    /// For each qualifying outline edge, mirrors the whole densified outline across the edge's line
    /// and returns the mirrored ring as segments. An edge qualifies when it is not a frontage side,
    /// is at least 1 m long, is not degenerate, passes NeedsSetbackCheck and does not touch an
    /// obstacle.
    /// </summary>
    private static List<(Vector3d A, Vector3d B)> ComputeEdgeGroupBounds(JalteTia.Assistant.Engineering.Urban.UrbanScene scene,
        IReadOnlyList<Frontage> frontages)
    {
        LotContext context = default;
        context.Scene = scene;
        List<(Vector3d A, Vector3d B)> segments = new();
        LotOutline outline = context.Scene.Outline;
        IReadOnlyList<LotEdge> edges = outline.Edges();
        List<Vector3d> points = outline.Densify(0.01);
        HashSet<int> frontageSides = new(frontages.Select(d => d.Side));
        // The offset is the larger of 5 cm in outline units and 0.4% of the square root of the
        // area. With an area of 400 and 1 m per unit, 0.08 beats 0.05.
        double size = Math.Sqrt(Math.Max(outline.Area, 1e-9));
        context.Offset = Math.Max(0.05 / context.Scene.MetersPerUnit, size * 0.004);
        context.Rings = context.Scene.Neighbors.Select(d => d.Outline.Vertices).ToList();
        for (int index = 0; index < edges.Count; index++)
        {
            LotEdge edge = edges[index];
            Vector3d axis = edge.End - edge.Start;
            double axisLengthSquared = axis.X * axis.X + axis.Y * axis.Y;

            // Projects p onto the edge's line to get the foot point, then doubles back past it.
            // With edge (0,0)→(10,0), the point (3,4) projects to (3,0) and mirrors to (3,-4).
            Vector3d Reflect(Vector3d p)
            {
                Vector3d foot = edge.Start + axis * (((p.X - edge.Start.X) * axis.X + (p.Y - edge.Start.Y) * axis.Y) / axisLengthSquared);
                return foot * 2.0 - p;
            }

            // The cheap tests come first. The short-circuit means the context-based checks run
            // only for edges that are long enough and are not frontages.
            if (frontageSides.Contains(index) || edge.Length * context.Scene.MetersPerUnit < 1.0 || axisLengthSquared < 1e-18 ||
                !NeedsSetbackCheck(index, ref context) || TouchesObstacle(edge, ref context))
                continue;
            // If the mirrored centroid lands inside the lot or a frontage, the edge line faces
            // inward or a street, so no mirrored ring is drawn for that edge.
            Vector3d point = Reflect(outline.Centroid);
            if (outline.Contains(point) || frontages.Any(f => f.ContainsPoint(point)))
                continue;
            List<Vector3d> mirrored = points.Select(Reflect).ToList();
            for (int i = 0; i < mirrored.Count; i++)
                segments.Add((mirrored[i], mirrored[(i + 1) % mirrored.Count]));
        }
        return segments;
    }

    /// <summary>
    /// Returns false only when the corner placement for linked edges fails. With anchorOnly set,
    /// that placement is replaced by a dashed anchor circle and the result stays true.
    /// </summary>
    private static bool DrawPlanSheet(SKCanvas canvas, JalteTia.Assistant.Engineering.Urban.UrbanScene scene, SKRect area, int scale,
        bool areas, List<SKRect> occupied, bool anchorOnly = false)
    {
        LotOutline outline = scene.Outline;
        List<Frontage> barriers = BuildSideLabels(scene);
        (double offsetX, double offsetY) = SolveViewOffset(scene, barriers, area, scale);
        PlanTransform map = new(area, offsetX, offsetY, scale, scene.MetersPerUnit);
        PlanTrace.AddWindow(area, offsetX, offsetY, map.Zoom, areas ? StringTable.CGS() : StringTable.aTY());
        // Save and ClipRect keep everything inside the sheet window. The Restore at the end must
        // pair with this Save.
        canvas.Save();
        canvas.ClipRect(area);
        using (SKPaint framePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = LineColor, StrokeWidth = 0.5f })
            foreach (Frontage excluded in barriers)
            {
                // Each frontage band's inner and outer edge lines are clipped against the other
                // frontages, so bands that overlap at corners do not draw through each other.
                List<Frontage> others = barriers.Where(f => f != excluded).ToList();
                foreach ((Vector3d segStart, Vector3d segEnd) in
                         ClipOffsetSegments(excluded.Start, excluded.End, others).Concat(ClipOffsetSegments(excluded.Start + excluded.Normal * excluded.Width, excluded.End + excluded.Normal * excluded.Width, others)))
                    canvas.DrawLine(map.A(segStart), map.A(segEnd), framePaint);
            }
        // lote vizinho – contorno fino
        foreach (UrbanNeighborShape neighbor in scene.Neighbors)
        {
            using SKPath neighborPath = BuildLotPath(neighbor.Outline, map);
            StrokePath(canvas, neighborPath, LineColor, Thin);
        }
        // The mirrored outlines are clipped against all frontages so they stop at street bands.
        using (SKPaint linePaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = LineColor, StrokeWidth = Thin })
            foreach ((Vector3d segStart, Vector3d segEnd) in ComputeEdgeGroupBounds(scene, barriers)
                         .SelectMany(s => ClipOffsetSegments(s.A, s.B, barriers)))
                canvas.DrawLine(map.A(segStart), map.A(segEnd), linePaint);
        DrawCoordinateGrid(canvas, map, area);
        using (SKPath lotPath = BuildLotPath(outline, map))
        {
            if (!areas)
            {
                Hatch(canvas, lotPath, PropertyFill, PropertyHatch, Mm(1.6f), 45, Thin);
            }
            else
            {
                for (int i = 0; i < scene.Parts.Count; i++)
                {
                    UrbanPartShape part = scene.Parts[i];
                    using SKPath partPath = BuildLotPath(part.Outline, map);
                    (SKColor fill, SKColor hatch, float angle) = PartTone(i);
                    Hatch(canvas, partPath, fill, hatch, Mm(1.6f), angle, Thin);
                    StrokePath(canvas, partPath, SKColors.Black, 0.5f);
                }
            }
            // contorno preto por último: as hachuras não pintam sobre as bordas
            StrokePath(canvas, lotPath, SKColors.Black, Bold);
        }
        // In areas mode, a dash-dot boundary is added over the hatched parts. In the other mode,
        // the deed outline is drawn dashed instead.
        if (areas)
            DrawDashedBoundary(canvas, scene, map);
        if (!areas && scene.Deed is LotOutline deed)
            using (SKPath deedPath = BuildLotPath(deed, map))
            using (SKPathEffect dash = SKPathEffect.CreateDash(new[] { Mm(2.2f), Mm(1.1f) }, 0))
            using (SKPaint deedPaint = new()
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = new SKColor(48, 48, 48),
                StrokeWidth = 0.8f,
                PathEffect = dash
            })
            {
                canvas.DrawPath(deedPath, deedPaint);
                foreach (LotEdge edge in deed.Edges())
                {
                    SKPoint p0 = map.A(edge.Start);
                    SKPoint p1 = map.A(edge.End);
                    float length = MathF.Sqrt((p1.X - p0.X) * (p1.X - p0.X) +
                                              (p1.Y - p0.Y) * (p1.Y - p0.Y));
                    // Samples each deed edge about every 2 mm on the canvas and reserves a 3-point
                    // square at each sample, so labels keep off the dashed line. At least one step
                    // is taken even for very short edges.
                    int steps = Math.Max(1, (int)(length / Mm(2)));
                    for (int step = 0; step <= steps; step++)
                    {
                        float x = p0.X + (p1.X - p0.X) * step / steps;
                        float y = p0.Y + (p1.Y - p0.Y) * step / steps;
                        occupied.Add(new SKRect(x - 1.5f, y - 1.5f, x + 1.5f, y + 1.5f));
                    }
                }
            }
        // Reserves 6 mm strips along the top and left of the window before any label is placed.
        occupied.Add(new SKRect(area.Left, area.Top, area.Right, area.Top + Mm(6)));
        occupied.Add(new SKRect(area.Left, area.Top, area.Left + Mm(6), area.Bottom));
        SKRect inner = area;
        inner.Inflate(-Mm(5), -Mm(5));
        foreach (Frontage frontage in barriers)
        {
            // Tries positions across the band from its middle toward the lot edge. The first one
            // that falls inside the 5 mm inset window and draws without collision wins.
            foreach (double fraction in new[] { 0.5, 0.38, 0.26, 0.18, 0.12 })
            {
                Vector3d anchor = scene.Outline.Edge(frontage.Side).Mid + frontage.Normal * (frontage.Width * fraction);
                SKPoint point = map.A(anchor);
                // Maps a one-metre step along the edge to get the label's on-canvas direction, so
                // the text follows the street even after the plan transform.
                SKPoint along = map.A(anchor + scene.Outline.Edge(frontage.Side).Direction * (1.0 / scene.MetersPerUnit)) - point;
                float angle = NormalizeAngle(MathF.Atan2(along.Y, along.X) * 180f / MathF.PI);
                if (!inner.Contains(point))
                    continue;
                if (TryDrawLabel(canvas, frontage.Name.ToUpper(CultureInfo.GetCultureInfo(StringTable.kc())), point.X, point.Y, angle, 8.5f, Mm(150), occupied, true, LineColor, true))
                    break;
            }
        }
        if (areas)
        {
            for (int i = 0; i < scene.Parts.Count; i++)
            {
                UrbanPartShape part = scene.Parts[i];
                // Parts whose width measure, scaled by the zoom, is under 16 mm get a single area
                // line. Wider parts get two lines.
                double width = LotGeometry.MinimumRectangle(part.Outline.Densify(0.01)).Item3 * map.Zoom;
                DrawCenteredLotText(canvas, part.Outline, map, part.Name.ToUpper(CultureInfo.GetCultureInfo(StringTable.kc())),
                    width < Mm(16)
                        ? new[] { $"{ReurbMemorial.Meters(part.Area)}{StringTable.ul()}" }
                        : new[] { $"{StringTable.aRM()}{ReurbMemorial.Meters(part.Area)}{StringTable.ul()}", $"{StringTable.CGs()}{ReurbMemorial.Meters(part.Frontage)}{StringTable.kA()}" },
                    occupied);
            }
        }
        else
        {
            DrawCenteredLotText(canvas, outline, map, scene.Property.Title.ToUpper(CultureInfo.GetCultureInfo(StringTable.kc())),
                new[] { $"{StringTable.aRM()}{ReurbMemorial.Meters(scene.Memorial.Area)}{StringTable.ul()}", $"{StringTable.BEp()}{ReurbMemorial.Meters(scene.Memorial.Perimeter)}{StringTable.kA()}" },
                occupied);
        }
        DrawNorthArrow(canvas, scene, map, occupied);
        // Linked edges are only looked for in the mode without areas. In areas mode the list stays
        // empty and the callout steps below are skipped.
        List<int> linked = areas ? new() : FindLinkedEdgeIndices(scene, scale);
        if (linked.Count > 0)
            AddCalloutRects(scene, map, linked, occupied);
        DrawVertexLabels(canvas, scene, map, occupied);
        if (areas)
            DrawPartEdgeDimensions(canvas, scene, map, occupied);
        else
            DrawCourseDimensions(canvas, outline, scene.Memorial, map, occupied,
                linked.Count > 0 ? (IReadOnlyCollection<int>)ComputeEdgeGroupBounds(scene, linked).Item1 : linked);
        DrawSideNeighborLabels(canvas, scene, map, barriers, occupied);
        bool fitted = true;
        if (linked.Count > 0)
        {
            if (anchorOnly)
                DrawDashedAnchorCircle(canvas, scene, map, linked);
            else
                fitted = TryPlaceInCorner(canvas, scene, map, area, scale, linked, occupied);
        }
        canvas.Restore();
        return fitted;
    }

    /// <summary>
    /// Finds the view centre in outline units. It aims at the centre of the lot extended by its
    /// frontage bands and by 16 mm of paper beyond each non-street side, then clamps that centre so
    /// the lot's own bounds stay inside the window less a 22 mm margin.
    /// </summary>
    private static (double Cx, double Cy) SolveViewOffset(JalteTia.Assistant.Engineering.Urban.UrbanScene scene,
        IReadOnlyList<Frontage> frontages, SKRect area, int scale)
    {
        List<Vector3d> points = scene.Outline.Densify(0.01);
        (double minX, double minY, double maxX, double maxY) = GetBounds(points);
        List<Vector3d> extended = new(points);
        // Paper points per outline unit. At scale 500 with 1 m per unit, one unit is 1000 mm real,
        // which is 2 mm on paper, times PointsPerMm.
        double pointsPerUnit = scene.MetersPerUnit * 1000.0 / scale * PointsPerMm;
        foreach (Frontage frontage in frontages)
        {
            LotEdge edge = scene.Outline.Edge(frontage.Side);
            extended.Add(edge.Start + frontage.Normal * frontage.Width);
            extended.Add(edge.End + frontage.Normal * frontage.Width);
        }
        foreach (UrbanSideInfo side in scene.Sides.Where(s => !s.Street))
        {
            LotEdge edge = scene.Outline.Edge(side.Index);
            extended.Add(edge.Mid + OutwardNormal(scene.Outline, edge) * (Mm(16) / pointsPerUnit));
        }
        (double extMinX, double extMinY, double extMaxX, double extMaxY) = GetBounds(extended);
        double halfWidth = area.Width / 2f - Mm(22);
        double halfHeight = area.Height / 2f - Mm(22);
        // The clamp range keeps both lot edges within halfWidth of the centre. The lot's own
        // bounding-box centre is passed as the last argument.
        double cx = ClampWithFallback((extMinX + extMaxX) / 2, maxX - halfWidth / pointsPerUnit, minX + halfWidth / pointsPerUnit, (minX + maxX) / 2);
        double cy = ClampWithFallback((extMinY + extMaxY) / 2, maxY - halfHeight / pointsPerUnit, minY + halfHeight / pointsPerUnit, (minY + maxY) / 2);
        return (cx, cy);
    }
    /// <summary>
    /// Cycles through four tones by index, pairing darker fills with different hatch angles so
    /// neighbouring parts differ. Negative indices give a negative remainder in C#, so they fall to
    /// the last case.
    /// </summary>
    public static (SKColor Fill, SKColor Hatch, float Angle) PartTone(int i) => (i % 4) switch
    {
        0 => (new SKColor(0, 0, 0, 14), new SKColor(0, 0, 0, 70), 45f),
        1 => (new SKColor(0, 0, 0, 38), new SKColor(0, 0, 0, 90), -45f),
        2 => (new SKColor(0, 0, 0, 24), new SKColor(0, 0, 0, 80), 0f),
        _ => (new SKColor(0, 0, 0, 52), new SKColor(0, 0, 0, 100), 90f)
    };

    /// <summary>
    /// Builds a closed path from the points in order: MoveTo on the first point, then LineTo on
    /// each of the rest.
    /// </summary>
    private static SKPath BuildSkPath(IReadOnlyList<Vector3d> points, PlanTransform map)
    {
        SKPath path = new();
        for (int i = 0; i < points.Count; i++)
        {
            SKPoint point = map.A(points[i]);
            if (i == 0)
                path.MoveTo(point);
            else
                path.LineTo(point);
        }
        path.Close();
        return path;
    }

    private static void DrawDashedBoundary(SKCanvas canvas, UrbanScene scene,
        PlanTransform map)
    {
        List<Vector3d> points = scene.Outline.Densify(0.01);
        // The 20 mm tolerance is converted to outline units before it is passed to
        // EnumerateOffsetEdges.
        double tolerance = 0.02 / scene.MetersPerUnit;                         // tolerância de 20 mm
        using SKPathEffect dash = SKPathEffect.CreateDash(new[] { Mm(3), Mm(1), Mm(0.6f), Mm(1) }, 0);
        using SKPaint paint = new()
            { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 1.3f, PathEffect = dash };
        // The dash pattern is 3 mm dash, 1 mm gap, 0.6 mm dot, 1 mm gap, drawn per edge.
        foreach (LotEdge edge in EnumerateOffsetEdges(scene, points, tolerance))
            canvas.DrawLine(map.A(edge.Start), map.A(edge.End), paint);
    }

    private static void DrawNorthArrow(SKCanvas canvas, JalteTia.Assistant.Engineering.Urban.UrbanScene scene,
        PlanTransform map, List<SKRect> occupied)
    {
        // Uses the first street side, or side 0 when there is none. It returns early when that
        // index is outside the outline, for example on an empty outline.
        int sideIndex = scene.Sides.FirstOrDefault(d => d.Street)?.Index ?? 0;
        if (sideIndex >= scene.Outline.Count)
            return;
        LotEdge edge = scene.Outline.Edge(sideIndex);
        Vector3d normal = OutwardNormal(scene.Outline, edge);
        SKPoint mid = map.A(edge.Mid);
        // Maps the midpoint plus the outward normal and normalises the difference, which gives a
        // unit direction in canvas space whatever the zoom is.
        SKPoint tip = map.A(edge.Mid + normal);
        float dx = tip.X - mid.X, dy = tip.Y - mid.Y;
        float length = MathF.Max(0.001f, MathF.Sqrt(dx * dx + dy * dy));
        dx /= length; dy /= length;
        // The apex is 1.2 mm out and the base is 4 mm out, so the filled triangle sits outside the
        // edge and points back toward it. Its bounds plus 1 point are reserved.
        SKPoint apex = new(mid.X + dx * Mm(1.2f), mid.Y + dy * Mm(1.2f));
        SKPoint baseCenter = new(mid.X + dx * Mm(4), mid.Y + dy * Mm(4));
        float halfBase = Mm(1.6f);
        using SKPath arrow = new();
        arrow.MoveTo(apex);
        arrow.LineTo(baseCenter.X - dy * halfBase, baseCenter.Y + dx * halfBase);
        arrow.LineTo(baseCenter.X + dy * halfBase, baseCenter.Y - dx * halfBase);
        arrow.Close();
        using SKPaint paint = new() { IsAntialias = true, Style = SKPaintStyle.Fill, Color = SKColors.Black };
        canvas.DrawPath(arrow, paint);
        SKRect bounds = arrow.Bounds;
        bounds.Inflate(1f, 1f);
        occupied.Add(bounds);
    }

    private static (float Dx, float Dy) VertexMiterDirection(LotOutline outline, int vertex, PlanTransform map)
    {
        // Adds the outward normals of the edge ending at this vertex and the edge starting at it,
        // which gives the corner bisector. Example: normals (0,-1) and (1,0) give (0.707,-0.707).
        Vector3d previous = OutwardNormal(outline, outline.Edge((vertex - 1 + outline.Count) % outline.Count));
        Vector3d next = OutwardNormal(outline, outline.Edge(vertex));
        Vector3d bisector = previous + next;                                  // bissetriz
        double length = Math.Sqrt(bisector.X * bisector.X + bisector.Y * bisector.Y);
        // When the two normals cancel, as at a full reversal, the previous edge's normal is used
        // so the direction is not zero.
        bisector = length < 1e-6 ? previous : bisector * (1.0 / length);
        SKPoint start = map.A(outline.Vertices[vertex]);
        // The bisector is mapped through the plan transform and normalised on the canvas, so the
        // result is a unit offset in canvas units.
        SKPoint end = map.A(outline.Vertices[vertex] + bisector);
        float dx = end.X - start.X, dy = end.Y - start.Y;
        float size = MathF.Max(0.001f, MathF.Sqrt(dx * dx + dy * dy));
        return (dx / size, dy / size);
    }
}
