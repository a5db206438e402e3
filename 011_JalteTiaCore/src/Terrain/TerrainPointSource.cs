namespace JalteTia.Core.Terrain;

/// Filtro dos pontos que entram no terreno.
public sealed record TerrainPointSource
{
    /// Códigos admitidos (vazio = todos).
    public IReadOnlyList<string> Codes { get; init; } = [];

    /// Layers admitidos (vazio = todos).
    public IReadOnlyList<string> Layers { get; init; } = [];

    /// Handles admitidos (vazio = todos).
    public IReadOnlyList<string> Handles { get; init; } = [];

    /// <summary>
    /// Separate flag; the code shown does not combine it with the lists above.
    /// </summary>
    public bool CadPoints { get; init; }

    /// Códigos excluídos (vazio = nenhum).
    public IReadOnlyList<string> ExcludeCodes { get; init; } = [];

    public IReadOnlyList<string> Groups { get; init; } = [];
}
