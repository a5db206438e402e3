using System.Globalization;
using JalteTia.Core.Model;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;
using StringTable = global::Localization.StringTable;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The REURB dialogs: the nucleus, a lot, an area, a street, an occupant, a registration, the
/// found streets and a crossing's owner; each with the trip back from the form onto the record.</summary>
public static partial class ReurbForms
{
    /// <summary>
    /// Each tab name serves as both the tab's key and its title, and fields reference the same
    /// string to land on that tab. Changing a constant therefore moves the tab and its fields
    /// together.
    /// </summary>
    private const string TabNucleus = "Núcleo", TabRegistry = "Cartório", TabTechnician = "Técnico", TabSystem = "Sistema", TabChecks = "Conferência";
    /// <summary>
    /// This is the key of the secret password field. The nucleus Apply returns its text rather than
    /// storing it on the record.
    /// </summary>
    private const string KeyPassword = "senha";
    /// <summary>
    /// A lot form gets one field per side, keyed by this prefix plus the side index, for example
    /// "lado_2". The lot Apply rebuilds exactly that key to read the neighbour back.
    /// </summary>
    private const string SidePrefix = "lado_";
    /// <summary>
    /// Crossing owner fields are keyed by this prefix plus the crossing polyline's handle, for
    /// example "cruzamento_42". CrossingChoices parses the number after the prefix back into the
    /// handle.
    /// </summary>
    private const string CrossingPrefix = "cruzamento_";
    /// <summary>
    /// The keep checkbox of found street i is keyed "rua_" plus i, and the name field of found
    /// street i is keyed "nome_rua_" plus i. Both the Streets form and StreetsKept depend on the
    /// list order matching.
    /// </summary>
    private const string StreetKeep = "rua_";
    private const string StreetName = "nome_rua_";

    // ------------------------------------------------------------ field builders

    private static FormField T(string key, string label, string? value, string tab = "", string section = "", double width = 0, string? tip = null)
        => new() { Key = key, Label = label, Value = value ?? string.Empty, Tab = tab, Section = section, Width = width, Tip = tip };

    /// <summary>
    /// The choice width comes from the rows built from the options, so it follows the option list
    /// rather than a fixed size.
    /// </summary>
    private static FormField C(string key, string label, string? value, IReadOnlyList<ReurbOption> options, string tab = "", string section = "")
    {
        var rows = Options(options);
        return new() { Key = key, Label = label, Kind = FormFieldKind.Choice, Value = value ?? string.Empty, Options = rows, Width = FormWidthOrDefault(rows), Tab = tab, Section = section };
    }

    /// <summary>
    /// A null value shows as an empty box. The field is held at 0 or more with two decimals unless
    /// told otherwise, and Num reads an empty box back as null.
    /// </summary>
    private static FormField N(string key, string label, double? value, string unit, string tab = "", string section = "", int decimals = 2)
        => new() { Key = key, Label = label, Kind = FormFieldKind.Number, Value = value is { } v ? FormField.Num(v) : string.Empty, Unit = unit, Minimum = 0, Decimals = decimals, Width = FormWidths.Short, Tab = tab, Section = section };

    /// <summary>
    /// The checked state travels as FormField.Bool text, which is the same form the found-streets
    /// code compares against when it reads a previous state.
    /// </summary>
    private static FormField B(string key, string label, bool value, string tab = "", string section = "")
        => new() { Key = key, Label = label, Kind = FormFieldKind.Check, Value = FormField.Bool(value), Tab = tab, Section = section };

    /// <summary>
    /// Info fields only display a value. No Apply method reads them back.
    /// </summary>
    private static FormField I(string key, string label, string value, string tab = "", string section = "")
        => new() { Key = key, Label = label, Kind = FormFieldKind.Info, Value = value, Tab = tab, Section = section };

    /// <summary>A number typed in the form, or null when the field was left blank.</summary>
    private static double? Num(FormValues v, string key) => v.Text(key).Length == 0 ? null : v.Number(key);

    /// <summary>Blank text as null (the optional fields of the street records).</summary>
    private static string? Opt(FormValues v, string key) => v.Text(key) is { Length: > 0 } t ? t : null;

    // ------------------------------------------------------------ nucleus

