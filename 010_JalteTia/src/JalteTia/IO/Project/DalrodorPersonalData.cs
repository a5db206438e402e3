using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using CadConversion;
using Resources;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;

namespace JalteTia.IO.Project;

/// <summary>
/// Proteção dos dados pessoais na gravação do arquivo de projeto.
/// </summary>
/// <remarks>
/// Substitui o CPF, a identidade e o endereço pelas constantes <c>[CPF]</c>, <c>[IDENTIDADE]</c> e
/// <c>[ENDEREÇO]</c>: nos campos do projeto, nos textos das entidades (<c>Text</c>/<c>MText</c>) e dentro do
/// JSON dos dados de aplicativo.
/// </remarks>
public static partial class DalrodorPersonalData
{
    /// <summary>Marcador do CPF.</summary>
    public const string CpfMarker = "[CPF]";

    /// <summary>Marcador da identidade.</summary>
    public const string IdentityMarker = "[IDENTIDADE]";

    /// <summary>Marcador do endereço.</summary>
    public const string AddressMarker = "[ENDEREÇO]";

    /// <summary>Tags dos campos do projeto que guardam dados pessoais.</summary>
    public static IReadOnlyList<string> PersonalTags { get; } =
        ProjectData.Fields.Select(c => c.Tag).Where(c => Marker(c) is not null && !c.StartsWith(StringTable.GetString796(), StringComparison.Ordinal)).ToList();

    /// <summary>Registros de dados de aplicativo descartados na gravação.</summary>
    public static IReadOnlySet<string> DroppedRecords { get; } = new HashSet<string>(StringComparer.Ordinal) { StringTable.GetString756() };

    /// <summary>Chaves descartadas de dentro do JSON dos dados de aplicativo.</summary>
    public static IReadOnlySet<string> DroppedKeys { get; } = new HashSet<string>(StringComparer.Ordinal) { StringTable.GetString757() };

    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Devolve o marcador do campo pessoal <paramref name="key"/>, ou <see langword="null"/> se a chave não é um.</summary>
    public static string? Marker(string key)
    {
        // Folding lets keys such as "Endereço" or " CPF " match the plain lowercase names below.
        string k = Folded(key);
        if (k.Contains("cpf", StringComparison.Ordinal))
            return CpfMarker;
        if (k.Contains("identidade", StringComparison.Ordinal) ||
            k == "rg" || k.StartsWith("rg_", StringComparison.Ordinal) || k.EndsWith("_rg", StringComparison.Ordinal) ||
            k.Contains("cau_uf", StringComparison.Ordinal))
            return IdentityMarker;
        if (k.Contains("endereco", StringComparison.Ordinal) || k.Contains("logradouro", StringComparison.Ordinal) || k.Contains("rua", StringComparison.Ordinal) ||
            k == "bairro" || k.EndsWith("_cep", StringComparison.Ordinal))
            return AddressMarker;
        return null;
    }

