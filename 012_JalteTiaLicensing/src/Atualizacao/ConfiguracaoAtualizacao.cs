using System;
using System.IO;
using System.Linq;
using System.Reflection;
namespace JalteTia.Licensing.Atualizacao;
/// <summary>
/// Configuração de atualização resolvida da compilação: canal, endereço e se é
/// permitido endereço local. Sem metadado de endereço, a base é a do site de
/// licenças (<see cref="LicensingEnvironment"/>, variável de ambiente).
/// </summary>
public static class ConfiguracaoAtualizacao
{
/// <summary>
/// These keys must match the AssemblyMetadata entries set at build time. If either side is renamed,
/// the code quietly falls back to the stable channel and the default base.
/// </summary>
public const string ChannelMetadata = "UmbrellaCanalAtualizacao";
public const string BaseMetadata = "UmbrellaEnderecoAtualizacao";
/// <summary>
/// An empty metadata value counts as absent, so callers use their defaults in that case too.
/// </summary>
private static string? Metadado(string chave)
=> typeof(ConfiguracaoAtualizacao).Assembly
.GetCustomAttributes<AssemblyMetadataAttribute>()
.FirstOrDefault(a => a.Key == chave)?.Value is { Length: > 0 } valor ? valor : null;
/// <summary>Canal publicado. Fora da lista cai no estável.</summary>
public static string Canal
=> Metadado(ChannelMetadata) is { } c && ManifestoAtualizacao.CanalValido(c)
? c
: ManifestoAtualizacao.CanalEstavel;
/// <summary>Base dos manifestos. Padrão: a do serviço de licenças.</summary>
public static string Base => Metadado(BaseMetadata) ?? LicensingEnvironment.Current.SiteBase.AbsoluteUri;
/// <summary>
/// Liga só quando a política de integridade do assembly traz uma raiz de
/// teste.
/// </summary>
public static bool PermitirLocal
=> IntegrityPolicy.FromAssembly(typeof(ConfiguracaoAtualizacao).Assembly).TestRoot is not null;
/// <summary>Pasta local padrão dos dados de atualização.</summary>
public static string PastaPadrao
=> Path.Combine(
Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
"NomeApp",
"Atualizacao");
}
