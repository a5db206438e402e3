/*
 * Immutable outcome of validating or checking out this machine's license, where only Kind decides
 * IsReleased (true just for Liberado) and every other property is optional, init-only detail set
 * through an object initializer.
 */
using System.Text.Json.Serialization;

namespace JalteTia.Licensing;

/// <summary>Resultado da validação/checkout de uma licença para esta máquina.</summary>
public sealed record ValidationResult(ValidationKind Kind)
{
    public bool Offline { get; init; }
    public LicenseInfo? License { get; init; }
    public DateTimeOffset? ValidUntil { get; init; }
    public string? Message { get; init; }
    public string? InUseComputer { get; init; }
    public DateTimeOffset? InUseLastSeen { get; init; }
    public int? SwapsLeft { get; init; }
    public DateTimeOffset? NextSwap { get; init; }
    /// <summary>
    /// TrialState is not nullable, so an unset Trial holds the enum's default value.
    /// </summary>
    public TrialState Trial { get; init; }
    public DateTimeOffset? TrialEnded { get; init; }

    /// <summary>A licença está liberada.</summary>
    public bool IsReleased => Kind == ValidationKind.Liberado;
}
