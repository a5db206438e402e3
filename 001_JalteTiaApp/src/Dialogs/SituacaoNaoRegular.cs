namespace JalteTia.App.Dialogs;

// SituacaoNaoRegular: keys the dialogs read that no table holds; each is its own name (nothing is decoded here).
internal static class SituacaoNaoRegular
{
    public const string NatNao = nameof(NatNao);
    public const string NatOutro = nameof(NatOutro);
}
