using System;
using System.Collections.Generic;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Core.Graphics;
using JalteTia.Core.Model;
using JalteTia.Core.Text;

namespace JalteTia.Core.Entities;

/// <summary>
/// A single line of text: AutoCAD's TEXT entity. Its WCS placement is
/// Normal + Rotation + InsertPoint.
/// </summary>
public class Text : Entity
{
    private string value;
    private Vector3d insertPoint;
    private Vector3d alignmentPoint;
    private double height;
    private double rotation;
    private double widthFactor = 1.0;
    private double obliqueAngle;
    private TextHorizontalAlignment horizontalAlignment;
    private TextVerticalAlignment verticalAlignment;
    private TextStyle style;
    private Vector3d normal = Vector3d.UnitZ;
    private bool isBackward;
    private bool isUpsideDown;

    public Text(Layer layer, string value, Vector3d insertPoint, double height) : base(layer)
    {
        this.value = value;
        this.insertPoint = insertPoint;
        alignmentPoint = insertPoint;
        this.height = height;
    }

    /// <summary>The text string, with any <c>%%</c> codes still in their raw form.</summary>
    public string Value
    {
        get => value;
        set => this.value = value;
    }

    /// <summary>
    /// The bottom-left of the text in OCS (for <see cref="TextHorizontalAlignment.Left"/>
    /// and <see cref="TextVerticalAlignment.Baseline"/>-type justifications this is just
    /// the insertion point itself).
    /// </summary>
    public Vector3d InsertPoint
    {
        get => insertPoint;
        set => insertPoint = value;
    }

    /// <summary>
    /// The justification point in OCS, used instead of <see cref="InsertPoint"/> whenever
    /// <see cref="HorizontalAlignment"/> is not <see cref="TextHorizontalAlignment.Left"/>
    /// or <see cref="VerticalAlignment"/> is not
    /// <see cref="TextVerticalAlignment.Baseline"/>. Call
    /// <see cref="UpdateInsertPointFromAlignment(ITextMeasurer)"/> after changing any of
    /// these.
    /// </summary>
    public Vector3d AlignmentPoint
    {
        get => alignmentPoint;
        set => alignmentPoint = value;
    }

    /// <summary>
    /// The cap height, in drawing units. Left at <c>0</c>, this falls back to
    /// <see cref="TextStyle.FixedHeight"/> when the style has one, and to <c>1.0</c>
    /// otherwise — see <see cref="EffectiveHeight"/>.
    /// </summary>
    public double Height
    {
        get => height;
        set => height = value;
    }

    /// <summary>Rotation about the normal, in radians counter-clockwise from +X.</summary>
    public double Rotation
    {
        get => rotation;
        set => rotation = value;
    }

    /// <summary>
    /// Width factor: how much each glyph is stretched along the reading direction.
    /// <c>0</c> (and <c>1</c>) mean unstretched. Ignored by AutoCAD when
    /// <see cref="HorizontalAlignment"/> is <see cref="TextHorizontalAlignment.Fit"/> or
    /// <see cref="TextHorizontalAlignment.Aligned"/>, since those stretch the text to fit
    /// between the two endpoints instead.
    /// </summary>
    public double WidthFactor
    {
        get => widthFactor;
        set => widthFactor = value;
    }

    /// <summary>
    /// Oblique (shear) angle, in radians, measured from vertical. <c>0</c> means "use
    /// whatever the <see cref="Style"/> says".
    /// </summary>
    public double ObliqueAngle
    {
        get => obliqueAngle;
        set => obliqueAngle = value;
    }

    public TextHorizontalAlignment HorizontalAlignment
    {
        get => horizontalAlignment;
        set => horizontalAlignment = value;
    }

    public TextVerticalAlignment VerticalAlignment
    {
        get => verticalAlignment;
        set => verticalAlignment = value;
    }

    public TextStyle Style
    {
        get => style;
        set => style = value;
    }

    public Vector3d Normal
    {
        get => normal;
        set => normal = value;
    }

    /// <summary>Mirrored horizontally (reads right-to-left along its own baseline).</summary>
    public bool IsBackward
    {
        get => isBackward;
        set => isBackward = value;
    }

