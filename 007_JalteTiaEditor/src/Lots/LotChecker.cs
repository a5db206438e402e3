namespace JalteTia.Editor.Lots;

/// <summary>Achado da checagem do desenho.</summary>
/// <param name="Kind">Tipo.</param>
/// <param name="Error">Erro (false = aviso).</param>
/// <param name="Message">Descrição.</param>
/// <param name="Handles">Entidades envolvidas (handles).</param>
public sealed record LotIssue(LotIssueKind Kind, bool Error, string Message, IReadOnlyList<ulong> Handles);

/// <summary>Resultado da checagem.</summary>
public sealed record LotCheck(int Lots, int Quadras, IReadOnlyList<LotIssue> Issues)
{
    /// <summary>
    /// Warnings alone still leave the check Ok.
    /// </summary>
    public bool Ok => !Issues.Any(i => i.Error);

    public int Errors => Issues.Count(i => i.Error);

    public int Warnings => Issues.Count(i => !i.Error);

    /// <summary>
    /// For example, "12 lotes em 3 quadras — 1 erro(s), 2 aviso(s)". With no issues it reads "12
    /// lotes em 3 quadras, nenhuma inconformidade."
    /// </summary>
    public string Summary => $"{Lots} lotes em {Quadras} quadras" +
        (Issues.Count == 0 ? ", nenhuma inconformidade." : $" — {Errors} erro(s), {Warnings} aviso(s)");
}
