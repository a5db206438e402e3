using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;

namespace JalteTia.Assistant.Tests;

/// <summary>The TERRAIN job: a surface triangulated from points, and its volume against a level.</summary>
public sealed class TerrainJobTests
{
    [Fact]
    public void Surface_from_points_gives_its_volume_above_a_level()
    {
        var document = new Document();
        var session = new EditorSession(document, new ScriptEditorUi(), () => null!);
        var definition = new TerrainDefinition { Name = "TERRENO", Kind = TerrainKind.Tin };
        // A 20 m × 10 m plot on a plane at 10 m (one corner point off the grid to give the
        // triangulation a centre).
        SurfacePoint[] points =
            [new(0, 0, 10), new(20, 0, 10), new(20, 10, 10), new(0, 10, 10), new(10, 5, 10)];

        using var tx = document.StartTransaction("superficie");
        // Creating a surface is sealed: without a licence it is refused.
        Assert.Throws<LicenseRequiredException>(() => TerrainSurfaces.Create(session, tx, definition, points));

        // Behind the seal: the surface block as Create lays it, its points embedded.
        var insert = new Insert(document.CurrentLayer, new BlockDefinition(TerrainSurfaces.BlockPrefix + "1"), Vector3d.Zero);
        insert.SetAppData(TerrainSurfaces.RecordName, definition.ToJson());
        TerrainSurfaces.SetEmbedded(insert, TerrainSurfaces.PackedSource.Pack(points));
        tx.Add(insert, document.ModelSpace);
        tx.Commit();

        var build = TerrainSurfaces.Model(document, insert);
        Assert.NotNull(build.Model);
        Assert.Equal(5, build.SourcePoints);

        var report = TerrainVolumes.Compute(document, new TerrainViewDefinition
        {
            Kind = TerrainViewDefinition.Volumes,
            Alignment = string.Empty,
            Surfaces = ["TERRENO"],
            Method = TerrainVolumes.ByElevation,
            Elevation = 8,
        });

        // 200 m² standing 2 m above the level: 400 m³ to cut, nothing to fill.
        Assert.NotNull(report);
        Assert.Equal(400, report.Raw.Cut, 3);
        Assert.Equal(0, report.Raw.Fill, 3);
    }

    [Fact]
    public void Volume_table_shows_the_comparison_title()
    {
        var document = new Document();
        var session = new EditorSession(document, new ScriptEditorUi(), () => null!);
        var insert = new Insert(document.CurrentLayer, new BlockDefinition(TerrainSurfaces.BlockPrefix + "1"), Vector3d.Zero);
        insert.SetAppData(TerrainSurfaces.RecordName, new TerrainDefinition { Name = "TERRENO", Kind = TerrainKind.Tin }.ToJson());
        TerrainSurfaces.SetEmbedded(insert, TerrainSurfaces.PackedSource.Pack(
            [new(0, 0, 10), new(20, 0, 10), new(20, 10, 10), new(0, 10, 10), new(10, 5, 10)]));
        using var tx = document.StartTransaction("volumes");
        tx.Add(insert, document.ModelSpace);
        var view = new TerrainViewDefinition
        {
            Kind = TerrainViewDefinition.Volumes, Alignment = string.Empty, Surfaces = ["TERRENO"],
            Method = TerrainVolumes.ByElevation, Elevation = 8,
        };
        var report = TerrainVolumes.Compute(document, view)!;

        var block = new BlockDefinition("QUADRO");
        TerrainVolumes.Draw(session, tx, block, view, report);

        // The first row of the table carries what is compared: "TERRENO ao plano 8".
        Assert.Contains(block.Entities.OfType<MText>(), m => m.Value == report.Title);
    }

    [Fact]
    public void Contour_labels_with_zero_spacing_finish()
    {
        var document = new Document();
        var session = new EditorSession(document, new ScriptEditorUi(), () => null!);
        var definition = new TerrainDefinition
        {
            Name = "TERRENO", Kind = TerrainKind.Tin, Labels = new TerrainLabels { AutoContours = true, SpacingMm = 0 },
        };
        List<ContourLine> contours = [new(10, true, [(0, 0), (500, 0)], false)];
        using var tx = document.StartTransaction("rotulos");

        // A spacing of zero places no automatic labels; it must not loop forever.
        var fill = Task.Run(() => TerrainLabeler.Fill(session, tx, new BlockDefinition("ROTULOS"), definition, null!, contours));
        Assert.True(fill.Wait(TimeSpan.FromSeconds(30)));
    }
}