    /// <summary>Mirrored vertically (upside down).</summary>
    public bool IsUpsideDown
    {
        get => isUpsideDown;
        set => isUpsideDown = value;
    }

    public override string DxfName => DxfEntityNames.Text;
    public override string DisplayName => EntityKeys.Text;

    /// <summary>
    /// The value with special codes (<c>%%c</c>, <c>%%d</c>, <c>%%p</c> etc.) converted to
    /// their display characters, for measurement and display — the raw stored
    /// <see cref="Value"/> is never modified.
    /// </summary>
    public string DisplayText => TextCodes.DecodeSpecialCodes(Value);

    /// <summary>
    /// <see langword="true"/> when <see cref="HorizontalAlignment"/> or
    /// <see cref="VerticalAlignment"/> anchor the text off its bottom-left corner, i.e.
    /// when <see cref="AlignmentPoint"/> (not <see cref="InsertPoint"/>) is the
    /// authoritative justification reference point in OCS.
    /// </summary>
    public bool UsesAlignmentPoint =>
        HorizontalAlignment != TextHorizontalAlignment.Left ||
        VerticalAlignment != TextVerticalAlignment.Baseline;

    /// <summary>
    /// Fit/Aligned: <see cref="Height"/> and <see cref="WidthFactor"/> don't set the text
    /// size — it stretches to span <see cref="AlignmentPoint"/>. Independent of
    /// <see cref="Normal"/>; the OCS-to-WCS extrusion is the caller's property (see
    /// <see cref="UpdateInsertPointFromAlignment"/>, <see cref="BuildGeometry"/>).
    /// </summary>
    public (Matrix3d Transform, double EffectiveHeight, double EffectiveWidthFactor) Layout(ITextMeasurer measurer)
    {
        double effectiveHeight = EffectiveHeight;
        // Zero or negative width factors are treated as 1, so a stored 0 still measures and draws
        // unstretched.
        double effectiveWidthFactor = WidthFactor > 0 ? WidthFactor : 1.0;
        double effectiveRotation = Rotation;
        if (HorizontalAlignment is TextHorizontalAlignment.Aligned or TextHorizontalAlignment.Fit)
        {
            double naturalWidth = measurer.MeasureWidth(DisplayText, Style, effectiveHeight, effectiveWidthFactor);
            Vector3d span = AlignmentPoint - InsertPoint;
            double spanLength = Math.Sqrt(span.X * span.X + span.Y * span.Y);
            // A zero-length span or empty measured width leaves the unstretched height, width
            // factor and Rotation in place instead of dividing by zero.
            if (spanLength > 1e-12 && naturalWidth > 1e-12)
            {
                // The reading direction follows the span, and backward text runs from
                // AlignmentPoint to InsertPoint, so it is turned half a turn.
                effectiveRotation = Math.Atan2(span.Y, span.X) + (IsBackward ? Math.PI : 0);
                if (HorizontalAlignment == TextHorizontalAlignment.Aligned)
                {
                    // Aligned keeps proportions by scaling height: a 4-unit natural width over an
                    // 8-unit span doubles the height.
                    effectiveHeight *= spanLength / naturalWidth;
                }
                else
                {
                    // Fit keeps the height and stretches only the glyph width, so a 4-unit text on
                    // an 8-unit span gets twice the width factor.
                    effectiveWidthFactor *= spanLength / naturalWidth;
                }
            }
        }

        var mirror = Matrix3d.Scaling(IsBackward ? -1 : 1, IsUpsideDown ? -1 : 1, 1);
        // Mirroring is applied first, in the text's own frame, then rotation, then the move to
        // InsertPoint; reordering would mirror about the OCS axes instead.
        var transform = Matrix3d.Translation(InsertPoint) * Matrix3d.RotationZ(effectiveRotation) * mirror;
        return (transform, effectiveHeight, effectiveWidthFactor);
    }

    /// <summary>
    /// Zero or negative Height falls back to a positive style FixedHeight, else to 1.
    /// </summary>
    private double EffectiveHeight =>
        Height > 0 ? Height : (Style is { FixedHeight: > 0 } st ? st.FixedHeight : 1.0);

