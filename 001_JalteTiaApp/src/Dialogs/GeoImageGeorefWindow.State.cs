using System.Globalization;
using Avalonia.Controls;

namespace JalteTia.App.Dialogs;

public sealed partial class GeoImageGeorefWindow
{
    /// <summary>The confirm button; enabled only while <see cref="World"/> has a placement.</summary>
    private readonly Button _confirmButton;

    /// <summary>
    /// Shows the raster's computed extent in the world, or what is still missing, and lets the
    /// placement be confirmed only once there is one.
    /// </summary>
    private void Refresh()
    {
        var world = World;
        _confirmButton.IsEnabled = world is not null;
        _resultText.Text = world is { } w
            ? string.Format(CultureInfo.GetCultureInfo("cs-CZ"), "Rastr: E {0:0.00} – {1:0.00}, N {2:0.00} – {3:0.00}", w.MinX, w.MaxX, w.MinY, w.MaxY)
            : "Zadejte oba pixely a dva různé body KN.";
    }
}
