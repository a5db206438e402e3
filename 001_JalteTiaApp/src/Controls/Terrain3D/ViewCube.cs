using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering;
using JalteTia.Rendering.Gpu.Terrain3D;

namespace JalteTia.App.Controls.Terrain3D;

/// <summary>
/// A small orientation cube over the terrain. It renders the <b>same orbit</b> as the terrain
/// (<see cref="TerrainCamera"/>), turning with it, so what it shows is what the view shows.
///
/// Clicking a face, an edge or a corner looks at the terrain from that direction; a compass
/// letter looks along its heading; the arrows beside a face seen head-on step to the
/// neighbouring face; the roll buttons turn the top view; dragging the ring around the cube
/// turns the view about the vertical axis; the home glyph returns to the default view.
/// </summary>
public sealed class ViewCube : Control, ICustomHitTest
{
    public const double IdleOpacity = 0.55;

    /// <summary>The bearing ring's radius, in the cube's half-widths.</summary>
    private const double CubeGap = 2.15;

    /// <summary>How far below the cube's centre the bearing ring and its letters lie.</summary>
    private const double LetterGap = 1.35;

    /// <summary>
    /// How nearly head-on a face has to be seen to count as the face the view looks at
    /// (about <c>cos(10°)</c>).
    /// </summary>
    private const double FaceFacing = 0.985;

    /// <summary>The six faces, the direction each looks in and the name it reads.</summary>
    private static readonly (int East, int North, int Up, string Name)[] Faces =
    {
        (0, 0, 1, "DoNot.DoNotHandPackHere"),
        (0, 0, -1, "FROM.Below"),
        (0, -1, 0, "DoNot.DoNotWriteHere"),
        (0, 1, 0, "DoNot.DoNotWriteHere"),
        (1, 0, 0, "DoNot.DoNotWriteHere"),
        (-1, 0, 0, "DoNot.DoNotWriteHere"),
    };

    /// <summary>
    /// The four compass letters - north (+N), east (+E), south (-N), west (-E) - each with the
    /// horizontal direction it stands for. They sit out on the ring.
    /// </summary>
    private static readonly (string Lab, int East, int North)[] DirectionLetters =
    {
        ("FROM.Fv", 0, 1),
        ("FROM.alR", 1, 0),
        ("FROM.FU", 0, -1),
        ("FROM.gv", -1, 0),
    };

    public static readonly StyledProperty<double> AzimuthProperty =
        AvaloniaProperty.Register<ViewCube, double>(
            "FROM.aTb",
            defaultValue: 35);

    public static readonly StyledProperty<double> ElevationProperty =
        AvaloniaProperty.Register<ViewCube, double>(
            "FROM.aTC",
            defaultValue: 35);

    static ViewCube()
    {
        AffectsRender<ViewCube>(AzimuthProperty, ElevationProperty);
    }

    /// <summary>Picks an orbit; the view moves to meet it.</summary>
    public event Action<double, double>? ViewChosen;

    /// <summary>Takes the view back to its default.</summary>
    public event Action? HomeChosen;

    /// <summary>The ring is being dragged; carries the new azimuth in degrees.</summary>
    public event Action<double>? AzimuthDragged;

