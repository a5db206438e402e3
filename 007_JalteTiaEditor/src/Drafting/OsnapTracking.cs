/*
 * Turns a cursor that rests on a snap shape, or on a snap point, for the dwell time into a
 * tracking entry, and a later rest on an entry that is already tracked into its release.
 * HoverStamped carries one hover in progress across calls in the hover fields and edits the
 * acquired list. HoverPoint does the same for bare points with trackPoints. The caller supplies
 * now on every call, elapsed time is measured from it, and both lists are capped at MaxAcquired,
 * dropping the oldest entry.
 */
namespace JalteTia.Editor.Drafting;

using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

/// <summary>
/// Ozet: Bounded temporary-track record for hovered entity points.
/// Manages pointer dwell, hover, or related small runtime lifetime.
/// </summary>
public sealed class OsnapTracking
{
    /// <summary>
    /// True only when mode has none of the Nearest, Extension or Parallel flags set.
    /// </summary>
    public static bool Acquirable(OsnapModes mode)
        => (mode & (OsnapModes.Nearest | OsnapModes.Extension | OsnapModes.Parallel)) == 0;

    /// <summary>
    /// Ozet: Temporary-tracking dwell time.
    /// </summary>
    public TimeSpan Dwell { get; set; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Ozet: Maximum simultaneous tracking rays.
    /// </summary>
    public const int MaxAcquired = 7;

    /// <summary>
    /// A cursor that strays more than half the aperture from the hover anchor counts as moving and
    /// restarts the dwell.
    /// </summary>
    private const double JitterFraction = 0.5;

    private OsnapEngine.SnapShape? hoverCurve;

    private Vector3d hoverAnchor;

    private TimeSpan hoverSince;

    private bool hoverSettled;

    /// <summary>
    /// Set when a dwell finished on a curve but produced no track, so that moving along the same
    /// curve starts a new dwell instead of staying settled.
    /// </summary>
    private bool rearmOnMove;

    private readonly List<AcquiredTrack> acquired = new();
    internal IReadOnlyList<AcquiredTrack> Items => acquired;
    public IReadOnlyList<Vector3d> Points => acquired.Select(track => track.Point).ToList();

    public bool Pending => hoverCurve != null && !hoverSettled;

    public void Clear()
    {
        acquired.Clear();
        hoverCurve = null;
        hoverSettled = false;
        trackPoints.Clear();
        hoverPoint = null;
        hoverPointSettled = false;
    }

    /// <summary>
    /// Ozet: Updates dwell/jitter state and acquires or releases tracking as needed.
    /// </summary>
    public bool Hover(
        IEnumerable<Entity> entities,
        Vector3d cursor,
        double aperture,
        OsnapModes modes,
        TimeSpan now)
        => HoverStamped(entities.Select(entity => new SnapCandidate(entity, null)), cursor, aperture, modes, now);

    /// <summary>
    /// Ozet: Hover variant over prepared snap candidates.
    /// </summary>
    public bool HoverStamped(
        IEnumerable<SnapCandidate> candidates,
        Vector3d cursor,
        double aperture,
        OsnapModes modes,
        TimeSpan now)
    {
        // Without the Tracked mode or a positive aperture, the hover in progress is dropped and
        // nothing is acquired.
        if ((modes & OsnapModes.Tracked) == 0 || aperture <= 0.0)
        {
            hoverCurve = null;
            return false;
        }

        var result = OsnapEngine.Gather(candidates, cursor, aperture);

        OsnapEngine.SnapShape? hovered = null;
        var distance = aperture;

        // Keeps the closest curve within the aperture and skips smooth segments; because the test
        // is <=, a later curve at an equal offset replaces an earlier one.
        foreach (var curve in result.Curves)
        {
            if (curve is OsnapEngine.SnapSegment { Smooth: true })
            {
                continue;
            }

            var offset = OsnapEngine.Nearest(curve, cursor).Item2;

            if (offset <= distance)
            {
                hovered = curve;
                distance = offset;
            }
        }

        if (hovered == null)
        {
            hoverCurve = null;
            return false;
        }

        // A curve different from the last call's restarts the dwell at this cursor position.
        if (!Equals(hovered, hoverCurve))
        {
            hoverCurve = hovered;
            hoverAnchor = cursor;
            hoverSince = now;
            hoverSettled = false;
            rearmOnMove = false;
            return false;
        }

        var moving = OsnapEngine.Distance(cursor, hoverAnchor) > aperture * JitterFraction;

        // Once the hover is settled, only a rearmed hover that has moved gets past this point, so
        // resting longer never toggles the same curve twice.
        if (hoverSettled && !(rearmOnMove && moving))
        {
            return false;
        }

        if (moving)
        {
            hoverAnchor = cursor;
            hoverSince = now;
            hoverSettled = false;
            rearmOnMove = false;

            return false;
        }

        // With a Dwell of 500 ms and a hover that began at 1.0 s, the first call at 1.5 s or later
        // with the cursor still inside the jitter radius settles the hover.
        if (now - hoverSince < Dwell)
        {
            return false;
        }

        hoverSettled = true;

        var existing = acquired.FindIndex(track => Equals(track.Curve, hovered));

        // Dwelling again on a curve that is already tracked releases it and reports a change.
        if (existing >= 0)
        {
            acquired.RemoveAt(existing);

            return true;
        }

        var (point, atEnd) = ResolveTrackPoint(hovered, cursor, aperture, (modes & OsnapModes.Extension) != 0);

        // A point away from the curve's ends is kept only in ApparentIntersection or Parallel
        // mode; otherwise nothing is acquired and the hover is rearmed.
        if (!atEnd && (modes & (OsnapModes.ApparentIntersection | OsnapModes.Parallel)) == 0)
        {
            rearmOnMove = true;

            return false;
        }

        acquired.Add(new AcquiredTrack(hovered, point, atEnd));

        if (acquired.Count > MaxAcquired)
        {
            acquired.RemoveAt(0);
        }

        return true;
    }

    private static (Vector3d Point, bool AtEnd) ResolveTrackPoint(
        OsnapEngine.SnapShape curve,
        Vector3d cursor,
        double aperture,
        bool snapToEnds)
    {
        // Only segments and partial arcs have endpoints; full arcs and other shapes fall through
        // to the nearest point on the curve.
        var endpoints = curve switch
        {
            OsnapEngine.SnapSegment segment => new[] { segment.Start, segment.End },
            OsnapEngine.SnapArc { Full: false } arc => new[] { arc.PointAt(arc.Start), arc.PointAt(arc.End) },
            _ => Array.Empty<Vector3d>()
        };

        if (snapToEnds)
        {
            // Endpoints are tried nearest first, so the closer end within the aperture wins and is
            // flagged AtEnd.
            foreach (var endpoint in endpoints.OrderBy(point => OsnapEngine.Distance(point, cursor)))
            {
                if (OsnapEngine.Distance(endpoint, cursor) <= aperture)
                {
                    return (endpoint, true);
                }
            }
        }

        return (OsnapEngine.Nearest(curve, cursor).Item1, false);
    }

    private System.Nullable<Vector3d> hoverPoint;

    private System.TimeSpan hoverPointSince;

    private bool hoverPointSettled;

    private readonly List<Vector3d> trackPoints = new();

    public System.Collections.Generic.IReadOnlyList<Vector3d> TrackPoints
    {
        get => trackPoints;
    }

    /// <summary>
    /// Point counterpart of HoverStamped without a jitter allowance. Any change of the snap point
    /// beyond 1e-9 restarts the dwell, and null forgets the hover. After Dwell on the same point,
    /// that point is added to trackPoints or, if already present, removed, and true is returned
    /// only when trackPoints changed.
    /// </summary>
    public bool HoverPoint(System.Nullable<Vector3d> snapPoint, System.TimeSpan now)
    {
        if (snapPoint is not { } o)
        {
            hoverPoint = null;

            return false;
        }

        if (!(hoverPoint is { } prev && prev.IsAlmostEqualTo(o, 1e-09)))
        {
            hoverPoint = o;
            hoverPointSince = now;
            hoverPointSettled = false;

            return false;
        }

        if (hoverPointSettled || now - hoverPointSince < Dwell)
        {
            return false;
        }

        hoverPointSettled = true;

        var existing = trackPoints.FindIndex(points => points.IsAlmostEqualTo(o, 1e-09));

        if (existing >= 0)
        {
            trackPoints.RemoveAt(existing);

            return true;
        }

        trackPoints.Add(o);

        if (trackPoints.Count > MaxAcquired)
        {
            trackPoints.RemoveAt(0);
        }

        return true;
    }

    public bool PointPending => hoverPoint != null && !hoverPointSettled;

    /// <summary>
    /// One acquired track, holding the hovered curve, the point taken from it, and whether that
    /// point is one of the curve's ends.
    /// </summary>
    internal sealed record AcquiredTrack(OsnapEngine.SnapShape Curve, Vector3d Point, bool AtEnd);
}
