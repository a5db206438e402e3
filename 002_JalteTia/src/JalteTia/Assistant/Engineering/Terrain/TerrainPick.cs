using System.Globalization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Escolher a superfície a actuar — pedir, ou a que já estava seleccionada.
/// </summary>
public static class TerrainPick
{
    public const string None = "O desenho ainda não tem o terreno (a superfície). Comece por Terreno › Criar superfície: dos pontos do levantamento ou de um arquivo.";

    /// <summary>
    /// Um número com um número fixo de casas decimais, numa cultura fixa; um valor não finito tem
    /// texto próprio.
    /// </summary>
    public static string FormatNumber(double v, int decimals = 3)
    {
        // Non-finite values such as NaN or infinity get their own text and are never formatted as
        // numbers.
        if (!double.IsFinite(v)) return Localization.StringTable.GetString204();
        return v.ToString(Localization.StringTable.vx() + decimals.ToString(CultureInfo.InvariantCulture), numberCulture);
    }
    private static readonly CultureInfo numberCulture = CultureInfo.GetCultureInfo(Localization.StringTable.kc());

    /// <summary>
    /// Uma superfície no desenho: a que já estiver seleccionada, a única que houver, ou por pick se
    /// houver várias; em alternativa, pelo nome.
    /// </summary>
    public static async Task<TerrainSurface> PickAsync(EditorSession s, string prompt = "Selecionar superfície ou [Nome]:")
    {
        // This runs before any lookup, so every path through this method calls it first.
        TerrainSurfaces.EnsureReactor();

        // 1) A que já está na mão — criar, ou um comando anterior.
        Entity first = s.Ui.TakePickFirstSelection().FirstOrDefault(TerrainSurfaces.IsSurface);
        // A pick-first entity is used only if its definition can be read; otherwise the code falls
        // through to the whole-drawing search.
        if (first is Insert pre && TerrainSurfaces.Read(pre) is { } defP)
            return new TerrainSurface(pre, defP);

        // 2) Todas as superfícies do desenho.
        var all = TerrainSurfaces.All(s.Document).ToList();
        if (all.Count == 0)
        {
            s.WriteLine(Localization.StringTable.aRS());
            return null;
        }
        // With a single surface in the drawing, no prompt is shown, even if that surface carries
        // the app-data entry checked below.
        if (all.Count == 1) return all[0];

        // When several surfaces exist but only one lacks this app-data entry, that one is chosen
        // without asking.
        var plain = all.Where(d => d.Insert.GetAppData(Localization.StringTable.bOR()) == null).ToList();
        if (plain.Count == 1) return plain[0];

        // 3) Várias — clicar numa, ou indicar o nome.
        var filter = PickFilters.Of<Insert>(Localization.StringTable.cYQ(), TerrainSurfaces.IsSurface, i => TerrainSurfaces.Read(i)?.Name, Localization.StringTable.bQL());
        var res = await ObjectSelector.PickOrEnterAsync(s, filter, prompt);
        // A cancelled pick returns null without listing names or asking for one.
        if (res is not { } r) return null;
        if (r.Item1 is Insert hit && TerrainSurfaces.Read(hit) is { } def)
            return new TerrainSurface(hit, def);

        // Reached when the entered text or the picked object does not resolve to a readable
        // surface. The known names are listed before asking for a name.
        s.WriteLine(Localization.StringTable.cYq() + string.Join(Localization.StringTable.GetString205(), all.Select(d => d.Name)));
        var nm = await s.GetStringAsync(Localization.StringTable.cYR());
        if (!nm.IsOk) return null;
        var byName = TerrainSurfaces.Find(s.Document, nm.Text);
        // Null is still returned after the message, so callers must handle null from every exit.
        if (byName == null) s.WriteLine(Localization.StringTable.cYr() + nm.Text + Localization.StringTable.GetString199());
        return byName;
    }

    /// <summary>A <c>ISurfaceModel</c> de uma superfície; os avisos são escritos se pedidos ou se o modelo falhar.</summary>
    public static Core.Terrain.ISurfaceModel Model(EditorSession s, TerrainSurface surface, bool echoWarnings = false)
    {
        var b = TerrainSurfaces.Model(s.Document, surface.Insert);
        // Warnings are always shown when the model could not be built, even if echoWarnings is
        // false, so the caller's null has a visible reason.
        if (echoWarnings || b.Model == null)
            foreach (var w in b.Warnings) s.WriteLine(w);
        return b.Model;
    }

