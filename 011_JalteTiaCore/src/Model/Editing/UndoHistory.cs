using JalteTia.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteTia.Core.Model.Editing;

/// <summary>
/// Undo/redo stack.
/// 
/// Records an edit step for each entity modification.
/// Undo goes back step by step.
/// </summary>
public sealed class UndoHistory
{
  private readonly Document _doc;
  private GroupEntry _pushContainer;

  public const string GroupName = "GRUPO";

  private readonly List<IEntry> _done = new();
  private List<IEntry> _undone = new();

  /// <summary>
  /// Gets or sets the number of steps that are maintained. 0 for unlimited.
  /// </summary>
  public int Levels { get; set; }

  /// <summary>
  /// The number of entries which can be undone, marks excluded.
  /// </summary>
  public int Count { get => _done.Count(e => e is not MarkEntry); }
  /// <summary>
  /// Whether anything can be redone.
  /// </summary>
  public bool CanRedo { get => _undone.Count > 0; }
  /// <summary> Whether an undo has been performed. </summary>
  public bool HasUndone { get; private set; }
  public bool IsGroupOpen { get => _pushContainer != null; }
  public bool HasMark { get => _done.Exists(e => e is MarkEntry); }

  /// <summary>
  /// A data structure for storing undo/redo logs.
  /// </summary>
  internal UndoHistory(Document doc)
  {
    this._doc = doc;
  }

  /// <summary>
  /// Records an edit step that hasn't changed the document.
  /// 
  /// Like any pushed step, this clears the redo stack.
  /// </summary>
  /// <param name="name">
  /// The name of the edit.
  /// </param>
  public void PushEmpty(string name)
  {
    Push(new EditStep(name, Array.Empty<IStepAction>(), false));
  }

  /// <summary>
  /// Opens a group: every step pushed until the group ends
  /// is added to it as one undo entry.
  /// </summary>
  /// <param name="name">The group name.</param>
  public void BeginGroup(string name = null)
  {
    EndGroup();
    _pushContainer = new GroupEntry(name);
    _done.Add(_pushContainer);
    _undone = new();
  }
  #region Token API
  public object OpenGroupToken => _pushContainer;
  public object TopToken => _done.Count > 0 ? _done[^1] : null;
  public IReadOnlyList<object> EntriesAfter(object token)
  {
    int start = 0;
    if (token is not null)
    {
      int idx = _done.FindIndex(e => ReferenceEquals(e, token));
      // A token no longer on the done stack yields null rather than an empty list, so callers can
      // tell "gone" from "nothing new".
      if (idx < 0) return null;
      start = idx + 1;
    }
    var result = new List<object>();
    // The open group is left out only while it is still empty, so a freshly begun group does not
    // count as an entry after the token.
    result.AddRange(_done.Skip(start).Where(e => e is not MarkEntry && !(ReferenceEquals(e, _pushContainer) && _pushContainer is GroupEntry ge2 && ge2.Steps.Count == 0)));
    return new System.Collections.ObjectModel.ReadOnlyCollection<object>(result);
  }
  public bool ReopenGroup(object token)
  {
    // Only the top entry can be reopened; reopening a deeper group would let later steps land
    // below newer entries.
    if (token is not GroupEntry ge || _done.Count == 0 || !ReferenceEquals(_done[^1], ge)) return false;
    _pushContainer = ge;
    _undone = new();
    return true;
  }
  public bool ContinueTop(object token)
  {
    // Refused while a group is open or a preview runs, since either would change where pushed
    // steps go.
    if (_pushContainer != null || _preview != null || _done.Count == 0 || !ReferenceEquals(_done[^1], token)) return false;
    if (token is StepEntry se)
    {
      // A single step on top is wrapped in a group of the same name and swapped in place, so
      // further steps join it as one undo entry.
      var g = new GroupEntry(se.Step.Name);
      g.Steps.Add(se.Step);
      _done[^1] = g;
      _pushContainer = g;
      return true;
    }
    if (token is GroupEntry g2)
    {
      _pushContainer = g2;
      return true;
    }
    return false;
  }
  #endregion

