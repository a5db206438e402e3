/*
 * Builds a timed animation script in which a cursor moves from a fixed origin to each of the six
 * title points in turn and then back to the first point, closing the polygon. The constructor
 * computes each leg's start and end times once, along with the polygon's area and perimeter scaled
 * to meters. Every animated property is derived from those leg times as a keyframe Track or
 * PointTrack, and callers sample it with At(t). Text helpers build the coordinate, bearing and
 * command strings shown at a given time.
 */
namespace JalteTia.App.Controls;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;

internal sealed partial class SplashScript
{
    private static readonly CultureInfo Culture =
        CultureInfo.GetCultureInfo("");

    public const double WorldWidth = 1600;
    public const double WorldHeight = 900;
    public const double StartTime = 0.15;
    /// <summary>
    /// Converts world units to meters for the area, perimeter and edge-length figures.
    /// </summary>
    public const double MetersPerUnit = 0.4237;
    private const double OriginEasting = 345812.44;
    private const double OriginNorthing = 8.95422107e+06;

    public static readonly Point VersionPoint = new Point(1170, 430);
    public static readonly Point Origin = new Point(760, 520);
    public static readonly IReadOnlyList<Point> TitlePoints = new[]
    {
        new Point(915, 250), new Point(1170, 165), new Point(1410, 265), new Point(1450, 505), new Point(1225, 625), new Point(975, 560),
    };

    private readonly IReadOnlyList<Leg> _legs;
    private readonly double _closeTime;
    private readonly double _end;
    private readonly double _areaHectares;
    private readonly double _perimeterMeters;

    public SplashScript()
    {
        var legs = new List<Leg>();
        var t = StartTime;
        var from = Origin;
        // The loop runs Count + 1 times, and the modulo wraps the last target back to
        // TitlePoints[0], so there are seven legs and leg 0 starts at Origin.
        for (var i = 0; i <= TitlePoints.Count; i++)
        {
            var to = TitlePoints[i % TitlePoints.Count];
            // Example for leg 0, from (760,520) to (915,250): the distance is about 311.3, so the
            // duration is about 0.328 and T0..T1 is 0.15..0.478.
            var duration = 0.12 + Distance(from, to) / 1500;
            legs.Add(new Leg(from, to, t, t + duration, i));
            // The pause after the first leg is 0.12 and after each later leg is 0.07, so leg 1
            // starts at about 0.598.
            t += duration + (i == 0 ? 0.12 : 0.07);
            from = to;
        }

        _legs = legs;
        _closeTime = legs[^1].T1;
        _end = CloseTime + 0.35;

        double twiceArea = 0;
        double perimeter = 0;
        // Uses the shoelace sum, whose sign depends on winding order and is removed by Abs. For
        // these points the area is 179637.5 square units, about 3.22 ha, and the perimeter is
        // about 1601.2 units, about 678.4 m.
        for (var i = 0; i < TitlePoints.Count; i++)
        {
            var a = TitlePoints[i];
            var b = TitlePoints[(i + 1) % TitlePoints.Count];
            twiceArea += a.X * b.Y - b.X * a.Y;
            perimeter += Distance(a, b);
        }

        _areaHectares = Math.Abs(twiceArea) / 2 * MetersPerUnit * MetersPerUnit / 10000;
        _perimeterMeters = perimeter * MetersPerUnit;
    }

    public IReadOnlyList<Leg> Legs => _legs;

    public double CloseTime => _closeTime;

    public double End => _end;

    public double AreaHectares => _areaHectares;

    public double PerimeterMeters => _perimeterMeters;

    public Track CursorOpacity => new Track(
    [
        new TrackKey(0, 0),
        new TrackKey(StartTime, 0),
        new TrackKey(StartTime + 0.08, 1),
    ]);

    public PointTrack CursorPosition
    {
        get
        {
            // Each leg adds an unmarked key at T0, which holds the cursor still through the pause,
            // and an eased key at T1, which moves it along the eased curve.
            var keys = new List<PointKey> { new PointKey(0, Origin, false) };
            foreach (var leg in Legs)
            {
                keys.Add(new PointKey(leg.T0, leg.From, false));
                keys.Add(new PointKey(leg.T1, leg.To, true));
            }

            return new PointTrack(keys);
        }
    }

    /// <summary>
    /// Leg i ends on vertex i, so the vertex fades in when the cursor arrives.
    /// </summary>
    public Track VertexOpacity(int index) => FadeIn(Legs[index].T1, 0.06);

