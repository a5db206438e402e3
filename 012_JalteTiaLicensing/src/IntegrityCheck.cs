namespace JalteTia.Licensing;

public enum TrialState
{
    Nenhum,
    Disponivel,
    Terminado,
    Recusado,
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
