/*
 * Runs an interactive drainage-accumulation study on a picked surface. When terrain forms are
 * available, the whole study is handed to them; otherwise a text report is printed and a keyword
 * loop follows. One keyword reprompts four thresholds, recomputes the study from the existing
 * analysis and reports again. Cancel or a second keyword leaves with nothing written. Any other
 * answer saves the settings if they were replaced, draws the study in one transaction and ends.
 */
using Localization;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Interactive drainage-accumulation study over a surface: reports natural depressions and streams,
/// lets the thresholds be adjusted and recomputed, then saves the settings and draws the study.
/// </summary>
public sealed class DrainageStudyCommand : EditorCommand
{
    public override string Name => StringTable.bJj();

    public override string LocalName => StringTable.bMs();

    public override IReadOnlyList<string> Aliases => [StringTable.bMT(), StringTable.bMt()];

    public override string Description => StringTable.bMU();

    public override async Task RunAsync(EditorSession s)
    {
        var surface = await DrainagePick.SurfaceAsync(s);
        if (surface is null) return;
        // `?? default` turns a null pick result into a tuple whose study is null, so the next
        // check also covers a cancelled study pick.
        var (model, study) = await DrainagePick.StudyAsync(s, surface) ?? default;
        if (study is null) return;

        var settings = TerrainDrainage.Settings(s.Document, surface.Name);
        // Keeps the settings as loaded, so the save step can tell whether the adjustment branch
        // replaced them.
        var before = settings;
        if (TerrainForms.Available(s))
        {
            await DrainageForms.StudyAsync(s, surface, model!, study);
        }
        else
        {
            Report(s, study);
            while (true)
            {
                var r = await s.GetKeywordAsync(new KeywordPrompt
                {
                    Message = StringTable.CachedString16301(),
                    Keywords = KeywordList.Parse(StringTable.CachedString16302(), StringTable.CachedString16303()),
                    Default = StringTable.CachedString16304(),
                });
                // Cancel or this keyword ends the loop without saving or drawing.
                if (r.IsCancel || r.IsKeyword(StringTable.cVa())) break;
                if (r.IsKeyword(StringTable.CachedString16305()))
                {
                    var o = settings.Study;
                    var volume = await DrainagePick.NumberAsync(s, StringTable.CachedString16306(), o.MinVolume);
                    // Cancelling any one of the four number prompts ends the whole command,
                    // discarding thresholds already entered in this pass.
                    if (volume is not double v) break;
                    var depth = await DrainagePick.NumberAsync(s, StringTable.CachedString16307(), o.MinDepth);
                    if (depth is not double dpth) break;
                    // Shares are stored as fractions but prompted as percentages. For example,
                    // 0.25 is offered as 25. An entry of 150 clamps to 100 and is stored as 1.0,
                    // and an entry of 0 clamps to 0.1 and is stored as 0.001.
                    var natural = await DrainagePick.NumberAsync(s, StringTable.CachedString16308(), o.NaturalCatchmentShare * 100);
                    if (natural is not double nat) break;
                    var stream = await DrainagePick.NumberAsync(s, StringTable.CachedString16309(), o.StreamShare * 100);
                    if (stream is not double str) break;
                    settings = settings with
                    {
                        Study = o with
                        {
                            MinVolume = Math.Max(v, 0), MinDepth = Math.Max(dpth, 0),
                            NaturalCatchmentShare = Math.Clamp(nat, 0.1, 100) / 100,
                            StreamShare = Math.Clamp(str, 0.1, 100) / 100,
                        },
                    };
                    // Recomputes from the existing analysis and the document's hydrography at the
                    // grid's cell size, so the surface is not analysed again.
                    study = DrainageStudy.Compute(study.Analysis, settings.Study, TerrainDrainage.Hydrography(s.Document, study.Grid.Cell), settings.Decisions);
                    Report(s, study);
                    continue;
                }

                // Every answer not handled above reaches this point, including the default
                // keyword.
                using var tx = s.StartTransaction(StringTable.cXm());
                // The comparison is by reference, so any completed adjustment is saved even when
                // the numbers entered match the old ones.
                if (ReferenceEquals(settings, before) == false) TerrainDrainage.SaveSettings(s, tx, surface, settings);
                var drawn = TerrainDrainage.DrawStudy(s, tx, surface, study);
                tx.Commit();
                s.WriteLine($"{StringTable.CachedString16310()}{drawn}{StringTable.CachedString16311()}{StringTable.bMG()}{StringTable.GetString323()}{StringTable.bMg()}{StringTable.GetString163()}{StringTable.CachedString16312()}{StringTable.GetString165()}");
                break;
            }
        }
    }

    /// <summary>Prints the accumulation report.</summary>
    public static void Report(EditorSession s, DrainageStudy study)
    {
        var shown = study.Shown.ToList();
        var catchments = shown.Count(d => d.Class == AccumulationClass.Pond);
        var streams = shown.Count(d => d.Class == AccumulationClass.Natural);
        // The last figure is the number of features in the full study that are not shown.
        s.WriteLine($"{StringTable.bMu()}{study.Grid.Columns}{StringTable.Lx()}{study.Grid.Rows}{StringTable.bMV()}{TerrainDrainage.FormatNumber(study.Grid.Cell, 2)}{StringTable.bCU()}{shown.Count}{StringTable.bMv()}{catchments}{StringTable.bMW()}{streams}{StringTable.bMw()}{study.All.Count - shown.Count}{StringTable.bMX()}");
        // Lists at most 60 features. With 75 shown, 60 lines are printed, then a line reporting
        // the remaining 15.
        foreach (var d in shown.Take(60))
        {
            s.WriteLine(DrainagePick.Line(d));
        }

        if (shown.Count > 60) s.WriteLine($"{StringTable.bMx()}{shown.Count - 60}{StringTable.GetString165()}");
        s.WriteLine(StringTable.bMY());
    }
}
