/*
 * Turns document entities into the per-entity local geometry, tiled render batches, point batches
 * and image items of a DisplayList, and keeps them current after edits. Build and BuildSubset run
 * Begin, then one AddEntity per entity, then End. Each AddEntity walks the entity through
 * BlockWalker, whose leaves call back into the IGeometrySink methods; the leaf's context is held
 * in a field during those calls. The sink methods append to the current EntityGeometry and to
 * batches looked up by BatchKey in the list's BuilderState, so Update can later remove an entity,
 * refill the batches it shared and add it again. The walk fields are only valid between Begin and
 * End, so calls on one builder must not overlap.
 */
using System.Diagnostics;
using SkiaSharp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Rendering.Text;

namespace JalteTia.Rendering;

/// <summary>
/// Builds a <see cref="DisplayList"/> from a block of a document: every entity is walked through
/// the block walker, its geometry lands in entity-local packed paths (<see cref="EntityGeometry"/>)
/// relative to the centre of the tile it starts in, and uniform-state pieces are merged into
/// <see cref="RenderBatch"/>es per tile, so far-away survey coordinates never lose float precision.
/// </summary>
public sealed class DisplayListBuilder : IGeometrySink
{
    /// <summary>Edge of an indexing tile, in drawing units.</summary>
    public const double DefaultTileSize = 1000;

    /// <summary>
    /// The text engine lays out glyph outlines for AddText and tells whether a style is a stroke
    /// font, which picks the batch kind.
    /// </summary>
    public DisplayListBuilder(SkiaTextEngine textEngine) => TextEngine = textEngine;

    public SkiaTextEngine TextEngine { get; }

    /// <summary>Alternate on-screen colour of an entity (shown when view colours are on).</summary>
    public Func<Entity, CadColor?>? ViewColor { get; set; }

    /// <summary>Extra linetype scale applied on top of the document's (viewport lists).</summary>
    public double LineTypeFactor { get; set; } = 1;

    /// <summary>Upper bound of embedded linetype elements placed per build.</summary>
    public int EmbedsPerBuild { get; set; } = 200_000;

    /// <summary>Builds inside a no-GC region where the runtime allows it.</summary>
    public bool WithoutGc { get; set; }

    /// <summary>Per-list state kept for incremental updates: the batch of each style key.</summary>
    internal sealed class BuilderState
    {
        /// <summary>
        /// Kept across Update calls so rebuilt geometry joins batches with an equal key instead of
        /// opening new ones. End may drop a batch from the list while its entry stays here, which
        /// BatchFor checks.
        /// </summary>
        internal readonly Dictionary<BatchKey, RenderBatch> Batches = new();
        /// <summary>
        /// Points are grouped by visibility and colour only; the key holds no tile.
        /// </summary>
        internal readonly Dictionary<(VisibilityKey, ResolvedColor), PointBatch> Points = new();
        /// <summary>
        /// The draw order counter only grows, so an entity re-added by Update gets an order above
        /// every existing one and sorts after them.
        /// </summary>
        internal long NextOrder;
    }

    /// <summary>
    /// The dash is keyed by its string form rather than by the dash array, because an array field
    /// compares by reference and no two keys would ever match. The tile in the key keeps every
    /// batch inside one tile.
    /// </summary>
    internal readonly record struct BatchKey(TileCoord Tile, BatchKind Kind, VisibilityKey Visibility, ResolvedColor Color,
                                             string Dash, float Width, LineWeight LineWeight);

    // Walk state of the entity being built.
    private DisplayList _list = null!;
    /// <summary>
    /// Shared with the list, so incremental updates see the batches of earlier passes.
    /// </summary>
    private BuilderState _state = null!;
    /// <summary>
    /// Non-null only while AddEntity walks an entity; sink calls outside that window return without
    /// effect.
    /// </summary>
    private EntityGeometry? _geometry;
    /// <summary>
    /// Replaced for each leaf by the walk callback, and briefly overridden by AddMask and AddText.
    /// </summary>
    private EntityContext _context;
    private GeometryContext? _geometryContext;
    /// <summary>
    /// Counts the dash arrays handed out since Begin; past EmbedsPerBuild, lines are drawn solid.
    /// </summary>
    private int _embeds;

