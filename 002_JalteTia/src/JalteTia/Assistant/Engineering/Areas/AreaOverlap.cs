using System.Globalization;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Overlay;
using Subdivision2;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Geo.Areas;
using JalteTia.Geo.Projections;

namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>
/// Sobreposição dos polígonos desenhados com as manchas das camadas de área em GeoJSON —
/// <c>CONSULTAR SOBREPOSICAO</c> mostra e detalha, <c>GERAR RELATORIO DE SOBREPOSICAO</c> imprime um
/// relatório técnico em PDF, e a web leva o mesmo para o mapa em tempo real.
/// </summary>
/// <remarks>
/// O desenho é convertido de metros para graus (<see cref="GeoToLatLong"/> por sistema UTM) e as duas
/// linhas de terreno são acertadas na <b>mesma projeção local</b> na interseção — assim a área do
/// polígono e a da mancha são comparadas em hectares de um terreno comum, sem a distorção de
/// comparar coordenada cartesiana com grau.
/// </remarks>
public static class AreaOverlap
{
    /// <summary>Área mínima de sobreposição que se mostra (1 m²) — ignora o encosto de bordas iguais.</summary>
    public const double MinM2 = 1;

    /// <summary>
    /// Largura (em metros, no terreno) da faixa ao longo da fronteira compartilhada que separa o
    /// <b>encosto</b> de uma <b>sobreposição de verdade</b>. Uma área sobreposta cuja largura útil
    /// seja também desta ordem num único lugar é uma lasca da própria fronteira: beira de arrasto,
    /// limite suavizado, <i>edge-matching</i> da geração da glebas.
    /// </summary>
    public const double SliverWidthM = 1;

    /// <summary>Mensagem quando o desenho não tem a que situar o polígono.</summary>
    public const string NoSystem = "O desenho não tem sistema de coordenadas: diga o fuso UTM das coordenadas, ou defina a localização geográfica do desenho, para o polígono ir ao mapa.";

    /// <summary>Mensagem quando o fuso informado não leva o polígono ao Brasil.</summary>
    public const string OutOfBrazil = "Nesse sistema o polígono não cai no Brasil: confira o fuso UTM e a unidade do desenho (as coordenadas em metros).";

    /// <summary>Título/caixa de diálogo do comando <c>ZONEAR</c> (a recapitulação do último polígono).</summary>
    public const string ZoneFormName = "ConsultarSobreposicaoFuso";

    /// <summary>Mensagem quando não há nada a consultar.</summary>
    public const string NoPolygon = "Nenhum polígono: selecione uma polilinha fechada, ou feche o perímetro do imóvel (PERIMETRO).";

    /// <summary>Mensagem quando a polilinha selecionada não é uma área.</summary>
    public const string NotClosed = "O objeto não é uma polilinha fechada (nem um círculo).";

    private static readonly GeoBox BrazilBounds = new(-75, -35, -28, 6.5);

    /// <summary>Converte o desenho (metros) em WGS84, pelo sistema de coordenadas mais preciso que houver.</summary>
    public static GeoToLatLong? ToGeo(Document d, int? epsg = null)
    {
        var scale = PaperUnits.MetersPerUnit(d);

        // NOTA: SGL → antes do SIGEF.
        if (GeoSgl.Converter(d) is { } specified)
            return specified;

        // O próprio perímetro vem antes da unidade do desenho e do EPSG guardado.
        if (GeoSgl.FromProperty(GeoPerimeter.Read(d)?.Settings.Property, scale) is { } geo)
            return geo;

        // An explicit EPSG overrides whatever is stored in the drawing.
        var code = epsg ?? StoredEpsg(d);
        // A geographic system is rejected because the drawing coordinates are in drawing units
        // scaled to meters, not degrees.
        if (code is not { } epsgCode
            || CoordinateSystems.Find(epsgCode) is not { } sys
            || sys.IsGeographic)
            return null;

        // Scale turns drawing units into meters before the projected system converts them.
        return new GeoToLatLong(_ => sys.ToLatLong(_.X * scale, _.Y * scale));
    }

