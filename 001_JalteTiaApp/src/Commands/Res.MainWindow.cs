namespace JalteTia.App.Commands;

// Texts the main window's title and log read that no table holds: each returns its own name; no text is decoded here.
internal static partial class Res
{
    internal static class UI
    {
        public static string aCG => nameof(aCG);
        public static string aCJ => nameof(aCJ);
        public static string aCg => nameof(aCg);
        public static string aCj => nameof(aCj);
        public static string aiW => nameof(aiW);

        /// <summary>Fills a text's placeholders, culture-invariant.</summary>
        public static string FormatString(string format, params object?[] args) =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
    }

    internal static class UIPicker
    {
        public static string aCl => nameof(aCl);
    }
}
