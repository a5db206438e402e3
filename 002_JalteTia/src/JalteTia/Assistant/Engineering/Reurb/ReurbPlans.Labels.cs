/*
 * Places the text of the plan on the canvas: vertex names, edge measurements, neighbour names
 * beside the lot sides, the centred lot number block, and an enlarged inset for a group of short
 * edges. Every placement routine checks candidate rectangles against a shared list of occupied
 * rectangles and appends what it draws. The order in which the routines run therefore decides who
 * gets the preferred positions. CreateLayout picks the inset scale and size, TryPlaceInCorner puts
 * the inset in a free corner, and ComputeCalloutAnchor gives the same circle to AddCalloutRects
 * and DrawDashedAnchorCircle.
 */
using System.Globalization;

using Localization;

using SkiaSharp;

using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Monta a prancha visual REURB: polígono, medidas, confrontações, área e norte.
/// </summary>
public static partial class ReurbPlans {
  /// <summary>
  /// Marca os vértices do perímetro e posiciona seus rótulos sem sobreposição.
  /// </summary>
  private static void DrawVertexLabels(SKCanvas canvas, UrbanScene scene, PlanTransform transform, List<SKRect> forbidden) {
    var outline = scene.Outline;
    using var dot = new SKPaint { IsAntialias = true, Color = SKColors.Black, Style = SKPaintStyle.Fill };
    using var vertexFont = CreateTextPaint(7f, true, false, null);
    // All dots are drawn in a separate pass before any label, so no label placement can hide or
    // displace a dot.
    for (var index = 0; index < outline.Count; index++)
      canvas.DrawCircle(transform.A(outline.Vertices[index]), 1.3f, dot);

    for (var index = 0; index < outline.Count; index++) {
      // When the memorial lists fewer vertices than the outline, the remaining ones get a
      // generated one-based name, and invariant culture keeps the digits independent of the
      // locale.
      var label = index < scene.Memorial.Vertices.Count ? scene.Memorial.Vertices[index].Name
        : StringTable.aqQ() + (index + 1).ToString(CultureInfo.InvariantCulture);
      DrawVertexLabel(canvas, outline, index, label, transform, forbidden, vertexFont);
    }
  }

  private static void DrawVertexLabel(SKCanvas canvas, LotOutline outline, int vertex, string label, PlanTransform transform,
      List<SKRect> forbidden, SKPaint labelPaint) {
    var point = transform.A(outline.Vertices[vertex]);
    // The base direction from VertexMiterDirection is rotated by each angle below in turn, so the
    // first tries point straight along it and later ones swing to alternating sides.
    var (directionX, directionY) = VertexMiterDirection(outline, vertex, transform);
    var labelWidth = labelPaint.MeasureText(label);
    // Candidates are tried angle by angle, then distance by distance, and the first rectangle that
    // overlaps nothing is drawn and reserved. If every candidate collides, the vertex gets no
    // label.
    float[] angles = { 0f, 35f, -35f, 70f, -70f, 105f, -105f, 145f, -145f };
    foreach (var angle in angles) {
      var radians = angle * MathF.PI / 180f;
      // Standard 2D rotation of the direction vector, for example an angle of 0 leaves
      // (directionX, directionY) unchanged.
      var x = directionX * MathF.Cos(radians) - directionY * MathF.Sin(radians);
      var y = directionX * MathF.Sin(radians) + directionY * MathF.Cos(radians);
      // Angles past 90 degrees point back across the vertex and get one farther distance to try.
      float[] distances = Math.Abs(angle) > 90f
        ? new float[] { 3.2f, 4.8f, 6.8f, 8.8f }
        : new float[] { 3.2f, 4.8f, 6.8f };
      foreach (var distance in distances) {
        var labelX = point.X + x * Mm(distance);
        var baseline = point.Y + y * Mm(distance) + LabelBaselineOffset;
        // The box is 1 unit wider than the text on each side and runs from 7 above the baseline to
        // 2 below it.
        var candidate = new SKRect(labelX - labelWidth / 2f - 1f, baseline - 7f,
          labelX + labelWidth / 2f + 1f, baseline + 2f);
        if (!forbidden.Any(other => candidate.IntersectsWith(other))) {
          forbidden.Add(candidate);
          canvas.DrawText(label, labelX - labelWidth / 2f, baseline, labelPaint);
          return;
        }
      }
    }
  }

