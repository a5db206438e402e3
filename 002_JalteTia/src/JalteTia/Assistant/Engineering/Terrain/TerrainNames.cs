using System.Globalization;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>Whether the interface runs in English; the drainage commands then show their English texts.</summary>
internal static class EN
{
    public static bool HasTranslation => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en";
}

/// <summary>Prefixes of the command-line lines.</summary>
internal static class EditorColours
{
    /// <summary>Put before a warning line.</summary>
    public const string Warn = "! ";
}

/// <summary>Names the drawing conventions give.</summary>
internal static class LayerConventions
{
    /// <summary>The text style every drawing has.</summary>
    public const string DefaultTextStyle = "Standard";
}
