/*
 * Indexes label boxes, circles and line segments in a uniform grid so that placement checks only
 * test nearby entries. Each added entry is stored once in a list and referenced from every cell
 * that its axis-aligned bounds touch. A query scans the cells under its own margin-inflated bounds
 * and visits each entry once. It then filters entries by owner and kind, and counts overlaps.
 * Circles are tested by distance rather than by box overlap.
 */
using System;
using System.Collections.Generic;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace AreaTracing;

/// <summary>Uniform spatial grid used to detect collisions between labels, lines and circles.</summary>
internal sealed class LabelCollisionGrid(double cellSize)
{
    /// <summary>
    /// Keys are cell indices floor(coord / cellSize) on X and Y; values are indices into entries,
    /// so one entry can sit in many buckets.
    /// </summary>
    private readonly Dictionary<(long, long), List<int>> cells = new();
    private readonly List<LabelEntry> entries = new();
    /// <summary>
    /// Runs parallel to entries and holds the last query stamp that visited each entry, so an entry
    /// spanning several cells counts once; queryStamp is pre-incremented, so the first query uses 1
    /// and never matches the initial 0.
    /// </summary>
    private readonly List<int> visitStamps = new();
    private int queryStamp;

    /// <summary>Optional view window; labels reaching outside it count as one collision.</summary>
    public Rect2d? Window { get; init; }

    public void AddLabel(LabelBox box, int owner = -1)
    {
        Add(new LabelEntry(box, box.Center, 0d, owner, false, false));
    }

    public void AddCircle(Vector3d center, double radius, int owner)
    {
        // A circle is indexed by the square box of half-size radius around its centre, which
        // covers its bounds.
        Add(new LabelEntry(new LabelBox(center, new Vector3d(1d, 0d, 0d), radius, radius), center, radius, owner, true, false));
    }

    public void AddLine(Vector3d start, Vector3d end, double width, int owner = -1)
    {
        // Segments shorter than 1e-12 in XY are not stored.
        if (SegmentBox(start, end, width) is LabelBox box)
        {
            Add(new LabelEntry(box, box.Center, 0d, owner, false, true));
        }
    }

    public bool HasBoxCollision(Vector3d start, Vector3d end, double width, int owner)
    {
        // SegmentBox halves the width, so doubling it gives a query band reaching width on each
        // side of the segment; Kind.Box then matches only plain label boxes.
        if (SegmentBox(start, end, width * 2d) is LabelBox box)
        {
            return Query(box, 0d, owner, Kind.Box, true) > 0;
        }
        return false;
    }

    /// <summary>
    /// The int.MinValue default turns the owner filter off, so every entry counts.
    /// </summary>
    public bool HasCollision(LabelBox box, double margin, int owner = int.MinValue)
    {
        return Query(box, margin, owner, Kind.Any, true) > 0;
    }

    public int CountCollisions(LabelBox box, double margin, int owner = int.MinValue)
    {
        return Query(box, margin, owner, Kind.Any, false);
    }

    public bool HasLineCollision(Vector3d start, Vector3d end, double width, int owner)
    {
        if (SegmentBox(start, end, width * 2d) is LabelBox box)
        {
            // NotCircle matches label boxes and lines.
            return Query(box, 0d, owner, Kind.NotCircle, true) > 0;
        }
        return false;
    }

    public int CountCircleCollisions(Vector3d center, double radius, int owner)
    {
        return Query(new LabelBox(center, new Vector3d(1d, 0d, 0d), radius, radius), 0d, owner, Kind.Circle, false);
    }

