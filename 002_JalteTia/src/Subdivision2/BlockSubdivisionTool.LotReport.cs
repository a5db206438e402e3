using System.Text.Json.Nodes;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Editor.Scripting;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;
using Localization;
using Geometry = NetTopologySuite.Geometries.Geometry;
using Polygon = NetTopologySuite.Geometries.Polygon;
using Vector3d = JalteTia.Core.Geometry.Vector3d;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    /// <summary>
    /// The area report of a gleba: its vertices (name, distance to the next, azimuth), perimeter and
    /// area, the breakdown lines with their share of the gleba, and the green and institutional
    /// areas with their percentages.
    /// </summary>
    internal static JsonObject BuildReport(Document document, Entity gleba)
    {
        List<Vector3d> vertices = ReadClosedVertices(gleba);
        Polygon site = BuildValidPolygon(vertices);
        PlanningParameters parameters = ReadLotParameters(document) ?? ParameterTable[StringTable.amZ()].Item1;
        var breakdown = CalculateBreakdown(document, site, parameters);
        var summary = new AreaSummaryBuilder { totalArea = breakdown.Total, summaryItems = breakdown.Lines };

        var vertexRows = new JsonArray();
        for (int i = 0; i < vertices.Count; i++)
        {
            Vector3d next = vertices[(i + 1) % vertices.Count];
            vertexRows.Add(new JsonObject
            {
                [StringTable.VertexNameKey()] = "V" + (i + 1),
                [StringTable.GetString32()] = (next - vertices[i]).Length,
                [StringTable.AzimuthKey()] = CoordinateTransformTool.VectorAzimuth(next - vertices[i])
            });
        }

        var zones = FindOverlappingLots(document, site);
        double green = zones.Where(static z => ProjetoUrbanistico.IsGreen(ProjetoUrbanistico.Classify(z.Label))).Sum(static z => z.Geometry.Area);
        double institutional = zones.Where(static z => ProjetoUrbanistico.IsInstitutional(ProjetoUrbanistico.Classify(z.Label))).Sum(static z => z.Geometry.Area);
        return new JsonObject
        {
            [StringTable.VerticesKey()] = vertexRows,
            [StringTable.PerimeterKey()] = site.Length,
            [StringTable.GetString1996()] = breakdown.Total,
            [StringTable.GetString418()] = new JsonArray([.. breakdown.Lines.Select(summary.BuildSummaryJson)]),
            [StringTable.GreenAreaKey()] = green,
            [StringTable.InstitutionalAreaKey()] = institutional,
            [StringTable.aOz()] = summary.ToPercentOfTotalValue(green),
            [StringTable.aoA()] = summary.ToPercentOfTotalValue(institutional),
            [StringTable.BreakdownValueKey()] = breakdown.Share,
            [StringTable.GetString200()] = new JsonArray([.. breakdown.Warnings.Select(static w => (JsonNode)w)])
        };
    }

    /// <summary>
    /// How a site's area is allotted: one line per zone category on the layers of LayerNames, one for
    /// the lots (parcel-layer polylines whose interior lies in the site) and one for the rest (the
    /// street system). Share is the public part (all but the lots) in percent of the site; the
    /// warnings name each minimum percentage of the parameters that is not met.
    /// </summary>
    private static (List<AllocationLine> Lines, double Total, List<string> Warnings, double Share) CalculateBreakdown(Document document, Polygon site, PlanningParameters parameters)
    {
        var context = new ParcelContext { lotPolygon = site, totalArea = site.Area };
        var zones = FindOverlappingLots(document, site);
        var lines = new List<AllocationLine>();
        foreach (string kind in LayerNames.Keys)
        {
            var matcher = new CategoryMatcher { layerName = kind };
            var parts = zones.Where(z => matcher.HasLayerName(z)).Select(static z => z.Geometry).ToList();
            // Overlapping zones of one category are unioned so that their common part counts once.
            double area = parts.Count > 0 ? GeometryOps.Union(parts).Area : 0;
            if (area > 0) lines.Add(new AllocationLine(categoryLabels[kind], area));
        }
        double lots = PolylinesOnLayer(document, StringTable.DefaultParcelLayer()).Where(context.ContainsPolylineInteriorPoint).Sum(GetEntityMeasure);
        lines.Add(new AllocationLine(StringTable.BreakdownLotsLine(), lots));
        double rest = Math.Max(0, context.totalArea - lines.Sum(static l => l.Area));
        lines.Add(new AllocationLine(StringTable.BreakdownStreetsLine(), rest));

        double share = context.ToPercentOfTotal(Math.Max(0, context.totalArea - lots));
        double green = zones.Where(static z => ProjetoUrbanistico.IsGreen(ProjetoUrbanistico.Classify(z.Label))).Sum(static z => z.Geometry.Area);
        double institutional = zones.Where(static z => ProjetoUrbanistico.IsInstitutional(ProjetoUrbanistico.Classify(z.Label))).Sum(static z => z.Geometry.Area);
        var warnings = new List<string>();
        // A minimum of 0 never warns; the 1e-6 margin keeps a share equal to the minimum from warning.
        if (parameters.PublicMinPct > 0 && share + 1e-6 < parameters.PublicMinPct)
            warnings.Add(StringTable.BreakdownPublicShort() + FormatNumber(share, 2) + StringTable.GetString916() + FormatNumber(parameters.PublicMinPct, 2));
        if (parameters.GreenMinPct > 0 && context.ToPercentOfTotal(green) + 1e-6 < parameters.GreenMinPct)
            warnings.Add(StringTable.BreakdownGreenShort() + FormatNumber(context.ToPercentOfTotal(green), 2) + StringTable.GetString916() + FormatNumber(parameters.GreenMinPct, 2));
        if (parameters.InstitutionalMinPct > 0 && context.ToPercentOfTotal(institutional) + 1e-6 < parameters.InstitutionalMinPct)
            warnings.Add(StringTable.BreakdownInstitutionalShort() + FormatNumber(context.ToPercentOfTotal(institutional), 2) + StringTable.GetString916() + FormatNumber(parameters.InstitutionalMinPct, 2));
        return (lines, context.totalArea, warnings, share);
    }

    /// <summary>
    /// The area table of a gleba: the breakdown lines as JSON rows and as a one-line summary; with a
    /// point, the table is also drawn there (description, area, percentage).
    /// </summary>
    private static Task<ToolOutcome> RunLotReportAsync(ToolContext context)
    {
        Document document = context.Document;
        Polygon site = BuildValidPolygon(ReadClosedVertices(ResolveSingleEntity(context, StringTable.GetString1031())));
        var breakdown = CalculateBreakdown(document, site, ApplyLotArguments(context, null));
        var report = new ReportContext2 { totalArea = breakdown.Total, lotPolygon = site, document = document };
        var result = new JsonObject
        {
            [StringTable.GetString418()] = new JsonArray([.. breakdown.Lines.Select(report.BuildJsonRow)]),
            [StringTable.GetString1996()] = FormatNumber(breakdown.Total, 2),
            [StringTable.BreakdownValueKey()] = FormatNumber(breakdown.Share, 2),
            [StringTable.GetString181()] = string.Join(StringTable.GetString208(), breakdown.Lines.Select(report.FormatSummaryText))
        };
        if (breakdown.Warnings.Count > 0)
            result[StringTable.GetString200()] = new JsonArray([.. breakdown.Warnings.Select(static w => (JsonNode)w)]);
        if (context.Args.OptionalPoint(StringTable.GetString226()) is { } origin)
        {
            var session = context.Session(new ScriptEditorUi());
            using var defaults = session.UseEntityDefaults();
            double height = context.Args.OptionalDouble(StringTable.GetString285()) ?? ResolveTextSize(context, StringTable.GetString472(), null);
            using var transaction = document.StartTransaction(context.UndoName);
            Layer layer = context.Args.OptionalString(StringTable.GetString238()) is { } layerName
                ? ToolCatalog3.ResolveLayer(context, transaction, layerName) : document.CurrentLayer;
            var created = DrawTable(session, transaction, layer, DrawingToolSet.EnsureTextStyle(context, transaction), origin, height,
                StringTable.QuadroTitle(), [.. breakdown.Lines.Select(report.BuildStringRow)], [16, 7, 5]);
            transaction.Commit();
            result[StringTable.GetString244()] = new JsonArray([.. created.Select(static e => (JsonNode)Schemas.JsonExtensions.ToInvariantString(e.Handle))]);
        }
        return Task.FromResult(ToolOutcome.Json(result));
    }

    /// <summary>The name of the quadra label that stands inside (or within 0.05 of) the polygon, or null.</summary>
    private static string? FindLotLabel(Document document, Polygon polygon)
    {
        var filter = new NearbyLabelFilter { lotPolygon = polygon };
        return QuadraLabeling.Labeled(document)
            .Where(static x => x.Entity is Text)
            .Select(static x => (Label: x.Quadra.Name, Ln: x.Entity, Geom: (Geometry)GeometryOps.Point(((Text)x.Entity).InsertPoint)))
            .FirstOrDefault(filter.IsWithinLabelDistance).Label;
    }

    /// <summary>
    /// A lot's number, whether it carries a lot record, and the record itself (null when the lot
    /// has no label yet; the number is then empty).
    /// </summary>
    private static (string, bool, LotRecord) ResolveLot(Document document, Polyline lot, List<Vector3d> vertices)
    {
        LotRecord? record = LotRecord.Of(lot);
        return (record?.Number ?? string.Empty, record is not null, record!);
    }

    /// <summary>
    /// The name of the quadra at this position: A–Z, then numbers from 1. The lot-numbering
    /// direction (remainder first, naming) is the lots' own and does not change the quadra name.
    /// </summary>
    private static string QuadraName(int index, bool remainderFirst = false, string? naming = null) =>
        index < 26 ? ((char)('A' + index)).ToString() : (index - 25).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The smallest side (square root of the area) of a block that can be offered as green area.</summary>
    private const double MinimumGreenBlockSide = 10;

    /// <summary>The polygon of a closed outline, or null when the entity has none.</summary>
    private static Polygon? PolygonOf(Entity entity) =>
        PolygonMath.TessellateEntity(entity) is { Count: >= 3 } vertices && PolygonMath.Area(vertices) > 1e-09 ? BuildValidPolygon(vertices) : null;
}

