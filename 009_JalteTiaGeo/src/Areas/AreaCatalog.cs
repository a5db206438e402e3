using System.Globalization;
using System.IO;
using System.Text.Json;

namespace JalteTia.Geo.Areas;

/// <summary>Uma camada de área do catálogo — id estável e qual coluna guarda área e geometria no serviço.</summary>
public sealed record AreaLayer
{
    /// <summary>
    /// Find matches Id after trimming and without regard to case. If two layers share an Id under
    /// that rule, only the first is ever returned.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>Descrição da camada.</summary>
    public required string Description { get; init; }

    /// <summary>Como nomear, com artigo, o que a camada representa. Por padrão, «a {Name}».</summary>
    public string Of { get; init; } = string.Empty;

    /// <summary>Como citar a camada, com artigo. Por padrão, «a {Name}».</summary>
    public string The { get; init; } = string.Empty;
    /// <summary>Serviço do qual lê a camada.</summary>
    public required Uri Service { get; init; }
    /// <summary>Nome da feição no serviço (<c>typeName</c>).</summary>
    public required string TypeName { get; init; }
    /// <summary>Coluna da geometria do serviço (varia entre os serviços).</summary>
    public required string GeometryField { get; init; }

    /// <summary>Cor do desenho (#RRGGBB).</summary>
    public required string Color { get; init; }

    /// <summary>Cor do desenho para cada situação.</summary>
    public IReadOnlyDictionary<string, string> ColorByStatus { get; init; } = new Dictionary<string, string>();

    /// <summary>Cor indexada do layer do desenho, quando houver.</summary>
    public int? DrawingColorIndex { get; init; }
    /// <summary>Transparência do preenchimento, de 0 a 1.</summary>
    public double FillOpacity { get; init; } = 0.30;
    /// <summary>Transparência do traço, de 0 a 1.</summary>
    public double StrokeOpacity { get; init; } = 0.8;

    /// <summary>Zoom mínimo para desenhar.</summary>
    public int MinZoom { get; init; } = 12;

    /// <summary>Teto de feições por consulta.</summary>
    public int MaxFeatures { get; init; } = 500;

    /// <summary>A camada é uma por UF: a <see cref="TypeName"/> leva um marcador que se troca pela sigla do estado da consulta.</summary>
    public bool PerState { get; init; }
    /// <summary>Nome do layer no desenho.</summary>
    public required string DrawingLayer { get; init; }
    /// <summary>Campo do código da feição.</summary>
    public required string CodeField { get; init; }

    /// <summary>Campo do nome da feição.</summary>
    public string NameField { get; init; } = string.Empty;
    /// <summary>Campo do nome do município na tabela do serviço.</summary>
    public string MunicipalityField { get; init; } = string.Empty;
    /// <summary>Campo da situação. Escolhe a cor (<see cref="ColorFor"/>).</summary>
    public string StatusField { get; init; } = string.Empty;
    /// <summary>Campo da área no serviço.</summary>
    public string AreaField { get; init; } = string.Empty;
    /// <summary>Atributos da camada.</summary>
    public required IReadOnlyList<AreaFieldDef> Fields { get; init; }
    /// <summary>Áreas-tema da camada, se houver.</summary>
    public AreaThemeService? Themes { get; init; }

    /// <summary>Nome da feição com a sigla do estado da consulta (minúscula), quando a camada é por UF.</summary>
    public string TypeNameFor(string? uf) =>
        PerState ? TypeName.Replace("{{uf}}",
            (uf ?? string.Empty).ToLowerInvariant(), StringComparison.Ordinal) : TypeName;

    /// <summary>Cor do desenho da feição, pela situação (<see cref="ColorByStatus"/>); <see cref="Color"/> sem ela ou com uma situação desconhecida.</summary>
    public string ColorFor(string? status) =>
        status is { Length: > 0 } && ColorByStatus.TryGetValue(status.Trim().ToUpperInvariant(), out var cor) ? cor : Color;

    /// <summary>Rótulo de um campo pelo nome no serviço — o campo, se não for do catálogo.</summary>
    public string LabelOf(string field) =>
        Fields.FirstOrDefault(f => f.Field == field)?.Label ?? field;

