using JalteTia.Geo.Projections;

namespace JalteTia.Geo;

/// <summary>
/// The image behind the map panel: which web tiles cover a drawing's bounding box, at
/// which zoom, and the drawing mesh over them. Pure geometry on top of <see
/// cref="WebMercator"/> and <see cref="DrawingGeoreference"/>.
/// </summary>
/// <remarks>
/// A large box lowers the zoom until it is covered by at most the given number of tiles,
/// or until the zoom reaches 0.
/// </remarks>
public static class GeoMapPlanner
{
    /// <summary>Cells per side of the drawing mesh over a tile, and samples per edge of
    /// the bounding box.</summary>
    public const int MeshCells = 8 ;

    public const int MaxZoom = 21 ;
    public const int MaxTiles = 48 ;
    public const double MetersPerPixelZoom0 = 156543.03392804097 ;

    /// <summary>The zoom whose ground resolution (m/px) is nearest the given one, clamped
    /// to 0..<see cref="MaxZoom"/>.</summary>
    public static int ZoomFor (double metersPerPixel, double latitude)
    {
        // A zero, negative, NaN or infinite resolution gives zoom 0 instead of a Log2 error.
        if (metersPerPixel <= 0 || !double.IsFinite (metersPerPixel))
            return 0 ;
        // The ground resolution at zoom z is MetersPerPixelZoom0 times cos(latitude), halved at
        // each zoom step. The latitude is clamped to ±85 so the cosine never reaches 0.
        double z = Math.Log2 (MetersPerPixelZoom0
            * Math.Cos (Math.Clamp (latitude, -85, 85) * Math.PI / 180) / metersPerPixel) ;
        return (int)Math.Clamp (Math.Round (z), 0, MaxZoom) ;
    }

    /// <summary>
    /// The tile cover of a drawing's boundary corners (model units), at the resolution of
    /// its own unit-per-pixel display; null when fewer than three corners are given or no
    /// sampled point has a finite geographic position.
    /// </summary>
    public static GeoMapPlan? Plan (DrawingGeoreference reference,
        IReadOnlyList<Core.Geometry.Vector3d> corners, double unitsPerPixel, int maxTiles = MaxTiles)
    {
        if (corners.Count < 3 || unitsPerPixel <= 0)
            return null ;
        // Bounding box sampled along the edges: projected edges can bulge beyond their
        // corners.
        double north = double.NegativeInfinity, south = double.PositiveInfinity ;
        double east = double.NegativeInfinity, west = double.PositiveInfinity ;
        // Each edge runs from corner k to the next corner, wrapping to the first, so the boundary
        // is closed.
        for (int k = 0 ; k < corners.Count ; k++)
        {
            var a = corners[k] ;
            var b = corners[(k + 1) % corners.Count] ;
            for (int i = 0 ; i < MeshCells ; i++)
            {
                // t runs from 0 up to but not including 1, so each corner is sampled once as the
                // start of its own edge.
                double t = i / (double)MeshCells ;
                var (lat, lon) = reference.ToLatLong (a + (b - a) * t) ;
                if (double.IsFinite (lat) && double.IsFinite (lon))
                {
                    north = Math.Max (north, lat) ; south = Math.Min (south, lat) ;
                    east = Math.Max (east, lon) ; west = Math.Min (west, lon) ;
                }
            }
        }
        // Both stay infinite only when no sampled point had a finite position.
        if (!double.IsFinite (north) || !double.IsFinite (west))
            return null ;

        // The ground distance of one pixel at the drawing centre, in meters.
        var centre = corners.Aggregate (Core.Geometry.Vector3d.Zero, (a, b) => a + b) / corners.Count ;
        var (latC, lonC) = reference.ToLatLong (centre) ;
        // One pixel is a step of unitsPerPixel along model X; its ground length in meters sets the
        // zoom.
        var (latE, lonE) = reference.ToLatLong (centre + new Core.Geometry.Vector3d (unitsPerPixel, 0, 0)) ;
        int zoom = ZoomFor (Distance (latC, lonC, latE, lonE), latC) ;

        while (true)
        {
            var (ex1, ey1) = WebMercator.ToPixel (north, west, zoom) ;
            var (ex2, ey2) = WebMercator.ToPixel (south, east, zoom) ;
            // These count the 256-pixel tile columns from the first to the last one touched by the
            // box, inclusive.
            double spanX = Math.Floor (Math.Max (ex1, ex2) / 256) - Math.Floor (Math.Min (ex1, ex2) / 256) + 1 ;
            double spanY = Math.Floor (Math.Max (ey1, ey2) / 256) - Math.Floor (Math.Min (ey1, ey2) / 256) + 1 ;
            // At zoom 0 the loop always ends, because the whole world is a single tile, so it
            // stops even when maxTiles is exceeded.
            if (spanX * spanY <= maxTiles || zoom == 0)
            {
                // Distinct stops a tile from appearing twice in the plan and its key.
                var tiles = WebMercator.TilesCovering (ex1, ey1, ex2, ey2, zoom).Distinct ().ToList () ;
                return new GeoMapPlan (zoom, tiles, north, south, east, west) ;
            }
            zoom-- ;
        }
    }

    /// <summary>
    /// The drawing mesh over one tile: (<see cref="MeshCells"/> + 1)^2 model points in row
    /// order, each the model position of its geographic point on the tile.
    /// </summary>
    public static Core.Geometry.Vector3d[] Mesh (DrawingGeoreference reference, int z, int x, int y,
        int cells = MeshCells)
    {
        var mesh = new Core.Geometry.Vector3d[(cells + 1) * (cells + 1)] ;
        for (int j = 0 ; j <= cells ; j++)
            for (int i = 0 ; i <= cells ; i++)
            {
                // Grid points run from the tile's top-left pixel corner to its far corner, so
                // neighbouring tiles share their edge points.
                var (lat, lon) = WebMercator.FromPixel ((x + i / (double)cells) *256, (y + j / (double)cells) *256, z) ;
                mesh[j * (cells + 1) + i] = reference.FromLatLong (lat, lon) ;
            }
        return mesh ;
    }

    /// <summary>The great-circle distance in meters between two geographic positions, on
    /// the mean-radius sphere.</summary>
    public static double Distance (double lat1, double lon1, double lat2, double lon2)
    {
        double φ1 = lat1 * Math.PI / 180, φ2 = lat2 * Math.PI / 180 ;
        double dφ = φ2 - φ1, dλ = (lon2 - lon1) * Math.PI / 180 ;
        double a = Math.Sin (dφ / 2) * Math.Sin (dφ / 2)
                 + Math.Cos (φ1) * Math.Cos (φ2) * Math.Sin (dλ / 2) * Math.Sin (dλ / 2) ;
        // Clamping to 1 keeps rounding error from pushing the value past the domain of Asin.
        return 2 * 6371008.8 * Math.Asin (Math.Min (1, Math.Sqrt (a))) ;
    }
}

/// <summary>
/// Which tiles a map panel sits on, at which zoom, and the geographic bounds they cover.
/// </summary>
public sealed record GeoMapPlan (int Zoom, IReadOnlyList<(int X, int Y)> Tiles, double North, double South,
    double East, double West)
{
    /// <summary>Cache key of a plan.</summary>
    public string Key => $"{Zoom};" + string.Join (';', Tiles.Select (t => $"{t.X},{t.Y}")) ;
}
