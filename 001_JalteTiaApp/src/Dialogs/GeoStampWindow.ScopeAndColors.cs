using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

public sealed partial class GeoStampWindow : UmbrellaWindow
{
    /// <summary>Why the preview repainted.</summary>
    private enum Scope
    {
        /// <summary>
        /// Preview, List and Rows name what a repaint touched; All covers every part.
        /// </summary>
        Preview,
        List,
        Rows,
        All,
    }

    /// <summary>
    /// Asks for a color: the host's own dialog when one is injected (<see cref="PickColor"/>), otherwise a
    /// <see cref="SelectColorWindow"/>. When only ACI colors are allowed, a non-ACI answer snaps to the
    /// nearest ACI color.
    /// </summary>
    private async Task<WindowColor?> PickColorAsync(WindowColor initial, bool aciOnly)
    {
        WindowColor? picked;
        // The injected host dialog takes priority over the built-in window whenever it is set.
        if (PickColor != null)
            picked = await PickColor(initial);
        else
            picked = await new SelectColorWindow(initial) { AciOnly = aciOnly }.ShowDialog<WindowColor?>(this);
        // An injected PickColor never sees aciOnly, so its non-ACI answer is snapped here; a
        // cancelled pick (null) passes through untouched.
        if (picked is WindowColor color && !color.IsAci && aciOnly)
            return WindowColor.FromAci(GeoStampFill.Nearest(color.ToString()));
        return picked;
    }

    /// <summary>The labels of the corners set in <paramref name="corners"/>.</summary>
    private static IEnumerable<string> CornerLabels(GeoStampCorners corners)
    {
        // Each set flag yields its label independently, in fixed top-left, top-right, bottom-left,
        // bottom-right order; no flags yields an empty sequence.
        if (corners.HasFlag(GeoStampCorners.TopLeft))
            yield return cpk.iqh.bsQ();
        if (corners.HasFlag(GeoStampCorners.TopRight))
            yield return cpk.iqh.bsr();
        if (corners.HasFlag(GeoStampCorners.BottomLeft))
            yield return cpk.iqh.bsT();
        if (corners.HasFlag(GeoStampCorners.BottomRight))
            yield return cpk.iqh.bsu();
    }
}
