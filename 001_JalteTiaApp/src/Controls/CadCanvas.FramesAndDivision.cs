using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Rendering;
using Avalonia.Threading;
using JalteTia.App.Controls.Scene;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Rendering;
using JalteTia.Rendering.Live;
using SkColor = SkiaSharp.SKColor;
using SkCanvas = SkiaSharp.SKCanvas;
using SkFontStyle = SkiaSharp.SKFontStyle;
using SkPaint = SkiaSharp.SKPaint;
using SkPaintStyle = SkiaSharp.SKPaintStyle;
using SkPathEffect = SkiaSharp.SKPathEffect;
using SkPoint = SkiaSharp.SKPoint;
using SkRect = SkiaSharp.SKRect;
using SkTextAlign = SkiaSharp.SKTextAlign;
using SkTypeface = SkiaSharp.SKTypeface;

namespace JalteTia.App.Controls;

public sealed partial class CadCanvas : Control
{

    #region Frame statistics
    /// <summary>
    /// Records the statistics of a finished frame, hands a pending scene-frame report its timing,
    /// and keeps the timestamps of the last second's frames.
    /// </summary>
    internal void RecordFrame(FrameStats stats)
    {
        var report = NextSceneFrame;
        // A report waits until a scene list exists. It is then cleared before it is invoked, so
        // each report receives exactly one frame's timing, and a report that sets a new one waits
        // for the next frame.
        if (report is not null && _displayList is not null)
        {
            NextSceneFrame = null;
            // A zero start timestamp means no scene render was timed, so that part of the text
            // stays empty rather than showing the time elapsed since the timestamp origin.
            var text = SceneRenderStarted != 0
                ? string.Create(CultureInfo.InvariantCulture,
                    $"{Stopwatch.GetElapsedTime(SceneRenderStarted).TotalMilliseconds}")
                : string.Empty;
            // The mesh time is appended only when the scene layer is the GPU layer, since only
            // that layer exposes the last frame's mesh timing.
            if (_sceneLayer is GpuSceneLayer gpu)
                text += string.Create(CultureInfo.InvariantCulture,
                    $"{gpu.LastFrame.LastMeshTime.TotalMilliseconds}");
            report(text);
        }
        _frameStats = stats;
        var now = Stopwatch.GetTimestamp();
        _frameTimes.Enqueue(now);
        // Drops timestamps older than one second, so the queue's count is the number of frames in
        // the last second. For example, at a steady 60 frames per second it holds about 60
        // entries.
        while (_frameTimes.Count > 0 && Stopwatch.GetElapsedTime(_frameTimes.Peek(), now).TotalSeconds > 1)
            _frameTimes.Dequeue();
    }

    /// <summary>The renderer, frame rate, draw timing and scene-list figures as one line.</summary>
    private string FrameStatsText()
    {
        var list = _displayList;
        var culture = CultureInfo.InvariantCulture;
        // Without a scene list the line is empty, even though frame statistics may already exist.
        if (list is null) return string.Empty;
        return string.Create(culture,
            $"{ActiveRenderer}{_frameTimes.Count}{_frameStats.DrawTime.TotalMilliseconds}{_frameStats.BatchesDrawn}{_frameStats.BatchesCulled}{list.Entities.Count}{list.LeafCount}{list.BuildTime.TotalMilliseconds}");
    }
    #endregion

    #region Division matrix handles
    /// <summary>A press on a handle without an adjustment role.</summary>
    public event Action<int>? DivisionHandlePressed
    {
        add => _divisionStarted += value;
        remove => _divisionStarted -= value;
    }

    /// <summary>The division matrix preview shown over the scene; null when there is none.</summary>
    public DivisionPreview? DivisionPreview => _divisionPreview;

    /// <summary>Replaces the division matrix preview and redraws the overlay.</summary>
    public void SetDivisionPreview(DivisionPreview? preview)
    {
        lock (_renderLock)
        {
            _divisionPreview = preview;
        }
        // As in SetLiveFrame, the preview is swapped under the state lock and the overlay is
        // invalidated outside it.
        InvalidateOverlay();
    }