  /// <summary>
  /// An edge is listed when its length on paper is under 10 mm: drawing length times MetersPerUnit
  /// times 1000 divided by the scale denominator. For example, a 4 m edge at 1:500 gives 8 mm and
  /// is included.
  /// </summary>
  private static List<int> FindLinkedEdgeIndices(UrbanScene scene, int scaleDenominator) {
    return Enumerable.Range(0, scene.Outline.Count)
      .Where(edge => scene.Outline.Edge(edge).Length * scene.MetersPerUnit * 1000d / scaleDenominator < 10d)
      .ToList();
  }

  private static void DrawCourseDimensions(SKCanvas canvas, LotOutline outline, ReurbMemorialData memorial, PlanTransform transform,
      List<SKRect> forbidden, IReadOnlyCollection<int> neighborEdges) {
    // Bounded by both counts so a memorial and an outline of different sizes cannot index past
    // either list.
    for (var index = 0; index < memorial.Courses.Count && index < outline.Count; index++) {
      // Edges in neighborEdges get no measurement here.
      if (neighborEdges.Contains(index)) continue;
      var course = memorial.Courses[index];
      var edge = outline.Edge(index);
      // O arco é identificado por raio e desenvolvimento; a corda longa sozinha
      // pode ser lida como a divisa reta inteira e não representa a curva.
      var measure = course.IsArc
        ? StringTable.Cfr() + ReurbMemorial.Meters(course.Radius) + StringTable.CfS()
        + ReurbMemorial.Meters(course.Development)
        : ReurbMemorial.Meters(course.Distance) + StringTable.kA();
      DrawEdgeLabel(canvas, edge, outline, transform, measure, forbidden);
    }
  }

  private static void DrawEdgeLabel(SKCanvas canvas, LotEdge edge, LotOutline outline, PlanTransform transform, string measure,
      List<SKRect> forbidden, bool prioritizeExternal = false) {
    var start = transform.A(edge.Start);
    var end = transform.A(edge.End);
    var mid = transform.A(edge.Mid);
    var dx = end.X - start.X;
    var dy = end.Y - start.Y;
    // Clamping to 0.001 keeps later divisions finite for a zero-length edge.
    var length = Math.Max(0.001f, MathF.Sqrt(dx * dx + dy * dy));
    var normal = OutwardNormal(outline, edge);
    // The inward direction is found by transforming the point Mid minus the normal, not the normal
    // itself, so any rotation or flip applied by the transform is carried into canvas space before
    // normalising.
    var inwardPoint = transform.A(edge.Mid - normal);
    var trueInwardX = inwardPoint.X - mid.X;
    var trueInwardY = inwardPoint.Y - mid.Y;
    var trueInwardLength = Math.Max(0.001f, MathF.Sqrt(trueInwardX * trueInwardX + trueInwardY * trueInwardY));
    trueInwardX /= trueInwardLength; trueInwardY /= trueInwardLength;
    var angle = NormalizeAngle(MathF.Atan2(dy, dx) * 180f / MathF.PI);
    if (prioritizeExternal) {
      // Subtracting the inward vector moves outward, so positive offsets fall outside the lot and
      // negative ones inside, tried nearest first.
      foreach (var offset in new float[] { 2.2f, -2.2f, 3.8f, -3.8f })
        if (TryDrawLabel(canvas, measure, mid.X - trueInwardX * Mm(offset),
          mid.Y - trueInwardY * Mm(offset), angle, LabelFontSize, MathF.Max(length - 1f, Mm(5d)),
          forbidden, false, null, true, false, MinMeasurePt)) return;
    }
    using var paint = CreateTextPaint(LabelFontSize, false, false, null);
    var measureWidth = paint.MeasureText(measure);
    // When the text is longer than the edge plus a small margin, it is tried horizontally and
    // pushed outward. If the inward vector is (1, 0), the shift is half the text width plus the
    // offset, which clears the edge entirely.
    if (length < measureWidth + Mm(2d)) {
      foreach (var offset in new float[] { 2f, 4f, 6f }) {
        var width = MathF.Abs(trueInwardX) * (measureWidth / 2f + Mm(offset))
          + MathF.Abs(trueInwardY) * Mm(offset + 1f);
        if (TryDrawLabel(canvas, measure, mid.X - trueInwardX * width, mid.Y - trueInwardY * width,
          0f, LabelFontSize, measureWidth + 2f, forbidden, false, null, false, false, 5.67f)) return;
      }
    }
    // The usual case draws along the edge on the outside, moving farther out across five steps.
    foreach (var offset in new float[] { Mm(2.6f), Mm(4.2f), Mm(6f), Mm(7.6f), Mm(9.2f) })
      if (TryDrawLabel(canvas, measure, mid.X - trueInwardX * offset, mid.Y - trueInwardY * offset, angle,
        LabelFontSize, MathF.Max(length - 4f, Mm(14d)), forbidden, false, null, true, false, MinMeasurePt))
        return;
    // The last resort is inside the lot. If these also collide, the measurement is not drawn.
    foreach (var offset in new float[] { Mm(2.6f), Mm(4.2f), Mm(6f) })
      if (TryDrawLabel(canvas, measure, mid.X + trueInwardX * offset, mid.Y + trueInwardY * offset, angle,
        LabelFontSize, MathF.Max(length - 2f, Mm(6d)), forbidden, false, null, true, false, MinMeasurePt)) return;
  }

