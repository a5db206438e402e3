using JalteTia.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteTia.Core.Model.Editing;

/// <summary>
/// A batch of edits to a <see cref="Model.Document"/>. Nothing is permanent until <see cref="Commit"/>
/// is called; calling <see cref="Abort"/> (or disposing an uncommitted transaction) rolls back every
/// change via the reversible operation log.
/// </summary>
public sealed class Transaction : IDisposable
{
    private readonly Document _doc;
    private readonly List<IStepAction> _operations = new();
    private readonly Dictionary<Entity, ModifyEntityStep> _modifications = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Entity> _touched = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Entity, ModifyEntityStep> _modLookup = new(ReferenceEqualityComparer.Instance);
    private DocumentChange _change = new();
    private bool _finalized;
    private bool _runReactors;

    internal Transaction(Document doc, string name)
    {
        _doc = doc;
        Name = name;
    }

    /// <summary>Descriptive name shown in the undo list, e.g. "Rectangle" or "Move 3 entities".</summary>
    public string Name { get; }

    /// <summary>
    /// Echo this transaction's regeneration on undo/redo like an edit rather than replaying it as
    /// structural history.
    /// </summary>
    public bool EchoRegenOnUndo { get; set; }

    public bool IsEmpty => _operations.Count == 0;

    public int OperationCount => _operations.Count;

    /// <summary>Snapshot of an entity before the first edit this transaction made to it.</summary>
    public Entity? Before(Entity entity) => _modLookup.TryGetValue(entity, out var m) ? m.Before : null;

    /// <summary>Entities this transaction has added, in operation order.</summary>
    public IEnumerable<Entity> AddedEntities => _operations.OfType<AddEntityStep>().Select(a => a.Entity);

    /// <summary>Every entity this transaction modified, erased or replaced.</summary>
    public IReadOnlyCollection<Entity> TouchedEntities => _touched;

    public Entity Add(Entity entity, BlockDefinition? owner = null)
    {
        Guard();
        owner ??= _doc.CurrentSpace;
        // A handle of zero means unassigned. A nonzero handle is kept as given.
        if (entity.Handle == 0)
            entity.Handle = _doc.AllocateHandle();
        owner.Entities.Add(entity);
        // The index is the slot the entity was just appended to, which is the last one.
        _operations.Add(new AddEntityStep(owner, entity, owner.Entities.Count - 1));
        _change.Add(entity, owner, erase: false);
        return entity;
    }

    /// <summary>Add an entity positioned directly above <paramref name="anchor"/> in draw order.</summary>
    public Entity AddAbove(Entity entity, Entity anchor, BlockDefinition? owner = null)
    {
        owner ??= _doc.CurrentSpace;
        // The anchor's key is read before Add, while the owner's sort state is unchanged.
        ulong oldKey = owner.SortKeyOf(anchor);
        Add(entity, owner);
        // An entity whose key already matches its handle needs no override. The override is
        // journaled so undo removes it again.
        if (oldKey != entity.Handle)
        {
            owner.SortKeys[entity] = oldKey;
            Record(() => owner.SortKeys.Remove(entity), () => owner.SortKeys[entity] = oldKey);
        }
        return entity;
    }

    /// <summary>
    /// Remove entities from a space. With no explicit space and a view current, the entities found in
    /// the view are removed from it and the rest from model space.
    /// </summary>
    public void Erase(IEnumerable<Entity> entities, BlockDefinition? owner = null)
    {
        Guard();
        var doomed = new HashSet<Entity>(entities, ReferenceEqualityComparer.Instance);
        if (doomed.Count == 0)
            return;
        if (owner is null)
        {
            var sheet = _doc.CurrentSpace;
            if (!ReferenceEquals(sheet, _doc.ModelSpace))
            {
                // The ones on the current sheet are erased from it first. Whatever is left is
                // erased from model space, and entities found in neither place are ignored.
                var onSheet = sheet.Entities.Where(doomed.Contains).ToList();
                ErasePartition(onSheet, sheet);
                doomed.ExceptWith(onSheet);
                if (doomed.Count == 0)
                    return;
            }
            owner = _doc.ModelSpace;
        }
        ErasePartition(doomed, owner);
    }

    // The space an entity lives in: model space when a view is current and only model space holds
    // the entity, otherwise the current space.
    private BlockDefinition space(Entity entity)
    {
        var current = _doc.CurrentSpace;
        return !ReferenceEquals(current, _doc.ModelSpace) && !current.Entities.Contains(entity)
            && _doc.ModelSpace.Entities.Contains(entity) ? _doc.ModelSpace : current;
    }

