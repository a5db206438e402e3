using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using JalteTia.Core.Geometry;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Sheets;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Points;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// The SIGEF spreadsheet of an open drawing: the property's fields, each gleba's perimeter and
/// its vertex rows, read from the drawing and written back into its entities. Like every
/// Assistant service it says nothing; the callers decide where it goes.
/// </summary>
public static partial class SigefSheet
{
    ///<summary>The sheet's tabs, in order.</summary>
    public static readonly IReadOnlyList<(string Id, string Label)> Tabs = new (string, string)[]
    {
        (TabImovel, "Dados do imóvel"),
        (TabDetentor, "Situação do imóvel e do detentor"),
        (TabGlebas, "Projeto e dados da área"),
        (TabVertices, "Informações dos vértices"),
    };

    public const string TabImovel = "imovel";
    public const string TabDetentor = "detentor";
    public const string TabGlebas = "glebas";
    public const string TabVertices = "vertices";

    private static readonly CultureInfo P = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Every field of the property the sheet edits, in the sheet's order.</summary>
    public static IReadOnlyList<SigefField> PropertyFields { get; } = new SigefField[]
    {
        new("nome", "Nome ou denominação", TabImovel, p => p.NaturezaServico,
            (p, v) => p with { NaturezaServico = v }, m => m.NaturezaServico, "Detentor do imóvel."),
        new("nome_imovel", "Nome do imóvel", TabImovel, p => p.Denominacao,
            (p, v) => p with { Denominacao = v }, null, "Denominação do imóvel — a do cadastro da gleba."),
        new("certificacao", "Certificação", TabImovel, p => p.Situacao,
            (p, v) => p with { Situacao = v }, m => m.Situacao, "Situação — publico ou certificado."),
        new("natureza_area", "Natureza da área", TabImovel, p => p.Natureza,
            (p, v) => p with { Natureza = v }, m => m.NaturezaArea, "Natureza da área, da lista do SIGEF."),
        new("sncr", "Código SNCR/Incra", TabImovel, p => p.Sncr,
            (p, v) => p with { Sncr = v }, null, "13 dígitos (OR+UF+9), ou 95 para indígena, quilombola, de posse ou de ONG."),
        new("cns", "CNS", TabImovel, p => p.Cns,
            (p, v) => p with { Cns = v }, null, "Código Nacional de Serventia do cartório."),
        new("registro", "Registro de imóveis", TabImovel, p => p.TipoRegistro,
            (p, v) => p with { TipoRegistro = v }, m => m.TipoIdentificacao, "Tipo de identificação no Registro de Imóveis."),
        new("matricula", "Matrícula ou transcrição", TabImovel, p => p.Matricula,
            (p, v) => p with { Matricula = v }, null, "Número do imóvel no seu Registro de Imóveis."),
        new("municipios", "Municípios envolvidos", TabImovel, p => p.Municipios,
            (p, v) => p with { Municipios = v }, null, "Um ou mais. Nome e UF (GO), em ordem alfabética."),
        new("tipo_pessoa", "Tipo de pessoa do detentor", TabDetentor, p => p.TipoPessoa,
            (p, v) => p with { TipoPessoa = v }, m => m.TipoPessoa, "Física ou jurídica."),
        new("cpf_cnpj", "CPF/CNPJ", TabDetentor, p => p.CpfCnpj,
            (p, v) => p with { CpfCnpj = v }, null, "Inscrição do detentor. Só os dígitos."),
        // Per gleba: GLEBA, PAR and LADO stay each gleba's own; the rest is shared.
        new("gleba", "GLEBA", TabGlebas, p => p.Gleba, (p, v) => p with { Gleba = v }, null,
            "Denominação do imóvel — a do cadastro da gleba."),
        new("par", "PAR", TabGlebas, p => p.Parcela, (p, v) => p with { Parcela = v }, null, "Nome da parcela."),
        new("lado", "LADO", TabGlebas, p => p.Lado, (p, v) => p with { Lado = v }, m => m.Lado, "Orientação dos vértices do perímetro."),
        new("tipo_coordenada", "Tipo de coordenada", TabGlebas, p => p.TipoCoordenada,
            (p, v) => p with { TipoCoordenada = v }, m => m.TipoCoordenada, "Tipo das coordenadas da planilha."),
        new("meridiano", "Meridiano central", TabGlebas, p => p.Meridiano,
            (p, v) => p with { Meridiano = v }, m => m.Meridianos, "Meridiano central do fuso."),
        new("hemisferio", "Hemisfério", TabGlebas, p => p.Hemisferio,
            (p, v) => p with { Hemisferio = v }, m => m.Hemisferios, "Hemisfério do fuso."),
    };

    /// <summary>The fields each gleba keeps as its own when the property is shared.</summary>
    public static readonly IReadOnlySet<string> GlebaKeys = new HashSet<string>(StringComparer.Ordinal) { "gleba", "par", "lado" };

    /// <summary>The vertex columns that can be filled in from the sheet.</summary>
    public static readonly IReadOnlyList<SigefColumn> FillableColumns = new SigefColumn[]
    {
        SigefColumn.H, SigefColumn.SigmaE, SigefColumn.SigmaN, SigefColumn.SigmaH, SigefColumn.Metodo,
        SigefColumn.Limite, SigefColumn.Confrontante, SigefColumn.Cns, SigefColumn.Matricula, SigefColumn.Descritivo,
    };

    /// <summary>Keys besides the property fields: the project's detentor, the UTM zone and whether the gleba is delivered.</summary>
    public const string DetentorKey = "detentor";
    public const string IncludedKey = "faz_parte";
    public const string FusoKey = "fuso";

