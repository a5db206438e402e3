using JalteTia.App.Services;
using JalteTia.Geo.Areas;

namespace JalteTia.App.Dialogs;

/// <summary>The page that <see cref="AreasWindow"/> drives as its web map: JSON messages go out
/// through it (the browser, or a test's recorder).</summary>
internal interface IAreasMapChannel
{
    /// <summary>Sends one JSON message to the page.</summary>
    void Post(string json);
}

/// <summary>The web map's own browser as the channel.</summary>
internal sealed class BrowserChannel(WebMapBrowser browser) : IAreasMapChannel
{
    public void Post(string json) => browser.Post(json);
}

/// <summary>One feature as the map draws it: its key, colour (#RRGGBB), fill and stroke opacity,
/// stroke width, label, polygons and bounds.</summary>
internal sealed record SceneItem(string Key, string Color, double Fill, double Stroke, double Width, string Label,
    IReadOnlyList<AreaPolygon> Polygons, GeoBox Bounds);