    /// <summary>O EPSG de algum sistema de coordenadas já importado no desenho (SIGEF ou SICAR).</summary>
    public static int? StoredEpsg(Document d)
    {
        foreach (var entity in d.ModelSpace.Entities)
        {
            // The first entity carrying an EPSG record wins, so the order of the model space
            // decides between conflicting imports.
            var record = AreaImport.RecordOf(entity) ?? SigefParcelImport.RecordOf(entity);
            if (record is not null && record[AreaImport.KeyEpsg]?.GetValue<int>() is { } epsg)
                return epsg;
        }
        return null;
    }

    /// <summary>Formulário de UMA escolha, o mesmo do SIGEF: o fuso em que as coordenadas do polígono caem.</summary>
    public static FormRequest ZoneForm(int? last) => new()
    {
        Name = ZoneFormName,
        Title = "Consulta de sobreposição",
        HelpCommand = "Ajuda ZONEAR",
        AcceptLabel = "Executar",
        Intro = "Situa o polígono no Brasil: diga o sistema em que as coordenadas do desenho estão. Com um sistema de coordenadas no desenho, e o polígono dentro do Brasil pelo EPSG dele, a janela nem aparece.",
        Width = 520,
        Fields =
        [
            new FormField
            {
                Key = "epsg",
                Label = "Fuso das coordenadas",
                Kind = FormFieldKind.Choice,
                Options = SigefParcelForms.Zones,
                Width = 220,
                Value = (last is not null && SigefParcelForms.Zones.Any(_ => _.Key == last.Value.ToString(CultureInfo.InvariantCulture)) ? last.Value : 31983).ToString(CultureInfo.InvariantCulture),
                Tip = "Meridiano de Greenwich tem meridiano, não fuso. Em BA, PI, MA, CE, RN, PE, PB e SE usa-se o de 45°W (UTM 23S).",
            },
        ],
    };

    /// <summary>Se a entidade desenha uma área fechada (polilinha fechada ou círculo).</summary>
    public static bool IsClosedShape(Entity e) => PolygonMath.TessellateEntity(e) is { Count: >= 3 };

    /// <summary>
    /// O conjunto inteiro do desenho, a polilinha escolhida (também em bloco) ou a soma delas — uma
    /// parcela, ou mais, em uma área. Sem nada escolhido, o polígono do <see cref="GeoPerimeter"/>.
    /// </summary>
    public static AreaDrawingPolygon? FromDocument(Document d, IReadOnlyList<Entity>? chosen, out string? why, int? epsg)
    {
        why = null;
        if (ToGeo(d, epsg) is not {} geo)
        {
            why = NoSystem;
            return null;
        }

        if (chosen is { Count: > 0 })
        {
            var rings = new List<List<Vector3d>>();
            foreach (var e in chosen)
            {
                // One open entity rejects the whole selection, rather than being skipped.
                if (PolygonMath.TessellateEntity(e) is not { Count: >= 3 } v)
                {
                    why = NotClosed;
                    return null;
                }
                rings.Add(v);
            }

            // Each ring is validated so that Covers and Area behave correctly on self-touching
            // outlines.
            var geoms = rings.Select(_ => GeometryOps.Valid(GeometryOps.Polygon(_, null))).ToList();
            var parent = new int[rings.Count];
            for (var i = 0; i < rings.Count; i++)
            {
                parent[i] = -1;
                // The parent is the smallest ring that is strictly larger and covers this one. Two
                // rings of equal area never become each other's parent, so duplicate selections
                // both stay outer parts.
                for (int j = 0; j < rings.Count; j++)
                    if (j != i && geoms[j].Area > geoms[i].Area && geoms[j].Covers(geoms[i]) && (parent[i] < 0 || geoms[j].Area < geoms[parent[i]].Area))
                        parent[i] = j;
            }

            // Only a ring at depth 1 is a hole. An island inside a hole (depth 2) has a parent
            // that is itself a hole, so it counts as an outer part again. Depths alternate part,
            // hole, part.
            bool IsHole(int i) => parent[i] >= 0 && parent[parent[i]] < 0;

            // Every ring that is not a hole becomes a part and takes the holes whose parent is
            // that ring.
            var parts = Enumerable.Range(0, rings.Count).Where(_ => !IsHole(_)).Select(m => new AreaPolygon(LonLatRing(geo, rings[m]),
                Enumerable.Range(0, rings.Count).Where(i => IsHole(i) && parent[i] == m).Select(i => LonLatRing(geo, rings[i])).ToList())).ToList();

            // A result with one part is labeled as the selection. Otherwise the label gives the
            // count of parts after holes are removed, not the count of chosen entities.
            return new AreaDrawingPolygon(parts.Count == 1 ? "Selecionado" : $"{parts.Count} parcelas", parts);
        }

        // Only included, non-internal glebas take part.
        var glebas = GeoGlebas.All(d).Where(_ => !_.Internal && _.Included).ToList();
        if (glebas.Count == 0)
        {
            why = NoPolygon;
            return null;
        }

        var sel = glebas.Select(_ => new AreaPolygon(LonLatRing(geo, _.State.Vertices.Select(v => v.Position)),
            _.Holes.Select(h => LonLatRing(geo, h.Vertices.Select(v => v.Position))).ToList())).ToList();
        return new AreaDrawingPolygon(glebas.Count == 1 ? glebas[0].Name : $"{glebas.Count} glebas do perímetro", sel);
    }

