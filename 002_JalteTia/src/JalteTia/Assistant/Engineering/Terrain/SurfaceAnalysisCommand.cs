/*
 * Lets the user pick a terrain surface, choose an analysis mode, and write the new analysis
 * settings into the surface's definition. Modes come from a fixed preset or from keyword prompts:
 * reset the analysis, toggle arrows, classify by Embrapa soil classes, or classify by elevation
 * into a chosen number of bands. Unless a form takes over editing, the updated definition is saved
 * through TerrainSurfaces.UpdateAsync inside one committed transaction. Afterwards each class
 * region's area and share are printed.
 */
using Localization;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Geo;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Colors the selected surface's plan area by Embrapa classes or by elevation
/// (hypsometric tints), legend and per-class area included; <c>OFF</c> removes it.
/// Rebuilds from the surface's definition, in one transaction.
/// </summary>
public sealed class SurfaceAnalysisCommand : EditorCommand
{
    /// <summary>
    /// A null preset means the mode is asked for at run time. Any other value fixes the mode and
    /// picks which names are shown.
    /// </summary>
    private readonly string? _preset;
    public SurfaceAnalysisCommand(string? preset = null) => _preset = preset;
    /// <summary>
    /// Name, LocalName and Description each map the preset to its own string. Null or any unmatched
    /// preset falls to the last arm.
    /// </summary>
    public override string Name => _preset switch
    {
        Asstr.Key_EifHE9n => Sgd.Key_syRzGwis,
        Asstr.__RFf77CS => Sgd.Key_ZBLecrcY,
        Asstr.Key_TIflnox2 => Sgd.Key_aOYRYRd0,
        _ => Sgd.Key_j5HiiixS,
    };
    public override string LocalName => _preset switch
    {
        Asstr.Key_EifHE9n => Sgd.Key_0krXto7F,
        Asstr.__RFf77CS => Sgd.Key_BWBjHLXU,
        Asstr.Key_TIflnox2 => Sgd.Key_pXbk9roL,
        _ => Sgd.Key_fLOq0hIE,
    };
    public override string Description => _preset switch
    {
        Asstr.Key_EifHE9n => Sgd.Key_o6zE6pEl,
        Asstr.__RFf77CS => Sgd.v___i9AzDmB0EjirQq5D4EP,
        Asstr.Key_TIflnox2 => Sgd.Key_E3GOsMhh,
        _ => Sgd.Key_1tIihGMX,
    };

