using SkiaSharp;
using JalteTia.Rendering.Translations;
using System.Linq;

namespace JalteTia.Rendering;

/// <summary>
/// Draws the transient overlay: the cursor (crosshair plus pick box), object-snap markers,
/// acquired points and alignment vectors, the adaptive rectangular grid, the UCS icons, the
/// floating input tips, the live selection box and lasso, and the change previews. None of it
/// is document geometry; it is redrawn on every repaint.
/// </summary>
public sealed partial class OverlayRenderer : IDisposable
{
    /// <summary>The X axis color, red.</summary>
    public static readonly SKColor AxisXColor = new(230, 60, 60);
    /// <summary>The Y axis color, green.</summary>
    public static readonly SKColor AxisYColor = new(60, 200, 90);

    /// <summary>The default green of the object-snap markers.</summary>
    public static readonly SKColor DefaultSnapMarkerColor = new(0, 165, 0);

    /// <summary>
    /// The default color of the alignment lines and the acquired-point glyph.
    /// Distinct from the snap marker so the two never read as the same thing.
    /// </summary>
    public static readonly SKColor DefaultAutoTrackColor = new(56, 210, 56);

    /// <summary>The floating tips' default pane color, a mid gray.</summary>
    public static readonly SKColor DefaultTipBackground = new(153, 153, 153);

    /// <summary>The floating tips' default border color, black.</summary>
    public static readonly SKColor DefaultTipBorder = new(0, 0, 0);

    /// <summary>The floating tips' default text color, black.</summary>
    public static readonly SKColor DefaultTipText = new(0, 0, 0);

    /// <summary>The amber of the locked-field padlock glyph.</summary>
    public static readonly SKColor LockColor = new(255, 170, 0);

    /// <summary>The gray of the align guide lines and their marks.</summary>
    public static readonly SKColor GuideColor = new(112, 118, 124);

    /// <summary>The floating tips' dark pane color.</summary>
    public static readonly SKColor DarkTipBackground = new(43, 49, 59);

    /// <summary>The floating tips' dark border color.</summary>
    public static readonly SKColor DarkTipBorder = new(84, 94, 108);

    /// <summary>The floating tips' dark text color.</summary>
    public static readonly SKColor DarkTipText = new(230, 236, 242);

    /// <summary>The default wash of a window selection.</summary>
    public static readonly SKColor DefaultWindowAreaColor = new(0, 100, 248);

    /// <summary>The default wash of a crossing selection.</summary>
    public static readonly SKColor DefaultCrossingAreaColor = new(0, 244, 52);

    /// <summary>How far the floating tips sit from the cursor, in screen pixels at scale 1.</summary>
    public const float TipOffset = 13f;

    /// <summary>
    /// How far the align guides sit from the cursor, in screen pixels at scale 1.
    /// </summary>
    public const float GuideOffset = 50f;

    /// <summary>Half the size of the start mark's cross, in screen pixels.</summary>
    public const float StartMarkHalfSize = 4f;

    // --- Reused paints (allocated once, mutated per draw; the renderer is single-threaded) ---

    // Crosshair and pick box.
    private readonly SKPaint _crosshair = new()
    {
        IsAntialias = false,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1f
    };

    // Selection lasso and selection boxes.
    private readonly SKPaint _selectionFill = new() { IsAntialias = false, Style = SKPaintStyle.Fill };
    /// <summary>
    /// A window selection strokes this solid and a crossing selection dashes it;
    /// ApplySelectionStyle sets the dash on each call.
    /// </summary>
    private readonly SKPaint _selectionStroke = new()
    {
        IsAntialias = false,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1f
    };

