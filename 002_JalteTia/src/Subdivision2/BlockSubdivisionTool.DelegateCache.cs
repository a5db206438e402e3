/*
 * Supplies small selector and formatter bodies for the block subdivision tool. Static delegate
 * fields, one for each selector shape, sit beside a single shared Instance whose methods have
 * matching signatures, so a delegate stored in a field can be reused across calls. The methods
 * keep no state of their own. They read only their argument, StringTable keys and messages, and
 * the default annotation heights. Two tuple shapes recur: (string, Entity, Geometry) zone items
 * and (string, string) annotation field entries. No call order is required, and each method can
 * run on its own.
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
using JalteTia.Core.Text;
using JalteTia.Editor.Lots;
using Coordinate = NetTopologySuite.Geometries.Coordinate;
using Geometry = NetTopologySuite.Geometries.Geometry;
using Polygon = NetTopologySuite.Geometries.Polygon;

namespace Subdivision2
{
    internal static partial class BlockSubdivisionTool
    {
        [Serializable]
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Each field is typed by the shape of the value it maps. Several fields share the same
            /// type, such as the many (string, Entity, Geometry) to Geometry slots, so only the
            /// field name tells them apart. All are public, static and writable, so every reader
            /// sees whichever delegate was assigned last.
            /// </summary>
            public static Predicate<Polyline> LotPredicate;
            public static Func<(string, string), string> LabelText;
            public static Func<(string, string), KeyValuePair<string, JsonNode>> LabelEntry;
            public static Func<ToolArgs, string> ToolNoArgsText;
            public static Func<ToolArgs, string> ToolArrayCountText;
            public static Func<ToolArgs, string> ToolNamedText;
            public static Func<ToolArgs, string> ToolFlagText;
            public static Func<ToolArgs, string> ToolAltText;
            public static Func<ToolArgs, string> ToolAltFlagText;
            public static Func<ToolArgs, string> ToolExtraText;
            public static Func<Polygon, double> PolygonArea2;
            public static Func<Polyline, Polygon> PolylineToPolygon2;
            public static Func<Polygon, Geometry> PolygonBoundary;
            public static Func<Polyline, Geometry> PolylineBoundary;
            public static Func<Entity, JsonNode> EntityJson;
            public static Func<AttributeDefinition, string> AttributeTag;
            public static Func<AttributeDefinition, string> AttributeDefault;
            public static Func<(string, string), string> LabelKey;
            public static Func<KeyValuePair<string, double>, KeyValuePair<string, JsonNode>> KeyValueJson;
            public static Func<(string, Entity, Geometry), Geometry> ItemGeometryA;
            public static Func<(string, Entity, Geometry), Geometry> ItemGeometryB;
            public static Func<(string, Entity, Geometry), Geometry> ItemGeometryC;
            public static Func<Polygon, double> PolygonAreaB;
            public static Func<(string, Entity, Geometry), JsonNode> ItemJson;
            public static Func<(string, Entity, Geometry), bool> ItemIsTarget;
            public static Func<(string, Entity, Geometry), double> ItemArea;
            public static Func<(string, Entity, Geometry), bool> ItemFlag;
            public static Func<(string, Entity, Geometry), double> ItemAreaB;
            public static Func<Coordinate, Vector3d> CoordinateToVector2;
            public static Func<JsonNode, int, (JsonNode, int)> NodeIndexPair;
            public static Func<Vector3d, PolylineVertex> VectorToVertex2;
            public static Func<(string, Entity, Geometry), Geometry> ItemGeometryD;
            public static Func<(string, Entity, Geometry), Geometry> ItemGeometryE;
            public static Func<(string, Entity, Geometry), Geometry> ItemGeometryF;
            public static Func<Coordinate, Vector3d> CoordinateToVectorB;
            public static Func<Polygon, IReadOnlyList<Vector3d>> PolygonVertices;
            public static Func<IReadOnlyList<Vector3d>, bool> VertexListCheck;
            public static Func<(List<Vector3d>, bool), (IReadOnlyList<Vector3d>, bool)> VertexFlagPair;
            public static Func<(string, Entity, Geometry), Geometry> ItemGeometryG;
            public static Func<(List<Vector3d>, bool), Geometry> VertexGeometry;
            public static Func<Vector3d, PolylineVertex> VectorToVertexB;
            public static Func<(List<Vector3d>, bool), bool> VertexFlagCheck;
            public static Func<(List<Vector3d>, bool), bool> VertexFlagCheckB;
            public static Func<Entity, Geometry> EntityGeometry;
            public static Func<(string, Entity, Geometry), Geometry> ItemGeometryH;
            public static Func<Polyline, Geometry> PolylineGeometry;
            public static Func<Polygon, double> PolygonAreaC;
            public static Func<Polygon, double> PolygonAreaD;
            public static Func<Polygon, double> PolygonAreaE;
            public static Func<(string, double), JsonNode> LabelNumberJson;
            public static Func<Entity, bool> EntityCheck;
            public static Func<Entity, (string, Geometry)> EntityLabelGeometry;
            public static Func<Entity, bool> EntityFilter;
            public static Func<(Entity, QuadraSplit), int> QuadraSplitCount;
            public static Func<Vector3d, JsonNode> VectorJson;
            public static Func<Polyline, (Polyline, List<Vector3d>)> PolylineWithVertices;
            public static Func<Entity, (Entity, Polygon)> EntityPolygon;
            public static Func<(Entity, Polygon), double> EntityPolygonArea;
            public static Func<(Entity, Polygon), double> EntityPolygonAreaB;
            public static Func<(Polyline, List<Vector3d>), Polyline> PolylineFromVertices;
            public static Func<(Polyline, List<Vector3d>), LotOutline> LotOutlineFromVertices;
            public static Func<(Entity, Polygon, List<(Polyline, List<Vector3d>)>, Vector3d), (Entity, Polygon, List<(Polyline, List<Vector3d>)>, Vector3d)> TupleToTupleRing;
            public static Func<(Entity, Polygon, List<(Polyline, List<Vector3d>)>, Vector3d), Polygon> RingPolygon;
            public static Func<(Polyline, List<Vector3d>), Polyline> PolylineFromVerticesB;
            public static Func<LabelInput, LotLabelRequest> LabelRequestFromInput;
            public static Func<(string, Entity, Geometry), Geometry> ItemGeometryI;
            public static Func<(string, Entity, Geometry), double> ItemAreaC;
            public static Func<AllocationLine, double> AreaSourceValue;
            public static Func<(string, Entity, Geometry), bool> ItemFlagB;
            public static Func<(string, Entity, Geometry), double> ItemAreaD;
            public static Func<(string, Entity, Geometry), bool> ItemFlagC;
            public static Func<(string, Entity, Geometry), double> ItemAreaE;
            public static Func<(string, Entity, Geometry), bool> ItemFlagD;
            public static Func<(string, Entity, Geometry), double> ItemAreaF;
            public static Func<AllocationLine, double> AreaSourceB;
            public static Func<AllocationLine, double> AreaSourceC;
            public static Func<(Polyline, List<Vector3d>), double> PolylineLengthSelector;
            public static Func<(Entity, Polygon, List<(Polyline, List<Vector3d>)>, Vector3d), double> RingIndexArea;
            public static Func<(Polyline, List<Vector3d>), double> PolylineVertexAreaB;
            public static Func<(Entity, Polygon, List<(Polyline, List<Vector3d>)>, Vector3d), int> RingIndexCount;
            public static Func<((string, bool, LotRecord), Polyline, List<Vector3d>), int, (string, Polyline, List<Vector3d>, LotRecord)> LotRecordTupleStep;
            public static Func<(string, Polyline, List<Vector3d>, LotRecord), int> LotRecordIndex;
            public static Func<(string, Polyline, List<Vector3d>, LotRecord), string> LotRecordText;
            public static Func<LotSideRecord, bool> LotSideFlag;
            public static Func<LotOmission, bool> LotOmissionFlag;
            public static Func<LotOmission, string> LotOmissionText;
            public static Func<string[], bool> StringArrayCheck;
            public static Func<string[], string[]> StringArrayMap;
            public static Func<AttributeReference, bool> AttributeRefFlag;
            public static Func<Insert, string> InsertText;
            public static Func<(Polyline, LotRecord), string> PolylineRecordText;
            public static Func<string, bool> StringFlag;
            public static Func<string, string> StringMap;
            public static Func<IGrouping<string, string>, int> GroupCount;
            public static Func<IGrouping<string, string>, string> GroupKey2;
            public static Func<Polyline, (Polyline, List<Vector3d>)> PolylineRing;
            public static Func<(Polyline, List<Vector3d>), (Polyline, List<Vector3d>, Polygon)> PolylineRingPolygon;
            public static Func<Polyline, (Polyline, Polygon)> PolylinePolygonPair;
            public static Func<Entity, List<Vector3d>> EntityVertices;
            public static Func<(Polyline, List<Vector3d>, Polygon), double> RingAreaA;
            public static Func<(Polyline, List<Vector3d>, Polygon), (Polyline, List<Vector3d>, Polygon)> RingTupleMap;
            public static Func<(Polyline, Polygon), (Polyline, Polygon)> PolygonPairMap;
            public static Func<string, JsonNode> StringJson;
            public static Func<JsonObject, string> JsonObjectText;
            public static Func<KeyValuePair<string, JsonNode>, string> PairText;
            public static Func<Entity, bool> EntityFlag;
            public static Func<List<Vector3d>, Geometry> VerticesGeometry;
            public static Func<(Vector3d, Vector3d), double> VertexPairArea;
            public static Func<Polyline, Geometry> PolylineGeometryB;
            public static Func<Polyline, Geometry> PolylineGeometryC;
            public static Func<Entity, bool> EntityFlagB;
            public static Func<AttributeReference, bool> AttributeRefFlagB;
            public static Func<Insert, IEnumerable<AttributeReference>> InsertAttributes;
            public static Func<List<Vector3d>, Geometry> VerticesGeometryB;
            public static Func<(Vector3d, Vector3d), double> VertexPairAreaB;
            public static Func<(Vector3d, Vector3d), double> VertexPairAreaC;
            public static Func<int, double> IntArea;
            public static Func<Polyline, Geometry> PolylineGeometryD;
            public static Func<(string, Entity, Geometry), IEnumerable<Geometry>> ItemGeometries;
            public static Func<Geometry, bool> GeometryFlag;
            public static Func<Polyline, Geometry> PolylineGeometryE;
            public static Func<PlanarRegion, double> PlanarArea;
            public static Func<Vector3d, PolylineVertex> VectorToVertexC;
            public static Func<Coordinate, Vector3d> CoordinateToVectorC;
            public static Func<Polyline, Geometry> PolylineGeometryF;
            public static Func<Geometry, bool> GeometryFlagB;
            public static Func<(Polyline, Polygon), Geometry> PolylinePolygonGeometry;
            public static Func<(string, Entity, Geometry), IEnumerable<Geometry>> ItemGeometriesB;
            public static Func<(Polyline, List<Vector3d>, Polygon), double> RingArea;
            public static Func<(Polyline, Polygon), double> PolylinePolygonArea;
            public static Func<(string, Entity, Geometry), string> ItemText;
            public static Func<(string, Entity, Geometry), Geometry> ItemGeometryJ;
            public static Func<Entity, bool> EntityFlagC;
            public static Func<(Entity, string, List<Vector3d>), bool> EntityVertexFlag;
            public static Func<(Entity, string, List<Vector3d>), (Entity, string, List<Vector3d>)> EntityVertexTuple;
            public static Func<Insert, bool> InsertFlag;
            public static Func<AttributeReference, bool> AttributeRefFlagC;
            public static Func<(Entity, string, List<Vector3d>), bool> EntityVertexFlagB;
            public static Func<(Entity, string, List<Vector3d>), (Entity, List<Vector3d>)> EntityVertexPair;
            public static Func<(Entity, List<Vector3d>), bool> EntityVertexCheck;
            public static Func<(Entity, List<Vector3d>), (Entity, List<Vector3d>)> EntityVertexPairB;
            public static Func<(ulong, string, string)?, bool> NullableIdFlag;
            public static Func<(ulong, string, string)?, ulong> NullableIdHandle;
            public static Func<(Entity, string, List<Vector3d>), bool> EntityVertexFlagC;
            public static Func<(Entity, string, List<Vector3d>), Entity> EntityVertexEntity;
            public static Func<(Vector3d, Vector3d, bool), double> VertexAreaFlag;
            public static Func<(Entity, List<Vector3d>), Entity> EntityVertexEntityB;
            public static Func<(Entity, string, List<Vector3d>), bool> EntityVertexFlagD;
            public static Func<(Entity, string, List<Vector3d>), bool> EntityVertexFlagE;
            public static Func<Dimension, bool> DimensionFlag;
            public static Func<IGrouping<(double, double), Dimension>, bool> GroupDimensionFlag;

            /// <summary>
            /// The one shared object whose instance methods serve as delegate targets. It has no
            /// instance fields, so a single instance serves every call.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// True when the polyline returns something for the lot data key from GetAppData. Only
            /// the presence of that data is tested, and its content is not inspected.
            /// </summary>
            internal bool HasLotData(Polyline polyline)
            {
                return polyline.GetAppData(StringTable.GetLotDataKey()) != null;
            }

            /// <summary>
            /// Builds a display line for one annotation field. It joins the field name, a separator
            /// from the string table, and the default height looked up by that name, passed to
            /// FormatNumber with 1, where ZoneToJson passes 2. The second tuple element is ignored,
            /// so two entries with the same name give the same text.
            /// </summary>
            internal string HeightFieldText((string, string) entry)
            {
                return entry.Item1 + StringTable.GetString170() + FormatNumber(AnnotationHeights.Default.Get(entry.Item1), 1);
            }

            /// <summary>
            /// Maps an annotation field entry to a JSON property keyed by the field name. The value
            /// is a one-property object whose key and value both come from the string table, so
            /// every field gets the same shape. Like HeightFieldText, it ignores the second tuple
            /// element.
            /// </summary>
            internal KeyValuePair<string, JsonNode> HeightFieldSchema((string, string) entry)
            {
                return KeyValuePair.Create<string, JsonNode>(entry.Item1, new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString995()
                });
            }

            /// <summary>
            /// Returns a fixed message. The args parameter only makes the method fit the
            /// Func&lt;ToolArgs, string&gt; shape, and the same holds for GetAltMessage,
            /// GetAltFlagMessage and GetExtraMessage.
            /// </summary>
            internal string GetNoArgsMessage(ToolArgs args)
            {
                return StringTable.GetNoArgsMessage();
            }

            internal string BuildCountMessage(ToolArgs args)
            {
                // The as JsonArray cast turns a value of any other JSON kind into null, and ?.
                // with ?? 0 then yields zero, so a null or non-array value reports 0 instead of
                // throwing. For an array of three items, the message is the prefix, then 3, then
                // the suffix.
                int count = (args.Raw[StringTable.GetItemsKey()] as JsonArray)?.Count ?? 0;
                return $"{StringTable.GetCountMessagePrefix()}{count}{StringTable.GetCountMessageSuffix()}";
            }

            internal string GetAltMessage(ToolArgs args)
            {
                return StringTable.GetNamedMessage();
            }

            internal string GetAltFlagMessage(ToolArgs args)
            {
                return StringTable.GetFlagMessage();
            }

            /// <summary>
            /// Follows the same pattern as BuildCountMessage but reads a different key and uses its
            /// own prefix and suffix. A null or non-array value again counts as 0.
            /// </summary>
            internal string BuildExtraCountMessage(ToolArgs args)
            {
                int count = (args.Raw[StringTable.GetString244()] as JsonArray)?.Count ?? 0;
                return $"{StringTable.GetExtraCountPrefix()}{count}{StringTable.GetExtraCountSuffix()}";
            }

            internal string GetExtraMessage(ToolArgs args)
            {
                return StringTable.GetExtraMessage();
            }

            /// <summary>
            /// Chooses between two fixed messages based only on the result of args.Has for one key.
            /// The key's value is never read here.
            /// </summary>
            internal string ChooseToolMessage(ToolArgs args)
            {
                if (!args.Has(StringTable.GetString226()))
                {
                    return StringTable.GetDefaultChoiceMessage();
                }
                return StringTable.GetAlternateChoiceMessage();
            }

            /// <summary>
            /// Returns the polygon area as NetTopologySuite computes it, which is the shell area
            /// minus any holes. It is identical to GetPolygonAreaB.
            /// </summary>
            internal double GetPolygonArea(Polygon polygon)
            {
                return polygon.Area;
            }

            /// <summary>
            /// Converts in two steps: it first reads the polyline through ReadClosedVertices, then
            /// passes that result to BuildValidPolygon. GetPolylineBoundary repeats both steps, so
            /// a change to either helper affects both methods.
            /// </summary>
            internal Polygon ToPolygon(Polyline polyline)
            {
                return BuildValidPolygon(ReadClosedVertices(polyline));
            }

            /// <summary>
            /// Returns the polygon's boundary, meaning the shell and any hole rings as linear
            /// geometry rather than the filled area, so its Area is zero.
            /// </summary>
            internal Geometry GetBoundary(Polygon polygon)
            {
                return polygon.Boundary;
            }

            /// <summary>
            /// Performs the same conversion as ToPolygon and then takes Boundary. The polygon is
            /// rebuilt on every call and never reused.
            /// </summary>
            internal Geometry GetPolylineBoundary(Polyline polyline)
            {
                return BuildValidPolygon(ReadClosedVertices(polyline)).Boundary;
            }

            /// <summary>
            /// Writes an entity as its handle converted with ToInvariantString, the same form
            /// ZoneToJson uses for a zone's entity.
            /// </summary>
            internal JsonNode EntityToJson(Entity entity)
            {
                return JsonExtensions.ToInvariantString(entity.Handle);
            }

            internal string GetAttributeTag(AttributeDefinition definition)
            {
                return definition.Tag;
            }

            internal string GetAttributeDefault(AttributeDefinition definition)
            {
                return definition.DefaultValue;
            }

            /// <summary>
            /// Keeps only the field name from an annotation entry, which is the same element that
            /// HeightFieldText and HeightFieldSchema use as the name.
            /// </summary>
            internal string FieldName((string, string) entry)
            {
                return entry.Item1;
            }

            /// <summary>
            /// The double converts implicitly to a JsonNode, so the key stays unchanged and the
            /// number is stored without the FormatNumber step that ZoneToJson applies.
            /// </summary>
            internal KeyValuePair<string, JsonNode> FormatJsonPair(KeyValuePair<string, double> pair)
            {
                return KeyValuePair.Create<string, JsonNode>(pair.Key, pair.Value);
            }

            /// <summary>
            /// Projects a zone item to its geometry. ZoneGeometryB and ZoneGeometryC do exactly the
            /// same thing.
            /// </summary>
            internal Geometry ZoneGeometry((string, Entity, Geometry) item)
            {
                return item.Item3;
            }

            internal Geometry ZoneGeometryB((string, Entity, Geometry) item)
            {
                return item.Item3;
            }

            internal Geometry ZoneGeometryC((string, Entity, Geometry) item)
            {
                return item.Item3;
            }

            internal double GetPolygonAreaB(Polygon polygon)
            {
                return polygon.Area;
            }

            /// <summary>
            /// Builds the JSON record for one zone: its name, the entity handle as a string, and
            /// the geometry area passed to FormatNumber with 2. Geometry.Area is zero for point and
            /// line geometries, so a zone whose geometry has no area reports zero.
            /// </summary>
            internal JsonNode ZoneToJson((string, Entity, Geometry) item)
            {
                return new JsonObject
                {
                    [StringTable.GetLabelKey()] = item.Item1,
                    [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(item.Item2.Handle),
                    [StringTable.GetString32()] = FormatNumber(item.Item3.Area, 2)
                };
            }

            /// <summary>
            /// True only when the item's name equals the target category. String == is ordinal and
            /// case-sensitive, so names like "A" and "a" do not match each other.
            /// </summary>
            internal bool IsTargetCategory((string, Entity, Geometry) item)
            {
                return item.Item1 == StringTable.GetTargetCategory();
            }

            /// <summary>
            /// Returns the raw area of the item's geometry without the FormatNumber step used in
            /// ZoneToJson.
            /// </summary>
            internal double ZoneArea((string, Entity, Geometry) item)
            {
                return item.Item3.Area;
            }
        }
    }
}
