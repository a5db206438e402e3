using JalteTia.Core.Colors;

namespace JalteTia.Core.Hatching;

/// <summary>
/// A gradient hatch's pattern and colour spec: the gradient name plus the orientation, centring,
/// single-colour flag, tint and the two indexed colours.
/// </summary>
public sealed record HatchGradient(
    string Name, double Angle, bool Centered, bool SingleColor, double Tint,
    CadColor Color1, CadColor Color2) {

    /// <summary>The nine gradient names.</summary>
    public static readonly IReadOnlyList<string> Names = [
        "LINEAR", "CYLINDER", "INVCYLINDER", "SPHERICAL", "INVSPHERICAL",
        "HEMISPHERICAL", "INVHEMISPHERICAL", "CURVED", "INVCURVED"];

    /// <summary>
    /// The default is a centred linear gradient from index colour 5 to index colour 2, with tint
    /// 1.0 and not single colour.
    /// </summary>
    public static HatchGradient Default { get; } = new("LINEAR", 0.0, true, false, 1.0,
        CadColor.FromIndex(5), CadColor.FromIndex(2));
}
