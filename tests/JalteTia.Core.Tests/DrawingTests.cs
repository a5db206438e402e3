/*
 * Each fact builds its own objects and checks one behaviour of the core drawing model. The
 * behaviours run from hatch and multiline text layout, through undo and redo of transactions, to
 * dimension, layer, page setup and plot style state.
 */
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Plotting;
using JalteTia.Core.Text;

namespace JalteTia.Core.Tests;

public class DrawingTests
{
    [Fact]
    public void HatchFillsASquareWithRowsAcrossIt()
    {
        var square = new List<Vector3d> { new(0, 0), new(10, 0), new(10, 10), new(0, 10) };
        var segments = new List<(Vector3d A, Vector3d B)>();

        // Spacing 1 at angle 0 over the 0..10 square gives rows at y = 1 through 9; the edges y =
        // 0 and y = 10 add no segment, and each row spans the full 10 units.
        bool done = HatchFiller.TryGenerate(new[] { square }, HatchPatternDefinition.UserDefined(0, 1, false),
            (a, b) => segments.Add((a, b)));

        Assert.True(done);
        Assert.Equal(Enumerable.Range(1, 9).Select(i => (double)i), segments.Select(s => s.A.Y).Distinct().Order());
        Assert.All(segments, s => Assert.Equal(10, Math.Abs(s.B.X - s.A.X), 9));
    }

    [Fact]
    public void MTextLayoutWrapsWordsAndBreaksParagraphs()
    {
        // "\\P" in the C# literal is the MText paragraph break; with a width of 5, "AAAA BBBB"
        // cannot stay on one line and wraps into two.
        var text = new MText(new Layer("0"), "AAAA BBBB\\PCC", Vector3d.Zero, 1) { RectangleWidth = 5 };

        var layout = MTextLayout.Build(text, ApproximateTextMeasurer.Instance);

        Assert.Equal(new[] { "AAAA", "BBBB", "CC" }, layout.Lines.Select(l => l.Text.Trim()));
        // Baselines go down the page, so each line sits lower than the one before it.
        Assert.True(layout.Lines[0].Baseline > layout.Lines[1].Baseline);
        Assert.True(layout.Lines[1].Baseline > layout.Lines[2].Baseline);
        Assert.True(layout.Width <= 5 + 1e-9);
    }

    [Fact]
    public void UndoAndRedoRevertAndReapplyAnEdit()
    {
        var doc = new Document();
        var line = new Line(doc.DefaultLayer, new Vector3d(0, 0), new Vector3d(10, 0));
        using (var tr = doc.StartTransaction("Line"))
        {
            tr.Add(line);
            tr.Commit();
        }
        using (var tr = doc.StartTransaction("Stretch"))
        {
            tr.Modify(line);
            line.End = new Vector3d(20, 5);
            tr.Commit();
        }

        // Undo(1) returns the names of the steps it undid; the second call then removes the line
        // that "Line" added.
        Assert.Equal(new[] { "Stretch" }, doc.Undo.Undo(1));
        Assert.Equal(new Vector3d(10, 0), line.End);
        doc.Undo.Undo(1);
        Assert.DoesNotContain(line, doc.ModelSpace.Entities);

        // Redo with no count reapplies every undone step, oldest first, restoring both the line
        // and its stretched end.
        Assert.Equal(new[] { "Line", "Stretch" }, doc.Undo.Redo());
        Assert.Contains(line, doc.ModelSpace.Entities);
        Assert.Equal(new Vector3d(20, 5), line.End);
    }

    [Fact]
    public void ScalingAnAngularDimensionKeepsItsAngle()
    {
        var dim = new Dimension(new Layer("0")) { Type = DimensionType.Angular, Measurement = Math.PI / 2 };

        // The measurement is an angle, so scaling by 2 must leave π/2 unchanged.
        dim.TransformBy(Matrix3d.Scaling(2));

        Assert.Equal(Math.PI / 2, dim.Measurement, 9);
    }

    [Fact]
    public void FreezingALayerMarksTheDocumentModified()
    {
        var doc = new Document();
        var layer = doc.AddNewLayer();
        doc.MarkSaved();

        // MarkSaved cleared the modified flag just before, so IsModified can only turn true
        // through the freeze.
        Assert.Null(doc.SetLayerFrozen(layer, true));

        Assert.True(doc.IsModified);
    }

    [Fact]
    public void PageSetupCopyKeepsTheStandardScale()
    {
        var source = new PageSetup { StandardScaleType = 5 };
        var copy = new PageSetup();

        copy.CopyFrom(source);

        Assert.Equal(5, copy.StandardScaleType);
    }

    [Fact]
    public void PlotStyleTableWrittenReadsBackWithItsStyle()
    {
        var table = PlotStyleTable.CreateNamedTable("plan");
        // The new named table holds a single style, "Normal", whose colour and line weight are
        // changed before it is written.
        table.Styles[0].Color = new RgbColor(0xB0, 0x8C, 0x00);
        table.Styles[0].LineWeightMm = 0.35;

        // Going through ToBytes and Read must keep the style's name, colour and line weight.
        var read = PlotStyleTable.Read(table.ToBytes());

        var style = Assert.Single(read.Styles);
        Assert.Equal("Normal", style.Name);
        Assert.Equal(new RgbColor(0xB0, 0x8C, 0x00), style.Color);
        Assert.Equal(0.35, style.LineWeightMm);
    }
}