    /// <summary>Leva os pontos do desenho a longitude/latitude pelo conversor dado.</summary>
    private static IReadOnlyList<LonLat> LonLatRing(GeoToLatLong geo, IEnumerable<Vector3d> points)
    {
        var ring = new List<LonLat>();
        // The converter returns (lat, lon). The order is swapped here into LonLat.
        ring.AddRange(points.Select(_ => geo(_)).Select(_ => new LonLat(_.Item2, _.Item1)));
        return new System.Collections.ObjectModel.ReadOnlyCollection<LonLat>(ring);
    }

    /// <summary>
    /// Situa o polígono em todas as áreas e calcula a sobreposição em cada uma que o toque.
    /// Ordena por sobreposição (o maior problema primeiro).
    /// </summary>
    public static IReadOnlyList<AreaOverlapItem> Compute(AreaDrawingPolygon polygon, IEnumerable<AreaFeature> features)
    {
        // A polygon with no extent has nothing to overlap, and an empty box would also give no
        // center for the projection.
        var box0 = polygon.Bounds;
        if (box0.IsEmpty)
            return Array.Empty<AreaOverlapItem>();

        // A linha EM TERRENO, única referência para medir tudo (ver LocalProjection).
        var L = new LocalProjection(box0.Center);
        var sel = L.ToGeometry(polygon.Polygons);
        if (sel.IsEmpty)
            return Array.Empty<AreaOverlapItem>();

        // The floor avoids dividing by zero for a degenerate polygon. Both fractions are then
        // capped at 1 because the local-projection area and the hectare area can differ slightly.
        var basis = Math.Max(polygon.AreaHa, 1e-9);
        var list = new List<AreaOverlapItem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var f in features)
        {
            // The box test is a cheap filter before projecting. The key set keeps only the first
            // feature with a given key, so a feature repeated across sources is counted once.
            if (!f.Bounds.Intersects(box0) || !seen.Add(f.Key))
                continue;

            var geom = L.ToGeometry(f.Polygons);
            if (geom.IsEmpty || !sel.Intersects(geom))
                continue;

            var inter = GeometryOps.Overlay(sel, geom, SpatialFunction.Intersection);
            var pieces = new List<AreaPolygon>();
            double area = 0, len = 0;
            for (var i = 0; i < inter.NumGeometries; i++)
            {
                // An intersection of shapes that only touch can yield lines or points, and
                // near-zero polygons below 0.0001 m². Neither of these adds area.
                if (inter.GetGeometryN(i) is not Polygon poly || poly.IsEmpty || poly.Area <= 0.0001)
                    continue;

                area += poly.Area;
                len += poly.Length;
                pieces.Add(L.ToAreaPolygon(poly));
            }
            // The area is in square meters of the local projection, so MinM2 compares directly
            // with it. Shared-edge contacts fall below it and are dropped.
            if (pieces.Count == 0 || area < MinM2)
                continue;

            var ha = AreaMath.SglHectares(pieces);

            list.Add(new AreaOverlapItem(f, ha, Math.Min(1, ha / basis), Math.Min(1, ha / Math.Max(f.ComputedAreaHa, 1e-9)),
                len > 0 ? 2 * area / len : 0, pieces));
        }

