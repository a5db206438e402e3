namespace JalteTia.Geo.Areas
{
    /// <summary>A layer's theme type and its label.</summary>
    public sealed record AreaThemeType(string TypeName, string Label);
}
