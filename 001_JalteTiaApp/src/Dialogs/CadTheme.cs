namespace JalteTia.App.Dialogs;

// CadTheme: keys the dialogs read that no table holds; each is its own name (nothing is decoded here).
internal static class CadTheme
{
    public const string BorderKey = nameof(BorderKey);
    public const string Panel = nameof(Panel);
}