    public DisplayList Build(Document document, BlockDefinition? space = null)
    {
        // Without a space, the model space is built in that block's own draw order.
        space ??= document.ModelSpace;
        return BuildFrom(document, space, space.DrawOrder());
    }

    /// <summary>A list of only <paramref name="entities"/> (live previews, traced shapes).</summary>
    public DisplayList BuildSubset(Document document, BlockDefinition space, IReadOnlyList<Entity> entities) =>
        BuildFrom(document, space, entities);

    private DisplayList BuildFrom(Document document, BlockDefinition space, IEnumerable<Entity> entities)
    {
        var watch = Stopwatch.StartNew();
        // Origin and extents start empty; AddEntity grows the extents and the origin is set after
        // the walk.
        var list = new DisplayList(document, space, Vector3d.Zero, BoundingBox3d.Empty, DefaultTileSize)
        {
            BuilderState = new BuilderState(),
            LineTypeScaleUsed = document.Settings.LineTypeScale,
        };
        // The no-GC region is entered only when requested and granted; the finally ends it even
        // when an entity throws.
        bool noGc = WithoutGc && TryStartNoGc();
        try
        {
            Begin(list);
            foreach (var entity in entities)
                AddEntity(entity, null);
            End();
        }
        finally
        {
            if (noGc) EndNoGc();
        }
        // An empty list is centred on the world origin; otherwise the origin is the centre of
        // everything built.
        list.Origin = list.Extents.IsEmpty ? Vector3d.Zero : list.Extents.Center;
        list.BuildTime = watch.Elapsed;
        return list;
    }

    /// <summary>Applies a document change in place; false when the list must be rebuilt.</summary>
    public bool Update(DisplayList list, DocumentChange change)
    {
        // Changes flagged for full regeneration are refused, so the caller rebuilds from scratch.
        if (change.RequiresFullRegen) return false;
        var touched = change.EntitiesIn(list.Space);
        // Removed entities are taken out first; every other touched entity is then rebuilt with no
        // filter.
        foreach (var removed in change.RemovedEntities)
            Remove(list, removed);
        return Update(list, touched.Where(e => !change.IsRemoved(e)).ToList(), static _ => true);
    }

    /// <summary>
    /// Rebuilds <paramref name="entities"/> in place; those <paramref name="include"/> rejects are
    /// taken out of the list. False when the list can't be updated incrementally.
    /// </summary>
    public bool Update(DisplayList list, IEnumerable<Entity> entities, Func<Entity, bool> include)
    {
        // A disposed list, or one without BuilderState, has no batch map to extend and can only be
        // rebuilt.
        if (list.IsDisposed || list.BuilderState is null) return false;
        var watch = Stopwatch.StartNew();
        Begin(list);
        foreach (var entity in entities)
        {
            // Each entity is removed before it is re-added, so one that include rejects or that is
            // no longer in the space just drops out.
            Remove(list, entity);
            if (include(entity) && list.Space.Entities.Contains(entity))
                AddEntity(entity, null);
        }
        End();
        // The version bump lets holders of the list notice the in-place change.
        list.Version++;
        list.LastUpdateTime = watch.Elapsed;
        return true;
    }