  #region Preview / cancel
  private PreviewSession _preview;

  /// <summary>
  /// Snapshot the history state before a command's operations start and open
  /// a group for them.
  /// On cancel, every entry appended after the snapshot is undone via the normal
  /// Undo machinery, then the saved history pointers (open group, redo stack,
  /// "last undone" flag) are restored verbatim — making the cancel invisible to undo and redo.
  /// </summary>
  internal void BeginPreview(string label)
  {
    // The redo list is saved by reference; later pushes replace _undone with a new list rather
    // than clearing it, so the saved list stays intact for restore.
    _preview = new PreviewSession(_done.Count, _pushContainer, _undone, HasUndone);
    _pushContainer = new GroupEntry(label);
    _done.Add(_pushContainer);
  }

  /// <summary>
  /// Cancel the preview: undo every entry added since <see cref="BeginPreview"/>,
  /// then restore the saved history pointers. The changes are recorded in
  /// <paramref name="undoFrame"/>, which is not dispatched here.
  /// </summary>
  internal void CancelPreview(DocumentChange undoFrame)
  {
    var p = _preview;
    if (p is null) return;
    // Cleared first so that nothing pushed while undoing can land in the preview group.
    _pushContainer = null;
    // Pop entries back to the snapshot and undo each one inside the trial frame.
    for (int i = _done.Count - 1; i >= p.Start; i--)
    {
      UndoEntry(_done[i], undoFrame);
      _done.RemoveAt(i);
    }
    // Restoring the saved pointers makes the cancelled preview leave no trace in undo or redo.
    _pushContainer = p.OpenGroup;
    _undone = p.LastUndone;
    HasUndone = p.HasUndone;
    _preview = null;
  }

  private void ThrowIfPreviewing()
  {
    if (_preview is not null)
    {
      // The document trial is aborted before throwing so the document is not left mid-edit.
      _doc.Trial?.Finish();
      throw new InvalidOperationException("Cannot modify document while a preview session is active. " +
                                          "End the command's inner try-block (via OnCommit / OnCancel) first.");
    }
  }
  #endregion

  /// <summary>
  /// The number of entries in the currently open group.
  /// </summary>
  public int OpenGroupStepCount => _pushContainer?.Steps.Count ?? 0;

  /// <summary>
  /// Undo the last entry in the open group.
  /// </summary>
  public bool UndoLastInGroup()
  {
    var g = _pushContainer;
    if (g?.Steps is not { Count: > 0 } steps) return false;
    var last = steps[^1];
    // The step is removed before undoing it, and the group stays open, so later steps keep joining
    // the same group.
    g.Steps.RemoveAt(g.Steps.Count - 1);
    var dc = new DocumentChange();
    last.Undo(dc);
    _doc.Dispatch(dc, reachedSavedState: true);
    return true;
  }

  /// <summary>
  /// Undo while <paramref name="predicate"/> holds for the last undoable entry.
  /// Does not cross a Mark.
  /// </summary>
  public IReadOnlyList<string> UndoWhile(Func<object, bool> predicate)
  {
    ThrowIfPreviewing();
    EndGroup();
    var names = new List<string>();
    var processed = new List<IEntry>();
    var dc = new DocumentChange();
    // Stops at a mark, at an empty stack, or at the first entry the predicate rejects; the
    // predicate only sees non-mark entries.
    while (_done.Count > 0 && _done[^1] is not MarkEntry && predicate(_done[^1]))
    {
      var entry = _done[^1];
      _done.RemoveAt(_done.Count - 1);
      names.Add(UndoEntry(entry, dc));
      processed.Add(entry);
    }
    // Nothing is dispatched and the redo stack is kept when no entry was undone.
    if (processed.Count > 0)
      DispatchUndo(processed, dc);
    return names;
  }

