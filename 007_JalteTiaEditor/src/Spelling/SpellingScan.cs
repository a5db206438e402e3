using JalteTia.Core.Entities;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Spelling;

/// <summary>Finds misspelled words across an entity collection — MText, Text and the
/// attributes of inserts — and replaces them. The word check itself is
/// <see cref="SpellChecker"/>.</summary>
public static class SpellingScan
{
    /// <summary>Every text entity reachable through a collection — MText/Text directly, and
    /// the visible attributes of any insert. Yields (entity, owner) pairs: owner is
    /// the insert an attribute belongs to, the entity itself otherwise.</summary>
    public static IEnumerable<(Entity Text, Entity Owner)> Texts(IEnumerable<Entity> entities)
    {
        foreach (Entity e in entities)
        {
            switch (e)
            {
                // Attributes found loose in the collection are skipped, so an attribute is never
                // reported both on its own and through its insert.
                case AttributeReference or AttributeDefinition:
                    break;   // owned by their insert

                case MText or Text:
                    yield return (e, e);
                    break;

                case Insert ins:
                    // Invisible attributes are never checked, since the user cannot see or fix
                    // them.
                    foreach (AttributeReference attr in ins.Attributes.Where(b => !b.IsInvisible))
                        yield return (attr, ins);
                    break;
            }
        }
    }

    /// <summary>
    /// Any entity other than MText or Text yields an empty string, so it produces no words.
    /// </summary>
    public static string ValueOf(Entity e) => e switch
    {
        MText m => m.Value,
        Text  t => t.Value,
        _       => string.Empty,
    };

    /// <summary>
    /// Issue offsets index into the raw value, the same string Replace later edits.
    /// </summary>
    public static List<SpellingIssue> Find(SpellChecker checker, IEnumerable<Entity> entities)
    {
        var found = new List<SpellingIssue>();
        foreach ((Entity text, Entity owner) in Texts(entities))
            foreach ((int start, int length, string word) in MTextEditorText.Words(ValueOf(text)))
                if (!checker.IsKnown(word))
                    found.Add(new SpellingIssue(text, owner, start, length, word));
        return found;
    }

    /// <summary>Replace one issue's occurrence in a transaction; false when the text no longer
    /// holds the issue's word at its offset.
    /// <para><paramref name="pending"/> is the run the issue came from: its other issues in the
    /// same text after the replaced word shift by the change in length.</para>
    /// <para>A Text — including an attribute reference — is re-measured after the edit when a
    /// <paramref name="measurer"/> is given, so its alignment stays right.</para></summary>
    public static bool Replace(Transaction tr, SpellingIssue issue, string replacement,
                               ITextMeasurer? measurer, IEnumerable<SpellingIssue>? pending = null)
    {
        string value = ValueOf(issue.Text);
        // Checks that the word is still at its offset, so an issue made stale by another edit
        // returns false rather than replacing the wrong text.
        if (issue.Start < 0 || issue.Start + issue.Length > value.Length
            || !string.Equals(value.Substring(issue.Start, issue.Length), issue.Word, StringComparison.Ordinal))
            return false;

        // Modify targets the owner, so for an attribute the whole insert is recorded in the
        // transaction.
        tr.Modify(issue.Owner);
        string edited = value[..issue.Start] + replacement + value[(issue.Start + issue.Length)..];
        switch (issue.Text)
        {
            case MText m:
                m.Value = edited;
                break;

            case Text t:
                t.Value = edited;
                if (measurer is not null)
                    t.UpdateInsertPointFromAlignment(measurer);   // stale width = moved justification
                break;
        }
        // Replacing "teh" (3) with "then" (4) gives a delta of +1, so later issues in the same
        // text move right by one.
        int delta = replacement.Length - issue.Length;
        foreach (SpellingIssue other in pending ?? [])
            if (!ReferenceEquals(other, issue) && ReferenceEquals(other.Text, issue.Text) && other.Start > issue.Start)
                other.Start += delta;
        return true;
    }
}
