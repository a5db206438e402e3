/*
 * Gathers the entities touched by edits, compared by reference, and sorts each by its space. A
 * space whose name matches wa.aab.HE() ignoring case goes to the model-space set, a layout goes to
 * its own set, and any other block only sets RequiresFullRegen. The erase overload also updates
 * the removed set, so the last call for an entity decides whether it counts as removed.
 */
using JalteTia.Core.Entities;

namespace JalteTia.Core.Model.Editing;

/// <summary>
/// Entities touched by a change, grouped into model space and layouts,
/// together with the entities it removed.
/// </summary>
public sealed class DocumentChange
{
    private readonly HashSet<Entity> _modelSpace = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Entity> _removed = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<BlockDefinition, HashSet<Entity>> _layouts = new(ReferenceEqualityComparer.Instance);

    public IReadOnlyCollection<Entity> ModelSpaceEntities => _modelSpace;

    /// <summary>Entities this change removes.</summary>
    public IReadOnlyCollection<Entity> RemovedEntities => _removed;

    /// <summary>
    /// A layout with nothing recorded gets a fresh empty set that is not stored, so a query never
    /// adds it to ChangedLayouts.
    /// </summary>
    public IReadOnlyCollection<Entity> EntitiesIn(BlockDefinition space) =>
        space.Name.Equals(wa.aab.HE(), StringComparison.OrdinalIgnoreCase)
            ? _modelSpace
            : _layouts.TryGetValue(space, out HashSet<Entity>? entities)
                ? entities
                : new HashSet<Entity>();

    public IEnumerable<BlockDefinition> ChangedLayouts => _layouts.Keys;

    public bool IsRemoved(Entity entity) => _removed.Contains(entity);

    internal void Add(Entity entity, BlockDefinition space, bool erase)
    {
        Add(entity, space);
        if (erase)
        {
            _removed.Add(entity);
        }
        else
        {
            // A later non-erasing Add clears an earlier erase of the same entity.
            _removed.Remove(entity);
        }
    }

    /// <summary>True when an entity outside model space and the layouts
    /// changed, so everything has to be regenerated.</summary>
    public bool RequiresFullRegen { get; internal set; }

    /// <summary>
    /// Removals need no separate check, because the erase overload first routes each entity into a
    /// set or sets the flag.
    /// </summary>
    public bool IsEmpty => _modelSpace.Count == 0 && _layouts.Count == 0 && !RequiresFullRegen;

    internal void Add(Entity entity, BlockDefinition space)
    {
        if (space.Name.Equals(wa.aab.HE(), StringComparison.OrdinalIgnoreCase))
        {
            _modelSpace.Add(entity);
        }
        else if (space.IsLayout)
        {
            if (!_layouts.TryGetValue(space, out HashSet<Entity>? set))
            {
                _layouts[space] = set = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
            }
            set.Add(entity);
        }
        else
        {
            RequiresFullRegen = true;
        }
    }
}
