namespace JalteTia.Rendering.Text;

/// <summary>Texts of the text engine; no table holds them, so each returns its own name.</summary>
internal static class UiText
{
    internal static class RenderFonts
    {
        public static string Shx => nameof(Shx);
        public static string BigSeparator => nameof(BigSeparator);
        public static string TrueType => nameof(TrueType);
        public static string DefaultStyleKey => nameof(DefaultStyleKey);
        public static string KeySeparator => nameof(KeySeparator);
        public static string BoldKey => nameof(BoldKey);
        public static string ItalicKey => nameof(ItalicKey);
    }
}
