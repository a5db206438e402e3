using System.Text.Json.Nodes;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Mcp.Tools;

/// <summary>
/// O estilo da planta de loteamento: que etiqueta cada lote recebe,
/// se leva o número da quadra e com que cor tudo fica.
/// </summary>
public sealed record LoteamentoStyle(
    string Preset,
    string Label,
    bool Area,
    bool Perimeter,
    bool Sides,
    bool QuadraNames,
    string Color,
    int ColorIndex)
{
    public const string NoColor = "nenhuma";

    /// <summary>O preset de um estilo personalizado.</summary>
    public const string CustomPreset = "personalizado";

    public const string ByQuadra = "quadra";
    public const string BySize = "tamanho";
    public const string Single = "unica";

    /// <summary>Presets que o assistente mostra no chat: (valor, rótulo, descrição, estilo).</summary>
    public static IReadOnlyList<(string Value, string Label, string Description, LoteamentoStyle Style)> Presets { get; } =
    [
        ("areaPerimetro", "Área e perímetro", "formatada em m² / m, tipo planta de loteamento",
            new LoteamentoStyle("areaPerimetro", "área + perímetro", Area: true, Perimeter: false, Sides: true, QuadraNames: true, NoColor, 0)),
        ("metragens", "Metragens (m² / m)", "área e frentes, com as unidades escritas nos valores",
            new LoteamentoStyle("metragens", "metragens f/fm", Area: true, Perimeter: false, Sides: true, QuadraNames: true, NoColor, 0)),
        ("area", "Só a área", "valor e unidade (m²), sem perímetro nem frentes",
            new LoteamentoStyle("area", "área", Area: true, Perimeter: false, Sides: false, QuadraNames: true, "ciano", 0)),
        ("numero", "Só o número do lote", "sem área nem perímetro",
            new LoteamentoStyle("numero", "área + perímetro", Area: false, Perimeter: false, Sides: false, QuadraNames: true, "laranja", 0)),
        ("detalhado", "Mega-etiqueta", "número, área (m²), perímetro e as metragens de cada frente",
            new LoteamentoStyle("detalhado", "detalhado", Area: true, Perimeter: true, Sides: true, QuadraNames: true, NoColor, 0)),
        ("tradicional", "Só o número (tradicional)", "sem área nem perímetro: referência para o cliente escolher a decoração",
            new LoteamentoStyle("tradicional", LotLabelStyle.NumberOnly, Area: false, Perimeter: false, Sides: false, QuadraNames: false, "magenta", 51)),
    ];

    /// <summary>O default: o primeiro preset da lista.</summary>
    public static LoteamentoStyle Default => Presets[0].Style;

    /// <summary>Cores que o assistente mostra no chat: (nome, descrição).</summary>
    public static IReadOnlyList<(string Name, string Description)> Colors { get; } =
    [
        (NoColor, "preto (padrão do projeto)"),
        ("ciano", "azul claro, bem visível"),
        ("laranja", "alaranjado"),
        ("magenta", "rosa forte"),
    ];

    /// <summary>A aparência escolhida para este estilo, se houver.</summary>
    public ReurbLabelStyle? Look { get; init; }

    /// <summary>
    /// Um estilo personalizado a partir da aparência escolhida, que fica
    /// guardada junto com o estilo.
    /// </summary>
    public static LoteamentoStyle Custom(ReurbLabelStyle look, bool quadraNames, string color, int colorIndex)
        => new LoteamentoStyle(
            CustomPreset,
            look.ToStyle().Kind, look.Area, look.Perimeter, look.Sides,
            quadraNames, color, colorIndex)
        {
            Look = look.Clone(),
        };

    /// <summary>
    /// A aparência deste estilo: uma cópia da informada, se já veio. Se não
    /// veio, nasce dos booleanos.
    /// </summary>
    public ReurbLabelStyle ToLook()
    {
        // Hands out a copy so a caller editing the result cannot change the look stored on this
        // record.
        if (Look is not null) return Look.Clone();

        var look = new ReurbLabelStyle().WithKind(Label);
        // Area is dropped whenever the label kind is LotLabelStyle.NumberOnly. ToLabel and Summary apply
        // the same rule, so change all three together.
        look.Area = Area && Label != LotLabelStyle.NumberOnly;
        look.Perimeter = Perimeter;
        look.Sides = Sides;
        return look;
    }

    /// <summary>
    /// A <see cref="LotLabelStyle"/> do Editor para este estilo.
    /// </summary>
    public LotLabelStyle ToLabel()
    {
        // A stored look wins. Once one is present, the Area, Perimeter and Sides fields of this
        // record are ignored, and only the look's own flags count.
        var look = Look;
        if (look is null)
        {
            return LotLabelStyle.Of(Label) with
            {
                Area = Area && Label != LotLabelStyle.NumberOnly,
                Perimeter = Perimeter,
                Sides = Sides,
            };
        }

        var style = look.ToStyle();
        // The look's area flag gets the same rule: it is dropped when the look's kind is
        // LotLabelStyle.NumberOnly.
        return style with { Area = look.Area && look.Kind != LotLabelStyle.NumberOnly };
    }

    // ------------------------------------------------------------------
    // A decoração como registro do documento.
    // ------------------------------------------------------------------

    public JsonObject ToJson()
    {
        var root = new JsonObject
        {
            ["preset"] = Preset,
            ["label"] = Label,
            ["area"] = Area,
            ["perimeter"] = Perimeter,
            ["sides"] = Sides,
            ["quadraNames"] = QuadraNames,
            ["color"] = Color,
            ["colorIndex"] = ColorIndex,
        };

        // The look is written with ReurbJson and parsed back into a node, so it nests as a JSON
        // object. Parse reads it back only when it is an object.
        var look = Look;
        if (look is not null)
            root["look"] = JsonNode.Parse(JalteTia.Assistant.Engineering.Reurb.ReurbJson.Write(look));

        return root;
    }

    public static LoteamentoStyle? Parse(string json)
    {
        // A blank string, or JSON whose root is not an object, gives null. Malformed text is not
        // caught here, so JsonNode.Parse's error reaches the caller.
        if (string.IsNullOrWhiteSpace(json)) return null;
        if (JsonNode.Parse(json) is not JsonObject root) return null;

        // Missing booleans and a missing label fall back to the first preset. A missing preset
        // becomes Custom rather than the default's preset, a missing colour becomes NoColor, and a
        // missing colour index becomes 0.
        var def = Default;
        var style = new LoteamentoStyle(
            Preset: (string?)root["preset"] ?? CustomPreset,
            Label: (string?)root["label"] ?? def.Label,
            Area: (bool?)root["area"] ?? def.Area,
            Perimeter: (bool?)root["perimeter"] ?? def.Perimeter,
            Sides: (bool?)root["sides"] ?? def.Sides,
            QuadraNames: (bool?)root["quadraNames"] ?? def.QuadraNames,
            Color: (string?)root["color"] ?? NoColor,
            ColorIndex: (int?)root["colorIndex"] ?? 0)
        {
            Look = root["look"] is JsonObject look
                ? JalteTia.Assistant.Engineering.Reurb.ReurbJson.Parse<ReurbLabelStyle>(look.ToJsonString())
                : null,
        };
        return style;
    }

    public string Summary()
    {
        // FirstOrDefault on a list of tuples returns an all-null tuple when nothing matches. Its
        // Label is then null, so the fallback after ?? applies: "personalizado" for an unknown
        // preset, and the raw label for an unknown kind.
        var parts = new List<string>
        {
            Presets.FirstOrDefault(p => p.Value == Preset).Label ?? "personalizado",
            LotLabelStyle.Kinds.FirstOrDefault(k => k.Kind == Label).Title ?? Label,
        };
        // Mirrors the area rule in ToLook, so the summary never mentions an area that the label
        // would not show.
        if (Area && Label != LotLabelStyle.NumberOnly) parts.Add("com área");
        if (Perimeter) parts.Add("com perímetro");
        parts.Add(Sides ? "com frentes" : "sem frentes");
        parts.Add(QuadraNames ? "com número da quadra" : "sem número da quadra");
        // A colour name that is not in Colors appears in the summary exactly as stored, without
        // lower-casing.
        parts.Add(Colors.FirstOrDefault(c => c.Name == Color).Description?.ToLowerInvariant() ?? Color);
        return string.Join(", ", parts);
    }
}