    /// <summary>
    /// <see cref="InsertPoint"/> &minus; <see cref="AlignmentPoint"/> expressed in the
    /// text's own reading frame (horizontal by the measured width; vertical by the
    /// per-<see cref="VerticalAlignment"/> fractions of the cap height, using
    /// <see cref="ITextMeasurer.DescentRatio"/> for Bottom). Horizontal <c>Middle</c>
    /// centres the measured ink bounds instead. (0, 0, 0) for Aligned/Fit text.
    /// </summary>
    public static Vector3d JustificationOffset(
        string displayText,
        TextStyle style,
        double height,
        double widthFactor,
        TextHorizontalAlignment horizontal,
        TextVerticalAlignment vertical,
        ITextMeasurer measurer)
    {
        if (horizontal is TextHorizontalAlignment.Aligned or TextHorizontalAlignment.Fit)
        {
            // AlignmentPoint itself is the anchor, not a justification of the natural
            // width — there is no meaningful InsertPoint-relative offset here.
            return Vector3d.Zero;
        }

        double naturalWidth = measurer.MeasureWidth(displayText, style, height, widthFactor);
        // For a 10-unit-wide text, Center and Middle give dx = -5 and Right gives dx = -10.
        double dx = horizontal switch
        {
            TextHorizontalAlignment.Center or TextHorizontalAlignment.Middle => -naturalWidth / 2,
            TextHorizontalAlignment.Right => -naturalWidth,
            _ => 0,
        };

        double dy;
        if (horizontal == TextHorizontalAlignment.Middle)
        {
            // "Middle" centers the measured ink bounds, not a fixed fraction of cap height.
            TextInkBounds? ink = measurer.MeasureInk(displayText, style, height, widthFactor, 0);
            // Without ink bounds (for example no glyphs), Middle falls back to half the cap
            // height.
            dy = ink is { } b ? -(b.MinY + b.MaxY) / 2 : -height / 2;
        }
        else
        {
            dy = vertical switch
            {
                TextVerticalAlignment.Bottom => measurer.DescentRatio(style) * height,
                TextVerticalAlignment.Middle => -height / 2,
                TextVerticalAlignment.Top => -height,
                _ => 0,
            };
        }

        return new Vector3d(dx, dy, 0);
    }

    /// <summary>
    /// A non-Left/non-Baseline <see cref="Text"/> anchors off its
    /// <see cref="AlignmentPoint"/>, not its bottom-left <see cref="InsertPoint"/>, so
    /// anything that changes the anchor or the geometry under it (alignment change, a
    /// body edit that changes the natural width, or a transform) must recompute
    /// <see cref="InsertPoint"/> from it. No-op when <see cref="UsesAlignmentPoint"/> is
    /// <see langword="false"/>.
    /// </summary>
    public void UpdateInsertPointFromAlignment(ITextMeasurer measurer)
    {
        // Aligned and Fit text keeps both endpoints as given, so there is no insert point to
        // derive.
        if (!UsesAlignmentPoint ||
            HorizontalAlignment is TextHorizontalAlignment.Aligned or TextHorizontalAlignment.Fit)
        {
            return;
        }

        double widthFactor = WidthFactor > 0 ? WidthFactor : 1.0;
        Vector3d offset = JustificationOffset(
            DisplayText, Style, EffectiveHeight, widthFactor, HorizontalAlignment, VerticalAlignment, measurer);
        var mirror = Matrix3d.Scaling(IsBackward ? -1 : 1, IsUpsideDown ? -1 : 1, 1);
        // The same reading frame Layout draws with, with AlignmentPoint at its origin.
        InsertPoint = (Matrix3d.Translation(AlignmentPoint) * Matrix3d.RotationZ(Rotation) * mirror).Transform(offset);
    }

    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
    {
        string displayText = DisplayText;
        // Empty or whitespace-only text adds no geometry.
        if (string.IsNullOrWhiteSpace(displayText))
        {
            return;
        }

        var (transform, effectiveHeight, effectiveWidthFactor) = Layout(context.Measurer);
        // Order matters: the entity's own frame, then OCS to WCS by Normal, then the caller's
        // transform.
        Matrix3d toOcsWorld = toWorld * Geometry.Ocs.ToWorld(Normal) * transform;
        sink.AddText(new TextRun(
            displayText,
            toOcsWorld,
            effectiveHeight,
            effectiveWidthFactor,
            ObliqueAngle != 0 ? ObliqueAngle : (Style is { } st ? st.ObliqueAngle : 0.0),
            Style));
    }

