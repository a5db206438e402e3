namespace JalteTia.Core.Raster;

/// <summary>Single-pass level cascade: raw base rows accumulate into tile-high bands,
/// and every completed band additionally becomes the next reduced level's source (2×2
/// alpha-weighted box). Memory is one tile-high band per level — the
/// full base and reduced levels are never materialized. Emit order is base level
/// row-major, then each reduced level row-major as its band completes (within the same
/// push that finished the source band), then the final partial bands at <see cref="Finish"/>.</summary>
public sealed class PyramidCascade
{
    private readonly int tile;
    private readonly bool emitLevel0;
    private readonly Action<int, int, int, byte[]> emit;
    private readonly List<(int w, int h)> levels = [];
    private readonly byte[][] band;       // partial tile row per level (tile-sized scratch)
    private readonly int[] rowsIn, bandRow; // rows accumulated in the scratch / bands completed
    private readonly byte[][] reduced;    // reduction scratch per reduced level (>0)
    private byte[]? emptyTile;            // shared tile scratch, cleared before each tile

    public PyramidCascade(int width, int height, int tileSize, int minSide,
        Action<int, int, int, byte[]> emit, bool emitLevel0 = true)
    {
        tile = tileSize;
        this.emit = emit;
        this.emitLevel0 = emitLevel0;
        int w = width, h = height;
        levels.Add((w, h));
        // Each level halves with rounding up, for example 1000x600 to 500x300 to 250x150, until
        // the longer side is at most minSide or 1.
        while (Math.Max(w, h) > minSide && Math.Max(w, h) > 1)
        {
            w = (w + 1) / 2; h = (h + 1) / 2;
            levels.Add((w, h));
        }
        // The long cast keeps very wide levels from overflowing int during the multiplication.
        band = levels.Select(s => new byte[(long)s.w * tileSize * 4]).ToArray();
        rowsIn = new int[levels.Count];
        bandRow = new int[levels.Count];
        reduced = new byte[levels.Count][];
    }

    /// <summary>Level dimensions, level 0 first.</summary>
    public IReadOnlyList<(int W, int H)> Levels => levels;

    /// <summary>Push complete base-level rows (RGBA) into the cascade.</summary>
    public void PushBand(ReadOnlySpan<byte> rgba, int rows) => Push(0, rgba, rows);

    /// <summary>Flush the last partial tile row of every level, level 0 first (its final
    /// reduced band can cascade into the later levels' partial rows).</summary>
    public void Finish()
    {
        for (int lvl = 0; lvl < levels.Count; lvl++)
            if (rowsIn[lvl] > 0) Finalize(lvl, final: true);
    }

    private void Push(int lvl, ReadOnlySpan<byte> rgba, int rows)
    {
        var (w, _) = levels[lvl];
        var b = band[lvl];
        int stride = w * 4;
        int srcRow = 0;
        while (rows > 0)
        {
            // Fills the band only up to one tile height, so one push can finish several bands and
            // cascade each.
            int take = Math.Min(rows, tile - rowsIn[lvl]);
            rgba.Slice(srcRow * stride, take * stride).CopyTo(b.AsSpan(rowsIn[lvl] * stride));
            rowsIn[lvl] += take;
            srcRow += take;
            rows -= take;
            if (rowsIn[lvl] == tile) Finalize(lvl, final: false);
        }
    }

    private void Finalize(int lvl, bool final)
    {
        var (w, _) = levels[lvl];
        var b = band[lvl];
        int rows = rowsIn[lvl];
        int by = bandRow[lvl];
        // Always materialized for reduced levels (the cascade reads the band); at level 0
        // the emit is suppressed when the caller owns the level-0 tiles itself (GeoTIFF).
        if (lvl > 0 || emitLevel0)
        {
            int tilesAcross = (w + tile - 1) / tile;
            // One buffer is reused for every tile, so emit receives it only for the duration of
            // the call.
            var emptyTile = this.emptyTile ??= new byte[tile * tile * 4];
            for (int tx = 0; tx < tilesAcross; tx++)
            {
                // Cleared each time so right-edge and bottom partial tiles are zero-padded and
                // never show a previous tile's pixels.
                Array.Clear(emptyTile);
                int colCount = Math.Min(tile, w - tx * tile);
                for (int r = 0; r < rows; r++)
                    b.AsSpan((r * w + tx * tile) * 4, colCount * 4).CopyTo(emptyTile.AsSpan(r * tile * 4));
                emit(lvl, tx, by, emptyTile);
            }
        }
        if (lvl + 1 < levels.Count)
        {
            var (nw, nh) = levels[lvl + 1];
            // An odd row count rounds up: a 5-row final band reduces to 3 rows, with the last
            // source row repeated.
            var red = reduced[lvl] ??= new byte[(long)nw * ((tile + 1) / 2) * 4];
            Reduce(b.AsSpan(0, w * rows * 4), w, rows, red, nw, (rows + 1) / 2);
            Push(lvl + 1, red.AsSpan(0, nw * ((rows + 1) / 2) * 4), (rows + 1) / 2);
        }
        // Reset after the reduction has been pushed, because that push may re-enter Finalize for
        // the lower levels.
        rowsIn[lvl] = 0;
        bandRow[lvl]++;
    }

    /// <summary>2×2 downsample of an RGBA band (W×H): each destination pixel is the
    /// alpha-weighted mean of its up-to-four source pixels; a block whose pixels are
    /// all transparent reduces to (0,0,0,0). Edge pixels replicate when dimensions are odd.</summary>
    public static void Reduce(ReadOnlySpan<byte> src, int w, int h, Span<byte> dst, int nw, int nh)
    {
        for (int dy = 0; dy < nh; dy++)
        {
            int sy0 = dy * 2, sy1 = Math.Min(sy0 + 1, h - 1);
            for (int dx = 0; dx < nw; dx++)
            {
                int sx0 = dx * 2, sx1 = Math.Min(sx0 + 1, w - 1);
                int a0 = src[(sy0 * w + sx0) * 4 + 3];
                int a1 = src[(sy0 * w + sx1) * 4 + 3];
                int a2 = src[(sy1 * w + sx0) * 4 + 3];
                int a3 = src[(sy1 * w + sx1) * 4 + 3];
                // Zero alpha means zero weight, so transparent pixels add no colour to the mean.
                int wsum = a0 + a1 + a2 + a3;
                int di = (dy * nw + dx) * 4;
                if (wsum == 0)
                {
                    dst[di] = dst[di + 1] = dst[di + 2] = dst[di + 3] = 0;
                    continue;
                }
                for (int c = 0; c < 3; c++)
                {
                    int s = (src[(sy0 * w + sx0) * 4 + c] * a0 + src[(sy0 * w + sx1) * 4 + c] * a1
                           + src[(sy1 * w + sx0) * 4 + c] * a2 + src[(sy1 * w + sx1) * 4 + c] * a3);
                    // Maximum sum is 255*255*4, which fits in int.
                    dst[di + c] = (byte)((s + wsum / 2) / wsum); // weighted mean, round-half-up
                }
                // Alpha is averaged over all four slots, so a block with one opaque pixel gives
                // alpha 64.
                dst[di + 3] = (byte)((wsum + 2) / 4); // mean alpha, rounded
            }
        }
    }
}
