namespace JalteTia.Assistant.Engineering;

/// <summary>One field of the stamp content.</summary>
/// <param name="Key">The field's stable identity.</param>
/// <param name="Label">The field's placeholder label.</param>
/// <param name="Caption">The field's heading.</param>
/// <param name="Source">Where the value comes from.</param>
/// <param name="Kind">What kind of value the field holds.</param>
public sealed record GeoStampField(string Key, string Label, string Caption, GeoStampSource Source, GeoStampKind Kind = GeoStampKind.Value)
{
    // The fields whose title bar is drawn emphasized.
    public const string Fiscal = "FISCAL";
    public const string Pagina = "PAGINA";
    public const string Dataset = "DATASET";
}

/// <summary>
/// Content for one stamp field. Missing lists what could not be filled in.
/// </summary>
public sealed record GeoStampContent(string Caption, IReadOnlyList<string> Lines, IReadOnlyList<string> Missing, string? Image = null, string? ImagePath = null)
{
    /// <summary>Optional groups of lines kept beside <see cref="Lines" />.</summary>
    public IReadOnlyList<IReadOnlyList<string>>? Slots { get; init; }

    /// <summary>
    /// Empty only when every line and slot entry is blank and there is no image. ImagePath alone
    /// does not make it non-empty.
    /// </summary>
    public bool Empty => Lines.All(l => l.Trim().Length == 0) && Image == null && (Slots == null || Slots.All(l => l.All(p => p.Trim().Length == 0)));
}