  /// <summary>
  /// Closes the open group. A group that received no steps is removed.
  /// </summary>
  public void EndGroup()
  {
    // An empty group is dropped so it never shows as a nameless undo entry.
    if (_pushContainer is {} container && container.Steps?.Count == 0)
      _done.Remove(_pushContainer);
    _pushContainer = null;
  }

  public void Mark()
  {
    EndGroup();
    _done.Add(new MarkEntry());
    // A mark counts as a new edit point and discards the redo stack.
    _undone = new();
  }

  /// <summary>
  /// Undoes the last <paramref name="count"/> (<c>Undo</c>) steps.
  /// </summary>
  /// <param name="count">The number of steps to undo.</param>
  public IReadOnlyList<string> Undo(int count)
  {
    ThrowIfPreviewing();
    EndGroup();

    var steps = new List<string>();
    var entries = new List<IEntry>();
    var dc = new DocumentChange();

    // Marks are popped but not counted, so undoing 2 across a mark removes three entries. A count
    // of 0 or less still dispatches an empty change and clears the redo stack.
    while (steps.Count < count && _done.Count > 0)
    {
      var entry = _done[^1];
      _done.RemoveAt(_done.Count - 1);
      if (entry is not MarkEntry)
      {
        steps.Add(UndoEntry(entry, dc));
        entries.Add(entry);
      }
    }

    DispatchUndo(entries, dc);

    return steps;
  }

  public IReadOnlyList<string> UndoBack()
  {
    ThrowIfPreviewing();
    EndGroup();

    var steps = new List<string>();
    var entries = new List<IEntry>();
    var dc = new DocumentChange();

    while (_done.Count > 0)
    {
      var entry = _done[^1];
      _done.RemoveAt(_done.Count - 1);
      // The mark is popped along with the entries, so a second UndoBack goes on to the previous
      // mark.
      if (entry is MarkEntry)
        break;
      steps.Add(UndoEntry(entry, dc));
      entries.Add(entry);
    }

    DispatchUndo(entries, dc);

    return steps;
  }

  /// <summary>
  /// Gets the names of the steps that would be undone from the most recently added commands to the oldest added.
  /// </summary>
  /// <returns>A list of string step names.</returns>
  public IReadOnlyList<string> UndoNames
  {
    get
    {
      var result = new List<string>();
      // Reversed so the next entry to undo comes first; marks have no name and are skipped.
      result.AddRange(_done.AsEnumerable().Reverse().Where(e => e is not MarkEntry).Select(Name));
      return new System.Collections.ObjectModel.ReadOnlyCollection<string>(result);
    }
  }

  /// <summary>
  /// Gets the names of the steps that would be redone, in the order they would be redone.
  /// </summary>
  /// <returns>A list of string step names.</returns>
  public IReadOnlyList<string> RedoNames
  {
    get
    {
      var result = new List<string>();
      // _undone holds the most recently undone entry first, so reversing puts the next entry to
      // redo first.
      result.AddRange(_undone.AsEnumerable().Reverse().Select(Name));
      return new System.Collections.ObjectModel.ReadOnlyCollection<string>(result);
    }
  }

  /// <summary>
  /// The user-facing name for an undo-stack entry, used by the Undo / Redo preview lists.
  /// </summary>
  private static string Name(IEntry entry) => entry switch
  {
    StepEntry s => s.Step.Name,
    GroupEntry g => g.Name ?? "Edited",
    _ => string.Empty
  };

  /// <summary>
  /// Redoes all undone steps.
  /// </summary>
  public IReadOnlyList<string> Redo()
  {
    return Redo(int.MaxValue);
  }

