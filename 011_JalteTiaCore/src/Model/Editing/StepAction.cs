using JalteTia.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteTia.Core.Model.Editing;

/// <summary>
/// uma alteração de entidade em um <see cref="BlockDefinition"/>, capaz de
/// desfazer-se e refazer: <see cref="Undo"/> reverte e <see cref="Redo"/> reaplica,
/// cada um registrando o resultado em um <see cref="DocumentChange"/> para uma
/// única notificação ao final.
/// </summary>
interface IStepAction
{
  void Undo(DocumentChange changes);
  void Redo(DocumentChange changes);
}

/// <summary> Inserts an entity into a block's list (undo removes it, redo re-inserts). </summary>
sealed class AddEntityStep : IStepAction
{
  private BlockDefinition _block;
  private Entity _entity;

  /// <summary> Index the entity was inserted at, used to find it again on undo.</summary> 
  private int _index;
  public AddEntityStep(BlockDefinition block, Entity entity, int index) { _block = block; _entity = entity; _index = index; }
  public Entity Entity => _entity;
  public void Undo(DocumentChange changes)
  {
    // prefer the recorded index, fall back to a scan.
    int at = _index < _block.Entities.Count && ReferenceEquals(_block.Entities[_index], _entity) ? _index : _block.Entities.IndexOf(_entity);
    if (at >= 0) _block.Entities.RemoveAt(at);
    changes.Add(_entity, _block, erase: true);
  }
  public void Redo(DocumentChange changes)
  {
    // Clamped so a shorter list does not throw; the entity then goes at the end.
    _block.Entities.Insert(Math.Min(_index, _block.Entities.Count), _entity);
    changes.Add(_entity, _block, erase: false);
  }
}

/// <summary>
/// Removes a batch of entities from a block (erase: undo re-inserts them at their
/// original indices, redo removes them again).
/// </summary>
sealed class RemoveEntitiesStep : IStepAction
{
  private BlockDefinition _block;

  /// <summary>Entities and their original indices, ascending.</summary> 
  private List<(int Index, Entity Entity)> _removed;

  public RemoveEntitiesStep(BlockDefinition block, List<(int Index, Entity Entity)> removed) { _block = block; _removed = removed; }
  public void Undo(DocumentChange changes)
  {
    // re-insert ascending so each index lands back in place of the gap left by removal
    var live = _block.Entities;
    var combined = new List<Entity>(live.Count + _removed.Count);
    int liveIdx = 0;
    foreach (var e in _removed)
    {
      int target = e.Index;
      while (combined.Count < target && liveIdx < live.Count) combined.Add(live[liveIdx++]);
      combined.Add(e.Entity);
      changes.Add(e.Entity, _block, erase: false);
    }
    while (liveIdx < live.Count) combined.Add(live[liveIdx++]);
    live.Clear();
    live.AddRange(combined);
  }
  public void Redo(DocumentChange changes)
  {
    // Reference equality removes these exact instances even when entities compare equal by value.
    var removedSet = new HashSet<Entity>(_removed.Select(r => r.Entity), ReferenceEqualityComparer.Instance);
    _block.Entities.RemoveAll(removedSet.Contains);
    foreach (var e in _removed)
      changes.Add(e.Entity, _block, erase: true);
  }
}

/// <summary>
/// Replaces one entity with another in a block, keeping its position (the change
/// is reported as a remove and an add).
/// </summary>
sealed class ReplaceEntityStep : IStepAction
{
  private BlockDefinition _block;
  private Entity _original;
  private Entity _replacement;
  public ReplaceEntityStep(BlockDefinition block, Entity original, Entity replacement) { _block = block; _original = original; _replacement = replacement; }
  public void Undo(DocumentChange changes) => Swap(_replacement, _original, changes);
  public void Redo(DocumentChange changes) => Swap(_original, _replacement, changes);

