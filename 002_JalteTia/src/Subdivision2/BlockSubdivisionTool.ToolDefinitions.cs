/*
 * Builds the list of tool definitions that expose this subdivision code to the assistant, along
 * with small helper classes that hold the state for geometry filter predicates. ToolDefinitions
 * lazily yields nine definitions. Each one pairs localized name and description strings with a
 * JSON object schema for its arguments, a Read or Write kind, a handler method and an optional
 * message delegate. The helper classes carry fields that must be set before their predicate
 * methods are called. SegmentContext relies on a HandleFilter to supply the shape it measures
 * against.
 */
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Geometries;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    private sealed partial class PolygonFilter
    {
        internal bool ContainsCentre((Polyline, List<Vector3d>, Polygon) item)
        {
            // The boundary is grown by 0.001 so that a polygon whose interior point lies exactly
            // on the edge still counts as inside. InteriorPoint is used instead of the centroid
            // because NetTopologySuite places it inside the polygon, while the centroid of a
            // concave shape can fall outside it.
            return Boundary.Buffer(0.001).Contains(item.Item3.InteriorPoint);
        }
    }

    /// <summary>
    /// Holds the shared state for frontage predicates, so that callers can pass instance methods as
    /// filters. Region, Tolerance and ReferencePoints must be assigned before the matching
    /// predicate is used.
    /// </summary>
    private sealed class FrontageContext
    {
        public Geometry Region;
        public double Tolerance;
        public List<Vector3d> ReferencePoints;

        internal bool IsNearSegmentMidpoint((Vector3d, Vector3d, bool) segment)
        {
            // Only segments whose boolean flag is set and that are longer than 1 unit are tested,
            // and only when Region has content. The empty check runs first, so an empty region
            // never reaches the distance test and always yields false.
            if (segment.Item3 && (segment.Item2 - segment.Item1).Length > 1d && !Region.IsEmpty)
            {
                // The midpoint must lie within 0.05 of Region. For example, the segment
                // (0,0)-(4,0) is tested at (2,0), so a region edge 0.03 away passes and one 0.06
                // away fails.
                return Region.Distance(GeometryOps.Point((segment.Item1 + segment.Item2) * 0.5)) < 0.05;
            }
            return false;
        }

        internal bool IsAngleMatch(double angle)
        {
            // The stored Tolerance value goes in as the first angle and the candidate as the
            // second, with 1 as the last argument, while MatchesAngle passes 2 in that position.
            return AreAnglesParallel(Tolerance, angle, 1d);
        }

        internal bool IsSameFrontage((Entity, List<Vector3d>) candidate)
        {
            // Both point lists go to the convex overlap test with a 1e-09 epsilon, so the result
            // depends on ReferencePoints and the candidate outline being convex.
            return PolygonMath.ConvexPolygonsOverlap(ReferencePoints, candidate.Item2, 1e-09);
        }
    }

    private sealed class HandleFilter
    {
        public string Handle;
        public Geometry Shape;

        /// <summary>
        /// The entity handle is turned into an invariant-culture string and compared with == on
        /// strings, so the match is ordinal and case-sensitive.
        /// </summary>
        internal bool MatchesHandle(Entity entity)
        {
            return JsonExtensions.ToInvariantString(entity.Handle) == Handle;
        }
    }

    /// <summary>
    /// Vertices is walked as an open path of consecutive pairs. A closing edge is included only if
    /// the last coordinate repeats the first, as NetTopologySuite ring coordinates do.
    /// </summary>
    private sealed class SegmentContext
    {
        public Coordinate[] Vertices;
        public double DistanceTolerance;
        public HandleFilter Matcher;

        internal double ComputeSegmentAngle(Vector3d point)
        {
            // The seed distance of double.MaxValue lets the first segment always win. With fewer
            // than two vertices the loop never runs and the method returns 0.
            var nearest = (Distance: double.MaxValue, Angle: 0d);
            for (var index = 0; index + 1 < Vertices.Length; index++)
            {
                // Z is forced to 0 on both ends, so only the planar position of each segment
                // matters.
                var segment = GeometryOps.Line([new Vector3d(Vertices[index].X, Vertices[index].Y, 0d), new Vector3d(Vertices[index + 1].X, Vertices[index + 1].Y, 0d)]);
                var distance = segment.Distance(GeometryOps.Point(point));
                // The strict less-than means that when two segments are equally near, the earlier
                // one keeps its angle.
                if (distance < nearest.Distance)
                {
                    // Atan2 over the segment direction is converted to degrees in the range (-180,
                    // 180]. For example, (0,0) to (0,5) gives 90 and (0,0) to (-3,0) gives 180.
                    nearest = (distance, Math.Atan2(Vertices[index + 1].Y - Vertices[index].Y, Vertices[index + 1].X - Vertices[index].X) * 180d / Math.PI);
                }
            }
            return nearest.Angle;
        }

        internal bool MatchesAngle((Entity, string, List<Vector3d>) label)
        {
            var centroid = PolygonMath.Centroid(label.Item3);
            // The distance check is inclusive of DistanceTolerance and runs first, so the
            // nearest-segment search is skipped for labels that are too far away. A near label
            // must also run parallel to the segment closest to its centroid, with 2 as the
            // tolerance argument.
            return Matcher.Shape.Distance(GeometryOps.Point(centroid)) <= DistanceTolerance && AreAnglesParallel(LineAngleDegrees(label.Item3), ComputeSegmentAngle(centroid), 2d);
        }
    }

    /// <summary>
    /// Because this is an iterator, every enumeration rebuilds all nine definitions and their
    /// schemas. Key lists such as ParameterTable.Keys and LayerNames.Keys are therefore read at
    /// enumeration time, not once.
    /// </summary>
    internal static IEnumerable<ToolDefinition> ToolDefinitions()
    {
        // RuleArgs is spread into the middle of this schema. The same shared argument block also
        // appears in two later definitions. Every tuple here has false as its third element.
        yield return new ToolDefinition(
            StringTable.GetString746(),
            StringTable.ClL(),
            StringTable.cMR(),
            SchemaHelpers.BuildObject([
                (StringTable.alQ(), SchemaHelpers.EnumProperty(StringTable.cMr(), ParameterTable.Keys.ToArray()), false),
                (StringTable.alX(), SchemaHelpers.ObjectProperty(StringTable.cMS()), false),
                .. RuleArgs,
                (StringTable.aly(), SchemaHelpers.StringProperty(StringTable.cMs()), false),
                (StringTable.alZ(), SchemaHelpers.StringProperty(StringTable.cMT()), false),
                (StringTable.alz(), SchemaHelpers.StringProperty(StringTable.cMt()), false),
                (StringTable.aMC(), SchemaHelpers.EnumProperty(StringTable.cMU(), StringTable.Eg(), StringTable.aNf()), false),
                (StringTable.aMc(), SchemaHelpers.StringProperty(StringTable.cMu()), false),
                (StringTable.aMA(), SchemaHelpers.StringProperty(StringTable.cMV()), false),
                (StringTable.aMa(), SchemaHelpers.StringProperty(StringTable.cMv()), false),
                (StringTable.aMB(), SchemaHelpers.StringProperty(StringTable.cMW()), false),
                (StringTable.aMb(), SchemaHelpers.StringProperty(StringTable.cMw()), false),
                (StringTable.Kr(), SchemaHelpers.StringProperty(StringTable.cMX()), false),
                (StringTable.KS(), TextMmSchema, false),
            ]),
            ToolKind.Write,
            BuildBlockAsync,
            DelegateCache.Instance.GetNoArgsMessage);

        // This is one of the two Read definitions, and both pass null as the message delegate. Its
        // first argument is the only one with true in the third tuple element.
        yield return new ToolDefinition(
            StringTable.cMx(),
            StringTable.cMY(),
            StringTable.cMy(),
            SchemaHelpers.BuildObject((StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.aki()), true),
                (StringTable.GetString146(), SchemaHelpers.BooleanProperty(StringTable.cMZ()), false)),
            ToolKind.Read,
            BuildReportAsync,
            null);

        // The second argument is an inline JsonObject instead of a helper call. It nests a
        // BuildObject schema whose enum values come from LayerNames.Keys, so adding a key there
        // widens the accepted values.
        yield return new ToolDefinition(
            StringTable.eh(),
            StringTable.cMz(),
            StringTable.cmA(),
            SchemaHelpers.BuildObject((StringTable.GetString1031(), SchemaHelpers.ObjectProperty(StringTable.aki()), true),
                (StringTable.akm(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString1001(),
                    [StringTable.GetString1000()] = StringTable.cma(),
                    [StringTable.GetString1003()] = SchemaHelpers.BuildObject(
                        (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.cmB()), true),
                        (StringTable.Un(), SchemaHelpers.EnumProperty(StringTable.cil(), LayerNames.Keys.ToArray()), true),
                        (StringTable.GetString232(), SchemaHelpers.StringProperty(StringTable.cmb()), false),
                        (StringTable.abN(), SchemaHelpers.EnumProperty(StringTable.cmC(), StringTable.anl(), StringTable.nw(), StringTable.OR()), false)),
                }, true),
                (StringTable.WA(), SchemaHelpers.BooleanProperty(StringTable.cmc()), false)),
            ToolKind.Write,
            ExecuteAsync,
            DelegateCache.Instance.BuildCountMessage);

        // Most arguments use helper schemas, but one is an inline JsonObject nested two levels
        // deep for its element type.
        yield return new ToolDefinition(
            StringTable.eD(),
            StringTable.cMO(),
            StringTable.cmD(),
            SchemaHelpers.BuildObject((StringTable.GetString1031(), SchemaHelpers.ObjectProperty(StringTable.aki()), true),
                (StringTable.PX(), SchemaHelpers.StringProperty(StringTable.cmd()), false),
                (StringTable.aly(), SchemaHelpers.StringProperty(StringTable.cmE()), false),
                (StringTable.abb(), SchemaHelpers.StringProperty(StringTable.cme()), false),
                (StringTable.alZ(), SchemaHelpers.StringProperty(StringTable.cmF()), false),
                (StringTable.aLd(), SchemaHelpers.BooleanProperty(StringTable.cmf()), false),
                (StringTable.Yg(), SchemaHelpers.StringProperty(StringTable.cmG()), false),
                (StringTable.anq(), SchemaHelpers.BooleanProperty(StringTable.cmg()), false),
                (StringTable.GetString275(), new JsonObject { [StringTable.GetString991()] = StringTable.GetString1001(), [StringTable.GetString1003()] = new JsonObject { [StringTable.GetString991()] = StringTable.GetString998() }, [StringTable.GetString1000()] = StringTable.cmH() }, false),
                (StringTable.ans(), SchemaHelpers.ObjectProperty(StringTable.cmh()), false),
                (StringTable.GetString266(), SchemaHelpers.ObjectProperty(StringTable.cmI()), false),
                (StringTable.GetString285(), SchemaHelpers.StringProperty(StringTable.cmi()), false)),
            ToolKind.Write,
            CreateStreetGrid,
            DelegateCache.Instance.GetAltMessage);

        // Arguments mix helper-built array schemas with an inline JsonObject that declares its own
        // nested element type.
        yield return new ToolDefinition(
            StringTable.ee(),
            StringTable.cMo(),
            StringTable.cmJ(),
            SchemaHelpers.BuildObject((StringTable.GetString1031(), SchemaHelpers.ObjectProperty(StringTable.aki()), true),
                (StringTable.anx(), SchemaHelpers.ObjectArraySchema(StringTable.cmj()), false),
                (StringTable.aly(), SchemaHelpers.StringProperty(StringTable.cmE()), false),
                (StringTable.anY(), new JsonObject { [StringTable.GetString991()] = StringTable.GetString992(), [StringTable.GetString1000()] = StringTable.cmK(), [StringTable.GetString993()] = new JsonObject { [StringTable.GetString991()] = StringTable.GetString995() } }, false),
                (StringTable.alz(), SchemaHelpers.StringProperty(StringTable.cmk()), false),
                (StringTable.xb(), SchemaHelpers.ObjectArraySchema(StringTable.cmL()), false),
                (StringTable.anz(), SchemaHelpers.StringProperty(StringTable.cml()), false)),
            ToolKind.Write,
            CreateQuadras,
            DelegateCache.Instance.GetAltFlagMessage);

        // Unlike the earlier Write tools, the first argument here is an object array, and it is
        // the only one marked true.
        yield return new ToolDefinition(
            StringTable.eG(),
            StringTable.cmM(),
            StringTable.cmm(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.cmN()), true),
                .. RuleArgs,
                (StringTable.vN(), SchemaHelpers.EnumProperty(StringTable.cmn(), StringTable.CMc(), StringTable.aOF(), StringTable.aOG()), false),
                (StringTable.Uj(), SchemaHelpers.StringProperty(StringTable.cmO()), false),
                (StringTable.GetString268(), SchemaHelpers.BooleanProperty(StringTable.cmo()), false),
                (StringTable.aMD(), SchemaHelpers.EnumProperty(StringTable.cmP(), StringTable.Xk(), StringTable.aOf(), StringTable.yT(), StringTable.GetString946(), StringTable.GetString950()), false),
                (StringTable.PX(), SchemaHelpers.StringProperty(StringTable.cmp()), false),
                (StringTable.aMd(), SchemaHelpers.StringProperty(StringTable.cmQ()), false),
                (StringTable.aME(), SchemaHelpers.BooleanProperty(StringTable.cmq()), false),
                (StringTable.GetString238(), SchemaHelpers.ObjectProperty(StringTable.cHX()), false),
                (StringTable.GetString146(), SchemaHelpers.BooleanProperty(StringTable.cHY()), false),
            ]),
            ToolKind.Write,
            RunSubdivideAsync,
            DelegateCache.Instance.BuildExtraCountMessage);

        // Every argument here has false as its third tuple element, and there is no argument under
        // the GetString1031 key that most other definitions put first.
        yield return new ToolDefinition(
            StringTable.eJ(),
            StringTable.cMp(),
            StringTable.cmR(),
            SchemaHelpers.BuildObject((StringTable.aaA(), SchemaHelpers.ObjectArraySchema(StringTable.cmr()), false),
                (StringTable.mZ(), SchemaHelpers.ObjectProperty(StringTable.cHX()), false),
                (StringTable.aOo(), SchemaHelpers.EnumProperty(StringTable.cmS(), StringTable.cms(), StringTable.aOP()), false),
                (StringTable.Pc(), SchemaHelpers.ObjectProperty(StringTable.cmT()), false),
                (StringTable.aAx(), SchemaHelpers.EnumProperty(StringTable.cmt(), StringTable.aAy(), StringTable.aAZ()), false),
                (StringTable.ago(), SchemaHelpers.EnumProperty(StringTable.cmU(), StringTable.sN(), StringTable.aOR()), false),
                (StringTable.aAU(), SchemaHelpers.BooleanProperty(StringTable.cmu()), false),
                (StringTable.Kr(), SchemaHelpers.StringProperty(StringTable.cmV()), false)),
            ToolKind.Write,
            ExecuteLotLabeling,
            DelegateCache.Instance.GetExtraMessage);

        // Arguments include a point schema from PointSchema alongside boolean, enum, string and
        // object properties.
        yield return new ToolDefinition(
            StringTable.ek(),
            StringTable.aZZ(),
            StringTable.cmv(),
            SchemaHelpers.BuildObject((StringTable.GetString1031(), SchemaHelpers.ObjectProperty(StringTable.aki()), true),
                (StringTable.GetString226(), SchemaHelpers.PointSchema(StringTable.cmW()), false),
                (StringTable.aoH(), SchemaHelpers.BooleanProperty(StringTable.cmw()), false),
                (StringTable.aLc(), SchemaHelpers.BooleanProperty(StringTable.cmX()), false),
                (StringTable.aoJ(), SchemaHelpers.EnumProperty(StringTable.cmx(), StringTable.Kk(), StringTable.aoj()), false),
                (StringTable.GetString285(), SchemaHelpers.StringProperty(StringTable.cmY()), false),
                (StringTable.GetString266(), SchemaHelpers.ObjectProperty(StringTable.cmy()), false),
                (StringTable.GetString238(), SchemaHelpers.ObjectProperty(StringTable.cmZ()), false)),
            ToolKind.Write,
            RunLotReportAsync,
            DelegateCache.Instance.ChooseToolMessage);

        // This is the second Read definition, with a null message delegate. Its GetString1031
        // argument is marked false, unlike the other definitions that begin with that key, and
        // RuleArgs is spread in after it.
        yield return new ToolDefinition(
            StringTable.cMa(),
            StringTable.cmz(),
            StringTable.cNA(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString1031(), SchemaHelpers.ObjectProperty(StringTable.cNa()), false),
                .. RuleArgs,
                (StringTable.mZ(), SchemaHelpers.ObjectProperty(StringTable.cHX()), false),
                (StringTable.aoP(), SchemaHelpers.ObjectProperty(StringTable.cNB()), false),
                (StringTable.aLR(), SchemaHelpers.BooleanProperty(StringTable.cNb()), false),
            ]),
            ToolKind.Read,
            RunDrawTableAsync,
            null);
    }
}