    // Snap markers and rubber band.
    private readonly SKPaint _snapMarker = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 2f,
        Color = DefaultSnapMarkerColor
    };
    private readonly SKPaint _rubberBand = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1f
    };
    /// <summary>
    /// Width zero is Skia's hairline: one device pixel wide at any canvas scale.
    /// </summary>
    private readonly SKPaint _previewStroke = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 0f
    };

    // The floating tips.
    private readonly SKPaint _tipFill = new() { IsAntialias = false, Style = SKPaintStyle.Fill, Color = DefaultTipBackground };
    private readonly SKPaint _tipStroke = new()
    {
        IsAntialias = false,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1f,
        Color = DefaultTipBorder
    };
    /// <summary>
    /// Its style and width are set on every DrawLock call, because the body is filled and the
    /// shackle stroked with this one paint.
    /// </summary>
    private readonly SKPaint _lockPaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke };
    /// <summary>
    /// Shared by the shadow, face, border, accent plate and chevron. Every user sets Style, Color
    /// and the other properties it needs before drawing, since the previous user leaves them
    /// changed.
    /// </summary>
    private readonly SKPaint _tipFillAA = new() { IsAntialias = true };
    /// <summary>
    /// Cached per blur sigma so a repaint at an unchanged scale reuses the filter instead of
    /// allocating one.
    /// </summary>
    private SKMaskFilter? _shadowBlurFilter;
    private float _shadowBlurSigma;

    // Acquisition glyph.
    private readonly SKPaint _trackingStroke = new()
    {
        IsAntialias = false,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1f
    };
    /// <summary>
    /// Dash arrays are in the units of the space being stroked. These are drawn after the matrix
    /// reset or in screen coordinates, so they count device pixels.
    /// </summary>
    private readonly SKPathEffect _vectorDash = SKPathEffect.CreateDash(new float[] { 5, 3 }, 0);
    private readonly SKPathEffect _cursorDash = SKPathEffect.CreateDash(new float[] { 1, 1 }, 0);

    // Vector-font atlas for text that moves with the cursor (tips).
    private readonly OverlayGlyphAtlas _smallText = new(Overlay_Renderer_Texts.Arial3, 12);

    // Grid.
    private readonly SKPaint _gridMinor = new()
    {
        IsAntialias = false,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1f
    };
    private readonly SKPaint _gridMajor = new()
    {
        IsAntialias = false,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1f
    };
    private readonly SKPaint _gridAxis = new()
    {
        IsAntialias = false,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1f
    };
    private readonly SKPaint _gridLine = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1f
    };
    private readonly SKPaint _gridBit = new() { IsAntialias = false, Style = SKPaintStyle.Fill };

    // UCS icon.
    private readonly SKPaint _axisStroke = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1.5f
    };
    private readonly SKPaint _axisLabel = new() { IsAntialias = true, TextSize = 11f };

    // Selection and rubber-band dashes.
    private readonly SKPathEffect _crossingDash = SKPathEffect.CreateDash(new float[] { 6, 4 }, 0);
    private readonly SKPathEffect _rubberBandDash = SKPathEffect.CreateDash(new float[] { 3, 3 }, 0);

    // Change previews.
    private readonly SKPaint _dotted = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round,
        StrokeWidth = 2.5f
    };
    /// <summary>
    /// With round caps, a 1-long dash and a 5-long gap on a 2.5 wide stroke gives round dots 6
    /// pixels apart.
    /// </summary>
    private readonly SKPathEffect _dotDash = SKPathEffect.CreateDash(new float[] { 1, 5 }, 0);
    private readonly SKPaint _outline = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Butt
    };
    private readonly SKPathEffect _removalDash = SKPathEffect.CreateDash(new float[] { 4, 4 }, 0);
    private readonly SKPaint _shapeStroke = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round,
        StrokeJoin = SKStrokeJoin.Round
    };
    private readonly SKPathEffect _shapeDash = SKPathEffect.CreateDash(new float[] { 7, 4 }, 0);
    /// <summary>
    /// A dash of 0.5 with round caps draws as a dot of roughly the stroke width, every 4 pixels.
    /// </summary>
    private readonly SKPathEffect _previewDash = SKPathEffect.CreateDash(new float[] { 0.5f, 3.5f }, 0);

    /// <summary>
    /// Every snap glyph is drawn within this half-size of its point, so a 6 gives a 12-pixel
    /// marker.
    /// </summary>
    private float _snapMarkerHalfSize = 6f;

    /// <summary>Half of the snap marker glyph's full extent, in screen pixels.</summary>
    public float SnapMarkerHalfSize
    {
        get => _snapMarkerHalfSize;
        set => _snapMarkerHalfSize = value;
    }

    private float _pickBoxHalfSize = 3.0f;

    /// <summary>Half of the pickbox aperture in screen pixels.</summary>
    public float PickBoxHalfSize
    {
        get => _pickBoxHalfSize;
        set => _pickBoxHalfSize = value;
    }

    private int _cursorSizePercent = 5;

    /// <summary>How far the crosshair reaches, as a percentage of the viewport's larger side.</summary>
    public int CursorSizePercent
    {
        get => _cursorSizePercent;
        set => _cursorSizePercent = value;
    }

    private SKColor _crosshairColor = SKColors.White;

    /// <summary>The color of the crosshair and the pick box. Defaults to white.</summary>
    public SKColor CrosshairColor
    {
        get => _crosshairColor;
        set => _crosshairColor = value;
    }

    private bool _coloredAxes;

    /// <summary>
    /// Draws the crosshair's two bars in the colors of the axes they indicate, X red and Y green,
    /// instead of <see cref="CrosshairColor" />.
    /// </summary>
    public bool ColoredAxes
    {
        get => _coloredAxes;
        set => _coloredAxes = value;
    }

    /// <summary>The object-snap marker color.</summary>
    public SKColor SnapMarkerColor
    {
        get => _snapMarker.Color;
        set => _snapMarker.Color = value;
    }

    /// <summary>The color of the alignment lines and the acquired-point glyph, or <see langword="null"/> for <see cref="DefaultAutoTrackColor" />.</summary>
    public SKColor? AutoTrackColor { get; set; }

    /// <summary>
    /// The one place the null AutoTrackColor falls back to the default; the alignment lines and the
    /// acquired glyph both read this.
    /// </summary>
    private SKColor TrackColor => AutoTrackColor ?? DefaultAutoTrackColor;

    /// <summary>The major grid lines, or <see langword="null"/> for the derived color.</summary>
    public SKColor? GridMajorColor { get; set; }

    /// <summary>The minor grid lines, or <see langword="null"/> for the derived color.</summary>
    public SKColor? GridMinorColor { get; set; }

    /// <summary>The grid's X/Y axis lines, or <see langword="null"/> for the derived color.</summary>
    public SKColor? GridAxisColor { get; set; }

    /// <summary>
    /// <see langword="true"/> for a strong grid: its unset lines are then <see cref="CrosshairColor"/>
    /// at a higher alpha. Defaults to <see langword="false"/>.
    /// </summary>
    public bool GridStrong { get; set; }

    /// <summary>
    /// The grid ramp: the minor, major and axis lines, each explicit or falling back to
    /// <see cref="CrosshairColor"/>. A strong grid falls back at 22, 48 and 90 alpha; otherwise a
    /// bright crosshair falls back to faint fixed light blues and a dark one to itself at 9, 28
    /// and 16 alpha.
    /// </summary>
    private (SKColor Minor, SKColor Major, SKColor Axis) GridColors()
    {
        if (GridStrong)
        {
            return (GridMinorColor ?? CrosshairColor.WithAlpha(22),
                    GridMajorColor ?? CrosshairColor.WithAlpha(48),
                    GridAxisColor ?? CrosshairColor.WithAlpha(90));
        }

        // A channel sum over 382 is just over half of the 765 maximum, so a white crosshair (765)
        // counts as bright and a black one (0) does not.
        bool brightCrosshair = CrosshairColor.Red + CrosshairColor.Green + CrosshairColor.Blue > 382;

        // Alphas of 9, 28 and 16 are about 4, 11 and 6 percent. Here the axis line is fainter than
        // a major line, unlike a strong grid, where the axis gets the highest alpha.
        return (GridMinorColor ?? (brightCrosshair ? new(176, 183, 248, 9) : CrosshairColor.WithAlpha(9)),
                GridMajorColor ?? (brightCrosshair ? new(170, 168, 248, 28) : CrosshairColor.WithAlpha(28)),
                GridAxisColor ?? (brightCrosshair ? new(177, 184, 255, 16) : CrosshairColor.WithAlpha(16)));
    }

    /// <summary>Whether the axis lines are tinted toward their axis (a <see cref="ColoredAxes"/> or not strong grid).</summary>
    private bool TintGridAxes => ColoredAxes || !GridStrong;

    /// <summary>
    /// The tinted axis line: a fixed dark red (X) or green (Y) when the axis color is unset on a
    /// grid that is not strong and the crosshair is bright, otherwise <see cref="TintAxis"/>.
    /// </summary>
    private SKColor GridAxisBase(SKColor line, int axis)
    {
        // Uses the same brightness test as GridColors, so the axis tint and the grid ramp agree on
        // which crosshair is bright.
        bool brightCrosshair = CrosshairColor.Red + CrosshairColor.Green + CrosshairColor.Blue > 382;

        if (GridAxisColor is null && !GridStrong && brightCrosshair)
        {
            // Axis 0 is X and 1 is Y, as in TintAxis.
            return axis == 0 ? new SKColor(100, 37, 39) : new SKColor(34, 77, 42);
        }

        return TintAxis(line, axis);
    }

    /// <summary>The floating tips' pane color, always opaque.</summary>
    public SKColor TipBackgroundColor
    {
        get => _tipFill.Color;
        // The alpha is forced to 255, so a translucent color never lets the drawing show through
        // the tips.
        set => _tipFill.Color = value.WithAlpha(255);
    }

    /// <summary>The floating tips' border color.</summary>
    public SKColor TipBorderColor
    {
        get => _tipStroke.Color;
        set => _tipStroke.Color = value;
    }

    /// <summary>
    /// The floating tips' field color: the face of the focused typed field. Unfocused fields keep
    /// <see cref="TipBackgroundColor"/>.
    /// </summary>
    public SKColor TipFieldColor
    {
        get => _tipFieldColor;
        set => _tipFieldColor = value;
    }

    private SKColor _tipTextColor = DefaultTipText;

    /// <summary>The floating tips' text color.</summary>
    public SKColor TipTextColor
    {
        get => _tipTextColor;
        set => _tipTextColor = value;
    }

    private bool _modernTips;

    /// <summary>
    /// Draws the floating tips as a flat pane — a soft shadow, rounded corners and the focused
    /// field's rounded accent plate — instead of the classic gray rectangles.
    /// </summary>
    public bool ModernTips
    {
        get => _modernTips;
        set => _modernTips = value;
    }

    /// <summary>Draws one rectangle in the tips' look: a plain bordered face, or the flat rounded pane.</summary>
    /// <param name="shadow">Whether <see cref="ModernTips"/> draws the pane's soft shadow.</param>
    private void Pane(SKCanvas canvas, float x, float y, float width, float height,
        SKColor fill, float scale, bool shadow = true)
    {
        if (!ModernTips)
        {
            // Pane borrows the shared fill paint and puts its color back, so TipBackgroundColor
            // still reads the configured color afterwards.
            SKColor previous = _tipFill.Color;
            _tipFill.Color = fill;
            canvas.DrawRect(x, y, width, height, _tipFill);
            _tipFill.Color = previous;
            // The half-pixel inset and a size one less keep the one-pixel border on pixel centers
            // inside the rectangle. Without it the border would straddle two pixels and blur or
            // spill outside.
            canvas.DrawRect(x + 0.5f, y + 0.5f, width - 1, height - 1, _tipStroke);
            return;
        }

        // The corner radius is rounded to whole device pixels so corners stay crisp when the scale
        // changes, for example 4 at scale 1 and 6 at scale 1.5.
        float radius = MathF.Round(4 * scale);

        if (shadow)
        {
            float blur = 2.5f * scale;

            // The blur filter is rebuilt only when the sigma changes, and the old one is disposed
            // first so it does not leak.
            if (_shadowBlurFilter is null || blur != _shadowBlurSigma)
            {
                _shadowBlurFilter?.Dispose();
                _shadowBlurFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, blur);
                _shadowBlurSigma = blur;
            }

            _tipFillAA.Style = SKPaintStyle.Fill;
            // Black at 0x5A alpha, about 35 percent.
            _tipFillAA.Color = new SKColor(0x00, 0x00, 0x00, 0x5A);
            _tipFillAA.MaskFilter = _shadowBlurFilter;

            // The shadow is the same rounded rectangle moved 2 pixels down, at scale, and blurred.
            canvas.DrawRoundRect(x, y + MathF.Round(2 * scale), width, height, radius, radius, _tipFillAA);
            // Cleared at once, or the face and border drawn next with this paint would blur too.
            _tipFillAA.MaskFilter = null;
        }

        _tipFillAA.Style = SKPaintStyle.Fill;
        _tipFillAA.Color = fill;
        canvas.DrawRoundRect(x, y, width, height, radius, radius, _tipFillAA);

        _tipFillAA.Style = SKPaintStyle.Stroke;
        _tipFillAA.StrokeWidth = 1;
        _tipFillAA.Color = _tipStroke.Color;
        canvas.DrawRoundRect(x + 0.5f, y + 0.5f, width - 1, height - 1, radius, radius, _tipFillAA);
    }

    private SKColor _tipAccentColor = new(0x00, 0x78, 0xD7);

    /// <summary>The accent color: the focused field's text plate and the rollover tip's title bar.</summary>
    public SKColor TipAccentColor
    {
        get => _tipAccentColor;
        set => _tipAccentColor = value;
    }

    private SKColor _tipAccentTextColor = SKColors.White;

    /// <summary>The focused field's text over <see cref="TipAccentColor"/>.</summary>
    public SKColor TipAccentTextColor
    {
        get => _tipAccentTextColor;
        set => _tipAccentTextColor = value;
    }

    private SKColor _tipFieldColor = SKColors.White;

    private float _screenPixels;

    /// <summary>The crosshair's full reach in device pixels; <see langword="0"/> means "measure from the viewport size".</summary>
    public float ScreenPixels
    {
        get => _screenPixels;
        set => _screenPixels = value;
    }

    private SKColor _windowAreaColor = DefaultWindowAreaColor;

    /// <summary>The live window selection's wash.</summary>
    public SKColor WindowAreaColor
    {
        get => _windowAreaColor;
        set => _windowAreaColor = value;
    }

    private SKColor _crossingAreaColor = DefaultCrossingAreaColor;

    /// <summary>The live crossing selection's wash.</summary>
    public SKColor CrossingAreaColor
    {
        get => _crossingAreaColor;
        set => _crossingAreaColor = value;
    }

    private bool _selectionArea = true;

    /// <summary>Whether the wash over a live selection is drawn at all.</summary>
    public bool SelectionArea
    {
        get => _selectionArea;
        set => _selectionArea = value;
    }

    private int _selectionAreaOpacity = 25;

    /// <summary>How opaque the wash over a live selection is, 0 (clear) to 100 (opaque).</summary>
    public int SelectionAreaOpacity
    {
        get => _selectionAreaOpacity;
        set => _selectionAreaOpacity = value;
    }

    // --- Public drawing ---

    /// <summary>
    /// Half the length of the crosshair: <see cref="CursorSizePercent"/> of the viewport's larger
    /// side, or the whole side from 100 percent up.
    /// </summary>
    /// <param name="width">Viewport width in device pixels.</param>
    /// <param name="height">Viewport height in device pixels.</param>
    public float CrosshairHalfLength(float width, float height)
    {
        if (CursorSizePercent < 100)
        {
            // Percent over 200 gives half the reach, since the length returned covers one arm. A
            // value of 0 or less counts as 1 percent. For example, 1000 by 600 at 5 percent gives
            // 1000 * 5 / 200 = 25.
            return Math.Max(width, height) * Math.Max(CursorSizePercent, 1) / 200f;
        }

        return Math.Max(width, height);
    }

    /// <summary>Draws the crosshair's cross and the pick box at <paramref name="x"/> and <paramref name="y"/>.</summary>
    public void DrawCrosshair(SKCanvas canvas, float x, float y,
        float width, float height, bool pickBox = true) =>
        DrawCursor(canvas, x, y, width, height,
            pickBox ? CursorStyle.Idle : CursorStyle.Point);

    /// <summary>Draws the given <paramref name="style"/> of the cursor: the crosshair and pick box, or either alone.</summary>
    public void DrawCursor(SKCanvas canvas, float x, float y, float width, float height, CursorStyle style)
    {
        SKMatrix view = canvas.TotalMatrix;
        // A rotated canvas has nonzero skew terms. The matrix cannot then be reset without losing
        // the rotation, so the cursor is drawn in local coordinates instead.
        bool twisted = MathF.Abs(view.SkewX) > 0.0001f ||
            MathF.Abs(view.SkewY) > 0.0001f;

        // Untwisted, the cursor is drawn in device pixels so its lines stay one pixel wide.
        float scale = twisted ? 1 : MathF.Max(MathF.Abs(view.ScaleX), 0.25f);
        // The point is mapped to device space here, because the matrix is reset just below.
        SKPoint center = twisted ? new SKPoint(x, y) : view.MapPoint(x, y);

        canvas.Save();

        if (!twisted)
        {
            canvas.ResetMatrix();
        }

        // An explicit ScreenPixels applies only untwisted, since it is a device measure and a
        // twisted canvas draws in local units.
        float deviceExtent = ScreenPixels > 0 && !twisted
            ? ScreenPixels
            : Math.Max(width, height) * scale;

        // Rounded to whole pixels so the arms end on pixel boundaries. The formula matches
        // CrosshairHalfLength, apart from that rounding and the scale.
        float crosshair = CursorSizePercent < 100
            ? (MathF.Round(deviceExtent * Math.Max(CursorSizePercent, 1) / 200))
            : deviceExtent;
        // The Point style leaves no gap at the center, so the bars meet.
        float aperture = style == CursorStyle.Point ? 0f : PickBoxHalfSize;

        // One-pixel pen on the whole-pixel grid.
        float px = MathF.Floor(center.X) + 0.5f, py = MathF.Floor(center.Y) + 0.5f;

        if (style != CursorStyle.Object)
        {
            _crosshair.Color = ColoredAxes ? AxisXColor : CrosshairColor;
            // The bars stop at the aperture, so they never run through the pick box.
            canvas.DrawLine(px - crosshair, py, px - aperture, py, _crosshair);
            // The far end goes one pixel further than the near one. Stroked lines leave out their
            // last pixel, so without it the cross would sit one pixel off center.
            canvas.DrawLine(px + aperture, py, px + crosshair + 1, py, _crosshair);

            _crosshair.Color = ColoredAxes ? AxisYColor : CrosshairColor;
            canvas.DrawLine(px, py - crosshair, px, py - aperture, _crosshair);
            canvas.DrawLine(px, py + aperture, px, py + crosshair + 1, _crosshair);
        }

        if (style != CursorStyle.Point)
        {
            _crosshair.Color = CrosshairColor;
            // The pick box is always drawn in CrosshairColor, even with ColoredAxes on.
            canvas.DrawRect(px - aperture, py - aperture, aperture * 2, aperture * 2, _crosshair);
        }

        canvas.Restore();
    }

    /// <summary>
    /// The aperture rectangle alone.
    /// </summary>
    public void DrawApertureBox(SKCanvas canvas, float x, float y, float half)
    {
        _crosshair.Color = CrosshairColor;

        // Snapped to the whole-pixel grid, like the full crosshair's aperture.
        x = MathF.Floor(x) + 0.5f; y = MathF.Floor(y) + 0.5f;

        canvas.DrawRect(x - half, y - half, half * 2f, half * 2f, _crosshair);
    }

    /// <summary>Draws the object-snap marker for <paramref name="kind"/> at the given screen position.</summary>
    public void DrawSnapMarker(SKCanvas canvas, float x, float y, SnapMarker kind)
    {
        float h = SnapMarkerHalfSize;

        switch (kind)
        {
            case SnapMarker.Endpoint:
                canvas.DrawRect(x - h, y - h, 2f * h, 2f * h, _snapMarker);
                break;

            case SnapMarker.Midpoint:
                {
                    using SKPath path = new();
                    
                    path.MoveTo(x, y - h);
                    path.LineTo(x + h, y + h);
                    path.LineTo(x - h, y + h);
                    path.Close();

                    canvas.DrawPath(path, _snapMarker);
                }
                break;

            case SnapMarker.Center:
                canvas.DrawCircle(x, y, h, _snapMarker);
                break;

            case SnapMarker.GeometricCenter:
                canvas.DrawCircle(x, y, h, _snapMarker);
                canvas.DrawLine(x - h * 0.5f, y, x + h * 0.5f, y, _snapMarker);
                canvas.DrawLine(x, y - h * 0.5f, x, y + h * 0.5f, _snapMarker);
                break;

            case SnapMarker.Node:
                canvas.DrawCircle(x, y, h, _snapMarker);
                DrawX(canvas, x, y, h * 0.7f);
                break;

            case SnapMarker.Quadrant:
                {
                    using SKPath path = new();
                    
                    path.MoveTo(x, y - h);
                    path.LineTo(x + h, y);
                    path.LineTo(x, y + h);
                    path.LineTo(x - h, y);
                    path.Close();

                    canvas.DrawPath(path, _snapMarker);
                }
                break;

            case SnapMarker.Intersection:
                DrawX(canvas, x, y, h);
                break;

            case SnapMarker.Insertion:
                // Two squares touch corner to corner at the point, one up-left and one down-right.
                canvas.DrawRect(x - h, y - h, h, h, _snapMarker);
                canvas.DrawRect(x, y, h, h, _snapMarker);
                break;

            case SnapMarker.Perpendicular:
                canvas.DrawLine(x - h, y + h, x + h, y + h, _snapMarker);
                canvas.DrawLine(x - h, y + h, x - h, y - h, _snapMarker);
                canvas.DrawLine(x - h, y, x, y, _snapMarker);
                canvas.DrawLine(x, y, x, y + h, _snapMarker);
                break;

            case SnapMarker.Tangent:
                canvas.DrawCircle(x, y, h * 0.8f, _snapMarker);
                canvas.DrawLine(x - h, y - h * 0.8f, x + h, y - h * 0.8f, _snapMarker);
                break;

            case SnapMarker.Nearest:
                canvas.DrawLine(x - h, y - h, x + h, y - h, _snapMarker);
                canvas.DrawLine(x + h, y - h, x - h, y + h, _snapMarker);
                canvas.DrawLine(x - h, y + h, x + h, y + h, _snapMarker);
                canvas.DrawLine(x + h, y + h, x - h, y - h, _snapMarker);
                break;

            case SnapMarker.ApparentIntersection:
                canvas.DrawRect(x - h, y - h, 2f * h, 2f * h, _snapMarker);
                DrawX(canvas, x, y, h * 0.7f);
                break;

            case SnapMarker.Extension:
                // DrawPoint with the stroke paint draws a dot the size of the stroke width, 2
                // pixels here.
                canvas.DrawPoint(x - h, y, _snapMarker);
                canvas.DrawPoint(x, y, _snapMarker);
                canvas.DrawPoint(x + h, y, _snapMarker);
                break;

            case SnapMarker.Parallel:
                canvas.DrawLine(x - h, y + h * 0.4f, x + h * 0.4f, y - h, _snapMarker);
                canvas.DrawLine(x - h * 0.4f, y + h, x + h, y - h * 0.4f, _snapMarker);
                break;
        }
    }

    /// <summary>
    /// Draws the acquired-point glyph at <paramref name="x"/>, <paramref name="y"/> in the
    /// <see cref="TrackColor"/>, smaller than the snap marker, so an acquisition reads apart from the
    /// active snap marker.
    /// </summary>
    public void DrawAcquired(SKCanvas canvas, float x, float y)
    {
        // The glyph is 60 percent of the snap marker and rounded, so the X arms end on whole
        // pixels.
        float half = MathF.Round(SnapMarkerHalfSize * 0.6f);

        // The two diagonals cross on a pixel center.
        x = MathF.Floor(x) + 0.5f; y = MathF.Floor(y) + 0.5f;

        _trackingStroke.Color = TrackColor;
        _trackingStroke.PathEffect = null;
        // Antialiasing is turned on just for this glyph and turned back off, because
        // DrawTrackingVector and other users expect the aliased default.
        _trackingStroke.IsAntialias = true;
        canvas.DrawLine(x - half, y - half, x + half, y + half, _trackingStroke);
        canvas.DrawLine(x - half, y + half, x + half, y - half, _trackingStroke);
        _trackingStroke.IsAntialias = false;
    }

    /// <summary>
    /// Draws a dashed alignment line from <paramref name="from"/> through <paramref name="through"/>,
    /// extended past <paramref name="through"/> beyond the edge of <paramref name="area"/> when
    /// <paramref name="toEdge"/> is set.
    /// </summary>
    public void DrawTrackingVector(SKCanvas canvas, SKPoint from, SKPoint through,
        SKRect area, bool toEdge = true)
    {
        SKPoint end = through;

        float dx = through.X - from.X;
        float dy = through.Y - from.Y;
        float length = MathF.Sqrt((dx * dx) + (dy * dy));

        if (toEdge && length > 0.001f)
        {
            // The length is twice the area's perimeter plus the offset of from from the center.
            // From any start point that carries the line past every edge, so it never stops short
            // on screen.
            float extend = 2f * (area.Width + area.Height) +
                MathF.Abs(from.X - area.MidX) + MathF.Abs(from.Y - area.MidY);

            // The direction is normalised first, so extend is a length in pixels. The check on
            // length above avoids dividing by zero when from equals through.
            end = new SKPoint(from.X + (dx / length * extend), from.Y + (dy / length * extend));
        }

        _trackingStroke.Color = TrackColor;
        _trackingStroke.PathEffect = _vectorDash;
        canvas.DrawLine(from, end, _trackingStroke);
        // The dash is taken off the shared paint again so DrawAcquired, which resets it anyway,
        // and any later user start undashed.
        _trackingStroke.PathEffect = null;
    }

    /// <summary>Draws the acquired-point glyph and a dotted pick box at <paramref name="x"/>, <paramref name="y"/> where a temporary point will be placed.</summary>
    public void DrawTrackedPoint(SKCanvas canvas, float x, float y)
    {
        DrawAcquired(canvas, x, y);

        float half = PickBoxHalfSize;

        _crosshair.Color = CrosshairColor;
        _crosshair.PathEffect = _cursorDash;
        canvas.DrawRect(MathF.Floor(x) + 0.5f - half, MathF.Floor(y) + 0.5f - half,
            half * 2f, half * 2f, _crosshair);
        // The dash comes off the shared crosshair paint at once. Otherwise DrawCursor's next
        // repaint would draw the crosshair dotted.
        _crosshair.PathEffect = null;
    }

    private void DrawX(SKCanvas canvas, float x, float y, float extent)
    {
        canvas.DrawLine(x - extent, y - extent, x + extent, y + extent, _snapMarker);
        canvas.DrawLine(x - extent, y + extent, x + extent, y - extent, _snapMarker);
    }

    /// <summary>Draws the rubber band between the rubber-band origin and the cursor.</summary>
    public void DrawRubberBand(SKCanvas canvas, SKPoint from, SKPoint to)
    {
        _rubberBand.Color = CrosshairColor.WithAlpha(200);
        _rubberBand.PathEffect = _rubberBandDash;
        canvas.DrawLine(from, to, _rubberBand);
    }

    /// <summary>Draws a constructor preview outline of the given path as a hairline.</summary>
    public void DrawPreview(SKCanvas canvas, SKPath path, SKColor color)
    {
        _previewStroke.Color = color;

        canvas.DrawPath(path, _previewStroke);
    }

    /// <summary>
    /// Draws a dotted preview of the world-space <paramref name="path"/>, mapped to the screen
    /// through <paramref name="view"/>, in <paramref name="color"/>.
    /// </summary>
    public void DrawDottedPreview(SKCanvas canvas, SKMatrix view, SKPath path, SKColor color)
    {
        using SKPath screen = new();
        
        // The screen copy is built from the view matrix, so the dot pattern and width stay in
        // screen pixels whatever the zoom.
        path.Transform(view, screen);

        _dotted.Color = color;
        _dotted.PathEffect = _dotDash;
        canvas.DrawPath(screen, _dotted);
    }

    /// <summary>
    /// Marks the world-space path for removal: a wide band contrasting with the crosshair color,
    /// with a thin dashed gray line along its middle.
    /// </summary>
    public void DrawRemovalPreview(SKCanvas canvas, SKMatrix view, SKPath path)
    {
        using SKPath screen = new();
        
        path.Transform(view, screen);

        SKColor background = CrosshairColor;

        // This is the Rec. 601 luma weighting, scaled by 1000. A light crosshair (luma over 127)
        // gets a black band and a dark one a white band, so the band contrasts with the crosshair
        // color.
        _outline.Color = (
                        ((background.Red * 299) + (background.Green * 587) + (background.Blue * 114)) / 1000) > 127
            ? SKColors.Black
            : SKColors.White;
        // The dash is cleared because DrawRemovalBadge and the dashed pass below share this paint.
        _outline.PathEffect = null;
        _outline.StrokeWidth = 5f;
        _outline.Color = _outline.Color.WithAlpha(235);
        canvas.DrawPath(screen, _outline);

        _outline.PathEffect = _removalDash;
        _outline.StrokeWidth = 1f;
        _outline.Color = new SKColor(0x80, 0x80, 0x80, 220);
        canvas.DrawPath(screen, _outline);
        _outline.PathEffect = null;
    }

    /// <summary>
    /// A red X cross-out, sixteen pixels right of and above <paramref name="x"/>, <paramref name="y"/>,
    /// marking a candidate for removal.
    /// </summary>
    public void DrawRemovalBadge(SKCanvas canvas, float x, float y)
    {
        float half = 4.5f;

        float cx = x + 16, cy = y - 16;

        _outline.PathEffect = null;
        _outline.StrokeWidth = 2f;
        _outline.Color = new SKColor(0xE6, 0x2D, 0x2D);
        canvas.DrawLine(cx - half, cy - half, cx + half, cy + half, _outline);
        canvas.DrawLine(cx - half, cy + half, cx + half, cy - half, _outline);
    }

    /// <summary>
    /// Draws the assistant's ghost on top of the render: its additions as a wide halo under a
    /// crisp stroke, what it rewrote as a dotted stroke and what it erased as a dashed stroke over
    /// a soft underline. Ghost paths are world space, mapped to screen with <paramref name="view"/>.
    /// </summary>
    public void DrawAssistantGhost(SKCanvas canvas, SKMatrix view,
        SKPath added, SKPath erased, SKPath previous, AssistantGhostColors colors)
    {
        using SKPath screen = new();

        // The erased halo goes first, under everything, while its crisp dashed stroke goes last,
        // on top. That keeps removals readable over the additions.
        if (!erased.IsEmpty)
        {
            // One screen path is reused. Transform writes into it, replacing the previous
            // contents.
            erased.Transform(view, screen);
            Halo(screen, colors.Erased.WithAlpha(60), 5f, null);
        }

        if (!added.IsEmpty)
        {
            added.Transform(view, screen);
            Halo(screen, colors.Added.WithAlpha(55), 6f, null);
            Halo(screen, colors.Added.WithAlpha(190), 1.5f, null);
        }

        if (!previous.IsEmpty)
        {
            previous.Transform(view, screen);
            Halo(screen, colors.Previous.WithAlpha(240), 2f, _previewDash);
        }

        if (!erased.IsEmpty)
        {
            erased.Transform(view, screen);
            Halo(screen, colors.Erased.WithAlpha(235), 2f, _shapeDash);
        }

        // Reset so a later user of _shapeStroke does not inherit the last dash.
        _shapeStroke.PathEffect = null;

        // Strokes the transformed path in one color, width and dash pattern.
        void Halo(SKPath path, SKColor color, float width, SKPathEffect? effect)
        {
            _shapeStroke.Color = color;
            _shapeStroke.StrokeWidth = width;
            _shapeStroke.PathEffect = effect;
            // This draws the shared screen path and ignores the path parameter, so every call
            // strokes whatever was last transformed into it.
            canvas.DrawPath(screen, _shapeStroke);
        }
    }

    /// <summary>
    /// Draws the floating input tips next to the cursor: the prompt and the inline fields on one
    /// row, the tracking text under it, anchored fields at their own points and the align guides.
    /// The tips flip to the cursor's other side rather than leave <paramref name="area"/> (the
    /// canvas clip when not given).
    /// </summary>
    public void DrawCursorTips(SKCanvas canvas, float x, float y, CursorTips tips, SKRect? area = null)
    {
        if (tips.IsEmpty)
        {
            return;
        }

        SKMatrix matrix = canvas.TotalMatrix;
        // The tip size factor is clamped to 0.5 to 2 and multiplied by the canvas scale, which is
        // floored at 0.25.
        float scale = MathF.Max(MathF.Abs(matrix.ScaleX), 0.25f) * Math.Clamp(tips.SizeFactor, 0.5f, 2f);
        SKPoint cursor = matrix.MapPoint(x, y);
        SKRect bounds = area is { } clip
            ? matrix.MapRect(clip)
            : SKRect.Create(canvas.DeviceClipBounds.Left, canvas.DeviceClipBounds.Top,
                canvas.DeviceClipBounds.Width, canvas.DeviceClipBounds.Height);

        // Partial opacity needs an offscreen layer, so overlapping panes fade as one image.
        // Drawing each pane with alpha would let their overlaps darken.
        if (tips.Opacity < 0.999f)
        {
            using SKPaint layer = new()
            {
                Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(tips.Opacity, 0f, 1f) * 255f))
            };
            // The layer's alpha is applied to the whole group when the layer is restored.
            canvas.SaveLayer(layer);
        }
        else
        {
            canvas.Save();
        }

        // Everything below works in device pixels, with cursor and bounds mapped above; the
        // matching Restore undoes this.
        canvas.ResetMatrix();

        TipMetrics metrics = new(scale);
        DrawGuides(canvas, matrix, tips, metrics);

        var inline = new List<(string Text, DynamicInputField? Field, float Width)>();

        if (!string.IsNullOrEmpty(tips.Prompt))
        {
            float textWidth = MathF.Ceiling(_smallText.Measure(tips.Prompt, scale));
            // A prompt with options ends in the icon's gap, size and right margin instead of the
            // plain right pad.
            inline.Add((tips.Prompt, null, metrics.PadLeft + textWidth + (tips.PromptHasOptions
                ? metrics.IconGap + metrics.IconSize + metrics.IconRight
                : metrics.PadRight)));
        }

        var anchored = new List<(DynamicInputField Field, float Width)>();

        foreach (DynamicInputField field in tips.Fields)
        {
            float fieldWidth = FieldWidth(field, metrics);

            if (field.At is null)
            {
                inline.Add((field.Text, field, fieldWidth));
            }
            else
            {
                anchored.Add((field, fieldWidth));
            }
        }

        float fieldHeight = FieldHeight(metrics);
        // Gaps fall only between cells, hence Count - 1; the Max keeps an empty row at zero.
        float promptWidth = inline.Sum(item => item.Width) + metrics.Gap * Math.Max(inline.Count - 1, 0);
        float trackingWidth = string.IsNullOrEmpty(tips.Tracking)
            ? 0f
            : MathF.Ceiling(_smallText.Measure(tips.Tracking, scale)) + metrics.PadLeft + metrics.PadRight;
        float width = MathF.Max(promptWidth, trackingWidth);
        int rows = (inline.Count > 0 ? 1 : 0) + (trackingWidth > 0 ? 1 : 0);

        // Only anchored fields to draw: they still go out, with nothing to avoid, and the Save is
        // balanced before returning.
        if (rows == 0)
        {
            DrawAnchored(new List<SKRect>());
            canvas.Restore();
            return;
        }

        float height = rows * metrics.PromptHeight + (rows - 1) * metrics.Gap;
        float left = MathF.Round(cursor.X) + metrics.Offset;
        float top = MathF.Round(cursor.Y) + metrics.Offset;

        // The box goes to the cursor's left only when it would overflow the right edge, and
        // likewise above for the bottom.
        if (left + width > bounds.Right)
        {
            left = MathF.Round(cursor.X) - metrics.Offset - width;
        }

        if (top + height > bounds.Bottom)
        {
            top = MathF.Round(cursor.Y) - metrics.Offset - height;
        }

        // Clamped after the flip in case neither side fits. The Max keeps the clamp range valid
        // when the box is wider than the bounds, and then pins it to the left edge.
        left = Math.Clamp(left, bounds.Left, MathF.Max(bounds.Left, bounds.Right - width));
        top = Math.Clamp(top, bounds.Top, MathF.Max(bounds.Top, bounds.Bottom - height));

        var occupied = new List<SKRect>();

        if (inline.Count > 0)
        {
            occupied.Add(SKRect.Create(left, top, promptWidth, metrics.PromptHeight));
        }

        if (trackingWidth > 0)
        {
            occupied.Add(SKRect.Create(left, top + (inline.Count > 0 ? metrics.PromptHeight + metrics.Gap : 0f),
                trackingWidth, metrics.PromptHeight));
        }

        // Anchored fields go in before the inline row is drawn, but they are placed around its
        // rectangles, so they never cover the prompt or the tracking text.
        DrawAnchored(occupied);

        if (inline.Count > 0)
        {
            float cellLeft = left;

            foreach ((string text, DynamicInputField? field, float cellWidth) in inline)
            {
                if (field is null)
                {
                    DrawTextPane(canvas, text, cellLeft, top, cellWidth, metrics.PromptHeight, metrics);

                    if (tips.PromptHasOptions)
                    {
                        DrawOptionsIcon(canvas, cellLeft + cellWidth - metrics.IconRight - metrics.IconSize,
                            top + MathF.Round((metrics.PromptHeight - metrics.IconSize) / 2f), metrics.IconSize);
                    }
                }
                else
                {
                    DrawField(canvas, field, cellLeft, top, cellWidth, metrics);
                }

                cellLeft += cellWidth + metrics.Gap;
            }

            top += metrics.PromptHeight + metrics.Gap;
        }

        if (trackingWidth > 0)
        {
            DrawTextPane(canvas, tips.Tracking, left, top, trackingWidth, metrics.PromptHeight, metrics);
        }

        canvas.Restore();

        // Draws the fields anchored to their own points, each moved clear of what is already placed.
        void DrawAnchored(List<SKRect> placed)
        {
            foreach ((DynamicInputField field, float fieldWidth) in anchored)
            {
                // Only fields with a non-null At were put in this list, so the Value here always
                // exists.
                SKPoint at = matrix.MapPoint(field.At.Value);
                float fieldLeft = Math.Clamp(MathF.Round(at.X - fieldWidth / 2f),
                    bounds.Left, MathF.Max(bounds.Left, bounds.Right - fieldWidth));
                float fieldTop = Math.Clamp(MathF.Round(at.Y - fieldHeight / 2f),
                    bounds.Top, MathF.Max(bounds.Top, bounds.Bottom - fieldHeight));
                // Each field placed joins the list, so later anchored fields also keep clear of
                // earlier ones.
                SKRect rect = PlaceClear(SKRect.Create(fieldLeft, fieldTop, fieldWidth, fieldHeight),
                    placed, bounds, metrics.Gap);

                DrawField(canvas, field, rect.Left, rect.Top, fieldWidth, metrics);
                placed.Add(rect);
            }
        }
    }

    /// <summary>The width of a typed field: its text, padding and padlock, at least <c>FieldMin</c>.</summary>
    private float FieldWidth(DynamicInputField field, TipMetrics metrics) =>
        MathF.Max(metrics.FieldMin, metrics.FieldPadLeft + MathF.Ceiling(_smallText.Measure(field.Text, metrics.Scale)) +
            metrics.FieldPadRight + (field.Locked
                ? metrics.LockWidth + metrics.FieldPadLeft + (ModernTips ? MathF.Round(4f * metrics.Scale) : 0f)
                : 0f));

    private float FieldHeight(TipMetrics metrics) => ModernTips ? metrics.PromptHeight : metrics.FieldHeight;

    /// <summary>
    /// Returns <paramref name="rect"/> when it lies inside <paramref name="bounds"/> clear of every
    /// occupied rectangle by <paramref name="gap"/>; otherwise the nearest such position just above,
    /// below, left or right of an occupied rectangle, or <paramref name="rect"/> when there is none.
    /// </summary>
    private static SKRect PlaceClear(SKRect rect, List<SKRect> occupied, SKRect bounds, float gap)
    {
        // Two rectangles count as touching when they come within gap of each other, so a candidate
        // that fits keeps a gap-wide margin from every occupied one.
        bool Fits(SKRect candidate) =>
            candidate.Left >= bounds.Left && candidate.Top >= bounds.Top &&
            candidate.Right <= bounds.Right && candidate.Bottom <= bounds.Bottom &&
            !occupied.Exists(other =>
                candidate.Left < other.Right + gap && candidate.Right > other.Left - gap &&
                candidate.Top < other.Bottom + gap && candidate.Bottom > other.Top - gap);

        if (Fits(rect))
        {
            return rect;
        }

        SKRect? best = null;
        float bestDistance = float.MaxValue;

        foreach (SKRect other in occupied)
        {
            // Each occupied rectangle offers four moves: flush above, below, left or right with
            // the gap. The move with the smallest Manhattan distance that fits wins.
            foreach ((float dx, float dy) in new[]
            {
                (0f, other.Top - gap - rect.Bottom),
                (0f, other.Bottom + gap - rect.Top),
                (other.Left - gap - rect.Right, 0f),
                (other.Right + gap - rect.Left, 0f)
            })
            {
                SKRect candidate = SKRect.Create(MathF.Round(rect.Left + dx), MathF.Round(rect.Top + dy),
                    rect.Width, rect.Height);
                float distance = MathF.Abs(dx) + MathF.Abs(dy);

                if (distance < bestDistance && Fits(candidate))
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
        }

        // When no move fits, the original overlapping place is kept rather than hiding the field.
        return best ?? rect;
    }

    /// <summary>Draws the tips' dashed align guides and their square marks.</summary>
    private void DrawGuides(SKCanvas canvas, SKMatrix matrix, CursorTips tips, TipMetrics metrics)
    {
        if (tips.Guides.Count == 0)
        {
            return;
        }

        using SKPathEffect dash = SKPathEffect.CreateDash(new[]
        {
            MathF.Max(1f, MathF.Round(metrics.Scale)), MathF.Round(2.6f * metrics.Scale)
        }, 0);
        using SKPaint stroke = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            Color = GuideColor,
            PathEffect = dash
        };
        using SKPath path = new();

        // Guides of fewer than two points are skipped, because they make no line.
        foreach (SKPoint[] guide in tips.Guides.Where(points => points.Length > 1))
        {
            path.Reset();
            // The points are mapped here because the canvas matrix was reset by the caller.
            path.AddPoly(guide.Select(point => matrix.MapPoint(point)).ToArray(), false);
            canvas.DrawPath(path, stroke);
        }

        using SKPaint mark = new() { IsAntialias = false, Style = SKPaintStyle.Fill, Color = GuideColor };
        // The marks are at least 2 pixels wide and rounded to whole pixels, as are their
        // positions, so they draw crisp without antialiasing.
        float size = MathF.Max(2f, MathF.Round(2.4f * metrics.Scale));

        foreach (SKPoint point in tips.GuideMarks.Select(point => matrix.MapPoint(point)))
        {
            canvas.DrawRect(MathF.Round(point.X - size / 2f), MathF.Round(point.Y - size / 2f), size, size, mark);
        }
    }

    /// <summary>
    /// Draws a rollover tip next to the cursor: a title over a two-column table of labels and
    /// values, kept inside <paramref name="area"/> (the canvas clip when not given).
    /// </summary>
    public void DrawRolloverTip(SKCanvas canvas, float x, float y, string title,
        IReadOnlyList<(string Label, string Value)> rows, SKRect? area = null)
    {
        SKMatrix matrix = canvas.TotalMatrix;
        float scale = MathF.Max(MathF.Abs(matrix.ScaleX), 0.25f);
        SKPoint cursor = matrix.MapPoint(x, y);
        SKRect bounds = area is { } clip
            ? matrix.MapRect(clip)
            : SKRect.Create(canvas.DeviceClipBounds.Left, canvas.DeviceClipBounds.Top,
                canvas.DeviceClipBounds.Width, canvas.DeviceClipBounds.Height);

        TipMetrics metrics = new(scale);
        float rowHeight = MathF.Round(metrics.PromptHeight * 0.78f);
        // The Max guard for empty rows matters because Enumerable.Max throws on an empty sequence.
        float labelWidth = rows.Count == 0 ? 0f : rows.Max(row => MathF.Ceiling(_smallText.Measure(row.Label, scale)));
        float valueWidth = rows.Count == 0 ? 0f : rows.Max(row => MathF.Ceiling(_smallText.Measure(row.Value, scale)));
        // The values start two right-pads past the widest label, so every value lines up in one
        // column.
        float valueColumn = labelWidth + metrics.PadRight * 2f;
        // The accent room is 7 pixels at scale, left for the title bar in the modern look and none
        // in the classic one.
        float accent = ModernTips ? MathF.Round(7f * scale) : 0f;
        float width = metrics.PadLeft +
            MathF.Max(MathF.Ceiling(_smallText.Measure(title, scale)) + accent, valueColumn + valueWidth) +
            metrics.PadRight + (ModernTips ? MathF.Round(4f * scale) : 0f);
        float height = metrics.PromptHeight + rows.Count * rowHeight + (rows.Count > 0 ? metrics.Gap * 2f : 0f);
        float left = MathF.Round(cursor.X + metrics.Offset);
        float top = MathF.Round(cursor.Y + metrics.Offset);

        if (left + width > bounds.Right)
        {
            left = MathF.Round(cursor.X - metrics.Offset - width);
        }

        if (top + height > bounds.Bottom)
        {
            top = MathF.Round(cursor.Y - metrics.Offset - height);
        }

        left = Math.Clamp(left, bounds.Left, MathF.Max(bounds.Left, bounds.Right - width));
        top = Math.Clamp(top, bounds.Top, MathF.Max(bounds.Top, bounds.Bottom - height));

        canvas.Save();
        canvas.ResetMatrix();

        Pane(canvas, left, top, width, height, _tipFill.Color, scale, true);

        if (ModernTips)
        {
            _tipFillAA.Style = SKPaintStyle.Fill;
            _tipFillAA.Color = TipAccentColor;
            float bar = MathF.Max(2f, MathF.Round(2.4f * scale));
            canvas.DrawRoundRect(left + MathF.Round(5f * scale), top + MathF.Round(5f * scale), bar,
                metrics.PromptHeight - MathF.Round(10f * scale), bar / 2f, bar / 2f, _tipFillAA);
        }

        _smallText.Draw(canvas, title, left + metrics.PadLeft + accent, top + metrics.Baseline, TipTextColor, scale);

        if (rows.Count > 0)
        {
            if (ModernTips)
            {
                _tipFillAA.Style = SKPaintStyle.Stroke;
                _tipFillAA.StrokeWidth = 1f;
                _tipFillAA.Color = _tipStroke.Color.WithAlpha(150);
                canvas.DrawLine(left + metrics.PadLeft, top + metrics.PromptHeight - 0.5f,
                    left + width - metrics.PadLeft, top + metrics.PromptHeight - 0.5f, _tipFillAA);
            }
            else
            {
                canvas.DrawLine(left + 1f, top + metrics.PromptHeight - 0.5f,
                    left + width - 1f, top + metrics.PromptHeight - 0.5f, _tipStroke);
            }
        }

        // Moved up by 3 pixels at scale because rowHeight is 78 percent of a prompt row, so the
        // text sits centered in the shorter rows.
        float baseline = top + metrics.PromptHeight + metrics.Gap + metrics.Baseline - MathF.Round(3f * scale);

        foreach ((string label, string value) in rows)
        {
            _smallText.Draw(canvas, label, left + metrics.PadLeft, baseline, TipTextColor.WithAlpha(170), scale);
            _smallText.Draw(canvas, value, left + metrics.PadLeft + valueColumn, baseline, TipTextColor, scale);
            baseline += rowHeight;
        }

        canvas.Restore();
    }

    /// <summary>Draws the selection-cycling badge, two stacked cards above and right of the cursor.</summary>
    public void DrawCyclingBadge(SKCanvas canvas, float x, float y)
    {
        SKMatrix matrix = canvas.TotalMatrix;
        float scale = MathF.Max(MathF.Abs(matrix.ScaleX), 0.25f);
        SKPoint cursor = matrix.MapPoint(x, y);

        float Px(float value) => MathF.Round(value * scale);

        float left = MathF.Round(cursor.X) + Px(12f);
        float top = MathF.Round(cursor.Y) - Px(24f);
        float cardWidth = Px(10f);
        float cardHeight = Px(7f);
        float step = Px(4f);

        canvas.Save();
        canvas.ResetMatrix();

        using SKPaint fill = new() { IsAntialias = false, Style = SKPaintStyle.Fill, Color = _tipFill.Color };
        using SKPaint stroke = new()
        {
            IsAntialias = false,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = MathF.Max(1f, MathF.Round(scale)),
            Color = CrosshairColor
        };

        // The back card is drawn first at depth 1, offset by step, so the front card at depth 0
        // covers it.
        foreach (float depth in new[] { 1f, 0f })
        {
            float cardLeft = left + step * depth;
            float cardTop = top + step * depth;
            canvas.DrawRect(cardLeft, cardTop, cardWidth, cardHeight, fill);
            canvas.DrawRect(cardLeft + 0.5f, cardTop + 0.5f, cardWidth, cardHeight, stroke);
        }

        canvas.Restore();
    }

    private void DrawTextPane(SKCanvas canvas, string text, float x, float y, float width, float height, TipMetrics metrics)
    {
        Pane(canvas, x, y, width, height, _tipFill.Color, metrics.Scale, true);
        _smallText.Draw(canvas, text, x + metrics.PadLeft, y + metrics.Baseline, TipTextColor, metrics.Scale);
    }

    /// <summary>Draws one typed field: its face, the focused text's highlight, the text and its padlock.</summary>
    private void DrawField(SKCanvas canvas, DynamicInputField field, float x, float y, float width, TipMetrics metrics)
    {
        float height = FieldHeight(metrics);

        if (ModernTips)
        {
            Pane(canvas, x, y, width, height, field.Focused ? TipFieldColor : TipBackgroundColor, metrics.Scale, true);
        }
        else
        {
            using SKPaint face = new() { IsAntialias = false, Color = field.Focused ? TipFieldColor : TipBackgroundColor };
            canvas.DrawRect(x, y, width, height, face);
        }

        SKColor textColor = TipTextColor;
        // The 1 skips the border pixel, so the text starts inside the frame.
        float textLeft = x + 1f + metrics.FieldPadLeft;

        // An empty focused field gets no highlight plate, since there is no text for it to sit
        // behind.
        if (field.Focused && field.Text.Length > 0)
        {
            float textWidth = MathF.Ceiling(_smallText.Measure(field.Text, metrics.Scale));

            if (ModernTips)
            {
                float inset = MathF.Round(3.5f * metrics.Scale);
                float pad = MathF.Round(2f * metrics.Scale);
                _tipFillAA.Style = SKPaintStyle.Fill;
                _tipFillAA.Color = TipAccentColor;
                canvas.DrawRoundRect(textLeft - pad, y + inset, textWidth + 2f * pad, height - 2f * inset, pad, pad, _tipFillAA);
            }
            else
            {
                using SKPaint selection = new() { IsAntialias = false, Color = TipAccentColor };
                // The classic highlight is inset 2 at the top and ends above the bottom border, so
                // it stays within the field's frame.
                canvas.DrawRect(textLeft, y + 2f, textWidth, height - 3f - MathF.Round(3f * metrics.Scale), selection);
            }

            textColor = TipAccentTextColor;
        }

        // Classic fields always get a border. Modern ones are outlined in the accent only when
        // focused, since the pane already drew their frame.
        if (!ModernTips)
        {
            canvas.DrawRect(x + 0.5f, y + 0.5f, width - 1f, height - 1f, _tipStroke);
        }
        else if (field.Focused)
        {
            float radius = MathF.Round(4f * metrics.Scale);
            _tipFillAA.Style = SKPaintStyle.Stroke;
            _tipFillAA.StrokeWidth = 1f;
            _tipFillAA.Color = TipAccentColor;
            canvas.DrawRoundRect(x + 0.5f, y + 0.5f, width - 1f, height - 1f, radius, radius, _tipFillAA);
        }

        _smallText.Draw(canvas, field.Text, textLeft, y + metrics.Baseline, textColor, metrics.Scale);

        if (field.Locked)
        {
            // The padlock sits at the right, inside the border and padding, in the room FieldWidth
            // set aside for it.
            DrawLock(canvas, x + width - 1f - metrics.FieldPadLeft - metrics.LockWidth, y, metrics.LockWidth, height, metrics.Scale);
        }
    }

    /// <summary>Draws the prompt's options icon: a chevron, or a small button with a down arrow.</summary>
    private void DrawOptionsIcon(SKCanvas canvas, float x, float y, float size)
    {
        if (ModernTips)
        {
            _tipFillAA.Style = SKPaintStyle.Stroke;
            _tipFillAA.StrokeWidth = MathF.Max(1.2f, size / 7f);
            _tipFillAA.StrokeCap = SKStrokeCap.Round;
            _tipFillAA.Color = TipTextColor.WithAlpha(190);

            float cx = x + size / 2f;
            float cy = y + size / 2f;
            float chevronArm = size * 0.32f;

            canvas.DrawLine(cx - chevronArm, cy - chevronArm / 2f, cx, cy + chevronArm / 2f, _tipFillAA);
            canvas.DrawLine(cx + chevronArm, cy - chevronArm / 2f, cx, cy + chevronArm / 2f, _tipFillAA);
            // The cap goes back to Butt because _tipFillAA is shared and other strokes expect
            // square ends.
            _tipFillAA.StrokeCap = SKStrokeCap.Butt;
            return;
        }

        using SKPaint face = new() { IsAntialias = false, Style = SKPaintStyle.Fill, Color = new SKColor(243, 243, 243) };

        canvas.DrawRect(x, y, size, size, face);

        face.Color = new SKColor(171, 171, 171);
        canvas.DrawRect(x, y, size, 1f, face);
        canvas.DrawRect(x, y, 1f, size, face);

        face.Color = new SKColor(123, 123, 123);
        canvas.DrawRect(x, y + size - 1f, size, 1f, face);
        canvas.DrawRect(x + size - 1f, y, 1f, size, face);

        float mid = x + MathF.Floor(size / 2f);
        float inner = size - 2f;

        face.Color = new SKColor(150, 150, 150);
        canvas.DrawRect(mid, y + 1f, 1f, MathF.Round(inner * 0.7f), face);

        float tip = y + 1f + MathF.Round(inner * 0.7f);
        float arm = MathF.Max(2f, MathF.Round(inner * 0.3f));

        using SKPaint arrow = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            Color = new SKColor(120, 120, 120)
        };

        canvas.DrawLine(mid + 0.5f - arm, tip - arm, mid + 0.5f, tip, arrow);
        canvas.DrawLine(mid + 0.5f + arm, tip - arm, mid + 0.5f, tip, arrow);

        face.Color = new SKColor(190, 190, 190);
        canvas.DrawRect(x + 2f, y + size - 3f, size - 4f, 2f, face);
    }

    /// <summary>Draws the closed padlock of a locked field.</summary>
    private void DrawLock(SKCanvas canvas, float x, float y, float width, float height, float scale)
    {
        float bodyHeight = MathF.Round(5.6f * scale);
        float bodyTop = y + MathF.Round((height - bodyHeight) / 2f + 2f * scale);

        _lockPaint.Color = LockColor;
        _lockPaint.Style = SKPaintStyle.Fill;
        canvas.DrawRect(x, bodyTop, width, bodyHeight, _lockPaint);

        _lockPaint.Style = SKPaintStyle.Stroke;
        _lockPaint.StrokeWidth = MathF.Max(1f, MathF.Round(scale));

        // The shackle's radius is reduced by the stroke width so the stroked arc stays within the
        // lock's width.
        float radius = width / 2f - _lockPaint.StrokeWidth;
        float cx = x + width / 2f;

        using SKPath shackle = new();

        shackle.MoveTo(cx - radius, bodyTop);
        shackle.LineTo(cx - radius, bodyTop - radius);
        // The arc starts at 180 degrees (the left) and sweeps 180 through the top, joining the
        // left leg to the right side.
        shackle.ArcTo(new SKRect(cx - radius, bodyTop - 2f * radius, cx + radius, bodyTop), 180f, 180f, false);
        canvas.DrawPath(shackle, _lockPaint);
    }

    /// <summary>Draws the model-space UCS icon: X and Y arrows with their labels and a square at the origin.</summary>
    public void DrawUcsIcon(SKCanvas canvas, float x, float y)
    {
        const float Arm = 36f;
        const float Head = 6f;
        const float Spread = Head * 0.6f;

        _axisStroke.Color = CrosshairColor.WithAlpha(210);
        _axisLabel.Color = CrosshairColor.WithAlpha(230);

        x = MathF.Floor(x) + 0.5f;
        y = MathF.Floor(y) + 0.5f;

        canvas.DrawLine(x, y, x + Arm, y, _axisStroke);
        canvas.DrawLine(x + Arm, y, x + Arm - Head, y - Spread, _axisStroke);
        canvas.DrawLine(x + Arm, y, x + Arm - Head, y + Spread, _axisStroke);

        canvas.DrawLine(x, y, x, y - Arm, _axisStroke);
        canvas.DrawLine(x, y - Arm, x - Spread, y - Arm + Head, _axisStroke);
        canvas.DrawLine(x, y - Arm, x + Spread, y - Arm + Head, _axisStroke);

        canvas.DrawRect(x - 3f, y - 3f, 6f, 6f, _axisStroke);

        canvas.DrawText(Overlay_Renderer_Texts.XAxisLabel, x + Arm + 4f, y + 4f, _axisLabel);
        canvas.DrawText(Overlay_Renderer_Texts.YAxisLabel, x - 4f, y - Arm - 5f, _axisLabel);
    }

    /// <summary>Draws a small X at the start point of an operation.</summary>
    public void DrawStartMark(SKCanvas canvas, float x, float y)
    {
        using SKPaint paint = new()
        {
            Color = CrosshairColor,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f
        };

        canvas.DrawLine(x - StartMarkHalfSize, y - StartMarkHalfSize, x + StartMarkHalfSize, y + StartMarkHalfSize, paint);
        canvas.DrawLine(x - StartMarkHalfSize, y + StartMarkHalfSize, x + StartMarkHalfSize, y - StartMarkHalfSize, paint);
    }

    /// <summary>Draws a red map pin whose tip sits at <paramref name="x"/>, <paramref name="y"/>.</summary>
    public void DrawGeoMarker(SKCanvas canvas, float x, float y)
    {
        using SKPaint fill = new() { Color = new SKColor(217, 48, 37), IsAntialias = true };
        using SKPaint outline = new()
        {
            Color = SKColors.White,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f
        };
        using SKPath pin = new();

        pin.MoveTo(x, y);
        pin.LineTo(x - 5.4f, y - 9.6f);
        // The arc sweeps 240 degrees, the round head of the pin, and Close draws the right edge
        // back down to the tip.
        pin.ArcTo(new SKRect(x - 6f, y - 18f, x + 6f, y - 6f), 150f, 240f, false);
        pin.Close();

        canvas.DrawPath(pin, fill);
        canvas.DrawPath(pin, outline);

        using SKPaint dot = new() { Color = SKColors.White, IsAntialias = true };

        canvas.DrawCircle(x, y - 12f, 2f, dot);
    }

    private static SKPaint LogoPaint() => new()
    {
        IsAntialias = true,
        TextSize = 13f,
        Typeface = SKTypeface.FromFamilyName(null, SKFontStyle.Bold),
        Color = SKColors.White
    };

    private static SKPaint CreditPaint() => new()
    {
        IsAntialias = true,
        TextSize = 10f,
        Typeface = SKTypeface.Default,
        Color = new SKColor(32, 32, 32)
    };

    /// <summary>
    /// Lays out the map imagery's logo and credit line in the bottom-right corner, moving both up
    /// (at most eight times) above any of the <paramref name="obstacles"/> they would overlap.
    /// </summary>
    public static MapAttributionLayout LayoutMapAttribution(float width, float height, string attribution,
        IReadOnlyList<SKRect>? obstacles = null)
    {
        MapAttributionLayout layout = LayoutMapAttributionAt(width, height, height, attribution);

        // Capped at eight passes, so obstacles stacked above one another cannot make it loop
        // forever.
        for (int pass = 0; pass < 8 && obstacles is { Count: > 0 }; pass++)
        {
            SKRect bounds = layout.Bounds;
            List<SKRect> hits = obstacles
                .Where(obstacle => obstacle.Width > 0 && obstacle.Height > 0 && obstacle.IntersectsWith(bounds))
                .ToList();

            if (hits.Count == 0)
            {
                break;
            }

            // Moves up to just above the highest-topped obstacle hit, leaving a 2-pixel gap.
            float bottom = hits.Min(hit => hit.Top) - 2f;

            // The move is abandoned if it would push the box above the top of the view, and the
            // last layout is kept.
            if (bottom - (bounds.Bottom - bounds.Top) < 0)
            {
                break;
            }

            layout = LayoutMapAttributionAt(width, height, bottom, attribution);
        }

        return layout;
    }

    private static MapAttributionLayout LayoutMapAttributionAt(float width, float height, float bottom, string attribution)
    {
        using SKPaint logoPaint = LogoPaint();
        using SKPaint creditPaint = CreditPaint();

        bool compact = width < 200f;
        float logoWidth = compact ? logoPaint.MeasureText(Overlay_Renderer_Texts.LogoText) + 4f : 105f;
        float logoHeight = compact ? 18f : 22f;
        float margin = compact ? 4f : 10f;
        string credit = attribution.Trim();
        // The credit's room is at least 40 pixels, however narrow the view.
        float maxCreditWidth = Math.Max(width - logoWidth - 2f * margin - 16f, 40f);

        // Each pass cuts five characters and adds the truncation mark, so a long credit shrinks
        // until it fits. It stops at four characters so it never goes below zero.
        while (credit.Length > 4 && creditPaint.MeasureText(credit) > maxCreditWidth)
        {
            credit = credit.Substring(0, credit.Length - 5) + Overlay_Renderer_Texts.TruncationMark;
        }

        float creditWidth = credit.Length > 0 ? creditPaint.MeasureText(credit) + 12f : 0f;
        SKRect creditRect = creditWidth > 0
            ? new SKRect(width - 2f - creditWidth, bottom - 18f, width - 2f, bottom - 2f)
            : SKRect.Empty;
        // The logo sits left of the credit when there is one, or against the right edge when there
        // is none.
        float logoRight = (creditWidth > 0 ? creditRect.Left : width) - margin;
        float logoBottom = bottom - (compact ? 2f : 5f);
        SKRect logo = new(logoRight - logoWidth, logoBottom - logoHeight, logoRight, logoBottom);
        SKRect bounds = new(logo.Left - margin, logo.Top - (compact ? 0f : 10f), width, bottom);

        return new MapAttributionLayout(bounds, logo, compact, creditRect, credit);
    }

    /// <summary>Draws the map imagery's logo and credit line; returns the area they cover.</summary>
    public SKRect DrawMapAttribution(SKCanvas canvas, float width, float height, string attribution,
        bool onDarkImagery, IReadOnlyList<SKRect>? obstacles = null)
    {
        MapAttributionLayout layout = LayoutMapAttribution(width, height, attribution, obstacles);

        if (layout.CreditText.Length > 0)
        {
            using SKPaint plate = new() { Color = SKColors.White.WithAlpha(200) };
            using SKPaint text = CreditPaint();

            canvas.DrawRect(layout.Credit, plate);
            canvas.DrawText(layout.CreditText, layout.Credit.Left + 6f, layout.Credit.Bottom - 5f, text);
        }

        if (layout.LogoAsText)
        {
            using SKPaint logo = LogoPaint();
            using SKPaint halo = new()
            {
                IsAntialias = true,
                TextSize = 13f,
                Typeface = logo.Typeface,
                Color = SKColors.Black.WithAlpha(150),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 2.5f
            };

            canvas.DrawText(Overlay_Renderer_Texts.LogoText, layout.Logo.Left + 2f, layout.Logo.Bottom - 4f, halo);
            canvas.DrawText(Overlay_Renderer_Texts.LogoText, layout.Logo.Left + 2f, layout.Logo.Bottom - 4f, logo);
        }
        else
        {
            using SKPaint image = new() { IsAntialias = true, FilterQuality = SKFilterQuality.High };

            canvas.DrawImage(GoogleMapsLogo.Image(onDarkImagery), layout.Logo, image);
        }

        return layout.Bounds;
    }

    /// <summary>Draws the paper-space UCS icon: a right triangle with the X and Y labels.</summary>
    public void DrawPaperUcsIcon(SKCanvas canvas, float x, float y, SKColor color)
    {
        const float Arm = 30f;

        _axisStroke.Color = color.WithAlpha(220);
        _axisLabel.Color = color.WithAlpha(230);

        x = MathF.Floor(x) + 0.5f;
        y = MathF.Floor(y) + 0.5f;

        using SKPath triangle = new();

        triangle.MoveTo(x, y);
        triangle.LineTo(x + Arm, y);
        triangle.LineTo(x, y - Arm);
        triangle.Close();

        canvas.DrawPath(triangle, _axisStroke);
        canvas.DrawText(Overlay_Renderer_Texts.XAxisLabel, x + Arm + 4f, y + 4f, _axisLabel);
        canvas.DrawText(Overlay_Renderer_Texts.YAxisLabel, x - 4f, y - Arm - 5f, _axisLabel);
    }

    /// <summary>Draws the sheet's printable area as a dashed rectangle on the whole-pixel grid.</summary>
    public void DrawPrintableArea(SKCanvas canvas, SKRect rect, SKColor color)
    {
        using SKPaint paint = new()
        {
            IsAntialias = false,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            Color = color,
            PathEffect = SKPathEffect.CreateDash(new float[] { 4, 3 }, 0)
        };

        canvas.DrawRect(new SKRect(MathF.Floor(rect.Left) + 0.5f, MathF.Floor(rect.Top) + 0.5f,
            MathF.Floor(rect.Right) + 0.5f, MathF.Floor(rect.Bottom) + 0.5f), paint);
    }

    /// <summary>Outlines the active layout viewport with a thick border.</summary>
    public void DrawActiveViewport(SKCanvas canvas, SKRect rect, SKColor color)
    {
        using SKPaint paint = new()
        {
            IsAntialias = false,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 3f,
            Color = color
        };

        canvas.DrawRect(rect, paint);
    }

    /// <summary>Draws the live lasso selection as a washed, outlined polygon.</summary>
    public void DrawSelectionLasso(SKCanvas canvas, IReadOnlyList<SKPoint> points, SelectionBoxMode mode)
    {
        if (points.Count < 2)
        {
            return;
        }

        using SKPath path = new();

        path.AddPoly(points.ToArray(), true);
        ApplySelectionStyle(mode);
        canvas.DrawPath(path, _selectionFill);
        canvas.DrawPath(path, _selectionStroke);
    }

    /// <summary>
    /// Sets the selection paints: the mode's wash at <see cref="SelectionAreaOpacity"/> (clear when
    /// <see cref="SelectionArea"/> is off) and a lighter border, dashed for a crossing selection.
    /// </summary>
    private void ApplySelectionStyle(SelectionBoxMode mode)
    {
        SKColor color = mode == SelectionBoxMode.Window ? WindowAreaColor : CrossingAreaColor;
        // Opacity 0 to 100 maps to an alpha of 0 to 255 through 2.55. Out-of-range settings are
        // clamped first, so the byte cast cannot wrap.
        byte alpha = SelectionArea ? (byte)Math.Round(Math.Clamp(SelectionAreaOpacity, 0, 100) * 2.55) : (byte)0;

        _selectionFill.Color = color.WithAlpha(alpha);
        _selectionStroke.Color = Lighten(color, 0.35f);
        _selectionStroke.PathEffect = mode == SelectionBoxMode.Window ? null : _crossingDash;
    }

    /// <summary>
    /// Each channel moves the given fraction toward 255. At 0.35, a channel of 100 becomes 100 +
    /// 155 * 0.35 = 154.
    /// </summary>
    private static SKColor Lighten(SKColor color, float amount) => new(
        (byte)(color.Red + (255 - color.Red) * amount),
        (byte)(color.Green + (255 - color.Green) * amount),
        (byte)(color.Blue + (255 - color.Blue) * amount));

    /// <summary>Draws the live rectangular selection between <paramref name="start"/> and <paramref name="end"/>.</summary>
    public void DrawSelectionBox(SKCanvas canvas, SKPoint start, SKPoint end, SelectionBoxMode mode)
    {
        // Sorted so dragging in any direction gives a rectangle of positive size.
        SKRect rect = new(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y),
            Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));

        ApplySelectionStyle(mode);
        canvas.DrawRect(rect, _selectionFill);
        canvas.DrawRect(rect, _selectionStroke);
    }

    public void Dispose()
    {
        _crosshair.Dispose();
        _gridMinor.Dispose();
        _gridMajor.Dispose();
        _gridAxis.Dispose();
        _gridBit.Dispose();
        _gridLine.Dispose();
        _axisStroke.Dispose();
        _axisLabel.Dispose();
        _selectionFill.Dispose();
        _selectionStroke.Dispose();
        _snapMarker.Dispose();
        _rubberBand.Dispose();
        _previewStroke.Dispose();
        _shapeStroke.Dispose();
        _shapeDash.Dispose();
        _previewDash.Dispose();
        _dotted.Dispose();
        _dotDash.Dispose();
        _tipFill.Dispose();
        _tipStroke.Dispose();
        _lockPaint.Dispose();
        _trackingStroke.Dispose();
        _vectorDash.Dispose();
        _cursorDash.Dispose();
        _smallText.Dispose();
        _crossingDash.Dispose();
        _rubberBandDash.Dispose();
        _tipFillAA.Dispose();
        _outline.Dispose();
        _removalDash.Dispose();
        _shadowBlurFilter?.Dispose();
    }

    /// <summary>The floating tips' measures in device pixels, rounded at the given scale.</summary>
    private readonly record struct TipMetrics(float Scale)
    {
        /// <summary>
        /// Rounding half away from zero keeps every measure on whole device pixels, so panes and
        /// text land on pixel edges. For example, 23.2 at scale 1.5 is 34.8, which rounds to 35.
        /// </summary>
        private float Px(float value) => MathF.Round(value * Scale, MidpointRounding.AwayFromZero);

        public float PromptHeight => Px(23.2f);
        public float FieldHeight => Px(20.8f);
        public float PadLeft => Px(4.8f);
        public float PadRight => Px(6.4f);
        public float Baseline => Px(14f);
        /// <summary>
        /// The gap is never under 2 pixels, even at the 0.25 minimum scale.
        /// </summary>
        public float Gap => MathF.Max(2f, Px(2.4f));
        public float Offset => Px(TipOffset);
        public float IconSize => Px(9.6f);
        public float IconGap => Px(20f);
        public float IconRight => Px(4f);
        public float FieldPadLeft => Px(4f);
        public float FieldPadRight => Px(9.6f);
        public float FieldMin => Px(48f);
        public float LockWidth => Px(8f);
    }

    /// <summary>Where the map imagery's logo and credit line go, and the area they cover together.</summary>
    public sealed record MapAttributionLayout(SKRect Bounds, SKRect Logo, bool LogoAsText, SKRect Credit, string CreditText);
}
