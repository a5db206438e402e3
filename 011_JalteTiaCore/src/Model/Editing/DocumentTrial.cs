using JalteTia.Core.Entities;

namespace JalteTia.Core.Model.Editing;

/// <summary>
/// Remembers the current space's entities when started and, when finished,
/// reports what was added, removed and updated in between as one undo step.
/// </summary>
public sealed class DocumentTrial
{
    /// <summary>
    /// Holds a snapshot of the space's entities, taken at start, and the entities changed during
    /// the trial.
    /// </summary>
    private readonly Document _document;
    private readonly BlockDefinition _space;
    private readonly HashSet<Entity> _reference;
    private readonly ulong _handleSeed;
    private readonly bool _documentModified;
    /// <summary>
    /// Reference equality keeps entities distinct by identity, so overridden equality cannot merge
    /// them.
    /// </summary>
    private readonly HashSet<Entity> _trialModified = new(ReferenceEqualityComparer.Instance);
    private bool _finished;

    internal DocumentTrial(Document document, string name)
    {
        _document = document;
        _space = document.CurrentSpace;
        _reference = new HashSet<Entity>(_space.Entities, ReferenceEqualityComparer.Instance);
        _handleSeed = document.HandleSeed;
        _documentModified = document.IsModified;
        document.Undo.BeginGroup(name);
    }

    public bool Unsupported { get; private set; }

    internal void MarkUnsupported() => Unsupported = true;

    /// <summary>Records the entities a change touched in the trial's space.</summary>
    internal void Absorb(DocumentChange change)
    {
        foreach (Entity entity in change.EntitiesIn(_space))
        {
            _trialModified.Add(entity);
        }
    }

    /// <summary>Ends the trial: aborts the active transaction, restores the
    /// handle seed and modified flag, and returns the added, removed and
    /// updated entities.</summary>
    public TrialChanges Finish()
    {
        if (_finished)
        {
            throw new InvalidOperationException(wa.aab.mc());
        }
        _finished = true;
        // The trial's transaction is aborted before the entity lists are compared.
        _document.ActiveTransaction?.Abort();

        var current = new HashSet<Entity>(_space.Entities, ReferenceEqualityComparer.Instance);
        // Added entities are cloned so the returned list does not share objects with the space.
        List<Entity> added = _space.Entities.Where(e => !_reference.Contains(e)).Select(e => e.Clone()).ToList();
        // If the counts still match and nothing was added, nothing can have been removed, so the
        // set scan is skipped.
        List<Entity> removed = _space.Entities.Count == _reference.Count && added.Count == 0
            ? new List<Entity>()
            : _reference.Where(e => !current.Contains(e)).ToList();
        // Only entities that were present both before and after count as updated, each paired with
        // a clone of its state.
        List<(Entity After, Entity Before)> updated = _trialModified
            .Where(e => _reference.Contains(e) && current.Contains(e))
            .Select(e => (e, e.Clone()))
            .ToList();

        // The undo step the trial opened is closed; the aborted transaction left it empty, so it
        // is dropped without recording edits.
        _document.Undo.EndGroup();
        _document.Trial = null;
        // The handle seed and modified flag are restored, so the trial leaves no lasting effect on
        // them.
        _document.HandleSeed = _handleSeed;
        _document.RestoreModified(_documentModified);
        return new TrialChanges(added, removed, updated);
    }
}