    public ViewCube()
    {
        Width = 144;
        Height = 150;
        // Dimmed until the pointer is over it.
        Opacity = IdleOpacity;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public double Azimuth
    {
        get => GetValue(AzimuthProperty);
        set => SetValue(AzimuthProperty, value);
    }

    public double Elevation
    {
        get => GetValue(ElevationProperty);
        set => SetValue(ElevationProperty, value);
    }

    private ViewCubeRegion? hot;
    private (double Bearing, double Azimuth)? ring;

    /// <summary>What is under the cursor.</summary>
    public ViewCubeRegion? Hovered => hot;

    /// <summary>The name of the face looking in the given direction, or empty.</summary>
    public static string FaceName(int east, int north, int up) =>
        Faces.FirstOrDefault(f => f.East == east && f.North == north && f.Up == up).Name
        ?? String.Empty;

    private TerrainCamera Camera => new()
    {
        Azimuth = Azimuth,
        Elevation = Elevation,
        Distance = 10,
        FieldOfView = 0,
    };

    /// <summary>
    /// The scale is a fifth of the shorter side; at the default 144×150 it is 28.8 px per
    /// half-width.
    /// </summary>
    private double Scale => Math.Min(Bounds.Width, Bounds.Height) * 0.2;

    /// <summary>The cube is set a little high, so the compass sits below it.</summary>
    private Point Center => new(Bounds.Width / 2, Bounds.Height / 2 - Scale * 0.25);

    private Point PointAt(Vec3 p)
    {
        var (right, up, _) = Camera.Basis;
        var center = Center;
        return new Point(
            center.X + p.Dot(right) * Scale,
            center.Y - p.Dot(up) * Scale);
    }

    /// <summary>
    /// Two axes across a face: an up axis (north for the top and bottom faces, up for the
    /// others) and the axis across it.
    /// </summary>
    private static (Vec3 Across, Vec3 Up) SurfaceAxes(Vec3 normal)
    {
        // Top and bottom faces take north as their up, since world up is parallel to their normal
        // and the cross product would vanish.
        var up = Math.Abs(normal.Z) > 0.5 ? new Vec3(0, 1, 0) : new Vec3(0, 0, 1);
        // Crossing up with the normal gives a right-handed axis across the face. For the top face,
        // (0,1,0)×(0,0,1) = (1,0,0), which is east.
        return (up.Cross(normal), up);
    }

    /// <summary>
    /// The face the view looks at head-on, as one coordinate triple, or <c>null</c> when the
    /// view is not close enough to any face's own direction.
    /// </summary>
    public (int East, int North, int Up)? FacingFace
    {
        // The first face within about 10° of the view direction wins. With the faces 90° apart, at
        // most one can qualify.
        get
        {
            var back = Camera.Back;
            foreach (var (east, north, up, _) in Faces)
            {
                if (new Vec3(east, north, up).Dot(back) > FaceFacing)
                    return (east, north, up);
            }

            return null;
        }
    }

    /// <summary>
    /// The hit regions of the visible faces, nine per face, each carrying the direction it
    /// looks from.
    /// </summary>
    public IReadOnlyList<ViewCubeRegion> Regions()
    {
        var back = Camera.Back;
        var regions = new List<ViewCubeRegion>();
        foreach (var (east, north, up, _) in Faces)
        {
            var normal = new Vec3(east, north, up);
            // A face turned away or edge-on gets no regions.
            if (normal.Dot(back) < 0.06)
                continue;

            var (across, upper) = SurfaceAxes(normal);
            // These are cell boundaries across a face running -1..1. The middle cell is 1.2 wide
            // and each edge or corner strip is 0.4 wide.
            double[] steps = { -1, -0.6, 0.6, 1 };
            Vec3 PointInFace(double x, double y) => normal + across * x + upper * y;
            for (var row = 0; row < 3; row++)
            for (var col = 0; col < 3; col++)
            {
                // Each face is three by three: the middle cell is the face, the others its
                // edges and corners.
                var outline = new[]
                {
                    PointAt(PointInFace(steps[col], steps[row])),
                    PointAt(PointInFace(steps[col + 1], steps[row])),
                    PointAt(PointInFace(steps[col + 1], steps[row + 1])),
                    PointAt(PointInFace(steps[col], steps[row + 1])),
                };
                // The cell's offset from the face centre, added to the normal and rounded, gives
                // the direction it looks from. On the top face, where across is east and up is
                // north, the bottom-left cell gives (-1,-1,1), a corner shared with two other
                // faces.
                var at = normal + across * (col - 1) + upper * (row - 1);
                regions.Add(new ViewCubeRegion(
                    ViewCubePart.Cube,
                    ((int)Math.Round(at.X), (int)Math.Round(at.Y), (int)Math.Round(at.Z)),
                    outline,
                    Face: col == 1 && row == 1));
            }
        }

        return regions;
    }

    /// <summary>The four outside corners of a block's face, in screen space.</summary>
    public Point[] FaceOutline(int east, int north, int up)
    {
        var normal = new Vec3(east, north, up);
        var (across, upper) = SurfaceAxes(normal);
        return new[]
        {
            PointAt(normal - across - upper),
            PointAt(normal + across - upper),
            PointAt(normal + across + upper),
            PointAt(normal - across + upper),
        };
    }

    /// <summary>The font size of a face's name.</summary>
    public const double FaceFontSize = 10;

    public static FontWeight FaceWeight => FontWeight.Bold;

    /// <summary>
    /// Each visible face's name, <b>as a shape in its plane:</b> the text, the transform that
    /// lays it on the face, and the outline it covers on screen.
    /// </summary>
    public IReadOnlyList<(string Name, (int East, int North, int Up) Face, Point[] Outline,
        Matrix Transform, FormattedText Text)> Labels()
    {
        var back = Camera.Back;
        var (right, up, _) = Camera.Basis;

        var labels = new List<(string Name, (int East, int North, int Up) Face, Point[] Outline,
            Matrix Transform, FormattedText Text)>();
        foreach (var (east, north, height, name) in Faces)
        {
            var normal = new Vec3(east, north, height);
            // A face seen too obliquely carries no writing.
            if (normal.Dot(back) < 0.2)
            {
                continue;
            }

            var (across, upAcross) = SurfaceAxes(normal);

            var text = new FormattedText(
                name,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(
                    FontFamily.Default,
                    FontStyle.Normal,
                    FaceWeight,
                    FontStretch.Normal),
                FaceFontSize,
                Brushes.Black);

            // The name fills at most 1.6 of the face's 2 units across and 0.55 up.
            var fit = Math.Min(
                1.6 / Math.Max(text.Width, 1),
                0.55 / Math.Max(text.Height, 1)) * Scale;
            // Screen y grows downward, so the world up component is negated when mapped to screen.
            var acrossAmount = new Vector(across.Dot(right), -across.Dot(up)) * fit;
            var upAmount = new Vector(upAcross.Dot(right), -upAcross.Dot(up)) * fit;

            var centre = PointAt(normal);
            // The origin is shifted half the text's width back along the face and half its height
            // up, so the text's centre lands on the face centre.
            var origin = centre - acrossAmount * (text.Width / 2) + upAmount * (text.Height / 2);
            // The second axis is negated because text rows grow downward while the face's up axis
            // points up the screen.
            var matrix = new Matrix(
                acrossAmount.X, acrossAmount.Y,
                -upAmount.X, -upAmount.Y,
                origin.X, origin.Y);

            var outline = new[]
            {
                new Point(0, 0).Transform(matrix),
                new Point(text.Width, 0).Transform(matrix),
                new Point(text.Width, text.Height).Transform(matrix),
                new Point(0, text.Height).Transform(matrix),
            };

            labels.Add((name, (east, north, height), outline, matrix, text));
        }

        return labels;
    }

    // The bearing ring is drawn as a circle of 64 segments.
    private const int CircleSegments = 64;

    /// <summary>The screen point of the ring at a bearing (in degrees from north).</summary>
    public Point RingPointAt(double bearing) =>
        PointAt(Math.Sin(bearing * Math.PI / 180), Math.Cos(bearing * Math.PI / 180));

    /// <summary>A point on the ring's plane, below the cube, from an east and a north component.</summary>
    private Point PointAt(double east, double north) =>
        PointAt(new Vec3(east * CubeGap, north * CubeGap, -LetterGap));

    /// <summary>The four compass letters on the ring, each with the direction it looks along.</summary>
    public IReadOnlyList<(string Text, Point At, (int East, int North, int Up) To)> CompassLetters() =>
        [.. DirectionLetters.Select(ToCompassLetter)];

    private (string Text, Point At, (int East, int North, int Up) To) ToCompassLetter(
        (string Lab, int East, int North) letter) =>
        (letter.Lab, PointAt(letter.East, letter.North), (letter.East, letter.North, 0));

    /// <summary>The bearing, in degrees from north, of a screen point on the ring's plane.</summary>
    public double RingBearing(Point p) => RingBearing(p, Camera);

    private double RingBearing(Point b, TerrainCamera c)
    {
        var (right, up, _) = c.Basis;
        var center = Center;
        // The ring lies in the world plane at height -LetterGap. This offset removes that height's
        // screen contribution before the remaining two screen coordinates are solved for east and
        // north.
        var z = -LetterGap * up.Z * Scale;
        var x = (b.X - center.X) / Scale;
        var y = -(b.Y - center.Y + z) / Scale;

        // This is the determinant of the screen's right and up, restricted to east and north. It
        // tends to zero as the ring's plane turns edge-on, and the 2×2 solve below divides by it.
        var determinant = right.X * up.Y - right.Y * up.X;
        if (Math.Abs(determinant) < 1e-6)
        {
            // When the ring is seen edge-on no bearing can be recovered, so north (0) is returned.
            return 0;
        }

        // Cramer's rule gives u as east and v as north. Atan2(u, v) then measures from north
        // toward east, matching RingPointAt.
        var u = (x * up.Y - right.Y * y) / determinant;
        var v = (right.X * y - x * up.X) / determinant;
        return Math.Atan2(u, v) * 180 / Math.PI;
    }

    /// <summary>Whether a point is on the bearing ring.</summary>
    private bool OnRing(Point b)
    {
        var (right, up, _) = Camera.Basis;
        var center = Center;
        var z = -LetterGap * up.Z * Scale;
        var x = (b.X - center.X) / Scale;
        var y = -(b.Y - center.Y + z) / Scale;

        // The ring's own circle is a world circle, projected - so the distance is worked out in
        // the same plane, where the circle is a true circle. Seen edge-on, it is a flat band.
        var determinant = right.X * up.Y - right.Y * up.X;
        // This uses a looser limit than RingBearing (0.05 against 1e-6). Near edge-on the solved
        // circle grows unstable, so the ring is treated as a flat band across the cube instead.
        if (Math.Abs(determinant) < 0.05)
        {
            return Math.Abs(y) < 0.3 && Math.Abs(x) < CubeGap + 0.3;
        }

        var u = (x * up.Y - right.Y * y) / determinant;
        var v = (right.X * y - x * up.X) / determinant;
        var distance = Math.Sqrt(u * u + v * v);
        // Hits within 0.32 half-widths either side of the ring radius count. The distance is
        // measured in the ring's own plane, not on screen.
        return Math.Abs(distance - CubeGap) < 0.32;
    }

    /// <summary>The home glyph's own box, top left, clear of the compass letters.</summary>
    private Rect HomeRect => new(2, 2, 20, 20);

    /// <summary>
    /// While a face is seen head-on: an arrow on each side of the cube leading to the
    /// neighbouring face (none leading below), and, for the top view, two buttons that roll it
    /// a quarter turn either way.
    /// </summary>
    public IReadOnlyList<ViewCubeRegion> FaceOnControls()
    {
        var regions = new List<ViewCubeRegion>();
        if (FacingFace is not { } from)
        {
            return regions;
        }

        // The screen's right and up, in world space.
        var (across, up, _) = Camera.Basis;
        var center = Center;
        var scale = Scale;
        foreach (var (dx, dy, mark) in new[]
        {
            (-1, 0, across * -1),
            (1, 0, across),
            (0, -1, up),
            (0, 1, up * -1),
        })
        {
            // Arrows sit 1.62 scale units from the centre, just outside the cube's drawn
            // half-width of 1. This keeps them clear of the face regions.
            var on = new Point(
                center.X + dx * scale * 1.62,
                center.Y + dy * scale * 1.62);
            var away = new Vector(dx, dy) * (scale * 0.3);
            var width = new Vector(-dy, dx) * (scale * 0.26);
            // The arrow's target is the screen direction rounded to whole world axes. It is only
            // meaningful because a face is seen nearly head-on here.
            var spot = ((int)Math.Round(mark.X), (int)Math.Round(mark.Y), (int)Math.Round(mark.Z));
            // Arrows whose direction points downward are dropped, so no arrow ever leads to the
            // bottom face.
            if (spot.Item3 < 0)
                {
                    continue;
                }

            // A screen axis that rounds to the zero triple has no face to lead to, so it gets no
            // arrow.
            if (spot == default)
                {
                    continue;
                }

            var triangle = new[]
                {
                    // The wing points outward, toward the face it selects.
                    on,
                    on - away + width,
                    on - away - width,
                };
            regions.Add(new ViewCubeRegion(ViewCubePart.Neighbor, spot, triangle));
        }

        // The roll - both ways, about the view axis. Top right.
        if (from is (0, 0, 1))
        {
            var button = new Point(Bounds.Width - 30, 4);
            regions.Add(new ViewCubeRegion(ViewCubePart.Roll, from, Quad(new Rect(button.X, button.Y, 13, 16)), Turn: -90));
            regions.Add(new ViewCubeRegion(ViewCubePart.Roll, from, Quad(new Rect(button.X + 14, button.Y, 13, 16)), Turn: 90));
        }

        return regions;
    }

    private static Point[] Quad(Rect r) => new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft };

    /// <summary>What is drawn at a point - a face, a corner, a glyph, the ring, or nothing.</summary>
    public ViewCubeRegion? HitAt(Point p)
    {
        if (HomeRect.Contains(p))
        {
            return new ViewCubeRegion(ViewCubePart.Home, default, Quad(HomeRect));
        }

        // Face-on controls are tested before the cube and inflated by 3 px, so the small arrows
        // win over nearby cube cells. The home glyph is tested before everything else.
        foreach (var region in FaceOnControls())
        {
            if (Contains(region.Outline, p, 3))
            {
                return region;
            }
        }

        foreach (var region in Regions())
        {
            if (Contains(region.Outline, p, 0))
            {
                return region;
            }
        }

        foreach (var letter in CompassLetters())
        {
            // Letters are hit within an 8 px half-square around their centre, matching the 16 px
            // outline returned below.
            if (Math.Abs(p.X - letter.At.X) <= 8 && Math.Abs(p.Y - letter.At.Y) <= 8)
            {
                return new ViewCubeRegion(
                    ViewCubePart.CompassLetter,
                    letter.To,
                    Quad(new Rect(letter.At.X - 8, letter.At.Y - 8, 16, 16)));
            }
        }

        if (!OnRing(p))
        {
            return null;
        }

        // The ring region has no outline. It is recognised only by OnRing and never passed to
        // Contains.
        return new ViewCubeRegion(ViewCubePart.Ring, default, []);
    }