    /// <summary>
    /// Edge i, from vertex i to the next vertex, is drawn during leg i + 1 because leg 0 is the
    /// approach from Origin. The valid range of index is therefore 0..Count-1.
    /// </summary>
    public Track EdgeProgress(int index)
    {
        var leg = Legs[index + 1];
        return new Track(
        [
            new TrackKey(0, 0),
            new TrackKey(leg.T0, 0),
            new TrackKey(leg.T1, 1, true),
        ]);
    }

    public Track EdgeOpacity(int index) => FadeIn(Legs[index + 1].T0, 0.02);

    public Track EdgeLabelOpacity(int index) => FadeIn(Legs[index + 1].T1, 0.12);

    public Track SnapOpacity
    {
        get
        {
            var keys = new List<TrackKey> { new TrackKey(0, 0) };
            // Each arrival produces a pulse that rises in 0.03, holds until +0.22 and is gone by
            // +0.27. The keys stay in ascending order only while successive leg ends are more than
            // 0.27 apart; here the smallest gap is about 0.35.
            foreach (var leg in Legs)
            {
                keys.Add(new TrackKey(leg.T1, 0));
                keys.Add(new TrackKey(leg.T1 + 0.03, 1));
                keys.Add(new TrackKey(leg.T1 + 0.22, 1));
                keys.Add(new TrackKey(leg.T1 + 0.27, 0));
            }

            return new Track(keys);
        }
    }

    /// <summary>
    /// Stays at zero until 0.05 after the close, then ramps linearly to full at End.
    /// </summary>
    public Track HatchOpacity => new Track(
    [
        new TrackKey(0, 0),
        new TrackKey(CloseTime + 0.05, 0),
        new TrackKey(End, 1),
    ]);

    /// <summary>
    /// Fades out over 0.1 after the close while FinalCommandOpacity fades in over the same span.
    /// </summary>
    public Track LiveCommandOpacity => new Track(
    [
        new TrackKey(0, 1),
        new TrackKey(CloseTime, 1),
        new TrackKey(CloseTime + 0.1, 0),
    ]);

    public Track FinalCommandOpacity => FadeIn(CloseTime, 0.1);

    public Track GlowOpacity => FadeIn(End, 0.2);

    private static Track FadeIn(double at, double duration) => new Track(
    [
        new TrackKey(0, 0),
        new TrackKey(at, 0),
        new TrackKey(at + duration, 1),
    ]);

    /// <summary>
    /// Scans every leg without stopping early. Because legs are in time order, the last match is
    /// the most recently finished one. The result is -1 before leg 0 ends and Count after the
    /// closing leg.
    /// </summary>
    public int LastFixedIndex(double t)
    {
        var index = -1;
        foreach (var leg in Legs)
        {
            if (t >= leg.T1)
            {
                index = leg.Index;
            }
        }

        return index;
    }

    /// <summary>
    /// The CursorPosition getter rebuilds its key list on every call.
    /// </summary>
    public string CursorCoordinates(double t) => FormatPoint(CursorPosition.At(t));

    public static string FormatPoint(Point point)
    {
        var (easting, northing) = ToSurveyCoordinates(point);
        return "" + easting.ToString("", Culture) + "" + northing.ToString("", Culture);
    }

    public (string, string) CommandAt(double t)
    {
        if (t < 0.25)
        {
            return ("", "");
        }

        // An index of 0..Count-1 means the cursor has reached that vertex, which is shown
        // one-based. An index equal to Count means the closing leg has finished.
        var index = LastFixedIndex(t);
        if (index < 0)
        {
            return ("", "");
        }

        if (index < TitlePoints.Count)
        {
            return ("" + (index + 1) + "" + FormatPoint(TitlePoints[index]), "");
        }

        return FinalCommand;
    }

    public (string, string) FinalCommand =>
    (
        "" + TitlePoints.Count + "" + PerimeterMeters.ToString("", Culture) + "",
        "" + AreaHectares.ToString("", Culture) + ""
    );

    public static string PointLabel(int index) =>
        "" + (index + 1).ToString("", CultureInfo.InvariantCulture);

    public static string EdgeLabel(int index)
    {
        var from = TitlePoints[index];
        var to = TitlePoints[(index + 1) % TitlePoints.Count];
        // Screen Y grows downward, so negating dy puts 0° at the top, and passing dx first makes
        // angles grow clockwise. For edge 0, dx=255 and dy=-85 give about 71.57°.
        var bearing = Math.Atan2(to.X - from.X, -(to.Y - from.Y)) * 180 / Math.PI;
        if (bearing < 0)
        {
            bearing += 360;
        }

        return "" + FormatBearing(bearing) + "" + (Distance(from, to) * MetersPerUnit).ToString("", Culture) + "";
    }