    /// <summary>A new nucleus for the drawing: its project name and the usual thresholds.</summary>
    public static ReurbNucleus Defaults(Document d)
    {
        // An unsaved drawing has no file path, so the new nucleus starts with an empty name.
        // Otherwise it takes the file name without its extension.
        var name = string.IsNullOrEmpty(d.FilePath) ? string.Empty : Path.GetFileNameWithoutExtension(d.FilePath);
        // Only Name is set here. Every other value is whatever ReurbNucleus starts with.
        return new ReurbNucleus { Name = name };
    }

    /// <summary>The nucleus' data: identity, registry, technician, coordinate system and the checks' thresholds.</summary>
    public static FormRequest Nucleus(ReurbNucleus n, LotOutline? outline, double metersPerUnit, bool repick)
    {
        // Area is scaled by the square of metersPerUnit and perimeter by metersPerUnit once. With
        // metersPerUnit 0.001, an area of 2,000,000,000 square units gives 2000 m², and a
        // perimeter of 200,000 units gives 200 m.
        var summary = outline is null ? "contorno não lido"
            : ReurbMemorial.Meters(outline.Area * metersPerUnit * metersPerUnit) + " m² · " + ReurbMemorial.Meters(outline.Perimeter * metersPerUnit) + " m de perímetro";
        // The repick action is offered only when the caller allows it. The password field is given
        // no Value, so it always opens blank whatever protection is stored.
        return new FormRequest
        {
            Name = "reurb-nucleo", Title = "Dados do núcleo", AcceptLabel = "Gravar", Width = 680, Height = 560, LabelWidth = 150, RowSpacing = 4,
            Tabs = [new FormOption(TabNucleus, TabNucleus), new FormOption(TabRegistry, TabRegistry), new FormOption(TabTechnician, TabTechnician),
                new FormOption(TabSystem, TabSystem), new FormOption(TabChecks, TabChecks)],
            Actions = repick ? [new FormOption(StringTable.GetString39(), "Escolher outro contorno")] : [],
            Fields =
            [
                I("contorno", "Contorno", summary, TabNucleus),
                T("nome", "Nome do núcleo", n.Name, TabNucleus),
                T("municipio", "Município", n.Municipality, TabNucleus),
                T("uf", "UF", n.State, TabNucleus, width: FormWidths.Tiny),
                C("modalidade", "Modalidade", n.Modality, ReurbLists.Modalities, TabNucleus),
                C("legitimado", "Legitimação", n.Legitimate, ReurbLists.Legitimates, TabNucleus),
                T("requerente", "Requerente", n.Applicant, TabNucleus),
                new FormField { Key = "matriculas", Label = "Matrículas", Value = string.Join("\n", n.Registrations), Rows = 3, Tab = TabRegistry },
                T("cartorio", "Cartório", n.Office, TabRegistry),
                T("cns", "CNS", n.Cns, TabRegistry, width: FormWidths.Medium),
                T("comarca", "Comarca", n.District, TabRegistry),
                T("processo", "Processo", n.Process, TabRegistry),
                T("aprovacao_data", "Data da aprovação", n.ApprovalDate, TabRegistry, width: FormWidths.Medium),
                T("aprovacao_autoridade", "Autoridade", n.ApprovalAuthority, TabRegistry),
                T("tecnico", "Responsável técnico", n.Technician, TabTechnician),
                T("tecnico_titulo", "Título", n.TechnicianTitle, TabTechnician),
                T("tecnico_registro", "Registro profissional", n.TechnicianRegistry, TabTechnician),
                T("art", "ART/RRT", n.Art, TabTechnician),
                T("data_levantamento", "Data do levantamento", n.SurveyDate, TabTechnician, width: FormWidths.Medium),
                new FormField { Key = KeyPassword, Label = "Senha dos dados pessoais", Secret = true, Tab = TabTechnician, Tip = "Em branco mantém a proteção como está." },
                C("sistema", "Sistema", n.System, ReurbLists.Systems, TabSystem),
                T("fuso", "Fuso", n.Zone, TabSystem, width: FormWidths.Tiny),
                T("ptl_latitude", "Latitude da origem", n.PtlLatitude, TabSystem),
                T("ptl_longitude", "Longitude da origem", n.PtlLongitude, TabSystem),
                T("ptl_altitude", "Altitude da origem", n.PtlHeight, TabSystem),
                T("ptl_e", "E da origem", n.PtlEast, TabSystem),
                T("ptl_n", "N da origem", n.PtlNorth, TabSystem),
                T("sistema_texto", "Descrição do sistema", n.SystemText, TabSystem),
                T("formato_planta", "Formato da planta", n.PlanFormat, TabSystem),
                B("mostrar_quadra", "Quadra no rótulo do lote", n.ShowQuadraOnLabel, TabSystem),
                N("tolerancia_fresta", "Tolerância de fresta", n.GapTolerance, "m", TabChecks),
                N("lado_minimo", "Lado mínimo", n.MinSide, "m", TabChecks),
                N("area_minima", "Área mínima", n.MinArea, "m²", TabChecks),
                N("limite_via", "Alcance da via", n.StreetReach, "m", TabChecks),
                N("calcada_minima", "Calçada mínima", n.MinSidewalk, "m", TabChecks),
                N("calcada_maxima", "Calçada máxima", n.MaxSidewalk, "m", TabChecks),
                B("cruzamentos_proprios", "Cruzamentos com parcela própria", n.OwnCrossings, TabChecks),
                B("memorial_por_trecho", "Memorial por trecho de via", n.MemorialPerSegment, TabChecks),
            ],
        };
    }

