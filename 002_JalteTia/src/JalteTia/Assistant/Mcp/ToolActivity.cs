using Localization;

namespace JalteTia.Assistant.Mcp;

/// <summary>
/// Names an MCP tool for its audience: the sentence shown to the user while the tool runs.
/// <para>
/// Most sentences come from the tool's declared title, turned into its -ing form; two tools have
/// a fixed sentence of their own.
/// </para>
/// </summary>
public static class ToolActivity
{
    /// <summary>
    /// Two registered tools may share a name; the first one registered gives the title, as it is
    /// the one a call reaches.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Titles = new(() =>
        Subdivision2.ToolRegistry.GetTools().DistinctBy(d => d.Name).ToDictionary(d => d.Name, d => d.Title, StringComparer.Ordinal));

    /// <summary>What <paramref name="toolName"/> does for the user, spoken as a walkthrough step.</summary>
    public static string Describe(string toolName)
    {
        // Only the part after the last separator names the tool.
        var bare = toolName;
        // The separator is taken to be two characters long, because the slice skips two characters
        // past where it starts.
        var dot = bare.LastIndexOf(StringTable.GetString925(), StringComparison.Ordinal);
        if (dot >= 0)
            bare = bare[(dot + 2)..];

        // These two tools use fixed sentences and never go through their titles.
        if (bare == StringTable.GetString926())
            return StringTable.GetString928();
        if (bare == StringTable.GetString927())
            return StringTable.GetString929();
        // The titles are read once, on first use; a tool that is not in the registry gets the
        // generic sentence.
        return Titles.Value.TryGetValue(bare, out var title) ? Gerund(title) + StringTable.GetString203() : StringTable.GetString930();
    }

    /// <summary>
    /// The title's first word with its last two letters replaced by an -ing ending. Words whose
    /// ending has no mapping, and words shorter than three letters, leave the title unchanged.
    /// </summary>
    public static string Gerund(string title)
    {
        var space = title.IndexOf(' ', StringComparison.Ordinal);
        var verb = space < 0 ? title : title[..space];
        var rest = space < 0 ? string.Empty : title[space..];
        if (verb.Length < 3)
            return title;

        string gerund;
        // Only the last two letters of the first word are looked at; the words after it are kept
        // as they are, leading space included.
        var stem = verb[..^2];
        var ending = verb[^2..];
        if (ending == StringTable.GetString931())
            gerund = stem + StringTable.GetString934() + rest;
        else if (ending == StringTable.GetString932())
            gerund = stem + StringTable.GetString935() + rest;
        else if (ending == StringTable.GetString933())
            gerund = stem + StringTable.GetString936() + rest;
        else
            gerund = title;
        return gerund;
    }
}