  /// <summary>
  /// Redoes the next <paramref name="count"/> (<c>Redo</c>) steps.
  /// </summary>
  /// <param name="count">The number of steps to redo.</param>
  public IReadOnlyList<string> Redo(int count)
  {
    ThrowIfPreviewing();
    var steps = new List<string>();
    var dc = new DocumentChange();
    // Redo takes entries from the end of _undone; with 5 undone and count 2, from is 3 and entries
    // 4 and 3 are redone. Negative counts redo nothing.
    int from = Math.Max(_undone.Count - Math.Max(count, 0), 0);
    for (int i = _undone.Count - 1; i >= from; i--)
    {
      var entry = _undone[i];
      switch (entry)
      {
        case StepEntry single:
          single.Step.Redo(dc);
          steps.Add(single.Step.Name);
          break;
        case GroupEntry group:
          foreach (var s in group.Steps) s.Redo(dc);
          steps.Add(group.Name ?? "Edited");
          break;
      }
      _done.Add(entry);
    }
    // Keeps the entries not yet redone.
    _undone = _undone.Slice(0, from);
    _doc.Dispatch(dc, reachedSavedState: true);
    return steps;
  }

  public void Clear()
  {
    _done.Clear();
    _undone = new();
    _pushContainer = null;
  }

  #region implementation

  /// <summary>
  /// Undo a stack entry. For a single entry the step is applied directly; for a group
  /// the steps are undone in reverse order, all notifying the same frame.
  /// Returns the entry's name for the user-facing Undo history.
  /// </summary>
  private static string UndoEntry(IEntry entry, DocumentChange dc)
  {
    switch (entry)
    {
      case StepEntry single:
        single.Step.Undo(dc);
        return single.Step.UndoEcho;
      case GroupEntry group:
        return UndoGroup(group, dc);
      default:
        return string.Empty;
    }
  }

  private static string UndoGroup(GroupEntry group, DocumentChange dc)
  {
    // Group steps are undone last to first, reversing the order they were applied.
    for (int i = group.Steps.Count - 1; i >= 0; i--)
      group.Steps[i].Undo(dc);
    return group.Name ?? "Edited";
  }

  private void DispatchUndo(List<IEntry> disposed, DocumentChange dc)
  {
    HasUndone = true;
    // The popped list, newest first, goes after the entries undone before it, so Redo (which takes
    // from the end) replays the oldest undone entry first and an earlier undo stays redoable.
    _undone = [.. _undone, .. disposed];
    _doc.Dispatch(dc, reachedSavedState: true);
  }

  internal void Push(EditStep item)
  {
    // Any new edit discards the redo stack.
    _undone = new();

    if (_pushContainer is {} group)
    {
      // Steps pushed into an open group skip truncation; the group already counts as one entry.
      group.Steps.Add(item);
      return;
    }
    _done.Add(new StepEntry(item));
    TruncateHistory();
  }

  private void TruncateHistory()
  {
    // No truncation during a preview, since removing from the front would shift the saved start
    // index.
    if (Levels <= 0 || _preview is not null)
      return;
    // Oldest entries go first; a mark at the front is also removed, since marks are not counted.
    while (Count > Levels)
      _done.RemoveAt(0);
  }
  #endregion

  #region private members
  // UndoHistory's stack entries.
  private abstract class IEntry { }
  private sealed class StepEntry : IEntry
  {
    private EditStep _step;
    public StepEntry(EditStep step) { _step = step; }
    public EditStep Step => _step;
  }

  private sealed class MarkEntry : IEntry { }

  private sealed class GroupEntry : IEntry
  {
    private string _name;
    private readonly List<EditStep> _steps;
    public GroupEntry(string name) { _name = name; _steps = new(); }
    public string Name => _name;
    public List<EditStep> Steps => _steps;
  }

  /// <summary>
  /// Snapshot of the undo-stack pointers at <see cref="BeginPreview"/> time.
  /// Cancel undoes every entry past <see cref="Start"/>, then restores the saved pointers
  /// (open group / redo stack / "last undone" flag) so the cancel is invisible to the
  /// user's undo and redo history.
  /// </summary>
  /// <param name="Start">Index in <c>_done</c> where preview-time entries begin.</param>
  private sealed record PreviewSession(
    int Start,
    GroupEntry OpenGroup,
    List<IEntry> LastUndone,
    bool HasUndone);
  #endregion
}
