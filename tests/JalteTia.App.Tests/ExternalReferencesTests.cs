using JalteTia.App.Controls;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.App.Tests;

// The external-references panel rests on this listing: images are grouped by saved path without
// regard to case (one row, counting the entities), a file that can't be found is "not found", the
// orthophoto stamp's "file" names the source system, and xref blocks are listed as loaded, not images.
public class ExternalReferencesTests
{
    [Fact]
    public void Images_group_by_path_ignoring_case_and_xrefs_count_their_top_level_inserts()
    {
        var document = new Document();
        var layer = document.CurrentLayer;
        RasterImage Image(string path) => new(layer, path, Vector3d.Zero, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), 10, 10);
        var stamped = Image("/nowhere/plan.TIF");
        stamped.SetAppData(RasterImage.OrthoDataName, """{"file":"IBGE"}""");
        var xref = document.Blocks.Add(new BlockDefinition("site") { IsXref = true });
        using (var tx = document.StartTransaction("refs"))
        {
            tx.Add(Image("/nowhere/plan.tif"));
            tx.Add(stamped);
            tx.Add(new Insert(layer, xref, Vector3d.Zero));
            tx.Commit();
        }

        var rows = ExternalReferences.List(document);

        var image = Assert.Single(rows, r => r.IsImage);
        Assert.Equal((2, ExternalReferences.NotFound, "IBGE"), (image.Count, image.Status, image.System));
        var site = Assert.Single(rows, r => !r.IsImage);
        Assert.Equal(("site", 1, ExternalReferences.Loaded), (site.Name, site.Count, site.Status));
    }
}