    public static string FormatBearing(double degrees)
    {
        // Rounds to whole seconds before splitting so that carries land correctly. For example,
        // 71.5651° becomes 257634 s, which splits into 71°, 33 minutes and 54 seconds.
        var totalSeconds = (int)Math.Round(degrees * 3600);
        var whole = totalSeconds / 3600;
        var minutes = totalSeconds / 60 % 60;
        var seconds = totalSeconds % 60;
        return string.Format(CultureInfo.InvariantCulture, "", whole, minutes, seconds);
    }

    public static double Distance(Point a, Point b) =>
        Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    /// <summary>
    /// Applies cubic ease-in-out: 0.25 maps to 0.0625, 0.5 to 0.5 and 0.75 to 0.9375, and the ends
    /// stay fixed.
    /// </summary>
    public static double Ease(double f) =>
        f < 0.5 ? 4 * f * f * f : 1 - Math.Pow(-2 * f + 2, 3) / 2;

    public sealed record Leg(Point From, Point To, double T0, double T1, int Index);

    public sealed record Contour(IReadOnlyList<Point> Points, bool Index, Point LabelAt, string Label);

    // A keyframe: value 'Value' at time 'T'. Keyframes must be supplied in
    // ascending time order; they hold flat before the first and after the last.
    public readonly record struct TrackKey(double T, double Value, bool Eased = false);

    /// <summary>
    /// When Eased is set, the segment ending at this key is shaped by Ease.
    /// </summary>
    public readonly record struct PointKey(double T, Point Value, bool Eased);

    public sealed class Track
    {
        private readonly IReadOnlyList<TrackKey> _keys;

        public Track(IReadOnlyList<TrackKey> keys) => _keys = keys;

        public IReadOnlyList<TrackKey> Keys => _keys;

        /// <summary>
        /// At needs at least one key. It clamps to the first and last values and interpolates
        /// toward the first key whose T is at or after t. Example: FadeIn(1, 0.1) sampled at t =
        /// 1.05 gives 0.5.
        /// </summary>
        public double At(double t)
        {
            if (t <= _keys[0].T)
            {
                return _keys[0].Value;
            }

            for (var i = 1; i < _keys.Count; i++)
            {
                if (t > _keys[i].T)
                {
                    continue;
                }

                var a = _keys[i - 1];
                var b = _keys[i];
                // Keys with equal times give f = 1, so the value jumps straight to b.
                var f = b.T - a.T <= 0 ? 1 : (t - a.T) / (b.T - a.T);
                f = b.Eased ? Ease(f) : f;
                return a.Value + (b.Value - a.Value) * f;
            }

            return _keys[^1].Value;
        }

        /// <summary>
        /// Replaces every key up to t with one key holding the current value. Later keys keep their
        /// Eased flags, so the next segment eases over the shortened span.
        /// </summary>
        public IReadOnlyList<TrackKey> HoldFrom(double t) =>
        [
            new TrackKey(t, At(t)),
            .. _keys.Where(k => k.T > t),
        ];
    }

    public sealed class PointTrack
    {
        private readonly IReadOnlyList<PointKey> _keys;

        public PointTrack(IReadOnlyList<PointKey> keys) => _keys = keys;

        public IReadOnlyList<PointKey> Keys => _keys;

        /// <summary>
        /// Same sampling as Track.At, with X and Y interpolated separately using the same f.
        /// </summary>
        public Point At(double t)
        {
            if (t <= _keys[0].T)
            {
                return _keys[0].Value;
            }

            for (var i = 1; i < _keys.Count; i++)
            {
                if (t > _keys[i].T)
                {
                    continue;
                }

                var a = _keys[i - 1];
                var b = _keys[i];
                var f = b.T - a.T <= 0 ? 1 : (t - a.T) / (b.T - a.T);
                f = b.Eased ? Ease(f) : f;
                return new Point(
                    a.Value.X + (b.Value.X - a.Value.X) * f,
                    a.Value.Y + (b.Value.Y - a.Value.Y) * f);
            }

            return _keys[^1].Value;
        }

        public IReadOnlyList<PointKey> HoldFrom(double t) =>
        [
            new PointKey(t, At(t), false),
            .. _keys.Where(k => k.T > t),
        ];
    }
}