    /// <summary>"#E5E5E5" → (229, 229, 229). Qualquer coisa fora de #RRGGBB sai em cinza neutro.</summary>
    public static (byte R, byte G, byte B) Rgb(string? hex)
    {
        // A null or blank value becomes "", which fails the length test and yields the neutral
        // grey (0x88, 0x88, 0x88) = (136, 136, 136).
        var s = (hex ?? string.Empty).Trim().TrimStart('#');
        // The length check takes exactly six hex digits after the optional '#'. So "#FFF" and
        // "#FFFFFFFF" fall through to grey, as does anything with a sign or a "0x" prefix. For
        // example, "#E5E5E5" gives v = 0xE5E5E5; shifting right 16 and masking with 0xFF gives
        // (229, 229, 229).
        return s.Length == 6
            && int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
                ? ((byte)(v >> 16), (byte)((v >> 8) & 0xFF), (byte)(v & 0xFF))
                : ((byte)0x88, (byte)0x88, (byte)0x88);
    }
}

/// <summary>
/// As camadas de área do catálogo, lidas do recurso embutido.
/// </summary>
public static class AreaCatalog
{
    /// <summary>SIGEF — imóveis certificados.</summary>
    public const string Sigef = "sigef";
    /// <summary>SNCI — propriedades cadastradas.</summary>
    public const string Snci = "snci";
    /// <summary>Assentamentos rurais.</summary>
    public const string Assentamentos = "assentamentos";
    /// <summary>CAR — imóveis rurais cadastrados.</summary>
    public const string Car = "car";


    /// <summary>
    /// The catalogue is parsed once, on first use. Because this Lazy uses the default thread-safe
    /// mode, an exception thrown by Parse is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<AreaLayer>> Parsed =
        new(() => Parse(ResourceText));

    /// <summary>As camadas do catálogo; com <see cref="TestServer"/> definido, os serviços apontam para ele.</summary>
    public static IReadOnlyList<AreaLayer> Layers {
        get {
            // TestServer is read once so the null check and every Redirect call use the same
            // value. When it is set, each read of Layers builds fresh record copies, so two reads
            // never return the same instances, and the parsed list stays unchanged.
            var test = TestServer;
            return test is null ? Parsed.Value : [.. Parsed.Value.Select(c =>
                c with { Service = Redirect(c.Service, test), Themes = c.Themes is { } t ? t with { Service = Redirect(t.Service, test) } : null })];
        }
    }

    /// <summary>As áreas-tema do catálogo.</summary>
    public static AreaThemeService Themes => Get(Sigef).Themes
        ?? throw new InvalidOperationException($"A camada {Sigef} do catálogo não tem áreas-tema (\"themes\" no JSON).");
    /// <summary>A área-tema de <paramref name="id"/>.</summary>
    public static AreaTheme Theme(string id) => Themes.Find(id);

    /// <summary>O que veio embutido, sem redirecionamento.</summary>
    public static IReadOnlyList<AreaLayer> Original => Parsed.Value;

    /// <summary>Servidor para onde redirecionar as camadas; nulo no uso normal.</summary>
    public static Uri? TestServer { get; set; }

