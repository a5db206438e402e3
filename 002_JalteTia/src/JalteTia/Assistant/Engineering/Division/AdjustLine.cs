/*
 * Holds one division line as an entry point, an ordered list of break points and an exit point,
 * each with a lock flag, plus a target area and a side flag. Clone gives a copy whose point lists
 * can be edited on their own, and Chain flattens the points into one entry-to-exit sequence.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Division;

public sealed class AdjustLine
{
    public Vector3d Entry { get; set; }

    public Vector3d Exit { get; set; }

    public List<Vector3d> Breaks { get; } = [];

    public List<bool> BreakLocked { get; } = [];

    public bool EntryLocked { get; set; }

    public bool ExitLocked { get; set; }

    public double TargetM2 { get; set; }

    public bool PartIsA { get; set; }

    public AdjustLine Clone()
    {
        var copy = new AdjustLine
        {
            Entry = Entry,
            Exit = Exit,
            EntryLocked = EntryLocked,
            ExitLocked = ExitLocked,
            TargetM2 = TargetM2,
            PartIsA = PartIsA
        };

        // AddRange fills new lists, so adding or removing points on the copy leaves this line's
        // lists unchanged.
        copy.Breaks.AddRange(Breaks);
        copy.BreakLocked.AddRange(BreakLocked);

        return copy;
    }

    /// <summary>
    /// With two breaks, length is 4, giving Entry, Break0, Break1, Exit.
    /// </summary>
    public List<Vector3d> Chain()
    {
        var first = Entry;
        var middle = Breaks;
        var last = Exit;

        var length = 2 + middle.Count;
        var result = new List<Vector3d>(length);
        // SetCount raises Count to length so the span below covers every slot before it is
        // written.
        CollectionsMarshal.SetCount(result, length);

        var span = CollectionsMarshal.AsSpan(result);
        var index = 0;

        span[index] = first;
        index++;

        var middleSpan = CollectionsMarshal.AsSpan(middle);
        // Breaks fill slots 1 through Breaks.Count, leaving the last slot for Exit.
        middleSpan.CopyTo(span.Slice(index, middleSpan.Length));
        index += middleSpan.Length;

        span[index] = last;

        return result;
    }
}
