using JalteTia.Geo.Cadastro;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One person shown in the confirmation: the project's version,
/// the CDC's version, and what differs between them.
/// </summary>
public sealed record CadPersonPlan
(
    string Role,
    string Where,
    CadPerson? Project,
    CadPerson? Stored,
    IReadOnlyList<CadDiff> Diffs
)
{
    /// <summary>No CDC record of this person.</summary>
    public bool IsNew => Stored is null;

    /// <summary>
    /// The project disagrees with a stored fact — the only case
    /// that needs the user's eyes before anything is written.
    /// </summary>
    public bool Changed => Stored is not null && Diffs.Count > 0;
}

/// <summary>
/// Everything the user is shown on the single confirmation.
/// </summary>
public sealed record CadastroPlan
(
    CadProperty Property,
    IReadOnlyList<CadPersonPlan> People,
    long? TechnicianId
)
{
    /// <summary>What the confirmation has to draw attention to.</summary>
    public IReadOnlyList<CadPersonPlan> Changed =>
        [.. People.Where (p => p.Changed)];
}
