namespace JalteTia.App.Controls;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Cryptography.Anatomy;

public enum CompassPart
{
    None,
    Home,
    Face,
    North,
    East,
    South,
    West,
    Ring,
    Pill,
}

public sealed class NavigationCompass : Control
{
    private const double RingRadius = 58;
    private static readonly IBrush Halo = new SolidColorBrush(Color.FromRgb(0x48, 0x50, 0x5C), 1);
    private static readonly IBrush HaloHot = new SolidColorBrush(Color.FromRgb(0x5C, 0x67, 0x7C), 1);
    private static readonly IPen DiscRim = new Pen(new SolidColorBrush(Color.FromRgb(0x5C, 0x65, 0x72), 1), 1);
    private static readonly IBrush LetterDim = new SolidColorBrush(Color.FromRgb(0xC8, 0xCC, 0xD2), 1);
    private static readonly IBrush LetterHot = Brushes.White;
    private static readonly IBrush GemMid = new SolidColorBrush(Color.FromRgb(0x9A, 0x9E, 0xA4), 1);
    private static readonly IBrush GemLight = new SolidColorBrush(Color.FromRgb(0xB8, 0xBC, 0xC2), 1);
    private static readonly IPen GemEdge = new Pen(new SolidColorBrush(Color.FromRgb(0x6C, 0x70, 0x76), 1), 1);
    private static readonly IBrush GemShade = new SolidColorBrush(Color.FromRgb(0x30, 0x34, 0x3A), 1);
    private static readonly IBrush PillBack = new SolidColorBrush(Color.FromArgb(0xD0, 0x3A, 0x40, 0x4A), 1);
    private static readonly IBrush High = new SolidColorBrush(Color.FromArgb(0x60, 0x80, 0x88, 0x96), 1);

    private CompassPart _hover;
    private Point? _grab;
    private CompassPart _grabPart;
    private double _grabAngle;
    private double _grabBase;
    private bool _dragging;
    private double _twist;
    private double _northAngle;
    private bool _showCompass;

    public NavigationCompass()
    {
        _showCompass = true;
        _inactiveOpacity = 0.5;
        _scale = 1;
        _snapOnDrag = true;
        ClipToBounds = false;
        Cursor = new Cursor(StandardCursorType.Hand);
        Resize();
    }

    /// <summary>The view's twist in radians.</summary>
    public double Twist { get => _twist; set { _twist = value; InvalidateVisual(); } }

    /// <summary>World north on screen, radians counter-clockwise. Shifts every
    /// compass letter and the snap angles by the same amount.</summary>
    public double NorthAngle { get => _northAngle; set { _northAngle = value; InvalidateVisual(); } }

    /// <summary>Whether the letter ring (N/S/E/W) is drawn at all.</summary>
    public bool ShowCompass { get => _showCompass; set { _showCompass = value; InvalidateVisual(); } }

    private double _inactiveOpacity;

    /// <summary>Opacity while the pointer is elsewhere. Once the pointer sits on the
    /// compass, or while it is dragged, it is drawn at full strength.</summary>
    public double InactiveOpacity
    {
        get => _inactiveOpacity;
        set
        {
            _inactiveOpacity = Math.Clamp(value, 0, 1);
            // Keeps the displayed opacity consistent with the current hover and drag state at
            // once, using the same rule as SetHover.
            Opacity = _hover == CompassPart.None && !_dragging ? _inactiveOpacity : 1;
        }
    }

    private double _scale;

    /// <summary>Size multiplier for the whole compass.</summary>
    public double Scale
    {
        get => _scale;
        set
        {
            // The range 0.4 to 2 keeps hit areas usable. Every geometry value is multiplied by
            // this scale.
            _scale = Math.Clamp(value, 0.4, 2);
            Resize();
            InvalidateVisual();
        }
    }

    private bool _snapOnDrag;

    /// <summary>Whether releasing a drag close to a quarter turn snaps the view
    /// onto it.</summary>
    public bool SnapOnDrag { get => _snapOnDrag; set => _snapOnDrag = value; }