    private static void Remove(DisplayList list, Entity entity)
    {
        // Entities the list never held are ignored.
        if (!list.ByEntity.Remove(entity, out var geometry)) return;
        list.Entities.Remove(geometry);
        list.Index.Remove(geometry);
        // Image and gradient items belong to the entity's geometry and are disposed with it.
        foreach (var image in list.Images.Where(i => ReferenceEquals(i.Root, geometry)).ToList())
        {
            list.Images.Remove(image);
            image.Dispose();
        }
        // A batch path can't drop one member's contours, so each batch it touched is refilled
        // from the parts of the members left.
        foreach (var batch in geometry.RenderBatches.ToArray())
        {
            batch.Members.Remove(geometry);
            batch.EntityCount = batch.Members.Count;
            // For example, with members A and B in one stroke batch, removing A resets the path
            // and appends B's parts of the batch's visibility again. Stroke kinds take StrokePath
            // and every other kind takes FillPath.
            batch.Path.Reset();
            foreach (var member in batch.Members)
                foreach (var part in member.Parts)
                    if (part.Visibility == batch.Visibility)
                        batch.Path.AddPath(batch.Kind is BatchKind.Stroke or BatchKind.WideStroke ? part.StrokePath : part.FillPath);
            // The version bump marks the batch path as changed for anything cached from it.
            batch.Version++;
        }
        // Point batches hold world coordinates, so each local point is shifted back by the
        // geometry origin before it is removed.
        foreach (var points in geometry.PointBatches.ToArray())
        {
            points.Members.Remove(geometry);
            foreach (var p in geometry.Parts.SelectMany(part => part.Points.ToArray()))
                points.Points.Remove(new Vector3d(p.X + geometry.Origin.X, p.Y + geometry.Origin.Y, 0));
        }
        // The geometry is disposed only after every batch has let go of it.
        geometry.Dispose();
    }

    private void Begin(DisplayList list)
    {
        // BuilderState must be present here; Build creates it and Update checks for it.
        _list = list;
        _state = list.BuilderState!;
        // The embed cap applies to each Build or Update call, not to the list as a whole.
        _embeds = 0;
        // A fresh GeometryContext for each pass binds it to this list's document.
        _geometryContext = new GeometryContext(list.Document, TextEngine);
    }

    private void End()
    {
        // Batches that Remove emptied and nothing refilled are dropped from the list, while their
        // keys stay in the state.
        _list.Batches.RemoveAll(b => b.Members.Count == 0 && b.Path.IsEmpty);
        // Batches sort by band, then by the lowest order among their members, so within a band the
        // drawing follows entity order.
        _list.Batches.Sort(static (a, b) => a.Band != b.Band ? a.Band.CompareTo(b.Band) : a.FirstOrder.CompareTo(b.FirstOrder));
        _list = null!;
        _geometry = null;
    }

    private void AddEntity(Entity entity, IReadOnlySet<Entity>? hidden)
    {
        var walker = BlockWalker.For(_list.Document);
        // The root takes the next draw order, and every leaf the walker reaches inside nested
        // blocks adds to this same root.
        var root = new EntityGeometry(entity, _state.NextOrder++, 0, null);
        _geometry = root;
        walker.Walk([entity], (Entity leaf, in EntityContext ctx) =>
        {
            // The context is stored before BuildGeometry so the sink calls made for this leaf read
            // its layer, colour, linetype and weight.
            _context = ctx;
            _list.LeafCount++;
            leaf.BuildGeometry(_geometryContext!, ctx.Transform, this);
        });
        _geometry = null;
        // An entity that produced neither bounds nor parts leaves nothing in the list.
        if (!root.HasBounds && root.Parts.Count == 0) { root.Dispose(); return; }
        root.TrimToFit();
        _list.Entities.Add(root);
        _list.ByEntity[entity] = root;
        if (root.HasBounds)
        {
            // The spatial index and the extents take world bounds, while the geometry itself stays
            // in local coordinates.
            var world = _list.WorldBounds(root);
            _list.Index.Insert(root, world);
            _list.Extents = _list.Extents.Union(new BoundingBox3d(new Vector3d(world.MinX, world.MinY, 0), new Vector3d(world.MaxX, world.MaxY, 0)));
        }
    }

    // ----- IGeometrySink -----

