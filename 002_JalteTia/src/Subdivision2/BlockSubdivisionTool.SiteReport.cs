/*
 * Builds a JSON site report for one closed boundary entity: area, perimeter, edges, sharp corners,
 * minimum bounding rectangle and a trial street-and-block layout with an estimated lot count.
 * BuildReportAsync reads the boundary vertices and the stored lot parameters, falling back to a
 * default ParameterTable entry. It removes overlapping lots from the parcel, lays a street grid
 * along the rectangle's axis and cuts the parcel into blocks. BuildGreenAreaSummary then checks
 * green and institutional zone areas against the percentage minimums and, on a shortfall, suggests
 * blocks to cover it.
 */
using System.Text.Json.Nodes;
using Schemas;
using Localization;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Model;
using JalteTia.Core.Entities;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Overlay;
using NetTopologySuite.Simplify;

namespace Subdivision2 {
internal static partial class BlockSubdivisionTool {
/// <summary>
/// All work runs synchronously; the result is wrapped in an already completed Task.
/// </summary>
static Task<ToolOutcome> BuildReportAsync(ToolContext context) {
var document = context.Document;
var boundaryEntity = ResolveSingleEntity(context, StringTable.GetString1046());
var vertices = ReadClosedVertices(boundaryEntity);
var parcel = BuildValidPolygon(vertices);
var storedParameters = ReadLotParameters(document);
// storedParameters stays null when the document has none, and that null also picks the source
// label passed to ToLotJson below.
var streetSettings = storedParameters ?? ParameterTable[StringTable.amZ()].Item1;

int vertexCount = vertices.Count;
var edges = new JsonArray();
var sharpCorners = new JsonArray();
for (int i = 0; i < vertexCount; i++) {
var current = vertices[i];
var next = vertices[(i + 1) % vertexCount];
// Edge rows are emitted only when the flag argument is true or there are at most 40 vertices, but
// corner checks still run for every vertex. Labels wrap, so with 5 vertices the last edge runs
// from 5 to 1.
if (context.Args.Bool(StringTable.GetString146(), false) || vertexCount <= 40)
edges.Add(new JsonObject {
[StringTable.Ns()] = $"{i + 1}{StringTable.Pq()}{(i + 1) % vertexCount + 1}",
[StringTable.sD()] = FormatNumber((next - current).Length, 3),
[StringTable.ur()] = SurveyAngles.Dms(CoordinateTransformTool.VectorAzimuth(next - current))
});

// Adding vertexCount before the modulo keeps the index non-negative, so at i = 0 the previous
// vertex is the last one.
var previous = vertices[(i + vertexCount - 1) % vertexCount];
// Both neighbour directions are scaled to unit length so their dot product is the cosine of the
// corner angle.
var toPrevious = previous - current; toPrevious = toPrevious * (1 / toPrevious.Length);
var toNext = next - current; toNext = toNext * (1 / toNext.Length);
// Clamp keeps rounding error from pushing the cosine outside Acos's domain; the angle is in
// degrees, between 0 and 180.
double angle = Math.Acos(Math.Clamp(Subdivision.Dot(toPrevious, toNext), -1, 1)) * 180 / Math.PI;
// A corner is listed only when the cross product is positive, which selects one turning direction,
// and its angle is below DefaultAreaMin.
if (toPrevious.Y * toNext.X - toPrevious.X * toNext.Y > 0 && angle < DefaultAreaMin)
sharpCorners.Add(new JsonObject { [StringTable.XE()] = i + 1, [StringTable.sI()] = SurveyAngles.Dms(angle), [StringTable.EI()] = JsonExtensions.ToJsonArray(current) });
}

var (rectangle, rectLength, rectWidth, rectAngle) = GeometryOps.MinimumRectangle(vertices);
var axis = Subdivision.Readable(Subdivision.Unit(rectAngle));
var zones = FindOverlappingLots(document, parcel);
// Zones are unioned before measuring so overlaps between zones are not counted twice.
double zonesArea = zones.Count > 0 ? GeometryOps.Union(zones.Select(static z => z.Geometry)).Area : 0;
// freeArea is the part of the parcel outside every zone; with no zones it is the whole parcel.
var freeArea = zones.Count > 0 ? GeometryOps.Overlay(parcel, GeometryOps.Union(zones.Select(static z => z.Geometry)), SpatialFunction.Difference) : parcel;
var streets = Subdivision.StreetGrid(freeArea, axis, streetSettings.StreetWidth, streetSettings.Depth, 2 * streetSettings.Depth,
streetSettings.BlockLength, streetSettings.Depth, true, true);
Polygon outline = parcel;
var streetLines = new List<(LineString Centerline, double Width)>();
// Each street polyline becomes a LineString paired with the configured street width, the form
// Quadras takes.
streetLines.AddRange(streets.Select(s => (new LineString(s.Item1.Select(static v => new Coordinate(v.X, v.Y)).ToArray()), streetSettings.StreetWidth)));
var blocks = Subdivision.Quadras(outline, new ReadOnlyListView<(LineString, double)>(streetLines),
zones.Count > 0 ? GeometryOps.Union(zones.Select(static z => z.Geometry)) : null, streetSettings.AreaMin);
// Nominal lot area is the larger of AreaMin and front times depth, e.g. FrontMin 10 and Depth 25
// give 250 unless AreaMin is larger.
double unitArea = Math.Max(streetSettings.AreaMin, streetSettings.FrontMin * streetSettings.Depth);
// Lots are counted per block with truncation, so a 740 block at unitArea 250 yields 2 lots;
// leftovers are not pooled across blocks.
int lotCount = blocks.Sum(block => (int)(block.Area / unitArea));
double blocksArea = blocks.Sum(static block => block.Area);
// The rectangle fill ratio is parcel area over rectangle area times 100, and the leftover area is
// clamped so it never goes below zero.
var result = new JsonObject {
[StringTable.GetString32()] = FormatNumber(parcel.Area, 2), [StringTable.ki()] = FormatNumber(parcel.Area / 10000, 4), [StringTable.GetString39()] = FormatNumber(parcel.Length, 3),
[StringTable.lX()] = vertexCount, [StringTable.aNt()] = PolygonMath.IsConvex(vertices), [StringTable.uU()] = edges,
[StringTable.aNU()] = new JsonObject { [StringTable.sD()] = FormatNumber(rectLength, 3), [StringTable.pN()] = FormatNumber(rectWidth, 3), [StringTable.vD()] = SurveyAngles.Dms(CoordinateTransformTool.VectorAzimuth(axis) % 180), [StringTable.aNu()] = FormatNumber(100 * parcel.Area / (rectLength * rectWidth), 1) },
[StringTable.aNV()] = sharpCorners,
[StringTable.aNv()] = new JsonArray([.. zones.Select(static z => (JsonNode)z.Label)]),
[StringTable.aNW()] = Math.Round(Math.Atan2(axis.Y, axis.X) * 180 / Math.PI, 4),
[StringTable.aNw()] = new JsonObject {
[StringTable.ec()] = streets.Count, [StringTable.aaA()] = blocks.Count, [StringTable.aAz()] = lotCount,
[StringTable.aNX()] = FormatNumber(blocksArea, 2),
[StringTable.aNx()] = FormatNumber(Math.Max(0, parcel.Area - zonesArea - blocksArea), 2),
[StringTable.aNY()] = $"{FormatNumber(streetSettings.FrontMin, 2)}{StringTable.Lx()}{FormatNumber(streetSettings.Depth, 2)}{StringTable.GetString1043()}{FormatNumber(unitArea, 2)}{StringTable.aNy()}"
},
[StringTable.aNs()] = ToLotJson(streetSettings, storedParameters == null ? StringTable.aNZ() : StringTable.Rj()),
[StringTable.GetString181()] = $"{StringTable.aNz()}{FormatNumber(parcel.Area, 2)}{StringTable.aLw()}{FormatNumber(parcel.Area / 10000, 4)}{StringTable.anA()}{vertexCount}{StringTable.ana()}{streets.Count}{StringTable.anB()}{blocks.Count}{StringTable.anb()}{lotCount}{StringTable.abE()}{FormatNumber(unitArea, 2)}{StringTable.anC()}"
};
if (sharpCorners.Count > 0)
result[StringTable.GetString200()] = $"{sharpCorners.Count}{StringTable.anc()}";
if (BuildGreenAreaSummary(parcel, zones, blocks, streetSettings) is { } greenSummary)
result[StringTable.afY()] = greenSummary;
return Task.FromResult(ToolOutcome.Json(result));
}

static JsonObject? BuildGreenAreaSummary(Polygon parcel, List<(string Label, Entity Entity, Geometry Geometry)> zones, IReadOnlyList<Polygon> blocks, PlanningParameters settings) {
// Returns null when neither the green nor the institutional minimum is positive.
if (settings.GreenMinPct <= 0 && settings.InstitutionalMinPct <= 0) return null;
double parcelArea = parcel.Area;
double greenArea = zones.Where(static z => ProjetoUrbanistico.Classify(z.Label) is ProjetoUrbanistico.CategoriaArea.AreaVerde or ProjetoUrbanistico.CategoriaArea.Amortecimento or ProjetoUrbanistico.CategoriaArea.Preservacao).Sum(static z => z.Geometry.Area);
double institutionalArea = zones.Where(static z => ProjetoUrbanistico.Classify(z.Label) is ProjetoUrbanistico.CategoriaArea.Institucional or ProjetoUrbanistico.CategoriaArea.AreaEducacional or ProjetoUrbanistico.CategoriaArea.AreaLazer).Sum(static z => z.Geometry.Area);
// Green-type zones count only up to GreenAppMaxPct of the parcel; a 20000 parcel at 10% counts at
// most 2000 even with 3000 of green zones.
double countedGreenArea = Math.Min(greenArea, parcelArea * settings.GreenAppMaxPct / 100);
double requiredGreenArea = parcelArea * settings.GreenMinPct / 100;
// Institutional area also counts toward the green requirement; required 3000, institutional 800
// and counted green 2000 leave a shortfall of 200.
double shortfall = Math.Max(0, requiredGreenArea - institutionalArea - countedGreenArea);
var summary = new JsonObject {
[StringTable.anD()] = FormatNumber(requiredGreenArea, 2), [StringTable.@and()] = FormatNumber(institutionalArea, 2), [StringTable.aMF()] = FormatNumber(greenArea, 2), [StringTable.anE()] = FormatNumber(countedGreenArea, 2),
[StringTable.ane()] = FormatNumber(parcelArea * settings.InstitutionalMinPct / 100, 2)
};
// Without a shortfall, the summary carries no suggestions or shortfall fields.
if (shortfall <= 0) return summary;
var boundary = parcel.Boundary;
// A candidate block must have a square-root area of at least MinimumGreenBlockSide. Its length along the parcel
// boundary must also exceed a quarter of its area. Candidates are then ordered by
// MinimumRectangleRatio.
var candidates = blocks.Where(block => Math.Sqrt(block.Area) >= MinimumGreenBlockSide && block.Intersection(boundary).Length > .25 * block.Area)
.OrderBy(MinimumRectangleRatio).ToList();
var suggestions = new JsonArray();
double suggestedArea = 0;
foreach (var block in candidates) {
// Whole blocks are taken in order until the running total reaches the shortfall, so the suggested
// area can exceed it, or fall short when candidates run out.
if (suggestedArea >= shortfall) break;
suggestedArea += block.Area;
// Each suggestion is located by the block's interior point, which lies inside the block even for
// concave shapes.
suggestions.Add(new JsonObject { [StringTable.EI()] = JsonExtensions.ToJsonArray(new JalteTia.Core.Geometry.Vector3d(block.InteriorPoint.X, block.InteriorPoint.Y, 0)), [StringTable.GetString32()] = FormatNumber(block.Area, 2) });
}
summary[StringTable.anF()] = FormatNumber(shortfall, 2);
summary[StringTable.anf()] = suggestions;
summary[StringTable.GetString181()] = $"{StringTable.anG()}{FormatNumber(shortfall, 2)}{StringTable.ang()}{(countedGreenArea > 0 ? StringTable.anH() + FormatNumber(countedGreenArea, 2) + StringTable.ul() : string.Empty)}{StringTable.anh()}{suggestions.Count}{StringTable.anI()}{FormatNumber(suggestedArea, 2)}{StringTable.ani()}";
return summary;
}
}
}
