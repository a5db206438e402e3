/*
 * Lets the user pick a terrain surface and change its options, through a dialog where one is
 * available or else through a prompt loop. Each pass of the loop shows the current settings, then
 * sets one value or flips one switch on a local copy of the definition. Nothing is written while
 * the loop runs. When it ends, the copy is compared with the original, and only a changed
 * definition is passed to TerrainSurfaces.UpdateAsync inside one committed transaction.
 */
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>A surface's options — the quality of its triangulation (the longest triangle
/// side and the smallest angle allowed), whether it rebuilds automatically, and its
/// drawn parts. Each change asks once more, so several can be made a step at a time.</summary>
public sealed class SurfaceOptionsCommand : EditorCommand
{
    /// <inheritdoc />
    public override string Name => TerrainForms.SurfaceOptionsName;

    /// <inheritdoc />
    public override string LocalName => Strings.CmdSurfaceOptions;

    /// <inheritdoc />
    public override string Description => Strings.DescSurfaceOptions;

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        var surface = await TerrainPick.PickAsync(s, Strings.PromptPickSurfaceEdit);
        if (surface == null)
        {
            return;
        }

        // Where the dialog is available it edits the options; otherwise the prompts below
        // change one setting at a time.
        if (TerrainForms.Available(s))
        {
            await TerrainForms.EditAsync(s, surface, Strings.TitleSurfaceOptions,
                Strings.TxnSurfaceOptions);
            return;
        }

        // d is the working copy that each branch replaces through with; the == test after the loop
        // compares it against the picked surface's definition.
        var d = surface.Definition;
        while (true)
        {
            // o is read again on every pass, so the shown values and the prompt defaults include
            // the changes made so far.
            var o = d.Options;
            s.WriteLine(string.Format(Strings.FmtSurfaceOptions,
                o.MaxEdgeLength > 0.0 ? TerrainPick.FormatNumber(o.MaxEdgeLength, 2) : Strings.Off,
                o.MinBorderAngle > 0.0 ? TerrainPick.FormatNumber(o.MinBorderAngle, 1) + Strings.Degree
                    : Strings.Off,
                d.AutoRebuild ? Strings.RebuildAuto : Strings.RebuildOnShow,
                d.Style.ShowTriangles ? Strings.Showing : Strings.Hidden));
            var got = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = Strings.PromptSurfaceOption,
                Keywords = KeywordList.Parse(Strings.KwOptions, Strings.KwDisplay),
                Default = Strings.KwClear
            });
            // Cancel leaves the command before d is written back, so every change made in the loop
            // is dropped.
            if (got.IsCancel)
            {
                return;
            }

            if (got.IsKeyword(Strings.KwMaxLength) || got.IsKeyword(Strings.KwMinAngle))
            {
                bool meters = got.IsKeyword(Strings.KwMaxLength);
                // Both the length and the angle are read with the distance prompt, and
                // RequirePositive is false so that zero can be entered, which is shown as Off.
                var value = await s.GetDistanceAsync(new DistancePrompt
                {
                    Message = meters ? Strings.PromptMaxLength : Strings.PromptMinAngle,
                    RequirePositive = false,
                    Default = meters ? o.MaxEdgeLength : o.MinBorderAngle
                });
                if (value.IsOk)
                {
                    // A negative length is stored as 0, which turns it off. The angle is clamped
                    // to 0..59, so an entry of 75 is stored as 59 and -5 as 0.
                    d = d with
                    {
                        Options = meters
                            ? o with { MaxEdgeLength = Math.Max(0.0, value.Value) }
                            : o with { MinBorderAngle = Math.Clamp(value.Value, 0.0, 59.0) }
                    };
                }
            }
            else if (got.IsKeyword(Strings.KwRebuild))
            {
                d = d with { AutoRebuild = !d.AutoRebuild };
            }
            else if (got.IsKeyword(Strings.KwTriangles))
            {
                d = d with { Style = d.Style with { ShowTriangles = !d.Style.ShowTriangles } };
            }
            else if (got.IsKeyword(Strings.KwPoints))
            {
                d = d with { Style = d.Style with { ShowPoints = !d.Style.ShowPoints } };
            }
            else if (got.IsKeyword(Strings.KwBorder))
            {
                d = d with { Style = d.Style with { ShowBorder = !d.Style.ShowBorder } };
            }
            else
            {
                // Any other answer, such as the default keyword, ends the loop and keeps the
                // changes made so far.
                break;
            }
        }

        // Only a real change is recorded and rebuilt; Enter alone leaves it alone.
        if (d == surface.Definition)
        {
            return;
        }

        using var txn = s.StartTransaction(Strings.TxnSurfaceOptions);
        await TerrainSurfaces.UpdateAsync(s, txn, surface.Insert, d,
            Strings.CmdSurfaceEdit);
        txn.Commit();
    }
}
