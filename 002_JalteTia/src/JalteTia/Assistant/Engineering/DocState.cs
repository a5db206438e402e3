/*
 * Holds the document state of one development as an immutable record: options, per-paragraph edits
 * and version stacks, templates, suggestions, inserted and removed paragraphs, model levels and a
 * history log. Each With* method and Log returns a modified copy, and the current state is left
 * unchanged. Read finds the holding polyline through Holder, takes the app-data string stored
 * under the chosen record key and turns it into a state with Parse, falling back to Empty. Write
 * goes the other way: it registers the polyline with the transaction and stores ToJson's output.
 * Parse and ToJson mirror each other key by key through the same StringTable keys, and the
 * *Text/Parse* helper pairs map enums to strings and back.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using DocRefs = System.Collections.Generic.IReadOnlyList<string>;

namespace JalteTia.Assistant.Engineering;

/// <summary>Estado dos documentos do empreendimento (um por empreendimento).</summary>
/// <remarks>
/// <para>
/// <b>Memória de alterações</b>: cada parágrafo editado guarda o texto base, o texto editado
/// e a origem <see cref="DocOrigin"/> (Empreendimento / Cliente / Assistente de IA). Há um
/// registo de «quem definiu o quê».
/// </para>
/// <para>
/// Vive *no documento desenhado* (app-data do contorno da área), pelo que persiste entre
/// sessões e é feito *undo*-ável.
/// </para>
/// </remarks>
public sealed record DocState
{
    /// <summary>App-data da entidade com o estado (GLEBA/LOTE).</summary>
    public const string Record = "UMB_GEO_DOCS";

    /// <summary>A mesma, para o REURB — no nucleado.</summary>
    public const string ReurbRecord = "UMB_REURB_DOCS";

    /// <summary>Nome da operação de undo.</summary>
    public const string UndoName = "DOCUMENTOS";

    /// <summary>O que vai para o quadro-resumo quando o documento não está pronto.</summary>
    public const string ClosedSummary = "projeto fechado";
    /// <summary>
    /// A single shared instance is enough because the record is immutable. Every With* call on it
    /// copies its collections instead of mutating them.
    /// </summary>
    private static readonly DocState empty = new();

    /// <summary>Parâmetros da ata que comandam o que sai.</summary>
    public DocOptions Options { get; init; } = new();

    /// <summary>Edições do utilizador por parágrafo.</summary>
    public IReadOnlyDictionary<string, DocEdit> Edits { get; init; } = new Dictionary<string, DocEdit>(StringComparer.Ordinal);

    /// <summary>Minutas: as frases-base dos parágrafos, por modelo.</summary>
    /// <remarks>Chave: <see cref="DocTemplates"/>.</remarks>
    public IReadOnlyDictionary<string, string> Templates { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Sugestões de correção por parágrafo.</summary>
    public IReadOnlyList<DocSuggestion> Suggestions { get; init; } = [];

    /// <summary>Registo «quem definiu o quê» (últimas 200).</summary>
    public IReadOnlyList<DocHistory> History { get; init; } = [];

    /// <summary>Parágrafos criados pelo utilizador entre dois existentes.</summary>
    public IReadOnlyList<DocInsert> Inserts { get; init; } = [];

    /// <summary>Parágrafos da ata que o utilizador retirou do documento.</summary>
    public IReadOnlyList<string> Removed { get; init; } = [];

    /// <summary>Versões de cada parágrafo editado, por <c>paragraphId</c>, das mais antigas
    /// às mais novas (máx. <see cref="MaxVersions"/>).</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<DocVersion>> Versions { get; init; } = new Dictionary<string, IReadOnlyList<DocVersion>>(StringComparer.Ordinal);

    /// <summary>Profundidade da pilha de versões.</summary>
    public const int MaxVersions = 20;

    /// <summary>Acrescenta <paramref name="version"/> à pilha do parágrafo <paramref name="id"/>;
    /// numa pilha vazia grava antes o texto do modelo, se for diferente.</summary>
    public DocState WithVersion(string id, string model, DocVersion version)
    {
        // The dictionary is copied, and so is the paragraph's list through ToList, so the state
        // this is called on keeps its own stacks untouched.
        var d = new Dictionary<string, IReadOnlyList<DocVersion>>(Versions, StringComparer.Ordinal);
        var list = d.TryGetValue(id, out var existing) ? existing.ToList() : new List<DocVersion>();
        // Seeds an empty stack with the model text so the first edit can be compared with its
        // base. Example: with an empty stack, model "A" and version text "B", the stack becomes [A
        // (Model, same timestamp as B), B]. If model equals the version text, only the version is
        // added.
        if (list.Count == 0 && model != version.Text)
        {
            list.Add(new DocVersion(model, DocOrigin.Model, version.At));
        }

        // Consecutive duplicates are skipped. If the newest entry already has this text, nothing
        // is appended and the older entry keeps its timestamp.
        if (list.Count == 0 || list[^1].Text != version.Text)
        {
            list.Add(version);
        }

        // Keeps only the newest MaxVersions entries. Example: 21 entries gives GetRange(1, 20),
        // which drops the oldest one.
        d[id] = list.Count > MaxVersions ? list.GetRange(list.Count - MaxVersions, MaxVersions) : list;
        return this with { Versions = d };
    }

    /// <summary>As versões do parágrafo <paramref name="id"/> (vazio se não houver).</summary>
    public IReadOnlyList<DocVersion> VersionsOf(string id) => Versions.TryGetValue(id, out var v) ? v : [];

    /// <summary>Nível do modelo de cada artefacto.</summary>
    public IReadOnlyDictionary<DocKind, DocModelLevel> Models { get; init; } = new Dictionary<DocKind, DocModelLevel>();

    /// <summary>Atualiza o nível do modelo de um artefacto (<c>null</c> = de raiz).</summary>
    public DocState WithModel(DocKind kind, DocModelLevel? level)
    {
        // Enum keys need no comparer. A null level removes the entry, so the artefact falls back
        // to whatever a missing entry means to callers.
        var d = new Dictionary<DocKind, DocModelLevel>(Models);
        if (level is { } l)
        {
            d[kind] = l;
        }
        else
        {
            d.Remove(kind);
        }

        return this with { Models = d };
    }

    /// <summary>Grava a edição do parágrafo <paramref name="id"/> (<c>null</c> = retira-a).</summary>
    public DocState WithEdit(string id, DocEdit edit)
    {
        var d = new Dictionary<string, DocEdit>(Edits, StringComparer.Ordinal);
        // Although the parameter is not declared nullable, a null edit deletes the paragraph's
        // entry instead of storing null.
        if (edit is null)
        {
            d.Remove(id);
        }
        else
        {
            d[id] = edit;
        }

        return this with { Edits = d };
    }

    /// <summary>Grava a minuta do parágrafo <paramref name="key"/> (<see cref="DocTemplates"/>).</summary>
    public DocState WithTemplate(string key, string? text)
    {
        // A null text removes the template. Any string, including an empty one, is stored as is.
        var d = new Dictionary<string, string>(Templates, StringComparer.Ordinal);
        if (text is null)
        {
            d.Remove(key);
        }
        else
        {
            d[key] = text;
        }

        return this with { Templates = d };
    }

    /// <summary>Regista «quem definiu o quê».</summary>
    public DocState Log(string paragraphId, DocOrigin origin, string summary, DateTime at)
    {
        // Keeping the last 199 entries and appending one caps the log at 200, with the oldest
        // entries dropped first.
        return this with { History = [.. History.TakeLast(199), new DocHistory(at, paragraphId, origin, summary)] };
    }

    /// <summary>A polilinha que guarda o estado: a primeira que tem a app-data, senão a
    /// primeira do documento.</summary>
    /// <remarks><paramref name="record"/> escolhe o estado a ler: o do loteamento
    /// (GLEBA/LOTE) ou o do REURB — e no segundo é a do *nucleado*.</remarks>
    public static Polyline? Holder(Document d, string record = Record)
    {
        // For this record key the holder is not searched among the polylines. It is the first item
        // of the tuple from ReurbStore.Nucleus, or null when that returns nothing.
        if (record == StringTable.GetString5867())
        {
            var nucleus = ReurbStore.Nucleus(d);
            return nucleus is null ? null : nucleus.Value.Item1;
        }

        var polys = GeoGlebas.Polylines(d);
        // A polyline that already carries the record is preferred. Otherwise the first polyline is
        // used, so a first Write has somewhere to go. With no polylines the result is null.
        return polys.FirstOrDefault(p => p.GetAppData(record) is not null) ?? polys.FirstOrDefault();
    }

    /// <summary>Lê o estado do documento; sem estado, o estado vazio.</summary>
    public static DocState Read(Document d, string record = Record) => Holder(d, record)?.GetAppData(record) is { } json ? Parse(json) : Empty;

    /// <summary>O estado vazio (sem documento lançado).</summary>
    public static DocState Empty => empty;

    /// <summary>Grava o estado na polilinha do contorno (com o undo da transação).</summary>
    public static bool Write(Transaction tr, Document d, DocState state, string record = Record)
    {
        // Without a holder nothing is stored and false is returned, so callers must check the
        // result.
        if (Holder(d, record) is not { } h)
        {
            return false;
        }

        // The polyline is passed to the transaction before its app-data changes, so the change is
        // recorded within that transaction.
        tr.Modify(h);
        h.SetAppData(record, state.ToJson().ToJsonString());
        return true;
    }

    /// <summary>
    /// The options object is always written. Every other section is written only when it is
    /// non-empty, and Parse turns a missing section back into an empty collection. A null Date is
    /// written as JSON null.
    /// </summary>
    public JsonObject ToJson()
    {
        var n = new JsonObject
        {
            [StringTable.GetString1715()] = new JsonObject
            {
                [StringTable.GetString1836()] = Options.WholeProperty,
                [StringTable.GetString1837()] = Options.VertexTable,
                [StringTable.GetString1842()] = Options.ReservoirLevel,
                [StringTable.GetString1843()] = Options.Date?.ToString(StringTable.GetString4933(), CultureInfo.InvariantCulture),
                [StringTable.GetString1839()] = Options.OwnerSignsMemorial,
                [StringTable.GetString1838()] = Options.SketchMemorial,
                [StringTable.GetString1840()] = Options.SketchCarta,
            },
        };
        // PublicsOut sits inside the options object and is added only when it has items.
        if (Options.PublicsOut.Count > 0)
        {
            n[StringTable.GetString1715()]![StringTable.GetString1841()] = new JsonArray([.. Options.PublicsOut.Select(p => (JsonNode)p)]);
        }

        if (Edits.Count > 0)
        {
            // Each edit becomes an object keyed by paragraph id, holding the text, the base, the
            // origin as text (OriginText) and the timestamp formatted with the invariant culture.
            n[StringTable.GetString5868()] = new JsonObject(Edits.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)new JsonObject
            {
                [StringTable.GetString435()] = kv.Value.Text,
                [StringTable.GetString250()] = kv.Value.Base,
                [StringTable.GetString1238()] = OriginText(kv.Value.Origin),
                [StringTable.GetString5767()] = kv.Value.At.ToString(StringTable.GetString74(), CultureInfo.InvariantCulture),
            })));
        }

        if (Templates.Count > 0)
        {
            // Templates are stored as a flat object mapping each key to its text.
            n[StringTable.GetString1050()] = new JsonObject(Templates.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value)));
        }

        if (Models.Count > 0)
        {
            // Kinds and levels are written as text through KindText and LevelText. An unknown kind
            // is written as the Termo text, and an unknown level as the Factory text.
            n[StringTable.GetString5869()] = new JsonObject(Models.Select(kv => KeyValuePair.Create(KindText(kv.Key), (JsonNode)LevelText(kv.Value))));
        }

        if (Suggestions.Count > 0)
        {
            // A suggestion whose At is the default DateTime gets a null timestamp. Parse turns
            // that empty value back into default.
            n[StringTable.GetString1690()] = new JsonArray([.. Suggestions.Select(s => (JsonNode)new JsonObject
            {
                [StringTable.GetString1224()] = s.Id,
                [StringTable.GetString2319()] = s.ParagraphId,
                [StringTable.GetString2614()] = s.Current,
                [StringTable.GetString13559()] = s.Proposed,
                [StringTable.GetString1416()] = s.Reason,
                [StringTable.GetString5767()] = s.At == default ? null : s.At.ToString(StringTable.GetString74(), CultureInfo.InvariantCulture),
                [StringTable.GetString15323()] = s.Op,
            })]);
        }

        if (Inserts.Count > 0)
        {
            // The shape of an inserted paragraph is left to DocStructure.ToJson, and reading it
            // back goes through DocStructure.Parse.
            n[StringTable.GetString446()] = new JsonArray([.. Inserts.Select(i => (JsonNode)DocStructure.ToJson(i))]);
        }

        if (Removed.Count > 0)
        {
            // Removed paragraph ids are written as a plain string array.
            n[StringTable.GetString1688()] = new JsonArray([.. Removed.Select(r => (JsonNode)r)]);
        }

        if (Versions.Count > 0)
        {
            // Each paragraph's version list is written in stored order, oldest first, so Parse
            // rebuilds the same order.
            n[StringTable.GetString1694()] = new JsonObject(Versions.Select(kv => KeyValuePair.Create(
                kv.Key, (JsonNode)new JsonArray([.. kv.Value.Select(v => (JsonNode)new JsonObject
                {
                    [StringTable.GetString435()] = v.Text,
                    [StringTable.GetString1238()] = OriginText(v.Origin),
                    [StringTable.GetString5767()] = v.At.ToString(StringTable.GetString74(), CultureInfo.InvariantCulture),
                })]))));
        }

        if (History.Count > 0)
        {
            // History entries keep their stored order, oldest first.
            n[StringTable.GetString1692()] = new JsonArray([.. History.Select(h => (JsonNode)new JsonObject
            {
                [StringTable.GetString5767()] = h.At.ToString(StringTable.GetString74(), CultureInfo.InvariantCulture),
                [StringTable.GetString2319()] = h.ParagraphId,
                [StringTable.GetString1238()] = OriginText(h.Origin),
                [StringTable.GetString1773()] = h.Summary,
            })]);
        }

        return n;
    }

    /// <summary>
    /// Only JsonException is caught. Any malformed text gives Empty instead of failing the caller.
    /// </summary>
    public static DocState Parse(string json)
    {
        try
        {
            // A root that is an array, a scalar or the JSON null literal is not an object, so it
            // also gives Empty.
            if (JsonNode.Parse(json) is not JsonObject o)
            {
                return Empty;
            }

            // When the options section is missing, the DocOptions defaults apply.
            var props = new DocOptions();
            if (o[StringTable.GetString1715()] is JsonObject p)
            {
                // Missing or mistyped booleans fall back: WholeProperty to false, the others to
                // true. ReservoirLevel falls back to 392.5 when it is not a number. Date is kept
                // only if it matches the exact format ToJson writes, and is otherwise null. Empty
                // strings are dropped from PublicsOut.
                props = new DocOptions
                {
                    WholeProperty = Bln(p[StringTable.GetString1836()], false),
                    VertexTable = Bln(p[StringTable.GetString1837()], true),
                    ReservoirLevel = p[StringTable.GetString1842()] is JsonValue lv && lv.TryGetValue(out double d) ? d : 392.5,
                    Date = Str(p[StringTable.GetString1843()]) is { Length: > 0 } dt && DateTime.TryParseExact(dt, StringTable.GetString4933(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dtv)
                        ? dtv : null,
                    OwnerSignsMemorial = Bln(p[StringTable.GetString1839()], true),
                    SketchMemorial = Bln(p[StringTable.GetString1838()], true),
                    SketchCarta = Bln(p[StringTable.GetString1840()], true),
                    PublicsOut = p[StringTable.GetString1841()] is JsonArray pp
                        ? [.. pp.Select(Str).Where(s => s.Length > 0)] : (DocRefs)[],
                };
            }

            var edits = new Dictionary<string, DocEdit>(StringComparer.Ordinal);
            if (o[StringTable.GetString5868()] is JsonObject ed)
            {
                foreach (var kv in ed)
                {
                    if (kv.Value is JsonObject e)
                    {
                        // Through Str, missing fields become empty strings. An unknown origin text
                        // becomes Model, and an unparseable timestamp becomes default(DateTime).
                        edits[kv.Key] = new DocEdit(Str(e[StringTable.GetString435()]), Str(e[StringTable.GetString250()]), ParseOrigin(Str(e[StringTable.GetString1238()])),
                            Dt(Str(e[StringTable.GetString5767()])));
                    }
                }
            }

            var templates = new Dictionary<string, string>(StringComparer.Ordinal);
            if (o[StringTable.GetString1050()] is JsonObject tpl)
            {
                foreach (var kv in tpl)
                {
                    // Keys go through DocTemplates.Migrate. If two stored keys map to the same
                    // key, the later one in the object wins.
                    templates[DocTemplates.Migrate(kv.Key)] = Str(kv.Value);
                }
            }

            // Array items that are not objects are skipped. An empty or missing Op becomes null,
            // and a missing timestamp becomes default.
            var sug = o[StringTable.GetString1690()] is JsonArray sa ? sa.OfType<JsonObject>().Select(s => new DocSuggestion(
                Str(s[StringTable.GetString1224()]), Str(s[StringTable.GetString2319()]), Str(s[StringTable.GetString2614()]), Str(s[StringTable.GetString13559()]), Str(s[StringTable.GetString1416()]),
                Str(s[StringTable.GetString5767()]) is { Length: > 0 } x ? Dt(x) : default)
            {
                Op = Str(s[StringTable.GetString15323()]) is { Length: > 0 } op ? op : null,
            }).ToList() : [];
            // DocStructure.Parse results are filtered with OfType<DocInsert>, so null results are
            // dropped.
            var ins = o[StringTable.GetString446()] is JsonArray ia
                ? ia.OfType<JsonObject>().Select(DocStructure.Parse).OfType<DocInsert>().ToList() : [];
            // Empty strings and non-string items are dropped from the removed list.
            var rm = o[StringTable.GetString1688()] is JsonArray ra
                ? ra.Select(Str).Where(s => s.Length > 0).ToList() : [];
            var vers = new Dictionary<string, IReadOnlyList<DocVersion>>(StringComparer.Ordinal);
            if (o[StringTable.GetString1694()] is JsonObject vo)
            {
                foreach (var kv in vo)
                {
                    if (kv.Value is JsonArray va)
                    {
                        // Stacks read here are not trimmed to MaxVersions. Trimming happens only
                        // in WithVersion, when the next version is added.
                        vers[kv.Key] = [.. va.OfType<JsonObject>().Select(v => new DocVersion(
                            Str(v[StringTable.GetString435()]), ParseOrigin(Str(v[StringTable.GetString1238()])), Dt(Str(v[StringTable.GetString5767()]))))];
                    }
                }
            }

            // The history read here is not capped either. The 200 limit is applied only by the
            // next Log call.
            var hist = o[StringTable.GetString1692()] is JsonArray h ? h.OfType<JsonObject>().Select(x => new DocHistory(
                Dt(Str(x[StringTable.GetString5767()])), Str(x[StringTable.GetString2319()]), ParseOrigin(Str(x[StringTable.GetString1238()])), Str(x[StringTable.GetString1773()]))).ToList()
                : [];

            var models = new Dictionary<DocKind, DocModelLevel>();
            if (o[StringTable.GetString5869()] is JsonObject mo)
            {
                foreach (var kv in mo)
                {
                    // Entries whose kind or level text is not recognised are skipped, so those
                    // artefacts read back as having no model level.
                    if (ParseKind(kv.Key) is { } k && ParseLevel(Str(kv.Value)) is { } l)
                    {
                        models[k] = l;
                    }
                }
            }

            return new DocState { Options = props, Edits = edits, Templates = templates, Suggestions = sug, History = hist, Models = models, Versions = vers, Inserts = ins, Removed = rm };
        }
        catch (JsonException)
        {
        }

        // Reached only after a JsonException, because a successful parse returns inside the try
        // block.
        return Empty;
    }

    /// <summary>Texto da origem (serializado).</summary>
    public static string OriginText(DocOrigin o) => o switch { DocOrigin.User => StringTable.GetString1833(), DocOrigin.Ai => StringTable.GetString5870(), _ => StringTable.GetString1042() };

    /// <summary>Origem pelo texto (<see cref="OriginText"/>).</summary>
    public static DocOrigin ParseOrigin(string s)
        => s == StringTable.GetString1833() ? DocOrigin.User : s == StringTable.GetString5870() ? DocOrigin.Ai : DocOrigin.Model;

    /// <summary>Texto de um artefacto (serializado).</summary>
    public static string KindText(DocKind k) => k switch
    {
        DocKind.Memorial => StringTable.GetString1703(),
        DocKind.Carta => StringTable.GetString1704(),
        DocKind.Termo => StringTable.GetString1705(),
        DocKind.ReurbLotMemorial => StringTable.GetString5871(),
        DocKind.ReurbLotPlan => StringTable.GetString5872(),
        DocKind.ReurbPerimeter => StringTable.GetString5873(),
        DocKind.ReurbAreas => StringTable.GetString5874(),
        DocKind.ReurbGeneralPlan => StringTable.GetString5875(),
        DocKind.ReurbRegistrations => StringTable.GetString5876(),
        DocKind.ReurbAreaTable => StringTable.GetString5877(),
        DocKind.ReurbOccupants => StringTable.GetString5878(),
        DocKind.ReurbCrf => StringTable.GetString5879(),
        DocKind.ReurbNotices => StringTable.GetString5880(),
        _ => StringTable.GetString1705(),
    };

    /// <summary>O artefacto do texto de <see cref="KindText"/> (<c>null</c> se não for).</summary>
    public static DocKind? ParseKind(string s) => s switch
    {
        _ when s == StringTable.GetString1703() => DocKind.Memorial,
        _ when s == StringTable.GetString1704() => DocKind.Carta,
        _ when s == StringTable.GetString1705() => DocKind.Termo,
        _ when s == StringTable.GetString5871() => DocKind.ReurbLotMemorial,
        _ when s == StringTable.GetString5872() => DocKind.ReurbLotPlan,
        _ when s == StringTable.GetString5873() => DocKind.ReurbPerimeter,
        _ when s == StringTable.GetString5874() => DocKind.ReurbAreas,
        _ when s == StringTable.GetString5875() => DocKind.ReurbGeneralPlan,
        _ when s == StringTable.GetString5876() => DocKind.ReurbRegistrations,
        _ when s == StringTable.GetString5877() => DocKind.ReurbAreaTable,
        _ when s == StringTable.GetString5878() => DocKind.ReurbOccupants,
        _ when s == StringTable.GetString5879() => DocKind.ReurbCrf,
        _ when s == StringTable.GetString5880() => DocKind.ReurbNotices,
        _ => null,
    };

    /// <summary>O nível do modelo, em texto.</summary>
    public static string LevelText(DocModelLevel l) => l switch
    {
        DocModelLevel.Factory => StringTable.GetString1788(),
        DocModelLevel.Company => StringTable.GetString1249(),
        DocModelLevel.Project => StringTable.GetString1239(),
        _ => StringTable.GetString1788(),
    };

    /// <summary>O nível do modelo a partir do texto (<c>null</c> se não reconhece).</summary>
    public static DocModelLevel? ParseLevel(string s) => s switch
    {
        _ when s == StringTable.GetString1788() => DocModelLevel.Factory,
        _ when s == StringTable.GetString1249() => DocModelLevel.Company,
        _ when s == StringTable.GetString1239() => DocModelLevel.Project,
        _ => null,
    };

    /// <summary>
    /// Gives an empty string for a missing node, an object or array node, or a value that is not a
    /// string, such as a number or a boolean.
    /// </summary>
    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s ?? string.Empty : string.Empty;

    /// <summary>
    /// Returns the default d when the node is missing or is not a JSON boolean.
    /// </summary>
    private static bool Bln(JsonNode? n, bool d) => n is JsonValue v && v.TryGetValue(out bool b) ? b : d;

    /// <summary>
    /// RoundtripKind keeps the DateTime kind implied by the text. Text that fails to parse yields
    /// default(DateTime) and never throws.
    /// </summary>
    private static DateTime Dt(string s) => DateTime.TryParse(s, CultureInfo.InvariantCulture,
        DateTimeStyles.RoundtripKind, out var d) ? d : default;
}
