/*
 * Lets the user pick a terrain surface and edit its contour style, either in a form when one is
 * available or through a repeating keyword menu. The menu path works on a local copy of the
 * surface definition and rebuilds it with each change. When the user finishes, the copy is
 * compared with the original and written back in one transaction only if something differs.
 */
using Localization;
using JalteTia.Core.Terrain;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>CONTOURS — edit the settings of an existing terrain surface (style, interval, smoothing).</summary>
public sealed class ContoursCommand : EditorCommand
{
    public override string Name => StringTable.C_CON();
    public override string LocalName => StringTable.T_CON();
    public override IReadOnlyList<string> Aliases => new SingleItemList<string>(StringTable.Alias_CON());
    public override string Description => StringTable.D_CON();

    public override async Task RunAsync(EditorSession s)
    {
        // A null result ends the command with nothing changed.
        var surface = await TerrainPick.PickAsync(s, StringTable.P_ConPick());
        if (surface == null)
        {
            return;
        }
        // When forms are available, the form editor handles the whole edit and the menu loop never
        // runs.
        if (TerrainForms.Available(s))
        {
            await TerrainForms.EditAsync(s, surface, StringTable.T_ConEdit(), StringTable.W_Terrain());
            return;
        }

        // Each edit replaces def with a new value built by a with expression, so
        // surface.Definition stays as the baseline for the comparison after the loop.
        var def = surface.Definition;
        while (true)
        {
            var st = def.Style;
            // The major spacing shown is Interval times MajorEvery, so an interval of 0.5 with
            // MajorEvery 5 displays 2.50.
            s.WriteLine($"{StringTable.P_ConHead()}{TerrainPick.FormatNumber(st.Interval, 2)}{StringTable.P_ConHeadEvery()}{st.MajorEvery}{StringTable.GetString1043()}{TerrainPick.FormatNumber(st.Interval * st.MajorEvery, 2)}{StringTable.P_ConHeadMode()}{(st.Smooth ? StringTable.W_Smooth() : StringTable.W_Facet())}{StringTable.GetString205()}{(st.ShowContours ? StringTable.W_On() : StringTable.W_Off())}{StringTable.P_ConHeadLabels()}{(st.HideMinorBelowMm > 0 ? StringTable.GetString210() : StringTable.GetString209())}{StringTable.GetString165()}");
            var p = new KeywordPrompt { Message = StringTable.P_TerrainMenu(), Keywords = KeywordList.Parse(StringTable.K_TerrainMenu(), StringTable.K_TerrainMenuLocal()), Default = StringTable.K_Done() };
            var res = await s.GetKeywordAsync(p);
            // Cancelling discards every edit made in the loop.
            if (res.IsCancel)
            {
                return;
            }
            if (res.IsKeyword(StringTable.K_Interval()))
            {
                var nd = await s.GetDistanceAsync(new DistancePrompt { Message = StringTable.P_ConInterval(), Default = st.Interval });
                // A failed prompt or a value of zero or less keeps the old interval.
                if (nd.IsOk && nd.Value > 0)
                {
                    def = def with { Style = st with { Interval = nd.Value } };
                }
                continue;
            }
            if (res.IsKeyword(StringTable.K_Major()))
            {
                var nm = await s.GetIntegerAsync(new IntegerPrompt { Message = StringTable.P_ConMajor(), Default = st.MajorEvery, Min = 1, Max = 100 });
                if (nm.IsOk)
                {
                    def = def with { Style = st with { MajorEvery = (int)nm.Value } };
                }
            }
            else if (res.IsKeyword(StringTable.K_SmoothS()) || res.IsKeyword(StringTable.K_FacetF()))
            {
                // Choosing either smooth or facet mode also turns contour display on.
                def = def with { Style = st with { Smooth = res.IsKeyword(StringTable.K_SmoothS()), ShowContours = true } };
            }
            else if (res.IsKeyword(StringTable.K_Toggle()))
            {
                def = def with { Style = st with { ShowContours = !st.ShowContours } };
            }
            else if (res.IsKeyword(StringTable.K_ConHide()))
            {
                // Flips minor-label hiding between off (0) and 1.5.
                def = def with { Style = st with { HideMinorBelowMm = st.HideMinorBelowMm > 0 ? 0.0 : 1.5 } };
            }
            else
            {
                // Any other keyword, including the default Done, leaves the loop.
                break;
            }
        }
        // No changes means no transaction is started.
        if (def == surface.Definition)
        {
            return;
        }
        using var tr = s.StartTransaction(StringTable.W_Terrain());
        await TerrainSurfaces.UpdateAsync(s, tr, surface.Insert, def, StringTable.W_ConStage());
        // If UpdateAsync throws, Commit is skipped and the transaction is disposed at scope end.
        tr.Commit();
    }
}
