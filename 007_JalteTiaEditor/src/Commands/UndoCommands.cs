/*
 * Commands that walk the document's undo history in s.Document.Undo. UndoCommand re-prompts until
 * it gets a positive step count or a recognised option for grouping, marking or undoing back to a
 * mark. UCommand undoes one step with no prompt, and both report through UndoCommand.Report.
 * RedoCommand calls Redo() with no count, while MRedoCommand asks for a count or option before
 * calling Redo(count).
 */
namespace JalteTia.Editor.Commands;

using System.Globalization;
using System.Threading.Tasks;

using JalteTia.Core.Model.Editing;
using JalteTia.Editor.IO;
using JalteTia.Editor.Input;
using JalteTia.Editor.Managed;

/// <summary>
/// Undo. A number undoes that many steps; anything else is read as an option.
/// </summary>
public sealed class UndoCommand : EditorCommand
{
    public const string NothingToUndo = "Tudo foi desfeito";

    /// <summary>
    /// The list is built from only the M keyword's code and name; the switch below compares the
    /// matched result against several other keywords as well.
    /// </summary>
    private static readonly KeywordList Options = KeywordList.Parse(
        Keyword.M.Code, Keyword.M.Name);

    public override string Name => Commands.Undo;
    public override string LocalName => Commands.Undo;
    public override string Description => Commands.Undo;

    public override async Task RunAsync(EditorSession s)
    {
        s.WriteLine(Strings.Resource.Commands.UndoPrompt);
        UndoHistory h = s.Document.Undo;

        // A cancel ends the command; a count below one or an unrecognised option prints a message
        // and asks again.
        while (true)
        {
            PromptResult r = await s.GetStringAsync(CommandString.Resource(Commands.Undo));
            if (r.IsCancel)
                return;

            string t = r.Text;
            // An empty reply is replaced by the U command's name and then parsed and matched like
            // typed text.
            if (t.Length == 0)
                t = Commands.U;

            int steps;
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out steps))
            {
                // Zero and negatives are refused, so "0" prints the limit message and loops back
                // to the prompt.
                if (steps < 1)
                {
                    s.WriteLine(CommandString.LimitUndo);
                    continue;
                }

                Report(s, h.Undo(steps));
                return;
            }

            switch (Options.Match(t))
            {
                case var k when k == Keyword.Group.Code:
                    h.BeginGroup();
                    return;

                case var k when k == Keyword.BackSlash.Code:
                    h.EndGroup();
                    return;

                case var k when k == Keyword.M.Code:
                    h.Mark();
                    return;

                case var k when k == Keyword.M.Name:
                    // HasMark is read before UndoBack runs, so the mark message is printed only
                    // when a mark existed at that point.
                    bool had = h.HasMark;
                    Report(s, h.UndoBack());
                    if (had)
                        s.WriteLine(Strings.Resource.Editor.MarkReached);
                    return;

                case var k when k == Keyword.BackSlash.Name || k == Keyword.Group.Name:
                    s.WriteLine(Strings.Resource.Editor.StrokesMerged);
                    return;

                default:
                    s.WriteLine(Strings.Resource.Editor.UndoPrompt);
                    break;
            }
        }
    }

    /// <summary>
    /// Prints the labels of the undone steps joined by the comma separator, skipping that line when
    /// the list is empty, and adds a notice once the history's count is zero.
    /// </summary>
    internal static void Report(EditorSession s, System.Collections.Generic.IReadOnlyList<string> undone)
    {
        if (undone.Count > 0)
            s.WriteLine(string.Join(Strings.Resource.Editor.CommaSep, undone));

        if (s.Document.Undo.Count == 0)
            s.WriteLine(Strings.Resource.Editor.NothingToUndo);
    }
}

/// <summary>"U" as its own command; routed through the same logic as the default path.</summary>
public sealed class UCommand : EditorCommand
{
    public override string Name => Commands.U;
    public override string LocalName => Commands.U;
    public override string Description => Commands.Undo;

    public override Task RunAsync(EditorSession s)
    {
        UndoCommand.Report(s, s.Document.Undo.Undo(1));
        return Task.CompletedTask;
    }
}

public sealed class RedoCommand : EditorCommand
{
    public override string Name => Commands.Redo;
    public override string LocalName => Commands.Redo;
    public override string Description => Commands.Redo;

    public override Task RunAsync(EditorSession s)
    {
        if (!s.Document.Undo.CanRedo)
        {
            // When redo is unavailable, the message depends on whether any steps have been undone
            // at all.
            s.WriteLine(s.Document.Undo.HasUndone ? Strings.Resource.Editor.RedoSuppressed : CommandString.ClauseNothing);
            return Task.CompletedTask;
        }

        s.WriteLine(string.Join(Strings.Resource.Editor.CommaSep, s.Document.Undo.Redo()));
        s.WriteLine(CommandString.ClauseSigmaNothing);
        return Task.CompletedTask;
    }
}

public sealed class MRedoCommand : EditorCommand
{
    private static readonly KeywordList Options = KeywordList.Parse(
        Keyword.MultipleCount.Code, Keyword.MultipleCount.Name);

    public override string Name => Commands.MRedo;
    public override string LocalName => Commands.MRedo;
    public override string Description => Commands.MRedo;

    public override async Task RunAsync(EditorSession s)
    {
        UndoHistory h = s.Document.Undo;
        if (!h.CanRedo)
        {
            s.WriteLine(CommandString.ClauseSigmaNothing);
            return;
        }

        while (true)
        {
            PromptResult r = await s.GetStringAsync(Strings.Resource.Commands.MultipleUndoPrompt);
            if (r.IsCancel)
                return;

            int count;
            // Only a positive integer is taken as the count; "0", negatives and text all fall
            // through to keyword matching.
            if (int.TryParse(r.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v > 0)
                count = v;
            else
                switch (Options.Match(r.Text))
                {
                    case var k when k == CommandString.All:
                        // The All option passes int.MaxValue straight to Redo(count).
                        count = int.MaxValue;
                        break;

                    case var k when k == Keyword.MultipleCount.Name:
                        count = 1;
                        break;

                    default:
                        s.WriteLine(CommandString.NotValidOpt);
                        continue;
                }

            s.WriteLine(string.Join(Strings.Resource.Editor.CommaSep, h.Redo(count)));
            // Checked after redoing, so the notice appears only when no further redo is possible.
            if (!h.CanRedo)
                s.WriteLine(CommandString.ClauseSigmaNothing);

            return;
        }
    }
}
