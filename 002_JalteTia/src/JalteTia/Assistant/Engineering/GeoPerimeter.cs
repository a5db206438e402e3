using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Glebas: contorno de polilinha fechada com dados por vértice e por trecho,
/// marcas de limite entre confrontantes e pontilhadas das divisas.
/// </summary>
public static partial class GeoPerimeter
{
    public const string RecordName = "UMB_GEO";
    public const string ConfrontanteRecordName = "UMB_GEO_CONFRONTANTE";
    public const string PerimeterLayer = "UMB-GEO-PERIMETRO";
    public const string ConfrontanteLayer = "UMB-GEO-CONFRONTANTE";

    /// <summary>
    /// Registro das marcas de limite entre confrontantes.
    /// </summary>
    public const string LimitMarkRecordName = "UMB_GEO_MARCA_LIMITE";
    public const string LimitMarkLayer = "UMB-GEO-LIMITE-CONFRONTANTE";
    public const string LimitMarkLegend = "Limite entre confrontantes";

    /// <summary>
    /// Fator de papel aplicado à escala do tipo de linha das confrontantes.
    /// </summary>
    public const double DashPaperFactor = 0.3;

    /// <summary>
    /// Folga do vínculo, em metros.
    /// </summary>
    public const double ReferenceTolerance = 0.5;

    private static int pendingRedraws;
    private static Action<Transaction, EditorSession, int>? surveyEdited;

    /// <summary>
    /// Valor usado quando a gleba não registra se as marcas estão ligadas.
    /// </summary>
    public static bool DefaultLimitMarks
    {
        get => defaultLimitMarks;
        set => defaultLimitMarks = value;
    }

    /// <summary>
    /// Comprimento das marcas em milímetros de papel.
    /// </summary>
    public static double LimitMarkMm
    {
        get => labelOffset;
        set => labelOffset = value;
    }

    /// <summary>
    /// Tipos de linha das divisas, por grupo de limite.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LimitLineTypes
    {
        get => limitLineTypeMap;
        set => limitLineTypeMap = value;
    }

    /// <summary>
    /// O grupo do limite, ou <c>null</c> se não for conhecido.
    /// </summary>
    public static string? LimitGroup(string limit)
    {
        // Any code starting with "GR" belongs to the "GR" group, whatever follows.
        string norm = (limit ?? "").Trim().ToUpperInvariant();
        if (norm.StartsWith("GR", StringComparison.Ordinal)) return "GR";
        return LimitGroups.Contains(norm) ? norm : null;
    }

    /// <summary>
    /// O tipo de linha do limite, ou «CONTINUOUS» quando não houver.
    /// </summary>
    public static string LineTypeOfLimit(string limit)
    {
        string? group = LimitGroup(limit);
        // The user map is tried before the built-in defaults. A group mapped to an empty string
        // also falls back to «CONTINUOUS».
        return group != null && (LimitLineTypes.TryGetValue(group, out string? lt) || DefaultLimitLineTypes.TryGetValue(group, out lt)) && lt.Length > 0
            ? lt : "CONTINUOUS";
    }

    /// <summary>
    /// Fator global dos tipos de linha do documento.
    /// </summary>
    public static double GlobalLineTypeScale(Document d)
    {
        double g = d.Settings.LineTypeScale;
        // A zero or negative document scale is treated as 1, so the division in
        // `ConfrontanteLineTypeScale` stays finite.
        return g > 0 ? g : 1.0;
    }

    /// <summary>
    /// The paper factor times the project scale, taken out of the document's global line-type
    /// scale. For example, at 1:2000 with metres as units and a global scale of 1: 0.3 × 2000 /
    /// 1000 / 1 / 1 = 0.6.
    /// </summary>
    public static double ConfrontanteLineTypeScale(Document d) =>
        DashPaperFactor * PointSurvey.ProjectScale(d) / 1000.0 / PaperUnits.MetersPerUnit(d)
        / GlobalLineTypeScale(d);

    /// <summary>
    /// A cor da visualização da entidade, lida do registro da confrontante
    /// ou do registro legado.
    /// </summary>
    public static CadColor? ViewColor(Entity e)
    {
        // The confrontante record takes precedence over the legacy record.
        string? raw = e.GetAppData(ConfrontanteRecordName) ?? e.GetAppData("UMB_GEO_SAR");
        if (raw == null) return null;
        try
        {
            if (JsonNode.Parse(raw) is not JsonObject o) return null;
            // Only indexes 1 to 255 become a colour. Other values, non-integers and invalid JSON
            // all give null.
            if (o["color"] is JsonValue v && v.TryGetValue<int>(out int c) && c is > 0 and < 256)
                return CadColor.FromIndex(c);
        }
        catch (JsonException) { }
        return null;
    }

