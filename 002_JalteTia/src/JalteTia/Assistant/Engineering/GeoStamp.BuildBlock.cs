/*
 * Builds, or reuses, a CAD block that draws an engineering stamp from a precomputed
 * GeoStampLayout. BuildBlock first turns every layout value into a culture-invariant key string
 * and hashes it into the block name, so an identical layout returns the block already in the
 * document. Otherwise it draws into a fresh block in this order: shadow, outer outline, each box's
 * fill, border, signature lines and texts, then the coloured bars. It then gives every entity a
 * handle and registers the block through the transaction. Every x coordinate is shifted by minus
 * the layout width, so the block's origin lies on the stamp's right edge.
 */
using System.Globalization;
using System.Text;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Rendering.Text;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoStamp
{
    static BlockDefinition BuildBlock(Document document, Transaction transaction, GeoStampLayout layout, TextStyle style, ITextMeasurer measurer)
    {
        StampContext context = new StampContext();
        context.EntityTextStyle = style;
        context.EntityMeasurer = measurer;
        // The key starts with the style name and the overall dimensions; "G9" with the invariant
        // culture makes the same layout give the same text whatever the machine's culture.
        StringBuilder key = new StringBuilder(context.EntityTextStyle.Name).Append('|').Append(layout.Width.ToString("G9", CultureInfo.InvariantCulture)).Append(CultureInfo.InvariantCulture, $"|H{layout.Height.ToString("G9", CultureInfo.InvariantCulture)}|{layout.Radius.ToString("G9", CultureInfo.InvariantCulture)}|{layout.Outline}|{layout.RoundedOutline}|{layout.Shadow.ToString("G9", CultureInfo.InvariantCulture)}");
        // A null Bars list is treated as empty here and again when the bars are drawn.
        foreach ((Rect2d barRect, short barIndex) in layout.Bars ?? [])
            key.Append(CultureInfo.InvariantCulture, $"|B{barRect.MinX.ToString("G9", CultureInfo.InvariantCulture)}|{barRect.MinY.ToString("G9", CultureInfo.InvariantCulture)}|{barRect.MaxX.ToString("G9", CultureInfo.InvariantCulture)}|{barRect.MaxY.ToString("G9", CultureInfo.InvariantCulture)}|{barIndex}");
        foreach (GeoStampBox keyBox in layout.Boxes)
        {
            // Each segment is tagged (B, K, k, g, T, S) so that values from different kinds of
            // item cannot be mistaken for one another. A box with no fill adds an empty field.
            key.Append(CultureInfo.InvariantCulture, $"|K{keyBox.Box.MinX.ToString("G9", CultureInfo.InvariantCulture)}|{keyBox.Box.MinY.ToString("G9", CultureInfo.InvariantCulture)}|{keyBox.Box.MaxX.ToString("G9", CultureInfo.InvariantCulture)}|{keyBox.Box.MaxY.ToString("G9", CultureInfo.InvariantCulture)}|{(int)keyBox.Style}|{(int)keyBox.Corners}|{keyBox.Fill?.Text}");
            if (keyBox.Frame is { } keyFrame)
                key.Append(CultureInfo.InvariantCulture, $"|k{keyFrame.MinX.ToString("G9", CultureInfo.InvariantCulture)}|{keyFrame.MinY.ToString("G9", CultureInfo.InvariantCulture)}|{keyFrame.MaxX.ToString("G9", CultureInfo.InvariantCulture)}|{keyFrame.MaxY.ToString("G9", CultureInfo.InvariantCulture)}");
            if (keyBox.LabelGap is { } keyGap)
                key.Append(CultureInfo.InvariantCulture, $"|g{keyGap.Item1.ToString("G9", CultureInfo.InvariantCulture)}|{keyGap.Item2.ToString("G9", CultureInfo.InvariantCulture)}");
            foreach (GeoStampText keyText in keyBox.Texts)
                key.Append(CultureInfo.InvariantCulture, $"|T{keyText.Value}|{keyText.X.ToString("G9", CultureInfo.InvariantCulture)}|{keyText.Y.ToString("G9", CultureInfo.InvariantCulture)}|{keyText.Height.ToString("G9", CultureInfo.InvariantCulture)}|{(int)keyText.Align}|{keyText.Tracking.ToString("G9", CultureInfo.InvariantCulture)}|{keyText.Color}");
            foreach ((double lineY, double startX, double endX) in keyBox.SignatureLines)
                key.Append(CultureInfo.InvariantCulture, $"|S{lineY.ToString("G9", CultureInfo.InvariantCulture)}|{startX.ToString("G9", CultureInfo.InvariantCulture)}|{endX.ToString("G9", CultureInfo.InvariantCulture)}");
        }

        string blockName = "__CARIMBO_" + ComputeHash(key.ToString());
        // Returning the existing block means no entities or handles are created for a repeated
        // layout.
        if (document.Blocks[blockName] is { } existing)
            return existing;

        // The stamp layer is used when the document has one; otherwise entities go on the default
        // layer.
        context.EntityLayer = document.Layers["__CARIMBO"] ?? document.DefaultLayer;
        context.TargetBlock = new BlockDefinition(blockName) { Description = "Bloco gerado do carimbo de engenharia", Units = 4 /* millimetres */ };
        // Example: with Width 180, layout x 0 becomes -180 and x 180 becomes 0.
        context.XOffset = -layout.Width;
        // The outline gives up the shadow's width at the right and its height at the bottom. With
        // Width 180, Height 60 and Shadow 2 it spans (0,2) to (178,60).
        Rect2d outline = new Rect2d(0, layout.Shadow, layout.Width - layout.Shadow, layout.Height);
        // The radius is capped at half the shorter side so opposite arcs never overlap. Radius 40
        // on that 178 by 58 outline becomes 29.
        double radius = Math.Min(layout.Radius, Math.Min(outline.Width, outline.Height) / 2);
        // The shadow is added before the outline, so it comes first in the block's entity order.
        if (layout.Shadow > 0)
        {
            Polyline shadow = OpenBorderPolyline(context.EntityLayer, outline, radius, layout.Shadow, context.XOffset);
            shadow.Color = CadColor.FromIndex(8);
            shadow.Transparency = CadTransparency.FromPercent(50);
            context.AddEntity(shadow);
        }
        // A rounded outline takes precedence over a square one; both use weight 50.
        if (layout.RoundedOutline)
            context.AddEntity(CornerPolyline(context.EntityLayer, outline, radius, context.XOffset, 50, null, GeoStampCorners.All));
        else if (layout.Outline)
            context.AddEntity(CornerPolyline(context.EntityLayer, outline, 0, context.XOffset, 50, null, GeoStampCorners.All));

        context.OutlineEngine = context.EntityMeasurer as SkiaTextEngine;
        // Text is turned into outline loops only when the measurer is the Skia engine and the
        // style names a TrueType family.
        bool useOutlines = context.OutlineEngine != null && !string.IsNullOrWhiteSpace(context.EntityTextStyle.TrueTypeFamily);
        foreach (GeoStampBox box in layout.Boxes)
        {
            Rect2d boxRect = box.Box, frame = box.Frame ?? boxRect;
            // Each box's radius is capped against its own frame, which is the box itself when no
            // frame is set.
            double boxRadius = Math.Min(layout.Radius, Math.Min(frame.Width, frame.Height) / 2);
            bool hasOutlines = false;
            // Title bars are left out here because they draw their own solid hatch below.
            if (box.Style != GeoStampBoxStyle.TitleBar && box.Fill is { Kind: GeoStampFillKind.Solid or GeoStampFillKind.Hatch } fill)
            {
                // Only rounded boxes keep their corner selection and radius; every other style is
                // hatched as a square rectangle.
                CurvePath loop = CurvePath.FromPoints(box.Style == GeoStampBoxStyle.Rounded ? CornerOutline(frame, boxRadius, context.XOffset, box.Corners) : CornerOutline(frame, 0, context.XOffset, GeoStampCorners.All), true);
                Hatch hatch = new Hatch(context.EntityLayer) { LineWeight = new LineWeight(0), Transparency = CadTransparency.FromPercent(fill.Transparency), Color = ToCadColor(fill) };
                if (fill.Kind == GeoStampFillKind.Solid)
                {
                    hatch.IsSolid = true;
                    hatch.PatternName = SolidPattern;
                    hatch.PatternType = HatchPatternType.Predefined;
                    hatch.SetLoops([loop]);
                }
                else
                {
                    hatch.IsSolid = false;
                    hatch.PatternName = UserPattern;
                    hatch.PatternType = HatchPatternType.UserDefined;
                    hatch.PatternScale = fill.Spacing;
                    // The fill angle is given in degrees and the hatch takes radians.
                    hatch.PatternAngle = fill.Angle * Math.PI / 180;
                    // Merged text rectangles are added as extra loops beside the frame, so the
                    // pattern is kept out of the text areas.
                    hatch.SetLoops([loop, .. MergeTextBounds(box.Texts, frame).Select(context.BuildRectPath)]);
                    hatch.SetPatternLines(HatchPatternDefinition.UserDefined(hatch.PatternAngle, fill.Spacing, false));
                }
                context.AddEntity(hatch);
            }
            switch (box.Style)
            {
                case GeoStampBoxStyle.Rounded:
                    context.AddEntity(CornerPolyline(context.EntityLayer, frame, boxRadius, context.XOffset, 25, box.LabelGap, box.Corners));
                    break;
                case GeoStampBoxStyle.TitleBar:
                    // A title bar is emphasized when its field is Fiscal, Pagina or Dataset, or
                    // when it has a solid fill.
                    bool emphasized = box.Cell.Field is GeoStampField.Fiscal or GeoStampField.Pagina or GeoStampField.Dataset || box.Fill is { Kind: GeoStampFillKind.Solid };
                    // Glyph outlines become extra loops of the title-bar hatch, so the lettering
                    // is cut out of the filled bar.
                    List<CurvePath> outlines = useOutlines ? box.Texts.SelectMany(context.SplitText).SelectMany(context.BuildTextOutlines).ToList() : [];
                    hasOutlines = outlines.Count > 0;
                    // A solid fill's own transparency wins; otherwise emphasized bars get 10 and
                    // others 45.
                    int transparency = box.Fill is { Kind: GeoStampFillKind.Solid } solidFill ? solidFill.Transparency : (emphasized ? 10 : 45);
                    Hatch titleHatch = new Hatch(context.EntityLayer) { IsSolid = true, PatternName = SolidPattern, PatternType = HatchPatternType.Predefined, LineWeight = new LineWeight(0) };
                    // Without glyph outlines, 75 percent is used regardless of the value computed
                    // above.
                    titleHatch.Transparency = CadTransparency.FromPercent(hasOutlines ? transparency : 75);
                    // Without a solid fill, the colour is index 250 when emphasized and index 8
                    // otherwise.
                    titleHatch.Color = box.Fill is { Kind: GeoStampFillKind.Solid } colorFill ? ToCadColor(colorFill) : CadColor.FromIndex(emphasized ? 250 : 8);
                    titleHatch.SetLoops([CurvePath.FromPoints(CornerOutline(frame, boxRadius, context.XOffset, box.Corners), true), .. outlines]);
                    context.AddEntity(titleHatch);
                    // The border is added after the hatch, so it follows the fill in entity order.
                    context.AddEntity(CornerPolyline(context.EntityLayer, frame, boxRadius, context.XOffset, 35, null, box.Corners));
                    break;
                case GeoStampBoxStyle.Rule:
                    // A rule is a vertical line on the frame's left edge, 0.6 short at each end.
                    // It is skipped when the frame starts at x 0.
                    if (frame.MinX > 1e-6)
                        context.AddLine(frame.MinX, frame.MinY + .6, frame.MinX, frame.MaxY - .6, 13);
                    break;
                case GeoStampBoxStyle.Stacked:
                case GeoStampBoxStyle.List:
                case GeoStampBoxStyle.Highlight:
                    break;
                default:
                    // Without an outer outline, each plain box draws its full rectangle.
                    if (!layout.Outline)
                        context.AddEntity(CornerPolyline(context.EntityLayer, boxRect, 0, context.XOffset, 18, null, GeoStampCorners.All));
                    else
                    {
                        // With an outer outline, only the top and left edges are drawn. Each is
                        // skipped where it would lie on the outer outline, at the stamp's top or
                        // at x 0.
                        if (boxRect.MaxY < layout.Height - 1e-6)
                            context.AddLine(boxRect.MinX, boxRect.MaxY, boxRect.MaxX, boxRect.MaxY, 18);
                        if (boxRect.MinX > 1e-6)
                            context.AddLine(boxRect.MinX, boxRect.MinY, boxRect.MinX, boxRect.MaxY, 18);
                    }
                    break;
            }
            // Each signature line is a horizontal line at lineY, drawn with weight 25.
            foreach ((double lineY, double startX, double endX) in box.SignatureLines)
                context.AddLine(startX, lineY, endX, lineY, 25);
            foreach (GeoStampText text in box.Texts)
            {
                // Tracked text adds its split parts and then the whole text. For tracked text the
                // second CreateText argument is true, just as it is for a title bar with glyph
                // outlines.
                if (text.Tracking > 0)
                    foreach (GeoStampText part in SplitTrackedText(text, context.EntityTextStyle, context.EntityMeasurer))
                        context.AddEntity(context.CreateText(part, hasOutlines));
                context.AddEntity(context.CreateText(text, hasOutlines || text.Tracking > 0));
            }
        }

        foreach ((Rect2d bar, short barColor) in layout.Bars ?? [])
        {
            ExtentSelector extent = new ExtentSelector();
            extent.TargetSize = Math.Min(bar.Width, bar.Height);
            // Bars thinner than 0.35 in either direction are drawn as a single line along their
            // centre instead of a hatch.
            if (extent.TargetSize < .35)
            {
                // OrderBy is stable, so on a tie the earliest standard lineweight with the
                // smallest size difference is chosen.
                short weight = LineWeight.Standard.OrderBy(extent.GetSizeDifference).First();
                // A bar at least as wide as it is tall becomes a horizontal line at mid-height;
                // otherwise a vertical line at mid-width.
                Line line = bar.Width >= bar.Height
                    ? new Line(context.EntityLayer, new Vector3d(bar.MinX + context.XOffset, (bar.MinY + bar.MaxY) / 2, 0), new Vector3d(bar.MaxX + context.XOffset, (bar.MinY + bar.MaxY) / 2, 0))
                    : new Line(context.EntityLayer, new Vector3d((bar.MinX + bar.MaxX) / 2 + context.XOffset, bar.MinY, 0), new Vector3d((bar.MinX + bar.MaxX) / 2 + context.XOffset, bar.MaxY, 0));
                line.Color = CadColor.FromIndex(barColor);
                line.LineWeight = new LineWeight(weight);
                context.AddEntity(line);
            }
            else
            {
                // Wider bars become square solid hatches in the bar's colour index.
                Hatch barHatch = new Hatch(context.EntityLayer) { IsSolid = true, PatternName = SolidPattern, PatternType = HatchPatternType.Predefined, LineWeight = new LineWeight(0), Color = CadColor.FromIndex(barColor) };
                barHatch.SetLoops([CurvePath.FromPoints(CornerOutline(bar, 0, context.XOffset, GeoStampCorners.All), true)]);
                context.AddEntity(barHatch);
            }
        }

        // Handles are allocated only after all entities exist, just before the block is added to
        // the document.
        foreach (Entity entity in context.TargetBlock.Entities)
            entity.Handle = document.AllocateHandle();
        Subdivision2.ToolCatalog3.AddNamedItem(transaction, document.Blocks, context.TargetBlock);
        return context.TargetBlock;
    }

    /// <summary>
    /// The stamp style comes from the stamp text kind and the model's font.
    /// </summary>
    public static TextStyle StyleFor(Document d, Transaction tr, GeoStampModel model, ITextMeasurer measurer) => GeoTextStyles.Style(d, tr, GeoTextKind.Carimbo, model.Font);

    public static GeoStampModel Sized(Document d, GeoStampModel m)
    {
        double r = GeoTextStyles.Ratio(d, GeoTextKind.Carimbo);
        // Text and caption heights are scaled by the document's stamp ratio. A ratio within 1e-9
        // of 1 returns the same model. Example: ratio 1.2 and TextHeight 2.5 give 3.
        return Math.Abs(r - 1) < .000000001 ? m : m with { TextHeight = m.TextHeight * r, CaptionHeight = m.CaptionHeight * r };
    }

    /// <summary>
    /// Draws a rectangle counter-clockwise, starting at the top-left corner and going down the left
    /// side, along the bottom and up the right side. CornerWidth gives each corner's cut-back, with
    /// zero meaning a square corner. Each arc's bulge is set on the vertex where the arc starts.
    /// </summary>
    internal static Polyline CornerPolyline(Layer layer, Rect2d rect, double radius, double xOffset, short weight, (double Item1, double Item2)? gap = null, GeoStampCorners corners = GeoStampCorners.All)
    {
        CornerBorderState state = default;
        state.Inset = radius;
        state.CornerSet = corners;
        // A gap leaves the polyline open, so the top edge between the two gap x values is not
        // drawn.
        state.Border = new Polyline(layer, PolylineKind.Lightweight) { Color = CadColor.ByBlock, LineWeight = new LineWeight(weight), IsClosed = gap is null };
        double left = rect.MinX + xOffset, bottom = rect.MinY, right = rect.MaxX + xOffset, top = rect.MaxY;
        double topLeft = CornerWidth(GeoStampCorners.TopLeft, ref state);
        double topRight = CornerWidth(GeoStampCorners.TopRight, ref state);
        double bottomRight = CornerWidth(GeoStampCorners.BottomRight, ref state);
        double bottomLeft = CornerWidth(GeoStampCorners.BottomLeft, ref state);
        if (gap is { } g)
            AddVertex(Math.Max(g.Item1 + xOffset, left + topLeft), top, 0, ref state);
        AddVertex(left + topLeft, top, topLeft > 0 ? BulgeFactor : 0, ref state);
        if (topLeft > 0)
            AddVertex(left, top - topLeft, 0, ref state);
        AddVertex(left, bottom + bottomLeft, bottomLeft > 0 ? BulgeFactor : 0, ref state);
        if (bottomLeft > 0)
            AddVertex(left + bottomLeft, bottom, 0, ref state);
        AddVertex(right - bottomRight, bottom, bottomRight > 0 ? BulgeFactor : 0, ref state);
        if (bottomRight > 0)
            AddVertex(right, bottom + bottomRight, 0, ref state);
        AddVertex(right, top - topRight, topRight > 0 ? BulgeFactor : 0, ref state);
        if (topRight > 0)
            AddVertex(right - topRight, top, 0, ref state);
        if (gap is { } h)
            AddVertex(Math.Min(h.Item2 + xOffset, right - topRight), top, 0, ref state);
        return state.Border;
    }

    /// <summary>
    /// Draws only the right and bottom edges of the rectangle, moved right and down by the offset,
    /// to form the shadow. The corner bulge is negative because the path turns clockwise from going
    /// down to going left. A radius of 1e-6 or less gives a square corner.
    /// </summary>
    static Polyline OpenBorderPolyline(Layer layer, Rect2d rect, double radius, double offset, double xOffset)
    {
        OpenPolylineContext state = default;
        state.Outline = new Polyline(layer, PolylineKind.Lightweight) { LineWeight = new LineWeight(35), IsClosed = false };
        double left = rect.MinX + offset + xOffset, bottom = rect.MinY - offset, right = rect.MaxX + offset + xOffset, top = rect.MaxY - offset;
        AddVertex(right, top - radius, 0, ref state);
        AddVertex(right, bottom + radius, radius > .000001 ? -BulgeFactor : 0, ref state);
        AddVertex(right - radius, bottom, 0, ref state);
        AddVertex(left + radius, bottom, 0, ref state);
        return state.Outline;
    }

    /// <summary>
    /// Clips each text's bounds to the frame, drops those with no area, then merges overlapping or
    /// touching rectangles until no pair meets.
    /// </summary>
    static List<Rect2d> MergeTextBounds(IReadOnlyList<GeoStampText> texts, Rect2d clip)
    {
        TextBoundsCalculator calculator = new TextBoundsCalculator();
        calculator.ClipArea = clip;
        List<Rect2d> bounds = texts.Select(calculator.ComputeTextBounds).Where(DelegateCache.SharedInstance.HasArea).ToList();
        bool merged = true;
        while (merged)
        {
            merged = false;
            // The scan stops after each merge and the while loop starts again from the first
            // rectangle, because the enlarged rectangle may now meet ones already checked.
            for (int i = 0; i < bounds.Count && !merged; i++)
                for (int j = i + 1; j < bounds.Count; j++)
                {
                    Rect2d first = bounds[i], second = bounds[j];
                    // The comparisons include equality, so rectangles that only touch are also
                    // merged. Example: (0,0,2,1) and (2,0,4,1) become (0,0,4,1).
                    if (first.MinX <= second.MaxX && second.MinX <= first.MaxX && first.MinY <= second.MaxY && second.MinY <= first.MaxY)
                    {
                        bounds[i] = new(Math.Min(first.MinX, second.MinX), Math.Min(first.MinY, second.MinY), Math.Max(first.MaxX, second.MaxX), Math.Max(first.MaxY, second.MaxY));
                        bounds.RemoveAt(j);
                        merged = true;
                        break;
                    }
                }
        }
        return bounds;
    }
}