    /// <summary>
    /// Troca todo dado pessoal que viajaria dentro do documento pelo marcador correspondente – nos campos do
    /// projeto, nas entidades e nos dados de aplicativo – e descarta os registros de
    /// <see cref="DroppedRecords"/>.
    /// </summary>
    /// <param name="target">Documento a filtrar, na hora de gravar.</param>
    /// <param name="source">
    /// Documento de onde se tiram os dados do projeto; o próprio <paramref name="target"/> quando omitido.
    /// </param>
    /// <returns>Quantas substituições o filtro fez.</returns>
    public static int Scrub(Document target, Document? source = null)
    {
        source ??= target;
        int n = 0;
        // The source settings are cloned so that a separate source document is never modified. The
        // result reaches the target only through the assignment below.
        ProjectData project = source.Settings.Project.Clone();

        Dictionary<string, string> map = new(StringComparer.Ordinal);
        foreach (string key in PersonalTags)
        {
            string value = project[key];
            // Empty fields and fields that already hold their marker are skipped, so running the
            // scrub again adds no substitutions.
            if (value.Length <= 0 || value == Marker(key))
                continue;
            AddValue(map, value, Marker(key)!);
            project[key] = Marker(key)!;
            n++;
        }

        // Values are gathered from every entity's application data before anything is rewritten. A
        // value found in one entity's JSON is then replaced in all texts and project fields too.
        List<Entity> scan = [.. ReferenceCollector.EnumerateEntities(target).Select(c => c.Item1)];
        foreach (Entity entity in scan)
            foreach (string? appData in entity.AppData?.Values ?? [])
            {
                JsonNode? json = ParseObject(appData);
                if (json is not null)
                    CollectFromJson(json, map);
            }

        // Only values of five or more characters are used, which keeps short values from matching
        // inside unrelated words. Sorting longest first replaces a full value before any shorter
        // value contained in it, so a marker is never left next to a stray tail.
        List<KeyValuePair<string, string>> byLength = [.. map.Where(c => c.Key.Length >= 5).OrderByDescending(c => c.Key.Length)];

        // The list is copied because fields are rewritten inside the loop.
        foreach (var (field, value) in project.Filled.ToList())
        {
            string scrubbed = PersonalInText(value, byLength);
            if (scrubbed != value)
            {
                project[field.Tag] = scrubbed;
                n++;
            }
        }

        // The filtered project replaces the target's project settings as a whole.
        target.Settings.Project = project;

        foreach (Entity entity in scan)
        {
            bool touched = false;
            // The list is copied because SetAppData changes the collection being walked.
            foreach (var (key, value) in entity.AppData?.ToList() ?? [])
            {
                if (DroppedRecords.Contains(key))
                {
                    entity.SetAppData(key, null);
                    touched = true;
                    n++;
                    continue;
                }

                JsonNode? json = ParseObject(value);
                string scrubbed;
                if (json is not null)
                {
                    // Stripping must run before the text scrub. It first turns personal keys into
                    // markers and drops keys, and then the known values still hidden in other
                    // strings are replaced.
                    StripJson(json);
                    ScrubJson(json, text => PersonalInText(text, byLength));
                    // The result is compared with a fresh parse of the original. Unchanged JSON
                    // then keeps its exact original text and is not counted, even if serializing
                    // would change spacing or escaping.
                    scrubbed = JsonNode.DeepEquals(json, ParseObject(value)) ? value : json.ToJsonString(JsonOptions);
                }
                else
                    scrubbed = PersonalInText(value, byLength);
                if (scrubbed != value)
                {
                    entity.SetAppData(key, scrubbed);
                    touched = true;
                    n++;
                }
            }

            switch (entity)
            {
                case Text text:
                    string textScrubbed = PersonalInText(text.Value, byLength);
                    if (textScrubbed != text.Value)
                    {
                        text.Value = textScrubbed;
                        touched = true;
                        n++;
                    }
                    break;
                case MText text:
                    string mtextScrubbed = PersonalInText(text.Value, byLength);
                    if (mtextScrubbed != text.Value)
                    {
                        text.Value = mtextScrubbed;
                        touched = true;
                        n++;
                    }
                    break;
            }

            // The entity is reported as changed only when something was actually rewritten.
            if (touched)
                target.TouchEntity(entity);
        }

        return n;
    }

    /// <summary>Lê o JSON de um dado de aplicativo, se o texto começa como objeto ou lista.</summary>
    private static JsonNode? ParseObject(string text)
    {
        // The first character is checked so that only text that looks like an object or an array
        // is parsed. Text that fails to parse returns null and is scrubbed as plain text.
        if (text.Length < 2 || text[0] is not ('[' or '{'))
            return null;
        try
        {
            return JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Registra um valor a trocar na varredura dos textos: o CPF também pelos dois formatos (puro e
    /// <c>999.999.999-99</c>), os demais como estão. Valores vazios ou que já são marcador ficam de fora.
    /// </summary>
    private static void AddValue(Dictionary<string, string> map, string value, string marker)
    {
        string v = value.Trim();
        // A value starting with '[' is taken as a marker already in place and is not registered.
        if (v.Length == 0 || v.StartsWith('['))
            return;
        // TryAdd keeps the first marker registered for a value when two fields share it.
        map.TryAdd(v, marker);
        string digits = Digits(v);
        // For example, "123.456.789-09" yields the digits 12345678909. Both "12345678909" and
        // "123.456.789-09" are then registered, so either spelling is replaced. A value that has
        // letters beside its 11 digits is registered only as written.
        if (digits.Length == 11 && v.All(static c => char.IsAsciiDigit(c) || c is ' ' or '-' or '.'))
        {
            map.TryAdd(digits, marker);
            map.TryAdd($"{digits[..3]}.{digits[3..6]}.{digits[6..9]}-{digits[9..]}", marker);
        }
    }

    /// <summary>Recolhe os valores dos campos pessoais em qualquer nível do JSON, recursivamente.</summary>
    private static void CollectFromJson(JsonNode node, Dictionary<string, string> map)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (key, value) in o)
                {
                    string? field = Marker(key);
                    // A value equal to its own marker is not collected. Non-string values under a
                    // personal key are searched recursively instead.
                    if (field is not null && value is JsonValue v && v.TryGetValue<string>(out string? text) && text != field)
                        AddValue(map, text, field);
                    else if (value is not null)
                        CollectFromJson(value, map);
                }
                break;
            case JsonArray a:
                foreach (JsonNode? item in a)
                    if (item is not null)
                        CollectFromJson(item, map);
                break;
        }
    }

