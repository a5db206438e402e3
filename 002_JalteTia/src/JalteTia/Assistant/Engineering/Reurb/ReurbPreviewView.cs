/*
 * Holds a preview's zoom, pan offsets and north-up flag, with two preset views at zoom 1 and no
 * pan that differ only in NorthUp.
 */
namespace JalteTia.Assistant.Engineering.Reurb;

public readonly record struct ReurbPreviewView(double Zoom, double PanX, double PanY, bool NorthUp)
{
    private static readonly ReurbPreviewView fit = new(
        Zoom: 1,
        PanX: 0,
        PanY: 0,
        NorthUp: false);

    private static readonly ReurbPreviewView fitNorthUp = new(
        Zoom: 1,
        PanX: 0,
        PanY: 0,
        NorthUp: true);

    public static ReurbPreviewView Fit => fit;

    public static ReurbPreviewView FitNorthUp => fitNorthUp;

    /// <summary>
    /// A Zoom of zero or below falls back to 1, so the scale is never zero or negative.
    /// </summary>
    public double Scale => Zoom <= 0 ? 1 : Zoom;
}
