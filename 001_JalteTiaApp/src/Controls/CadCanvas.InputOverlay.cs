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
        private CursorStyle gGO;
        private (SKPoint At, SnapMarker Marker)? gGo;
        private (SKPoint From, SKPoint To)? gGP;
        private (Point First, Point Second)? gGp;
        private CursorTips? gGQ;
        private IReadOnlyList<(SKPoint Start, SKPoint End, bool Solid)> gGq = [];
        private SKPoint? gGR;
        private IReadOnlyList<SKPoint> gGr = [];

        public InputOverlay(CursorStyle Style, (SKPoint At, SnapMarker Marker)? Snap, (SKPoint From, SKPoint To)? Rubber,
            (Point First, Point Second)? Corner, CursorTips? Tips)
        {
            gGO = Style;
            gGo = Snap;
            gGP = Rubber;
            gGp = Corner;
            gGQ = Tips;
        }

        public CursorStyle Style { get => gGO; init => gGO = value; }
        public (SKPoint At, SnapMarker Marker)? Snap { get => gGo; init => gGo = value; }
        public (SKPoint From, SKPoint To)? Rubber { get => gGP; init => gGP = value; }
        public (Point First, Point Second)? Corner { get => gGp; init => gGp = value; }
        public CursorTips? Tips { get => gGQ; init => gGQ = value; }
        public IReadOnlyList<(SKPoint Start, SKPoint End, bool Solid)> Vectors { get => gGq; init => gGq = value; }
        public SKPoint? Tracked { get => gGR; init => gGR = value; }
        public IReadOnlyList<SKPoint> Acquired { get => gGr; init => gGr = value; }

        public InputOverlay Clone() => new(this);

        public bool Equals(InputOverlay? other) =>
            ReferenceEquals(this, other) || other is not null
            && gGO == other.gGO && Nullable.Equals(gGo, other.gGo) && Nullable.Equals(gGP, other.gGP)
            && Nullable.Equals(gGp, other.gGp) && Equals(gGQ, other.gGQ) && Equals(gGq, other.gGq)
            && Nullable.Equals(gGR, other.gGR) && Equals(gGr, other.gGr);

        public override bool Equals(object? obj) => Equals(obj as InputOverlay);

        public override int GetHashCode() => HashCode.Combine(gGO, gGo, gGP, gGp, gGQ, gGq, gGR, gGr);
    }
}
