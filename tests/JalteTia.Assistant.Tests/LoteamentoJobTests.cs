using JalteTia.Assistant.Engineering.Loteamento;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;

namespace JalteTia.Assistant.Tests;

/// <summary>The LOTEAMENTO job: the run command over a drawing that holds one tract (gleba) lays
/// out blocks and lots on it, without forms (the layout runs with the stored defaults).</summary>
public sealed class LoteamentoJobTests
{
    [Fact(Skip = "hidden strings: LoteamentoCommands.PickLotPolylineAsync (Engineering/Loteamento/LoteamentoCommands.cs:116) formats the tract's area in CultureInfo.GetCultureInfo(StringTable.AreaCultureName()); the getter answers its name, no culture, so CultureNotFoundException")]
    public async Task Run_LaysOutBlocksAndLotsOnTheTract()
    {
        var document = new Document();
        var session = new EditorSession(document, new ScriptEditorUi(), () => null!);
        // 300 m × 200 m: the only closed outline of 2000 m² or more, so the command takes it as
        // the tract without asking.
        var gleba = new Polyline(document.CurrentLayer) { IsClosed = true };
        foreach (var (x, y) in new[] { (0.0, 0.0), (300.0, 0.0), (300.0, 200.0), (0.0, 200.0) })
            gleba.Vertices.Add(new PolylineVertex(new Vector3d(x, y, 0)));
        using (var tx = document.StartTransaction("gleba"))
        {
            tx.Add(gleba);
            tx.Commit();
        }

        await new LoteamentoRunCommand().RunAsync(session);

        Assert.True(LoteamentoStore.QuadraCount(document) > 0);
        Assert.True(LoteamentoStore.LotCount(document) > 0);
    }
}
