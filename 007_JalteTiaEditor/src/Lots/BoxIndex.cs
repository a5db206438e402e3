using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Lots;

/// <summary>
/// Uniform grid over label footprints — keeps the boxes placed so far and answers
/// whether a candidate would hit one.
/// </summary>
public sealed class BoxIndex
{
    private readonly double _cell;
    /// <summary>
    /// A box spanning several cells is stored in each of them, so lists share entries.
    /// </summary>
    private readonly Dictionary<(long, long), List<LabelBox>> _cells = [];

    public BoxIndex(double cell) => _cell = cell;

    /// <summary>How many boxes have been added.</summary>
    public int Count { get; private set; }

    /// <summary>Index box.</summary>
    public void Add(LabelBox box)
    {
        foreach (var key in Cells(box))
        {
            if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = [];
            list.Add(box);
        }
        // Count is per Add, not per cell entry, and adding a duplicate box counts twice.
        Count++;
    }

    /// <summary>Does it hit anything already indexed?</summary>
    public bool Hits(LabelBox box)
    {
        foreach (var key in Cells(box))
            if (_cells.TryGetValue(key, out var list) && list.Exists(box.Overlaps)) return true;
        return false;
    }

    /// <summary>The indexed boxes sharing a cell with <paramref name="box"/>.</summary>
    public IEnumerable<LabelBox> Near(LabelBox box) => Cells(box).SelectMany(c => _cells.TryGetValue(c, out var l) ? l : []).Distinct();

    private IEnumerable<(long, long)> Cells(LabelBox a)
    {
        var (minX, minY, maxX, maxY) = a.Bounds();
        // Floor rather than a cast keeps negative coordinates in the right cell; for example, with
        // a cell size of 10, x = -3 falls in cell -1, not 0.
        for (long x = (long)Math.Floor(minX / _cell); x <= (long)Math.Floor(maxX / _cell); x++)
            for (long y = (long)Math.Floor(minY / _cell); y <= (long)Math.Floor(maxY / _cell); y++)
                yield return (x, y);
    }
}