    /// <summary>The form's values onto the nucleus; the new password typed (empty when none).</summary>
    public static string Apply(ReurbNucleus n, FormValues v)
    {
        n.Name = v.Text("nome");
        n.Municipality = v.Text("municipio");
        // The state code is uppercased before storing, so "sp" is saved as "SP".
        n.State = v.Text("uf").ToUpperInvariant();
        // Find yields null for a choice that is not in the list, and the current modality is then
        // kept. Free-text fields below, by contrast, are overwritten even when left blank.
        n.Modality = ReurbLists.Find(ReurbLists.Modalities, v.Text("modalidade")) ?? n.Modality;
        n.Legitimate = ReurbLists.Find(ReurbLists.Legitimates, v.Text("legitimado")) ?? n.Legitimate;
        n.Applicant = v.Text("requerente");
        // The registrations come back as a list, mirroring the newline-joined text the Nucleus
        // form put in its three-row box.
        n.Registrations = [.. v.List("matriculas")];
        n.Office = v.Text("cartorio");
        n.Cns = v.Text("cns");
        n.District = v.Text("comarca");
        n.Process = v.Text("processo");
        n.ApprovalDate = v.Text("aprovacao_data");
        n.ApprovalAuthority = v.Text("aprovacao_autoridade");
        n.Technician = v.Text("tecnico");
        n.TechnicianTitle = v.Text("tecnico_titulo");
        n.TechnicianRegistry = v.Text("tecnico_registro");
        n.Art = v.Text("art");
        n.SurveyDate = v.Text("data_levantamento");
        n.System = ReurbLists.Find(ReurbLists.Systems, v.Text("sistema")) ?? n.System;
        n.Zone = v.Text("fuso");
        n.PtlLatitude = v.Text("ptl_latitude");
        n.PtlLongitude = v.Text("ptl_longitude");
        n.PtlHeight = v.Text("ptl_altitude");
        n.PtlEast = v.Text("ptl_e");
        n.PtlNorth = v.Text("ptl_n");
        n.SystemText = v.Text("sistema_texto");
        // Unlike the other text fields, the plan format is replaced only when something was typed.
        // A blank box keeps the current format.
        if (v.Text("formato_planta").Length > 0) n.PlanFormat = v.Text("formato_planta");
        n.ShowQuadraOnLabel = v.Check("mostrar_quadra");
        // The current threshold is passed as the fallback, so when the form gives no usable number
        // the stored value stays.
        n.GapTolerance = v.Number("tolerancia_fresta", n.GapTolerance);
        n.MinSide = v.Number("lado_minimo", n.MinSide);
        n.MinArea = v.Number("area_minima", n.MinArea);
        n.StreetReach = v.Number("limite_via", n.StreetReach);
        n.MinSidewalk = v.Number("calcada_minima", n.MinSidewalk);
        n.MaxSidewalk = v.Number("calcada_maxima", n.MaxSidewalk);
        n.OwnCrossings = v.Check("cruzamentos_proprios");
        n.MemorialPerSegment = v.Check("memorial_por_trecho");
        // The caller gets the typed password and decides what to do with it. Per the field's tip,
        // an empty string means protection stays as it is.
        return v.Text(KeyPassword);
    }

