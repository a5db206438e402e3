/*
 * Builds pavement outlines for streets and a roundabout and fits a green strip inside a plot, all
 * with NetTopologySuite buffers and overlays. New outlines become closed polylines added to the
 * transaction on layers resolved through ToolCatalog3. Existing polylines and labels under an area
 * to keep clear are cut back or erased. Shortfalls in green and institutional area relative to the
 * plot decide a lot's use. Point rings are read from and written to JSON arrays, and sidewalk
 * edges are traced from obstacles inside the plot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Buffer;
using NetTopologySuite.Operation.Linemerge;
using NetTopologySuite.Operation.Overlay;
using NetTopologySuite.Operation.Union;
using NetTopologySuite.Operation.Valid;
using NetTopologySuite.Simplify;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace Subdivision2 {

internal static partial class PolylineTools {
    /// <summary>
    /// Buffers the axis by half the width with flat ends and clips it to the plot. Buffered
    /// crossings, keepOut and a band around the plot edge are then cut out. Each remaining region
    /// is opened by 0.45 × width, that is, shrunk and then regrown. For width 10 the inset is 4.5,
    /// so any neck narrower than 9 disappears and corners are rounded.
    /// </summary>
    private static List<Polyline> CreateStreetPolylines(ToolContext context, Transaction transaction, Polygon plot, LineString axis, double width, double crossingWidth, IReadOnlyList<Geometry> crossings, Geometry keepOut) {
        var list = new List<Polyline>();
        // A zero or negative width returns an empty list and adds nothing to the transaction.
        if (width <= 0.0) {
            return list;
        }
        Geometry geometry = GeometryOps.Overlay(axis.Buffer(width / 2.0, new BufferParameters() {
            EndCapStyle = EndCapStyle.Flat
        }), plot, SpatialFunction.Intersection);
        var obstacles = crossings.Select((Geometry g) => g.Buffer(crossingWidth / 2.0, 6)).ToList();
        if (keepOut != null) {
            obstacles.Add(keepOut);
        }
        // The 3-unit band keeps pavement 3 units inside the plot edge.
        obstacles.Add(plot.Boundary.Buffer(3.0));
        geometry = GeometryOps.Overlay(geometry, GeometryOps.Union(obstacles), SpatialFunction.Difference);
        double inset = width * 0.45;
        Layer orCreate = ToolCatalog3.ResolveLayer(context, transaction, ToolStrings.PavementLayer());
        foreach (PlanarRegion region in GeometryOps.Regions(geometry)) {
            // Only the shell of each region is used, so holes are filled before the opening.
            Geometry smoothed = GeometryOps.Polygon(region.Shell).Buffer(-inset)
                .Buffer(inset, 6);
            // Pieces under 12 square units left after the opening are dropped.
            foreach (PlanarRegion piece in GeometryOps.Regions(smoothed).Where((PlanarRegion h) => h.Area >= 12.0)) {
                Polyline polyline = CreateClosedPolyline(orCreate, piece.Shell);
                transaction.Add(polyline);
                list.Add(polyline);
            }
        }
        return list;
    }

    private static Geometry BuildStreetBlock(ToolContext context, Transaction transaction, Polygon plot, Vector3d center, double depth, PlanningParameters parameters, IReadOnlyList<Geometry> streets) {
        // The inner radius is half the depth, held to 8–14, and the ring is at least 9 wide. For
        // depth 20 and street width 12: inner 10, ring 9, outer 19.
        double innerRadius = Math.Clamp(depth * 0.5, 8.0, 14.0);
        double ringWidth = Math.Max(parameters.StreetWidth * 0.75, 9.0);
        double outerRadius = innerRadius + ringWidth;
        Geometry geometry = GeometryOps.Point(center).Buffer(outerRadius, 24);
        // This check comes before anything is added, so a roundabout that does not fit inside the
        // plot shrunk by FrontMin leaves no entities and returns null.
        if (!plot.Buffer(0.0 - parameters.FrontMin).Contains(geometry)) {
            return null;
        }
        Layer orCreate = ToolCatalog3.ResolveLayer(context, transaction, ToolStrings.RoundaboutLayer());
        Layer orCreate2 = ToolCatalog3.ResolveLayer(context, transaction, ToolStrings.PavementLayer());
        transaction.Add(CreateClosedPolyline(orCreate, GeometryOps.Regions(geometry)[0].Shell));
        transaction.Add(CreateClosedPolyline(orCreate2, GeometryOps.Regions(GeometryOps.Point(center).Buffer(innerRadius, 24))[0].Shell));
        foreach (Geometry street in streets) {
            // Each street is clipped to a circle 12 beyond the ring and then has a circle 2 beyond
            // the ring removed. This leaves only the short stub that runs toward the roundabout.
            foreach (LineString nearPart in ExtractLineStrings(GeometryOps.Overlay(street, GeometryOps.Point(center).Buffer(outerRadius + 12.0), SpatialFunction.Intersection))) {
                foreach (LineString stub in ExtractLineStrings(GeometryOps.Overlay(nearPart, GeometryOps.Point(center).Buffer(outerRadius + 2.0), SpatialFunction.Difference))) {
                    // Each stub becomes a thin strip no wider than 1.2 on each side. It is drawn
                    // only when the buffer yields exactly one region.
                    Geometry strip = stub.Buffer(Math.Min(1.2, parameters.StreetWidth / 8.0), 6);
                    List<PlanarRegion> list = GeometryOps.Regions(strip);
                    if (list != null && list.Count == 1) {
                        PlanarRegion planarRegion = list[0];
                        if (planarRegion != null) {
                            transaction.Add(CreateClosedPolyline(orCreate2, planarRegion.Shell));
                        }
                    }
                }
            }
        }
        // The returned circle, 2 beyond the ring, is the area the caller can keep clear.
        return GeometryOps.Point(center).Buffer(outerRadius + 2.0, 24);
    }

    private static (Polygon Ring, Geometry Circle)? TryFitGreenStrip(Polygon plot, LineString plaza, Vector3d midp, Vector3d ondir, PlanningParameters parameters) {
        // The half-width is 0.7 × depth, held to 12–20. The target area is half the required green
        // share, held between 4·hw² and 9000, or 6·hw² when no green minimum is set.
        double halfWidth = Math.Clamp(parameters.Depth * 0.7, 12.0, 20.0);
        double ringWidth = Math.Max(parameters.StreetWidth * 0.75, 9.0);
        double area = ((parameters.GreenMinPct > 0.0) ? Math.Clamp(plot.Area * parameters.GreenMinPct / 100.0 * 0.5, 4.0 * halfWidth * halfWidth, 9000.0) : (6.0 * halfWidth * halfWidth));
        // The usable plaza length must hold at least 2.5 half-widths, or no strip is tried.
        if (plaza.Length * MaxSegmentRatio < 2.5 * halfWidth) {
            return null;
        }
        // For hw 14 and no green minimum, the area is 1176 and the length is 1176/28 = 42. The
        // offset is then 21 − 14 = 7, and buffering that 14-long segment by 14 gives a 42-long
        // rounded strip.
        double length = Math.Clamp(area / (2.0 * halfWidth), 2.5 * halfWidth, plaza.Length * MaxSegmentRatio);
        double offset = Math.Max(0.5, length / 2.0 - halfWidth);
        Geometry geometry = GeometryOps.Line(new ReadOnlyArray<Vector3d>(new Vector3d[2] { midp - ondir * offset, midp + ondir * offset })).Buffer(halfWidth, 12);
        Geometry outline = geometry.Buffer(ringWidth, 12);
        // The first item is the strip itself. The second is the strip widened by the ring width,
        // and it must fit inside the plot shrunk by FrontMin.
        if (geometry is Polygon ring && plot.Buffer(0.0 - parameters.FrontMin).Contains(outline)) {
            return (Ring: ring, Circle: outline);
        }
        return null;
    }

    /// <summary>
    /// Polylines on visible layers or with no layer that touch avoid are replaced by their parts
    /// outside avoid. Only parts at least 0.5 long are kept, and each keeps the layer and linetype.
    /// Bulges are not carried over, so the new vertices are joined by straight segments.
    /// </summary>
    private static void EraseOverlappingEntities(ToolContext context, Transaction transaction, Geometry avoid, IEnumerable<Entity> created) {
        Document document = context.Document;
        // Reference equality keeps the entities created by this run from being cut, even if Equals
        // is overridden.
        HashSet<Entity> only = new HashSet<Entity>(created, ReferenceEqualityComparer.Instance);
        // The query is turned into a list first, so the loop walks a fixed set while the
        // transaction adds and erases entities.
        foreach (Entity entity in document.CurrentSpace.Entities.Where(delegate (Entity e) {
            // An entity with no layer is treated as visible.
            Layer? layerState4 = e.Layer;
            return ((layerState4 == null) || layerState4.IsOn)
                && (e is Polyline) && !only.Contains(e);
        }).ToList()) {
            Geometry geometry = CoordinateTransformTool.ToLineGeometry(entity);
            if (!geometry.Intersects(avoid)) {
                continue;
            }
            foreach (LineString remainder in from t in ExtractLineStrings(GeometryOps.Overlay(geometry, avoid, SpatialFunction.Difference))
                                             where t.Length >= 0.5
                                             select t) {
                Polyline polyline = new Polyline(entity.Layer, PolylineKind.Lightweight) {
                    LineTypeName = entity.LineTypeName,
                    LineTypeScale = entity.LineTypeScale
                };
                polyline.Vertices.AddRange(remainder.Coordinates.Select((Coordinate c) => new PolylineVertex(new Vector3d(c.X, c.Y), 0.0)));
                transaction.Add(polyline);
            }
            transaction.Erase(entity);
        }
        // Only Text and MText on the label layer, matched without regard to case, are checked. A
        // label is erased when its insert point lies inside avoid.
        foreach (Entity label in document.CurrentSpace.Entities.Where((Entity e) => e.Layer.Name.Equals(ToolStrings.LabelLayer(), StringComparison.OrdinalIgnoreCase)).ToList()) {
            Vector3d? insertPoint;
            switch (label) {
            case JalteTia.Core.Entities.Text text:
                insertPoint = text.InsertPoint;
                break;
            case MText mText:
                insertPoint = mText.InsertPoint;
                break;
            default:
                insertPoint = null;
                break;
            }
            if (insertPoint.HasValue) {
                if (avoid.Contains(GeometryOps.Point(insertPoint.Value))) {
                    transaction.Erase(label);
                }
            }
        }
    }

    /// <summary>
    /// The result is the required green area, minus open-space area, minus green area capped at
    /// GreenAppMaxPct. For a 10000 plot at 10% and 5%: required 1000, open space 300, green 800
    /// capped to 500, so the shortfall is 200. A negative value means a surplus.
    /// </summary>
    internal static double GreenAreaShortfall(Document doc, Polygon plot, PlanningParameters parameters) {
        List<(string, Entity, Geometry)> data = BlockSubdivisionTool.FindOverlappingLots(doc, plot);
        double greenArea = (from d in data
                            where d.Item1.Equals(ToolStrings.GreenAreaUse(), StringComparison.OrdinalIgnoreCase)
                            select d).Sum<(string, Entity, Geometry)>(d => d.Item3.Area);
        return plot.Area * parameters.GreenMinPct / 100.0 - (from d in data
                                                             where d.Item1.Equals(ToolStrings.OpenSpaceUse(), StringComparison.OrdinalIgnoreCase)
                                                             select d).Sum<(string, Entity, Geometry)>(d => d.Item3.Area) - Math.Min(greenArea, plot.Area * parameters.GreenAppMaxPct / 100.0);
    }

    /// <summary>
    /// The institutional use is chosen when remain is large enough and at most 5% above the
    /// institutional deficit. Otherwise green is tried, then the ordinary lot use. With forceOre
    /// set, null is returned instead of the lot use.
    /// </summary>
    internal static string ClassifyLot(Document doc, Polygon plot, PlanningParameters parameters, double remain, bool forceOre = false) {
        List<(string, Entity, Geometry)> data = BlockSubdivisionTool.FindOverlappingLots(doc, plot);
        double institutionalMissing = plot.Area * parameters.InstitutionalMinPct / 100.0 - (from d in data
                                                                                             where d.Item1.Equals(ToolStrings.InstitutionalAreaUse(), StringComparison.OrdinalIgnoreCase)
                                                                                             select d).Sum<(string, Entity, Geometry)>(d => d.Item3.Area);
        double institutionalRequired = plot.Area * parameters.InstitutionalMinPct / 100.0;
        if (remain >= Math.Max(3.0 * parameters.AreaMin, institutionalRequired / 3.0) && remain <= institutionalMissing * 1.05) {
            return ToolStrings.InstitutionalUse();
        }
        double greenRequired = plot.Area * parameters.GreenMinPct / 100.0;
        // Taking off 60% of the required green means green is chosen only while the shortfall is
        // well above that share. For required 1000 and shortfall 900 this gives 300, so a remain
        // of 250 with AreaMin 100 qualifies.
        double greenMissing = GreenAreaShortfall(doc, plot, parameters) - greenRequired * 0.6;
        if (remain >= 2.0 * parameters.AreaMin && greenMissing >= remain) {
            return ToolStrings.GreenUse();
        }
        if (!forceOre) {
            return ToolStrings.LotUse();
        }
        return null;
    }

    /// <summary>
    /// A node that is not an array gives an empty list. Entries that are not arrays, or have fewer
    /// than two items, are skipped, and extra items are ignored.
    /// </summary>
    internal static List<Vector3d> ParseRing(JsonNode node) {
        JsonArray jsonArray = node as JsonArray ?? new JsonArray();
        return (from JsonArray point in jsonArray.OfType<JsonArray>()
                where point.Count >= 2
                select new Vector3d(ReadNumber(point[0]), ReadNumber(point[1]))).ToList();
    }

    /// <summary>
    /// Writes each point as an [X, Y] pair, the shape ParseRing reads. Z is dropped.
    /// </summary>
    internal static JsonArray MedianArea(IEnumerable<Vector3d> pts) {
        return new JsonArray(pts.Select((Vector3d p) => (JsonNode)new JsonArray((JsonNode)p.X, (JsonNode)p.Y)).ToArray());
    }

    internal static List<List<Vector3d>> TraceSidewalks(Polygon plot, IEnumerable<Geometry> keepOut, IReadOnlyList<Geometry> successfulPipes, PlanningParameters parameters) {
        double sidewalk = parameters.Sidewalk;
        List<Geometry> source = keepOut.Where((Geometry k) => k is LineString { Length: >0.03 }).ToList();
        // This test runs before plot edges are added, so pipe edges alone never produce sidewalks.
        if (sidewalk <= 0.0 || source.Count == 0) {
            return new List<List<Vector3d>>();
        }
        Coordinate[] coordinates = plot.Shell.Coordinates;
        // Walks consecutive shell coordinates. The closing coordinate repeats the first one, so
        // the last edge is included, and edges shorter than 1 are skipped.
        for (int i = 0; i + 1 < coordinates.Length; i++) {
            Vector3d start = new Vector3d(coordinates[i].X, coordinates[i].Y);
            Vector3d end = new Vector3d(coordinates[i + 1].X, coordinates[i + 1].Y);
            Vector3d direction = end - start;
            if (direction.Length < 1.0) {
                continue;
            }
            LineString s = GeometryOps.Line(new ReadOnlyArray<Vector3d>(new Vector3d[2] { start, end }));
            bool flag = successfulPipes.Any((Geometry p) => s.Intersects(p));
            if (flag) {
                // A 0.01 buffer turns an edge crossed by a pipe into a thin polygon, so it joins
                // the union as an obstacle.
                source.Add(s.Buffer(0.01));
            }
        }
        BufferParameters bufferParameters = new BufferParameters {
            QuadrantSegments = 8,
            JoinStyle = JoinStyle.Round
        };
        // Obstacles are merged, repaired and widened by the sidewalk width with round joins.
        Geometry mask = GeometryOps.Valid(GeometryOps.Union(source)).Buffer(sidewalk, bufferParameters);
        Geometry geometry = GeometryOps.Overlay(plot, mask, SpatialFunction.Difference);
        if (geometry.IsEmpty) {
            return new List<List<Vector3d>>();
        }
        // Removing a 0.02 band around the plot boundary leaves only the edges facing the
        // obstacles, which are the inner sidewalk lines.
        Geometry edges = GeometryOps.Valid(geometry.Boundary).Difference(plot.Boundary.Buffer(0.02));
        LineMerger lineMerger = new LineMerger();
        lineMerger.Add(edges);
        List<List<Vector3d>> list = new List<List<Vector3d>>();
        foreach (LineString merged in lineMerger.GetMergedLineStrings().OfType<LineString>()) {
            // After merging, each line is simplified at 0.005. Lines are kept only if they have at
            // least two points and are longer than 0.5.
            Geometry simplified = DouglasPeuckerSimplifier.Simplify(merged, 0.005);
            List<Vector3d> points = simplified.Coordinates.Select((Coordinate co) => new Vector3d(co.X, co.Y)).ToList();
            if (points.Count >= 2 && simplified.Length > 0.5) {
                list.Add(points);
            }
        }
        return list;
    }
}

}