    /// <summary>Twist in radians along with whether the change is final
    /// (drag release or a click on a part).</summary>
    public event Action<double, bool>? TwistRequested;

    public event Action? HomeRequested;
    public event Action? FaceClicked;
    public event Action<Control>? CoordinateMenuRequested;

    private double Ring => RingRadius * _scale;

    /// <summary>
    /// A margin of 14 units takes in the halo stroke and the rim at Ring + 4.5.
    /// </summary>
    private Point Center => new(Ring + 14 * _scale, Ring + 14 * _scale);

    private Rect FaceRect => Circle(Center, 50 * _scale, 50 * _scale);

    private Rect HomeRect => Circle(Center + new Point(-Ring + 2 * _scale, -Ring + 2 * _scale), 20 * _scale, 20 * _scale);

    /// <summary>The coordinate indicator below the compass; its caption sits inside.</summary>
    public Rect PillRect => Circle(Center + new Point(0, Ring + 28 * _scale), 56 * _scale, 18 * _scale);

    private static Rect Circle(Point c, double w, double h) => new(c.X - w / 2, c.Y - h / 2, w, h);

    private void Resize()
    {
        Width = 2 * (Ring + 14 * _scale);
        // The extra 26 units of height make room for the pill below the ring. At scale 1 this
        // gives a width of 144 and a height of 170.
        Height = Width + 26 * _scale;
    }

    /// <summary>Screen angle of a compass letter in radians, counter-clockwise,
    /// with East at +x the way the marks are laid out on the ring.</summary>
    private double LetterAngle(CompassPart letter)
    {
        double baseAngle = letter switch
        {
            CompassPart.East => -Math.PI / 2,
            CompassPart.South => Math.PI,
            CompassPart.West => Math.PI / 2,
            _ => 0,
        };
        // The twist and the world's north shift every letter by the same amount.
        return Math.PI / 2 + _twist + _northAngle + baseAngle;
    }

    public Point LetterPosition(CompassPart letter)
    {
        double a = LetterAngle(letter);
        // The y term is negated because screen y grows downward while the angles are
        // counter-clockwise.
        return Center + new Point(Math.Cos(a) * Ring, -Math.Sin(a) * Ring);
    }

    /// <summary>The twist that turns the named direction up.</summary>
    public double TwistFor(CompassPart letter) => _twist + Math.PI / 2 - LetterAngle(letter);

