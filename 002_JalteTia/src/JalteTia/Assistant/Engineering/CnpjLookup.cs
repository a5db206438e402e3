using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Localization;

namespace JalteTia.Assistant.Engineering;

/// <summary>Dados de um cadastro da Receita.</summary>
public sealed record CnpjCompany(string Name, string Street, string Number, string Complement,
    string District, string City, string Cep);

/// <summary>
/// Consulta de CNPJ pela BrasilAPI. O preenchimento vai só ao <i>campo vazio</i>, nunca por
/// cima — o que o usuário já digitou ganha.
/// </summary>
public static class CnpjLookup
{
    public const string Endpoint = "https://brasilapi.com.br/api/cnpj/v1/";

    /// <summary>
    /// One shared client for all lookups; a request taking over ten seconds ends as
    /// TaskCanceledException and reaches the network-error message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Partículas que ficam minúsculas no meio do nome.</summary>
    private static readonly HashSet<string> Particles = new(StringComparer.Ordinal)
        { StringTable.up(), StringTable.aVK(), StringTable.aVk(), StringTable.aVL(), StringTable.aVl(), StringTable.uz(), StringTable.VR(), StringTable.GetString74() };

    /// <summary>CNPJ tem 14 dígitos.</summary>
    public static string Digits(string text) => new((text ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
    /// <summary>
    /// Only the digit count is checked, not the check digits.
    /// </summary>
    public static bool IsCnpj(string text) => Digits(text).Length == 14;

    /// <summary>O cadastro, ou a razão do erro (mensagem para o usuário).</summary>
    public static async Task<(CnpjCompany? Company, string? Error)> FindAsync(string cnpj, CancellationToken cancel = default)
    {
        // An invalid CNPJ never reaches the network.
        if (!IsCnpj(cnpj)) return (null, StringTable.cPp());
        try
        {
            using var response = await Http.GetAsync(StringTable.cPQ() + Digits(cnpj), cancel).ConfigureAwait(false);
            // A 404 means the CNPJ is unknown and gets its own message; other failures show the
            // numeric status code.
            if (!response.IsSuccessStatusCode)
                return (null, response.StatusCode == HttpStatusCode.NotFound
                    ? StringTable.cPr()
                    : $"{StringTable.cPq()}{(int)response.StatusCode}{StringTable.cPR()}");

            // A successful response without a name is reported as an error, not as an empty
            // company.
            CnpjCompany? company = Parse(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false));
            return (company, company is null ? StringTable.cPS() : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return (null, StringTable.cPs());
        }
    }

    /// <summary>
    /// JSON da BrasilAPI → <see cref="CnpjCompany"/>; null quando a razão não vier.</summary>
    public static CnpjCompany? Parse(string json)
    {
        JsonObject? root;
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }

        string name = Text(StringTable.aVf(), root);
        // The name is read before the null check because Text already accepts a null root; without
        // a name the record is useless.
        if (root is null || name.Length == 0) return null;

        string company = Text(StringTable.aVG(), root);
        string firm = Text(StringTable.aVg(), root);
        // The street type is prefixed only when the street does not already start with it, so "RUA
        // X" with type "RUA" does not become "Rua Rua X".
        firm = Title(company.Length > 0 && !firm.StartsWith(company, StringComparison.OrdinalIgnoreCase)
            ? (company + StringTable.GetString170() + firm).Trim() : firm);
        string number = Text(StringTable.aAy(), root);
        string city = Title(Text(StringTable.kI(), root));
        string uf = Text(StringTable.aGK(), root).ToUpperInvariant();
        // An eight-digit CEP such as 01310100 is split as 01310 and 100 around the separator;
        // other lengths pass as bare digits.
        string cep = Digits(Text(StringTable.aVH(), root));

        return new(name, firm,
            number == StringTable.aVh() || number == StringTable.aVI() ? StringTable.aVi() : number,
            Title(Text(StringTable.aVJ(), root)), Title(Text(StringTable.aVj(), root)),
            city.Length > 0 && uf.Length > 0 ? city + StringTable.Pq() + uf : city,
            cep.Length == 8 ? cep[..5] + StringTable.Pq() + cep[5..] : cep);
    }

    /// <summary>
    /// Non-string or missing values become empty; runs of whitespace collapse to single spaces.
    /// </summary>
    private static string Text(string key, JsonObject? root) =>
        root?[key] is JsonValue value && value.TryGetValue(out string? text)
            ? string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            : string.Empty;

    /// <summary>Pares campo→valor para os campos ainda vazios da janela.</summary>
    public static List<(string Field, string Value)> Fill(CnpjCompany c, Func<string, string> current) =>
        new (string Field, string Value)[]
        {
            (StringTable.GetString40(), c.Name), (StringTable.aUG(), c.Street), (StringTable.aUg(), c.Number),
            (StringTable.aUH(), c.Complement), (StringTable.aUh(), c.District), (StringTable.aUI(), c.City),
            (StringTable.aUi(), c.Cep)
        }
        .Where(x => x.Value.Length > 0 && current(x.Field).Trim().Length == 0).ToList();

    /// <summary>Caixa de título: texto todo em maiúsculas vira título; partículas ficam
    /// minúsculas salvo no início. Texto que já tem minúsculas passa intacto.</summary>
    public static string Title(string text)
    {
        // Text with any lowercase letter is taken as already cased by a person and left alone.
        if (text.Length == 0 || text.Any(char.IsLower)) return text;
        string[] words = text.ToLower(CultureInfo.GetCultureInfo(StringTable.kc()))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Particles stay lowercase except as first word, so "DE SOUZA" becomes "De Souza".
        return string.Join(' ', words
            .Select((w, i) => i > 0 && Particles.Contains(w) ? w
                : char.ToUpper(w[0], CultureInfo.GetCultureInfo(StringTable.kc())) + w[1..]));
    }
}