  private static void DrawPartEdgeDimensions(SKCanvas canvas, UrbanScene scene, PlanTransform transform, List<SKRect> forbidden) {
    var measured = new List<Vector3d>();
    // Edges shared by adjacent parts have the same midpoint, so a midpoint within 0.02 m of one
    // already measured is skipped and the shared edge is labelled once. For example, MetersPerUnit
    // 0.001 gives a limit of 20 units.
    var nearLimit = 0.02d / scene.MetersPerUnit;
    foreach (var part in scene.Parts)
    foreach (var edge in part.Outline.Edges()) {
      if (measured.Any(point => (point - edge.Mid).Length < nearLimit)) continue;
      measured.Add(edge.Mid);
      DrawEdgeLabel(canvas, edge, part.Outline, transform,
        ReurbMemorial.Meters(edge.Length * scene.MetersPerUnit) + StringTable.kA(), forbidden);
    }
  }

  private static void DrawSideNeighborLabels(SKCanvas canvas, UrbanScene scene, PlanTransform transform,
      IReadOnlyList<Frontage> frontages, List<SKRect> labels) {
    var outline = scene.Outline;
    foreach (var side in scene.Sides)
    if (!side.Street && side.Index < outline.Count && side.Neighbor.Trim().Length != 0) {
      var edge = outline.Edge(side.Index);
      var normal = OutwardNormal(outline, edge);
      var start = transform.A(edge.Start);
      var end = transform.A(edge.End);
      var mid = transform.A(edge.Mid);
      var normalPoint = transform.A(edge.Mid + normal);
      var trueX = normalPoint.X - mid.X;
      var trueY = normalPoint.Y - mid.Y;
      var trueL = MathF.Max(0.001f, MathF.Sqrt((trueX * trueX) + (trueY * trueY)));
      trueX /= trueL; trueY /= trueL;
      var edgeLength = MathF.Sqrt(((end.X - start.X) * (end.X - start.X))
        + ((end.Y - start.Y) * (end.Y - start.Y)));
      var edgeAngle = NormalizeAngle(MathF.Atan2(end.Y - start.Y,
        end.X - start.X) * 180f / MathF.PI);
      var radians = edgeAngle * MathF.PI / 180f;
      // (ux, uy) is perpendicular to the edge direction and is used to stack the text lines across
      // the edge.
      var ux = -MathF.Sin(radians);
      var uy = MathF.Cos(radians);
      // The text zone is 92% of the edge on paper but never narrower than Mm(22d).
      var zoneWidth = MathF.Max(edgeLength * 0.92f, Mm(22d));
      var lines = new List<string> { side.Neighbor };
      using (var paint = CreateTextPaint(5.67f, false, true, null)) {
        if (paint.MeasureText(side.Neighbor) > zoneWidth) lines = WrapText(side.Neighbor, paint);
      }
      // Distances are tried outward from the edge. A nearer anchor that falls inside a frontage
      // stops the search for this side altogether, because the loop breaks rather than continues.
      foreach (var distance in new float[] { 8f, 11f, 14.5f, FooterHeightMm }) {
        var baseX = mid.X + trueX * Mm(distance);
        var baseY = mid.Y + trueY * Mm(distance);
        // The anchor is converted back to world coordinates because frontages are tested there.
        var labelAnchor = new Vector3d(transform.ToWorldX(baseX), transform.ToWorldY(baseY), 0d);
        if (frontages.Any(frontage => frontage.ContainsPoint(labelAnchor))) break;
        var hasReference = side.Reference.Length > 0;
        var parts = lines.Select(line => (Text: line, Pt: 5.67f, Bold: false)).ToList();
        if (hasReference) {
          parts.Add((side.Reference, 6f, false));
        }
        // One line with a reference gets two offsets, and a lone line gets a single zero offset
        // from new float[1], which puts it on the anchor. Two lines get two offsets, or three with
        // a reference.
        var offsets = lines.Count == 1
          ? (hasReference ? new[] { -Mm(1.6f), Mm(2.56f) } : new float[1])
          : (hasReference
            ? new[] { -Mm(3.3f), -Mm(0.6f), Mm(3.1f) }
            : new[] { -Mm(1.35f), Mm(1.35f) });
        var rectangles = parts
          .Select((part, i) => (part.Text, part.Pt, part.Bold,
            X: baseX + ux * offsets[i], Y: baseY + uy * offsets[i]))
          .ToList();
        // Each row is tested with the axis-aligned box of its rotated rectangle. At radians 0 the
        // extents are simply halfWidth and halfHeight, and at 90 degrees they swap.
        var fits = rectangles.All(row => {
          using var measure = CreateTextPaint(row.Pt, row.Bold, true, null);
          var halfWidth = MathF.Min(measure.MeasureText(row.Text), zoneWidth) / 2f;
          var halfHeight = row.Pt * 0.6f;
          var extentX = MathF.Abs(MathF.Cos(radians)) * halfWidth + MathF.Abs(MathF.Sin(radians)) * halfHeight;
          var extentY = MathF.Abs(MathF.Sin(radians)) * halfWidth + MathF.Abs(MathF.Cos(radians)) * halfHeight;
          var area = new SKRect(row.X - extentX, row.Y - extentY, row.X + extentX, row.Y + extentY);
          return !labels.Any(other => area.IntersectsWith(other));
        });
        if (fits) {
          var candidates = new List<SKRect>();
          foreach (var part in rectangles) {
            var rectangle = new List<SKRect>();
            // Each row gets a fresh empty collision list, so rows of one block are not tested
            // against each other again. Whatever the call leaves in that list is collected into
            // labels only after all rows are drawn.
            TryDrawLabel(canvas, part.Text, part.X, part.Y, edgeAngle,
              part.Pt, zoneWidth, rectangle, part.Bold, LineColor, true, false, 5.67f);
            candidates.AddRange(rectangle);
          }
          labels.AddRange(candidates);
          break;
        }
      }
    }
  }

