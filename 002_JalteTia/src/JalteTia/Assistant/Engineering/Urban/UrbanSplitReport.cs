namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>
/// Conferência do fracionamento de um CRI existente: a área original contra a soma das
/// partes, com as divergências anotadas.
/// </summary>
/// <param name="Original">Área que a matrícula declara.</param>
/// <param name="Sum">Soma do que foi fracionado + vendido + remembrado.</param>
/// <param name="Difference">Diferença entre a soma e a área original.</param>
/// <param name="Notes">Divergências das fichas com o que a planta diz.</param>
public sealed record UrbanSplitReport(double Original, double Sum, double Difference,
    IReadOnlyList<string> Notes)
{
    /// <summary>Diferença dentro de 0,05 e nenhuma divergência anotada.</summary>
    public bool Ok => Math.Abs(Difference) <= 0.05 && Notes.Count == 0;
}