    /// <summary>Camada pelo identificador, sem diferenciar maiúsculas.</summary>
    public static AreaLayer? Find(string? id) => Layers.FirstOrDefault(c =>
        string.Equals(c.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <inheritdoc cref="Find"/>
    public static AreaLayer Get(string id) => Find(id) is { } layer
        ? layer
        : throw new ArgumentException("Camada não existe no catálogo de áreas (AREAS.DIC): " + id, nameof(id));

    /// <summary>Mesmo esquema, caminho e consulta; só o endereço troca.</summary>
    public static Uri Redirect(Uri service, Uri test) => new UriBuilder(service)
        { Scheme = test.Scheme, Host = test.Host, Port = test.Port }.Uri;

    /// <summary>O catálogo embutido como texto.</summary>
    public static string ResourceText => ReadManifestResource("JalteTia.Geo.Areas.Layers.json");

    internal static string ReadManifestResource(string name)
    {
        // The name is the manifest name, qualified by namespace and folder. A missing resource
        // throws here rather than returning empty text.
        using var stream = typeof(AreaCatalog).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Recurso embutido não encontrado: " + name);
        // StreamReader reads as UTF-8 by default and skips a byte-order mark if present.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Lê um catálogo (JSON).</summary>
    public static IReadOnlyList<AreaLayer> Parse(string json)
    {
        // The document owns pooled memory and is disposed at the end of the method. Every value
        // kept is copied out as a string or number before then.
        using var doc = JsonDocument.Parse(json);
        var layers = new List<AreaLayer>();

        // The root must hold a "layers" array. A missing property throws KeyNotFoundException, and
        // a non-array throws InvalidOperationException.
        foreach (var item in doc.RootElement.GetProperty("layers").EnumerateArray())
        {
            var fields = new List<AreaFieldDef>();
            foreach (var field in item.GetProperty("fields").EnumerateArray())
            {
                // A missing or unrecognised "kind" falls back to Text. A "kind" that is present
                // but not a string or null makes GetString throw.
                var kind = field.TryGetProperty("kind", out var kindEl) ? kindEl.GetString() switch
                {
                    "date" => AreaFieldKind.Date, "number" => AreaFieldKind.Number, "integer" => AreaFieldKind.Integer, _ => AreaFieldKind.Text
                } : AreaFieldKind.Text;

                // Value codes match without regard to case, and a later duplicate key overwrites
                // an earlier one. A null label falls back to the code itself.
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (field.TryGetProperty("values", out var valuesEl))
                    foreach (var v in valuesEl.EnumerateObject()) values[v.Name] = v.Value.GetString() ?? v.Name;

                // "name" and "field" are required. GetProperty throws KeyNotFoundException when
                // either is absent, and a null value passes through as null despite the '!'.
                fields.Add(new AreaFieldDef(field.GetProperty("name").GetString()!, field.GetProperty("field").GetString()!, kind, values));
            }

            // Keys match without regard to case, so a status still finds its colour whatever case
            // it is written in. A null colour is stored as "".
            var statusColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (item.TryGetProperty("colorByStatus", out var statusEl))
                foreach (var v in statusEl.EnumerateObject()) statusColors[v.Name] = v.Value.GetString() ?? string.Empty;

            // Str turns a missing or non-string property into "". Empty "of" and "the" therefore
            // fall back to "a {name}". An empty or relative "service" makes new Uri throw
            // UriFormatException, which aborts the whole catalogue.
            layers.Add(new AreaLayer
            {
                Id = Str(item, "id"),
                Name = Str(item, "name"),
                Description = Str(item, "description"),
                Of = Str(item, "of") is { Length: > 0 } of ? of : $"a {Str(item, "name")}",
                The = Str(item, "the") is { Length: > 0 } the ? the : $"a {Str(item, "name")}",
                Service = new Uri(Str(item, "service")),
                TypeName = Str(item, "typeName"),
                GeometryField = Str(item, "geometryField"),
                Color = Str(item, "color"),
                ColorByStatus = statusColors,
                DrawingColorIndex = item.TryGetProperty("drawingColor", out var dc) && dc.ValueKind == JsonValueKind.Number ? dc.GetInt32() : (int?)null,
                FillOpacity = Num(item, "fillOpacity", 0.30),
                StrokeOpacity = Num(item, "strokeOpacity", 0.8),
                MinZoom = Int(item, "minZoom", 12),
                MaxFeatures = Int(item, "maxFeatures", 500),
                PerState = item.TryGetProperty("perState", out var per) && per.ValueKind == JsonValueKind.True,
                DrawingLayer = Str(item, "drawingLayer"),
                CodeField = Str(item, "codeField"),
                NameField = Str(item, "nameField"),
                MunicipalityField = Str(item, "municipalityField"),
                StatusField = Str(item, "statusField"),
                AreaField = Str(item, "areaField"),
                Fields = fields,
                Themes = AreaThemeService.FromJson(item),
            });
        }

        return layers;
    }

    /// <summary>
    /// Missing, null or non-string values all become "", so callers cannot tell absent from empty.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Only a JSON number is read; a quoted number such as "0.5" falls back to the default.
    /// </summary>
    private static double Num(JsonElement e, string name, double fallback) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : fallback;

    /// <summary>
    /// A non-number falls back to the default. A number with a fraction, or one outside the Int32
    /// range, makes GetInt32 throw FormatException instead.
    /// </summary>
    private static int Int(JsonElement e, string name, int fallback) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : fallback;
}
