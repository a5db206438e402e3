/*
 * Defines the nested helper types CadCanvas uses to paint its transient overlay. OverlayLayer is a
 * child control that takes no hit tests. Its Render reads the host's current interaction state and
 * passes it to an OverlayOperation, which Avalonia's renderer runs as a custom draw operation.
 * That state covers the press-drag box, lasso points, hover and cycling entities, grips, rollover
 * text and aperture size. InputOverlay carries cursor, snap, rubber-band, corner and tip state,
 * and its corner can replace the plain drag box. ViewTransition holds the start and end pan/zoom
 * of an animated view change, with its start tick and duration, and compares by value over those
 * members.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.SceneGraph;
using SkiaSharp;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using JalteTia.Rendering;
using JalteTia.Core;
using JalteTia.Core.Commands;
using JalteTia.App.Services;
using JalteTia.Editor;
using JalteTia.Core.Dimension;
using JalteTia.Core.Document;
using JalteTia.Core.Entities;
using Point = Avalonia.Point;
using JalteTia.Core.Layers;
using JalteTia.IO.Dxf;
using JalteTia.IO.Pdf;
using JalteTia.Core.Plotting;
using JalteTia.Core.Diagnostics;
using JalteTia.Core.Geometry;
using JalteTia.Core.Text;
using JalteTia.Core.Blocks;
using JalteTia.Core.Display;
using JalteTia.Core.Edit;

namespace JalteTia.App.Controls;

/// <summary>
/// The drawing surface.
/// </summary>
public sealed partial class CadCanvas : Control
{
    private sealed partial class InputOverlay : IEquatable<InputOverlay>
    {
        /// <summary>
        /// Copies each backing field by plain assignment, so any reference-typed state, such as the
        /// tips or acquired markers, is shared with the original rather than duplicated.
        /// </summary>
        private InputOverlay(InputOverlay original)
        {
            _cursorStyle = original._cursorStyle;
            _snapMarker = original._snapMarker;
            _rubberLine = original._rubberLine;
            _cornerGuide = original._cornerGuide;
            _tips = original._tips;
            _trackingVectors = original._trackingVectors;
            _trackedPoint = original._trackedPoint;
            _acquiredMarkers = original._acquiredMarkers;
        }

        /// <summary>
        /// Lets callers unpack the five public properties with positional syntax; the tracking
        /// vectors, tracked point and acquired markers that the copy constructor carries are not
        /// produced here.
        /// </summary>
        public void Deconstruct(
            out CursorStyle Style,
            out (SKPoint At, SnapMarker Marker)? Snap,
            out (SKPoint From, SKPoint To)? Rubber,
            out (Point First, Point Second)? Corner,
            out CursorTips? Tips)
        {
            Style = this.Style;
            Snap = this.Snap;
            Rubber = this.Rubber;
            Corner = this.Corner;
            Tips = this.Tips;
        }
    }
    /// <summary>
    /// Two transitions are equal only when the type check passes and From, To, Start and DurationMs
    /// all match, so a restarted animation with a new Start tick counts as different.
    /// </summary>
    private sealed class ViewTransition : IEquatable<ViewTransition>
    {
        public ViewTransition((double X, double Y, double Zoom) From, (double X, double Y, double Zoom) To, long Start, double DurationMs)
        {
            this.From = From;
            this.To = To;
            this.Start = Start;
            this.DurationMs = DurationMs;
        }

        /// <summary>
        /// Feeds both Equals and GetHashCode so the type check and the hash stay consistent with
        /// each other.
        /// </summary>
        private Type EqualityContract => typeof(ViewTransition);

        public (double X, double Y, double Zoom) From { get; init; }

        public (double X, double Y, double Zoom) To { get; init; }

        public long Start { get; init; }

        public double DurationMs { get; init; }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("ViewTransition");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("From = ");
            builder.Append(From.ToString());
            builder.Append(", To = ");
            builder.Append(To.ToString());
            builder.Append(", Start = ");
            builder.Append(Start.ToString());
            builder.Append(", DurationMs = ");
            builder.Append(DurationMs.ToString());
            return true;
        }

        public static bool operator !=(ViewTransition? left, ViewTransition? right)
        {
            return !(left == right);
        }

        public static bool operator ==(ViewTransition? left, ViewTransition? right)
        {
            // The reference check comes first, so two nulls are equal, a null left side never
            // calls Equals, and a null left with a non-null right gives false.
            return (object?)left == right || (object?)left != null && left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Folds the type and each member into the hash with the same multiplier, so instances
            // that are equal under Equals hash alike.
            return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<(double X, double Y, double Zoom)>.Default.GetHashCode(From)) * -1521134295 + EqualityComparer<(double X, double Y, double Zoom)>.Default.GetHashCode(To)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Start)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(DurationMs);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as ViewTransition);
        }

        public bool Equals(ViewTransition? other)
        {
            // Doubles are compared with EqualityComparer, so two NaN zoom or duration values count
            // as equal here, unlike the == operator on doubles.
            return (object?)this == other || (object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<(double X, double Y, double Zoom)>.Default.Equals(From, other.From) && EqualityComparer<(double X, double Y, double Zoom)>.Default.Equals(To, other.To) && EqualityComparer<long>.Default.Equals(Start, other.Start) && EqualityComparer<double>.Default.Equals(DurationMs, other.DurationMs);
        }

        /// <summary>
        /// The tuples and scalars are value types, so the clone shares no mutable state with this
        /// instance.
        /// </summary>
        public ViewTransition Clone()
        {
            return new ViewTransition(this);
        }

        private ViewTransition(ViewTransition original)
        {
            From = original.From;
            To = original.To;
            Start = original.Start;
            DurationMs = original.DurationMs;
        }

        public void Deconstruct(out (double X, double Y, double Zoom) From, out (double X, double Y, double Zoom) To, out long Start, out double DurationMs)
        {
            From = this.From;
            To = this.To;
            Start = this.Start;
            DurationMs = this.DurationMs;
        }
    }

    /// <summary>
    /// Peer layer that paints the canvas overlay through a custom draw operation.
    /// </summary>
    private sealed class OverlayLayer : Control
    {
        private readonly CadCanvas _host;

        public OverlayLayer(CadCanvas host)
        {
            _host = host;
            IsHitTestVisible = false; // every event stays on CadCanvas
        }

        public override void Render(DrawingContext context)
        {
            var host = _host;
            // Probe is optional; when absent, no overlay timing mark is recorded.
            host.Probe?.Mark(ProbeMark.OverlayUi);
            (Point First, Point Second)? box = !host._lassoing && host._pressPoint is { } boxAnchor && host._lastPointer is { } boxCurrent
                ? ((Point, Point)?)(boxAnchor, boxCurrent)
                : null;
            // May be null when the host has no input overlay; each later use is null-conditional.
            InputOverlay? input = host.OverlayState();
            // A corner guide from the input overlay takes precedence over the press-drag box, even
            // while the pointer is down.
            if (input?.Corner is { } corner)
            {
                box = corner;
            }
            // The hover tint is only for cycling, where it says which
            // overlapping entity the cycle will hand the next click.
            var tinted = host._selection.Count == 0 && host._hoverCycleOrder.Count > 0
                ? host._hoverCycleOrder.ToArray()
                : Array.Empty<Entity>();
            // ToArray copies the points, so later edits to the host's lasso list do not alter what
            // this snapshot draws.
            var lasso = host._lassoing ? host._lassoPoints.ToArray() : Array.Empty<Point>();
            // Entities already in the selection get no hover highlight, which keeps the selection
            // styling in charge for them.
            Entity? hover = host._hoverEntity is { } h && !host._selectionSet.Contains(h) ? h : null;
            // Builds a fresh snapshot on every Render. Tinted takes the cycle order followed by
            // the selection, filtered by SceneRenderer.IsTinted. Rollover text is built only when
            // the rollover entity is also the hovered one. ApertureBox is zero unless the host
            // flag is on and the cursor style is Point.
            context.Custom(new OverlayOperation(
                host,
                new Rect(Bounds.Size),
                host.DisplayViewport(),
                tinted,
                host.CanvasPointer() ?? host._lastPointer,
                box,
                input)
            {
                Lasso = lasso,
                Hover = hover,
                Area = host.AreaPreview,
                Rollover = host._rolloverEntity is { } sit && sit == host._hoverEntity
                    ? RolloverText(sit, host._lastPointer is { } w ? host.ToWorld(w) : (Vector3d?)null)
                    : (ValueTuple<string, IReadOnlyList<(string, string)>>?)null,
                CyclingBadge = host.CyclingBadgeVisible,
                Tinted = host._hoverCycleOrder.Concat(host._selection).Where(SceneRenderer.IsTinted).ToArray(),
                GripTips = host.ActiveGripShellTips() ?? host.TransformTips(),
                HoverGrip = host._hoverGrip,
                HotGrip = host._hotGrip,
                ApertureBox = host.ApertureBox
                    && input?.Style == CursorStyle.Point
                        ? host.Drafting.Aperture
                        : 0,
            });
        }
    }

    /// <summary>UI snapshot recorded by CadCanvas for a custom draw operation.</summary>
    private sealed partial class OverlayOperation(
        CadCanvas host,
        Rect rect,
        Viewport view,
        Entity[] tinted,
        Point? pointer,
        (Point First, Point Second)? box,
        InputOverlay? input) : ICustomDrawOperation
    {
        // Render (CadCanvas.OverlayRender.cs) reads the snapshot through these fields.
        private readonly CadCanvas host = host;
        /// <summary>
        /// These fields and the init properties are fixed once the operation is built, so the draw
        /// pass reads a stable picture even if the host changes meanwhile.
        /// </summary>
        private readonly Viewport _view = view;
        private readonly Entity[] _tinted = tinted;
        private readonly Point? _pointer = pointer;
        private readonly (Point First, Point Second)? _box = box;
        private readonly InputOverlay? _inputOverlay = input;
        /// <summary>
        /// Taken from the layer's size, so the rectangle always starts at the origin.
        /// </summary>
        public Rect Bounds { get; } = rect;
        public Point[] Lasso { get; init; } = Array.Empty<Point>();
        public Entity? Hover { get; init; }
        public IReadOnlyCollection<Entity> Area { get; init; } = Array.Empty<Entity>();
        public (string Parameters, IReadOnlyList<(string Swatch, string Command)> Commands)? Rollover { get; init; }
        public bool CyclingBadge { get; init; }
        public Entity[] Tinted { get; init; } = Array.Empty<Entity>();
        public CursorTips? GripTips { get; init; }
        public Vector3d? HoverGrip { get; init; }
        public Vector3d? HotGrip { get; init; }
        public int ApertureBox { get; init; }
        /// <summary>
        /// Always false, so pointer hit tests never land on the overlay drawing.
        /// </summary>
        public bool HitTest(Point p) => false;
        /// <summary>
        /// Always false, so no two snapshots ever compare equal, even when built from identical
        /// state.
        /// </summary>
        public bool Equals(ICustomDrawOperation? other) => false;

        /// <summary>
        /// Releases nothing; the host, entities and arrays it refers to are left untouched.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
