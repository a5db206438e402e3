using B;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using SkiaSharp;

namespace JalteTia.Rendering;

/// <summary>
/// Visibility-separated output produced from one authored entity. Ordinary entities have exactly
/// one part; linetypes with hidden gaps may have several parts, but every part still belongs to
/// the same source entity for selection and text-target edits.
/// </summary>
public sealed class EntityGeometry : IDisposable
{
    /// <summary>
    /// Order and Band come from the source entity; AreaKey is null for entities not built by an
    /// area producer.
    /// </summary>
    internal EntityGeometry(Entity root, long order, long band, object? areaKey)
    {
        Root = root;
        Order = order;
        Band = band;
        AreaKey = areaKey;
    }

    public Entity Root { get; }
    /// <summary>Recording index of the source entity in its block.</summary>
    public long Order { get; internal set; }
    /// <summary>Draw-order band of the source entity.</summary>
    public long Band { get; internal set; }
    internal object? AreaKey { get; }

    // The common single-part entity needs no list allocation; extra visibility buckets remain in
    // construction order. Consumers enumerate explicitly via Parts, never Parts[0].
    private GeometryPart? _part;
    /// <summary>
    /// Parts are created only through PartFor, so the first part always sits in _part, and the
    /// overflow list is used only while _part is set.
    /// </summary>
    private List<GeometryPart>? _overflowParts;

    /// <summary>
    /// Mutable struct fields: they must be changed in place through the field, since a copy would
    /// lose the change.
    /// </summary>
    internal ReferenceSet<RenderBatch> RenderBatches;
    internal ReferenceSet<PointBatch> PointBatches;

    public PartList Parts => new(this);

    public readonly struct PartList : IReadOnlyList<GeometryPart>
    {
        private readonly EntityGeometry _owner;

        internal PartList(EntityGeometry owner) => _owner = owner;

        public int Count => _owner._part is null ? 0 : 1 + (_owner._overflowParts?.Count ?? 0);
        /// <summary>
        /// Index 0 maps to the inline part and indices 1..Count-1 map into the overflow list;
        /// anything else throws.
        /// </summary>
        public GeometryPart this[int index] =>
            index == 0
                ? _owner._part ?? throw new ArgumentOutOfRangeException(nameof(index))
                : index > 0 && _owner._overflowParts is { } overflow && index <= overflow.Count
                    ? overflow[index - 1]
                    : throw new ArgumentOutOfRangeException(nameof(index));
        public bool Exists(Predicate<GeometryPart> match)
        {
            foreach (var part in this)
                if (match(part))
                    return true;
            return false;
        }
        public bool TrueForAll(Predicate<GeometryPart> match)
        {
            foreach (var part in this)
                if (!match(part))
                    return false;
            return true;
        }
        public Enumerator GetEnumerator() => new(_owner);
        IEnumerator<GeometryPart> IEnumerable<GeometryPart>.GetEnumerator() => GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public struct Enumerator : IEnumerator<GeometryPart>
        {
            private readonly EntityGeometry _owner;
            private int _index = -1;

            internal Enumerator(EntityGeometry owner) => _owner = owner;

            /// <summary>
            /// Valid only after MoveNext returns true, as with any enumerator.
            /// </summary>
            public GeometryPart Current => _index == 0 ? _owner._part! : _owner._overflowParts![_index - 1];
            object System.Collections.IEnumerator.Current => Current;
            /// <summary>
            /// The count is read on each step, so parts appended during enumeration are visited;
            /// the trailing ++_index &gt;= 0 only advances the index.
            /// </summary>
            public bool MoveNext() => _index + 1 < (_owner._part is null ? 0 : 1 + (_owner._overflowParts?.Count ?? 0)) && ++_index >= 0;
            public void Reset() => _index = -1;
            public readonly void Dispose() { }
        }
    }
    /// <summary>World-space origin that the entity-local coordinates are relative to.</summary>
    public Vector3d Origin { get; internal set; }
    internal bool HasOrigin { get; set; }
    public SKRect Bounds { get; internal set; } = SKRect.Empty;
    internal bool HasBounds { get; set; }
    /// <summary>World → entity-local points (the inverse of applying <see cref="Origin"/>).</summary>
    public SKPoint ToLocal(double x, double y) => new((float)(x - Origin.X), (float)(y - Origin.Y));

    /// <summary>
    /// The entity is visible if any of its parts is visible; with no parts it is false.
    /// </summary>
    public bool IsVisible => Parts.Exists(static part => part.Visibility.IsVisible);

    /// <summary>
    /// Builds the boundary index of each part before the first pick.
    /// </summary>
    public void PrewarmPick()
    {
        // The tolerance 0.01 matches a typical pick; a later pick that asks for a finer tolerance
        // still rebuilds the index.
        foreach (var part in Parts)
            part.HatchIndex(0.01f);
    }

    internal void TrimToFit()
    {
        foreach (var part in Parts)
            part.TrimToFit();
    }

    /// <summary>
    /// Returns the single part per visibility key, so the parts of one entity never share a key; a
    /// linear scan is used because there are few buckets.
    /// </summary>
    internal GeometryPart PartFor(VisibilityKey visibility)
    {
        if (_part is null)
            return _part = new GeometryPart(visibility);
        if (_part.Visibility == visibility)
            return _part;
        if (_overflowParts is not null)
            foreach (var part in _overflowParts)
                if (part.Visibility == visibility)
                    return part;
        var created = new GeometryPart(visibility);
        (_overflowParts ??= new List<GeometryPart>(1)).Add(created);
        return created;
    }

    internal void IncludeBounds(SKRect bounds)
    {
        // HasBounds separates "no bounds yet" from a real rectangle, so the first rectangle is not
        // unioned with SKRect.Empty.
        if (!HasBounds) { Bounds = bounds; HasBounds = true; }
        else Bounds = SKRect.Union(Bounds, bounds);
    }

    internal void Clear()
    {
        // Native paths are released before the parts are dropped; after Clear the entity can be
        // refilled through PartFor.
        Dispose();
        _part = null;
        _overflowParts = null;
        RenderBatches.Clear();
        PointBatches.Clear();
        Bounds = SKRect.Empty;
        HasBounds = HasOrigin = false;
    }

    public void Dispose()
    {
        foreach (var part in Parts) part.Dispose();
    }
}