    public void AddPath(CurvePath path, double worldWidth = 0)
    {
        if (_geometry is not { } g) return;
        // The first geometry an entity emits fixes its origin, and later pieces are converted
        // relative to it.
        Place(g, path.Start);
        var part = g.PartFor(Visibility());
        var dash = DashFor(out var dashKey);
        // The stroke goes into the entity's part, for hit testing and batch refills, and
        // separately into a local path used for the batch and the bounds.
        PathConverter.Append(part.EnsureStroke(), path, g.Origin);
        // A positive world width makes a wide-stroke batch, and because the width is in the key,
        // different widths never share a batch.
        var batch = BatchFor(g, worldWidth > 0 ? BatchKind.WideStroke : BatchKind.Stroke, dash, dashKey, (float)worldWidth);
        using var local = new SKPath();
        PathConverter.Append(local, path, g.Origin);
        // Half the width pads the bounds so a wide stroke's outer edge stays inside; for example,
        // width 4 grows each side by 2.
        Include(g, batch, local, worldWidth / 2);
    }

    public void AddFill(IReadOnlyList<CurvePath> loops, FillKind kind)
    {
        if (_geometry is not { } g || loops.Count == 0) return;
        Place(g, loops[0].Start);
        var part = g.PartFor(Visibility());
        // Even-odd filling lets inner loops cut holes.
        using var local = new SKPath { FillType = SKPathFillType.EvenOdd };
        foreach (var loop in loops)
        {
            PathConverter.Append(local, loop, g.Origin);
            local.Close();
        }
        // Area-only fills are never drawn; they reach only the part's area path, which hit testing
        // checks, and the bounds.
        if (kind == FillKind.AreaOnly)
        {
            part.EnsureArea().AddPath(local);
            g.IncludeBounds(local.Bounds);
            return;
        }
        var fill = part.EnsureFill();
        fill.FillType = SKPathFillType.EvenOdd;
        fill.AddPath(local);
        // Background fills become mask batches and pattern placeholders become pattern batches;
        // every other kind is a solid fill, keyed with no dash and no width.
        var batch = BatchFor(g, kind == FillKind.Background ? BatchKind.MaskFill : kind == FillKind.PatternPlaceholder ? BatchKind.PatternFill : BatchKind.SolidFill, null, "", 0);
        batch.Path.FillType = SKPathFillType.EvenOdd;
        Include(g, batch, local, 0);
    }

    public void AddMask(IReadOnlyList<CurvePath> loops, CadColor? color)
    {
        if (_geometry is null) return;
        // The colour override lasts only for this fill; restoring the saved context keeps the
        // leaf's own colour for later geometry.
        var saved = _context;
        if (color is { } c) _context = _context with { Color = ResolvedColor.FromColor(c) };
        AddFill(loops, FillKind.Background);
        _context = saved;
    }

    public void AddPoint(Vector3d point)
    {
        if (_geometry is not { } g) return;
        Place(g, point);
        var visibility = Visibility();
        // The point is stored locally in the part and in world coordinates in the point batch.
        var local = PathConverter.P(point, g.Origin);
        g.PartFor(visibility).AppendPoint(local);
        g.IncludeBounds(new SKRect(local.X, local.Y, local.X, local.Y));
        var key = (visibility, Color());
        // The first point of a visibility and colour pair creates its batch and registers it with
        // the list.
        if (!_state.Points.TryGetValue(key, out var batch))
        {
            batch = new PointBatch(visibility, key.Item2);
            _state.Points[key] = batch;
            _list.PointBatches.Add(batch);
        }
        batch.Points.Add(point);
        batch.Members.Add(g);
        g.PointBatches.Add(batch);
    }

    public void AddText(TextRun run)
    {
        // Empty text adds nothing and leaves the origin unset.
        if (_geometry is not { } g || string.IsNullOrEmpty(run.Text)) return;
        // The run's local origin, mapped to world, places the entity.
        Place(g, run.LocalToWorld.Transform(Vector3d.Zero));
        var saved = _context;
        if (run.Color is { } color) _context = _context with { Color = ResolvedColor.FromColor(color) };
        using var glyphs = new SKPath();
        // Glyphs are laid out straight into local coordinates through the run's matrix, shifted by
        // the entity origin.
        TextEngine.AppendText(glyphs, run, PathConverter.ToSkMatrix(run.LocalToWorld, g.Origin));
        if (!glyphs.IsEmpty)
        {
            // Stroke (SHX) fonts are drawn as lines, outline fonts are filled.
            bool stroked = TextEngine.IsStrokeFont(run.Style);
            var part = g.PartFor(Visibility());
            (stroked ? part.EnsureStroke() : part.EnsureFill()).AddPath(glyphs);
            // Stroke-font glyphs share stroke batches with lines, while outline glyphs go to text
            // batches.
            var batch = BatchFor(g, stroked ? BatchKind.Stroke : BatchKind.Text, null, "", 0);
            Include(g, batch, glyphs, 0);
        }
        // The context is restored even when no glyphs were produced.
        _context = saved;
    }

