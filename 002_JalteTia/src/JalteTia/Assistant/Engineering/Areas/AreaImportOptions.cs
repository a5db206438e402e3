using JalteTia.Assistant.Engineering.SigefParcels;

namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>
/// Skip compares numbers ordinally, so case or spacing differences do not match.
/// </summary>
public sealed record AreaImportOptions
{
    public AreaImportMode Mode { get; init; }
    public SigefPerimeterAction Perimeter { get; init; }

    // nº(s) de Requerimento ignorados em novos ou alterados (US-12): replaneamento
    // os preserva; uma "alteração" continua a alterar. Vazio fora do replaneamento.
    public IReadOnlySet<string> Skip { get; init; }
        = new HashSet<string>(StringComparer.Ordinal);
}
