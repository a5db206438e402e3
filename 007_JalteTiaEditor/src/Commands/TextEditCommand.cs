/*
 * Edits the contents of single-line text, MText and attribute definitions, either for one
 * pick-first entity or in a pick loop. RunAsync gathers picks, points, typed coordinates or
 * keywords, and hands each editable entity to EditOnceAsync. EditOnceAsync dispatches on the
 * entity type and writes the changes through the supplied transaction. The loop keeps one
 * transaction for the whole command and takes a savepoint before each edit, so single edits can be
 * discarded or stepped back. The session defaults hold the single/multiple mode, which decides
 * whether the loop ends after the first change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.IO;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Commands.Builtin;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Command that edits the contents of text, MText and attribute definitions.
/// A single editable pick-first entity is edited directly; otherwise the
/// command loops over picked entities, offering undo of the last edit and a
/// switch between single and multiple editing.
/// </summary>
public sealed class TextEditCommand : EditorCommand
{
    /// <summary>
    /// Keywords accepted at the selection prompt; a match is handled before any attempt to read the
    /// input as a point.
    /// </summary>
    private static readonly KeywordList Loop = KeywordList.Parse(
        aho.aqe.xv(), aho.aqe.xW());

    /// <summary>
    /// Keywords of the single/multiple editing mode prompt.
    /// </summary>
    private static readonly KeywordList ValueRetain = KeywordList.Parse(
        aho.aqe.xw(), aho.aqe.xX());

    /// <inheritdoc />
    public override string Name => aho.aqe.xT();

    /// <inheritdoc />
    public override string LocalName => aho.aqe.xt();

    /// <inheritdoc />
    public override IReadOnlyList<string> Aliases => new[] { aho.aqe.xU(), aho.aqe.xu() };

    /// <inheritdoc />
    public override string Description => aho.aqe.xV();

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        // The multiple-editing flag is both read from and written to this defaults object, so a
        // mode chosen in the loop applies to later prompts.
        CommandDefaults original = s.Defaults;
        // The pick-first path applies only when exactly one entity was preselected and it passes
        // IsEditable; any other preselection falls through to the loop.
        IReadOnlyList<Entity>? pickFirst = s.Ui.TakePickFirstSelection();
        if (pickFirst is [var selected] && IsEditable(selected))
        {
            using Transaction? pickFirstTransaction = s.StartTransaction(LocalName);
            bool changed = await EditOnceAsync(s, pickFirstTransaction!, selected);
            // Commit happens only when EditOnceAsync reports a change; otherwise the transaction
            // is just disposed.
            if (changed)
                pickFirstTransaction!.Commit();
            return;
        }

        // Reports the current editing mode before the first prompt.
        s.WriteLine(aho.aqe.agt() + (original.TextEditMultiple
            ? aho.aqe.agu()
            : aho.aqe.agU()));

        using Transaction transaction = s.StartTransaction(LocalName);
        // Holds the savepoint taken before each accepted edit, newest on top, so repeated use of
        // the step-back keyword walks back one edit at a time.
        var rejectedSavepoints = new Stack<int>();
        while (true)
        {
            UserInput input = await s.Ui.GetInputAsync(new InputRequest
            {
                Prompt = aho.aqe.agV(),
                Kind = InputKind.Selection,
                Keywords = Loop,
                Pick = PickFilters.Any,
            });

            Entity? entity = null;
            switch (input)
            {
                // No input ends the command but keeps the edits made so far.
                case null:
                    transaction.Commit();
                    return;

                // A blank entry also ends the command and commits.
                case TextInput t when t.Text.Trim().Length == 0:
                    transaction.Commit();
                    return;

                case TextInput t when Loop.Match(t.Text.Trim()) is { } keyword:
                    // One keyword rolls the transaction back to the most recent savepoint; any
                    // other matched keyword opens the mode prompt.
                    if (keyword == aho.aqe.BA())
                    {
                        // With nothing to step back, a message is shown and the loop prompts
                        // again.
                        if (rejectedSavepoints.Count == 0)
                        {
                            s.WriteLine(aho.aqe.agv());
                            continue;
                        }
                        transaction.RollbackTo(rejectedSavepoints.Pop());
                        continue;
                    }
                    PromptResult frame = await s.GetKeywordAsync(new KeywordPrompt
                    {
                        Message = aho.aqe.agW()
                                  + (original.TextEditMultiple ? aho.aqe.agu() : aho.aqe.agU())
                                  + aho.aqe.pi(),
                        Keywords = ValueRetain,
                        Default = original.TextEditMultiple
                            ? aho.aqe.ui()
                            : aho.aqe.agw(),
                    });
                    // Cancelling the mode prompt ends the whole command, keeping the edits already
                    // made.
                    if (frame.IsCancel)
                    {
                        transaction.Commit();
                        return;
                    }
                    // Any answer other than the multiple-mode keyword switches to single mode.
                    original.TextEditMultiple = frame.Keyword == aho.aqe.ui();
                    continue;

                // These three words, compared case-insensitively (the first also ignoring leading
                // underscores), select the last selectable entity in the current space instead of
                // a picked one.
                case TextInput t when string.Equals(t.Text.Trim().TrimStart('_'),
                                           aho.aqe.SY(), StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(t.Text.Trim(),
                                           aho.aqe.LD(), StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(t.Text.Trim(),
                                           aho.aqe.agX(), StringComparison.OrdinalIgnoreCase):
                    entity = s.Document.CurrentSpace.Entities.LastOrDefault(EditorSession.IsSelectable);
                    break;

                // Typed coordinates are resolved against the last point and the angle settings,
                // then used as a pick location.
                case TextInput t when InputParser.TryParsePoint(t.Text.Trim(),
                                           s.LastPoint, s.Angles, out Vector3d typed):
                    entity = PickAt(s, typed);
                    break;

                case PointInput p:
                    // A hit reported with the point is preferred; otherwise the entity is looked
                    // up at that point.
                    entity = p.Hit?.Entity ?? PickAt(s, p.Point);
                    break;

                default:
                    s.WriteLine(aho.aqe.kw());
                    continue;
            }

            if (entity is null)
                continue;

            // Non-editable entities are skipped with a message, and block inserts get their own
            // message.
            if (!IsEditable(entity))
            {
                s.WriteLine(entity is Insert
                    ? aho.aqe.agY()
                    : aho.aqe.agx());
                continue;
            }

            // The savepoint lets an edit that reports no change be discarded without touching
            // earlier edits.
            int savepoint = transaction.Savepoint();
            bool changed = await EditOnceAsync(s, transaction, entity);
            if (!changed)
            {
                transaction.RollbackTo(savepoint);
                continue;
            }

            rejectedSavepoints.Push(savepoint);
            // In multiple mode the loop continues; in single mode the first accepted edit commits
            // and ends the command.
            if (original.TextEditMultiple)
                continue;

            transaction.Commit();
            return;
        }
    }

    /// <summary>
    /// Returns the entity picked at <paramref name="point"/>, if any.
    /// </summary>
    private static Entity? PickAt(EditorSession s, Vector3d point)
        => s.PickAt(PickFilters.Any, point)?.Entity;

    /// <summary>
    /// MText, attribute definitions and plain text (but not attribute
    /// references) can be edited.
    /// </summary>
    private static bool IsEditable(Entity entity)
        => entity is MText or AttributeDefinition or (Text and not AttributeReference);

    /// <summary>
    /// Edits one entity inside <paramref name="transaction"/>; returns false
    /// when the edit was cancelled or the entity is not editable.
    /// </summary>
    internal static async Task<bool> EditOnceAsync(EditorSession s, Transaction transaction, Entity entity)
    {
        switch (entity)
        {
            case MText mtext:
            {
                var adjustments = new MTextAdjustments();
                string? value = await MTextCommand.EditMTextAsync(s, mtext, mtext.Value, adjustments, 0d);
                // A cancelled editor returns false. An empty result, or an unchanged value with no
                // adjustments, returns true without modifying the entity.
                if (value is null || value.Length == 0 || value == mtext.Value && adjustments.IsEmpty)
                    return value is not null;
                // Modify is called before any property is written so the transaction records the
                // entity's state before the change.
                transaction.Modify(mtext, null);
                mtext.Value = value;
                adjustments.ApplyTo(mtext);
                return true;
            }

            case AttributeDefinition definition:
            {
                // Each of the three prompts can cancel the whole edit; nothing is written until
                // all three have answered.
                string? tag = await PromptValueAsync(s, aho.aqe.agr(), definition.Tag);
                if (tag is null)
                    return false;
                string? prompt = await PromptValueAsync(s, aho.aqe.agS(), definition.Prompt);
                if (prompt is null)
                    return false;
                string? defaultValue = await PromptValueAsync(s, aho.aqe.ags(), definition.DefaultValue);
                if (defaultValue is null)
                    return false;
                transaction.Modify(definition, null);
                // The tag is normalised, for example "lot number" becomes "LOT_NUMBER", and the
                // displayed value mirrors it.
                definition.Tag = tag.Replace(' ', '_').ToUpperInvariant();
                definition.Value = definition.Tag;
                definition.Prompt = prompt;
                definition.DefaultValue = defaultValue;
                // The insertion point is recomputed because the text it is aligned to may have
                // changed.
                definition.UpdateInsertPointFromAlignment(s.TextMeasurer);
                return true;
            }

            case Text text:
            {
                string? value;
                // The in-place editor is used only when the session is interactive and provides
                // one; otherwise the value is entered at the prompt.
                if (s.Ui.IsInteractive && s.Ui.HasTextEditor)
                    value = await s.Ui.EditTextAsync(new TextEditRequest(text, text.Value, false));
                else
                    value = await PromptValueAsync(s, aho.aqe.agT(), text.Value);
                if (value is null)
                    return false;
                // An empty or unchanged value counts as done without modifying the text.
                if (value.Length == 0 || value == text.Value)
                    return true;
                // When the lot helper handles the new value itself, the generic update below is
                // skipped.
                if (await JalteTia.Editor.Lots.LotNomenclature.TryEditNumberLabelAsync(s, transaction, text, value))
                    return true;
                transaction.Modify(text, null);
                text.Value = value;
                text.UpdateInsertPointFromAlignment(s.TextMeasurer);
                return true;
            }

            default:
                return false;
        }
    }

    /// <summary>
    /// Prompts for a value with its own current text as the default; an empty
    /// response keeps the current value, null (Esc) cancels.
    /// </summary>
    private static async Task<string?> PromptValueAsync(EditorSession s, string label, string? currentValue)
    {
        PromptResult result = await s.GetStringAsync(
            label + aho.aqe.pl() + currentValue + aho.aqe.pi(), true);
        // Cancel gives null, an empty reply keeps the current value, and other text replaces it;
        // for example, an empty reply when the current value is "A1" returns "A1".
        return result.IsCancel ? null : result.Text.Length == 0 ? currentValue : result.Text;
    }
}