  private static void DrawCenteredLotText(SKCanvas canvas, LotOutline outline, PlanTransform transform, string lotNumber,
      IReadOnlyList<string> lines, List<SKRect> labels) {
    var center = transform.A(outline.VisualCenter().Item1);
    SKRect bounds;
    using (var path = BuildLotPath(outline, transform)) bounds = path.Bounds;
    // The paint is released in the finally block even if drawing throws.
    var mainFont = CreateTextPaint(9.5f, true, false, null);
    try {
      // Text turns vertical only when the lot number plus FrameMarginMm is wider than the lot
      // bounds minus Mm(10d) and the lot is taller than it is wide.
      var useVertical = mainFont.MeasureText(lotNumber) + FrameMarginMm > bounds.Width - Mm(10d)
        && bounds.Height > bounds.Width;
      var availableLength = (useVertical ? bounds.Height : bounds.Width) - Mm(12d);
      var spacing = Mm(3.2f);
      var textHeight = spacing * lines.Count;
      var angle = useVertical ? -90f : 0f;
      var radians = angle * MathF.PI / 180f;
      // along is perpendicular to the text. At 0 degrees it is (0, 1), so lines stack downward,
      // and at -90 degrees it is (1, 0), so they stack to the right.
      var along = new SKPoint(-MathF.Sin(radians), MathF.Cos(radians));
      // Starting at minus half the block height centres the block. For example, with two lines and
      // spacing s, the number sits at -s and the lines at 0 and s.
      var half = -(textHeight / 2f);
      DrawFittedRotatedText(canvas, lotNumber, center.X + along.X * half, center.Y + along.Y * half,
        angle, 9.5f, availableLength, true, false, null);
      for (var index = 0; index < lines.Count; index++) {
        var offset = half + spacing * (index + 1);
        DrawFittedRotatedText(canvas, lines[index], center.X + along.X * offset,
          center.Y + along.Y * offset, angle, index == 0 ? 8f : 7f, availableLength, false, false, null);
      }
      // The reserved rectangle follows the text orientation, and its length is capped at Mm(50d)
      // in total.
      var collisionHalf = Math.Min(availableLength, Mm(50d)) / 2f;
      var collisionSide = (textHeight + spacing) / 2f + Mm(0.5d);
      labels.Add(useVertical
        ? new SKRect(center.X - collisionSide, center.Y - collisionHalf,
          center.X + collisionSide, center.Y + collisionHalf)
        : new SKRect(center.X - collisionHalf, center.Y - collisionSide,
          center.X + collisionHalf, center.Y + collisionSide));
    } finally { mainFont.Dispose(); }
  }

