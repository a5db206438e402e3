using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Table models. A table model is an ordered collection of columns plus a few
/// presentation settings — the title, zebra style and text heights.
/// </summary>
public static class GeoTableModels
{
    /// <summary>
    /// These ids tie user overrides and the default to the built-ins through Id equality. Renaming
    /// one orphans any saved model that used the old id.
    /// </summary>
    public const string Sigef = "sigef";
    public const string Utm = "utm";
    public const string UtmConfrontantes = "utm-confrontantes";
    public const string Geographic = "geograficas";
    public const string Compact = "compacto";

    public const string DefaultTitle = "QUADRO ANALÍTICO - {gleba}";

    /// <summary>Zebra color index and its transparency.</summary>
    public const int ZebraColor = 8;
    public const int ZebraTransparency = 80;

    /// <summary>Darkening applied to the title and header background, in percent.</summary>
    public const int HeaderShade = 10;

    /// <summary>The keys a table model may pick from, in display order.</summary>
    public static IReadOnlyList<GeoTableKey> Keys { get; } =
    [
        new(Points.PointNumber, "Ponto", "Delta-P", GeoTableValue.Text),
        new(Points.VertexType, "Tipo", "Tipo", GeoTableValue.Text),
        new(Points.Tag, "Marco", "Delta-M", GeoTableValue.Text),
        new(Points.Easting, "E (m)", "Easting", GeoTableValue.Number, 3),
        new(Points.Northing, "N (m)", "Northing", GeoTableValue.Number, 3),
        new(Points.Latitude, "Latitude", "Latitude", GeoTableValue.LatLong, 3, "dms"),
        new(Points.Longitude, "Longitude", "Longitude", GeoTableValue.LatLong, 3, "dms"),
        new(Points.Elevation, "Elevação", "Ele", GeoTableValue.Number, 2),
        new(Points.Azimuth, "Azimute", "Azim", GeoTableValue.Azimuth, 0, "dms"),
        new(Points.BearingAngle, "Rumo", "Ang", GeoTableValue.Azimuth, 0, "dms"),
        new(Points.VertexAngle, "Ângulo", "Vert-Angle", GeoTableValue.Azimuth, 0, "dms"),
        new(Points.Distance, "Distância", "Dist", GeoTableValue.Number, 2),
        new(Points.Channel, "Canal", "Channel", GeoTableValue.Number, 2),
        new(Points.Confrontation, "Confrontante", "Conf.", GeoTableValue.Text),
        new(Points.Cartographic, "Chapa", "Cha", GeoTableValue.Text),
        new(Points.Note, "Observação (livre)", "Obs. (livre)", GeoTableValue.Text),
        new(Points.Remarks, "Observações", "Remarks", GeoTableValue.Text),
        new(Points.OrderConf, "Ordem sobre a confrontante", "Order-Conf", GeoTableValue.Number, 3),
        new(Points.AfterConf, "Dist mínima após-confrontante", "After-Conf-Dist", GeoTableValue.Number, 3),
        new(Points.OrderConfAfter, "Ordem após-confrontante", "Order-Conf-After", GeoTableValue.Number, 3),
    ];

    /// <summary>
    /// Returns null for a key that is not in Keys. The comparison is ordinal and case-sensitive.
    /// </summary>
    public static GeoTableKey? KeyOf(string key) => Keys.FirstOrDefault(e => e.Key == key);

    /// <summary>User-defined table models.</summary>
    public static IReadOnlyList<GeoTableModel> User { get; set; } = [];

    /// <summary>
    /// The id of the model marked as default. The built-in «vertices» is the product
    /// default and applies when no other model is marked.
    /// </summary>
    public static string? UserDefault { get; set; } = Sigef;

    /// <summary>
    /// The models offered to the user: the built-ins, the user files and the active
    /// one when it lives outside both.
    /// </summary>
    public static List<GeoTableModel> Available(GeoState? state = null)
    {
        // A user model whose id matches a built-in takes the built-in's place, so built-in order
        // is kept and that id is never listed twice.
        var result = Factory.Select(e => User.FirstOrDefault(u => u.Id == e.Id) ?? e).ToList();
        // User models with new ids go after the built-ins. User models that share an id keep only
        // the first one, because the check runs against the growing list.
        result.AddRange(User.Where(u => result.All(e => e.Id != u.Id)));
        var active = state?.Settings.TableModel;
        // The active model is added only when no listed model has its id. An active model that
        // shares an id with a listed one is not shown, even if its contents differ.
        if (active is not null && result.All(e => e.Id != active.Id))
            result.Add(active);
        return result;
    }

