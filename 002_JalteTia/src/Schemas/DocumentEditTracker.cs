using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace Schemas;

/// <summary>
/// Records changes made during one assistant tool call.
/// </summary>
internal sealed class DocumentEditTracker : IDisposable
{
    private readonly Document _document;
    private readonly AssistantSession _session;
    // Entities created during a document's lifetime receive handles at or above this mark.
    private readonly ulong _seed;
    /// <summary>
    /// Reference equality keeps two distinct entities apart even if Entity overrides Equals.
    /// </summary>
    private readonly HashSet<Entity> _preexisting = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Entity> _erased = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Entity> _created = new(ReferenceEqualityComparer.Instance);

    public DocumentEditTracker(Document document, AssistantSession session)
    {
        _document = document;
        _session = session;
        // The seed is read before subscribing, so anything created from now on gets a handle at or
        // above it and is treated as new, not preexisting.
        _seed = document.HandleSeed;
        document.Changed += OnChanged;
    }

    private void OnChanged(object? sender, DocumentChange change)
    {
        Record(change.ModelSpaceEntities, change);
        // Entities inside changed layout blocks are recorded too, so edits outside model space
        // count toward the mass-edit check.
        foreach (BlockDefinition layout in change.ChangedLayouts) Record(change.EntitiesIn(layout), change);
    }

    private void Record(IEnumerable<Entity> entities, DocumentChange change)
    {
        foreach (Entity entity in entities)
        {
            if (entity.Handle >= _seed)
            {
                // Something both created and removed within the call leaves no trace, so it never
                // counts as a change.
                if (change.IsRemoved(entity)) _created.Remove(entity); else _created.Add(entity);
            }
            else
            {
                // A preexisting entity stays counted as touched even if a later change restores
                // it; only its erased state is toggled.
                _preexisting.Add(entity);
                // A removal followed by a re-add of the same object clears its erased mark, so
                // only objects still gone at the end count as removed.
                if (change.IsRemoved(entity)) _erased.Add(entity); else _erased.Remove(entity);
            }
        }
    }

    /// <summary>
    /// Changed from objects that existed before the call.
    /// </summary>
    public int PreexistingTouched => _preexisting.Count(entity => !_session.IsCreated(_document, entity.Handle));

    /// <summary>
    /// Removed from objects that existed before the call.
    /// </summary>
    public int PreexistingErased => _erased.Count(entity => !_session.IsCreated(_document, entity.Handle));

    /// <summary>
    /// Whether the request changes more existing objects than one confirmation may cover.
    /// </summary>
    public bool IsMassEdit => PreexistingTouched > AssistantSession.MassEditThreshold;

    /// <summary>
    /// Handles of entities created during the call.
    /// </summary>
    public IEnumerable<ulong> Created => _created.Select(entity => entity.Handle);

    /// <summary>
    /// Created entities still present.
    /// </summary>
    public IReadOnlyList<Entity> CreatedEntities => new ReadOnlyArray<Entity>(_created.ToArray());

    /// <summary>
    /// Entities that existed before the call and were changed in place.
    /// </summary>
    public IReadOnlyList<Entity> EditedEntities
    {
        get
        {
            var edited = new List<Entity>();
            edited.AddRange(_preexisting.Where(entity => !_erased.Contains(entity)));
            return new ReadOnlyListView<Entity>(edited);
        }
    }

    /// <summary>
    /// Human readable summary of the changes.
    /// </summary>
    public string Summarize(bool includeCreated = true)
    {
        int erased = PreexistingErased;
        // Erased entities are also in _preexisting, so subtracting them leaves those changed in
        // place; e.g. 7 touched with 2 erased gives "2 removed, 5 changed".
        int changed = PreexistingTouched - erased;
        var parts = new List<string>();
        if (erased > 0) parts.Add($"{erased} removed");
        if (changed > 0) parts.Add($"{changed} changed");
        string text = $"This change would be applied at once and could be undone with Undo ({string.Join(", ", parts)}.";
        if (!includeCreated) return text;
        return text + " Objects that were merely added stay until changed or removed.";
    }

    /// <inheritdoc />
    public void Dispose() => _document.Changed -= OnChanged;
}
