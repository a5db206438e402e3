/*
 * Generates the drawn content of a dimension as a new anonymous block definition. Regenerate
 * resolves the effective style and a definition-point layer, wraps them with the block in a
 * per-call BuildContext, then dispatches by dimension type to the linear, radial, angular or
 * ordinate builder. Each builder reads the dimension's points and style values, measures its text
 * through the injected ITextMeasurer, and decides from the text and arrow sizes where text and
 * arrowheads go. It appends lines, arcs, solid arrowheads, one MText and definition points to the
 * block. It also writes derived values back onto the dimension: Measurement, repositioned
 * definition points and TextMiddlePoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;

namespace JalteTia.Core.Dimensioning;

/// <summary>
/// Builds the anonymous block geometry for the supported dimension families.
/// </summary>
public sealed class DimensionBuilder
{
    /// <summary>Name of the non-plotting layer that holds dimension definition points.</summary>
    public const string DefpointsLayerName = "Defpoints";
    /// <summary>
    /// Used to resolve the effective style, look up the Defpoints layer, and give BuildContext the
    /// default layer and text styles.
    /// </summary>
    private readonly Document _document;
    /// <summary>
    /// Handed to every BuildContext so text extents used in fit decisions come from the same layout
    /// engine that renders the MText.
    /// </summary>
    private readonly ITextMeasurer _measurer;

    /// <summary>
    /// Initializes a new instance of the <see cref="DimensionBuilder"/> class.
    /// </summary>
    /// <param name="document">The document that owns the dimension and style.</param>
    /// <param name="measurer">The text measurer used for dimension text layout.</param>
    public DimensionBuilder(JalteTia.Core.Model.Document document, ITextMeasurer measurer)
    {
        this._document = document;
        this._measurer = measurer;
    }

    /// <summary>Ensures the Defpoints helper layer exists in the document.</summary>
    /// <param name="document">The parent document.</param>
    /// <returns>The existing or newly created Defpoints layer.</returns>
    public static Layer EnsureDefpoints(Document document)
    {
        Layer? existing;
        // The layer table indexer returns null for a missing name, which is the signal to create
        // the layer.
        existing = document.Layers[DefpointsLayerName];
        if (existing != null)
        {
            return existing;
        }
        // Created non-plottable with a fixed color index, so definition points appear on screen
        // but not in plots.
        Layer result = new Layer(DefpointsLayerName)
        {
            Color = CadColor.FromIndex(7),
            IsPlottable = false
        };
        // The instance returned by Add becomes the layer that definition points of later
        // dimensions reference.
        return document.Layers.Add(result);
    }

    /// <summary>
    /// Returns a value indicating whether this builder supports the given dimension.
    /// </summary>
    /// <param name="d">The dimension to check.</param>
    /// <returns><see langword="true"/> when the dimension type is supported; otherwise, <see langword="false"/>.</returns>
    public static bool Supports(Dimension d)
    {
        // This list matches the dispatch in Regenerate: Aligned and Rotated reach BuildLinear
        // through its default branch, so no other type can fall into the linear builder.
        if (d.Type is DimensionType.Aligned or DimensionType.Rotated or DimensionType.Diameter or
            DimensionType.Radius or DimensionType.Angular or DimensionType.Angular3Point or DimensionType.Ordinate)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Rebuilds the dimension's anonymous block based on its type and style parameters.
    /// </summary>
    /// <param name="d">The dimension to regenerate.</param>
    /// <param name="createDefpoints">If <see langword="false"/>, an existing Defpoints layer is used or a detached one is created without adding it to the document; otherwise, the Defpoints layer is ensured in the document.</param>
    public void Regenerate(Dimension d, bool createDefpoints = true)
    {
        // An unsupported type keeps whatever Block it already had; only the stale flag is cleared,
        // and IsBlockGenerated is left unchanged.
        if (!Supports(d))
        {
            d.IsBlockStale = false;
            return;
        }
        // Every style lookup in the builders goes through this resolved style, not through the
        // dimension's own style reference.
        DimensionStyle style = d.EffectiveStyle(_document);
        // A fresh definition is built on every call rather than clearing the previous one, so the
        // old block stays intact until the new one is assigned at the end.
        BlockDefinition blockDefinition = new BlockDefinition("*N");
        Layer? defpointsLayer;
        if (!createDefpoints)
        {
            // With createDefpoints false the document's layer table is never modified; a missing
            // layer is replaced by a detached instance that only the new points reference.
            defpointsLayer = _document.Layers[DefpointsLayerName];
            if (defpointsLayer == null)
            {
                defpointsLayer = new Layer(DefpointsLayerName);
                defpointsLayer.IsPlottable = false;
            }
        }
        else
        {
            defpointsLayer = EnsureDefpoints(_document);
        }
        Layer pointLayer = defpointsLayer;
        // One context per call: all geometry produced by the builders lands in blockDefinition
        // through it.
        BuildContext context = new BuildContext(_document, _measurer, style, blockDefinition, pointLayer);
        switch (d.Type)
        {
            case DimensionType.Diameter:
            case DimensionType.Radius:
                BuildRadial(d, context);
                break;
            case DimensionType.Angular:
            case DimensionType.Angular3Point:
                BuildAngular(d, context);
                break;
            case DimensionType.Ordinate:
                BuildOrdinate(d, context);
                break;
            default:
                BuildLinear(d, context);
                break;
        }
        // The block is installed only after the builder returns, including when BuildAngular
        // returns early with no entities.
        d.Block = blockDefinition;
        // Builders emit coordinates taken directly from the dimension's points, so no extra
        // transform is applied to the block.
        d.BlockOffset = Matrix3d.Identity;
        d.IsBlockStale = false;
        d.IsBlockGenerated = true;
    }

    /// <summary>
    /// Handles Aligned and Rotated dimensions. It projects the two measured points onto a line
    /// through DefinitionPoint, decides whether the text and the marks fit between the extension
    /// lines, and draws extension lines, the dimension line (clipped around centered text), arrows
    /// or ticks, and the text. It writes back Measurement, DefinitionPoint (the projected second
    /// end) and, in most cases, TextMiddlePoint.
    /// </summary>
    private void BuildLinear(Dimension dim, BuildContext context)
    {
        DimensionStyle style = context.Style;
        double scale = style.Scale;
        double arrowSize = style.ArrowSize * scale;
        // The absolute value keeps all spacing positive even if the style stores a negative gap.
        double gap = Math.Abs(style.Gap) * scale;
        double extensionOffset = style.ExtensionOffset * scale;
        double extensionExtension = style.ExtensionExtension * scale;
        double tickSize = style.TickSize * scale;
        // Ticks replace arrowheads when TickSize is positive; every fit test and offset below uses
        // this single mark size. For example, TickSize 0.18 at scale 1 gives 0.18 whatever the
        // arrow size.
        double markSize = tickSize > 0.0 ? tickSize : arrowSize;
        Vector3d first = dim.FirstPoint;
        Vector3d second = dim.SecondPoint;
        // Aligned measures along first→second, for example (0,0)→(3,4) gives atan2(4,3)≈0.927 rad;
        // Rotated uses the stored rotation.
        double angle = ((dim.Type == DimensionType.Aligned) ? Math.Atan2(second.Y - first.Y, second.X - first.X) : dim.Rotation);
        Vector3d direction = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0);
        Vector3d obliqueDirection = DirectionOf(dim.ObliqueAngle);
        Vector3d normal = Perpendicular(direction);
        // An oblique angle is used only when it is nonzero and not parallel to the dimension line.
        // This keeps the divisions by Dot(obliqueDirection, normal) below away from zero.
        bool hasOblique = Math.Abs(dim.ObliqueAngle) > 1E-12 && Math.Abs(Vector3d.Dot(obliqueDirection, normal)) > 1E-09;
        // Distance along the measuring direction: rotation 0 with points (0,0) and (3,4) gives 3.
        double projectedLength = Math.Abs(Vector3d.Dot(second - first, direction));
        var (lineStart, lineEnd) = ProjectOntoDimensionLine(dim.DefinitionPoint);
        double lineLength = (lineEnd - lineStart).Length;
        // Falls back to the measuring direction when both projected ends coincide, so later
        // offsets never divide by zero.
        Vector3d lineDirection = lineLength > 1E-12 ? (lineEnd - lineStart) / lineLength : direction;
        // The folded angle is used for text orientation and as the side that counts as "above" the
        // line, so offsets do not flip for lines drawn right to left.
        double readableAngle = Readable(angle);
        Vector3d readableDirection = new Vector3d(Math.Cos(readableAngle), Math.Sin(readableAngle), 0.0);
        Vector3d readableNormal = Perpendicular(readableDirection);
        // Aligned stores the true distance, for example 5 for (0,0)–(3,4); Rotated stores the
        // projected 3.
        dim.Measurement = dim.Type == DimensionType.Aligned ? (second - first).Length : projectedLength;
        string txt = DimensionText.Compose(DimensionText.Linear(dim.Measurement, style), dim.TextOverride);
        bool hasTextRotation = Math.Abs(dim.TextRotation) > 1E-12;
        // An explicit text rotation forces centered placement (mode 0), whatever the style's
        // vertical setting.
        int vertical = (hasTextRotation ? 0 : style.TextVertical);
        // An empty composed string means no text entity at all. The prefix flag follows the
        // style's own vertical setting, not the local vertical value.
        MText? text = ((txt.Length == 0) ? null : context.CreateText(txt, style.TextVertical == 0));
        double textWidth = 0.0;
        double textHeight = 0.0;
        if (text != null)
        {
            (textWidth, textHeight) = context.MeasureText(text);
        }
        // These three flags matter only for user-positioned text. With "dimtmove" 0 the text drags
        // the dimension line; any other value detaches the text, and value 1 also adds a leader.
        bool textMovesLine = text != null && dim.IsTextUserPositioned && style.Int("dimtmove") == 0;
        bool textMovedAway = text != null && dim.IsTextUserPositioned && !textMovesLine;
        bool hasLeader = textMovedAway && style.Int("dimtmove") == 1;
        Vector3d leaderStart = default(Vector3d);
        Vector3d leaderEnd = default(Vector3d);
        if (textMovesLine)
        {
            (lineStart, lineEnd) = ProjectOntoDimensionLine(dim.TextMiddlePoint);
        }
        // The stored definition point is kept on the current line, including after a text drag
        // moved it.
        dim.DefinitionPoint = lineEnd;
        // Text length along the line plus one gap on each side. For example, width 2 aligned with
        // the line and gap 0.09 gives 2.18.
        double insideTextLength = ((text == null) ? 0.0 : (AlongExtent(TextAngleFor(true)) + 2.0 * gap));
        bool textFits = insideTextLength <= lineLength + 1E-09;
        bool marksFit = 2.0 * (markSize + gap) <= lineLength + 1E-09;
        // When the text sits above or below the line and parallel to it, text and marks are tested
        // separately. Otherwise they must share the length. For example, 2.18 + 2×0.18 = 2.54 fits
        // a length of 3.
        bool bothFit = ((vertical != 0 && Math.Abs(TextAngleFor(true) - readableAngle) < 1E-09) ? (textFits & marksFit) : (insideTextLength + 2.0 * markSize <= lineLength + 1E-09));
        bool textInside;
        bool arrowsInside;
        // User-positioned text skips the fit rules: the text counts as inside whenever it exists,
        // and arrows stay inside whenever they fit.
        if (text == null || dim.IsTextUserPositioned)
        {
            textInside = text != null;
            arrowsInside = marksFit;
        }
        else if (bothFit)
        {
            textInside = true;
            arrowsInside = true;
        }
        else
        {
            // "dimfit" settles a tight fit. 0 puts both outside. 1 keeps text inside if it fits,
            // with arrows outside. 2 keeps arrows inside if they fit, with text outside. Any other
            // value prefers text inside, then arrows.
            switch (style.Int("dimfit"))
            {
                case 0:
                    textInside = false;
                    arrowsInside = false;
                    break;
                case 1:
                    textInside = textFits;
                    arrowsInside = false;
                    break;
                case 2:
                    textInside = false;
                    arrowsInside = marksFit;
                    break;
                default:
                    if (textFits)
                    {
                        textInside = true;
                        arrowsInside = false;
                    }
                    else
                    {
                        textInside = false;
                        arrowsInside = marksFit;
                    }
                    break;
            }
        }
        // A style flag whose key comes from wa.aab.ia() overrides the fit result and keeps any
        // text inside.
        if (style.On(wa.aab.ia()) && text != null)
        {
            textInside = true;
        }
        // When arrows end up outside and the flag keyed by wa.aab.It() is set, the outside marks
        // and their stub lines are not drawn.
        bool suppressOutside = !arrowsInside && style.On(wa.aab.It());
        CadColor lineColor = context.ColorOf("dimline");
        CadColor extensionColor = context.ColorOf("dimline_extline");
        LineWeight lineWeight = context.LineWeightOf("dimline_width");
        LineWeight extensionWeight = context.LineWeightOf("dimline_extlw");
        string lineType = context.LineTypeOf("dimline_ltype");
        // A negative value means no fixed extension length; ExtensionStart checks fixedLength ≥ 0
        // to tell the two cases apart.
        double fixedExtension = (style.On("dimese") ? (style.Real("dimese_length") * scale) : (-1.0));
        // Offsets along a slanted extension line are lengthened by 1/|cos| so their distance
        // measured perpendicular to the dimension line matches the style. For example, Dot 0.5
        // gives factor 2.
        double obliqueFactor = (hasOblique ? (1.0 / Math.Abs(Vector3d.Dot(obliqueDirection, normal))) : 1.0);
        double offset = extensionOffset * obliqueFactor;
        double extension = extensionExtension * obliqueFactor;
        // "dimse1" and "dimse2" suppress the first and second extension lines. Each line runs from
        // near its measured point through the foot on the dimension line and past it by the
        // extension distance.
        if (!style.On("dimse1"))
        {
            context.AddLine(ExtensionStart(first, lineStart, readableNormal, offset, extension, fixedExtension), lineStart + ExtensionDirection(first, lineStart, readableNormal) * extension, extensionColor, extensionWeight, context.LineTypeOf("dimline1_ltype"));
        }
        if (!style.On("dimse2"))
        {
            context.AddLine(ExtensionStart(second, lineEnd, readableNormal, offset, extension, fixedExtension), lineEnd + ExtensionDirection(second, lineEnd, readableNormal) * extension, extensionColor, extensionWeight, context.LineTypeOf("dimline2_ltype"));
        }
        // These defaults remain in use when there is no text; in that case textPosition and the
        // outside segment are never read.
        Vector3d textPosition = default(Vector3d);
        double textAngle = 0.0;
        Vector3d outsideStart = default(Vector3d);
        Vector3d outsideEnd = default(Vector3d);
        bool drawOutsideLine = false;
        if (text != null)
        {
            // The angle depends on the final inside decision, because inside and outside text can
            // have different horizontal settings.
            textAngle = TextAngleFor(textInside);
            if (hasLeader)
            {
                Vector3d textDirection = new Vector3d(Math.Cos(textAngle), Math.Sin(textAngle), 0.0);
                // Picks the end of the leader that the text lies toward, measured along the text
                // direction from the line midpoint.
                double side = ((Vector3d.Dot(dim.TextMiddlePoint - (lineStart + lineEnd) / 2.0, textDirection) >= 0.0) ? 1.0 : (-1.0));
                leaderStart = dim.TextMiddlePoint - textDirection * (side * gap);
                // The leader spans the text length plus two gaps, starting one gap before the
                // dragged text point.
                leaderEnd = leaderStart + textDirection * (side * (AlongExtent(textAngle) + 2.0 * gap));
                textPosition = (leaderStart + leaderEnd) / 2.0 + ((vertical == 0) ? new Vector3d(0.0, 0.0, 0.0) : (Perpendicular(textDirection) * (gap + AcrossExtent(textAngle) / 2.0)));
            }
            else if (dim.IsTextUserPositioned)
            {
                // Text that drags the line gets the same offset from the line as normal inside
                // text; detached text stays exactly at its stored point.
                textPosition = (textMovesLine ? (dim.TextMiddlePoint + TextOffset(vertical, readableNormal, gap, AcrossExtent(textAngle), textHeight, style, first, second, lineStart, lineEnd)) : dim.TextMiddlePoint);
            }
            else if (textInside)
            {
                // Justify 1 and 2 place the text next to the first or second extension line. It
                // sits past the mark, two gaps and half the text. For example, 0.18 + 0.18 + 1 =
                // 1.36 from that end.
                double inset = markSize + 2.0 * gap + AlongExtent(textAngle) / 2.0;
                Vector3d anchor;
                switch (style.TextJustify)
                {
                    case 1:
                        anchor = lineStart + lineDirection * inset;
                        break;
                    case 2:
                        anchor = lineEnd - lineDirection * inset;
                        break;
                    default:
                        anchor = (lineStart + lineEnd) / 2.0;
                        break;
                }
                textPosition = anchor + TextOffset(vertical, readableNormal, gap, AcrossExtent(textAngle), textHeight, style, first, second, lineStart, lineEnd);
            }
            else
            {
                // Outside text goes beyond lineEnd. It starts right at lineEnd when arrows are
                // inside or suppressed, otherwise past the outside mark. The text begins one mark
                // plus one gap further out.
                outsideStart = ((arrowsInside | suppressOutside) ? lineEnd : (lineEnd + lineDirection * markSize));
                double alongLength = AlongExtent(textAngle);
                Vector3d textStart = outsideStart + lineDirection * (markSize + gap);
                textPosition = textStart + lineDirection * (alongLength / 2.0) + TextOffset(vertical, readableNormal, gap, AcrossExtent(textAngle), textHeight, style, first, second, lineStart, lineEnd);
                // For centered text the outside segment is one mark long; for text above or below
                // it runs under the whole text plus a gap.
                outsideEnd = ((vertical == 0) ? (outsideStart + lineDirection * markSize) : (textStart + lineDirection * (alongLength + gap)));
                drawOutsideLine = true;
            }
        }
        // Inside arrows pull the line ends inward by a mark length so the line stops at the arrow
        // bases. Outside arrows push the ends outward, where they serve as the arrow tails.
        Vector3d start = (arrowsInside ? (lineStart + lineDirection * markSize) : (lineStart - lineDirection * markSize));
        Vector3d end = (arrowsInside ? (lineEnd - lineDirection * markSize) : (lineEnd + lineDirection * markSize));
        if (tickSize > 0.0)
        {
            // With ticks the line instead overshoots each extension line by the "dimtsz" value
            // times scale, which replaces the arrow-based ends.
            double tickExtension = style.Real("dimtsz") * scale;
            start = lineStart - lineDirection * tickExtension;
            end = lineEnd + lineDirection * tickExtension;
        }
        // Clipping applies only to text centered on the line that is inside or user-positioned;
        // text above or below the line never overlaps it.
        bool clipAroundText = text != null && vertical == 0 && (textInside || dim.IsTextUserPositioned);
        // Justify 1 with inside text draws the line and the arrows from the second end first; the
        // resulting geometry is the same.
        bool reversed = style.TextJustify == 1 & textInside;
        if (arrowsInside || tickSize > 0.0)
        {
            if (reversed)
            {
                DrawDimensionLine(end, start);
            }
            else
            {
                DrawDimensionLine(start, end);
            }
            if (drawOutsideLine)
            {
                context.AddLine(outsideStart, outsideEnd, lineColor, lineWeight, lineType);
            }
            if (textMovedAway)
            {
                AddMovedText();
            }
        }
        else
        {
            // With outside arrows only short stubs outward from each end are drawn. The second
            // stub is replaced by the outside text segment when there is one.
            if (!suppressOutside)
            {
                context.AddLine(start, start - lineDirection * markSize, lineColor, lineWeight, lineType);
                if (drawOutsideLine)
                {
                    context.AddLine(outsideStart, outsideEnd, lineColor, lineWeight, lineType);
                }
                else
                {
                    context.AddLine(end, end + lineDirection * markSize, lineColor, lineWeight, lineType);
                }
            }
            else if (drawOutsideLine)
            {
                context.AddLine(outsideStart, outsideEnd, lineColor, lineWeight, lineType);
            }
            if (textMovedAway)
            {
                AddMovedText();
            }
            // "dimtofl" forces a line between the extension lines even when the arrows sit
            // outside.
            if (style.On("dimtofl"))
            {
                DrawDimensionLine(lineStart, lineEnd);
                if (textMovedAway)
                {
                    DrawDimensionLine(lineStart, lineEnd);
                }
            }
        }
        // Arrow tips sit on the extension-line feet, and the tails come from start and end, so
        // inside arrows point outward and outside ones point inward.
        if (!suppressOutside)
        {
            if (tickSize > 0.0)
            {
                AddTick(context, lineStart, lineDirection, readableNormal, tickSize, lineColor, lineWeight);
                AddTick(context, lineEnd, lineDirection, readableNormal, tickSize, lineColor, lineWeight);
            }
            else if (reversed)
            {
                AddArrow(context, lineEnd, end, readableNormal, arrowSize, lineColor);
                AddArrow(context, lineStart, start, readableNormal, arrowSize, lineColor);
            }
            else
            {
                AddArrow(context, lineStart, start, readableNormal, arrowSize, lineColor);
                AddArrow(context, lineEnd, end, readableNormal, arrowSize, lineColor);
            }
        }
        if (text != null)
        {
            // Detached text was already added by AddMovedText, so it is added here only in the
            // other cases.
            if (!textMovedAway)
            {
                text.InsertPoint = textPosition;
                text.Rotation = textAngle;
                text.XAxisDirection = new Vector3d(Math.Cos(textAngle), Math.Sin(textAngle), 0.0);
                context.Block.Entities.Add(text);
            }
            // Dragged and leadered text keep the user's stored point; every other placement stores
            // the computed center.
            if (!textMovesLine && !hasLeader)
            {
                dim.TextMiddlePoint = textPosition;
            }
        }
        else
        {
            // Without text the middle point falls back to the middle of the dimension line.
            dim.TextMiddlePoint = (lineStart + lineEnd) / 2.0;
        }
        context.AddDefPoint(first);
        context.AddDefPoint(second);
        context.AddDefPoint(lineEnd);

        (Vector3d Start, Vector3d End) ProjectOntoDimensionLine(Vector3d through)
        {
            // Without an oblique angle, each end is the foot of the perpendicular from a measured
            // point onto the line through `through`. For example, direction (1,0) and through
            // (0,2) map (0,0)→(0,2) and (3,4)→(3,2). With an oblique angle, each measured point
            // slides along obliqueDirection until its normal distance equals that of `through`.
            if (!hasOblique)
            {
                return (through + direction * Vector3d.Dot(first - through, direction), through + direction * Vector3d.Dot(second - through, direction));
            }
            return (first + obliqueDirection * (Vector3d.Dot(through - first, normal) / Vector3d.Dot(obliqueDirection, normal)), second + obliqueDirection * (Vector3d.Dot(through - second, normal) / Vector3d.Dot(obliqueDirection, normal)));
        }

        double TextAngleFor(bool inside)
        {
            // An explicit text rotation wins; otherwise the inside or outside horizontal flag
            // picks 0 or the readable line angle.
            if (!hasTextRotation)
            {
                if (!(inside ? style.TextInsideHorizontal : style.TextOutsideHorizontal))
                {
                    return readableAngle;
                }
                return 0.0;
            }
            return dim.TextRotation;
        }

        double AlongExtent(double textRotation)
        {
            // The length of the rotated text box measured along the readable line. For example,
            // width 2 and height 0.5 turned 90° relative to the line give 0.5.
            double relative = textRotation - readableAngle;
            return Math.Abs(textWidth * Math.Cos(relative)) + Math.Abs(textHeight * Math.Sin(relative));
        }

        double AcrossExtent(double textRotation)
        {
            // The length measured across the line: the same box at 90° gives 2.
            double relative = textRotation - readableAngle;
            return Math.Abs(textWidth * Math.Sin(relative)) + Math.Abs(textHeight * Math.Cos(relative));
        }

        void DrawDimensionLine(Vector3d from, Vector3d to)
        {
            // The text box is grown by one gap on each side; only the pieces of the segment
            // outside it are drawn.
            if (clipAroundText)
            {
                var clip = ClipSegment(from, to, textPosition, textAngle, textWidth / 2.0 + gap, textHeight / 2.0 + gap);
                if (clip.HasValue)
                {
                    var (enter, exit) = clip.Value;
                    // Pieces shorter than the tolerance at either end are dropped, so a line fully
                    // covered by text draws nothing.
                    if (enter > 1E-09)
                    {
                        context.AddLine(from, Vector3d.Lerp(from, to, enter), lineColor, lineWeight, lineType);
                    }
                    if (exit < 0.999999999)
                    {
                        context.AddLine(to, Vector3d.Lerp(from, to, exit), lineColor, lineWeight, lineType);
                    }
                    // When the clip misses, ClipSegment returns null and the whole segment is
                    // drawn below.
                    return;
                }
            }
            context.AddLine(from, to, lineColor, lineWeight, lineType);
        }

        void AddMovedText()
        {
            // The leader runs from the middle of the dimension line to its start, then along the
            // text.
            if (hasLeader)
            {
                context.AddLine((lineStart + lineEnd) / 2.0, leaderStart, lineColor, lineWeight, lineType);
                context.AddLine(leaderStart, leaderEnd, lineColor, lineWeight, lineType);
            }
            // Only called when textMovedAway is true, which requires text to be non-null.
            text!.InsertPoint = textPosition;
            text.Rotation = textAngle;
            text.XAxisDirection = new Vector3d(Math.Cos(textAngle), Math.Sin(textAngle), 0.0);
            context.Block.Entities.Add(text);
        }
    }

    /// <summary>
    /// Returns the offset of the text center from its anchor on the line. Mode 0 shifts by "dimtih"
    /// times the text height along the normal. Mode 4 puts the text below and the default puts it
    /// above, each by a gap plus half the across size. Mode 2 puts it on the side away from the
    /// measured points.
    /// </summary>
    private static Vector3d TextOffset(int vertical, Vector3d normal, double gap, double across, double height, DimensionStyle style, Vector3d first, Vector3d second, Vector3d lineStart, Vector3d lineEnd)
    {
        switch (vertical)
        {
            case 0:
                return normal * (style.Real("dimtih") * height);
            case 4:
                return -normal * (gap + across / 2.0);
            case 2:
                {
                    Vector3d lhs = (first + second) / 2.0 - (lineStart + lineEnd) / 2.0;
                    // If the midpoint of the measured points lies on the positive-normal side of
                    // the line, the text goes to the negative side, and the other way round.
                    int side = ((Vector3d.Dot(lhs, normal) > 0.0) ? (-1) : 1);
                    return normal * (side * (gap + across / 2.0));
                }
            default:
                return normal * (gap + across / 2.0);
        }
    }

    /// <summary>
    /// Returns the unit vector from a measured point to its foot, or the fallback when they
    /// coincide and no direction exists.
    /// </summary>
    private static Vector3d ExtensionDirection(Vector3d from, Vector3d to, Vector3d fallback)
    {
        Vector3d vector3d = to - from;
        if (!(vector3d.Length > 1E-12))
        {
            return fallback;
        }
        return vector3d.Normalize();
    }

    /// <summary>
    /// Without a fixed length, the extension line starts `offset` from the measured point. With
    /// one, it starts fixedLength back from its outer end, but never nearer the point than
    /// `offset`. For example, foot 5, extension 0.18 and fixed 1 give a start at 4.18; fixed 10
    /// clamps to the offset.
    /// </summary>
    private static Vector3d ExtensionStart(Vector3d origin, Vector3d foot, Vector3d fallback, double offset, double extension, double fixedLength)
    {
        Vector3d v = ExtensionDirection(origin, foot, fallback);
        if (fixedLength >= 0.0)
        {
            Vector3d vector3d = foot + v * extension - v * fixedLength;
            if (!(Vector3d.Dot(vector3d - origin, v) > offset))
            {
                return origin + v * offset;
            }
            return vector3d;
        }
        return origin + v * offset;
    }

    private static void AddArrow(BuildContext context, Vector3d tip, Vector3d tail, Vector3d normal, double size, CadColor color)
    {
        // The base half-width is size/6, so 0.18 gives a base 0.06 wide. The tip is repeated as
        // the fourth corner, which turns the quadrilateral solid into a triangle.
        Vector3d v = normal * (size / 6.0);
        context.Block.Entities.Add(new Solid(context.Layer0, tail + v, tail - v, tip, tip)
        {
            Color = color
        });
    }

    private static void AddTick(BuildContext context, Vector3d point, Vector3d lineDirection, Vector3d normal, double size, CadColor color, LineWeight weight)
    {
        // The tick is a diagonal through the point, reaching `size` along both the line and the
        // normal on each side.
        Vector3d halfTick = (lineDirection + normal) * size;
        context.AddLine(point - halfTick, point + halfTick, color, weight, "dimline_arccolor");
    }

    /// <summary>
    /// Slab test against a rectangle rotated by `angle`. It returns the parameter range along
    /// start→end that lies inside the box, narrowed from [0,1], or null when there is no overlap.
    /// For example, (0,0)–(10,0) against a box centered at (5,0) with half-width 1 gives (0.4,
    /// 0.6).
    /// </summary>
    private static (double Enter, double Exit)? ClipSegment(Vector3d start, Vector3d end, Vector3d center, double angle, double halfWidth, double halfHeight)
    {
        Vector3d axis = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0);
        Vector3d crossAxis = Perpendicular(axis);
        Vector3d relative = start - center;
        Vector3d delta = end - start;
        double enter = 0.0;
        double exit = 1.0;
        foreach (var (boxAxis, halfExtent) in new (Vector3d, double)[2]
        {
            (axis, halfWidth),
            (crossAxis, halfHeight)
        })
        {
            double position = Vector3d.Dot(relative, boxAxis);
            double rate = Vector3d.Dot(delta, boxAxis);
            // A segment parallel to a slab is either fully inside that slab or misses the box
            // entirely.
            if (Math.Abs(rate) < 1E-15)
            {
                if (Math.Abs(position) > halfExtent)
                {
                    return null;
                }
                continue;
            }
            double near = (-halfExtent - position) / rate;
            double far = (halfExtent - position) / rate;
            // The order of the two crossings depends on the sign of rate, so they are swapped to
            // keep near ≤ far.
            if (near > far)
            {
                double swap = far;
                far = near;
                near = swap;
            }
            enter = Math.Max(enter, near);
            exit = Math.Min(exit, far);
        }
        // Touching or empty overlaps are reported as no overlap.
        if (!(enter < exit))
        {
            return null;
        }
        return (enter, exit);
    }

    /// <summary>
    /// Folds an angle so that text drawn along it reads from left to right.
    /// </summary>
    /// <param name="angle">The angle, in radians.</param>
    /// <returns>The angle folded into the range from about -pi/2 to about pi/2.</returns>
    public static double Readable(double angle)
    {
        // IEEERemainder maps the angle into [-π, π]. Angles past the vertical are then turned half
        // a revolution. For example, 3π/4 becomes -π/4, so text along it is not upside down.
        double num = Math.IEEERemainder(angle, Math.PI * 2.0);
        if (num > 1.5707963277948966)
        {
            num -= Math.PI;
        }
        else if (num <= -1.5707963257948965)
        {
            num += Math.PI;
        }
        return num;
    }

    private static Vector3d Perpendicular(Vector3d c)
    {
        // Rotates 90° counter-clockwise in the XY plane and drops Z.
        return new Vector3d(0.0 - c.Y, c.X, 0.0);
    }

    private static double NormalizeAngle(double c)
    {
        // C# % keeps the sign of the dividend, so negative results are shifted up. For example,
        // -π/2 becomes 3π/2, giving a value in [0, 2π).
        c %= Math.PI * 2.0;
        if (!(c < 0.0))
        {
            return c;
        }
        return c + Math.PI * 2.0;
    }

    private static Vector3d DirectionOf(double c)
    {
        return new Vector3d(Math.Cos(c), Math.Sin(c), 0.0);
    }

    /// <summary>
    /// Handles Diameter and Radius dimensions. It turns the dimension so the chord point lies on
    /// the ray toward the text, then draws a line from the text or its landing to an arrow at the
    /// chord. Depending on the style it adds a forced full line, a center mark, or an arc extension
    /// when a radius points outside its measured arc. The moved points, the measurement and the
    /// text point are written back.
    /// </summary>
    private static void BuildRadial(Dimension dim, BuildContext context)
    {
        DimensionStyle style = context.Style;
        double scale = style.Scale;
        double arrowSize = style.ArrowSize * scale;
        double gap = Math.Abs(style.Gap) * scale;
        double extensionOffset = style.ExtensionOffset * scale;
        double extensionExtension = style.ExtensionExtension * scale;
        bool isDiameter = dim.Type == DimensionType.Diameter;
        // For a diameter, the definition and chord points are opposite ends; for example, (0,0)
        // and (4,0) give center (2,0) and radius 2. For a radius, the definition point is the
        // center.
        Vector3d center = (isDiameter ? ((dim.DefinitionPoint + dim.ChordPoint) / 2.0) : dim.DefinitionPoint);
        double radius = (isDiameter ? ((dim.ChordPoint - dim.DefinitionPoint).Length / 2.0) : (dim.ChordPoint - center).Length);
        Vector3d textPoint = dim.TextLocation ?? dim.TextMiddlePoint;
        Vector3d toText = textPoint - center;
        // Uses the direction toward the text, falling back to the stored chord direction and then
        // to +X when both are degenerate.
        Vector3d radialDirection = ((toText.Length > 1E-12) ? toText.Normalize() : UnitOrX(dim.ChordPoint - center));
        Vector3d chord = center + radialDirection * radius;
        Vector3d farChord = center - radialDirection * radius;
        // The stored points are rewritten so the measured chord follows wherever the text was
        // placed around the circle.
        dim.ChordPoint = chord;
        dim.DefinitionPoint = (isDiameter ? farChord : center);
        dim.TextLocation = textPoint;
        dim.Measurement = (isDiameter ? (2.0 * radius) : radius);
        string txt = DimensionText.Compose(DimensionText.Radial(dim.Measurement, style, isDiameter), dim.TextOverride);
        // Text is inside when it is closer to the center than the radius, with a small tolerance.
        bool textInside = toText.Length < radius - 1E-09;
        bool hasTextRotation = Math.Abs(dim.TextRotation) > 1E-12;
        double outward = Readable(Math.Atan2(radialDirection.Y, radialDirection.X));
        // An explicit rotation wins; otherwise the inside or outside horizontal flag chooses 0 or
        // the readable radial angle.
        double textAngle = (hasTextRotation ? dim.TextRotation : (textInside ? style.TextInsideHorizontal : style.TextOutsideHorizontal) ? 0.0 : outward);
        // A landing is needed whenever the text is not parallel to the radial line, for example
        // horizontal text on a 45° radius.
        bool needsLanding = Math.Abs(Math.Sin(textAngle - outward)) > 1E-09;
        int vertical = (hasTextRotation ? 0 : style.TextVertical);
        MText? text = ((txt.Length == 0) ? null : context.CreateText(txt, style.TextVertical == 0));
        double width;
        double height;
        if (text != null)
        {
            var textSize = context.MeasureText(text);
            width = textSize.Width;
            height = textSize.Height;
        }
        else
        {
            width = 0.0;
            height = 0.0;
        }
        // Inside text puts the arrow tail toward the center; outside text puts it beyond the
        // circle, so the arrow points back inward.
        Vector3d arrowBase = (textInside ? (chord - radialDirection * arrowSize) : (chord + radialDirection * arrowSize));
        Vector3d textNormal = Perpendicular(DirectionOf(outward));
        CadColor color = context.ColorOf("dimline");
        LineWeight lineWeight = context.LineWeightOf("dimline_width");
        string lineType = context.LineTypeOf("dimline_ltype");
        Vector3d insertPoint = textPoint;
        Vector3d middlePoint = textPoint;
        if (needsLanding)
        {
            // The landing runs horizontally in X, away from the chord point, on the side where the
            // text lies.
            Vector3d side = new Vector3d(((textPoint - chord).X >= 0.0) ? 1.0 : (-1.0), 0.0, 0.0);
            Vector3d landingEnd = textPoint + side * arrowSize;
            // The text sits beyond the landing by one gap plus half its width, raised or lowered
            // when it is not centered.
            insertPoint = landingEnd + side * (gap + width / 2.0);
            if (vertical != 0)
            {
                insertPoint += new Vector3d(0.0, (vertical == 4) ? (0.0 - (gap + height / 2.0)) : (gap + height / 2.0), 0.0);
            }
            middlePoint = insertPoint;
            context.AddLine(landingEnd, textPoint, color, lineWeight, lineType);
            context.AddLine(textPoint, arrowBase, color, lineWeight, lineType);
        }
        else
        {
            double halfText = ((text == null) ? 0.0 : (width / 2.0 + gap));
            Vector3d anchor = textPoint;
            if (textInside)
            {
                // Keeps inside text clear of the arrow. For example, radius 2, arrow 0.18 and
                // half-text 1.09 give a limit of 0.55, so text farther out is pulled back to 0.55
                // from the center. Negative limits clamp to the center.
                double limit = radius - 2.0 * arrowSize - halfText;
                if (toText.Length > limit)
                {
                    anchor = center + radialDirection * Math.Max(limit, 0.0);
                }
            }
            middlePoint = anchor;
            Vector3d offset;
            switch (vertical)
            {
                case 0:
                    offset = textNormal * (style.Real("dimtih") * height);
                    break;
                case 4:
                    offset = -textNormal * (gap + height / 2.0);
                    break;
                default:
                    offset = textNormal * (gap + height / 2.0);
                    break;
            }
            insertPoint = anchor + offset;
            int sign = (textInside ? 1 : (-1));
            // Centered text starts the line at its edge facing the chord. Text above or below
            // starts it at the opposite edge, so the line runs under the text.
            Vector3d lineStart = ((vertical == 0) ? (anchor + radialDirection * (sign * halfText)) : (anchor - radialDirection * (sign * halfText)));
            context.AddLine(lineStart, arrowBase, color, lineWeight, lineType);
        }
        // A forced line with outside text also gives a diameter a stub and an arrow at the far
        // end.
        bool forceLine = !textInside && style.On("dimtofl");
        if (forceLine & isDiameter)
        {
            context.AddLine(farChord - radialDirection * arrowSize, farChord - radialDirection * (2.0 * arrowSize), color, lineWeight, lineType);
        }
        if (text != null)
        {
            text.InsertPoint = insertPoint;
            text.Rotation = textAngle;
            text.XAxisDirection = DirectionOf(textAngle);
            context.Block.Entities.Add(text);
        }
        if (forceLine)
        {
            context.AddLine(isDiameter ? farChord : center, chord, color, lineWeight, lineType);
            if (isDiameter)
            {
                AddArrow(context, farChord, farChord - radialDirection * arrowSize, textNormal, arrowSize, color);
            }
        }
        // The arrow at the chord point is drawn in every case.
        AddArrow(context, chord, arrowBase, textNormal, arrowSize, color);
        if (!textInside && !forceLine)
        {
            // The center mark appears only when text is outside and no full line crosses the
            // center.
            AddCenterMark(context, center, radius, style.CenterMark * scale, color, lineWeight);
        }
        // A radius with a measured arc gets an arc extension when the chord direction lies outside
        // that arc. Style offsets are turned into angles by dividing by the radius.
        if (!isDiameter && dim.MeasuredArc.HasValue)
        {
            var arc = dim.MeasuredArc.Value;
            double pointAngle = Math.Atan2(radialDirection.Y, radialDirection.X);
            // Example: an arc from 0 to π/2 with the point at π gives π > π/2, so the point is
            // outside.
            if (NormalizeAngle(pointAngle - arc.Item1) > NormalizeAngle(arc.Item2 - arc.Item1) + 1E-12)
            {
                CadColor arcColor = context.ColorOf("dimline_extline");
                LineWeight arcWeight = context.LineWeightOf("dimline_extlw");
                string arcLineType = context.LineTypeOf("dimline1_ltype");
                // The extension grows from the nearer arc end. In the example, the distance π/2
                // from the end beats π from the start, so the arc runs from π/2 to π.
                if (NormalizeAngle(pointAngle - arc.Item2) <= NormalizeAngle(arc.Item1 - pointAngle))
                {
                    context.AddArc(center, radius, arc.Item2 + extensionOffset / radius, pointAngle + extensionExtension / radius, arcColor, arcWeight, arcLineType);
                }
                else
                {
                    context.AddArc(center, radius, pointAngle - extensionExtension / radius, arc.Item1 - extensionOffset / radius, arcColor, arcWeight, arcLineType);
                }
            }
        }
        dim.TextMiddlePoint = middlePoint;
        context.AddDefPoint(chord);
        context.AddDefPoint(dim.DefinitionPoint);
    }

    private static void AddCenterMark(BuildContext context, Vector3d center, double radius, double markSize, CadColor color, LineWeight weight)
    {
        // Zero draws nothing. Otherwise a cross of half-length |markSize| is drawn; a negative
        // size also adds center lines reaching past the circle.
        if (!(Math.Abs(markSize) < 1E-12))
        {
            double num = Math.Abs(markSize);
            context.AddLine(center - Vector3d.UnitX * num, center + Vector3d.UnitX * num, color, weight, "dimline_arccolor");
            context.AddLine(center - Vector3d.UnitY * num, center + Vector3d.UnitY * num, color, weight, "dimline_arccolor");
            if (markSize < 0.0)
            {
                Vector3d[] obj = new Vector3d[4]
                {
                    Vector3d.UnitX,
                    -Vector3d.UnitX,
                    Vector3d.UnitY,
                    -Vector3d.UnitY
                };
                foreach (Vector3d vector3d in obj)
                {
                    // Example: markSize -0.1 and radius 2 give lines from 0.2 to 2.1 along each
                    // axis.
                    context.AddLine(center + vector3d * (2.0 * num), center + vector3d * (radius + num), color, weight, "dimline_arccolor");
                }
            }
        }
    }

    /// <summary>
    /// Handles Angular (two lines) and Angular3Point dimensions. It finds the vertex, the two
    /// bounding rays and the arc radius, measures the counter-clockwise sweep in radians, and draws
    /// extension lines, the dimension arc (split around centered text), arc arrows and the text.
    /// Parallel definition lines make it return before drawing anything.
    /// </summary>
    private static void BuildAngular(Dimension dim, BuildContext context)
    {
        DimensionStyle style = context.Style;
        double scale = style.Scale;
        double arrowSize = style.ArrowSize * scale;
        double gap = Math.Abs(style.Gap) * scale;
        double extensionOffset = style.ExtensionOffset * scale;
        double extensionExtension = style.ExtensionExtension * scale;
        bool threePoint = dim.Type == DimensionType.Angular3Point;
        Vector3d center;
        Vector3d arcPoint;
        double startAngle;
        double endAngle;
        double startNear;
        double startFar;
        double endNear;
        double endFar;
        if (threePoint)
        {
            // For three points, the chord point is the vertex and the definition point lies on the
            // dimension arc.
            center = dim.ChordPoint;
            arcPoint = dim.DefinitionPoint;
            double firstAngle = AngleOf(dim.FirstPoint - center);
            double secondAngle = AngleOf(dim.SecondPoint - center);
            double arcAngle = AngleOf(arcPoint - center);
            double firstRadius = (dim.FirstPoint - center).Length;
            double secondRadius = (dim.SecondPoint - center).Length;
            // Picks the order so the counter-clockwise sweep from start to end contains the arc
            // point. For example, first at 0, second at π/2 and arc point at π/4 keep first as the
            // start.
            if (NormalizeAngle(arcAngle - firstAngle) <= NormalizeAngle(secondAngle - firstAngle))
            {
                startAngle = firstAngle;
                startNear = firstRadius;
                // With three points, each extension starts at its defining point, so near and far
                // are equal.
                startFar = firstRadius;
                endAngle = secondAngle;
                endNear = secondRadius;
                endFar = secondRadius;
            }
            else
            {
                startAngle = secondAngle;
                startNear = secondRadius;
                startFar = secondRadius;
                endAngle = firstAngle;
                endNear = firstRadius;
                endFar = firstRadius;
            }
        }
        else
        {
            arcPoint = dim.ArcPoint;
            Vector3d? intersection = IntersectLines(dim.ChordPoint, dim.DefinitionPoint, dim.FirstPoint, dim.SecondPoint);
            if (!intersection.HasValue)
            {
                // The block is left empty here, and Regenerate still installs it.
                return;
            }
            center = intersection.Value;
            double arcAngle = AngleOf(arcPoint - center);
            // Each definition line yields two rays, one in each direction.
            var rays = new List<(double Angle, Vector3d Direction, Vector3d Start, Vector3d End)>();
            // Each line's rays are stored with their source endpoints, so RayExtent can later
            // measure where the line lies along the chosen ray.
            foreach (var (from, to) in new (Vector3d, Vector3d)[2]
            {
                (dim.ChordPoint, dim.DefinitionPoint),
                (dim.FirstPoint, dim.SecondPoint)
            })
            {
                Vector3d rayDirection = UnitOrX(to - from);
                rays.Add((AngleOf(rayDirection), rayDirection, from, to));
                rays.Add((AngleOf(-rayDirection), -rayDirection, from, to));
            }
            // The start ray is the nearest one clockwise from the arc point and the end ray is the
            // nearest counter-clockwise. For example, rays at 0, π/2, π and 3π/2 with the arc at
            // π/4 give 0 and π/2.
            var startRay = rays.MinBy(r => NormalizeAngle(arcAngle - r.Angle));
            var endRay = rays.MinBy(r => NormalizeAngle(r.Angle - arcAngle));
            startAngle = startRay.Angle;
            endAngle = endRay.Angle;
            (startNear, startFar) = RayExtent(startRay);
            (endNear, endFar) = RayExtent(endRay);
        }
        // NormalizeAngle keeps the sweep in [0, 2π), so it is always measured counter-clockwise
        // from start to end.
        double sweep = NormalizeAngle(endAngle - startAngle);
        double radius = (arcPoint - center).Length;
        dim.Measurement = sweep;
        // The stored arc point is moved onto the arc a third of the way along the sweep, keeping
        // the radius.
        Vector3d definitionPoint = center + DirectionOf(startAngle + sweep / 3.0) * radius;
        if (threePoint)
        {
            dim.DefinitionPoint = definitionPoint;
        }
        else
        {
            dim.ArcPoint = definitionPoint;
        }
        CadColor extensionColor = context.ColorOf("dimline_extline");
        LineWeight extensionWeight = context.LineWeightOf("dimline_extlw");
        if (!style.On("dimse1"))
        {
            DrawExtension(startAngle, startNear, startFar, "dimline1_ltype");
        }
        if (!style.On("dimse2"))
        {
            DrawExtension(endAngle, endNear, endFar, "dimline2_ltype");
        }
        string txt = DimensionText.Compose(DimensionText.Angular(sweep, style, true), dim.TextOverride);
        bool hasTextRotation = Math.Abs(dim.TextRotation) > 1E-12;
        int vertical = (hasTextRotation ? 0 : style.TextVertical);
        MText? text = ((txt.Length == 0) ? null : context.CreateText(txt, style.TextVertical == 0));
        double textWidth;
        double textHeight;
        if (text != null)
        {
            var textSize = context.MeasureText(text);
            textWidth = textSize.Width;
            textHeight = textSize.Height;
        }
        else
        {
            textWidth = 0.0;
            textHeight = 0.0;
        }
        double midAngle = startAngle + sweep / 2.0;
        // Without rotation or horizontal text, the text follows the arc tangent at the middle
        // angle, turned to be readable.
        double textAngle = (hasTextRotation ? dim.TextRotation : (style.TextInsideHorizontal ? 0.0 : Readable(midAngle + Math.PI / 2.0)));
        Vector3d textNormal = Perpendicular(DirectionOf(textAngle));
        Vector3d arcMiddle = center + DirectionOf(midAngle) * radius;
        Vector3d offset;
        switch (vertical)
        {
            case 0:
                offset = textNormal * (style.Real("dimtih") * textHeight);
                break;
            case 4:
                offset = -textNormal * (gap + textHeight / 2.0);
                break;
            default:
                offset = textNormal * (gap + textHeight / 2.0);
                break;
        }
        Vector3d textPosition = arcMiddle + offset;
        // The angle covered by a chord of length arrowSize: 2·asin(a/2r). For example, 0.18 on
        // radius 2 gives about 0.09 rad. Clamping to 1 keeps asin defined when the arrow exceeds
        // the diameter.
        double arrowAngle = 2.0 * Math.Asin(Math.Min(1.0, arrowSize / (2.0 * radius)));
        double tilt = textAngle - Readable(midAngle + Math.PI / 2.0);
        // Text length measured along the tangent plus two gaps, compared against the arc length
        // r·sweep.
        double textLength = ((text == null) ? 0.0 : (Math.Abs(textWidth * Math.Cos(tilt)) + Math.Abs(textHeight * Math.Sin(tilt)) + 2.0 * gap));
        double arcLength = radius * sweep;
        bool arrowsInside = textLength + 2.0 * arrowSize <= arcLength + 1E-09;
        if (!arrowsInside)
        {
            switch (style.Int("dimfit"))
            {
                case 0:
                case 1:
                    arrowsInside = false;
                    break;
                case 2:
                    arrowsInside = 2.0 * (arrowSize + gap) <= arcLength + 1E-09;
                    break;
                default:
                    // Any other "dimfit" value keeps the arrows inside only when the text alone is
                    // too long and the arrows with their gaps still fit.
                    arrowsInside = textLength > arcLength + 1E-09 && 2.0 * (arrowSize + gap) <= arcLength + 1E-09;
                    break;
            }
        }
        // Inside arrows shorten the arc by one arrow angle at each end; outside arrows leave it
        // full length.
        double lineStart = (arrowsInside ? (startAngle + arrowAngle) : startAngle);
        double lineEnd = (arrowsInside ? (endAngle - arrowAngle) : endAngle);
        CadColor color = context.ColorOf("dimline");
        LineWeight lineWeight = context.LineWeightOf("dimline_width");
        string arcLineType = context.LineTypeOf("dimline_ltype");
        if (!arrowsInside)
        {
            // Outside arrows get short arc stubs beyond each end, one to two arrow angles out.
            context.AddArc(center, radius, startAngle - 2.0 * arrowAngle, startAngle - arrowAngle, color, lineWeight, arcLineType);
            context.AddArc(center, radius, endAngle + arrowAngle, endAngle + 2.0 * arrowAngle, color, lineWeight, arcLineType);
        }
        bool drawLine = arrowsInside || style.On("dimtofl");
        // Centered text lying on the arc midpoint splits the arc. Each half runs from its end to
        // the text edge found by bisection and is skipped if that end is itself under the text.
        if (drawLine && text != null && vertical == 0 && HitsText(midAngle))
        {
            if (!HitsText(lineStart))
            {
                context.AddArc(center, radius, lineStart, FindTextEdge(lineStart, midAngle), color, lineWeight, arcLineType);
            }
            if (!HitsText(lineEnd))
            {
                context.AddArc(center, radius, FindTextEdge(lineEnd, midAngle), lineEnd, color, lineWeight, arcLineType);
            }
        }
        else if (drawLine)
        {
            context.AddArc(center, radius, lineStart, lineEnd, color, lineWeight, arcLineType);
        }
        // Arrow tips sit on the bounding rays; the tails are one arrow angle inside the arc or
        // outside it.
        double startTail = (arrowsInside ? (startAngle + arrowAngle) : (startAngle - arrowAngle));
        double endTail = (arrowsInside ? (endAngle - arrowAngle) : (endAngle + arrowAngle));
        AddArcArrow(context, center + DirectionOf(startAngle) * radius, center + DirectionOf(startTail) * radius, arrowSize, color);
        AddArcArrow(context, center + DirectionOf(endAngle) * radius, center + DirectionOf(endTail) * radius, arrowSize, color);
        if (text != null)
        {
            text.InsertPoint = textPosition;
            text.Rotation = textAngle;
            text.XAxisDirection = DirectionOf(textAngle);
            context.Block.Entities.Add(text);
        }
        dim.TextMiddlePoint = textPosition;
        if (!threePoint)
        {
            // Only the two-line form uses ArcPoint as a separate definition point.
            context.AddDefPoint(dim.ArcPoint);
        }
        context.AddDefPoint(dim.ChordPoint);
        context.AddDefPoint(dim.FirstPoint);
        context.AddDefPoint(dim.SecondPoint);
        context.AddDefPoint(dim.DefinitionPoint);

        (double Near, double Far) RayExtent((double Angle, Vector3d Direction, Vector3d Start, Vector3d End) ray)
        {
            // Distances of the definition line's endpoints along the ray from the vertex, clamped
            // at zero. For example, endpoints at 1 and 4 give near 1 and far 4; points behind the
            // vertex count as 0.
            double startDistance = Vector3d.Dot(ray.Start - center, ray.Direction);
            double endDistance = Vector3d.Dot(ray.End - center, ray.Direction);
            return (Math.Max(0.0, Math.Min(startDistance, endDistance)), Math.Max(0.0, Math.Max(startDistance, endDistance)));
        }

        void DrawExtension(double rayAngle, double near, double far, string lineTypeKey)
        {
            Vector3d v = DirectionOf(rayAngle);
            // An extension is drawn only when the arc lies beyond the line's far end or before its
            // near end. An arc that crosses the drawn line needs none.
            if (radius > far + 1E-09)
            {
                context.AddLine(center + v * (far + extensionOffset), center + v * (radius + extensionExtension), extensionColor, extensionWeight, context.LineTypeOf(lineTypeKey));
            }
            else if (radius < near - 1E-09)
            {
                context.AddLine(center + v * (near - extensionOffset), center + v * (radius - extensionExtension), extensionColor, extensionWeight, context.LineTypeOf(lineTypeKey));
            }
        }

        bool HitsText(double arcAngle)
        {
            // True when the arc point at this angle falls inside the text box grown by one gap.
            Vector3d v = center + DirectionOf(arcAngle) * radius - textPosition;
            return Math.Abs(Vector3d.Dot(v, DirectionOf(textAngle))) <= textWidth / 2.0 + gap && Math.Abs(Vector3d.Dot(v, textNormal)) <= textHeight / 2.0 + gap;
        }

        double FindTextEdge(double outside, double inside)
        {
            // Bisection needs `outside` off the text and `inside` on it, which the caller's checks
            // ensure; 100 halvings settle the box edge.
            for (int i = 0; i < 100; i++)
            {
                double middle = (outside + inside) / 2.0;
                if (HitsText(middle))
                {
                    inside = middle;
                }
                else
                {
                    outside = middle;
                }
            }
            return (outside + inside) / 2.0;
        }
    }

    private static void AddArcArrow(BuildContext context, Vector3d tip, Vector3d tail, double size, CadColor color)
    {
        // Same triangle as AddArrow, but the base is perpendicular to the chord from tail to tip,
        // which follows the arc.
        Vector3d b = Perpendicular(UnitOrX(tip - tail)) * (size / 6.0);
        context.Block.Entities.Add(new Solid(context.Layer0, tail + b, tail - b, tip, tip)
        {
            Color = color
        });
    }

    /// <summary>
    /// Handles Ordinate dimensions. The measurement is the X or Y distance from the origin
    /// (DefinitionPoint) to the feature (FirstPoint). A leader is drawn from the feature toward the
    /// leader point (SecondPoint), with a jog when the two are not aligned, and the text is placed
    /// beyond the leader end along the leader axis.
    /// </summary>
    private static void BuildOrdinate(Dimension dim, BuildContext context)
    {
        DimensionStyle style = context.Style;
        double scale = style.Scale;
        double arrowSize = style.ArrowSize * scale;
        double gap = Math.Abs(style.Gap) * scale;
        double extensionOffset = style.ExtensionOffset * scale;
        Vector3d origin = dim.DefinitionPoint;
        Vector3d feature = dim.FirstPoint;
        Vector3d leaderPoint = dim.SecondPoint;
        bool isX = dim.IsOrdinateX;
        // An X ordinate measures along X, so its leader runs along Y; a Y ordinate is the reverse.
        Vector3d alongAxis = (isX ? Vector3d.UnitY : Vector3d.UnitX);
        Vector3d acrossAxis = (isX ? Vector3d.UnitX : Vector3d.UnitY);
        // For example, origin (0,0) and feature (5,3) give 5 for X and 3 for Y.
        dim.Measurement = Math.Abs(isX ? (feature.X - origin.X) : (feature.Y - origin.Y));
        double featureAlong = Vector3d.Dot(feature, alongAxis);
        double leaderAlong = Vector3d.Dot(leaderPoint, alongAxis);
        double featureAcross = Vector3d.Dot(feature, acrossAxis);
        double leaderAcross = Vector3d.Dot(leaderPoint, acrossAxis);
        // The leader runs toward the leader point; a tie counts as the positive direction.
        int dir = ((leaderAlong >= featureAlong) ? 1 : (-1));
        double jogEnd = leaderAlong - dir * 2 * arrowSize;
        // The jog ends two arrow sizes before the leader point and starts two arrow sizes before
        // that, but never within two arrow sizes of the feature. For example, feature 3, leader 10
        // and arrow 0.18 give jogEnd 9.64 and jogStart 9.28.
        double jogStart = ((dir > 0) ? Math.Max(jogEnd - 2.0 * arrowSize, featureAlong + 2.0 * arrowSize) : Math.Min(jogEnd + 2.0 * arrowSize, featureAlong - 2.0 * arrowSize));
        string txt = DimensionText.Compose(DimensionText.Linear(dim.Measurement, style), dim.TextOverride);
        bool hasTextRotation = Math.Abs(dim.TextRotation) > 1E-12;
        int vertical = (hasTextRotation ? 0 : style.TextVertical);
        MText? text = ((txt.Length == 0) ? null : context.CreateText(txt, style.TextVertical == 0));
        double width;
        double height;
        if (text != null)
        {
            var textSize = context.MeasureText(text);
            width = textSize.Width;
            height = textSize.Height;
        }
        else
        {
            width = 0.0;
            height = 0.0;
        }
        // Unrotated text runs along the leader: vertical for an X ordinate and horizontal for a Y
        // ordinate.
        double baseAngle = (isX ? (Math.PI / 2.0) : 0.0);
        double angle = (hasTextRotation ? dim.TextRotation : baseAngle);
        double tilt = angle - baseAngle;
        double alongExtent = Math.Abs(width * Math.Cos(tilt)) + Math.Abs(height * Math.Sin(tilt));
        double acrossExtent = Math.Abs(width * Math.Sin(tilt)) + Math.Abs(height * Math.Cos(tilt));
        Vector3d textNormal = Perpendicular(DirectionOf(baseAngle));
        double textStart = leaderAlong + dir * gap;
        // The text starts one gap past the leader point and is centered half its along-size
        // further out.
        Vector3d anchor = At(textStart + dir * alongExtent / 2.0, leaderAcross);
        Vector3d offset;
        switch (vertical)
        {
            case 0:
                offset = textNormal * (style.Real("dimtih") * height);
                break;
            case 4:
                offset = -textNormal * (gap + acrossExtent / 2.0);
                break;
            default:
                offset = textNormal * (gap + acrossExtent / 2.0);
                break;
        }
        Vector3d insertPoint = anchor + offset;
        // Text above or below the leader extends the leader under its whole length; centered text
        // ends it at the leader point.
        double leaderTip = ((text == null || vertical == 0) ? leaderAlong : (textStart + dir * alongExtent));
        CadColor color = context.ColorOf("dimline_extline");
        LineWeight lineWeight = context.LineWeightOf("dimline_extlw");
        string lineType = context.LineTypeOf("dimline1_ltype");
        // Aligned points give one straight leader; otherwise it is drawn as out, jog and in
        // segments.
        if (Math.Abs(leaderAcross - featureAcross) < 1E-12)
        {
            context.AddLine(At(featureAlong + dir * extensionOffset, featureAcross), At(leaderTip, leaderAcross), color, lineWeight, lineType);
        }
        else
        {
            context.AddLine(At(featureAlong + dir * extensionOffset, featureAcross), At(jogStart, featureAcross), color, lineWeight, lineType);
            context.AddLine(At(jogStart, featureAcross), At(jogEnd, leaderAcross), color, lineWeight, lineType);
            context.AddLine(At(jogEnd, leaderAcross), At(leaderTip, leaderAcross), color, lineWeight, lineType);
        }
        if (text != null)
        {
            text.InsertPoint = insertPoint;
            text.Rotation = angle;
            text.XAxisDirection = DirectionOf(angle);
            context.Block.Entities.Add(text);
        }
        dim.TextMiddlePoint = insertPoint;
        context.AddDefPoint(feature);
        context.AddDefPoint(leaderPoint);
        context.AddDefPoint(origin);

        Vector3d At(double along, double across)
        {
            // Points are built in the leader's axis frame, and all of them take the feature's Z.
            return alongAxis * along + acrossAxis * across + new Vector3d(0.0, 0.0, feature.Z);
        }
    }

    private static double AngleOf(Vector3d c)
    {
        return Math.Atan2(c.Y, c.X);
    }

    private static Vector3d UnitOrX(Vector3d c)
    {
        // Returns +X for vectors too short to normalize, so callers always get a usable direction.
        if (!(c.Length > 1E-12))
        {
            return Vector3d.UnitX;
        }
        return c.Normalize();
    }

    private static Vector3d? IntersectLines(Vector3d firstStart, Vector3d firstEnd, Vector3d secondStart, Vector3d secondEnd)
    {
        Vector3d vector3d = firstEnd - firstStart;
        Vector3d vector3d2 = secondEnd - secondStart;
        // 2D cross product of the two directions. The parallel test scales with their lengths, so
        // long and short lines are judged alike.
        double num = vector3d.X * vector3d2.Y - vector3d.Y * vector3d2.X;
        if (Math.Abs(num) < 1E-12 * Math.Max(1.0, vector3d.Length * vector3d2.Length))
        {
            return null;
        }
        // The parameter along the first line at the crossing. For example, (0,0)→(1,0) against
        // (2,-1)→(2,1) gives t = 2 and the point (2,0).
        double num2 = ((secondStart.X - firstStart.X) * vector3d2.Y - (secondStart.Y - firstStart.Y) * vector3d2.X) / num;
        return firstStart + vector3d * num2;
    }

    /// <summary>
    /// Per-regeneration helper shared by all builders. It turns style keys into color, line weight
    /// and line type, and puts lines, arcs and text on the document's default layer. Definition
    /// points go to the chosen point layer. Every entity it creates is appended to the one block
    /// definition.
    /// </summary>
    private sealed class BuildContext
    {
        private readonly Document _document;
        private readonly ITextMeasurer _measurer;
        private readonly DimensionStyle _style;
        private readonly BlockDefinition _block;
        private readonly Layer _pointLayer;

        public BuildContext(Document document, ITextMeasurer measurer, DimensionStyle style, BlockDefinition block, Layer pointLayer)
        {
            _document = document;
            _measurer = measurer;
            _style = style;
            _block = block;
            _pointLayer = pointLayer;
        }

        public DimensionStyle Style => _style;

        public BlockDefinition Block => _block;

        public Layer Layer0 => _document.DefaultLayer;

        public CadColor ColorOf(string key)
        {
            // 0 and 256 are mapped to by-block and by-layer; any other value is taken as a color
            // index.
            int index = _style.Int(key);
            switch (index)
            {
                case 0:
                    return CadColor.ByBlock;
                case 256:
                    return CadColor.ByLayer;
                default:
                    return CadColor.FromIndex(index);
            }
        }

        public LineWeight LineWeightOf(string key)
        {
            // The stored integer is narrowed to short for LineWeight.
            return new LineWeight((short)_style.Int(key));
        }

        public string LineTypeOf(string key)
        {
            string name = _style.Text(key);
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
            // An empty or missing line type falls back to the name returned by wa.aab.iT().
            return wa.aab.iT();
        }

        public void AddLine(Vector3d start, Vector3d end, CadColor color, LineWeight lineWeight, string lineType)
        {
            _block.Entities.Add(new Line(Layer0, start, end)
            {
                Color = color,
                LineWeight = lineWeight,
                LineTypeName = lineType
            });
        }

        public void AddArc(Vector3d center, double radius, double startAngle, double endAngle, CadColor color, LineWeight lineWeight, string lineType)
        {
            // Angles are normalized to [0, 2π) here, so builders can pass negative or overshooting
            // values such as startAngle - 2·arrowAngle.
            _block.Entities.Add(new Arc(Layer0, center, radius, NormalizeAngle(startAngle), NormalizeAngle(endAngle))
            {
                Color = color,
                LineWeight = lineWeight,
                LineTypeName = lineType
            });
        }

        public void AddDefPoint(Vector3d location)
        {
            // Points use by-block color on the point layer, which makes them follow the
            // dimension's own color.
            _block.Entities.Add(new Point(_pointLayer, location)
            {
                Color = CadColor.ByBlock
            });
        }

        public MText CreateText(string content, bool prefixed)
        {
            // Falls back to the text style named by wa.aab.iL() when the dimension style's text
            // style is missing.
            TextStyle? textStyle = _document.TextStyles[_style.TextStyleName] ?? _document.TextStyles[wa.aab.iL()];
            // A positive fixed height on the text style wins; otherwise the style height is
            // scaled. For example, 0.18 at scale 2 gives 0.36.
            double height = textStyle != null && textStyle.FixedHeight > 0.0 ? textStyle.FixedHeight : _style.TextHeight * _style.Scale;
            // Middle-center attachment at the origin lets each builder later set InsertPoint
            // directly as the text center.
            return new MText(Layer0, prefixed ? wa.aab.pz() + content : content, Vector3d.Zero, height)
            {
                Attachment = MTextAttachment.MiddleCenter,
                Style = textStyle,
                Color = ColorOf(wa.aab.hn())
            };
        }

        public (double Width, double Height) MeasureText(MText text)
        {
            // Width and height come from a full layout of the MText, so fit tests reflect the
            // actual content and height.
            MTextLayoutResult layout = MTextLayout.Build(text, _measurer);
            return (layout.Width, layout.Height);
        }
    }
}
