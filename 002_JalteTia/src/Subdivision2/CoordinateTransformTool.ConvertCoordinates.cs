/*
 * Converts a JSON list of two-number coordinate pairs between three coordinate kinds (geographic
 * degrees, a projected grid and drawing-local units), always going through latitude and longitude
 * as the common middle step. ConvertCoordinatesAsync reads the source and target kinds, builds a
 * GeoreferenceEntry from the document's geo settings and an optional zone key, then uses
 * ResolveCoordinateSystem to pick a grid for each point. It also keeps a partial helper class,
 * DelegateCache, whose static Func slots match its instance methods: small accessors and
 * formatters for entities, segments, regions, points and tool arguments.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Localization;
using NetTopologySuite.Operation.Overlay;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Geometry;
using JalteTia.Geo.Projections;

namespace Subdivision2;

internal static partial class CoordinateTransformTool {
    /// <summary>
    /// Work is synchronous and the result is wrapped in a completed task. Any bad pair or unknown
    /// kind throws ToolArgumentException, and no partial results are returned.
    /// </summary>
    private static Task<ToolOutcome> ConvertCoordinatesAsync(ToolContext context)
    {
        // Both fields are assigned below before any use. The entry is passed by ref so that
        // ResolveCoordinateSystem reads the same drawing georeference and key for every point.
        GeoreferenceEntry georeference;
        ToolArgs args = context.Args;
        // An absent key, a non-array value or an empty array are all rejected before any
        // conversion starts.
        if (args.Raw[StringTable.GetString224()] is not JsonArray coordinates || coordinates.Count == 0)
            throw new ToolArgumentException(StringTable.GetString2338());
        string from = args.String(StringTable.GetString254());
        string to = args.String(StringTable.GetString256());
        GeoLocation geo = context.Document.Settings.Geo;
        // When the document has no geo settings, the georeference stays null and only the key or a
        // zone derived from longitude can supply a grid.
        georeference.Georeference = geo is not null ? DrawingGeoreference.Create(geo) : null;
        // When a key is present, it takes precedence over the drawing georeference in
        // ResolveCoordinateSystem.
        georeference.Key = args.OptionalString(StringTable.GetString2339());
        // Notes are gathered per point and de-duplicated when the response is built.
        List<string> notes = new List<string>();
        JsonArray results = new JsonArray();
        // Each pair is fully converted to latitude and longitude first, then to the target kind,
        // so any source kind can reach any target kind.
        for (int index = 0; index < coordinates.Count; index++)
        {
            // This shape error reports the zero-based index, while the value errors below report
            // index + 1.
            if (coordinates[index] is not JsonArray pair || pair.Count != 2)
                throw new ToolArgumentException(StringTable.GetString2340() + index + StringTable.GetString2341());

            double latitude;
            double longitude;
            if (from == StringTable.GetString2342())
            {
                // The first element is read as latitude and the second as longitude.
                latitude = TraverseTools.ReadCoordinateDegrees(pair[0], StringTable.GetString2345() + (index + 1) + StringTable.GetString2346());
                longitude = TraverseTools.ReadCoordinateDegrees(pair[1], StringTable.GetString2345() + (index + 1) + StringTable.GetString2347());
                // The range check runs after parsing. For example, latitude 91 or longitude -181
                // is refused, while exactly 90 or 180 is accepted.
                if (Math.Abs(latitude) > 90d || Math.Abs(longitude) > 180d)
                    throw new ToolArgumentException(StringTable.GetString2345() + (index + 1) + StringTable.GetString2348());
            }
            else if (from == StringTable.GetString2343())
            {
                double easting = TraverseTools.ReadNumber(pair[0], StringTable.GetString2345() + (index + 1) + StringTable.GetString2349());
                double northing = TraverseTools.ReadNumber(pair[1], StringTable.GetString2345() + (index + 1) + StringTable.GetString2350());
                // Passing NaN as the longitude disables the zone-from-longitude fallback, so a
                // grid source needs a key or a projected drawing georeference.
                CoordinateSystem system = ResolveCoordinateSystem(double.NaN, 0d, ref georeference) ?? throw new ToolArgumentException(StringTable.GetString2351());
                (latitude, longitude) = system.ToLatLong(easting, northing);
            }
            else if (from == StringTable.GetString2344())
            {
                double localX = TraverseTools.ReadNumber(pair[0], StringTable.GetString2345() + (index + 1) + StringTable.GetString2352());
                Vector3d local = new Vector3d(localX, TraverseTools.ReadNumber(pair[1], StringTable.GetString2345() + (index + 1) + StringTable.GetString2353()), 0d);
                // The drawing's own georeference wins over the key for local points.
                if (georeference.Georeference is not null)
                {
                    (latitude, longitude) = georeference.Georeference.ToLatLong(local);
                }
                else
                {
                    // Without a georeference, local units are treated as grid coordinates in the
                    // keyed zone.
                    if (georeference.Key == null)
                        throw new ToolArgumentException(StringTable.GetString2354());
                    CoordinateSystem system = TraverseTools.ResolveZoneSystem(TraverseTools.ParseZone(georeference.Key));
                    (latitude, longitude) = system.ToLatLong(local.X, local.Y);
                    // The same note is added once per converted point and collapses to one entry
                    // through Distinct at the end.
                    notes.Add(StringTable.GetString2355() + georeference.Key.ToUpperInvariant() + StringTable.GetString165());
                }
            }
            else
                throw new ToolArgumentException(StringTable.GetString2356() + from + StringTable.GetString2357());

            JsonObject result = new JsonObject();
            // Latitude and longitude keep 9 decimal places. The DMS texts take the absolute value
            // and append a hemisphere suffix chosen by sign, so -33.5 gets the negative-side
            // suffix.
            if (to == StringTable.GetString2342())
            {
                result[StringTable.GetString2358()] = Math.Round(latitude, 9);
                result[StringTable.GetString2359()] = Math.Round(longitude, 9);
                result[StringTable.GetString2360()] = SurveyAngles.Dms(Math.Abs(latitude), 4) + (latitude < 0d ? StringTable.GetString2362() : StringTable.GetString2361());
                result[StringTable.GetString2363()] = SurveyAngles.Dms(Math.Abs(longitude), 4) + (longitude < 0d ? StringTable.GetString2365() : StringTable.GetString2364());
            }
            else if (to == StringTable.GetString2343())
            {
                // Here the real longitude is known, so without a key or projected georeference the
                // zone is derived from the point itself. Points in different zones can therefore
                // get different systems, and each result reports its own system name.
                CoordinateSystem system = ResolveCoordinateSystem(longitude, latitude, ref georeference);
                (double easting, double northing) = system.FromLatLong(latitude, longitude);
                // Numeric easting and northing keep 4 decimals, while the text form uses
                // FormatNumber with 3.
                result[StringTable.GetString2183()] = Math.Round(easting, 4);
                result[StringTable.GetString46()] = Math.Round(northing, 4);
                result[StringTable.GetString435()] = StringTable.GetString2366() + FormatNumber(easting, 3) + StringTable.GetString2367() + FormatNumber(northing, 3) + StringTable.GetString1092();
                result[StringTable.GetString2368()] = system.Name;
            }
            else if (to == StringTable.GetString2344())
            {
                Vector3d point;
                // This mirrors the local-source branch: the georeference first, otherwise the
                // keyed zone's grid values are used directly as local X and Y with Z set to 0.
                if (georeference.Georeference is not null)
                {
                    point = georeference.Georeference.FromLatLong(latitude, longitude);
                }
                else
                {
                    if (georeference.Key == null)
                        throw new ToolArgumentException(StringTable.GetString2369());
                    CoordinateSystem system = TraverseTools.ResolveZoneSystem(TraverseTools.ParseZone(georeference.Key));
                    (double pointX, double pointY) = system.FromLatLong(latitude, longitude);
                    point = new Vector3d(pointX, pointY, 0d);
                }
                result[StringTable.GetString432()] = JsonExtensions.ToJsonArray(point);
            }
            else
                throw new ToolArgumentException(StringTable.GetString2370() + to + StringTable.GetString2357());

            results.Add(result);
        }

        JsonObject response = new JsonObject { [StringTable.GetString433()] = results };
        // The summary text combines the result count with the source and target kind names.
        response[StringTable.GetString181()] = results.Count + StringTable.GetString2371() + from + StringTable.GetString1652() + to + StringTable.GetString165();
        // The notes entry appears only when at least one point went through the keyed-zone
        // fallback.
        if (notes.Count > 0)
            response[StringTable.GetString200()] = string.Join(StringTable.GetString170(), notes.Distinct());
        return Task.FromResult(ToolOutcome.Json(response));
    }

    /// <summary>
    /// Fixed culture read from the string table, so number formatting does not depend on the
    /// machine's current culture.
    /// </summary>
    private static readonly CultureInfo SurveyCulture = CultureInfo.GetCultureInfo(StringTable.GetString1097());

    /// <summary>
    /// Math.Cos and Math.Sin take radians measured from +X toward +Y. For example, angle π/2 gives
    /// (0, 1, 0).
    /// </summary>
    internal static Vector3d BearingToVector(double angle) => new(Math.Cos(angle), Math.Sin(angle), 0d);

    /// <summary>
    /// Keeps the part of the cached geometry on one side of a line through entry.Origin with the
    /// angle's direction. The half-plane is sized from entry.Bounds with offset 0, then intersected
    /// with the geometry.
    /// </summary>
    private static NetTopologySuite.Geometries.Geometry ClipToHalfPlane(double angle, ref GeometryCacheEntry entry) =>
        GeometryOps.Cut(entry.Geometry, GeometryOps.HalfPlane(entry.Bounds, entry.Origin, BearingToVector(angle), 0d), SpatialFunction.Intersection);

    /// <summary>
    /// Priority order: explicit key, then a non-geographic drawing georeference, then a zone
    /// computed from longitude, else null. The latitude only sets the southern flag.
    /// </summary>
    private static CoordinateSystem ResolveCoordinateSystem(double longitude, double latitude, ref GeoreferenceEntry entry) {
        if (entry.Key != null)
            return TraverseTools.ResolveZoneSystem(TraverseTools.ParseZone(entry.Key));
        if (entry.Georeference is not null && !entry.Georeference.System.IsGeographic)
            return entry.Georeference.System;
        // Six-degree zones are counted from 180° west. For example, longitude -3 gives floor(177 /
        // 6) + 1 = 30, and latitude -10 sets the southern flag.
        if (!double.IsNaN(longitude))
            return TraverseTools.ResolveZoneSystem(((int)Math.Floor((longitude + 180d) / 6d) + 1, latitude < 0d));
        return null;
    }

    [Serializable]
    private sealed partial class DelegateCache {
        /// <summary>
        /// Static delegate slots whose signatures match the instance methods below. Instance
        /// supplies the one shared object those methods can run on.
        /// </summary>
        public static Func<ToolArgs, string> ToolArgsToText;
        public static Func<ToolArgs, string> ToolArgsToTextAlt;
        public static Func<ToolArgs, string> ToolArgsToLabel;
        public static Func<ToolArgs, string> ToolArgsToLabelAlt;
        public static Func<ToolArgs, string> ToolArgsToNote;
        public static Func<ToolArgs, string> ToolArgsToNoteAlt;
        public static Func<ToolArgs, string> ToolArgsToSummary;
        public static Func<Vector3d, Vector3d> PointFlattener;
        public static Func<Vector3d, PolylineVertex> PointToVertex;
        public static Func<Entity, JsonNode> EntityToJson;
        public static Func<Seg, Vector3d> SegmentToStart;
        public static Func<Seg, bool> SegmentIsArc;
        public static Func<JsonNode, (JsonNode, JsonNode)> JsonToCoordinatePair;
        public static Func<Entity, PlanarCurve> EntityToCurve;
        public static Func<Seg, double> SegmentToLength;
        public static Func<Entity, NetTopologySuite.Geometries.Geometry> EntityToGeometry;
        public static Func<Entity, NetTopologySuite.Geometries.Geometry> EntityToGeometryAlt;
        public static Func<PlanarRegion, double> RegionToArea;
        public static Func<PlanarRegion, JsonNode> RegionToJson;
        public static Func<PlanarRegion, bool> RegionHasHoleFlag;
        public static Func<PlanarRegion, double> RegionToAreaAlt;
        public static Func<Vector3d, JsonNode> PointToJsonValue;
        public static Func<Vector3d, JsonNode> PointToJsonValueAlt;
        public static Func<JsonNode, int, double> JsonIndexToNumber;
        public static Func<double, bool> IsNonPositiveAngle;
        public static Func<PlanarRegion, double> RegionToAreaSecond;
        public static Func<PlanarRegion, double> RegionToAreaThird;
        public static Func<PlanarRegion, double> RegionToAreaFourth;
        public static Func<Vector3d, double> PointToX;
        public static Func<Vector3d, double> PointToY;
        public static Func<List<Vector3d>, NetTopologySuite.Geometries.Geometry> PointsToPolygon;
        public static Func<List<Vector3d>, List<Entity>> PointsToEntities;
        public static Predicate<List<Entity>> EntityListNonEmpty;
        public static Func<Polyline, IEnumerable<CornerArc>> PolylineToCornerArcs;
        public static Func<List<Vector3d>, PlanarRegion> PointsToRegion;
        public static Func<Polyline, string> PolylineToHandle;
        public static Func<Entity, bool> EntityIsNotAnnotation;
        public static Func<Entity, string> EntityToHandle;
        public static Func<(Entity, Vector3d, double), double> TupleToDistanceA;
        public static Func<(Entity, Vector3d, double), double> TupleToDistanceB;
        public static Func<(Entity, Vector3d, double), double> TupleToYValueA;
        public static Func<(Entity, Vector3d, double), double> TupleToYValueB;
        public static Func<(Entity, Vector3d, double), double> TupleToXValueA;
        public static Func<(Entity, Vector3d, double), Entity> TupleToEntityA;
        public static Func<(Entity, Vector3d, double), double> TupleToXValueB;
        public static Func<(Entity, Vector3d, double), double> TupleToDistanceC;
        public static Func<(Entity, Vector3d, double), double> NegatedXKey;
        public static Func<(Entity, Vector3d, double), Entity> EntityKey;
        public static Func<List<(Entity, Vector3d, double)>, IEnumerable<Entity>> TupleListToEntities;
        public static Func<(Entity, Vector3d, double), double> TupleToDistanceD;
        public static Func<(Entity, Vector3d, double), double> TupleToXValueC;
        public static Func<(Entity, Vector3d, double), Entity> TupleToEntityC;
        public static Func<(Entity, Vector3d, double), Entity> TupleToEntityD;
        public static Func<AttributeReference, bool> AttributeFilterOne;
        public static Func<AttributeReference, bool> AttributeFilterTwo;
        public static Func<AttributeReference, bool> AttributeFilterThree;
        public static Func<double, bool> IsNonNegativeValue;
        /// <summary>
        /// Single shared instance. The class has no instance state, so one object serves every
        /// slot.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        /// <summary>
        /// Three recognised mode values map to their own texts. Any other value, including an
        /// absent one, gets the final default text.
        /// </summary>
        internal string DescribeSelectMode(ToolArgs args) {
            string mode = args.OptionalString(StringTable.GetString1789());
            if (mode == StringTable.GetString2219())
                return StringTable.GetString13855();
            if (mode == StringTable.GetString2221())
                return StringTable.GetString13856();
            if (mode == StringTable.GetString2222())
                return StringTable.GetString13857();
            return StringTable.GetString13858();
        }

        /// <summary>
        /// A missing tolerance argument is shown as 0.
        /// </summary>
        internal string DescribeTolerance(ToolArgs args) =>
            StringTable.GetString13859() + ScriptTools.FormatNumber(args.Double(StringTable.GetString2151(), 0d));

        /// <summary>
        /// The flag defaults to true when absent. The Alt variant reads the same flag but returns a
        /// different pair of texts.
        /// </summary>
        internal string DescribeEnabledState(ToolArgs args) =>
            args.Bool(StringTable.GetString2244(), true) ? StringTable.GetString13861() : StringTable.GetString13860();

        internal string DescribeEnabledStateAlt(ToolArgs args) =>
            args.Bool(StringTable.GetString2244(), true) ? StringTable.GetString13863() : StringTable.GetString13862();

        internal string FixedNoteText(ToolArgs args) => StringTable.GetString13864();

        /// <summary>
        /// The count is 0 when the key is missing or its value is not a JSON array.
        /// </summary>
        internal string DescribeCount(ToolArgs args) =>
            StringTable.GetString13865() + ((args.Raw[StringTable.GetString244()] as JsonArray)?.Count ?? 0) + StringTable.GetString12217();

        internal string FixedTitleText(ToolArgs args) => StringTable.GetString13866();

        /// <summary>
        /// Drops elevation by forcing Z to 0 while keeping X and Y.
        /// </summary>
        internal Vector3d FlattenToPlane(Vector3d point) => new Vector3d(point.X, point.Y, 0d);

        /// <summary>
        /// All three numeric vertex arguments are zero.
        /// </summary>
        internal PolylineVertex ToPolylineVertex(Vector3d point) => new PolylineVertex(point, 0d, 0d, 0d);

        internal JsonNode EntityHandleJson(Entity entity) => JsonExtensions.ToInvariantString(entity.Handle);

        internal Vector3d SegmentStart(Seg segment) => segment.Start;

        internal bool IsArcSegment(Seg segment) => segment is ArcSeg;

        /// <summary>
        /// Looks up two keys on the node. A null node yields a pair of nulls instead of throwing.
        /// </summary>
        internal (JsonNode, JsonNode) ReadCoordinatePair(JsonNode node) =>
            (node?[StringTable.GetString1606()], node?[StringTable.GetString2151()]);

        /// <summary>
        /// Entities that PlanarCurve.From cannot convert raise an argument error naming the
        /// entity's handle and display name.
        /// </summary>
        internal PlanarCurve ToPlanarCurve(Entity entity) =>
            PlanarCurve.From(entity) ?? throw new ToolArgumentException(JsonExtensions.ToInvariantString(entity.Handle) + StringTable.GetString1043() + entity.DisplayName + StringTable.GetString13867());

        internal double SegmentLength(Seg segment) => segment.Length;

        /// <summary>
        /// This method and EntityPolygonCopy have identical bodies, both building a polygon from
        /// ExtractPolygonVertices with null as the second argument.
        /// </summary>
        internal NetTopologySuite.Geometries.Geometry EntityPolygon(Entity entity) => GeometryOps.Polygon(ExtractPolygonVertices(entity), null);

        internal NetTopologySuite.Geometries.Geometry EntityPolygonCopy(Entity entity) => GeometryOps.Polygon(ExtractPolygonVertices(entity), null);

        internal double RegionArea(PlanarRegion region) => region.Area;

        /// <summary>
        /// Area goes through FormatLength, the vertex count is the shell size, and the third entry
        /// is a JSON null when the region has no holes.
        /// </summary>
        internal JsonNode RegionSummaryJson(PlanarRegion region) => new JsonObject {
            [StringTable.GetString32()] = FormatLength(region.Area),
            [StringTable.GetString1242()] = region.Shell.Count,
            [StringTable.GetString13868()] = region.Holes.Count > 0 ? (JsonNode)region.Holes.Count : null,
        };

        internal bool RegionHasHoles(PlanarRegion region) => region.Holes.Count > 0;

        internal double RegionAreaValue(PlanarRegion region) => region.Area;

        internal JsonNode PointToJson(Vector3d point) => JsonExtensions.ToJsonArray(point);

        internal JsonNode PointToJsonAlt(Vector3d point) => JsonExtensions.ToJsonArray(point);

        /// <summary>
        /// The error label includes the index passed in, so a bad value can be traced to its
        /// position.
        /// </summary>
        internal double ReadIndexedNumber(JsonNode node, int index) =>
            TraverseTools.ReadNumber(node, StringTable.GetString13869() + index + StringTable.GetString3891());

        /// <summary>
        /// Zero counts as non-positive.
        /// </summary>
        internal bool IsNonPositive(double value) => value <= 0d;

        /// <summary>
        /// This and the next two methods all return region.Area unchanged and differ only in name.
        /// </summary>
        internal double ReadRegionArea(PlanarRegion region) => region.Area;

        internal double ReadRegionAreaAgain(PlanarRegion region) => region.Area;

        internal double ReadRegionAreaOnce(PlanarRegion region) => region.Area;

        internal double PointX(Vector3d point) => point.X;

        internal double PointY(Vector3d point) => point.Y;

        internal NetTopologySuite.Geometries.Geometry CreatePolygonFromPoints(List<Vector3d> points) => GeometryOps.Polygon(points, null);

        /// <summary>
        /// The points argument is ignored and a new empty list is returned each call.
        /// </summary>
        internal List<Entity> EmptyEntityList(List<Vector3d> points) => new List<Entity>();

        internal bool HasEntities(List<Entity> entities) => entities.Count > 0;

        /// <summary>
        /// Corner arcs come from Subdivision.Arcs over the polyline's vertex list.
        /// </summary>
        internal IEnumerable<CornerArc> PolylineCornerArcs(Polyline polyline) => Subdivision.Arcs(polyline.Vertices);

        /// <summary>
        /// The second constructor argument is a new empty list of point lists.
        /// </summary>
        internal PlanarRegion CreateRegionFromPoints(List<Vector3d> points) => new PlanarRegion(points, new List<List<Vector3d>>());

        internal string PolylineHandle(Polyline polyline) => JsonExtensions.ToInvariantString(polyline.Handle);

        /// <summary>
        /// Text, MText and Insert entities are excluded. Every other entity type passes.
        /// </summary>
        internal bool IsNotAnnotation(Entity entity) => entity is not (Text or MText or Insert);

        internal string EntityHandle(Entity entity) => JsonExtensions.ToInvariantString(entity.Handle);

        /// <summary>
        /// Tuple accessors: Item1 is the entity, Item2 the point and Item3 the stored double. The
        /// pairs below return the same fields under different names.
        /// </summary>
        internal double TupleDistance((Entity, Vector3d, double) x) => x.Item3;

        internal double TupleYCoordinate((Entity, Vector3d, double) x) => x.Item2.Y;

        internal double TupleYValue((Entity, Vector3d, double) x) => x.Item2.Y;

        internal double TupleXCoordinate((Entity, Vector3d, double) x) => x.Item2.X;

        internal double TupleXValue((Entity, Vector3d, double) x) => x.Item2.X;

        internal Entity TupleEntity((Entity, Vector3d, double) x) => x.Item1;

        internal double TupleXAlt((Entity, Vector3d, double) x) => x.Item2.X;
    }
}
