/*
 * Wraps three Google Maps HTTP services (tile sessions and tiles, geocoding and static map
 * pictures) over one shared HttpClient and one key. The tile methods depend on each other in
 * order: CreateSessionAsync returns a MapTileSession, and GetTileAsync and GetAttributionAsync
 * both need its token. Every request goes through SendAsync, which adds a user-agent and turns
 * transport failures and timeouts into GoogleMapsException. Error replies also become
 * GoogleMapsException, built by ErrorMessage or inline, with any key text passed through Redact
 * first. TestAsync calls one method per family and reports each outcome separately.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalteTia.Geo;

/// <summary>
/// Client for the three Google Maps Platform APIs the app uses, gathered on one
/// HTTP client behind one key:
/// <list type="bullet">
///   <item>Map Tiles (satellite under-layer) — session tokens + /v1 tiles</item>
///   <item>Geocoding (place search)</item>
///   <item>Static Maps</item>
/// </list>
/// </summary>
public sealed partial class GoogleMapsClient
{
    private readonly HttpClient httpClient;
    /// <summary>
    /// The key goes in the X-goog-api-key header for tile calls but in the query string for geocode
    /// and static map calls, which is why error text is redacted before it is surfaced.
    /// </summary>
    private readonly string apiKey;

    public const string TilesBase = "https://tile.googleapis.com";
    public const string GeocodeUrl = "https://maps.googleapis.com/maps/api/geocode/json";
    public const string StaticUrl = "https://maps.googleapis.com/maps/api/staticmap";

    // Google Cloud API keys always carry this prefix; matching it lets us
    // scrub the key from error text before anything is logged or rendered.
    [GeneratedRegex(@"AIza[0-9A-Za-z_\-]{20,}")]
    private static partial Regex ApiKeyRegex();

    public GoogleMapsClient(HttpClient http, string key)
    {
        this.httpClient = http;
        this.apiKey = key;
    }

    // Replaces any API key found in the text.
    public static string Redact(string? text) =>
        text == null ? string.Empty : ApiKeyRegex().Replace(text, "[key]");

    /// <summary>
    /// One diagnostic call per API family: Tiles session creation, a geocode of
    /// a fixed query and a small static map. Each step reports OK or Google's
    /// message.
    /// </summary>
    public async Task<MapsKeyTest> TestAsync(CancellationToken ct = default)
    {
        // Each flag stays false unless its call returns without throwing. Only GoogleMapsException
        // is caught per step, so one failing API still lets the later steps run. Any other
        // exception type ends the whole test.
        var mapsEnabled = false;
        string mapsDetail;
        try
        {
            var session = await CreateSessionAsync("satellite", null, ct).ConfigureAwait(false);
            mapsEnabled = true;
            // The session expiry is converted to local time and printed in the current culture's
            // short general date/time pattern.
            mapsDetail = $"OK. Session expires {session.Expiry.ToLocalTime():g}.";
        }
        catch (GoogleMapsException ex)
        {
            mapsDetail = ex.Message;
        }

        var geocodeEnabled = false;
        string geocodeDetail;
        try
        {
            var found = await GeocodeAsync("Ponto decimal, Pontos, PI, Brazil", ct).ConfigureAwait(false);
            geocodeEnabled = true;
            // An empty result still counts as enabled, because GeocodeAsync returns an empty list
            // for ZERO_RESULTS instead of throwing. The "R" format with invariant culture always
            // prints a '.' decimal separator.
            geocodeDetail = found.Count > 0
                ? $"OK. '{found[0].Address}' at {found[0].Latitude.ToString("R", CultureInfo.InvariantCulture)}, {found[0].Longitude.ToString("R", CultureInfo.InvariantCulture)}"
                : "OK (no match for the test query)";
        }
        catch (GoogleMapsException ex)
        {
            geocodeDetail = ex.Message;
        }

        var staticEnabled = false;
        string staticDetail;
        try
        {
            // A 64x64 picture at scale 1 keeps the test download small. Success also requires that
            // StaticMapAsync's PNG signature check passes.
            await StaticMapAsync(-9.39, -40.51, 10, 64, 64, 1, "roadmap", ct).ConfigureAwait(false);
            staticEnabled = true;
            staticDetail = "OK";
        }
        catch (GoogleMapsException ex)
        {
            staticDetail = ex.Message;
        }

        return new MapsKeyTest(mapsEnabled, mapsDetail, geocodeEnabled, geocodeDetail, staticEnabled, staticDetail);
    }

    /// <summary>
    /// Opens a Map Tiles session. When layer types are given they are sent
    /// along with the overlay flag turned off.
    /// </summary>
    public async Task<MapTileSession> CreateSessionAsync(string mapType, IReadOnlyList<string>? layerTypes, CancellationToken ct = default)
    {
        // The serialized body always carries a fixed Portuguese (Brazil) language and BR region
        // alongside the requested map type.
        var body = new Dictionary<string, object>
        {
            ["mapType"] = mapType,
            ["language"] = "pt-BR",
            ["region"] = "BR",
        };
        // An empty list is handled like null: neither layerTypes nor overlay is sent.
        if (layerTypes != null && layerTypes.Count > 0)
        {
            body["layerTypes"] = layerTypes;
            body["overlay"] = false;
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, TilesBase + "/v1/createSession");
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // The header (not ?key=) keeps the secret out of any logged URL.
        request.Headers.Add("X-goog-api-key", this.apiKey);

        using var response = await SendAsync(request, "open a maps session", ct).ConfigureAwait(false);
        // The body is read before the status check so that ErrorMessage can pull Google's reason
        // out of a failed reply.
        var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new GoogleMapsException(ErrorMessage(response.StatusCode, content), response.StatusCode);
        }

        // No expiry in the body: assume 13 days.
        using var document = JsonDocument.Parse(content);
        var root = document.RootElement;
        // The expiry is read as a string of Unix seconds. If it is absent or not an integer, the
        // code falls back to 13 days from the current UTC time.
        var expiry = root.TryGetProperty("expiry", out var expiryElement) &&
                     long.TryParse(expiryElement.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                     ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                     : DateTimeOffset.UtcNow.AddDays(13);

        // A missing "session" property makes GetProperty throw rather than reach this message. The
        // GoogleMapsException here covers only a null value.
        var apiToken = root.GetProperty("session").GetString() ??
                    throw new GoogleMapsException("Google Maps did not return a session.");

        // When the reply omits tileSize or imageFormat, the defaults are 256 and "jpeg"; a null
        // imageFormat also becomes "jpeg".
        var tileSize = root.TryGetProperty("tileSize", out var size) ? size.GetInt32() : 256;

        var imageFormat = root.TryGetProperty("imageFormat", out var format) ? format.GetString() ?? "jpeg" : "jpeg";

        return new MapTileSession(apiToken, expiry, tileSize, imageFormat);
    }

    /// <summary>
    /// Fetches one tile. When Google answers 304 Not Modified the result has
    /// empty bytes and the not-modified flag set, so the caller can keep
    /// serving its cached copy.
    /// </summary>
    public async Task<MapTileResponse> GetTileAsync(MapTileSession session, int z, int x, int y,
        string? etag = null, CancellationToken ct = default)
    {
        // The session token is URI-escaped because it travels in the query string.
        var url = $"{TilesBase}/v1/2dtiles/{z}/{x}/{y}" +
                  $"?session={Uri.EscapeDataString(session.Token)}";

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("X-goog-api-key", this.apiKey);
        // TryAddWithoutValidation sends the caller's etag exactly as stored, quotes included,
        // without header parsing.
        if (etag != null) request.Headers.TryAddWithoutValidation("If-None-Match", etag);

        using var response = await SendAsync(request, "open a maps session", ct).ConfigureAwait(false);

        var maxAge = response.Headers.CacheControl?.MaxAge;
        // If the reply carries no ETag, the caller's value is kept so the next conditional request
        // can still use it.
        var etag2 = response.Headers.ETag?.ToString() ?? etag;

        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            // The tile bytes are an empty array, and the flag tells the caller to keep its cached
            // copy. MaxAge may still refresh the cache lifetime.
            return new MapTileResponse([], maxAge, etag2, true);
        }

        if (!response.IsSuccessStatusCode)
        {
            // The body is read as text only on this failure path. On success it is read as bytes.
            throw new GoogleMapsException(ErrorMessage(response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)), response.StatusCode);
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return new MapTileResponse(bytes, maxAge, etag2, false);
    }

    /// <summary>
    /// Attribution text for the view window at <paramref name="zoom"/>.
    /// </summary>
    public async Task<string> GetAttributionAsync(MapTileSession session, int zoom,
        double north, double south, double east, double west, CancellationToken ct = default)
    {
        // The bounds are formatted with "R" and invariant culture so that no culture can insert a
        // comma into the query.
        var url = $"{TilesBase}/tile/v1/viewport" +
                  $"?session={Uri.EscapeDataString(session.Token)}" +
                  $"&zoom={zoom}" +
                  $"&north={north.ToString("R", CultureInfo.InvariantCulture)}" +
                  $"&south={south.ToString("R", CultureInfo.InvariantCulture)}" +
                  $"&east={east.ToString("R", CultureInfo.InvariantCulture)}" +
                  $"&west={west.ToString("R", CultureInfo.InvariantCulture)}";

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("X-goog-api-key", this.apiKey);

        using var response = await SendAsync(request, "open a maps session", ct).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new GoogleMapsException(ErrorMessage(response.StatusCode, content), response.StatusCode);
        }

        using var document = JsonDocument.Parse(content);
        return document.RootElement.TryGetProperty("copyright", out var copyright)
            ? copyright.GetString() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Static map picture centred on the given point; returns the PNG bytes.
    /// </summary>
    public async Task<byte[]> StaticMapAsync(double lat, double lon, int zoom, int width, int height, int scale,
        string mapType, CancellationToken ct = default, bool labels = true)
    {
        // Without labels, a style that hides them is appended.
        var styleStep = labels ? string.Empty :
            $"&style={Uri.EscapeDataString(MapPage.UnlabeledMapStyle)}";

        // Example: lat 1.5, lon -2, zoom 10, 64x64, scale 1 gives
        // center=1.5,-2&zoom=10&size=64x64&scale=1. mapType is inserted without escaping, while
        // the key is escaped.
        var url = StaticUrl +
                  $"?center={lat.ToString("R", CultureInfo.InvariantCulture)},{lon.ToString("R", CultureInfo.InvariantCulture)}" +
                  $"&zoom={zoom}&size={width}x{height}&scale={scale}&maptype={mapType}{styleStep}&key={Uri.EscapeDataString(this.apiKey)}";

        // No key header is added here, because this endpoint takes the key from the URL.
        using var request = new HttpRequestMessage(HttpMethod.Get, url);

        using var response = await SendAsync(request, "load map picture", ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is redacted because the request URL, key included, can be echoed back
            // in it.
            var detail = Redact(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
            // A 403 gets the setup hint prefixed. Trim removes the trailing space when the detail
            // is empty.
            throw new GoogleMapsException(response.StatusCode == HttpStatusCode.Forbidden
                    ? $"{SATTELITE_403_HINT}{detail}".Trim()
                    : $"Google Maps replied with HTTP {(int)response.StatusCode}: {detail}".Trim(),
                response.StatusCode);
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // PNG payloads start with 0x89 0x50, whereas a Google error payload is text.
        if (bytes.Length <= 8 || bytes[0] != 0x89 || bytes[1] != 0x50)
        {
            throw new GoogleMapsException("Google Maps did not return a map picture.");
        }

        return bytes;
    }

    /// <summary>Up to five matches for a short address / place query (pt-BR, Brazil bias).</summary>
    public async Task<IReadOnlyList<GeocodeResult>> GeocodeAsync(string address, CancellationToken ct = default)
    {
        // The search is biased to Brazil with region=br and Portuguese results. The address is
        // escaped, so spaces and commas are safe.
        var url = $"{GeocodeUrl}?address={Uri.EscapeDataString(address)}&region=br&language=pt-BR&key={Uri.EscapeDataString(this.apiKey)}";

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await SendAsync(request, "search the map", ct).ConfigureAwait(false);

        var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Unlike the tile calls, this path does not include the response body in the message.
            throw new GoogleMapsException($"Google Maps replied with HTTP {(int)response.StatusCode}.", response.StatusCode);
        }

        // Google may return API-level statuses in an HTTP success, such as disabled API, invalid key, over quota, denied referrer/API.
        using var document = JsonDocument.Parse(content);
        var root = document.RootElement;
        // A reply without a "status" property makes GetProperty throw.
        var status = root.GetProperty("status").GetString();
        if (status == "ZERO_RESULTS")
        {
            // No match is not treated as an error: callers receive an empty array.
            return Array.Empty<GeocodeResult>();
        }

        if (status == "REQUEST_DENIED")
        {
            // Google's explanation is redacted and appended only for a denied request.
            var message = root.TryGetProperty("error_message", out var err) ? Redact(err.GetString()) : string.Empty;
            throw new GoogleMapsException($"Search failed ({status}). {message}".Trim());
        }

        if (status != "OK")
        {
            // Any status other than OK, ZERO_RESULTS or REQUEST_DENIED ends up here, reported
            // without Google's error_message.
            throw new GoogleMapsException($"Search failed ({status}).");
        }

        // At most the first five results are kept, in Google's order. Each one needs
        // formatted_address and geometry.location.lat/lng, or GetProperty throws.
        return root.GetProperty("results").EnumerateArray()
            .Take(5)
            .Select(result =>
            {
                var location = result.GetProperty("geometry").GetProperty("location");
                return new GeocodeResult(
                    result.GetProperty("formatted_address").GetString() ?? string.Empty,
                    location.GetProperty("lat").GetDouble(),
                    location.GetProperty("lng").GetDouble());
            }).ToList();
    }

    /// <summary>
    /// ResponseContentRead buffers the whole body before returning, so callers can read it after
    /// the fact. The 'what' text only shapes the error message.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, string what, CancellationToken ct)
    {
        // The product token is added to this request's own headers, so it is added once for each
        // message sent.
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("SpecFlow", "^A.3.20"));
        try
        {
            return await this.httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Transport errors are rewrapped with their message redacted, because it may contain
            // the URL and its key.
            throw new GoogleMapsException($"Could not {what}: {Redact(ex.Message)}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new GoogleMapsException($"Google Maps timed out while trying to {what}.");
        }
    }

    /// <summary>
    /// The trailing space lets a detail be appended directly. This text is used for 403 replies
    /// here and in StaticMapAsync, and for 400 replies that mention a referer.
    /// </summary>
    private const string SATTELITE_403_HINT =
        "Static map request denied. If this key was created from a legacy-UI Cloud project, reissue the key from the current Google Cloud console; otherwise verify Billing and Static Map API enablement and key restrictions (HTTP referrer / mobile id matching SpecFlow's package and Android SHA-1). Quota: Static Map is ~$2/1k loads and Geocoding charges per unique address — cache per-frame picture loads and retained Base64 geocode suggestions. ";

    // Extracts Google's human-readable reason from the error JSON when present
    // and builds the message for the status code.
    private static string ErrorMessage(HttpStatusCode code, string? body)
    {
        // The detail stays empty when the body is not JSON or lacks error.message. Only
        // JsonException is swallowed.
        var detail = string.Empty;
        try
        {
            using var document = JsonDocument.Parse(body!);
            if (document.RootElement.TryGetProperty("error", out var error) &&
                error.TryGetProperty("message", out var message))
            {
                detail = Redact(message.GetString());
            }
        }
        catch (JsonException)
        {
            // Non-JSON error body.
        }

        // The arms are checked top to bottom. A 400 that mentions a referer returns the hint
        // alone. A 403 that mentions a referer or the blocked-app marker returns hint plus detail
        // without trimming. Any other 403 is trimmed. For example, a 500 with an empty detail
        // gives "Google Maps replied with HTTP 500:".
        var text = code switch
        {
            HttpStatusCode.BadRequest when detail.Contains("referer", StringComparison.Ordinal) =>
                SATTELITE_403_HINT,
            HttpStatusCode.Forbidden when detail.Contains("referer", StringComparison.Ordinal) ||
                                          detail.Contains("API_KEY_IOS_APP_BLOCKED", StringComparison.Ordinal) =>
                $"{SATTELITE_403_HINT}{detail}",
            HttpStatusCode.Forbidden =>
                $"{SATTELITE_403_HINT}{detail}".Trim(),
            _ => $"Google Maps replied with HTTP {(int)code}: {detail}".Trim()
        };

        return text;
    }
}
