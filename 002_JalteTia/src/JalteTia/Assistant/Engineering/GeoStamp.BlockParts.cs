using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;
using JalteTia.Rendering.Text;

namespace JalteTia.Assistant.Engineering;

// The helper classes and predicates of the stamp block builder.
public static partial class GeoStamp
{
    /// <summary>The entity-data key that marks what belongs to a sheet's stamp, and its value.</summary>
    public const string Tag = "UMB_GEO_CARIMBO", StampTag = GeoSheet.StampMark;

    /// <summary>The key of a sheet record's pinned stamp design.</summary>
    public const string Key = "stampModel";

    /// <summary>The field of a cell that holds its own typed text.</summary>
    public const string TextBox = "TEXTO";

    /// <summary>The font of the factory stamps.</summary>
    public const string Unified = "Arial";

    private const string SolidPattern = "SOLID";

    /// <summary>Margin round a caption on a border (mm).</summary>
    private const double CaptionMargin = 0.6;
    private const string UserPattern = "_USER";

    // Whether a cell's field is shown for the context (the layout, the fill and the check ask the same).
    private static bool IsApplicableCell(GeoStampCell cell, GeoStampContext c) => Applies(cell.Field, c);
    private static bool AppliesToContext(GeoStampCell cell, GeoStampContext c) => Applies(cell.Field, c);
    private static bool IsContextCell(GeoStampCell cell, GeoStampContext c) => Applies(cell.Field, c);

    /// <summary>What <see cref="BuildBlock"/> draws into, and how.</summary>
    private sealed class StampContext
    {
        public TextStyle EntityTextStyle = null!;
        public ITextMeasurer EntityMeasurer = null!;
        public Layer EntityLayer = null!;
        public BlockDefinition TargetBlock = null!;
        /// <summary>Added to every X, so the block's insertion point is its right edge.</summary>
        public double XOffset;
        public SkiaTextEngine? OutlineEngine;

        public void AddEntity(Entity e) => TargetBlock.Entities.Add(e);

        public void AddLine(double x1, double y1, double x2, double y2, short weight) =>
            AddEntity(new Line(EntityLayer, new Vector3d(x1 + XOffset, y1, 0), new Vector3d(x2 + XOffset, y2, 0))
            { Color = CadColor.ByBlock, LineWeight = new LineWeight(weight) });

        public CurvePath BuildRectPath(Rect2d r) => CurvePath.FromPoints(CornerOutline(r, 0, XOffset, GeoStampCorners.All), true);

        /// <summary>Tracked text is cut into its spaced pieces; any other text stays whole.</summary>
        public IEnumerable<GeoStampText> SplitText(GeoStampText t) =>
            t.Tracking > 0 ? SplitTrackedText(t, EntityTextStyle, EntityMeasurer) : [t];

        public IEnumerable<CurvePath> BuildTextOutlines(GeoStampText t) =>
            OutlineEngine is null ? [] : TextToCurves(OutlineEngine, EntityTextStyle, t, XOffset);

        /// <summary>
        /// The text entity of a run. Text whose letters are cut out of a title band (or drawn in
        /// pieces) is kept for search and editing but not shown.
        /// </summary>
        public Entity CreateText(GeoStampText t, bool hidden)
        {
            var text = new Text(EntityLayer, t.Value, new Vector3d(t.X + XOffset, t.Y, 0), t.Height)
            {
                Style = EntityTextStyle,
                HorizontalAlignment = t.Align,
                Color = t.Color > 0 ? CadColor.FromIndex(t.Color) : CadColor.ByBlock,
                IsInvisible = hidden,
            };
            if (t.Align != TextHorizontalAlignment.Left)
            {
                text.AlignmentPoint = text.InsertPoint;
                text.UpdateInsertPointFromAlignment(EntityMeasurer);
            }
            return text;
        }
    }

    /// <summary>A tracked (letter-spaced) run cut into one piece per character.</summary>
    private static IEnumerable<GeoStampText> SplitTrackedText(GeoStampText t, TextStyle style, ITextMeasurer measurer)
    {
        double factor = style.WidthFactor > 0 ? style.WidthFactor : 1;
        var widths = t.Value.Select(c => measurer.MeasureWidth(c.ToString(), style, t.Height, factor)).ToList();
        double total = widths.Sum() + t.Tracking * Math.Max(0, t.Value.Length - 1);
        double x = t.Align switch
        {
            TextHorizontalAlignment.Center => t.X - total / 2,
            TextHorizontalAlignment.Right => t.X - total,
            _ => t.X,
        };
        for (int i = 0; i < t.Value.Length; i++)
        {
            if (!char.IsWhiteSpace(t.Value[i]))
                yield return t with { Value = t.Value[i].ToString(), X = x, Width = widths[i], Align = TextHorizontalAlignment.Left, Tracking = 0 };
            x += widths[i] + t.Tracking;
        }
    }

    /// <summary>Picks the standard lineweight nearest a bar's thickness (weights are in 1/100 mm).</summary>
    private sealed class ExtentSelector
    {
        public double TargetSize;
        public double GetSizeDifference(short weight) => Math.Abs(weight / 100.0 - TargetSize);
    }

    /// <summary>The box a text run takes, clipped to the cell it sits in.</summary>
    private sealed class TextBoundsCalculator
    {
        public Rect2d ClipArea;

        public Rect2d ComputeTextBounds(GeoStampText t)
        {
            double left = t.Align switch
            {
                TextHorizontalAlignment.Center => t.X - t.Width / 2,
                TextHorizontalAlignment.Right => t.X - t.Width,
                _ => t.X,
            };
            // A small margin round the letters, a fifth of their height.
            double m = t.Height * 0.2;
            return new Rect2d(Math.Max(left - m, ClipArea.MinX), Math.Max(t.Y - m, ClipArea.MinY),
                Math.Min(left + t.Width + m, ClipArea.MaxX), Math.Min(t.Y + t.Height + m, ClipArea.MaxY));
        }
    }

    private sealed class DelegateCache
    {
        public static readonly DelegateCache SharedInstance = new();
        public bool HasArea(Rect2d r) => r.Width > 0 && r.Height > 0;
    }

    /// <summary>The polyline a bordered corner outline is built in.</summary>
    private struct CornerBorderState
    {
        public double Inset;
        public GeoStampCorners CornerSet;
        public Polyline Border;
    }

    private struct OpenPolylineContext
    {
        public Polyline Outline;
    }

    /// <summary>The arc width of a corner: the inset when the corner is rounded, else 0.</summary>
    private static double CornerWidth(GeoStampCorners corner, ref CornerBorderState state) =>
        (state.CornerSet & corner) != 0 ? state.Inset : 0;

    private static void AddVertex(double x, double y, double bulge, ref CornerBorderState state) =>
        state.Border.Vertices.Add(new PolylineVertex(new Vector3d(x, y, 0), bulge));

    private static void AddVertex(double x, double y, double bulge, ref OpenPolylineContext state) =>
        state.Outline.Vertices.Add(new PolylineVertex(new Vector3d(x, y, 0), bulge));
}
