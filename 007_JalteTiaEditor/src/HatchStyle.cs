/*
 * Carries a hatch's pattern settings between a hatch entity and the editor's command defaults.
 * FromEntity and FromDefaults build a snapshot, and ApplyToDefaults and ApplyToEntity write one
 * back out. A solid hatch keeps its PatternScale in Spacing rather than Scale, and a gradient
 * forces the entity to solid with the name "SOLID".
 */
namespace JalteTia.Editor;

internal sealed record HatchPatternSettings(
    string Name,
    JalteTia.Core.Hatching.HatchPatternType Type,
    bool Solid,
    double Scale,
    double Spacing,
    double Angle,
    bool Double,
    JalteTia.Core.Hatching.HatchGradient? Gradient)
{
    public static HatchPatternSettings FromEntity(JalteTia.Core.Entities.Hatch hatch, JalteTia.Editor.CommandDefaults defaults)
    {
        bool isSolid = hatch.IsSolid;
        // For a solid hatch, PatternScale moves into Spacing and Scale takes the default;
        // otherwise the default spacing fills Spacing. Solid is false whenever a gradient exists,
        // even though the entity is solid.
        return new HatchPatternSettings(
            isSolid ? "SOLID" : hatch.PatternName,
            hatch.PatternType,
            hatch.IsSolid && hatch.Gradient == null,
            isSolid ? defaults.HatchScale : hatch.PatternScale,
            isSolid ? hatch.PatternScale : defaults.HatchSpacing,
            hatch.PatternAngle,
            hatch.IsDouble,
            hatch.Gradient);
    }

    public static HatchPatternSettings FromDefaults(JalteTia.Editor.CommandDefaults defaults)
        => new HatchPatternSettings(
            defaults.HatchName,
            defaults.HatchType,
            defaults.HatchSolid,
            defaults.HatchScale,
            defaults.HatchSpacing,
            defaults.HatchAngle,
            defaults.HatchDouble,
            defaults.HatchGradientActive ? defaults.HatchGradient : null);

    public void ApplyToDefaults(JalteTia.Editor.CommandDefaults defaults)
    {
        defaults.HatchGradientActive = Gradient != null;
        // With a gradient, only the gradient is stored, so the pattern defaults keep their last
        // values for when the gradient is turned off.
        if (Gradient != null)
        {
            defaults.HatchGradient = Gradient;
            return;
        }
        defaults.HatchName = Name;
        defaults.HatchType = Type;
        defaults.HatchSolid = Solid;
        defaults.HatchScale = Scale;
        defaults.HatchSpacing = Spacing;
        defaults.HatchAngle = Angle;
        defaults.HatchDouble = Double;
    }

    public void ApplyToEntity(JalteTia.Core.Entities.Hatch hatch,
        JalteTia.Core.Hatching.HatchPatternLibrary library, bool useInch)
    {
        hatch.Gradient = Gradient;
        hatch.IsSolid = Solid || Gradient != null;
        hatch.PatternType = Type;
        hatch.PatternName = Gradient != null ? "SOLID" : Name;
        // This mirrors FromEntity: a solid hatch takes Spacing as its PatternScale.
        hatch.PatternScale = Solid ? Spacing : Scale;
        hatch.PatternAngle = Angle;
        hatch.IsDouble = Double;
        // The rebuild runs after every field is set so that it sees the final values.
        hatch.RebuildPattern(library, useInch);
    }
}
