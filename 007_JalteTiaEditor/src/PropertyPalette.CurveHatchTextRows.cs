/*
 * Builds the property-palette rows for ellipses, splines, hatches, single-line text, multiline
 * text and block inserts. Each Draw method reads the entity, formats its values and hands them to
 * the shared row helpers with a category, a label, a display value and an optional setter; a null
 * setter leaves the row read-only. Free-text rows take a validator that returns either an error
 * message or a deferred action that writes to the entity. Several setters close over values
 * captured while drawing, so they expect the entity to be unchanged between drawing and applying.
 * The spline vertex choice is kept in a box obtained from EntityCounters, so it lasts beyond a
 * single draw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;

namespace JalteTia.Editor;

public static partial class PropertyPalette
{
    private sealed partial class Builder
    {
        /// <summary>
        /// Start and end points come from the arc form of the ellipse and are read-only, while
        /// centre, radii, ratio and parameters get setters only when editable is true.
        /// </summary>
        private void DrawEllipseProperties(Ellipse ellipse, bool editable)
        {
            // The arc is converted once and reused for the start and end point rows.
            EllipticArc arc = ellipse.ToArc();
            double majorRadius = ellipse.MajorAxis.Length;
            // The minor axis is the major axis turned a quarter turn in the XY plane and scaled by
            // the ratio. Example: major axis (4,0,0) with ratio 0.5 gives (0,4,0)*0.5 = (0,2,0).
            Vector3d minorAxis = new Vector3d(-ellipse.MajorAxis.Y, ellipse.MajorAxis.X, 0.0) * ellipse.RadiusRatio;

            // Shows start and end parameters as angles in the Geometry category, and drops the
            // setter when the entity is not editable so the row stays read-only.
            void AddParameterRow(string label, double value, Action<double> apply)
            {
                AngleRow(Strings.Get(Str.CategoryGeometry), label, value, editable ? apply : null);
            }

            VectorRows(Strings.Get(Str.CategoryGeometry), axis => Strings.GetFormat(Str.PropStartPointAxis, axis), arc.StartPoint, null);
            VectorRows(Strings.Get(Str.CategoryGeometry), axis => Strings.GetFormat(Str.PropCenterAxis, axis), ellipse.Center, editable ? new Action<Vector3d>(center => ellipse.Center = center) : null);
            VectorRows(Strings.Get(Str.CategoryGeometry), axis => Strings.GetFormat(Str.PropEndPointAxis, axis), arc.EndPoint, null);
            // The new major radius rescales the axis vector and keeps its direction, measured
            // against the radius captured at draw time. Example: radius 4 edited to 6 multiplies
            // the axis by 1.5.
            DistanceRow(Strings.Get(Str.CategoryGeometry), Strings.Get(Str.PropMajorRadius), majorRadius, editable ? new Action<double>(radius => ellipse.MajorAxis = ellipse.MajorAxis * (radius / majorRadius)) : null, true);
            // The minor radius is stored as a ratio to the major radius, so editing it changes
            // only RadiusRatio. Example: major radius 4 with minor 3 entered gives ratio 0.75.
            DistanceRow(Strings.Get(Str.CategoryGeometry), Strings.Get(Str.PropMinorRadius), majorRadius * ellipse.RadiusRatio, editable ? new Action<double>(radius => ellipse.RadiusRatio = radius / majorRadius) : null, true);
            // Changing the ratio directly also changes the displayed minor radius, because that
            // row is derived as major radius times ratio.
            ScaleRow(Strings.Get(Str.CategoryGeometry), Strings.Get(Str.Ratio), ellipse.RadiusRatio, editable ? new Action<double>(ratio => ellipse.RadiusRatio = ratio) : null, true);
            AddParameterRow(Strings.Get(Str.PropStartParameter), ellipse.StartParameter, parameter => ellipse.StartParameter = parameter);
            AddParameterRow(Strings.Get(Str.PropEndParameter), ellipse.EndParameter, parameter => ellipse.EndParameter = parameter);
            VectorRows(Strings.Get(Str.CategoryGeometry), axis => Strings.GetFormat(Str.PropMajorAxisAxis, axis), ellipse.MajorAxis, null);
            VectorRows(Strings.Get(Str.CategoryGeometry), axis => Strings.GetFormat(Str.PropMinorAxisAxis, axis), minorAxis, null);
            // Sector share of the full ellipse area: pi*a*b scaled by the parameter sweep over
            // 2*pi. Example: a=4, ratio 0.5, sweep pi gives pi*4*2/2 = 4*pi. An end parameter below
            // the start wraps by a full turn, so a range crossing zero gives its own sector.
            double sweep = ellipse.EndParameter - ellipse.StartParameter;
            if (sweep < 0.0)
            {
                sweep += Math.PI * 2.0;
            }
            double arcArea = Math.PI * majorRadius * majorRadius * ellipse.RadiusRatio * sweep / (Math.PI * 2.0);
            AddRow(Strings.Get(Str.CategoryGeometry), Strings.Get(Str.PropArea), FormatDistance(arcArea));
        }

        /// <summary>
        /// Fit points are shown when the spline has any; otherwise control points are shown. The
        /// vertex rows display one point at a time, chosen by the Current Vertex row. Weight,
        /// tangent, planar, tangent-vector and tolerance rows show fixed text or zero values and
        /// have no setters.
        /// </summary>
        private void DrawSplineProperties(Spline spline)
        {
            bool usesFitPoints = spline.FitPoints.Count > 0;
            List<Vector3d> definingPoints = usesFitPoints ? spline.FitPoints : spline.ControlPoints;
            int vertexCount = definingPoints.Count;
            // The box holds the zero-based index of the shown vertex. A new box starts at 0, and a
            // later draw of the same spline reads whatever the Current Vertex row last stored.
            StrongBox<int> vertexIndexBox = EntityCounters.GetValue(spline, _ => new StrongBox<int>());
            // Clamping keeps a stored index valid after points have been removed. Example: with 5
            // points and a stored 7, index 4 is used and shown as 5. With no points, Math.Max
            // gives an upper bound of 0, so the index is 0.
            int vertexIndex = Math.Clamp(vertexIndexBox.Value, 0, Math.Max(0, vertexCount - 1));
            // An empty point list shows the default vector instead of indexing into the list.
            Vector3d vertexPoint = vertexCount == 0 ? default : definingPoints[vertexIndex];

            AddRow(Strings.Get(Str.CategoryVertices), Strings.Get(Str.PropVertexCount), vertexCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The row is one-based: the input must parse as an invariant integer from 1 to the
            // vertex count. The action stores index minus one in the shared box, and the next draw
            // then shows that vertex. With zero points every input is rejected.
            AddRow(Strings.Get(Str.CategoryVertices), Strings.Get(Str.PropCurrentVertex), (vertexIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), s =>
                int.TryParse(s, NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int index) && index >= 1 && index <= vertexCount
                    ? (null, () => vertexIndexBox.Value = index - 1)
                    : (Strings.Get(Str.ErrInvalidVertexIndex), null), null, true);
            VectorRows(Strings.Get(Str.CategoryVertices), axis => Strings.GetFormat(Str.PropVertexAxis, axis), vertexPoint, null);
            AddRow(Strings.Get(Str.CategoryVertices), Strings.Get(Str.PropSplineWeight), Strings.Get(Str.PropSplineWeightValue));
            AddRow(Strings.Get(Str.CategoryVertices), Strings.Get(Str.PropSplineTangent), Strings.Get(Str.PropSplineTangentValue));
            AddRow(Strings.Get(Str.CategoryMisc), Strings.Get(Str.PropMethod), usesFitPoints ? Strings.Get(Str.AlignFit) : Strings.Get(Str.PropControlVertices));
            AddRow(Strings.Get(Str.CategoryMisc), Strings.Get(Str.PropDegree), spline.Degree.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AddRow(Strings.Get(Str.CategoryMisc), Strings.Get(Str.PropClosed), spline.IsClosed ? Strings.Get(Str.Yes) : Strings.Get(Str.No));
            AddRow(Strings.Get(Str.CategoryMisc), Strings.Get(Str.PropPeriodic), spline.IsPeriodic ? Strings.Get(Str.Yes) : Strings.Get(Str.No));
            AddRow(Strings.Get(Str.CategoryMisc), Strings.Get(Str.PropPlanar), Strings.Get(Str.Yes));
            VectorRows(Strings.Get(Str.CategoryMisc), axis => Strings.GetFormat(Str.PropStartTangentAxis, axis), default, null);
            VectorRows(Strings.Get(Str.CategoryMisc), axis => Strings.GetFormat(Str.PropEndTangentAxis, axis), default, null);
            AddRow(Strings.Get(Str.CategoryMisc), Strings.Get(Str.PropSplineFitTolerance), FormatDistance(0.0));
        }

        /// <summary>
        /// Most pattern rows are applied through the EditableProperty objects that PropertyEdits
        /// returns for the hatch, while origin and background use direct setters. The same computed
        /// area fills both the area and cumulative area rows.
        /// </summary>
        private void DrawHatchProperties(Hatch hatch)
        {
            // Without a session the map is empty, so every AddPatternRow row becomes read-only.
            // Property names must be unique, because ToDictionary throws on a repeated key.
            Dictionary<string, EditableProperty> editableMap = session is null ? new Dictionary<string, EditableProperty>() : PropertyEdits.Geometry(session, hatch).ToDictionary(p => p.Name);
            bool isPatternHatch = hatch.PatternType == HatchPatternType.Predefined;

            // The name argument is the key looked up in the editable map, which is separate from
            // the label shown to the user.
            void AddPatternRow(string name, string label, string value, IReadOnlyList<string>? options)
            {
                Func<string, (string? Error, Action? Apply)>? apply = null;
                if (editableMap.TryGetValue(name, out EditableProperty? property))
                {
                    // The property's Apply result becomes the error text, and no deferred action
                    // is returned, so the change is made inside the validator itself.
                    apply = text => (property.Apply(text), null);
                }

                AddRow(Strings.Get(Str.CategoryPattern), label, value, apply, options, false);
            }

            // A gradient takes precedence over the pattern type. Otherwise a Predefined pattern
            // type reads as a pattern, and any other type reads as user-defined.
            AddRow(Strings.Get(Str.CategoryPattern), Strings.Get(Str.PropHatchType),
                hatch.Gradient is not null ? Strings.Get(Str.PropHatchTypeGradient) : isPatternHatch ? Strings.Get(Str.PropHatchTypePattern) : Strings.Get(Str.PropHatchTypeUserDefined));
            // A solid hatch shows the solid pattern name instead of its PatternName.
            AddPatternRow(Strings.Get(Str.PropHatchPattern), Strings.Get(Str.PropName), hatch.IsSolid ? Strings.Get(Str.SolidPatternName) : hatch.PatternName, null);
            AddRow(Strings.Get(Str.CategoryPattern), Strings.Get(Str.PropAnnotative), Strings.Get(Str.No));
            AddPatternRow(Strings.Get(Str.PropHatchAngle), Strings.Get(Str.PropHatchAngle), UnitFormat.Angle(hatch.PatternAngle, sheet.AngularUnits, sheet.AngularUnitPrecision, 0.0, false, 0, false), null);
            AddPatternRow(Strings.Get(Str.PropHatchScale), Strings.Get(Str.PropHatchScale), FormatScale(hatch.PatternScale), null);
            // Origin editing needs a session and is turned off for solid and gradient hatches.
            // When it is off, both origin rows below get null setters.
            Action<Vector3d>? setOrigin = session is null || hatch.IsSolid || hatch.Gradient is not null ? null : new Action<Vector3d>(origin => hatch.PatternOrigin = origin);
            // Each axis row rebuilds the full origin vector and reads the other components from
            // the hatch when the edit is applied, not when it is drawn.
            DistanceRow(Strings.Get(Str.CategoryPattern), Strings.Get(Str.PropHatchOriginX), hatch.PatternOrigin.X, setOrigin is null ? null : new Action<double>(x => setOrigin(new Vector3d(x, hatch.PatternOrigin.Y, hatch.PatternOrigin.Z))), false);
            DistanceRow(Strings.Get(Str.CategoryPattern), Strings.Get(Str.PropHatchOriginY), hatch.PatternOrigin.Y, setOrigin is null ? null : new Action<double>(y => setOrigin(new Vector3d(hatch.PatternOrigin.X, y, hatch.PatternOrigin.Z))), false);
            AddPatternRow(Strings.Get(Str.PropHatchSpacing), Strings.Get(Str.PropHatchSpacing), FormatScale(hatch.PatternScale), null);
            AddRow(Strings.Get(Str.CategoryPattern), Strings.Get(Str.PropHatchIsoPenWidth), Strings.Get(Str.PropNotApplicable));
            AddPatternRow(Strings.Get(Str.PropHatchDoubleKey), Strings.Get(Str.PropHatchDouble), hatch.IsDouble ? Strings.Get(Str.Yes) : Strings.Get(Str.No), new[] { aho.aqe.Bx(), aho.aqe.BX() });
            AddPatternRow(Strings.Get(Str.PropHatchAssociative), Strings.Get(Str.PropHatchAssociative), hatch.IsAssociative ? Strings.Get(Str.Yes) : Strings.Get(Str.No), new[] { aho.aqe.Bx(), aho.aqe.BX() });
            AddPatternRow(Strings.Get(Str.PropHatchIslandKey), Strings.Get(Str.PropHatchIslandDetection), Strings.Get(Str.PropHatchStyleNormal),
                [Strings.Get(Str.PropHatchStyleNormal), Strings.Get(Str.PropHatchStyleOuter), Strings.Get(Str.PropHatchStyleIgnore)]);
            // The background colour row appears only for hatches that are neither solid nor
            // gradient.
            if (!hatch.IsSolid && hatch.Gradient is null)
            {
                CadColor? background = hatch.BackgroundColor;
                string backgroundText = background.HasValue ? ColorText(background.GetValueOrDefault()) : Strings.Get(Str.None);
                // The None label, matched without regard to case, clears the background to null.
                // Any other text must parse as a colour, or the row reports an invalid colour.
                Func<string, (string? Error, Action? Apply)> backgroundApply = s =>
                {
                    if (string.Equals(s, Strings.Get(Str.None), StringComparison.OrdinalIgnoreCase))
                    {
                        return (null, () => hatch.BackgroundColor = null);
                    }

                    return TryParseColor(s, out CadColor color)
                        ? (null, () => hatch.BackgroundColor = color)
                        : (Strings.Get(Str.ErrInvalidColor), null);
                };
                // None is placed first, followed by the named colours, so clearing the background
                // is always one of the choices offered.
                IReadOnlyList<string> bgOptions = [Strings.Get(Str.None), .. ColorNames];
                AddRow(Strings.Get(Str.CategoryPattern), Strings.Get(Str.PropHatchBackground), backgroundText, backgroundApply, bgOptions, false);
            }
            AddRow(Strings.Get(Str.CategoryGeometry), Strings.Get(Str.PropElevation), FormatDistance(0.0));
            // The area is computed once and reused for both rows.
            double area = HatchArea(hatch);
            AddRow(Strings.Get(Str.CategoryGeometry), Strings.Get(Str.PropArea), FormatDistance(area));
            AddRow(Strings.Get(Str.CategoryGeometry), Strings.Get(Str.PropCumulativeArea), FormatDistance(area));
        }

        private void DrawTextProperties(Text text, bool editable)
        {
            // Contents, height, width factor, oblique angle and the upside-down and backward flags
            // are given setters whatever the editable flag is. Only rotation and position depend
            // on editable.
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.TextContents), text.Value, s => (null, () => text.Value = s), null, false);
            // A text with no style shows the default text style label.
            string selectedStyle = text.Style?.Name ?? Strings.Get(Str.DefaultTextStyle);
            Func<string, (string? Error, Action? Apply)> styleApply = s =>
            {
                // The first document style whose name matches without regard to case is assigned.
                // An unmatched name returns an error and no action.
                TextStyle? style = document.TextStyles.FirstOrDefault(candidate => string.Equals(candidate.Name, s, StringComparison.OrdinalIgnoreCase));
                return style is null ? (Strings.Get(Str.ErrUnknownTextStyle), null) : (null, () => text.Style = style);
            };
            // The options are copied into a list when the row is drawn, so styles added afterwards
            // appear only after the next draw.
            IReadOnlyList<string> textStyleOptions = [.. document.TextStyles.Select(style => style.Name)];
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropStyle), selectedStyle, styleApply, textStyleOptions, false);
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropAnnotative), Strings.Get(Str.No));
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.Justification), TextAlignmentLabel(text));
            DistanceRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropHeight), text.Height, height => text.Height = height, true);
            AngleRow(Strings.Get(Str.CategoryText), Strings.Get(Str.Rotation), text.Rotation, editable ? new Action<double>(rotation => text.Rotation = rotation) : null);
            ScaleRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropWidthFactor), text.WidthFactor, factor => text.WidthFactor = factor, true);
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropObliqueAngle), UnitFormat.Angle(text.ObliqueAngle, sheet.AngularUnits, sheet.AngularUnitPrecision, 0.0, false, 0, false), s =>
                TryParseAngle(s, out double angle)
                    ? (null, () => text.ObliqueAngle = angle)
                    : (Strings.Get(Str.ErrInvalidAngle), null), null, false);
            // When the text does not use its alignment point, this read-only row shows the default
            // vector.
            VectorRows(Strings.Get(Str.CategoryText), axis => Strings.GetFormat(Str.PropAlignmentPointAxis, axis), text.UsesAlignmentPoint ? text.AlignmentPoint : default, null);
            // The first grip point is used as the position, and First throws if the text returns
            // no grips.
            Vector3d alignmentPt = text.GetGripPoints().First();
            // Editing moves the whole text by the offset from the grip point captured at draw
            // time. Example: grip (1,2,0) and target (4,2,0) translate the text by (3,0,0).
            VectorRows(Strings.Get(Str.CategoryGeometry), axis => Strings.GetFormat(Str.PropPositionAxis, axis), alignmentPt, editable ? new Action<Vector3d>(target => text.TransformBy(Matrix3d.Translation(target - alignmentPt))) : null);
            BoolRow(Strings.Get(Str.CategoryMisc), Strings.Get(Str.PropUpsideDown), text.IsUpsideDown, value => text.IsUpsideDown = value);
            BoolRow(Strings.Get(Str.CategoryMisc), Strings.Get(Str.PropBackward), text.IsBackward, value => text.IsBackward = value);
        }

        /// <summary>
        /// Turns the vertical and horizontal alignment pair into a justification label. Any
        /// combination without a matching arm falls back to the left label.
        /// </summary>
        private static string TextAlignmentLabel(Text text)
        {
            TextVerticalAlignment v = text.VerticalAlignment;
            TextHorizontalAlignment h = text.HorizontalAlignment;
            // Only the baseline row has arms for the Aligned, Middle and Fit horizontal modes. The
            // other vertical rows handle Left, Center and Right only.
            if (v == TextVerticalAlignment.Baseline)
            {
                return h switch
                {
                    TextHorizontalAlignment.Left => Strings.Get(Str.AlignLeft),
                    TextHorizontalAlignment.Center => Strings.Get(Str.AlignCenter),
                    TextHorizontalAlignment.Right => Strings.Get(Str.AlignRight),
                    TextHorizontalAlignment.Aligned => Strings.Get(Str.AlignAligned),
                    TextHorizontalAlignment.Middle => Strings.Get(Str.AlignMiddle),
                    TextHorizontalAlignment.Fit => Strings.Get(Str.AlignFit),
                    _ => Strings.Get(Str.AlignLeft),
                };
            }
            // Bottom with Center maps to the plain bottom label, not to a bottom-centre one.
            if (v == TextVerticalAlignment.Bottom)
            {
                return h switch
                {
                    TextHorizontalAlignment.Left => Strings.Get(Str.AlignBottomLeft),
                    TextHorizontalAlignment.Center => Strings.Get(Str.AlignBottom),
                    TextHorizontalAlignment.Right => Strings.Get(Str.AlignBottomRight),
                    _ => Strings.Get(Str.AlignLeft),
                };
            }
            if (v == TextVerticalAlignment.Middle)
            {
                return h switch
                {
                    TextHorizontalAlignment.Left => Strings.Get(Str.AlignMiddleLeft),
                    TextHorizontalAlignment.Center => Strings.Get(Str.AlignMiddleCenter),
                    TextHorizontalAlignment.Right => Strings.Get(Str.AlignMiddleRight),
                    _ => Strings.Get(Str.AlignLeft),
                };
            }
            if (v == TextVerticalAlignment.Top)
            {
                return h switch
                {
                    TextHorizontalAlignment.Left => Strings.Get(Str.AlignTopLeft),
                    TextHorizontalAlignment.Center => Strings.Get(Str.AlignTopCenter),
                    TextHorizontalAlignment.Right => Strings.Get(Str.AlignTopRight),
                    _ => Strings.Get(Str.AlignLeft),
                };
            }
            // Reached for any vertical alignment other than the four checked above.
            return Strings.Get(Str.AlignLeft);
        }

        /// <summary>
        /// Mirrors the single-line text rows: contents, style, height, line spacing factor and
        /// defined width get setters whatever the editable flag is, while rotation and insert point
        /// depend on it.
        /// </summary>
        private void DrawMTextProperties(MText mtext, bool editable)
        {
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.TextContents), mtext.Value, s => (null, () => mtext.Value = s), null, false);
            string selectedStyle = mtext.Style?.Name ?? Strings.Get(Str.DefaultTextStyle);
            Func<string, (string? Error, Action? Apply)> styleApply = s =>
            {
                TextStyle? style = document.TextStyles.FirstOrDefault(candidate => string.Equals(candidate.Name, s, StringComparison.OrdinalIgnoreCase));
                return style is null ? (Strings.Get(Str.ErrUnknownTextStyle), null) : (null, () => mtext.Style = style);
            };
            IReadOnlyList<string> mtextStyleOptions = [.. document.TextStyles.Select(style => style.Name)];
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropStyle), selectedStyle, styleApply, mtextStyleOptions, false);
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropAnnotative), Strings.Get(Str.No));
            // The default arm covers BottomRight and any attachment value not listed.
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.Justification), mtext.Attachment switch
            {
                MTextAttachment.TopLeft => Strings.Get(Str.AlignTopLeft),
                MTextAttachment.TopCenter => Strings.Get(Str.AlignTopCenter),
                MTextAttachment.TopRight => Strings.Get(Str.AlignTopRight),
                MTextAttachment.MiddleLeft => Strings.Get(Str.AlignMiddleLeft),
                MTextAttachment.MiddleCenter => Strings.Get(Str.AlignMiddleCenter),
                MTextAttachment.MiddleRight => Strings.Get(Str.AlignMiddleRight),
                MTextAttachment.BottomLeft => Strings.Get(Str.AlignBottomLeft),
                MTextAttachment.BottomCenter => Strings.Get(Str.AlignBottom),
                _ => Strings.Get(Str.AlignBottomRight),
            });
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropDrawingDirection), Strings.Get(Str.PropByStyle));
            DistanceRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropTextHeight), mtext.Height, height => mtext.Height = height, true);
            AngleRow(Strings.Get(Str.CategoryText), Strings.Get(Str.Rotation), mtext.Rotation, editable ? new Action<double>(rotation => mtext.Rotation = rotation) : null);
            ScaleRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropLineSpacingFactor), mtext.LineSpacingFactor, factor => mtext.LineSpacingFactor = factor, true);
            // The distance is derived as height times spacing factor times 5/3. Example: height
            // 2.5 with factor 1 gives 2.5*1*5/3 ≈ 4.1667.
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropLineSpacingDistance), FormatDistance(mtext.Height * mtext.LineSpacingFactor * 5.0 / 3.0));
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropLineSpacingStyle), mtext.LineSpacingStyle == MTextLineSpacingStyle.Exactly ? Strings.Get(Str.PropExactly) : Strings.Get(Str.PropAtLeast));
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropBackgroundMask), mtext.Background == MTextBackground.None ? Strings.Get(Str.No) : Strings.Get(Str.Yes));
            // The defined width row is editable and writes RectangleWidth directly.
            DistanceRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropDefinedWidth), mtext.RectangleWidth, width => mtext.RectangleWidth = width, false);
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropDefinedHeight), FormatDistance(0.0));
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropColumns), Strings.Get(Str.None));
            AddRow(Strings.Get(Str.CategoryText), Strings.Get(Str.PropTextFrame), Strings.Get(Str.No));
            VectorRows(Strings.Get(Str.CategoryGeometry), axis => Strings.GetFormat(Str.PropInsertPointAxis, axis), mtext.InsertPoint, editable ? new Action<Vector3d>(point => mtext.InsertPoint = point) : null);
        }

        /// <summary>
        /// Position and rotation get setters only when editable is true, while the three scale rows
        /// are always editable. The block name, unit and unit factor rows are display-only.
        /// </summary>
        private void DrawInsertProperties(Insert insert, bool editable)
        {
            VectorRows(Strings.Get(Str.CategoryGeometry), axis => Strings.GetFormat(Str.PropPositionAxis, axis), insert.InsertPoint, editable ? new Action<Vector3d>(point => insert.InsertPoint = point) : null);
            // Each scale row replaces one component and reads the other two from the insert when
            // the edit is applied.
            ScaleRow(Strings.Get(Str.CategoryGeometry), Strings.Get(Str.PropXScale), insert.Scale.X, x => insert.Scale = new Vector3d(x, insert.Scale.Y, insert.Scale.Z), false);
            ScaleRow(Strings.Get(Str.CategoryGeometry), Strings.Get(Str.PropYScale), insert.Scale.Y, y => insert.Scale = new Vector3d(insert.Scale.X, y, insert.Scale.Z), false);
            ScaleRow(Strings.Get(Str.CategoryGeometry), Strings.Get(Str.PropZScale), insert.Scale.Z, z => insert.Scale = new Vector3d(insert.Scale.X, insert.Scale.Y, z), false);
            // The block name comes from the referenced block, and this row has no setter.
            AddRow(Strings.Get(Str.CategoryMisc), Strings.Get(Str.PropName), insert.Block.Name);
            AngleRow(Strings.Get(Str.CategoryMisc), Strings.Get(Str.Rotation), insert.Rotation, editable ? new Action<double>(rotation => insert.Rotation = rotation) : null);
            AddRow(Strings.Get(Str.CategoryMisc), Strings.Get(Str.PropAnnotative), Strings.Get(Str.No));
            AddRow(Strings.Get(Str.CategoryMisc), Strings.Get(Str.PropBlockUnit), Strings.Get(Str.UnitUnitless));
            AddRow(Strings.Get(Str.CategoryMisc), Strings.Get(Str.PropUnitFactor), FormatScale(1.0));
        }
    }
}
