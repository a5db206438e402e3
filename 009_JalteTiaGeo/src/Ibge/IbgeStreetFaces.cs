/*
 * Downloads, caches and parses a state's municipality list and each municipality's street-face
 * lines, then turns the raw uppercase street labels into title-cased display names.
 * MunicipalitiesAsync stores the state list as JSON in a folder and reads it back. LoadAsync
 * extracts one municipality's JSON entry from the state's zip archive, caches it under the
 * municipality code and passes the file to Parse. Parse splits each feature's geometry into
 * separate lines and keeps only those that Name, with help from Case, can label. Download failures
 * that are not caller cancellations surface as IbgeException, and an existing cache file is always
 * reused without being refreshed.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Parsing;

namespace JalteTia.Geo.Ibge;

public static class IbgeStreetFaces
{
    public const string Source = "IBGE, Base de Faces de Logradouros do Censo 2022";
    public const string FacesUrl = "https://geoftp.ibge.gov.br/recortes_para_fins_estatisticos/"
        + "malha_de_setores_censitarios/censo_2022/base_de_faces_de_logradouros_versao_2022"
        + "_censo_demografico/json/";
    public const string MunicipalitiesUrl =
        "https://servicodados.ibge.gov.br/api/v1/localidades/estados/";

    /// <summary>
    /// One shared client serves every download; its three-minute timeout surfaces as
    /// TaskCanceledException, which the catch filters wrap in IbgeException unless the caller's
    /// token was cancelled.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>
    /// Faces whose type is in this set make Name return null, so Parse drops them; the comparison
    /// ignores case.
    /// </summary>
    private static readonly HashSet<string> Inactive = new(StringComparer.OrdinalIgnoreCase)
        { "LOGRADOURO INEXISTENTE", "CURSO DAGUA", "ÁREA VERDE", "AREA VERDE", "CANAL",
          "FERROVIA", "VIADUTO", "TREVO", "VILA", "FAVELA", "CONJUNTO HABITACIONAL" };

    /// <summary>
    /// Lookup uses the lowercased token, so "AV" in any position after the first comes out as "av".
    /// </summary>
    private static readonly HashSet<string> Initials = new(StringComparer.Ordinal)
        { "R", "AV", "TV", "TRAV", "ALA", "PCA", "BLOC", "ASS", "LOT", "CONJ", "QD",
          "SQN", "EST" };

    /// <summary>
    /// Keys are uppercase tokens. The value replaces the token at any position, restoring accents
    /// or lowercasing connectors, so a leading "DE" also becomes "de".
    /// </summary>
    private static readonly Dictionary<string, string> Cities = new(StringComparer.Ordinal)
    {
        ["SUL"] = "Sul", ["NORTE"] = "Norte", ["LESTE"] = "Leste", ["OESTE"] = "Oeste",
        ["NOVA"] = "Nova", ["NOVO"] = "Novo", ["VELHA"] = "Velha", ["VELHO"] = "Velho",
        ["GRANDE"] = "Grande", ["ALTA"] = "Alta", ["ALTO"] = "Alto",
        ["ABC"] = "ABC",
        ["DE"] = "de", ["DO"] = "do", ["DA"] = "da", ["DOS"] = "dos", ["DAS"] = "das",
        ["E"] = "e",
        ["SAO"] = "São", ["JOAO"] = "João", ["JOSE"] = "José", ["ANTONIO"] = "Antônio",
        ["SEBASTIAO"] = "Sebastião", ["CONCEICAO"] = "Conceição", ["ASSUNCAO"] = "Assunção",
        ["ESTACAO"] = "Estação", ["PRACA"] = "Praça", ["CAPITAO"] = "Capitão",
        ["IRMAO"] = "Irmão", ["IRMAOS"] = "Irmãos", ["RIBEIRAO"] = "Ribeirão",
        ["CORREGO"] = "Córrego", ["PORTAO"] = "Portão", ["INDEPENDENCIA"] = "Independência",
        ["REPUBLICA"] = "República", ["AMERICA"] = "América", ["AMERICO"] = "Américo",
        ["GETULIO"] = "Getúlio", ["VITORIA"] = "Vitória", ["GLORIA"] = "Glória",
        ["MARIO"] = "Mário", ["SERGIO"] = "Sérgio", ["OTAVIO"] = "Otávio", ["FABIO"] = "Fábio",
        ["INACIO"] = "Inácio", ["LAZARO"] = "Lázaro", ["JERONIMO"] = "Jerônimo",
        ["CRISTOVAO"] = "Cristóvão", ["LUCIA"] = "Lúcia", ["CECILIA"] = "Cecília",
        ["EMILIA"] = "Emília", ["MONICA"] = "Mônica", ["NAZARE"] = "Nazaré",
        ["BRASILIA"] = "Brasília", ["GOIAS"] = "Goiás", ["PARANA"] = "Paraná",
        ["PIAUI"] = "Piauí", ["MARANHAO"] = "Maranhão", ["CEARA"] = "Ceará",
        ["AMAPA"] = "Amapá", ["JUNDIAI"] = "Jundiaí", ["TAUBATE"] = "Taubaté",
        ["JACARANDA"] = "Jacarandá", ["IPE"] = "Ipê"
    };

    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalteTia", "IBGE");

    public static async Task<IReadOnlyList<IbgeMunicipality>> MunicipalitiesAsync(
        string state, string folder, CancellationToken ct)
    {
        // The normalized code drives the URL, the cache file name and every returned State, e.g. "
        // sp " becomes "SP".
        var code = state.Trim().ToUpperInvariant();
        var cache = Path.Combine(folder, $"municipios-{code}.json");
        if (!File.Exists(cache))
        {
            var bytes = await DownloadBytes(MunicipalitiesUrl + code + "/municipios",
                    "the municipality list", ct)
                .ConfigureAwait(false);
            Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(cache, bytes, ct).ConfigureAwait(false);
        }

        using var doc = JsonDocument.Parse(await File.ReadAllBytesAsync(cache, ct)
            .ConfigureAwait(false));
        // "id" is taken as raw JSON text, so a numeric id 123 becomes "123"; a null "nome" yields
        // an empty name.
        return [.. doc.RootElement.EnumerateArray()
            .Select(r => new IbgeMunicipality(r.GetProperty("id").GetRawText(),
                r.GetProperty("nome").GetString() ?? string.Empty, code))];
    }

    public static async Task<IReadOnlyList<IbgeFace>> LoadAsync(
        IbgeMunicipality m, string folder, CancellationToken ct)
    {
        var cache = Path.Combine(folder, $"faces-{m.Code}.json");
        if (!File.Exists(cache))
        {
            // The state archive holds one JSON entry per municipality, named from the state and
            // municipality code.
            var entryName = $"{m.State}_{m.Code}.json";
            var url = FacesUrl + $"{m.State}.zip";
            byte[] bytes;
            try
            {
                await using var download = await DownloadedStream.OpenAsync(Http, url, ct)
                    .ConfigureAwait(false);
                using var zip = new ZipArchive(download, ZipArchiveMode.Read);
                var entry = zip.GetEntry(entryName)
                    ?? throw new IbgeException($"{m.Name} is missing from the {m.State} street faces");
                await using var json = entry.Open();
                using var buffer = new MemoryStream();
                await json.CopyToAsync(buffer, ct).ConfigureAwait(false);
                bytes = buffer.ToArray();
            }
            catch (Exception e) when ((e is HttpRequestException or IOException
                or InvalidDataException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                throw new IbgeException($"could not download the street faces: {e.Message}", e);
            }
            Directory.CreateDirectory(folder);
            // The bytes go to a temporary file first, and the cache name only appears after the
            // write has finished, so an interrupted write is not taken for a cached file later.
            var tmp = cache + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes, ct).ConfigureAwait(false);
            File.Move(tmp, cache, overwrite: true);
        }
        await using var stream = File.OpenRead(cache);
        return Parse(stream);
    }

    /// <summary>
    /// Expects a feature collection; a feature without "properties", or a geometry without "type"
    /// or "coordinates", throws instead of being skipped.
    /// </summary>
    public static IReadOnlyList<IbgeFace> Parse(Stream json)
    {
        using var doc = JsonDocument.Parse(json);
        var faces = new List<IbgeFace>();
        // A MultiLineString's rings are several independent streets, not one — a
        // single Polyline3d would drop all but the first.
        foreach (var el in doc.RootElement.GetProperty("features").EnumerateArray())
        {
            var props = el.GetProperty("properties");
            var name = Name(Str(props, "tipo"), Str(props, "titulo"), Str(props, "nome"));
            if (name == null) continue;
            if (!el.TryGetProperty("geometry", out var geometry) ||
                geometry.ValueKind != JsonValueKind.Object) continue;
            // Any type other than MultiLineString has its coordinates treated as one line.
            var rings = geometry.GetProperty("type").GetString() == "MultiLineString"
                ? geometry.GetProperty("coordinates").EnumerateArray().ToList()
                : [geometry.GetProperty("coordinates")];
            foreach (var ring in rings)
            {
                // Positions are [longitude, latitude], so index 1 is read as latitude.
                var points = ring.EnumerateArray()
                    .Select(c => (Lat: c[1].GetDouble(), Lon: c[0].GetDouble())).ToList();
                // Lines with fewer than two points are skipped, and one feature can yield several
                // faces that share a name.
                if (points.Count >= 2) faces.Add(new IbgeFace(name, points));
            }
        }
        return faces;
    }

    /// <summary>
    /// A missing, null or non-string property counts as absent.
    /// </summary>
    private static string? Str(JsonElement p, string k) =>
        p.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Returns null for an empty name, for placeholders starting with "NOME" or "SEM NOME", or for
    /// an inactive type. Otherwise it joins type, title and name, collapses the spaces and cases
    /// each token by position. Example: ("R", null, "SAO JOAO") gives "R" (single letter, kept),
    /// "São" and "João", so the result is "R São João".
    /// </summary>
    public static string? Name(string? type, string? title, string? name)
    {
        var n = (name ?? string.Empty).Trim();
        var t = (type ?? string.Empty).Trim();
        if (n.Length == 0 || n.StartsWith("NOME", StringComparison.OrdinalIgnoreCase) ||
            n.StartsWith("SEM NOME", StringComparison.OrdinalIgnoreCase) || Inactive.Contains(t))
            return null;
        var parts = string.Join(' ', new[] { t, title ?? string.Empty, n }
            .Where(p => p.Trim().Length > 0)).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder();
        for (var i = 0; i < parts.Length; i++)
            sb.Append(i > 0 ? " " : string.Empty).Append(Case(parts[i], i == 0));
        return sb.ToString();
    }

    /// <summary>
    /// The steps run in a fixed order: ordinals, then abbreviations after the first token, then
    /// single letters and digit tokens, then the dictionary, then accent suffixes, and finally
    /// capitalization. Example: "ITAGUACU" lowers to "itaguacu", matches "guacu" and becomes
    /// "Itaguaçú"; "JARAGUA" (length 7 &gt; 4) becomes "Jaraguá".
    /// </summary>
    private static string Case(string token, bool initial)
    {
        var lower = token.ToLowerInvariant();
        // Ordinals: "3a"→"3ª", "10o"→"10º" (only when the rest is digits — "5a" yes, "ra" no)
        if (lower.Length >= 2 && char.IsAsciiDigit(lower[0]) && lower[^1] == 'a' &&
            lower[..^1].All(char.IsAsciiDigit)) return lower[..^1] + "ª";
        if (lower.Length >= 2 && char.IsAsciiDigit(lower[0]) && lower[^1] == 'o' &&
            lower[..^1].All(char.IsAsciiDigit)) return lower[..^1] + "º";
        if (!initial && Initials.Contains(lower)) return lower;
        // By this point "2A" has already become "2ª", so this step keeps tokens such as "9B" or
        // "A" exactly as given.
        if (lower.Length == 1 || HasDigit(token)) return token; // 1A, 2A, 9B
        if (Cities.TryGetValue(token.ToUpperInvariant(), out var city)) return city;
        if (lower.EndsWith("guacu", StringComparison.Ordinal)) lower = lower[..^5] + "guaçú";
        else if (lower.EndsWith("gua", StringComparison.Ordinal) && lower.Length > 4) lower = lower[..^3] + "guá";
        else if (lower.EndsWith("in", StringComparison.Ordinal) && lower.Length > 3) lower = lower[..^2] + "ín";
        else if (lower.EndsWith("ui", StringComparison.Ordinal) && lower.Length > 4) lower = lower[..^2] + "uí";
        return char.ToUpperInvariant(lower[0]) + lower[1..];
    }

    /// <summary>
    /// \d matches any Unicode decimal digit, not only ASCII ones.
    /// </summary>
    private static bool HasDigit(string s) => Regex.IsMatch(s, @"\d");

    /// <summary>
    /// Builds a comparison key. It decomposes accents, drops the combining marks, spaces and
    /// punctuation, and lowercases the rest, so "Rua São João" becomes "ruasaojoao".
    /// </summary>
    public static string Fold(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in text.Normalize(NormalizationForm.FormD))
            if (char.IsLetterOrDigit(c) && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>
    /// A non-success status raises HttpRequestException and a timeout raises TaskCanceledException;
    /// both are wrapped with the description unless the caller cancelled.
    /// </summary>
    private static async Task<byte[]> DownloadBytes(string url, string description, CancellationToken ct)
    {
        try
        {
            return await Http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException)
            && !ct.IsCancellationRequested)
        {
            throw new IbgeException($"could not download {description}: {e.Message}", e);
        }
    }
}
