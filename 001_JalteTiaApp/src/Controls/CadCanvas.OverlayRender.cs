/*
 * Draws the interactive overlay on top of the scene through a leased SkiaSharp canvas, and defines
 * two private helper types. Render runs only when the backend offers a Skia lease and the host's
 * render lock can be entered. It then paints layout frames, previews, highlights, markers, grips,
 * selection shapes, input tracking, the cursor with its tips, debug text and map attribution, in a
 * fixed order so that later items land on top. When a probe is attached, SectionMark times each
 * stretch between labelled points and logs any stretch slower than 20 ms. EntityChunks keeps a
 * chunked snapshot of an entity list and can check it by reference against a live list, and
 * DynamicMode is a value-equality key for a dynamic-input mode.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using JalteTia.Rendering;
using JalteTia.App.Controls.Scene;
using Avalonia.Skia;
using SkiaSharp;
using Avalonia.Threading;
using JalteTia.App.Services;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Drafting;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace JalteTia.App.Controls;

public sealed partial class CadCanvas : Control
{
    private sealed partial class OverlayOperation : ICustomDrawOperation
    {
        public void Render(ImmediateDrawingContext context)
        {
            // A backend without the Skia lease feature gets no overlay at all; the lease is
            // disposed when Render returns.
            if (context.TryGetFeature<ISkiaSharpApiLeaseFeature>() is not { } skia) return;
            using ISkiaSharpApiLease lease = skia.Lease();
            SKCanvas canvas = lease.SkCanvas;
            host.Probe?.Mark(ProbeMark.OverlayStart);
            // If the lock is busy, this frame's overlay is skipped entirely, so neither the flush
            // nor the OverlayEnd probe mark happens.
            if (!host.TryEnterRenderLock()) return;
            try
            {
                host.Probe?.Mark(ProbeMark.OverlayLocked);
                // The timestamp is taken only with a probe attached; SectionMark returns before
                // reading step when there is none, so the 0 is never used.
                long step = host.Probe == null ? 0 : Stopwatch.GetTimestamp();
                canvas.Save();
                // This Save is paired with the Restore near the end, and the clip keeps everything
                // inside the control's bounds.
                canvas.ClipRect(SKRect.Create((float)Bounds.Width, (float)Bounds.Height));
                // An explicit crosshair colour wins; otherwise it is white on a dark background
                // and black on a light one. It is set before any drawing because the preview
                // colours below are derived from it.
                host._overlay.CrosshairColor = host.CrosshairColor ?? (host.Options.IsDarkBackground ? SKColors.White : SKColors.Black);
                DraftingSettings drafting = host.Drafting;
                LayoutFrame? layout = host.Layout;
                if (layout != null)
                {
                    // Paper-space frames use the layout's paper viewport when a viewport is
                    // active, and otherwise the operation's own view.
                    Viewport view = layout.Active != null ? layout.PaperViewport(Bounds.Width, Bounds.Height) : _view;
                    if (layout.ShowPrintableArea)
                    {
                        // An empty page setup falls back to PageSetup.Default(), so a printable
                        // area is still shown.
                        PageSetup page = layout.Layout.Page.IsEmpty ? PageSetup.Default() : layout.Layout.Page;
                        RgbColor printable = host.Options.PrintableAreaColor;
                        host._overlay.DrawPrintableArea(canvas, LayoutFrame.ScreenRect(view, page.Printable),
                            new SKColor(printable.R, printable.G, printable.B));
                    }
                    if (layout.Active is { } carried)
                        host._overlay.DrawActiveViewport(canvas, LayoutFrame.ScreenRect(view, carried.Bounds), new SKColor(0x3C, 0x3C, 0x3C));
                }
                // Twist is in radians and is negated for RotateDegrees; a twist of π/2 becomes -90
                // degrees.
                float twistDegrees = (float)(-_view.Twist * 180.0 / Math.PI);
                // The nested if means missing-image names are drawn here only when the scene layer
                // is a GpuSceneLayer and a display list exists.
                if (host._sceneLayer is GpuSceneLayer)
                    // Names of images that have not loaded yet.
                    if (host._displayList is { } missingView)
                    {
                        // Options are reassigned before each preview-scene call so it draws with
                        // the host's current settings.
                        host._previewScene.Options = host.Options;
                        host._previewScene.DrawMissingImageNames(canvas, _view, missingView);
                    }
                if (Tinted.Length != 0 && host._displayList is { } tintedView)
                {
                    host._previewScene.Options = host.Options;
                    host._previewScene.DrawTint(canvas, _view, tintedView, Tinted);
                }
                // The hover highlight comes after the tint, so a hovered object shows over its
                // tint.
                if (Hover is { } hover && host._displayList is { } hoverView)
                {
                    host._previewScene.Options = host.Options;
                    host._previewScene.DrawHighlight(canvas, _view, hoverView, [hover]);
                }
                // Window / Crossing pick area preview.
                if (Area.Count > 0 && host._displayList is { } areaView)
                {
                    host._previewScene.Options = host.Options;
                    host._previewScene.DrawAreaPreview(canvas, _view, areaView, Area);
                    // While the classification is still pending, repaint once more.
                    if (host._previewScene.AreaPreviewPending)
                        Avalonia.Threading.Dispatcher.UIThread.Post(host.InvalidateOverlay, Avalonia.Threading.DispatcherPriority.Render);
                }
                SectionMark("OverlayAfterGroundAndDynamic", ref step);
                host.DrawLiveFrame(canvas, _view);
                SectionMark("OverlayAfterTransient", ref step);
                if (host.GeoMarker is { } dyn)
                {
                    // The geo marker is shown in model space or inside an active viewport, and is
                    // hidden on the bare paper sheet.
                    if (layout == null || layout.Active != null)
                    {
                        SKPoint at = W2sPoint(dyn.X, dyn.Y);
                        host._overlay.DrawGeoMarker(canvas, at.X, at.Y);
                    }
                }
                if (host.StartMark is { } start)
                {
                    SKPoint p = W2sPoint(start.X, start.Y);
                    host._overlay.DrawStartMark(canvas, p.X, p.Y);
                }
                // Bit 1 of _ucsIcon turns the icon on. On a paper sheet with no active viewport,
                // the paper icon is drawn 16 px in from the bottom-left corner.
                if ((host._ucsIcon & 1) != 0 && layout != null && layout.Active == null)
                    host._overlay.DrawPaperUcsIcon(canvas, 16, (float)Bounds.Height - 16, SKColors.Black);
                else if ((host._ucsIcon & 1) != 0)
                {
                    var o = W2sPoint(0, 0);
                    // An origin outside the frame puts the icon in the corner instead.
                    bool inFrame = (host._ucsIcon & 2) != 0 && o.X >= overlayInset && o.X <= Bounds.Width - 60 && o.Y >= 60 && o.Y <= Bounds.Height - 12;
                    // Outside the frame the corner anchor is (16, H−16), or (52, H−52) when
                    // twisted, leaving room for the rotated icon.
                    float x = inFrame ? o.X : (_view.IsTwisted ? 52 : 16);
                    float y = inFrame ? o.Y : (_view.IsTwisted ? (float)Bounds.Height - 52 : (float)Bounds.Height - 16);
                    canvas.Save();
                    // Rotating about the icon's anchor makes it follow the view twist without
                    // moving its position.
                    canvas.RotateDegrees(twistDegrees, x, y);
                    host._overlay.DrawUcsIcon(canvas, x, y);
                    canvas.Restore();
                }
                if (host._previewPath is { } prev)
                {
                    canvas.Save();
                    // The preview path is kept relative to _previewOrigin; the view matrix maps it
                    // to screen, and Restore undoes the Concat.
                    SKMatrix previewMatrix = SceneRenderer.ViewMatrix(_view, host._previewOrigin);
                    canvas.Concat(ref previewMatrix);
                    // The preview is drawn in the crosshair colour, with alpha 220 in model space
                    // and overlayAlpha in a layout.
                    host._overlay.DrawPreview(canvas, prev, host._overlay.CrosshairColor.WithAlpha((byte)(host.Layout == null ? 220 : overlayAlpha)));
                    canvas.Restore();
                }
                if (host._dragPath is { } tail)
                {
                    // Here the matrix is passed to the draw call instead of being concatenated
                    // onto the canvas.
                    host._overlay.DrawDottedPreview(canvas, SceneRenderer.ViewMatrix(_view, host._dragOrigin), tail, host._overlay.CrosshairColor);
                }
                if (host._ghostPath is { } removal)
                {
                    host._overlay.DrawRemovalPreview(canvas, SceneRenderer.ViewMatrix(_view, host._ghostOrigin), removal);
                    // The removal badge follows the pointer and is drawn only while a pointer
                    // position is known.
                    if (_pointer is { } marq) host._overlay.DrawRemovalBadge(canvas, (float)marq.X, (float)marq.Y);
                }
                if (host._assistantGhost is { } ghost)
                {
                    host._overlay.DrawAssistantGhost(canvas, SceneRenderer.ViewMatrix(_view, ghost.Origin), ghost.Added, ghost.Erased, ghost.Previous, ghost.Colors);
                }
                host.RenderDivisionOverlay(canvas, _view);
                SectionMark("OverlayAfterDevelopment", ref step);
                // Pick-under feedback is drawn only in model space.
                if (layout == null) host.DrawPickUnder(canvas, _view);
                SectionMark("OverlayAfterDynamic", ref step);
                // Grips appear only when enabled and the selection is within the limit; with a
                // limit of 100 and 150 selected objects, none are drawn.
                if (_tinted.Length != 0 && host.Options.ShowGrips && _tinted.Length <= host.Options.GripObjectLimit)
                {
                    host._grips.DrawGrips(canvas, _view, _tinted, HoverGrip, HotGrip, host._displayList);
                }
                SectionMark("OverlayBeforeSelectionBox", ref step);
                if (_box is { } box)
                {
                    // Dragging right-to-left (end X less than start X) gives a crossing box, and
                    // left-to-right gives a window box.
                    var mode = box.Item2.X < box.Item1.X ? SelectionBoxMode.Crossing : SelectionBoxMode.Window;
                    host._overlay.DrawSelectionBox(canvas, new SKPoint((float)box.Item1.X, (float)box.Item1.Y), new SKPoint((float)box.Item2.X, (float)box.Item2.Y), mode);
                }
                // A lasso needs at least two points before it can be drawn.
                if (Lasso.Length > 1)
                {
                    var mode = IsCrossingLasso(Lasso) ? SelectionBoxMode.Crossing : SelectionBoxMode.Window;
                    host._overlay.DrawSelectionLasso(canvas, Lasso.Select(p => new SKPoint((float)p.X, (float)p.Y)).ToList(), mode);
                }
                if (_inputOverlay?.Rubber is { } rb) host._overlay.DrawRubberBand(canvas, rb.Item1, rb.Item2);
                // --- Input acquisition ---
                if (_inputOverlay is { } inp)
                {
                    SKRect frame = SKRect.Create((float)Bounds.Width, (float)Bounds.Height);
                    foreach (var (vStart, vEnd, solid) in inp.Vectors)
                        host._overlay.DrawTrackingVector(canvas, vStart, vEnd, frame, solid);
                    foreach (SKPoint p in inp.Acquired) host._overlay.DrawAcquired(canvas, p.X, p.Y);
                    // The tracked point is left out while a snap marker is present, since the snap
                    // marker drawn next takes its place.
                    if (inp.Tracked is { } tp && inp.Snap == null)
                        host._overlay.DrawTrackedPoint(canvas, tp.X, tp.Y);
                }
                if (_inputOverlay?.Snap is { } hit)
                    host._overlay.DrawSnapMarker(canvas, hit.Item1.X, hit.Item1.Y, hit.Item2);
                // --- Cursor + aperture ---
                if (_pointer is { } c)
                {
                    // Twisted screen: the cursor is rotated with the view.
                    if (_view.IsTwisted)
                    {
                        // When twisted, the crosshair arms use the control's diagonal so the
                        // rotated lines still reach the corners; an 800×600 control gives 1000.
                        float diag = (float)Math.Sqrt(Bounds.Width * Bounds.Width + Bounds.Height * Bounds.Height);
                        canvas.Save();
                        // The pivot is the pixel centre (floor + 0.5), which keeps the rotated
                        // cursor aligned with the pixel under the pointer.
                        canvas.RotateDegrees(twistDegrees, MathF.Floor((float)c.X) + 0.5f, MathF.Floor((float)c.Y) + 0.5f);
                        host._overlay.DrawCursor(canvas, (float)c.X, (float)c.Y, diag, diag, _inputOverlay?.Style ?? default(CursorStyle));
                        canvas.Restore();
                    }
                    else host._overlay.DrawCursor(canvas, (float)c.X, (float)c.Y, (float)Bounds.Width, (float)Bounds.Height, _inputOverlay?.Style ?? default(CursorStyle));
                    // The aperture box is drawn only when its size is positive.
                    if (ApertureBox > 0) host._overlay.DrawApertureBox(canvas, (float)c.X, (float)c.Y, ApertureBox);
                    // Input tips first; else the grip tips; else the rollover.
                    CursorTips? tips = _inputOverlay?.Tips;
                    // An empty input tip set counts as absent, so grip tips or the rollover can
                    // show instead.
                    if (tips is { IsEmpty: false })
                        host._overlay.DrawCursorTips(canvas, (float)c.X, (float)c.Y, tips, SKRect.Create((float)Bounds.Width, (float)Bounds.Height));
                    else if (GripTips is { } grip)
                        host._overlay.DrawCursorTips(canvas, (float)c.X, (float)c.Y, grip, SKRect.Create((float)Bounds.Width, (float)Bounds.Height));
                    else if (Rollover is { } roll)
                        host._overlay.DrawRolloverTip(canvas, (float)c.X, (float)c.Y, roll.Item1, roll.Item2, SKRect.Create((float)Bounds.Width, (float)Bounds.Height));
                    if (CyclingBadge) host._overlay.DrawCyclingBadge(canvas, (float)c.X, (float)c.Y);
                }
                // The text is measured so that the dark backdrop is the text width plus
                // overlayInset.
                if (host.ShowDebugOverlay)
                {
                    using SKPaint paint = new() { Color = new SKColor(255, 255, 160), TextSize = overlayInset, IsAntialias = true };
                    using SKPaint bg = new() { Color = new SKColor(0, 0, 0, (byte)overlayAlpha) };
                    string dbg = host.FrameStatsText();
                    canvas.DrawRect(4, 4, paint.MeasureText(dbg) + overlayInset, 20, bg);
                    canvas.DrawText(dbg, 10, 18, paint);
                }
                if (host._mapAttribution is { } credit)
                {
                    // The returned band is stored on the host so it knows where the attribution
                    // lies; it is reset to default when there is no attribution.
                    SKRect band = host._overlay.DrawMapAttribution(canvas, (float)Bounds.Width, (float)Bounds.Height, credit, host._mapOnDarkImagery, host._mapObstacles);
                    host.MapAttributionRect = new Rect(band.Left, band.Top, band.Width, band.Height);
                }
                else host.MapAttributionRect = default;
                canvas.Restore();
            }
            finally
            {
                // The lock is released even if drawing throws.
                host.ExitRenderLock();
            }
            // The flush happens after the lock is released; GrContext can be null, in which case
            // nothing is flushed.
            lease.GrContext?.Flush(true, true);
            host.Probe?.Mark(ProbeMark.OverlayEnd);
        }
        /// <summary>Close the interval since the previous section boundary and advance
        /// the step.</summary>
        private void SectionMark(string s, ref long step)
        {
            // With no probe attached this does nothing, so timing costs nothing in normal runs.
            if (host.Probe == null) return;
            long now = Stopwatch.GetTimestamp();
            double ms = Stopwatch.GetElapsedTime(step, now).TotalMilliseconds;
            // Only stretches over 20 ms are logged. Fields are joined by '>' in invariant culture,
            // with the last area-preview values appended in the order 1, 2, 3, 5, 4.
            if (ms > 20.0)
            {
                var area = host._previewScene.LastAreaPreview;
                AppLog.Info(string.Create(CultureInfo.InvariantCulture,
                    $"{s}>{ms:F1}>{area.Item1:F1}>{area.Item2:F1}>{area.Item3}>{area.Item5}>{area.Item4} "));
            }
            // Step advances even when nothing is logged, so each stretch is measured only from the
            // previous mark.
            step = now;
        }
        private SKPoint W2sPoint(double x, double y)
        {
            // World coordinates are mapped through the operation's own view, so this is not
            // correct for the paper viewport used above.
            var (sx, sy) = _view.WorldToScreen(x, y);
            return new SKPoint((float)sx, (float)sy);
        }
    }
    /// <summary>Entity snapshot held in fixed-size chunks and enumerated as one
    /// sequence, without copying into a single array.</summary>
    private sealed class EntityChunks : IReadOnlyCollection<Entity>
    {
        /// <summary>
        /// The fixed chunk length means no single array has to hold the whole entity list.
        /// </summary>
        private const int ChunkSize = 8192;
        private readonly Entity[][] _chunks;
        private readonly int _count;
        /// <summary>True when the chunks hold exactly these entities in this order.</summary>
        public bool Matches(List<Entity> entities)
        {
            // A count mismatch returns false before any element is compared. Matches walks the
            // chunks through the enumerator, giving the same answer as SameAs.
            if (entities.Count != _count) return false;
            int i = 0;
            foreach (var e in this)
                if (!ReferenceEquals(e, entities[i++])) return false;
            return true;
        }

        public EntityChunks(List<Entity> entities)
        {
            _count = entities.Count;
            // This is a ceiling division. For example, 20000 entities give (20000+8191)/8192 = 3
            // chunks of 8192, 8192 and 3616, and 0 entities give no chunks and an empty
            // enumeration.
            _chunks = new Entity[(_count + ChunkSize - 1) / ChunkSize][];
            for (int c = 0; c < _chunks.Length; c++)
            {
                int from = c * ChunkSize;
                int n = Math.Min(ChunkSize, _count - from);
                _chunks[c] = new Entity[n];
                // Only references are copied, so the snapshot shares the entity objects with the
                // source list.
                entities.CopyTo(from, _chunks[c], 0, n);
            }
        }
        public int Count => _count;
        /// <summary>ReferenceEquals chunk-wise against a live list.</summary>
        public bool SameAs(List<Entity> flat)
        {
            if (flat.Count != _count) return false;
            int index = 0;
            // SameAs indexes the arrays directly and stops at the first entity that differs by
            // reference.
            foreach (Entity[] chunk in _chunks)
                foreach (Entity entity in chunk)
                    if (!ReferenceEquals(entity, flat[index++])) return false;
            return true;
        }
        public IEnumerator<Entity> GetEnumerator()
        {
            // Entities are yielded chunk by chunk, in the same order as the source list.
            foreach (Entity[] chunk in _chunks)
                foreach (Entity entity in chunk) yield return entity;
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    /// <summary>Value identity of a dynamic-input mode.</summary>
    private readonly struct DynamicMode(bool polar, Vector3d origin, bool rectangle = false) : IEquatable<DynamicMode>
    {
        /// <summary>
        /// Each primary-constructor parameter initialises an init-only property, so a mode can be
        /// copied with a `with` expression.
        /// </summary>
        public bool Polar { get; init; } = polar;
        public Vector3d Origin { get; init; } = origin;
        public bool Rectangle { get; init; } = rectangle;
        public override string ToString()
        {
            System.Text.StringBuilder sb = new();
            sb.Append("DynamicMode { ");
            // PrintMembers always returns true, which gives output like "DynamicMode { Polar =
            // True, Origin = …, Rectangle = False }".
            if (PrintMembers(sb)) sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }
        private bool PrintMembers(System.Text.StringBuilder sb)
        {
            sb.Append("Polar = ");
            sb.Append(Polar.ToString());
            sb.Append(", ");
            sb.Append("Origin = ");
            sb.Append(Origin.ToString());
            sb.Append(", ");
            sb.Append("Rectangle = ");
            sb.Append(Rectangle.ToString());
            return true;
        }
        public static bool operator !=(DynamicMode left, DynamicMode right) => !(left == right);
        public static bool operator ==(DynamicMode left, DynamicMode right) => left.Equals(right);
        public override int GetHashCode()
        {
            // Polar, Origin and Rectangle are combined in that order with a fixed multiplier, so
            // modes that are equal by Equals get the same hash.
            return (((EqualityComparer<bool>.Default.GetHashCode(Polar) * -1521134295) + EqualityComparer<Vector3d>.Default.GetHashCode(Origin)) * -1521134295) + EqualityComparer<bool>.Default.GetHashCode(Rectangle);
        }
        public override bool Equals(object? obj)
        {
            return obj is DynamicMode mode && Equals(mode);
        }
        public bool Equals(DynamicMode other)
        {
            // Origin is compared with Vector3d's default equality, so origins must match exactly
            // for two modes to be equal.
            return EqualityComparer<bool>.Default.Equals(Polar, other.Polar) && EqualityComparer<Vector3d>.Default.Equals(Origin, other.Origin) && EqualityComparer<bool>.Default.Equals(Rectangle, other.Rectangle);
        }

        /// <summary>
        /// This allows positional deconstruction, for example `var (polar, origin, rectangle) =
        /// mode`.
        /// </summary>
        public void Deconstruct(out bool polar, out Vector3d origin, out bool rectangle)
        {
            polar = Polar;
            origin = Origin;
            rectangle = Rectangle;
        }
    }
}