    /// <summary>
    /// The index of the preview handle within eight pixels of the screen point, topmost first;
    /// null when none is hit or the preview shows its before state.
    /// </summary>
    public int? DivisionHandleAt(global::Avalonia.Point screen)
    {
        // The preview is read once into a local, so a concurrent replacement under the state lock
        // cannot change it between the checks and the loop.
        var preview = _divisionPreview;
        if (preview is null || preview.Before || preview.Handles.Count == 0) return null;
        // The loop walks from the last handle to the first, so when handles overlap, the one drawn
        // last (on top) wins.
        for (var i = preview.Handles.Count - 1; i >= 0; i--)
        {
            var (x, y) = Viewport.WorldToScreen(preview.Handles[i].Point.X, preview.Handles[i].Point.Y);
            // The hit area is a square of plus or minus eight pixels in screen space, not a
            // circle. It keeps the same size at every zoom.
            if (Math.Abs(x - screen.X) <= 8 && Math.Abs(y - screen.Y) <= 8) return i;
        }
        return null;
    }

    /// <summary>The start, moves and end of a handle drag, in world coordinates.</summary>
    public event Action<int, Vector3d, DivisionDragPhase>? DivisionHandleDragged
    {
        add => _divisionDrag += value;
        remove => _divisionDrag -= value;
    }

    /// <summary>A context-menu request (right-click) on a handle with an adjustment role.</summary>
    public event Action<int>? DivisionHandleContext
    {
        add => _divisionContext += value;
        remove => _divisionContext -= value;
    }

    /// <summary>A double-click on a preview line; the argument is the line's index.</summary>
    public event Action<int>? DivisionLineDoubleClicked
    {
        add => _divisionLineDoubleClicked += value;
        remove => _divisionLineDoubleClicked -= value;
    }

    /// <summary>True while a handle is being dragged.</summary>
    public bool IsDraggingDivisionHandle => _divisionIndex >= 0;

    /// <summary>
    /// A press on a handle: a handle with an adjustment role starts a drag and captures the
    /// pointer, any other handle raises <see cref="DivisionHandlePressed"/>. False when the press
    /// misses every handle.
    /// </summary>
    private bool TryPressDivisionHandle(global::Avalonia.Point screen, global::Avalonia.Input.IPointer pointer)
    {
        if (DivisionHandleAt(screen) is not { } index) return false;
        // The index comes from DivisionHandleAt, which returned non-null, so the preview was
        // non-null when it was read. The preview is read again here, though, not the same local.
        if (_divisionPreview!.Handles[index].Role is not null)
        {
            // A non-negative index marks an active drag. Later moves and the release are routed to
            // this handle until the index returns to -1.
            _divisionIndex = index;
            // Capturing the pointer keeps move and release events coming to this control even when
            // the cursor leaves it mid-drag.
            pointer.Capture(this);
            _divisionDrag?.Invoke(index, ScreenToWorld(screen), DivisionDragPhase.Press);
            return true;
        }
        _divisionStarted?.Invoke(index);
        return true;

    }
    private Vector3d ScreenToWorld(global::Avalonia.Point screen)
    {
        var (x, y) = Viewport.ScreenToWorld(screen.X, screen.Y);
        return new Vector3d(x, y, 0);
    }

    private bool TryDragDivisionHandle(global::Avalonia.Point screen)
    {
        // Moves are forwarded only during a drag; otherwise false lets the caller handle the move
        // in its usual way.
        if (_divisionIndex < 0) return false;
        _divisionDrag?.Invoke(_divisionIndex, ScreenToWorld(screen), DivisionDragPhase.Move);
        return true;
    }

