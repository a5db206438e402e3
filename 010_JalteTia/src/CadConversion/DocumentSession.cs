/*
 * Holds the per-document state for one loaded CAD document: links from design entities to the
 * stored ACadSharp entities they map to, a transform for each stored entity, the last recorded
 * edit revision of each design entity, a handle index built on demand, and the lean spaces keyed
 * by block record. TrackEntity registers stored entities and FindByHandle resolves them. The first
 * lookup turns the pending list into the index, and later registrations go straight into it.
 * PurgeDetached adopts each lean space's pending order and discards the entries that order marks.
 */
namespace CadConversion;

internal sealed class DocumentSession
{
    /// <summary>
    /// Every entity-keyed map here compares by reference, so two distinct entity objects never
    /// share an entry, even if their types define value equality.
    /// </summary>
    private readonly Dictionary<JalteTia.Core.Entities.Entity, ACadSharp.Entities.Entity> links = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<ACadSharp.Entities.Entity, JalteTia.Core.Geometry.Matrix3d> transforms = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<JalteTia.Core.Entities.Entity, int> editedRevision = new(ReferenceEqualityComparer.Instance);
    private readonly List<(ulong handle, ACadSharp.Entities.Entity entity)> pending = [];
    /// <summary>
    /// This is null until the first FindByHandle call; until then TrackEntity appends to pending
    /// instead.
    /// </summary>
    private Dictionary<ulong, ACadSharp.Entities.Entity>? byHandle;
    private readonly Dictionary<ACadSharp.Tables.BlockRecord, BlockRecordState> leanSpaces 
        = new(ReferenceEqualityComparer.Instance);

    public DocumentSession(ACadSharp.CadDocument cad, string path, JalteTia.IO.CadFileKind kind)
    {
        Cad = cad;
        Path = path;
        Kind = kind;
    }

    public ACadSharp.CadDocument Cad { get; }
    public string Path { get; set; }
    public JalteTia.IO.CadFileKind Kind { get; set; }
    public JalteTia.IO.NotPreservedObjects NotPreserved { get; set; } = JalteTia.IO.NotPreservedObjects.Empty;
    public IReadOnlyDictionary<JalteTia.Core.Entities.Entity, ACadSharp.Entities.Entity> Links => links;

    public void TrackEntity(ACadSharp.Entities.Entity entity)
    {
        // Handle 0 is never indexed, which matches FindByHandle answering null for 0.
        if (entity.Handle is 0) return;

        // Once the index exists, new entities go straight into it, and a repeated handle
        // overwrites the earlier entity.
        if (byHandle is { } index)
            index[entity.Handle] = entity;
        else
            pending.Add((entity.Handle, entity));
    }

    /// <summary>Tracks the stored entity a design entity is linked to, if it has one.</summary>
    public void TrackEntity(JalteTia.Core.Entities.Entity design)
    {
        if (links.TryGetValue(design, out var stored)) TrackEntity(stored);
    }

    /// <summary>
    /// Grows the handle and link tables ahead of <paramref name="estimated"/> bulk
    /// registrations.
    /// </summary>
    public void Reserve(int estimated, bool tracksEditing)
    {
        // Reserving pending only helps before the index is built, because pending is never filled
        // afterwards; links grow only when tracksEditing is set.
        if (byHandle is null) pending.EnsureCapacity(pending.Count + estimated);
        if (tracksEditing) links.EnsureCapacity(links.Count + estimated);
    }

    public ACadSharp.Entities.Entity? FindByHandle(ulong handle)
    {
        if (handle == 0) return null;

        // The index is built once, from pending in insertion order, so for a duplicated handle the
        // last tracked entity wins. Pending is then emptied and its storage released, since
        // TrackEntity no longer uses it.
        if (byHandle is null)
        {
            var index = new Dictionary<ulong, ACadSharp.Entities.Entity>(pending.Count);
            foreach (var (pendingHandle, pendingEntity) in pending) index[pendingHandle] = pendingEntity;
            pending.Clear();
            pending.TrimExcess();
            byHandle = index;
        }

        return byHandle.TryGetValue(handle, out var entity) ? entity : null;
    }

    public void Link(JalteTia.Core.Entities.Entity design, ACadSharp.Entities.Entity stored) => links[design] = stored;
    public void Unlink(JalteTia.Core.Entities.Entity design) => links.Remove(design);

    /// <summary>
    /// True when this design entity's edit revision differs from the one last recorded.
    /// </summary>
    public bool HasBeenEdited(JalteTia.Core.Entities.Entity design) =>
        design.EditRevision != (editedRevision.TryGetValue(design, out var revision) ? revision : 0);

    /// <summary>
    /// HasBeenEdited reads a missing entry as revision 0, so revision 0 removes the entry instead
    /// of storing it. For example, after recording 3, a design entity now at 4 reports edited until
    /// it is recorded again.
    /// </summary>
    public void RecordRevision(JalteTia.Core.Entities.Entity design)
    {
        if (design.EditRevision is 0) editedRevision.Remove(design);
        else editedRevision[design] = design.EditRevision;
    }

    /// <summary>Lean spaces keyed by their block record.</summary>
    public IReadOnlyCollection<BlockRecordState> LeanSpaces => leanSpaces.Values;

    public BlockRecordState? GetLeanSpace(ACadSharp.Tables.BlockRecord record) =>
        leanSpaces.TryGetValue(record, out var space) ? space : null;

    public void AddLeanSpace(BlockRecordState space) => leanSpaces[space.Record] = space;

    /// <summary>
    /// Adopts each space's pending order; for rebuilt spaces, discards the entities the order
    /// marks as design entities and drops ownerless sort entries. Spaces without a pending
    /// order are skipped unless <paramref name="includeAll"/> is set. Returns how many
    /// entities were discarded.
    /// </summary>
    public int PurgeDetached(bool includeAll = false)
    {
        var discarded = 0;
        foreach (var space in leanSpaces.Values)
        {
            // A pending order replaces the current one and is then cleared. A second call with no
            // new pending order therefore skips the space unless includeAll is set.
            if (space.Pending is { } owner)
            {
                space.Order = owner;
                space.Pending = null;
            }
            else if (!includeAll)
            {
                continue;
            }

            // Spaces whose Rebuilt is 0 only adopt their order; nothing is discarded from them.
            if (space.Rebuilt is 0) continue;

            // The predicate ignores the entity it receives. Each call reads the Order element at a
            // counter that starts at 0 for every space and advances per call, so the nth call is
            // answered by Order[n]. Entries there that are design entities are discarded.
            var batch = space.Order;
            var index = 0;
            discarded += space.Record.Entities.UmbrellaDiscard(_ => batch[index++] is JalteTia.Core.Entities.Entity);
            // After discarding, sort table entries whose Owner is null are removed, when the
            // record has a sort table.
            space.Record.SortEntitiesTable?.UmbrellaRemoveWhere(entity =>entity.Owner is null);
        }

        return discarded;
    }

    /// <summary>
    /// A stored entity with no transform set gets the identity matrix.
    /// </summary>
    public JalteTia.Core.Geometry.Matrix3d GetTransform(ACadSharp.Entities.Entity stored)
    {
        return transforms.TryGetValue(stored, out var transform)
            ? transform
            : JalteTia.Core.Geometry.Matrix3d.Identity;
    }

    public void SetTransform(
        ACadSharp.Entities.Entity stored,
        JalteTia.Core.Geometry.Matrix3d transform)
    {
        transforms[stored] = transform;
    }
}