    public void AddImage(ImageRun image)
    {
        // An image with no pixels adds nothing.
        if (_geometry is not { } g || image.PixelWidth <= 0 || image.PixelHeight <= 0) return;
        Place(g, image.TopLeft);
        // Pixel (0,0) sits at TopLeft; one pixel steps along U and V (V runs down the image).
        var u = image.U;
        var v = image.V;
        var o = PathConverter.P(image.TopLeft, g.Origin);
        // This is the affine map from pixel space to local space, with U and V as its columns and
        // the local top-left as its translation. For example, with U = (0.5, 0) and V = (0, -0.5),
        // pixel (10, 4) lands 5 units right of the top-left and 2 below it.
        var matrix = new SKMatrix((float)u.X, (float)v.X, o.X, (float)u.Y, (float)v.Y, o.Y, 0, 0, 1);
        var clip = new SKPath();
        // A clip of three or more points is used as a closed polygon; otherwise the clip is the
        // mapped outline of the whole image.
        if (image.Clip.Count >= 3)
        {
            clip.MoveTo(PathConverter.P(image.Clip[0], g.Origin));
            for (int i = 1; i < image.Clip.Count; i++) clip.LineTo(PathConverter.P(image.Clip[i], g.Origin));
            clip.Close();
        }
        else
        {
            clip.AddPoly([matrix.MapPoint(0, 0), matrix.MapPoint((float)image.PixelWidth, 0),
                          matrix.MapPoint((float)image.PixelWidth, (float)image.PixelHeight), matrix.MapPoint(0, (float)image.PixelHeight)]);
        }
        g.IncludeBounds(clip.Bounds);
        // Images are not batched; each becomes a list item, which Remove finds by its root
        // geometry.
        _list.Images.Add(new ImageItem(g, Visibility(), image, matrix, clip));
    }

    public void AddGradient(GradientRun gradient)
    {
        if (_geometry is not { } g || gradient.Loops.Count == 0) return;
        Place(g, gradient.Loops[0].Start);
        var clip = new SKPath { FillType = SKPathFillType.EvenOdd };
        foreach (var loop in gradient.Loops)
        {
            PathConverter.Append(clip, loop, g.Origin);
            clip.Close();
        }
        g.IncludeBounds(clip.Bounds);
        // The clip also goes into the area path so the gradient can be hit, and its item carries
        // the resolved colour.
        g.PartFor(Visibility()).EnsureArea().AddPath(clip);
        _list.Images.Add(new ImageItem(g, Visibility(), gradient, Color(), clip));
    }

    // ----- helpers -----

    /// <summary>The entity's origin is the centre of the tile its first point falls in.</summary>
    private void Place(EntityGeometry g, Vector3d first)
    {
        if (g.HasOrigin) return;
        // A non-finite first point falls back to the default tile.
        var tile = double.IsFinite(first.X) && double.IsFinite(first.Y) ? _list.TileOf(first.X, first.Y) : default;
        g.Origin = _list.TileCenter(tile);
        g.HasOrigin = true;
    }

    // Top-level entities share the empty ancestor array, so their keys compare equal.
    private VisibilityKey Visibility() => new(_context.EffectiveLayer, _context.AncestorLayers.Length == 0 ? [] : _context.AncestorLayers);

    private ResolvedColor Color()
    {
        var color = _context.Color;
        // A colour that ViewColor gives for the root entity is stored as View, which makes the
        // resolved colour differ in both the batch key and the point key.
        return ViewColor?.Invoke(_context.Root) is { } view ? color with { View = view } : color;
    }

