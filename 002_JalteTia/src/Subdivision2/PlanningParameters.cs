/*
 * Immutable record bundling the preset, municipality and numeric planning limits, with corner
 * style and sidewalk set separately through init-only properties.
 */
using Localization;

namespace Subdivision2
{
    internal sealed record PlanningParameters(
        string Preset,
        string Municipality,
        double FrontMin,
        double AreaMin,
        double Depth,
        double StreetWidth,
        double BlockLength,
        double CornerRadius,
        double PublicMinPct,
        double GreenMinPct,
        double InstitutionalMinPct,
        double GreenAppMaxPct = 0)
    {
        /// <summary>
        /// Unless an initializer sets it, each new instance takes its default from the localization
        /// string table.
        /// </summary>
        public string CornerStyle { get; init; } = StringTable.GetDefaultCornerStyle();

        public double Sidewalk { get; init; }
    }
}
