namespace JalteTia.App.Dialogs;

// Help: keys the dialogs read that no table holds; each is its own name (nothing is decoded here).
internal static class Help
{
    public const string Urbanism = nameof(Urbanism);
    public const string GenerateLabel = nameof(GenerateLabel);
}
