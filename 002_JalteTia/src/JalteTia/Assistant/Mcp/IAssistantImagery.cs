using JalteTia.Assistant.Engineering.Imagery;
using JalteTia.Geo;

namespace JalteTia.Assistant.Mcp;

/// <summary>
/// Access by the assistant to the basemap &mdash; <c>ImageryController</c> drives it
/// through the window (dispatcher) and hides the façade from the pipe. For a disabled source or
/// without internet it declines; it never simulates an image. A source needs a key specific to
/// each user; without one, <see cref="Source"/> refuses with the reason that tells it apart &mdash;
/// never a neighbouring service in its place, and never a 2× attempt against the same wall.
/// </summary>
public interface IAssistantImagery
{
    /// <summary>The normative basemap the application holds now (None | Ortofoto | Satellite | GoogleMaps | GoogleHybrid).</summary>
    MapKind Mode { get; }

    /// <summary>The opacity of the basemap as a whole, 0–100 &mdash; the layer drawn over the image.</summary>
    int Opacity { get; }

    /// <summary>Leaves a basemap in the normative mode, waiting for the first frame. Without the
    /// caller, <see cref="Mode"/> would still report the old one, because the command only sends
    /// the message to the window thread.</summary>
    Task<BasemapStatus> SetAsync(MapKind kind, int? opacity, TimeSpan timeout);

    /// <summary>The ortophoto, the satellite imagery or the street map just asked for, or null with
    /// the reason &mdash; a source with no key of this user is declined by name, and one a large-scale
    /// service case answers a neighbouring one it does not do stops with a reason, because an article
    /// about it would deliver the keyless mosaic as the one asked for.</summary>
    IImagerySource Source(MapKind kind, out string reason);
}
