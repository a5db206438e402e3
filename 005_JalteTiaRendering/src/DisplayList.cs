/*
 * Holds the built render output for one block definition of a document: render batches, point
 * batches, images, per-entity geometry and an entity-to-geometry lookup, plus helpers that map
 * coordinates to tiles and entity bounds to world space. The document revision is captured at
 * construction, and IsStale checks it together with the document instance and line type scale to
 * decide whether the list must be rebuilt. Dispose releases everything the list holds.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Rendering;

/// <summary>A cell of the indexing space.</summary>
public readonly record struct TileCoord(int X, int Y);

public sealed class DisplayList : IDisposable
{
    /// <summary>
    /// DocumentRevision is fixed here from the document's current revision, so any later change to
    /// that revision makes IsStale report true.
    /// </summary>
    internal DisplayList(Document document, BlockDefinition space, Vector3d origin, BoundingBox3d extents, double tileSize)
    {
        Document = document;
        Space = space;
        Origin = origin;
        Extents = extents;
        TileSize = tileSize;
        DocumentRevision = document.Revision;
    }

    public Document Document { get; }
    public BlockDefinition Space { get; }
    public Vector3d Origin { get; internal set; }
    public double TileSize { get; }
        public BoundingBox3d Extents { get; internal set; }
        public SpatialGrid<EntityGeometry> Index { get; internal set; } = new(1);
        internal DisplayListBuilder.BuilderState? BuilderState { get; set; }
        public int Version { get; internal set; }
    public TimeSpan LastUpdateTime { get; internal set; }
    /// <summary>
    /// Floor rather than truncation keeps negative coordinates in their own tiles: with TileSize
    /// 10, x = 25 gives tile 2 and x = -0.5 gives tile -1, not 0.
    /// </summary>
    public TileCoord TileOf(double x, double y) =>
        new((int)Math.Floor(x / TileSize), (int)Math.Floor(y / TileSize));
    /// <summary>
    /// Tile (2, -1) with TileSize 10 is centred at (25, -5, 0); Z is always zero.
    /// </summary>
    public Vector3d TileCenter(TileCoord t) => new((t.X + 0.5) * TileSize, (t.Y + 0.5) * TileSize, 0);
    /// <summary>
    /// Shifts the entity-local Bounds by the geometry's Origin; the origin's Z is ignored.
    /// </summary>
    public Rect2d WorldBounds(EntityGeometry g) =>
        new(g.Bounds.Left + g.Origin.X, g.Bounds.Top + g.Origin.Y,
            g.Bounds.Right + g.Origin.X, g.Bounds.Bottom + g.Origin.Y);
    /// <summary>Path bounds in world coordinates — the viewport-cull key for a batch.</summary>
    public static Rect2d WorldBounds(RenderBatch b)
    {
        var r = b.Path.Bounds;
        return new Rect2d(r.Left + b.Origin.X, r.Top + b.Origin.Y,
                           r.Right + b.Origin.X, r.Bottom + b.Origin.Y);
    }
    public int DocumentRevision { get; }
    public double LineTypeScaleUsed { get; internal set; }

    /// <summary>The render batches, for pixel-hit fallback and batch-level checks.</summary>
    public List<RenderBatch> Batches { get; } = new();
    public List<PointBatch> PointBatches { get; } = new();
    public List<ImageItem> Images { get; } = new();
    public List<EntityGeometry> Entities { get; } = new();
    public Dictionary<Entity, EntityGeometry> ByEntity { get; } = new();

    public int LeafCount { get; internal set; }

    public TimeSpan BuildTime { get; internal set; }

    public bool EmbedLimitReached { get; internal set; }

    /// <summary>
    /// Stale when the document is a different instance, its revision has moved on, or the line type
    /// scale differs from LineTypeScaleUsed by more than 1e-12.
    /// </summary>
    public bool IsStale(Document document, double lineTypeScale) =>
        !ReferenceEquals(document, Document)
        || document.Revision != DocumentRevision
        || Math.Abs(lineTypeScale - LineTypeScaleUsed) > 1e-12;

        public bool IsDisposed { get; private set; }
        /// <summary>
        /// IsDisposed is set before anything is released; because every collection is cleared
        /// afterwards, a second call finds nothing left to dispose.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
            foreach (var b in Batches) b.Dispose();
            foreach (var g in Entities) g.Dispose();
            // Pixel-image placements own their clip paths; release them with the list.
            foreach (var image in Images) image.Dispose();
            Images.Clear();
            Batches.Clear();
            Entities.Clear();
            ByEntity.Clear();
        }

    /// <summary>The drawing settings the list was built under (its document's).</summary>
    public DrawingSettings Settings => Document.Settings;
}
