/*
 * Reads horizontal datum shift grids from either a binary file of nested subgrids or a
 * single-subgrid floating-point GeoTIFF, and uses them to shift geographic positions. Load picks
 * the parser by extension, then gives each subgrid a nesting depth by walking parent names.
 * TryGetShift uses those depths to prefer the most deeply nested subgrid covering a point, and
 * interpolates bilinearly in degrees to return arc seconds. TryForward adds that shift to radian
 * coordinates, and TryInverse removes it iteratively. Both parsers store shift arrays row-major
 * from the south-west node, with latitude and longitude increasing along rows and columns.
 */
namespace JalteTia.Geo.Projections;

using System.Buffers.Binary;
using System.IO;
using System.Text;
using JalteTia.Core.Raster;

/// <summary>
/// Reader and interpolator for horizontal shift grids made of nested subgrids.
/// It parses the binary grid format and the GeoTIFF packaging.
/// </summary>
public sealed class HorizontalShiftGrid
{
    /// <summary>
    /// One subgrid: nodes on a regular lattice whose south-west node is (Lon0, Lat0) in degrees.
    /// Both shift arrays are row-major, with row 0 at the south edge and column 0 at the west edge,
    /// so node (row, column) sits at index row * Columns + column.
    /// </summary>
    private sealed record GridTile(
        string Name,
        string Parent,
        double Lon0,
        double Lat0,
        double DLon,
        double DLat,
        int Columns,
        int Rows,
        float[] LatShift,
        float[] LonShiftEast)
    {
        /// <summary>
        /// Longitude of the last node column, not of a cell edge; e.g. Lon0 = -100, DLon = 0.25 and
        /// 41 columns give -90.
        /// </summary>
        public double Lon1 => Lon0 + ((Columns - 1) * DLon);
        public double Lat1 => Lat0 + ((Rows - 1) * DLat);

        /// <summary>
        /// Bounds are inclusive with a 1e-12 degree tolerance, so a point on the last row or column
        /// still counts as inside when rounding overshoots slightly.
        /// </summary>
        public bool Contains(double lon, double lat) =>
            lon >= Lon0 - 1e-12 && lon <= Lon1 + 1e-12 &&
            lat >= Lat0 - 1e-12 && lat <= Lat1 + 1e-12;

        /// <summary>
        /// Nesting level set by Load after parsing: 0 for a top-level subgrid, higher for subgrids
        /// reached by following parent names.
        /// </summary>
        public int Depth { get; set; }
    }

    /// <summary>
    /// Subgrids in file order; Load rejects an empty list before construction.
    /// </summary>
    private readonly List<GridTile> _subgrids;

    private HorizontalShiftGrid(string path, List<GridTile> subgrids)
    {
        Path = path;
        _subgrids = subgrids;
    }

    public string Path { get; }
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>
    /// Bounding box of the top-level subgrids.
    /// </summary>
    public (double MinLon, double MinLat, double MaxLon, double MaxLat) Extent
    {
        get
        {
            // When no subgrid has depth 0, the first subgrid alone supplies the box; Load rules
            // out an empty list, so _subgrids[0] exists.
            var outer = _subgrids.Where(s => s.Depth == 0).DefaultIfEmpty(_subgrids[0]);
            return (outer.Min(s => s.Lon0), outer.Min(s => s.Lat0), outer.Max(s => s.Lon1), outer.Max(s => s.Lat1));
        }
    }

    /// <summary>
    /// Loads a binary grid, recognised by its .loa extension, or otherwise a GeoTIFF grid.
    /// </summary>
    public static HorizontalShiftGrid Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Only the extension decides the format; any name not ending in .loa, in any letter case,
        // is read as GeoTIFF.
        var subgrids = path.EndsWith(".loa", StringComparison.OrdinalIgnoreCase)
            ? ParseLoa(bytes)
            : ParseGtx(bytes);

        if (subgrids.Count == 0)
            throw new InvalidDataException("The grid header contains no subgrids.");

