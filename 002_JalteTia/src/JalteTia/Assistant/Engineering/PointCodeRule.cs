namespace JalteTia.Assistant.Engineering;

/// <summary>
/// A point code mapped onto its layer, colour and symbol, and whether it goes into the surface.
/// </summary>
public sealed record PointCodeRule
{
    public required string Code { get; init; }
    public string Label { get; init; } = "";
    public string Layer { get; init; } = "";
    /// <summary>
    /// Colour 7 is the default when no colour is given.
    /// </summary>
    public int Color { get; init; } = 7;
    public string Symbol { get; set; } = "crossofstars";
    /// <summary>
    /// Points are included in the surface unless the rule sets this to false.
    /// </summary>
    public bool Surface { get; set; } = true;
}
