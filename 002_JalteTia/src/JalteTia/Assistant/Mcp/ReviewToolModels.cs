using System.Collections.Generic;

namespace JalteTia.Assistant.Mcp;

/// <summary>
/// A table cell whose value may not have transcribed correctly.
/// </summary>
/// <param name="Row">Zero-based table row.</param>
/// <param name="Column">Zero-based table column.</param>
/// <param name="Note">Why the value looks doubtful.</param>
public sealed record TableCellNote(int Row, int Column, string Note);

/// <summary>
/// A source table after it has been transcribed from an image, ready to be shown for review.
/// </summary>
/// <param name="Title">Heading above the table.</param>
/// <param name="Columns">Column headings in reading order.</param>
/// <param name="Rows">One entry per data row, each holding one value per column.</param>
public sealed record TableReviewRequest(
    string Title,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows)
{
    /// <summary>
    /// Cells whose marks could not be read reliably.
    /// </summary>
    public IReadOnlyList<TableCellNote> Doubtful { get; init; } = System.Array.Empty<TableCellNote>();

    /// <summary>
    /// Where the table came from, for example a file name and page.
    /// </summary>
    public string? Source { get; init; }
}
