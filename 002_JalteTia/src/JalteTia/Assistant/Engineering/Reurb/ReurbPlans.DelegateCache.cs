/*
 * Supplies small reusable delegates for laying out the ReurbPlans sheets. A single shared
 * DelegateCache instance carries instance methods whose signatures match its static delegate
 * fields, so one method can be bound once and reused as a selector, predicate or drawing callback.
 * The selectors read heights and counts from records. The string tests check raw or trimmed
 * length. The row builders turn area rows and registration hits into table cells. The drawing
 * methods take an SKCanvas and SKRect like DrawBlock.Draw, so they can paint legends, rules,
 * frames, hatched fills and markers inside a block's rectangle. LotSheetBuilderState holds the
 * mutable fields for assembling one lot sheet.
 */
using System.Globalization;
using Localization;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbPlans
{
    /// <summary>A block of a sheet column: its height and how to draw it into a given rectangle.</summary>
    private sealed record DrawBlock(float Height, Action<SKCanvas, SKRect> Draw);

    /// <summary>A column of signatories with its grid height and the width of each cell.</summary>
    private sealed record SignColumn(IReadOnlyList<UrbanSignatureLine> People, float Height, float CellWidth);

    /// <summary>
    /// Holds the shared delegate fields and the instance methods that can be bound to them.
    /// </summary>
    [Serializable]
    private sealed class DelegateCache
    {
        /// <summary>
        /// Each static field starts as null until a delegate is assigned, so a reader must check
        /// for null or assign before invoking.
        /// </summary>
        public static Func<DrawBlock, float>? BandHeightSelector;
        public static Func<LotOutline, bool>? LotHasOutline;
        public static Action<SKCanvas, SKRect>? DrawTopRule2;
        public static Func<ReurbAreaRow, string[]>? AreaRowCells2;
        public static Func<string, string>? PrefixWithLabel2;
        public static Func<ReurbRegistrationHit, IReadOnlyList<string>>? RegistrationHitCells2;
        public static Action<SKCanvas, SKRect>? DrawDashedLegend;
        public static Func<string, bool>? IsNonEmpty2;
        public static Func<LotOutline, bool>? LotIsPresent;
        public static Func<LotOutline, IEnumerable<Vector3d>>? DensifiedLotPoints;
        public static Func<LotOutline, bool>? HasLotOutline;
        public static Func<LotOutline, IEnumerable<Vector3d>>? DensifiedLotOutline;
        public static Func<LotEdge, double>? LotEdgeLength;
        public static Func<ReurbLot, string>? LotQuadraKey;
        public static Func<LotOutline, IEnumerable<Vector3d>>? DensifiedOutlinePoints;
        public static Func<ReurbAreaRow, string[]>? AreaRowDisplayCells;
        public static Func<string, string>? PrefixWithMark2;
        public static Func<ReurbRegistrationHit, string[]>? RegistrationHitRow;
        public static Func<string, bool>? HasText;
        public static Func<char, bool>? IsMeasureChar;
        public static Func<string, bool>? HasTrimmedText;
        public static Func<string, bool>? HasAnyText;
        public static Func<StampField, float>? StampFieldWeight;
        public static Func<string, bool>? HasVisibleText;
        public static Func<string, string>? TrimText;
        public static Func<IReadOnlyList<StampField>, IEnumerable<StampField>>? StampFieldsAsSequence;
        public static Func<string, bool>? IsTextPresent;
        public static Func<string, bool>? HasContent;
        public static Func<string, bool>? IsTextFilled;
        public static Func<string, string>? TrimmedValue;
        public static Func<string, bool>? IsTextSet;
        public static Func<string, string>? TrimmedLabel;
        public static Func<DrawBlock, float>? BandHeightValue;
        public static Func<SignColumn, float>? GridHeightValue;
        public static Func<(double, double), bool>? HasSpan;
        public static Func<Frontage, int>? SideIndex;
        public static Func<UrbanNeighborShape, List<Vector3d>>? NeighborOutlinePoints;
        public static Func<UrbanSideInfo, bool>? IsSideMatch;
        public static Func<string, (string, float, bool)>? LabelWithSpec;
        public static Func<(string, Action<SKCanvas, SKRect>), string>? TupleLabel;
        public static Action<SKCanvas, SKRect>? DrawRuleLine;
        public static Action<SKCanvas, SKRect>? DrawDashedRule2;
        public static Action<SKCanvas, SKRect>? DrawSignatureBox;
        public static Action<SKCanvas, SKRect>? DrawTickMarks;
        public static Action<SKCanvas, SKRect>? DrawFillArea;
        public static Action<SKCanvas, SKRect>? DrawNoteBand;
        public static Action<SKCanvas, SKRect>? DrawDivider;
        public static Func<UrbanSignatureLine, string>? SignatureLineLabel;
        public static Func<string, (string, bool)>? TaggedTextPair;
        public static Func<string, (string, bool)>? TextWithFlag;
        public static Func<string, bool>? HasSubstance;
        public static Func<string, (string, bool)>? TextFlagPair;
        public static Func<SignColumn, float>? GridHeightSelector;
        public static Func<UrbanSignatureLine, bool>? IsPrimarySignatory2;
        public static Func<SignColumn, float>? GridHeightReader;
        public static Func<(List<string>, float), int>? ListCountOfTuple;
        public static Func<char, bool>? IsSymbolChar;
        public static Func<(List<string>, float), int>? CountOfRows;
        public static Func<(List<string>, float), int>? CountOfColumns;

        /// <summary>
        /// The one shared instance; the methods keep no per-instance state, so binding them through
        /// this object gives the same results every time.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        internal float BandHeight(DrawBlock block) => block.Height;

        /// <summary>
        /// Treats any non-null outline as present; it does not look at whether the outline has
        /// points.
        /// </summary>
        internal bool HasOutline(LotOutline outline) => outline is not null;

        /// <summary>
        /// Draws the header block 3.5 mm below the rectangle's top, across the rectangle's full
        /// width.
        /// </summary>
        internal void DrawTopRule(SKCanvas canvas, SKRect rect)
        {
            DrawHeaderBlock(canvas, rect.Left, rect.Top + Mm(3.5), rect.Width, 0.68f);
        }

        /// <summary>
        /// Builds the four table cells for an area row. Count is written with the invariant culture
        /// only when it is positive, so a count of 0 gives an empty cell while 12 gives "12".
        /// Percent uses the table's format string under ScaleCulture.
        /// </summary>
        internal string[] AreaRowCells(ReurbAreaRow row) =>
        [
            row.Display,
            row.Count > 0 ? row.Count.ToString(CultureInfo.InvariantCulture) : string.Empty,
            ReurbMemorial.Meters(row.Area),
            row.Percent.ToString(StringTable.atZ(), ScaleCulture)
        ];

        internal string PrefixWithLabel(string text) => StringTable.awk() + text;

        /// <summary>
        /// The owner is trimmed before the emptiness test, so an owner of "   " falls back to the
        /// table string rather than showing a blank cell.
        /// </summary>
        internal IReadOnlyList<string> RegistrationHitCells(ReurbRegistrationHit hit)
        {
            var owner = hit.Registration.Data.Owner.Trim();
            return new[] { hit.Number, ReurbMemorial.Meters(hit.HitArea), owner.Length > 0 ? owner : StringTable.GetString204() };
        }

        /// <summary>
        /// Draws a two-entry legend. A filled swatch 10 mm wide runs from 1 mm to 4 mm below the
        /// top with a maroon border. Below it a dashed sample line sits at 8 mm. Each label starts
        /// 13 mm from the left edge.
        /// </summary>
        internal void DrawLegendSwatch(SKCanvas canvas, SKRect rect)
        {
            using var textPaint = CreateTextPaint(6.2f, false, false, null);
            using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = HitPalette[0] };
            using var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Maroon, StrokeWidth = 1f };
            var swatch = new SKRect(rect.Left, rect.Top + Mm(1d), rect.Left + Mm(10d), rect.Top + Mm(4d));
            // The fill is drawn before the border so the stroke stays visible on top of the
            // swatch.
            canvas.DrawRect(swatch, fill);
            canvas.DrawRect(swatch, border);
            canvas.DrawText(StringTable.ResolveText10897(), rect.Left + Mm(13d), rect.Top + Mm(3.6f), textPaint);
            // Intervals alternate on and off lengths, giving a long dash, gap, short dash, gap
            // pattern whose first dash length comes from FrameMarginMm.
            using var dash = SKPathEffect.CreateDash(new[] { FrameMarginMm, 2f, 1.5f, 2f }, 0f);
            using var dashed = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 1.6f, PathEffect = dash };
            canvas.DrawLine(rect.Left, rect.Top + Mm(8d), rect.Left + Mm(10d), rect.Top + Mm(8d), dashed);
            canvas.DrawText(StringTable.Cfx(), rect.Left + Mm(13d), rect.Top + Mm(9.1f), textPaint);
        }

        internal bool IsNonEmpty(string text) => text.Length > 0;

        internal bool IsLotOutlinePresent(LotOutline outline) => outline is not null;

        /// <summary>
        /// Samples the outline at a step of 0.01, the same step used by the other densify helpers
        /// in this class.
        /// </summary>
        internal IEnumerable<Vector3d> DensifyOutline(LotOutline outline) => outline.Densify(0.01);

        internal bool IsOutlineSet(LotOutline outline) => outline is not null;

        internal IEnumerable<Vector3d> DensifyBoundary(LotOutline outline) => outline.Densify(0.01);

        internal double EdgeLength(LotEdge edge) => edge.Length;

        /// <summary>
        /// Groups lots by the normalised key for their quadra rather than by the raw quadra value.
        /// </summary>
        internal string QuadraKey(ReurbLot lot) => ReurbQuadras.Key(lot.Quadra);

        internal IEnumerable<Vector3d> DensifyPerimeter(LotOutline outline) => outline.Densify(0.01);

        /// <summary>
        /// Builds the same four cells as AreaRowCells, returned as a collection-expression array.
        /// </summary>
        internal string[] AreaRowValues(ReurbAreaRow row) =>
        [
            row.Display,
            row.Count > 0 ? row.Count.ToString(CultureInfo.InvariantCulture) : string.Empty,
            ReurbMemorial.Meters(row.Area),
            row.Percent.ToString(StringTable.atZ(), ScaleCulture)
        ];

        internal string PrefixWithMark(string text) => StringTable.awk() + text;

        internal string[] RegistrationHitValues(ReurbRegistrationHit hit)
        {
            var owner = hit.Registration.Data.Owner.Trim();
            // Same owner fallback as RegistrationHitCells: a trimmed empty owner is replaced by
            // the table string.
            return [hit.Number, ReurbMemorial.Meters(hit.HitArea), owner.Length > 0 ? owner : StringTable.GetString204()];
        }

        internal bool HasAnyCharacters(string text) => text.Length > 0;

        /// <summary>
        /// Accepts digits plus the space, quote, apostrophe, comma, hyphen, period, degree sign and
        /// em dash found in bearings and distances. For example '5' and '°' pass while 'm' does
        /// not.
        /// </summary>
        internal bool IsMeasureSymbol(char character) =>
            char.IsDigit(character) || character is ' ' or '"' or '\'' or ',' or '-' or '.' or '°' or '—';

        internal bool HasNonEmptyText(string text) => text.Length > 0;

        internal bool HasNonEmptyValue(string text) => text.Length > 0;

        internal float StampWeight(StampField field) => field.Weight;

        /// <summary>
        /// Trims before testing, so whitespace-only text counts as empty, unlike the plain length
        /// checks above.
        /// </summary>
        internal bool HasTrimmedContent(string text) => text.Trim().Length > 0;

        internal string TrimValue(string text) => text.Trim();

        /// <summary>
        /// Returns the list unchanged, typed as a sequence.
        /// </summary>
        internal IEnumerable<StampField> AsStampSequence(IReadOnlyList<StampField> fields) => fields;

        internal bool HasLength(string text) => text.Length > 0;

        internal bool HasCharacters(string text) => text.Length > 0;

        internal bool HasTrimmedValue(string text) => text.Trim().Length > 0;

        internal string TrimmedString(string text) => text.Trim();

        internal bool HasTrimmedWords(string text) => text.Trim().Length > 0;

        internal string TrimmedWords(string text) => text.Trim();

        internal float BandHeightOf(DrawBlock block) => block.Height;

        internal float GridHeight(SignColumn column) => column.Height;

        /// <summary>
        /// True only when the second value exceeds the first by more than 1e-9. (2.0, 2.5) passes,
        /// while (2.0, 2.0) and reversed spans such as (3.0, 1.0) fail.
        /// </summary>
        internal bool CountEntries((double, double) span) => span.Item2 - span.Item1 > 1e-09;

        internal int SideNumber(Frontage frontage) => frontage.Side;

        /// <summary>
        /// Densifies the neighbour's outline at 0.01 and returns it as a list.
        /// </summary>
        internal List<Vector3d> NeighborPoints(UrbanNeighborShape shape) => shape.Outline.Densify(0.01);

        /// <summary>
        /// Compares the side with a table string using ordinal, case-sensitive string equality.
        /// </summary>
        internal bool IsMatchingSide(UrbanSideInfo side) => side.Side == StringTable.atD();

        /// <summary>
        /// Pairs the text with a fixed size of 7 and a true flag.
        /// </summary>
        internal (string, float, bool) CreateLabelSpec(string text) => (text, 7f, true);

        /// <summary>
        /// Overload of CountEntries that returns the tuple's label and ignores its drawing
        /// callback.
        /// </summary>
        internal string CountEntries((string, Action<SKCanvas, SKRect>) item) => item.Item1;

        /// <summary>
        /// Draws a dash-dot line across the vertical middle of the rectangle. The pattern is 1.6 mm
        /// on, 0.6 mm off, 0.4 mm on and 0.6 mm off, stroked at the frame width.
        /// </summary>
        internal void DrawDashedRule(SKCanvas canvas, SKRect rect)
        {
            using var dash = SKPathEffect.CreateDash(new[] { Mm(1.6f), Mm(0.6f), Mm(0.4f), Mm(0.6f) }, 0f);
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = SKColors.Black,
                StrokeWidth = FrameStrokeWidth,
                PathEffect = dash
            };
            canvas.DrawLine(rect.Left, rect.MidY, rect.Right, rect.MidY, paint);
        }

        /// <summary>
        /// Hatches a rectangle rounded by 0.5 at 45 degrees with 1.1 mm spacing. The bold outline
        /// is stroked after the hatch so it stays on top of the hatch lines.
        /// </summary>
        internal void DrawHatchedFill(SKCanvas canvas, SKRect rect)
        {
            using var path = Rounded(rect, 0.5f);
            Hatch(canvas, path, PropertyFill, PropertyHatch, Mm(1.1f), 45f, Thin);
            StrokePath(canvas, path, SKColors.Black, Bold, false);
        }

        internal void DrawThinFrame(SKCanvas canvas, SKRect rect)
        {
            using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = LineColor, StrokeWidth = Thin };
            canvas.DrawRect(rect, paint);
        }

        /// <summary>
        /// Draws two thin lines inset 1 unit from the top and bottom edges, leaving the middle band
        /// free.
        /// </summary>
        internal void DrawDoubleRule(SKCanvas canvas, SKRect rect)
        {
            using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = LineColor, StrokeWidth = 0.5f };
            canvas.DrawLine(rect.Left, rect.Top + 1f, rect.Right, rect.Top + 1f, paint);
            canvas.DrawLine(rect.Left, rect.Bottom - 1f, rect.Right, rect.Bottom - 1f, paint);
        }

        /// <summary>
        /// Places a dot of radius 1.3 at 1.5 mm from the left on the vertical middle, then bold
        /// text starting at 3 mm with its baseline 2.2 below the middle.
        /// </summary>
        internal void DrawMarkerCircle(SKCanvas canvas, SKRect rect)
        {
            using var dot = new SKPaint { IsAntialias = true, Color = SKColors.Black, Style = SKPaintStyle.Fill };
            canvas.DrawCircle(rect.Left + Mm(1.5), rect.MidY, 1.3f, dot);
            using var textPaint = CreateTextPaint(6f, true, false, null);
            canvas.DrawText(StringTable.ati(), rect.Left + Mm(3d), rect.MidY + 2.2f, textPaint);
        }

        /// <summary>
        /// Fills a triangle with its apex at the top centre and a 3.2 mm base along the bottom
        /// edge.
        /// </summary>
        internal void DrawTriangleMarker(SKCanvas canvas, SKRect rect)
        {
            using var path = new SKPath();
            path.MoveTo(rect.MidX, rect.Top);
            path.LineTo(rect.MidX - Mm(1.6f), rect.Bottom);
            path.LineTo(rect.MidX + Mm(1.6f), rect.Bottom);
            path.Close();
            using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = SKColors.Black };
            canvas.DrawPath(path, paint);
        }

        /// <summary>
        /// Draws a dark-grey dashed line, 1.4 mm on and 0.7 mm off, across the vertical middle.
        /// </summary>
        internal void DrawDottedRule(SKCanvas canvas, SKRect rect)
        {
            using var dash = SKPathEffect.CreateDash(new[] { Mm(1.4f), Mm(0.7f) }, 0f);
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = new SKColor(48, 48, 48),
                StrokeWidth = 0.8f,
                PathEffect = dash
            };
            canvas.DrawLine(rect.Left, rect.MidY, rect.Right, rect.MidY, paint);
        }

        /// <summary>
        /// Uses Name when it is non-empty and otherwise Who, then the separator and Stretch. The
        /// reference part, with its own prefix, is added only when Reference is non-empty.
        /// </summary>
        internal string FormatSignatureLine(UrbanSignatureLine line) =>
            $"{(line.Name.Length > 0 ? line.Name : line.Who)}{StringTable.GetString1043()}{line.Stretch}" +
            $"{(line.Reference.Length > 0 ? StringTable.GetString205() + line.Reference : string.Empty)}{StringTable.GetString922()}";

        /// <summary>
        /// Pairs the text with a true flag; the two methods below pair it with false.
        /// </summary>
        internal (string, bool) CreateFlaggedText(string text) => (text, true);

        internal (string, bool) CreateUnflaggedText(string text) => (text, false);

        internal bool HasContentText(string text) => text.Length > 0;

        internal (string, bool) CreateUnflaggedLabel(string text) => (text, false);

        internal float GridHeightOf(SignColumn column) => column.Height;

        /// <summary>
        /// A line counts as primary when Who exactly equals either of two table strings; the
        /// comparison is case-sensitive.
        /// </summary>
        internal bool IsPrimarySignatory(UrbanSignatureLine line)
        {
            var who = line.Who;
            return who == StringTable.aRl() || who == StringTable.bIo();
        }

        internal float GridHeightValueOf(SignColumn column) => column.Height;

        /// <summary>
        /// Returns the number of strings in the tuple's list and ignores the float.
        /// </summary>
        internal int CountEntries((List<string>, float) entry) => entry.Item1.Count;

        /// <summary>
        /// A wider set than IsMeasureSymbol: it also accepts '%', parentheses, 'm' and '²', so area
        /// and percentage text such as "12,5 m²" passes.
        /// </summary>
        internal bool IsSymbolOrDigit(char character) =>
            char.IsDigit(character) || character is ' ' or '"' or '%' or '\'' or '(' or ')' or ',' or '-' or '.' or 'm' or '°' or '²' or '—';

        internal int CountItems((List<string>, float) entry) => entry.Item1.Count;

        internal int CountLines((List<string>, float) entry) => entry.Item1.Count;
    }

    private sealed partial class LotSheetBuilderState
    {
        /// <summary>
        /// The page layout the lot sheet is drawn on.
        /// </summary>
        public PageLayout Sheet;
        public ReurbContext Context;
        public ReurbLot Lot;
        public ReurbMemorialData Memorial;
        /// <summary>
        /// Position of the lot being drawn.
        /// </summary>
        public int Index;
        /// <summary>
        /// Pairs each placed block with the rectangle it was laid out into, so its Draw callback
        /// can be given that rectangle later.
        /// </summary>
        public List<(SKRect, DrawBlock)> Cells;
        public ReurbSheetInfo SheetInfo;
        /// <summary>
        /// A counter kept separately from Index, used by the stamp code.
        /// </summary>
        public int StampIndex;
    }
}
