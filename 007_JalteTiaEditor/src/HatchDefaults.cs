namespace JalteTia.Editor;

/// <summary>The pattern a new hatch starts with, as the hatch entity has it.</summary>
internal static class HatchPattern
{
    public static string Default => "ANSI31";
}

/// <summary>Corners of the boundary extents a hatch origin can be put at; no table holds their words, so each is its own name.</summary>
internal static class HatchOriginOrientation
{
    public static string BottomLeft => nameof(BottomLeft);
}
