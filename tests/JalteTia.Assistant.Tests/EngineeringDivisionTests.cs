/*
 * Checks area division of a 100 m square and the parallel offset of a closed axis. The first two
 * tests send a DivisionRequest to AreaDivider.Plan and read either its Best solution or its Error.
 * The third passes the square's vertices as VirtualRefs to VirtualVertices.Parallel, once with a
 * clipping contour and once without one.
 */
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Tests;

public class EngineeringDivisionTests
{
    /// <summary>
    /// Counter-clockwise square of 10,000 m², shared by all three tests; its side 0 runs from (0,0)
    /// to (100,0).
    /// </summary>
    private static readonly IReadOnlyList<Vector3d> Square =
        [new(0, 0), new(100, 0), new(100, 100), new(0, 100)];

    [Fact]
    public void Divides_a_polygon_into_parcels_by_area()
    {
        var plan = AreaDivider.Plan(new DivisionRequest
        {
            Boundary = Square,
            Parcels = [new ParcelSpec("A", 3000), new ParcelSpec("B", 2500), new ParcelSpec("C", Rest: true)],
            Direction = new CutDirection { Kind = CutDirectionKind.PerpendicularToSide, Side = 0 },
            Alternatives = false,
        });

        var best = Assert.IsType<DivisionSolution>(plan.Best);
        Assert.True(best.Valid);
        Assert.Equal(10_000, plan.MatrixPlaneAreaM2, 6);
        // A takes 3000 and B takes 2500, and C is marked Rest, so it gets the remainder: 10,000 −
        // 3000 − 2500 = 4500. Areas are rounded to three decimals before they are compared.
        Assert.Equal([3000d, 2500d, 4500d], best.Parcels.Select(p => Math.Round(p.AreaM2, 3)));
        // Three parcels in a row need two cuts.
        Assert.Equal(2, best.Cuts.Count);
        // Cuts across side 0 run parallel to the y axis: each cut is 100 m long.
        Assert.All(best.Cuts, c => Assert.Equal(100, c.LengthM, 6));
    }

    [Fact]
    public void Areas_that_exceed_the_outline_are_refused()
    {
        var plan = AreaDivider.Plan(new DivisionRequest
        {
            Boundary = Square,
            Parcels = [new ParcelSpec("A", 8000), new ParcelSpec("B", 5000), new ParcelSpec("C", Rest: true)],
        });

        // 8000 + 5000 = 13,000 m² is more than the 10,000 m² outline, so no solution is chosen and
        // an error text is reported instead.
        Assert.Null(plan.Best);
        Assert.NotEmpty(plan.Error);
    }

    [Fact]
    public void A_parallel_to_a_closed_axis_keeps_its_closing_side()
    {
        var document = new JalteTia.Core.Model.Document();
        VirtualRef[] axis = [.. Square.Select(p => new VirtualRef("", p, null, 0, 0, 0))];
        VirtualRef[] clip = [.. new Vector3d[] { new(-50, -50), new(150, -50), new(150, 150), new(-50, 150) }.Select(p => new VirtualRef("", p, null, 0, 0, 0))];

        // Left of the counter-clockwise square is its inside: a 90 m square, wholly within the clip.
        foreach (var contour in new[] { clip, null })
        {
            // The null contour runs the same check without clipping; each call must give exactly
            // one border with exactly one piece.
            var piece = Assert.Single(Assert.Single(VirtualVertices.Parallel(document, axis, true, 5, null, contour).Borders).Pieces);
            // The four corners plus the repeated first point make five vertices; the equal ends
            // show that the closing side was kept.
            Assert.Equal(5, piece.Count);
            Assert.Equal(piece[0].Position, piece[^1].Position);
        }
    }
}
