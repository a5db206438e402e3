using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Raster;
using JalteTia.Geo.Projections;

namespace JalteTia.Geo.Raster;

/// <summary>Reading georeferenced raster images intended to become a DXT image reference.</summary>
public static class OrthoImage
{
    /// <summary>
    /// Reads a georeferenced image: pixel size, transform, the projection in which it is expressed,
    /// its format, a short description and the sidecar files found next to it.
    /// </summary>
    public static OrthoImageInfo Read(string path)
    {
        // Unknown formats fail here, before any file is opened.
        IRasterFormat format = RasterFormats.Find(path)
            ?? throw new NotSupportedException("Can't read a georeferenced raster from " + Path.GetFileName(path) + ".");

        GeoTransform? transform = null;
        string transformSource = null;
        RasterCrs.Detection crs = null;
        int width, height;
        string details = string.Empty;
        string kind = format.Name;
        List<string> sidecars = [];

        // GeoTIFF is read by TiffFile, for its tags and metadata.
        if (format.Name == RasterFormats.GeoTiff)
        {
            using var tiff = TiffFile.Open(path);
            TiffDirectory main = tiff.Main;
            // Stop before reading size or tags from a directory that TiffFile reports as
            // unsupported.
            if (main.Unsupported is { } problem)
                throw new NotSupportedException("The image has " + problem + ".");

            (width, height) = (main.Width, main.Height);
            details = DescribeGeoTiff(tiff);

            GeoTiffInfo geo = GeoTiffInfo.Read(main);
            // Without GeoTIFF tags the format stays as named by RasterFormats. The world file and
            // sidecars below may still georeference it.
            if (geo is not null)
            {
                kind = "GeoTIFF";
                // Only a transform flagged valid is kept; an invalid one leaves room for the
                // sidecars below.
                if (geo.Transform is { IsValid: true } t)
                {
                    transform = t;
                    transformSource = "GeoTIFF";
                }
                if (geo.Keys.Count > 0)
                    crs = RasterCrs.FromGeoTiff(geo);
            }
        }
        else
        {
            using IRasterSource source = format.Open(path);
            (width, height) = (source.Width, source.Height);
            details = width.ToString(CultureInfo.InvariantCulture) + " x " + height.ToString(CultureInfo.InvariantCulture) + " pixels";

            if (format.ReadGeo(path) is { } emb)
            {
                if (emb.Transform is { IsValid: true } t)
                {
                    transform = t;
                    transformSource = emb.Source;
                }
                // Order of preference: a known EPSG code, then WKT, then ECW datum/projection. An
                // EPSG code unknown to CoordinateSystems falls through to the WKT.
                crs = (emb.Epsg is { } e && CoordinateSystems.Find(e) is { } system)
                    ? new RasterCrs.Detection(system, emb.Source, null)
                    : emb.Wkt is not null ? RasterCrs.FromWkt(emb.Wkt, emb.Source)
                    : emb.Datum is not null ? RasterCrs.FromEcw(emb.Datum, emb.Projection)
                    : null;
            }

            // MrSID answers for both ".sid" and ".sdw".
            kind = format.Name == RasterFormats.MrSid ? Path.GetExtension(path).TrimStart('.').ToUpperInvariant() : format.Name;
        }

        // Sidecars: aux.xml overrides the embedded data, the world file and .prj only fill in.
        string aux = GeoSidecars.FindAuxXml(path);
        // aux.xml is read after the embedded data, so a valid transform or resolved system in it
        // replaces whatever was found there.
        if (aux is not null)
        {
            sidecars.Add(aux);
            var (wkt, auxTransform) = GeoSidecars.ReadAuxXml(aux);
            if (auxTransform is { IsValid: true } t)
            {
                transform = t;
                transformSource = "aux.xml";
            }
            if (wkt is not null)
            {
                RasterCrs.Detection fromAux = RasterCrs.FromWkt(wkt, "aux.xml");
                // An aux.xml WKT that resolves to no system does not erase an embedded one.
                if (fromAux?.System is not null)
                    crs = fromAux;
            }
        }
        string tfw = GeoSidecars.FindWorldFile(path);
        if (tfw is not null)
        {
            sidecars.Add(tfw);
            // The world file is used only when neither the image nor aux.xml supplied a transform.
            if (transform is null && GeoSidecars.ReadWorldFile(tfw) is { IsValid: true } world)
            {
                transform = world;
                transformSource = Path.GetExtension(tfw).ToLowerInvariant();
            }
        }
        string prj = GeoSidecars.FindPrj(path);
        if (prj is not null)
        {
            sidecars.Add(prj);
            // The .prj is read only when no system has been resolved yet; a detection carrying
            // just a problem is replaced.
            if (crs?.System is null)
                if (GeoSidecars.ReadPrj(prj) is { } fromPrj)
                    crs = RasterCrs.FromWkt(fromPrj, ".prj");
        }

        // A transform is required; a missing or only invalid one is an error, not an unplaced
        // result.
        if (transform is not { } placement)
            throw new InvalidDataException("The image " + Path.GetFileName(path)
                + " has no georeferencing - no GeoTIFF keys, world file or sidecar."
                + " It can be attached as a plain (Class 0) image, but it cannot be placed on the drawing.");

        return new OrthoImageInfo
        {
            Path = path,
            Width = width,
            Height = height,
            Transform = placement,
            TransformSource = transformSource ?? "world file",
            System = crs?.System,
            SystemSource = crs?.System is null ? null : crs.Source,
            SystemProblem = crs?.Problem,
            Format = kind,
            Details = details,
            Sidecars = sidecars
        };
    }

