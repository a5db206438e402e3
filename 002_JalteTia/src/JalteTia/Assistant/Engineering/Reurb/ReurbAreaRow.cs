namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Row of the REURB area table. Columns: group; label; count; area (m²); percent. The <paramref name="Level"/>: 0 = category, greater than 0 = nested item — the <see cref="Display"/> prefixes ▸. <see cref="Info"/> = row without title border (extra info).</summary>
public sealed record ReurbAreaRow(string Group, string Label, int Count, double Area, double Percent, int Level = 0)
{
    /// <summary>true for extra information rows — rendered without title border under the title cell.</summary>
    public bool Info { get; init; }

    /// <summary>Label prefixed with the level arrow (▸) when the level is above 0.</summary>
    public string Display => Level <= 0 ? Label : "▸ " + Label;
}
