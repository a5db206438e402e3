namespace JalteTia.Assistant.Engineering;

/// <summary>
/// A confrontant's description as it goes into the memorial: the text, whether it was typed by
/// hand, the variables the template asked for that the side does not answer, and the fields it
/// names that do not exist.
/// </summary>
public sealed record DescritivoText(string Text, bool Manual, IReadOnlyList<string> Unanswered, IReadOnlyList<string> Missing)
{
    /// <summary>What to tell the user about the text; null when nothing is wrong with it.</summary>
    public string? Warning
    {
        get
        {
            var parts = new List<string>();
            if (Unanswered.Count > 0) parts.Add("sem resposta: " + string.Join(", ", Unanswered));
            if (Missing.Count > 0) parts.Add("campos inexistentes: " + string.Join(", ", Missing));
            return parts.Count == 0 ? null : string.Join("; ", parts);
        }
    }
}
