/*
 * Writes polygon features to a GeoPackage file and reads them back. Write replaces the file and,
 * in one transaction, creates the metadata tables, one feature table whose columns are the union
 * of all attribute keys, and one row per polygon. Encode turns each ring into a GeoPackage
 * geometry blob, and Decode takes the outer ring back out of it. Read expects a table laid out the
 * way Write makes it: an fid column, the geometry column, and text attributes.
 */
using System.Globalization;
using JalteTia.Core.Geometry;
using JalteTia.Geo.Shapes;
using Microsoft.Data.Sqlite;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Polygons with text attributes as an OGC GeoPackage (SQLite): one feature table of polygons in
/// the given SRS, each attribute a TEXT column, the geometry in the GeoPackage binary form
/// (header and envelope, then little-endian WKB).
/// </summary>
public static class GeoPackagePolygons
{
    private const string GeometryColumn = "geom";

    /// <summary>Writes (replacing the file) <paramref name="polygons"/> as the layer <paramref name="layer"/>.</summary>
    public static void Write(string path, string layer, IReadOnlyList<ShapefilePolygon> polygons, int srsId, string projectionWkt, string description)
    {
        if (File.Exists(path)) File.Delete(path);
        SqliteConnection.ClearAllPools();
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        db.Open();
        using var tx = db.BeginTransaction();
        Exec(db, "PRAGMA application_id = 1196444487");
        Exec(db, "PRAGMA user_version = 10300");
        Exec(db, "CREATE TABLE gpkg_spatial_ref_sys (srs_name TEXT NOT NULL, srs_id INTEGER PRIMARY KEY, organization TEXT NOT NULL, organization_coordsys_id INTEGER NOT NULL, definition TEXT NOT NULL, description TEXT)");
        // These two rows, with ids -1 and 0, are always present, so the fallback srs of -1 chosen
        // below always refers to an existing row.
        Exec(db, "INSERT INTO gpkg_spatial_ref_sys VALUES ('Undefined cartesian SRS', -1, 'NONE', -1, 'undefined', NULL), ('Undefined geographic SRS', 0, 'NONE', 0, 'undefined', NULL)");
        // Only a positive id gets an EPSG row, defined by the caller's WKT. Any other id leaves
        // the layer on the undefined cartesian SRS.
        if (srsId > 0)
            Exec(db, "INSERT INTO gpkg_spatial_ref_sys VALUES ($n, $id, 'EPSG', $id, $def, NULL)",
                ("$n", "EPSG:" + srsId.ToString(CultureInfo.InvariantCulture)), ("$id", srsId), ("$def", projectionWkt));
        Exec(db, "CREATE TABLE gpkg_contents (table_name TEXT NOT NULL PRIMARY KEY, data_type TEXT NOT NULL, identifier TEXT UNIQUE, description TEXT DEFAULT '', last_change DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ','now')), min_x DOUBLE, min_y DOUBLE, max_x DOUBLE, max_y DOUBLE, srs_id INTEGER)");
        Exec(db, "CREATE TABLE gpkg_geometry_columns (table_name TEXT NOT NULL, column_name TEXT NOT NULL, geometry_type_name TEXT NOT NULL, srs_id INTEGER NOT NULL, z TINYINT NOT NULL, m TINYINT NOT NULL, PRIMARY KEY (table_name, column_name))");

        // Keys are taken in order of first appearance, compared case-sensitively. A polygon that
        // lacks a key gets NULL in that column.
        var columns = polygons.SelectMany(p => p.Attributes.Keys).Distinct(StringComparer.Ordinal).ToList();
        var srs = srsId > 0 ? srsId : -1;
        // Quote doubles any embedded quote, so layer and attribute names go in as identifiers,
        // never as SQL text.
        Exec(db, $"CREATE TABLE {Quote(layer)} (fid INTEGER PRIMARY KEY AUTOINCREMENT, {GeometryColumn} POLYGON"
            + string.Concat(columns.Select(c => ", " + Quote(c) + " TEXT")) + ")");
        var all = polygons.SelectMany(p => p.Ring).ToList();
        // The extent covers every ring point of every polygon. With no points, all four bounds are
        // written as 0.
        Exec(db, "INSERT INTO gpkg_contents (table_name, data_type, identifier, description, min_x, min_y, max_x, max_y, srs_id) VALUES ($t, 'features', $t, $d, $x0, $y0, $x1, $y1, $s)",
            ("$t", layer), ("$d", description),
            ("$x0", all.Count > 0 ? all.Min(p => p.X) : 0d), ("$y0", all.Count > 0 ? all.Min(p => p.Y) : 0d),
            ("$x1", all.Count > 0 ? all.Max(p => p.X) : 0d), ("$y1", all.Count > 0 ? all.Max(p => p.Y) : 0d), ("$s", srs));
        Exec(db, "INSERT INTO gpkg_geometry_columns VALUES ($t, $c, 'POLYGON', $s, 0, 0)", ("$t", layer), ("$c", GeometryColumn), ("$s", srs));

        // The command text is built once. Parameter $aN matches column N, so with columns [name,
        // area] the statement is INSERT INTO "layer" (geom, "name", "area") VALUES ($g, $a0, $a1).
        var insert = $"INSERT INTO {Quote(layer)} ({GeometryColumn}" + string.Concat(columns.Select(c => ", " + Quote(c)))
            + ") VALUES ($g" + string.Concat(columns.Select((_, i) => ", $a" + i.ToString(CultureInfo.InvariantCulture))) + ")";
        foreach (var p in polygons)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = insert;
            cmd.Parameters.AddWithValue("$g", Encode(p.Ring, srs));
            for (var i = 0; i < columns.Count; i++)
                cmd.Parameters.AddWithValue("$a" + i.ToString(CultureInfo.InvariantCulture), p.Attributes.TryGetValue(columns[i], out var v) ? v : DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        // Without this commit, disposing the transaction rolls it back and the file keeps no
        // tables.
        tx.Commit();
    }

    /// <summary>Reads the layer's polygons back (the outer ring of each) with their text attributes.</summary>
    public static IReadOnlyList<ShapefilePolygon> Read(string path, string layer)
    {
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = $"SELECT * FROM {Quote(layer)} ORDER BY fid";
        using var r = cmd.ExecuteReader();
        var list = new List<ShapefilePolygon>();
        while (r.Read())
        {
            IReadOnlyList<Vector3d> ring = [];
            var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var i = 0; i < r.FieldCount; i++)
            {
                var name = r.GetName(i);
                // NULL cells are skipped rather than stored as empty strings, so an attribute a
                // polygon lacked at Write stays absent here. A row with NULL geometry gets an
                // empty ring.
                if (name == "fid" || r.IsDBNull(i)) continue;
                if (name == GeometryColumn) ring = Decode((byte[])r.GetValue(i));
                else attributes[name] = Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture) ?? string.Empty;
            }
            list.Add(new ShapefilePolygon(ring, attributes));
        }
        return list;
    }

    private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    private static void Exec(SqliteConnection db, string sql, params (string Name, object Value)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>GeoPackage binary: "GP", version 0, flags (little-endian, XY envelope), SRS id, envelope, then WKB Polygon.</summary>
    private static byte[] Encode(IReadOnlyList<Vector3d> ring, int srsId)
    {
        // The ring is closed in WKB: the first point repeats at the end.
        var points = ring.ToList();
        // A four-point square with an open ring becomes five points.
        if (points.Count > 0 && (points[0].X != points[^1].X || points[0].Y != points[^1].Y)) points.Add(points[0]);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // Flags 0b11 set bit 0 (little-endian) and envelope code 1 in bits 1–3. Decode reads that
        // code as a 32-byte XY envelope, so the WKB starts at byte 40.
        w.Write((byte)'G'); w.Write((byte)'P'); w.Write((byte)0); w.Write((byte)0b0000_0011);
        w.Write(srsId);
        // The envelope order is minX, maxX, minY, maxY.
        w.Write(points.Count > 0 ? points.Min(p => p.X) : 0d); w.Write(points.Count > 0 ? points.Max(p => p.X) : 0d);
        w.Write(points.Count > 0 ? points.Min(p => p.Y) : 0d); w.Write(points.Count > 0 ? points.Max(p => p.Y) : 0d);
        // The WKB part is byte order 1 (little-endian), geometry type 3, one ring, then the point
        // count. The five-point square gives a blob of 8+32+13+80 = 133 bytes.
        w.Write((byte)1); w.Write(3u); w.Write(1u); w.Write((uint)points.Count);
        foreach (var p in points) { w.Write(p.X); w.Write(p.Y); }
        w.Flush();
        return ms.ToArray();
    }

    private static IReadOnlyList<Vector3d> Decode(byte[] blob)
    {
        // Envelope size by the flags' envelope code: none, XY, XYZ, XYM, XYZM.
        var flags = blob[3];
        // The envelope code sits in bits 1–3 of the flags. Codes 2 and 3 each add one coordinate
        // pair (48 bytes), and code 4 adds two (64 bytes).
        var envelope = ((flags >> 1) & 0b111) switch { 1 => 32, 2 or 3 => 48, 4 => 64, _ => 0 };
        var at = 8 + envelope;
        // The WKB's own first byte gives its byte order, which can differ from the header's.
        var little = blob[at] == 1;
        uint U(int o) => little ? BitConverter.ToUInt32(blob, o) : (uint)(blob[o] << 24 | blob[o + 1] << 16 | blob[o + 2] << 8 | blob[o + 3]);
        double D(int o) => little ? BitConverter.ToDouble(blob, o) : BitConverter.ToDouble(blob.Skip(o).Take(8).Reverse().ToArray(), 0);
        // Taking the type modulo 1000 gives plain 3 for polygon type codes above 1000 as well. A
        // non-polygon or a polygon with zero rings yields an empty ring.
        var type = U(at + 1) % 1000;
        if (type != 3 || U(at + 5) == 0) return [];
        var count = (int)U(at + 9);
        var ring = new List<Vector3d>(count);
        // Only the first ring is read. Each point is read as 16 bytes, X then Y, starting 13 bytes
        // after the byte-order byte.
        for (var i = 0; i < count; i++) ring.Add(new Vector3d(D(at + 13 + i * 16), D(at + 21 + i * 16), 0));
        // The closing point is dropped, as in the rings the shapefile reader gives back.
        if (ring.Count > 1 && ring[0].X == ring[^1].X && ring[0].Y == ring[^1].Y) ring.RemoveAt(ring.Count - 1);
        return ring;
    }
}
