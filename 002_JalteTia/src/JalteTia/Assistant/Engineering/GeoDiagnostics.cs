namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One confrontante arc as reported in the diagnostic summary.
/// </summary>
/// <param name="Name">Confrontante name.</param>
/// <param name="Data">The neighbour the confrontante side is measured to.</param>
/// <param name="Color">ACI color index of the confrontante record.</param>
/// <param name="Stretches">The record's stretches, in order.</param>
/// <param name="SideCount">Sides the stretches cover.</param>
/// <param name="Length">Total confrontante length.</param>
public sealed record GeoConfrontanteGroup(
    string Name,
    GeoSide Data,
    int Color,
    IReadOnlyList<GeoStretch> Stretches,
    int SideCount,
    double Length);

/// <summary>
/// One detected boundary mismatch, as reported in the diagnostic summary.
/// </summary>
/// <param name="Owner">Confrontante that the overlapped side declares.</param>
/// <param name="Stretch">
/// Where the two stretches meet, in polygon vertex indices: one side crossing
/// a partially overlapped segment, or the two sides sharing one vertex.
/// </param>
public sealed record GeoConflict(string Owner, GeoStretch Stretch);

/// <summary>
/// One finding of the boundary pipeline's validation — the same pass the
/// editor's "Boundary check" command reports.
/// </summary>
/// <param name="Key">
/// Stable finding key (<c>"edges"</c>, <c>"containment"</c>,
/// <c>"confrontantes"</c>, <c>"disabled"</c>,
/// <c>"shared:Owner:Target:Kind:Start"</c>, <c>"land:Owner"</c>,
/// <c>"spacing"</c> and <c>"adjusted"</c>).
/// </param>
/// <param name="Status">Blocking or advisory.</param>
/// <param name="Text">Human-readable description.</param>
/// <param name="Vertices">
/// Zero-based polygon vertex indices of the finding's arcs, for the pipeline
/// dialog to highlight.
/// </param>
public sealed record GeoCheckItem(string Key, GeoCheckStatus Status, string Text, IReadOnlyList<int> Vertices)
{
    /// <summary>
    /// Marker shown for the finding in a terminal listing: a check mark on
    /// pass, a warning sign on warning and a cross on error.
    /// </summary>
    public string Symbol => Status switch
    {
        GeoCheckStatus.Ok => "✓",
        GeoCheckStatus.Warning => "!",
        _ => "✗",
    };
}

/// <summary>
/// The read-side boundary-pipeline validation (diagnostic only — it never
/// writes).
/// </summary>
/// <param name="State">The geometry state the pass ran on.</param>
/// <param name="Items">
/// All findings, in the pipeline's order: edge/vertex checks, containment,
/// confrontantes, disabled points, shared-border problems, overlapped sides
/// without a declared owner, the area agreement and the spacing recommendation.
/// </param>
public sealed record GeoCheck(GeoState State, IReadOnlyList<GeoCheckItem> Items)
{
    /// <summary>
    /// Count of <see cref="GeoCheckStatus.Error"/> findings.
    /// </summary>
    public int Errors => Items.Count(d => d.Status == GeoCheckStatus.Error);

    /// <summary>
    /// Count of <see cref="GeoCheckStatus.Warning"/> findings.
    /// </summary>
    public int Warnings => Items.Count(d => d.Status == GeoCheckStatus.Warning);
}
