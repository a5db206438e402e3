using JalteTia.Core.Entities;

namespace JalteTia.Editor.Spelling;

/// <summary>One flagged occurrence — the entity whose value contains it (MText or Text, an
/// attribute included), the entity that owns it (the insert for an attribute, else the entity
/// itself), and its offset. <see cref="Start"/> shifts when an earlier word in the same text
/// is replaced (see <see cref="SpellingScan.Replace"/>).</summary>
public sealed record SpellingIssue(Entity Text, Entity Owner, int Start, int Length, string Word)
{
    /// <summary>
    /// Settable so that SpellingScan.Replace can shift it; the other values stay fixed when an
    /// earlier word is replaced.
    /// </summary>
    public int Start { get; set; } = Start;
}
