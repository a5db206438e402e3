namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// Aviso de la división: un nivel, un código, un <see cref="Text"/> legible y, cuando la hay, la acción que lo resuelve.
/// </summary>
public sealed record DivisionIssue(DivisionIssueLevel Level, string Code, string Text, string Action = "")
{
    /// <summary>
    /// An empty Action leaves only the text, so no dangling arrow appears after it.
    /// </summary>
    public override string ToString()
        => Action.Length > 0 ? $"{Text} → {Action}" : Text;
}