    public override async Task RunAsync(EditorSession s)
    {
        // If no surface is picked, or it has no model, the command ends without any change.
        TerrainSurface? surface = await TerrainPick.PickAsync(s, Sgd.Key_zPxUnES6);
        if (surface is null) return;
        ISurfaceModel? model = TerrainPick.Model(s, surface, false);
        if (model is null) return;
        // Starts from the surface's current settings. Most cases below copy it with `with`, so
        // fields they don't set keep their earlier values.
        TerrainAnalysis analysis = surface.Definition.Analysis;
        // Taken once from the model before any change. Used both for the elevation range and as
        // the denominator of the printed percentages.
        SurfaceStatistics stats = model.Statistics;
        string? preset = _preset;

        // With no preset and forms available, the form does the editing. The method returns before
        // the transaction below.
        if (preset is null && TerrainForms.Available(s))
        {
            await TerrainForms.EditAsync(s, surface, Asstr.__X6Gtakw, Sgd.Key_kahEOvuE);
            return;
        }
        else
        {
            if (preset is null)
            {
                var m = KeywordList.Parse(Sgd.Key_RFYqcVaU, Sgd.Key_5r627uNN);
                var md = await s.GetKeywordAsync(new KeywordPrompt
                {
                    Message = Sgd.Key_QOEGmO16,
                    Keywords = m,
                    Default = analysis.Kind == TerrainAnalysisKind.Soil ? Asstr.Key_TIflnox2 : Asstr.Key_EifHE9n,
                });
                if (md.IsCancel) return;
                // A non-cancelled answer with no keyword falls back to this keyword.
                preset = md.Keyword ?? Asstr.Key_EifHE9n;
            }

            switch (preset)
            {
                case Asstr.Key_4lXtf9x3:
                    // Replaces the whole analysis with a default instance, dropping classes,
                    // colors and flags.
                    analysis = new TerrainAnalysis();
                    break;
                case Asstr.__RFf77CS:
                    // For an active analysis only Arrows flips, e.g. true becomes false. When it
                    // is Off, a full Embrapa soil setup is built with arrows on and no legend.
                    analysis = analysis.Kind != TerrainAnalysisKind.Off
                        ? analysis with { Arrows = !analysis.Arrows }
                        : new TerrainAnalysis { Kind = TerrainAnalysisKind.Soil, Classes = TerrainAnalysis.EmbrapaClasses, Colors = TerrainAnalysis.EmbrapaColors, Arrows = true, Legend = false };
                    break;
                case Asstr.Key_TIflnox2:
                    var m = KeywordList.Parse(Sgd.Key_yLewo8gL, Sgd.Key_UwgCxigj);
                    var md = await s.GetKeywordAsync(new KeywordPrompt
                    {
                        Message = Sgd.Key_AZB5Dqh5,
                        Keywords = m,
                        Default = analysis.Degrees ? Asstr.Key_BM9COWjU : Asstr.Key_guoackZW,
                    });
                    if (md.IsCancel) return;
                    // Degrees is true only for that keyword. Arrows and other unset fields carry
                    // over.
                    analysis = analysis with { Kind = TerrainAnalysisKind.Soil, Classes = TerrainAnalysis.EmbrapaClasses, Colors = TerrainAnalysis.EmbrapaColors, Degrees = md.IsKeyword(Asstr.Key_BM9COWjU), Legend = true };
                    break;
                default:
                    // The band count is held to 2–15. A result that is neither cancelled nor OK
                    // uses 8.
                    var b = await s.GetIntegerAsync(new IntegerPrompt { Message = Sgd.Key_5fYHTjnH, Default = 8, Min = 2, Max = 15 });
                    if (b.IsCancel) return;
                    var classes = TerrainAnalysis.ElevationClasses(stats.MinZ, stats.MaxZ, b.IsOk ? (int)b.Value : 8);
                    // The color count equals the class count, so each band gets one color.
                    analysis = analysis with { Kind = TerrainAnalysisKind.Elevation, Classes = classes, Colors = TerrainAnalysis.HypsometricColors(classes.Count), Legend = true };
                    break;
            }
        }
        // The `using` disposes the transaction. If UpdateAsync throws, Commit is never reached.
        using var t = s.StartTransaction(LocalName.ToLowerInvariant());
        await TerrainSurfaces.UpdateAsync(s, t, surface.Insert, surface.Definition with { Analysis = analysis }, Sgd.Key_7TI8lkDU);
        t.Commit();

        // Regions print in class order. Area is divided by 10,000 and shown to 4 decimals, then as
        // a percent of plan area; Math.Max prevents division by zero. For example, 25,000 of
        // 100,000 prints 2.5 and 25.0.
        if (analysis.Kind != TerrainAnalysisKind.Off)
            foreach (var r in TerrainAnalysisDisplay.Regions(analysis, model).OrderBy(d => d.Class))
            s.WriteLine(Sgd.Key_JSurbbqm + TerrainAnalysisDisplay.ClassLabel(analysis, analysis.Classes[r.Class]) + StringTable.GetString167() + TerrainPick.FormatNumber(r.Area / 10_000d, 4) + Sgd.Key_gyZ24oPX + TerrainPick.FormatNumber(r.Area / Math.Max(stats.Area2D, 1e-9) * 100, 1) + Sgd.Key_eZfbTqCL);
    }
}
