namespace JalteTia.Editor.Input;

/// <summary>
/// Choice labels for hatch over-object display order.
/// The order is fixed: commands and sheet state address entries by index,
/// so editing this list means changing every caller that sends a number.
/// </summary>
public static class HatchDrawOrderNames
{
    /// <summary>
    /// Index 0 means no assignment, and later entries are addressed by position.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "Do not assign",
        "Below hatch border",
        "Below all",
        "Above hatch border",
        "Above all"
    ];
}
