/*
 * Keeps decoded raster pixels for drawing: it locates image files, opens each file once as a
 * PyramidSource, and serves its pixels as fixed-size tiles or as one downscaled whole image.
 * SourceOf creates a per-path entry and opens the file inline or on a thread-pool task, raising
 * Changed when that finishes. CollectTiles then looks up tiles under the gate lock and either
 * decodes missing ones inline or queues them for worker tasks, which decode them and raise Changed
 * again. Tiles and whole images share one LRU list and byte count. Evicted images are retired and
 * disposed later by CollectTiles, so an image already handed out stays valid for a while.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalteTia.Core;
using JalteTia.Core.Model;
using JalteTia.Core.Raster;
using JalteTia.Core.Work;
using JalteTia.Rendering.Raster;
using SkiaSharp;

namespace JalteTia.Rendering;

/// <summary>
/// Decoded raster images, held as tiles of each image's pyramid, loaded
/// lazily and evicted least-recently-used to keep the decoded bytes under
/// <see cref="BudgetBytes"/>. A file that cannot be opened is remembered as
/// failed until it is unloaded.
///
/// Tiles are decoded by a few background workers, or on the calling thread
/// when <see cref="Synchronous"/> is set. An idle worker exits and is started
/// again when more work arrives. Files are identified by their path, ignoring
/// case.
/// </summary>
public sealed class RasterImageCache : IDisposable
{
    /// <summary>
    /// Memo of ResolvePath keyed by the stored path and the drawing's folder. A null result is
    /// memoized too, so Resolve repeats its package lookup on every call for such a file.
    /// </summary>
    private readonly ConcurrentDictionary<(string Path, string? DrawingDir), string?> resolved = new();
    /// <summary>
    /// Keys compare ignoring case, so "A.PNG" and "a.png" share one source and one failure state.
    /// </summary>
    private readonly ConcurrentDictionary<string, PathEntry> entries =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards lru, tiles, cachedBytes, decoders and work. Each PathEntry is locked on itself, and
    /// doomed is locked on its own list.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// The most recently used key is at the front; eviction takes keys from the end.
    /// </summary>
    private readonly LinkedList<TileKey> lru = new();
    /// <summary>
    /// Holds both pyramid tiles and the whole images from Get. Each value keeps its lru node, so a
    /// hit moves to the front without searching the list.
    /// </summary>
    private readonly Dictionary<TileKey, (SKImage Image, LinkedListNode<TileKey> Node)> tiles = new();
    /// <summary>
    /// Sum of width*height*4 (RGBA bytes) over the images in tiles.
    /// </summary>
    private long cachedBytes;
    /// <summary>
    /// Running DecodeWorker tasks. Enqueue raises it up to Decoders, and an idle worker lowers it.
    /// </summary>
    private int decoders;
    /// <summary>
    /// Evicted or replaced images, each stamped with the tick it was retired. DisposeRetired frees
    /// them later, because a caller may still be drawing them.
    /// </summary>
    private readonly List<(SKImage Image, long Since)> doomed = new();
    /// <summary>
    /// Pending tile decodes, at most one per key; a repeated request only refreshes the item's
    /// Wanted tick.
    /// </summary>
    private readonly List<WorkItem> work = new();
    /// <summary>
    /// Gets one permit per new work item; a worker takes at most one item per wake.
    /// </summary>
    private readonly SemaphoreSlim available = new(0);
    /// <summary>
    /// Dispose cancels it, which ends waiting workers and, through linked sources, pyramid builds.
    /// </summary>
    private readonly CancellationTokenSource cancel = new();
    private bool disposed;
    public event EventHandler? Changed;

    static RasterImageCache()
    {
        // The default runner ignores the name and uses the thread pool. Because the property is
        // static, replacing it affects every cache.
        RunBackground = (name, run, token) => Task.Run(() => run(token), token);
        SkiaRasterCodecs.Register();
    }

    /// <summary>Default for <see cref="BudgetBytes"/>.</summary>
    public const long DefaultBudgetBytes = 268435456L;

    /// <summary>
    /// Decode synchronously on the calling thread.
    /// </summary>
    public bool Synchronous { get; set; }

    /// <summary>
    /// Byte budget for the decoded pixels kept in the cache.
    /// </summary>
    public long BudgetBytes { get; set; } = 256L * 1024 * 1024;

    /// <summary>
    /// Build pyramid levels for large images that have none cached.
    /// </summary>
    public bool BuildPyramids { get; set; } = true;

    /// <summary>
    /// In synchronous mode, build a missing pyramid on the calling thread.
    /// </summary>
    public bool BuildPyramidOnDemand { get; set; }

    /// <summary>
    /// Simultaneous tile decode workers.
    /// </summary>
    public int Decoders { get; set; } = Math.Clamp(Environment.ProcessorCount / 2, 2, 4);

    /// <summary>
    /// Runs a named background job (a pyramid build) with its cancellation token.
    /// </summary>
    public static Func<string, Func<CancellationToken, Task>, CancellationToken, Task> RunBackground { get; set; }

    /// <summary>
    /// Bytes of decoded pixels currently held.
    /// </summary>
    public long CachedBytes
    {
        // Read under gate because workers change the count on other threads.
        get { lock (gate) return cachedBytes; }
    }

    public string? Resolve(string filePath, string? drawingPath)
    {
        // Absolute folder of the drawing, or null when there is no drawing path.
        string? drawingDir = string.IsNullOrEmpty(drawingPath)
            ? null
            : Path.GetDirectoryName(Path.GetFullPath(drawingPath));
        string? dir = resolved.GetOrAdd((filePath, drawingDir), key => ResolvePath(key.Path, key.DrawingDir));
        if (dir is null)
        {
            // Used only when no file on disk matched. The package search result is not memoized.
            PackageFiles? package = DocumentFiles.For(drawingPath);
            dir = package?.Find(filePath);
        }
        return dir;
    }

    public void ForgetPaths()
    {
        resolved.Clear();
    }

    /// <summary>
    /// Find an image file: the path as stored; as relative to the drawing's
    /// folder; then that file NAME in the folder.
    /// </summary>
    public static string? ResolvePath(string filePath, string? drawingDir)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return null;
        try
        {
            // An absolute path that exists is returned unchanged.
            if (Path.IsPathFullyQualified(filePath) && File.Exists(filePath)) return filePath;
            if (drawingDir is null) return null;
            if (!Path.IsPathFullyQualified(filePath))
            {
                // For example, "img\a.png" with folder "C:\d" gives "C:\d\img\a.png"; GetFullPath
                // also folds any "..".
                string beside = Path.GetFullPath(Path.Combine(drawingDir, filePath));
                if (File.Exists(beside)) return beside;
            }
            // Forward slashes become backslashes before the last segment is taken. For example,
            // "D:/scans/a.png" with folder "C:\d" gives "C:\d\a.png". An empty name, from a path
            // ending in a separator, yields null.
            string name = Path.GetFileName(filePath.Replace('/', '\\'));
            string local = Path.Combine(drawingDir, name);
            return name.Length > 0 && File.Exists(local) ? local : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
            or IOException or UnauthorizedAccessException)
        {
            // Malformed or inaccessible paths are reported as not found.
            return null;
        }
    }

    /// <summary>Pyramid levels (long side, px), coarsest first.</summary>
    public static readonly int[] Levels = { 512, 2048, 8192 };

    /// <summary>Tile edge (source px).</summary>
    public const int TileSize = 512;

    /// <summary>Never request more tiles than this per level per call.</summary>
    public const int MaxTilesPerRequest = 256;

    /// <summary>
    /// Pixel level for an on-screen size: the first of <see cref="Levels"/> that covers it.
    /// </summary>
    public static int LevelFor(double screenPixels)
    {
        // For example, 1000 screen pixels gives index 1 (2048). Anything over 8192 gives the last
        // index.
        for (int i = 0; i < Levels.Length; i++)
            if (screenPixels <= Levels[i]) return i;
        return Levels.Length - 1;
    }

    /// <summary>The image's pyramid source, or null while it is opened or when it failed.</summary>
    public PyramidSource? SourceOf(string path, out bool failed, out string? error)
    {
        PathEntry entry = entries.GetOrAdd(path, p => new PathEntry(p));
        // The per-entry lock ensures only one open starts for a path.
        lock (entry)
        {
            failed = entry.Failed;
            error = entry.Error;
            // Failed stays set until Unload removes the entry; after that, the next call makes a
            // fresh entry and retries.
            if (entry.Source is not null || entry.Failed) return entry.Source;
            if (!entry.Decoding)
            {
                // Set under the lock, so concurrent callers get null instead of opening the file a
                // second time.
                entry.Decoding = true;
                if (Synchronous)
                {
                    // Runs while this thread holds the entry lock. Decode's own lock(entry)
                    // re-enters, because Monitor locks are reentrant.
                    Decode(entry);
                    failed = entry.Failed;
                    error = entry.Error;
                    return entry.Source;
                }
                else
                    _ = Task.Run(() =>
                    {
                        // Callers get null until Changed fires and they ask again.
                        Decode(entry);
                        RaiseChanged();
                    });
            }
            return null;
        }
    }

    /// <summary>The source's pixel size once known.</summary>
    public (int W, int H)? SizeOf(string path)
    {
        var src = SourceOf(path, out _, out _);
        return src is null ? null : (src.Width, src.Height);
    }

    void Decode(PathEntry entry)
    {
        PyramidSource? source = null;
        try
        {
            source = new PyramidSource(RasterFormats.Open(entry.Path));
            // A pyramid is built only when enabled, when the source reports it needs one for
            // Levels[1] (2048), and when no cached pyramid could be attached.
            if (BuildPyramids && source.NeedsPyramid(Levels[1]) && !source.TryAttachCached())
            {
                // In background mode the source is published at once while levels build. In
                // synchronous mode without BuildPyramidOnDemand, the source is used as it is.
                if (!Synchronous) BuildInBackground(entry, source);
                else if (BuildPyramidOnDemand) source.BuildPyramid(null, CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or NotSupportedException or ArgumentException
            or InvalidOperationException)
        {
            // A partly opened source is released, so Source ends up null with Failed and Error
            // set.
            source?.Dispose();
            source = null;
            lock (entry)
            {
                entry.Failed = true;
                entry.Error = ex.Message;
            }
        }
        lock (entry)
        {
            // Source is published only after the pyramid decision, so SourceOf never returns it
            // before TryAttachCached has run.
            entry.Source = source;
            entry.Decoding = false;
        }
    }

    void BuildInBackground(PathEntry entry, PyramidSource source)
    {
        // Linked so that Dispose cancels it as well as Unload, which reaches it through
        // entry.Building.
        CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
        entry.Building = linked;
        _ = RunBackground("Image pyramid", t =>
        {
            try
            {
                // RaiseChanged is passed in as BuildPyramid's callback. Cancellation is swallowed,
                // so a stopped build ends quietly.
                using (LongWork.Begin("Building image pyramid " + Path.GetFileName(source.Path), false))
                    source.BuildPyramid(RaiseChanged, t);
            }
            catch (OperationCanceledException) { }
            return Task.CompletedTask;
        }, linked.Token);
    }

    /// <summary>Stop decoding and evict the image (a failed slot is retried).</summary>
    public void Unload(string path)
    {
        // Removing the entry first means a later SourceOf creates a fresh one, which also retries
        // a failed file.
        if (entries.TryRemove(path, out PathEntry? entry))
            lock (entry)
            {
                entry.Building?.Cancel();
                entry.Source?.Dispose();
                entry.Source = null;
            }
        lock (gate)
        {
            // The keys are copied with ToList because EvictLocked changes tiles during the loop.
            // Whole-image keys from Get share the Path, so they are evicted too.
            foreach (var key in tiles.Keys.Where(kv =>
                         string.Equals(kv.Path, path, StringComparison.OrdinalIgnoreCase)).ToList())
                EvictLocked(key);
        }
        // Clears every memoized path, not only this one.
        resolved.Clear();
    }

    /// <summary>
    /// The tiles covering <paramref name="visible"/> (source pixels) at screen
    /// zoom <paramref name="screenPerPixel"/>, preferring the level whose
    /// source px match it; areas without a tile yet show the embedded preview
    /// scaled.
    /// </summary>
    public void CollectTiles(string path, SKRect visible, double screenPerPixel,
        List<RasterTileDraw> output, out bool failed)
    {
        output.Clear();
        // Each call disposes retired images that have outlived their delay.
        DisposeRetired();
        PyramidSource? src = SourceOf(path, out failed, out _);
        if (src is null) return;
        PathEntry entry = entries[path];
        IReadOnlyList<RasterLevel> levels = src.Levels;
        // Tile keys carry the version, so tiles cut from an older pyramid stop matching.
        int version = src.Version;
        var bounds = new SKRect(0, 0, src.Width, src.Height);
        if (!visible.IntersectsWith(bounds)) return;
        visible.Intersect(bounds);

        // Source pixels per screen pixel; for example, screenPerPixel 0.25 gives need 4. The floor
        // avoids dividing by zero.
        double need = 1 / Math.Max(screenPerPixel, 1e-12);
        int coarsest = 0;
        // Scans from the last level down and keeps the first whose factor (source width / level
        // width) does not exceed need, with 0.01% slack for rounding. If no level qualifies, index
        // 0 is used.
        for (int i = levels.Count - 1; i >= 0; i--)
            if (src.Width / (double)levels[i].Width <= need * 1.0001) { coarsest = i; break; }

        int finest = levels.Count - 1;
        var ready = new List<RasterTileDraw>();
        AddPreview(entry, src, ready);
        var coarse = new List<RasterTileDraw>();
        var have = new List<RasterTileDraw>();
        var seen = new HashSet<TileKey>();
        // The last level is requested over the whole image bounds, not just the visible part.
        // AppendTiles stops queuing when that exceeds MaxTilesPerRequest.
        AppendTiles(entry, src, version, finest, bounds, have, seen, request: true);
        if (coarsest != finest)
        {
            bool full = AppendTiles(entry, src, version, coarsest, visible, coarse, seen, request: true);
            // a complete transparent coarse level cannot be hidden under the
            // preview (it would show through the holes).
            if (full && src.HasTransparency) { output.AddRange(coarse); return; }
            // Levels in between contribute only tiles that are already cached; nothing new is
            // queued for them.
            for (int i = finest - 1; i > coarsest; i--)
                AppendTiles(entry, src, version, i, visible, have, seen, request: false);
        }
        // Output order is the preview, then tiles from the last and in-between levels, then the
        // chosen level's tiles.
        output.AddRange(ready);
        output.AddRange(have);
        output.AddRange(coarse);
    }

    /// <returns>Whether every tile of the level covering the region was ready.</returns>
    bool AppendTiles(PathEntry entry, PyramidSource src, int version, int level, SKRect region,
        List<RasterTileDraw> output, HashSet<TileKey> seen, bool request)
    {
        RasterLevel lv = src.Levels[level];
        // Source pixels per level pixel on each axis.
        double sx = src.Width / (double)lv.Width, sy = src.Height / (double)lv.Height;
        int tx0 = Math.Max(0, (int)Math.Floor(region.Left / sx / TileSize));
        int ty0 = Math.Max(0, (int)Math.Floor(region.Top / sy / TileSize));
        // For example, with a level 2048 wide, a source 8192 wide (sx = 4) and a region from 3000
        // to 8192: tx0 = floor(1.46) = 1 and tx1 = min(3, floor(3.99)) = 3. The 1e-3 keeps a right
        // edge lying exactly on a boundary from pulling in the next tile.
        int tx1 = Math.Min((lv.Width - 1) / TileSize, (int)Math.Floor((region.Right - 1e-3) / sx / TileSize));
        int ty1 = Math.Min((lv.Height - 1) / TileSize, (int)Math.Floor((region.Bottom - 1e-3) / sy / TileSize));
        // Over the cap, only cached tiles are returned and nothing is queued. The product is taken
        // in long so it cannot overflow.
        if ((long)(tx1 - tx0 + 1) * (ty1 - ty0 + 1) > MaxTilesPerRequest) request = false;
        bool complete = true;
        for (int ty = ty0; ty <= ty1; ty++)
            for (int tx = tx0; tx <= tx1; tx++)
            {
                var key = new TileKey(src.Path, version, lv.Width, tx, ty);
                // Skips a key that was already emitted during this call.
                if (!seen.Add(key)) continue;
                SKImage? image = null;
                lock (gate)
                    if (tiles.TryGetValue(key, out var hit))
                    {
                        // A hit moves to the front of the LRU list.
                        lru.Remove(hit.Node);
                        lru.AddFirst(hit.Node);
                        image = hit.Image;
                    }
                if (image is null)
                {
                    if (request)
                    {
                        if (Synchronous) image = Decode(src, level, key);
                        else Enqueue(entry, key, level);
                    }
                }
                // Any missing tile makes the level incomplete for the caller.
                if (image is null) { complete = false; continue; }
                // half-pixel overlap hides seams between differently-blended tiles.
                float over = 0.5f;
                // The first column and first row get no inset, because nothing lies before them.
                // The source rectangle may reach half a pixel past 512, since tiles are decoded
                // with one extra pixel. x2 is clamped for edge tiles; for example, tile 1 of a
                // 700-wide level ends at 188.
                float ox = tx == 0 ? 0 : over, oy = ty == 0 ? 0 : over;
                float px = tx * TileSize, py = ty * TileSize;
                float x2 = Math.Min((float)TileSize + over, lv.Width - px);
                float y2 = Math.Min((float)TileSize + over, lv.Height - py);
                var src2 = new SKRect(ox, oy, x2, y2);
                // The destination is in source-image coordinates: level pixels times sx and sy.
                var dst2 = new SKRect((float)((px + ox) * sx), (float)((py + oy) * sy),
                    (float)((px + x2) * sx), (float)((py + y2) * sy));
                output.Add(new RasterTileDraw(image, dst2, src2));
            }
        return complete;
    }

    void AddPreview(PathEntry entry, PyramidSource src, List<RasterTileDraw> output)
    {
        var preview = src.Preview;
        if (preview is null) return;
        var (pixels, pw, ph, _, version) = preview.Value;
        lock (entry)
        {
            // The preview image is rebuilt only when the preview version changes. The old image is
            // retired, not disposed, because it may still be drawing.
            if (entry.PreviewVersion != version)
            {
                if (entry.Preview is { } old) Retire(old);
                entry.Preview = SkiaRasterCodecs.ToImage(pixels, pw, ph);
                entry.PreviewVersion = version;
            }
            // Stretched over the full image bounds.
            if (entry.Preview is { } image)
                output.Add(new RasterTileDraw(image,
                    new SKRect(0, 0, src.Width, src.Height), new SKRect(0, 0, pw, ph)));
        }
    }

    void Enqueue(PathEntry entry, TileKey key, int level)
    {
        lock (gate)
        {
            // Linear search. Refreshing Wanted moves the item ahead in workers' newest-first order
            // and keeps it from expiring.
            WorkItem? hit = work.FirstOrDefault(w => w.Key == key);
            if (hit is not null)
            {
                hit.Wanted = Environment.TickCount64;
                return;
            }
            work.Add(new WorkItem(key, entry, level));
            // The counter rises under gate, so concurrent Enqueue calls cannot start more than
            // Decoders workers.
            if (decoders < Decoders)
            {
                decoders++;
                _ = Task.Run(DecodeWorker);
            }
        }
        // Released outside the lock, one permit per new item.
        available.Release();
    }

    async Task DecodeWorker()
    {
        while (!disposed)
        {
            try
            {
                // On a 2-second timeout, a worker exits only if no work is left. This check shares
                // gate with Enqueue, so a newly added item either sees this worker still counted
                // or starts a new one.
                if (!await available.WaitAsync(2000, cancel.Token).ConfigureAwait(false))
                {
                    lock (gate)
                        if (work.Count == 0)
                        {
                            decoders--;                       // idle: this worker dies
                            return;
                        }
                }
                WorkItem? item = null;
                lock (gate)
                {
                    long now = Environment.TickCount64;
                    // Drops items not asked for in the last 1500 ms, then takes the most recently
                    // wanted one.
                    work.RemoveAll(w => now - w.Wanted > 1500);
                    item = work.MaxBy(w => w.Wanted);
                    if (item is not null) work.Remove(item);
                }
                // A permit whose item was already dropped or taken just loops.
                if (item is null) continue;
                // Source is null after Unload or a failure; then the item is skipped.
                PyramidSource? src = item.Entry.Source;
                if (src is not null && Decode(src, item.Level, item.Key) is not null)
                    RaiseChanged();
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
        }
    }

    SKImage? Decode(PyramidSource src, int level, TileKey key)
    {
        // Another path may already have cached this key.
        lock (gate)
            if (tiles.TryGetValue(key, out var hit)) return hit.Image;
        SKImage? image;
        try
        {
            RasterLevel lv = src.Levels[level];
            // A width mismatch means the pyramid changed after the key was made, so the key is
            // stale.
            if (lv.Width != key.LevelWidth) return null;          // image changed
            int x0 = key.Tx * TileSize, y0 = key.Ty * TileSize;
            // One extra pixel right and below feeds the half-pixel overlap in AppendTiles. For
            // example, with width 700 and tile 1: x0 = 512, w = min(513, 188) = 188.
            int w = Math.Min(TileSize + 1, lv.Width - x0), h = Math.Min(TileSize + 1, lv.Height - y0);
            byte[] rgba = src.ReadRgba(level, x0, y0, w, h);
            image = SkiaRasterCodecs.ToImage(rgba, w, h);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException
            or UnauthorizedAccessException or ArgumentException or ObjectDisposedException)
        {
            return null;
        }
        if (image is null) return null;
        lock (gate)
        {
            // Checked under gate because Dispose clears tiles under the same lock.
            if (disposed) { image.Dispose(); return null; }
            // A concurrent decode of the same key won; its image is kept and this one is freed.
            if (tiles.TryGetValue(key, out var existing)) { image.Dispose(); return existing.Image; }
            var node = lru.AddFirst(key);
            tiles[key] = (image, node);
            cachedBytes += (long)image.Width * image.Height * 4;
            // Evicts from the tail until within budget but never the new tile, so a single tile
            // larger than the budget still stays.
            while (cachedBytes > BudgetBytes && lru.Last is { } last && last != node)
                EvictLocked(last.Value);
        }
        return image;
    }

    void EvictLocked(TileKey key)
    {
        if (!tiles.Remove(key, out var hit)) return;
        lru.Remove(hit.Node);
        cachedBytes -= (long)hit.Image.Width * hit.Image.Height * 4;
        // Retired rather than disposed, because a drawer may still hold the image.
        Retire(hit.Image);
    }

    void Retire(SKImage image)
    {
        // Has its own lock because it is called while gate or an entry lock is held.
        lock (doomed) doomed.Add((image, Environment.TickCount64));
    }

    void DisposeRetired()
    {
        lock (doomed)
        {
            if (doomed.Count == 0) return;
            long now = Environment.TickCount64;
            // Walks backward so RemoveAt does not skip items.
            for (int i = doomed.Count - 1; i >= 0; i--)
                if (Synchronous || now - doomed[i].Since > 2000)
                {
                    doomed[i].Image.Dispose();
                    doomed.RemoveAt(i);
                }
        }
    }

    void RaiseChanged()
    {
        // May fire on worker or thread-pool threads.
        if (!disposed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The whole image decoded from the pyramid level for
    /// <see cref="LevelFor"/>, scaled down to at most that level's side; null
    /// while decoding or when the file cannot be read.
    /// </summary>
    public SKImage? Get(string path, double screenPixels, out bool failed)
    {
        PyramidSource? src = SourceOf(path, out failed, out _);
        if (src is null) return null;
        int maxSide = Levels[LevelFor(screenPixels)];
        IReadOnlyList<RasterLevel> levels = src.Levels;
        int li = 0;
        // Scans from the last level down for the first whose long side reaches min(maxSide, source
        // long side), else level 0. For example, a 10000x5000 source at 1000 screen px gives
        // maxSide 2048 and a target of 2048.
        for (int i = levels.Count - 1; i >= 0; i--)
            if (Math.Max(levels[i].Width, levels[i].Height) >= Math.Min(maxSide, Math.Max(src.Width, src.Height)))
            {
                li = i;
                break;
            }
        RasterLevel lv = levels[li];
        // The negated width keeps whole-image keys distinct from tile keys, which use positive
        // widths, while Unload still matches them by Path.
        var key = new TileKey(path, src.Version, -lv.Width, 0, 0);
        lock (gate)
            if (tiles.TryGetValue(key, out var hit))
                return hit.Image;
        try
        {
            byte[] rgba = src.ReadRgba(li, 0, 0, lv.Width, lv.Height);
            SKImage? image = SkiaRasterCodecs.ToImage(rgba, lv.Width, lv.Height);
            if (image is null) return null;
            // Scales down keeping the aspect ratio; for example, 8192x4096 with maxSide 2048 gives
            // scale 0.25 and 2048x1024.
            if (Math.Max(lv.Width, lv.Height) > maxSide)
            {
                float scale = (float)maxSide / Math.Max(lv.Width, lv.Height);
                SKImageInfo ri = new SKImageInfo(
                    Math.Max(1, (int)(lv.Width * scale)), Math.Max(1, (int)(lv.Height * scale)),
                    SKColorType.Rgba8888, SKAlphaType.Premul);
                using SKBitmap resized = new SKBitmap(ri);
                using (var dst = resized.PeekPixels()) image.ScalePixels(dst, SKFilterQuality.Medium);
                image.Dispose();
                image = SKImage.FromBitmap(resized);
            }
            lock (gate)
            {
                var node = lru.AddFirst(key);
                tiles[key] = (image, node);
                cachedBytes += (long)image.Width * image.Height * 4;
            }
            return image;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or NotSupportedException or UnauthorizedAccessException)
        {
            // Marks failure for this call only; the entry's Failed flag is not set.
            failed = true;
            return null;
        }
    }

    /// <summary>
    /// An image from the file downsampled so its longest side is at most
    /// <paramref name="maxSide"/>, or null when it cannot be decoded.
    /// </summary>
    public static SKImage? Decode(string path, int maxSide)
    {
        // Static and uncached; exceptions from opening the file reach the caller.
        using var stream = File.OpenRead(path);
        using var codec = SKCodec.Create(stream);
        if (codec is null) return null;
        SKImageInfo info = codec.Info;
        // Capped at 1, so the image is never enlarged.
        float scale = Math.Min(1f, (float)maxSide / Math.Max(info.Width, info.Height));
        // The largest sample size the codec supports (never below what is needed).
        SKSizeI baseSize = scale < 1f ? codec.GetScaledDimensions(scale) : info.Size;
        var target = new SKImageInfo(baseSize.Width, baseSize.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var bitmap = new SKBitmap(target);
        var result = codec.GetPixels(target, bitmap.GetPixels());
        // IncompleteInput is accepted, so a truncated file still yields its decoded part.
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput)) return null;
        // Then scale only by the remaining factor, from the sampled size
        // rather than from the original.
        var final = new SKSizeI(
            Math.Max(1, (int)Math.Round(info.Width * scale)),
            Math.Max(1, (int)Math.Round(info.Height * scale)));
        if (final == baseSize) return SKImage.FromBitmap(bitmap);
        using var resized = bitmap.Resize(
            new SKImageInfo(final.Width, final.Height, SKColorType.Rgba8888, SKAlphaType.Premul),
            SKFilterQuality.Medium);
        // If Resize returns null, the sampled bitmap is used as it is.
        return resized is null ? SKImage.FromBitmap(bitmap) : SKImage.FromBitmap(resized);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Cancels first, so workers and builds stop before their images and sources are disposed.
        cancel.Cancel();
        foreach (var entry in entries.Values)
            lock (entry)
            {
                entry.Building?.Cancel();
                entry.Source?.Dispose();
                entry.Preview?.Dispose();
            }
        entries.Clear();
        lock (gate)
        {
            // Frees tiles and whole images together, since both live in tiles.
            foreach (var hit in tiles.Values) hit.Image.Dispose();
            tiles.Clear();
            lru.Clear();
            work.Clear();
        }
        lock (doomed)
        {
            // Retired images are freed without waiting out their delay.
            foreach (var d in doomed) d.Image.Dispose();
            doomed.Clear();
        }
    }

    /// <summary>
    /// Record equality compares Path ordinally, with case, unlike the case-insensitive keys of
    /// entries.
    /// </summary>
    readonly record struct TileKey(string Path, int Version, int LevelWidth, int Tx, int Ty);

    sealed class WorkItem(TileKey key, PathEntry entry, int level)
    {
        public TileKey Key { get; } = key;
        public PathEntry Entry { get; } = entry;
        public int Level { get; } = level;
        /// <summary>
        /// Enqueue refreshes it on each repeat request; workers expire the item after 1500 ms.
        /// </summary>
        public long Wanted { get; set; } = Environment.TickCount64;
    }

    /// <summary>
    /// Per-file state, with fields changed under a lock on the entry itself.
    /// </summary>
    sealed class PathEntry(string path)
    {
        public string Path { get; } = path;
        public PyramidSource? Source;
        public bool Decoding;
        public bool Failed;
        public string? Error;
        public CancellationTokenSource? Building;
        public SKImage? Preview;
        /// <summary>
        /// -1 until the first preview is built.
        /// </summary>
        public int PreviewVersion = -1;
        public readonly HashSet<TileKey> Requested = new();
    }
}
