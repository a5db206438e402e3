/*
 * Keeps the block-editor state of each document and provides the commands that open, save and
 * close it. BlockEditor keeps one BlockEditorState per Document in a weak table, and StateOf
 * returns it only while that state's working block is the document's editing block. BEDIT resolves
 * a block name and calls Open, which copies the target's entities into a new working block and
 * makes that block the document's editing block. BSAVE and BCLOSE look the state up again; Save
 * copies the working entities back into the target in one transaction, and Close discards the
 * state and clears the editing block, so edits are kept only if Save runs first.
 */
using JalteTia.Editor.Input;
using System.Runtime.CompilerServices;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Block-editor state of a document, stored per document.
/// </summary>
public static class BlockEditor
{
    /// <summary>
    /// The table holds each document weakly, so an entry here does not keep a document alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Document, BlockEditorState> BUS = new();

    /// <summary>Block-editor state of the document, or <c>null</c> when none is active.</summary>
    public static BlockEditorState? StateOf(Document document)
    {
        // If the document's editing block is any definition other than this state's working block,
        // the entry counts as inactive and null is returned.
        return document.EditingBlock is not null && BUS.TryGetValue(document, out var state) &&
               ReferenceEquals(state.Working, document.EditingBlock)
            ? state
            : null;
    }

    /// <summary>
    /// Opens the block editor on a copy of <paramref name="target"/> (<c>null</c> defines a new
    /// block).
    /// </summary>
    public static BlockEditorState Open(Document document, string name, BlockDefinition? target)
    {
        // The working block gets a fixed UI name instead of the block's name, which is kept in the
        // state. A new block starts at the default base point.
        var working = new BlockDefinition(UiStrings.BlockEditorWorkingName) { BasePoint = target?.BasePoint ?? default };
        if (target != null)
        {
            // The entities are cloned in draw order, so editing the working block leaves the
            // target untouched until Save.
            foreach (var e in target.DrawOrder())
                working.Entities.Add(BlockCommand.CloneForDefinition(e, document)); // independent copies
        }
        // Any active layout is cleared before the editing block is set.
        if (document.ActiveLayout != null)
            document.SetActiveLayout(null);
        var state = new BlockEditorState(document, name, target, working);
        // AddOrUpdate replaces any earlier state stored for this document.
        BUS.AddOrUpdate(document, state);
        document.SetEditingBlock(working);
        return state;
    }

    /// <summary>
    /// Writes the working block to its target in one transaction. Returns null on success, or a
    /// message when nothing was written.
    /// </summary>
    public static string? Save(EditorSession s, BlockEditorState state)
    {
        var document = state.Document;
        var target = state.Target;
        // Only an existing target is compared with the working entities, and an unchanged one
        // returns before any transaction starts. A new block is always written, even when it has
        // no entities.
        if (target != null && BlockCommand.HasSameContent(state.Working.Entities, target))
            return UiStrings.BlockEditorNoChanges; // nothing to write, so nothing to undo
        // The entities are cloned again, so the working block stays editable and separate from
        // what is stored.
        var entities = state.Working.DrawOrder().Select(e => BlockCommand.CloneForDefinition(e, document))
            .ToList();
        using var t = s.StartTransaction(UiStrings.BsaveName);
        if (state.Target is null)
        {
            var definition = new BlockDefinition(state.Name)
            {
                BasePoint = state.Working.BasePoint,
                Units = document.Settings.InsertionUnits,
            };
            definition.Entities.AddRange(entities);
            BlockSupport.AddRecorded(t, document.Blocks, definition);
            // After a new block's first save, Target is set here, so later saves take the Replace
            // branch and the no-change check.
            state.Target = definition;
        }
        else
        {
            // The target keeps its own base point on this path, so the working block's base point
            // is not written here.
            BlockSupport.Replace(t, state.Target, state.Target.BasePoint, entities);
        }
        t.Commit();
        // IsDirty is cleared only after the commit. The transaction is disposed when the method
        // ends.
        state.IsDirty = false;
        return null;
    }

    /// <summary>
    /// Leaves the block editor without saving.
    /// </summary>
    public static void Close(BlockEditorState state)
    {
        // Close never saves. It disposes the state, drops the table entry and then clears the
        // editing block.
        state.Dispose();
        BUS.Remove(state.Document);
        state.Document.SetEditingBlock(null);
    }
}

/// <summary>
/// BEDIT — opens a block (named, from the pick-first selection, picked in the drawing or chosen
/// in the block dialog) in the block editor, or starts defining a new one under the given name.
/// </summary>
public sealed class BeditCommand : EditorCommand
{
    public override string Name => UiStrings.BeditName;
    public override string LocalName => UiStrings.BeditLocalName;
    public override IReadOnlyList<string> Aliases => new[] { UiStrings.BeditAlias };
    public override string Description => UiStrings.BeditDescription;

