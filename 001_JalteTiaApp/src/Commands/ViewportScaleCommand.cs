/*
 * Reads the scale of the viewport the host targets, shows it, and applies a new model-to-paper
 * scale the user types.
 */
using System.Globalization;
using JalteTia.Core.Model;

namespace JalteTia.App.Commands;

/// <summary>
/// Scales the objects in the paper-space viewport: "1:50".
/// </summary>
public sealed class ViewportScaleCommand : CadCommand
{
    public override string Name => "VPSCALE";
    public override string Description => "Scales the objects in the paper-space viewport: \"1:50\".";

    public override async Task ExecuteAsync(CommandContext context)
    {
        // LAYOUT ctx only — no model viewport to target otherwise.
        var viewport = context.Host.ViewportScaleTarget;
        if (viewport is null)
        {
            // The message names the missing step: with no layout open the user must switch to a
            // paper tab, otherwise a viewport frame must be selected.
            context.WriteLine(context.Host.Canvas.Layout is null ? "Open a paper-space layout tab." : "Select a viewport frame first.");
            return;
        }
        string currentName = ViewportScales.NameOf(viewport.Scale);
        // A scale without a name is shown as its raw factor with up to four decimals, while a
        // named scale keeps its name.
        string current = currentName == "Custom 1:n" ? viewport.Scale.ToString("0.####", CultureInfo.InvariantCulture) : currentName;
        context.WriteLine($"|   Scale factor: ( current:  1:{current} {(1.0 / viewport.Scale).ToString("0.####", CultureInfo.InvariantCulture)}  )");
        string? answer = await context.GetStringAsync("|   Scale factor: a model-to-paper scale (e.g. 1:50, 1:100, 1:200, 1:500) <" + current + ">: ");
        // A null or blank answer leaves the scale unchanged.
        if (string.IsNullOrWhiteSpace(answer)) return;
        if (!ViewportScales.TryParse(answer, out double scale))
        {
            context.WriteLine("Scale not recognised. Use a ratio like 1:50, a number, or a named scale (USTAND, ARCH1/8, MACH32, ...).");
            return;
        }
        context.Host.SetViewportScale(viewport, scale);
    }
}
