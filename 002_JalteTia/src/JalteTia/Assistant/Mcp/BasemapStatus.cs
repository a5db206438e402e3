using JalteTia.Geo;

namespace JalteTia.Assistant.Mcp;

/// Estado do basemap exposto pelo MCP.
public sealed record BasemapStatus(MapKind Mode, int Opacity, int Wanted,
    int Loaded, int Failed, string? Error) {
    /// <summary>
    /// Ready needs a map mode other than None and at least one wanted tile, so zero wanted never
    /// counts as ready.
    /// </summary>
    public bool Ready => Mode != MapKind.None && Wanted > 0 && Loaded >= Wanted;
}