    /// <summary>
    /// Whether a point is inside a convex outline, whichever way round it winds, after each
    /// corner is pushed outward by <paramref name="inflate"/>.
    /// </summary>
    private static bool Contains(Point[] outline, Point p, double inflate)
    {
        if (inflate > 0)
        {
            // Push each corner away from the shape's middle.
            var centerX = outline.Average(z => z.X);
            var centerY = outline.Average(z => z.Y);
            outline = outline.Select(z =>
            {
                var dx = z.X - centerX;
                var dy = z.Y - centerY;
                // The floor avoids dividing by zero when a corner sits exactly on the middle.
                var length = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-9);
                return new Point(z.X + dx / length * inflate, z.Y + dy / length * inflate);
            }).ToArray();
        }

        var turn = 0;
        for (var i = 0; i < outline.Length; i++)
        {
            var a = outline[i];
            var b = outline[(i + 1) % outline.Length];
            var cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            // A point lying on an edge's line is skipped, so points on the boundary count as
            // inside.
            if (Math.Abs(cross) < 1e-9)
            {
                continue;
            }

            var side = cross > 0 ? 1 : -1;
            if (turn == 0)
            {
                turn = side;
            }
            else if (side != turn)
            {
                return false;
            }
        }

        // Every edge agreed on one side, or all were skipped. An outline of zero or one point
        // therefore always counts as containing the point.
        return true;
    }

    /// <summary>
    /// While the ring is being dragged every point counts as a hit, so pointer events keep arriving
    /// anywhere over the control.
    /// </summary>
    bool ICustomHitTest.HitTest(Point point) => ring is not null || HitAt(point) is not null;

    /// <summary>Looks at the terrain from a face, an edge or a corner.</summary>
    public void Choose(int east, int north, int up)
    {
        var (azimuth, elevation) = TerrainCamera.LookingFrom(east, north, up);
        ViewChosen?.Invoke(azimuth, elevation);
    }

    /// <summary>Activates a region - a face, an arrow, a roll button, a letter or the home glyph.</summary>
    public void Activate(ViewCubeRegion region)
    {
        switch (region.Part)
        {
            case ViewCubePart.Home:
                HomeChosen?.Invoke();
                return;
            case ViewCubePart.Cube or ViewCubePart.Neighbor:
                Choose(region.From.East, region.From.North, region.From.Up);
                return;
            case ViewCubePart.Roll:
                // The same double modulo wraps the roll into 0..360. For example, 35 - 90 = -55,
                // which becomes 305. Elevation is passed through unchanged.
                ViewChosen?.Invoke(((Azimuth + region.Turn) % 360 + 360) % 360, Elevation);
                return;
            // A letter turns the view to look along its heading, keeping the elevation.
            case ViewCubePart.CompassLetter:
            {
                // Only the horizontal heading is taken from the letter; the current elevation is
                // kept.
                var (azimuth, _) = TerrainCamera.LookingFrom(region.From.East, region.From.North, 0);
                ViewChosen?.Invoke(azimuth, Elevation);
                break;
            }
        }
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        Opacity = 1;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);

        if (ring is { } start)
        {
            // The bearing is measured against the camera as it was when the drag began, so the
            // ring turns under the hand by exactly as much as the pointer went round, whichever way.
            var now = RingBearing(p, Camera with { Azimuth = start.Azimuth });
            // The pointer's bearing change is subtracted from the starting azimuth so the ring
            // follows the hand. The double modulo keeps the result in 0..360 even when it goes
            // negative. For example, a start azimuth of 10 with the bearing moving from 5 to 35
            // gives -20, then -20 % 360 + 360 = 340.
            AzimuthDragged?.Invoke(((start.Azimuth - (now - start.Bearing)) % 360 + 360) % 360);
            return;
        }

        var region = HitAt(p);
        // The tooltip and repaint are updated only when the hovered region actually changes, not
        // on every move.
        if (!Same(region, hot))
        {
            hot = region;
            ToolTip.SetTip(this, Tip(region));
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Regions are compared by part, direction and turn only. Outlines are recomputed on every call
    /// and would never match.
    /// </summary>
    private static bool Same(ViewCubeRegion? a, ViewCubeRegion? b) =>
        a?.Part == b?.Part && a?.From == b?.From && a?.Turn == b?.Turn;

    private static string? Tip(ViewCubeRegion? region) => region?.Part switch
    {
        ViewCubePart.Home => "FROM.aTc",
        ViewCubePart.Cube when region.Face => FaceName(region.From.East, region.From.North, region.From.Up),
        ViewCubePart.Roll => "FROM.aTD",
        ViewCubePart.Ring => "FROM.aTd",
        ViewCubePart.CompassLetter => "FROM.aTE",
        _ => null,
    };

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // A drag in progress keeps the cube lit after the pointer leaves. The release handler dims
        // it instead if the pointer ends outside.
        if (ring is null)
        {
            hot = null;
            Opacity = IdleOpacity;
            InvalidateVisual();
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = e.GetPosition(this);
        var region = HitAt(p);
        if (region is null)
        {
            // Nothing here - the press is left to what lies behind.
            return;
        }

        e.Handled = true;

        // A press on the ring starts turning it.
        if (region.Part == ViewCubePart.Ring)
        {
            // The bearing under the pointer and the current azimuth are stored together as the
            // drag's reference.
            ring = (RingBearing(p), Azimuth);
            // Capture keeps move and release events coming once the pointer leaves the ring.
            e.Pointer.Capture(this);
            return;
        }

        Activate(region);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (ring is not null)
        {
            ring = null;
            e.Pointer.Capture(null);
            e.Handled = true;
            // The control is dimmed only when the drag ends outside its bounds. A release inside
            // leaves the hover state to OnPointerMoved.
            if (!new Rect(Bounds.Size).Contains(e.GetPosition(this)))
            {
                hot = null;
                Opacity = IdleOpacity;
                InvalidateVisual();
            }
        }
    }

    // -- rendering --

    private IBrush Resource(string key, IBrush fallback)
    {
        return ResourceNodeExtensions.TryFindResource(this, key, ActualThemeVariant, out var found) &&
               found is IBrush brush
            ? brush
            : fallback;
    }

    /// <summary>A figure through every point given, closed and filled unless told otherwise.</summary>
    private static StreamGeometry Line(Point[] points, bool close = true)
    {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();
        // The points must not be empty, since the first one starts the figure.
        ctx.BeginFigure(points[0], close);
        for (var i = 1; i < points.Length; i++)
            ctx.LineTo(points[i]);
        ctx.EndFigure(close);
        return geometry;
    }

    public override void Render(DrawingContext context)
    {
        var faceFill = Resource("ThemeAlertHigh", Brushes.Gray);
        var face = Resource("ThemeForegroundHigh", faceFill);
        var line = Resource("ThemeAlertLow", Brushes.Transparent);
        var outline = new Pen(
            Resource("ThemeAlertHigh", faceFill),
            1);
        var text = Resource("ThemeAlertHigh", faceFill);
        var back = Camera.Back;

        var ringPoints = new List<Point>();
        for (var step = 0; step < CircleSegments; step++)
            ringPoints.Add(RingPointAt(step * 360.0 / CircleSegments));

        // The bearing ring is drawn first, so the cube sits on top of it.
        using (context.PushOpacity(0.6))
            context.DrawGeometry(
                null,
                new Pen(line, Scale * 0.5),
                Line([..ringPoints]));

        // The arcs on the ring light up while it is hovered or dragged.
        var marker = ring is not null || hot?.Part == ViewCubePart.Ring ? text : face;

        var directionLine = new Pen(
            marker,
            1.2);

        // An arc along the ring after each letter, from 11° to 79° past it.
        foreach (var (_, east, north) in DirectionLetters)
        {
            var from = Math.Atan2(east, north);
            var points = new List<Point>();
            for (var step = 0; step <= 16; step++)
            {
                // Each arc starts 11° past its letter and spans 68°, ending at 79°. This leaves a
                // gap around each letter's position.
                var angle = from + 11 * Math.PI / 180 +
                            step * (68 * Math.PI / 180) / 16;
                points.Add(PointAt(Math.Sin(angle), Math.Cos(angle)));
            }

            context.DrawGeometry(null, directionLine, Line([..points], close: false));
        }

        // The compass letters, out on the ring - north and the hovered letter highlighted.
        foreach (var (text2, at, to) in CompassLetters())
        {
            var current = hot?.Part == ViewCubePart.CompassLetter && hot.From == to;
            var run = new FormattedText(
                text2,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold),
                11,
                current || text2 == "FROM.Fv" ? text : faceFill);
            context.DrawText(run, new Point(at.X - run.Width / 2, at.Y - run.Height / 2));
        }

        // Each visible face, filled with the plate colour.
        foreach (var (east, north, up, _) in Faces)
        {
            // A face turned away or edge-on is left off.
            if (new Vec3(east, north, up).Dot(back) < 0.06)
            {
                continue;
            }

            context.DrawGeometry(line, null, Line(FaceOutline(east, north, up)));
        }

        // Every region looking from the same direction as the hovered one - an edge or a
        // corner spans faces - is highlighted.
        if (hot is { Part: ViewCubePart.Cube } hovered)
        {
            foreach (var region in Regions().Where(r => r.From == hovered.From))
            {
                // The opacity is pushed per region, so overlapping highlighted cells do not stack
                // their transparency.
                using var soft = context.PushOpacity(0.85);
                context.DrawGeometry(text, null, Line(region.Outline));
            }
        }

        // Each visible face's edge, over the highlight.
        foreach (var (east, north, up, _) in Faces)
        {
            if (new Vec3(east, north, up).Dot(back) < 0.06)
            {
                continue;
            }

            context.DrawGeometry(null, outline, Line(FaceOutline(east, north, up)));
        }

        // Each face's name, laid in the face's plane.
        foreach (var (name, face2, _, matrix, glyphs) in Labels())
        {
            var current = hot?.Part == ViewCubePart.Cube && hot.Face && hot.From == face2;
            // The label's matrix applies until the end of this iteration, when the push is
            // disposed.
            using var push = context.PushTransform(matrix);
            // The hovered face's name is drawn in the highlight colour.
            var colour = current ? Resource("ThemeForeground", faceFill) : faceFill;

            var formatted = new FormattedText(
                name,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, FaceWeight),
                FaceFontSize,
                colour);
            // Drawing the text as geometry lets the face's matrix skew it into the face's plane.
            if (formatted.BuildGeometry(default) is { } geometry)
            {
                context.DrawGeometry(colour, null, geometry);
            }
        }

        // The arrows to the neighbouring faces, and the roll buttons both ways about the
        // view axis.
        foreach (var region in FaceOnControls())
        {
            var lit = hot is not null && Same(hot, region);
            if (region.Part == ViewCubePart.Neighbor)
            {
                context.DrawGeometry(lit ? text : face, null, Line(region.Outline));
                continue;
            }

            // A short arc over the button, with an arrow head at its outer end.
            var (box, counter) = (region.Outline[0], region.Outline[2]);
            var box2 = new Rect(box, counter);
            var anticlockwise = region.Turn < 0;
            var arc = new List<Point>();
            for (var step = 0; step <= 8; step++)
            {
                // Each button's arc starts on its own side and runs up to the top.
                var angle = (anticlockwise ? 170 - step * 10 : 10 + step * 10) * Math.PI / 180;
                arc.Add(new Point(
                    box2.Center.X + Math.Cos(angle) * 5.5,
                    box2.Center.Y + 3 - Math.Sin(angle) * 6));
            }

            var stroke = new Pen(
                lit ? text : face,
                1.4);
            context.DrawGeometry(null, stroke, Line([..arc], close: false));
            var head = arc[0];
            context.DrawGeometry(
                lit ? text : face,
                null,
                Line([new Point(head.X, head.Y + 4.5), new Point(head.X - 3, head.Y - 0.5), new Point(head.X + 3, head.Y - 0.5)]));
        }

        // The home glyph - a small house, top left, clear of the compass letters.
        var glyph = new StreamGeometry();
        using (var ctx = glyph.Open())
        {
            ctx.BeginFigure(new Point(4, 12), false);
            ctx.LineTo(new Point(12, 5));
            ctx.LineTo(new Point(20, 12));
            ctx.EndFigure(false);
            ctx.BeginFigure(new Point(7, 11), false);
            ctx.LineTo(new Point(7, 19));
            ctx.LineTo(new Point(17, 19));
            ctx.LineTo(new Point(17, 11));
            ctx.EndFigure(false);
        }

        context.DrawGeometry(
            null,
            new Pen(
                hot?.Part == ViewCubePart.Home ? text : face,
                1.4),
            glyph);
    }
}
