/*
 * Writes a single-band 32-bit float elevation raster as a tiled, deflate-compressed GeoTIFF,
 * taking each sample from the value callback. Tiles are filled in parallel, each into its own
 * buffer, and passed to the writer between Begin and End.
 */
namespace JalteTia.Core.Raster;

public static class DemTiff
{
    public static void Write(
        string path, int width, int height, GeoTransform transform, int? epsg,
        Func<int, int, float> value, float noData = -9999, int tile = 256)
    {
        var spec = new TiffImageSpec
        {
            Width = width,
            Height = height,
            Samples = 1,
            Bits = 32,
            SampleFormat = 3,
            Compression = TiffDeflateCompression,
            Predictor = 3,
            Tiled = true,
            TileSize = tile,
            Photometric = 1,
            Transform = transform,
            Epsg = epsg,
            NoData = noData,
        };
        // The BigTIFF choice rests on the raw float payload size; the long cast keeps width times
        // height from overflowing int.
        var big = TiffWriter.NeedsBigTiff((long)width * height * sizeof(float));
        using var writer = TiffWriter.Create(path, big);
        var image = writer.Begin(spec);
        // Ceiling division: a width of 1000 with 256-pixel tiles gives 4 tile columns, and the
        // pixels of the last tile past the width are written as noData.
        var columns = (width + tile - 1) / tile;
        var rows = (height + tile - 1) / tile;
        Parallel.For(0, rows * columns,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) },
            index =>
            {
                var tx = index % columns;
                var ty = index / columns;
                var block = new byte[tile * tile * sizeof(float)];
                for (var row = 0; row < tile; row++)
                for (var column = 0; column < tile; column++)
                {
                    var x = tx * tile + column;
                    var y = ty * tile + row;
                    var datum = x < width && y < height ? value(x, y) : noData;
                    // A NaN from the callback is also stored as noData, so the file never holds
                    // NaN.
                    BitConverter.TryWriteBytes(block.AsSpan((row * tile + column) * sizeof(float)),
                        float.IsNaN(datum) ? noData : datum);
                }
                writer.WriteBlock(image, tx, ty, block);
            });
        writer.End(image);
    }

    const int TiffDeflateCompression = 8;
}
