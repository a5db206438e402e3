namespace JalteTia.IO.Project;

/// <summary>
/// Opções de gravação do pacote. A miniatura é opcional e fica nula quando não há.
/// </summary>
public sealed class DalrodorSaveOptions
{
    public byte[]? Thumbnail { get; init; }

    /// <summary>
    /// Starting from an empty array means Extras is never null when the initializer omits it.
    /// </summary>
    private readonly IReadOnlyList<DalrodorExtraFile> _extras = Array.Empty<DalrodorExtraFile>();

    /// <summary>
    /// Arquivos extras que entram no pacote como estão.
    /// </summary>
    public IReadOnlyList<DalrodorExtraFile> Extras { get => _extras; init => _extras = value; }

    /// <summary>
    /// Se as referências externas acompanham o pacote.
    /// </summary>
    public bool IncludeReferences { get; init; }
}
