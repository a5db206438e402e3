namespace JalteTia.Assistant.Engineering;

/// <summary>The names of the instruments a registration origin is written with (hidden strings no table holds: each is its own name).</summary>
internal static class ProtocolTerms
{
    public const string InstrumentHealth = nameof(InstrumentHealth);
    public const string InstrumentCertificateNoun = nameof(InstrumentCertificateNoun);
}
