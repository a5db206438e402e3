namespace JalteTia.Assistant.Engineering;

using JalteTia.Geo.Sigef;

/// <summary>
/// The SIGEF project's state at one instant of the <see cref="SigefSession"/>: the decoded table,
/// its interpretation, the evaluated report and the drawing glebas. Immutable — the session
/// publishes a fresh one at each step, so whoever holds one reads a coherent whole while the
/// engineer keeps typing.
/// </summary>
public sealed record SigefSnapshot(
    GeoState State,
    SigefProperty Property,
    string Detentor,
    SigefWorkbook Workbook,
    IReadOnlyList<SigefRow> Rows,
    SigefReport Report)
{
    /// <summary>
    /// The planilha the engineer is looking at — glebas palette selection and the readback (GL4).
    /// The tab while the sheet is still open as a tab; the drawn <c>"SIGEF N"</c> once it is the
    /// physical one (GL11). Empty before the first decode.
    /// </summary>
    public string ActiveSheet { get; init; } = "";

    /// <summary>The glebas drawn on the open surface — the palette's data when there are several.</summary>
    public IReadOnlyList<GeoGleba> Glebas { get; init; } = [];

    /// <summary>A planilha's own perimeter — the map readback's (GL4); null when there is no open sheet.</summary>
    public SigefPerimeter? Perimeter =>
        Workbook.Perimeters.FirstOrDefault(p => p.SheetName == ActiveSheet) ?? (ActiveSheet.Length != 0 ? Workbook.Perimeters.FirstOrDefault() : null);

    /// <summary>The issues raised on a tab — what the check panel shows under it.</summary>
    public IEnumerable<SigefIssue> IssuesOf(string tab) =>
        Report.Issues.Where(i => SigefSheet.TabOf(i) == tab && (tab != SigefSheet.Polygons || OfActive(i)));

    /// <summary>An issue of the open planilha's check, by the sheet it names there (GL2).</summary>
    public bool OfActive(SigefIssue i) => i.Sheet is null || !i.Sheet.StartsWith(SigefSheet.Prefix, StringComparison.Ordinal) || Workbook.Perimeters.Count < 2 || i.Sheet == ActiveSheet;

    /// <summary>The open planilha's issues, by the sheet they name.</summary>
    public IEnumerable<SigefIssue> IssuesOfSheet(string sheet) =>
        Report.Issues.Where(i => i.Sheet == sheet);

    /// <summary>The planilha ("SIGEF 1"…) an included gleba is checked on; empty when it is not included (GL8).</summary>
    public string SheetOf(GeoGleba g)
    {
        // Only included glebas are numbered, so an excluded gleba earlier in the list does not
        // shift the sheet numbers of the ones after it.
        List<GeoGleba> all = [.. Glebas.Where(x => x.Included)];
        // Matched by polyline reference rather than record equality, so two glebas with equal
        // values still map to their own sheets; a gleba whose polyline is not in the included list
        // gets -1.
        int at = all.FindIndex(x => ReferenceEquals(x.Polyline, g.Polyline));
        // The index is zero-based and sheets start at one: the third included gleba maps to Prefix
        // + 3.
        return at < 0 ? "" : SigefSheet.Prefix + (at + 1);
    }

    /// <summary>The VERDE/AMARELO/VERMELHO marker a tab carries.</summary>
    public string Mark(string tab)
    {
        // An error anywhere on the tab outranks any number of warnings, so errors are checked
        // first.
        if (IssuesOf(tab).Any(i => i.Severity == SigefSeverity.Error)) return SigefSheet.Marker(SigefSeverity.Error);
        // Any remaining issue, even one of Info severity, makes the tab show the warning marker;
        // only a tab with no issues shows the Info marker.
        return IssuesOf(tab).Any() ? SigefSheet.Marker(SigefSeverity.Warning) : SigefSheet.Marker(null);
    }
}
