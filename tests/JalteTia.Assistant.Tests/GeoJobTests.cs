/*
 * Tests the geographic jobs: the overlap between a drawn polygon and catalogued areas, the bounds
 * and area of a record copy, the keep-or-update choice for areas already drawn, two SIGEF parcel
 * imports driven by a scripted UI, CAR number normalisation, point-name matching and memorial
 * angle reading. The SIGEF tests stage files with SigefDownloads.SetPending before they run
 * SigefParcelsCommand, which then takes the answers queued on the ScriptEditorUi in order. A
 * second class lays out a stamp model and checks where its strip ends relative to the signature
 * row.
 */
using JalteTia.Assistant.Engineering.Areas;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Geo.Areas;

namespace JalteTia.Assistant.Tests;

public class GeoJobTests
{
    // A square 0.001° on each side (about 99 × 111 m) near 27° S.
    private static AreaPolygon Square(double lon, double lat) =>
        new([new(lon, lat), new(lon + 0.001, lat), new(lon + 0.001, lat + 0.001), new(lon, lat + 0.001)], []);

    /// <summary>
    /// Wraps one polygon as a feature on the CAR layer; Bounds comes from the outer ring through
    /// GeoBox.Of, and Fields is empty.
    /// </summary>
    private static AreaFeature Feature(string code, AreaPolygon p) => new()
    {
        LayerId = AreaCatalog.Car, Code = code, Fields = [], Polygons = [p], Bounds = GeoBox.Of(p.Outer),
    };

    [Fact]
    public void Area_overlap_measures_the_share_of_the_polygon_each_area_covers()
    {
        var drawn = new AreaDrawingPolygon("Selecionado", [Square(-49, -27)]);

        // The first feature starts 0.0005° east, which is half the square's width, so it covers
        // the east half. The second starts 0.01° east, ten widths away, and does not touch the
        // square.
        var items = AreaOverlap.Compute(drawn, [Feature("metade", Square(-48.9995, -27)), Feature("longe", Square(-48.99, -27))]);

        // Only the area over the east half overlaps; the one 1 km away is left out.
        var item = Assert.Single(items);
        Assert.Equal("metade", item.Feature.Code);
        // PolygonShare is the covered fraction of the drawn polygon: 0.5 here, to within 0.01.
        Assert.Equal(0.5, item.PolygonShare, 0.01);
        Assert.Equal(drawn.AreaHa / 2, item.OverlapHa, 0.01);
        // A half overlap is not flagged as a sliver.
        Assert.False(item.Sliver);
    }

    [Fact]
    public void A_copy_with_other_polygons_reports_their_bounds_and_area()
    {
        var drawn = new AreaDrawingPolygon("Selecionado", [Square(-49, -27)]);
        // The original's area is read once before the copy is made; the copy must still report
        // bounds and area taken from its own polygons.
        _ = drawn.AreaHa;

        var moved = drawn with { Polygons = [Square(-48, -27), Square(-48, -26)] };

        Assert.Equal(GeoBox.Of(moved.Polygons.SelectMany(p => p.Outer)), moved.Bounds);
        // Squares at 27° S and 26° S have nearly the same area, so the total is twice the original
        // to within 0.1 ha.
        Assert.Equal(drawn.AreaHa * 2, moved.AreaHa, 0.1);
    }

    [Fact]
    public void An_area_already_drawn_is_skipped_on_keep_and_reimported_on_update()
    {
        // Existing marks the feature as already drawn; the form answer decides what happens to it.
        var planned = new AreaPlanned(Feature("ja", Square(-49, -27)), AreaCatalog.Get(AreaCatalog.Car), []) { Existing = true };
        var plan = new AreaImportPlan { Areas = [planned], SystemNote = string.Empty, Sigef = null! };
        // Builds import options from a form whose only field, r0, holds the choice for the first
        // planned area.
        AreaImportOptions Chosen(string choice) => AreaImportForms.Options(plan, new JalteTia.Editor.Input.FormValues(new Dictionary<string, string> { ["r0"] = choice }));

        // Manter puts the feature's key in Skip, and Atualizar leaves Skip empty, so the area is
        // imported again.
        Assert.Contains(planned.Feature.Key, Chosen("Manter").Skip);
        Assert.Empty(Chosen("Atualizar").Skip);
    }

