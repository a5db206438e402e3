using System.Runtime.CompilerServices;

namespace JalteTia.Core.Raster;

/// <summary>Geometry carried inside a raster file itself (GeoTIFF ModelPixelScale and friends). A null field means
/// the file didn't say, which is not the same as saying zero.</summary>
public sealed record RasterEmbeddedGeo(
    GeoTransform? Transform,
    int? Epsg = null,
    string? Wkt = null,
    string? Datum = null,
    string? Projection = null,
    string Source = "");

/// <summary>The formats this build knows and the one place a file is matched to one of them. A file is decoded by
/// being recognised from its first bytes rather than by its extension being trusted.</summary>
public static class RasterFormats
{
    /// <summary>The names formats go by: the TIFF format here, MrSID where a format for it is registered.</summary>
    public const string GeoTiff = "TIFF", MrSid = "MrSID";

    /// <summary>The registered formats, in the order a file is matched against them.</summary>
    private static readonly List<IRasterFormat> Registered =
    [
        new RasterTiffFormat(),
    ];

    /// <summary>
    /// Registration and reads both take this lock, so a format registered on another thread never
    /// changes the list while a file is being matched against it.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Adds a format to the end of the list. A second format of a type already registered is ignored.</summary>
    public static void Register(IRasterFormat format)
    {
        // The check and the add happen under one lock, so two threads registering the same type
        // can't both pass the check.
        lock (Gate)
            if (!Registered.Any(f => f.GetType() == format.GetType()))
                Registered.Add(format);
    }

    /// <summary>What has been registered, in the order a file is matched against them.</summary>
    public static IReadOnlyList<IRasterFormat> All
    {
        // A copy is handed out so the caller can walk it outside the lock while another thread
        // registers.
        get { lock (Gate) return [.. Registered]; }
    }

    /// <summary>The file extensions offered for orthophotos.</summary>
    public static readonly string[] OrthoExtensions =
        [".tif", ".tiff", ".ecw", ".jp2", ".png", ".jpg", ".jpeg", ".jpe", ".pdf"];

    /// <summary>The format this file is, by reading its first bytes against every registered format rather than by
    /// believing the extension. A path that cannot be opened or read gives null, the same answer as a header that
    /// matches nothing.</summary>
    /// <remarks>Up to 16 bytes are read; a shorter file hands over only what it has.</remarks>
    public static IRasterFormat? Find(string path)
    {
        // Sixteen bytes cover the header every registered format looks at; it lives on the stack,
        // so no allocation is made per file probed.
        Span<byte> header = stackalloc byte[16];
        int read = 0;
        try
        {
            // Sharing read, write and delete lets a file that another program still holds open be
            // recognised anyway.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // A file shorter than 16 bytes returns what it has instead of throwing, and only that
            // many bytes are passed on.
            read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable path gives the same null as an unrecognised header, so the caller has
            // one case to handle.
            return null;
        }

        // The first match wins, so a format registered earlier takes any file that a later one
        // would also accept.
        foreach (var format in All)
            if (format.CanOpen(path, header[..read]))
                return format;
        return null;
    }

    /// <summary>Opens the file with the format that recognises it. Throws when nothing this build knows does.</summary>
    public static IRasterSource Open(string path) =>
        (Find(path) ?? throw new NotSupportedException($"no known raster format matches {Path.GetFileName(path)}"))
            .Open(path);

    /// <summary>The TIFF one, recognised by its header bytes.</summary>
    private sealed class RasterTiffFormat : IRasterFormat
    {
        public string Name => "TIFF";

        public bool CanOpen(string path, ReadOnlySpan<byte> header) => TiffFile.IsTiff(header);

        /// <summary>
        /// The second argument caps the bytes the source may hold, 48 MiB here.
        /// </summary>
        public IRasterSource Open(string path) => TiffRasterSource.Open(path, 48L * 1024 * 1024);

        /// <summary>What the file says about where it is, before anything is assumed of it.</summary>
        public RasterEmbeddedGeo? ReadGeo(string path)
        {
            using var file = TiffFile.Open(path);
            var geo = GeoTiffInfo.Read(file.Main);
            // A TIFF with no GeoTIFF tags gives null, not an empty geo record, so "said nothing"
            // stays distinct from zeros.
            if (geo is null) return null;
            return new RasterEmbeddedGeo(
                geo.Transform,
                geo.ProjectedEpsg ?? geo.GeographicEpsg,
                Source: "geotiff");
        }
    }
}
