namespace JalteTia.App.Controls;

/// <summary>Uma linha do painel de referências externas: uma imagem (agrupada pelo caminho salvo) ou um bloco xref.</summary>
public sealed record ExternalReference(
    string Name,
    string Kind,
    string Status,
    string SavedPath,
    string? FoundAt,
    long? Size,
    DateTime? Date,
    int Count,
    bool IsImage,
    string? System)
{
    /// <summary>Tamanho do arquivo em KB; vazio quando o arquivo não foi encontrado.</summary>
    public string SizeText => Size is { } bytes ? $"{bytes / 1024.0:N0} KB" : string.Empty;

    /// <summary>Data da última gravação do arquivo; vazia quando o arquivo não foi encontrado.</summary>
    public string DateText => Date is { } date ? date.ToString("g") : string.Empty;

    public override string ToString() => Name;
}