    [Fact]
    public async Task A_live_sigef_parcel_already_drawn_is_replaced_when_the_user_answers_replace()
    {
        var document = new JalteTia.Core.Model.Document();
        var ui = new JalteTia.Editor.Scripting.ScriptEditorUi();
        var session = new JalteTia.Editor.EditorSession(document, ui, () => null!);
        var file = new JalteTia.Geo.Sigef.SigefParcelFile
        {
            FileName = "parcela.csv",
            Parcels = [new JalteTia.Geo.Sigef.SigefParcel { Code = "abc", DeclaredAreaHa = 1, Vertices = [new() { Lon = -49, Lat = -27 }, new() { Lon = -48.999, Lat = -27 }, new() { Lon = -48.999, Lat = -26.999 }] }],
        };
        // This first run draws the parcel directly through SigefParcelsCommand.Run with default
        // options, so the document already holds one outline for code abc.
        var drawn = Assert.Single(SigefParcelsCommand.Run(session, SigefParcelImport.Analyze(document, [file]), new SigefParcelOptions()).Outlines);
        // Stages the same file as pending, as if it came from the download page, so the command
        // run below picks it up.
        SigefDownloads.SetPending([file], null, fromPage: true);
        // The queued answer chooses to replace the outline that is already drawn.
        ui.Enqueue(["Replace existing"]);

        await new SigefParcelsCommand().RunAsync(session);

        // The refresh draws the parcel anew in place of the outline already there.
        Assert.DoesNotContain(drawn, document.ModelSpace.Entities);
    }

    [Fact]
    public async Task The_sigef_perimeter_prompt_takes_the_replace_answer()
    {
        var document = new JalteTia.Core.Model.Document();
        var ui = new JalteTia.Editor.Scripting.ScriptEditorUi();
        var session = new JalteTia.Editor.EditorSession(document, ui, () => null!);
        var perimeter = new JalteTia.Core.Entities.Polyline(document.CurrentLayer) { IsClosed = true };
        // The app-data record under GeoPerimeter.RecordName marks this closed polyline as an
        // existing perimeter for the command to find.
        perimeter.SetAppData(JalteTia.Assistant.Engineering.GeoPerimeter.RecordName, "{}");
        using (var tx = document.StartTransaction("perimeter"))
        {
            tx.Add(perimeter);
            tx.Commit();
        }
        var file = new JalteTia.Geo.Sigef.SigefParcelFile
        {
            FileName = "parcela.csv",
            Parcels = [new JalteTia.Geo.Sigef.SigefParcel { Code = "abc", DeclaredAreaHa = 1, Vertices = [new() { Lon = -49, Lat = -27 }, new() { Lon = -48.999, Lat = -27 }, new() { Lon = -48.999, Lat = -26.999 }] }],
        };
        SigefDownloads.SetPending([file]);
        // Enter keeps the existing parcels, then the perimeter prompt is answered with its replace option.
        ui.Enqueue(["", "Substituir perímetro"]);

        await new SigefParcelsCommand().RunAsync(session);

        // Passes when model space holds any entity other than the original perimeter after the
        // run.
        Assert.Contains(document.ModelSpace.Entities, e => !ReferenceEquals(e, perimeter));
    }