        foreach (var subgrid in subgrids)
        {
            int depth = 0;
            GridTile current = subgrid;
            // Walks up the parent chain counting steps, stopping at a parent named empty or NONE,
            // at a lookup that returns the starting subgrid, or at the cap of 16 steps, which
            // bounds any chain.
            while (current.Parent.Length > 0 && !current.Parent.Equals("NONE", StringComparison.OrdinalIgnoreCase) && depth < 16)
            {
                // A parent name with no matching subgrid leaves current unchanged; on the first
                // step that makes current equal the start, so an unmatched parent gives depth 0.
                current = subgrids.FirstOrDefault(s => s.Name.Equals(current.Parent, StringComparison.OrdinalIgnoreCase)) ?? current;
                if (current == subgrid)
                    break;
                depth++;
            }
            subgrid.Depth = depth;
        }
        return new HorizontalShiftGrid(path, subgrids);
    }

    /// <summary>
    /// Interpolates the latitude and longitude shift in arc seconds.
    /// </summary>
    public bool TryGetShift(double lonDeg, double latDeg, out double dLatSeconds, out double dLonSeconds)
    {
        dLatSeconds = dLonSeconds = 0;
        GridTile? tile = null;
        // Picks the deepest subgrid containing the point; among equally deep ones the first in
        // file order wins because the comparison is strict.
        foreach (var candidate in _subgrids)
        {
            if (!candidate.Contains(lonDeg, latDeg))
                continue;
            if (tile is null || candidate.Depth > tile.Depth)
                tile = candidate;
        }
        if (tile is null)
            return false;

        // Fractional node positions, clamped so a point just outside the bounds but within the
        // 1e-12 tolerance reads the edge nodes.
        double columnPosition = Math.Clamp((lonDeg - tile.Lon0) / tile.DLon, 0, tile.Columns - 1);
        double rowPosition = Math.Clamp((latDeg - tile.Lat0) / tile.DLat, 0, tile.Rows - 1);
        // The lower-left node is capped at Columns - 2 and Rows - 2 so the next node exists. E.g.
        // Lon0 -100, DLon 0.25 and lon -99.6 give position 1.6, column 1 and fraction 0.6. A point
        // on the east edge gets column Columns - 2 and fraction 1.
        int column = Math.Min((int)Math.Floor(columnPosition), tile.Columns - 2);
        int row = Math.Min((int)Math.Floor(rowPosition), tile.Rows - 2);
        // With a single column or row the cap above is -1, so these raise the index back to 0.
        column = Math.Max(column, 0);
        row = Math.Max(row, 0);
        // A single-node axis has no neighbour, so its fraction is forced to 0 and the next index
        // below falls back to the same node.
        double fracLon = tile.Columns == 1 ? 0 : columnPosition - column;
        double fracLat = tile.Rows == 1 ? 0 : rowPosition - row;

        // Bilinear blend of the four surrounding nodes: first along longitude in the lower and
        // upper rows by fracLon, then between those rows by fracLat.
        double Interpolate(float[] values)
        {
            int nextColumn = Math.Min(column + 1, tile.Columns - 1);
            int nextRow = Math.Min(row + 1, tile.Rows - 1);
            double value00 = values[row * tile.Columns + column];
            double value10 = values[row * tile.Columns + nextColumn];
            double value01 = values[nextRow * tile.Columns + column];
            double value11 = values[nextRow * tile.Columns + nextColumn];
            return (1 - fracLat) * ((1 - fracLon) * value00 + fracLon * value10)
                 + fracLat * ((1 - fracLon) * value01 + fracLon * value11);
        }

        dLatSeconds = Interpolate(tile.LatShift);
        dLonSeconds = Interpolate(tile.LonShiftEast);
        // Non-finite node values such as NaN make the lookup fail, though the out values still
        // hold the interpolated results.
        return double.IsFinite(dLatSeconds) && double.IsFinite(dLonSeconds);
    }

    /// <summary>
    /// Applies the grid shift to a geographic position in radians.
    /// Both arguments, and the result, are latitude, longitude.
    /// </summary>
    public bool TryForward(double lat, double lon, out double latOut, out double lonOut)
    {
        latOut = lat;
        lonOut = lon;
        // TryGetShift takes longitude first, so the radian arguments are converted to degrees and
        // swapped here.
        if (!TryGetShift(lon * 180.0 / Math.PI, lat * 180.0 / Math.PI, out var dLat, out var dLon))
            return false;
        // Arc seconds become radians by dividing by 3600 and multiplying by pi/180; e.g. 3.6
        // seconds is 0.001 degrees, about 1.745e-5 radians.
        latOut = lat + (dLat / 3600.0 * Math.PI / 180.0);
        lonOut = lon + (dLon / 3600.0 * Math.PI / 180.0);
        return true;
    }

    /// <summary>
    /// Removes the grid shift from a geographic position in radians. The shift is solved by
    /// fixed-point iteration.
    /// </summary>
    public bool TryInverse(double lat, double lon, out double latOut, out double lonOut)
    {
        latOut = lat;
        lonOut = lon;
        double latNad27 = lat;
        double lonNad27 = lon;
        // Seeks the position p with p + shift(p) equal to the input. Starting from the input
        // itself, each pass looks up the shift at the current estimate and subtracts it from the
        // original input, for at most 15 passes.
        for (int i = 0; i < 15; i++)
        {
            if (!TryGetShift(lonNad27 * 180.0 / Math.PI, latNad27 * 180.0 / Math.PI, out var dLat, out var dLon))
                return false;
            double nextLat = lat - (dLat / 3600.0 * Math.PI / 180.0);
            double nextLon = lon - (dLon / 3600.0 * Math.PI / 180.0);
            // Converged when both coordinates move by under 1e-13 radians between passes; the new
            // estimate is still stored before breaking.
            bool converged = Math.Abs(nextLat - latNad27) < 1e-13 && Math.Abs(nextLon - lonNad27) < 1e-13;
            latNad27 = nextLat;
            lonNad27 = nextLon;
            if (converged)
                break;
        }
        // After 15 passes without convergence the last estimate is returned with true; a point
        // that leaves the grid during iteration returns false with the input unchanged.
        latOut = latNad27;
        lonOut = lonNad27;
        return true;
    }

    private static List<GridTile> ParseLoa(byte[] bytes)
    {
        const int headerSize = 176;
        // The fixed header takes 176 bytes, eleven 16-byte records; values are read 8 bytes into a
        // record, after an 8-byte label such as HEADER.
        if (bytes.Length < headerSize || Encoding.ASCII.GetString(bytes, 0, 8) != "HEADER  ")
            throw new InvalidDataException("The file is not a NADCON binary grid.");

        // The record count at offset 8 is expected to be 11, so reading it as little-endian and
        // getting 11 selects little-endian for every later read; any other result means
        // big-endian.
        var isLittleEndian = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8)) == 11;

        int headerRecords = Int(8);
        int subgridRecords = Int(24);
        int subgridCount = Int(40);
        // A subgrid header of fewer than 11 records would not reach the count field at offset 168.
        // The long multiplications keep the size checks from overflowing int.
        if (headerRecords < 0 || subgridRecords < 11 ||
            headerRecords * 16L > bytes.Length || subgridRecords * 16L > bytes.Length)
            throw new InvalidDataException("The grid header has invalid record counts.");
        string unit = Text(56).ToUpperInvariant();
        // Converts to arc seconds: both the grid bounds and the shifts are multiplied by this
        // scale, and bounds are divided by 3600 later to give degrees.
        double shiftScale = unit switch
        {
            "DEGREES" => 3600,
            "MINUTES" => 60,
            "SECONDS" => 1,
            _ => throw new InvalidDataException($"Unknown grid unit '{unit}'.")
        };
        var subgrids = new List<GridTile>();
        int offset = headerRecords * 16;
        // The loop also ends when a whole subgrid header would not fit, so a short file can yield
        // fewer subgrids than subgridCount without an error.
        for (int s = 0; s < subgridCount && offset + (subgridRecords * 16L) <= bytes.Length; s++)
        {
            string name = Text(offset + 8);
            string parent = Text(offset + 24);
            double southLat = Dbl(offset + 72) * shiftScale;
            double northLat = Dbl(offset + 88) * shiftScale;
            double eastLon = Dbl(offset + 104) * shiftScale;
            double westLon = Dbl(offset + 120) * shiftScale;
            double latStep = Dbl(offset + 136) * shiftScale;
            double lonStep = Dbl(offset + 152) * shiftScale;
            int count = Int(offset + 168);
            offset += subgridRecords * 16;

            int rows = (int)Math.Round((northLat - southLat) / latStep) + 1;
            // Longitudes are treated as positive west, so west exceeds east; e.g. west 360000 s,
            // east 324000 s and step 900 s give 41 columns. Math.Round absorbs floating error
            // before 1 is added for the end node.
            int columns = (int)Math.Round((westLon - eastLon) / lonStep) + 1;
            if (rows <= 0 || columns <= 0 || (long)rows * columns != count || offset + (count * 16L) > bytes.Length)
                throw new InvalidDataException($"Subgrid '{name}' is truncated.");

            // File columns run from east to west; the arrays here increase with longitude.
            var latShift = new float[count];
            var lonShift = new float[count];
            for (int lat = 0; lat < rows; lat++)
            for (int lon = 0; lon < columns; lon++)
            {
                // Each node record is 16 bytes: the latitude shift is the float at byte 0 and the
                // longitude shift the float at byte 4.
                int source = offset + (((lat * columns) + lon) * 16);
                int target = (lat * columns) + (columns - 1 - lon);
                latShift[target] = (float)(Float(source) * shiftScale);
                // Negated to turn the positive-west longitude shift into an east-positive one,
                // matching LonShiftEast.
                lonShift[target] = (float)(-Float(source + 4) * shiftScale);
            }
            offset += count * 16;
            // Negating west gives the western edge in east-positive degrees, e.g. 360000 s becomes
            // Lon0 = -100; the steps are converted to degrees as well.
            subgrids.Add(new GridTile(name, parent, -westLon / 3600, southLat / 3600, lonStep / 3600, latStep / 3600, columns, rows, latShift, lonShift));
        }
        return subgrids;

        int Int(int offset) => isLittleEndian
            ? BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset))
            : BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(offset));

        double Dbl(int offset) => isLittleEndian
            ? BinaryPrimitives.ReadDoubleLittleEndian(bytes.AsSpan(offset))
            : BinaryPrimitives.ReadDoubleBigEndian(bytes.AsSpan(offset));

        float Float(int offset) => isLittleEndian
            ? BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(offset))
            : BinaryPrimitives.ReadSingleBigEndian(bytes.AsSpan(offset));

        // 8 ASCII bytes with NUL and space padding trimmed from both ends.
        string Text(int offset) => Encoding.ASCII.GetString(bytes, offset, 8).Trim('\0', ' ');
    }

    /// <summary>
    /// Reads a 32-bit floating point GeoTIFF whose channels hold the latitude and
    /// longitude shifts in arc seconds, as a single subgrid.
    /// </summary>
    private static List<GridTile> ParseGtx(byte[] data)
    {
        using var tiff = TiffFile.FromBytes(data, "shift grid");
        var directory = tiff.Main!;
        int width = directory.Width;
        int height = directory.Height;
        int samples = directory.SamplesPerPixel;
        // SampleFormat 3 is IEEE floating point in TIFF, so each sample is a 4-byte float.
        if (directory.BitsPerSample != 32 ||
            directory.SampleFormat != 3)
            throw new InvalidDataException("The grid is not 32-bit floating point.");

        // Compression 1 is none, while 8 and 32946 are Deflate codes; predictor 3 is the
        // floating-point predictor.
        if (directory.Compression is not (1 or 8 or 32946) ||
            directory.Predictor is not (1 or 3))
            throw new InvalidDataException(
                $"The grid uses unsupported compression {directory.Compression} or predictor {directory.Predictor}.");

        int planes = directory.Planar == 2 ? samples : 1;       // sample blocks
        int stride = directory.Planar == 2 ? 1 : samples;       // floats per pixel within a block
        var channels = new float[samples][];
        for (int channel = 0; channel < samples; channel++)
            channels[channel] = new float[width * height];

        // Scatters each pixel's samples into per-channel arrays in row-major image order; with
        // separate planes the plane index is the channel, otherwise the sample index within a
        // pixel is.
        for (int plane = 0; plane < planes; plane++)
        for (int blockY = 0; blockY < directory.BlocksDown; blockY++)
        for (int blockX = 0; blockX < directory.BlocksAcross; blockX++)
        {
            var block = tiff.DecodeBlock(directory, blockX, blockY, plane);
            var (blockWidth, blockHeight) = TiffFile.BlockSize(directory, blockX, blockY);
            // Bytes per block row at 4 bytes per float sample; e.g. a 256-wide block with 2
            // interleaved channels has rows of 2048 bytes.
            int rowStride = blockWidth * stride * 4;
            for (int rowInBlock = 0; rowInBlock < blockHeight; rowInBlock++)
            {
                int y = (blockY * directory.BlockHeight) + rowInBlock;
                // Edge blocks can extend past the image; rows and columns beyond height and width
                // are skipped.
                if (y >= height)
                    break;
                for (int columnInBlock = 0; columnInBlock < blockWidth; columnInBlock++)
                {
                    int x = (blockX * directory.BlockWidth) + columnInBlock;
                    if (x >= width)
                        break;
                    for (int sample = 0; sample < stride; sample++)
                    {
                        int at = (rowInBlock * rowStride) + ((columnInBlock * stride) + sample) * 4;
                        channels[directory.Planar == 2 ? plane : sample][(y * width) + x] =
                            TiffFile.Float(block.AsSpan(at));
                    }
                }
            }
        }

        // Both a transform and at least two pixel scale values are required; the scales, not the
        // transform, set the node spacing below.
        var transform = GeoTiffInfo.Read(directory)?.Transform
                        ?? throw new InvalidDataException("The grid has no GeoTIFF tags.");
        if (directory.PixelScale.Length < 2)
            throw new InvalidDataException("The grid has no GeoTIFF tags.");

        var scale = directory.PixelScale;
        double west = transform.C + (0.5 * transform.A);   // centre of the first column on a north-up image
        double north = transform.F + (0.5 * transform.E);  // centre of the first row
        string metadata = directory.GdalMetadata ?? string.Empty;
        // Band indices come from the GDAL metadata items PARAMETER_1 and PARAMETER_2 when present;
        // otherwise channels 0 and 1 hold latitude and longitude.
        int latChannel = TagInt(metadata, "PARAMETER_1") ?? 0;
        int lonChannel = TagInt(metadata, "PARAMETER_2") ?? 1;
        // The metadata may mark the east channel as negated.
        bool eastIsNegated =
            System.Text.RegularExpressions.Regex.IsMatch(metadata, @"PARAMETER_" + lonChannel + @"_IS_NEGATED_",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (Math.Max(latChannel, lonChannel) >= samples)
            throw new InvalidDataException("The band assignment does not exist in the grid.");

        var latShift = new float[width * height];
        var lonShift = new float[width * height];
        for (int row = 0; row < height; row++)
        {
            // File rows descend in latitude; shift arrays ascend from the south edge.
            int target = (height - 1 - row) * width;
            for (int column = 0; column < width; column++)
            {
                latShift[target + column] = channels[latChannel][(row * width) + column];
                float lon = channels[lonChannel][(row * width) + column];
                lonShift[target + column] = eastIsNegated ? -lon : lon;
            }
        }

        // Southernmost node centre; e.g. north 50, 101 rows and scale 0.1 give 40.
        double south0 = north - ((height - 1) * scale[1]);
        return
        [
            new GridTile("GRID", "NONE", west, south0, scale[0], scale[1], width, height, latShift, lonShift)
        ];
    }

    /// <summary>
    /// Returns the integer text of the metadata Item whose name attribute equals key, matched
    /// case-insensitively, or null when absent; non-integer text makes int.Parse throw.
    /// </summary>
    private static int? TagInt(string metadata, string key)
    {
        var match = System.Text.RegularExpressions.Regex.Match(metadata, @"<Item name=""" + key + @"""[^>]*>([^<]+)</Item>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success ? int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : null;
    }
}