    // ---------------------------------------------------------------
    // Redesenho das confrontantes das glebas
    // ---------------------------------------------------------------

    /// <summary>
    /// Redesenha as confrontantes de todas as glebas da sessão. Devolve se
    /// havia alguma gleba.
    /// </summary>
    public static bool RedrawConfrontanteLines(EditorSession s, Transaction tr)
    {
        // All states are read before any side lines are rebuilt.
        List<GeoState> states = GeoGlebas.Polylines(s.Document)
                .Select(p => Read(s.Document, p)).OfType<GeoState>().ToList();
        foreach (GeoState g in states)
            RebuildSideLines(s, tr, g);
        return states.Count > 0;
    }

    /// <summary>
    /// Reescreve a escala do tipo de linha das confrontantes já desenhadas
    /// e redesenha as marcas de limite. Devolve a quantidade de polilinhas
    /// modificadas.
    /// </summary>
    public static int RescaleConfrontanteLines(Document d, Transaction tr)
    {
        double desired = ConfrontanteLineTypeScale(d);
        int changed = 0;
        // The list is materialized before any polyline is modified.
        foreach (var p in d.ModelSpace.Entities.OfType<Polyline>()
                 .Where(p => p.GetAppData(ConfrontanteRecordName) is not null).ToList())
        {
            // Polylines already at the desired scale with generation on are not modified. This
            // keeps the transaction free of needless changes.
            if (Math.Abs(p.LineTypeScale - desired) <= 1e-9
                && p.LineTypeGeneration) continue;

            tr.Modify(p);
            p.LineTypeScale = desired;
            p.LineTypeGeneration = true;
            changed++;
        }
        foreach (var state in GeoGlebas.Polylines(d)
                 .Select(p => Read(d, p)).OfType<GeoState>())
            RedrawLimitMarks(d, tr, state);
        return changed;
    }

    /// <summary>
    /// As marcas da gleba seguem o registro da polilinha; sem registro vale
    /// o <c>DefaultLimitMarks</c>.
    /// </summary>
    public static bool LimitMarksOn(GeoState state)
    {
        bool? real = state.Settings.LimitMarks;
        return real ?? DefaultLimitMarks;
    }

    /// <summary>
    /// Lê o registro da gleba ativa; sem gleba vale o <c>DefaultLimitMarks</c>.
    /// </summary>
    public static bool LimitMarksOn(Document d)
    {
        GeoState? state = Read(d);
        return state == null ? DefaultLimitMarks : LimitMarksOn(state);
    }

    public static int SetLimitMarks(Document d, Transaction tr, bool on)
    {
        int n = 0;
        foreach (GeoState state in GeoGlebas.Polylines(d)
                 .Select(p => Read(d, p)).OfType<GeoState>().ToList())
        {
            // The record is also written when it has no explicit value. This fixes the current
            // default on the gleba, so a later change of `DefaultLimitMarks` no longer affects it.
            if (LimitMarksOn(state) != on || state.Settings.LimitMarks == null)
            {
                tr.Modify(state.Polyline);
                state.Polyline.SetAppData(RecordName,
                        SerializeSettings(state.Settings with { LimitMarks = on }, state.Sides));
                // `state` still holds the old settings here, because `with` made a copy. The count
                // therefore covers only glebas whose effective value actually changed.
                n += LimitMarksOn(state) == on ? 0 : 1;
            }
            // The state is read again so the redraw sees the record just written.
            RedrawLimitMarks(d, tr, Read(d, state.Polyline)!);
        }
        return n;
    }

    /// <summary>
    /// Marks belong to a gleba when their record string equals the gleba tag exactly. The tag must
    /// be serialized with the same options in `RedrawLimitMarks`, or old marks stop being found.
    /// </summary>
    public static List<Line> LimitMarks(Document d, GeoState state)
    {
        var tag = new JsonObject();
        GeoGlebas.Tag(tag, state);
        string meta = tag.ToJsonString(AssistantJson.Options);
        return d.ModelSpace.Entities.OfType<Line>()
         .Where(l => l.GetAppData(LimitMarkRecordName) == meta).ToList();
    }

