namespace JalteTia.Assistant.Engineering;

/// <summary>The keys a certified memorial's PDF gives besides its labelled fields.</summary>
internal static class CertCert
{
    /// <summary>The certification's UUID (the link key).</summary>
    public const string VinculoChave = nameof(VinculoChave);
    /// <summary>The date of the certification.</summary>
    public const string CertificacaoData = nameof(CertificacaoData);
}