    /// <summary>
    /// Remove do JSON as chaves de <see cref="DroppedKeys"/> e troca pelo marcador o valor preenchido de cada
    /// campo pessoal, recursivamente.
    /// </summary>
    private static void StripJson(JsonNode node)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (string key in o.Select(c => c.Key).ToList())
                {
                    JsonNode? child = o[key];
                    if (DroppedKeys.Contains(key))
                        o.Remove(key);
                    else if (Marker(key) is string field && child is JsonValue v && v.TryGetValue<string>(out string? text) && text.Trim().Length > 0)
                        o[key] = field;
                    else if (child is not null)
                        StripJson(child);
                }
                break;
            case JsonArray a:
                foreach (JsonNode? item in a)
                    if (item is not null)
                        StripJson(item);
                break;
        }
    }

    /// <summary>Troca os valores conhecidos pelos marcadores em todo o texto do JSON, recursivamente.</summary>
    private static void ScrubJson(JsonNode node, Func<string, string> scrub)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (string key in o.Select(c => c.Key).ToList())
                    if (o[key] is JsonValue v && v.TryGetValue<string>(out string? text))
                    {
                        string scrubbed = scrub(text);
                        if (scrubbed != text)
                            o[key] = scrubbed;
                    }
                    else if (o[key] is JsonNode child)
                        ScrubJson(child, scrub);
                break;
            case JsonArray a:
                // An index loop is used because items are assigned back into the array while it is
                // walked.
                for (int i = 0; i < a.Count; i++)
                    if (a[i] is JsonValue v && v.TryGetValue<string>(out string? text))
                    {
                        string scrubbed = scrub(text);
                        if (scrubbed != text)
                            a[i] = scrubbed;
                    }
                    else if (a[i] is JsonNode child)
                        ScrubJson(child, scrub);
                break;
        }
    }

    private static string PersonalInText(string text, IEnumerable<KeyValuePair<string, string>> byLength)
    {
        string result = text;
        foreach (var (value, marker) in byLength)
            result = result.Replace(value, marker, StringComparison.Ordinal);
        // The lookarounds stop the pattern from matching inside a longer run of digits. This
        // catches formatted CPFs that are not among the known values.
        return Cpf().Replace(result, CpfMarker);
    }

    /// <summary>O que resta do valor quando se tira espaços e pontuação: o número em si.</summary>
    private static string Digits(string value)
        => new([.. value.Where(char.IsAsciiDigit)]);

    /// <summary>
    /// Minúsculas e sem acento, para conferir a chave do campo.
    /// </summary>
    private static string Folded(string text)
    {
        // FormD splits accented letters into a base letter plus a combining mark, for example "ç"
        // into "c" and a cedilla. The marks are dropped below.
        string decomposed = text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        StringBuilder sb = new(decomposed.Length);
        foreach (char c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// O CPF que sobrou no texto: o valor conhecido do projeto troca no seu formato, este aqui pega os outros
    /// digitados no formato <c>999.999.999-99</c>.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)\d{3}\.\d{3}\.\d{3}-\d{2}(?!\d)")]
    private static partial Regex Cpf();
}
