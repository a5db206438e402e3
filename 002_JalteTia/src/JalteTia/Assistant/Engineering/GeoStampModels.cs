using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Engineering;

/// <summary>Factory and user catalogue of the data stamp designs. A user stamp that reuses a factory id
/// overrides it; new ids add designs.</summary>
public static class GeoStampModels
{
    public const string Sigef = "sigef";
    public const string CompactId = "compacto";
    public const string Strip = "faixa";
    public const string Simple = "simples";

    /// <summary>User stamps managed by the app.</summary>
    public static IReadOnlyList<GeoStampModel> User { get; set; } = [];

    /// <summary>Default drawing stamp id (the app setting), used when a drawing names none.</summary>
    public static string UserDefault { get; set; } = Sigef;

    /// <summary>Available models: the factory ones (each replaced by a user stamp of the same id), the user
    /// stamps with new ids, then the drawing's own when its id is not among them.</summary>
    public static List<GeoStampModel> Available(GeoStampModel? drawing = null)
    {
        // Factory order is kept and a user stamp with the same id takes that factory slot. Index 0
        // stays the Sigef slot unless a user stamp overrides it.
        var list = Factory.Select(f => User.FirstOrDefault(u => u.Id == f.Id) ?? f).ToList();
        // Each user stamp is checked against the growing list, so a user id already added is
        // skipped. Of several user stamps sharing an id, only the first is kept.
        list.AddRange(User.Where(u => list.All(f => f.Id != u.Id)));
        // The drawing's own design is appended last, and only when no factory or user design has
        // its id, so a known id never appears twice.
        if (drawing is not null && list.All(m => m.Id != drawing.Id)) list.Add(drawing);
        return list;
    }

    /// <summary>Resolve an id across drawing, user then factory models; null when unknown.</summary>
    public static GeoStampModel? Find(string? id, GeoStampModel? drawing = null) =>
        id is null ? null : drawing is not null && drawing.Id == id ? drawing
            : User.FirstOrDefault(m => m.Id == id) ?? Factory.FirstOrDefault(f => f.Id == id);

    /// <summary>
    /// Match a design by its id or name (case-insensitive) first and then by a unique case-insensitive name
    /// prefix. Null when the text doesn't pin one design (nothing matches, or a prefix matches several), so
    /// the caller can offer the options.
    /// </summary>
    public static GeoStampModel? Match(string text, GeoStampModel? drawing = null)
    {
        var t = text.Trim();
        var all = Available(drawing);
        var byId = all.FirstOrDefault(m => string.Equals(m.Id, t, StringComparison.OrdinalIgnoreCase)
            || string.Equals(m.Name, t, StringComparison.OrdinalIgnoreCase));
        // The list pattern matches only when exactly one name starts with the text, so two or more
        // prefix hits give null. An empty or all-blank text is a prefix of every name, so it
        // resolves only when a single design is available. Exact id or name matches use ordinal
        // ignore-case, but the prefix test uses the current culture.
        return byId ?? (all.Where(m => m.Name.StartsWith(t, StringComparison.CurrentCultureIgnoreCase)).ToList() is [var one] ? one : null);
    }

    /// <summary>The design used to draw a stamp: a sheet's pinned one, else the drawing's, else the app default, else Sigef.</summary>
    public static GeoStampModel Resolve(GeoStampModel? drawing, string? id = null) => Find(id, drawing) ?? drawing ?? Find(UserDefault) ?? Factory[0];

    /// <summary>The design a sheet stamps with: its <see cref="GeoStampModel.Compact"/> variant for the
    /// compact formats when that one is known, else the given design.</summary>
    public static GeoStampModel ForSheet(GeoStampModel model, string format, GeoStampModel? drawing = null)
    {
        // Only the two compact formats switch designs, and only when the Compact id resolves; an
        // unknown id keeps the given design. For example, sigef on Format4 stamps with compacto.
        if ((format == GeoLayouts.Format4 || format == GeoLayouts.Format4Wide) && model.Compact.Length > 0
            && Find(model.Compact, drawing) is { } compact) return compact;
        return model;
    }