  private static (List<int> Vertices, (double MinX, double MinY, double MaxX, double MaxY) Bounds) ComputeEdgeGroupBounds(
      UrbanScene scene, IReadOnlyList<int> touchingVertices) {
    var outline = scene.Outline;
    var firstEdge = outline.Edge(touchingVertices[0]);
    // Requires a non-empty list. An edge counts as small up to three times the first edge's length
    // or 1.5 m, whichever is larger. For example, a 0.4 m first edge with MetersPerUnit 1 gives
    // max(1.2, 1.5) = 1.5.
    var smallEdge = Math.Max(firstEdge.Length * 3d, 1.5d / scene.MetersPerUnit);
    var extended = touchingVertices.Where(vertex => outline.Edge(vertex).Length <= smallEdge).ToList();
    var touchingSet = new HashSet<int>(touchingVertices);
    // Walks forward, then backward, from the first index with modulo wrap-around, adding
    // consecutive listed edges not already kept. It stops at a gap or at an edge already included.
    var following = (touchingVertices[0] + 1) % outline.Count;
    while (touchingSet.Contains(following) && !extended.Contains(following)) {
      extended.Add(following);
      following = (following + 1) % outline.Count;
    }
    var preceding = (touchingVertices[0] - 1 + outline.Count) % outline.Count;
    while (touchingSet.Contains(preceding) && !extended.Contains(preceding)) {
      extended.Add(preceding);
      preceding = (preceding - 1 + outline.Count) % outline.Count;
    }
    extended.Sort();
    var points = extended.SelectMany(vertex => new[] { outline.Edge(vertex).Start, outline.Edge(vertex).End });
    var (minX, minY, maxX, maxY) = GetBounds(points);
    var span = Math.Max(maxX - minX, maxY - minY);
    // Groups of one or two edges get a margin of 1.5 times their span so the inset shows
    // surroundings, while larger groups get 12%. Both are at least 0.6 m.
    var margin = extended.Count <= 2
      ? Math.Max(span * 1.5d, 0.6d / scene.MetersPerUnit)
      : Math.Max(span * 0.12d, 0.6d / scene.MetersPerUnit);
    return (extended, (minX - margin, minY - margin,
      maxX + margin, maxY + margin));
  }

  private static PageTile CreateDefaultLayout(UrbanScene scene, int scaleDenominator) => CreateLayout(scene, scaleDenominator,
    new SKSize(Mm(110d), Mm(80d)));