    private void ErasePartition(IEnumerable<Entity> entities, BlockDefinition owner)
    {
        var doomed = entities as HashSet<Entity> ?? new HashSet<Entity>(entities, ReferenceEqualityComparer.Instance);
        if (doomed.Count == 0)
            return;
        var removed = new List<(int Index, Entity Entity)>();
        for (int i = 0; i < owner.Entities.Count; i++)
            if (doomed.Contains(owner.Entities[i]))
                removed.Add((i, owner.Entities[i]));
        // Nothing is journaled for an owner that holds none of the entities. Undo never sees an
        // empty removal.
        if (removed.Count == 0)
            return;                              // nothing here to erase — don't journal a no-op
        // The indices were collected in ascending order before removal, so undo can put each
        // entity back at its original slot.
        owner.Entities.RemoveAll(doomed.Contains);
        _operations.Add(new RemoveEntitiesStep(owner, removed));
        foreach (var (_, e) in removed)
        {
            _change.Add(e, owner, erase: true);
            _touched.Add(e);
        }
    }

    public void Erase(Entity entity, BlockDefinition? owner = null) => Erase(new[] { entity }, owner);

    /// <summary>
    /// Replace a committed entity with another one, in place, keeping its handle and its position in
    /// the drawing order. An entity not found in the space is simply added.
    /// </summary>
    public Entity Replace(Entity old, Entity replacement, BlockDefinition? owner = null)
    {
        Guard();
        owner ??= space(old);
        int index = owner.Entities.IndexOf(old);
        if (index < 0)
            return Add(replacement, owner);
        // The replacement inherits the handle and source handle, so references and draw order
        // keyed by handle still resolve.
        replacement.Handle = old.Handle;
        replacement.SourceHandle = old.SourceHandle;
        replacement.Replaces = old;
        owner.Entities[index] = replacement;
        ReplaceEntityStep.MoveSortKey(owner, old, replacement);
        _operations.Add(new ReplaceEntityStep(owner, old, replacement));
        _touched.Add(old);
        _change.Add(old, owner, erase: true);
        _change.Add(replacement, owner, erase: false);
        return replacement;
    }

    /// <summary>Capture the pre-edit state of an entity the first time it is modified.</summary>
    public void Modify(Entity entity, BlockDefinition? owner = null)
    {
        Guard();
        owner ??= space(entity);
        if (_modifications.ContainsKey(entity))
        {
            _change.Add(entity, owner);
            return;
        }
        // The clone is taken before Invalidate, so the before-image holds the untouched state.
        var modification = new ModifyEntityStep(owner, entity, entity.Clone());
        entity.MarkEdited();
        _modifications[entity] = modification;
        // TryAdd keeps the earliest snapshot. After a savepoint this entity gets a second
        // Modification, but Before still returns the first one.
        _modLookup.TryAdd(entity, modification);
        _touched.Add(entity);
        _operations.Add(modification);
        _change.Add(entity, owner);
    }

