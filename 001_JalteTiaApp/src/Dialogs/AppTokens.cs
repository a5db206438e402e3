namespace JalteTia.App.Dialogs;

// AppTokens: keys the dialogs read that no table holds; each is its own name (nothing is decoded here).
internal static class AppTokens
{
    public const string BrushBorder = nameof(BrushBorder);
    public const string BrushControl = nameof(BrushControl);
    public const string ColorBackground = nameof(ColorBackground);
    public const string ColorDanger = nameof(ColorDanger);
    public const string ColorMutedText = nameof(ColorMutedText);
    public const string ColorPrimaryText = nameof(ColorPrimaryText);
}