    /// <summary>The GeoTIFF in words: dimensions, compression, layout, bands, transparency and overviews.</summary>
    static string DescribeGeoTiff(TiffFile tiff)
    {
        TiffDirectory main = tiff.Main;
        List<string> parts = [];

        parts.Add(main.Width.ToString(CultureInfo.InvariantCulture) + " x " + main.Height.ToString(CultureInfo.InvariantCulture) + " pixels");
        parts.Add(main.CompressionName);
        // BlockWidth alone is given for the tile size.
        parts.Add(main.IsTiled ? "tiled, " + main.BlockWidth.ToString(CultureInfo.InvariantCulture) : "scanline");
        parts.Add(main.SamplesPerPixel.ToString(CultureInfo.InvariantCulture) + " × " + main.BitsPerSample.ToString(CultureInfo.InvariantCulture) + "-bit");
        // Photometric value 3 is the TIFF palette-colour interpretation.
        if (main.Photometric == 3) parts.Add("indexed palette");
        // Transparency comes from either an alpha sample or a separate mask directory.
        if (main.AlphaSample >= 0 || tiff.MaskOf(main) is not null) parts.Add("transparency");
        if (main.NoData is { } noData)
            parts.Add("no-data " + noData.ToString(CultureInfo.InvariantCulture));
        int overviews = tiff.Overviews.Count;
        parts.Add(overviews > 0 ? overviews.ToString(CultureInfo.InvariantCulture) + " overview(s)" : "no overviews");
        if (tiff.BigTiff) parts.Add("BigTIFF");

        return string.Join(", ", parts);
    }
}

/// <summary>
/// A report-only placement plan: the raster transform, the drawing's referenced
/// system and the affine placement fitted between them. Nothing is written to the drawing.
/// </summary>
public sealed record OrthoPlan
{
    /// <summary>True when the fitted placement reproduces the planned transform within
    /// <see cref="OrthoPlacement.AffineTolerancePixels"/>.</summary>
    public required bool Direct { get; init; }

    /// <summary>Where the raster's bottom-left corner would land.</summary>
    public Vector3d InsertPoint { get; init; }

    /// <summary>One raster pixel to the right, in drawing coordinates.</summary>
    public Vector3d PixelXAxis { get; init; }

    /// <summary>One raster pixel up, in drawing coordinates.</summary>
    public Vector3d PixelYAxis { get; init; }

    /// <summary>Datum/system the transform came from.</summary>
    public required string From { get; init; }

    /// <summary>The drawing's system.</summary>
    public required string To { get; init; }