    /// <summary>Dash array of the context's linetype in world units; null for solid lines.</summary>
    private float[]? DashFor(out string key)
    {
        // Null with an empty key means solid, returned for a missing or unknown name, a continuous
        // linetype, or an unusable pattern.
        key = "";
        var name = _context.LineTypeName;
        if (string.IsNullOrEmpty(name) || !_list.Document.LineTypes.TryGet(name, out var lineType) || lineType.IsContinuous)
            return null;
        // The entity scale is floored at 1e-9 so a zero scale cannot shrink every length to zero.
        double scale = _list.Document.Settings.LineTypeScale * LineTypeFactor * Math.Max(_context.Root.LineTypeScale, 1e-9);
        var dash = new List<float>();
        foreach (var element in lineType.Pattern)
        {
            // Dashes are positive, gaps negative, dots zero (drawn as a very short dash).
            float length = (float)Math.Max(Math.Abs(element) * scale, lineType.PatternLength * scale * 0.002);
            // Runs of the same sign merge. With scale 1 and a pattern length of 1, [0.5, 0.5,
            // -0.25] becomes [1, 0.25], and [0.5, -0.25, 0, -0.25] becomes [0.5, 0.25, 0.002,
            // 0.25].
            bool on = element >= 0;
            if (dash.Count % 2 == (on ? 0 : 1)) dash.Add(length);
            else if (dash.Count > 0) dash[^1] += length;
            else dash.Add(0); // pattern starting with a gap: empty first dash
        }
        // An odd count, such as a pattern of dashes only, gets a tiny closing gap so the array
        // pairs up.
        if (dash.Count % 2 == 1) dash.Add(0.0001f);
        // The embed counter advances only for arrays that pass the length and sum checks; past the
        // cap the line is drawn solid.
        if (dash.Count < 2 || dash.Sum() <= 0 || ++_embeds > EmbedsPerBuild) return null;
        // The key carries the scale in invariant format, so equal patterns at different scales get
        // separate batches.
        key = lineType.Name + "@" + scale.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return dash.ToArray();
    }

    private RenderBatch BatchFor(EntityGeometry g, BatchKind kind, float[]? dash, string dashKey, float width)
    {
        // The tile comes from the entity origin, not from the piece's own position, so all pieces
        // of one entity land in one tile.
        var tile = _list.TileOf(g.Origin.X, g.Origin.Y);
        var key = new BatchKey(tile, kind, Visibility(), Color(), dashKey, width, _context.LineWeight);
        // When End has dropped the stored batch from the list, a new one replaces it under the
        // same key.
        if (!_state.Batches.TryGetValue(key, out var batch) || !_list.Batches.Contains(batch))
        {
            // A new batch takes the band, order and origin of the entity that opens it.
            batch = new RenderBatch(g.Band, kind, key.Visibility, key.Color, dash, width, key.LineWeight, tile, g.Origin, g.Order);
            _state.Batches[key] = batch;
            _list.Batches.Add(batch);
        }
        return batch;
    }

    private static void Include(EntityGeometry g, RenderBatch batch, SKPath local, double grow)
    {
        batch.Path.AddPath(local);
        if (batch.Members.Add(g)) batch.EntityCount++;
        // FirstOrder tracks the lowest member order, which is the second sort key in End.
        batch.FirstOrder = Math.Min(batch.FirstOrder, g.Order);
        g.RenderBatches.Add(batch);
        var bounds = local.TightBounds;
        if (grow > 0) bounds.Inflate((float)grow, (float)grow);
        g.IncludeBounds(bounds);
    }

    private static bool TryStartNoGc()
    {
        // This asks for a 16 MiB allocation budget; an InvalidOperationException, as when a region
        // is already active, counts as not started.
        try { return GC.TryStartNoGCRegion(16L * 1024 * 1024); }
        catch (InvalidOperationException) { return false; }
    }

    private static void EndNoGc()
    {
        // Ending throws InvalidOperationException if the region was already left, for example
        // after a collection, and that is ignored.
        try { GC.EndNoGCRegion(); }
        catch (InvalidOperationException) { }
    }
}
