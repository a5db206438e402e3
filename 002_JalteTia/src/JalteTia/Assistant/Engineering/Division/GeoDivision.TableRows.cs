using JalteTia.Core.Entities;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering.Division;

public static partial class GeoDivision
{
    /// <summary>The root of <paramref name="r"/>'s division tree: its parents are followed while one is on file.</summary>
    static DivisionRecord Top(Document d, DivisionRecord r)
    {
        var all = All(d);
        while (all.FirstOrDefault(x => x.Id == r.Parent) is { } up) r = up;
        return r;
    }

    /// <summary>The areas of a division that no child division divides further.</summary>
    static IEnumerable<GeoGleba> Leaves(DivisionRecord node, List<DivisionRecord> all, List<GeoGleba> glebas)
        => glebas.Where(g => node.Parcels.Contains(g.Name) && !all.Any(x => x.Parent == node.Id && x.MatrixName == g.Name));

    /// <summary>A table row: the plane perimeter of the outline, the share of the matrix in percent, and
    /// below the FMP when smaller than it. No frontage: the record holds no access geometry.</summary>
    static ParcelRow Row(string name, double areaM2, Polyline p, double matrixM2, double fmpM2) => new(name, areaM2,
        p.Vertices.Select((v, i) => (p.Vertices[(i + 1) % p.Vertices.Count].Location - v.Location).Length).Sum(),
        matrixM2 > 0d ? areaM2 / matrixM2 * 100d : 0d, 0d, areaM2 < fmpM2, p);

    /// <summary>Nesting level of a table row: 1 for the root's parcels, one more per division step.</summary>
    static int LevelOf(Document d, string name)
    {
        var all = All(d);
        var owner = all.FirstOrDefault(x => x.Parcels.Contains(name))
            ?? all.FirstOrDefault(x => x.Id == all.FirstOrDefault(y => y.MatrixName == name)?.Parent);
        var level = 0;
        for (var r = owner; r is not null; r = all.FirstOrDefault(x => x.Id == r.Parent)) level++;
        return level;
    }
}

/// <summary>Layer of the division's area table and legends.</summary>
static class AreaLayerService
{
    public const string Name = "AREAS";
}

/// <summary>Hint shown in the table's matrix row.</summary>
static class MatrixRestoreService
{
    public static string HintText => nameof(HintText);
}
