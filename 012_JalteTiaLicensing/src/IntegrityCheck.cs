namespace JalteTia.Licensing;

public enum TrialState
{
    Nenhum,
    Disponivel,
    Terminado,
    Recusado,
    // Os mesmos estados com os nomes que o app usa.
    Available = Disponivel,
    Expired = Terminado,
    Unavailable = Recusado,
}

/// <summary>
/// Final verdict for the add-on; only Liberado allows licensed features.
/// </summary>
public enum ValidationKind
{
    Liberado,
    PrecisaLogin,
    SemPlano,
    EmOutroComputador,
    TrocasEsgotadas,
    TesteEmOutroComputador,
    RelogioAtrasado,
    SemInternetSemLicenca,
    Indisponivel,
    InstalacaoAlterada,
    /// <summary>The site did not answer sensibly (a 200 without a grant, an unknown error).</summary>
    ServerError,
    /// <summary>Validation could not run at all (no session, or it failed before an answer).</summary>
    ConnectionFailed,
    /// <summary>The subscription is not active for this computer.</summary>
    SubscriptionInactive,
    /// <summary>Grace period after a perpetual licence's or a subscription's end, and an app past its trial.</summary>
    GracePerpetual,
    GraceSubscription,
    AppExpired,

    // The same verdicts under the names the app uses.
    Ok = Liberado,
    NeedsLogin = PrecisaLogin,
    NotLoggedIn = PrecisaLogin,
    Missing = PrecisaLogin,
    NoSubscription = SemPlano,
    InstallationMismatch = EmOutroComputador,
    SwapsExhausted = TrocasEsgotadas,
    Offline = SemInternetSemLicenca,
    Unavailable = Indisponivel,
}

/// <summary>
/// Desligada means the check is not run, which differs from Integra.
/// </summary>
public enum IntegrityState
{
    Desligada,
    Integra,
    Alterada,
}
