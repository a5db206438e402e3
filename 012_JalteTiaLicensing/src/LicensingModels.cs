namespace JalteTia.Licensing;

/// <summary>
/// Answer of the site to a licence or trial request (<see cref="SiteClient"/>): the status and,
/// depending on it, the grant, the trial state or who holds the licence.
/// </summary>
public sealed record LicenseResponse(LicenseStatus Status)
{
    public LicenseGrant? Grant { get; init; }
    public string? Message { get; init; }
    public int? HttpStatus { get; init; }
    public int? SwapsLeft { get; init; }
    public DateTimeOffset? NextSwap { get; init; }
    public TrialState Trial { get; init; }
    public DateTimeOffset? TrialEnded { get; init; }
    public string? InUseName { get; init; }
    public DateTimeOffset? InUseLastSeen { get; init; }
    /// <summary>The site's clock (HTTP Date header), when it sent one.</summary>
    public DateTimeOffset? ServerDate { get; init; }
}

/// <summary>The signed licence token the site granted, with its dates and plan.</summary>
public sealed record LicenseGrant(
    string Token,
    string? KeyId,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? RenewAt,
    string? PlanName,
    int? SwapsLeft);

/// <summary>Tokens of an open session on the site.</summary>
public sealed record AuthTokens(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    string RefreshToken,
    DateTimeOffset? RefreshExpiresAt,
    AccountInfo? Account);

/// <summary>
/// Answer of one sign-in step: the status and, as it says, the tokens or the pre-auth token of
/// the second step.
/// </summary>
public sealed record AuthResponse(AuthStatus Status, AuthTokens? Tokens, string? PreAuthToken, string? Message);

/// <summary>A conta entrada: nome, e-mail, foto e o id da conta.</summary>
public sealed record AccountInfo(string Nome, string Email, string FotoUrl, string Id = "");

/// <summary>Perfil do dono da sessão (<c>functions/v1/user</c>).</summary>
public sealed record UserProfile(string? Name, string? Email, string? PhotoUrl);
