/*
 * Keeps one sign-in session in memory (access tokens, the refresh token, a pending two-step token
 * and the account) and asks the site for this computer's licence with it. The constructor seeds
 * the refresh token, account and photo from the store, so the first validation or token request
 * refreshes access before anything else. Every sign-in answer goes through StepAsync, which on
 * success opens the session with Open and validates the licence at once. Licence and trial answers
 * are turned into results by FromResponse, where a granted token counts only after Verify checks
 * it for this computer; results pass through Set so Last always holds the latest one.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace JalteTia.Licensing;

/// <summary>
/// A sessão de licença desta máquina (<see cref="ILicenseSession"/>): entra no site pelo
/// <see cref="SiteClient"/>, pede e confere a licença com as chaves embutidas, inicia o trial e
/// guarda a sessão no <see cref="AccountStore"/>. Sem licença que as chaves confirmem, nada é liberado.
/// </summary>
public sealed class LicenseService : ILicenseSession
{
    private readonly SiteClient _site;
    private readonly AccountStore _store;
    private readonly string _version;
    /// <summary>
    /// Null until a refresh or sign-in succeeds; it is never restored from the store, only the
    /// refresh token is.
    /// </summary>
    private AuthTokens? _tokens;
    /// <summary>
    /// Outlives _tokens: cleared only when the site reports an ended session or on sign-out.
    /// </summary>
    private string? _refreshToken;
    /// <summary>
    /// Set only by a step that asks for a second factor; both code submissions need it.
    /// </summary>
    private string? _preAuth;
    private AccountInfo? _account;

    public LicenseService(SiteClient site, AccountStore store, string version)
    {
        _site = site ?? throw new ArgumentNullException(nameof(site));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // The version goes to the site in every client report.
        _version = version ?? "0.0.0";
        // A saved session lets the next start renew its access without a new sign-in.
        var saved = store.LoadSession();
        _refreshToken = saved?.RefreshToken;
        _account = saved?.Account;
        Photo = store.LoadPhoto()?.Data;
    }

    public AccountInfo? Account => _account;
    public ValidationResult? Last { get; private set; }
    public string ComputerName => ComputerIdentity.CurrentName;
    /// <summary>
    /// Negative once the access has run out, null without tokens; a comparison with null is false,
    /// which is why callers test _tokens for null first.
    /// </summary>
    public TimeSpan? AccessRemaining => _tokens is { } t ? t.ExpiresAt - DateTimeOffset.UtcNow : null;
    public byte[]? Photo { get; private set; }

    public async Task<ValidationResult> ValidateAsync(bool transfer = false, CancellationToken ct = default)
    {
        // One instant serves the clock check, the expiry test and FromResponse. With a last time
        // seen of 12:00, a clock reading 11:56 passes (it is not before 11:55) and 11:54 refuses.
        var now = DateTimeOffset.UtcNow;
        // A clock set back before the last time seen refuses before anything is asked.
        if (_store.LoadLastSeen() is { } seen && now < seen - LicenseValidator.ClockTolerance)
            return Set(new ValidationResult(ValidationKind.RelogioAtrasado));

        var status = AuthStatus.Ok;
        // Access with 3 minutes left is under the 5-minute margin, so it is renewed.
        if (_tokens is null || AccessRemaining < LicenseValidator.RefreshMargin)
            status = await RefreshAccessAsync(ct).ConfigureAwait(false);
        // A failed refresh while the old access still has time left does not stop the request: the
        // old token is used. Only a missing or expired access ends here, offline when the site
        // can't be reached, otherwise with a sign-in request.
        if (_tokens is not { } tokens || tokens.ExpiresAt <= now)
            return Set(status == AuthStatus.NoConnection ? OfflineResult(now) : new ValidationResult(ValidationKind.PrecisaLogin));

        var response = await _site.RequestLicenseAsync(tokens.AccessToken, ComputerIdentity.CurrentId(), ComputerName, transfer, Report(), ct)
            .ConfigureAwait(false);
        return Set(FromResponse(response, now));
    }

    public async Task<ValidationResult> StartTrialAsync(CancellationToken ct = default)
    {
        // Renews only when the access is missing or near its end; null means no usable access.
        var access = await AccessTokenAsync(false, ct).ConfigureAwait(false);
        if (access is null)
            return Set(new ValidationResult(ValidationKind.PrecisaLogin));

        // No challenge from the site means no trial for this account or computer.
        var challenge = await _site.RequestTrialChallengeAsync(access, ct).ConfigureAwait(false);
        if (challenge is null)
            return Set(new ValidationResult(ValidationKind.SemPlano) { Trial = TrialState.Recusado });

        // The proof is sealed for the embedded key; a build without it can't ask for a trial.
        TrialProofKey? key;
        // A key that can't be loaded is treated like a missing one.
        try { key = TrialProofKey.LoadEmbedded(); }
        catch (InvalidOperationException) { key = null; }
        if (key is null)
            return Set(new ValidationResult(ValidationKind.SemPlano) { Trial = TrialState.Recusado });

        var now = DateTimeOffset.UtcNow;
        string proof;
        // The key is released right after sealing, before the site is asked.
        using (key)
        {
            // An unknown account gives an empty id; the same instant seals the proof and is later
            // passed to FromResponse.
            proof = key.Seal(TrialProof.Build(_account?.Id ?? string.Empty, ComputerIdentity.CurrentId(), challenge, now,
                Report(), HardwareEvidence.Collect()));
        }

        var response = await _site.StartTrialAsync(access, ComputerIdentity.CurrentId(), ComputerName, proof, ct).ConfigureAwait(false);
        return Set(FromResponse(response, now));
    }

    /// <summary>
    /// A successful answer both opens the session and validates the licence within this call.
    /// </summary>
    public async Task<LoginStep> LoginAsync(string identifier, string password, CancellationToken ct = default)
        => await StepAsync(await _site.LoginAsync(identifier, password, ComputerName, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    /// <summary>
    /// Without a pending two-step token, the site is not asked at all.
    /// </summary>
    public async Task<LoginStep> SubmitCodeAsync(string code, CancellationToken ct = default)
        => _preAuth is null
            ? new LoginStep(LoginStepKind.Error, null, LoginMessages.CodeExpired)
            : await StepAsync(await _site.LoginTwoFactorAsync(_preAuth, code, ComputerName, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    public async Task<LoginStep> SubmitRecoveryCodeAsync(string recoveryCode, CancellationToken ct = default)
        => _preAuth is null
            ? new LoginStep(LoginStepKind.Error, null, LoginMessages.CodeExpired)
            : await StepAsync(await _site.LoginRecoveryAsync(_preAuth, recoveryCode, ComputerName, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    public async Task<AuthStatus> RefreshAccessAsync(CancellationToken ct = default)
    {
        if (_refreshToken is null)
            return AuthStatus.SessionEnded;
        var response = await _site.RefreshAsync(_refreshToken, ct).ConfigureAwait(false);
        // Success needs both an Ok status and tokens.
        if (response is { Status: AuthStatus.Ok, Tokens: { } tokens })
        {
            Open(tokens);
            return AuthStatus.Ok;
        }
        // An ended session is forgotten here too, so the next validation asks for a sign-in.
        if (response.Status == AuthStatus.SessionEnded)
        {
            _tokens = null;
            _refreshToken = null;
            Try(_store.Clear);
        }
        // Ok without tokens is reported as a server error so no caller takes it as access; other
        // statuses, such as no connection, leave the held tokens as they are.
        return response.Status == AuthStatus.Ok ? AuthStatus.ServerError : response.Status;
    }

    public async Task<bool> RefreshProfileAsync(bool force = false, CancellationToken ct = default)
    {
        // Without force, a photo already loaded (from the store or an earlier call) means the site
        // is not asked.
        if (!force && Photo is not null)
            return false;
        var access = await AccessTokenAsync(false, ct).ConfigureAwait(false);
        if (access is null || await _site.GetUserAsync(access, ct).ConfigureAwait(false) is not { } profile)
            return false;
        // Only fields the profile holds replace the old ones; the changed account stays in memory
        // and is not written to the store here.
        if (_account is { } account)
            _account = account with { Nome = profile.Name ?? account.Nome, Email = profile.Email ?? account.Email, FotoUrl = profile.PhotoUrl ?? account.FotoUrl };
        if (profile.PhotoUrl is { Length: > 0 } url && await _site.DownloadPhotoAsync(url, ct).ConfigureAwait(false) is { } data)
        {
            Photo = data;
            Try(() => _store.SavePhoto(new StoredPhoto(url, data, DateTimeOffset.UtcNow)));
        }
        // True once the profile was read, even if the photo could not be downloaded.
        return true;
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // An unconfirmed sign-out throws before anything is cleared; with no access tokens held,
        // the site is not asked and the local session is cleared anyway.
        if (_tokens is { } tokens && !await _site.LogoutAsync(tokens.AccessToken, ct).ConfigureAwait(false))
            throw new InvalidOperationException("O site não confirmou a saída; a sessão continua neste computador.");
        _tokens = null;
        _refreshToken = null;
        _preAuth = null;
        _account = null;
        Photo = null;
        Last = new ValidationResult(ValidationKind.PrecisaLogin);
        Try(_store.Clear);
        // Called after the local state is gone, as Accept does after storing a new licence.
        LicenseGate.Forget();
    }

    public async Task<string?> AccessTokenAsync(bool renew = false, CancellationToken ct = default)
    {
        // renew forces a refresh even when the access still has time.
        if (renew || _tokens is null || AccessRemaining < LicenseValidator.RefreshMargin)
            await RefreshAccessAsync(ct).ConfigureAwait(false);
        // A failed refresh still returns the old token while it has not expired.
        return _tokens is { } t && t.ExpiresAt > DateTimeOffset.UtcNow ? t.AccessToken : null;
    }

    /// <summary>The text the sign-in shows for a refused step (<see cref="LoginMessages"/>).</summary>
    public static string Message(AuthStatus status) => status switch
    {
        AuthStatus.EmailNotConfirmed => LoginMessages.EmailNotConfirmed,
        AuthStatus.InvalidCredentials => LoginMessages.InvalidCredentials,
        AuthStatus.TooManyAttempts => LoginMessages.TooManyAttempts,
        AuthStatus.Refused => LoginMessages.Refused,
        AuthStatus.InvalidCode => LoginMessages.InvalidCode,
        AuthStatus.SessionEnded => LoginMessages.CodeExpired,
        AuthStatus.NoConnection => LoginMessages.NoConnection,
        _ => LoginMessages.ServerError,
    };

    private async Task<LoginStep> StepAsync(AuthResponse response, CancellationToken ct)
    {
        switch (response.Status)
        {
            // Ok without tokens falls to the default branch, whose message is the server-error
            // text.
            case AuthStatus.Ok when response.Tokens is { } tokens:
                _preAuth = null;
                Open(tokens);
                // The finished step carries the validation of this computer, never a transfer.
                return new LoginStep(LoginStepKind.Done, await ValidateAsync(false, ct).ConfigureAwait(false));
            case AuthStatus.Requires2FA:
                // A missing pre-auth token leaves _preAuth null, so a later code gets the
                // expired-code error.
                _preAuth = response.PreAuthToken;
                return new LoginStep(LoginStepKind.NeedsCode);
            // An invalid code keeps the pending token so another code can be tried; every other
            // status clears it.
            default:
                // A rejected code after the pending sign-in is gone starts over from e-mail and password.
                if (response.Status != AuthStatus.InvalidCode) _preAuth = null;
                return new LoginStep(LoginStepKind.Error, null, Message(response.Status));
        }
    }

    private void Open(AuthTokens tokens)
    {
        _tokens = tokens;
        _refreshToken = tokens.RefreshToken;
        // An answer without an account keeps the one already known.
        _account = tokens.Account ?? _account;
        // With no account known, the session stays in memory only and the next start asks for a
        // sign-in.
        if (_account is { } account)
            Try(() => _store.SaveSession(new StoredSession(tokens.RefreshToken, tokens.RefreshExpiresAt, account)));
    }

    private ValidationResult FromResponse(LicenseResponse response, DateTimeOffset now)
    {
        // The site's clock is saved whatever the status.
        if (response.ServerDate is { } date)
            Try(() => _store.SaveSiteSeen(date));
        // Exhausted swaps always report 0 left; any status not listed becomes a server error.
        return response.Status switch
        {
            LicenseStatus.Ok => Accept(response.Grant!, response.SwapsLeft, now),
            LicenseStatus.SessionInvalid or LicenseStatus.SessionWrongClient => new ValidationResult(ValidationKind.PrecisaLogin) { Message = response.Message },
            LicenseStatus.NoPlan => new ValidationResult(ValidationKind.SemPlano) { Message = response.Message, Trial = response.Trial, TrialEnded = response.TrialEnded },
            LicenseStatus.TrialRefused => new ValidationResult(ValidationKind.SemPlano) { Message = response.Message, Trial = TrialState.Recusado, TrialEnded = response.TrialEnded },
            LicenseStatus.OtherComputer => new ValidationResult(ValidationKind.EmOutroComputador)
            {
                Message = response.Message, InUseComputer = response.InUseName, InUseLastSeen = response.InUseLastSeen, SwapsLeft = response.SwapsLeft,
            },
            LicenseStatus.SwapsExhausted => new ValidationResult(ValidationKind.TrocasEsgotadas) { Message = response.Message, SwapsLeft = 0, NextSwap = response.NextSwap },
            LicenseStatus.TrialOtherComputer => new ValidationResult(ValidationKind.TesteEmOutroComputador) { Message = response.Message, InUseComputer = response.InUseName },
            LicenseStatus.Unavailable => new ValidationResult(ValidationKind.Indisponivel) { Message = response.Message },
            LicenseStatus.NoConnection => OfflineResult(now),
            _ => new ValidationResult(ValidationKind.ServerError) { Message = response.Message },
        };
    }

    /// <summary>A granted licence counts only when the embedded keys verify it for this computer.</summary>
    private ValidationResult Accept(LicenseGrant grant, int? swapsLeft, DateTimeOffset now)
    {
        // A grant that fails the check is not stored, so an earlier stored licence stays for
        // offline use.
        var check = Verify(grant.Token, now);
        if (!check.IsValid)
            return new ValidationResult(ValidationKind.Indisponivel) { Message = LoginMessages.BadLicense };
        Try(() => _store.SaveLicense(new StoredLicense(grant.Token, ComputerName, swapsLeft, now)));
        // The last time seen moves only when a licence is accepted; it is what the clock check in
        // ValidateAsync compares with.
        Try(() => _store.SaveLastSeen(now));
        LicenseGate.Forget();
        return Released(check.Payload!, false, swapsLeft);
    }

    /// <summary>Without the site, only a stored licence still inside its offline period opens.</summary>
    private ValidationResult OfflineResult(DateTimeOffset now)
        => _store.LoadLicense() is { } stored && Verify(stored.Token, now) is { IsValid: true, Payload: { } payload }
           && now < LicenseValidator.OfflineUntil(payload)
            ? Released(payload, true, stored.SwapsLeft)
            : new ValidationResult(ValidationKind.SemInternetSemLicenca) { Offline = true, Message = LoginMessages.NoConnection };

    private static LicenseCheck Verify(string token, DateTimeOffset now)
    {
        // The keys are loaded on each check and released after it.
        using var keys = LicenseGate.LoadKeys();
        return LicenseToken.Verify(token, keys, ComputerIdentity.CurrentId(), now);
    }

    /// <summary>
    /// ValidUntil follows OfflineUntil: issued on day 0, valid to day 30 and a plan ending on day 3
    /// gives day 3; without a plan end it gives day 7.
    /// </summary>
    private ValidationResult Released(LicensePayload p, bool offline, int? swapsLeft) => new(ValidationKind.Liberado)
    {
        Offline = offline,
        License = new LicenseInfo(p.Nome, p.Email, p.Plano, p.EmitidaEm, p.ValidaAte, p.PlanoAte, ComputerName, swapsLeft, p.Teste),
        ValidUntil = LicenseValidator.OfflineUntil(p),
        SwapsLeft = swapsLeft,
    };

    private LicenseClientReport Report()
    {
        // Reuses the last integrity check when there is one, otherwise runs one now.
        var integrity = InstallIntegrity.Last ?? InstallIntegrity.CheckInstalled();
        // Only the state's name, the count of problems and whether a debugger is attached are
        // sent, with the version.
        return new LicenseClientReport(_version, integrity.State.ToString(), integrity.Problems.Count, Debugger.IsAttached);
    }

    private ValidationResult Set(ValidationResult result)
    {
        Last = result;
        return result;
    }

    /// <summary>The store is a help, not a must: a file it can't write (or DPAPI off Windows) is skipped.</summary>
    private static void Try(Action write)
    {
        // Exceptions of other types still propagate to the caller.
        try { write(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException or CryptographicException) { }
    }
}