    /// <summary>
    /// O relatório de uma superfície: pontos, triângulos, cotas, área plana, área em superfície,
    /// extensão, e a rede regular se for raster.
    /// </summary>
    public static void Report(EditorSession s, TerrainSurface surface, Core.Terrain.ISurfaceModel model)
    {
        var st = model.Statistics;
        // The grid line is only built for raster surfaces whose model really is a GridModel;
        // otherwise it is left empty.
        var netLine = surface.Definition.Kind == TerrainKind.Raster && model is GridModel g
            ? $"{Localization.StringTable.GetString170()}{g.Columns}{Localization.StringTable.Lx()}{g.Rows}{Localization.StringTable.bKy()}{FormatNumber(g.CellSize)}" +
              (g.Kind == Core.Raster.DemKind.Dsm ? Localization.StringTable.bKZ() : g.Kind == Core.Raster.DemKind.Dtm ? Localization.StringTable.bKz() : string.Empty)
            : string.Empty;
        var kind = surface.Definition.Kind == TerrainKind.Raster
            ? Localization.StringTable.aRt() + netLine
            : Localization.StringTable.bkA();

        s.WriteLine($"{Localization.StringTable.bka()}{surface.Name}{Localization.StringTable.YW()}{kind}{Localization.StringTable.aak()}{st.Points.ToString(Localization.StringTable.aqP())}{Localization.StringTable.bkB()}{st.Triangles.ToString(Localization.StringTable.aqP())}{Localization.StringTable.bkb()}");
        s.WriteLine($"{Localization.StringTable.bkC()}{FormatNumber(st.MinZ)}{Localization.StringTable.bkc()}{FormatNumber(st.MaxZ)}{Localization.StringTable.bkD()}{FormatNumber(st.MeanZ)}{Localization.StringTable.GetString165()}");
        // Dividing the plan area by 10000 turns square metres into hectares, so 25000 m² becomes
        // 2.5 ha. This assumes the drawing units are metres.
        s.WriteLine($"{Localization.StringTable.bkd()}{FormatNumber(st.Area2D, 2)}{Localization.StringTable.aLw()}{FormatNumber(st.Area2D / 10000.0, 4)}{Localization.StringTable.bkE()}{FormatNumber(st.Area3D, 2)}{Localization.StringTable.anC()}");
        s.WriteLine($"{Localization.StringTable.bke()}{FormatNumber(st.MinX)}{Localization.StringTable.KP()}{FormatNumber(st.MaxX)}{Localization.StringTable.bkF()}{FormatNumber(st.MinY)}{Localization.StringTable.KP()}{FormatNumber(st.MaxY)}{Localization.StringTable.GetString165()}");
    }

    /// <summary>
    /// Um ângulo em radianos como azimute em graus e o octante correspondente.
    /// </summary>
    public static string Direction(double radians)
    {
        // Converts a math angle (counter-clockwise from east, in radians) to a bearing clockwise
        // from north. Example: 0 rad gives 90, and π/2 gives 0. The % operator keeps the sign of
        // the left side, so a result can be negative.
        double deg = (90.0 - radians * 180.0 / Math.PI) % 360.0;   // azimute clássico: N=0, E=90
        // Brings a negative remainder back into 0..360; for example -45 becomes 315.
        if (deg < 0) deg += 360.0;
        string[] oct = { Localization.StringTable.vx(), Localization.StringTable.BLu(), Localization.StringTable.BLV(), Localization.StringTable.BLv(), Localization.StringTable.ZS(), Localization.StringTable.BLW(), Localization.StringTable.BLw(), Localization.StringTable.BLX() };
        // Rounding to the nearest multiple of 45 can give 8 for bearings near 360, such as 350,
        // and % 8 folds that back to the first octant.
        return $"{FormatNumber(deg, 1)}{Localization.StringTable.bkf()}{oct[(int)Math.Round(deg / 45.0) % 8]}{Localization.StringTable.GetString922()}";
    }
}
