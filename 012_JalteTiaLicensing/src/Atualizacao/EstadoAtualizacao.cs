using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace JalteTia.Licensing.Atualizacao;
/// <summary>
/// Estado que sobrevive ao processo (última verificação, rodada pendente de
/// aviso). Arquivo que sumir ou corromper some junto: o app conserta sozinho na
/// próxima execução, nunca trava em cima de um estado que não consegue ler.
/// </summary>
public sealed class EstadoAtualizacao
{
[JsonPropertyName("ultimaVerificacao")] public DateTimeOffset? UltimaVerificacao { get; set; }
[JsonPropertyName("instalando")] public string? Instalando { get; set; }
[JsonPropertyName("notasInstalando")] public string? NotasInstalando { get; set; }
public static EstadoAtualizacao Ler(string arquivo)
{
try
{
// A file containing JSON null yields a fresh state instead of null.
return File.Exists(arquivo)
? JsonSerializer.Deserialize<EstadoAtualizacao>(File.ReadAllBytes(arquivo)) ?? new EstadoAtualizacao()
: new EstadoAtualizacao();
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
{
// A missing, locked or corrupt file gives an empty state. Exception types outside the filter still
// propagate.
return new EstadoAtualizacao();
}
}
/// <summary>Melhor esforço: estado perdido só devolve o estado limpo.</summary>
public void Gravar(string arquivo)
{
try
{
// Creates the folder on the first save, so the caller does not have to.
Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
// IO and permission failures are swallowed. The in-memory state then lasts only for this run.
File.WriteAllBytes(arquivo, JsonSerializer.SerializeToUtf8Bytes(this));
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
{
}
}
}