    /// <summary>True for a design that is one of the factory models.</summary>
    public static bool IsFactory(GeoStampModel model) => Factory.Any(m => m.Same(model));

    /// <summary>Serialise models as a designs catalogue JSON object: ids to their JSON.</summary>
    public static Dictionary<string, string>? ToSettings(IEnumerable<GeoStampModel> models)
    {
        // ToDictionary throws ArgumentException if two models share an id. Ids compare ordinally,
        // so ids differing only in case are both kept.
        var dict = models.ToDictionary(m => m.Id, m => m.ToJson().ToJsonString(), StringComparer.Ordinal);
        // An empty catalogue is stored as null, not as an empty object.
        return dict.Count > 0 ? dict : null;
    }

    /// <summary>The user stamps a designs catalogue holds: every value parsed as a design, malformed skipped.</summary>
    public static List<GeoStampModel> FromSettings(IReadOnlyDictionary<string, string>? settings)
    {
        var list = new List<GeoStampModel>();
        // Dictionary keys are ignored; each design's id comes from its own JSON. A null catalogue
        // yields an empty list.
        foreach (var json in settings?.Values ?? [])
            try { if (GeoStampModel.FromJson(JsonNode.Parse(json)) is { } m) list.Add(m); } catch (JsonException) { }
        return list;
    }