    /// <summary>The selectable keys, for callers that enumerate.</summary>
    public static IEnumerable<string> FieldKeys =>
        PropertyFields.Select(f => f.Key).Prepend(DetentorKey).Append(FusoKey).Append(IncludedKey);

    /// <summary>Whether <paramref name="key"/> must be filled in the situation of <paramref name="p"/>.</summary>
    public static bool IsRequired(string key, SigefProperty p) => key switch
    {
        "nome" or "nome_imovel" or "certificacao" or "natureza_area" or "cpf_cnpj" or DetentorKey or
        "municipios" or "tipo_pessoa" or "gleba" or "par" or "lado" or "tipo_coordenada" => true,
        "sncr" => p.Situacao == SigefProperty.Publico || p.Situacao == SigefProperty.Certificando,
        "cns" or "registro" or "matricula" => p.Situacao == SigefProperty.Publico,
        "meridiano" or "hemisferio" => p.TipoCoordenada.Length == 0
            || !p.TipoCoordenada.Contains(SigefProperty.Geographic, StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    /// <summary>
    /// Whether SIGEF fills the field in the situation of <paramref name="p"/> — the one rule the
    /// validator already holds for every flag, applied per field.
    /// </summary>
    public static bool Applicable(string key, SigefProperty p)
    {
        var f = Field(key);
        return f?.SheetField is not { } sheetField
            || SigefIdentification.Applies(sheetField, p.Situacao);
    }

    /// <summary>
    /// The values SIGEF will take for one field of one situation — the model's lists, reduced to
    /// what <paramref name="p"/> admits. <see langword="null"/> when the field is not a list.
    /// </summary>
    public static IReadOnlyList<string>? OptionsFor(SigefField f, SigefModel m, SigefProperty p)
    {
        var options = f.Options?.Invoke(m);
        if (options is null || f.Key != "natureza_area" || !m.MatrixSituacoes.Contains(p.Situacao)) return options;

        // The area's own natureza stays selectable even where the matrix does not list it.
        var area = p.Natureza.Trim();
        return [.. options.Where(o => m.Compatible(p.Situacao, o.Trim()).GetValueOrDefault() || area.Length > 0 && o.Trim() == area)];
    }

    /// <summary>
    /// The field named by <paramref name="key"/>, or <see langword="null"/>.
    /// </summary>
    public static SigefField? Field(string key) =>
        PropertyFields.FirstOrDefault(f => f.Key == Fold(key).Replace(' ', '_'));

    /// <summary>The perimeter's property, or an empty property where there is none.</summary>
    public static SigefProperty PropertyOf(GeoState? state) => state?.Settings.Property ?? SigefProperty.Empty;

    /// <summary>
    /// The drawing's workbook: the identification, the perimeter of every included gleba and
    /// the rows of the shown one, checked. When <paramref name="state"/> is given, it is that
    /// gleba's sheet; otherwise the drawing's perimeter.
    /// </summary>
    public static SigefSnapshot Read(Document d, GeoState? state = null)
    {
        state ??= GeoPerimeter.Read(d);
        var p = PropertyOf(state);
        var obra = d.Settings.Project[WorkField];

        var si = new SigefWorkbook
        {
            Identification = new()
            {
                NaturezaServico = p.NaturezaServico,
                TipoPessoa = p.TipoPessoaEfetivo,
                Nome = obra,
                CpfCnpj = p.CpfCnpj,
                Denominacao = p.Denominacao,
                Situacao = p.Situacao,
                Natureza = p.Natureza,
                Sncr = Applicable("sncr", p) ? p.Sncr : string.Empty,
                Cns = Applicable("cns", p) ? p.Cns : string.Empty,
                TipoRegistro = Applicable("registro", p) ? p.TipoRegistro : string.Empty,
                Matricula = Applicable("matricula", p) ? p.Matricula : string.Empty,
                Municipios = p.Municipios,
            },
        };

        var rows = new List<SigefRow>();
        var glebas = new List<GeoGleba>();
        var active = "GLEBA1";
        if (state is not null)
        {
            var (meridiano, hemisferio) = Zone(d);
            glebas = GeoGlebas.All(d);
            // A drawing with fewer than two glebas, or whose shown perimeter is none of them,
            // becomes a single perimeter sheet.
            if (glebas.Count < 2 || !glebas.Any(g => ReferenceEquals(g.Polyline, state.Polyline)))
                Build(state, p.Parcela, p.Lado, rows);
            else
                foreach (var g in glebas)
                {
                    var selected = ReferenceEquals(g.Polyline, state.Polyline);
                    if (!g.Included)
                    {
                        // A gleba left out of the delivery gets no perimeter in the workbook;
                        // when it is the shown one, its rows are still listed, under no sheet.
                        if (selected)
                        {
                            rows.AddRange(Rows(d, g.State, !p.TipoCoordenada.Contains(SigefProperty.Geographic, StringComparison.OrdinalIgnoreCase)));
                            // An empty active sheet means the shown gleba has no sheet, so Conform
                            // attaches its issues to none.
                            active = string.Empty;
                        }
                        continue;
                    }
                    // Only the shown gleba's rows go into the returned list; every other gleba
                    // fills a throwaway list that serves only its perimeter.
                    var perimeter = Build(g.State, g.Parcela, g.Lado, selected ? rows : []);
                    // The shown gleba's sheet name depends on how many included glebas come before
                    // it, since excluded ones take no number.
                    if (selected) active = perimeter.SheetName;
                }

            SigefPerimeter Build(GeoState gleba, string parcela, string lado, List<SigefRow> target)
            {
                var own = PropertyOf(gleba);
                var perimeter = new SigefPerimeter
                {
                    SheetName = $"Perimetro {si.Perimeters.Count + 1}",
                    Denominacao = own.Gleba.Length > 0 ? own.Gleba : p.Denominacao,
                    Parcela = parcela,
                    Lado = lado,
                    TipoCoordenada = p.TipoCoordenada,
                    Meridiano = p.Meridiano.Length > 0 ? p.Meridiano : meridiano ?? string.Empty,
                    Hemisferio = p.Hemisferio.Length > 0 ? p.Hemisferio : hemisferio ?? string.Empty,
                };
                // Rows are added to the target before the vertices are copied from it, so with a
                // throwaway target the perimeter holds only this gleba's rows.
                target.AddRange(Rows(d, gleba, perimeter.IsUtm));
                perimeter.Vertices.AddRange(target.Select(r => r.Cells));
                si.Perimeters.Add(perimeter);
                return perimeter;
            }
        }

        // The validator sees only the workbook; Conform adds the checks that need the drawing's
        // points, and they are tagged with the active sheet.
        return new(state, p, obra, si, rows, Conform(SigefValidator.Check(si), rows, active)) { ActiveSheet = active, Glebas = glebas };
    }

    /// <summary>
    /// Adds what the validator cannot see in the workbook alone: VVG marcos, and marcos whose
    /// name declares another type than the sheet's.
    /// </summary>
    static SigefReport Conform(SigefReport report, List<SigefRow> rows, string active)
    {
        var errors = new List<SigefIssue>();

        foreach (var row in rows)
        {
            var identification = row.Vertex.Point;
            if (identification is null) continue;

            // A marco measured outside the gleba is a VVG.
            if (string.Equals(identification.Method, PointSurvey.OutOfGleba, StringComparison.OrdinalIgnoreCase))
            {
                // A missing VVG entry yields the message that names no CHM-VVG.
                var vvg = identification.Metadata.TryGetValue(PointSurvey.VvgKey, out var c) ? c : string.Empty;
                var message = vvg.Length <= 0
                    ? "O marco " + identification.Name + " é VVG, não um GEOD; sem a CHM-VVG."
                    : $"O marco {identification.Name} é o {vvg} — VVG, não um GEOD.";
                errors.Add(new("vvg_fora_de_gleba", SigefSeverity.Error, SigefArea.Perimeter, message,
                    "leitura do PDF do arquivo de perímetro (Tabela 4.1.2). VVG é o sub-tipo de GEOD em que a posição é obtida "
                    + "fora da gleba ou se refere a outra área (Manual SIGEF 5.7.1) — Eixo, Acesso, Proteção, Servidão, Via; "
                    + "de cada uma há IP, PVX, VP, VPP, CP e RNP, e o 3DM que descreve o marco é desse nome.")
                {
                    Official = false, Sheet = active.Length > 0 ? active : null,
                    VertexIndex = row.Index, Column = 8, Vertex = identification.Name,
                });
            }

            // A vertex the cartography reads as a VVG marco, whatever its sheet says.
            if (identification.Metadata.ContainsKey(PointSurvey.VvgKey))
                errors.Add(new("vvg_nao_arquivado", SigefSeverity.Error, SigefArea.Perimeter,
                    $"O marco {identification.Name} é VVG, mas o 3DM o arquivou como GEOD — o PDF sairia com um col/IP.",
                    "o sub-tipo (CHM-VVG) define o marco do PDF (Tabela 4.1.2).")
                {
                    Official = false, Sheet = active.Length > 0 ? active : null,
                    VertexIndex = row.Index, Column = 8, Vertex = identification.Name,
                });

            // The marco's name declares its type, so name and type column must agree.
            var type = SigefCatalog.Classify(identification.Name);
            // A name the catalogue cannot classify raises no disagreement.
            if (type != SigefVertexType.Unknown && type != identification.VertexType)
            {
                var says = SigefCatalog.Code(type);
                var filed = identification.VertexType == SigefVertexType.Unknown
                    ? PointSurvey.NoClass : SigefCatalog.Code(identification.VertexType);

                var code = says;
                errors.Add(new("marco_em_tipo_divergente", SigefSeverity.Error, SigefArea.Perimeter,
                    $"O marco {identification.Name} é {code}, mas a planilha o trata como {filed}.",
                    $"o nome do marco é a chave da arquivação (MG-05.07, 4.11); o tipo devia ser {code}.")
                {
                    Official = false, Sheet = active.Length > 0 ? active : null,
                    VertexIndex = row.Index, Column = 1, Vertex = identification.Name,
                });
            }
        }

        // The report is rebuilt only when there are new issues; otherwise the validator's own
        // instance is returned.
        return errors.Count == 0 ? report
            : new SigefReport
            {
                Issues = [.. report.Issues, .. errors],
                StructureMessage = report.StructureMessage,
                IdentificationMessage = report.IdentificationMessage,
                PerimetersMessage = report.PerimetersMessage,
                Information = report.Information,
            };
    }

    public static (string? Meridiano, string? Hemisferio) Zone(Document d)
    {
        var cs = d.Settings.Geo is { } geo ? CoordinateSystems.Resolve(geo) : null;
        if (cs is not TransverseMercatorSystem)
        {
            // Without a drawing system that is transverse Mercator, the EPSG code most of the
            // survey points carry is used; points with no code are skipped.
            var epsg = PointSurvey.Points(d)
                .Select(x => PointSurvey.SystemEpsg(x.Item1)).OfType<int>()
                .GroupBy(static e => e).OrderByDescending(static g => g.Count()).FirstOrDefault()?.Key;
            cs = epsg is { } code ? CoordinateSystems.Find(code) : null;
        }

        // Only a transverse Mercator system yields a meridian and hemisphere; any other, or none,
        // gives both as null.
        if (cs is not TransverseMercatorSystem tm) return (null, null);

        var meridianos = SigefModel.Default.Meridianos;
        // CentralMeridian is held in radians; rounding to whole degrees lets it be matched against
        // the model's list, e.g. -0.890118 rad gives -51.
        var meridiano = (int)Math.Round(tm.Projection.CentralMeridian * 180 / Math.PI);
        var signed = meridiano.ToString(CultureInfo.InvariantCulture);
        // A meridian the model's list does not hold is still returned, with the leading space the
        // list's entries are matched after trimming.
        var name = meridianos.FirstOrDefault(m => m.Trim() == signed) ?? " " + signed;

        // Only a positive false northing counts as south; a zone with none is read as north.
        return (name, tm.Projection.FalseNorthing > 0 ? "S" : "N");
    }

    /// <summary>
    /// The central meridian and hemisphere of a UTM zone typed as a number, with or without
    /// N or S; without a letter the hemisphere is read off the perimeter's northings, and is
    /// south when there is none.
    /// </summary>
    public static (string Meridiano, string Hemisferio)? Fuso(string? text, GeoState? state)
    {
        // Fold lower-cases the text first, so "22S", "22 s" and "22" all match; anything else,
        // such as "22X" or "100", fails.
        var match = Regex.Match(Fold(text ?? string.Empty).Trim(), @"^(\d{1,2})\s*([ns]?)\s*$");
        if (!match.Success) return null;

        var zona = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        // The regex already limits the zone to one or two digits; this keeps it within the 60 UTM
        // zones.
        if (zona is < 1 or > 60) return null;

        // A typed N or S wins. Without one, the hemisphere is south when there is no perimeter or
        // no vertex, or when the mean northing is above 5,000,000.
        var sul = match.Groups[2].Value is { Length: > 0 } h
            ? h[0] == 's'
            : state is null || state.Vertices.Count == 0 || state.Vertices.Average(static v => v.Position.Y) > 5_000_000;

        // UTM zone n has its central meridian at 6n - 183 degrees: zone 22 gives -51, zone 1 gives
        // -177, zone 60 gives 177.
        var meridiano = (zona * 6 - 183).ToString(CultureInfo.InvariantCulture);

        return (SigefModel.Default.Meridianos.FirstOrDefault(m => m.Trim() == meridiano) ?? " " + meridiano,
            sul ? "S" : "N");
    }

    /// <summary>
    /// The sheet rows of one perimeter: each vertex's coordinates — plane when
    /// <paramref name="utm"/>, geographic otherwise — its precisions, method and limit, and the
    /// data of the side leaving it.
    /// </summary>
    public static List<SigefRow> Rows(Document d, GeoState state, bool utm = true)
    {
        var templates = Descritivo.TemplatesOf(state);
        var sides = state.Sides;
        var custom = Descritivo.CustomFields(sides);
        var factor = state.MetersPerUnit;
        var rows = new List<SigefRow>();
        var vertex = SigefModel.Default.Vertex;
        // UTM values get at least three decimals, even when the model asks for fewer.
        var digits = $"0.{new string('0', Math.Max(vertex.NumDigitUtm, 3))}";
        var geo = $"0.{new string('0', vertex.NumDigitGeo)}";
        // Sigmas keep the model's digits and show up to three more when they are non-zero.
        var sigma = $"0.{new string('0', vertex.NumDigitSigma)}###";

        foreach (var v in state.Vertices)
        {
            var side = sides[v.Index];
            var p = v.Point;

            var cells = new SigefVertexRow { Name = p?.Name ?? string.Empty };
            if (utm)
            {
                // Plane coordinates are drawing units times MetersPerUnit, so a drawing in
                // millimetres, at 0.001, writes 512345678 as 512345,678.
                cells.Long = Number(v.Position.X * factor, digits);
                cells.Lat = Number(v.Position.Y * factor, digits);
            }
            else if (state.LatLong(v.Index) is { } latLong)
            {
                cells.Long = Number(latLong.Item2, geo);
                cells.Lat = Number(latLong.Item1, geo);
            }
            else
            {
                // With no latitude and longitude from the perimeter, the marker's own ones are
                // used; with neither, the cells stay empty.
                cells.Long = Number(p?.Longitude, geo);
                cells.Lat = Number(p?.Latitude, geo);
            }
            cells.SigmaLong = Number(p?.SigmaX, sigma);
            cells.SigmaLat = Number(p?.SigmaY, sigma);
            // The ellipsoidal height is preferred; the elevation stands in only when it is
            // missing.
            cells.H = Number(p?.EllipsoidalHeight ?? p?.Elevation, digits);
            cells.SigmaH = Number(p?.SigmaZ, sigma);
            cells.Method = p?.Method ?? string.Empty;

            cells.Limit = state.LimitOf(v.Index);
            if (!side.IsEmpty)
            {
                cells.Cns = side.Cns;
                cells.Matricula = side.Matricula;
                cells.Descritivo = Descritivo.Of(side, templates, custom).Text;
            }

            var type = p is null ? string.Empty : SigefCatalog.Code(p.VertexType);
            // A vertex whose side is empty gets colour 8. A side with no limit is flagged, which
            // is the seventh argument.
            rows.Add(new(v.Index, v, side, side.IsEmpty ? 8 : state.ColorOf(side.Name), type, cells,
                side.Limit.Length == 0, Descritivo.IsManual(side)));
        }

        return rows;
    }

    /// <summary>Which columns a delivery issue points at; empty for one that is not per-vertex.</summary>
    public static IReadOnlyList<SigefColumn> ColumnsOf(SigefIssue i, SigefRow? row = null)
    {
        // A precision issue points at both plane sigmas, whatever its column.
        if (i.Field == "precisao") return [SigefColumn.SigmaE, SigefColumn.SigmaN];
        if (i.Column is not { } column) return [];
        return column switch
        {
            1 => i.Code is "vertices_consecutivos_iguais" or "marco_em_tipo_divergente"
                ? [SigefColumn.Tipo] : [SigefColumn.Vertice],
            2 => [SigefColumn.E],
            3 => [SigefColumn.SigmaE],
            4 => [SigefColumn.N],
            5 => [SigefColumn.SigmaN],
            6 => [SigefColumn.H],
            7 => [SigefColumn.SigmaH],
            8 => [SigefColumn.Metodo],
            9 => [SigefColumn.Limite],
            10 => [row?.Side.IsEmpty == true ? SigefColumn.Confrontante : SigefColumn.Cns],
            11 => [row?.Side.IsEmpty == true ? SigefColumn.Confrontante : SigefColumn.Matricula],
            12 => [row?.Side.IsEmpty == true ? SigefColumn.Confrontante : SigefColumn.Descritivo],
            _ => [],
        };
    }

    /// <summary>
    /// The field an issue points at — the control to select, or bring into view, when the
    /// issue is double-clicked. Null for one that is not a field (a vertex, say).
    /// </summary>
    public static string? FieldKeyOf(SigefIssue i) =>
        i.Field == "vvg_fora_de_gleba" ? DetentorKey
        : i.Field == "limites_consecutivos_iguais" ? "matricula"
        : PropertyFields.FirstOrDefault(f => f.SheetField == i.Field && f.Tab == TabOf(i))?.Key;

    /// <summary>
    /// One field's value normalized to what a drawing stores — or why it cannot be. A CPF or
    /// CNPJ gets its punctuation, a term that is not SIGEF's names the ones that are.
    /// </summary>
    public static (string? Value, string? Error) Normalize(string key, string value)
    {
        var v = (value ?? string.Empty).Trim();
        // The detentor is not a property field; it is stored as given and only trimmed.
        if (key == DetentorKey) return (v, null);

        var field = Field(key);
        if (field is null) return (null, $"campo desconhecido: {key}; os campos são {string.Join(", ", FieldKeys)}.");
        // An empty value resets the field to its empty-property value, without any list lookup.
        if (v.Length == 0) return (field.Get(SigefProperty.Empty), null);

        var m = SigefModel.Default;
        switch (field.Key)
        {
            case "municipios": return Municipios(v);
            case "cpf_cnpj":
                var digits = new string(v.Where(char.IsAsciiDigit).ToArray());
                // Digits are formatted only when nothing but digits and . - / or space was typed.
                // 11 digits become 123.456.789-01 and 14 become 12.345.678/0001-90. Other lengths,
                // or any other character, keep the text as typed.
                return (digits.Length == v.Count(c => !".-/ ".Contains(c, StringComparison.Ordinal)) ? digits.Length switch
                {
                    11 => $"{digits[..3]}.{digits[3..6]}.{digits[6..9]}-{digits[9..]}",
                    14 => $"{digits[..2]}.{digits[2..5]}.{digits[5..8]}/{digits[8..12]}-{digits[12..]}",
                    _ => v,
                } : v, null);
            case "par":
                // One or two digits are padded to three, so "7" becomes "007". Longer values, or
                // ones with letters, are left as they are.
                if (v.All(char.IsAsciiDigit) && v.Length < 3) v = v.PadLeft(3, '0');
                return (v, null);
            case "certificacao":
                var folded = Fold(v);
                // Free wording is mapped onto the three situations before the list lookup. The
                // order matters, since text can hold more than one of these terms.
                v = folded.Contains("georrefer", StringComparison.Ordinal) || folded.Contains("sigef", StringComparison.Ordinal)
                    ? SigefProperty.Certificado
                    : folded.Contains("temporariamente", StringComparison.Ordinal) ? SigefProperty.Certificando
                    : folded.Contains("publico", StringComparison.Ordinal) ? SigefProperty.Publico : v;
                break;
            case "meridiano":
                v = v.Replace("CNS", string.Empty, StringComparison.Ordinal).Trim();
                // A meridian typed without a sign is taken as west, so "51" becomes "-51".
                if (v.Length > 0 && char.IsAsciiDigit(v[0])) v = $"-{v}";
                break;
        }

        if (field.Options?.Invoke(m) is not { } options) return (v, null);

        var needle = Fold(v).TrimEnd(':');
        // An exact folded match wins, ignoring a trailing colon. Otherwise the text is accepted
        // only when it is part of exactly one option; none, or two or more, is an error.
        var match = options.FirstOrDefault(o => Fold(o).Trim().TrimEnd(':') == needle)
                    ?? (options.Where(o => Fold(o).Contains(needle, StringComparison.Ordinal)).ToList() is [var only] ? only : null);

        return match is not null ? (match, null)
            : (null, $"\"{value}\" não é um valor de {field.Label}; o SIGEF aceita {string.Join(", ", options.Select(o => o.Trim()))}.");
    }

    /// <summary>
    /// The municipalities involved, each as the model's canonical choice — accent, hyphen and
    /// all. One written without accents or in another case is taken to be the one the list
    /// names; one that matches none is refused, with suggestions.
    /// </summary>
    public static (string? Value, string? Error) Municipios(string text)
    {
        var lista = SigefModel.Default.Municipios;
        var escolhidos = new List<string>();

        // Entries are separated by ';'. Empty ones are dropped, and a repeated municipality is
        // kept once, in the order it was first given.
        foreach (var parte in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var item = Chave(parte);
            var canonico = lista.FirstOrDefault(m => Chave(m) == item);

            if (canonico is null)
            {
                // The suggestions are looked up by prefix, with any trailing "(UF)" removed, and
                // at most four are shown.
                var folded = Fold(Regex.Replace(parte, @"\(\w{2}\)\s*$", string.Empty));
                var sugestoes = lista.Where(m => Fold(m).StartsWith(folded, StringComparison.Ordinal)).Take(4).ToList();
                // The first municipality not found rejects the whole list; none of the entries is
                // kept.
                return (null, $"\"{parte}\" não é um município do quadro SIGEF"
                    + (sugestoes.Count > 0 ? $" — de pôr no lugar, entre outros: {string.Join(", ", sugestoes)}." : "."));
            }

            if (!escolhidos.Contains(canonico)) escolhidos.Add(canonico);
        }

        return (string.Join(';', escolhidos), null);
    }

    static string Chave(string m)
    {
        // "Goiânia (GO)" and "goiania-GO" give the same key. A name without "(UF)" is only folded.
        var semUf = Regex.Match(m.Trim(), @"^(?<n>.*?)\s*\((?<uf>\w{2})\)\s*$");
        return !semUf.Success ? Fold(m) : Fold(semUf.Groups["n"].Value).Trim() + "-" + Fold(semUf.Groups["uf"].Value);
    }

    /// <summary>
    /// Sets each field to its value, normalized. The property fields are gathered into one write
    /// of the perimeter's property, which the other glebas then share, bar their own GLEBA, PAR
    /// and LADO. Returns the number of fields changed and a message for each one refused.
    /// </summary>
    public static (int Changed, List<string> Errors) SetFields(EditorSession s, Transaction tr,
        IEnumerable<(string Key, string Value)> fields)
    {
        var d = s.Document;
        var errors = new List<string>();
        var state = GeoPerimeter.Read(d);
        var property = PropertyOf(state);
        var original = property;
        var changed = 0;
        var pending = new List<(string Key, string Value)>();

        foreach (var (key, value) in fields)
        {
            // faz_parte is applied at once, before the other fields, and the state is read again
            // so later fields see the current inclusion.
            if (Fold(key).Trim().Replace(' ', '_') == IncludedKey)
            {
                bool? included = Fold(value ?? string.Empty).Trim() switch
                {
                    "sim" or "s" or "1" or "true" or "faz parte" => true,
                    "nao" or "n" or "0" or "fora" or "false" => false,
                    _ => null,
                };
                if (included is not { } include)
                {
                    errors.Add("faz_parte: responda sim ou não.");
                    continue;
                }

                if (state is null) errors.Add("Não há perímetro no desenho para incluir ou excluir.");
                else if (state.Settings.Excluded == include)
                {
                    GeoPerimeter.SetExcluded(tr, state, !include);
                    state = GeoPerimeter.Read(d, state.Polyline);
                    changed++;
                }
            }
            else if (Fold(key).Trim() != FusoKey) pending.Add((key, value));
            else if (Fuso(value, state) is { } fuso)
            {
                pending.Add(("meridiano", fuso.Meridiano));
                pending.Add(("hemisferio", fuso.Hemisferio));
            }
            else errors.Add("Fuso \"" + value + "\" inválido — de 1 a 60, com N ou S.");
        }

        foreach (var (key, value) in pending)
        {
            var normalizedKey = Fold(key).Replace(' ', '_');
            var (normalized, error) = Normalize(normalizedKey, value);
            if (error is not null) errors.Add(error);
            else if (normalizedKey == DetentorKey)
            {
                var project = d.Settings.Project.Clone();
                if (project[WorkField] != normalized)
                {
                    project[WorkField] = normalized;
                    ProjectStamp.Apply(d, tr, s.TextMeasurer, project);
                    changed++;
                }
            }
            else if (state is null) errors.Add(key + ": não há perímetro no desenho.");
            else
            {
                // Normalize returned no error, so the key names a known field and the lookup
                // cannot return null.
                var field = Field(normalizedKey)!;
                if (field.Get(property) != normalized)
                {
                    property = field.Set(property, normalized);
                    changed++;
                }
            }
        }

        // All accepted fields go into one write of the property. The shared fields are then copied
        // into every other gleba, leaving their own GLEBA, PAR and LADO.
        if (state is not null && property != original)
        {
            GeoPerimeter.SetProperty(tr, state, property);
            var shared = PropertyFields.Where(f => !GlebaKeys.Contains(f.Key)).ToList();
            foreach (var other in GeoGlebas.Polylines(d)
                         .Where(pl => !ReferenceEquals(pl, state.Polyline))
                         .Select(pl => GeoPerimeter.Read(d, pl)).OfType<GeoState>())
            {
                var own = PropertyOf(other);
                var synced = shared.Aggregate(own, (acc, f) => f.Set(acc, f.Get(property)));
                // A gleba already in step is not written to.
                if (synced != own) GeoPerimeter.SetProperty(tr, other, synced);
            }
        }

        return (changed, errors);
    }

    /// <summary>The key a sheet column is addressed by.</summary>
    public static string Key(SigefColumn c) => c switch
    {
        SigefColumn.Vertice => "vertice",
        SigefColumn.Tipo => "tipo",
        SigefColumn.E => "e",
        SigefColumn.N => "n",
        SigefColumn.H => "h",
        SigefColumn.SigmaE => "sigma_e",
        SigefColumn.SigmaN => "sigma_n",
        SigefColumn.SigmaH => "sigma_h",
        SigefColumn.Metodo => "metodo",
        SigefColumn.Limite => "limite",
        SigefColumn.Confrontante => "confrontante",
        SigefColumn.Cns => "cns",
        SigefColumn.Matricula => "matricula",
        _ => "descritivo",
    };

    /// <summary>The sheet column a key names, or <see langword="null"/>.</summary>
    public static SigefColumn? ColumnOf(string key) =>
        Enum.GetValues<SigefColumn>().Cast<SigefColumn?>().FirstOrDefault(c => Key(c!.Value) == Fold(key).Replace(' ', '_'));

    /// <summary>
    /// Sets one cell of the 3DM per target — a vertex's name, type, method, coordinates or
    /// precisions; a side's limit, confrontante or curation column — written back into the
    /// drawing's own entities. An empty value clears that target's cell. Returns the number
    /// of targets actually changed and the per-target message when one is not (vertex missing,
    /// two vertices asking for the same name, a bad number).
    /// </summary>
    public static (int Changed, List<string> Errors) SetCells(EditorSession s, Transaction tr,
        IEnumerable<(int Index, SigefColumn Column, string Value)> cells)
    {
        var errors = new List<string>();
        var changed = 0;

        foreach (var (index, column, value) in cells)
        {
            // The perimeter is read again for each cell, so each edit sees the ones made before
            // it.
            var state = GeoPerimeter.Read(s.Document);
            // Without a perimeter no later cell can apply, so the loop stops.
            if (state is null) { errors.Add("Não há perímetro no desenho."); break; }

            if (index < 0 || index >= state.Vertices.Count)
            {
                errors.Add($"O vértice da linha {index + 1} não existe — a planilha tem {state.Vertices.Count} linhas.");
                continue;
            }

            var error = Cell(s, tr, state, index, column, value ?? string.Empty, out var done);
            if (error is not null)
            {
                // Prefixed with the vertex's name, unless the message starts with it already.
                var vertex = state.Vertices[index].Name;
                errors.Add(error.StartsWith($"{vertex}: ", StringComparison.Ordinal) ? error : $"{vertex}: {error}");
            }
            else if (done) changed++;
        }

        return (changed, errors);
    }

    /// <summary>
    /// <c>null</c> when done or unchanged, an explanation otherwise; <paramref name="done"/> is
    /// whether something actually changed.
    /// </summary>
    static string? Cell(EditorSession s, Transaction tr, GeoState state, int index, SigefColumn column, string value, out bool done)
    {
        done = false;
        var text = value.Trim();

        var v = state.Vertices[index];
        var side = state.Sides[index];
        var insert = v.Insert;
        var point = v.Point;

        // Limit, confrontante and the curation columns live on the side leaving the vertex;
        // the other columns on the vertex's marker.
        switch (column)
        {
            case SigefColumn.Vertice:
            case SigefColumn.Tipo:
            case SigefColumn.Metodo:
            case SigefColumn.E:
            case SigefColumn.N:
            case SigefColumn.H:
            case SigefColumn.SigmaE:
            case SigefColumn.SigmaN:
            case SigefColumn.SigmaH:
                break;
            case SigefColumn.Limite:
            {
                // An empty value clears the limit; any other value must be a catalogue code, and
                // that code is stored.
                var limit = text.Length == 0 ? string.Empty : SigefCatalog.Limit(text)?.Code;
                if (limit is null) return $"\"{value}\" não é um código de limite de características físicas (MG-05.07, 4.14) — de pôr no lugar: {string.Join(", ", SigefCatalog.Limits.Select(l => l.Code))}.";
                if (side.Limit == limit) return null;
                // Clearing a limit is allowed on an empty side, but setting one needs the side's
                // data.
                if (side.IsEmpty && limit.Length > 0) return "Esse vértice não tem limite, confrontante ou dados de curação — terá de recarregá-lo do 3DM.";
                GeoPerimeter.Assign(s, tr, state, new[] { (index, side with { Limit = limit }) });
                done = true;
                return null;
            }
            case SigefColumn.Confrontante:
            {
                if (string.Equals(side.Name, text, StringComparison.Ordinal)) return null;
                var group = GeoPerimeter.Groups(state).FirstOrDefault(g => string.Equals(g.Name, text, StringComparison.OrdinalIgnoreCase));
                // A confrontante name that matches an existing group takes that group's data,
                // compared ignoring case; a new name starts a fresh side. Either way the current
                // limit is kept, and an empty name clears the side.
                var parcer = text.Length == 0 ? new GeoSide() : (group?.Data ?? new GeoSide { Name = text }) with { Limit = side.Limit };
                GeoPerimeter.Assign(s, tr, state, new[] { (index, parcer) });
                done = true;
                return null;
            }
            default:
            {
                if (side.IsEmpty) return "Esse vértice não tem limite, confrontante ou dados de curação — terá de recarregá-lo do 3DM.";

                var renamed = column switch
                {
                    SigefColumn.Cns => side with { Cns = text },
                    SigefColumn.Matricula => side with { Matricula = text },
                    _ => side with { Fields = Campos(side, text, state) },
                };
                if (renamed.Equals(side)) return null;
                // The side is found by its current name, so every vertex sharing that confrontante
                // gets the change.
                GeoPerimeter.Rename(s, tr, state, side.Name, renamed);
                done = true;
                return null;
            }
        }

        // The columns below live on the vertex's marker, which needs both a survey point and its
        // insert.
        if (point is null || insert is null) return "Esse vértice não vem de um 3DM SIGEF — terá de recarregá-lo da planilha.";

        switch (column)
        {
            case SigefColumn.Vertice:
                if (text.Length == 0) return "O vértice não pode ficar sem NOVO_SNCI.";
                if (text == point.Name) return null;

                // NOVO_SNCI is the key the sheet and the cartography are joined by.
                if (PointSurvey.Points(s.Document).Any(x => !ReferenceEquals(x.Item1, insert) && string.Equals(x.Item2.Name, text, StringComparison.OrdinalIgnoreCase)))
                    return $"Já há um marco chamado {text}.";

                return Align(s, tr, new(insert, text, null, null, null, null, null), out done);

            case SigefColumn.Tipo:
                var type = SigefCatalog.ParseType(text);
                if (type == SigefVertexType.Unknown) return "Esse não é um tipo de marco do catálogo MG-05.07, 4.11.";
                if (type == point.VertexType) return null;

                // The marco's name declares its type, so it is renamed along with it.
                var name = Regex.Replace(point.Name, "-[A-Z]-", "-" + SigefCatalog.Code(type) + "-");
                return Align(s, tr, new(insert, name, type, null, null, null, null), out done);

            case SigefColumn.Metodo:
                return Align(s, tr, new(insert, null, null, text.ToUpperInvariant(), null, null, null), out done);

            case SigefColumn.E:
            case SigefColumn.N:
                if (ParseNumber(text) is not { } metres) return $"\"{value}\" não é uma coordenada.";

                // Metres become drawing units by dividing by MetersPerUnit, the reverse of Rows.
                var cs = metres / state.MetersPerUnit;
                var position = insert.InsertPoint;
                var moved = column == SigefColumn.E
                    ? new Vector3d(cs, position.Y, position.Z)
                    : new Vector3d(position.X, cs, position.Z);

                // A change under 1e-9 drawing units counts as none, so a cell rounded and typed
                // back does not mark the drawing changed.
                if (Math.Abs((column == SigefColumn.E ? position.X : position.Y) - cs) < 1e-9) return null;

                // Only the marker moves; the perimeter follows when it is read back.
                tr.Modify(insert);
                insert.InsertPoint = moved;
                done = true;
                return null;

            case SigefColumn.H:
            case SigefColumn.SigmaE:
            case SigefColumn.SigmaN:
            default:
                double? hm = null;
                if (text.Length > 0)
                {
                    // Sigmas must not be negative; the height may be. An empty value clears the
                    // measure.
                    if (ParseNumber(text) is not { } m || column != SigefColumn.H && m < 0)
                        return column != SigefColumn.H
                            ? $"\"{value}\" não é um desvio — tem de ser um número positivo."
                            : $"\"{value}\" não é um número.";
                    hm = m;
                }

                done = PointSurvey.SetMeasures(tr, insert,
                    column switch
                    {
                        SigefColumn.H => PointMeasure.EllipsoidalHeight,
                        SigefColumn.SigmaE => PointMeasure.SigmaX,
                        SigefColumn.SigmaN => PointMeasure.SigmaY,
                        _ => PointMeasure.SigmaZ,
                    }, hm);
                return null;
        }

        // Applies one marker edit through the survey's own update.
        static string? Align(EditorSession s, Transaction tr, PointEdit edit, out bool done)
        {
            var r = PointSurvey.Update(s, tr, [edit], false);
            done = r.Updated > 0;
            return r.Errors.Count > 0 ? string.Join("; ", r.Errors) : null;
        }
    }

    /// <summary>
    /// The side's campos with the descritivo set to <paramref name="value"/> — or left out when
    /// it is empty or what the templates would write anyway.
    /// </summary>
    static SortedDictionary<string, string> Campos(GeoSide side, string value, GeoState state)
    {
        var campos = new SortedDictionary<string, string>(side.Fields.ToDictionary(f => f.Key, f => f.Value), StringComparer.Ordinal);
        campos.Remove("descritivo");

        var manual = Descritivo.Of(side with { Fields = campos }, Descritivo.TemplatesOf(state), Descritivo.CustomFields(state.Sides)).Text;
        if (value.Length > 0 && value != manual) campos["descritivo"] = value;

        return campos;
    }

    /// <summary>
    /// Parses the formatted number a cell displays back into its value. With a comma present,
    /// the comma is the decimal separator and a dot can only be grouping.
    /// </summary>
    public static double? ParseNumber(string text)
    {
        var t = text.Trim().Replace("\u00A0", string.Empty, StringComparison.Ordinal);
        // With a comma present, "1.234,56" gives 1234.56. Without one, a dot is the decimal point,
        // so "1.234" gives 1.234.
        if (t.Contains(',', StringComparison.Ordinal)) t = t.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.');
        // Grouping and exponents are refused, as are infinite and NaN values.
        return double.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var n) && double.IsFinite(n) ? n : null;
    }

    /// <summary>A number the way SIGEF reads it: decimal comma, no grouping.</summary>
    public static string Number(double? value, string format) => value?.ToString(format, P) ?? string.Empty;

    /// <summary>Lower-cased, de-accented text, for comparing terms.</summary>
    public static string Fold(string s)
    {
        var b = new StringBuilder();
        var decomposed = s.Trim().Normalize(NormalizationForm.FormD);
        for (var i = 0; i < decomposed.Length; i++)
        {
            var c = decomposed[i];
            // Decomposing first and dropping the combining marks turns "Município" into
            // "municipio".
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                b.Append(char.ToLowerInvariant(c));
        }
        return b.ToString().Normalize(NormalizationForm.FormC);
    }
}
