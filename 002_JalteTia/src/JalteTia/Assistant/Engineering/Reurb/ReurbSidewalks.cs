using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Polygonize;
using NetTopologySuite.Operation.Union;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

public static class ReurbSidewalks {

  public static List<ReurbSidewalk> Measure ( ReurbContext c ) {
    var list = new List<ReurbSidewalk> ();
    // A missing nucleus or a non-positive StreetReach falls back to 30 meters, which is then
    // turned into drawing units.
    double reachBox = (c.Nucleus ?? new ReurbNucleus()).StreetReach is > 0 and var rf ? rf : 30.0;
    double reach = reachBox / c.MetersPerUnit;

    // What else is in the model as an edge of a block: a curb, the road's centre line.
    var curbs = c.Curbs;
    var axes = c.Axes;

    var found = new List<(int Index, string Street, int Side, double Measured)> ();

    foreach (var lot in c.Ordered ()) {
      var outline = c.Outline ( lot );
      if (outline is null) continue;

      var sides = ReurbConfrontantBook.SidesOf ( c , lot );
      // Only lots whose first recorded side faces a street are measured, and outline edge 0 is
      // taken as that front face.
      if (sides is not { Count: >= 1 } || sides[ 0 ] is not { Street: true } front) continue;

      var first = outline.Edge ( 0 );
      var inward = LotSides.Inward ( first );

      // Cast from the middle of the face, away from the lot.
      var from = new Vector3d ( -inward.X , -inward.Y , 0 );
      var origin = first.PointAt ( 0.5 );
      double? toCurb = null;
      var to = origin;

      if (curbs.Count > 0) {
        double limit = reach;

        foreach ((Vector3d A, Vector3d B) s in curbs) {
          if (ReurbContext.RayIntersection ( origin , from , s.A , s.B ) is { } h && h < limit) limit = h;
        }

        // A curb hit counts only when no road axis lies before it. A curb beyond the axis belongs
        // to the opposite side of the street, so the width stays unmeasured.
        if (limit < reach && !axes.Any ( a => CrossesAxis ( a.Points , origin , from , limit ) )) {
          toCurb = c.Meters ( limit );
          to = origin + from * limit;
        }
      }

      // The street recorded for this face.

      var recorded = ReurbLists.Fold ( front.Auto );

      // And the road axis of that street, with the side of it the face lies on.

      var record = axes
      .Where ( a => ReurbLists.Fold ( a.Name ) == recorded )
      .ToList();
      if (record.Count > 0) {
        var line = record.SelectMany( g => Enumerable.Range(0, g.Points.Count -1).Select( i => (g.Points[i], g.Points[i+1])))
        .MinBy(s => LotGeometry.DistanceToSegment(origin, s.Item1, s.Item2));
        // This is the sign of the cross product. 1 means the face's midpoint lies left of, or on,
        // the axis segment's direction, and -1 means right, so opposite faces of one street land
        // in different groups.
        int side = (line.Item2.X - line.Item1.X) * (origin.Y - line.Item1.Y) -
        (line.Item2.Y - line.Item1.Y) * (origin.X - line.Item1.X) >= 0 ? 1 : -1;
        // list.Count is read before the Add below, so Index is this lot's position in list.
        found.Add((list.Count, recorded, side, c.Meters( LotGeometry.DistanceToSegment( origin, line.Item1, line.Item2))));
      }

      list.Add ( new ReurbSidewalk ( lot,
                                     front.Neighbor,
                                     c.Meters ( first.Length ),toCurb, null, origin, to ) );
    }

    // A face's setback is its distance to the axis less the median of the faces on the same
    // side of the same street.

    foreach (IGrouping<(string, int), (int, string, int, double Measured)> side in found.GroupBy (
      x => (x.Street, x.Side) )) {
      var sorted = side.Select ( x => x.Measured ).Order ().ToList ();
      // The median is the upper middle value for even counts. For distances 2, 3, 5 and 9 it picks
      // 5, so the setbacks are -3, -2, 0 and 4. Faces nearer the axis than the median get negative
      // setbacks.
      double deepest = sorted[sorted.Count / 2];

      foreach ((int index, _, _, double measured) in side) {
        list[ index ] = list[ index ] with { Setback = measured - deepest };
      }
    }

    return list;
  }

  /// <summary>Whether the ray from `origin` along `direction` meets the line `points` within `reach`.</summary>

