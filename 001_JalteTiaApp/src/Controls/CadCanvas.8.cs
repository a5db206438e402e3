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
            // Without a Skia lease there is no canvas to draw on, so the overlay is skipped for
            // this frame and nothing is drawn.
            if (context.TryGetFeature<ISkiaSharpApiLeaseFeature>() is not { } skia) return;
            using ISkiaSharpApiLease lease = skia.Lease();
            SKCanvas canvas = lease.SkCanvas;
            gGu.Probe?.Mark(ProbeMark.OverlayStart);
            // When Begin refuses, the method returns before the try block, so End is never called
            // for that attempt; End runs only after a successful Begin.
            if (!gGu.Begin()) return;
            try
            {
                gGu.Probe?.Mark(ProbeMark.OverlayLocked);
                // The timestamp is taken only when a probe is attached; with no probe, step stays
                // 0 and SectionMark returns before reading it.
                long step = gGu.Probe == null ? 0 : Stopwatch.GetTimestamp();
                // This Save is paired with the Restore at the end of the try block, so the clip
                // below never leaks into later drawing on the leased canvas.
                canvas.Save();
                canvas.ClipRect(SKRect.Create((float)Bounds.Width, (float)Bounds.Height));
                gGu.overlayRenderer.CrosshairColor = gGu.CrosshairColor ?? (gGu.Options.IsDarkBackground ? SKColors.White : SKColors.Black);
                DraftingSettings drafting = gGu.Drafting;
                LayoutFrame? layout = gGu.Layout;
                if (layout != null)
                {
                    // With an active viewport the frames are mapped through the paper viewport for
                    // the current control size; otherwise the model view is used.
                    Viewport view = layout.Active != null ? layout.PaperViewport(Bounds.Width, Bounds.Height) : gGV;
                    if (layout.ShowPrintableArea)
                    {
                        // An empty page setup falls back to the default page, so the printable
                        // area still has a frame to draw.
                        PageSetup page = layout.Layout.Page.IsEmpty ? PageSetup.Default() : layout.Layout.Page;
                        RgbColor printable = gGu.Options.PrintableAreaColor;
                        gGu.overlayRenderer.DrawPrintableArea(canvas, LayoutFrame.ScreenRect(view, page.Printable),
                            new SKColor(printable.R, printable.G, printable.B));
                    }
                    if (layout.Active is { } carried)
                        gGu.overlayRenderer.DrawActiveViewport(canvas, LayoutFrame.ScreenRect(view, carried.Bounds), new SKColor(0x3C, 0x3C, 0x3C));
                }
                // The view twist is in radians and negated for the canvas; for example a twist of
                // pi/2 gives -90 degrees.
                float twistDegrees = (float)(-gGV.Twist * 180.0 / Math.PI);
                if (gGu.sceneLayer is GpuSceneLayer)
                    // Names of images that have not loaded yet.
                    if (gGu.gpuView is { } missingView)
                    {
                        gGu.sceneOverlayRenderer.Options = gGu.Options;
                        gGu.sceneOverlayRenderer.DrawMissingImageNames(canvas, gGV, missingView);
                    }
                if (Tinted.Length != 0 && gGu.gpuView is { } tintedView)
                {
                    gGu.sceneOverlayRenderer.Options = gGu.Options;
                    gGu.sceneOverlayRenderer.DrawTint(canvas, gGV, tintedView, Tinted);
                }
                if (Hover is { } hover && gGu.gpuView is { } hoverView)
                {
                    gGu.sceneOverlayRenderer.Options = gGu.Options;
                    gGu.sceneOverlayRenderer.DrawHighlight(canvas, gGV, hoverView, [hover]);
                }
                // Window / Crossing pick area preview.
                if (Area.Count > 0 && gGu.gpuView is { } areaView)
                {
                    gGu.sceneOverlayRenderer.Options = gGu.Options;
                    gGu.sceneOverlayRenderer.DrawAreaPreview(canvas, gGV, areaView, Area);
                    // While the classification is still pending, repaint once more.
                    if (gGu.sceneOverlayRenderer.AreaPreviewPending)
                        Avalonia.Threading.Dispatcher.UIThread.Post(gGu.InvalidateOverlay, Avalonia.Threading.DispatcherPriority.Render);
                }
                SectionMark("OverlayAfterGroundAndDynamic", ref step);
                gGu.DrawTransientGeometry(canvas, gGV);
                SectionMark("OverlayAfterTransient", ref step);
                if (gGu.DynamicPoint is { } dyn)
                {
                    // The marker is drawn in model space or inside an active viewport, and is
                    // skipped on bare paper space.
                    if (layout == null || layout.Active != null)
                    {
                        SKPoint at = W2sPoint(dyn.X, dyn.Y);
                        gGu.overlayRenderer.DrawGeoMarker(canvas, at.X, at.Y);
                    }
                }
                if (gGu.StartPoint is { } start)
                {
                    SKPoint p = W2sPoint(start.X, start.Y);
                    gGu.overlayRenderer.DrawStartMark(canvas, p.X, p.Y);
                }
                // Bit 1 of the icon mode turns the icon on, and bit 2 allows it at the origin; on
                // paper space with no active viewport the paper icon is drawn in the lower-left
                // corner.
                if ((gGu.ucsIconMode & 1) != 0 && layout != null && layout.Active == null)
                    gGu.overlayRenderer.DrawPaperUcsIcon(canvas, 16, (float)Bounds.Height - 16, SKColors.Black);
                else if ((gGu.ucsIconMode & 1) != 0)
                {
                    var o = W2sPoint(0, 0);
                    // An origin outside the frame puts the icon in the corner instead.
                    bool inFrame = (gGu.ucsIconMode & 2) != 0 && o.X >= overlayInset && o.X <= Bounds.Width - 60 && o.Y >= 60 && o.Y <= Bounds.Height - 12;
                    // A twisted view moves the corner spot inward from 16 to 52 pixels, leaving
                    // room for the icon once it is rotated.
                    float x = inFrame ? o.X : (gGV.IsTwisted ? 52 : 16);
                    float y = inFrame ? o.Y : (gGV.IsTwisted ? (float)Bounds.Height - 52 : (float)Bounds.Height - 16);
                    canvas.Save();
                    canvas.RotateDegrees(twistDegrees, x, y);
                    gGu.overlayRenderer.DrawUcsIcon(canvas, x, y);
                    canvas.Restore();
                }
                if (gGu.preview is { } prev)
                {
                    canvas.Save();
                    SKMatrix previewMatrix = SceneRenderer.ViewMatrix(gGV, gGu.transientTwist);
                    canvas.Concat(ref previewMatrix);
                    // Outside layouts the preview uses alpha 220; inside a layout it uses
                    // overlayAlpha.
                    gGu.overlayRenderer.DrawPreview(canvas, prev, gGu.overlayRenderer.CrosshairColor.WithAlpha((byte)(gGu.Layout == null ? 220 : overlayAlpha)));
                    canvas.Restore();
                }
                if (gGu.bandPath is { } tail)
                {
                    gGu.overlayRenderer.DrawDottedPreview(canvas, SceneRenderer.ViewMatrix(gGV, gGu.bandTwist), tail, gGu.overlayRenderer.CrosshairColor);
                }
                if (gGu.removalPath is { } removal)
                {
                    gGu.overlayRenderer.DrawRemovalPreview(canvas, SceneRenderer.ViewMatrix(gGV, gGu.transientRemovalTwist), removal);
                    if (gGW is { } marq) gGu.overlayRenderer.DrawRemovalBadge(canvas, (float)marq.X, (float)marq.Y);
                }
                if (gGu.assistantGhost is { } ghost)
                {
                    gGu.overlayRenderer.DrawAssistantGhost(canvas, SceneRenderer.ViewMatrix(gGV, ghost.Origin), ghost.Added, ghost.Erased, ghost.Previous, ghost.Colors);
                }
                gGu.DrawDynamicGeometry(canvas, gGV);
                SectionMark("OverlayAfterDevelopment", ref step);
                // The anchor gizmo is drawn only in model space.
                if (layout == null) gGu.DrawAnchorGizmo(canvas, gGV);
                SectionMark("OverlayAfterDynamic", ref step);
                // Grips are skipped once the selection exceeds the grip object limit, which keeps
                // large selections from drawing a grip set for every object.
                if (gGv.Length != 0 && gGu.Options.ShowGrips && gGv.Length <= gGu.Options.GripObjectLimit)
                {
                    gGu.gripRenderer.DrawGrips(canvas, gGV, gGv, HoverGrip, HotGrip, gGu.gpuView);
                }
                SectionMark("OverlayBeforeSelectionBox", ref step);
                if (gGw is { } box)
                {
                    // Dragging right to left (end X less than start X) gives a crossing box; any
                    // other drag gives a window box, including when the two X values are equal.
                    var mode = box.Item2.X < box.Item1.X ? SelectionBoxMode.Crossing : SelectionBoxMode.Window;
                    gGu.overlayRenderer.DrawSelectionBox(canvas, new SKPoint((float)box.Item1.X, (float)box.Item1.Y), new SKPoint((float)box.Item2.X, (float)box.Item2.Y), mode);
                }
                // A lasso needs at least two points before it has a shape to draw.
                if (Lasso.Length > 1)
                {
                    var mode = IsCrossingLasso(Lasso) ? SelectionBoxMode.Crossing : SelectionBoxMode.Window;
                    gGu.overlayRenderer.DrawSelectionLasso(canvas, Lasso.Select(p => new SKPoint((float)p.X, (float)p.Y)).ToList(), mode);
                }
                if (gGX?.Rubber is { } rb) gGu.overlayRenderer.DrawRubberBand(canvas, rb.Item1, rb.Item2);
                // --- Input acquisition ---
                if (gGX is { } inp)
                {
                    SKRect frame = SKRect.Create((float)Bounds.Width, (float)Bounds.Height);
                    foreach (var (vStart, vEnd, solid) in inp.Vectors)
                        gGu.overlayRenderer.DrawTrackingVector(canvas, vStart, vEnd, frame, solid);
                    foreach (SKPoint p in inp.Acquired) gGu.overlayRenderer.DrawAcquired(canvas, p.X, p.Y);
                    // The tracked point is hidden while a snap is active, since the snap marker is
                    // drawn at that spot instead.
                    if (inp.Tracked is { } tp && inp.Snap == null)
                        gGu.overlayRenderer.DrawTrackedPoint(canvas, tp.X, tp.Y);
                }
                if (gGX?.Snap is { } hit)
                    gGu.overlayRenderer.DrawSnapMarker(canvas, hit.Item1.X, hit.Item1.Y, hit.Item2);
                // --- Cursor + aperture ---
                if (gGW is { } c)
                {
                    // Twisted screen: the cursor is rotated with the view.
                    if (gGV.IsTwisted)
                    {
                        // Under twist the cursor lines are sized to the screen diagonal, so after
                        // rotation they still reach every edge of the frame.
                        float diag = (float)Math.Sqrt(Bounds.Width * Bounds.Width + Bounds.Height * Bounds.Height);
                        canvas.Save();
                        // Rotating about the pixel center, the floored position plus 0.5, keeps
                        // the crosshair on the same pixel as the unrotated cursor.
                        canvas.RotateDegrees(twistDegrees, MathF.Floor((float)c.X) + 0.5f, MathF.Floor((float)c.Y) + 0.5f);
                        gGu.overlayRenderer.DrawCursor(canvas, (float)c.X, (float)c.Y, diag, diag, gGX?.Style ?? default(CursorStyle));
                        canvas.Restore();
                    }
                    else gGu.overlayRenderer.DrawCursor(canvas, (float)c.X, (float)c.Y, (float)Bounds.Width, (float)Bounds.Height, gGX?.Style ?? default(CursorStyle));
                    if (ApertureBox > 0) gGu.overlayRenderer.DrawApertureBox(canvas, (float)c.X, (float)c.Y, ApertureBox);
                    // Input tips first; else the grip tips; else the rollover.
                    CursorTips? tips = gGX?.Tips;
                    // Only one tip is drawn per frame, taken in the order input tips, grip tips,
                    // rollover; an empty input tip set falls through to the next one.
                    if (tips is { IsEmpty: false })
                        gGu.overlayRenderer.DrawCursorTips(canvas, (float)c.X, (float)c.Y, tips, SKRect.Create((float)Bounds.Width, (float)Bounds.Height));
                    else if (GripTips is { } grip)
                        gGu.overlayRenderer.DrawCursorTips(canvas, (float)c.X, (float)c.Y, grip, SKRect.Create((float)Bounds.Width, (float)Bounds.Height));
                    else if (Rollover is { } roll)
                        gGu.overlayRenderer.DrawRolloverTip(canvas, (float)c.X, (float)c.Y, roll.Item1, roll.Item2, SKRect.Create((float)Bounds.Width, (float)Bounds.Height));
                    if (CyclingBadge) gGu.overlayRenderer.DrawCyclingBadge(canvas, (float)c.X, (float)c.Y);
                }
                if (gGu.ShowDebugOverlay)
                {
                    using SKPaint paint = new() { Color = new SKColor(255, 255, 160), TextSize = overlayInset, IsAntialias = true };
                    using SKPaint bg = new() { Color = new SKColor(0, 0, 0, (byte)overlayAlpha) };
                    string dbg = gGu.DebugText();
                    // The background box is the measured text width plus overlayInset, which
                    // leaves a margin around the text.
                    canvas.DrawRect(4, 4, paint.MeasureText(dbg) + overlayInset, 20, bg);
                    canvas.DrawText(dbg, 10, 18, paint);
                }
                if (gGu.activeMapAttribution is { } credit)
                {
                    SKRect band = gGu.overlayRenderer.DrawMapAttribution(canvas, (float)Bounds.Width, (float)Bounds.Height, credit, gGu.mapAttributionEnabled, gGu.mapAttributionRects);
                    // The credit band is saved every frame, and reset to default when there is no
                    // credit, so its last known rectangle always matches what is shown.
                    gGu.MapAttributionRect = new Rect(band.Left, band.Top, band.Width, band.Height);
                }
                else gGu.MapAttributionRect = default;
                canvas.Restore();
            }
            finally
            {
                gGu.End();
            }
            // The flush runs after End, which keeps GPU submission out of the Begin/End span; it
            // is skipped when the lease has no GPU context.
            lease.GrContext?.Flush(true, true);
            gGu.Probe?.Mark(ProbeMark.OverlayEnd);
        }
        /// <summary>Close the interval since the previous section boundary and advance
        /// the step.</summary>
        private void SectionMark(string s, ref long step)
        {
            if (gGu.Probe == null) return;
            long now = Stopwatch.GetTimestamp();
            double ms = Stopwatch.GetElapsedTime(step, now).TotalMilliseconds;
            // Only sections that take longer than 20 ms are logged, together with the last
            // area-preview figures.
            if (ms > 20.0)
            {
                var area = gGu.sceneOverlayRenderer.LastAreaPreview;
                AppLog.Info(string.Create(CultureInfo.InvariantCulture,
                    $"{s}>{ms:F1}>{area.Item1:F1}>{area.Item2:F1}>{area.Item3}>{area.Item5}>{area.Item4} "));
            }
            // Step is advanced even when nothing is logged, so each interval covers only one
            // section.
            step = now;
        }
        private SKPoint W2sPoint(double x, double y)
        {
            var (sx, sy) = gGV.WorldToScreen(x, y);
            return new SKPoint((float)sx, (float)sy);
        }
    }
    /// <summary>Entity snapshot held in fixed-size chunks and enumerated as one
    /// sequence, without copying into a single array.</summary>
    private sealed class EntityChunks : IReadOnlyCollection<Entity>
    {
        private const int ChunkSize = 8192;
        private readonly Entity[][] _chunks;
        private readonly int _count;
        public EntityChunks(List<Entity> entities)
        {
            _count = entities.Count;
            // Ceiling division gives the number of chunks; for example 20000 entities make 3
            // chunks of 8192, 8192 and 3616, and an empty list makes none.
            _chunks = new Entity[(_count + ChunkSize - 1) / ChunkSize][];
            for (int c = 0; c < _chunks.Length; c++)
            {
                int from = c * ChunkSize;
                int n = Math.Min(ChunkSize, _count - from);
                _chunks[c] = new Entity[n];
                entities.CopyTo(from, _chunks[c], 0, n);
            }
        }
        public int Count => _count;
        /// <summary>ReferenceEquals chunk-wise against a live list.</summary>
        public bool SameAs(List<Entity> flat)
        {
            // A count mismatch returns early; after that the indexed walk cannot run past the end
            // of the list.
            if (flat.Count != _count) return false;
            int index = 0;
            foreach (Entity[] chunk in _chunks)
                foreach (Entity entity in chunk)
                    if (!ReferenceEquals(entity, flat[index++])) return false;
            return true;
        }
        public IEnumerator<Entity> GetEnumerator()
        {
            foreach (Entity[] chunk in _chunks)
                foreach (Entity entity in chunk) yield return entity;
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    /// <summary>Value identity of a dynamic-input mode.</summary>
    private readonly struct DynamicMode(bool polar, Vector3d origin, bool rectangle = false) : IEquatable<DynamicMode>
    {
        public bool Polar { get; init; } = polar;
        public Vector3d Origin { get; init; } = origin;
        public bool Rectangle { get; init; } = rectangle;
        public override string ToString()
        {
            System.Text.StringBuilder sb = new();
            sb.Append("DynamicMode { ");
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
            // Fields are combined with the multiplier -1521134295 in declaration order, and the
            // same three fields are compared in Equals, so equal modes always hash alike.
            return (((EqualityComparer<bool>.Default.GetHashCode(Polar) * -1521134295) + EqualityComparer<Vector3d>.Default.GetHashCode(Origin)) * -1521134295) + EqualityComparer<bool>.Default.GetHashCode(Rectangle);
        }
        public override bool Equals(object? obj)
        {
            return obj is DynamicMode mode && Equals(mode);
        }
        public bool Equals(DynamicMode other)
        {
            return EqualityComparer<bool>.Default.Equals(Polar, other.Polar) && EqualityComparer<Vector3d>.Default.Equals(Origin, other.Origin) && EqualityComparer<bool>.Default.Equals(Rectangle, other.Rectangle);
        }

        public void Deconstruct(out bool polar, out Vector3d origin, out bool rectangle)
        {
            polar = Polar;
            origin = Origin;
            rectangle = Rectangle;
        }
    }
}