    private bool TryReleaseDivisionHandle(global::Avalonia.Point screen, global::Avalonia.Input.IPointer pointer)
    {
        if (_divisionIndex < 0) return false;
        var released = _divisionIndex;
        // The drag state is reset and the capture is released before the End event is raised. A
        // handler that checks IsDraggingDivisionHandle therefore already sees false.
        _divisionIndex = -1;
        pointer.Capture(null);
        _divisionDrag?.Invoke(released, ScreenToWorld(screen), DivisionDragPhase.End);
        return true;
    }

    /// <summary>
    /// Replays a drag path on a handle: a start at the first point, a move per point and an end
    /// at the last one.
    /// </summary>
    public void DragDivisionHandle(int index, IReadOnlyList<Vector3d> path)
    {
        // Bad indexes and empty paths are ignored silently. A single-point path still produces a
        // Start, one Move and an End, all at that point.
        if (_divisionPreview is null || index < 0 || index >= _divisionPreview.Handles.Count || path.Count == 0) return;
        _divisionDrag?.Invoke(index, path[0], DivisionDragPhase.Press);
        // Every point, including the first and the last, also gets a Move, so the Start and End
        // points are each reported twice.
        foreach (var p in path) _divisionDrag?.Invoke(index, p, DivisionDragPhase.Move);
        _divisionDrag?.Invoke(index, path[^1], DivisionDragPhase.End);
    }
    #endregion

    #region Handle context menu
    /// <summary>
    /// Right-clicking a handle with an adjustment role raises <see cref="DivisionHandleContext"/>.
    /// True when such a handle was hit.
    /// </summary>
    private bool TryDivisionHandleContext(global::Avalonia.Point screen)
    {
        // Handles without a role are not consumed here, so a right-click on them falls through to
        // the caller's default handling.
        if (DivisionHandleAt(screen) is not { } index || _divisionPreview!.Handles[index].Role is null)
            return false;
        _divisionContext?.Invoke(index);
        return true;
    }
    #endregion

    #region Division line double-click
    /// <summary>
    /// Hit-tests the preview's lines (or its cuts when it has no lines) within six pixels and
    /// raises <see cref="DivisionLineDoubleClicked"/> for the first one hit. True when a line is hit.
    /// </summary>
    private bool TryDivisionLineDoubleClick(global::Avalonia.Point screen)
    {
        var preview = _divisionPreview;
        if (preview is null || preview.Before) return false;
        // Lines take priority: the cuts are tested only when the preview has no lines at all. The
        // index raised is into whichever list was used.
        var segments = preview.Lines.Count > 0 ? preview.Lines : preview.Cuts;
        // Six pixels are converted to world units, so the pick tolerance stays the same on screen
        // at every zoom.
        var tolerance = Viewport.PixelsToWorld(6);
        var point = ScreenToWorld(screen);
        for (var s = 0; s < segments.Count; s++)
            for (var i = 0; i + 1 < segments[s].Count; i++)
            {
                var a = segments[s][i];
                var b = segments[s][i + 1];
                var ab = b - a;
                // This projects the point onto the segment and clamps the result to the ends. A
                // zero-length segment uses its start point, which avoids dividing by zero. For
                // example, with a at (0,0), b at (10,0) and the point at (4,3), the fraction is
                // 0.4 and the distance is 3.
                var fraction = ab.LengthSquared == 0 ? 0 :
                    Math.Clamp(Vector3d.Dot(point - a, ab) / ab.LengthSquared, 0, 1);
                if (Vector3d.Distance(point, a + ab * fraction) <= tolerance)
                {
                    // The first hit wins in list order; there is no search for the nearest
                    // segment.
                    _divisionLineDoubleClicked?.Invoke(s);
                    return true;
                }
            }
        return false;
    }
    #endregion

    #region Division preview overlay
    // The palette color of a color index, with the given alpha.
    private static SkColor AciColor(int aci, byte alpha)
    {
        var rgb = AciPalette.ToRgb(aci);
        return new SkColor(rgb.R, rgb.G, rgb.B, alpha);
    }