    private int Query(LabelBox box, double margin, int owner, Kind kind, bool stopAtFirst)
    {
        int stamp = ++queryStamp;
        LabelBox inflated = box.Inflate(margin);
        var (minX, minY, maxX, maxY) = inflated.Bounds();
        int count = 0;

        // Only Kind.Any queries count the window, and only once, before any cell is scanned.
        if (kind == Kind.Any && Window is Rect2d window)
        {
            if (minX < window.MinX || minY < window.MinY || maxX > window.MaxX || maxY > window.MaxY)
            {
                count++;
                if (stopAtFirst)
                {
                    return count;
                }
            }
        }

        // Floor keeps negative coordinates in the right cell, e.g. -0.5 with cellSize 1 lands in
        // cell -1, not 0.
        for (long ix = (long)Math.Floor(minX / cellSize); ix <= (long)Math.Floor(maxX / cellSize); ix++)
        {
            for (long iy = (long)Math.Floor(minY / cellSize); iy <= (long)Math.Floor(maxY / cellSize); iy++)
            {
                if (!cells.TryGetValue((ix, iy), out List<int>? bucket))
                {
                    continue;
                }

                foreach (int index in bucket)
                {
                    if (visitStamps[index] == stamp)
                    {
                        continue;
                    }
                    visitStamps[index] = stamp;

                    LabelEntry entry = entries[index];
                    // Entries with the same owner as the query are ignored.
                    if (entry.Owner == owner && owner != int.MinValue)
                    {
                        continue;
                    }
                    if (kind == Kind.Circle && !entry.IsCircle)
                    {
                        continue;
                    }
                    if (kind == Kind.NotCircle && entry.IsCircle)
                    {
                        continue;
                    }
                    if (kind == Kind.Box && (entry.IsCircle || entry.IsLine))
                    {
                        continue;
                    }

                    // Circles use the uninflated box: a box with half-width 2 at the origin and a
                    // centre at (5,0) gives distance 3, which hits when radius 2 plus margin 1.5
                    // is 3.5.
                    bool hit = entry.IsCircle
                        ? DistanceToBox(box, entry.Center) < entry.Radius + margin
                        : inflated.Overlaps(entry.Box);
                    if (hit)
                    {
                        count++;
                        if (stopAtFirst)
                        {
                            return count;
                        }
                    }
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Builds an oriented box centred on the midpoint, U along the segment, half-width half the
    /// length, half-height half the width (at least 1e-9); e.g. (0,0)-(4,0) width 2 gives centre
    /// (2,0), halfW 2, halfH 1.
    /// </summary>
    private static LabelBox? SegmentBox(Vector3d start, Vector3d end, double width)
    {
        Vector3d delta = end - start;
        double length = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
        if (length < 1e-12)
        {
            return null;
        }
        return new LabelBox((start + end) * 0.5, new Vector3d(delta.X / length, delta.Y / length, 0d), length / 2d, Math.Max(width, 1e-09) / 2d);
    }

    private void Add(LabelEntry entry)
    {
        // The entry's index is its list position; visitStamps grows in step so both lists stay
        // aligned.
        int index = entries.Count;
        entries.Add(entry);
        visitStamps.Add(0);
        foreach ((long, long) cell in CellRange(entry.Box))
        {
            if (!cells.TryGetValue(cell, out List<int>? bucket))
            {
                cells[cell] = bucket = new List<int>();
            }
            bucket.Add(index);
        }
    }

    /// <summary>
    /// Projects the offset onto the box axes and keeps only the excess beyond each half extent, so
    /// points inside give 0.
    /// </summary>
    private static double DistanceToBox(LabelBox box, Vector3d point)
    {
        Vector3d offset = point - box.Center;
        double du = Math.Max(0d, Math.Abs(offset.X * box.U.X + offset.Y * box.U.Y) - box.HalfW);
        double dv = Math.Max(0d, Math.Abs(offset.X * box.V.X + offset.Y * box.V.Y) - box.HalfH);
        return Math.Sqrt(du * du + dv * dv);
    }

    private IEnumerable<(long, long)> CellRange(LabelBox box)
    {
        var (minX, minY, maxX, maxY) = box.Bounds();
        for (long ix = (long)Math.Floor(minX / cellSize); ix <= (long)Math.Floor(maxX / cellSize); ix++)
        {
            for (long iy = (long)Math.Floor(minY / cellSize); iy <= (long)Math.Floor(maxY / cellSize); iy++)
            {
                yield return (ix, iy);
            }
        }
    }

    /// <summary>
    /// Center and Radius matter only for circles; other entries use Box.
    /// </summary>
    private readonly record struct LabelEntry(LabelBox Box, Vector3d Center, double Radius, int Owner, bool IsCircle, bool IsLine = false);

    private enum Kind
    {
        Any = 0,
        Circle = 1,
        NotCircle = 2,
        Box = 3,
    }
}
