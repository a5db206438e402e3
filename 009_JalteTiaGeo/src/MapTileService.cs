using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalteTia.Geo
{
    /// <summary>
    /// High-level, cached access to the map tile API.
    ///
    /// Two layers of caching keep requests to Google down:
    ///  * sessions are created once per map kind and reused until shortly
    ///    before they expire;
    ///  * tile images are cached in <see cref="MapTileCache"/>, and a stale
    ///    tile is refreshed with a conditional request that answers
    ///    "304 Not Modified" instead of resending the bytes.
    /// </summary>
    public sealed class MapTileService
    {
        private readonly Func<GoogleMapsClient?> _client;
        private readonly Dictionary<MapKind, MapTileSession> _sessions = new();
        private readonly SemaphoreSlim _sessionGate = new(1, 1);
        private readonly Func<DateTimeOffset> _clock;

        public MapTileService(
            Func<GoogleMapsClient?> client,
            MapTileCache? cache = null,
            Func<DateTimeOffset>? clock = null)
        {
            _client = client;
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
            Cache = cache ?? new MapTileCache();
        }

        public MapTileCache Cache { get; }

        /// <summary>Message of the last failed request; cleared on success.</summary>
        public string? LastError { get; private set; }

        /// <summary>A valid session, created on first use.</summary>
        public async Task<MapTileSession> SessionAsync(MapKind kind, CancellationToken ct = default)
        {
            // MapKind.None has no session; any other kind not listed below falls through to
            // satellite with a roadmap layer.
            if (kind == MapKind.None)
                throw new ArgumentOutOfRangeException(nameof(kind));

            // One caller at a time may read or replace a session, so concurrent first requests for
            // a kind create a single session.
            await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Reuse a session that stays valid for more than ten minutes.
                if (_sessions.TryGetValue(kind, out var held)
                    && held.Expiry > _clock().AddMinutes(10))
                    return held;

                // The client is fetched per call, so a key chosen after construction takes effect;
                // a null client means no key.
                var client = _client() ?? throw new GoogleMapsException(GeoResource.MapNoKey);
                MapTileSession created = kind switch
                {
                    MapKind.Aerial => await client.CreateSessionAsync("satellite", null, ct).ConfigureAwait(false),
                    MapKind.Terrain => await client.CreateSessionAsync("terrain", ["roadmap"], ct).ConfigureAwait(false),
                    MapKind.Road => await client.CreateSessionAsync("roadmap", null, ct).ConfigureAwait(false),
                    _ => await client.CreateSessionAsync("satellite", ["roadmap"], ct).ConfigureAwait(false),
                };
                // Replaces any expiring session for this kind; sessions of other kinds stay
                // untouched.
                _sessions[kind] = created;
                return created;
            }
            finally { _sessionGate.Release(); }
        }

        /// <summary>
        /// One tile's image bytes, or null when the tile cannot be obtained.
        /// Never throws on a service problem: the failure lands in
        /// <see cref="LastError"/> and a missing tile renders as a blank area.
        /// </summary>
        public async Task<byte[]?> GetTileAsync(TileKey key, CancellationToken ct = default)
        {
            // A still-fresh cache entry costs no request at all. The tile is
            // re-read once its lifetime has run out.
            var cached = Cache.Get(key);
            // Expires equal to the current time already counts as stale.
            if (cached is not null && cached.Expires > _clock())
                return cached.Image;

            try
            {
                // Session creation throws GoogleMapsException when no key exists, which the catch
                // below turns into LastError.
                var session = await SessionAsync(key.Kind, ct).ConfigureAwait(false);
                var client = _client() ?? throw new GoogleMapsException(GeoResource.MapNoKey);
                // Passing the cached ETag lets the service answer Not Modified instead of
                // resending the image.
                var reply = await client
                    .GetTileAsync(session, key.Z, key.X, key.Y, cached?.ETag, ct)
                    .ConfigureAwait(false);
                // A reply without MaxAge gets an expiry of now, so the tile is refetched next time
                // unless an ETag allows a cheap refresh.
                var expires = _clock() + (reply.MaxAge ?? TimeSpan.Zero);

                // On Not Modified the cached bytes are kept, since the reply carries none.
                var image = reply.NotModified && cached is not null ? cached.Image : reply.Image;
                // A tile is cached only when it has bytes and either a positive lifetime or an
                // ETag; with neither, a cache entry would never save a request.
                if (image.Length > 0 && ((reply.MaxAge.HasValue && reply.MaxAge.Value > TimeSpan.Zero) || reply.ETag is not null))
                    Cache.Put(key, new CachedTile(image, expires, reply.ETag));

                LastError = null;
                // An empty image is reported as null so it renders as a blank area.
                return image.Length > 0 ? image : null;
            }
            catch (GoogleMapsException error)
            {
                // Other exception types, including cancellation, are not caught and reach the
                // caller.
                LastError = error.Message;
                return null;
            }
        }

        /// <summary>Attribution/copyright text for a viewport.</summary>
        public async Task<string> GetAttributionAsync(
            MapKind kind, int zoom,
            double north, double south, double east, double west,
            CancellationToken ct = default)
        {
            try
            {
                var session = await SessionAsync(kind, ct).ConfigureAwait(false);
                var client = _client() ?? throw new GoogleMapsException(GeoResource.MapNoKey);
                return await client
                    .GetAttributionAsync(session, zoom, north, south, east, west, ct)
                    .ConfigureAwait(false);
            }
            catch (GoogleMapsException error)
            {
                LastError = error.Message;
                // Callers get an empty string rather than an exception, and the reason stays in
                // LastError.
                return string.Empty;
            }
        }

        /// <summary>Forget sessions, tiles and the last error.</summary>
        public void Reset()
        {
            // Following requests create fresh sessions and refetch every tile.
            _sessions.Clear();
            Cache.Clear();
            LastError = null;
        }
    }
}