    /// <summary>Serialise designs as indented export JSON: an object holding them as an array.</summary>
    public static string Export(IEnumerable<GeoStampModel> models)
    {
        // The export always wraps the designs in an object under the designs key, the same shape
        // Import accepts.
        var doc = new JsonObject { [GeoStampJson.Designs] = new JsonArray([.. models.Select(m => m.ToJson())]) };
        return doc.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Parse exported designs JSON — an array, a catalogue-shaped object holding one, or a single
    /// stamp — into designs; throws <see cref="FormatException"/> on malformed input.</summary>
    public static List<GeoStampModel> Import(string json)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(json); }
        catch (JsonException e) { throw new FormatException("JSON inválido: " + e.Message, e); }
        var list = root is JsonObject o
            ? (o[GeoStampJson.Designs] as JsonArray ?? [o.DeepClone()])
            : root as JsonArray ?? [];
        // Nodes that FromJson rejects with null are dropped instead of failing the import.
        var designs = list.Select(GeoStampModel.FromJson).OfType<GeoStampModel>().ToList();
        if (designs.Count <= 0)
            throw new FormatException("nenhum desenho de carimbo no arquivo");
        return designs;
    }

    /// <summary>The first <c>id-n</c>, counting n from 2, not used by any of the designs.</summary>
    public static string FreeId(string id, IEnumerable<GeoStampModel> models)
    {
        // Ordinal comparison: a design with id "Sigef-2" does not block "sigef-2".
        var taken = models.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
        var n = 2;
        while (taken.Contains($"{id}-{n}")) n++;
        return $"{id}-{n}";
    }

    /// <summary>A row from its spec, box style and optional detail string (fill, accents, corners).</summary>
    private static GeoStampRow Row(double height, string spec, GeoStampBoxStyle style = GeoStampBoxStyle.Grid, string? details = null)
    {
        var (fill, accents, corners) = GeoStampRow.ParseDetails(details);
        // An empty accents list is stored as null.
        return new(height, GeoStampRow.ParseSpec(spec), style, fill, accents.Count > 0 ? accents : null, corners);
    }

    public static GeoStampModel WithSignatureRow(GeoStampModel m)
    {
        // A design that already has signature areas is returned as is, so the signature row is
        // never added twice.
        if (GeoStamp.HasSignatureAreas(m)) return m;
        // Operator-only fields are removed from every row, and rows left with no cells are dropped
        // so no empty boxes are drawn.
        var rows = m.Rows.Select(r => r with
        {
            Cells = [.. r.Cells.Where(c => !s_opOnly.Contains(c.Field))]
        }).Where(r => r.Cells.Count > 0).ToList();
        // The new row follows the design's look: rounded if any row is rounded, else grid.
        var style = m.Rows.Any(r => r.Style == GeoStampBoxStyle.Rounded) ? GeoStampBoxStyle.Rounded : GeoStampBoxStyle.Grid;
        // A height of 35.1 matches the signature rows of the factory designs.
        rows.Add(new(35.1, [new(GeoSpec.SignatureArea)], style, null, null, GeoStampCorners.All));
        return m with { Rows = rows };
    }

    /// <summary>The built-in designs; the first one is the last fallback of <see cref="Resolve"/>.</summary>
    public static readonly IReadOnlyList<GeoStampModel> Factory =
    [
        new()
        {
            // Compact names the id of the next factory design, which ForSheet resolves for the
            // compact formats. This design is first in the list, so it is also the last fallback
            // of Resolve.
            Id = "sigef", Name = "SIGEF", Width = 180, Column = true, Font = GeoStamp.Unified, CaptionHeight = 1.7, TextHeight = 2.5, Radius = 1.5, Gap = 1.5, Compact = "compacto",
            Rows = [
                Row(20.0, "NAME=PREFIXO", GeoStampBoxStyle.Rounded, null),
                Row(12.0, "NAME=TITULO", GeoStampBoxStyle.TitleBar, null),
                Row(10.0, "CAPTION=EGID DRAWING | NAME=IDENTIFICADOR_EGID", GeoStampBoxStyle.Rounded, null),
                Row(10.0, "CAPTION=LIAM KANTON | NAME=IDENTIFICADOR_KANTON", GeoStampBoxStyle.Rounded, null),
                Row(10.0, "CAPTION=TIPO | NAME=TIPO", GeoStampBoxStyle.Rounded, null),
                Row(10.0, "CAPTION=ORIGINAL | ČÍSLO VON NAME=NUMERO_IMOVEL", GeoStampBoxStyle.Rounded, null),
                Row(10.0, "CAPTION=ENDEREÇO / LOTEAMENTO | NAME=LOTEAMENTO", GeoStampBoxStyle.Rounded, null),
                Row(10.0, "CAPTION=BAIRRO | NAME=BAIRRO", GeoStampBoxStyle.Rounded, null),
                Row(22.0, "CAPTION=INFORMAÇÕES TÉCNICAS | ÁREA TOTAL=AREA_TOTAL | NAME=DESC_COORD_LON | NAME=DESC_COORD_LAT | TOTAL PARCELAS NAME=TOTAL_PARCELAS | VÉRTICES MEDIDOS NAME=VERTICES_MEDIDOS | CONFRONTANTES NAME=CONFRONTANTES", GeoStampBoxStyle.Rounded, null),
                Row(35.1, GeoSpec.SignatureArea, GeoStampBoxStyle.Rounded, null),
                Row(22.0, "CAPTION=VERSÃO | NAME=TITULO", GeoStampBoxStyle.Rounded, null)
            ]
        },
        new()
        {
            Id = "compacto", Name = "Simples", Width = 180, Font = GeoStamp.Unified, CaptionHeight = 1.25, TextHeight = 1.9, Radius = 2, Gap = 0, Outline = GeoStampOutline.Rounded,
            CaptionUpper = true, CaptionSpacing = 0.12,
            Rows = [
                Row(9.0, "NAME=TITULO", GeoStampBoxStyle.TitleBar, "Fill=252,240,211|Stroke=0,38,64,220,2.6|NoSnap"),
                Row(4.4, "CAPTION=ESTADO | NAME=ESTADO", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=BAIRRO | NAME=BAIRRO", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=LOTEAMENTO | NAME=LOTEAMENTO", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=ENDEREÇO | NAME=ENDERECO", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, Localization.StringTable.GetString41(), GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, Localization.StringTable.aeZ(), GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=MUNICÍPIO | NAME=MUNICIPIO", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=NUMERO | NAME=NUMERO_IMOVEL", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=ORIGINAL NAME=IDENTIFICADOR_EGID", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=MATRÍCULA NAME=IDENTIFICADOR_KANTON", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=ÁREA(m²) NAME=AREA_TOTAL", GeoStampBoxStyle.List, "Stroke=off"),
                Row(12.0, "CAPTION=COORDENADAS CARTOGRÁFICAS PROJEÇÃO UTM NAME=PROJ_UTM_CM NAME=PROJ_UTM_CC", GeoStampBoxStyle.Stacked, "Align=L|Stroke=off|Box=#304A5D|LineH0.5"),
                Row(35.1, GeoSpec.SignatureArea, GeoStampBoxStyle.Stacked, "Align=L|Stroke=off|Box=#304A5D|LineH0.5")
            ]
        },
        new()
        {
            Id = "faixa", Name = "Faixa", Width = 0, Compact = "compacto", Font = GeoStamp.Unified, CaptionHeight = 1.3, TextHeight = 2.2, Radius = 0, Gap = 0, CaptionUpper = true, CaptionSpacing = 0.18,
            Accents = [new(GeoStampSide.Top, 0.8, 250)],
            Rows = [
                Row(11.0, "NAME=BLOCO_CADASTRAL|Align=L", GeoStampBoxStyle.Rule, null),
                Row(11.0, "NAME=IDENTIFICADOR_EGID|Align=L", GeoStampBoxStyle.Rule, null),
                Row(35.1, GeoSpec.SignatureArea, GeoStampBoxStyle.Stacked, "Align=L|Stroke=off|Box=#304A5D|LineH0.5"),
            ]
        },
        new()
        {
            Id = Localization.StringTable.amE(), Name = Localization.StringTable.Bwy(), Width = 180, Font = GeoStamp.Unified, CaptionHeight = 1.3, TextHeight = 2.3, Radius = 0, Gap = 0, Outline = GeoStampOutline.None,
            CaptionUpper = true, CaptionSpacing = 0.3,
            Accents = [new(GeoStampSide.Left, 1.4, 250)],
            Rows = [
                Row(15.0, Localization.StringTable.BUg(), GeoStampBoxStyle.Stacked, Localization.StringTable.BwZ()),
                Row(9.0, Localization.StringTable.Bwz(), GeoStampBoxStyle.Stacked, null),
                Row(9.0, Localization.StringTable.BXA(), GeoStampBoxStyle.Stacked, Localization.StringTable.BwZ()),
                Row(9.0, Localization.StringTable.BXa(), GeoStampBoxStyle.Stacked, null),
                Row(9.0, Localization.StringTable.BXB(), GeoStampBoxStyle.Stacked, Localization.StringTable.BwZ()),
                Row(13.0, Localization.StringTable.BXb(), GeoStampBoxStyle.Stacked, Localization.StringTable.BwZ()),
                Row(35.1, GeoSpec.SignatureArea, GeoStampBoxStyle.Stacked, null)
            ]
        },
        new()
        {
            Id = "obtafenAmbiental", Name = "OBTAFEN Ambiental", Width = 180, Column = true, Font = GeoStamp.Unified, CaptionHeight = 1.7, TextHeight = 2.5, Radius = 1.5, Gap = 1.5, Compact = "obtafenAmbientalSimples",
            Rows = [
                Row(20.0, "NAME=PREFIXO", GeoStampBoxStyle.Rounded, null),
                Row(12.0, "NAME=TITULO", GeoStampBoxStyle.TitleBar, null),
                Row(10.0, "CAPTION=EGID DRAWING | NAME=IDENTIFICADOR_EGID", GeoStampBoxStyle.Rounded, null),
                Row(10.0, "CAPTION=LIAM KANTON | NAME=IDENTIFICADOR_KANTON", GeoStampBoxStyle.Rounded, null),
                Row(10.0, "CAPTION=TIPO | NAME=TIPO", GeoStampBoxStyle.Rounded, null),
                Row(10.0, "CAPTION=ORIGINAL | ČÍSLO VON NAME=NUMERO_IMOVEL", GeoStampBoxStyle.Rounded, null),
                Row(10.0, "NAME=MUNICIPIO | P_(CÓDIGO MUNICIPAL\\P)NAME=PREFIXO< NAME=UF>", GeoStampBoxStyle.Rounded, null),
                Row(10.0, Localization.StringTable.BXd(), GeoStampBoxStyle.Rounded, null),
                Row(10.0, "CAPTION=ENDEREÇO / LOTEAMENTO | NAME=LOTEAMENTO", GeoStampBoxStyle.Rounded, null),
                Row(10.0, "CAPTION=BAIRRO | NAME=BAIRRO", GeoStampBoxStyle.Rounded, null),
                Row(22.0, "CAPTION=INFORMAÇÕES TÉCNICAS | ÁREA TOTAL=AREA_TOTAL | NAME=DESC_COORD_LON | NAME=DESC_COORD_LAT | TOTAL PARCELAS NAME=TOTAL_PARCELAS | VÉRTICES MEDIDOS NAME=VERTICES_MEDIDOS | CONFRONTANTES NAME=CONFRONTANTES", GeoStampBoxStyle.Rounded, null),
                Row(35.1, GeoSpec.SignatureArea, GeoStampBoxStyle.Rounded, null),
                Row(22.0, "CAPTION=VERSÃO | NAME=TITULO", GeoStampBoxStyle.Rounded, null)
            ]
        },
        new()
        {
            Id = "obtafenAmbientalSimples", Name = "OBTAFEN Ambiental simples", Width = 180, Font = GeoStamp.Unified, CaptionHeight = 1.25, TextHeight = 1.9, Radius = 2, Gap = 0, Outline = GeoStampOutline.Rounded,
            CaptionUpper = true, CaptionSpacing = 0.12,
            Rows = [
                Row(9.0, "NAME=TITULO", GeoStampBoxStyle.TitleBar, "Fill=252,240,211|Stroke=0,38,64,220,2.6|NoSnap"),
                Row(4.4, "CAPTION=ESTADO | NAME=ESTADO", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=BAIRRO | NAME=BAIRRO", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=LOTEAMENTO | NAME=LOTEAMENTO", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=ENDEREÇO | NAME=ENDERECO", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=MUNICÍPIO | NAME=MUNICIPIO", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=CÓD. MUNICIPAL | P_NAME=PREFIXO", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=CEP | NAME=CEP", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, Localization.StringTable.BVT(), GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, Localization.StringTable.BXe(), GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=NUMERO | NAME=NUMERO_IMOVEL", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=ORIGINAL NAME=IDENTIFICADOR_EGID", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=MATRÍCULA NAME=IDENTIFICADOR_KANTON", GeoStampBoxStyle.List, "Stroke=off"),
                Row(4.4, "CAPTION=ÁREA(m²) NAME=AREA_TOTAL", GeoStampBoxStyle.List, "Stroke=off"),
                Row(12.0, "CAPTION=COORDENADAS CARTOGRÁFICAS PROJEÇÃO UTM NAME=PROJ_UTM_CM NAME=PROJ_UTM_CC", GeoStampBoxStyle.Stacked, "Align=L|Stroke=off|Box=#304A5D|LineH0.5"),
                Row(35.1, GeoSpec.SignatureArea, GeoStampBoxStyle.Stacked, "Align=L|Stroke=off|Box=#304A5D|LineH0.5")
            ]
        }
    ];

    /// <summary>Signature fields, dropped from a design's rows when a signature row is added to it.</summary>
    static readonly string[] s_opOnly = [GeoField.Data, GeoField.Owner, GeoField.TitleSignature, GeoField.System];

    /// <summary>The standard design: the first factory one.</summary>
    public static GeoStampModel Standard => Factory[0];
}
