/*
 * Reads a SIGEF memorial PDF and reconciles it with the open document. Text pulls the words of
 * every page into one string, and Parse splits that string into labeled header fields, area,
 * perimeter and vertices with geographic coordinates. The header ends where the first vertex line
 * or the uppercase word VÉRTICE(S) begins, so labels after that point are ignored. Import runs
 * Parse before writing anything, fills only the document fields that are empty, and then adds the
 * coordinate, area and perimeter mismatches from Compare.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using JalteTia.Core.Model.Editing;
using JalteTia.Geo;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

/// <summary>Leitor do memorial SIGEF (PDF). Extrai os campos RÓTULO: valor e os vértices da seção de
/// coordenadas e os compara com o arquivo.</summary>
public static partial class SigefMemorialPdf
{
    /// <summary>
    /// Metres; a vertex counts as moved when its position differs from the memorial's by more than
    /// this.
    /// </summary>
    public const double Tolerance = 0.05;

    /// <summary>
    /// Limits the mismatch messages that Import returns to the first 30; the list of filled fields
    /// is not capped.
    /// </summary>
    private const int FieldCap = 30;

    // rótulos do cabeçalho: os grupos nomeados dão a chave do campo; "outro" só fecha o valor anterior
    private static readonly Regex Labels = new(
        @"(?<![\w/])(?:(?<denominacao>Denomina[çc][ãa]o)|(?<proprietario>(?:Propriet[áa]rio|Detentor|Possuidor)" +
        @"(?:\s*\((?:a|as|es|s)\))?)|(?<cpf_cnpj>CPF\s*/\s*CNPJ|CNPJ|CPF)|(?<matricula>Matr[íi]cula(?:\s+do\s+im[óo]vel)?)" +
        @"|(?<sncr>C[óo]digo\s+INCRA(?:\s*/\s*SNCR)?|SNCR)|(?<cns>Cart[óo]rio\s*\(CNS\)|CNS)" +
        @"|(?<municipios>Munic[íi]pio\s*/\s*UF)|(?<area>[ÁA]rea(?:\s*\([^)]{0,40}\))?)" +
        @"|(?<perimetro>Per[íi]metro(?:\s*\([^)]{0,20}\))?)" +
        @"|(?<outro>Natureza\s+da\s+[ÁA]rea|Respons[áa]vel\s+T[ée]cnico(?:\s*\(a\))?|" +
        @"Forma[çc][ãa]o|C[óo]digo\s+de\s+credenciamento|Documento\s+de\s+RT|ART|TRT|RRT|" +
        @"Sistema[^:]{0,40}|Fuso|Meridiano[^:]{0,20}|Data[^:]{0,30}|Munic[íi]pio|Comarca|" +
        @"Situa[çc][ãa]o[^:]{0,20}|Parcela[^:]{0,30}|C[óo]digo\s+da\s+parcela))\s*:",
        RegexOptions.IgnoreCase);

    // vértice: {nome} {lon} {lat} {alt}
    private static readonly Regex Coords = new(
        @"(?<n>\b[A-Z0-9]{2,8}-[MPVOX]-\d{1,6})\s+" +
        @"(?<lon>-?\s?\d{1,3}\s?°\s?\d{1,2}\s?['′]\s?\d{1,2}(?:[.,]\d+)?\s?(?:""|″|'')(?:\s?[WO]\b)?)\s+" +
        @"(?<lat>-?\s?\d{1,3}\s?°\s?\d{1,2}\s?['′]\s?\d{1,2}(?:[.,]\d+)?\s?(?:""|″|'')(?:\s?[NS]\b)?)\s+" +
        @"(?<alt>-?\d{1,4}(?:[.,]\d+)?)");

    /// <summary>
    /// Falls back to the raw key when GeoPropertyData knows no field by that key.
    /// </summary>
    private static string L(string key) => GeoPropertyData.Field(key)?.Label ?? key;
    /// <summary>
    /// Shows at most 12 names, then the remainder as a count; 15 names give 12 names followed by "
    /// (+3)".
    /// </summary>
    private static string Sample(List<string> names) => string.Join(", ", names.Take(12)) +
                                                        (names.Count <= 12 ? string.Empty : $" (+{names.Count - 12})");

    /// <summary>PDF -> texto, palavras separadas por espaço. PDF sem texto ou inválido → FormatException.</summary>
    public static string Text(byte[] pdf)
    {
        // Only PdfPig format errors become FormatException; any other exception propagates
        // unchanged.
        try
        {
            using var doc = PdfDocument.Open(pdf);
            // Words are space-joined within a page and pages are space-joined too, so line breaks
            // and layout are lost and the regexes see a single line.
            var text = string.Join(' ', doc.GetPages().Select(p => string.Join(' ', p.GetWords().Select(w => w.Text))));
            if (text.Trim().Length == 0)
                throw new FormatException("Sem texto no PDF: anexe o PDF do SIGEF.");
            return text;
        }
        catch (UglyToad.PdfPig.Core.PdfDocumentFormatException ex)
        {
            throw new FormatException("PDF inválido: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Finds vertices first because the earliest vertex position bounds the header that the field
    /// labels are read from.
    /// </summary>
    public static SigefMemorial Parse(string text)
    {
        // Splitting with a null separator splits on any whitespace, so "Área\n  (ha):" becomes
        // "Área (ha):".
        text = string.Join(' ', text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

        var verts = new List<SigefMemorialVertex>();
        // With no vertex match the whole text is treated as header.
        var coordStart = text.Length;
        foreach (Match mc in Coords.Matches(text))
        {
            // Taken before the duplicate and parse checks, so even a skipped match still ends the
            // header.
            coordStart = Math.Min(coordStart, mc.Index);
            var name = mc.Groups["n"].Value;
            if (verts.Any(v => v.Name == name)) continue;          // 1ª ocorrência
            // A vertex whose longitude or latitude fails to parse is dropped entirely.
            if (!GeoFormat.TryParseAngle(mc.Groups["lon"].Value, false, out var lonDeg) ||
                !GeoFormat.TryParseAngle(mc.Groups["lat"].Value, true, out var latDeg)) continue;
            verts.Add(new SigefMemorialVertex(name, lonDeg, latDeg, ParseDouble(mc.Groups["alt"].Value)));
        }
        // Case-sensitive, so only an uppercase heading counts; whichever comes first, heading or
        // vertex, ends the header.
        var vertexIdx = Vertices().Match(text);
        if (vertexIdx.Success) coordStart = Math.Min(coordStart, vertexIdx.Index);

        // campos: do cabeçalho até a seção de vértices; o valor começa após : e vai até o próximo rótulo
        var header = text[..coordStart];
        var marks = Labels.Matches(header).ToList();
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        double? area = null, perimeter = null;
        for (var i = 0; i < marks.Count; i++)
        {
            // Labels in the "outro" group map to no key and are skipped, but as marks[i+1] they
            // still end the previous value.
            var key = cjK.FirstOrDefault(k => marks[i].Groups[k].Success);
            if (key is null) continue;
            var end = i + 1 < marks.Count ? marks[i + 1].Index : header.Length;
            var value = header[(marks[i].Index + marks[i].Length)..end].Trim();
            // Caps a value that runs long because no later label was found.
            if (value.Length > 200) value = value[..200];
            if (key is GeoField.AreaHa or GeoField.PerimeterM)
            {
                // The first area or perimeter label that carries a number wins; a label without a
                // number leaves the slot open for a later one.
                if ((key == GeoField.AreaHa ? area : perimeter) != null) continue;   // 1ª ocorrência
                var d = Number().Match(value);
                if (!d.Success || ParseDouble(d.Value) is not { } n) continue;       // "Área (ha)" sem número: a seguinte
                // Converts square metres to hectares: "12.345,67 m²" matches "12.345,67",
                // ParseDouble gives 12345.67, and the result is 1.234567 ha.
                n = key == GeoField.AreaHa && (value.Contains("m²", StringComparison.Ordinal) ||    // escreve m² no corpo
                                               value.Contains("m2", StringComparison.Ordinal))
                    ? n / 10000.0
                    : n;
                if (key == GeoField.AreaHa) area = n; else perimeter = n;
                continue;
            }
            if (raw.ContainsKey(key)) continue;                    // rótulo repetido: vale a 1ª ocorrência
            var v = Clean(key, value);
            // An empty or masked value is not stored, so a later occurrence of the same label can
            // still supply the field.
            if (v is { Length: > 0 } && !SigefMemorialReader.IsMasked(v)) raw[key] = v;
        }

        // UUID da certificação (chave de vínculo) e data da certificação
        var uuid = Uuid().Match(text);
        // Uses the first UUID anywhere in the text, in lowercase.
        if (uuid.Success) raw[CertCert.VinculoChave] = uuid.Value.ToLowerInvariant();
        var cert = DataCertificacao().Match(text);
        // Takes the first dd/mm/yyyy date within 80 non-digit characters after a word starting
        // with "certifica"; the date is stored as matched.
        if (cert.Success) raw[CertCert.CertificacaoData] = cert.Groups["d"].Value;

        return new SigefMemorial(raw, area, perimeter, verts);
    }

    /// <summary>Campos do arquivo a preencher (o que estiver vazio em <paramref name="current"/>) e divergências
    /// no preenchido (valor diferente do que o SIGEF declara).</summary>
    public static (List<(string Key, string Value)> ToFill, List<string> Mismatches) Plan(SigefMemorial m, Func<string, string> current)
    {
        // current must return a non-null string for every key, because its result is trimmed.
        var toFill = new List<(string Key, string Value)>();
        var mismatches = new List<string>();
        foreach (var (key, value) in m.Fields)
        {
            var cur = current(key).Trim();
            if (cur.Length == 0)
                toFill.Add((key, value));
            else if (!FieldEquals(key, cur, value))
                mismatches.Add($"{L(key)}: o arquivo diz “{cur}”, o SIGEF diz “{value}”");
        }
        return (toFill, mismatches);
    }

    /// <summary>Divergências de coordenadas, área e perímetro contra o que a ferramenta monta do arquivo.</summary>
    public static List<string> Compare(SigefMemorial m, GeoState? state)
    {
        var mismatches = new List<string>();
        // With no vertices, no checks run at all, so area and perimeter are not compared either.
        if (m.Vertices.Count == 0) return mismatches;
        if (state == null)
        {
            mismatches.Add($"{m.Vertices.Count} vértices no memorial, nenhum na prancheta do arquivo");
            return mismatches;
        }

        var br = CultureInfo.GetCultureInfo("pt-BR");
        // Names keep the index order of state.Vertices, so an index found here is the one passed
        // to LatLong; unnamed points become empty strings.
        var have = state.Vertices.Select(v => v.Point?.Name ?? string.Empty).ToList();
        var missing = new List<string>();
        var lagged = new List<string>();
        foreach (var mv in m.Vertices)
        {
            var i = have.FindIndex(n => string.Equals(n, mv.Name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) { missing.Add(mv.Name); continue; }
            // A matched vertex with no lat/long is neither reported as moved nor as missing.
            if (state.LatLong(i) is not { } latLong) continue;
            var (lat, lon) = latLong;
            // Flat-earth approximation at 111,320 m per degree, with east-west distances scaled by
            // cos(lat); a latitude gap of 0.000001° is about 0.11 m, which exceeds the tolerance.
            var dn = (lat - mv.Lat) * 111_320.0;
            var de = (lon - mv.Lon) * 111_320.0 * Math.Cos(mv.Lat * Math.PI / 180.0);
            var dist = Math.Sqrt(de * de + dn * dn);
            if (dist > Tolerance) lagged.Add(string.Create(br, $"{mv.Name} {dist:F2} m"));
        }
        if (state.ToGeo is null) mismatches.Add("o arquivo não tem zona UTM: coordenadas sem conversão geo↔UTM");
        if (missing.Count > 0)
            mismatches.Add($"vértices do SIGEF que a prancheta não tem: {Sample(missing)}.");
        // Empty names are never counted as extra.
        var extra = have.Where(n => n.Length > 0 && m.Vertices.All(v =>
            !string.Equals(v.Name, n, StringComparison.OrdinalIgnoreCase))).ToList();
        if (extra.Count > 0)
            mismatches.Add($"vértices da prancheta que o SIGEF não tem: {Sample(extra)}.");
        if (lagged.Count > 0)
            mismatches.Add($"coordenadas diferentes (acima de {Tolerance.ToString("0.00", br)}): {Sample(lagged)}.");
        // state.Area is divided by 10,000, so it is taken as m²; the 0.00005 ha threshold is half
        // the last digit shown by the 0.0000 format, and 0.005 m does the same for perimeter.
        if (m.AreaHa is { } area && Math.Abs(state.Area / 10000.0 - area) > 0.00005)
            mismatches.Add($"área: o arquivo diz {(state.Area / 10000.0).ToString("0.0000", br)} ha, o SIGEF diz {area.ToString("0.0000", br)} ha");
        if (m.PerimeterM is { } per && Math.Abs(state.Length - per) > 0.005)
            mismatches.Add($"perímetro: o arquivo diz {state.Length.ToString("0.00", br)} m, o SIGEF diz {per.ToString("0.00", br)} m");
        return mismatches;
    }

    /// <summary>Importa o PDF dentro de uma transação aberta: preenche os campos vazios e reporta as divergências.
    /// PDF sem memorial → FormatException antes de tocar no documento.</summary>
    public static SigefMemorialImport Import(EditorSession s, Transaction tr, byte[] pdf)
    {
        // Both steps throw FormatException before the transaction is used.
        var memorial = Parse(Text(pdf));
        if (memorial.Fields.Count == 0 && memorial.Vertices.Count == 0)
            throw new FormatException(
                        "Sem memorial descritivo SIGEF no PDF: confira o arquivo.");
        // Keys with no current value read as empty, so Plan schedules them for filling.
        var current = GeoPropertyData.Read(s.Document).ToDictionary(d => d.Field.Key, d => d.Value);
        var (toFill, mismatches) = Plan(memorial, k => current.GetValueOrDefault(k, string.Empty));
        var filled = 0;
        if (toFill.Count > 0)
        {
            // Field writes that Write could not resolve are reported as mismatches instead of
            // failing the import.
            var (written, unresolved) = GeoPropertyData.Write(s, tr, toFill);
            filled = written;
            mismatches.AddRange(unresolved);
        }
        mismatches.AddRange(Compare(memorial, SigefSheet.Read(s.Document).State));

        return new SigefMemorialImport(filled, [.. toFill.Select(t => L(t.Key))], [.. mismatches.Take(FieldCap)],
            memorial.Vertices.Count)
        {
            Memorial = memorial
        };
    }

    /// <summary>
    /// Each value also serves as a Labels group name: a key whose string differs from its group
    /// name would never match.
    /// </summary>
    private static readonly string[] cjK =
    {
        GeoField.Denominacao, GeoField.Proprietario, GeoField.CpfCnpj,
        GeoField.Matricula, GeoField.SncrCodigo, GeoField.CnsCartorio, GeoField.Municipios,
        GeoField.AreaHa, GeoField.PerimeterM
    };

    [GeneratedRegex(@"V[ÉE]RTICES?\b")] private static partial Regex Vertices();
    [GeneratedRegex(@"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b")]
    private static partial Regex Uuid();
    [GeneratedRegex(@"certifica\w*\D{0,80}?(?<d>\d{2}/\d{2}/\d{4})", RegexOptions.IgnoreCase)]
    private static partial Regex DataCertificacao();
    /// <summary>
    /// Two digits, an optional dot, three digits, an optional hyphen and one digit, as in
    /// "12.345-6".
    /// </summary>
    [GeneratedRegex(@"\d{2}\.?\d{3}-?\d\b")]
    private static partial Regex Ncc();
    /// <summary>
    /// First run of digits and dots.
    /// </summary>
    [GeneratedRegex(@"\d[\d.]*")]
    private static partial Regex DottedNumber();
    /// <summary>
    /// Thirteen digits in groups of 3-3-3-3-1, with optional punctuation.
    /// </summary>
    [GeneratedRegex(@"\d{3}\.?\d{3}\.?\d{3}\.?\d{3}-?\d")]
    private static partial Regex Sncr();
    /// <summary>
    /// Matches an 11-digit CPF shape (3.3.3-2) or a 14-digit CNPJ shape (2.3.3/4-2).
    /// </summary>
    [GeneratedRegex(@"\d{2,3}\.?\d{3}\.?\d{3}(?:/?\d{4})?-?\d{2}")]
    private static partial Regex CpfCnpj();
    /// <summary>
    /// Dots group thousands and a comma marks decimals, as in "1.234,56".
    /// </summary>
    [GeneratedRegex(@"\d[\d.]*(?:,\d+)?")]
    private static partial Regex Number();

    private static string Clean(string key, string value)
    {
        // CNS keeps only its digits; matrícula, SNCR and CPF/CNPJ keep the punctuation as matched.
        if (key == GeoField.CnsCartorio) return Digits(Strip(Ncc()));
        // "12.345." becomes "12.345".
        if (key == GeoField.Matricula) return Strip(DottedNumber()).TrimEnd('.');
        if (key == GeoField.SncrCodigo) return Strip(Sncr());
        if (key == GeoField.CpfCnpj) return Strip(CpfCnpj());
        // Other fields only lose leading and trailing separators and spaces.
        return value.Trim(';', ',', '-', '–', ' ');

        string Strip(Regex rx)
        {
            var m = rx.Match(value);
            return m.Success ? m.Value : string.Empty;
        }
    }

    /// <summary>
    /// Removes every dot and turns the comma into a decimal point, so "1.234,5" becomes 1234.5.
    /// </summary>
    private static double? ParseDouble(string s) =>
        double.TryParse(s.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;

    // documentos comparam só os dígitos; o resto, sem diferença de espaços nem de caixa
    private static bool FieldEquals(string key, string a, string b) =>
        key is GeoField.CpfCnpj or GeoField.CnsCartorio or GeoField.SncrCodigo or GeoField.Matricula
            ? Digits(a) == Digits(b)
            : string.Equals(string.Join(' ', a.Split(' ', StringSplitOptions.RemoveEmptyEntries)),
                string.Join(' ', b.Split(' ', StringSplitOptions.RemoveEmptyEntries)),
                StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lets document numbers compare equal regardless of punctuation: "123.456.789-01" and
    /// "12345678901" give the same digits.
    /// </summary>
    private static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());
}
