/*
 * Holds the settings of the Geo sheet blocks as an immutable record and converts them to and from
 * JSON. Callers change it only through copies: WithModel and WithEnabled replace one field, and
 * WithSituationDefaults lays the Situation, property and background settings parsed from a JSON
 * string over the current instance. ToJson writes the stored properties under keys taken from
 * StringTable. FromJson reads them back field by field, using the parameterless defaults whenever
 * a value is missing, of the wrong type, empty or out of range, so a partial or damaged object
 * still gives a complete set of options.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Localization;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Opções dos blocos Geo da folha (Malha, Norte, Convenções e Situação): blocos ativos, modelo de cada
/// bloco e configuração da Situação, das propriedades e do fundo; guardam-se e lêem-se em JSON.
/// </summary>
public sealed record GeoBlockOptions
{
    /// <summary>
    /// WithEnabled and FromJson build this in GeoSheetBlocks.Kinds order. Has only tests
    /// membership, so the order matters only to ToJson and to callers that iterate the list.
    /// </summary>
    public IReadOnlyList<GeoBlockKind> Enabled { get; init; } = GeoSheetBlocks.Kinds;

    /// <summary>
    /// FromJson falls back to these model defaults when a stored model id is an empty string.
    /// </summary>
    public string GridModel { get; init; } = StringTable.BqJ();

    public string NorthModel { get; init; } = StringTable.BpN();

    public string LegendModel { get; init; } = StringTable.Bqj();

    public string SituationModel { get; init; } = StringTable.BqK();

    /// <summary>
    /// FromJson applies no range check here and keeps any integer that ReadOptionalInt returns.
    /// </summary>
    public int GridInterval { get; init; }

    public bool GridGeographic { get; init; }

    public string ReferenceVertex { get; init; } = string.Empty;

    public IReadOnlyList<GeoLegendItem> Legend { get; init; } = [];

    public string SituationSource { get; init; } = StringTable.wT();

    public string SituationImage { get; init; } = string.Empty;

    /// <summary>
    /// FromJson replaces a zero, negative or non-numeric zoom with 1.
    /// </summary>
    public double SituationZoom { get; init; } = 1;

    public bool SituationTown { get; init; } = true;

    public string SituationMapType { get; init; } = StringTable.Bqk();

    /// <summary>
    /// Derived and never written by ToJson. It is true only when SituationMapType equals
    /// StringTable.BQk(), which is also the value FromJson picks when the BQu flag is true.
    /// </summary>
    public bool SituationHybrid => SituationMapType == StringTable.BQk();

    /// <summary>
    /// FromJson keeps values from 1 to 255 and reads anything else, 0 included, as this default of
    /// 1.
    /// </summary>
    public int SituationColor { get; init; } = 1;

    /// <summary>
    /// FromJson accepts 0 to 211 here, so a stored 250 reads back as 70.
    /// </summary>
    public int SituationWeight { get; init; } = 70;

    public bool SituationMarker { get; init; }

    public bool SituationLabels { get; init; } = true;

    public bool SituationFill { get; init; }

    public int SituationFillColor { get; init; } = 1;

    /// <summary>
    /// This transparency and the ones below accept only 0 to 90 on reading; a stored 95 reverts to
    /// the default.
    /// </summary>
    public int SituationFillTransparency { get; init; } = 70;

    public bool PropertyFill { get; init; } = true;

    public int PropertyFillColor { get; init; } = 254;

    public int PropertyFillTransparency { get; init; } = 90;

    /// <summary>
    /// Unlike the other colours, 0 is accepted here, with a range of 0 to 255, matching the
    /// default.
    /// </summary>
    public int BackgroundColor { get; init; }

    public int BackgroundTransparency { get; init; } = 85;

    public bool MatriculaText { get; init; } = true;

    public bool CurrentText { get; init; } = true;

    public bool Has(GeoBlockKind kind) => Enabled.Contains(kind);

    /// <summary>O modelo do bloco: Malha, Norte, Convenções ou, nos restantes, Situação.</summary>
    public string ModelOf(GeoBlockKind kind) => kind switch
    {
        GeoBlockKind.Malha => GridModel,
        GeoBlockKind.Norte => NorthModel,
        GeoBlockKind.Convencoes => LegendModel,
        _ => SituationModel
    };

    /// <summary>Cópia com o modelo do bloco indicado trocado.</summary>
    public GeoBlockOptions WithModel(GeoBlockKind kind, string id) => kind switch
    {
        GeoBlockKind.Malha => this with { GridModel = id },
        GeoBlockKind.Norte => this with { NorthModel = id },
        GeoBlockKind.Convencoes => this with { LegendModel = id },
        _ => this with { SituationModel = id }
    };

    /// <summary>Cópia com o bloco indicado ativado ou desativado, na ordem dos blocos.</summary>
    public GeoBlockOptions WithEnabled(GeoBlockKind kind, bool on) => this with
    {
        Enabled = [.. GeoSheetBlocks.Kinds.Where(k => k == kind ? on : Has(k))]
    };

    /// <summary>
    /// Values are written exactly as held, so out-of-range numbers survive saving but revert to
    /// defaults on reading. Legend entries with an empty Key are written too, although FromJson
    /// drops them.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        [StringTable.BQL()] = new JsonArray(
            [.. Enabled.Select(k => (JsonNode)GeoSheetBlocks.Key(k))]),
        [StringTable.GetString1050()] = new JsonObject
        {
            [StringTable.all()] = GridModel,
            [StringTable.Xd()] = NorthModel,
            [StringTable.BQl()] = LegendModel,
            [StringTable.kJ()] = SituationModel
        },
        [StringTable.XC()] = GridInterval,
        [StringTable.XD()] = GridGeographic,
        [StringTable.XE()] = ReferenceVertex,
        [StringTable.pi()] = new JsonArray(
            [
                .. Legend.Select(e => (JsonNode)new JsonObject
                {
                    [StringTable.BGd()] = e.Key,
                    [StringTable.Ej()] = e.Label,
                    [StringTable.cEr()] = e.Hidden
                })
            ]),
        [StringTable.BQM()] = SituationSource,
        [StringTable.BQm()] = SituationImage,
        [StringTable.BQN()] = SituationZoom,
        [StringTable.BQn()] = SituationTown,
        [StringTable.BQO()] = SituationMapType,
        [StringTable.BQo()] = SituationColor,
        [StringTable.BQP()] = SituationWeight,
        [StringTable.BQp()] = SituationMarker,
        [StringTable.BQQ()] = SituationLabels,
        [StringTable.BQq()] = SituationFill,
        [StringTable.BQR()] = SituationFillColor,
        [StringTable.BQr()] = SituationFillTransparency,
        [StringTable.BQS()] = PropertyFill,
        [StringTable.BQs()] = PropertyFillColor,
        [StringTable.BQT()] = PropertyFillTransparency,
        [StringTable.BjL()] = BackgroundColor,
        [StringTable.Bjl()] = BackgroundTransparency,
        [StringTable.BQt()] = MatriculaText,
        [StringTable.BQU()] = CurrentText
    };

    /// <summary>
    /// A node that is not a JSON object, null included, gives the defaults. Otherwise each property
    /// is read on its own, so one bad value affects only that property.
    /// </summary>
    public static GeoBlockOptions FromJson(JsonNode? node)
    {
        // d serves only as the source of the fallback values.
        GeoBlockOptions d = new();
        if (node is not JsonObject o)
        {
            return d;
        }

        // The four models share one nested object. If it is absent or not an object, m is null and
        // every model takes its default through the null-conditional lookups.
        JsonObject? m = o[StringTable.GetString1050()] as JsonObject;

        // Enabled walks GeoSheetBlocks.Kinds, not the array, so it follows Kinds order and drops
        // unknown or repeated keys. An empty array gives no blocks, while a missing key keeps the
        // default. A legend entry needs a non-empty key, which is what makes the later non-null
        // cast hold. SituationMapType first tries GeoSheetBlocks.MapType; when that gives null, a
        // true BQu flag selects the value SituationHybrid checks for. Colours outside 1 to 255
        // revert to their defaults, so a SituationColor of 0 becomes 1.
        return new GeoBlockOptions
        {
            Enabled = o[StringTable.BQL()] is JsonArray ks
                ? [.. GeoSheetBlocks.Kinds.Where(k => ks.Any(n => (string?)(n as JsonValue)
                    == GeoSheetBlocks.Key(k)))]
                : d.Enabled,
            GridModel = (string?)(m?[StringTable.all()] as JsonValue) is { Length: > 0 } gm
                ? gm
                : d.GridModel,
            NorthModel = (string?)(m?[StringTable.Xd()] as JsonValue) is { Length: > 0 } nm
                ? nm
                : d.NorthModel,
            LegendModel = (string?)(m?[StringTable.BQl()] as JsonValue) is { Length: > 0 } lm
                ? lm
                : d.LegendModel,
            SituationModel = (string?)(m?[StringTable.kJ()] as JsonValue) is { Length: > 0 } em
                ? em
                : d.SituationModel,
            GridInterval = GeoStampBoxStyles.ReadOptionalInt(o[StringTable.XC()]) ?? d.GridInterval,
            GridGeographic = Bool(o[StringTable.XD()])
                ?? d.GridGeographic,
            ReferenceVertex = (string?)(o[StringTable.XE()] as JsonValue) ?? string.Empty,
            Legend = o[StringTable.pi()] is JsonArray it
                ? [.. it.OfType<JsonObject>()
                    .Where(e => (string?)(e[StringTable.BGd()] as JsonValue) is { } v
                        && v.Length > 0)
                    .Select(e => new GeoLegendItem(
                        (string)e[StringTable.BGd()]!,
                        (string?)(e[StringTable.Ej()] as JsonValue) ?? string.Empty,
                        Bool(e[StringTable.cEr()]) ?? false))]
                : [],
            SituationSource = (string?)(o[StringTable.BQM()] as JsonValue)
                is { Length: > 0 } src
                ? src
                : d.SituationSource,
            SituationImage = (string?)(o[StringTable.BQm()] as JsonValue) ?? string.Empty,
            SituationZoom = o[StringTable.BQN()] is JsonValue zv
                && zv.TryGetValue<double>(out double zoom) && zoom > 0
                    ? zoom
                    : 1,
            SituationTown = Bool(o[StringTable.BQn()]) ?? true,
            SituationMapType = GeoSheetBlocks.MapType((string?)(o[StringTable.BQO()] as JsonValue))
                ?? (Bool(o[StringTable.BQu()]) == true
                    ? StringTable.BQk()
                    : d.SituationMapType),
            SituationColor = GeoStampBoxStyles.ReadOptionalInt(o[StringTable.BQo()]) is
                int color && color is >= 1 and <= 255
                    ? color
                    : d.SituationColor,
            SituationWeight = GeoStampBoxStyles.ReadOptionalInt(o[StringTable.BQP()]) is
                int weight && weight is >= 0 and <= 211
                    ? weight
                    : d.SituationWeight,
            SituationMarker = Bool(o[StringTable.BQp()])
                ?? false,
            SituationLabels = Bool(o[StringTable.BQQ()]) ?? true,
            SituationFill = Bool(o[StringTable.BQq()]) ?? false,
            SituationFillColor = GeoStampBoxStyles.ReadOptionalInt(o[StringTable.BQR()]) is
                int fillColor && fillColor is >= 1 and <= 255
                    ? fillColor
                    : d.SituationFillColor,
            SituationFillTransparency = GeoStampBoxStyles.ReadOptionalInt(o[StringTable.BQr()]) is
                int fillTrans && fillTrans is >= 0 and <= 90
                    ? fillTrans
                    : d.SituationFillTransparency,
            PropertyFill = Bool(o[StringTable.BQS()])
                ?? d.PropertyFill,
            PropertyFillColor = GeoStampBoxStyles.ReadOptionalInt(o[StringTable.BQs()]) is
                int propColor && propColor is >= 1 and <= 255
                    ? propColor
                    : d.PropertyFillColor,
            PropertyFillTransparency = GeoStampBoxStyles.ReadOptionalInt(o[StringTable.BQT()]) is
                int propTrans && propTrans is >= 0 and <= 90
                    ? propTrans
                    : d.PropertyFillTransparency,
            BackgroundColor = GeoStampBoxStyles.ReadOptionalInt(o[StringTable.BjL()]) is
                int bgColor && bgColor is >= 0 and <= 255
                    ? bgColor
                    : d.BackgroundColor,
            BackgroundTransparency = GeoStampBoxStyles.ReadOptionalInt(o[StringTable.Bjl()]) is
                int bgTrans && bgTrans is >= 0 and <= 90
                    ? bgTrans
                    : d.BackgroundTransparency,
            MatriculaText = Bool(o[StringTable.BQt()])
                ?? d.MatriculaText,
            CurrentText = Bool(o[StringTable.BQU()])
                ?? d.CurrentText
        };
    }

    /// <summary>Lê o JSON; null quando vazio ou inválido.</summary>
    private static JsonNode? ReadJson(string? json)
    {
        try
        {
            // Null, empty or whitespace input skips parsing and returns null, which FromJson turns
            // into the defaults.
            return string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            // Malformed text is treated as no text rather than letting the exception escape, so
            // WithSituationDefaults still returns a full copy.
            return null;
        }
    }

    /// <summary>O valor como bool; null quando ausente ou inválido.</summary>
    private static bool? Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out bool b) ? b : null;

    /// <summary>
    /// Cópia com a configuração da Situação, das propriedades e do fundo tirada do JSON indicado;
    /// a fonte só fica a do mapa quando há chave e o JSON não pede a outra.
    /// </summary>
    public GeoBlockOptions WithSituationDefaults(string? json, bool hasKey)
    {
        // The raw node is kept because FromJson has already replaced a missing or empty source
        // with the default, which would hide whether the JSON named one.
        JsonNode? o = ReadJson(json);
        GeoBlockOptions d = FromJson(o);
        // An absent key or unreadable JSON gives null here, which does not equal StringTable.wT(),
        // so pede is true. With hasKey also true, the source becomes StringTable.ws(). The source
        // stays StringTable.wT() only when the JSON stores exactly that value or when hasKey is
        // false.
        bool pede = (string?)(o?[StringTable.BQM()] as JsonValue)
            != StringTable.wT();

        // Only the listed fields are replaced. Enabled, the models, the grid settings, Legend,
        // ReferenceVertex, SituationImage and both text flags stay as they are on this instance.
        return this with
        {
            SituationSource = pede && hasKey
                ? StringTable.ws()
                : StringTable.wT(),
            SituationMapType = d.SituationMapType,
            SituationZoom = d.SituationZoom,
            SituationColor = d.SituationColor,
            SituationWeight = d.SituationWeight,
            SituationMarker = d.SituationMarker,
            SituationLabels = d.SituationLabels,
            SituationTown = d.SituationTown,
            SituationFill = d.SituationFill,
            SituationFillColor = d.SituationFillColor,
            SituationFillTransparency = d.SituationFillTransparency,
            PropertyFill = d.PropertyFill,
            PropertyFillColor = d.PropertyFillColor,
            PropertyFillTransparency = d.PropertyFillTransparency,
            BackgroundColor = d.BackgroundColor,
            BackgroundTransparency = d.BackgroundTransparency
        };
    }
}