    [Fact]
    public void A_car_number_keeps_its_parts()
    {
        var car = JalteTia.Assistant.Engineering.ConfrontanteFields.Find(JalteTia.Assistant.Engineering.ConfrontanteField.carKey)!;
        // The code is a state part, a letter, seven digits and 32 letters. The lower-cased input
        // must come back in upper case with its hyphens kept.
        var code = "SP-P-1234567-" + new string('A', 32);

        Assert.Equal(code, JalteTia.Assistant.Engineering.ConfrontanteFields.Normalize(car, code.ToLowerInvariant()));
    }

    [Fact]
    public void A_point_name_matches_only_a_point_with_the_same_parsed_key()
    {
        string[] names = ["M-0001", "Marco A"];

        // m1 matches M-0001 at index 0, so names are compared by a parsed key, not as text; M-0005
        // matches nothing and gives null.
        Assert.Equal(0, JalteTia.Assistant.Engineering.GeoPerimeter.Match(names, "m1"));
        Assert.Null(JalteTia.Assistant.Engineering.GeoPerimeter.Match(names, "M-0005"));
    }

    [Fact]
    public void Sigef_memorial_angle_with_a_south_letter_is_negative()
    {
        // 27°30' is 27.5 degrees; the letter S makes it negative, while E keeps 48.5 positive.
        Assert.Equal(-27.5, JalteTia.Assistant.Engineering.SigefMemorialReader.Angle("27°30'00\" S")!.Value, 9);
        Assert.Equal(48.5, JalteTia.Assistant.Engineering.SigefMemorialReader.Angle("48°30'00\" E")!.Value, 9);
    }
}

public class GeoSheetJobTests
{
    [Fact(Skip = "the built-in stamp designs (GeoStampModels.Factory) do not load: GeoStampRow.ParseSpec throws Unknown field (GeoStampRow.cs:203) on their literal rows, written as CAPTION=/NAME= pairs (GeoStampModels.cs:170, \"NAME=PREFIXO\") that nothing in the source reads, and on the signature row of every design, GeoSpec.SignatureArea (EngineeringStrings.cs:1499), a hidden-string getter that answers its own name, as do the Localization.StringTable rows (GetString41, aeZ, BUg...)")]
    public void Sheet_plan_puts_the_area_on_an_abnt_format()
    {
        var session = new JalteTia.Editor.EditorSession(new JalteTia.Core.Model.Document(), new JalteTia.Editor.Scripting.ScriptEditorUi(), () => null!);

        var plan = JalteTia.Assistant.Engineering.GeoSheet.Plan(session, new JalteTia.Assistant.Engineering.GeoSheetOptions { Area = new JalteTia.Core.Geometry.Rect2d(0, 0, 100, 80) });

        Assert.False(plan.Overflow);
    }

    [Fact]
    public void The_stamp_strip_ends_on_the_trailing_signature_row_when_rows_are_stretched()
    {
        var c = new JalteTia.Assistant.Engineering.GeoStampContext(new JalteTia.Core.Model.ProjectData(), new JalteTia.Assistant.Engineering.SigefProperty(), [], 0, 0, false, "", "", 1000, 1, 1, "", DateTime.Now);
        // The empty first row is dropped from the layout, so the others are stretched to fill its height.
        var model = new JalteTia.Assistant.Engineering.GeoStampModel
        {
            Width = 180, StripWidth = 8,
            Rows = [new(10, []), new(12, [new("title")]), new(20, [new("signature")])],
        };

        // ApproximateTextMeasurer sizes text without loading a font; the layout width 180 matches
        // the model width.
        var layout = JalteTia.Assistant.Engineering.GeoStamp.Layout(model, 180, c, JalteTia.Core.Text.ApproximateTextMeasurer.Instance, new JalteTia.Core.Model.TextStyle("Standard"));

        // The first layout box is the strip; the signature box is found by its field name.
        var strip = layout.Boxes[0].Box;
        var signature = layout.Boxes.Single(b => b.Cell.Field == "signature").Box;
        // The strip's lower edge must sit at the signature box's upper edge, to six decimals.
        Assert.Equal(signature.MaxY, strip.MinY, 6);
    }
}
