namespace JalteTia.App.Dialogs;

// ThemeRes: keys the dialogs read that no table holds; each is its own name (nothing is decoded here).
internal static class ThemeRes
{
    public const string Accent = nameof(Accent);
    public const string CardBg = nameof(CardBg);
    public const string DockToken = nameof(DockToken);
    public const string PreviewPaper = nameof(PreviewPaper);
    public const string RowEnabled = nameof(RowEnabled);
    public const string Warning = nameof(Warning);
}
