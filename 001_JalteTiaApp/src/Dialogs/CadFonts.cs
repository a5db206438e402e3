using Avalonia.Media;

namespace JalteTia.App.Dialogs;

/// <summary>Fonts the dialogs show drawing values in.</summary>
internal static class CadFonts
{
    /// <summary>The monospace face of the command line and samples (as App.axaml's MonoFontFamily).</summary>
    public static FontFamily StageMono { get; } = new("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace");
}
