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
        // The marker and guide state are cleared up front, so every early return leaves no stale
        // snap, alignment or polar line from the previous move.
        fkB = null;
        var input = fkA;
        if (input == null)
        {
            fka = null;
            return;
        }
        var (x, y) = Viewport.ScreenToWorld(screen.X, screen.Y);
        var raw = new Vector3d(x, y, 0);
        var request = input.Request;
        var world = raw;
        fkd = null;
        fkE = null;
        UpdateHover(raw);

        // This is a pick-entity prompt without vertices. The raw cursor is used unsnapped, and
        // snap and vertex candidates are emptied so Tab has nothing to cycle.
        if (request != null && request.Kind == InputKind.Point && request.Pick != null && request.PickVertices == null)
        {
            fkc = new List<int>();
            fkD = 0;
            fkb = Array.Empty<SnapResult>();
            fkC = 0;
            fka = world;
            UpdatePreviews(world);
            UpdatePickHighlight();
            return;
        }
        // 顶点拾取模式 / Vertex-pick mode: the hit vertex IS the point.
        if (request != null && request.Kind == InputKind.Point && request.PickVertices is { } vertices)
        {
            var prev = CurrentVertex;
            fkc = VertexHits(vertices, raw,
                Viewport.PixelsToWorld(Math.Max(fKm.PickBoxHalfSize, (float)Drafting.Aperture)));
            // This keeps the previously cycled vertex selected if it is still among the hits.
            // Otherwise it falls back to the nearest hit.
            fkD = prev is int p0 ? Math.Max(0, fkc.IndexOf(p0)) : 0;
            fkb = Array.Empty<SnapResult>();
            fkC = 0;
            if (fkc.Count > 0)
            {
                world = vertices[fkc[fkD]].Position;
                fkB = new SnapResult(world, OsnapModes.Endpoint, null);
            }
            fka = world;
            UpdatePreviews(world);
            return;
        }
        fkc = new List<int>();
        fkD = 0;
        if (request != null && request.Kind == InputKind.Point)
        {
            var modes = request.OsnapOverride ?? Drafting.ActiveOsnapModes;
            var apertureWorld = Viewport.PixelsToWorld(Drafting.Aperture);
            var now = Stopwatch.GetElapsedTime(0);

            // Only the tracking-relevant modes register hovers with the session tracker; with none
            // of those bits set, hovering never acquires a tracking point.
            if ((modes & TrackingOsnapModes) != 0)
                input.Session.TrackHover(fkl, raw, modes, apertureWorld, now);
            // The candidate that was selected before the refresh is captured before the list is
            // rebuilt, so a Tab choice survives cursor motion while the same mode and point are
            // still offered.
            var previous = fkC < fkb.Count
                ? (SnapResult?)fkb[fkC]
                : null;

            fkb = modes == OsnapModes.None
                ? Array.Empty<SnapResult>()
                : input.Session.FindSnaps(raw, modes, request.BasePoint, apertureWorld, fkl);
            // When the old candidate is no longer present, IndexOf returns -1 and Math.Max clamps
            // it to the first candidate. With an empty list the index is 0, and it is only used
            // once Count > 0.
            fkC = previous is SnapResult m
                    ? Math.Max(0, IndexOf(m))
                    : 0;

            if (fkb.Count > 0)
            {
                fkB = fkb[fkC];
                world = fkB.Value.Point;
            }

            // Tracking acquisition is skipped when the request forces its own snap modes. Only
            // modes the tracker accepts feed a hover point, and null clears it.
            if (Drafting.ObjectTrackingOn && request.OsnapOverride == null)
                fkl.HoverPoint(fkB is SnapResult a && OsnapTracking.Acquirable(a.Mode) ? (Vector3d?)a.Point : null, now);
            // 追踪点待定时, 停置窗口过后需再检 / Pending tracking points are re-checked after the dwell.
            if (fkl.Pending || fkl.PointPending)
            {
                // The timer is armed once per pending state. Restarting it on every move would
                // keep pushing the re-check past the dwell. The extra 20 ms lets the dwell
                // actually expire before the check.
                if (!fkM.IsEnabled)
                {
                    fkM.Interval = fkl.Dwell + TimeSpan.FromMilliseconds(20);
                    fkM.Start();
                }
            }

            // The grid snap, alignment, ortho and polar aids only apply when no object snap won.
            // An object snap always takes precedence.
            if (fkB == null)
            {
                var snapped = Drafting.ApplySnap(raw);
                world = snapped;
                var track = (Drafting.ObjectTrackingOn ? fkl.TrackPoints : Array.Empty<Vector3d>())
                    .Concat(request.TrackPoints).ToList();
                if (track.Count > 0)
                {
                    var alignment = DraftingAids.ApplyAlignment(track, raw,
                        Drafting.ObjectTrackingAngles(), apertureWorld);
                    if (alignment is (Vector3d aligned, _, _))
                    {
                        fkd = alignment;
                        world = aligned;
                    }
                }
                // Ortho and polar need a base point and are skipped once an alignment has been
                // found. Ortho takes precedence over polar.
                if (fkd == null && request.BasePoint is Vector3d basePoint)
                {
                    if (OrthoNow)
                        world = DraftingAids.ApplyOrtho(basePoint, snapped);
                    else if (Drafting.PolarOn)
                    {
                        var ray = DraftingAids.ApplyPolar(basePoint, raw,
                            Drafting.PolarTrackingAngles(), Viewport.PixelsToWorld(10));
                        if (ray.HasValue)
                        {
                            world = Drafting.ApplyPolarSnap(basePoint, ray.Value.Item1);
                            fkE = (basePoint, world);
                        }
                    }
                }
            }
            // Runs after snap, tracking, ortho and polar have chosen a point, so the request's own
            // constraint has the last word on the cursor position.
            world = ConstrainCursor(request, world, raw);
        }
        else
        {
            fkb = Array.Empty<SnapResult>();
            fkC = 0;
        }
        fka = world;
        UpdatePreviews(world);
    }

    private int IndexOf(SnapResult snap)
    {
        for (var i = 0; i < fkb.Count; i++)
            if (fkb[i].Mode == snap.Mode &&
                fkb[i].Point.IsAlmostEqualTo(snap.Point, 1e-9)) return i;
        return -1;
    }

    /// <summary>OSNAP 候选 (Tab 循环); 光标无候选时为空. / OSNAP candidates (Tab cycles).</summary>
    public IReadOnlyList<SnapResult> SnapCandidates => fkb;

    /// <summary>当前生效的 OSNAP 捕捉 (标记 + 光标吸附依据). / Snap driving the marker.</summary>
    public SnapResult? CurrentSnap => fkB;

    /// <summary>对象夹点提供方 / Per-entity grip points.</summary>
    public Func<Entity, IEnumerable<Vector3d>>? GripPoints
    {
        get => fKM.GripPoints;
        set => fKM.GripPoints = value;
    }

    public int? CurrentVertex => fkD < fkc.Count ? fkc[fkD] : null;

    public int VertexHitCount => fkc.Count;

    private static List<int> VertexHits(IReadOnlyList<PickVertex> vertices, Vector3d point, double halfSize)
    {
        var hits = new List<(int Index, double Distance)>();
        for (var i = 0; i < vertices.Count; i++)
        {
            var dx = vertices[i].Position.X - point.X;
            var dy = vertices[i].Position.Y - point.Y;
            // The test is a square box of half-width halfSize, not a circle. A vertex in the box
            // corner at distance halfSize·√2 still counts.
            if (Math.Abs(dx) <= halfSize && Math.Abs(dy) <= halfSize)
                hits.Add((i, dx * dx + dy * dy));
        }
        // Hits are ordered by squared distance and then by index, so the nearest vertex comes
        // first and ties stay in a stable order. For example, a hit at dx=3,dy=4 (25) precedes one
        // at dx=5,dy=0 (25) only if its index is lower.
        return hits.OrderBy(h => h.Distance).ThenBy(h => h.Index).Select(h => h.Index).ToList();
    }

    public bool TabAction()
    {
        var tab = fkA?.Request.Tab;
        if (tab == null || !tab())
            return false;
        fkf = null;
        if (fka is Vector3d cursor)
            UpdatePreviews(cursor);
        InvalidateOverlay();
        return true;
    }

    public bool CycleSnap()
    {
        // Cycling priority is pick candidates first, then vertex hits, then OSNAP candidates. Each
        // level needs at least two entries to cycle.
        if (CyclePick())
            return true;
        var vertices = fkA?.Request.PickVertices;
        if (vertices != null && fkc.Count > 1)
        {
            fkD = (fkD + 1) % fkc.Count;
            var position = vertices[fkc[fkD]].Position;
            fkB = new SnapResult(position, OsnapModes.Endpoint, null);
            fka = position;
            // The cached entity list is dropped so the preview is rebuilt even if the command
            // returns the same list instance.
            fkf = null;
            UpdatePreviews(position);
            InvalidateOverlay();
            return true;
        }
        if (fkA == null || fkb.Count < 2)
            return false;
        fkC = (fkC + 1) % fkb.Count;
        fkB = fkb[fkC];
        fka = fkB.Value.Point;
        UpdatePreviews(fkB.Value.Point);
        InvalidateOverlay();
        return true;
    }

    private void UpdatePreviews(Vector3d cursor)
    {
        UpdateDottedPreview(cursor);
        UpdateRemovalPreview(cursor);
        var preview = fkA?.Request.Preview;
        if (preview == null || PreviewBuilder == null || fKv == null)
        {
            SetPreview(null, default);
            return;
        }
        try
        {
            var entities = preview(cursor);
            var origin = PreviewOrigin();
            // The list is reused only when the command returns the identical list instance, with
            // the same origin and a live path. This is a reference comparison, so a freshly built
            // but equal list still triggers a rebuild.
            if (entities == fkf && entities.Count > 0 && origin == fkF && fke != null)
            {
                PreviewReuseCount++;
                return;
            }
            SetPreview(entities.Count == 0 ? null : PreviewBuilder.Build(fKv.Document, entities, origin), origin);
            // The cache is recorded after SetPreview, which the dotted and removal setters show
            // clearing their own cache, so the new list is not wiped.
            fkf = entities;
        }
        catch (Exception ex)
        {
            AppLog.Error("Preview build failed.", ex);
            SetPreview(null, default);
        }
    }

    private void UpdateDottedPreview(Vector3d cursor)
    {
        var preview = fkA?.Request.DottedPreview;
        if (preview == null || PreviewBuilder == null || fKv == null)
        {
            SetDottedPreview(null);
            return;
        }
        try
        {
            var entities = preview(cursor);
            var origin = PreviewOrigin();
            if (entities == fkH && origin == fkg)
                return;
            SetDottedPreview(entities.Count == 0 ? null : PreviewBuilder.Build(fKv.Document, entities, origin), origin);
            fkH = entities;
        }
        catch (Exception ex)
        {
            AppLog.Error("Dotted preview build failed.", ex);
            SetDottedPreview(null);
        }
    }

    private void UpdateRemovalPreview(Vector3d cursor)
    {
        var preview = fkA?.Request.RemovalPreview;
        if (preview == null || PreviewBuilder == null || fKv == null)
        {
            SetRemovalPreview(null);
            return;
        }
        try
        {
            var entities = preview(cursor);
            var origin = PreviewOrigin();
            if (entities == fki && origin == fkI)
                return;
            SetRemovalPreview(entities.Count == 0 ? null : PreviewBuilder.Build(fKv.Document, entities, origin), origin);
            fki = entities;
        }
        catch (Exception ex)
        {
            AppLog.Error("Removal preview build failed.", ex);
            SetRemovalPreview(null);
        }
    }

    private void SetRemovalPreview(SKPath? path, Vector3d origin = default)
    {
        // Any path replacement invalidates the cached entity list. The caller re-records it after
        // the set.
        fki = null;
        SKPath? old;
        lock (fKL)
        {
            old = fkh;
            fkh = path;
            fkI = origin;
        }
        // The old path is disposed outside the lock so drawing code holding the lock never waits
        // on disposal. After the swap, no reader can reach the old path.
        old?.Dispose();
    }

    public bool HasRemovalPreview
    {
        get
        {
            lock (fKL)
            {
                var path = fkh;
                return path != null && !path.IsEmpty;
            }
        }
    }

    internal (double, double, double, double)? RemovalBounds
    {
        get
        {
            lock (fKL)
            {
                if (fkh == null || fkh.IsEmpty)
                    return null;
                var bounds = fkh.TightBounds;
                // The path is built relative to its origin, so the origin is added back to give
                // world-space bounds.
                return (bounds.Left + fkI.X, bounds.Top + fkI.Y, bounds.Right + fkI.X, bounds.Bottom + fkI.Y);
            }
        }
    }

    private void SetDottedPreview(SKPath? path, Vector3d origin = default)
    {
        fkH = null;
        SKPath? old;
        lock (fKL)
        {
            old = fkG;
            fkG = path;
            fkg = origin;
        }
        old?.Dispose();
    }

    public bool HasDottedPreview
    {
        get
        {
            lock (fKL)
            {
                var path = fkG;
                return path != null && !path.IsEmpty;
            }
        }
    }

    internal (double, double, double, double)? DottedBounds
    {
        get
        {
            lock (fKL)
            {
                if (fkG == null || fkG.IsEmpty)
                    return null;
                var bounds = fkG.TightBounds;
                return (bounds.Left + fkg.X, bounds.Top + fkg.Y, bounds.Right + fkg.X, bounds.Bottom + fkg.Y);
            }
        }
    }

    public int PreviewReuseCount
    {
        get => fLP;
        private set => fLP = value;
    }

    internal IReadOnlyList<Entity> PreviewEntities(Vector3d cursor) =>
        fkA?.Request.Preview?.Invoke(cursor) ?? Array.Empty<Entity>();

    public void RefreshPreview()
    {
        // With the cursor over the canvas the point is recomputed from it, so new typed
        // dynamic-input values apply right away.
        if (fkA != null && fKW is { } screen)
        {
            fkf = null;
            UpdateCursor(screen);
            InvalidateOverlay();
            return;
        }
        if (fkA == null || fka is not Vector3d cursor)
            return;
        fkf = null;
        UpdatePreviews(cursor);
        InvalidateOverlay();
    }

    public void ShowTransientPreview(IReadOnlyList<Entity> entities)
    {
        if (entities == null || entities.Count <= 0 || PreviewBuilder == null || fKv == null)
        {
            SetPreview(null, default);
            InvalidateOverlay();
            return;
        }
        try
        {
            var origin = PreviewOrigin();
            SetPreview(PreviewBuilder.Build(fKv.Document, entities, origin), origin);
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
            lock (fKL)
            {
                var path = fke;
                return path != null && !path.IsEmpty;
            }
        }
    }

    public IDisposable ShowAssistantGhost(TrialChanges changes, AssistantGhostColors colors)
    {
        // Only one ghost exists at a time; showing a new one disposes the previous one.
        ClearAssistantGhost();
        if (PreviewBuilder == null || fKv == null)
            return new GhostHandle(this, null);
        AssistantGhost ghost;
        try
        {
            var origin = PreviewOrigin();
            var document = fKv.Document;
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
            // On failure the handle carries no ghost, so disposing it cannot remove a ghost shown
            // later.
            return new GhostHandle(this, null);
        }
        lock (fKL)
        {
            fkJ = ghost;
        }
        InvalidateOverlay();
        return new GhostHandle(this, ghost);
    }

    public BoundingBox3d? AssistantGhostBounds
    {
        get
        {
            lock (fKL)
            {
                var ghost = fkJ;
                if (ghost == null)
                    return null;
                var bounds = BoundingBox3d.Empty;
                // Paths that are null are skipped. With all three null the union stays empty and
                // the result is null.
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

    private void ClearAssistantGhost(AssistantGhost? ghost = null)
    {
        AssistantGhost? current;
        lock (fKL)
        {
            current = fkJ;
            // A handle clears only its own ghost. A stale handle whose ghost was replaced leaves
            // the current one in place. Calling with no argument clears unconditionally.
            if (current == null || ghost != null && current != ghost)
                return;
            fkJ = null;
        }
        // Disposal happens outside the lock, and only by the caller that detached the ghost, so a
        // ghost is never disposed twice.
        current.Dispose();
        InvalidateOverlay();
    }

    public void ShowPreview(IReadOnlyList<Entity> entities)
    {
        if (PreviewBuilder == null || fKv == null || entities.Count == 0)
        {
            SetPreview(null, default);
        }
        else
        {
            try
            {
                var origin = PreviewOrigin();
                SetPreview(PreviewBuilder.Build(fKv.Document, entities, origin), origin);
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