        // Sorts descending by overlap, so the largest overlap comes first.
        list.Sort((a, b) => b.OverlapHa.CompareTo(a.OverlapHa));
        return list;
    }

    /// <summary>
    /// Área (em hectares, dentro do polígono desenhado) já coberta pelas camadas — para o saldo:
    /// o que sobra é a área ainda disponível para parcelas não-cadastrais. As sobreposições são
    /// fundidas num único union, e a soma não passa da área do polígono.
    /// </summary>
    public static double CoveredHa(AreaDrawingPolygon polygon, IReadOnlyList<AreaOverlapItem> items)
    {
        if (items.Count == 0 || polygon.Bounds.IsEmpty)
            return 0;

        var L = new LocalProjection(polygon.Bounds.Center);
        // The union merges overlaps from different layers that cover the same ground, so that
        // ground is not counted twice in the total.
        var coverage = GeometryOps.Union(items.Select(_ => L.ToGeometry(_.Pieces)));
        var cut = new List<AreaPolygon>();
        for (var i = 0; i < coverage.NumGeometries; i++)
            if (coverage.GetGeometryN(i) is Polygon p && !p.IsEmpty)
                cut.Add(L.ToAreaPolygon(p));

        // The union hectares are measured differently from polygon.AreaHa and may exceed it
        // slightly, so the result is capped at the polygon area.
        return Math.Min(AreaMath.SglHectares(cut), polygon.AreaHa);
    }

    /// <summary>Projeção local em metros em torno de um ponto, comum ao polígono e às manchas.</summary>
    private sealed class LocalProjection
    {
        /// <summary>
        /// Meters per degree along the equator. A longitude degree shrinks by cos(latitude): at 15°
        /// S it is about 111319 × 0.966 ≈ 107530 m, while a latitude degree stays at 111319 m. This
        /// flat approximation is exact only at the origin, so both geometries being compared must
        /// use the same instance.
        /// </summary>
        private const double MetersPerDegree = 111319.490793;
        private readonly LonLat origin;
        private readonly double metersPerDegreeLon;

        public LocalProjection(LonLat origin)
        {
            this.origin = origin;
            metersPerDegreeLon = MetersPerDegree * Math.Cos(origin.Lat * Math.PI / 180);
        }

        private Vector3d ToLocal(LonLat p) =>
            new((p.Lon - origin.Lon) * metersPerDegreeLon, (p.Lat - origin.Lat) * MetersPerDegree, 0);

        private LonLat ToLonLat(Coordinate c) =>
            new(c.X / metersPerDegreeLon + origin.Lon, c.Y / MetersPerDegree + origin.Lat);

        public Geometry ToGeometry(IReadOnlyList<AreaPolygon> polygons)
        {
            var parts = new List<Geometry>();
            foreach (var p in polygons.Where(_ => _.Outer.Count >= 3))
            {
                var outer = new List<Vector3d>();
                outer.AddRange(p.Outer.Select(ToLocal));
                parts.Add(GeometryOps.Valid(GeometryOps.Polygon(new System.Collections.ObjectModel.ReadOnlyCollection<Vector3d>(outer),
                    p.Holes.Where(_ => _.Count >= 3).Select(ToLocalRing))));
            }

            if (parts.Count == 0)
                return Polygon.Empty;
            // A single part is returned as it is. Several parts are unioned so that overlapping
            // parcels become one geometry.
            return parts.Count == 1 ? parts[0] : GeometryOps.Union(parts);
        }

        public AreaPolygon ToAreaPolygon(Polygon polygon)
        {
            var outer = ToLonLatRing(polygon.ExteriorRing);
            var holes = new List<IReadOnlyList<LonLat>>();
            holes.AddRange(polygon.InteriorRings.Select(ToLonLatRing));
            return new AreaPolygon(outer, new System.Collections.ObjectModel.ReadOnlyCollection<IReadOnlyList<LonLat>>(holes));
        }

        private IReadOnlyList<Vector3d> ToLocalRing(IReadOnlyList<LonLat> ring)
        {
            var points = new List<Vector3d>();
            points.AddRange(ring.Select(ToLocal));
            return new System.Collections.ObjectModel.ReadOnlyCollection<Vector3d>(points);
        }

        private IReadOnlyList<LonLat> ToLonLatRing(LineString ring)
        {
            var points = new List<LonLat>();
            // NetTopologySuite rings repeat the first point at the end. Dropping that last point
            // returns the open ring that AreaPolygon holds. A 5-point closed square becomes 4
            // corners.
            points.AddRange(ring.Coordinates.Take(ring.NumPoints - 1).Select(ToLonLat));
            return new System.Collections.ObjectModel.ReadOnlyCollection<LonLat>(points);
        }
    }
}
