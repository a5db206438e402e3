namespace JalteTia.Geo;

/// <summary>
/// An encoded tile held by <see cref="MapTileCache"/> — the image bytes plus when the copy stops
/// being trustworthy. <see cref="MapTileCache"/> never inspects the bytes.
/// </summary>
/// <param name="Image">Encoded image bytes.</param>
/// <param name="Expires">When the cached copy should be considered stale.</param>
/// <param name="ETag">Entity tag of the tile, or <c>null</c> for sources without one.</param>
public sealed record CachedTile(byte[] Image, DateTimeOffset Expires, string? ETag);

/// <summary>
/// Shared cache for fetched map tiles: a size-bounded LRU of tiles kept in memory.
/// Thread-safe: tiles are fetched from pool threads. The caller owns freshness — a tile that
/// <see cref="CachedTile.Expires"/> decides is stale must be refetched, revalidating by
/// <see cref="CachedTile.ETag"/> where the source has one.
/// </summary>
public sealed class MapTileCache
{
    /// <summary>
    /// Maps each key to its node in the recency list, so lookups and moves avoid walking the list.
    /// </summary>
    private readonly Dictionary<TileKey, LinkedListNode<(TileKey, CachedTile)>> nodes;

    /// <summary>
    /// Most recently used tile first; eviction takes from the end.
    /// </summary>
    private readonly LinkedList<(TileKey, CachedTile)> order;

    private readonly object sync;

    private int maxCount;

    public MapTileCache(int capacity = 512)
    {
        maxCount = capacity;
        nodes = new Dictionary<TileKey, LinkedListNode<(TileKey, CachedTile)>>();
        order = new LinkedList<(TileKey, CachedTile)>();
        sync = new object();
    }

    public int Count
    {
        get
        {
            lock (sync)
            {
                return nodes.Count;
            }
        }
    }

    /// <returns>The cached tile — fresh or stale — or <c>null</c> when <paramref name="key"/> is nowhere to be found.</returns>
    public CachedTile? Get(TileKey key)
    {
        lock (sync)
        {
            if (!nodes.TryGetValue(key, out LinkedListNode<(TileKey, CachedTile)>? value))
            {
                return null;
            }

            // Moving the hit to the front makes the least recently read or written tile the next
            // one evicted.
            order.Remove(value);
            order.AddFirst(value);
            return value.Value.Item2;
        }
    }

    public void Put(TileKey key, CachedTile tile)
    {
        lock (sync)
        {
            if (nodes.TryGetValue(key, out LinkedListNode<(TileKey, CachedTile)>? value))
            {
                // The old node is dropped before the new one is added, so a key never appears
                // twice in the list.
                order.Remove(value);
            }

            nodes[key] = order.AddFirst((key, tile));
            // Evicts from the back until the count fits; with a capacity of 0 or less, even the
            // tile just added is evicted.
            while (nodes.Count > maxCount)
            {
                LinkedListNode<(TileKey, CachedTile)>? last = order.Last;
                // Guard against an empty list, which would only happen with a negative capacity
                // and an emptied dictionary.
                if (last == null)
                {
                    break;
                }

                nodes.Remove(last.Value.Item1);
                order.RemoveLast();
            }
        }
    }

    public void Clear()
    {
        lock (sync)
        {
            nodes.Clear();
            order.Clear();
        }
    }
}
