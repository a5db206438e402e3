using JalteTia.Assistant.Engineering.Terrain;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using AreaTracing;
using Localization;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;
using JalteTia.Geo.Points;
using JalteTia.Geo.Projections;
using JalteTia.Rendering.Text;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoSheetBlocks
{
    public const string BlockPrefix = "UMB-GEO-BLOCO-";

    public const string Mark = "bloco";

    public const string DataName = "UMB_GEO_BLOCO";

    public const string VectorSource = "vetorial";

    public const string FileSource = "arquivo";

    public const string GoogleSource = "google";

    /// <summary>Fotografia de satélite.</summary>
    public const string MapSatellite = "satellite";

    /// <summary>Satélite com rótulos.</summary>
    public const string MapHybrid = "hybrid";

    /// <summary>Estradas.</summary>
    public const string MapRoad = "roadmap";

    /// <summary>Hipsometria.</summary>
    public const string MapTerrain = "terrain";

    public const string GridCrosses = "cruzes";

    public const string GridLines = "linhas";

    public const string NorthFull = "completo";
    public const string NorthCompact = "compacto";
    public const string NorthModern = "moderno";
    public const string NorthStrip = "faixa";
    public const string NorthMinimal = "minimo";
    public const string NorthRose = "rosa";

    public const string NorthHeader = "cabecalho";
    public const string NorthTitle = "NORTE E PROJEÇÃO";
    public const string LegendTwo = "duas-colunas";
    public const string LegendOne = "uma-coluna";
    public const string SituationBar = "barra";
    public const string SituationSimple = "simples";

    public const string SectionTitle = "SITUAÇÕES CARTOGRÁFICAS COMPLEMENTARES";
    public const string SituationTitle = "PLANTA DE SITUAÇÃO";
    public const string LegendTitle = "CONVENÇÕES";

    public const string MissingImage = "sem imagem: escolha o arquivo em PRANCHAGEO › Blocos";

    public const string MissingGoogle = "sem a imagem do Google: Atualizar imagem em PRANCHAGEO › Blocos";

    public static readonly IReadOnlyList<string> MapTypes =
        [StringTable.GetString7145(), StringTable.GetString7093(), StringTable.GetString7163(), StringTable.GetString7164()];

    public static readonly IReadOnlyList<GeoBlockKind> Kinds =
        [GeoBlockKind.Malha, GeoBlockKind.Norte, GeoBlockKind.Convencoes, GeoBlockKind.Situacao];

    static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo(StringTable.GetString1097());

    static readonly IReadOnlyList<GeoBlockModel> AllModels =
    [
        new GeoBlockModel(StringTable.GetString7142(), GeoBlockKind.Malha, StringTable.GetString7246(), StringTable.GetString7247()),
        new GeoBlockModel(StringTable.GetString418(), GeoBlockKind.Malha, StringTable.GetString7248(), StringTable.GetString7249()),
        new GeoBlockModel(StringTable.GetString7046(), GeoBlockKind.Norte, StringTable.GetString7250(), StringTable.GetString7251()),
        new GeoBlockModel(StringTable.GetString7048(), GeoBlockKind.Norte, StringTable.GetString7252(), StringTable.GetString7253()),
        new GeoBlockModel(StringTable.GetString3574(), GeoBlockKind.Norte, StringTable.GetString7254(), StringTable.GetString7255()),
        new GeoBlockModel(StringTable.GetString5223(), GeoBlockKind.Norte, StringTable.GetString7256(), StringTable.GetString7257()),
        new GeoBlockModel(StringTable.GetString7047(), GeoBlockKind.Norte, StringTable.GetString7258(), StringTable.GetString7259()),
        new GeoBlockModel(StringTable.GetString4026(), GeoBlockKind.Norte, StringTable.GetString7260(), StringTable.GetString7261()),
        new GeoBlockModel(StringTable.GetString6431(), GeoBlockKind.Norte, StringTable.GetString7262(), StringTable.GetString7263()),
        new GeoBlockModel(StringTable.GetString7143(), GeoBlockKind.Convencoes, StringTable.GetString7264(), StringTable.GetString7265()),
        new GeoBlockModel(StringTable.GetString7070(), GeoBlockKind.Convencoes, StringTable.GetString7266(), StringTable.GetString7267()),
        new GeoBlockModel(StringTable.GetString7144(), GeoBlockKind.Situacao, StringTable.GetString7268(), StringTable.GetString7269()),
        new GeoBlockModel(StringTable.GetString4012(), GeoBlockKind.Situacao, StringTable.GetString7270(), StringTable.GetString7271())
    ];

    static readonly HashSet<string> ExcludedLayers = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.GetString17(), StringTable.GetString7272(), StringTable.GetString2724(), StringTable.GetString2703(), StringTable.GetString2722()
    };

    /// <summary>Opção guardada → tipo de mapa do Google. Desconhecida devolve null.</summary>
    public static string MapType(string text)
    {
        string folded = CoordinateSystems.Fold((text ?? string.Empty).Trim());
        if (folded == StringTable.GetString7145() || folded == StringTable.GetString2674() || folded == StringTable.GetString2377())
            return StringTable.GetString7145();
        if (folded == StringTable.GetString7093() || folded == StringTable.GetString2626())
            return StringTable.GetString7093();
        if (folded == StringTable.GetString7163() || folded == StringTable.GetString2627() || folded == StringTable.GetString473())
            return StringTable.GetString7163();
        if (folded == StringTable.GetString7164() || folded == StringTable.GetString2628())
            return StringTable.GetString7164();
        return null;
    }

    /// <summary>Rótulo do tipo de mapa.</summary>
    public static string MapTypeLabel(string type) =>
        type == StringTable.GetString7093() ? StringTable.GetString7165()
        : type == StringTable.GetString7163() ? StringTable.GetString7166()
        : type == StringTable.GetString7164() ? StringTable.GetString7167()
        : StringTable.GetString7168();

    public static bool UsesImage(GeoBlockOptions o) =>
        o.SituationSource == StringTable.GetString1632() || o.SituationSource == StringTable.GetString2377();

    public static IReadOnlyList<GeoBlockModel> Models => AllModels;

    public static string Key(GeoBlockKind kind) => kind switch
    {
        GeoBlockKind.Malha => StringTable.GetString3923(),
        GeoBlockKind.Norte => StringTable.GetString2399(),
        GeoBlockKind.Convencoes => StringTable.GetString7095(),
        _ => StringTable.GetString1110()
    };

    public static string Label(GeoBlockKind kind) => kind switch
    {
        GeoBlockKind.Malha => StringTable.GetString7169(),
        GeoBlockKind.Norte => StringTable.GetString7170(),
        GeoBlockKind.Convencoes => StringTable.GetString7171(),
        _ => StringTable.GetString7172()
    };

    public static GeoBlockKind? ParseKind(string text)
    {
        string folded = CoordinateSystems.Fold((text ?? string.Empty).Trim());
        if (folded == StringTable.GetString3923() || folded == StringTable.GetString4511()
            || folded == StringTable.GetString7173() || folded == StringTable.GetString7174())
            return GeoBlockKind.Malha;
        if (folded == StringTable.GetString2399() || folded == StringTable.GetString4694() || folded == StringTable.GetString7175())
            return GeoBlockKind.Norte;
        if (folded == StringTable.GetString7095() || folded == StringTable.GetString1629())
            return GeoBlockKind.Convencoes;
        if (folded == StringTable.GetString1110() || folded == StringTable.GetString7176())
            return GeoBlockKind.Situacao;
        return null;
    }

    public static IEnumerable<GeoBlockModel> ModelsOf(GeoBlockKind kind) => Models.Where(p => p.Kind == kind);

    /// <summary>O guardado pode ser o Id ou o nome.</summary>
    public static GeoBlockModel Model(GeoBlockKind kind, string text) =>
        ModelsOf(kind).FirstOrDefault(p =>
            string.Equals(p.Id, text?.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.Name, text?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static int AutoInterval(int scale)
    {
        // Scales that are multiples of 50 get a tenth of the scale. Example: 1:2500 gives 250.
        // Only other scales use the steps below, so those steps apply mostly to odd scales.
        if (scale > 0 && scale % 50 == 0) return scale / 10;
        if (scale <= 500) return 50;
        if (scale <= 1000) return 100;
        if (scale <= 2000) return 200;
        if (scale <= 5000) return 500;
        if (scale <= 10000) return 1000;
        if (scale <= 25000) return 2000;
        if (scale <= 50000) return 5000;
        return 10000;
    }

    public static double AutoGeoInterval(int scale)
    {
        if (scale <= 1000) return 5;
        if (scale <= 2000) return 10;
        if (scale <= 5000) return 30;
        if (scale <= 10000) return 60;
        if (scale <= 25000) return 120;
        return 300;
    }

    /// <summary>Intervalo pedido, ou automático quando zero.</summary>
    public static int IntervalOf(GeoBlockOptions o, int scale) =>
        o.GridInterval > 0 ? o.GridInterval : AutoInterval(scale);

    public static GeoGridFrame Frame(JalteTia.Core.Model.Document d)
    {
        double metersPerUnit = PaperUnits.MetersPerUnit(d);

        GeoLocation geo = d.Settings.Geo;

        DrawingGeoreference drawing = geo is null ? null : DrawingGeoreference.Create(geo);
        // When the drawing's georeference already uses a transverse Mercator system, its
        // transforms are used directly.
        if (drawing is not null && drawing.System is TransverseMercatorSystem tm)
            return new GeoGridFrame(tm, meters => drawing.ToSystem(meters), (x, y) => drawing.FromSystem(x, y));
        if (drawing is not null)
        {
            // With any other georeference, the SIRGAS UTM zone is chosen at the design point. All
            // conversions then go through latitude and longitude in both directions.
            var (designLat0, designLon0) = drawing.ToLatLong(geo.DesignPoint);
            TransverseMercatorSystem designTm = ChooseUtm(designLat0, designLon0);
            if (designTm is null) return null;
            return new GeoGridFrame(
                designTm,
                meters =>
                {
                    var (lat, lon) = drawing.ToLatLong(meters);
                    return designTm.FromLatLong(lat, lon);
                },
                (x, y) =>
                {
                    var (lat, lon) = designTm.ToLatLong(x, y);
                    return drawing.FromLatLong(lat, lon);
                });
        }

        // With no georeference, the system is the EPSG code that occurs most often among survey
        // points. Ties go to whichever group appears first.
        int? system = PointSurvey.Points(d)
            .Select(p => PointSurvey.SystemEpsg(p.Item1))
            .OfType<int>()
            .GroupBy(p => p)
            .OrderByDescending(p => p.Count())
            .FirstOrDefault()?.Key;
        TransverseMercatorSystem found = system.HasValue
            ? CoordinateSystems.Find(system.Value) as TransverseMercatorSystem
            : null;

        if (found is null)
        {
            SigefProperty r = SigefSheet.PropertyOf(GeoPerimeter.Read(d, null));
            // Fallback to the property record. The meridian must be a central meridian of a
            // 6-degree zone: -45 gives (-45+183)/6 = 23. A hemisphere starting with S means south.
            if (int.TryParse(r.Meridiano.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int meridian)
                && (meridian + 183) % 6 == 0
                && r.Hemisferio.Trim().Length > 0)
            {
                int? imported = PointCoordinates.SirgasUtm((meridian + 183) / 6, r.Hemisferio.Trim().StartsWith('S'));
                if (imported.HasValue) found = CoordinateSystems.Find(imported.Value) as TransverseMercatorSystem;
            }
        }

        // In this case drawing units map straight to grid metres through metersPerUnit, with no
        // offset.
        return found is null
            ? null
            : new GeoGridFrame(found,
                meters => (meters.X * metersPerUnit, meters.Y * metersPerUnit),
                (x, y) => new Vector3d(x / metersPerUnit, y / metersPerUnit, 0));
    }

    /// <summary>Sistema UTM SIRGAS pelo fuso do ponto.</summary>
    static TransverseMercatorSystem ChooseUtm(double lat, double lon)
    {
        // Standard 6-degree UTM zone. Example: lon -47.9 gives floor(132.1/6)+1 = 23.
        int zone = (int)Math.Floor((lon + 180) / 6) + 1;
        int? epsg = PointCoordinates.SirgasUtm(zone, lat < 0);
        return epsg.HasValue ? CoordinateSystems.Find(epsg.Value) as TransverseMercatorSystem : null;
    }

    /// <summary>Vértice de referência pedido, ou o primeiro vértice da primeira gleba incluída.</summary>
    public static GeoVertex ReferenceVertex(IReadOnlyList<GeoGleba> glebas, GeoBlockOptions o)
    {
        string referenceText = o.ReferenceVertex.Trim();
        if (referenceText is not null && referenceText.Length > 0)
            foreach (GeoGleba p in glebas)
            {
                // A named reference vertex wins. It is looked up in gleba order, and the first
                // match is used.
                if (p.State.Find(referenceText) is int reference) return p.State.Vertices[reference];
            }
        // Fallback: the first included gleba that is not internal, or any first gleba. Returns
        // null when there are none.
        GeoGleba fallbackGleba = glebas.FirstOrDefault(p => !p.Internal && p.Included) ?? glebas.FirstOrDefault();
        return fallbackGleba?.State.Vertices.FirstOrDefault();
    }

    public static GeoNorthData North(JalteTia.Core.Model.Document d, IReadOnlyList<GeoGleba> glebas, GeoBlockOptions o)
    {
        GeoGridFrame frame = Frame(d);
        if (frame is null) return null;
        GeoVertex vertex = ReferenceVertex(glebas, o);
        return vertex is null ? null : BuildNorthData(frame, vertex.Name, vertex.Position);
    }

    internal static GeoNorthData BuildNorthData(GeoGridFrame frame, string name, Vector3d position)
    {
        // Convergence and scale factor come from the geographic position. The displayed latitude
        // and longitude come from ToLatLong.
        var (grid, north) = frame.ToGrid(position);
        var (lat, lon) = frame.System.ToGeographic(grid, north);
        var (convergence, k) = frame.System.Projection.Factors(lat, lon);
        var (geodeticLat, geodeticLon) = frame.System.ToLatLong(grid, north);
        return new GeoNorthData(name, geodeticLat, geodeticLon,
            convergence * 180 / Math.PI, k, frame.CentralMeridian, frame.South, frame.System.Group);
    }

    public static List<GeoLegendEntry> Legend(JalteTia.Core.Model.Document d, IReadOnlyList<GeoGleba> glebas, GeoBlockOptions o)
    {
        var result = new List<GeoLegendEntry>();
        List<GeoVertex> vertices = glebas.SelectMany(p => p.State.Vertices)
            .Where(p => p.Insert is not null && p.Point is not null).ToList();
        foreach ((SigefVertexType type, string key, string label) in new (SigefVertexType, string, string)[]
        {
            (SigefVertexType.Point, StringTable.GetString7078(), StringTable.GetString7079()),
            (SigefVertexType.Monument, StringTable.GetString7177(), StringTable.GetString7178()),
            (SigefVertexType.Virtual, StringTable.GetString7179(), StringTable.GetString7180())
        })
        {
            GeoVertex drawn = vertices.FirstOrDefault(p => p.Point.VertexType == type);
            if (drawn is not null)
                result.Add(new GeoLegendEntry(key, label, label, false, GeoLegendSymbol.Block)
                {
                    Block = drawn.Insert.Block,
                    Paint = ResolveEntityColor(drawn.Insert)
                });
        }

        GeoGleba firstGleba = glebas.FirstOrDefault();
        if (firstGleba is not null)
        {
            Polyline border = firstGleba.Polyline;
            // A line type named this way is resolved to the layer's line type.
            string typeName = border.LineTypeName == StringTable.GetString1926() ? border.Layer.LineTypeName : border.LineTypeName;
            result.Add(new GeoLegendEntry(StringTable.GetString39(), StringTable.GetString7080(), StringTable.GetString7080(), false, GeoLegendSymbol.Line)
            {
                LineTypeName = string.IsNullOrEmpty(typeName) || typeName == StringTable.GetString7181() ? StringTable.GetString6537() : typeName,
                Weight = 50,
                Paint = ResolveEntityColor(border)
            });
        }

        // Limits are collected once each, upper-cased, in order of first appearance across all
        // glebas.
        var seenLimits = new List<string>();
        foreach (GeoGleba leg in glebas)
            for (int i = 0; i < leg.State.Sides.Count; i++)
            {
                if (leg.State.Sides[i].IsEmpty) continue;
                string limit = leg.State.LimitOf(i).Trim().ToUpperInvariant();
                if (limit != null && limit.Length > 0 && !seenLimits.Contains(limit)) seenLimits.Add(limit);
            }
        foreach (string seed in seenLimits)
        {
            string name = SigefCatalog.Limit(seed)?.Name.ToUpper(PtBr) ?? seed;
            string layer = GeoPerimeter.LineTypeOfLimit(seed);
            result.Add(new GeoLegendEntry(string.Concat(StringTable.GetString7182(), seed.ToLowerInvariant()), name, name, false, GeoLegendSymbol.Line)
            {
                LineTypeName = d.FindLineType(layer)?.Name ?? StringTable.GetString6537(),
                Weight = 50
            });
        }

        if (glebas.Any(p => GeoPerimeter.LimitMarks(d, p.State).Count > 0))
        {
            string label = StringTable.GetString7183().ToUpper(PtBr);
            result.Add(new GeoLegendEntry(StringTable.GetString6562(), label, label, false, GeoLegendSymbol.Mark));
        }

        // The second gleba, if any, gets its own thinner (35) line entry.
        GeoGleba secondGleba = glebas.Skip(1).FirstOrDefault();
        if (secondGleba is not null)
        {
            Polyline border = secondGleba.Polyline;
            string typeName = border.LineTypeName == StringTable.GetString1926() ? border.Layer.LineTypeName : border.LineTypeName;
            result.Add(new GeoLegendEntry(StringTable.GetString1241(), StringTable.GetString7184(), StringTable.GetString7184(), false, GeoLegendSymbol.Line)
            {
                LineTypeName = string.IsNullOrEmpty(typeName) || typeName == StringTable.GetString7181() ? StringTable.GetString6537() : typeName,
                Weight = 35,
                Paint = ResolveEntityColor(border)
            });
        }

        result.AddRange(TerrainSheet.LegendEntries(d, vertices.Select(p => p.Insert.Block).ToHashSet()));
        result.AddRange(ExtraLegendEntries(d));

        List<IGrouping<(string Category, string Pattern, bool Solid), Hatch>> drawnHatches = d.ModelSpace.Entities.OfType<Hatch>()
            .Where(p => p.Layer.IsOn && !p.Layer.IsFrozen && p.GetAppData(StringTable.GetString6946()) == null
                && IsLegendLayer(p.Layer.Name))
            .GroupBy(p => (Category: Category(p.Layer.Name).Value.Item1, Pattern: p.PatternName, Solid: p.IsSolid))
            .ToList();
        foreach (IGrouping<(string Category, string Pattern, bool Solid), Hatch> fill in drawnHatches)
        {
            Hatch probe = fill.First();
            string label = HatchLabel(probe.Layer.Name);
            string key = string.Concat(StringTable.GetString7185(), fill.Key.Category, StringTable.GetString5123(), CoordinateSystems.Fold(fill.Key.Pattern));
            // A hatch entry is added only when its key is new and no hatch entry already has a
            // matching label.
            if (result.All(p => p.Key != key) && !result.Any(p => p.Symbol == GeoLegendSymbol.Hatch && LabelsMatch(p.Label, label)))
                result.Add(new GeoLegendEntry(key, label, label, false, GeoLegendSymbol.Hatch) { Hatch = probe });
        }

        // Gleba borders already have their own entries, so they are kept out of the generic line
        // scan.
        var dashed = glebas.Select(p => (Entity)p.Polyline).ToHashSet();
        foreach (IGrouping<string, (Entity Entity, (string, string)? Category)> group in d.ModelSpace.Entities
                     .Where(p => p is Line or Polyline or Arc
                         && p.Layer.IsOn && !p.Layer.IsFrozen && !dashed.Contains(p)
                         && IsLegendLayer(p.Layer.Name)
                         && p.GetAppData(StringTable.GetString6946()) == null && p.GetAppData(StringTable.GetString6466()) == null)
                     .Select(p => (Entity: p, Category: Category(p.Layer.Name)))
                     .GroupBy(p => p.Category.Value.Item1))
        {
            var (key, label) = group.First().Category.Value;
            // A line category is skipped when its key or a matching line label already exists.
            // This keeps the gleba and limit entries from showing twice.
            if (result.Any(p => p.Key == key || p.Symbol == GeoLegendSymbol.Line && LabelsMatch(p.Label, label))) continue;
            Entity line = group.First().Entity;
            string typeName = line.LineTypeName == StringTable.GetString1926() ? line.Layer.LineTypeName : line.LineTypeName;
            result.Add(new GeoLegendEntry(key, label, label, false, GeoLegendSymbol.Line)
            {
                LineTypeName = string.IsNullOrEmpty(typeName) || typeName == StringTable.GetString7181() || d.FindLineType(typeName) == null
                    ? StringTable.GetString6537() : typeName,
                Weight = line.LineWeight.Value <= 0 ? (short)35 : line.LineWeight.Value,
                Paint = ResolveEntityColor(line)
            });
        }

        // Entries the user saved come first, in saved order, with a custom label if one is set.
        // Unknown keys and duplicates are dropped. Every other entry follows in detected order.
        var chosen = new List<GeoLegendEntry>();
        foreach (GeoLegendItem item in o.Legend)
        {
            GeoLegendEntry entry = result.FirstOrDefault(p => p.Key == item.Key);
            if (entry is null || chosen.Any(p => p.Key == entry.Key)) continue;
            chosen.Add(entry with
            {
                Label = item.Label.Trim().Length > 0 ? item.Label.Trim() : entry.AutoLabel,
                Hidden = item.Hidden
            });
        }
        chosen.AddRange(result.Where(p => chosen.All(q => q.Key != p.Key)));
        return chosen;
    }

    static IEnumerable<GeoLegendEntry> ExtraLegendEntries(JalteTia.Core.Model.Document d)
    {
        Polyline marked = d.ModelSpace.Entities.OfType<Polyline>()
            .FirstOrDefault(p => p.GetAppData(StringTable.GetString9356()) != null && IsVisibleOnLayer(p));
        if (marked is not null)
            yield return new GeoLegendEntry(StringTable.GetString15656(), StringTable.GetString15657(), StringTable.GetString15657(), false, GeoLegendSymbol.Line)
            {
                LineTypeName = StringTable.GetString6537(),
                Weight = 50,
                Paint = ResolveEntityColor(marked)
            };

        List<Insert> inserts = d.ModelSpace.Entities.OfType<Insert>().Where(IsVisibleOnLayer).ToList();
        List<Entity> drawnDrainages = inserts
            .Where(p => p.GetAppData(StringTable.GetString9369()) != null)
            .SelectMany(p => p.Block.Entities)
            .Where(p => p.Layer.Name == StringTable.GetString9361() && IsVisibleOnLayer(p))
            .ToList();
        foreach ((DitchState state, string key, string label) in new (DitchState, string, string)[]
        {
            (DitchState.Ephemeral, StringTable.GetString15658(), StringTable.GetString15659()),
            (DitchState.Intermittent, StringTable.GetString15660(), StringTable.GetString15661()),
            (DitchState.Permanent, StringTable.GetString15662(), StringTable.GetString15663())
        })
        {
            if (!drawnDrainages.Any(p => TerrainDrainage.StateOf(p.Color) == state)) continue;
            yield return new GeoLegendEntry(key, label, label, false, GeoLegendSymbol.Line)
            {
                LineTypeName = StringTable.GetString6537(),
                Weight = state == DitchState.Permanent ? (short)50 : (short)25,
                Paint = TerrainDrainage.StateColor(state)
            };
        }
        Entity unstated = drawnDrainages.FirstOrDefault(p => !TerrainDrainage.StateOf(p.Color).HasValue);
        // Drainage with no state is shown under the ephemeral key, but only when no ephemeral
        // drainage was found. The two never share a key.
        if (unstated is not null && !drawnDrainages.Any(p => TerrainDrainage.StateOf(p.Color) == DitchState.Ephemeral))
            yield return new GeoLegendEntry(StringTable.GetString15658(), StringTable.GetString15664(), StringTable.GetString15664(), false, GeoLegendSymbol.Line)
            {
                LineTypeName = StringTable.GetString6537(),
                Weight = 25,
                Paint = unstated.Layer.Color
            };

        List<Hatch> hatches = inserts
            .Where(p => p.GetAppData(StringTable.GetString9376()) != null)
            .SelectMany(p => p.Block.Entities)
            .OfType<Hatch>()
            .Where(IsVisibleOnLayer)
            .ToList();
        Hatch firstHatch = hatches.FirstOrDefault(p => p.Layer.Name == StringTable.GetString9373());
        if (firstHatch is not null)
            yield return new GeoLegendEntry(StringTable.GetString15665(), StringTable.GetString15666(), StringTable.GetString15666(),
                false, GeoLegendSymbol.Hatch) { Hatch = firstHatch };
        Hatch secondHatch = hatches.FirstOrDefault(p => p.Layer.Name == StringTable.GetString9372());
        if (secondHatch is not null)
            yield return new GeoLegendEntry(StringTable.GetString15667(), StringTable.GetString15668(), StringTable.GetString15668(),
                false, GeoLegendSymbol.Hatch) { Hatch = secondHatch };

        Line drawnContour = d.ModelSpace.Entities.OfType<Line>()
            .FirstOrDefault(p => p.Layer.Name == StringTable.GetString9877() && IsVisibleOnLayer(p));
        if (drawnContour is not null)
            yield return new GeoLegendEntry(StringTable.GetString15669(), StringTable.GetString15670(), StringTable.GetString15670(),
                false, GeoLegendSymbol.Line)
            {
                LineTypeName = StringTable.GetString6537(),
                Weight = 25,
                Paint = ResolveEntityColor(drawnContour)
            };
        Polyline drawnContourLength = d.ModelSpace.Entities.OfType<Polyline>()
            .FirstOrDefault(p => p.Layer.Name == StringTable.GetString9876() && IsVisibleOnLayer(p));
        if (drawnContourLength is not null)
            yield return new GeoLegendEntry(StringTable.GetString15671(), StringTable.GetString15672(), StringTable.GetString15672(),
                false, GeoLegendSymbol.Line)
            {
                LineTypeName = StringTable.GetString6537(),
                Weight = 35,
                Paint = ResolveEntityColor(drawnContourLength)
            };
        Hatch drawnArea = d.ModelSpace.Entities.OfType<Hatch>()
            .FirstOrDefault(p => p.Layer.Name == StringTable.GetString9874() && IsVisibleOnLayer(p));
        if (drawnArea is not null)
            yield return new GeoLegendEntry(StringTable.GetString15673(), StringTable.GetString15674(), StringTable.GetString15674(),
                false, GeoLegendSymbol.Hatch)
            {
                Hatch = drawnArea
            };
    }

    public static string HatchLabel(string layer) => Category(layer)?.Item2 ?? layer.ToUpper(PtBr);

    /// <summary>
    /// Labels also match when both contain the same marker word, even if they differ otherwise.
    /// </summary>
    static bool LabelsMatch(string first, string second) =>
        string.Equals(first, second, StringComparison.OrdinalIgnoreCase)
        || CoordinateSystems.Fold(first).Contains(StringTable.GetString4609(), StringComparison.Ordinal)
            && CoordinateSystems.Fold(second).Contains(StringTable.GetString4609(), StringComparison.Ordinal);

    /// <summary>
    /// Categories are tested in order, so a layer name that contains words from several groups
    /// takes the first match.
    /// </summary>
    public static (string Code, string Label)? Category(string layer)
    {
        string label = CoordinateSystems.Fold(layer);
        bool Has(params string[] words) => words.Any(p => label.Contains(p, StringComparison.Ordinal));
        if (Has(new[] { StringTable.GetString3962(), StringTable.GetString7190() }))
            return (StringTable.GetString3962(), StringTable.GetString7222());
        if (Has(new[] { StringTable.GetString7191(), StringTable.GetString7192(), StringTable.GetString7193(), StringTable.GetString7194() }))
            return (StringTable.GetString7221(), StringTable.GetString7085());
        if (Has(new[] { StringTable.GetString7195() }))
            return (StringTable.GetString7219(), StringTable.GetString7220());
        if (Has(new[] { StringTable.GetString4609(), StringTable.GetString4949(), StringTable.GetString5092(), StringTable.GetString7196(), StringTable.GetString5098(), StringTable.GetString5094() }))
            return (StringTable.GetString7217(), StringTable.GetString7218());
        if (Has(new[] { StringTable.GetString4947(), StringTable.GetString5085(), StringTable.GetString5086(), StringTable.GetString5089() }))
            return (StringTable.GetString7215(), StringTable.GetString7216());
        if (Has(new[] { StringTable.GetString7197(), StringTable.GetString7198(), StringTable.GetString7199() }))
            return (StringTable.GetString7213(), StringTable.GetString7214());
        if (Has(new[] { StringTable.GetString7200(), StringTable.GetString7201(), StringTable.GetString7202(), StringTable.GetString7203() }))
            return (StringTable.GetString7211(), StringTable.GetString7212());
        if (Has(new[] { StringTable.GetString7204(), StringTable.GetString7205() }))
            return (StringTable.GetString7209(), StringTable.GetString7210());
        if (Has(new[] { StringTable.GetString7206() }))
            return (StringTable.GetString7207(), StringTable.GetString7208());
        return null;
    }

    internal static CadColor ResolveEntityColor(Entity p)
    {
        // A by-block colour maps to index 7, since there is no parent to inherit from here.
        return p.Color.IsByLayer ? p.Layer.Color : p.Color.IsByBlock ? CadColor.FromIndex(7) : p.Color;
    }

    /// <summary>Graus em DMS: inteiros, minutos e segundos.</summary>
    public static string Dms(double degrees, int decimals = 3)
    {
        double magnitude = Math.Abs(degrees);
        double d = Math.Floor(magnitude);
        double m = Math.Floor((magnitude - d) * 60);
        // Seconds are rounded to the given decimals before carrying. Example: 59.9996 at 3
        // decimals becomes 60.000, which rolls over into the next minute.
        double s = Math.Round(((magnitude - d) * 60 - m) * 60, decimals);
        if (s >= 60) { s -= 60; m++; }
        if (m >= 60) { m -= 60; d++; }
        // The seconds format gets as many zero digits as there are decimals.
        string seconds = decimals > 0 ? StringTable.GetString6376() + new string('0', decimals) : StringTable.GetString4148();
        return string.Concat(
            d.ToString(StringTable.GetString17(), PtBr), StringTable.GetString2126(),
            m.ToString(StringTable.GetString4148(), PtBr), StringTable.GetString6377(),
            s.ToString(seconds, PtBr), StringTable.GetString103());
    }

    public static string Latitude(double lat) =>
        Dms(lat, 3) + (lat < 0 ? StringTable.GetString2362() : StringTable.GetString2361());

    public static string Longitude(double lon) =>
        Dms(lon, 3) + (lon < 0 ? StringTable.GetString7224() : StringTable.GetString7223());

    /// <summary>
    /// The sign goes in front. Dms itself always works on the absolute value.
    /// </summary>
    public static string Convergence(double degrees) =>
        (degrees < 0 ? StringTable.GetString1593() : StringTable.GetString5313()) + Dms(degrees, 3);

    /// <summary>Fator de escala.</summary>
    public static string ScaleFactor(double k) => k.ToString(StringTable.GetString7225(), PtBr);

    public static string Coordinate(double value) => Math.Round(value).ToString(StringTable.GetString7226(), PtBr);

    public static GeoBlockOptions Options(JalteTia.Core.Model.Document d)
    {
        // Options are read only from the first page's record. Without one, defaults are returned.
        if (GeoSheet.Pages(d).FirstOrDefault()?.Record[StringTable.GetString446()] is not JsonObject json) return new();
        return GeoBlockOptions.FromJson(json);
    }

    internal static (List<GeoSheetBlock> Blocks, int Sheets, List<string> Notes) PlanSheetBlocks(EditorSession s, GeoSheetPlan plan, GeoBlockOptions o,
        IReadOnlyList<GeoGleba> glebas)
    {
        var blocks = new List<GeoSheetBlock>();
        var notes = new List<string>();
        int sheets = plan.Sheets;

        if (o.Has(GeoBlockKind.Malha))
            blocks.Add(new GeoSheetBlock(GeoBlockKind.Malha, 1, plan.Viewport, 1, false, true));

        GeoBlockKind[] toolbox = { GeoBlockKind.Situacao, GeoBlockKind.Norte, GeoBlockKind.Convencoes };
        List<GeoBlockKind> picked = toolbox.Where(o.Has).ToList();
        // With only the grid, or nothing, requested, no text measuring is needed.
        if (picked.Count == 0) return (blocks, sheets, notes);

        TextAnnotation text = CreateTextSetup(s, s.Document, null);
        SheetDrawing drawing = BuildSheetDrawing(s.Document, o, glebas, plan.Scale, plan.PaperPerUnit);
        Dictionary<GeoBlockKind, (double Width, double Height)> size =
            picked.ToDictionary(p => p, p => GeoSheetRenderer.BlockSize(text, p, drawing));
        double multiplier = plan.StampScale;
        const double Margin = 5;

        // A column scheme uses its own band layout and never adds sheets.
        if (plan.Scheme is GeoSheetScheme column && column.IsColumn)
        {
            BlockBands(column, o, size, blocks, notes);
            return (blocks, sheets, notes);
        }

        // A band only 10 units tall or less is ignored; the free-area search is used instead.
        if (plan.Scheme is { } band && band.Band.Height > 10)
        {
            BlockBands(band.Band, picked, size, blocks);
            return (blocks, sheets, notes);
        }

        bool continuation = false;
        foreach (GeoBlockKind kind in picked)
        {
            double width = size[kind].Width * multiplier;
            double height = size[kind].Height * multiplier;
            GeoSheetBlock block = null;
            // Each kind takes the first page with a free rectangle large enough. Pages are tried
            // in order.
            for (int page = 1; page <= sheets && block is null; page++)
            {
                if (GeoSheet.FindFreeArea(SheetRects(page), width, height) is { } box)
                    block = new GeoSheetBlock(kind, page, box, multiplier, false, kind == GeoBlockKind.Situacao);
            }
            if (block is null)
            {
                // At most one extra sheet is ever added. Every block that fits nowhere goes onto
                // that same last sheet.
                if (!continuation) { sheets++; continuation = true; }
                // If even the new sheet has no free space, the block is pinned to the frame's
                // top-left corner and may overlap.
                Rect2d box = GeoSheet.FindFreeArea(SheetRects(sheets), width, height)
                    ?? new Rect2d(plan.Frame.MinX, plan.Frame.MaxY - height, plan.Frame.MinX + width, plan.Frame.MaxY);
                block = new GeoSheetBlock(kind, sheets, box, multiplier, false, kind == GeoBlockKind.Situacao);
            }
            blocks.Add(block);
        }
        if (continuation) notes.Add(string.Concat(StringTable.GetString7227(), sheets.ToString(StringTable.GetString4148()), StringTable.GetString165()));
        return (blocks, sheets, notes);

        // Each occupied rectangle grows by Margin (5) on every side, so blocks keep that much
        // clearance.
        Rect2d Expand(Rect2d p) => new Rect2d(p.MinX - Margin, p.MinY - Margin, p.MaxX + Margin, p.MaxY + Margin);

        List<Rect2d> SheetRects(int sheet)
        {
            var occupied = new List<Rect2d> { Expand(plan.Stamp) };
            // The drawing viewport takes space only on sheet 1.
            occupied.AddRange(sheet == 1 ? new[] { Expand(plan.Drawing) } : Array.Empty<Rect2d>());
            occupied.AddRange(plan.Tables.Where(p => p.Sheet == sheet).Select(p => Expand(p.Box)));
            // Blocks placed earlier on the same sheet count as occupied. This is what stops the
            // loop from stacking kinds on top of each other. The grid is left out because it
            // covers the viewport.
            occupied.AddRange(blocks.Where(p => p.Sheet == sheet && p.Kind != GeoBlockKind.Malha).Select(p => Expand(p.Box)));
            return GeoSheet.SubtractRects([plan.Frame], occupied);
        }
    }

    /// <summary>Coluna do estilo: norte e convenções por cima, a planta de situação por baixo.</summary>
    static void BlockBands(GeoSheetScheme scheme, GeoBlockOptions o, Dictionary<GeoBlockKind, (double Width, double Height)> size,
        List<GeoSheetBlock> output, List<string> notes)
    {
        Rect2d area = scheme.Band;
        const double Gap = 3;
        var (situationHeight, upperHeight) = GeoSheetSchemes.BandHeights(scheme);
        List<GeoBlockKind> chain = new[] { GeoBlockKind.Norte, GeoBlockKind.Convencoes }.Where(o.Has).ToList();
        double y = area.MinY;
        if (chain.Count > 0)
        {
            // North and legend sit side by side only when both are shown and this north model is
            // not chosen. That model always stacks.
            bool sideBySide = chain.Count == 2 && o.NorthModel != StringTable.GetString5223();
            // The north takes 41% of the column width. The legend takes what is left after the
            // gap.
            double northWidth = sideBySide ? area.Width * 0.41 : area.Width;
            double legendWidth = sideBySide ? area.Width - northWidth - Gap : area.Width;
            double available = area.Height - (o.Has(GeoBlockKind.Situacao) ? situationHeight + Gap : 0);
            double legendHeight = 0;
            if (o.Has(GeoBlockKind.Convencoes))
            {
                var (width, height) = size[GeoBlockKind.Convencoes];
                // The legend height is scaled down when its natural width is wider than the slot;
                // it is never scaled up. When stacked it also adds 40% of the upper band height
                // for the north above it.
                legendHeight = height * Math.Min(1, legendWidth / Math.Max(1e-6, width)) + (sideBySide ? 0 : upperHeight * 0.4);
            }
            // The upper height is at least the legend's need, at most what is left above the
            // situation map, and never negative.
            upperHeight = Math.Max(0, Math.Min(Math.Max(upperHeight, legendHeight), available));
            if (sideBySide)
            {
                output.Add(new GeoSheetBlock(GeoBlockKind.Norte, 1, new Rect2d(area.MinX, y, area.MinX + northWidth, y + upperHeight), 1, false, true));
                output.Add(new GeoSheetBlock(GeoBlockKind.Convencoes, 1, new Rect2d(area.MaxX - legendWidth, y, area.MaxX, y + upperHeight), 1, false, true));
            }
            else if (chain.Count == 2)
            {
                // A stacked north is 40% of the upper height, capped at 22.
                double northHeight = Math.Min(upperHeight * 0.4, 22);
                output.Add(new GeoSheetBlock(GeoBlockKind.Norte, 1, new Rect2d(area.MinX, y, area.MaxX, y + northHeight), 1, false, true));
                output.Add(new GeoSheetBlock(GeoBlockKind.Convencoes, 1, new Rect2d(area.MinX, y + northHeight + Gap, area.MaxX, y + upperHeight), 1, false, true));
            }
            else
            {
                output.Add(new GeoSheetBlock(chain[0], 1, new Rect2d(area.MinX, y, area.MaxX, y + upperHeight), 1, false, true));
            }
            y += upperHeight + Gap;
        }
        if (!o.Has(GeoBlockKind.Situacao)) return;
        // The situation map gets its planned height, or whatever is left of the column if that is
        // less.
        double situation = Math.Min(situationHeight, area.MaxY - y);
        // Under 25 units the map is not placed. A note is added instead.
        if (situation >= 25)
        {
            output.Add(new GeoSheetBlock(GeoBlockKind.Situacao, 1, new Rect2d(area.MinX, y, area.MaxX, y + situation), 1, true, true));
            return;
        }
        notes.Add(StringTable.GetString7228());
    }

    /// <summary>Faixa livre: em coluna quando alta, lado a lado da direita para a esquerda quando larga.</summary>
    static void BlockBands(Rect2d band, List<GeoBlockKind> kinds, Dictionary<GeoBlockKind, (double Width, double Height)> size,
        List<GeoSheetBlock> output)
    {
        const double Gap = 3;
        // A band counts as tall when its height is more than 1.2 times its width. Tall bands stack
        // their blocks from the bottom up.
        if (band.Height > band.Width * 1.2)
        {
            double y = band.MinY;
            if (kinds.Contains(GeoBlockKind.Norte))
            {
                // 1.63 is the north block's width-to-height ratio. The height comes from the band
                // width and is capped at 40.
                double height = Math.Min(band.Width / 1.63, 40);
                output.Add(new GeoSheetBlock(GeoBlockKind.Norte, 1, new Rect2d(band.MinX, y, band.MaxX, y + height), 1, false, true));
                y += height + Gap;
            }
            if (kinds.Contains(GeoBlockKind.Convencoes))
            {
                var (width, height) = size[GeoBlockKind.Convencoes];
                double factor = Math.Min(1, band.Width / Math.Max(1e-6, width));
                output.Add(new GeoSheetBlock(GeoBlockKind.Convencoes, 1, new Rect2d(band.MinX, y, band.MinX + width * factor, y + height * factor), factor, false, false));
                y += height * factor + Gap;
            }
            if (kinds.Contains(GeoBlockKind.Situacao))
            {
                // The situation height inverts BandWidthOf below: width times 0.512 plus 15 for
                // the title.
                double height = Math.Min(band.MaxY - y, band.Width * 0.512 + 15);
                if (height >= 25)
                    output.Add(new GeoSheetBlock(GeoBlockKind.Situacao, 1, new Rect2d(band.MinX, y, band.MaxX, y + height), 1, false, true));
            }
            return;
        }
        // In a wide band the blocks are laid out from the right edge: legend rightmost, then
        // north, then situation.
        var chain = new[] { GeoBlockKind.Convencoes, GeoBlockKind.Norte, GeoBlockKind.Situacao }
            .Where(kinds.Contains).ToList();
        List<double> widths = chain.Select(BandWidthOf).ToList();
        double total = widths.Sum() + (chain.Count - 1) * Gap;
        // When the blocks are wider than the band, they all shrink by the same factor, never
        // growing. Example: band 200, total 250 gives 0.8.
        double reduction = Math.Min(1, band.Width / Math.Max(1e-6, total));
        double right = band.MaxX;
        for (int i = 0; i < chain.Count; i++)
        {
            double width = widths[i] * reduction;
            output.Add(new GeoSheetBlock(chain[i], 1, new Rect2d(right - width, band.MinY, right, band.MaxY), 1, false, true));
            right -= width + Gap;
        }

        // Widths come from the band height. For the legend, the natural width scaled to fit the
        // height is used, but at least 2.2 times the height.
        double BandWidthOf(GeoBlockKind kind) => kind switch
        {
            GeoBlockKind.Norte => band.Height * 1.63,
            GeoBlockKind.Situacao => Math.Max(20, (band.Height - 15) / 0.512),
            _ => Math.Max(band.Height * 2.2, size[kind].Width * Math.Min(1, band.Height / Math.Max(1e-6, size[kind].Height)))
        };
    }

    internal static SheetDrawing BuildSheetDrawing(JalteTia.Core.Model.Document d, GeoBlockOptions o,
        IReadOnlyList<GeoGleba> glebas, int sheet, double paperPerUnit)
    {
        GeoGridFrame frame = Frame(d);
        GeoVertex reference = ReferenceVertex(glebas, o);
        GeoNorthData north = frame is not null && reference is not null
            ? BuildNorthData(frame, reference.Name, reference.Position)
            : null;
        // With no glebas at all, the north data falls back to the centre of the sheet area so the
        // block can still be drawn.
        if (north is null && frame is not null && glebas.Count == 0 && GeoSheet.Current(d)?.Area is { } a)
            north = BuildNorthData(frame, StringTable.GetString7229(), new Vector3d((a.MinX + a.MaxX) / 2, (a.MinY + a.MaxY) / 2, 0));
        var (municipio, estado) = SplitMunicipality(SigefSheet.PropertyOf(GeoPerimeter.Read(d, null)).Municipios);
        TerrainSurface terrain = TerrainSheet.Main(d);
        return new SheetDrawing(o, sheet, paperPerUnit, PaperUnits.MetersPerUnit(d), frame, north, Legend(d, glebas, o),
            [.. glebas.Where(p => !p.Internal && p.Included)
                .Select<GeoGleba, IReadOnlyList<Vector3d>>(p => [.. p.State.Vertices.Select(v => v.Position)])],
            () => BoundarySegments(d, glebas), municipio, estado, ResolveImage(d, o.SituationImage))
        {
            StampProjection = GeoSheet.StampModelOf(d)?.Rows.Any(p => p.Cells.Any(c => c.Field == StringTable.GetString4694())) == true,
            Notes = terrain is null || !terrain.Insert.Layer.IsOn || terrain.Insert.Layer.IsFrozen
                ? Array.Empty<string>()
                : TerrainSheet.Data(d)?.Notes ?? Array.Empty<string>()
        };
    }

    public static string ProjectionLine(GeoNorthData n) =>
        string.Concat(new[]
        {
            StringTable.GetString7066(), DatumLabel(n),
            StringTable.GetString7063(), CentralMeridianLabel(n),
            StringTable.GetString3085(), n.Vertex,
            StringTable.GetString167(), Latitude(n.Lat),
            StringTable.GetString170(), Longitude(n.Lon),
            StringTable.GetString7065(), Convergence(n.Convergence),
            StringTable.GetString7064(), ScaleFactor(n.K)
        });

    internal static string DatumLabel(GeoNorthData n) =>
        n.Datum.Replace(StringTable.GetString170(), string.Empty, StringComparison.Ordinal).ToUpperInvariant() == StringTable.GetString7034()
            ? StringTable.GetString4474() : n.Datum.ToUpperInvariant();

    internal static string CentralMeridianLabel(GeoNorthData n) =>
        string.Concat(Math.Abs(n.CentralMeridian).ToString(StringTable.GetString17(), PtBr), StringTable.GetString7038(),
            n.CentralMeridian < 0 ? StringTable.GetString7040() : StringTable.GetString7039());

    internal static (string Municipio, string Estado) SplitMunicipality(string municipios)
    {
        // Only the first municipality is used. The state is split off only when the text after the
        // last hyphen is exactly two characters, as in "Cidade-SP".
        string first = municipios.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault() ?? string.Empty;
        int hyphen = first.LastIndexOf('-');
        return hyphen > 0 && first.Length - hyphen - 1 == 2
            ? (first[..hyphen].Trim(), first[(hyphen + 1)..].Trim().ToUpperInvariant())
            : (first, string.Empty);
    }

    static List<(Vector3d, Vector3d)> BoundarySegments(JalteTia.Core.Model.Document d, IReadOnlyList<GeoGleba> glebas)
    {
        HashSet<Entity> excluded = glebas.Select(p => (Entity)p.Polyline).ToHashSet();
        var segments = new List<(Vector3d, Vector3d)>();
        foreach (Entity entity in d.ModelSpace.Entities)
        {
            // After 20000 segments the scan keeps looping but adds nothing more. Gleba polylines
            // and hidden layers never count.
            if (segments.Count > 20000 || excluded.Contains(entity) || !entity.Layer.IsOn || entity.Layer.IsFrozen) continue;
            if (entity is Line line)
                segments.Add((line.Start, line.End));
            else if (entity is Polyline polyline && polyline.Vertices.Count > 1)
                for (int i = 0; i < polyline.Vertices.Count - (polyline.IsClosed ? 0 : 1); i++)
                    segments.Add((polyline.Vertices[i].Location, polyline.Vertices[(i + 1) % polyline.Vertices.Count].Location));
        }
        return segments;
    }

    public static string ResolveImage(JalteTia.Core.Model.Document d, string image) =>
        image.Trim().Length != 0 ? DocumentFiles.Resolve(d, image) : string.Empty;

    public static string AdoptImage(JalteTia.Core.Model.Document d, string path)
    {
        string full = Path.GetFullPath(path);
        string folder = d.FilePath != null ? Path.GetDirectoryName(d.FilePath) : null;
        if (string.IsNullOrEmpty(folder)) return full;
        // The image is copied next to the drawing under the drawing's own name, and the stored
        // value is that relative name. Unsaved drawings keep the absolute path.
        string name = Path.GetFileNameWithoutExtension(d.FilePath) + StringTable.GetString7230() + Path.GetExtension(full).ToLowerInvariant();
        string target = Path.Combine(folder, name);
        // Copying onto itself is skipped. A world file is copied too, when one exists.
        if (!string.Equals(Path.GetFullPath(target), full, StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(full, target, true);
            string world = WorldFile(full);
            if (world != null) File.Copy(world, Path.ChangeExtension(target, Path.GetExtension(world)), true);
        }
        return name;
    }

    public static string WorldFile(string image)
    {
        string extension = Path.GetExtension(image).ToLowerInvariant();
        var candidates = new List<string> { StringTable.GetString7231() };
        // A world-file extension is built from the first and last letters of the image extension,
        // and is tried before the generic one.
        if (extension.Length >= 3)
            candidates.Insert(0, StringTable.GetString165() + extension[1] + extension[^1] + StringTable.GetString7232());
        return candidates.Select(p => Path.ChangeExtension(image, p)).FirstOrDefault(File.Exists);
    }

    internal static TextAnnotation CreateTextSetup(EditorSession s, JalteTia.Core.Model.Document d, Transaction tr) =>
        new TextAnnotation(s.TextMeasurer, GeoAnalyticTable.GetTableStyle(d, tr), d.Layers[StringTable.GetString17()] ?? d.DefaultLayer);

    internal static TextAnnotation ApplyTextStyle(JalteTia.Core.Model.Document d, TextAnnotation text) => text with
    {
        Style = d.TextStyles[GeoTextStyles.NameOf(GeoTextKind.Malha)] ?? GeoTextStyles.Detached(d, GeoTextKind.Malha, null),
        TextScale = GeoTextStyles.Ratio(d, GeoTextKind.Malha),
        TextColor = GeoTextStyles.ColorOf(GeoTextStyles.Spec(d, GeoTextKind.Malha))
    };

    internal static void WriteSheetBlocks(EditorSession s, Transaction tr, GeoSheetPlan plan, IReadOnlyList<Layout> layouts,
        IReadOnlyDictionary<(int, string), Vector3d> manual, List<JsonObject> records, IReadOnlyList<GeoGleba> glebas)
    {
        if (plan.Blocks.Count == 0) return;
        JalteTia.Core.Model.Document d = s.Document;
        TextAnnotation text = CreateTextSetup(s, d, tr);
        SheetDrawing drawing = BuildSheetDrawing(d, plan.BlockOptions, glebas, plan.Scale, plan.PaperPerUnit);
        var view = new ViewportSettings(plan.Viewport, plan.ModelCenter, plan.PaperPerUnit, null);
        // Same ordering as in Refresh: the other blocks are placed first, and the grid is drawn
        // around them.
        foreach (GeoSheetBlock block in plan.Blocks.OrderBy(p => p.Kind == GeoBlockKind.Malha ? 1 : 0))
        {
            Layout layout = layouts[block.Sheet - 1];
            string key = string.Concat(StringTable.GetString1666(), Key(block.Kind));
            var origin = new Vector3d(block.Box.MinX, block.Box.MinY, 0);
            // The planned origin is written to the sheet record before any manual position is
            // applied, so the record always holds the layout result.
            records[block.Sheet - 1][key] = new JsonArray(origin.X, origin.Y);
            // A position the user placed by hand is kept only for kinds other than Malha, and only
            // while it lies inside the sheet frame. Otherwise the planned origin is used.
            Vector3d at = block.Kind != GeoBlockKind.Malha && manual.TryGetValue((block.Sheet, key), out Vector3d placed) && IsInside(plan.Frame, placed)
                ? placed : origin;
            PaperViewport viewport = layout.Block.Entities.OfType<PaperViewport>()
                .FirstOrDefault(p => p.GetAppData(StringTable.GetString6946()) != null);
            PlaceBlock(s, tr, text, layout, drawing, view with { Frozen = viewport?.FrozenLayers }, block, at);
        }
    }

    static bool IsInside(Rect2d box, Vector3d point) =>
        point.X >= box.MinX && point.X <= box.MaxX && point.Y >= box.MinY && point.Y <= box.MaxY;

    static void PlaceBlock(EditorSession s, Transaction tr, TextAnnotation text, Layout layout, SheetDrawing drawing,
        ViewportSettings view, GeoSheetBlock block, Vector3d at)
    {
        JalteTia.Core.Model.Document d = s.Document;
        SheetSnapshot snapshot = RenderBlock(s, text, layout, drawing, view, block);
        BlockDefinition definition = DefineBlock(d, tr, snapshot, block.Kind);
        // The grid is inserted at the layout origin with scale 1, since its geometry is already in
        // sheet coordinates.
        Vector3d origin = block.Kind == GeoBlockKind.Malha ? Vector3d.Zero : at;
        double factor = block.Kind == GeoBlockKind.Malha ? 1 : block.Factor;
        Layer layer = EnsureBlockLayer(d, tr);
        var insert = new Insert(layer, definition, origin) { Scale = new Vector3d(factor, factor, factor) };
        // Tagged so Follow and CollectViewportEntities can tell generated entities apart.
        insert.SetAppData(StringTable.GetString6946(), StringTable.GetString445());
        insert.SetAppData(StringTable.GetString7233(), new JsonObject
        {
            [StringTable.GetString1223()] = Key(block.Kind),
            [StringTable.GetString1250()] = snapshot.Signature,
            [StringTable.GetString1638()] = snapshot.Width,
            [StringTable.GetString1456()] = snapshot.Height,
            [StringTable.GetString6442()] = factor,
            [StringTable.GetString1707()] = block.Section,
            [StringTable.GetString7234()] = block.Fixed
        }.ToJsonString());
        ImageContent image = snapshot.Image;
        if (image is not null)
        {
            var raster = new RasterImage(layer, image.Path, Place(image.Origin),
                new Vector3d(image.Scale * factor, 0, 0), new Vector3d(0, image.Scale * factor, 0), image.PixelWidth, image.PixelHeight);
            raster.SetAppData(StringTable.GetString6946(), StringTable.GetString445());
            raster.SetAppData(StringTable.GetString7233(), new JsonObject
            {
                [StringTable.GetString1223()] = Key(block.Kind),
                [StringTable.GetString1047()] = StringTable.GetString1711()
            }.ToJsonString());
            // The raster is added before the insert. The note is added last.
            tr.Add(raster, layout.Block);
        }
        tr.Add(insert, layout.Block);
        NoteContent note = snapshot.Note;
        if (note is not null)
        {
            var label = new JalteTia.Core.Entities.Text(GeoStamp.EnsureWarningLayer(d, tr), note.Text, Place(note.At), note.Height * factor)
            {
                Style = text.Style,
                Color = CadColor.FromIndex(1)
            };
            label.SetAppData(StringTable.GetString6946(), StringTable.GetString445());
            label.SetAppData(StringTable.GetString7233(), new JsonObject
            {
                [StringTable.GetString1223()] = Key(block.Kind),
                [StringTable.GetString1047()] = StringTable.GetString200()
            }.ToJsonString());
            tr.Add(label, layout.Block);
        }

        // Raster and note positions are snapshot-local coordinates scaled by the same factor as
        // the insert. This keeps them lined up with the block.
        Vector3d Place(Vector3d point) => origin + point * factor;
    }

    static Layer EnsureBlockLayer(JalteTia.Core.Model.Document d, Transaction tr)
    {
        Layer layer = d.Layers[StringTable.GetString2722()];
        if (layer is not null) return layer;
        var created = new Layer(StringTable.GetString2722()) { Color = CadColor.FromIndex(7) };
        Subdivision2.ToolCatalog3.AddNamedItem(tr, d.Layers, created);
        return created;
    }

    static SheetSnapshot RenderBlock(EditorSession s, TextAnnotation text, Layout layout, SheetDrawing drawing,
        ViewportSettings view, GeoSheetBlock block)
    {
        (double, double) size = (block.Box.Width / block.Factor, block.Box.Height / block.Factor);
        (double, double)? fixedSize = block.Fixed ? size : null;
        return block.Kind switch
        {
            GeoBlockKind.Malha => GeoSheetRenderer.BuildGridBlock(ApplyTextStyle(s.Document, text), drawing, view,
                CollectViewportEntities(s.Document, layout, view)),
            GeoBlockKind.Norte => GeoSheetRenderer.BuildNorthBlock(text, drawing, fixedSize),
            GeoBlockKind.Convencoes => GeoSheetRenderer.BuildLegendSheet(text,
                drawing with { LegendDashScale = 0.3 / block.Factor / GeoPerimeter.GlobalLineTypeScale(s.Document) }, fixedSize),
            _ => GeoSheetRenderer.BuildSituationSheet(text, drawing, size, block.Section)
        };
    }

    internal static List<Rect2d> CollectViewportEntities(JalteTia.Core.Model.Document d, Layout layout, ViewportSettings view)
    {
        var result = new List<Rect2d>();
        var context = new GeometryContext(d, (ITextMeasurer)null);
        foreach (Entity entity in layout.Block.Entities)
        {
            if (entity is PaperViewport) continue;
            // Polylines whose tag contains this marker are left out as obstacles.
            if (entity is Polyline && entity.GetAppData(StringTable.GetString6946()) is string tag
                && tag.Contains(StringTable.GetString7235(), StringComparison.Ordinal)) continue;
            GeoPlacedData placed = Read(entity);
            // The grid's own insert is left out, so it does not block itself on a redraw.
            if (placed is not null && placed.Kind == GeoBlockKind.Malha) continue;
            if (entity is Insert or JalteTia.Core.Entities.Text or MText or RasterImage)
            {
                BoundingBox3d box = d.ComputeExtents([entity], context);
                if (!box.IsEmpty) result.Add(new Rect2d(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
            }
        }

        Rect2d viewport = view.Viewport;
        double scale = view.PaperPerUnit;
        double centerX = (viewport.MinX + viewport.MaxX) / 2;
        double centerY = (viewport.MinY + viewport.MaxY) / 2;
        // A margin of 20 paper units, turned into model units. Model entities whose anchor lies
        // just outside the view are still tested.
        double margin = 20 / scale;
        double minX = view.ModelCenter.X - viewport.Width / 2 / scale - margin;
        double minY = view.ModelCenter.Y - viewport.Height / 2 / scale - margin;
        double maxX = view.ModelCenter.X + viewport.Width / 2 / scale + margin;
        double maxY = view.ModelCenter.Y + viewport.Height / 2 / scale + margin;
        HashSet<Layer> frozen = view.Frozen != null ? view.Frozen.ToHashSet() : new HashSet<Layer>();
        foreach (Entity entity in d.ModelSpace.Entities)
        {
            // Only inserts, text and mtext are tested, and only by their insertion point. Other
            // model geometry never reserves space against the grid.
            Vector3d? anchor = entity switch
            {
                Insert insert => insert.InsertPoint,
                JalteTia.Core.Entities.Text text => text.InsertPoint,
                MText mtext => mtext.InsertPoint,
                _ => null
            };
            if (anchor is not Vector3d point) continue;
            if (point.X < minX || point.X > maxX || point.Y < minY || point.Y > maxY
                || !entity.Layer.IsOn || entity.Layer.IsFrozen || frozen.Contains(entity.Layer)) continue;
            BoundingBox3d box = d.ComputeExtents([entity], context);
            if (box.IsEmpty) continue;
            // Model extents are mapped to paper: offset from the model centre times the scale,
            // plus the viewport centre. Example: with scale 0.5, a point 10 right of the model
            // centre lands 5 right of the viewport centre.
            var rect = new Rect2d(
                centerX + (box.Min.X - view.ModelCenter.X) * scale, centerY + (box.Min.Y - view.ModelCenter.Y) * scale,
                centerX + (box.Max.X - view.ModelCenter.X) * scale, centerY + (box.Max.Y - view.ModelCenter.Y) * scale);
            // Kept only when the rectangle overlaps the viewport. Touching edges do not count.
            if (rect.MaxX > viewport.MinX && rect.MinX < viewport.MaxX && rect.MaxY > viewport.MinY && rect.MinY < viewport.MaxY)
                result.Add(rect);
        }
        return result;
    }

    static BlockDefinition DefineBlock(JalteTia.Core.Model.Document d, Transaction tr, SheetSnapshot snapshot, GeoBlockKind kind)
    {
        // The block name embeds the snapshot signature, so identical renders share one definition.
        // A changed render gets a new name instead of overwriting a definition other inserts may
        // still use.
        string name = StringTable.GetString7236() + snapshot.Signature;
        BlockDefinition existing = d.Blocks[name];
        // Reuse on name match is only sound if the signature covers everything drawn into the
        // block.
        if (existing is not null) return existing;
        var definition = new BlockDefinition(name) { Description = Label(kind) + StringTable.GetString7237(), Units = 4 };
        foreach (Entity entity in snapshot.Entities)
        {
            // Every entity gets a fresh handle from the document before it joins the definition,
            // so rendered entities never carry handles of their own into the drawing.
            entity.Handle = d.AllocateHandle();
            definition.Entities.Add(entity);
        }
        Subdivision2.ToolCatalog3.AddNamedItem(tr, d.Blocks, definition);
        return definition;
    }

    internal static void RemoveOrphanBlocks(JalteTia.Core.Model.Document d, Transaction tr)
    {
        // A definition counts as used if any insert in model space or in any layout block points
        // at it. Inserts nested inside other block definitions are not scanned.
        HashSet<BlockDefinition> used = new[] { d.ModelSpace }
            .Concat(d.Layouts.Select(p => p.Block))
            .SelectMany(p => p.Entities)
            .OfType<Insert>()
            .Select(p => p.Block)
            .ToHashSet();
        // Only definitions with this generated prefix are candidates. User blocks are never
        // removed here, even when unused.
        foreach (BlockDefinition block in d.Blocks
                     .Where(p => p.Name.StartsWith(StringTable.GetString7236(), StringComparison.Ordinal) && !used.Contains(p))
                     .ToList())
        {
            d.Blocks.Remove(block);
            // The removal is already done. The record lets undo add the block back and redo remove
            // it again.
            tr.Record(() => d.Blocks.Add(block), () => d.Blocks.Remove(block), false);
        }
    }

    public static GeoPlacedData Read(Entity e)
    {
        string json = e.GetAppData(StringTable.GetString7233());
        if (json == null) return null;
        try
        {
            JsonObject record = JsonNode.Parse(json) as JsonObject;
            // A record without a recognised kind counts as unreadable. A malformed JSON string
            // also yields null through the catch, so callers treat both cases the same.
            if (record is null || ParseKind((string)(record[StringTable.GetString1223()] as JsonValue)) is not GeoBlockKind kind) return null;
            string signature = (string)(record[StringTable.GetString1250()] as JsonValue) ?? string.Empty;
            double width = ReadDouble(StringTable.GetString1638());
            double height = ReadDouble(StringTable.GetString1456());
            double factor = ReadDouble(StringTable.GetString6442());
            // A missing or non-positive factor falls back to 1. This keeps the divisions by Factor
            // in RenderBlock away from zero.
            return new GeoPlacedData(kind, signature, width, height, factor > 0 ? factor : 1,
                ReadBool(StringTable.GetString1707()), ReadBool(StringTable.GetString7234()),
                (string)(record[StringTable.GetString1047()] as JsonValue));

            double ReadDouble(string name) =>
                record[name] is JsonValue value && value.TryGetValue(out double number) ? number : 0;

            bool ReadBool(string name) =>
                record[name] is JsonValue value && value.TryGetValue(out bool flag) && flag;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static List<GeoPlacedBlock> Placed(JalteTia.Core.Model.Document d)
    {
        var result = new List<GeoPlacedBlock>();
        foreach (GeoSheetPage page in GeoSheet.Pages(d))
            foreach (Insert insert in page.Layout.Block.Entities.OfType<Insert>())
            {
                GeoPlacedData data = Read(insert);
                // Records with a Part value are the raster or note parts of a block. Only the main
                // inserts are listed here.
                if (data is not null && data.Part == null) result.Add(new GeoPlacedBlock(insert, page, data));
            }
        return result;
    }

    public static int Refresh(EditorSession s, Transaction tr, bool force = false)
    {
        JalteTia.Core.Model.Document d = s.Document;
        List<GeoPlacedBlock> placed = Placed(d);
        // Nothing is refreshed without placed blocks or glebas. Pages(d)[0] below relies on at
        // least one page existing once blocks have been placed.
        if (placed.Count == 0 || GeoGlebas.All(d).Count == 0) return 0;
        GeoBlockOptions options = Options(d);
        List<GeoGleba> glebas = GeoSheet.SelectGlebas(GeoGlebas.All(d), GeoSheet.Current(d)?.Glebas, GeoSheet.AreaOnly(d));
        // Assumes at least one sheet page exists.
        GeoSheetPage first = GeoSheet.Pages(d)[0];
        int scale = first.Record[StringTable.GetString6956()] is JsonObject sheet
            ? ((int?)sheet[StringTable.GetString1194()]).GetValueOrDefault() : 0;
        PaperViewport viewport = first.Layout.Block.Entities.OfType<PaperViewport>()
            .FirstOrDefault(p => p.GetAppData(StringTable.GetString6946()) != null);
        // Without the tagged sheet viewport or a positive stored scale there is nothing to refresh
        // against, so 0 is returned.
        if (viewport is null || scale <= 0) return 0;
        // The paper rectangle is rebuilt from the viewport's centre and size.
        var view = new ViewportSettings(
            new Rect2d(viewport.Center.X - viewport.Width / 2, viewport.Center.Y - viewport.Height / 2,
                viewport.Center.X + viewport.Width / 2, viewport.Center.Y + viewport.Height / 2),
            viewport.ModelCenter, viewport.Scale, viewport.FrozenLayers);
        TextAnnotation text = CreateTextSetup(s, d, tr);
        SheetDrawing drawing = BuildSheetDrawing(d, options, glebas, scale, viewport.Scale);
        int count = 0;
        // Ordering puts Malha last. The grid render reads the sheet's other inserts as obstacles
        // through CollectViewportEntities, so they must already be in place.
        foreach (GeoPlacedBlock current in placed.OrderBy(p => p.Data.Kind == GeoBlockKind.Malha ? 1 : 0))
        {
            BlockDefinition owner = current.Page.Layout.Block;
            Vector3d at = current.Insert.InsertPoint;
            double factor = current.Data.Factor;
            // The grid block always fills the viewport. The other kinds rebuild their box from the
            // insert point and the stored unscaled size times the factor.
            Rect2d box = current.Data.Kind == GeoBlockKind.Malha
                ? view.Viewport
                : new Rect2d(at.X, at.Y, at.X + current.Data.Width * factor, at.Y + current.Data.Height * factor);
            var block = new GeoSheetBlock(current.Data.Kind, current.Page.Number, box, factor, current.Data.Section, current.Data.Fixed);
            SheetSnapshot snapshot = RenderBlock(s, text, current.Page.Layout, drawing, view, block);
            List<Entity> parts = owner.Entities
                .Where(p => Read(p) is { Part: not null } data && data.Kind == current.Data.Kind)
                .ToList();
            RasterImage raster = parts.OfType<RasterImage>().FirstOrDefault();
            ImageContent image = snapshot.Image;
            bool imageCurrent = image is not null
                ? raster is not null && raster.FilePath == image.Path && raster.InsertPoint.IsAlmostEqualTo(at + image.Origin * factor, 1e-6)
                : raster is null;
            // Skip redrawing only when all of these still match: the render signature, the raster
            // file and position, and whether a warning note exists. Any difference, or force,
            // erases and places the block again.
            if (!force && snapshot.Signature == current.Data.Signature && imageCurrent
                && parts.OfType<JalteTia.Core.Entities.Text>().Any() == (snapshot.Note is not null)) continue;
            // Blocks that are not fixed may change height. The insertion point is moved by the
            // height difference times the factor so the top edge stays put. Example: stored height
            // 60, new 50, factor 1 moves the origin up 10.
            if (!block.Fixed && current.Data.Kind is GeoBlockKind.Norte or GeoBlockKind.Convencoes)
                at = new Vector3d(at.X, at.Y + (current.Data.Height - snapshot.Height) * factor, 0);
            // The insert and its raster or note parts are erased together so no part of the old
            // render is left behind.
            tr.Erase([current.Insert, .. parts], owner);
            PlaceBlock(s, tr, text, current.Page.Layout, drawing, view, block, at);
            count++;
        }
        // Orphaned definitions are swept only after a redraw, since only a redraw leaves old
        // signature blocks unused.
        if (count > 0) RemoveOrphanBlocks(d, tr);
        return count;
    }

    public static void Follow(Transaction tr, EditorSession s)
    {
        JalteTia.Core.Model.Document d = s.Document;
        if (d.Layouts.All(p => !GeoSheet.IsSheet(p))) return;
        List<Entity> touched = tr.TouchedEntities.Concat(tr.AddedEntities).ToList();
        // The refresh is skipped when every touched entity is tagged by this code, unless a
        // situation insert was moved or a sheet viewport was changed. Edits made by this code
        // itself therefore do not set off another refresh.
        if (touched.Count > 0
            && touched.All(p => p.GetAppData(StringTable.GetString6946()) != null)
            && !touched.Any(p => Read(p) is { Kind: GeoBlockKind.Situacao, Part: null }
                && tr.Before(p) is Insert before
                && !before.InsertPoint.IsAlmostEqualTo(((Insert)p).InsertPoint, 1e-9))
            && !touched.Any(p => p is PaperViewport viewport && tr.Before(p) is PaperViewport previous && ViewportChanged(previous, viewport)))
            return;
        Refresh(s, tr, false);
    }

    static bool ViewportChanged(PaperViewport before, PaperViewport after)
    {
        // A viewport counts as changed only while its scale stays the same; a scale change alone
        // returns false here. The scale tolerance is relative (1e-9 of the scale); the position
        // tolerances are absolute.
        if (Math.Abs(before.Scale - after.Scale) <= after.Scale * 1e-9)
            return !before.Center.IsAlmostEqualTo(after.Center, 1e-6)
                || Math.Abs(before.Width - after.Width) > 1e-6
                || Math.Abs(before.Height - after.Height) > 1e-6
                || !before.ModelCenter.IsAlmostEqualTo(after.ModelCenter, 1e-9);
        return false;
    }

    public static List<string> Problems(JalteTia.Core.Model.Document d)
    {
        var result = new List<string>();
        List<GeoPlacedBlock> placed = Placed(d);
        if (placed.Count == 0) return result;
        GeoBlockOptions options = Options(d);
        if (placed.Any(p => p.Data.Kind is GeoBlockKind.Malha or GeoBlockKind.Norte) && Frame(d) is null)
            result.Add(StringTable.GetString7238());
        if (placed.Any(p => p.Data.Kind == GeoBlockKind.Situacao) && UsesImage(options)
            && !File.Exists(ResolveImage(d, options.SituationImage)))
            result.Add(options.SituationSource == StringTable.GetString2377() ? StringTable.GetString7240() : StringTable.GetString7239());
        // Reported when a reference vertex is named but no gleba contains it.
        if (options.ReferenceVertex.Trim().Length > 0
            && GeoGlebas.All(d).All(p => !p.State.Find(options.ReferenceVertex).HasValue))
            result.Add(StringTable.GetString7241() + options.ReferenceVertex + StringTable.GetString7242());
        return result;
    }

    public static GeoSheetResult Apply(EditorSession s, GeoBlockOptions options, string undoName, GeoBlockKind? kind = null,
        int sheet = 0, Vector3d? at = null)
    {
        JalteTia.Core.Model.Document d = s.Document;
        GeoSheetOptions current = GeoSheet.Current(d) ?? throw new InvalidOperationException(StringTable.GetString6965());
        GeoSheetPlan plan = GeoSheet.Replan(s, current with
        {
            Blocks = options,
            Scale = GeoSheet.Chosen(d)?.Item3 ?? current.Scale
        });
        using Transaction tr = s.StartTransaction(undoName);
        // The sheet is rebuilt before the optional move, so the move applies to the freshly placed
        // block.
        GeoSheetResult result = GeoSheet.Build(s, tr, plan);
        if (kind is GeoBlockKind chosenKind && at is Vector3d target)
        {
            GeoPlacedBlock placed = Placed(d).FirstOrDefault(p => p.Data.Kind == chosenKind);
            if (placed is not null && chosenKind != GeoBlockKind.Malha)
            {
                GeoSheetPage page = sheet > 0 ? GeoSheet.Pages(d).FirstOrDefault(p => p.Number == sheet) : placed.Page;
                // A block can only be moved within its own page. Moving it to another sheet
                // throws.
                if (page is not null && !ReferenceEquals(page.Layout, placed.Page.Layout))
                    throw new InvalidOperationException(string.Concat(StringTable.GetString1197(), Label(chosenKind),
                        StringTable.GetString7243(), placed.Page.Number.ToString(StringTable.GetString4148()), StringTable.GetString7244()));
                tr.Modify(placed.Insert, placed.Page.Layout.Block);
                // Raster and note parts are shifted by the same offset as the insert, so they stay
                // lined up with it.
                Vector3d offset = target - placed.Insert.InsertPoint;
                placed.Insert.InsertPoint = target;
                foreach (Entity part in placed.Page.Layout.Block.Entities
                             .Where(p => Read(p) is { Part: not null } data && data.Kind == chosenKind)
                             .ToList())
                {
                    tr.Modify(part, placed.Page.Layout.Block);
                    if (part is RasterImage raster) raster.InsertPoint += offset;
                    else if (part is JalteTia.Core.Entities.Text label) label.InsertPoint += offset;
                }
            }
        }
        tr.Commit();
        return result;
    }

    public static JalteTia.Core.Model.Document Sample(GeoBlockKind kind, string model, GeoBlockOptions options = null)
    {
        var d = new JalteTia.Core.Model.Document();
        // The sample is drawn into a new, separate document, with no text engine.
        using var runner = new ScriptRunner(d, (SkiaTextEngine)null);
        EditorSession s = runner.Session;
        using Transaction tr = s.StartTransaction(StringTable.GetString7245());
        GeoBlockOptions chosen = (options ?? new GeoBlockOptions()).WithModel(kind, model);
        TextAnnotation text = CreateTextSetup(s, d, tr);
        SheetDrawing drawing = GeoSheetRenderer.CreateSampleSheet(chosen);
        SheetSnapshot snapshot = kind switch
        {
            GeoBlockKind.Malha => GeoSheetRenderer.BuildGridBlock(text, drawing, GeoSheetRenderer.SampleView, Array.Empty<Rect2d>()),
            GeoBlockKind.Norte => GeoSheetRenderer.BuildNorthBlock(text, drawing, null),
            GeoBlockKind.Convencoes => GeoSheetRenderer.BuildLegendSheet(text, drawing, null),
            _ => GeoSheetRenderer.BuildSituationSheet(text, drawing, (95, 80), false)
        };
        foreach (Entity entity in snapshot.Entities)
        {
            entity.Handle = d.AllocateHandle();
            tr.Add(entity, d.ModelSpace);
        }
        tr.Commit();
        return d;
    }

    /// <summary>
    /// 64-bit FNV-1a over the UTF-16 code units of the text. The offset basis and prime are the
    /// standard 64-bit values. The multiply is meant to wrap modulo 2^64, so this must stay outside
    /// a checked context or it would throw on the first overflow.
    /// </summary>
    internal static string Fnv1aHash(string text)
    {
        // Offset basis. Each character is XOR-ed in before the multiply, not after; swapping the
        // two steps gives FNV-1, whose hashes differ.
        ulong hash = 14695981039346656037;
        foreach (char c in text)
            hash = (hash ^ c) * 1099511628211;
        return hash.ToString(StringTable.GetString6416(), CultureInfo.InvariantCulture);
    }

    internal static bool IsVisibleOnLayer(Entity p) => p.Layer.IsOn && !p.Layer.IsFrozen;
}