    // ------------------------------------------------------------ lot

    /// <summary>A lot's data: name, label, use, address, registry, real right and the neighbour of each side.</summary>
    public static FormRequest Lot(ReurbContext ctx, ReurbLot lot, bool mixed)
    {
        // The lot's identity, Quadra and Number, comes from lot itself, while the remaining fields
        // come from its data record d.
        var d = lot.Data;
        // The label choice starts with an empty option meaning the nucleus' own label. When the
        // lot is mixed, the modality offers ReurbLists.LotModalities instead of the nucleus list.
        var fields = new List<FormField>
        {
            T(Quadra, "Quadra", lot.Quadra, section: "Lote", width: FormWidths.Short),
            T(LotNumber, "Lote", lot.Number, section: "Lote", width: FormWidths.Short),
            new() { Key = "rotulo", Label = "Rótulo", Kind = FormFieldKind.Choice, Value = d.LabelKind, Section = "Lote",
                Options = [new FormOption(string.Empty, "o do núcleo"), .. LotLabelStyle.Kinds.Select(k => new FormOption(k.Kind, k.Title))] },
            C(Use, "Uso", d.Use, ReurbLists.Uses, section: "Lote"),
            C(Modality, "Modalidade", d.Modality, mixed ? ReurbLists.LotModalities : ReurbLists.Modalities, section: "Lote"),
            T("logradouro", "Logradouro", d.Street, section: "Endereço"),
            T("numero_casa", "Número", d.HouseNumber, section: "Endereço", width: FormWidths.Short),
            T("bairro", "Bairro", d.Neighborhood, section: "Endereço"),
            T("cep", "CEP", d.PostalCode, section: "Endereço", width: FormWidths.Medium),
            T("matricula", "Matrícula", d.Registration, section: "Registro"),
            T("inscricao", "Inscrição", d.Inscription, section: "Registro"),
            C("direito", "Direito real", d.RealRight, ReurbLists.RealRights, section: "Registro"),
            T("direito_outro", "Outro direito", d.RealRightOther, section: "Registro"),
        };
        // Only a neighbour typed by hand is prefilled. An automatic neighbour appears only as the
        // tip, so a blank box can be told apart from a manual entry.
        foreach (var side in ctx.Sides(lot))
        {
            // The side index is formatted with the invariant culture so the key matches exactly
            // what Apply rebuilds.
            fields.Add(T(SidePrefix + side.Index.ToString(CultureInfo.InvariantCulture), side.Name,
                side.Manual ? side.Neighbor : string.Empty, section: "Confrontantes", tip: side.Auto is { Length: > 0 } a ? "Automático: " + a : null));
        }
        // Besides saving, the form offers a single extra action to change the lot's front.
        return new FormRequest
        {
            Name = "reurb-lote", Title = lot.Title, AcceptLabel = "Gravar", Width = 600, LabelWidth = 120, RowSpacing = 4,
            Actions = [new FormOption(StringTable.GetString3159(), "Mudar a frente")],
            Fields = fields,
        };
    }

    /// <summary>The form's values onto the lot data; the quadra, number and label kind typed.</summary>
    public static (string Quadra, string Number, string LabelKind) Apply(ReurbLotData d, IReadOnlyList<ReurbSide> sides, FormValues v)
    {
        // Use, modality and real right keep their stored values when the chosen text matches
        // nothing in their lists.
        d.Use = ReurbLists.Find(ReurbLists.Uses, v.Text(Use)) ?? d.Use;
        d.Modality = ReurbLists.Find(ReurbLists.Modalities, v.Text(Modality)) ?? d.Modality;
        d.Street = v.Text("logradouro");
        d.HouseNumber = v.Text("numero_casa");
        d.Neighborhood = v.Text("bairro");
        d.PostalCode = v.Text("cep");
        d.Registration = v.Text("matricula");
        d.Inscription = v.Text("inscricao");
        d.RealRight = ReurbLists.Find(ReurbLists.RealRights, v.Text("direito")) ?? d.RealRight;
        d.RealRightOther = v.Text("direito_outro");
        foreach (var side in sides)
        {
            // A typed neighbour is kept for the side; a blank one gives the side back to the automatic reading.
            var key = side.Index.ToString(CultureInfo.InvariantCulture);
            // The same "lado_" plus index key that the Lot form created is read here, one per side
            // passed in.
            var text = v.Text(SidePrefix + key);
            if (text.Length > 0) d.Neighbors[key] = text; else d.Neighbors.Remove(key);
        }
        // Quadra, number and label kind are returned rather than written into d, so renaming and
        // restyling the lot are left to the caller.
        return (v.Text(Quadra), v.Text(LotNumber), v.Text("rotulo"));
    }

