using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace JalteTia.Core.Raster;

/// <summary>World files, .prj, and GDAL .aux.xml sidecars.</summary>
public static class GeoSidecars
{
    /// <summary>Sidecar candidates per the world-file convention: first and last extension letter plus "w",
    /// then the extension with "w" appended, then .wld.</summary>
    public static IEnumerable<string> WorldFileCandidates(string image)
    {
        var ext = Path.GetExtension(image).ToLowerInvariant();
        // The ext[1] and ext[^1] indexing skips the leading dot; a length of at least three
        // ensures at least two letters follow it.
        if (ext.Length >= 3) yield return Path.ChangeExtension(image, "" + ext[1] + ext[^1] + "w"); // .tif→.tfw, .jp2→.j2w, .jpeg→.jgw
        // Extensions shorter than two characters (none, or a bare dot) give no appended-w
        // candidate.
        if (ext.Length >= 2) yield return image + "w";   // .tifw, .jpegw
        // This candidate is always yielded, even for an image without an extension.
        yield return Path.ChangeExtension(image, ".wld"); // ESRI world file (.wld)
    }

    /// <summary>The first existing world file next to <paramref name="image"/>, or null.</summary>
    public static string? FindWorldFile(string image) => WorldFileCandidates(image).FirstOrDefault(File.Exists);

    /// <summary>Read the first six non-empty world-file lines in file order A,D,B,E,C,F.
    /// A decimal comma is accepted.</summary>
    public static (double a, double d, double b, double e, double c, double f)? ReadWorldFileCoefficients(string path)
    {
        try
        {
            // Only the first six non-blank lines are read, so trailing text in the file is
            // ignored.
            var nums = File.ReadLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).Take(6)
                .Select(l => double.TryParse(l.Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToList();
            // Any unparsable line becomes NaN and rejects the whole file, as does a file with
            // fewer than six numbers.
            return nums.Count == 6 && nums.All(double.IsFinite) ? (nums[0], nums[1], nums[2], nums[3], nums[4], nums[5]) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The six world-file lines parsed into a top-left-pixel-origin transform (line order A,D,B,E,C,F).</summary>
    public static GeoTransform? ReadWorldFile(string path) =>
        ReadWorldFileCoefficients(path) is (var a, var d, var b, var e, var c, var f)
            ? GeoTransform.FromWorldFile(a, d, b, e, c, f) : null;

    /// <summary>Write the transform's world file as the six plain text lines A,D,B,E,C,F.</summary>
    public static void WriteWorldFile(string path, GeoTransform t)
    {
        var (a, d, b, e, c, f) = t.ToWorldFile();
        File.WriteAllLines(path, new[] { a, d, b, e, c, f }.Select(v =>
            v.ToString("R", CultureInfo.InvariantCulture))); // round-trip precision
    }

    /// <summary>First existing .prj in candidate order: ChangeExtension(image, ".prj"),
    /// then image + ".prj".</summary>
    public static string? FindPrj(string image)
    {
        var candidates = new[] { Path.ChangeExtension(image, ".prj"), image + ".prj" };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>First existing .aux.xml per candidates image + ".aux.xml" then the extension-swap form.</summary>
    public static string? FindAuxXml(string image)
    {
        var candidates = new[] { image + ".aux.xml", Path.ChangeExtension(image, ".aux.xml") };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Parse a GDAL .aux.xml sidecar: the SRS WKT and/or the six GeoTransform coefficients.</summary>
    public static (string? Wkt, GeoTransform? Transform) ReadAuxXml(string path)
    {
        try
        {
            var root = XDocument.Load(path).Root;
            if (root is null) return (null, null);
            // Blank SRS text is turned into null on return so callers test only for null.
            string? wkt = root.Element("SRS")?.Value.Trim();
            GeoTransform? transform = null;
            string? gt = root.Element("GeoTransform")?.Value;
            if (gt is not null)
            {
                var v = gt.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                          .Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToList();
                // A GeoTransform element that does not hold exactly six finite numbers is ignored
                // without discarding the SRS.
                if (v.Count == 6 && v.All(double.IsFinite)) transform = GeoTransform.FromGdal(v);
            }
            return (string.IsNullOrWhiteSpace(wkt) ? null : wkt, transform);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        { return (null, null); }
    }

    /// <summary>Load a .prj as the raw WKT text.</summary>
    public static string? ReadPrj(string path)
    {
        try
        {
            var wkt = File.ReadAllText(path).Trim();
            return wkt.Length == 0 ? null : wkt;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Collapse all whitespace runs of a WKT to a single space.</summary>
    public static string Compact(string wkt) => Regex.Replace(wkt, @"\s+", " ").Trim();
}
