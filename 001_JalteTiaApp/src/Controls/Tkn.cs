namespace JalteTia.App.Controls;

// Style classes and theme resource keys the documents panel reads that no table holds: each returns its own name; no text is decoded here.
internal static class Tkn
{
    internal static class W
    {
        public static string Muted => nameof(Muted);
        public static string Label => nameof(Label);
        public static string Primary => nameof(Primary);
    }
}

internal static class Tokn
{
    public static string Bg => nameof(Bg);
    public static string BgSecondary => nameof(BgSecondary);
    public static string Border => nameof(Border);
}

internal static class CommandsCadStrings
{
    public static string UrbanModelLabel() => nameof(UrbanModelLabel);
    public static string ReurbModelLabel() => nameof(ReurbModelLabel);
    public static string LetZ() => nameof(LetZ);
}

internal static class UrbanDrawing
{
    public static string CZh => nameof(CZh);
}