  static bool CrossesAxis ( IReadOnlyList<Vector3d> points, Vector3d origin, Vector3d direction, double reach ) {
    for (int k = 0; k + 1 < points.Count; k++) {
      if (ReurbContext.RayIntersection(origin, direction, points[k], points[k + 1]) is { } l && l < reach) return true;
    }

    return false;
  }

  /// <summary>The sidewalk Measure gives one lot, or none.</summary>

  public static ReurbSidewalk? Of ( ReurbContext c , ReurbLot lot ) => Measure ( c )
    .FirstOrDefault ( x => x.Lot.Polyline.Handle == lot.Polyline.Handle );

  /// <summary>The measured widths against the nucleus's minimum and maximum; where no width was
  /// measured, the setback against the maximum.</summary>

  public static List<ReurbIssue> Check ( ReurbContext c ) {
    var found = new List<ReurbIssue> ();
    var nucleus = c.Nucleus ?? new ReurbNucleus();

    foreach (ReurbSidewalk sw in Measure ( c )) {
      var eye = (sw.From + sw.To) * 0.5;

      if (sw.Width is { } width) {
        // The half-centimetre tolerance lets a width that rounds to the limit pass. Each continue
        // keeps a sidewalk to one issue at most.
        if (nucleus.MinSidewalk > 0 && width < nucleus.MinSidewalk - 0.005) {
          found.Add ( new ReurbIssue ( "dim.sidewalk.minimum" ,
                                       $"Calçada de {sw.Lot.Title}: largura média de {
                                         LotGeometry.Meters ( width )} mete abaixo da mínima de {
                                         LotGeometry.Meters ( nucleus.MinSidewalk )}" ,
                                       sw.Lot.Polyline.Handle , eye ) );
          continue;
        }

        if (nucleus.MaxSidewalk > 0 && width > nucleus.MaxSidewalk + 0.005) {
          found.Add ( new ReurbIssue ( "dim.sidewalk.maximum" ,
                                       $"Calçada de {sw.Lot.Title}: largura média de {
                                         LotGeometry.Meters ( width )} mete acima da máxima de {
                                         LotGeometry.Meters ( nucleus.MaxSidewalk )}" ,
                                       sw.Lot.Polyline.Handle , eye ) );
          continue;
        }
      }

