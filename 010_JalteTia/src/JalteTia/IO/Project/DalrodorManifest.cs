using System.Text.Json.Serialization;
using Resources;

namespace JalteTia.IO.Project;

/// <summary>
/// Manifesto do pacote: formato, programa, data e a lista de arquivos.
/// </summary>
public sealed class DalrodorManifest
{
    /// <summary>
    /// The JSON names are the stored format; renaming them makes existing packages unreadable.
    /// </summary>
    [JsonPropertyName("tipo")]
    public string Type { get; set; } = StringTable.GetString696();

    /// <summary>
    /// Defaults to 1 for newly written packages.
    /// </summary>
    [JsonPropertyName("versaoFormato")]
    public int FormatVersion { get; set; } = 1;

    /// <summary>O programa que escreveu o pacote.</summary>
    [JsonPropertyName("programa")]
    public string Program { get; set; } = StringTable.GetString697();

    /// <summary>
    /// Empty unless the writer fills it in.
    /// </summary>
    [JsonPropertyName("versaoPrograma")]
    public string ProgramVersion { get; set; } = string.Empty;

    [JsonPropertyName("data")]
    public DateTimeOffset Date { get; set; }

    /// <summary>
    /// When true, extra files marked Personal are expected to be left out of the package.
    /// </summary>
    [JsonPropertyName("semDadosPessoais")]
    public bool WithoutPersonalData { get; set; }

    [JsonPropertyName("arquivos")]
    public List<DalrodorManifestFile> Files { get; set; } = new();
}

/// <summary>Entrada do manifesto para conferência de integridade.</summary>
public sealed class DalrodorManifestFile
{
    [JsonPropertyName("nome")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Size in bytes, checked together with the hash when the package is read.
    /// </summary>
    [JsonPropertyName("tamanho")]
    public long Size { get; set; }

    /// <summary>Hash SHA-256 do arquivo.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;
}
