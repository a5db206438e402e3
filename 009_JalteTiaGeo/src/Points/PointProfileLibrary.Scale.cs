namespace JalteTia.Geo.Points;

public sealed partial class PointProfileLibrary
{
    /// <summary>The smallest and largest symbol scale (plot size of a mark, in meters) an import accepts.</summary>
    public const double MinSymbolScale = 0.5, MaxSymbolScale = 500;

    /// <summary>The symbol scale the user last chose.</summary>
    public double SymbolScale { get; set; } = 5;

    /// <summary>A symbol scale held inside the accepted range.</summary>
    public static double ClampScale(double scale) =>
        double.IsFinite(scale) ? Math.Clamp(scale, MinSymbolScale, MaxSymbolScale) : MinSymbolScale;

    /// <summary>The symbol scale for a plot-scale denominator: a 2 mm mark on paper, in half-meter steps.</summary>
    public static double SuggestSymbolScale(double projectScale) =>
        ClampScale(Math.Round(projectScale * 0.002 * 2, MidpointRounding.AwayFromZero) / 2);
}
