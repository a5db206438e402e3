namespace JalteTia.Geo.Points;

/// <summary>Um problema concreto achado na geometria (ja com local e mensagem em
/// linguagem de projeto, nunca os nomes crus do diagnostico interno).</summary>
public sealed record PointIssue(
    CheckSeverity Severity,
    CheckKind Kind,
    string Source,
    int Line,
    string Point,
    string Message)
{
    /// <summary>Marcador fixo e universal (indicador-mestre ss11.13-23): bloqueio ou
    /// confirmacao obrigatoria -- nunca presume provenance.</summary>
    public string Symbol => Severity == CheckSeverity.Error
        ? Re.Pts().SymbolBlocking()
        : Re.Pts().SymbolConfirm();

    /// <summary>Chave i18n do rotulo de frente de analise de um tipo de problema.</summary>
    public static string KindKey(CheckKind k) => k switch
    {
        CheckKind.InvalidLine => Re.Pts().KindInvalid(),
        CheckKind.Duplicate => Re.Pts().KindDuplicate(),
        CheckKind.OutOfZone => Re.Pts().KindZone(),
        CheckKind.Absurd => Re.Pts().KindAbsurd(),
        CheckKind.Outlier => Re.Pts().KindOutlier(),
        CheckKind.Precision => Re.Pts().Precision(),
        _ => Re.Pts().KindProject(),
    };
}
