using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace JalteTia.Geo;

/// <summary>
/// Result of a connectivity probe for the three Google Maps APIs this library relies on:
/// Map Tiles, Geocoding and Static Maps. <see cref="Ok"/> is true only when all are usable.
/// </summary>
public sealed record MapsKeyTest(
    bool TilesOk,
    string TilesMessage,
    bool GeocodingOk,
    string GeocodingMessage,
    bool StaticOk = true,
    string StaticMessage = "")
{
    /// <summary>True only when every API passed its probe.</summary>
    public bool Ok => TilesOk && GeocodingOk && StaticOk;

    /// <summary>The human-readable names of APIs that did not pass.</summary>
    public IReadOnlyList<string> Missing
        => [.. new[] { (TilesOk, "Maps Tiles API"), (GeocodingOk, "Geocoding API"), (StaticOk, "Maps Static API") }
            .Where(pair => !pair.Item1)
            .Select(pair => pair.Item2)];

    /// <summary>The per-API outcomes combined into one line for status display.</summary>
    public string Summary
        => $"Tiles: {TilesMessage} | Geocoding: {GeocodingMessage} | Static: {StaticMessage}"
           + (Missing.Count > 0 ? $" [not enabled: {string.Join(", ", Missing)}]" : string.Empty);
}

/// <summary>
/// A map tile session: its token, when it expires, the tile size and the image format.
/// </summary>
public sealed record MapTileSession(string Token, DateTimeOffset Expiry, int TileSize, string ImageFormat);

/// <summary>
/// One map tile plus HTTP cache metadata (max age and ETag), and whether the server
/// reported it as not modified.
/// </summary>
public sealed record MapTileResponse(byte[] Image, TimeSpan? MaxAge, string? ETag, bool NotModified);

/// <summary>
/// A single geocoding hit: the address and its coordinates.
/// </summary>
public sealed record GeocodeResult(string Address, double Latitude, double Longitude);

/// <summary>
/// A failure reported by the Google Maps APIs.
/// <see cref="Status"/> carries the HTTP status code when one was reported.
/// </summary>
public sealed class GoogleMapsException : Exception
{
    /// <summary>
    /// The status is optional because some failures carry no HTTP response; callers must treat a
    /// null status as "unknown" rather than as a success code.
    /// </summary>
    public GoogleMapsException(string message, HttpStatusCode? status = null) : base(message)
    {
        // Stored once at construction and exposed read-only, so the status seen by a catch block
        // always matches the one passed at the throw site.
        Status = status;
    }

    /// <summary>
    /// Null when the failure was not tied to an HTTP response. When set, it lets callers branch on
    /// codes such as forbidden or too many requests without parsing the message text.
    /// </summary>
    public HttpStatusCode? Status { get; }
}
