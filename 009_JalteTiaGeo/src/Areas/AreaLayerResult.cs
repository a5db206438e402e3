namespace JalteTia.Geo.Areas;

/// <summary>
/// What loading a layer over a region gave: the features, whether every square came back
/// (<paramref name="complete"/>), whether some square was cut at the item limit
/// (<paramref name="clipped"/>), a message for the person, and how many squares failed.
/// </summary>
public sealed record AreaLayerResult(string layerId, IReadOnlyList<AreaFeature> features, bool complete, bool clipped, string? message, int failures)
{
    public string LayerId => layerId;
    public IReadOnlyList<AreaFeature> Features => features;
    public bool Complete => complete;
    public bool Clipped => clipped;
    public string? Message => message;
    public int Failures => failures;

    /// <summary>Nothing asked: the view is below the layer's minimum zoom.</summary>
    public static AreaLayerResult Zoom(string layerId) =>
        new(layerId, Array.Empty<AreaFeature>(), complete: false, clipped: false, message: "Geo.Areas.ZoomIn", failures: 0);
}