    public override void TransformBy(Matrix3d m)
    {
        Vector3d worldNormal = PlanarTransform.TransformNormal(Normal, m);
        Matrix3d composed = PlanarTransform.OcsToOcs(Normal, m, worldNormal);
        double uniformScale = PlanarTransform.UniformScale(m);
        bool mirrors = composed.IsMirroredInPlan;

        Normal = worldNormal;
        // Height scales by the uniform factor; non-uniform transforms keep only that single
        // factor.
        Height *= uniformScale;

        if (HorizontalAlignment is TextHorizontalAlignment.Aligned or TextHorizontalAlignment.Fit)
        {
            Vector3d newInsertW = composed.Transform(InsertPoint);
            Vector3d newAlignmentW = composed.Transform(AlignmentPoint);
            // After a reflection the endpoints are swapped so the span, and so the reading
            // direction, does not run backwards.
            if (mirrors)
            {
                (newInsertW, newAlignmentW) = (newAlignmentW, newInsertW);
            }

            InsertPoint = newInsertW;
            AlignmentPoint = newAlignmentW;
            Vector3d spanW = AlignmentPoint - InsertPoint;
            // Rotation is taken again from the new span so it stays consistent with both
            // endpoints.
            Rotation = PlanarTransform.NormalizeAngle(Math.Atan2(spanW.Y, spanW.X));
        }
        else
        {
            var mirror = Matrix3d.Scaling(IsBackward ? -1 : 1, IsUpsideDown ? -1 : 1, 1);
            Vector3d anchor = UsesAlignmentPoint ? AlignmentPoint : InsertPoint;
            Matrix3d preOrient = Matrix3d.RotationZ(Rotation) * mirror;
            Matrix3d preOrientInv = preOrient.Inverse();
            // The insert point's offset from the anchor is stored in the text's own frame, so it
            // can be carried through the new rotation and scale below.
            Vector3d localOffset = preOrientInv.TransformVector(InsertPoint - anchor);

            double newRotation = PlanarTransform.TransformAngle(Rotation, composed);
            if (mirrors)
            {
                // A reflection can turn the reading direction around; keep whichever of
                // the reflected angle and its +π twin lies nearer the old rotation.
                newRotation = NearestTwin(Rotation, newRotation);
            }

            Vector3d newAnchor = composed.Transform(anchor);
            // When InsertPoint is the anchor, AlignmentPoint is still carried along so both stay
            // in step.
            AlignmentPoint = UsesAlignmentPoint ? newAnchor : composed.Transform(AlignmentPoint);
            Rotation = newRotation;
            // The stored local offset is scaled by the uniform factor, then rebuilt in the new
            // frame around the moved anchor.
            InsertPoint = newAnchor + (Matrix3d.RotationZ(newRotation) * mirror).TransformVector(localOffset * uniformScale);
        }
    }