    /// <summary>
    /// Draws the division matrix preview: the base mesh, and unless the preview shows its before
    /// state the parcels, cuts, zones, base sides, lines, fixed line, labels and handles; then
    /// the status tip.
    /// </summary>
    private void RenderDivisionOverlay(SkiaSharp.SKCanvas canvas, Viewport viewport)
    {
        var preview = _divisionPreview;
        if (preview is null) return;
        var defaultColor = Options.IsDarkBackground ? SkiaSharp.SKColors.White : SkiaSharp.SKColors.Black;
        using var meshPaint = new SkPaint
        {
            Color = defaultColor.WithAlpha(preview.Before ? (byte)230 : (byte)110),
            Style = SkPaintStyle.Stroke,
            StrokeWidth = preview.Before ? 2.5f : 1f,
            IsAntialias = true
        };
        // A loop needs at least three points to enclose an area, so shorter meshes are skipped.
        if (preview.Matrix.Count >= 3)
            using (var path = CreateLoopPath(preview.Matrix, true))
                canvas.DrawPath(path, meshPaint);
        if (!preview.Before)
        {
            using var labelPaint = new SkPaint
            {
                Color = defaultColor,
                TextSize = 13f,
                IsAntialias = true,
                Typeface = SkTypeface.FromFamilyName(null, SkFontStyle.Bold),
                TextAlign = SkTextAlign.Center
            };
            using var haloPaint = new SkPaint
            {
                Color = (Options.IsDarkBackground ? SkiaSharp.SKColors.Black : SkiaSharp.SKColors.White).WithAlpha(200),
                TextSize = 13f,
                IsAntialias = true,
                Typeface = labelPaint.Typeface,
                TextAlign = SkTextAlign.Center,
                Style = SkPaintStyle.Stroke,
                StrokeWidth = 3f
            };
            // Each piece of a parcel: the translucent fill, then its outline.
            foreach (var parcel in preview.Parcels)
            {
                using var fill = new SkPaint { Color = AciColor(parcel.Aci, 70), Style = SkPaintStyle.Fill, IsAntialias = true };
                using var outline = new SkPaint
                {
                    Color = AciColor(parcel.Aci, 200),
                    Style = SkPaintStyle.Stroke,
                    StrokeWidth = 1.2f,
                    IsAntialias = true
                };
                foreach (var piece in parcel.Pieces)
                    using (var path = CreateLoopPath(piece, true))
                    {
                        // The fill is drawn before the outline so that the outline stays fully
                        // visible on top of the translucent fill.
                        canvas.DrawPath(path, fill);
                        canvas.DrawPath(path, outline);
                    }
            }

            // The cuts, in red.
            using (var lineandpaint = new SkPaint { Color = AciColor(1, 255), Style = SkPaintStyle.Stroke, StrokeWidth = 2.5f, IsAntialias = true })
                foreach (var line in preview.Cuts)
                    using (var path = CreatePolylinePath(line, false)) canvas.DrawPath(path, lineandpaint);
            using var dividePaint = new SkPaint { Color = AciColor(30, 230), Style = SkPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
            using var clearancePaint = new SkPaint
            {
                Color = AciColor(30, 200), 
                Style = SkPaintStyle.Stroke, 
                StrokeWidth = 1f, 
                IsAntialias = true,
                PathEffect = SkPathEffect.CreateDash([6f, 4f], 0f)
            };
            // Each zone: its shape, then its dashed clearance rim.
            foreach (var zone in preview.Zones)
            {
                using var shape = CreateLoopPath(zone.Shape, true);
                using var clearance = CreateLoopPath(zone.Clearance, true);

                canvas.DrawPath(shape, dividePaint);
                canvas.DrawPath(clearance, clearancePaint);
            }
            // The chosen base side and the other base sides, in blue.
            using var sidePaint = new SkPaint { Color = AciColor(5, 230), Style = SkPaintStyle.Stroke, StrokeWidth = 4f, IsAntialias = true };
            if (preview.BaseSide is { } baseSide)
                canvas.DrawLine(ToCanvas(baseSide.Item1), ToCanvas(baseSide.Item2), sidePaint);
            foreach (var (top, bottom) in preview.BaseSides)
                canvas.DrawLine(ToCanvas(top), ToCanvas(bottom), sidePaint);
            using var boundaryPaint = new SkPaint
            {
                Color = AciColor(AdjustExitAci, 235),
                Style = SkPaintStyle.Stroke,
                StrokeWidth = 2.5f,
                IsAntialias = true,
                PathEffect = SkPathEffect.CreateDash([8f, 5f], 0f)
            };
            foreach (var boundary in preview.Lines)
                using (var path = CreatePolylinePath(boundary, false)) canvas.DrawPath(path, boundaryPaint);
            // The fixed line, dashed.
            if (preview.FixedLine.Count >= 2)
            {
                using var fixedPaint = new SkPaint
                {
                    Color = AciColor(AdjustBreakAci, 230),
                    Style = SkPaintStyle.Stroke,
                    StrokeWidth = 2f,
                    IsAntialias = true,
                    PathEffect = SkPathEffect.CreateDash([10f, 6f], 0f)
                };
                using var path = CreatePolylinePath(preview.FixedLine, false);
                canvas.DrawPath(path, fixedPaint);
            }

            // Parcel labels, each line over a halo; none when the preview hides its labels.
            var parcelsToLabel = preview.HideLabels ? Array.Empty<DivisionPreviewParcel>() : preview.Parcels;
            foreach (var parcel in parcelsToLabel)
            {
                var point = ToCanvas(parcel.LabelAt);
                var lines = parcel.Label.Split('\n');
                for (var l = 0; l < lines.Length; l++)
                {
                    // Multi-line labels are centred vertically on the label point with a 16-pixel
                    // line pitch. The extra 5 pixels roughly moves the text baseline down to
                    // centre it. For example, with three lines the offsets are -16, 0 and +16,
                    // plus 5.
                    var y = point.Y + (l - (lines.Length - 1) / 2f) * 16f + 5f;
                    // The stroked halo is drawn first and the text over it, keeping labels
                    // readable over fills and lines.
                    canvas.DrawText(lines[l], point.X, y, haloPaint);
                    canvas.DrawText(lines[l], point.X, y, labelPaint);
                }
            }
            using var handlePaint = new SkPaint { Color = AciColor(5, 255), Style = SkPaintStyle.Fill, IsAntialias = true };
            using var handleOutline = new SkPaint
            {
                Color = defaultColor,
                Style = SkPaintStyle.Stroke,
                StrokeWidth = 1.2f,
                IsAntialias = true
            };
            using var circleHaloPaint = new SkPaint
            {
                Color = (Options.IsDarkBackground ? SkiaSharp.SKColors.Black : SkiaSharp.SKColors.White).WithAlpha(230),
                Style = SkPaintStyle.Fill,
                IsAntialias = true
            };
            using var rectHalo = new SkPaint
            {
                Color = (Options.IsDarkBackground ? SkiaSharp.SKColors.Black : SkiaSharp.SKColors.White).WithAlpha(240),
                Style = SkPaintStyle.Stroke,
                StrokeWidth = 2.5f,
                IsAntialias = true
            };
            foreach (var handle in preview.Handles)
            {
                var point = ToCanvas(handle.Point);
                if (handle.Role is { } role)
                {
                    int roleaci = role switch
                    {
                        AdjustRole.Entry => 3,
                        AdjustRole.Exit => AdjustExitAci,
                        _ => AdjustBreakAci
                    };
                    // Break handles are drawn smaller than match handles: a 5.5 versus 7 pixel
                    // half-size.
                    var size = role == AdjustRole.Break ? 5.5f : 7f;
                    using var rolePaint = new SkPaint { Color = AciColor(roleaci, 255), Style = SkPaintStyle.Fill, IsAntialias = true };
                    if (handle.Locked)
                    {
                        // A locked handle: a square with a padlock beside it.
                        var rect = new SkRect(point.X - size, point.Y - size, point.X + size, point.Y + size);
                        canvas.DrawRect(rect, rolePaint);
                        canvas.DrawRect(rect, rectHalo);
                        using var padlock = new SkPaint
                        {
                            Color = defaultColor,
                            Style = SkPaintStyle.Stroke,
                            StrokeWidth = 1.4f,
                            IsAntialias = true
                        };
                        // The padlock sits just to the upper right of the square. It is a small
                        // body rectangle with a half-circle shackle drawn from 180 degrees through
                        // 180 degrees.
                        canvas.DrawRect(new SkRect(point.X + size, point.Y - size - 2, point.X + size + 7, point.Y - size + 4), padlock);
                        canvas.DrawArc(new SkRect(point.X + size + 1.2f, point.Y - size - 6, point.X + size + 5.8f, point.Y - size), 180, 180, false,
                            padlock);
                    }
                    else
                    {
                        canvas.DrawCircle(point, size, rolePaint);
                        canvas.DrawCircle(point, size, rectHalo);
                    }
                }
                else

                {
                    var rect = new SkRect(point.X - 5, point.Y - 5, point.X + 5, point.Y + 5);
                    // Handles without a role are filled only when they are fixed; otherwise they
                    // get a background-colored fill. Both get the same outline.
                    canvas.DrawRect(rect, handle.Fixed ? handlePaint : circleHaloPaint);
                    canvas.DrawRect(rect, handleOutline);
                }
            }
        }
        var status = preview.Status;
        if (status is { Length: > 0 })
        {
            using var back = new SkPaint
            {
                Color = Rendering.OverlayRenderer.DefaultTipBackground.WithAlpha(220), Style = SkPaintStyle.Fill
            };
            using var text = new SkPaint
            {
                Color = Rendering.OverlayRenderer.DefaultTipText,
                TextSize = 12f,
                IsAntialias = true,
                Typeface = SkTypeface.Default
            };
            // The tip box gets 6 pixels of padding on each side of the measured text. It is fixed
            // at the top left, from y 8 to 28, in canvas pixels.
            var width = text.MeasureText(status) + 12f;
            canvas.DrawRect(new SkRect(8, 8, 8 + width, 28), back);
            canvas.DrawText(status, 14, 23, text);
        }
    }
    #endregion

    #region Viewport motion notice
    /// <summary>Raised when the viewport's pose has changed since the last check.</summary>
    public event Action? ViewMovedByOthers
    {
        add => _viewChanged += value;
        remove => _viewChanged -= value;
    }

    /// <summary>Raised before the scene list is rebuilt.</summary>
    public event Action? DisplayListChanging
    {
        add => _displayListChanging += value;
        remove => _displayListChanging -= value;
    }

    /// <summary>Raised after the scene list is rebuilt.</summary>
    public event Action? DisplayListRebuilt
    {
        add => _displayListRebuilt += value;
        remove => _displayListRebuilt -= value;
    }

    private void NoticeViewMotion()
    {
        var snapshot = Viewport.Snapshot();
        // No event is raised while _liveDragging is set, but the snapshot is still updated. Motion during
        // that time is therefore absorbed and not reported later.
        var moved = !_liveDragging && snapshot != _liveView;
        _liveView = snapshot;
        if (moved) _viewChanged?.Invoke();
    }
    #endregion

    #region Live frame installation
    /// <summary>Sets the live frame and redraws the overlay.</summary>
    /// <remarks>
    /// The frame is set under the state lock, and <paramref name="onSet"/> runs inside the same
    /// lock so that whatever the caller installs alongside becomes visible in the same step.
    /// </remarks>
    internal void SetLiveFrame(LiveFrame frame, Action? onSet = null)
    {
        lock (_renderLock)
        {
            _liveFrame = frame;
            onSet?.Invoke();
        }
        // The redraw is requested after the lock is released, so invalidation never runs while the
        // state lock is held.
        InvalidateOverlay();
    }

    internal LiveFrame LiveFrame => _liveFrame;
    #endregion
}