    /// <summary>
    /// Os segmentos das marcas da gleba: um por vértice de mudança com os
    /// dois trechos vizinhos preenchidos, partindo do vértice para fora do
    /// polígono.
    /// </summary>
    public static List<(Vector3d From, Vector3d To)> LimitMarkSegments(Document d, GeoState state)
    {
        int n = state.Vertices.Count;
        var segs = new List<(Vector3d, Vector3d)>();

        if (n < 3) return segs;

        // Converts paper millimetres to drawing units through the project scale. For example, 3 mm
        // at 1:1000 with 1 metre per unit gives a mark 3 units long.
        double scale = LimitMarkMm * PointSurvey.ProjectScale(d)
                / 1000.0 / state.MetersPerUnit;

        double area = 0.0;
        for (int i = 0; i < n; i++)
        {
            var a = state.Vertices[i].Position;
            var b = state.Vertices[(i + 1) % n].Position;
            area += a.X * b.Y - b.X * a.Y;
        }
        // The sign of the shoelace sum gives the turning direction: a positive sum means
        // counter-clockwise. `winding` flips the right-hand normal so that it always points out of
        // the polygon. For the square (0,0),(1,0),(1,1),(0,1) the sum is 2, so winding is 1. The
        // first side's normal is then (0,-1), which points outward.
        double winding = area > 0.0 ? 1.0 : -1.0;

        foreach (int i in ChangeVertices(state))
        {
            // A mark is drawn only where both sides meeting at the vertex carry data. A change
            // next to an empty side gets no mark.
            if (state.Sides[i].IsEmpty || state.Sides[(i - 1 + n) % n].IsEmpty) continue;
            var pos = state.Vertices[i].Position;
            var prev = state.Vertices[(i - 1 + n) % n].Position;
            var next = state.Vertices[(i + 1) % n].Position;
            // a direção da marca é a soma das normais exteriores dos dois trechos
            var n1 = PerpendicularOffset(prev, pos, winding);
            var n2 = PerpendicularOffset(pos, next, winding);
            var tip = n1 + n2;

            // On a hairpin the two normals cancel, so the first side's normal is used alone. If
            // that is also zero because of coincident vertices, no mark is drawn.
            if (tip.Length < 1e-6) tip = n1;
            if (tip.Length < 1e-9) continue;

            tip = tip.Normalize();
            var from = new Vector3d(pos.X, pos.Y, 0.0);
            segs.Add((from, from + tip * scale));
        }

        return segs;
    }

    /// <summary>
    /// The right-hand normal of a→b, unit length and multiplied by the winding. A zero-length side
    /// gives the zero vector.
    /// </summary>
    static Vector3d PerpendicularOffset(Vector3d a, Vector3d b, double winding)
    {
        var d = new Vector3d(b.X - a.X, b.Y - a.Y, 0.0);
        return d.Length < 1e-12
            ? Vector3d.Zero
            : new Vector3d(d.Y, -d.X, 0.0).Normalize() * winding;
    }

    // ---------------------------------------------------------------
    // Redesenho das marcas da gleba: antigas apagadas, novas desenhadas
    // ---------------------------------------------------------------

    internal static void RedrawLimitMarks(Document d, Transaction tr, GeoState state)
    {
        // Old marks are erased before the on/off check, so turning marks off still removes those
        // already drawn.
        var old = LimitMarks(d, state);
        if (old.Count > 0) tr.Erase(old);
        if (!LimitMarksOn(state)) return;

        var ms = LimitMarkSegments(d, state);
        if (ms.Count == 0) return;

        Layer lay = PointSurvey.EnsureLayer(d, tr, "SURVEY-LIMIT-263461214751", 7);
        var tag = new JsonObject();
        GeoGlebas.Tag(tag, state);
        string meta = tag.ToJsonString(AssistantJson.Options);

        foreach ((Vector3d from, Vector3d to) in ms)
        {
            var l = new Line(lay, from, to) { LineWeight = new LineWeight(35) };
            l.SetAppData(LimitMarkRecordName, meta);
            tr.Add(l, d.ModelSpace);
        }
    }

    // ---------------------------------------------------------------
    // Tipos e códigos de limite
    // ---------------------------------------------------------------