  private static PageTile CreateLayout(UrbanScene scene, int scaleDenominator, SKSize preferred) {
    var touchingVertices = FindLinkedEdgeIndices(scene, scaleDenominator);
    // A null result means no inset is needed, either because the scene is split or because no edge
    // is short on paper.
    if (scene.IsSplit || touchingVertices.Count == 0) return null;
    var adjusted = ComputeEdgeGroupBounds(scene, touchingVertices);
    var vertices = adjusted.Vertices;
    var bounds = adjusted.Bounds;
    var widthFactor = bounds.MaxX - bounds.MinX;
    var heightFactor = bounds.MaxY - bounds.MinY;
    var available = new SKSize(Mm(72d), Mm(56d));

    // Gives the paper length per drawing unit at the given scale denominator.
    float PaperMetersAt(int denominator) => Mm(scene.MetersPerUnit * 1000d / denominator);

    // The scaled bounds must fit with 12 units of margin across and 18 down.
    bool FitsSize(int denominator, float width, float height) =>
      widthFactor * PaperMetersAt(denominator) + Mm(12d) <= width
      && heightFactor * PaperMetersAt(denominator) + Mm(18d) <= height;

    // Only denominators below the main plan's are candidates, which means larger scales than the
    // main plan.
    var scales = PreferredEdgeIndices.Where(candidate => candidate < scaleDenominator).ToList();
    if (vertices.Count <= 2) {
      // Small groups take the first candidate fitting the fixed 72 by 56 area. A result of 0 means
      // none fit and falls back to PreferredEdgeIndices[0].
      var initialScale = scales.FirstOrDefault(candidate => FitsSize(candidate, available.Width, available.Height));
      return new PageTile(vertices, bounds,
        initialScale == 0 ? PreferredEdgeIndices[0] : initialScale, available);
    }
    var shortestEdge = vertices.Min(vertex => scene.Outline.Edge(vertex).Length * scene.MetersPerUnit);
    var fitScales = scales.Where(candidate => FitsSize(candidate, preferred.Width, preferred.Height)).ToList();
    // Fallback chain: the last fitting scale where the shortest edge is at least 10 mm on paper,
    // then at least 7.5 mm, then the first fitting scale, then the last candidate. For example, a
    // 2 m edge at 1:200 gives 2 * 1000 / 200 = 10 mm.
    var scale = fitScales.LastOrDefault(candidate => shortestEdge * 1000d / candidate >= 10d);
    scale = scale != 0 ? scale : fitScales.LastOrDefault(candidate => shortestEdge * 1000d / candidate >= 7.5d);
    scale = scale != 0 ? scale : fitScales.FirstOrDefault();
    scale = scale != 0 ? scale : scales.LastOrDefault(PreferredEdgeIndices[0]);
    // The inset grows to its content but is at least as wide as the default area and at least
    // Mm(40d) tall.
    var drawingSize = new SKSize(Math.Max(available.Width,
      (float)(widthFactor * PaperMetersAt(scale)) + Mm(12d)),
      Math.Max(Mm(40d), (float)(heightFactor * PaperMetersAt(scale)) + Mm(18d)));
    return new PageTile(vertices, bounds, scale, drawingSize);
  }

  private static (SKPoint Center, float Radius, SKPoint Line) ComputeCalloutAnchor(UrbanScene scene, PlanTransform transform,
      IReadOnlyList<int> vertices) {
    var bounds = ComputeEdgeGroupBounds(scene, vertices).Bounds;
    var center = transform.A(new Vector3d((bounds.MinX + bounds.MaxX) / 2d, (bounds.MinY + bounds.MaxY) / 2d, 0d));
    // The circle encloses half of the larger bounds span at the current zoom, plus Mm(1d).
    var radius = (float)(Math.Max(bounds.MaxX - bounds.MinX, bounds.MaxY - bounds.MinY) / 2d * transform.Zoom) + Mm(1d);
    var origin = transform.A(scene.Outline.Centroid);
    var towardX = center.X - origin.X;
    var towardY = center.Y - origin.Y;
    var towardLength = MathF.Max(0.001f, MathF.Sqrt(towardX * towardX + towardY * towardY));
    // The direction from the lot centroid toward the group is turned by 0.6 rad. The label point
    // sits Mm(3d) beyond the circle along that direction, plus 3 units downward.
    const float NearHorizontalRadians = 0.6f;
    var deviationX = towardX / towardLength * MathF.Cos(NearHorizontalRadians)
      - towardY / towardLength * MathF.Sin(NearHorizontalRadians);
    var deviationY = towardX / towardLength * MathF.Sin(NearHorizontalRadians)
      + towardY / towardLength * MathF.Cos(NearHorizontalRadians);
    return (center, radius, new SKPoint(
      center.X + deviationX * (radius + Mm(3d)),
      center.Y + deviationY * (radius + Mm(3d)) + 3f));
  }

