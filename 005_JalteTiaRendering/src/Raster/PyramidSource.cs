using System.Collections.Concurrent;
using JalteTia.Core.Raster;

namespace JalteTia.Rendering.Raster;

/// <summary>
/// A raster source with a level pyramid: the source's own levels, or, for a source that has
/// only full-size levels, reduced levels built once from the base rows (through
/// <see cref="PyramidCascade"/>) and kept in memory for the process, keyed by file and write time.
/// The coarsest level doubles as a preview while the finer tiles decode.
/// </summary>
public sealed class PyramidSource : IDisposable
{
    private const int Tile = 512;

    // Built pyramids of this process, so reopening an image does not rebuild it.
    private static readonly ConcurrentDictionary<(string, DateTime, long), Built> Cache = new();

    private sealed record Built(IReadOnlyList<RasterLevel> Levels, byte[][] Pixels);

    private readonly IRasterSource _inner;
    private Built? _built;

    public PyramidSource(IRasterSource inner) => _inner = inner;

    public string Path => _inner.Path;
    public int Width => _inner.Width;
    public int Height => _inner.Height;
    public bool HasTransparency => _inner.HasTransparency;

    /// <summary>The source's levels followed by the built reduced ones.</summary>
    public IReadOnlyList<RasterLevel> Levels => _built is { } built ? [_inner.Levels[0], .. built.Levels] : _inner.Levels;

    /// <summary>Bumped whenever the levels change, so cached tiles of the old set are not reused.</summary>
    public int Version { get; private set; }

    /// <summary>The coarsest built level as (RGBA, width, height, level, version); null before a build.</summary>
    public (byte[] Pixels, int Width, int Height, int Level, int Version)? Preview =>
        _built is { } built && built.Levels.Count > 0
            ? (built.Pixels[^1], built.Levels[^1].Width, built.Levels[^1].Height, built.Levels.Count, Version)
            : null;

    /// <summary>True when no level of the source is as small as <paramref name="side"/> pixels.</summary>
    public bool NeedsPyramid(int side) =>
        _built is null && _inner.Levels.All(level => Math.Max(level.Width, level.Height) > side);

    /// <summary>Attaches a pyramid built earlier in this process for the same file version.</summary>
    public bool TryAttachCached()
    {
        if (!Cache.TryGetValue(KeyOf(Path), out var built)) return false;
        Attach(built);
        return true;
    }

    /// <summary>Builds the reduced levels from the base level, band by band.</summary>
    public void BuildPyramid(Action? changed, CancellationToken cancel)
    {
        int width = Width, height = Height;
        // The same halving as the cascade's: rounding up, until the longer side fits one tile.
        var sizes = new List<(int W, int H)>();
        for (int w = width, h = height; Math.Max(w, h) > Tile;)
        {
            w = (w + 1) / 2;
            h = (h + 1) / 2;
            sizes.Add((w, h));
        }
        var pixels = sizes.Select(s => new byte[(long)s.W * s.H * 4]).ToArray();
        var levels = sizes.Select(s => new RasterLevel(s.W, s.H, Tile, Tile)).ToList();
        var cascade = new PyramidCascade(width, height, Tile, Tile, (level, tx, ty, tile) =>
        {
            var (w, h) = sizes[level - 1];
            var target = pixels[level - 1];
            int columns = Math.Min(Tile, w - tx * Tile);
            for (int r = 0; r < Tile && ty * Tile + r < h; r++)
                tile.AsSpan(r * Tile * 4, columns * 4).CopyTo(target.AsSpan((int)((((long)(ty * Tile + r)) * w + tx * Tile) * 4)));
        }, emitLevel0: false);
        for (int y = 0; y < height; y += Tile)
        {
            cancel.ThrowIfCancellationRequested();
            int rows = Math.Min(Tile, height - y);
            cascade.PushBand(_inner.ReadRgba(0, 0, y, width, rows), rows);
        }
        cascade.Finish();
        var built = new Built(levels, pixels);
        Cache[KeyOf(Path)] = built;
        Attach(built);
        changed?.Invoke();
    }

    public byte[] ReadRgba(int level, int x, int y, int width, int height)
    {
        if (_built is not { } built || level == 0) return _inner.ReadRgba(level, x, y, width, height);
        int index = Math.Clamp(level - 1, 0, built.Levels.Count - 1);
        var info = built.Levels[index];
        var source = built.Pixels[index];
        var raster = new byte[(long)width * height * 4];
        int left = Math.Max(0, x), top = Math.Max(0, y);
        int right = Math.Min(info.Width, x + width), bottom = Math.Min(info.Height, y + height);
        for (int row = top; row < bottom && right > left; row++)
            source.AsSpan((int)(((long)row * info.Width + left) * 4), (right - left) * 4)
                .CopyTo(raster.AsSpan((int)(((long)(row - y) * width + (left - x)) * 4)));
        return raster;
    }

    private void Attach(Built built)
    {
        _built = built;
        Version++;
    }

    private static (string, DateTime, long) KeyOf(string path)
    {
        var file = new FileInfo(path);
        return (file.FullName, file.Exists ? file.LastWriteTimeUtc : default, file.Exists ? file.Length : 0);
    }

    public void Dispose() => _inner.Dispose();
}
