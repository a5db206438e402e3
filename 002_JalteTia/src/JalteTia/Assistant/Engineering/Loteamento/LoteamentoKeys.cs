namespace JalteTia.Assistant.Engineering.Loteamento;

// Hidden-string key tables the loteamento forms read and no file holds: each key is a constant of its
// own name (nothing is decoded).

internal static class cmdNames
{
    public const string LOTEAMENTO = nameof(LOTEAMENTO);
    public const string LOTEAMENTOFORM = nameof(LOTEAMENTOFORM);
    public const string LOTEAMENTOTRACE = nameof(LOTEAMENTOTRACE);
    public const string LOTEAMENTOZONE = nameof(LOTEAMENTOZONE);
}

internal static class kform
{
    public const string Picture = nameof(Picture);
}

internal static class kreurb
{
    public const string Side = nameof(Side);
}
