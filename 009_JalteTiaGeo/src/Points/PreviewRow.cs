/*
 * Holds one numbered line's cells, its row kind and an optional error message, which defaults to
 * null.
 */
namespace JalteTia.Geo.Points;

public sealed record PreviewRow(
    int Line,
    IReadOnlyList<string> Cells,
    PreviewRowKind Kind,
    string? Error = null);