/// <summary>The categories of the urban project's zones (the keys of BlockSubdivisionTool.LayerNames).</summary>
internal static class ProjetoUrbanistico
{
    internal enum CategoriaArea { Outra, AreaVerde, Amortecimento, Preservacao, Institucional, AreaEducacional, AreaLazer }

    /// <summary>
    /// The category of a zone kind. The kinds are those of LayerNames: the green area, the two
    /// reserve kinds, the primary (preservation) zone, the public (institutional) zone and the
    /// buffer zone drawn with a guide line.
    /// </summary>
    internal static CategoriaArea Classify(string kind) =>
        kind == StringTable.aMF() ? CategoriaArea.AreaVerde
        : kind == StringTable.aQB() ? CategoriaArea.AreaLazer
        : kind == StringTable.aQC() ? CategoriaArea.AreaEducacional
        : kind == StringTable.alN() ? CategoriaArea.Preservacao
        : kind == StringTable.alm() ? CategoriaArea.Institucional
        : kind == StringTable.aln() ? CategoriaArea.Amortecimento
        : CategoriaArea.Outra;

    internal static bool IsGreen(CategoriaArea c) => c is CategoriaArea.AreaVerde or CategoriaArea.Amortecimento or CategoriaArea.Preservacao;

    internal static bool IsInstitutional(CategoriaArea c) => c is CategoriaArea.Institucional or CategoriaArea.AreaEducacional or CategoriaArea.AreaLazer;
}