    /// <summary>How the planned placement was obtained: the system kept, assumed, or a datum method.</summary>
    public required string Method { get; init; }

    /// <summary>Worst disagreement between the planned transform and the fitted placement
    /// on a grid of the raster, in raster pixels.</summary>
    public double MaxErrorPixels { get; init; }

    /// <summary>The planned placement's inverse: drawing/system coordinates to raster
    /// pixels - what lets a report (or a checker) locate a drawing point on the image.</summary>
    public required Func<double, double, (double Column, double Row)?> DrawingToPixel { get; init; }

    /// <summary>The planned placement itself: raster pixel coordinates to drawing/system
    /// coordinates - how a plan is rendered over the image.</summary>
    public required Func<double, double, (double X, double Y)?> PixelToDrawing { get; init; }

    /// <summary>True when the image had no recognised system, so the drawing's system
    /// was assumed for it.</summary>
    public bool AssumedDrawingSystem { get; init; }
}

/// <summary>
/// Planning an image placement: the raster's transform carried into the drawing's frame
/// and fitted with an affine placement.
/// </summary>
public static class OrthoPlacement
{
    /// <summary>The deviation, in raster pixels, within which the fitted placement counts
    /// as reproducing the planned transform.</summary>
    public const double AffineTolerancePixels = 0.25;

    /// <summary>
    /// Plans the placement: through the drawing's system when the image shares it (or has
    /// none), otherwise through geographic coordinates; the result is then fitted with an
    /// affine transform on a grid of the raster.
    /// </summary>
    public static OrthoPlan Plan(OrthoImageInfo image, GeoLocation drawing)
    {
        GeoTransform upper = image.Transform;
        DrawingGeoreference from = drawing is null ? null : DrawingGeoreference.Create(drawing);

        string fromText = image.System?.ToString() ?? "no recognised system";
        string toText = from?.System.ToString() ?? "no projected system defined";

        Func<double, double, (double X, double Y)?> toDrawing;
        Func<double, double, (double Column, double Row)?> toPixel;
        string method;
        bool assumedDrawingSystem = false;

        if (from is null)
        {
            // No drawing georeference: the image's own transform.
            toDrawing = (column, row) => upper.Apply(column, row);
            toPixel = upper.Invert;
            // Without a drawing georeference, raster coordinates are used unchanged as drawing
            // coordinates whatever the image's system.
            method = image.System is null ? "no shift - treated as CRS84" : "source system kept";
        }
        else if (image.System is null || image.System.Epsg == from.System.Epsg)
        {
            // Same reference - through the drawing's system.
            assumedDrawingSystem = image.System is null;
            toDrawing = (column, row) =>
            {
                (double x, double y) = upper.Apply(column, row);
                Vector3d p = from.FromSystem(x, y);
                return (p.X, p.Y);
            };
            toPixel = (x, y) =>
            {
                (double sx, double sy) = from.ToSystem(new Vector3d(x, y));
                return upper.Invert(sx, sy);
            };
            method = assumedDrawingSystem
                ? "no recognised system - " + from.System + " assumed"
                : "source system kept";
        }
        else
        {
            // Different systems: through geographic coordinates.
            toDrawing = (column, row) =>
            {
                (double latitude, double longitude) = image.System.ToLatLong(upper.Apply(column, row).X, upper.Apply(column, row).Y);
                // Points whose lat/long comes out non-finite return null; the grid sampler then
                // skips them rather than fitting to NaN.
                if (!double.IsFinite(latitude) || !double.IsFinite(longitude)) return null;
                Vector3d p = from.FromLatLong(latitude, longitude);
                return (p.X, p.Y);
            };
            toPixel = (x, y) =>
            {
                (double latitude, double longitude) = from.ToLatLong(new Vector3d(x, y));
                // Drawing points that don't map to finite lat/long give null instead of a pixel
                // position.
                if (!double.IsFinite(latitude) || !double.IsFinite(longitude)) return null;
                (double sourceX, double sourceY) = image.System.FromLatLong(latitude, longitude);
                return upper.Invert(sourceX, sourceY);
            };
            method = DatumMethod(image.System, from.System);
        }

        // Where the planned transform puts a 9 x 9 grid of the raster, in the drawing's frame.
        var pairs = new List<(double, double, double, double)>();
        for (int row = 0; row <= 8; row++)
            for (int column = 0; column <= 8; column++)
            {
                // Grid points run from 0 to the full width and height inclusive, so the far edges
                // are sampled too. For example, a 4000-pixel-wide image gives columns 0, 500, ...,
                // 4000.
                double x = image.Width * column / 8.0, y = image.Height * row / 8.0;
                // Points the planned transform can't carry (null, e.g. non-finite lat/long) are
                // left out, so the fit and the error use only the points that could be placed.
                if (toDrawing(x, y) is { } placed)
                    pairs.Add((x, y, placed.X, placed.Y));
            }

        // No affine fit: nothing to plan.
        GeoTransform? fitted = GeoTiffInfo.FitAffine(pairs)
            ?? throw new InvalidDataException("The transform is not defined here - nothing planned.");
        // The square root of the absolute determinant is the fitted size of one pixel in drawing
        // units (a 0.5 x 0.5 unit pixel gives 0.5). Dividing by it turns the error into raster
        // pixels.
        double scale = Math.Sqrt(Math.Abs(fitted.Value.Determinant));
        double error = pairs.Max(p =>
        {
            (double x, double y) = fitted.Value.Apply(p.Item1, p.Item2);
            return Math.Sqrt((x - p.Item3) * (x - p.Item3) + (y - p.Item4) * (y - p.Item4));
        });
        // A zero determinant means a degenerate fit, so the deviation becomes infinite and the
        // plan can never count as direct.
        double deviation = scale > 0d ? error / scale : double.PositiveInfinity;
        // Direct only when every sampled point lies within a quarter pixel of the planned
        // transform.
        bool direct = deviation <= AffineTolerancePixels;

        (double insertX, double insertY) = fitted.Value.Apply(0, image.Height);
        return new OrthoPlan
        {
            Direct = direct,
            InsertPoint = new Vector3d(insertX, insertY),
            PixelXAxis = new Vector3d(fitted.Value.A, fitted.Value.D), // one pixel to the right
            PixelYAxis = new Vector3d(-fitted.Value.B, -fitted.Value.E), // one pixel up
            From = fromText,
            To = toText,
            Method = method,
            MaxErrorPixels = deviation,
            DrawingToPixel = toPixel,
            PixelToDrawing = toDrawing,
            AssumedDrawingSystem = assumedDrawingSystem
        };
    }