    /// <summary>
    /// The active model first, then a user model, then a built-in.
    /// </summary>
    public static GeoTableModel? Find(string? id, GeoState? state = null) => id is null ? null
        : state?.Settings.TableModel is { } active && active.Id == id ? active
        : User.FirstOrDefault(e => e.Id == id)
        ?? Factory.FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// Connect an input to a model: by id or name, exact (case ignored), or by the start
    /// of the name (case ignored). <c>null</c> when there is no match, or when several
    /// models start with the same characters: «Mem» should ask rather than guess among
    /// «Memorial» and «Memorial sem máscara».
    /// </summary>
    public static GeoTableModel? Match(string text, GeoState? state = null)
    {
        var all = Available(state);
        // An exact id or name match always wins over a prefix match. For example, «Memorial»
        // returns that model even though «Memorial sem máscara» also starts with it. Exact matches
        // compare ordinally, while prefixes compare in the current culture.
        return all.FirstOrDefault(e => string.Equals(e.Id, text.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(e.Name, text.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? (all.Where(e => e.Name.StartsWith(text.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToList() is [var only] ? only : null);
    }

    /// <summary>The model to use: the requested one, the active one, the default one or the first built-in.</summary>
    public static GeoTableModel Resolve(GeoState state, string? id = null) =>
        Find(id, state) ?? state?.Settings.TableModel ?? Find(UserDefault, state) ?? Factory[0];

    /// <summary>True for the factory models.</summary>
    public static bool IsFactory(GeoTableModel model) => Factory.Any(e => e.Same(model));

    /// <summary>
    /// Serializes the models to settings — one string per model under its id, JSON as
    /// value. <c>null</c> when there are none.
    /// </summary>
    public static Dictionary<string, string>? ToSettings(IEnumerable<GeoTableModel> models)
    {
        // Duplicate ids make ToDictionary throw. The comparer is ordinal, so ids that differ only
        // in case are kept as separate entries.
        var result = models.ToDictionary(e => e.Id, e => e.ToJson().ToJsonString(), StringComparer.Ordinal);
        return result.Count > 0 ? result : null;
    }

    /// <summary>The models persisted in the settings of <see cref="ToSettings"/> — the inverse.</summary>
    public static List<GeoTableModel> FromSettings(IReadOnlyDictionary<string, string>? settings)
    {
        var result = new List<GeoTableModel>();
        // Keys are ignored, and each model's id comes from its own JSON.
        foreach (var json in settings?.Values ?? [])
        {
            try
            {
                // Entries that parse but that FromJson rejects are skipped without notice, like
                // malformed ones. A bad entry never blocks the others from loading.
                if (GeoTableModel.FromJson(JsonNode.Parse(json)) is { } model)
                    result.Add(model);
            }
            catch (JsonException)
            {
            }
        }
        return result;
    }

    public static string Export(IEnumerable<GeoTableModel> models)
    {
        var root = new JsonObject
        {
            ["tableModels"] = new JsonArray([.. models.Select(e => e.ToJson())])
        };
        // The output is indented for people to read, and Import reads it back through the
        // «tableModels» branch.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public static List<GeoTableModel> Import(string json)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(json);
        }
        catch (JsonException e)
        {
            // Parse errors are rethrown as FormatException, so callers handle a single exception
            // type for bad input.
            throw new FormatException($"JSON inválido: {e.Message}", e);
        }

        // Three shapes are accepted: a bare array, an object wrapping the array under
        // «tableModels» (the shape Export writes), or a single model object treated as a
        // one-element list. Anything else yields an empty list and fails below.
        var array = node is JsonArray array0 ? array0
            : node is JsonObject obj && obj["tableModels"] is JsonArray array1 ? array1
            : node is JsonObject o ? new JsonArray(o.DeepClone())
            : new JsonArray();

        // Models with no columns are dropped. If nothing remains, the import throws instead of
        // returning an empty list.
        var result = array.Select(GeoTableModel.FromJson).OfType<GeoTableModel>().Where(e => e.Columns.Count > 0).ToList();
        return result.Count > 0 ? result : throw new FormatException("O JSON não contém nenhum modelo de tabela.");
    }

    /// <summary>
    /// This array is shared by the «Utm» and «UtmConfrontantes» models. A change here alters both
    /// of them.
    /// </summary>
    private static readonly GeoTableColumn[] UtmColumns =
    [
        new(Points.VertexType),
        new(Points.Easting, "Easting", null, "", "m"),
        new(Points.Northing, "Northing", null, "", "m"),
        new(Points.Elevation, "Altitude"),
        new(Points.Azimuth, "Azimute"),
        new(Points.Distance, "Distância"),
    ];

    /// <summary>The built-in models.</summary>
    public static readonly IReadOnlyList<GeoTableModel> Factory =
    [
        // the product default.
        new()
        {
            // This model must stay first, because Resolve falls back to Factory[0] when nothing
            // else matches.
            Id = Sigef,
            Name = "vertices",
            Columns =
            [
                new(Points.VertexType),
                new(Points.Latitude, "Latitude", null, "", "°"),
                new(Points.Longitude, "Longitude", null, "", "°"),
                new(Points.Elevation, "Altitude"),
                new(Points.Azimuth, "Azimute"),
                new(Points.Distance, "Distância"),
            ],
        },
        new()
        {
            Id =Utm,
            Name = "Memorial",
            Columns = UtmColumns,
        },
        // the «Utm» columns plus the confrontation ones.
        new()
        {
            Id = UtmConfrontantes,
            Name = "Memorial sem máscara",
            Columns =
            [
                ..UtmColumns,
                new(Points.Confrontation),
                new(Points.Note),
            ],
        },
        new()
        {
            Id = Geographic,
            Name = "Geográficas",
            Columns =
            [
                new(Points.PointNumber),
                new(Points.Latitude, "Latitude"),
                new(Points.Longitude, "Longitude"),
            ],
            Groups = false,
        },
        new()
        {
            Id = Compact,
            Name = "Compacto",
            Columns =
            [
                new(Points.PointNumber),
                new(Points.Easting),
                new(Points.Northing),
            ],
            Groups = false,
            ZebraStyle = GeoTableZebra.None,
            TextHeight = 1.6, HeaderHeight = 1.6, TitleHeight = 2,
        },
    ];
}