    public CompassPart PartAt(Point p)
    {
        // The order of the tests sets the priority where areas overlap. Home sits on the ring's
        // upper-left and the letters on the ring itself, so both are tested before the Ring band.
        if (HomeRect.Contains(p)) return CompassPart.Home;
        if (PillRect.Contains(p)) return CompassPart.Pill;
        if (FaceRect.Contains(p)) return CompassPart.Face;
        if (_showCompass)
            foreach (var letter in new[] { CompassPart.North, CompassPart.East, CompassPart.South, CompassPart.West })
                if (Distance(p, LetterPosition(letter)) <= 11 * _scale) return letter;
        double d = Distance(p, Center);
        // The ring is grabbed in a band 10 units either side of its radius, both scaled. Points
        // inside the face or outside the band return None.
        return d >= Ring - 10 * _scale && d <= Ring + 10 * _scale ? CompassPart.Ring : CompassPart.None;
    }

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Y is flipped so the result is counter-clockwise like LetterAngle. Atan2 gives values in (−π,
    /// π], so the turn measured can jump by 2π when the pointer crosses the left side.
    /// </summary>
    private double Angle(Point p) => Math.Atan2(-(p.Y - Center.Y), p.X - Center.X);

    public override void Render(DrawingContext context)
    {
        var c = Center;
        // The range North to Ring relies on the enum order. Hovering Home, Face or Pill does not
        // light the halo.
        bool active = _hover is >= CompassPart.North and <= CompassPart.Ring || _dragging;

        context.DrawEllipse(null, new Pen(active ? HaloHot : Halo, 9 * _scale, lineCap: PenLineCap.Flat), c, Ring, Ring);
        context.DrawEllipse(null, DiscRim, c, Ring + 4.5 * _scale, Ring + 4.5 * _scale);

        if (_showCompass)
            foreach (var (part, tag) in new (CompassPart, string)[]
            {
                (CompassPart.North, Uoi.Fv()),
                (CompassPart.East, Uoi.alR()),
                (CompassPart.South, Uoi.FU()),
                (CompassPart.West, Uoi.gv()),
            })
            {
                var pos = LetterPosition(part);
                if (_hover == part)
                    context.DrawEllipse(High, null, pos, 10 * _scale, 10 * _scale);
                Text(context, tag, pos, 15 * _scale, _hover == part ? LetterHot : LetterDim, FontWeight.SemiBold);
            }

        // The geometry follows the twist; the letters stay upright.
        using (context.PushTransform(
            Matrix.CreateTranslation(-c.X, -c.Y) *
            Matrix.CreateRotation(-_twist) *
            Matrix.CreateTranslation(c.X, c.Y)))
        {
            context.DrawRectangle(
                _hover == CompassPart.Face ? GemLight : GemMid,
                GemEdge, FaceRect, 2, 2);
            Text(context, Uoi.alr(), c, 9 * _scale, GemShade, FontWeight.SemiBold);
        }

        DrawHouse(context, HomeRect, _hover == CompassPart.Home);

        var pill = PillRect;
        context.DrawRectangle(
            _hover == CompassPart.Pill ? HaloHot : PillBack,
            DiscRim, pill, pill.Height / 2, pill.Height / 2);
        Text(context, Uoi.alS(), pill.Center, 10.5 * _scale, LetterDim, FontWeight.Regular);
    }

    private static void Text(DrawingContext context, string text, Point at, double size, IBrush brush, FontWeight weight)
    {
        var t = new FormattedText(text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, weight, FontStretch.Normal),
            size, brush);
        context.DrawText(t, new Point(at.X - t.Width / 2, at.Y - t.Height / 2));
    }

    /// <summary>Draws the house glyph on a 13-unit grid centred in the button,
    /// scaled with the compass.</summary>
    private void DrawHouse(DrawingContext context, Rect r, bool hot)
    {
        if (hot) context.DrawRectangle(High, null, r, 3, 3);
        double gridScale = _scale;
        Pen pen = new Pen(hot ? LetterHot : LetterDim, 1.3 * gridScale, lineCap: PenLineCap.Flat);
        Point center = r.Center;
        Point p(double gx, double gy) => new(center.X + gx * gridScale, center.Y + gy * gridScale);

        context.DrawLine(pen, p(-6.5, 0.5), p(0, -6));
        context.DrawLine(pen, p(0, -6), p(6.5, 0.5));
        context.DrawLine(pen, p(-4.5, -1), p(-4.5, 6));
        context.DrawLine(pen, p(-4.5, 6), p(4.5, 6));
        context.DrawLine(pen, p(4.5, 6), p(4.5, -1));
        context.DrawLine(pen, p(-1.2, 6), p(-1.2, 2.5));
        context.DrawLine(pen, p(1.2, 6), p(1.2, 2.5));
        context.DrawLine(pen, p(-1.2, 2.5), p(1.2, 2.5));
    }

    private void SetHover(CompassPart part)
    {
        // Returns early so that hovering over the same part does not reset the tooltip and redraw
        // on every move.
        if (_hover == part) return;
        _hover = part;
        Opacity = _hover == CompassPart.None && !_dragging ? _inactiveOpacity : 1;
        ToolTip.SetTip(this, part switch
        {
            CompassPart.Home => Uoi.als(),
            CompassPart.Face => Uoi.alT(),
            CompassPart.North => Uoi.alt(),
            CompassPart.East => Uoi.alU(),
            CompassPart.South => Uoi.alu(),
            CompassPart.West => Uoi.alV(),
            CompassPart.Ring => Uoi.alv(),
            CompassPart.Pill => Uoi.alW(),
            _ => null,
        });
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);