    /// <summary>
    /// A chave do tipo, ou <c>null</c> se não for conhecido.
    /// </summary>
    public static string? KindKey(string kind)
    {
        string raw = (kind ?? "").Trim();
        // Blank input gives an empty string, not null. Unknown text gives null, the key of the
        // default tuple. Both the key and the description match ignoring case.
        return raw.Length == 0 ? "" : Kinds.FirstOrDefault(
                k => string.Equals(k.Item1, raw, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(k.Item2, raw, StringComparison.OrdinalIgnoreCase)).Item1;
    }

    public static string? KindLimit(string kind) => KindKey(kind) switch
    {
        "PUBLICO"     => "Área Pública",
        "LIMITROFE"  => "Parte Limítrofe",
        "CONTRIBUINTE" => "Terceiro/Privado",
        _               => null,
    };

    /// <summary>
    /// A descrição do código de limite.
    /// </summary>
    public static string? CodeLimit(string code)
    {
        string norm = (code ?? "").Trim().ToUpperInvariant();
        return norm switch
        {
            "CE" or "CERCA" => "Cerca",
            "MT" or "MATA" => "Mata",
            "ERA" or "ESTRADA" => "Área Pública",
            "VC" or "VCAC" => "Via",
            "CA" or "CANAL" => "Canal",
            "CER" or "RIP" or "CORREGO" or "CÓRREGO" => "Parte Limítrofe",
            _ => null,
        };
    }

    // ---------------------------------------------------------------
    // Leitura da própria polilinha
    // ---------------------------------------------------------------

    public static Polyline? Find(Document d) => GeoGlebas.Active(d);

    /// <summary>
    /// Lê o contorno e devolve o estado, ou <c>null</c> sem polilinha ou
    /// sem registro.
    /// </summary>
    public static GeoState? Read(Document d, Polyline? polyline = null)
    {
        Polyline? p = polyline ?? Find(d);
        if (p is null) return null;

        string? raw = p.GetAppData(RecordName);
        if (raw is null
            || (JsonNode.Parse(raw) as JsonObject) is not { } o)
            return null;

        double mpu = PaperUnits.MetersPerUnit(d);
        var points = PointSurvey.Points(d).ToList();
        // Survey points are searched within 2 metres, converted to drawing units. The `used` set
        // keeps one point from being bound to two vertices.
        var match = new InsertGrid(points, 2.0 / mpu);
        var used = new HashSet<Insert>();
        var verts = new List<GeoVertex>();

        foreach (PolylineVertex v in p.Vertices)
        {
            (Insert? matched, SurveyPoint? point) hit = match.FindNearestPoint(v.Location, used);

            if (hit.matched is not null)
                used.Add(hit.matched);

            // A matched vertex snaps to the survey point's insertion point. An unmatched vertex
            // keeps its own location. Z is flattened to 0 in both cases.
            Vector3d pos = hit.matched is null
                    ? new Vector3d(v.Location.X, v.Location.Y, 0.0)
                    : new Vector3d(hit.matched.InsertPoint.X, hit.matched.InsertPoint.Y, 0.0);

            verts.Add(new GeoVertex(verts.Count, pos, hit.matched, hit.point));
        }

        // Side data is cut or padded with empty sides so there is exactly one side per vertex.
        // Side i runs from vertex i to vertex i+1.
        var side = (o["sides"] as JsonArray ?? new JsonArray())
                .Select(n => GeoSide.FromJson(n)).Take(verts.Count).ToList();

        while (side.Count < verts.Count)
            side.Add(new());

        var settings = new GeoSettings
        {
            Start = (string?)o["start"] == "first" ? PerimeterStart.First : PerimeterStart.North,
            Clockwise = (bool?)o["clockwise"] ?? true,
            Renumber  = (bool?)o["renumber"]  ?? true,
            Credential = (string?)o[nameof(GeoSettings.Credential)],
            Padding   = (int?)o[nameof(GeoSettings.Padding)],
            Separator = (string?)o[nameof(GeoSettings.Separator)],
            Templates = ParseTemplates(o["templates"]),

            Property = o["property"] is JsonObject prop ? SigefProperty.FromJson(prop) : null,
            Id         = (string?)o["id"] ?? "",
            Excluded  = (bool?)o["excluded"] ?? false,
            CardStyle = (string?)o["cardStyle"],
            CardStyles = o["cardStyles"] is JsonArray cards
                         ? [.. cards.Select(GeoCardStyle.FromJson).OfType<GeoCardStyle>()] : null,
            TableModel = GeoTableModel.FromJson(o["tableModel"]),
            StampModel = GeoStampModel.FromJson(o["stampModel"]),
            TextSpecs  = o["textSpecs"] is JsonArray texts
                         ? [.. texts.Select(GeoTextSpec.FromJson).OfType<GeoTextSpec>()] : null,
            LimitMarks = (bool?)o["limitMarks"],
        };

        return new GeoState(
            p, settings, verts, side, PaperUnits.MetersPerUnit(d),
            GeoSgl.Converter(d) ?? GeoSgl.FromProperty(settings.Property, PaperUnits.MetersPerUnit(d)));
    }

    // ---------------------------------------------------------------
    // Sugestão automática das posições do contorno
    // ---------------------------------------------------------------


    public static (List<Vector3d> Positions, string How) AutoPositions(Document d)
    {
        GeoAutoProposal pr = AutoProposal(d, null, null);
        return (pr.Positions, pr.How);
    }

    public static bool IsBaseName(string name) =>
        name.Trim().StartsWith("GeoGleba", StringComparison.OrdinalIgnoreCase);
}
