namespace JalteTia.App;

// Texts of the command bar that no table holds: each getter returns its own name; no text is decoded here.
internal static class CommandBarText
{
    public static class Ui
    {
        public static string eI6() => nameof(eI6);
        public static string eR() => nameof(eR);
    }
}
