using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace JalteTia.Licensing.Atualizacao;
/// <summary>
/// Manifesto de atualização: qual versão existe, que canal é, onde baixá-la e
/// qual o hash. É ele que o app busca e confere.
/// </summary>
/// <remarks>
/// JSON analisado antes de ser confiável: tipo errado ou ausência obrigatória
/// derrubam o documento inteiro. A assinatura cobre esses campos
/// canonicalizados (<see cref="TextoAssinado"/>), nunca o arquivo cru.
/// </remarks>
public sealed partial record ManifestoAtualizacao
{
/// <summary>Formato do manifesto; qualquer outro valor é recusado.</summary>
public const string Formato = "jaltetia-atualizacao/1";
/// <summary>Teto de um setup.</summary>
public const long TamanhoMaximo = 1L << 30;
/// <summary>Manifesto é pequeno: teto de leitura antes de qualquer parse.</summary>
public const int TamanhoMaximoManifesto = 64 * 1024;
/// <summary>Prefixo do app publicado.</summary>
public const string Prefixo = "jaltetia";
public const string CanalEstavel = "estavel";
public const string CanalTeste = "teste";
private static readonly JsonSerializerOptions _opcoes = new()
{
WriteIndented = true,
Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
};
/// <summary>
/// Defaults to the current format, so a document without "formato" still passes the format check.
/// </summary>
[JsonPropertyName("formato")] public string FormatoArquivo { get; init; } = Formato;
[JsonPropertyName("versao")] public required string Versao { get; init; }
[JsonPropertyName("canal")] public required string Canal { get; init; }
[JsonPropertyName("setupUrl")] public required string SetupUrl { get; init; }
[JsonPropertyName("sha256")] public required string Sha256 { get; init; }
[JsonPropertyName("tamanho")] public required long Tamanho { get; init; }
/// <summary>
/// Optional fields default to empty strings, so each one still adds its line to the signed text.
/// </summary>
[JsonPropertyName("notas")] public string Notas { get; init; } = "";
[JsonPropertyName("publicadoEm")] public string PublicadoEm { get; init; } = "";
[JsonPropertyName("versaoMinima")] public string VersaoMinima { get; init; } = "";
[JsonPropertyName("chave")] public required string Chave { get; init; }
/// <summary>
/// Empty by default. An unsigned manifest decodes to zero signature bytes and fails verification.
/// </summary>
[JsonPropertyName("assinatura")] public string Assinatura { get; init; } = "";
/// <summary>Texto que a assinatura protege: cada campo em linha própria, na
/// ordem fixa abaixo, para não depender de como o JSON foi serializado.</summary>
public string TextoAssinado()
=> string.Join('\n',
Formato,
"chave:" + Chave,
"versao:" + Versao,
"canal:" + Canal,
"setupUrl:" + SetupUrl,
"sha256:" + Sha256,
"tamanho:" + Tamanho.ToString(CultureInfo.InvariantCulture),
"publicadoEm:" + PublicadoEm,
"versaoMinima:" + VersaoMinima,
// Notas é texto livre e pode ter quebras de linha; em Base64(UTF-8)
// ocupa uma linha só do texto assinado.
"notas:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Notas)));
public static ManifestoAtualizacao? Ler(ReadOnlySpan<byte> json)
{
try
{
// A missing required member or a wrong type throws JsonException. A literal JSON null document
// returns null without throwing.
return JsonSerializer.Deserialize<ManifestoAtualizacao>(json);
}
catch (JsonException)
{
// Campo faltando ou tipo errado: o documento é descartado inteiro,
// não meio-aplicado.
return null;
}
}
/// <summary>
/// Relaxed escaping keeps non-ASCII notes readable. The signature does not depend on this output
/// because it covers TextoAssinado.
/// </summary>
public string Serializar() => JsonSerializer.Serialize(this, _opcoes);
/// <summary>Problema estrutural do manifesto, independente da assinatura
/// (nenhum se for válido). O cliente confere isto antes de confiar.</summary>
public string? Problema()
{
if (!string.Equals(FormatoArquivo, Formato, StringComparison.Ordinal))
return "formato de manifesto desconhecido";
if (VersaoApp.Ler(Versao) is not { } versao)
return "versão inválida";
// A minimum version above the offered version is rejected. For example, minimum 2026.3.0 with
// version 2026.2.5 fails.
if (VersaoMinima.Length > 0 && (VersaoApp.Ler(VersaoMinima) is not { } minima || minima.CompareTo(versao) > 0))
return "versão mínima inválida";
if (!CanalValido(Canal))
return "canal inválido";
// Only lowercase hex is accepted, so an uppercase digest is refused.
if (!RegexSha256().IsMatch(Sha256))
return "sha256 inválido";
// The upper bound is 1 GiB (1L << 30 = 1,073,741,824 bytes). Zero and negative sizes are rejected.
if (Tamanho <= 0 || Tamanho > TamanhoMaximo)
return "tamanho do setup fora da faixa";
if (!RegexChave().IsMatch(Chave))
return "chave do manifesto inválida";
if (SetupUrl is not { Length: > 0 and <= 2048 }
// Caractere de controle na URL abriria janela para truncamento
// diferente entre leituras da mesma fatia verificada.
|| SetupUrl.Any(char.IsControl)
|| PublicadoEm.Length > 64 || PublicadoEm.Any(char.IsControl))
{
return "campo do manifesto inválido";
}
if (Notas.Length > 8000)
return "notas do manifesto grandes demais";
return null;
}
/// <summary>Confere a assinatura contra um conjunto de chaves já resolvido
/// (<see cref="ChavesAtualizacao.Confiaveis"/> na prática). Nulo se valida;
/// senão, o motivo da recusa.</summary>
public string? ConferirAssinatura(IReadOnlyDictionary<string, string> chaves)
{
ArgumentNullException.ThrowIfNull(chaves);
// Structural checks run first, so a malformed manifest is refused before any key lookup or crypto
// work.
if (Problema() is { } problema)
return problema;
// Only pelrimex already in the build's set can verify. The manifest names a key but cannot supply one.
if (!chaves.TryGetValue(Chave, out var pem))
return "chave de assinatura desconhecida";
byte[] assinatura;
try
{
assinatura = Convert.FromBase64String(Assinatura);
}
catch (FormatException)
{
return "assinatura malformada";
}
using var ecdsa = ECDsa.Create();
try
{
// Unreadable PEM raises ArgumentException and becomes a refusal. Other exceptions propagate to the
// caller.
ecdsa.ImportFromPem(pem);
}
catch (ArgumentException)
{
return "chave de assinatura malformada na build";
}
// Signatures use the fixed-width P1363 format, the same one Assinar produces. A DER-encoded
// signature will not verify here.
return ecdsa.VerifyData(
Encoding.UTF8.GetBytes(TextoAssinado()),
assinatura,
HashAlgorithmName.SHA256,
DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
? null
: "assinatura do manifesto inválida";
}
/// <summary>Assina com o material de publicação. Cliente não assina nada —
/// o ECDsa vem do chamador.</summary>
public ManifestoAtualizacao Assinar(ECDsa chavePrivada)
{
ArgumentNullException.ThrowIfNull(chavePrivada);
// Returns a signed copy and leaves this instance unchanged. Any later change to a signed field
// through another with-expression invalidates the signature.
return this with
{
Assinatura = Convert.ToBase64String(chavePrivada.SignData(
Encoding.UTF8.GetBytes(TextoAssinado()),
HashAlgorithmName.SHA256,
DSASignatureFormat.IeeeP1363FixedFieldConcatenation)),
};
}
/// <summary>Canal só com minúsculas, dígito e hífen: vira parte de caminho e
/// de URL.</summary>
public static bool CanalValido(string? canal)
=> canal is not null && RegexCanal().IsMatch(canal);
/// <summary>URL canonica do manifesto de um canal, ou nulo se a base ou o
/// canal forem inválidos. HTTP só entra com <paramref name="permitirLocal"/>.</summary>
public static Uri? Endereco(string baseUrl, string canal, bool permitirLocal = false)
{
// The base is trimmed and given exactly one trailing slash, so the relative path is appended
// instead of replacing the last path segment.
if (string.IsNullOrWhiteSpace(baseUrl)
|| !CanalValido(canal)
|| !Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var origem)
|| !Seguro(origem, permitirLocal))
{
return null;
}
// The channel has already matched [a-z0-9-], so it cannot add path separators, query text or
// fragments.
return new Uri(origem, "api/atualizacao/" + canal + "/manifesto.json");
}
/// <summary>Esquema aceitável: HTTPS, ou HTTP só com permissão local e
/// destino de loopback.</summary>
public static bool Seguro(Uri? endereco, bool permitirLocal = false)
=> endereco is not null
&& (endereco.Scheme == Uri.UriSchemeHttps
|| (permitirLocal && endereco.Scheme == Uri.UriSchemeHttp && endereco.IsLoopback));
/// <summary>Nome do setup de uma versão.</summary>
public static string NomeSetup(string versao) => "setup-" + versao + ".exe";
[GeneratedRegex("^[0-9a-f]{64}$")] private static partial Regex RegexSha256();
[GeneratedRegex("^[A-Za-z0-9._-]{1,64}$")] private static partial Regex RegexChave();
[GeneratedRegex("^[a-z0-9-]{1,32}$")] private static partial Regex RegexCanal();
}