  private void Swap(Entity remove, Entity add, DocumentChange changes)
  {
    // Replace in place when the original is still present.
    int at = _block.Entities.IndexOf(remove);
    // If the entity to replace is missing, the new one is appended instead of being dropped.
    if (at >= 0) _block.Entities[at] = add;
    else _block.Entities.Add(add);
    MoveSortKey(_block, remove, add);
    changes.Add(remove, _block, erase: true);
    changes.Add(add, _block, erase: false);
  }

  /// <summary>
  /// Move the display-order key pinned to <paramref name="from"/> onto
  /// <paramref name="to"/>, so a replace keeps the block's sorted order.
  /// Delegates to <see cref="BlockDefinition.SortKeys"/>.
  /// </summary>
  internal static void MoveSortKey(BlockDefinition block, Entity from, Entity to)
  {
    // The key moves only when the removed entity had one, so unkeyed entities stay unkeyed.
    if (block.SortKeys.Remove(from, out var key))
      block.SortKeys[to] = key;
  }
}

/// <summary>
/// Modifies an entity in place via <see cref="Entity.Clone"/> snapshot. 
/// Undo/redo restore through <see cref="Entity.RestoreFrom"/>.
/// </summary>
sealed class ModifyEntityStep : IStepAction
{
  private BlockDefinition _block;
  private Entity _entity;
  private Entity _before;
  private Entity _after;
  private bool   _addedHere;

  public ModifyEntityStep(BlockDefinition block, Entity entity, Entity before)
  {
    _block = block;
    _entity = entity;
    _before = before;
  }
  public Entity Entity => _entity;
  public Entity Before => _before;
  public bool AddedHere { get => _addedHere; set => _addedHere = value; }

  /// <summary>Capture the post-modification snapshot. Idempotent.</summary>
  public void CaptureAfter()
  {
    // Steps for entities added in the same edit do nothing; adding and removing them is left to
    // the add step.
    if (_addedHere || _after is not null) return;
    _after = _entity.Clone();
  }
  public void Undo(DocumentChange changes)
  {
    if (_addedHere) return;
    // The after state is captured lazily on first undo, before restoring, so redo has a snapshot
    // even if CaptureAfter was never called.
    CaptureAfter();
    _entity.RestoreFrom(_before);
    changes.Add(_entity, _block);
  }
  public void Redo(DocumentChange changes)
  {
    if (_addedHere) return;
    _entity.RestoreFrom(_after);
    changes.Add(_entity, _block);
  }
}

/// <summary>
/// An opaque undo/redo pair of delegates, for edits that are not
/// entity modifications.
/// </summary>
sealed class ActionStep : IStepAction
{
  private Action _undo;
  private Action _do;
  // Forwarded to DocumentChange.RequiresFullRegen.
  private bool _forceFullRegen;
  public ActionStep(Action undoAction, Action doAction, bool forceFullRegen)
  {
    _undo = undoAction;
    _do = doAction;
    _forceFullRegen = forceFullRegen;
  }
  /// <summary>
  /// Uses |= so one step asking for a full regen is not overridden by later steps in the same
  /// change.
  /// </summary>
  public void Undo(DocumentChange changes) { _undo(); changes.RequiresFullRegen |= _forceFullRegen; }
  public void Redo(DocumentChange changes) { _do(); changes.RequiresFullRegen |= _forceFullRegen; }
}

/// <summary>
/// A named edit made of step actions: undo reverts them in reverse order,
/// redo reapplies them in order.
/// </summary>
sealed class EditStep
{
  private string _name;

  private IStepAction[] _actions;

  /// <summary>
  /// Whether the undo echo marks the edit as external.
  /// </summary>
  private bool _external;

  public EditStep(string name, IStepAction[] actions, bool external = false) { _name = name; _actions = actions; _external = external; }

  /// <summary>Gets the name of this edit action.</summary>
  public string Name => _name;
  public string UndoEcho => _external ? _name + " (external)" : _name;

  public void Undo(DocumentChange changes)
  {
    // Actions are undone in reverse so each one sees the state the later actions depended on.
    for (int i = _actions.Length - 1; i >= 0; i--) _actions[i].Undo(changes);
  }
  public void Redo(DocumentChange changes)
  {
    foreach (var a in _actions) a.Redo(changes);
  }
}