    public override async Task RunAsync(EditorSession s)
    {
        var document = s.Document;
        var current = BlockEditor.StateOf(document);
        // A document can have only one open block editor at a time.
        if (current != null)
        {
            s.WriteLine(UiStrings.BeditAlreadyActive(current.Name));
            return;
        }

        var selectionChosen = s.Ui.TakePickFirstSelection();
        // The pick-first selection is used only when it holds exactly one insert of a non-xref
        // block; any other selection falls back to asking for a name.
        var fromSelection = selectionChosen is { Count: 1 } && selectionChosen[0] is Insert { Block.IsXref: false } i
            ? i.Block.Name
            : null;
        var name = fromSelection ?? await ChooseNameAsync(s);
        if (name == null)
            return; // Escape

        // A name taken from the selection is validated as well.
        if (!BlockSupport.Valid(name))
        {
            s.WriteLine(UiStrings.BlockName_InvalidName);
            return;
        }

        // A null result means no such block exists, so a new block is defined under this name.
        var target = document.Blocks[name];
        if (target is { IsLayout: true } || target is { IsAnonymous: true })
        {
            s.WriteLine(UiStrings.BeditCannotEdit(name));
            return;
        }
        if (target is { IsXref: true })
        {
            s.WriteLine(UiStrings.BeditUnsupportedXref);
            return;
        }

        // When the block exists, its own name is stored instead of the text the user typed.
        var state = BlockEditor.Open(document, target?.Name ?? name, target);
        s.WriteLine(target != null
            ? UiStrings.BeditOpened(state.Name, state.Working.Entities.Count)
            : UiStrings.BeditDefining(state.Name));
    }

    /// <summary>
    /// Loops until it can return a name, or null on cancel. It prompts again after a block listing,
    /// or after a pick that is not a block reference.
    /// </summary>
    private static async Task<string?> ChooseNameAsync(EditorSession s)
    {
        while (true)
        {
            // The block dialog, when enabled.
            if (s.UseDialogs && s.Ui.HasBlockEditDialog)
                return await s.Ui.ChooseBlockToEditAsync(string.Empty);

            // In this prompt, typed text, the dialog keyword or empty input each lead to a
            // different path.
            var typed = await s.GetStringAsync(UiStrings.BlockName_PromptNameOrSelect);
            if (typed.IsCancel)
                return null; // Escape
            if (typed.Text == UiStrings.BlockName_DialogKeyword)
            {
                // If the listing returns true the prompt repeats; otherwise the command ends as if
                // cancelled.
                if (await BlockSupport.ListAsync(s))
                    continue;
                return null;
            }
            // Empty input falls through to picking in the drawing. Surrounding double quotes are
            // stripped.
            if (typed.Text.Length > 0)
                return typed.Text.Trim('"');

            var picked = await ObjectSelector.PickOneAsync(s, PickFilters.Any, UiStrings.BeditSelectBlock);
            if (picked is not { } hit)
                return null;
            // Any picked insert is accepted here; xref blocks are rejected afterwards in RunAsync.
            if (hit.Item1 is Insert insert)
                return insert.Block.Name;
            s.WriteLine(UiStrings.BeditNotAStandardBlockReference);
        }
    }
}

/// <summary>BSAVE — writes the block being edited.</summary>
public sealed class BsaveCommand : EditorCommand
{
    public override string Name => UiStrings.BsaveName;
    public override string LocalName => UiStrings.BsaveLocalName;
    public override string Description => UiStrings.BsaveDescription;

    public override Task RunAsync(EditorSession s)
    {
        var state = BlockEditor.StateOf(s.Document);
        if (state == null)
        {
            s.WriteLine(UiStrings.BeditNotOpenForSave);
            return Task.CompletedTask;
        }
        var error = BlockEditor.Save(s, state);
        // A null result from Save means success, so the saved message is printed; otherwise Save's
        // own message is shown.
        s.WriteLine(error ?? UiStrings.BsaveSaved(state.Name));
        return Task.CompletedTask;
    }
}

/// <summary>BCLOSE — closes the block editor.</summary>
public sealed class BcloseCommand : EditorCommand
{
    internal const string BcloseNotOpenError = "O Editor de blocos não está aberto.";

    /// <summary>
    /// The keyword list is parsed once and shared by all runs.
    /// </summary>
    private static readonly JalteTia.Editor.Input.KeywordList SaveOptions =
        JalteTia.Editor.Input.KeywordList.Parse(UiStrings.BcloseDiscardOrSave, UiStrings.BcloseSaveKeywordsGlobal);

    public override string Name => UiStrings.BcloseName;
    public override string LocalName => UiStrings.BcloseLocalName;
    public override IReadOnlyList<string> Aliases => new[] { UiStrings.BcloseAlias };
    public override string Description => UiStrings.BcloseDescription;

    public override async Task RunAsync(EditorSession s)
    {
        var state = BlockEditor.StateOf(s.Document);
        if (state == null)
        {
            s.WriteLine(UiStrings.BeditNotOpenForSave);
            return;
        }
        // A state with no unsaved changes closes without prompting.
        if (state.IsDirty)
        {
            var answer = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = UiStrings.BlockEditorCloseSavePrompt(state.Name),
                Keywords = SaveOptions,
                Default = UiStrings.BcloseDefault,
            });
            if (answer.IsCancel)
                return; // Escape leaves the editor open
            if (answer.Keyword == UiStrings.BcloseDefault)
            {
                var saved = BlockEditor.Save(s, state);
                // Save also returns a message when the content matches the existing target, and
                // that likewise keeps the editor open.
                if (saved != null)
                {
                    // Not saved: stay open without losing the work.
                    s.WriteLine(saved);
                    return;
                }
            }
            else if (answer.Keyword == UiStrings.LispSingleQuoteDiscard)
            {
                s.WriteLine(UiStrings.BlockEditorChangesDiscarded);
            }
        }
        // Reached when the state was clean, after a successful save, or for any other keyword. The
        // editor closes without writing anything further.
        BlockEditor.Close(state);
        s.WriteLine(UiStrings.BlockEditorClosed);
    }
}
