namespace JalteTia.Assistant.Engineering;

/// <summary>
/// A key/value row of the document's identification block.
/// </summary>
public sealed record DocInfoRow(string Label, string Value);

/// <summary>A cell of a document table; Span is the number of columns it covers.</summary>
public sealed record DocCell(string Text, int Span = 1);

/// <summary>
/// A document table: a header and rows of cells.
/// </summary>
public sealed record DocTable(IReadOnlyList<string> Header, IReadOnlyList<IReadOnlyList<DocCell>> Rows);
