using System;
using System.Linq;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Human-in-the-loop propose/review/apply: a proposed per-paragraph rewrite together
/// with the text it was based on.
/// </summary>
public sealed record DocEdit(string Text, string Base, DocOrigin Origin, DateTime At);

/// <summary>
/// Sibling of DocEdit for the surgical "find X, replace Y" path. Kept SEPARATE from
/// DocEdit deliberately: the whole-paragraph propose/review/apply pipeline is correct
/// for prose, but it can change things nobody asked for. This
/// is the "B" model — the AI names precisely what to change instead of handing back a
/// reworded paragraph, so the diff is exactly the ask and nothing else. Two records,
/// not one `Op` discriminator, so every existing site that destructures DocEdit keeps
/// its shape.
/// </summary>
public sealed record DocSuggestion(
    string Id,
    string ParagraphId,
    string Current,
    string Proposed,
    string Reason,
    DateTime At = default)
{
    /// <summary>"replace", "insert_after", "append", or "delete" (exact segment/line delete).</summary>
    public string Op { get; init; } = "replace";
}

/// <summary>Append-only audit trail entry of who changed what and when.</summary>
public sealed record DocHistory(DateTime At, string ParagraphId, DocOrigin Origin, string Summary);

/// <summary>Snapshot of a paragraph's text at a point in time.</summary>
public sealed record DocVersion(string Text, DocOrigin Origin, DateTime At);
