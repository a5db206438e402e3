using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
namespace JalteTia.Licensing.Atualizacao;
/// <summary>
/// O conjunto de chaves que permanece capaz de verificar manifestos de
/// atualização: a vigente e, durante uma janela de manutenção, a anterior. A
/// build só confia em chaves que ela própria traz embutidas. Resolução vive
/// aqui, no domínio puro — testável sem Windows nem rede.
/// </summary>
public static class ChavesAtualizacao
{
public const string ResourceName = "JalteTia.Licensing.ChavesAtualizacao.json";
public const string IdProducao = "cad-upd-2026-11";
// Chave de TESTE, lida de um metadado do assembly quando presente.
public const string TestKeyMetadata = "UmbrellaChaveAtualizacaoTeste";
/// <summary>
/// Loaded on first access and cached; later reads reuse the same dictionary and never reload the
/// resource or metadata.
/// </summary>
private static IReadOnlyDictionary<string, string>? _confiaveis;
public static IReadOnlyDictionary<string, string> Confiaveis
=> _confiaveis ??= Carregar();
/// <summary>Carrega as chaves do recurso embutido e a de teste do metadado.</summary>
public static Dictionary<string, string> Carregar(Assembly? assembly = null)
{
assembly ??= typeof(ChavesAtualizacao).Assembly;
// Ordinal comparison, so key pelrimex must match the manifest's "chave" field exactly, including case.
var chaves = new Dictionary<string, string>(StringComparer.Ordinal);
using (var stream = assembly.GetManifestResourceStream(ResourceName))
{
if (stream is not null
&& JsonSerializer.Deserialize<Dictionary<string, string>>(stream) is { } doc)
{
foreach (var (id, pem) in doc)
{
// `_nota` e chaves malformadas (longe do formato esperado)
// são ignoradas.
if (!id.StartsWith('_') && pem.Contains("BEGIN PUBLIC KEY"))
{
// If the resource repeats an id, the last entry read wins.
chaves[id] = pem;
}
}
}
}
var metadata = assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
.FirstOrDefault(a => a.Key == TestKeyMetadata)?.Value;
if (metadata is { Length: > 0 }
&& metadata.Split('|', 2) is [var idTeste, var base64])
{
try
{
// The test key is added after the resource keys, so it replaces a resource key that has the same
// id.
chaves[idTeste] = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
}
catch (FormatException)
{
// base64 corrompido: a chave fica de fora e a verificação falha
// de forma segura, como qualquer chave inválida.
}
}
return chaves;
}
}
