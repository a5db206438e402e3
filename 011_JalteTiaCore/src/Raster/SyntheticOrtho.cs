namespace JalteTia.Core.Raster;

/// <summary>Rasters built in memory rather than read off a file.</summary>
public static class SyntheticOrtho
{
    /// <summary>A recognisable colour for any point in the image: red and green ramp across it, blue oscillates so an
    /// edge has somewhere to be wrong, and a coarse 100-pixel grid on top makes it obvious whether a block landed at
    /// the wrong position even where the ramp alone wouldn't show it.</summary>
    public static (byte R, byte G, byte B) Color(int x, int y, int width, int height)
    {
        // A coarse grid every 100 source pixels, on top of the ramp, so an off-by-one block lookup reads as an obvious
        // seam rather than a whole block being merely slightly the wrong colours.
        if (x % 100 == 0 || y % 100 == 0) return (250, 250, 250);
        // A darker square in every 500-pixel cell, under the 100-pixel grid, so there's a larger-scale structure to
        // check the far edge of the image against too, not only near where the ramp starts.
        if (x % 500 is > 200 and < 300 && y % 500 is > 200 and < 300) return (60, 40, 30);
        // The 64-bit product keeps x*160 from overflowing on very wide images; at the right edge x
        // is width-1, giving 200.
        byte r = (byte)(40 + x * 160L / Math.Max(1, width - 1));
        // As with red, this spans 60 at the top row to 210 at the bottom, and Max(1, ...) keeps a
        // one-row image from dividing by zero.
        byte g = (byte)(60 + y * 150L / Math.Max(1, height - 1));
        // Blue stays between 90 and 153, cycling every 64 pixels along each diagonal.
        byte b = (byte)(90 + ((x + y) % 64));
        return (r, g, b);
    }

    /// <summary>One block of the synthetic raster, as the file would store it: <paramref name="scale"/> is how many of
    /// the source pixels go into one pixel of it, which is how the downsampled levels are filled from the same source
    /// the base level is.</summary>
    public static byte[] Block(TiffImageSpec spec, int fullWidth, int fullHeight, int bx, int by, int scale = 1,
        Func<int, int, bool>? transparent = null)
    {
        int size = spec.Tiled ? spec.TileSize : spec.Width;
        // A strip holds RowsPerStrip rows except the last, which holds only what remains; a tile
        // always holds a full TileSize rows, padding included.
        int rows = spec.Tiled ? spec.TileSize : Math.Min(spec.RowsPerStrip, spec.Height - by * spec.RowsPerStrip);
        int bytesPerSample = spec.Bits / 8;
        var pixel = new byte[TiffWriter.RowBytes(spec) * rows];
        for (int row = 0; row < rows; row++)
        {
            int fileRow = by * (spec.Tiled ? spec.TileSize : spec.RowsPerStrip) + row;
            for (int column = 0; column < size; column++)
            {
                int fileColumn = bx * size + column;
                // Skipped pixels keep the zeros the array was created with.
                if (fileColumn >= spec.Width || fileRow >= spec.Height) continue; // edge tile past the image: left zero
                // Coordinates are multiplied by the level's scale, so an overview pixel takes its
                // colour straight from the full-resolution pattern.
                var (r, g, b) = Color(fileColumn * scale, fileRow * scale, fullWidth, fullHeight);
                bool clear = transparent?.Invoke(fileColumn * scale, fileRow * scale) == true;
                // Each sample is written at the depth it's stored at.
                int offset = (row * size + column) * spec.Samples * bytesPerSample;
                if (spec.Samples >= 3)
                {
                    if (clear && spec.NoData is { } nodata)
                    {
                        // With no nodata value set, a transparent pixel keeps its colour and is
                        // only marked through alpha.
                        Put(0, (int)nodata, spec, ref pixel, offset);
                        Put(1, (int)nodata, spec, ref pixel, offset);
                        Put(2, (int)nodata, spec, ref pixel, offset);
                    }
                    else
                    {
                        Put(0, r, spec, ref pixel, offset);
                        Put(1, g, spec, ref pixel, offset);
                        Put(2, b, spec, ref pixel, offset);
                    }
                    // Alpha is 0 for transparent pixels and 255 otherwise, on top of the colour or
                    // nodata samples.
                    if (spec.Samples == 4) Put(3, clear ? 0 : 255, spec, ref pixel, offset);
                }
                else
                {
                    // One- and two-sample images store the plain average of the three colours as
                    // grey.
                    int value = clear && spec.NoData is { } n ? (int)n : (r + g + b) / 3;
                    Put(0, value, spec, ref pixel, offset);
                    if (spec.Samples == 2) Put(1, clear ? 0 : 255, spec, ref pixel, offset);
                }
            }
        }
        return pixel;

        // The array goes by ref but is never reassigned; only its contents change.
        static void Put(int sample, int value, TiffImageSpec spec, ref byte[] block, int offset)
        {
            // Eight-bit samples are stored as they are; anything else is written as 16-bit
            // little-endian values through BitConverter.
            if (spec.Bits / 8 == 1) { block[offset + sample] = (byte)value; return; }
            // 16-bit samples scale the byte value up to the full 0–65535 range.
            BitConverter.TryWriteBytes(block.AsSpan(offset + sample * 2), (ushort)(value * 257));
        }
    }

    /// <summary>Writes a TIFF with a level 0 and <paramref name="overviews"/> tiled overview levels, each half the size
    /// of the one before — each filled from the source rather than from a shrink of the level above, so a seam in
    /// either set is a bug in one of them and not a property of how pyramids work.</summary>
    public static void Write(string path, TiffImageSpec spec, bool bigTiff = false, int overviews = 0,
        Func<int, int, bool>? transparent = null, Action<double>? progress = null,
        CancellationToken ct = default)
    {
        using var writer = TiffWriter.Create(path, bigTiff);
        var levels = new List<(TiffWriter.TiffImage Image, int Scale)> { (writer.Begin(spec), 1) };
        int width = spec.Width, height = spec.Height;
        for (int level = 1; level <= overviews; level++)
        {
            // The halving rounds up and never reaches zero, e.g. 1001 becomes 501 and then 251.
            width = Math.Max(1, (width + 1) / 2);
            height = Math.Max(1, (height + 1) / 2);
            // Subfile type 1 marks a reduced-resolution image.
            levels.Add((writer.Begin(spec with
            {
                Width = width, Height = height, SubfileType = 1, Transform = null, Tiled = true,
            }), 1 << level));
        }
        // The total counts blocks over every level, so progress goes from 0 to 1 once across the
        // whole file and not per level.
        long total = levels.Sum(l => (long)l.Image.Spec.BlocksAcross * l.Image.Spec.BlocksDown);
        long written = 0;
        foreach (var (image, scale) in levels)
        {
            var target = image.Spec;
            for (int by = 0; by < target.BlocksDown; by++)
            {
                // Cancellation is checked once per block row, and Parallel.For checks it again
                // inside the row.
                ct.ThrowIfCancellationRequested();
                // Each block is filled from the full-resolution image as it's written, so nothing the size of a
                // whole level is held in memory.
                Parallel.For(0, target.BlocksAcross,
                    new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Environment.ProcessorCount },
                    bx => writer.WriteBlock(image, bx, by,
                        Block(target, spec.Width, spec.Height, bx, by, scale, transparent)));
                // Progress is reported only after a whole row of blocks has been written.
                written += target.BlocksAcross;
                progress?.Invoke((double)written / total);
            }
            // Each level is closed before the next is filled, so levels are finished in the order
            // they were begun.
            writer.End(image);
        }
    }
}
