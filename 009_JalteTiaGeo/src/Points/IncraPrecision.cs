using JalteTia.Geo.Sigef;

namespace JalteTia.Geo.Points;

/// <summary>
/// Precision thresholds for boundary limits, read from the bundled SIGEF model with
/// built-in fallbacks.
/// </summary>
public static class IncraPrecision
{
    /// <summary>Allowed precision for natural limits.</summary>
    public static double Natural { get; } = ModelPrecision("natural") ?? 3.0;

    /// <summary>Allowed precision for artificial limits.</summary>
    public static double Artificial { get; } = ModelPrecision("artificial") ?? 0.50;

    // A bundled model that cannot be loaded leaves the built-in fallback in force.
    private static double? ModelPrecision(string group)
    {
        // Only SigefModelException falls back to the built-in value. Any other exception escapes
        // the static initializers of Natural and Artificial, and the whole class then fails to
        // initialise.
        try { return SigefModel.Default.GroupPrecision(group, "precisions:m."); }
        catch (SigefModelException) { return null; }
    }

    /// <summary>Allowed precision for inaccessible limits.</summary>
    public const double Inaccessible = 7.5;

    /// <summary>Source of the allowed precision column.</summary>
    public const string Source = "Manual Técnico para Georreferenciamento de Imóveis Rurais, 2ª edição (INCRA, 2022), item 1.4.4";

    /// <summary>Allowed precision for a <see cref="LimitType"/>.</summary>
    public static double Of(LimitType type) => type switch
    {
        LimitType.Natural => Natural,
        LimitType.Inaccessible => Inaccessible,
        _ => Artificial
    };
}