    /// <summary>A drawing georeference in the given system, anchored at the given point.</summary>
    public static GeoLocation AssignSystem(CoordinateSystem system, double x, double y)
    {
        (double lat, double lon) = system.ToLatLong(x, y);
        GeoCoordinateKind kind = system.IsGeographic ? GeoCoordinateKind.Geographic : GeoCoordinateKind.ProjectedGrid;
        // The location is built from the given point and its lat/long. The reference point is then
        // set to the same point.
        GeoLocation location = DrawingGeoreference.Locate(system, new Vector3d(x, y), lat, lon, 0d, kind, 6, 0d, null);
        return location with { ReferencePoint = new Vector3d(x, y) };
    }

    /// <summary>Describes the datum method between two systems.</summary>
    public static string DatumMethod(CoordinateSystem from, CoordinateSystem to)
    {
        // When both datums are SIRGAS, the wording depends only on whether the datums match by
        // value or by name.
        if (from.Datum.IsSirgas && to.Datum.IsSirgas)
            return from.Datum == to.Datum || from.Datum.Name == to.Datum.Name
                ? "System systems and their datums are SIRGAS-2000 with the same Kruger-Hayford projection method for all UTM zones"
                : "Coordinate reference systems differ; casting through their geographic CRSs";
        // Otherwise the shift is described by whichever datum is not SIRGAS, or by the source
        // datum when neither is.
        GeodeticDatum target = from.Datum.IsSirgas ? to.Datum : from.Datum;
        return target.ShiftDescription.TrimEnd('.');
    }
}