    // ------------------------------------------------------------ area

    /// <summary>A public area's kind and name; with lots already drawn, the streets can be generated instead.</summary>
    public static FormRequest Area(ReurbAreaData d, bool hasLots) => new()
    {
        Name = "reurb-area", Title = "Área pública", AcceptLabel = "Marcar", Width = 520, LabelWidth = 110, RowSpacing = 4,
        Actions = hasLots ? [new FormOption(StringTable.aEx(), "Gerar as ruas")] : [],
        Fields =
        [
            C("tipo", "Tipo", d.Kind, ReurbLists.AreaKinds),
            T("nome", "Nome", d.Name),
        ],
    };

    /// <summary>The form's values onto the area data.</summary>
    public static void Apply(ReurbAreaData d, FormValues v)
    {
        // An unmatched kind leaves the area's kind alone, but the name is always overwritten, even
        // when blank.
        d.Kind = ReurbLists.Find(ReurbLists.AreaKinds, v.Text("tipo")) ?? d.Kind;
        d.Name = v.Text("nome");
    }

    // ------------------------------------------------------------ street

    /// <summary>A street's data and, for each crossing it makes, which street owns the crossing.</summary>
    public static FormRequest Via(ReurbContext ctx, ReurbArea area, ReurbVia? via, ReurbAreaData d)
    {
        // The optional street kind and drawing are shown as empty choices when they are null.
        var fields = new List<FormField>
        {
            T("nome", "Nome", d.Name, section: "Via"),
            C("tipo_via", "Tipo", d.StreetKind ?? string.Empty, ReurbStreetKinds.All, section: "Via"),
            T("codigo", "Código", d.Code, section: "Via", width: FormWidths.Medium),
            T("bairro", "Bairro", d.District, section: "Via"),
            N("largura", "Largura", d.Width, "m", section: "Medidas"),
            N("leito", "Leito carroçável", d.Roadway, "m", section: "Medidas"),
            C("desenho", "Desenho", d.Drawing ?? string.Empty, ReurbLists.StreetDrawings, section: "Medidas"),
        };
        // Crossing fields appear only for an existing street. A crossing qualifies when either of
        // its two street keys, A or B, equals this street's key.
        if (via is not null)
        {
            // Each crossing gets a choice between its two streets, keyed by its polyline handle.
            // ReurbStreets.Map is rebuilt from ctx on every call.
            foreach (var x in ReurbStreets.Map(ctx).Crossings.Where(x => x.Data.A == via.Key || x.Data.B == via.Key))
            {
                fields.Add(new FormField
                {
                    Key = CrossingPrefix + x.Polyline.Handle.ToString(CultureInfo.InvariantCulture), Label = x.NameA + " × " + x.NameB,
                    Kind = FormFieldKind.Choice, Value = x.Data.Owner, Section = "Cruzamentos",
                    Options = [new FormOption(x.Data.A, x.NameA), new FormOption(x.Data.B, x.NameB)],
                });
            }
        }
        // The title is the area's street name, which can differ from the d.Name shown in the first
        // field.
        return new FormRequest
        {
            Name = "reurb-via", Title = area.StreetName, AcceptLabel = "Gravar", Width = 560, LabelWidth = 120, RowSpacing = 4, Fields = fields,
        };
    }