        // Only North to Ring can be dragged, going by the enum order. Home, Face and Pill only
        // react to a click, so changing the order of CompassPart changes which parts are
        // draggable.
        if (_grab is { } grab && (_grabPart is >= CompassPart.North and <= CompassPart.Ring))
        {
            // Movement up to 3 pixels from the press still counts as a click. Past that, the drag
            // sticks until release even if the pointer comes back.
            if (!_dragging && Distance(grab, p) > 3) _dragging = true;
            if (_dragging)
            {
                // The twist is the twist at the press plus the angle swept around the centre since
                // the press. Grabbing anywhere on the ring therefore never makes the view jump.
                TwistRequested?.Invoke(_grabBase + Angle(p) - _grabAngle, false);
                e.Handled = true;
                return;
            }
        }
        SetHover(PartAt(p));
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // During a drag the pointer is captured and can leave the bounds. Keeping the hover stops
        // the control fading mid-drag.
        if (!_dragging) SetHover(CompassPart.None);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var pp = e.GetCurrentPoint(this);
        if (!pp.Properties.IsLeftButtonPressed) return;

        var p = pp.Position;
        _grabPart = PartAt(p);
        if (_grabPart == CompassPart.None) return;

        _grab = p;
        _grabAngle = Angle(p);
        _grabBase = _twist;
        _dragging = false;
        // Capture keeps move and release events coming here while the pointer is outside the
        // control.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_grab == null) return;

        var p = e.GetPosition(this);
        var part = _grabPart;
        bool dragged = _dragging;

        // The grab state is cleared before the events are raised. A handler that triggers another
        // press or release then starts from an idle control.
        _grab = null;
        _grabPart = CompassPart.None;
        _dragging = false;
        e.Pointer.Capture(null);
        e.Handled = true;

        // The drag uses the same base-plus-delta formula as the live move, so the value released
        // is the last value shown, before any snap.
        if (dragged) ReleaseDrag(_grabBase + Angle(p) - _grabAngle);
        else if (PartAt(p) == part) Click(part);
        SetHover(PartAt(p));
    }

    /// <summary>Finishes a turn of the dial at the angle it was released on.</summary>
    /// <remarks>
    /// Snapping is magnetic rather than a rap on the quarter turn: the view settles
    /// on the nearest quarter turn only when the release falls within ten degrees
    /// of it, and otherwise keeps the hand-set angle.
    /// It acts on release alone — the dragged value stays continuous.
    /// </remarks>
    public void ReleaseDrag(double twist)
    {
        if (SnapOnDrag)
        {
            const double q = Math.PI / 2;
            // Quarter turns are compared on screen: NorthAngle is added for the test
            // and removed again, so the result stays a genuine viewport twist.
            double screen = twist + _northAngle;
            // Rounds to the nearest multiple of a quarter turn on screen, e.g. screen 1.65 rad
            // over q 1.5708 gives 1.05, which rounds to 1 and yields 1.5708. The gap of about 4.5
            // degrees is under ten, so the view snaps.
            double snapped = Math.Round(screen / q) * q;
            if (Math.Abs(screen - snapped) < Math.PI / 180 * 10)
                twist = snapped - _northAngle;
        }
        TwistRequested?.Invoke(twist, true);
    }

    public void Click(CompassPart part)
    {
        switch (part)
        {
            case CompassPart.North:
            case CompassPart.East:
            case CompassPart.South:
            case CompassPart.West:
                TwistRequested?.Invoke(TwistFor(part), true);
                break;
            case CompassPart.Home:
                HomeRequested?.Invoke();
                break;
            case CompassPart.Face:
                FaceClicked?.Invoke();
                break;
            case CompassPart.Pill:
                CoordinateMenuRequested?.Invoke(this);
                break;
        }
    }
}
