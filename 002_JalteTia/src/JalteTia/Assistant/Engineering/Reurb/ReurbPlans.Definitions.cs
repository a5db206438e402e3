/*
 * Shared tables, colors, helpers and small records for laying out and drawing plan sheets. The
 * helpers take their contexts by ref and read only what they need: the canvas and path for
 * stroking, the obstacle rings and offset for edge tests, and the scene's property links and book
 * for setback checks. PlanTransform turns a chosen scale into a zoom factor.
 */
using System.Globalization;
using Localization;
using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbPlans
{
    /// <summary>
    /// Resolved once when the type initializes; GetCultureInfo throws if the looked-up name is not
    /// a known culture.
    /// </summary>
    private static readonly CultureInfo ScaleCulture = CultureInfo.GetCultureInfo(StringTable.kc());

    /// <summary>
    /// Scale denominators, ascending from 1:50 to 1:50000.
    /// </summary>
    private static readonly int[] scaleSteps =
    [
        50, 75, 100, 125, 150, 200, 250, 300, 400, 500, 750, 1000,
        1250, 1500, 2000, 2500, 3000, 4000, 5000, 7500, 10000, 15000, 20000, 25000, 50000
    ];

    /// <summary>
    /// Candidate grid spacings, ascending.
    /// </summary>
    private static readonly double[] gridSteps =
        [1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000, 5000];

    /// <summary>
    /// Six light tints, each with alpha 140 of 255 so overlapping areas stay visible.
    /// </summary>
    private static readonly SKColor[] HitPalette =
    [
        new(255, 220, 200, 140),
        new(200, 220, 255, 140),
        new(220, 255, 200, 140),
        new(255, 230, 180, 140),
        new(230, 200, 255, 140),
        new(200, 255, 240, 140)
    ];

    /// <summary>
    /// Alpha 7 of 255, so the box fill is barely visible.
    /// </summary>
    public static readonly SKColor BoxFill = new(0, 0, 0, 7);
    public static readonly SKColor BoxLine = new(74, 74, 74);
    public static readonly SKColor BandFill = new(0, 0, 0, 20);
    public static readonly SKColor BandHatch = new(0, 0, 0, 64);
    public static readonly SKColor LabelInk = new(94, 94, 94);

    public static readonly SKColor PropertyFill = new(0, 0, 0, 22);
    public static readonly SKColor PropertyHatch = new(0, 0, 0, 82);

    /// <summary>
    /// A coarser ascending subset of scale denominators.
    /// </summary>
    private static readonly IReadOnlyList<int> UrbanScaleSteps =
        [100, 200, 250, 500, 1000, 2000, 2500, 5000, 10000, 20000, 25000, 50000];

    private static readonly int[] PreferredEdgeIndices = [10, 20, 25, 50, 100, 200, 250, 500];

    private static readonly SKColor LineColor = new(110, 110, 110);

    /// <summary>
    /// Builds an antialiased stroke paint, draws the context's current path on its canvas, and
    /// disposes the paint when the method returns.
    /// </summary>
    private static void StrokePath(SKColor color, float width, ref DrawContext context)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            Color = color,
            StrokeWidth = width
        };
        context.Canvas.DrawPath(context.Path, paint);
    }

    private static bool TouchesObstacle(LotEdge edge, ref LotContext context)
    {
        // Tests three interior points at a quarter, half and three quarters along the edge; the
        // endpoints themselves are not sampled.
        foreach (var t in new[] { 0.25, 0.5, 0.75 })
        {
            var point = edge.Start + (edge.End - edge.Start) * t;
            foreach (var ring in context.Rings)
            {
                // The modulo closes each ring, so with four vertices i = 3 tests the segment from
                // vertex 3 back to vertex 0.
                for (int i = 0; i < ring.Count; i++)
                {
                    // A distance equal to the offset still counts as touching, and the first hit
                    // ends the search.
                    if (LotGeometry.DistanceToSegment(point, ring[i], ring[(i + 1) % ring.Count]) <= context.Offset)
                        return true;
                }
            }
        }
        return false;
    }

    private static bool NeedsSetbackCheck(int side, ref LotContext context)
    {
        var matcher = new ConfrontantMatcher();
        // Links are keyed by the side number in invariant form, so side 3 looks up "3"; an
        // unlinked side always needs the check.
        if (!context.Scene.Property.Links.TryGetValue(side.ToString(CultureInfo.InvariantCulture), out matcher.Link))
            return true;

        // If no book entry matches, kind is null and the check is still required unless a compared
        // kind is also null.
        var kind = context.Scene.Property.Book.FirstOrDefault(matcher.MatchesId)?.Kind;
        return !(kind == StringTable.aee() || kind == StringTable.aln() || kind == StringTable.aSq());
    }

    /// <summary>
    /// Math.Clamp throws when min &gt; max, so an inverted range returns the fallback instead:
    /// value 5, min 10, max 3, fallback 7 gives 7.
    /// </summary>
    internal static double ClampWithFallback(double value, double min, double max, double fallback) =>
        min > max ? fallback : Math.Clamp(value, min, max);

    private sealed record PageLayout(SKSize Page, SKRect Frame, SKRect Main, SKRect Info, SKRect Stamp)
    {
        /// <summary>
        /// A square page counts as landscape.
        /// </summary>
        public bool Portrait => Page.Height > Page.Width;
    }

    private sealed partial class PlanTransform
    {
        private readonly SKRect bounds;
        private readonly double centerX;
        private readonly double centerY;
        private readonly double zoomFactor;
        private readonly double metersPerUnit = 1d;

        /// <summary>
        /// Zoom is page points per drawing unit: with 1 metre per unit at scale 500, one unit spans
        /// 2 mm, multiplied by PointsPerMm.
        /// </summary>
        public PlanTransform(SKRect bounds, double centerX, double centerY, int scale, double metersPerUnit)
            : this(bounds, centerX, centerY, metersPerUnit * 1000d / scale * PointsPerMm)
        {
            this.metersPerUnit = metersPerUnit;
        }

        /// <summary>
        /// Called directly, this leaves metersPerUnit at its default of 1.
        /// </summary>
        public PlanTransform(SKRect bounds, double centerX, double centerY, double zoomFactor)
        {
            this.bounds = bounds;
            this.centerX = centerX;
            this.centerY = centerY;
            this.zoomFactor = zoomFactor;
        }

        public double CenterX => centerX;
        public double CenterY => centerY;
        public double Zoom => zoomFactor;
        public double MetersPerUnit => metersPerUnit;
    }

    private sealed record DrawItem(string Key, SKRect Rect, Action<SKCanvas, SKRect> Draw);

    private sealed record Frontage(int Side, string Name, Vector3d Start, Vector3d End, Vector3d Normal, double Width)
    {
        /// <summary>
        /// Rebuilt on each access as a quadrilateral from the edge shifted by Normal times Width.
        /// </summary>
        public List<Vector3d> Polygon => [Start, End, End + Normal * Width, Start + Normal * Width];

        public bool ContainsPoint(Vector3d point) => LotGeometry.Contains(Polygon, point);
    }

    private sealed record PageTile(
        List<int> Group,
        (double West, double East, double South, double North) Region,
        int Scale,
        SKSize Size);
}