    /// <summary>The form's values onto the street data.</summary>
    public static void ApplyVia(ReurbAreaData d, FormValues v)
    {
        // The name is always overwritten. The other text fields go through Opt, so clearing a box
        // stores null.
        d.Name = v.Text("nome");
        d.StreetKind = Opt(v, "tipo_via");
        d.Code = Opt(v, "codigo");
        d.District = Opt(v, "bairro");
        // A cleared width or roadway becomes null rather than 0. For example, an emptied "largura"
        // box leaves d.Width null.
        d.Width = Num(v, "largura");
        d.Roadway = Num(v, "leito");
        // The drawing is the exception: a blank choice keeps the current drawing instead of
        // clearing it.
        d.Drawing = Opt(v, "desenho") ?? d.Drawing;
    }

    /// <summary>The owner chosen for each crossing, by the crossing polyline's handle.</summary>
    public static IReadOnlyDictionary<ulong, string> CrossingChoices(FormValues v)
    {
        // Only the crossing fields reach this dictionary. Other keys fail the prefix test.
        var choices = new Dictionary<ulong, string>();
        foreach (var (key, value) in v.All)
        {
            // NumberStyles.None rejects signs, spaces and separators, so a malformed key is
            // skipped. A blank owner is also skipped, which leaves that crossing out of the
            // result. For example, key "cruzamento_42" with value " Rua A " gives 42 → "Rua A".
            if (key.StartsWith(CrossingPrefix, StringComparison.Ordinal)
                && ulong.TryParse(key.AsSpan(CrossingPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var handle)
                && value.Trim().Length > 0)
                choices[handle] = value.Trim();
        }
        return choices;
    }

    /// <summary>Which of the two streets keeps a crossing.</summary>
    public static FormRequest Crossing(ReurbCrossing x) => new()
    {
        Name = "reurb-cruzamento", Title = x.Title, AcceptLabel = "Gravar", Width = 480, LabelWidth = 110, RowSpacing = 4,
        Fields =
        [
            I("area", "Área", ReurbMemorial.Meters(x.Area) + " m²"),
            new FormField
            {
                Key = StringTable.ResolveText10892(), Label = "Dono", Kind = FormFieldKind.Choice, Value = x.Data.Owner,
                Options = [new FormOption(x.Data.A, x.NameA), new FormOption(x.Data.B, x.NameB), new FormOption(string.Empty, "automático")],
            },
        ],
    };

    // ------------------------------------------------------------ occupant

    /// <summary>Occupant <paramref name="index"/> of <paramref name="count"/> of a lot, with the spouse, and the navigation through the list.</summary>
    public static FormRequest Occupant(ReurbLot lot, ReurbOccupant o, int index, int count, bool single)
    {
        // A placeholder spouse fills the form with blanks when there is none. It is not attached
        // to o here.
        var spouse = o.Spouse ?? new ReurbPerson();
        // When the index is past the end of the list, the position reads "novo"; otherwise index 0
        // of 3 shows "1 de 3".
        var fields = new List<FormField>
        {
            I("posicao", "Ocupante", index < count ? $"{index + 1} de {count}" : "novo"),
            T("nome", "Nome", o.Name, section: "Ocupante"),
            T("cpf", "CPF", o.Cpf, section: "Ocupante", width: FormWidths.Medium),
            T("rg", "RG", o.Rg, section: "Ocupante", width: FormWidths.Medium),
            T("rg_orgao", "Órgão", o.RgIssuer, section: "Ocupante", width: FormWidths.Short),
            T("nacionalidade", "Nacionalidade", o.Nationality, section: "Ocupante"),
            T("profissao", "Profissão", o.Profession, section: "Ocupante"),
            T("mae", "Mãe", o.Mother, section: "Ocupante"),
            T("pai", "Pai", o.Father, section: "Ocupante"),
            C("estado_civil", "Estado civil", o.MaritalStatus, ReurbLists.MaritalStatus, section: "Ocupante"),
            C("regime", "Regime de bens", o.PropertyRegime, ReurbLists.PropertyRegimes, section: "Ocupante"),
            T("endereco", "Endereço", o.Address, section: "Contato"),
            T("telefone", "Telefone", o.Phone, section: "Contato"),
            T("email", "E-mail", o.Email, section: "Contato"),
            T("renda", "Renda", o.Income, section: "Contato"),
        };
        // For a single occupant the spouse section is left out entirely, and Apply notices the
        // absent keys and skips the spouse.
        if (!single)
        {
            fields.AddRange(
            [
                T("conjuge_nome", "Nome", spouse.Name, section: "Cônjuge"),
                T("conjuge_cpf", "CPF", spouse.Cpf, section: "Cônjuge", width: FormWidths.Medium),
                T("conjuge_rg", "RG", spouse.Rg, section: "Cônjuge", width: FormWidths.Medium),
                T("conjuge_profissao", "Profissão", spouse.Profession, section: "Cônjuge"),
            ]);
        }
        // The four navigation actions are Anterior, Próximo, Novo and Remover.
        return new FormRequest
        {
            Name = "reurb-ocupante", Title = lot.Title, AcceptLabel = "Gravar", Width = 600, Height = 560, LabelWidth = 110, RowSpacing = 4,
            Actions = [new FormOption(Txt.T("ReurbCmd.Prev"), "Anterior"), new FormOption(Txt.T("ReurbCmd.Next"), "Próximo"),
                new FormOption(Txt.T("ReurbCmd.New"), "Novo"), new FormOption(Txt.T("ReurbCmd.Remove"), "Remover")],
            Fields = fields,
        };
    }

    /// <summary>The form's values onto the occupant (the spouse only when one was typed).</summary>
    public static void Apply(ReurbOccupant o, FormValues v)
    {
        o.Name = v.Text("nome");
        o.Cpf = v.Text("cpf");
        o.Rg = v.Text("rg");
        o.RgIssuer = v.Text("rg_orgao");
        o.Nationality = v.Text("nacionalidade");
        o.Profession = v.Text("profissao");
        o.Mother = v.Text("mae");
        o.Father = v.Text("pai");
        // Here an unmatched marital status or regime clears the field to empty instead of keeping
        // the old value, unlike the other Apply methods.
        o.MaritalStatus = ReurbLists.Find(ReurbLists.MaritalStatus, v.Text("estado_civil")) ?? string.Empty;
        o.PropertyRegime = ReurbLists.Find(ReurbLists.PropertyRegimes, v.Text("regime")) ?? string.Empty;
        o.Address = v.Text("endereco");
        o.Phone = v.Text("telefone");
        o.Email = v.Text("email");
        o.Income = v.Text("renda");
        // The spouse fields exist only on forms built without single, and their absence stops the
        // copy before the spouse is touched.
        if (!v.All.ContainsKey("conjuge_nome")) return;
        // An existing spouse is edited in place, and a new one is created only when none was
        // stored.
        var spouse = o.Spouse ?? new ReurbPerson();
        spouse.Name = v.Text("conjuge_nome");
        spouse.Cpf = v.Text("conjuge_cpf");
        spouse.Rg = v.Text("conjuge_rg");
        spouse.Profession = v.Text("conjuge_profissao");
        // A spouse left entirely blank is dropped, so clearing every spouse box removes the spouse
        // from the occupant.
        o.Spouse = spouse.IsEmpty ? null : spouse;
    }

    // ------------------------------------------------------------ registration

    /// <summary>The registry offices the drawing's registrations already name.</summary>
    public static IReadOnlyList<string> UsedOffices(Document d)
        => [.. ReurbStore.Registrations(d).Select(r => r.Data.Office.Trim()).Where(o => o.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>A registration's data; the office offers the ones already used.</summary>
    public static FormRequest Registration(ReurbRegistrationData d, IReadOnlyList<string> offices) => new()
    {
        Name = "reurb-matricula", Title = "Matrícula", AcceptLabel = "Marcar", Width = 520, LabelWidth = 110, RowSpacing = 4,
        Actions = [new FormOption(StringTable.ResolveText10900(), "Importar de shapefile")],
        Fields =
        [
            T("matricula", "Matrícula", d.Registration),
            new FormField { Key = "cartorio", Label = "Cartório", Value = d.Office, Kind = offices.Count > 0 ? FormFieldKind.Choice : FormFieldKind.Text,
                Options = [.. offices.Select(o => new FormOption(o, o))] },
            T("cns", "CNS", d.Cns, width: FormWidths.Medium),
            T("proprietario", "Proprietário", d.Owner),
            C("origem", "Origem", d.Source, ReurbLists.RegistrationSources),
        ],
    };

    /// <summary>The form's values onto the registration data.</summary>
    public static void Apply(ReurbRegistrationData d, FormValues v)
    {
        // Registration, office, CNS and owner are overwritten as typed. Only the source keeps its
        // old value when the choice is unknown.
        d.Registration = v.Text("matricula");
        d.Office = v.Text("cartorio");
        d.Cns = v.Text("cns");
        d.Owner = v.Text("proprietario");
        d.Source = ReurbLists.Find(ReurbLists.RegistrationSources, v.Text("origem")) ?? d.Source;
    }

    // ------------------------------------------------------------ found streets

    /// <summary>What the streets form showed last: its values and the IBGE names looked up.</summary>
    public sealed record StreetsState(IReadOnlyDictionary<string, string> Values, ReurbIbgeNames.Result Names);

    /// <summary>The streets found in the drawing, each to keep or drop and to name; the IBGE names can be looked up.</summary>
    public static FormRequest Streets(ReurbStreetGenerator.Input input, ReurbStreetGenerator.Plan plan, StreetsState? state)
    {
        var fields = new List<FormField>();
        // The IBGE summary line appears only once a lookup has produced a state.
        if (state is not null) fields.Add(I("ibge", "IBGE", state.Names.Summary));
        for (var i = 0; i < plan.Found.Count; i++)
        {
            // Field keys use the position in plan.Found, so StreetsKept must later be given the
            // same list in the same order.
            var street = plan.Found[i];
            var k = i.ToString(CultureInfo.InvariantCulture);
            var name = street.Data.Name;
            // For example, found "Rua 1" typed as "Rua das Flores" keeps the typed name. If the
            // box was left at "Rua 1" and the lookup gave a name at that index, the IBGE name
            // replaces it.
            if (state is not null)
            {
                // The values typed before the lookup stay; an IBGE name fills only a name not yet changed.
                if (state.Values.TryGetValue(StreetName + k, out var typed) && typed.Trim().Length > 0 && typed.Trim() != street.Data.Name) name = typed.Trim();
                else if (i < state.Names.Names.Count && state.Names.Names[i] is { } found) name = found.Name;
            }
            // A street is kept unless a previous state holds a keep value other than
            // FormField.Bool(true), so on the first showing every street starts checked.
            var keep = state is null || !state.Values.TryGetValue(StreetKeep + k, out var kept) || kept == FormField.Bool(true);
            fields.Add(B(StreetKeep + k, street.Measures(), keep, section: "Ruas encontradas"));
            // The name box sits on the same row as the checkbox, and the checkbox's label carries
            // the street's measures.
            fields.Add(T(StreetName + k, "Nome", name, section: "Ruas encontradas") with { SameRow = true });
        }
        return new FormRequest
        {
            Name = "reurb-ruas", Title = "Ruas encontradas", AcceptLabel = "Gerar", Width = 620, Height = 560, LabelWidth = 200, RowSpacing = 4,
            Actions = [new FormOption(StringTable.ResolveText10866(), "Nomes do IBGE")],
            Fields = fields,
        };
    }

    /// <summary>The streets kept, with the names typed; <paramref name="filtered"/> when any was dropped or renamed.</summary>
    public static List<ReurbStreetFinder.Street> StreetsKept(FormValues v, IReadOnlyList<ReurbStreetFinder.Street> found, out bool filtered)
    {
        // Only checked streets are returned, in their original order.
        var kept = new List<ReurbStreetFinder.Street>();
        filtered = false;
        for (var i = 0; i < found.Count; i++)
        {
            var k = i.ToString(CultureInfo.InvariantCulture);
            // An unchecked street is dropped and marks the result as filtered.
            if (!v.Check(StreetKeep + k)) { filtered = true; continue; }
            var street = found[i];
            var name = v.Text(StreetName + k);
            // The comparison is exact and untrimmed, so any difference from the found name counts
            // as a rename.
            if (name.Length > 0 && name != street.Data.Name)
            {
                // The data is cloned before renaming, so the street in the found list keeps its
                // original name.
                var data = street.Data.Clone();
                data.Name = name;
                street = street with { Data = data };
                // A rename also counts as filtering, even when no street was dropped.
                filtered = true;
            }
            kept.Add(street);
        }
        // When every street is kept and none is renamed, filtered stays false.
        return kept;
    }
}
