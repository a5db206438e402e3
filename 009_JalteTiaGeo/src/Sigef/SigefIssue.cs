namespace JalteTia.Geo.Sigef;

/// <summary>
/// Uma ocorrência de validação: o que está errado, onde, e o que fazer.
/// </summary>
public sealed record SigefIssue(string Code, SigefSeverity Severity, SigefArea Area, string Message, string Fix)
{
    /// <summary>Falso para o que o próprio SIGEF não acusa.</summary>
    public bool Official { get; init; } = true;

    /// <summary>Como o SIGEF redige a objeção, quando for a mesma coisa.</summary>
    public string OfficialMessage { get; init; } = string.Empty;

    /// <summary>
    /// Empty when the issue is not tied to a sheet.
    /// </summary>
    public string Sheet { get; init; } = string.Empty;

    /// <summary>
    /// Null when the issue is not tied to a row.
    /// </summary>
    public int? Row { get; init; }

    public int? Column { get; init; }

    public string Vertex { get; init; } = string.Empty;

    public string Field { get; init; } = string.Empty;

    /// <summary>
    /// Null when the issue does not refer to a single vertex.
    /// </summary>
    public int? VertexIndex { get; init; }
}
