/*
 * Turns each pointer position into the world point that a pending input request will receive, and
 * then rebuilds the preview paths from that point. UpdateCursor chooses among object-pick mode,
 * vertex-pick mode, object snaps, tracking alignment, ortho and polar. It fills the vertex and
 * snap candidate lists that CycleSnap later steps through, and ends by calling UpdatePreviews,
 * which builds the main, dotted and removal previews from the request's callbacks. Each built
 * SKPath is swapped into its field under _renderLock, and the replaced path is disposed after the
 * lock is released. The assistant ghost follows the same lock rule and is cleared only while it is
 * still the current one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using SkiaSharp;
using JalteTia.App.Editing;
using JalteTia.App.Services;
using JalteTia.Core.Entities;
using Point = Avalonia.Point;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;
using JalteTia.Rendering;

namespace JalteTia.App.Controls;

/// <summary>
/// 画布控件 / The drawing canvas control.
/// </summary>
public sealed partial class CadCanvas : Control
{
    /// <summary>参与对象追踪登记的 OSNAP 模式 / Snap modes that register hovers with the tracker.</summary>
    private const OsnapModes TrackingOsnapModes = (OsnapModes)0x3800;


    private void UpdateCursor(Point screen)
    {
        // Cleared first so that any path below that finds no hit leaves no snap marker behind.
        _snap = null;
        var input = _input;
        if (input == null)
        {
            // With no pending input there is no cursor point, and previews are not rebuilt.
            _cursorWorld = null;
            return;
        }
        var (x, y) = Viewport.ScreenToWorld(screen.X, screen.Y);
        var raw = new Vector3d(x, y, 0);
        var request = input.Request;
        var world = raw;
        // Rubberband and acquired polar path are reset on every move; only the alignment and polar
        // branches below set them again.
        _rubberband = null;
        _acquiredPath = null;
        UpdatePickHits(raw);

        // Object-pick mode uses the raw point with no snapping; the vertex and snap lists are
        // emptied so there is nothing for cycling to step through.
        if (request != null && request.Kind == InputKind.Point && request.Pick != null && request.PickVertices == null)
        {
            _vertexHits = new List<int>();
            _vertexIndex = 0;
            _snapCandidates = Array.Empty<SnapResult>();
            _snapIndex = 0;
            _cursorWorld = world;
            UpdatePreviews(world);
            UpdatePickHighlight();
            return;
        }
        // 顶点拾取模式 / Vertex-pick mode: the hit vertex IS the point.
        if (request != null && request.Kind == InputKind.Point && request.PickVertices is { } vertices)
        {
            var prev = CurrentVertex;
            // The hit box half-size is the larger of the pick-box half-size and the aperture,
            // converted from pixels to world units.
            _vertexHits = VertexHits(vertices, raw,
                Viewport.PixelsToWorld(Math.Max(_overlay.PickBoxHalfSize, (float)Drafting.Aperture)));
            // Keeps the previously chosen vertex selected while it is still hit. For example,
            // previous vertex 7 with new hits [3, 7] gives index 1; if 7 is gone, IndexOf returns
            // -1 and Math.Max turns it into 0.
            _vertexIndex = prev is int p0 ? Math.Max(0, _vertexHits.IndexOf(p0)) : 0;
            _snapCandidates = Array.Empty<SnapResult>();
            _snapIndex = 0;
            if (_vertexHits.Count > 0)
            {
                world = vertices[_vertexHits[_vertexIndex]].Position;
                // The hit vertex is reported as an Endpoint snap with no entity.
                _snap = new SnapResult(world, OsnapModes.Endpoint, null);
            }
            _cursorWorld = world;
            UpdatePreviews(world);
            return;
        }
        _vertexHits = new List<int>();
        _vertexIndex = 0;
        if (request != null && request.Kind == InputKind.Point)
        {
            // A per-request override replaces the globally active OSNAP modes.
            var modes = request.OsnapOverride ?? Drafting.ActiveOsnapModes;
            var apertureWorld = Viewport.PixelsToWorld(Drafting.Aperture);
            // Elapsed time from timestamp 0 serves as the monotonic "now" that the tracker
            // compares against its dwell.
            var now = Stopwatch.GetElapsedTime(0);

            // Hovers are registered only when the modes include at least one tracking mode bit.
            if ((modes & TrackingOsnapModes) != 0)
                input.Session.TrackHover(_tracking, raw, modes, apertureWorld, now);
            // The current candidate is captured before the list is replaced, so a Tab choice
            // survives later mouse moves.
            var previous = _snapIndex < _snapCandidates.Count
                ? (SnapResult?)_snapCandidates[_snapIndex]
                : null;

            _snapCandidates = modes == OsnapModes.None
                ? Array.Empty<SnapResult>()
                : input.Session.FindSnaps(raw, modes, request.BasePoint, apertureWorld, _tracking);
            // The previous candidate is matched by mode and point; when it is no longer found,
            // selection falls back to the first candidate.
            _snapIndex = previous is SnapResult m
                    ? Math.Max(0, IndexOf(m))
                    : 0;

            if (_snapCandidates.Count > 0)
            {
                _snap = _snapCandidates[_snapIndex];
                world = _snap.Value.Point;
            }

            // Object tracking is fed only when it is on and no override is active; it receives the
            // snap point only if that mode is acquirable, and null otherwise.
            if (Drafting.ObjectTrackingOn && request.OsnapOverride == null)
                _tracking.HoverPoint(_snap is SnapResult a && OsnapTracking.Acquirable(a.Mode) ? (Vector3d?)a.Point : null, now);
            // 追踪点待定时, 停置窗口过后需再检 / Pending tracking points are re-checked after the dwell.
            if (_tracking.Pending || _tracking.PointPending)
            {
                // The timer is started only once per pending period; its interval is the dwell
                // plus 20 ms, so the re-check lands after the dwell has elapsed.
                if (!_trackingTimer.IsEnabled)
                {
                    _trackingTimer.Interval = _tracking.Dwell + TimeSpan.FromMilliseconds(20);
                    _trackingTimer.Start();
                }
            }

            // Without an OSNAP hit, the point comes from the drafting snap, then from alignment
            // with tracking points, then from ortho or polar.
            if (_snap == null)
            {
                var snapped = Drafting.ApplySnap(raw);
                world = snapped;
                // Acquired tracking points, only when object tracking is on, followed by the
                // points the request supplies itself.
                var track = (Drafting.ObjectTrackingOn ? _tracking.TrackPoints : Array.Empty<Vector3d>())
                    .Concat(request.TrackPoints).ToList();
                if (track.Count > 0)
                {
                    var alignment = DraftingAids.ApplyAlignment(track, raw,
                        Drafting.ObjectTrackingAngles(), apertureWorld);
                    // The first tuple element is the aligned point; storing the alignment in
                    // _rubberband also suppresses ortho and polar below.
                    if (alignment is (Vector3d aligned, _, _))
                    {
                        _rubberband = alignment;
                        world = aligned;
                    }
                }
                if (_rubberband == null && request.BasePoint is Vector3d basePoint)
                {
                    // Ortho works from the snapped point, while polar measures the raw point and
                    // applies the polar snap afterwards.
                    if (OrthoNow)
                        world = DraftingAids.ApplyOrtho(basePoint, snapped);
                    else if (Drafting.PolarOn)
                    {
                        var ray = DraftingAids.ApplyPolar(basePoint, raw,
                            Drafting.PolarTrackingAngles(), Viewport.PixelsToWorld(10));
                        if (ray.HasValue)
                        {
                            world = Drafting.ApplyPolarSnap(basePoint, ray.Value.Item1);
                            _acquiredPath = (basePoint, world);
                        }
                    }
                }
            }
            // Applied last, so it constrains every point result, including OSNAP and vertex-free
            // snapped points.
            world = ConstrainCursor(request, world, raw);
        }
        else
        {
            // Non-point requests take the raw cursor and have no snap candidates.
            _snapCandidates = Array.Empty<SnapResult>();
            _snapIndex = 0;
        }
        _cursorWorld = world;
        UpdatePreviews(world);
    }

    /// <summary>
    /// Matches by mode and by point within 1e-9; returns -1 when no candidate matches.
    /// </summary>
    private int IndexOf(SnapResult snap)
    {
        for (var i = 0; i < _snapCandidates.Count; i++)
            if (_snapCandidates[i].Mode == snap.Mode &&
                _snapCandidates[i].Point.IsAlmostEqualTo(snap.Point, 1e-9)) return i;
        return -1;
    }

    /// <summary>OSNAP 候选 (Tab 循环); 光标无候选时为空. / OSNAP candidates (Tab cycles).</summary>
    public IReadOnlyList<SnapResult> SnapCandidates => _snapCandidates;

    /// <summary>当前生效的 OSNAP 捕捉 (标记 + 光标吸附依据). / Snap driving the marker.</summary>
    public SnapResult? CurrentSnap => _snap;

    /// <summary>对象夹点提供方 / Per-entity grip points.</summary>
    public Func<Entity, IEnumerable<Vector3d>>? GripPoints
    {
        get => _grips.GripPoints;
        set => _grips.GripPoints = value;
    }

    /// <summary>
    /// Null when there are no vertex hits.
    /// </summary>
    public int? CurrentVertex => _vertexIndex < _vertexHits.Count ? _vertexHits[_vertexIndex] : null;

    public int VertexHitCount => _vertexHits.Count;

    /// <summary>
    /// A vertex is hit when it lies inside a square of the given half-size around the point. Hits
    /// are ordered by squared distance, then by index. With half-size 2, offsets (1.5, 1.5) and (0,
    /// 2) are both hit, and the second comes first (distance 4 against 4.5).
    /// </summary>
    private static List<int> VertexHits(IReadOnlyList<PickVertex> vertices, Vector3d point, double halfSize)
    {
        var hits = new List<(int Index, double Distance)>();
        for (var i = 0; i < vertices.Count; i++)
        {
            var dx = vertices[i].Position.X - point.X;
            var dy = vertices[i].Position.Y - point.Y;
            if (Math.Abs(dx) <= halfSize && Math.Abs(dy) <= halfSize)
                hits.Add((i, dx * dx + dy * dy));
        }
        return hits.OrderBy(h => h.Distance).ThenBy(h => h.Index).Select(h => h.Index).ToList();
    }

    /// <summary>
    /// Runs the request's Tab callback and returns false when it is absent or declines. The cached
    /// preview list is dropped so the reuse check in UpdatePreviews cannot skip the rebuild.
    /// </summary>
    public bool TabAction()
    {
        var tab = _input?.Request.Tab;
        if (tab == null || !tab())
            return false;
        _previewEntities = null;
        if (_cursorWorld is Vector3d cursor)
            UpdatePreviews(cursor);
        InvalidateOverlay();
        return true;
    }

    /// <summary>
    /// Cycling priority: pick candidates first, then hit vertices, then OSNAP candidates; each
    /// needs at least two entries to cycle.
    /// </summary>
    public bool CycleSnap()
    {
        if (CyclePick())
            return true;
        var vertices = _input?.Request.PickVertices;
        if (vertices != null && _vertexHits.Count > 1)
        {
            // Wraps back to the first hit after the last one.
            _vertexIndex = (_vertexIndex + 1) % _vertexHits.Count;
            var position = vertices[_vertexHits[_vertexIndex]].Position;
            _snap = new SnapResult(position, OsnapModes.Endpoint, null);
            _cursorWorld = position;
            _previewEntities = null;
            UpdatePreviews(position);
            InvalidateOverlay();
            return true;
        }
        if (_input == null || _snapCandidates.Count < 2)
            return false;
        _snapIndex = (_snapIndex + 1) % _snapCandidates.Count;
        _snap = _snapCandidates[_snapIndex];
        _cursorWorld = _snap.Value.Point;
        UpdatePreviews(_snap.Value.Point);
        InvalidateOverlay();
        return true;
    }

    /// <summary>
    /// The dotted and removal previews are rebuilt before the main preview on every call.
    /// </summary>
    private void UpdatePreviews(Vector3d cursor)
    {
        UpdateDottedPreview(cursor);
        UpdateRemovalPreview(cursor);
        var preview = _input?.Request.Preview;
        if (preview == null || PreviewBuilder == null || _displayList == null)
        {
            SetPreview(null, default);
            return;
        }
        try
        {
            var entities = preview(cursor);
            var origin = PreviewOrigin();
            // Reuse requires the same list instance, a non-empty list, an unchanged origin and an
            // existing path; each reuse is counted in PreviewReuseCount.
            if (entities == _previewEntities && entities.Count > 0 && origin == _previewOrigin && _previewPath != null)
            {
                PreviewReuseCount++;
                return;
            }
            // An empty entity list clears the preview instead of building an empty path.
            SetPreview(entities.Count == 0 ? null : PreviewBuilder.Build(_displayList.Document, entities, origin), origin);
            _previewEntities = entities;
        }
        catch (Exception ex)
        {
            AppLog.Error("Preview build failed.", ex);
            SetPreview(null, default);
        }
    }

    private void UpdateDottedPreview(Vector3d cursor)
    {
        var preview = _input?.Request.DottedPreview;
        if (preview == null || PreviewBuilder == null || _displayList == null)
        {
            SetDottedPreview(null);
            return;
        }
        try
        {
            var entities = preview(cursor);
            var origin = PreviewOrigin();
            // Unlike the main preview, an unchanged empty list is also reused here.
            if (entities == _dragEntities && origin == _dragOrigin)
                return;
            SetDottedPreview(entities.Count == 0 ? null : PreviewBuilder.Build(_displayList.Document, entities, origin), origin);
            _dragEntities = entities;
        }
        catch (Exception ex)
        {
            AppLog.Error("Dotted preview build failed.", ex);
            SetDottedPreview(null);
        }
    }

    private void UpdateRemovalPreview(Vector3d cursor)
    {
        var preview = _input?.Request.RemovalPreview;
        if (preview == null || PreviewBuilder == null || _displayList == null)
        {
            SetRemovalPreview(null);
            return;
        }
        try
        {
            var entities = preview(cursor);
            var origin = PreviewOrigin();
            if (entities == _ghostEntities && origin == _ghostOrigin)
                return;
            SetRemovalPreview(entities.Count == 0 ? null : PreviewBuilder.Build(_displayList.Document, entities, origin), origin);
            _ghostEntities = entities;
        }
        catch (Exception ex)
        {
            AppLog.Error("Removal preview build failed.", ex);
            SetRemovalPreview(null);
        }
    }

    /// <summary>
    /// Forgets the cached entity list so the next update rebuilds. The old path is disposed outside
    /// the lock, after rendering can no longer reach it.
    /// </summary>
    private void SetRemovalPreview(SKPath? path, Vector3d origin = default)
    {
        _ghostEntities = null;
        SKPath? old;
        lock (_renderLock)
        {
            old = _ghostPath;
            _ghostPath = path;
            _ghostOrigin = origin;
        }
        old?.Dispose();
    }

    public bool HasRemovalPreview
    {
        get
        {
            lock (_renderLock)
            {
                var path = _ghostPath;
                return path != null && !path.IsEmpty;
            }
        }
    }

    internal (double, double, double, double)? RemovalBounds
    {
        get
        {
            lock (_renderLock)
            {
                if (_ghostPath == null || _ghostPath.IsEmpty)
                    return null;
                var bounds = _ghostPath.TightBounds;
                // Path coordinates are relative to the origin, so the origin is added back. The
                // tuple order is left, top, right, bottom.
                return (bounds.Left + _ghostOrigin.X, bounds.Top + _ghostOrigin.Y, bounds.Right + _ghostOrigin.X, bounds.Bottom + _ghostOrigin.Y);
            }
        }
    }

    private void SetDottedPreview(SKPath? path, Vector3d origin = default)
    {
        // Same swap-and-dispose rule as SetRemovalPreview, for the dotted path.
        _dragEntities = null;
        SKPath? old;
        lock (_renderLock)
        {
            old = _dragPath;
            _dragPath = path;
            _dragOrigin = origin;
        }
        old?.Dispose();
    }

    public bool HasDottedPreview
    {
        get
        {
            lock (_renderLock)
            {
                var path = _dragPath;
                return path != null && !path.IsEmpty;
            }
        }
    }

    internal (double, double, double, double)? DottedBounds
    {
        get
        {
            lock (_renderLock)
            {
                if (_dragPath == null || _dragPath.IsEmpty)
                    return null;
                var bounds = _dragPath.TightBounds;
                // Offsets the dotted path bounds by the origin, in the same order as
                // RemovalBounds.
                return (bounds.Left + _dragOrigin.X, bounds.Top + _dragOrigin.Y, bounds.Right + _dragOrigin.X, bounds.Bottom + _dragOrigin.Y);
            }
        }
    }

    public int PreviewReuseCount
    {
        get => _previewReuseCount;
        private set => _previewReuseCount = value;
    }

    /// <summary>
    /// Evaluates the request's preview callback directly, without building paths; it yields an
    /// empty list when there is no input or callback.
    /// </summary>
    internal IReadOnlyList<Entity> PreviewEntities(Vector3d cursor) =>
        _input?.Request.Preview?.Invoke(cursor) ?? Array.Empty<Entity>();

    public void RefreshPreview()
    {
        // With the cursor over the canvas the point is recomputed from it, so new typed
        // dynamic-input values apply right away.
        if (_input != null && _cursorCanvas is { } screen)
        {
            _previewEntities = null;
            UpdateCursor(screen);
            InvalidateOverlay();
            return;
        }
        // With no on-canvas cursor, the last world cursor is reused instead; with none at all,
        // nothing happens.
        if (_input == null || _cursorWorld is not Vector3d cursor)
            return;
        _previewEntities = null;
        UpdatePreviews(cursor);
        InvalidateOverlay();
    }

    public void ShowTransientPreview(IReadOnlyList<Entity> entities)
    {
        // A null or empty list, or a missing builder, clears the preview.
        if (entities == null || entities.Count <= 0 || PreviewBuilder == null || _displayList == null)
        {
            SetPreview(null, default);
            InvalidateOverlay();
            return;
        }
        try
        {
            var origin = PreviewOrigin();
            SetPreview(PreviewBuilder.Build(_displayList.Document, entities, origin), origin);
        }
        catch (Exception ex)
        {
            AppLog.Error("Transient preview build failed.", ex);
            SetPreview(null, default);
        }
        InvalidateOverlay();
    }

    public bool HasPreview
    {
        get
        {
            lock (_renderLock)
            {
                var path = _previewPath;
                return path != null && !path.IsEmpty;
            }
        }
    }

    /// <summary>
    /// Builds three paths: new geometry (added entities plus the new state of modified ones),
    /// erased entities, and the old state of modified ones. Any previous ghost is cleared first. A
    /// build failure returns a handle around null and leaves no ghost.
    /// </summary>
    public IDisposable ShowAssistantGhost(TrialChanges changes, AssistantGhostColors colors)
    {
        ClearAssistantGhost();
        if (PreviewBuilder == null || _displayList == null)
            return new GhostHandle(this, null);
        AssistantGhost ghost;
        try
        {
            var origin = PreviewOrigin();
            var document = _displayList.Document;
            ghost = new AssistantGhost(
                PreviewBuilder.Build(document, [.. changes.Added, .. changes.Modified.Select(m => m.Item2)], origin),
                PreviewBuilder.Build(document, changes.Erased, origin),
                PreviewBuilder.Build(document, changes.Modified.Select(m => m.Item1), origin),
                origin,
                colors);
        }
        catch (Exception ex)
        {
            AppLog.Error("Assistant ghost build failed.", ex);
            return new GhostHandle(this, null);
        }
        lock (_renderLock)
        {
            _assistantGhost = ghost;
        }
        InvalidateOverlay();
        return new GhostHandle(this, ghost);
    }

    public BoundingBox3d? AssistantGhostBounds
    {
        get
        {
            lock (_renderLock)
            {
                var ghost = _assistantGhost;
                if (ghost == null)
                    return null;
                var bounds = BoundingBox3d.Empty;
                // Unions the bounds of the non-null paths, offset by the ghost origin; an empty
                // union yields null.
                foreach (var path in new[] { ghost.Added, ghost.Erased, ghost.Previous }.Where(p => p != null))
                {
                    var rect = path.TightBounds;
                    bounds = bounds.Union(new BoundingBox3d(
                        new Vector3d(rect.Left + ghost.Origin.X, rect.Top + ghost.Origin.Y, 0),
                        new Vector3d(rect.Right + ghost.Origin.X, rect.Bottom + ghost.Origin.Y, 0)));
                }
                return bounds.IsEmpty ? null : (BoundingBox3d?)bounds;
            }
        }
    }

    /// <summary>
    /// With a ghost argument, it does nothing unless that ghost is still the current one. Disposal
    /// and redraw happen outside the lock.
    /// </summary>
    private void ClearAssistantGhost(AssistantGhost? ghost = null)
    {
        AssistantGhost? current;
        lock (_renderLock)
        {
            current = _assistantGhost;
            if (current == null || ghost != null && current != ghost)
                return;
            _assistantGhost = null;
        }
        current.Dispose();
        InvalidateOverlay();
    }

    public void ShowPreview(IReadOnlyList<Entity> entities)
    {
        // Unlike ShowTransientPreview, the list is not null-checked here; an empty list clears the
        // preview.
        if (PreviewBuilder == null || _displayList == null || entities.Count == 0)
        {
            SetPreview(null, default);
        }
        else
        {
            try
            {
                var origin = PreviewOrigin();
                SetPreview(PreviewBuilder.Build(_displayList.Document, entities, origin), origin);
            }
            catch (Exception ex)
            {
                AppLog.Error("Preview build failed.", ex);
                SetPreview(null, default);
            }
        }
        InvalidateOverlay();
    }
}
