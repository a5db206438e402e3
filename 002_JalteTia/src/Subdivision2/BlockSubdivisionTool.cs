/*
 * Reads a closed outline and a parameters block definition from a drawing, and turns them into
 * geometry and planning values for tool calls. Outlines are tessellated, turned counter-clockwise
 * and repaired into one polygon. That polygon is then used to count lots inside it, find lots on
 * other layers that overlap it, and cut its boundary where obstacles come near. Planning values
 * come in layers: block attribute defaults override a preset from ParameterTable, and tool
 * arguments override both, with range checks only at the argument stage.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Operation.Overlay;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;
using NTS = NetTopologySuite.Geometries;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    // The parameters carrier block and the layers the subdivision is drawn on.
    public const string ParametersBlockName = "UMB-LOTEAMENTO-PARAMETROS";
    public const string LotsLayer = "LOTES";
    public const string BlocksLayer = "QUADRAS";
    public const string AxisLayer = "EIXO";
    public const string StreetLayer = "VIARIO";
    public const string IrregularLotBlock = "UMB_LOTE_IRREGULAR";

    private const double DeepLotFactor = 1.6;
    private const double SnapTolerance = 0.1;
    private const double HalfWidthFactor = 0.5;
    private const int ChunkSize = 50;
    internal const double UnitValue = 1d;
    private const int SegmentsPerArc = 8;
    internal const double DefaultAreaMin = 60d;
    internal const double DefaultDepth = 120d;
    internal const double MinBoundaryCount = 6d;
    internal const int MinLotsPerBlock = 5;
    internal const double DefaultBlockLength = 150d;
    internal const double HalfUnit = 0.5;

    /// <summary>
    /// Returns true while fewer than six lot polylines have their centre inside the outline; from
    /// six on, at least one of them must pass HasLotData.
    /// </summary>
    internal static bool ValidateLotCoverage(Document document, IReadOnlyList<JalteTia.Core.Geometry.Vector3d> vertices)
    {
        PolygonClipContext context = new PolygonClipContext();
        // The 0.001 buffer grows the repaired polygon slightly, so the containment test also
        // accepts points lying on the outline's edge.
        context.Geometry = BuildValidPolygon(vertices).Buffer(0.001);
        List<Polyline> lots = PolylinesOnLayer(document, StringTable.GetString1356()).Where(context.ContainsCentre).ToList();
        if (lots.Count >= 6)
        {
            return lots.Exists(DelegateCache.Instance.HasLotData);
        }
        return true;
    }

    internal static string ResolveParameterAlias(string name)
    {
        // Names missing from LabelTexts fall back to their upper-cased form, so an unmapped "lote"
        // comes back as "LOTE".
        return LabelTexts.GetValueOrDefault(name, name.ToUpperInvariant());
    }

    private static System.Text.Json.Nodes.JsonObject TextMmSchema
    {
        get
        {
            // A fresh object is built on each access. The second entry embeds 1.5 formatted with
            // one decimal plus the AnnotationHeights field texts joined by a separator, and the
            // third holds one schema entry per field.
            return new JsonObject {
                [StringTable.GetString991()] = StringTable.GetString992(),
                [StringTable.GetString1000()] = StringTable.GetString4048() + FormatNumber(1.5, 1) + StringTable.GetString4049() + string.Join(StringTable.GetString205(), AnnotationHeights.Fields.Select(DelegateCache.Instance.HeightFieldText)) + StringTable.GetString165(),
                [StringTable.GetString145()] = new JsonObject([.. AnnotationHeights.Fields.Select(DelegateCache.Instance.HeightFieldSchema)])
            };
        }
    }

    private static (string, System.Text.Json.Nodes.JsonObject, bool)[] RuleArgs
    {
        get
        {
            // The three keys are the same ones ApplyLotArguments reads for FrontMin, AreaMin and
            // Depth, each described as an optional string property.
            return new (string, System.Text.Json.Nodes.JsonObject, bool)[] {
                (StringTable.GetString3947(), SchemaHelpers.StringProperty(StringTable.GetString4050()), false),
                (StringTable.GetString3948(), SchemaHelpers.StringProperty(StringTable.GetString4051()), false),
                (StringTable.GetString2863(), SchemaHelpers.StringProperty(StringTable.GetString4052()), false),
            };
        }
    }

    internal static string FormatNumber(double value, int decimals = 2)
    {
        // Uses two decimals unless told otherwise; the formatting itself is done by
        // SurveyAngles.Number.
        return global::JalteTia.Assistant.Engineering.SurveyAngles.Number(value, decimals);
    }

    internal static JalteTia.Core.Entities.Entity ResolveSingleEntity(JalteTia.Assistant.Mcp.ToolContext context, string argumentName)
    {
        // Wraps the one named argument in a single-element array, so ToolArgs.Entities resolves it
        // the same way it resolves list arguments; the count of 1 and index 0 take that single
        // entity.
        System.Text.Json.Nodes.JsonObject args = new JsonObject { [StringTable.GetString244()] = new JsonArray(context.Args.String(argumentName)!) };
        return new global::JalteTia.Assistant.Mcp.ToolArgs(args).Entities(context.Document, StringTable.GetString244(), 1)[0];
    }

    // The vertices of a closed outline, counter-clockwise.
    internal static List<JalteTia.Core.Geometry.Vector3d> ReadClosedVertices(Entity entity)
    {
        List<JalteTia.Core.Geometry.Vector3d> vertices = PolygonMath.TessellateEntity(entity);
        // Rejects a missing tessellation, fewer than three vertices, or an area not above 1e-9.
        // The negated comparison also rejects a NaN area. The message starts with the entity
        // handle.
        if (vertices == null || vertices.Count < 3 || !(PolygonMath.Area(vertices) > 1e-09))
        {
            throw new ToolArgumentException(JsonExtensions.ToInvariantString(entity.Handle) + StringTable.GetString2156());
        }
        return EnsureCounterClockwise(vertices);
    }

    /// <summary>
    /// Reverses the list in place when the signed area is negative, so the caller's list is changed
    /// and returned as is. A zero signed area leaves the order alone.
    /// </summary>
    private static List<JalteTia.Core.Geometry.Vector3d> EnsureCounterClockwise(List<JalteTia.Core.Geometry.Vector3d> vertices)
    {
        if (PolygonMath.SignedArea(vertices) < 0d)
        {
            vertices.Reverse();
        }
        return vertices;
    }

    internal static NTS.Polygon BuildValidPolygon(IReadOnlyList<JalteTia.Core.Geometry.Vector3d> vertices)
    {
        // Repair can split a self-intersecting outline into several parts. In that case the
        // largest polygon piece is kept, and if no piece is a polygon, the unrepaired polygon
        // built from the raw vertices is returned.
        NTS.Geometry valid = GeometryOps.Valid(GeometryOps.Polygon(vertices, null));
        if (valid is NTS.Polygon polygon)
        {
            return polygon;
        }
        return Enumerable.Range(0, valid.NumGeometries).Select(valid.GetGeometryN).OfType<NTS.Polygon>().MaxBy(DelegateCache.Instance.GetPolygonArea) ?? GeometryOps.Polygon(vertices, null);
    }

    internal static IEnumerable<Polyline> PolylinesOnLayer(Document document, string layerName)
    {
        LayerFilterContext filter = new LayerFilterContext();
        filter.layerName = layerName;
        // The result is lazy, so the current space is filtered again on every enumeration.
        return document.CurrentSpace.Entities.OfType<Polyline>().Where(filter.MatchesLayerWithVertices);
    }

    private static NTS.Geometry BuildUsableArea(Document document, NTS.Polygon polygon, NTS.Geometry divisa = null)
    {
        BoundaryContext context = new BoundaryContext();
        context.targetPolygon = polygon;
        List<NTS.Geometry> obstacles = new List<NTS.Geometry>();
        if (divisa != null)
        {
            obstacles.Add(divisa);
        }
        else
        {
            // Only polylines whose interior point lies in the target polygon contribute, and they
            // contribute their boundary lines, not their areas.
            obstacles.AddRange(PolylinesOnLayer(document, StringTable.GetString3412()).Select(DelegateCache.Instance.ToPolygon).Where(context.ContainsInteriorPoint).Select(DelegateCache.Instance.GetBoundary));
        }
        foreach (string layerName in LayerNames.Values)
        {
            // Every LayerNames layer adds polyline boundaries whose envelope meets the target, a
            // cheap bounding-box test that can include polylines that do not actually touch it.
            obstacles.AddRange(PolylinesOnLayer(document, layerName).Select(DelegateCache.Instance.GetPolylineBoundary).Where(context.EnvelopeIntersects));
        }
        NTS.Geometry result = context.targetPolygon.Boundary;
        foreach (NTS.Geometry obstacle in obstacles)
        {
            // Buffering by 0.05 turns each obstacle line into a thin strip, so boundary segments
            // lying within 0.05 of an obstacle are removed, not just exactly coincident ones.
            result = GeometryOps.Overlay(result, obstacle.Buffer(0.05), SpatialFunction.Difference);
        }
        return result;
    }

    internal static List<(string Label, Entity Entity, NTS.Geometry Geometry)> FindOverlappingLots(Document document, NTS.Geometry area)
    {
        // Each overlap is tagged with the LayerNames kind of the layer it came from, so one
        // polyline on several matching layers can appear more than once.
        List<(string, Entity, NTS.Geometry)> overlaps = new List<(string, Entity, NTS.Geometry)>();
        foreach ((string kind, string layerName) in LayerNames)
        {
            foreach (Polyline polyline in PolylinesOnLayer(document, layerName))
            {
                // ReadClosedVertices throws for any degenerate polyline, so one bad polyline on
                // these layers aborts the whole search instead of being skipped.
                NTS.Geometry overlap = GeometryOps.Overlay(BuildValidPolygon(ReadClosedVertices(polyline)), area, SpatialFunction.Intersection);
                // Intersections of 1e-6 square units or less count as touching, not overlapping.
                if (overlap.Area > 1e-06)
                {
                    overlaps.Add((kind, polyline, overlap));
                }
            }
        }
        return overlaps;
    }

    internal static double GetEntityMeasure(Entity entity)
    {
        return EntityMeasure.EntityArea(entity);
    }

    private static Polyline CreateClosedPolyline(Layer layer, IEnumerable<PolylineVertex> vertices)
    {
        // Vertices are appended in the order given, and the polyline is always marked closed.
        Polyline polyline = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = true };
        polyline.Vertices.AddRange(vertices);
        return polyline;
    }

    private static JsonArray ToJsonArray(IEnumerable<Entity> entities)
    {
        return new JsonArray(entities.Select(DelegateCache.Instance.EntityToJson).ToArray());
    }

    /// <summary>
    /// Returns null when the block is absent, so callers can fall back to a preset. Attribute tags
    /// must be unique ignoring case, because ToDictionary throws on a duplicate key.
    /// </summary>
    internal static PlanningParameters ReadLotParameters(Document document)
    {
        BlockAttributeContext context = default;
        BlockDefinition block = document.Blocks[StringTable.GetString4053()];
        if (block == null)
        {
            return null;
        }
        context.attributes = block.Entities.OfType<AttributeDefinition>().ToDictionary(DelegateCache.Instance.GetAttributeTag, DelegateCache.Instance.GetAttributeDefault, StringComparer.OrdinalIgnoreCase);
        // Each attribute that is missing falls back to the matching value of this preset entry.
        PlanningParameters defaults = ParameterTable[StringTable.GetString4054()].Item1;
        return new PlanningParameters(
            context.attributes.GetValueOrDefault(StringTable.GetString4055()) ?? defaults.Preset,
            context.attributes.GetValueOrDefault(StringTable.GetString3549()) ?? string.Empty,
            ReadDoubleOrDefault(StringTable.GetString4056(), defaults.FrontMin, ref context),
            ReadDoubleOrDefault(StringTable.GetString4057(), defaults.AreaMin, ref context),
            ReadDoubleOrDefault(StringTable.GetString4058(), defaults.Depth, ref context),
            ReadDoubleOrDefault(StringTable.GetString4059(), defaults.StreetWidth, ref context),
            ReadDoubleOrDefault(StringTable.GetString4060(), defaults.BlockLength, ref context),
            ReadDoubleOrDefault(StringTable.GetString4061(), defaults.CornerRadius, ref context),
            ReadDoubleOrDefault(StringTable.GetString4062(), defaults.PublicMinPct, ref context),
            ReadDoubleOrDefault(StringTable.GetString4063(), defaults.GreenMinPct, ref context),
            ReadDoubleOrDefault(StringTable.GetString4064(), defaults.InstitutionalMinPct, ref context),
            ReadDoubleOrDefault(StringTable.GetString4065(), defaults.GreenAppMaxPct, ref context))
        {
            // Only one exact value is kept as the corner style, and anything else, including a
            // missing attribute, becomes the other style. Sidewalk defaults to 0 and is clamped so
            // it is never negative.
            CornerStyle = context.attributes.GetValueOrDefault(StringTable.GetString4066()) == StringTable.GetString4067() ? StringTable.GetString4067() : StringTable.GetString429(),
            Sidewalk = Math.Max(0d, ReadDoubleOrDefault(StringTable.GetString4068(), 0d, ref context))
        };
    }

    /// <summary>
    /// Returns the default value of the first attribute definition whose tag matches, or null when
    /// the block or the tag is missing.
    /// </summary>
    private static string ReadAttributeValue(Document document, string tag)
    {
        AttributeLookupContext lookup = new AttributeLookupContext();
        lookup.tagName = tag;
        BlockDefinition block = document.Blocks[StringTable.GetString4053()];
        if (block == null)
        {
            return null;
        }
        return block.Entities.OfType<AttributeDefinition>().FirstOrDefault(lookup.HasMatchingTag)?.DefaultValue;
    }

    internal static double? ReadNumericAttribute(Document document)
    {
        // Missing, unparsable, zero, negative and NaN values all give null, so callers only ever
        // see a positive number.
        if (!double.TryParse(ReadAttributeValue(document, StringTable.GetString2729()), NumberStyles.Float, Invariant, out double value) || !(value > 0d))
        {
            return null;
        }
        return value;
    }

    internal static AnnotationHeights ReadAnnotationHeights(Document document)
    {
        string text = ReadAttributeValue(document, StringTable.GetString4069());
        // Empty or missing text gives null, which lets ResolveAnnotationHeights fall back to the
        // host's heights.
        if (text == null || text.Length <= 0)
        {
            return null;
        }
        return AnnotationHeights.Parse(text, null);
    }

    internal static AnnotationHeights ResolveAnnotationHeights(ToolContext context)
    {
        return ReadAnnotationHeights(context.Document) ?? context.Host.AnnotationHeights;
    }

    internal static double ResolveTextSize(ToolContext context, string kind, double? scale = null)
    {
        // The size is the kind's height, times the explicit or default insert scale, times the
        // paper scale. For example, height 2.5, scale 1 and paper scale 100 give 250.
        return ResolveAnnotationHeights(context).Get(kind) * (scale ?? BlockTools.GetDefaultInsertScale(context.Document)) * AnnotationExport.GetPaperScale(context.Document);
    }

    internal static PlanningParameters ApplyLotArguments(ToolContext context, PlanningParameters basis = null)
    {
        // Precedence is the explicit basis, then the document block, then the preset. Tool
        // arguments are layered on top below.
        PlanningParameters source = basis ?? ReadLotParameters(context.Document) ?? ParameterTable[StringTable.GetString4054()].Item1;
        ToolArgs args = context.Args;
        // Works on a copy, so source keeps its values for the fallbacks on each following line. An
        // argument replaces a field only when it is supplied.
        PlanningParameters result = source with { };
        result = result with { FrontMin = args.OptionalDouble(StringTable.GetString3947()) ?? source.FrontMin };
        result = result with { AreaMin = args.OptionalDouble(StringTable.GetString3948()) ?? source.AreaMin };
        result = result with { Depth = args.OptionalDouble(StringTable.GetString2863()) ?? source.Depth };
        result = result with { StreetWidth = args.OptionalDouble(StringTable.GetString3949()) ?? source.StreetWidth };
        result = result with { BlockLength = args.OptionalDouble(StringTable.GetString3950()) ?? source.BlockLength };
        result = result with { CornerRadius = args.OptionalDouble(StringTable.GetString3951()) ?? source.CornerRadius };
        result = result with { PublicMinPct = args.OptionalDouble(StringTable.GetString3952()) ?? source.PublicMinPct };
        result = result with { GreenMinPct = args.OptionalDouble(StringTable.GetString3953()) ?? source.GreenMinPct };
        result = result with { InstitutionalMinPct = args.OptionalDouble(StringTable.GetString3954()) ?? source.InstitutionalMinPct };
        // A negative GreenAppMaxPct is clamped to zero instead of being rejected.
        result = result with { GreenAppMaxPct = Math.Max(0d, args.OptionalDouble(StringTable.GetString3955()) ?? source.GreenAppMaxPct) };
        string cornerStyle = args.OptionalString(StringTable.GetString3956());
        // A supplied corner style must be one of the two accepted values. When the argument is
        // absent, the source style is kept unchanged.
        if (cornerStyle != null && cornerStyle != StringTable.GetString429() && cornerStyle != StringTable.GetString4067())
        {
            throw new ToolArgumentException(StringTable.GetString4070());
        }
        result = result with { CornerStyle = cornerStyle ?? source.CornerStyle };
        result = result with { Sidewalk = args.OptionalDouble(StringTable.GetString3957()) ?? source.Sidewalk };
        // A positive sidewalk must leave at least 3 units between the two sidewalks. For example,
        // street width 12 with sidewalk 4 leaves 4 and passes, while sidewalk 5 leaves 2 and
        // throws.
        if (result.Sidewalk < 0d || result.Sidewalk > 0d && result.StreetWidth - 2d * result.Sidewalk < 3d)
        {
            throw new ToolArgumentException(StringTable.GetString4071());
        }
        // Lengths must be strictly positive, while the corner radius may be zero. The percentages
        // are not range-checked here.
        if (result.FrontMin <= 0d || result.AreaMin <= 0d || result.Depth <= 0d || result.StreetWidth <= 0d || result.BlockLength <= 0d || result.CornerRadius < 0d)
        {
            throw new ToolArgumentException(StringTable.GetString4072());
        }
        return result;
    }

    private static System.Text.Json.Nodes.JsonObject ToLotJson(PlanningParameters parameters, string name)
    {
        // Builds a flat object of all the parameters. When the radius is zero or less, a fixed
        // value is reported in place of the corner style, so a style never appears without a
        // radius.
        return new System.Text.Json.Nodes.JsonObject {
            [StringTable.GetString1238()] = name,
            [StringTable.GetString4073()] = parameters.Preset,
            [StringTable.GetString1108()] = parameters.Municipality,
            [StringTable.GetString3885()] = parameters.FrontMin,
            [StringTable.GetString3369()] = parameters.AreaMin,
            [StringTable.GetString3884()] = parameters.Depth,
            [StringTable.GetString4074()] = parameters.StreetWidth,
            [StringTable.GetString4075()] = parameters.BlockLength,
            [StringTable.GetString4076()] = parameters.CornerRadius,
            [StringTable.GetString4077()] = parameters.CornerRadius <= 0d ? StringTable.GetString4078() : parameters.CornerStyle,
            [StringTable.GetString4079()] = parameters.Sidewalk,
            [StringTable.GetString4080()] = parameters.PublicMinPct,
            [StringTable.GetString4081()] = parameters.GreenMinPct,
            [StringTable.GetString4082()] = parameters.InstitutionalMinPct,
            [StringTable.GetString4083()] = parameters.GreenAppMaxPct,
        };
    }
}
