using JalteTia.App.Controls;
using JalteTia.Core.Geometry;

namespace JalteTia.App.Tests;

// The point map's labels rest on this: a hidden label gets no spot, and labels of crowded points
// never overlap each other or a symbol; one pushed away from its symbol gets a leader back to it.
public class PointMapLabelsTests
{
    [Fact]
    public void Crowded_labels_do_not_overlap_and_hidden_ones_get_no_spot()
    {
        var seeds = Enumerable.Range(0, 9)
            .Select(i => new LabelSeed("P" + i, new Vector3d(i % 3 * 6, i / 3 * 6, 0), 2, 30, 8, true))
            .Append(new LabelSeed("hidden", new Vector3d(100, 100, 0), 2, 30, 8, false))
            .ToList();

        var spots = PointMapLabels.Layout(seeds);

        Assert.Null(spots[^1]);
        var boxes = spots.Take(9).Select((s, i) => (X0: s!.Insertion.X, Y0: s.Insertion.Y, X1: s.Insertion.X + 30, Y1: s.Insertion.Y + 8)).ToList();
        var symbols = seeds.Select(s => (X0: s.At.X - 2, Y0: s.At.Y - 2, X1: s.At.X + 2, Y1: s.At.Y + 2));
        foreach (var (a, i) in boxes.Select((b, i) => (b, i)))
        {
            Assert.DoesNotContain(boxes.Where((_, j) => j != i).Concat(symbols), b => a.X0 < b.X1 && b.X0 < a.X1 && a.Y0 < b.Y1 && b.Y0 < a.Y1);
        }
        Assert.Contains(spots.Take(9), s => s!.Leader is not null);
    }
}
