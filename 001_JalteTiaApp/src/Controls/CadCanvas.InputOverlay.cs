using Avalonia;
using JalteTia.Rendering;
using SkiaSharp;
using Point = Avalonia.Point;

namespace JalteTia.App.Controls;

public sealed partial class CadCanvas
{
    /// <summary>
    /// One snapshot of the point-entry overlay: cursor style, snap marker, rubber band, corner guide
    /// and tips, plus the tracking vectors, the tracked point and the acquired markers. Compared by
    /// content, like a record.
    /// </summary>
    private sealed partial class InputOverlay
    {
        private CursorStyle _cursorStyle;
        private (SKPoint At, SnapMarker Marker)? _snapMarker;
        private (SKPoint From, SKPoint To)? _rubberLine;
        private (Point First, Point Second)? _cornerGuide;
        private CursorTips? _tips;
        private IReadOnlyList<(SKPoint Start, SKPoint End, bool Solid)> _trackingVectors = [];
        private SKPoint? _trackedPoint;
        private IReadOnlyList<SKPoint> _acquiredMarkers = [];

        /// <summary>
        /// Vectors, Tracked and Acquired are not constructor parameters. They start as empty lists
        /// and null, and are set only through their init accessors in an object initializer.
        /// </summary>
        public InputOverlay(CursorStyle Style, (SKPoint At, SnapMarker Marker)? Snap, (SKPoint From, SKPoint To)? Rubber,
            (Point First, Point Second)? Corner, CursorTips? Tips)
        {
            _cursorStyle = Style;
            _snapMarker = Snap;
            _rubberLine = Rubber;
            _cornerGuide = Corner;
            _tips = Tips;
        }

        /// <summary>
        /// The init-only accessors keep a snapshot fixed once it is built, so equality and the hash
        /// cannot change while an overlay is stored.
        /// </summary>
        public CursorStyle Style { get => _cursorStyle; init => _cursorStyle = value; }
        public (SKPoint At, SnapMarker Marker)? Snap { get => _snapMarker; init => _snapMarker = value; }
        public (SKPoint From, SKPoint To)? Rubber { get => _rubberLine; init => _rubberLine = value; }
        public (Point First, Point Second)? Corner { get => _cornerGuide; init => _cornerGuide = value; }
        public CursorTips? Tips { get => _tips; init => _tips = value; }
        public IReadOnlyList<(SKPoint Start, SKPoint End, bool Solid)> Vectors { get => _trackingVectors; init => _trackingVectors = value; }
        public SKPoint? Tracked { get => _trackedPoint; init => _trackedPoint = value; }
        public IReadOnlyList<SKPoint> Acquired { get => _acquiredMarkers; init => _acquiredMarkers = value; }

        public InputOverlay Clone() => new(this);

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the same instance returns true at once. Otherwise
        /// all eight fields must match, and a null other gives false.
        /// </summary>
        public bool Equals(InputOverlay? other) =>
            ReferenceEquals(this, other) || other is not null
            && _cursorStyle == other._cursorStyle && Nullable.Equals(_snapMarker, other._snapMarker) && Nullable.Equals(_rubberLine, other._rubberLine)
            && Nullable.Equals(_cornerGuide, other._cornerGuide) && Equals(_tips, other._tips) && Equals(_trackingVectors, other._trackingVectors)
            && Nullable.Equals(_trackedPoint, other._trackedPoint) && Equals(_acquiredMarkers, other._acquiredMarkers);

        public override bool Equals(object? obj) => Equals(obj as InputOverlay);

        /// <summary>
        /// This combines the same eight fields that Equals compares, so equal overlays hash alike.
        /// HashCode.Combine takes at most eight values, so a ninth field would need HashCode.Add.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(_cursorStyle, _snapMarker, _rubberLine, _cornerGuide, _tips, _trackingVectors, _trackedPoint, _acquiredMarkers);
    }
}
