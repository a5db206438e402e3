using Avalonia.Styling;

namespace JalteTia.App.Services;

/// <summary>The application's color themes.</summary>
public static class AppThemes
{
    public const string Dark = "dark";
    public const string Light = "light";
    /// <summary>
    /// These string values are stored in preferences; changing one makes saved choices fall back to
    /// Dark through Normalize.
    /// </summary>
    public const string System = "system";

    /// <summary>Slate-blue dark theme.</summary>
    public const string NoiteKey = "noite";

    /// <summary>Near-black dark theme.</summary>
    public const string GrafiteKey = "grafite";

    /// <summary>Variant of the slate-blue dark theme.</summary>
    public static ThemeVariant Noite { get; } = new(NoiteKey, ThemeVariant.Dark);

    /// <summary>Variant of the near-black dark theme.</summary>
    public static ThemeVariant Grafite { get; } = new(GrafiteKey, ThemeVariant.Dark);

    /// <summary>Themes offered; the pairs are value and label.</summary>
    public static IReadOnlyList<(string Value, string Label)> All { get; } =
    [
        (Dark, "Escuro"),
        (Light, "Claro"),
        (System, "Sistema"),
        (NoiteKey, "Noite"),
        (GrafiteKey, "Grafite"),
    ];

    /// <summary>Canonical key of a theme (dark when unknown).</summary>
    public static string Normalize(string? theme) =>
        theme?.Trim().ToLowerInvariant() switch
        {
            Light => Light,
            System => System,
            NoiteKey or "system default" => NoiteKey,
            GrafiteKey or "graphite" => GrafiteKey,
            _ => Dark,
        };

    /// <summary>Base variant of the theme (never-null).</summary>
    public static ThemeVariant VariantFor(string? theme) =>
        Normalize(theme) switch
        {
            Light => ThemeVariant.Light,
            System => ThemeVariant.Default,
            NoiteKey => Noite,
            GrafiteKey => Grafite,
            _ => ThemeVariant.Dark,
        };

    /// <summary>True when the variant is a dark theme (inheriting the dark one).</summary>
    public static bool IsDark(ThemeVariant variant)
    {
        // Walks up the inheritance chain, so Noite and Grafite count as dark because they inherit
        // ThemeVariant.Dark; ThemeVariant.Default has no dark ancestor and gives false.
        for (ThemeVariant? current = variant; current is not null; current = current.InheritVariant)
        {
            if (current == ThemeVariant.Dark)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The resource key of the root panel's surface color (the window chrome).</summary>
    public const string TkSurfaceKey = "Uc.Chrome";
}