  private static void AddCalloutRects(UrbanScene scene, PlanTransform transform, IReadOnlyList<int> vertices, List<SKRect> labels) {
    // This reserves the same circle and label point that DrawDashedAnchorCircle draws, because
    // both derive them from ComputeCalloutAnchor.
    var arrow = ComputeCalloutAnchor(scene, transform, vertices);
    var center = arrow.Center;
    var radius = arrow.Radius;
    var arrowLine = arrow.Line;
    labels.Add(new SKRect(arrowLine.X - Mm(2d), arrowLine.Y - Mm(3.5),
      arrowLine.X + Mm(2d), arrowLine.Y + Mm(1d)));
    var arrowSpace = new SKRect(center.X - radius, center.Y - radius, center.X + radius, center.Y + radius);
    labels.Add(arrowSpace);
  }

  private static bool TryPlaceInCorner(SKCanvas canvas, UrbanScene scene, PlanTransform transform, SKRect work,
      int scaleDenominator, IReadOnlyList<int> vertices, List<SKRect> labels) {
    var outline = scene.Outline;
    var method = CreateDefaultLayout(scene, scaleDenominator);
    // A null layout means there is nothing to inset, which is reported as success.
    if (method == null) return true;
    var drawingSize = method.Size;
    // The corners are tried in order: bottom-left, bottom-right, top-left, top-right, each Mm(10d)
    // inside the work area. Skia's y axis grows downward.
    SKRect[] options = {
      new SKRect(work.Left + Mm(10d), work.Bottom - Mm(10d) - drawingSize.Height,
        work.Left + Mm(10d) + drawingSize.Width, work.Bottom - Mm(10d)),
      new SKRect(work.Right - Mm(10d) - drawingSize.Width, work.Bottom - Mm(10d) - drawingSize.Height,
        work.Right - Mm(10d), work.Bottom - Mm(10d)),
      new SKRect(work.Left + Mm(10d), work.Top + Mm(10d),
        work.Left + Mm(10d) + drawingSize.Width, work.Top + Mm(10d) + drawingSize.Height),
      new SKRect(work.Right - Mm(10d) - drawingSize.Width, work.Top + Mm(10d),
        work.Right - Mm(10d), work.Top + Mm(10d) + drawingSize.Height) };
    SKRect contour;
    using (var path = BuildLotPath(outline, transform)) contour = path.Bounds;
    // Inflating the lot bounds by Mm(6d) keeps the inset clear of the lot drawing.
    contour.Inflate(Mm(6d), Mm(6d));
    // Casting to nullable lets FirstOrDefault report no free corner as null instead of an empty
    // rectangle.
    var drawingArea = options.Cast<SKRect?>().FirstOrDefault(area =>
      !area.Value.IntersectsWith(contour)
      && labels.All(label => !area.Value.IntersectsWith(label)));
    if (drawingArea is null) return false;
    // The callout circle is drawn before the inset, and the inset area is reserved only once it
    // has been drawn.
    DrawDashedAnchorCircle(canvas, scene, transform, vertices);
    DrawPlanSheet(canvas, scene, drawingArea.Value, method, StringTable.CGT());
    labels.Add(drawingArea.Value);
    return true;
  }

  private static void DrawDashedAnchorCircle(SKCanvas canvas, UrbanScene scene, PlanTransform transform,
      IReadOnlyList<int> vertices) {
    var (center, radius, labelPoint) = ComputeCalloutAnchor(scene, transform, vertices);
    // The dash pattern is Mm(1.2f) on and Mm(0.8f) off, starting at phase 0.
    using (var dash = SKPathEffect.CreateDash(new[] { Mm(1.2f), Mm(0.8f) }, 0f))
    using (var circle = new SKPaint {
      IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 0.5f, PathEffect = dash
    }) {
      canvas.DrawCircle(center, radius, circle);
    }
    DrawCenteredText(canvas, StringTable.aLE(), labelPoint.X, labelPoint.Y, 8f, true, false, null);
  }
}