      // Where no width could be measured, a setback past the maximum is reported instead.
      if (sw.Width is null && sw.Setback is { } setback) {
        if (nucleus.MaxSidewalk > 0 && setback > nucleus.MaxSidewalk + 0.005) {
          found.Add ( new ReurbIssue ( "dim.sidewalk.maximum" ,
                                       $"Calçada de {sw.Lot.Title}: recuo de {LotGeometry.Meters ( setback )} para {
                                         ReurbStreetKinds.WithArticle ( sw.Street )} ultrapassa o máximo de {
                                         LotGeometry.Meters ( nucleus.MaxSidewalk )}" ,
                                       sw.Lot.Polyline.Handle , eye ) );
        }
      }
    }

    return found;
  }

  /// <summary>One via's every segment as one polygon, or none.</summary>

  public static Geometry? Shape ( ReurbContext c , ReurbVia via ) {
    // Outlines are densified and made valid before union, so curved segments survive as polygons.
    var list = via.Segments.Select ( c.Outline ).OfType<LotOutline>()
    .Select ( g => GeometryOps.Valid ( GeometryOps.Polygon ( g.Densify ( 0.01 ) ) ) )
    .ToList();

    return list.Count switch {
         0 => null,
         1 => list[ 0 ],
         _ => GeometryOps.Union ( list ),
       };
  }

  /// <summary>The pavement of this via's carriageway: the polygon's area, and either the area of its
  /// strips free of parking or the recorded roadway width times the axis length, whichever can be
  /// found.</summary>

  public static ReurbRoadway? Roadway(ReurbContext c, ReurbVia via)
  {
      var g = Shape(c, via);
      if (g is null || g.Area <= 0)
          return null;

      var area = c.SquareMeters(g.Area);

      if (FreeWidth(c, g) is { } free)
      {
          return new ReurbRoadway(area, c.SquareMeters(free), false);
      }

      var leng = via.Segments.Select(s => s.Data.Roadway.GetValueOrDefault()).FirstOrDefault(v => v > 0);

      // The recorded roadway width times the axis length gives the pavement. For example, 6 m over
      // 100 m gives 600 m², which is then capped at the polygon's own area. The first segment with
      // a positive width supplies it.
      return leng <= 0 ? null :
      AxisLength ( c , via , g ) is var len and > 0
      ? new ReurbRoadway(area, Math.Min(area, leng * c.Meters(len) ), true)
      : null;
  }

  /// <summary>The length of the via's axis inside its shape; where it has no axis, the lengths of its
  /// segments' minimum rectangles added up.</summary>

  public static double AxisLength ( ReurbContext c , ReurbVia via , Geometry? shape = null ) {
    shape ??= Shape ( c , via );
    var axes = c.Axes.Where ( g => g.Key == via.Key ).ToList ();

    if (axes.Count > 0 && shape is not null) {
      // A 5 cm buffer keeps an axis drawn along the shape's edge from being cut away by rounding.
      var strip = shape.Buffer ( 0.05 / c.MetersPerUnit );
      return axes.Sum ( g => GeometryOps.Line ( g.Points ).Intersection ( strip ).Length );
    }

    return via.Segments.Select ( c.Outline ).OfType<LotOutline> ()
      .Sum ( g => LotGeometry.MinimumRectangle ( g.Densify ( 0.01 ) ).Item2 );
  }

  /// <summary>
  /// The area of the carriageway strips, cut by the curbs, that do not run along a lot or an open
  /// area; or none where no such split into free and edged strips is found.
  /// </summary>

  static double? FreeWidth(ReurbContext c, Geometry area)
    {
        var bounds = area.EnvelopeInternal;

        var curbs = c.Curbs
        .Where(s => bounds.Intersects(new Envelope(s.A.X, s.B.X, s.A.Y, s.B.Y))).ToList();

        if (curbs.Count == 0) return null;

        // Each curb is stretched 2 cm past both ends so it reaches the boundary and the
        // polygonizer can close strips against it.
        double joint = 0.02 / c.MetersPerUnit;
        var lines = new List<Geometry> { area.Boundary };
        var bubble = area.Buffer(joint);

        foreach (var (A, B) in curbs)
        {
            var d = B - A; var l = Math.Sqrt(d.X * d.X + d.Y * d.Y);
            if (l < 1e-9) continue;
            var u = d * (1 / l);
            var piece = GeometryOps.Line(new[] { A - u * joint, B + u * joint })
                .Intersection(bubble);
            if (!piece.IsEmpty) lines.Add(piece);
        }

        if (lines.Count < 2) return null;

        var built = new Polygonizer();
        built.Add(UnaryUnionOp.Union(lines));
        var strips = built.GetPolygons().OfType<Polygon>()
            .Where(p => bubble.Covers(p.InteriorPoint)).ToList();

        if (strips.Count < 2) return null;

        var arms = new List<Geometry>();
        foreach (var d in c.Lots)
        {
            var model = c.Outline(d);
            if (model is null || !GeometryOps.Envelope(model.Vertices).Intersects(bounds)) continue;
            arms.Add(GeometryOps.Polygon(model.Densify(0.01)).Boundary);
        }

        foreach (var areaD in c.Areas.Where(a => !a.IsStreet))
        {
            var model = c.Outline(areaD);
            if (model is null || !GeometryOps.Envelope(model.Vertices).Intersects(bounds)) continue;
            arms.Add(GeometryOps.Polygon(model.Densify(0.01)).Boundary);
        }

        if (arms.Count == 0) return null;
        var raised = GeometryOps.Factory.BuildGeometry(arms);

        // A strip counts as edged once at least half a meter of its outline runs within the joint
        // of a lot or open-area boundary. The loop below stops as soon as that is reached.
        double minStrip = 0.5 / c.MetersPerUnit;
        double free = 0, edged = 0;

        foreach (var strip in strips)
        {
            double raisedLen = 0;
            var outer = strip.ExteriorRing.Coordinates;
            for (int i = 0; i + 1 < outer.Length && raisedLen < minStrip; i++)
            {
                var mid = GeometryOps.Factory.CreatePoint(new Coordinate(
                    (outer[i].X + outer[i + 1].X) / 2,
                    (outer[i].Y + outer[i + 1].Y) / 2));
                // The midpoint of each ring edge stands for the whole edge when testing nearness
                // to a boundary.
                if (raised.Distance(mid) <= joint)
                    raisedLen += outer[i].Distance(outer[i + 1]);
            }
            if (raisedLen >= minStrip) edged += strip.Area;
            else free += strip.Area;
        }

        // Both kinds must really exist. The free part must exceed 1% of the area and the edged
        // part 0.1%; otherwise no split is reported.
        return free > area.Area * 0.01 && edged > area.Area * 0.001 ? free : null;
    }

  /// <summary>The widths reached along one via: stations from its axis, each cutting its perpendicular,
  /// or, where it has no axis, stations across each segment's minimum rectangle.</summary>

  public static ReurbWidths? Widths ( ReurbContext c , ReurbVia via ) {
    if (Shape ( c , via ) is not { } sw) return null;
    double m2u = c.MetersPerUnit;
    double reach = Math.Max ( sw.EnvelopeInternal.Width , sw.EnvelopeInternal.Height ) + 1;
    var crossings = c.CrossingOutlines;
    var found = new List<double> ();

    void Cast(Vector3d origin , Vector3d heading) {
      // Stations inside a crossing are skipped so that the crossing's extent is not read as a
      // street width.
      if (crossings.Any ( g => g.Contains ( origin ) )) return;

      var piece = GeometryOps.Line ( new[] { origin - heading * reach , origin + heading * reach } )
        .Intersection ( sw );

      // Only the piece through the station itself counts as the width there.

      var middle = GeometryOps.Point ( origin );
      for (int i = 0; i < piece.NumGeometries; i++) {
        if (piece.GetGeometryN ( i ) is LineString middleside
            && !middleside.IsEmpty
            && middleside.Distance ( middle ) <= 0.02 / m2u) {
          found.Add ( middleside.Length * m2u );
          return;
        }
      }
    }

    bool ownsAxis = c.Axes.Any ( g => g.Key == via.Key );
    if (ownsAxis) {
      // A station every two meters of centre line, and no more than about four hundred along one axis.

      foreach (ReurbAxis ax in c.Axes.Where ( g => g.Key == via.Key )) {
        // For example, a 2000 m axis gets a 5 m pitch, which is 400 stations. Shorter axes keep
        // the 2 m pitch.
        double pitch = Math.Max ( 2 / m2u , ax.Length / 400 );
        // The first station sits half a pitch in. station carries the distance already walked, so
        // spacing stays even across vertices.
        double station = 0, next = pitch / 2;

        for (int i = 0; i + 1 < ax.Points.Count; i++) {
          var A = ax.Points[ i ];
          var u = ax.Points[ i + 1 ] - A;
          double length = Math.Sqrt ( u.X * u.X + u.Y * u.Y );

          // Zero-length segments are skipped without advancing the station.
          if (length >= 1E-9) {
            var v = u * ( 1.0 / length );

            while (next <= station + length) {
              Cast ( A + v * (next - station) , new Vector3d ( -v.Y , v.X , 0 ) );
              next += pitch;
            }

            station += length;
          }
        }
      }
    }
    else {
      foreach (LotOutline Geo in via.Segments.Select ( c.Outline ).OfType<LotOutline>()) {
        var ring = Geo.Densify ( 0.01 );
        var (angle, length, _) = LotGeometry.MinimumRectangle ( ring );
        var along = new Vector3d ( Math.Cos ( angle ) , Math.Sin ( angle ) , 0 );
        var short_ = new Vector3d ( -along.Y , along.X , 0 );
        var xs = ring.Select ( a => a.X * along.X + a.Y * along.Y ).ToList();
        var ys = ring.Select ( a => a.X * short_.X + a.Y * short_.Y ).ToList();
        double lo = xs.Min (), hi = xs.Max ();
        double across = (ys.Min () + ys.Max ()) / 2;
        // This gives one station per two meters of rectangle length, clamped between 4 and 200.
        int stations = Math.Clamp ( (int) (length * m2u / 2) , 4 , 200 );

        for (int i = 0; i < stations; i++) {
          // Stations are spread over the middle 80% only, keeping away from the rounded or skewed
          // ends. With 4 stations they fall at 20%, 40%, 60% and 80% of the span.
          double s = lo + (hi - lo) * (0.1 + 0.8 * (i + 0.5) / stations);
          // The origin is rebuilt from its coordinates along the rectangle's own axes.
          var origin = along * s + short_ * across;
          if (!crossings.Any ( g => g.Contains ( origin ) )) {
            var piece = GeometryOps.Line ( new[] { origin - short_ * reach , origin + short_ * reach } )
              .Intersection ( sw );
            double longest = 0;
            // Here the longest piece is the width, since no axis marks which piece is central.
            for (int k = 0; k < piece.NumGeometries; k++) longest = Math.Max ( longest , piece.GetGeometryN ( k ).Length );
            if (longest > 0) found.Add ( longest * m2u );
          }
        }
      }
    }

    // Widths are in meters. Null means no station produced a width.
    return found.Count == 0 ? null : new ReurbWidths ( found.Min () , found.Max () , found.Average () );
  }
}
