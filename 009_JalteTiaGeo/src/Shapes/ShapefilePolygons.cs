/*
 * Reads and writes ESRI shapefile polygon layers as byte arrays. Reading parses the main shape
 * file header and its records, and pairs each record with the DBF row at the same position. Point
 * layers and projection text are read the same way. On read, each polygon record is split into its
 * rings, shell rings are kept, and each becomes its own ShapefilePolygon carrying the record's
 * attributes. On write, every ring is cleaned and oriented first; then the shape and index files,
 * the DBF, a fixed-content companion text file and the projection file are produced from them.
 * Attribute text is stored as UTF-8 and read back with a code-page hint or a Latin-1 fallback.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Localization;
using JalteTia.Core.Geometry;

namespace JalteTia.Geo.Shapes;

/// <summary>ESRI shapefile polygon reader, writer, and PRJ helpers.</summary>
public static partial class ShapefilePolygons
{
    /// <summary>Big-endian .shp/.shx identifier.</summary>
    private const int ShpFileCode = 9994;

    /// <summary>Little-endian .shp/.shx version.</summary>
    private const int ShpVersion = 1000;

    /// <summary>Polygon shape number shared by .shp and .shx.</summary>
    private const int PolygonShapeType = 5;

    /// <summary>.shp/.shx header length in bytes.</summary>
    private const int HeaderLength = 100;

    /// <summary>Maximum DBF field length.</summary>
    private const int MaximumFieldLength = 254;

    /// <summary>Maximum DBF field name length.</summary>
    private const int MaximumFieldNameLength = 10;

    /// <summary>Geographic SIRGAS 2000 WKT.</summary>
    private const string SirgasGeographicWkt = "GEOGCS[\"GCS_SIRGAS_2000\",DATUM[\"D_SIRGAS_2000\",SPHEROID[\"GRS_1980\",6378137.0,298.257222101]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";

    /// <summary>
    /// Strict UTF-8 decoder used before falling back to Latin-1.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 =
        new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>Reads polygon features and their non-deleted DBF attributes.</summary>
    public static IReadOnlyList<ShapefilePolygon> Read(string pathWithoutExtOrShp)
    {
        // Trims the input and drops a trailing main-file suffix, so a bare stem and a stem ending
        // in that suffix give the same stem for every companion file.
        string stem = FileExtensionsPath(pathWithoutExtOrShp);
        string shpPath = ResolveExisting(stem, StringTable.GetString846())
            ?? throw new FileNotFoundException(StringTable.GetString847(), stem + StringTable.GetString481());

        byte[] shp = File.ReadAllBytes(shpPath);
        // A file shorter than the 100-byte header, or whose first big-endian integer is not 9994,
        // is rejected before any record is read.
        if (shp.Length < HeaderLength || BinaryPrimitives.ReadInt32BigEndian(shp) != ShpFileCode)
            throw new InvalidDataException(StringTable.GetString848());

        // The header shape type sits at byte 32, little-endian; only polygon, PolygonZ and
        // PolygonM are accepted.
        int shapeType = BinaryPrimitives.ReadInt32LittleEndian(shp.AsSpan(32));
        if (!IsSupportedShapeType(shapeType))
            throw new InvalidDataException($"{StringTable.GetString849()}{shapeType}{StringTable.GetString842()}");

        // DBF rows are loaded up front; null means there is no DBF, and every polygon then gets an
        // empty attribute dictionary.
        var attributes = ReadDbfAttributes(stem);
        // The header stores the file length at byte 24 in 16-bit words, so it is doubled: a stored
        // 500 means 1000 bytes. A value below the header size or beyond the bytes read is ignored,
        // and the array length is used instead.
        long fileLength = BinaryPrimitives.ReadInt32BigEndian(shp.AsSpan(24)) * 2L;
        int reportedEnd = fileLength >= HeaderLength && fileLength <= shp.Length ? (int)fileLength : shp.Length;
        var polygons = new List<ShapefilePolygon>();
        int cursor = HeaderLength;
        int recordNumber = 0;

        // Each record needs its 8-byte header (big-endian record number, then content length in
        // words); a shorter tail is ignored without error.
        while (cursor + 8 <= reportedEnd)
        {
            long contentLength = BinaryPrimitives.ReadInt32BigEndian(shp.AsSpan(cursor + 4)) * 2L;
            int contentStart = cursor + 8;
            // Content must hold at least the 4-byte shape type and must fit in the array; the
            // message gives the 1-based record number.
            if (contentLength < 4 || contentStart + contentLength > shp.Length)
                throw new InvalidDataException($"{StringTable.GetString850()}{recordNumber + 1}{StringTable.GetString851()}");
            // The cursor moves on before any skip below, so deleted or null records do not stall
            // the loop.
            cursor = contentStart + (int)contentLength;

            // Records are paired with DBF rows by position, not by the record number stored in the
            // record header; records beyond the last DBF row get no attributes.
            var attribute = attributes is not null && recordNumber < attributes.Count
                ? attributes[recordNumber] : null;
            recordNumber++;
            // A DBF row flagged deleted drops the whole record, geometry included, but it still
            // consumes its position so later records stay aligned.
            if (attribute?.Deleted == true) continue;

            int recordShapeType = BinaryPrimitives.ReadInt32LittleEndian(shp.AsSpan(contentStart));
            if (recordShapeType == 0) continue; // Null shape: no geometry.
            // Each record's type is checked again because it can differ from the header type;
            // recordNumber is already 1-based here.
            if (!IsSupportedShapeType(recordShapeType))
                throw new InvalidDataException($"{StringTable.GetString850()}{recordNumber}{StringTable.GetString852()}{recordShapeType}{StringTable.GetString842()}");

            var attributeValues = attribute?.Values ?? new Dictionary<string, string>();
            // Each kept ring becomes a separate ShapefilePolygon, so a record with two shells
            // yields two entries sharing the same attribute dictionary instance.
            foreach (var ring in ReadPolygonRings(shp, contentStart, (int)contentLength, recordNumber))
                polygons.Add(new ShapefilePolygon(ring, attributeValues));
        }

        return polygons;
    }

    /// <summary>
    /// Reads the shape type from the <c>.shp</c> header.
    /// Null is returned when the file is absent or its header is unreadable.
    /// </summary>
    public static int? ShapeType(string pathWithoutExtOrShp)
    {
        string? shpPath = ResolveExisting(FileExtensionsPath(pathWithoutExtOrShp), StringTable.GetString846());
        if (shpPath is null) return null;
        var header = new byte[HeaderLength];
        using var stream = System.IO.File.OpenRead(shpPath);
        // Only the 100-byte header is read; a short read or a wrong file code yields null instead
        // of an exception.
        if (stream.Read(header, 0, HeaderLength) < HeaderLength) return null;
        return BinaryPrimitives.ReadInt32BigEndian(header) == ShpFileCode
            ? BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(32)) : null;
    }

    /// <summary>Reads point features plus DBF attributes.</summary>
    public static IReadOnlyList<(Vector3d Centroid, IReadOnlyDictionary<string, string> Attributes)> ReadPoints(
        string pathWithoutExtOrShp)
    {
        string stem = FileExtensionsPath(pathWithoutExtOrShp);
        string shpPath = ResolveExisting(stem, StringTable.GetString846())
            ?? throw new FileNotFoundException(StringTable.GetString847(), stem + StringTable.GetString481());

        byte[] shp = System.IO.File.ReadAllBytes(shpPath);
        if (shp.Length < HeaderLength || BinaryPrimitives.ReadInt32BigEndian(shp) != ShpFileCode)
            throw new InvalidDataException(StringTable.GetString848());

        int shapeType = BinaryPrimitives.ReadInt32LittleEndian(shp.AsSpan(32));
        // Accepts point, PointZ and PointM; only X and Y are taken, and the Z of each result is 0.
        if (shapeType is not (1 or 11 or 21))
            throw new InvalidDataException($"{StringTable.GetString853()}{shapeType}{StringTable.GetString842()}");

        var attributes = ReadDbfAttributes(stem);
        var points = new List<(Vector3d, IReadOnlyDictionary<string, string>)>();
        int cursor = HeaderLength;
        int recordNumber = 0;

        // Unlike Read, this loop runs to the array end without consulting the header's file
        // length.
        while (cursor + 8 <= shp.Length)
        {
            long contentLength = BinaryPrimitives.ReadInt32BigEndian(shp.AsSpan(cursor + 4)) * 2L;
            int contentStart = cursor + 8;
            if (contentLength < 4 || contentStart + contentLength > shp.Length)
                throw new InvalidDataException($"{StringTable.GetString850()}{recordNumber + 1}{StringTable.GetString851()}");
            cursor = contentStart + (int)contentLength;

            var attribute = attributes is not null && recordNumber < attributes.Count
                ? attributes[recordNumber] : null;
            recordNumber++;

            int recordShapeType = BinaryPrimitives.ReadInt32LittleEndian(shp.AsSpan(contentStart));
            // Deleted rows, null shapes and records too short for type plus X and Y (4 + 8 + 8 =
            // 20 bytes) are skipped after their row position was already consumed.
            if (attribute?.Deleted == true || recordShapeType == 0 || contentLength < 20) continue;

            // X is at content offset 4 and Y at 12, both little-endian doubles after the shape
            // type.
            double x = BinaryPrimitives.ReadDoubleLittleEndian(shp.AsSpan(contentStart + 4));
            double y = BinaryPrimitives.ReadDoubleLittleEndian(shp.AsSpan(contentStart + 12));
            points.Add((new Vector3d(x, y, 0d), attribute?.Values ?? new Dictionary<string, string>()));
        }

        return points;
    }

    /// <summary>Returns the .prj WKT as is, or null when absent/empty.</summary>
    public static string? ReadProjectionWkt(string pathWithoutExtOrShp)
    {
        string? prjPath = ResolveExisting(FileExtensionsPath(pathWithoutExtOrShp), StringTable.GetString854());
        if (prjPath is null) return null;
        // The text is trimmed, so a file holding only whitespace also yields null.
        string wkt = System.IO.File.ReadAllText(prjPath, Encoding.UTF8).Trim();
        return wkt.Length == 0 ? null : wkt;
    }

    /// <summary>
    /// Writes polygons to an uncompressed Shapefile with <c>shpType=5</c>. The .prj is removed when
    /// <paramref name="wktOrEpsg"/> is null or blank.
    /// </summary>
    public static void Write(string pathWithoutExt, IReadOnlyList<ShapefilePolygon> polygons, string? wktOrEpsg = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pathWithoutExt, StringTable.GetString855());
        ArgumentNullException.ThrowIfNull(polygons, StringTable.GetString783());
        string stem = FileExtensionsPath(pathWithoutExt);
        // GetFullPath resolves a relative stem against the current directory, so the parent found
        // here is the one that is created when missing.
        string parent = Path.GetDirectoryName(Path.GetFullPath(stem))!;
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

        var rings = new List<Vector3d[]>(polygons.Count);
        // Every ring is cleaned and oriented before any file is written, so an invalid ring throws
        // with its index and no shape, index or DBF file is produced.
        for (int i = 0; i < polygons.Count; i++) rings.Add(NormalizedClosedRing(polygons[i].Ring, i));

        WriteShpAndShx(stem, rings);
        WriteDbf(stem, polygons);
        File.WriteAllText(stem + StringTable.GetString485(), StringTable.GetString856(),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        string prjPath = stem + StringTable.GetString484();
        string? prj = NormalizeProjection(wktOrEpsg);
        // A null or blank projection deletes an existing projection file, so a stale one does not
        // outlive the rewrite.
        if (prj is null) { if (File.Exists(prjPath)) File.Delete(prjPath); }
        else File.WriteAllText(prjPath, prj, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    internal static IReadOnlyList<Vector3d> CleanRing(IReadOnlyList<Vector3d> ringWithoutClosure)
    {
        var ring = new List<Vector3d>(ringWithoutClosure.Count);
        // Each vertex is rebuilt from X and Y alone, so no other coordinate data passes through.
        foreach (var vertex in ringWithoutClosure) ring.Add(new Vector3d(vertex.X, vertex.Y));
        // Trailing vertices exactly equal to the first are removed, repeated closures included; at
        // least one vertex is kept when the input is not empty. Example: A, B, C, A, A becomes A,
        // B, C.
        while (ring.Count > 1 && ring[^1].X == ring[0].X && ring[^1].Y == ring[0].Y)
            ring.RemoveAt(ring.Count - 1);
        return ring.ToArray();
    }

    /// <summary>
    /// Shoelace formula with wraparound from last to first, so unclosed rings work and a repeated
    /// closing vertex adds zero. Positive means counterclockwise with Y up. Example: (0,0), (1,0),
    /// (0,1) gives a sum of 1 and an area of 0.5.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Vector3d> closedRing)
    {
        double sum = 0;
        for (int i = 0; i < closedRing.Count; i++)
        {
            var a = closedRing[i];
            var b = closedRing[(i + 1) % closedRing.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum / 2;
    }

    /// <summary>
    /// Reverses the order but keeps the first vertex in place, so the ring still starts at the same
    /// point. Example: A, B, C, D becomes A, D, C, B.
    /// </summary>
    private static Vector3d[] Reversed(IReadOnlyList<Vector3d> points)
    {
        var result = new Vector3d[points.Count];
        for (int i = 0; i < points.Count; i++)
            result[i] = points[i == 0 ? 0 : points.Count - i];
        return result;
    }

    private static Vector3d[] NormalizedClosedRing(IReadOnlyList<Vector3d> ringWithoutClosure, int recordIndex)
    {
        IReadOnlyList<Vector3d> ring = CleanRing(ringWithoutClosure);
        // The three-vertex minimum is checked after cleaning, so a triangle given with its closing
        // point still passes, while two points plus a closure fail.
        if (ring.Count < 3)
            throw new ArgumentException($"{StringTable.GetString857()}{recordIndex}{StringTable.GetString858()}",
                StringTable.GetString845());
        // Counterclockwise rings (positive area) are reversed, so every written ring is clockwise
        // or of zero area, which is the orientation the reader keeps as a shell.
        var exterior = SignedArea(ring) > 0 ? Reversed(ring) : ring.ToArray();
        var closed = new Vector3d[exterior.Length + 1];
        Array.Copy(exterior, closed, exterior.Length);
        // Appending the first vertex closes the ring for storage; the triangle A, B, C is written
        // as A, B, C, A.
        closed[^1] = closed[0];
        return closed;
    }

    /// <summary>
    /// These are the polygon, PolygonZ and PolygonM type codes; Z and M data after the points are
    /// never read.
    /// </summary>
    private static bool IsSupportedShapeType(int shapeType) =>
        shapeType is PolygonShapeType or 15 or 25;

    private static string FileExtensionsPath(string pathWithoutExtOrShp)
    {
        var trimmed = pathWithoutExtOrShp.Trim();
        return trimmed.EndsWith(StringTable.GetString481(), StringComparison.OrdinalIgnoreCase)
            ? trimmed[..^4] : trimmed;
    }

    private static string? ResolveExisting(string stemPath, string extension)
    {
        // The extension is tried first as given and then upper-cased; the stem keeps its case,
        // which matters on case-sensitive file systems.
        string lower = stemPath + StringTable.GetString99() + extension;
        if (File.Exists(lower)) return lower;
        string upper = stemPath + StringTable.GetString99() + extension.ToUpperInvariant();
        return File.Exists(upper) ? upper : null;
    }

    private static List<IReadOnlyList<Vector3d>> ReadPolygonRings(byte[] shp, int contentStart, int contentLength, int recordIndex)
    {
        // 44 bytes cover the shape type (4), bounding box (32), part count (4) and point count (4)
        // that precede the part index array.
        if (contentLength < 44)
            throw new InvalidDataException($"{StringTable.GetString850()}{recordIndex}{StringTable.GetString859()}");
        int partCount = BinaryPrimitives.ReadInt32LittleEndian(shp.AsSpan(contentStart + 36));
        int pointCount = BinaryPrimitives.ReadInt32LittleEndian(shp.AsSpan(contentStart + 40));
        int partsOffset = contentStart + 44;
        // Long arithmetic keeps a huge part or point count from overflowing past the bounds check;
        // parts take 4 bytes and points 16 bytes (X, Y) each.
        long pointsOffset = partsOffset + 4L * Math.Max(partCount, 0);
        if (partCount < 0 || pointCount < 0 || pointsOffset + 16L * pointCount > contentStart + contentLength)
            throw new InvalidDataException($"{StringTable.GetString850()}{recordIndex}{StringTable.GetString860()}");

        int[] starts = new int[partCount];
        for (int part = 0; part < partCount; part++)
        {
            starts[part] = BinaryPrimitives.ReadInt32LittleEndian(shp.AsSpan(partsOffset + 4 * part));
            int previous = part == 0 ? 0 : starts[part - 1];
            // Part starts must be non-decreasing and within the point count; equal starts give
            // empty parts, which the three-vertex filter later drops.
            if (starts[part] < previous || starts[part] > pointCount)
                throw new InvalidDataException($"{StringTable.GetString850()}{recordIndex}{StringTable.GetString861()}");
        }

        var rings = new List<IReadOnlyList<Vector3d>>(partCount);
        for (int part = 0; part < partCount; part++)
        {
            int start = starts[part];
            // A part runs up to the next part's start, and the last part runs to the point count.
            // Example: starts 0 and 5 with 9 points give points 0–4 and 5–8.
            int endExclusive = part + 1 < partCount ? starts[part + 1] : pointCount;
            var ring = new List<Vector3d>(endExclusive - start);
            for (int point = start; point < endExclusive; point++)
            {
                int offset = (int)pointsOffset + 16 * point;
                ring.Add(new Vector3d(BinaryPrimitives.ReadDoubleLittleEndian(shp.AsSpan(offset)),
                    BinaryPrimitives.ReadDoubleLittleEndian(shp.AsSpan(offset + 8))));
            }
            rings.Add(CleanRing(ring));
        }

        // Shells have negative signed area; other rings are dropped, falling back to the first ring.
        var exteriorRings = rings.Where(ring => ring.Count >= 3 && SignedArea(ring) < 0).ToList();
        // Fallback example: a record whose rings are all counterclockwise still yields its first
        // ring rather than nothing.
        if (exteriorRings.Count == 0 && rings.Count > 0 && rings[0].Count >= 3) exteriorRings.Add(rings[0]);

        // Shells are reversed to positive area, so reading returns counterclockwise rings while
        // writing stores clockwise ones; a fallback ring keeps its order.
        return exteriorRings.Select(ring => SignedArea(ring) < 0 ? Reversed(ring) : ring).ToList();
    }

    private static void WriteShpAndShx(string stemPath, List<Vector3d[]> rings)
    {
        int shpLength = HeaderLength;
        // Sizes are computed first so each file is built in one array: every record adds an 8-byte
        // header plus its content, and the index takes 8 bytes per record.
        foreach (var ring in rings) shpLength += 8 + EncodedLength(ring.Length);
        int shxLength = HeaderLength + 8 * rings.Count;
        var shp = new byte[shpLength];
        var shx = new byte[shxLength];
        // With no rings the layer bounds stay 0.
        double xMin = 0, yMin = 0, xMax = 0, yMax = 0;
        bool haveBounds = false;
        foreach (var ring in rings)
            foreach (var point in ring)
            {
                if (!haveBounds) { xMin = xMax = point.X; yMin = yMax = point.Y; haveBounds = true; continue; }
                xMin = Math.Min(xMin, point.X); yMin = Math.Min(yMin, point.Y);
                xMax = Math.Max(xMax, point.X); yMax = Math.Max(yMax, point.Y);
            }
        WriteMainHeader(shp, shpLength, xMin, yMin, xMax, yMax);
        WriteMainHeader(shx, shxLength, xMin, yMin, xMax, yMax);

        int shpCursor = HeaderLength;
        for (int i = 0; i < rings.Count; i++)
        {
            var ring = rings[i];
            int contentLength = EncodedLength(ring.Length);
            // The index entry stores the record's byte offset and content length in 16-bit words,
            // both big-endian; the first record at byte 100 is stored as 50.
            BinaryPrimitives.WriteInt32BigEndian(shx.AsSpan(HeaderLength + 8 * i), shpCursor / 2);
            BinaryPrimitives.WriteInt32BigEndian(shx.AsSpan(HeaderLength + 8 * i + 4), contentLength / 2);
            // Record numbers are 1-based, matching the index position plus one.
            BinaryPrimitives.WriteInt32BigEndian(shp.AsSpan(shpCursor), i + 1);
            BinaryPrimitives.WriteInt32BigEndian(shp.AsSpan(shpCursor + 4), contentLength / 2);
            int c = shpCursor + 8;
            BinaryPrimitives.WriteInt32LittleEndian(shp.AsSpan(c), PolygonShapeType);
            // Normalized rings hold at least four points, so ring[0] seeds the record's bounding
            // box.
            double recordXMin = ring[0].X, recordXMax = ring[0].X, recordYMin = ring[0].Y, recordYMax = ring[0].Y;
            foreach (var point in ring)
            {
                recordXMin = Math.Min(recordXMin, point.X); recordXMax = Math.Max(recordXMax, point.X);
                recordYMin = Math.Min(recordYMin, point.Y); recordYMax = Math.Max(recordYMax, point.Y);
            }
            BinaryPrimitives.WriteDoubleLittleEndian(shp.AsSpan(c + 4), recordXMin);
            BinaryPrimitives.WriteDoubleLittleEndian(shp.AsSpan(c + 12), recordYMin);
            BinaryPrimitives.WriteDoubleLittleEndian(shp.AsSpan(c + 20), recordXMax);
            BinaryPrimitives.WriteDoubleLittleEndian(shp.AsSpan(c + 28), recordYMax);
            // Each record has exactly one part, whose start index written below is 0.
            BinaryPrimitives.WriteInt32LittleEndian(shp.AsSpan(c + 36), 1);
            BinaryPrimitives.WriteInt32LittleEndian(shp.AsSpan(c + 40), ring.Length);
            BinaryPrimitives.WriteInt32LittleEndian(shp.AsSpan(c + 44), 0);
            int writeCursor = c + 48;
            foreach (var point in ring)
            {
                BinaryPrimitives.WriteDoubleLittleEndian(shp.AsSpan(writeCursor), point.X);
                BinaryPrimitives.WriteDoubleLittleEndian(shp.AsSpan(writeCursor + 8), point.Y);
                writeCursor += 16;
            }
            shpCursor += 8 + contentLength;
        }
        File.WriteAllBytes(stemPath + StringTable.GetString481(), shp);
        File.WriteAllBytes(stemPath + StringTable.GetString482(), shx);
    }

    /// <summary>
    /// 48 bytes are the shape type (4), box (32), part count (4), point count (4) and one part
    /// index (4), plus 16 per point; a closed triangle of four points takes 112 bytes, or 56 words.
    /// </summary>
    private static int EncodedLength(int points) => 48 + 16 * points;

    private static void WriteMainHeader(byte[] file, int lengthInBytes, double xMin, double yMin, double xMax, double yMax)
    {
        // Bytes 4–23 and the ranges after byte 68 stay 0 from allocation; both files share this
        // header but each receives its own length.
        BinaryPrimitives.WriteInt32BigEndian(file, ShpFileCode);
        BinaryPrimitives.WriteInt32BigEndian(file.AsSpan(24), lengthInBytes / 2);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(28), ShpVersion);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(32), PolygonShapeType);
        BinaryPrimitives.WriteDoubleLittleEndian(file.AsSpan(36), xMin);
        BinaryPrimitives.WriteDoubleLittleEndian(file.AsSpan(44), yMin);
        BinaryPrimitives.WriteDoubleLittleEndian(file.AsSpan(52), xMax);
        BinaryPrimitives.WriteDoubleLittleEndian(file.AsSpan(60), yMax);
    }

    /// <summary>Reads DBF rows with their deletion flag, or null when there is no DBF.</summary>
    private static List<DbfRecord>? ReadDbfAttributes(string stemPath)
    {
        string? dbfPath = ResolveExisting(stemPath, StringTable.GetString862());
        if (dbfPath is null) return null;
        byte[] dbf = File.ReadAllBytes(dbfPath);
        // 33 bytes is the 32-byte main header plus at least one more byte.
        if (dbf.Length < 33) throw new InvalidDataException(StringTable.GetString863());

        // Record count at byte 4, header length at 8 and record length at 10, all little-endian.
        int recordCount = BinaryPrimitives.ReadInt32LittleEndian(dbf.AsSpan(4));
        int headerBytes = BinaryPrimitives.ReadUInt16LittleEndian(dbf.AsSpan(8));
        int recordBytes = BinaryPrimitives.ReadUInt16LittleEndian(dbf.AsSpan(10));
        string? cpg = ResolveExisting(stemPath, StringTable.GetString864());
        // The code page text is upper-cased once here and passed to every field decode.
        string? declaredCodePage = cpg is null ? null : File.ReadAllText(cpg).Trim().ToUpperInvariant();

        var fields = new List<DbfField>();
        // Descriptors are 32 bytes each after the 32-byte main header; the loop ends at the 0x0D
        // terminator, the declared header end or the array end.
        for (int offset = 32; offset + 32 <= headerBytes && offset + 32 <= dbf.Length; offset += 32)
        {
            if (dbf[offset] == 13) break;
            int nameLength = 0;
            while (nameLength < 11 && dbf[offset + nameLength] != 0) nameLength++;
            string name = Encoding.Latin1.GetString(dbf, offset, nameLength).Trim();
            // The length is the single byte at descriptor offset 16, so at most 255; the type is
            // recorded but plays no part in decoding.
            fields.Add(new DbfField(name, (char)dbf[offset + 11], dbf[offset + 16]));
        }

        var records = new List<DbfRecord>(Math.Max(recordCount, 0));
        for (int record = 0; record < recordCount; record++)
        {
            /// <summary>
            /// Offsets use long arithmetic; a truncated record ends reading, so fewer rows than
            /// declared can be returned.
            /// </summary>
            long offset = (long)headerBytes + (long)record * (uint)recordBytes;
            if (offset + recordBytes > dbf.Length) break;
            /// <summary>
            /// The first byte of each record is the deletion flag, so values start one byte later.
            /// </summary>
            int cursor = (int)offset + 1;
            /// <summary>
            /// When two fields share a name, the later value overwrites the earlier one.
            /// </summary>
            var values = new Dictionary<string, string>(fields.Count, StringComparer.Ordinal);
            foreach (var field in fields)
            {
                // A field that would run past the record's declared length stops decoding the rest
                // of that row.
                if (cursor + field.Length > offset + recordBytes) break;
                values[field.Name] = DecodeDbfText(dbf, cursor, field.Length, declaredCodePage).Trim(' ', '\0');
                cursor += field.Length;
            }
            /// <summary>
            /// A first byte of '*' (0x2A) marks the row deleted, which makes Read and ReadPoints
            /// skip its record.
            /// </summary>
            records.Add(new DbfRecord(dbf[offset] == 0x2A, values));
        }
        return records;
    }

    private static string DecodeDbfText(byte[] record, int offset, int length, string? cpg)
    {
        // When the code page text contains any of three listed markers the bytes are read as
        // Latin-1. Otherwise strict UTF-8 is tried, and any invalid sequence sends the whole field
        // to Latin-1, which maps every byte to a character and so cannot fail.
        if (cpg is not null && (cpg.Contains(StringTable.GetString865(), StringComparison.Ordinal)
            || cpg.Contains(StringTable.GetString866(), StringComparison.Ordinal) || cpg.Contains(StringTable.GetString867(), StringComparison.Ordinal)))
        {
            return Encoding.Latin1.GetString(record, offset, length);
        }
        try { return StrictUtf8.GetString(record, offset, length); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(record, offset, length); }
    }

    private static void WriteDbf(string stemPath, IReadOnlyList<ShapefilePolygon> polygons)
    {
        var fields = new List<string>();
        // Attribute keys are gathered in first-seen order across all polygons, compared ordinally.
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var polygon in polygons)
            foreach (var key in polygon.Attributes.Keys)
                if (used.Add(key)) fields.Add(key);

        var encodedFieldNames = new List<string>();
        // Name collisions are checked without regard to case, so keys differing only in case get
        // numbered suffixes.
        var uniqueSqlNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields) encodedFieldNames.Add(MakeSafeFieldName(field, uniqueSqlNames));
        // With no attributes at all, one synthetic column numbers the records from 1.
        bool syntheticId = fields.Count == 0;
        if (syntheticId)
            encodedFieldNames.Add(StringTable.GetString868());

        var encodedValues = new byte[polygons.Count][][];
        var fieldLengths = new int[encodedFieldNames.Count];
        // Widths start at 1 so a column whose values are all empty still has a width.
        for (int i = 0; i < encodedFieldNames.Count; i++) fieldLengths[i] = 1;
        for (int recordIndex = 0; recordIndex < polygons.Count; recordIndex++)
        {
            encodedValues[recordIndex] = new byte[encodedFieldNames.Count][];
            for (int field = 0; field < encodedFieldNames.Count; field++)
            {
                string value = syntheticId ? (recordIndex + 1).ToString(CultureInfo.InvariantCulture)
                    : (polygons[recordIndex].Attributes.TryGetValue(fields[field], out var v) ? v : string.Empty);
                // Values are cut to 254 bytes at a character boundary, and each column is as wide
                // as its longest encoded value. Example: "ab" and "ção" (5 bytes) give a width of
                // 5.
                encodedValues[recordIndex][field] = EncodeUtf8ByteString(value, MaximumFieldLength);
                fieldLengths[field] = Math.Max(fieldLengths[field], encodedValues[recordIndex][field].Length);
            }
        }
        // One leading byte per record holds the deletion flag.
        int recordBytes = 1 + fieldLengths.Sum();
        // 32-byte main header, 32 bytes per descriptor and one terminator byte.
        int headerBytes = 32 + 32 * encodedFieldNames.Count + 1;
        // The extra final byte holds the end-of-file marker.
        var dbf = new byte[headerBytes + recordBytes * polygons.Count + 1];
        var now = DateTime.UtcNow;
        dbf[0] = 3;
        // The UTC year is stored as an offset from 1900 in one byte, followed by month and day.
        dbf[1] = (byte)(now.Year - 1900);
        dbf[2] = (byte)now.Month;
        dbf[3] = (byte)now.Day;
        BinaryPrimitives.WriteInt32LittleEndian(dbf.AsSpan(4), polygons.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(dbf.AsSpan(8), (ushort)headerBytes);
        BinaryPrimitives.WriteUInt16LittleEndian(dbf.AsSpan(10), (ushort)recordBytes);
        for (int field = 0; field < encodedFieldNames.Count; field++)
        {
            int o = 32 + 32 * field;
            // MakeSafeFieldName yields ASCII names of at most 10 characters, so they fit the
            // 10-byte span and the 11th name byte stays 0.
            Encoding.ASCII.GetBytes(encodedFieldNames[field].AsSpan(), dbf.AsSpan(o, 10));
            // Every column is declared as character type whatever its values hold.
            dbf[o + 11] = (byte)'C';
            dbf[o + 16] = (byte)fieldLengths[field];
        }
        dbf[headerBytes - 1] = 13;
        for (int record = 0; record < polygons.Count; record++)
        {
            int cursor = headerBytes + record * recordBytes;
            /// <summary>
            /// 0x20 marks the record as not deleted.
            /// </summary>
            dbf[cursor++] = 0x20;
            for (int field = 0; field < encodedFieldNames.Count; field++)
            {
                // Space-filling first leaves shorter values left-aligned and padded, which the
                // reader trims away.
                dbf.AsSpan(cursor, fieldLengths[field]).Fill((byte)' ');
                encodedValues[record][field].CopyTo(dbf, cursor);
                cursor += fieldLengths[field];
            }
        }
        // 0x1A marks the end of the file.
        dbf[^1] = 0x1A;
        File.WriteAllBytes(stemPath + StringTable.GetString483(), dbf);
    }

    /// <summary>
    /// Builds a DBF field name: NFD diacritics removed, other characters folded to underscore,
    /// a fallback name when empty, 10-character truncation, numbered suffix for duplicates.
    /// </summary>
    private static string MakeSafeFieldName(string original, HashSet<string> usedNames)
    {
        // Example: "Área total" decomposes to A plus a combining accent; the accent is dropped and
        // the space becomes an underscore, giving "Area_total".
        string normalized = original.Normalize(NormalizationForm.FormD);
        var safe = new StringBuilder();
        foreach (char c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            safe.Append(c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' ? c : '_');
        }
        string baseName = safe.Length == 0 ? StringTable.GetString869() : safe.ToString();
        string candidate = baseName.Length > MaximumFieldNameLength ? baseName[..MaximumFieldNameLength] : baseName;
        int suffix = 1;
        // On a collision the tail is replaced by a number while staying within 10 characters: a
        // second "Area_total" becomes "Area_tota1", a third "Area_tota2".
        while (!usedNames.Add(candidate))
        {
            string suffixText = suffix.ToString(CultureInfo.InvariantCulture);
            candidate = baseName[..Math.Min(baseName.Length, MaximumFieldNameLength - suffixText.Length)] + suffixText;
            suffix++;
        }
        return candidate;
    }

    /// <summary>Encodes a value as UTF-8, cut at a character boundary within <paramref name="maximumBytes"/>.</summary>
    private static byte[] EncodeUtf8ByteString(string value, int maximumBytes)
    {
        byte[] all = Encoding.UTF8.GetBytes(value);
        if (all.Length <= maximumBytes) return all;
        int count = maximumBytes;
        while (count > 0 && (all[count] & 0xC0) == 0x80) count--;
        return all[..count];
    }

    /// <summary>
    /// Matches names such as "SIRGAS 2000 / UTM zone 23S" anywhere in the text, with spaces or
    /// underscores between words and in any letter case; group 1 is the zone and group 2 the
    /// hemisphere.
    /// </summary>
    [GeneratedRegex("SIRGAS[\\s_]*2000\\s*/\\s*UTM[\\s_]*zone[\\s_]*(\\d{1,2})\\s*([NS])", RegexOptions.IgnoreCase)]
    private static partial Regex SirgasUtmWktRegex();

    /// <summary>
    /// The whole text must be 4 or 5 digits with an optional "EPSG:" prefix, as in "EPSG:31983" or
    /// "4674".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        "^(?:EPSG\\s*:\\s*)?(\\d{4,5})$", RegexOptions.IgnoreCase)]
    private static partial Regex EpsgPrjRegex();

    /// <summary>
    /// Normalises .prj text: raw WKT is retained, SIRGAS 2000 UTM zone names and EPSG codes
    /// become complete SIRGAS 2000 WKT, other text is returned as is.
    /// </summary>
    internal static string? NormalizeProjection(string? wktOrEpsg)
    {
        string? text = wktOrEpsg?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        // Any text containing '[' is taken as WKT and returned unchanged.
        if (text.Contains('[')) return text;

        int? epsg = null;
        Match epsgMatch = EpsgPrjRegex().Match(text);
        if (epsgMatch.Success)
        {
            epsg = int.Parse(epsgMatch.Groups[1].Value, CultureInfo.InvariantCulture);
        }
        else
        {
            Match sirgas = SirgasUtmWktRegex().Match(text);
            if (sirgas.Success)
            {
                int zone = int.Parse(sirgas.Groups[1].Value, CultureInfo.InvariantCulture);
                bool south = char.ToUpperInvariant(sirgas.Groups[2].Value[0]) == 'S';
                // South zones 17–25 map to 31977–31985 and north zones 18–22 to 31972–31976; any
                // other zone leaves epsg null. Example: zone 23S gives 31977 + 6 = 31983.
                epsg = south
                    ? (zone is >= 17 and <= 25 ? 31977 + (zone - 17) : null)
                    : (zone is >= 18 and <= 22 ? 31972 + (zone - 18) : null);
            }
        }

        // Recognised codes become full WKT, and 4674 takes the stored geographic definition; any
        // other code or unmatched text is returned trimmed but otherwise unchanged.
        return epsg switch
        {
            31972 => SirgasUtm(18, false), 31973 => SirgasUtm(19, false), 31974 => SirgasUtm(20, false),
            31975 => SirgasUtm(21, false), 31976 => SirgasUtm(22, false), 31977 => SirgasUtm(17, true),
            31978 => SirgasUtm(18, true), 31979 => SirgasUtm(19, true), 31980 => SirgasUtm(20, true),
            31981 => SirgasUtm(21, true), 31982 => SirgasUtm(22, true), 31983 => SirgasUtm(23, true),
            31984 => SirgasUtm(24, true), 31985 => SirgasUtm(25, true), 4674 => StringTable.GetString870(),
            _ => text,
        };
    }

    private static string SirgasUtm(int zone, bool south)
    {
        // The central meridian of a 6-degree zone: zone 23 gives 6 × 23 − 183 = −45, and zone 18
        // gives −75.
        int central = 6 * zone - 183;
        // Invariant formatting keeps the zone and meridian digits independent of the current
        // culture; the hemisphere picks the zone letter and one of two text fragments.
        return string.Create(CultureInfo.InvariantCulture, $"{StringTable.GetString871()}{zone}{(south ? 'S' : 'N')}{StringTable.GetString872()}{StringTable.GetString870()}{StringTable.GetString873()}{(south ? StringTable.GetString875() : StringTable.GetString874())}{StringTable.GetString876()}{central}{StringTable.GetString877()}");
    }

    /// <summary>
    /// Deleted comes from the row's flag byte, and Values maps field names to trimmed text.
    /// </summary>
    private sealed record DbfRecord(bool Deleted, Dictionary<string, string> Values);

    /// <summary>
    /// Length drives how many bytes each value occupies in a row.
    /// </summary>
    private sealed record DbfField(string Name, char Type, int Length);
}
