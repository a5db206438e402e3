/*
 * Geometry tools that each read arguments from a ToolContext, work in the XY plane and return a
 * JSON outcome with a summary text field. The station tool projects a point onto a curve and
 * splits the station into whole intervals plus a remainder. The side-classification tool sorts
 * points by signed polygon distance. The nearest-point tool measures between two geometries. The
 * overlay, buffer and bounding-rectangle tools build NetTopologySuite geometries, convert the
 * result to regions and write polylines inside an undoable transaction opened under entity
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Scripting;
namespace Subdivision2;
internal static partial class CoordinateTransformTool
{
    /// <summary>
    /// Intersects the infinite lines through both segments using only X and Y, so t is not limited
    /// to 0..1. The parallel test scales with both direction lengths, so it does not depend on
    /// units. Example: first (0,0)-(2,0), second (1,-1)-(1,1): cross = 4, offset (1,-1), t = 2/4 =
    /// 0.5, result (1,0). The returned Z comes from interpolating first.
    /// </summary>
    private static Vector3d? IntersectSegments(LineSeg first, LineSeg second)
    {
        Vector3d firstDir = first.B - first.A;
        Vector3d secondDir = second.B - second.A;
        double cross = firstDir.X * secondDir.Y - firstDir.Y * secondDir.X;
        if (System.Math.Abs(cross) < 1e-12 * firstDir.Length * secondDir.Length)
        {
            return null;
        }
        Vector3d offset = second.A - first.A;
        double t = (offset.X * secondDir.Y - offset.Y * secondDir.X) / cross;
        return first.A + firstDir * t;
    }
    private static System.Threading.Tasks.Task<ToolOutcome> MeasureStation(ToolContext context)
    {
        ToolArgs args = context.Args;
        Vector3d input = args.Point(StringTable.Sz());
        // Z is dropped so offset and side are measured in plan only.
        Vector3d point = new Vector3d(input.X, input.Y, 0d);
        Entity entity = GetSingleEntity(context, StringTable.GetString1046());
        PlanarCurve curve = PlanarCurve.From(entity) ?? throw new ToolArgumentException(StringTable.Ve());
        double interval = args.Double(StringTable.VF(), 20d);
        // Zero or negative intervals are rejected because the interval is used as a divisor when
        // the station is split.
        if (interval <= 0d)
        {
            throw new ToolArgumentException(StringTable.Vf());
        }
        Vector3d foot;
        double station;
        Vector3d tangent;
        bool beyondEnds = false;
        // This branch runs only when the flag is set and the curve is a single straight segment.
        // The point is projected onto the extended line, so param can fall outside 0..1 and the
        // station can be negative or longer than the line. That case is reported through
        // beyondEnds.
        if (args.Bool(StringTable.Vb(), false) && curve.Count == 1 && curve.Segs[0] is LineSeg line)
        {
            double param = line.ParamOf(point);
            foot = line.PointAt(param);
            station = param * line.Length;
            tangent = line.B - line.A;
            beyondEnds = param < 0d || param > 1d;
        }
        else
        {
            // In this branch param counts segments: the integer part selects a segment and the
            // fraction is the position within it.
            double param = curve.ParamOf(point);
            foot = curve.PointAt(param);
            tangent = curve.TangentAt(param);
            // The index is clamped because param equals Count at the very end of the curve.
            // Example with lengths 10, 5 and 8: param 3.0 gives index 2 and fraction 1.0, so the
            // station is 15 + 8 = 23. Param 1.4 gives 10 plus the length of the first 0.4 of
            // segment 1.
            int segIndex = System.Math.Min((int)System.Math.Floor(param), curve.Count - 1);
            station = curve.Segs.Take(segIndex).Sum((DelegateCache.SegmentToLength ??= new(DelegateCache.Instance.SegmentLength))) + ((param - (double)segIndex > 1e-12) ? curve.Segs[segIndex].Sub(0d, param - (double)segIndex).Length : 0d);
        }
        foot = new Vector3d(foot.X, foot.Y, 0d);
        Vector3d delta = point - foot;
        double offset = System.Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
        // The 2D cross of tangent and offset vector gives the side. A positive value means the
        // point lies counterclockwise of the direction of travel.
        double side = tangent.X * delta.Y - tangent.Y * delta.X;
        // The small epsilon keeps a station that should be an exact multiple, such as
        // 39.99999999995 with interval 20, counting as 2 intervals rather than 1. The Max clamps
        // the tiny negative remainder that could result. Example: station 47.25 with interval 20
        // gives 2 intervals and remainder 7.250. A negative station of -5 gives -1 intervals and
        // remainder 15.
        double fullIntervals = System.Math.Floor((station + 1E-09) / interval);
        double remainder = System.Math.Max(0d, station - fullIntervals * interval);
        JsonObject result = new JsonObject { [StringTable.VG()] = JsonExtensions.ToJsonArray(foot),
            [StringTable.uq()] = FormatNumber(offset, 3),
            [StringTable.uR()] = JsonExtensions.RoundForJson(offset)
        };
        // A point lying on the curve gets the on-curve label, because the cross sign is
        // meaningless at zero offset.
        result[StringTable.Ns()] = ((offset < 1E-09) ? StringTable.Vh() : ((side > 0d) ? StringTable.VH() : StringTable.Vg()));
        result[StringTable.VI()] = fullIntervals.ToString(StringTable.GetString17(), SurveyCulture) + StringTable.Vi() + FormatNumber(remainder, 3);
        result[StringTable.VJ()] = FormatNumber(station, 3);
        result[StringTable.GetString181()] = StringTable.Vj() + FormatNumber(offset, 3) + StringTable.VK() + fullIntervals.ToString(StringTable.GetString17(), SurveyCulture) + StringTable.Vi() + FormatNumber(remainder, 3) + StringTable.GetString165();
        // The extra note appears only from the single-line branch, when the foot lies outside the
        // line's endpoints.
        if (beyondEnds)
        {
            result[StringTable.GetString200()] = StringTable.Vk();
        }
        return System.Threading.Tasks.Task.FromResult(ToolOutcome.Json(result));
    }
    private static System.Threading.Tasks.Task<ToolOutcome> ClassifySidesOfCurve(ToolContext context)
    {
        List<Vector3d> vertices = ReadPolygonVertices(context);
        // Points within this tolerance of the boundary are counted as on it, whatever the sign of
        // their distance.
        double tolerance = context.Args.Double(StringTable.my(), 0.001);
        System.Text.Json.Nodes.JsonArray results = new System.Text.Json.Nodes.JsonArray();
        int leftCount = 0;
        int rightCount = 0;
        int onCount = 0;
        foreach (Vector3d input in context.Args.Points(StringTable.GetString224(), 1))
        {
            Vector3d point = new Vector3d(input.X, input.Y, 0d);
            double distance = PolygonMath.SignedDistanceToPolygon(vertices, point);
            string side;
            // The tolerance check comes before the sign checks, so near-boundary points never
            // reach the positive or negative counts.
            if (System.Math.Abs(distance) <= tolerance)
            {
                side = StringTable.VL();
                onCount++;
            }
            else if (distance > 0d)
            {
                side = StringTable.Vl();
                leftCount++;
            }
            else
            {
                side = StringTable.VM();
                rightCount++;
            }
            results.Add(new System.Text.Json.Nodes.JsonObject { [StringTable.EI()] = JsonExtensions.ToJsonArray(point),
                [StringTable.kJ()] = side,
                [StringTable.Vm()] = FormatNumber(System.Math.Abs(distance), 3)
            });
        }
        System.Text.Json.Nodes.JsonObject result = new JsonObject { [StringTable.Ei()] = results };
        result[StringTable.GetString181()] = leftCount + StringTable.VN() + rightCount + StringTable.Vn() + onCount + StringTable.VO();
        return System.Threading.Tasks.Task.FromResult(ToolOutcome.Json(result));
    }
    private static System.Threading.Tasks.Task<ToolOutcome> NearestPointBetween(ToolContext context)
    {
        List<Entity> entities = context.Args.Entities(context.Document, StringTable.GetString244(), 2);
        NetTopologySuite.Geometries.Geometry first = ToLineGeometry(entities[0]);
        NetTopologySuite.Geometries.Geometry second;
        // When a point is supplied it replaces the second entity, and any entity after the first
        // is ignored.
        if (context.Args.OptionalPoint(StringTable.Sz()) is Vector3d point)
        {
            second = GeometryOps.Point(new Vector3d(point.X, point.Y, 0d));
        }
        else
        {
            // Without a point, exactly two entities are required.
            if (entities.Count != 2)
            {
                throw new ToolArgumentException(StringTable.Vo());
            }
            second = ToLineGeometry(entities[1]);
        }
        (Vector3d fromPoint, Vector3d toPoint, double distance) = GeometryOps.Nearest(first, second);
        return System.Threading.Tasks.Task.FromResult(ToolOutcome.Json(new System.Text.Json.Nodes.JsonObject { [StringTable.uq()] = FormatNumber(distance, 3),
            [StringTable.uR()] = JsonExtensions.RoundForJson(distance),
            [StringTable.VP()] = JsonExtensions.ToJsonArray(fromPoint),
            [StringTable.Vp()] = JsonExtensions.ToJsonArray(toPoint),
            [StringTable.ur()] = ((distance > 1E-12) ? SurveyAngles.Dms(VectorAzimuth(toPoint - fromPoint), 0) : null),
            [StringTable.GetString181()] = ((distance < 1E-09) ? StringTable.Vq() : (StringTable.VQ() + FormatNumber(distance, 3) + StringTable.GetString165()))
        }));
    }
    private static System.Threading.Tasks.Task<ToolOutcome> OverlayRegions(ToolContext context)
    {
        ToolArgs args = context.Args;
        string operation = args.String(StringTable.Rk());
        List<Entity> subjects = args.Entities(context.Document, StringTable.VR(), context.Limits.MaxEntitiesPerCall);
        List<Entity> clips = (args.Has(StringTable.np()) ? args.Entities(context.Document, StringTable.np(), context.Limits.MaxEntitiesPerCall) : []);
        // Only the Vr operation may run without clip entities; every other operation needs a clip
        // set.
        if (operation != StringTable.Vr() && clips.Count == 0)
        {
            throw new ToolArgumentException(StringTable.VS());
        }
        // Subjects and clips are each merged into one geometry first, so overlaps within a set do
        // not affect the overlay.
        NetTopologySuite.Geometries.Geometry subjectGeometry = GeometryOps.Union(subjects.Select(DelegateCache.EntityToGeometry ??= new(DelegateCache.Instance.EntityPolygon)));
        NetTopologySuite.Geometries.Geometry clipGeometry = ((clips.Count > 0) ? GeometryOps.Union(clips.Select(DelegateCache.EntityToGeometryAlt ??= new(DelegateCache.Instance.EntityPolygonCopy))) : null);
        NetTopologySuite.Geometries.Geometry overlay;
        if (operation == StringTable.Vr())
        {
            // With no clips, the Vr operation returns the subject union unchanged.
            overlay = ((clipGeometry != null) ? GeometryOps.Overlay(subjectGeometry, clipGeometry, NetTopologySuite.Operation.Overlay.SpatialFunction.Union) : subjectGeometry);
        }
        else if (operation == StringTable.Vs())
        {
            overlay = GeometryOps.Overlay(subjectGeometry, clipGeometry, NetTopologySuite.Operation.Overlay.SpatialFunction.Intersection);
        }
        else if (operation == StringTable.VT())
        {
            overlay = GeometryOps.Overlay(subjectGeometry, clipGeometry, NetTopologySuite.Operation.Overlay.SpatialFunction.Difference);
        }
        else if (operation == StringTable.Vt())
        {
            overlay = GeometryOps.Overlay(subjectGeometry, clipGeometry, NetTopologySuite.Operation.Overlay.SpatialFunction.SymDifference);
        }
        else
        {
            throw new ToolArgumentException(StringTable.VU() + operation + StringTable.Vu());
        }
        List<PlanarRegion> regions = GeometryOps.Regions(overlay);
        // An empty result returns a warning before any transaction starts, so the document is left
        // unchanged.
        if (regions.Count == 0)
        {
            return System.Threading.Tasks.Task.FromResult(ToolOutcome.Warning(StringTable.VV(), StringTable.Vv()));
        }
        using IDisposable defaults = context.Session(new ScriptEditorUi()).UseEntityDefaults();
        using JalteTia.Core.Model.Editing.Transaction transaction = context.Document.StartTransaction(context.UndoName);
        // The first subject is passed to the polyline builder alongside the regions.
        List<Polyline> polylines = CreatePolylinesFromRegions(context, transaction, regions, subjects[0]);
        if (!args.Bool(StringTable.VW(), true))
        {
            // Erasing happens only when the flag is false. Distinct stops an entity listed as both
            // subject and clip from being erased twice.
            transaction.Erase([.. subjects.Concat(clips).Distinct()]);
        }
        transaction.Commit();
        double totalArea = regions.Sum((DelegateCache.RegionToArea ??= new(DelegateCache.Instance.RegionArea)));
        JsonObject result = new JsonObject { [StringTable.GetString244()] = EntitiesToJson(polylines),
            [StringTable.oV()] = JsonExtensions.SelectToJsonArray(regions, (DelegateCache.RegionToJson ??= new(DelegateCache.Instance.RegionSummaryJson))),
            [StringTable.Vw()] = FormatLength(totalArea)
        };
        result[StringTable.GetString181()] = regions.Count + StringTable.VX() + FormatLength(totalArea) + StringTable.GetString165();
        // The warning is added when at least one result region has holes.
        if (regions.Any((DelegateCache.RegionHasHoleFlag ??= new(DelegateCache.Instance.RegionHasHoles))))
        {
            result[StringTable.GetString200()] = StringTable.Vx();
        }
        return System.Threading.Tasks.Task.FromResult(ToolOutcome.Json(result));
    }
    private static System.Threading.Tasks.Task<ToolOutcome> BufferEntities(ToolContext context)
    {
        ToolArgs args = context.Args;
        List<Entity> entities = args.Entities(context.Document, StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
        double distance = args.Double(StringTable.uj());
        // A zero distance is rejected because it would only reproduce the input.
        if (System.Math.Abs(distance) < 1e-12)
        {
            throw new ToolArgumentException(StringTable.VY());
        }
        NetTopologySuite.Operation.Buffer.JoinStyle joinStyle;
        string joinText = args.OptionalString(StringTable.Vy()) ?? StringTable.VZ();
        // Vz selects Round and vA selects Bevel; any other text, including an unknown value, falls
        // back to Mitre.
        joinStyle = ((!(joinText == StringTable.Vz())) ? ((!(joinText == StringTable.vA())) ? NetTopologySuite.Operation.Buffer.JoinStyle.Mitre : NetTopologySuite.Operation.Buffer.JoinStyle.Bevel) : NetTopologySuite.Operation.Buffer.JoinStyle.Round);
        List<NetTopologySuite.Geometries.Geometry> buffers = new List<NetTopologySuite.Geometries.Geometry>();
        foreach (Entity entity in entities)
        {
            NetTopologySuite.Geometries.Geometry geometry;
            // An entity counts as an area only when its tessellated outline has at least 3
            // vertices and non-negligible area. Anything else is buffered as a line.
            if (PolygonMath.TessellateEntity(entity) is List<Vector3d> { Count: >= 3 } outline && PolygonMath.Area(outline) > 1e-09)
            {
                geometry = GeometryOps.Polygon(outline, null);
            }
            else
            {
                geometry = ToLineGeometry(entity);
            }
            // A negative distance shrinks an area inward, which has no meaning for a line, so such
            // entities stop the whole call before anything is written.
            if (distance < 0d && !(geometry is NetTopologySuite.Geometries.Polygon))
            {
                throw new ToolArgumentException(JsonExtensions.ToInvariantString(entity.Handle) + StringTable.va());
            }
            buffers.Add(GeometryOps.Buffer(geometry, distance, joinStyle));
        }

        // Buffers are unioned so that overlapping buffers become single regions.
        List<PlanarRegion> regions = GeometryOps.Regions(GeometryOps.Union(buffers));
        // Regions can be empty, for example when a negative distance consumes a whole polygon.
        if (regions.Count == 0)
        {
            return System.Threading.Tasks.Task.FromResult(ToolOutcome.Warning(StringTable.vB(), StringTable.vb()));
        }
        using IDisposable defaults = context.Session(new ScriptEditorUi()).UseEntityDefaults();
        using JalteTia.Core.Model.Editing.Transaction transaction = context.Document.StartTransaction(context.UndoName);
        List<Polyline> polylines = CreatePolylinesFromRegions(context, transaction, regions, entities[0]);
        transaction.Commit();
        double totalArea = regions.Sum((DelegateCache.RegionToAreaAlt ??= new(DelegateCache.Instance.RegionAreaValue)));
        JsonObject result = new JsonObject { [StringTable.GetString244()] = EntitiesToJson(polylines),
            [StringTable.Vw()] = FormatLength(totalArea),
            [StringTable.GetString181()] = StringTable.vC() + FormatNumber(distance, 3) + StringTable.GetString167() + regions.Count + StringTable.vc() + FormatLength(totalArea) + StringTable.GetString165()
        };
        return System.Threading.Tasks.Task.FromResult(ToolOutcome.Json(result));
    }
    private static System.Threading.Tasks.Task<ToolOutcome> MinimumBoundingRectangle(ToolContext context)
    {
        List<Entity> entities = context.Args.Entities(context.Document, StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
        (List<Vector3d> Corners, double Width, double Height, double Angle) rectangle;
        try
        {
            // Points from all entities go into one rectangle. Argument errors from the geometry
            // code are rethrown as tool argument errors, so they reach the caller as bad input.
            rectangle = GeometryOps.MinimumRectangle(entities.SelectMany(ExtractCurvePoints));
        }
        catch (ArgumentException ex)
        {
            throw new ToolArgumentException(ex.Message);
        }
        JsonObject result = new JsonObject { [StringTable.sD()] = FormatNumber(rectangle.Width, 3),
            [StringTable.pN()] = FormatNumber(rectangle.Height, 3),
            [StringTable.GetString32()] = FormatLength(rectangle.Width * rectangle.Height),
            [StringTable.vD()] = SurveyAngles.Dms(SurveyAngles.Azimuth(90d - rectangle.Angle * 180d / System.Math.PI) % 180d, 0),
            [StringTable.vd()] = JsonExtensions.SelectToJsonArray(rectangle.Corners, (DelegateCache.PointToJsonValue ??= new(DelegateCache.Instance.PointToJson)))
        };
        // Drawing is on by default. The rectangle is written as one region with no holes, and no
        // template entity is passed.
        if (context.Args.Bool(StringTable.vE(), true))
        {
            using (context.Session(new ScriptEditorUi()).UseEntityDefaults())
            {
                using JalteTia.Core.Model.Editing.Transaction transaction = context.Document.StartTransaction(context.UndoName);
                result[StringTable.GetString244()] = EntitiesToJson(CreatePolylinesFromRegions(context, transaction, [new PlanarRegion(rectangle.Corners, [])], null));
                transaction.Commit();
            }
        }
        result[StringTable.GetString181()] = StringTable.ve() + FormatNumber(rectangle.Width, 3) + StringTable.Lx() + FormatNumber(rectangle.Height, 3) + StringTable.GetString1043() + FormatLength(rectangle.Width * rectangle.Height) + StringTable.kR();
        return System.Threading.Tasks.Task.FromResult(ToolOutcome.Json(result));
    }
}
