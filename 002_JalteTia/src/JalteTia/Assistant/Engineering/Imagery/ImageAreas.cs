/*
 * Keeps image-traced areas in the drawing's model space, tagging every entity with a JSON appdata
 * record under RecordName that holds the area name and optional provenance. Write turns a
 * NetTopologySuite geometry into closed polylines, an optional solid hatch and a label, first
 * erasing entities whose recorded name matches case-insensitively. All reads those entities back,
 * groups them by recorded name, rebuilds each area with Polygonize and measures it with Hectares.
 * AnalysisGrid and Path map geometry onto a RasterGrid's pixels, and one fixed pt-BR culture
 * formats numbers and case.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Overlay;
using SkiaSharp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Geo.Sgl;

namespace JalteTia.Assistant.Engineering.Imagery;

// CAMADAS DE IMAGEM — áreas sobre a imagem: entidades nas camadas UMB_*, marcadas em appdata
// (UMB_CONTORNO_IMAGEM), na ModelSpace.
public static class ImageAreas
{
    /// <summary>
    /// Write's replacement step and All find areas only through this appdata key, so entities
    /// without it are never treated as areas.
    /// </summary>
    public const string RecordName = "UMB_CONTORNO_IMAGEM";

    /// <summary>
    /// Any kind other than Soil, Water or Color falls through to the vegetation defaults.
    /// </summary>
    public static (string Layer, int Color, string Name) Defaults(TraceKind kind) => kind switch
    {
        TraceKind.Soil => ("UMB_TALHOES", 42, "TALHÃO"),
        TraceKind.Water => ("UMB_AGUA", 150, "ÁGUA"),
        TraceKind.Color => ("UMB_AREAS", 6, "AREA"),
        _ => ("UMB_VEGETACAO", 3, "VEGETAÇÃO"),
    };

    // Área em hectares: plana (projetada) sem conversão para WGS84; geodésica (SGL) com ela.
    public static (double Hectares, bool Geodetic) Hectares(Geometry area, GeoToLatLong? toGeo, double metersPerUnit)
    {
        // Planar case: square drawing units times metersPerUnit squared gives m², and dividing by
        // 10000 gives ha. For example, 200×100 units at 0.5 m/unit gives 20000·0.25 = 5000 m²,
        // which is 0.5 ha.
        if (toGeo is null)
            return (area.Area * metersPerUnit * metersPerUnit / 10000.0, false);
        double total = 0;
        for (int i = 0; i < area.NumGeometries; i++)
            if (area.GetGeometryN(i) is Polygon poly && !poly.IsEmpty)
            {
                // NTS rings repeat the first coordinate at the end, so Take(NumPoints - 1) drops
                // it and each vertex reaches SglMath once, projected to (lon, lat).
                List<SglPoint> Ring(LineString r) => r.Coordinates.Take(r.NumPoints - 1)
                    .Select(c => { var (lon, lat) = toGeo(new Vector3d(c.X, c.Y, 0)); return new SglPoint(lon, lat); }).ToList();
                // Geodesic areas are summed per polygon, and non-polygon members of a collection
                // add nothing.
                total += SglMath.Compute(Ring(poly.ExteriorRing), [.. poly.InteriorRings.Select(Ring)], false).Area;
            }
        return (total / 10000.0, true);
    }

    /// <summary>
    /// In pt-BR, N2 uses a dot for thousands and a comma for decimals: 1234.5 gives "1.234,50 ha".
    /// </summary>
    public static string FormatHa(double ha) => ha.ToString("N2", Culture) + " ha";

    /// <summary>
    /// Matching is exact and case-sensitive, so "solo" or any unknown text yields Vegetation.
    /// </summary>
    public static TraceKind KindOf(string text) => text switch
    {
        "SOLO" => TraceKind.Soil,
        "AGUA" => TraceKind.Water,
        "AREA" => TraceKind.Color,
        _ => TraceKind.Vegetation,
    };

    /// <summary>
    /// Keeps the first character and lowercases the rest: "TALHÃO" becomes "Talhão".
    /// </summary>
    public static string DefaultName(TraceKind kind) => Defaults(kind).Name[..1] + Defaults(kind).Name[1..].ToLower(Culture);

    // Perímetro da GLEBA → polígono + buracos.
    public static Geometry Limit(GeoGleba gleba) =>
        GeometryOps.Valid(GeometryOps.Polygon(gleba.State.Vertices.Select(v => v.Position).ToList(),
            gleba.Holes.Select(h => (System.Collections.Generic.IReadOnlyList<Vector3d>)h.Vertices.Select(v => v.Position).ToList()).ToList()));

    // Grade de análise em volta do limite + 3%, espaçamento de 0,25 m no chão.
    public static RasterGrid AnalysisGrid(Geometry limit, double metersPerUnit, int maxPixels)
    {
        var e = limit.EnvelopeInternal;
        // The 3% margin and a cell of 0.25/metersPerUnit drawing units are passed to
        // RasterGrid.Around; at 1 m/unit each pixel spans 0.25 units.
        return RasterGrid.Around(new BoundingBox3d(new Vector3d(e.MinX, e.MinY, 0), new Vector3d(e.MaxX, e.MaxY, 0)),
                                 0.03, 0.25 / metersPerUnit, maxPixels); // 25 cm no chão
    }

    // Anéis do polígono → path em pixels do RasterGrid (even-odd), multiplicado por scale.
    public static SKPath Path(Geometry g, RasterGrid grid, double scale = 1)
    {
        // Even-odd fill makes interior rings in the same path render as holes whatever their
        // winding.
        var path = new SKPath { FillType = SKPathFillType.EvenOdd };
        for (int i = 0; i < g.NumGeometries; i++)
            if (g.GetGeometryN(i) is Polygon poly)
                foreach (var ring in new[] { poly.ExteriorRing }.Concat(poly.InteriorRings))
                {
                    bool first = true;
                    // The closing coordinate is kept here and Close is still called, so each ring
                    // ends closed. The scale factor lets callers draw at a resolution other than
                    // the grid's.
                    foreach (var c in ring.Coordinates)
                    {
                        var (px, py) = grid.ToPixel(new Vector3d(c.X, c.Y, 0));
                        var p = new SKPoint((float)(px * scale), (float)(py * scale));
                        if (first) { path.MoveTo(p); first = false; } else path.LineTo(p);
                    }
                    path.Close();
                }
        return path;
    }

    // Todas as áreas do desenho, agrupadas pelo nome gravado em appdata (sem diferenciar caixa).
    public static List<ImageArea> All(Document d, GeoToLatLong? toGeo, double metersPerUnit)
    {
        var areas = new List<ImageArea>();
        // Entities without a record are skipped. Unparsable records give a null name and group
        // under the empty string. The key keeps the casing met first, so "Mata" and "MATA" merge.
        foreach (var grp in d.ModelSpace.Entities.Select(e => (e, e.GetAppData(RecordName)))
                                         .Where(x => x.Item2 is not null)
                                         .Select(x => (x.e, ParseRecord(x.Item2!)))
                                         .GroupBy(x => (string?)x.Item2?["name"] ?? string.Empty, StringComparer.OrdinalIgnoreCase))
        {
            var entities = grp.Select(x => x.e).ToList();
            // Only closed polylines with at least three vertices feed the geometry; hatches and
            // labels stay in the entity list only.
            var polygons = entities.OfType<Polyline>().Where(p => p.IsClosed)
                                   .Select(p => p.Vertices.Select(v => v.Location).ToList())
                                   .Where(r => r.Count >= 3).ToList();
            var geometry = Polygonize(polygons);
            var (ha, projected) = Hectares(geometry, toGeo, metersPerUnit);
            // Layer and provenance come from the first entity of the group in model-space order.
            var first = grp.First();
            areas.Add(new ImageArea(grp.Key, first.Item1.Layer.Name, ha, projected, entities,
                                    first.Item2?["provenance"] as JsonObject));
        }
        return areas;
    }

    // Anéis → área: do maior para o menor, cada anel dentro de um contorno (e fora dos buracos
    // dele) vira buraco recortado desse contorno; os contornos se unem no fim.
    public static Geometry Polygonize(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.List<Vector3d>> rings)
    {
        // Sorting by descending area means any container is placed before the rings it holds.
        var polys = rings.Select(a => GeometryOps.Valid(GeometryOps.Polygon(a))).OrderByDescending(p => p.Area).ToList();
        var merged = new List<(Geometry Shell, List<Geometry> Merged)>();
        foreach (var p in polys)
        {
            // A ring joins the first shell that contains its interior point, unless that point is
            // inside a hole already assigned to that shell. In that case it becomes a new shell
            // (an island). Outer 100, hole 20 inside it, island 5 inside the hole: the result is
            // outer minus hole, united with the island.
            var host = merged.FirstOrDefault(s => s.Shell.Contains(p.InteriorPoint) && s.Merged.All(other => !other.Contains(p.InteriorPoint)));
            // FirstOrDefault on tuples yields a default with null Shell when no shell matches.
            if (host.Shell is not null)
                host.Merged.Add(p);
            else
                merged.Add((p, [])); // contorno novo
        }
        var unions = merged.Select(s => s.Merged.Aggregate(s.Shell, (u, other) => GeometryOps.Cut(u, other, SpatialFunction.Difference))).ToList();
        // Empty input gives an empty geometry collection, which Hectares measures as 0.
        return unions.Count > 0 ? GeometryOps.Union(unions) : GeometryOps.Factory.CreateGeometryCollection();
    }

    // Escreve a área: contornos fechados, preenchimento opcional e o rótulo com nome e hectares,
    // todos marcados em appdata com o nome e a proveniência.
    public static (List<Entity> Entities, int Replaced, double Hectares, bool Geodetic) Write(
        Document d, Transaction tr, Geometry area,
        string name, string layerName, int color, bool hatch, double textHeight, GeoToLatLong? toGeo, double metersPerUnit,
        JsonObject? options = null)
    {
        // Substitui as entidades já gravadas com o mesmo nome (sem diferenciar caixa).
        var replaced = d.ModelSpace.Entities.Where(e =>
        {
            // Entities with unparsable records never match, so they survive the replacement.
            var raw = e.GetAppData(RecordName);
            return raw is not null && string.Equals((string?)ParseRecord(raw)?["name"], name, StringComparison.OrdinalIgnoreCase);
        }).ToList();
        // ToList has already fixed the matches before erasing, so the query never runs against a
        // changing collection.
        if (replaced.Count > 0)
            tr.Erase(replaced, d.ModelSpace);
        Layer layer = PointSurvey.EnsureLayer(d, tr, layerName, color);
        // One JSON string is shared by every entity written. Options is deep-cloned because a
        // JsonNode already attached to a parent cannot be added to another object.
        string app = new JsonObject { ["name"] = name, ["provenance"] = options?.DeepClone() }.ToJsonString();
        var outEntities = new List<Entity>();
        // Area is measured once for the whole geometry, not per polygon.
        var (ha, projected) = Hectares(area, toGeo, metersPerUnit);
        for (int i = 0; i < area.NumGeometries; i++)
            if (area.GetGeometryN(i) is Polygon poly && !poly.IsEmpty)
            {
                var rings = new List<CurvePath>();
                foreach (var ring in new[] { poly.ExteriorRing }.Concat(poly.InteriorRings))
                {
                    // Each ring, exterior or hole, becomes its own closed polyline without the
                    // duplicate closing point. All later rebuilds holes from these separate rings
                    // through Polygonize.
                    var v = ring.Coordinates.Take(ring.NumPoints - 1).Select(c => new Vector3d(c.X, c.Y, 0)).ToList();
                    var pl = new Polyline(layer) { IsClosed = true };
                    pl.Vertices.AddRange(v.Select(p => new PolylineVertex(p)));
                    pl.SetAppData(RecordName, app);
                    tr.Add(pl, d.ModelSpace);
                    outEntities.Add(pl);
                    rings.Add(CurvePath.FromPoints(v, closed: true));
                }
                if (hatch)
                {
                    // One solid hatch per polygon takes all of its rings as loops, drawn at 60%
                    // transparency.
                    var hatchEnt = new Hatch(layer)
                    {   IsSolid = true, PatternName = "SiteColor", PatternType = HatchPatternType.UserDefined,
                        LineWeight = new LineWeight(0), Transparency = CadTransparency.FromPercent(60) };
                    hatchEnt.SetLoops(rings);
                    hatchEnt.SetAppData(RecordName, app);
                    tr.Add(hatchEnt, d.ModelSpace);
                    outEntities.Add(hatchEnt);
                }
            }
        // Nome e área no polo do maior polígono.
        var biggest = Enumerable.Range(0, area.NumGeometries).Select(area.GetGeometryN).OfType<Polygon>().MaxBy(p => p.Area);
        // A zero or negative text height suppresses the label, as does a geometry with no polygon.
        if (biggest is not null && textHeight > 0)
        {
            // The tolerance is max(textHeight/10, √area/100). With area 1,000,000 and height 5,
            // that is max(0.5, 10) = 10.
            Vector3d at = GeometryOps.Pole(biggest, Math.Max(textHeight / 10, Math.Sqrt(biggest.Area) / 100)).Pole;
            // The label reads, for example, "MATA 12,34 ha", using the total area of all polygons.
            var text = new MText(layer, $"{name.ToUpper(Culture)} {FormatHa(ha)}", at, textHeight) { Attachment = MTextAttachment.MiddleCenter };
            text.SetAppData(RecordName, app);
            tr.Add(text, d.ModelSpace);
            outEntities.Add(text);
        }
        return (outEntities, replaced.Count, ha, projected);
    }

    private static JsonObject? ParseRecord(string raw)
    {
        try
        {
            // Valid JSON that is not an object, such as an array, a number or null, also yields
            // null.
            return JsonNode.Parse(raw) as JsonObject;
        }
        catch (JsonException)
        {
            // Invalid JSON yields null, so one bad record is ignored instead of aborting the scan.
            return null;
        }
    }

    /// <summary>
    /// A fixed culture keeps number formatting and case conversion independent of the machine's
    /// settings.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");
}