    /// <summary>
    /// Like <see cref="TransformBy(Matrix3d)"/>, but uses <paramref name="measurer"/> to
    /// re-seat the text's position after the transform. When a mirror makes the
    /// rotation flip to its +π twin, the text is shifted along its baseline by its
    /// measured width so it stays over the same span; otherwise a mirrored text is
    /// shifted across its baseline by its measured ink extent.
    /// </summary>
    public void TransformBy(Matrix3d m, ITextMeasurer measurer)
    {
        // This composed matrix only decides which branch to take; TransformBy(m) works it out
        // again.
        Matrix3d composed = PlanarTransform.OcsToOcs(Normal, m, PlanarTransform.TransformNormal(Normal, m));
        if (!composed.IsMirroredInPlan ||
            HorizontalAlignment is TextHorizontalAlignment.Aligned or TextHorizontalAlignment.Fit)
        {
            TransformBy(m);
            // The justification offset is recomputed from the measured width, since scaling can
            // change it non-linearly.
            UpdateInsertPointFromAlignment(measurer);
            return;
        }

        double widthFactor = WidthFactor > 0 ? WidthFactor : 1.0;
        var mirror = Matrix3d.Scaling(IsBackward ? -1 : 1, IsUpsideDown ? -1 : 1, 1);
        double reflectedRotation = PlanarTransform.TransformAngle(Rotation, composed);
        // This test is true only when NearestTwin chose the +π twin, so the text must slide along
        // its baseline.
        if (Math.Abs(NearestTwin(Rotation, reflectedRotation) - reflectedRotation) > 1e-12)
        {
            double naturalWidth = measurer.MeasureWidth(DisplayText, Style, EffectiveHeight, widthFactor);
            // anchorX is where the anchor sits along the natural width: 0 for Left, half for
            // Center/Middle, the full width for Right.
            double anchorX = HorizontalAlignment switch
            {
                TextHorizontalAlignment.Center or TextHorizontalAlignment.Middle => naturalWidth / 2,
                TextHorizontalAlignment.Right => naturalWidth,
                _ => 0,
            };
            Vector3d shift = composed.TransformVector(
                (Matrix3d.RotationZ(Rotation) * mirror).TransformVector(new Vector3d(naturalWidth - 2 * anchorX, 0, 0)));

            TransformBy(m);
            InsertPoint += shift;
            if (UsesAlignmentPoint)
            {
                AlignmentPoint += shift;
                UpdateInsertPointFromAlignment(measurer);
            }

            return;
        }

        // The insert point must match the current alignment before it is mirrored, or a stale
        // value would be carried across.
        UpdateInsertPointFromAlignment(measurer);
        Vector3d mirroredInsert = composed.Transform(InsertPoint);
        TransformBy(m);
        Matrix3d frame = Matrix3d.RotationZ(Rotation) * mirror;
        TextInkBounds? ink = measurer.MeasureInk(DisplayText, Style, EffectiveHeight, widthFactor, 0);
        // Without ink bounds the full effective height is used as the vertical extent.
        double inkSpan = ink is { } b ? b.MinY + b.MaxY : EffectiveHeight;
        // A reflection across the baseline puts the text below the mirrored insert point, so it is
        // moved back by its ink extent.
        InsertPoint = mirroredInsert - frame.TransformVector(new Vector3d(0, inkSpan, 0));
        if (UsesAlignmentPoint)
        {
            Vector3d offset = JustificationOffset(
                DisplayText, Style, EffectiveHeight, widthFactor, HorizontalAlignment, VerticalAlignment, measurer);
            // AlignmentPoint is derived from the new InsertPoint by taking off the justification
            // offset in the new frame.
            AlignmentPoint = InsertPoint - frame.TransformVector(offset);
        }
    }

    /// <summary>
    /// <see cref="TextTransformOptions.MirrorText"/> = <see langword="true"/> and a
    /// mirroring transform: both endpoints (<see cref="InsertPoint"/>/
    /// <see cref="AlignmentPoint"/>) are physically transformed by the mirror and
    /// <see cref="IsBackward"/> is flipped. Any other case goes through
    /// <see cref="TransformBy(Matrix3d, ITextMeasurer)"/>.
    /// </summary>
    public void TransformBy(Matrix3d m, TextTransformOptions options)
    {
        Vector3d worldNormal = PlanarTransform.TransformNormal(Normal, m);
        Matrix3d composed = PlanarTransform.OcsToOcs(Normal, m, worldNormal);
        if (!options.MirrorText || !composed.IsMirroredInPlan)
        {
            TransformBy(m, options.Measurer);
            return;
        }

        double uniformScale = PlanarTransform.UniformScale(m);
        Normal = worldNormal;
        Height *= uniformScale;

        InsertPoint = composed.Transform(InsertPoint);
        AlignmentPoint = composed.Transform(AlignmentPoint);
        // Instead of turning the text round, the glyphs are drawn backward, which is what
        // MirrorText asks for.
        IsBackward = !IsBackward;
        if (HorizontalAlignment is TextHorizontalAlignment.Aligned or TextHorizontalAlignment.Fit)
        {
            double naturalSpan = Math.Atan2(AlignmentPoint.Y - InsertPoint.Y, AlignmentPoint.X - InsertPoint.X) +
                (IsBackward ? Math.PI : 0);
            Rotation = PlanarTransform.NormalizeAngle(naturalSpan);
        }
        else
        {
            // The +π cancels the flip the reflection gave the reading direction, now that
            // IsBackward is toggled.
            Rotation = PlanarTransform.NormalizeAngle(PlanarTransform.TransformAngle(Rotation, composed) + Math.PI);
            UpdateInsertPointFromAlignment(options.Measurer);
        }
    }

