/*
 * Reads a SIGEF parcel page and copies what it finds onto a SigefParcel. Script runs inside the
 * page and collects label/value pairs from tables, <dt>/<dd> lists, <label> siblings and bold text
 * followed by a colon. It tags each pair with a number for its enclosing block, masks CPF/CNPJ
 * patterns, and drops labels over 80 characters and values over 400. Apply takes a SigefPageData
 * holding such pairs, picks one pair per field through Find, converts area through ParseArea, and
 * returns a copy of the parcel with the found values and the names of the fields it could not
 * find.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Parsing;
using Localization;

namespace JalteTia.Geo.Sigef;

// Leitura da pagina do imovel: o script colhe os pares rotulo/valor que o SIGEF mostra (tabelas,
// definicoes, rotulos, negritos), cada um com o grupo do seu bloco (tabela/lista/secao), e Apply
// preenche a parcela com os campos reconhecidos.
public static partial class SigefParcelPage
{
    // JS que roda na pagina: junta pares rotulo/valor de tabelas, definicoes (<dt>/<dd>), <label> e
    // negritos seguidos de "Rotulo: valor". CPF/CNPJ saem mascarados. Devolve JSON com os pares,
    // os links de exportacao e um resumo da estrutura lida.
    public const string Script = """
(() => {
  const clean = s => (s || '').replace(/\s+/g, ' ').trim();
  const text = e => (e.innerText !== undefined ? e.innerText : (e.textContent || '')).split(/\n+/).map(clean).filter(Boolean).join('; ');
  const colon = /[:：]\s*$/;
  const strict = s => s
    .replace(/(?<![\d.\/-])\d{2}\.(\d{3})\.(\d{3})\/\d{4}-\d{2}(?!\d)/g, '**.$1.$2/****-**')
    .replace(/(?<![\d.\/-])\d{3}\.(\d{3})\.(\d{3})-\d{2}(?!\d)/g, '***.$1.$2-**');
  const loose = s => strict(s)
    .replace(/(?<![\d.,*\/-])\d{2}(\d{3})(\d{3})\d{4}\d{2}(?![\d.,])/g, '**.$1.$2/****-**')
    .replace(/(?<![\d.,*\/-])\d{3}(\d{3})(\d{3})\d{2}(?![\d.,])/g, '***.$1.$2-**');
  const person = /cpf|cnpj|documento|detentor|propriet|titular|nome|respons|credenciad/i;
  const pairs = [];
  const groups = new Map();
  let last = 0;
  const group = e => { if (!groups.has(e)) groups.set(e, ++last); return groups.get(e); };
  const add = (label, value, g) => {
    label = clean(label).replace(colon, '').trim();
    value = clean(value);
    if (!label || !value || label === value || label.length > 80 || value.length > 400) return;
    pairs.push([strict(label), person.test(label) ? loose(value) : strict(value), g]);
  };
  let tables = 0, lists = 0, labels = 0, bolds = 0;
  for (const table of document.querySelectorAll('table')) {
    tables++;
    const g = group(table);
    let headers = null, body = 0;
    const columns = [];
    for (const row of Array.from(table.rows)) {
      const cells = Array.from(row.cells);
      const ths = cells.filter(c => c.tagName === 'TH').length;
      if (cells.length > 1 && ths === cells.length) { headers = cells.map(text); continue; }
      if (ths > 0) {
        for (let i = 0; i + 1 < cells.length; i++) if (cells[i].tagName === 'TH' && cells[i + 1].tagName === 'TD') add(text(cells[i]), text(cells[i + 1]), g);
        continue;
      }
      if (cells.length >= 2 && colon.test(text(cells[0]))) {
        for (let i = 0; i + 1 < cells.length; i += 2) if (colon.test(text(cells[i]))) add(text(cells[i]), text(cells[i + 1]), g);
        continue;
      }
      if (headers && cells.length === headers.length) {
        body++;
        if (body <= 5) cells.forEach((c, i) => (columns[i] = columns[i] || []).push(text(c)));
      }
    }
    if (headers && body > 0 && body <= 5) headers.forEach((h, i) => add(h, (columns[i] || []).filter(Boolean).join('; '), g));
  }
  for (const dt of document.querySelectorAll('dt')) {
    lists++;
    const dd = dt.nextElementSibling;
    if (dd && dd.tagName === 'DD') add(text(dt), text(dd), group(dt.parentElement));
  }
  for (const label of document.querySelectorAll('label')) {
    labels++;
    const next = label.nextElementSibling;
    if (next && !/^(INPUT|SELECT|TEXTAREA|BUTTON|LABEL|FORM)$/.test(next.tagName) && !next.querySelector('input, select, textarea')) add(text(label), text(next), group(label.parentElement));
  }
  for (const bold of document.querySelectorAll('strong, b')) {
    if (bold.closest('th, dt, label, a, button')) continue;
    bolds++;
    let value = '';
    let node = bold.nextSibling;
    while (node && !(node.nodeType === 1 && /^(STRONG|B|BR|P|DIV|LI|UL|OL|TR|TABLE|H[1-6]|FORM|INPUT|SELECT|TEXTAREA)$/.test(node.tagName))) {
      value += node.textContent;
      node = node.nextSibling;
    }
    const name = text(bold);
    if (colon.test(name) || /^\s*[:：]/.test(value)) add(name, clean(value).replace(/^[:：]\s*/, ''), group(bold.parentElement.parentElement || bold.parentElement));
  }
  const links = Array.from(document.querySelectorAll('a[href]')).filter(a => a.href.indexOf('/geo/exportar/') >= 0).slice(0, 40).map(a => [a.href, text(a).slice(0, 80)]);
  return { pairs: pairs.slice(0, 400), links, structure: 'tabelas ' + tables + ', listas ' + lists + ', labels ' + labels + ', negritos ' + bolds };
})()
""";

    // cada campo: nome e rotulos aceitos, em ordem de preferencia
    private static readonly LabelSet
        FNome    = new(StringTable.GetString540(), new[] { StringTable.GetString541(), StringTable.GetString542(), StringTable.GetString390(), StringTable.GetString391(), StringTable.GetString389() }),
        FSncr    = new(StringTable.GetString543(), new[] { StringTable.GetString378(), StringTable.GetString544(), StringTable.GetString545(), StringTable.GetString376(), StringTable.GetString546(), StringTable.GetString547(), StringTable.GetString377(), StringTable.GetString548() }),
        FCpfCnpj = new(StringTable.GetString604(), new[] { StringTable.GetString383(), StringTable.GetString380(), StringTable.GetString381(), StringTable.GetString605(), StringTable.GetString382() }),
        FMatric  = new(StringTable.GetString549(), new[] { StringTable.GetString550(), StringTable.GetString551(), StringTable.GetString552(), StringTable.GetString553(), StringTable.GetString554(), StringTable.GetString555() }),
        FRegistro = new(StringTable.GetString556(), new[] { StringTable.GetString373(), StringTable.GetString557(), StringTable.GetString558(), StringTable.GetString559(), StringTable.GetString560(), StringTable.GetString561() }),
        FMunicipio = new(StringTable.GetString562(), new[] { StringTable.GetString563(), StringTable.GetString360(), StringTable.GetString564(), StringTable.GetString565(), StringTable.GetString566() }),
        FSituacao = new(StringTable.GetString570(), new[] { StringTable.GetString571(), StringTable.GetString572(), StringTable.GetString573(), StringTable.GetString574() }),
        FDataCert = new(StringTable.GetString575(), new[] { StringTable.GetString576(), StringTable.GetString577(), StringTable.GetString578(), StringTable.GetString579(), StringTable.GetString580() }),
        FArea     = new(StringTable.GetString581(), new[] { StringTable.GetString582(), StringTable.GetString392(), StringTable.GetString583(), StringTable.GetString584(), StringTable.GetString585(), StringTable.GetString586() }),
        FNatureza = new(StringTable.GetString587(), new[] { StringTable.GetString588(), StringTable.GetString589() }),
        FTitular  = new(StringTable.GetString596(), new[] { StringTable.GetString597(), StringTable.GetString598(), StringTable.GetString599(), StringTable.GetString600(), StringTable.GetString601(), StringTable.GetString602(), StringTable.GetString387(), StringTable.GetString603() });

    /// <summary>
    /// Fields not found keep the parcel's values, except for three. PageMissing and FromPage are
    /// always set. Documento is replaced, possibly by an empty string, whenever a document label is
    /// found.
    /// </summary>
    public static SigefParcel Apply(SigefParcel parcel, SigefPageData page)
    {
        // rotulos normalizados; pares sem rotulo ficam de fora
        var pairs = page.Pairs.Select(p => (ValueParsing.Normalize(p.Label), p)).Where(p => p.Item1.Length > 0).ToList();
        // Holds one pair per field; the same pair can fill several fields, since nothing removes a
        // matched pair from the list.
        var map = new Dictionary<LabelSet, SigefPagePair>();
        // FUf and FCpfCnpj are looked up but are not in FieldsShown, so their absence never
        // appears in PageMissing.
        foreach (var field in FieldsShown.Append(FUf).Append(FCpfCnpj))
        {
            var pair = Find(pairs, field);
            if (pair != null) map[field] = pair;
        }
        // sem detentor pelo rotulo: procura, no mesmo grupo do documento, um dos rotulos de nome
        if (!map.ContainsKey(FTitular) && map.TryGetValue(FCpfCnpj, out var documentPair))
        {
            // Group ties together pairs from one block, so this picks a name shown beside the
            // document; with no match, FirstOrDefault yields a default tuple whose Item2 is null.
            var holder = pairs.FirstOrDefault(p => p.Item2.Group == documentPair.Group
                                             && (p.Item1 == StringTable.GetString413() || p.Item1 == StringTable.GetString2420() || p.Item1 == StringTable.GetString386())).Item2;
            if (holder != null) map[FTitular] = holder;
        }
        // Município com a UF no fim ('-', '–', '/', '(PR)'): separa e remonta com o separador padrao;
        // sem UF reconhecida no valor, usa o campo UF quando ele existe
        var municipio = Get(map, FMunicipio, parcel.Municipio);
        // Only a municipality taken from the page is reformatted; a fallback from parcel is kept
        // as is.
        if (map.ContainsKey(FMunicipio))
        {
            // "Cidade - pr" gives group 1 "Cidade" and group 2 "pr", rebuilt as "Cidade" +
            // GetString539() + "PR" when "PR" is in UfSet; "Cidade/PR" and "Cidade(PR)" match the
            // same way, and otherwise the separate UF field is appended if it is in UfSet.
            var dash = CityUf().Match(municipio);
            if (dash is { Success: true } && UfSet.Contains(dash.Groups[2].Value.ToUpperInvariant()))
                municipio = $"{dash.Groups[1].Value.Trim()}{StringTable.GetString539()}{dash.Groups[2].Value.ToUpperInvariant()}";
            else if (map.TryGetValue(FUf, out var uf) && UfSet.Contains(uf.Value.Trim().ToUpperInvariant()))
                municipio = $"{municipio.Trim()}{StringTable.GetString539()}{uf.Value.Trim().ToUpperInvariant()}";
        }
        // An area label whose value holds no readable number gives null here; it is then listed as
        // missing below, and DeclaredAreaHa keeps the parcel's value.
        double? areaPage = map.TryGetValue(FArea, out var area) ? ParseArea(area.Label, area.Value) : null;
        var missing = FieldsShown.Where(f => !map.ContainsKey(f) || (f == FArea && areaPage is null)).Select(f => f.Name).ToList();
        // Denominacao loses trailing '-' and '–' and the spaces around them, so "Fazenda X –"
        // becomes "Fazenda X"; a fallback value is trimmed the same way.
        return parcel with
        {
            Denominacao = Get(map, FNome, parcel.Denominacao).Trim().TrimEnd('-', '–').Trim(),
            Sncr = Get(map, FSncr, parcel.Sncr),
            Matricula = Get(map, FMatric, parcel.Matricula),
            Cns = Get(map, FRegistro, parcel.Cns),
            Municipio = municipio,
            Situacao = Get(map, FSituacao, parcel.Situacao).Split(StringTable.GetString512())[0].Trim(),   // primeiro item quando vier mais de um
            CertificacaoData = Get(map, FDataCert, parcel.CertificacaoData),
            Natureza = Get(map, FNatureza, parcel.Natureza),
            ResponsavelTecnico = Get(map, FRt, parcel.ResponsavelTecnico),
            Detentor = Get(map, FTitular, parcel.Detentor),
            Documento = map.TryGetValue(FCpfCnpj, out var doc) ? MaskPerson(doc.Value) : parcel.Documento,
            DeclaredAreaHa = areaPage ?? parcel.DeclaredAreaHa,
            PageMissing = missing,
            FromPage = true,
        };
    }

    /// <summary>
    /// FRt is in FieldsShown and is reported when missing; FUf only helps complete the
    /// municipality.
    /// </summary>
    private static readonly LabelSet FRt = new(StringTable.GetString590(), new[] { StringTable.GetString591(), StringTable.GetString592(), StringTable.GetString593(), StringTable.GetString594(), StringTable.GetString595() });
    private static readonly LabelSet FUf = new(StringTable.GetString567(), new[] { StringTable.GetString568(), StringTable.GetString569() });

    // primeiro o rotulo exato, na ordem dos rotulos do campo; depois o rotulo seguido de complemento
    private static SigefPagePair? Find(IReadOnlyList<(string, SigefPagePair)> pairs, LabelSet field)
    {
        // Page labels are normalized before this call, so a label here matches only if it equals
        // the text ValueParsing.Normalize produces.
        var names = field.Labels;
        // The exact pass covers every label before any prefix pass, so an exact match on a later
        // label beats a prefix match on the first; for each label, the earliest pair in page order
        // wins.
        foreach (var name in names)
        {
            var exact = pairs.FirstOrDefault(p => p.Item1 == name).Item2;
            if (exact != null) return exact;
        }
        foreach (var name in names)
        {
            // A prefix match needs the label followed by GetString327() at the start of the page
            // label.
            var alias = pairs.FirstOrDefault(p => p.Item1.StartsWith(name + StringTable.GetString327(), StringComparison.Ordinal)).Item2;
            if (alias != null) return alias;
        }
        return null;
    }

    // devolve ha: quando a unidade (no valor ou no rotulo) indica m², divide por 10.000;
    // sem essa unidade, mantem o numero em hectares
    internal static double? ParseArea(string label, string value)
    {
        // Takes the first digit run with its dots and commas, such as "3.142.951" from "3.142.951
        // m²"; how the separators are read is left to ValueParsing.CDbl, and a null from it gives
        // null.
        var match = NumberRx().Match(value);
        if (!match.Success || ValueParsing.CDbl(match.Value) is not { } n) return null;
        // Unit text is whatever follows the number plus the label, normalized together, so a unit
        // in either place counts.
        var unit = ValueParsing.Normalize(value[(match.Index + match.Length)..] + StringTable.GetString327() + label);
        // The GetString536 test runs on the normalized unit text, while GetString537 is searched
        // in the raw value and label; a GetString538 word in the unit cancels the m² reading.
        var m2 = (unit.Contains(StringTable.GetString536(), StringComparison.Ordinal) || value.Contains(StringTable.GetString537(), StringComparison.Ordinal) || label.Contains(StringTable.GetString537(), StringComparison.Ordinal))
                 && !unit.Split(' ').Contains(StringTable.GetString538());
        // A number read as 25000 with an m² unit gives 2.5 ha; 0.8562 with no m² marker stays
        // 0.8562.
        return m2 ? n / 10_000 : n;
    }

    private static string Get(Dictionary<LabelSet, SigefPagePair> map, LabelSet field, string fallback)
        => map.TryGetValue(field, out var pair) ? pair.Value : fallback;

    /// <summary>
    /// Static fields initialize in text order, so every LabelSet listed here must be declared above
    /// this line, or its slot would be null.
    /// </summary>
    private static readonly LabelSet[] FieldsShown = { FNome, FSncr, FMatric, FRegistro, FMunicipio, FSituacao, FDataCert, FArea, FNatureza, FRt, FTitular };

    /// <summary>
    /// An empty result means a document label was found but its value could not be shown masked;
    /// Apply still writes it over the parcel's Documento.
    /// </summary>
    private static string MaskPerson(string text)
    {
        var value = SigefPrivacy.MaskAll(text).Trim();
        return BigNumber().IsMatch(value) ? string.Empty : value;   // documento que escapou da mascara: censura no valor, como o certificado
    }
    // digitos com pontuacao (milhar/decimal): "202.192,19 m", "3.142.951 m²", "0,8562 ha"
    [GeneratedRegex("\\d[\\d.,]*")]
    private static partial Regex NumberRx();
    // sequencia de 5+ digitos: numero de documento sem mascara
    [GeneratedRegex("\\d{5,}")]
    private static partial Regex BigNumber();
    // "Cidade - PR", "Cidade/PR", "Cidade(PR)" e variantes
    [GeneratedRegex("^(.*[^\\s/\\-–(])\\s*(?:[/\\-–]\\s*|\\()([A-Za-z]{2})\\)?$")]
    private static partial Regex CityUf();
    // UFs aceitas: o municipio so e remontado quando a UF e conhecida
    private static readonly HashSet<string> UfSet = new(StringComparer.Ordinal)
    {
        StringTable.GetString606(), StringTable.GetString607(), StringTable.GetString608(), StringTable.GetString609(), StringTable.GetString610(),
        StringTable.GetString611(), StringTable.GetString612(), StringTable.GetString613(), StringTable.GetString614(), StringTable.GetString615(),
        StringTable.GetString616(), StringTable.GetString617(), StringTable.GetString618(), StringTable.GetString619(), StringTable.GetString620(),
        StringTable.GetString621(), StringTable.GetString622(), StringTable.GetString623(), StringTable.GetString624(), StringTable.GetString625(),
        StringTable.GetString626(), StringTable.GetString627(), StringTable.GetString628(), StringTable.GetString629(), StringTable.GetString630(),
        StringTable.GetString631(), StringTable.GetString632()
    };

    /// <summary>
    /// Serves as a dictionary key in Apply. Record equality compares Name and the Labels array by
    /// reference, so each static instance is its own key.
    /// </summary>
    private sealed record LabelSet(string Name, string[] Labels);
}
