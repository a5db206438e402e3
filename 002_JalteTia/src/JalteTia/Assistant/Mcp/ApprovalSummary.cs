/*
 * Collapses pending approval steps into labelled groups (Group) and into a one-line count summary
 * (Describe). Both use the read-only tables here. Noun picks a word from Nouns first, then
 * Generic, then quotes the step title. So tools that appear in both tables, such as modify_entity,
 * get their Nouns word.
 */
namespace JalteTia.Assistant.Mcp;

/// <summary>Collapses a queue of pending approvals into human-readable groups.</summary>
public static class ApprovalSummary
{
    /// <summary>
    /// Several tools share a noun, such as fillet_entities and fillet_lines, so Describe counts
    /// their steps together.
    /// </summary>
    private static readonly Dictionary<string, (string Singular, string Plural)> Nouns =
        new(StringComparer.Ordinal)
        {
            ["draw_line"] = ("line", "lines"), ["draw_ray"] = ("ray", "rays"),
            ["draw_circle"] = ("circle", "circles"), ["draw_arc"] = ("arc", "arcs"),
            ["draw_ellipse"] = ("ellipse", "ellipses"), ["draw_spline"] = ("spline", "splines"),
            ["draw_text"] = ("text", "texts"), ["draw_mtext"] = ("text block", "text blocks"),
            ["draw_point"] = ("point", "points"), ["draw_hatch"] = ("hatch", "hatches"),
            ["draw_polyline"] = ("polyline", "polylines"),
            ["split_polyline"] = ("polyline", "polylines"),
            ["modify_entity"] = ("property change", "property changes"),
            ["delete_entities"] = ("entity", "entities"), ["move_entities"] = ("move", "moves"),
            ["rotate_entities"] = ("rotation", "rotations"),
            ["scale_entities"] = ("scaling", "scalings"),
            ["copy_entities"] = ("copy", "copies"), ["mirror_entities"] = ("mirror", "mirrors"),
            ["offset_entities"] = ("offset", "offsets"),
            ["array_entities"] = ("array", "arrays"), ["pedit_join"] = ("join", "joins"),
            ["trim_entities"] = ("trim", "trims"), ["extend_entity"] = ("extension", "extensions"),
            ["break_entity"] = ("break", "breaks"), ["fillet_entities"] = ("fillet", "fillets"),
            ["chamfer_entities"] = ("chamfer", "chamfers"),
            ["fillet_lines"] = ("fillet", "fillets"), ["chamfer_lines"] = ("chamfer", "chamfers"),
            ["adjust_texts"] = ("text adjustment", "text adjustments"),
            ["set_layer"] = ("layer assignment", "layer assignments"),
            ["create_block"] = ("block definition", "block definitions"),
        };

    /// <summary>Tools whose steps are counted as plain changes.</summary>
    private static readonly HashSet<string> Generic = new(StringComparer.Ordinal)
    {
        "modify_entity", "draw_spline", "draw_ray", "delete_entities", "draw_point", "rotate_entities",
        "delete_file", "copy_file", "move_file",
    };

    public static IReadOnlyList<ApprovalGroup> Group(IReadOnlyList<ApprovalStep> steps)
    {
        var list = new List<ApprovalGroup>();
        // GroupBy keeps groups in the order in which each tool first appears in steps.
        list.AddRange(steps.GroupBy(s => s.Tool, StringComparer.Ordinal)
            .Select(g =>
            {
                var items = g.ToList();
                // One step keeps its own Text. Several steps with identical Text become e.g. "Draw
                // line (×3)". Mixed texts fall back to the first step's Title with the count.
                string label = items.Count == 1 ? items[0].Text
                    : items.All(i => i.Text == items[0].Text) ? $"{items[0].Text} (×{items.Count})"
                    : $"{items[0].Title} (×{items.Count})";
                return new ApprovalGroup(g.Key, label, items);
            }));
        return list.AsReadOnly();
    }

    public static string Describe(IReadOnlyList<ApprovalStep> steps)
    {
        var parts = new List<(string Noun, int Count)>();
        // The key is the plural noun (count 2), so steps with the same word merge even across
        // tools. Unlisted, non-generic tools are keyed by their quoted title.
        foreach (var g in steps.GroupBy(s => Noun(s.Tool, s.Title, 2), StringComparer.Ordinal))
        {
            var first = g.First();
            // The noun is recomputed with the real count, so a group of one gets the singular
            // word.
            parts.Add((Noun(first.Tool, first.Title, g.Count()), g.Count()));
        }
        // For example, one line and two circles give "3 changes: 1 line, 2 circles". An empty list
        // gives "0 changes: " with nothing after.
        return $"{(steps.Count == 1 ? "a change" : $"{steps.Count} changes")}: "
             + string.Join(", ", parts.Select(p => $"{p.Count} {p.Noun}"));
    }

    /// <summary>Countable noun for a tool.</summary>
    private static string Noun(string tool, string title, int count)
    {
        if (Nouns.TryGetValue(tool, out var n))
            return count == 1 ? n.Singular : n.Plural;
        // Tools found only here get the neutral word "change" instead of a tool-specific noun.
        if (Generic.Contains(tool))
            return count == 1 ? "change" : "changes";
        // For unknown tools the title is quoted, e.g. “Export” or “Export” steps.
        return count == 1 ? $"“{title}”" : $"“{title}” steps";
    }
}