    /// <summary>
    /// Set the draw order of the entities in a space (the current space by default).
    /// <paramref name="order"/> runs bottom-most first.
    /// </summary>
    public void SetDrawOrder(IReadOnlyList<Entity> order, BlockDefinition? owner = null)
    {
        Guard();
        owner ??= _doc.CurrentSpace;
        // The order is given the same sorted set of handles, with the lowest at the bottom. For
        // example, handles 7,3,5 in that order get keys 3,5,7, so 7 gets key 3 and 5 keeps its
        // own.
        var keys = order.Select(e => e.Handle).Order().ToList();
        // The whole previous key table is copied, so undo restores even overrides for entities
        // that are not in order.
        var oldKeys = new Dictionary<Entity, ulong>(owner.SortKeys, ReferenceEqualityComparer.Instance);
        var newKeys = new Dictionary<Entity, ulong>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < order.Count; i++)
            if (keys[i] != order[i].Handle)               // entities at their snapshot key need no override
                newKeys[order[i]] = keys[i];
        // Apply clears every existing override first, so overrides for entities left out of order
        // are dropped.
        Apply(owner, newKeys);
        Record(() => Apply(owner, oldKeys), () => Apply(owner, newKeys), regenerate: true);
    }

    internal static void Apply(BlockDefinition space, Dictionary<Entity, ulong> keys)
    {
        space.SortKeys.Clear();
        foreach (var (entity, key) in keys)
            space.SortKeys[entity] = key;
    }

    /// <summary>Record an arbitrary reversible step (e.g. a changed document setting).</summary>
    public void Record(Action undo, Action redo, bool regenerate = false)
    {
        Guard();
        _operations.Add(new ActionStep(undo, redo, regenerate));
        if (regenerate)
            _change.RequiresFullRegen = true;
    }

    /// <summary>Mark the current logical end of the edit scratchpad for a later partial rollback.</summary>
    public int Savepoint()
    {
        Guard();
        // Each savepoint opens a new logical step. Modifications that begin after it need a fresh
        // before-image.
        _modifications.Clear();
        return _operations.Count;
    }

    /// <summary>Undo and remove the operations appended after a savepoint.</summary>
    public void RollbackTo(int savepoint)
    {
        Guard();
        // Operations are undone newest first, so each one sees the document as it stood right
        // after it ran. A savepoint below zero rolls back everything.
        for (int i = _operations.Count - 1; i >= Math.Max(0, savepoint); i--)
        {
            _operations[i].Undo(_change);
            // A before-snapshot is dropped only if it belongs to the modification being undone. An
            // older snapshot from before an earlier savepoint stays in place.
            if (_operations[i] is ModifyEntityStep modification && _modLookup.TryGetValue(modification.Entity, out var current)
                && ReferenceEquals(current, modification))
                _modLookup.Remove(modification.Entity);
            _operations.RemoveAt(i);
        }
        // Clearing forces the next Modify after a rollback to take a fresh before-image of the
        // rolled-back state.
        _modifications.Clear();
    }

    /// <summary>
    /// Hand the accumulated change to the document without ending the transaction; later edits are
    /// journaled into a fresh change.
    /// </summary>
    public void Flush()
    {
        Guard();
        var change = _change;
        // A fresh change is swapped in before notifying, so edits made by handlers go into the
        // next change and not the one being sent.
        _change = new DocumentChange();
        _doc.NotifyChanges(change, raiseEvent: true);
    }

    /// <summary>
    /// Run the document's before-commit reactors on commit even when nothing was touched or added.
    /// </summary>
    public bool RunReactors
    {
        get => _runReactors;
        set => _runReactors = value;
    }

    /// <summary>Run the before-commit reactors, push the transaction onto the undo history and raise the changed event.</summary>
    public void Commit()
    {
        Guard();
        // Reactors run only when something was touched or added, or when RunReactors forces them.
        // Pure setting changes recorded through Record skip them.
        if (_runReactors || _touched.Count > 0 || _operations.Any(o => o is AddEntityStep))
            _doc.BeforeCommit?.Invoke(this);

        // The transaction is finalized before the snapshots are frozen. Reactors above can still
        // add operations, but nothing can after this point.
        _finalized = true;
        StampAddedHere();
        foreach (var m in _operations.OfType<ModifyEntityStep>())
            m.CaptureAfter();
        _doc.RecordBefores(this);
        // An empty transaction leaves no step in the undo history, but the change is still
        // announced.
        if (_operations.Count > 0)
            _doc.Undo.Push(new EditStep(Name, _operations.ToArray(), EchoRegenOnUndo));
        _doc.NotifyChanges(_change, raiseEvent: true);
    }

    // Mark each modified entity that this transaction itself added. Nothing is marked once the
    // journal holds a removal or a replacement.
    private void StampAddedHere()
    {
        if (_modifications.Count == 0)
            return;
        HashSet<Entity>? added = null;
        foreach (var op in _operations)
        {
            switch (op)
            {
                case AddEntityStep a:
                    (added ??= new HashSet<Entity>(ReferenceEqualityComparer.Instance)).Add(a.Entity);
                    break;
                case RemoveEntitiesStep:
                case ReplaceEntityStep:
                    // A removal or replacement anywhere in the journal stops the scan. No
                    // AddedHere flag is set for any entity.
                    return;
                default:
                    continue;
            }
        }
        if (added is null)
            return;
        // This uses only the modifications since the last savepoint, because Savepoint clears
        // _modifications.
        foreach (var m in _modifications.Values)
            m.AddedHere = added.Contains(m.Entity);
    }

    /// <summary>Roll back every operation. Does nothing after <see cref="Commit"/> or an earlier abort.</summary>
    public void Abort()
    {
        if (_finalized)
            return;
        _finalized = true;
        // The snapshots are finalized before the undo loop runs in reverse.
        foreach (var m in _operations.OfType<ModifyEntityStep>())
            m.CaptureAfter();
        for (int i = _operations.Count - 1; i >= 0; i--)
            _operations[i].Undo(_change);
        _doc.RecordBefores(this);
        // The rolled-back change is sent without raising the changed event.
        _doc.NotifyChanges(_change, raiseEvent: false);
    }

    /// <summary>Dispose rolls back an uncommitted transaction.</summary>
    public void Dispose() => Abort();

    private void Guard()
    {
        if (_finalized)
            throw new InvalidOperationException($"Transaction '{Name}' is already committed.");
    }
}