    /// <summary>
    /// Between <paramref name="angle"/> and its <c>+π</c> twin, returns the twin only when
    /// it lies nearer <paramref name="reference"/> by more than 1e-9 rad.
    /// </summary>
    internal static double NearestTwin(double reference, double angle)
    {
        double alternate = PlanarTransform.NormalizeAngle(angle + Math.PI);
        // The 1e-9 margin keeps the reflected angle when both lie at nearly the same distance,
        // such as exactly a quarter turn away.
        return AngularDistance(alternate, reference) < AngularDistance(angle, reference) - 1e-9 ? alternate : angle;
    }

    /// <summary>Shortest angular distance between two angles, in 0..π.</summary>
    private static double AngularDistance(double angle, double reference)
    {
        double normalized = PlanarTransform.NormalizeAngle(angle - reference);
        // NormalizeAngle is taken to give 0..2π here; the shorter way round is the result.
        return Math.Min(normalized, 2.0 * Math.PI - normalized);
    }

    public override IEnumerable<Vector3d> GetGripPoints()
    {
        Matrix3d toOcsWorld = Geometry.Ocs.ToWorld(Normal);
        if (HorizontalAlignment is TextHorizontalAlignment.Aligned or TextHorizontalAlignment.Fit)
        {
            // Both endpoints define Aligned/Fit text, so both are grips.
            yield return toOcsWorld.Transform(InsertPoint);
            yield return toOcsWorld.Transform(AlignmentPoint);
            yield break;
        }

        // A justified text's one grip is its alignment point, since moving that point is what
        // moves the text.
        yield return toOcsWorld.Transform(UsesAlignmentPoint ? AlignmentPoint : InsertPoint);
    }

    /// <summary>
    /// Value is not copied, so each caller keeps its own string; attribute fields are not copied
    /// either.
    /// </summary>
    public void CopyTextFrom(Text s)
    {
        Layer = s.Layer;
        Color = s.Color;
        LineTypeName = s.LineTypeName;
        LineWeight = s.LineWeight;
        LineTypeScale = s.LineTypeScale;
        InsertPoint = s.InsertPoint;
        AlignmentPoint = s.AlignmentPoint;
        Height = s.Height;
        Rotation = s.Rotation;
        WidthFactor = s.WidthFactor;
        ObliqueAngle = s.ObliqueAngle;
        HorizontalAlignment = s.HorizontalAlignment;
        VerticalAlignment = s.VerticalAlignment;
        Style = s.Style;
        Normal = s.Normal;
        IsBackward = s.IsBackward;
        IsUpsideDown = s.IsUpsideDown;
    }

    public override IEnumerable<EntityProperty> GetProperties()
    {
        Matrix3d toWorld = Geometry.Ocs.ToWorld(Normal);
        var list = new[]
        {
            new EntityProperty(EntityKeys.Text, EntityKeys.Value, DisplayText),
            new EntityProperty(EntityKeys.Text, EntityKeys.TextStyle, Style?.Name ?? Layer.StandardLayerName),
            new EntityProperty(EntityKeys.Text, EntityKeys.TextHeight, F(Height)),
            new EntityProperty(EntityKeys.Text, EntityKeys.Rotation, Deg(Rotation)),
            new EntityProperty(EntityKeys.Text, EntityKeys.WidthFactor, F(WidthFactor)),
            new EntityProperty(EntityKeys.Text, EntityKeys.Justification, $"{HorizontalAlignment}/{VerticalAlignment}"),
            new EntityProperty(EntityKeys.Geometry, EntityKeys.Position, F(toWorld.Transform(InsertPoint))),
        };
        return list;
    }
}
