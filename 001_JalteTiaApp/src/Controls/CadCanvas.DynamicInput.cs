/*
 * Works out the dynamic-input tooltips for the canvas: the prompt text, the two typed fields and
 * the dimension guides drawn around the cursor. DynamicModeFor reads the drafting settings and the
 * pending point request to choose absolute, relative or two-dimension field handling. Text reaches
 * the fields through SetDynamicText, TabDynamicField and DynamicSubmission, and ApplyTypedValues
 * then bends the cursor point to match it. BuildCursorTips, GripDimensionTips and
 * CursorCoordinateTips build the on-screen tips in screen pixels, and ApplyTooltipStyle adds the
 * size and opacity settings to each. Typed text lives in _dynInputTexts, committed numbers in
 * _dynInputValues, and _dynInputField is the focused index, 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using SkiaSharp;
using JalteTia.App.Editing;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Rendering;

namespace JalteTia.App.Controls;

public sealed partial class CadCanvas : Control
{

    /// <summary>
    /// The dynamic-input mode for a point request (typed fields as X/Y, distance/angle or rectangle
    /// width/height), or null when dynamic input does not apply to it.
    /// </summary>
    private CadCanvas.DynamicMode? DynamicModeFor(InputRequest request)
    {
        // Bit 1 of DynMode covers requests with no base point, and bit 2 covers relative input
        // from a base point. Object picks, vertex picks and non-point requests never get fields.
        int mode = this.Drafting.DynMode;
        if (mode <= 0 || request.Kind != InputKind.Point || request.ObjectCursor || request.PickVertices != null
            || request.Pick != null)
            return null;
        // With no base point, fields are measured from the world origin, and only when bit 1 is
        // set.
        if (request.BasePoint is not Vector3d list)
            return (mode & 1) != 0 ? new CadCanvas.DynamicMode(false, Vector3d.Zero, false) : null;
        // Bit 2 takes priority over bit 1 once a base point exists. The request's Dimensions value
        // picks which of the two flag combinations is used.
        if ((mode & 2) != 0)
            return request.Dimensions == DynamicDimensions.PolarAt
                ? new CadCanvas.DynamicMode(false, list, true)
                : new CadCanvas.DynamicMode(true, list, false);
        if ((mode & 1) == 0)
            return null;
        // When only bit 1 is set, DynPiFormat sets the first flag and DynPiCoords picks whether
        // values are relative to the base point or to the world origin.
        return new CadCanvas.DynamicMode(
            this.Drafting.DynPiFormat == 0, this.Drafting.DynPiCoords == 0 ? list : Vector3d.Zero,
            false);
    }

    // Dynamic tips for the pending request — shared by the on-canvas overlay and the command context.
    internal CursorTips? CurrentTips =>
        this._input is not { } q ? null : this.BuildCursorTips(q);
    /// <summary>
    /// Falls back to the idle style when OverlayState returns null.
    /// </summary>
    internal CursorStyle CurrentCursorStyle =>
        this.OverlayState()?.Style ?? CursorStyle.Idle;

    private double? TypedFieldValue(int field, CadCanvas.DynamicMode mode, AngleConvention angles)
    {
        // Text still being typed wins over the value committed by Tab. Text that does not parse
        // falls back to the committed value, which may itself be null.
        string? typed = this._dynInputTexts[field];
        // Only field 1 in a polar mode is an angle, so only it goes through the session's angle
        // convention into world-direction radians.
        return (typed == null || !InputParser.TryParseNumber(typed, out double result)
            ? this._dynInputValues[field] : mode.Polar && field == 1 ? angles.DirectionToWorld(result) : result);
    }

    /// <summary>
    /// Applies the typed dynamic-input values to a point: the typed distance/angle, offsets or rectangle
    /// sizes constrain it; untyped values keep the point's own coordinates.
    /// </summary>
    private Vector3d ApplyTypedValues(InputRequest request, Vector3d point, Vector3d cursor)
    {
        CanvasInput? input = this._input;
        if (input == null || this.DynamicModeFor(request) is not { } mode)
            return point;
        AngleConvention angles = input.Session.Angles;
        double? first = this.TypedFieldValue(0, mode, angles);
        double? second = this.TypedFieldValue(1, mode, angles);
        // With neither field set, the snapped or raw point passes through unchanged.
        if (!first.HasValue && !second.HasValue)
            return point;
        Vector3d origin = mode.Origin;
        if (mode.Rectangle)
        {
            // Typed sizes are taken as magnitudes, and the side of the base point the cursor is on
            // supplies the sign. The rectangle then follows the cursor into any quadrant.
            double x = first.HasValue ? origin.X + SideSign(cursor.X - origin.X) * Math.Abs(first.Value) : point.X;
            double y = second.HasValue ? origin.Y + SideSign(cursor.Y - origin.Y) * Math.Abs(second.Value) : point.Y;
            return new Vector3d(x, y, point.Z);
        }
        if (!mode.Polar)
        {
            // Values are offsets from the mode's origin. With origin (10,5), a typed first field
            // of 3 and an empty second field, the result is (13, point.Y).
            double x = first.HasValue ? origin.X + first.Value : point.X;
            double y = second.HasValue ? origin.Y + second.Value : point.Y;
            return new Vector3d(x, y, point.Z);
        }
        // The typed angle is mirrored below the base point, so the cursor's side of the horizontal
        // picks the sign.
        if (second.HasValue && cursor.Y < origin.Y)
            second = -second.Value;
        double direction = second ?? Math.Atan2(point.Y - origin.Y, point.X - origin.X);
        double cos = Math.Cos(direction);
        double sin = Math.Sin(direction);
        // With only an angle typed, the distance is the cursor's projection onto that direction,
        // clamped at zero. From origin (0,0) at angle 0, a cursor at (3,4) gives distance 3 and
        // the point (3,0). With nothing typed for distance, the base-to-point distance is kept.
        double distance = first
            ?? (second.HasValue
                ? Math.Max(0.0, (cursor.X - origin.X) * cos + (cursor.Y - origin.Y) * sin)
                : ScreenDistance(origin, point));
        // The polar result keeps the origin's Z rather than the point's.
        return new Vector3d(origin.X + cos * distance, origin.Y + sin * distance, origin.Z);
    }

    /// <summary>
    /// Text typed into the focused dynamic-input field; text that is not numeric clears the field.
    /// </summary>
    public void SetDynamicText(string? text)
    {
        if (!this.DynamicInputActive)
            return;
        string str = text?.Trim() ?? string.Empty;
        // This is a character-level filter only: digits, sign, dot, 'e' or 'E', and ASCII math,
        // currency or other symbols. Full parsing happens later in TypedFieldValue.
        bool numeric = str.Length > 0 && str.All(c =>
            c is >= '0' and <= '9' || c is '.' or '-' or '+' || (c | 32) == 'e'
            || c < 128 && CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.MathSymbol
                or UnicodeCategory.CurrencySymbol or UnicodeCategory.OtherSymbol);
        string? str1 = numeric ? str : null;
        // Skips the preview refresh when the stored text would not change.
        if (this._dynInputTexts[this._dynInputField] == str1)
            return;
        this._dynInputTexts[this._dynInputField] = str1;
        this.RefreshPreview();
    }

    /// <summary>
    /// Tab in a dynamic-input entry: commits the text to the focused field when it is a number and moves
    /// focus to the other field. Returns false when dynamic input does not apply.
    /// </summary>
    public bool TabDynamicField(string? text)
    {
        CanvasInput? input = this._input;
        if (input == null || this.DynamicModeFor(input.Request) is not { } mode)
            return false;
        string str2 = text?.Trim() ?? string.Empty;
        // Empty or unparsable text commits nothing, but focus still moves on.
        if (str2.Length > 0 && InputParser.TryParseNumber(str2, out double result))
        {
            // Keep the committed typed value; a polar angle field stores world-direction radians.
            this._dynInputValues[this._dynInputField] = mode.Polar && this._dynInputField == 1 ? input.Session.Angles.DirectionToWorld(result) : result;
            // The raw typed text is stored as the field's label next to the converted value.
            this._dynInputLabels[this._dynInputField] = str2;
        }
        // Clearing the live text makes the field fall back to the value just committed.
        this._dynInputTexts[this._dynInputField] = null;
        // Focus cycles between the two fields: 0 goes to 1 and 1 goes back to 0.
        this._dynInputField = (this._dynInputField + 1) % 2;
        this.RefreshPreview();
        return true;
    }

    /// <summary>
    /// Return in a dynamic-input entry while a typed value is held: commits the text to the focused field,
    /// recomputes the point and returns it as <c>x + &lt;separator&gt; + y</c> for the command line.
    /// Returns null when dynamic input does not apply, no value is held, the text is not a number or no
    /// point is available.
    /// </summary>
    public string? DynamicSubmission(string text)
    {
        CanvasInput? input = this._input;
        // At least one value must already have been committed with Tab. Otherwise Return is left
        // to the normal command-line path.
        if (input == null || !this.DynamicModeFor(input.Request).HasValue
            || (!this._dynInputValues[0].HasValue && !this._dynInputValues[1].HasValue))
            return null;
        string str = text.Trim();
        // Empty text is accepted here and means no extra value for the focused field.
        if (str.Length > 0 && !InputParser.TryParseNumber(str, out double _))
            return null;
        this._dynInputTexts[this._dynInputField] = str.Length > 0 ? str : null;
        // Re-running UpdateCursor at the last canvas position recomputes _cursorWorld with the
        // text just stored.
        if (this._cursorCanvas is { } point)
            this.UpdateCursor(point);
        if (this._cursorWorld is not { } wp)
            return null;

        CultureInfo invariantCulture = CultureInfo.InvariantCulture;
        // Eighteen fixed decimals in the invariant culture keep full precision, and the decimal
        // mark is always a dot whatever the UI culture.
        string x = wp.X.ToString("F18", invariantCulture);
        string separator = cpk.iqh.vH();
        return x + separator + wp.Y.ToString("F18", invariantCulture);
    }

    private CursorTips? BuildCursorTips(CanvasInput input)
    {
        InputRequest request = input.Request;
        EditorSession session = input.Session;
        string? prompt = null;
        bool promptHasOptions = false;
        var fields = new List<DynamicInputField>();
        var guides = new List<SKPoint[]>();
        var guideMarks = new List<SKPoint>();
        if (this.Drafting.DynMode > 0)
        {
            // The prompt is shown only when DynPrompt is nonzero, and only its first line without
            // the bracketed options.
            if (this.Drafting.DynPrompt != 0)
                (prompt, promptHasOptions) = SplitPrompt(request.Prompt);
            if (this.DynamicModeFor(request) is { } mode && this._cursorWorld is { } point && this.DynamicFieldsShown(request))
            {
                Vector3d origin = mode.Origin;
                var (originX, originY) = this.Viewport.WorldToScreen(origin.X, origin.Y);
                var (pointX, pointY) = this.Viewport.WorldToScreen(point.X, point.Y);
                var originScreen = new SKPoint((float)originX, (float)originY);
                var pointScreen = new SKPoint((float)pointX, (float)pointY);
                // Once a rectangle size has been committed, the fields show signed offsets and
                // have no guide anchor.
                if (mode.Rectangle && (this._dynInputValues[0].HasValue || this._dynInputValues[1].HasValue))
                {
                    fields.Add(this.DynamicField(0, session.Rtos(point.X - origin.X), null));
                    fields.Add(this.DynamicField(1, session.Rtos(point.Y - origin.Y), null));
                }
                else if (mode.Rectangle)
                {
                    // While nothing is committed, the fields show absolute width and height at the
                    // guides' label points. A null anchor means the cursor is too close to the
                    // base point for guides.
                    var (widthAt, heightAt) = RectangleGuides(originScreen, pointScreen, guides, guideMarks);
                    fields.Add(this.DynamicField(0, session.Rtos(Math.Abs(point.X - origin.X)), widthAt));
                    fields.Add(this.DynamicField(1, session.Rtos(Math.Abs(point.Y - origin.Y)), heightAt));
                }
                else if (mode.Polar)
                {
                    var (distanceAt, angleAt) = PolarGuides(originScreen, pointScreen, guides, guideMarks);
                    fields.Add(this.DynamicField(0, session.Rtos(ScreenDistance(origin, point)), distanceAt));
                    // The shown angle is the absolute value of atan2, so it runs from 0 to π
                    // whichever side of the base point the cursor is on.
                    fields.Add(this.DynamicField(1, session.Angtos(Math.Abs(Math.Atan2(point.Y - origin.Y, point.X - origin.X))), angleAt));
                }
                else
                {
                    fields.Add(this.DynamicField(0, session.Rtos(point.X - origin.X), null));
                    fields.Add(this.DynamicField(1, session.Rtos(point.Y - origin.Y), null));
                }
            }
        }
        CursorTips tips = this.ApplyTooltipStyle(new CursorTips(prompt, fields, this.TrackingTip(input))
        {
            PromptHasOptions = promptHasOptions,
            Guides = guides,
            GuideMarks = guideMarks,
        });
        // Returns null when no prompt, field or tracking tip is left, so callers can skip drawing.
        return tips.IsEmpty ? null : tips;
    }

    /// <summary>Applies the tooltip size and transparency settings.</summary>
    private CursorTips ApplyTooltipStyle(CursorTips tips)
    {
        // With both settings at zero, the tips are returned untouched.
        if (this.Drafting.TooltipSize == 0 && this.Drafting.TooltipTransparency == 0)
            return tips;
        bool hasContent = !string.IsNullOrEmpty(tips.Prompt) || tips.Fields.Count > 0;
        // Styling applies when DynToolTips is nonzero or the tip has a prompt or fields. Opacity
        // is the inverse of the transparency percentage, so 25 gives 0.75.
        if (this.Drafting.DynToolTips != 0 || hasContent)
            return tips with
            {
                SizeFactor = TooltipSizeFactor(this.Drafting.TooltipSize),
                Opacity = 1f - this.Drafting.TooltipTransparency / 100f,
            };
        return tips;
    }

    /// <summary>
    /// Each size step adds 10%, clamped to −3..6, which gives factors from 0.7 to 1.6. For example,
    /// 2 gives 1.2.
    /// </summary>
    internal static float TooltipSizeFactor(int size) => 1f + 0.1f * Math.Clamp(size, -3, 6);

    /// <summary>Distance dimension and angle arc between the base point and the cursor (screen space).</summary>
    private static (SKPoint?, SKPoint?) PolarGuides(SKPoint origin, SKPoint point, List<SKPoint[]> guides, List<SKPoint> marks)
    {
        SKPoint delta = point - origin;
        float length = delta.Length;
        // When the cursor is within TooltipPadding pixels of the base point, no guides are added
        // and both label anchors are null.
        if (length < TooltipPadding)
            return (null, null);
        var direction = new SKPoint(delta.X / length, delta.Y / length);
        var normal = new SKPoint(direction.Y, -direction.X);
        // The normal is flipped so its Y is never positive, which places the distance dimension
        // above the segment on screen.
        if (normal.Y > 0f || normal.Y == 0f && normal.X < 0f)
            normal = new SKPoint(-normal.X, -normal.Y);
        SKPoint lineStart = origin + Scale(normal, 50f);
        SKPoint lineEnd = point + Scale(normal, 50f);
        // Extension lines run 54 px and the dimension line sits at 50 px, so each extension passes
        // its end by 4 px.
        guides.Add(new[] { origin, origin + Scale(normal, 54f) });
        guides.Add(new[] { point, point + Scale(normal, 54f) });
        guides.Add(new[] { lineStart, lineEnd });
        marks.Add(lineStart);
        marks.Add(lineEnd);
        float angle = MathF.Atan2(delta.Y, delta.X);
        // The angle is measured from a horizontal baseline of the same screen length.
        guides.Add(new[] { origin, new SKPoint(origin.X + length, origin.Y) });
        marks.Add(new SKPoint(origin.X + length, origin.Y));
        // The arc is 48 equal steps from 0 to the cursor angle, which takes 49 points including
        // both ends.
        var arc = new SKPoint[49];
        for (int i = 0; i <= 48; i++)
        {
            float step = angle * i / 48f;
            arc[i] = new SKPoint(origin.X + length * MathF.Cos(step), origin.Y + length * MathF.Sin(step));
        }
        guides.Add(arc);
        float half = angle / 2f;
        // Returns the distance label at the middle of the dimension line and the angle label at
        // the arc's half angle.
        return (new SKPoint((lineStart.X + lineEnd.X) / 2f, (lineStart.Y + lineEnd.Y) / 2f),
            new SKPoint(origin.X + length * MathF.Cos(half), origin.Y + length * MathF.Sin(half)));
    }

    /// <summary>Width and height dimensions of the rectangle between the base point and the cursor (screen space).</summary>
    private static (SKPoint?, SKPoint?) RectangleGuides(SKPoint origin, SKPoint point, List<SKPoint[]> guides, List<SKPoint> marks)
    {
        if (MathF.Abs(point.X - origin.X) < TooltipPadding && MathF.Abs(point.Y - origin.Y) < TooltipPadding)
            return (null, null);
        // Dimension lines go 50 px beyond the cursor, away from the base point on each axis.
        int signX = point.X < origin.X ? -1 : 1;
        int signY = point.Y < origin.Y ? -1 : 1;
        float dimensionY = point.Y + signY * 50f;
        float dimensionX = point.X + signX * 50f;
        guides.Add(new[] { new SKPoint(origin.X, point.Y), new SKPoint(origin.X, dimensionY + signY * 4) });
        guides.Add(new[] { point, new SKPoint(point.X, dimensionY + signY * 4) });
        guides.Add(new[] { new SKPoint(origin.X, dimensionY), new SKPoint(point.X, dimensionY) });
        guides.Add(new[] { new SKPoint(point.X, origin.Y), new SKPoint(dimensionX + signX * 4, origin.Y) });
        guides.Add(new[] { point, new SKPoint(dimensionX + signX * 4, point.Y) });
        guides.Add(new[] { new SKPoint(dimensionX, origin.Y), new SKPoint(dimensionX, point.Y) });
        marks.AddRange(new[]
        {
            new SKPoint(origin.X, dimensionY), new SKPoint(point.X, dimensionY),
            new SKPoint(dimensionX, origin.Y), new SKPoint(dimensionX, point.Y),
        });
        // Returns the width label at the middle of the horizontal dimension and the height label
        // at the middle of the vertical one.
        return (new SKPoint((origin.X + point.X) / 2f, dimensionY), new SKPoint(dimensionX, (origin.Y + point.Y) / 2f));
    }

    private static SKPoint Scale(SKPoint vector, float factor) => new SKPoint(vector.X * factor, vector.Y * factor);

    public Func<double, string>? FormatLength
    {
        get => this._formatDistance;
        set => this._formatDistance = value;
    }

    /// <summary>Length dimensions of the segments next to the grip being dragged.</summary>
    internal CursorTips? GripDimensionTips()
    {
        // Grip lengths are shown only while no request is pending, a grip is hovered, dynamic
        // input is on and a length formatter is set.
        if (this._input != null || this._hoverGrip is not { } grip || this.Drafting.DynMode <= 0 || this.FormatLength is not { } format)
            return null;
        var segments = new List<(Vector3d, Vector3d)>();
        Vector3d center = Vector3d.Zero;
        // Only the first selected line or polyline that owns the hovered grip adds segments.
        foreach (Entity entity in this._selection.Where(e => e is Line or Polyline))
        {
            if (this.GripSegments(entity, grip, segments) is { } found)
            {
                center = found;
                break;
            }
        }
        // DynDiVis 0 keeps just the first segment. DynDiVis 2 with bit 1 of DynDiGrip clear hides
        // them all.
        if (this.Drafting.DynDiVis == 0 && segments.Count > 1)
            segments.RemoveRange(1, segments.Count - 1);
        else if (this.Drafting.DynDiVis == 2 && (this.Drafting.DynDiGrip & 1) == 0)
            segments.Clear();
        if (segments.Count == 0)
            return null;
        var (centerX, centerY) = this.Viewport.WorldToScreen(center.X, center.Y);
        var guides = new List<SKPoint[]>();
        var marks = new List<SKPoint>();
        var fields = new List<DynamicInputField>();
        foreach (var (start, end) in segments)
        {
            var (startX, startY) = this.Viewport.WorldToScreen(start.X, start.Y);
            var (endX, endY) = this.Viewport.WorldToScreen(end.X, end.Y);
            var startScreen = new SKPoint((float)startX, (float)startY);
            var endScreen = new SKPoint((float)endX, (float)endY);
            SKPoint delta = endScreen - startScreen;
            // Segments shorter on screen than the padding get no dimension.
            if (delta.Length < TooltipPadding)
                continue;
            var normal = new SKPoint(delta.Y / delta.Length, -delta.X / delta.Length);
            var middle = new SKPoint((startScreen.X + endScreen.X) / 2f, (startScreen.Y + endScreen.Y) / 2f);
            // Place the dimension on the side away from the entity's centre.
            if (normal.X * (middle.X - (float)centerX) + normal.Y * (middle.Y - (float)centerY) < 0f)
                normal = new SKPoint(-normal.X, -normal.Y);
            SKPoint lineStart = startScreen + Scale(normal, TooltipOffset);
            SKPoint lineEnd = endScreen + Scale(normal, TooltipOffset);
            guides.Add(new[] { startScreen, startScreen + Scale(normal, 34f) });
            guides.Add(new[] { endScreen, endScreen + Scale(normal, 34f) });
            guides.Add(new[] { lineStart, lineEnd });
            marks.Add(lineStart);
            marks.Add(lineEnd);
            fields.Add(new DynamicInputField(format(ScreenDistance(start, end)), false, false)
            {
                At = new SKPoint((lineStart.X + lineEnd.X) / 2f, (lineStart.Y + lineEnd.Y) / 2f),
            });
        }
        CursorTips tips = this.ApplyTooltipStyle(new CursorTips(null, fields, null) { Guides = guides, GuideMarks = marks });
        return tips.IsEmpty ? null : tips;
    }

    /// <summary>The cursor's world coordinates while no command is active.</summary>
    internal CursorTips? CursorCoordinateTips()
    {
        // Needs no pending request, bit 1 of DynMode set, DynPiVis equal to 2, a known cursor
        // position and a formatter.
        if (this._input != null || this.Drafting.DynMode <= 0 || (this.Drafting.DynMode & 1) == 0 || this.Drafting.DynPiVis != 2
            || this._cursorCanvas is not { } cursor || this.FormatLength is not { } format)
            return null;
        var (x, y) = this.Viewport.ScreenToWorld(cursor.X, cursor.Y);
        return this.ApplyTooltipStyle(new CursorTips(null, new[]
        {
            new DynamicInputField(format(x), false, false),
            new DynamicInputField(format(y), false, false),
        }, null));
    }

    /// <summary>
    /// Collects the segments touching a grip of a line or 2D polyline and returns the point the dimensions
    /// are placed away from, or null when the grip has no such segments.
    /// </summary>
    private Vector3d? GripSegments(Entity entity, Vector3d grip, List<(Vector3d, Vector3d)> segments)
    {
        // A custom GripPoints delegate, when set, replaces the entity's own grip list, so indices
        // follow that delegate.
        List<Vector3d> grips = (this.GripPoints?.Invoke(entity) ?? entity.GetGripPoints()).ToList();
        int index = grips.IndexOf(grip);
        if (index < 0)
            return null;
        if (entity is Line line)
        {
            // The grip at index 1 of a line gives no dimension. Other line grips dimension the
            // whole line from its midpoint.
            if (index == 1)
                return null;
            segments.Add((line.Start, line.End));
            return (line.Start + line.End) * 0.5;
        }
        if (entity is not Polyline polyline || polyline.Is3D)
            return null;
        // A custom grip list must hold one grip per vertex plus one per segment, or the index
        // mapping below would not hold.
        if (this.GripPoints != null && grips.Count != polyline.Vertices.Count + polyline.SegmentCount)
            return null;
        List<Vector3d> vertices = polyline.GetVerticesWcs().ToList();
        int count = vertices.Count;
        // Vertex grips dimension both neighbouring segments. On a closed four-vertex polyline,
        // grip 0 gives segments 3 and 0. Later grips map to segment index minus the vertex count,
        // so grip 5 gives segment 1.
        if (index < count)
        {
            AddSegment(index == 0 ? polyline.IsClosed ? count - 1 : -1 : index - 1);
            AddSegment(index);
        }
        else
        {
            AddSegment(index - count);
        }
        // Dimensions are pushed away from the centre of the vertices' bounding box.
        return BoundingBox3d.FromPoints(vertices).Center;

        void AddSegment(int segment)
        {
            // Out-of-range indices are ignored, which covers the first vertex of an open polyline.
            // The modulo wraps the closing segment back to vertex 0.
            if (segment < 0 || segment >= polyline.SegmentCount || count == 0)
                return;
            segments.Add((vertices[segment], vertices[(segment + 1) % count]));
        }
    }

    /// <summary>First line of a prompt without its bracketed options, and whether it had options.</summary>
    internal static (string, bool) SplitPrompt(string prompt)
    {
        string line = prompt.Split('\n', StringSplitOptions.None)[0].Trim();
        int open = line.IndexOf('[', StringComparison.Ordinal);
        // Options count only when '[' is not the first character and a ']' follows it. For
        // example, "Specify next point or [Undo]:" gives ("Specify next point or", true).
        bool hasOptions = open > 0 && line.IndexOf(']', open) > open;
        // Trailing colons and spaces are trimmed, so "Specify point:" gives "Specify point".
        string text = (hasOptions ? line.Substring(0, open) : line).Trim().TrimEnd(':').TrimEnd();
        return (text, hasOptions);
    }

    public int SnapTipDelayMs
    {
        get => this._snapTipMs;
        set => this._snapTipMs = value;
    }
}
