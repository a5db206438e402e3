namespace JalteTia.Geo.Projections;

/// <summary>
/// A geodetic reference frame — an ellipsoid plus the Cartesian offset to
/// SIRGAS 2000 (zero for SIRGAS 2000 itself and for WGS84, which is treated
/// as identical to it at cm level), and the source of that offset.
/// </summary>
public sealed record GeodeticDatum(string Name, Ellipsoid Ellipsoid, double Dx, double Dy, double Dz, string ShiftSource)
{
    /// <summary>
    /// Only an exactly zero offset counts, so SIRGAS 2000 and WGS84 both take the identity path.
    /// </summary>
    public bool IsSirgas => Dx == 0 && Dy == 0 && Dz == 0;

    /// <summary>
    /// The grid is looked up again on every access and never cached.
    /// </summary>
    public HorizontalShiftGrid? Grid => IsSirgas ? null : DatumGrids.Find(this);

    public string ShiftDescription
    {
        get
        {
            if (IsSirgas)
                return "";
            // Reading into a local keeps the lookup to one call for this check.
            HorizontalShiftGrid? grid = Grid;
            if (grid != null)
                return $"{grid.FileName}";
            // Grid files are named here even though none was loaded, so the text records which
            // file would apply.
            if (DatumGrids.FileNamesFor(this).Count > 0)
                return $"{ShiftSource}{DatumGrids.FileNamesFor(this)[0]}";
            return $"{ShiftSource}";
        }
    }

    /// <summary>
    /// Converts geographic coordinates (radians) on this datum to SIRGAS 2000,
    /// through the shift grid when one covers the point, otherwise through the
    /// geocentric offset.
    /// </summary>
    public (double Lat, double Lon) ToSirgas(double lat, double lon)
    {
        if (IsSirgas)
            return (lat, lon);
        HorizontalShiftGrid? grid = Grid;
        // Points outside grid coverage, or a grid that fails, fall through to the three-parameter
        // shift.
        if (grid != null && grid.TryForward(lat, lon, out double gridLat, out double gridLon))
            return (gridLat, gridLon);
        // The height is taken as zero on the source ellipsoid and the output height is discarded,
        // so only horizontal position moves.
        var (x, y, z) = Ellipsoid.ToGeocentric(lat, lon, 0);
        // The offset is added toward SIRGAS and the result is always read back on GRS80, whatever
        // the source ellipsoid.
        var (sirgasLat, sirgasLon, _) = Ellipsoid.Grs80.FromGeocentric(x + Dx, y + Dy, z + Dz);
        return (sirgasLat, sirgasLon);
    }

    /// <summary>
    /// Converts geographic coordinates (radians) on SIRGAS 2000 to this datum.
    /// </summary>
    public (double Lat, double Lon) FromSirgas(double lat, double lon)
    {
        if (IsSirgas)
            return (lat, lon);
        HorizontalShiftGrid? grid = Grid;
        if (grid != null && grid.TryInverse(lat, lon, out double gridLat, out double gridLon))
            return (gridLat, gridLon);
        // This reverses ToSirgas: start on GRS80, subtract the offset, then read on this datum's
        // ellipsoid.
        var (x, y, z) = Ellipsoid.Grs80.ToGeocentric(lat, lon, 0);
        // Without the grid this inverse is exact; with it, agreement depends on TryInverse.
        var (localLat, localLon, _) = Ellipsoid.FromGeocentric(x - Dx, y - Dy, z - Dz);
        return (localLat, localLon);
    }

    /// <summary>
    /// SIRGAS 2000 — the current national reference frame. Its Cartesian
    /// offset is zero.
    /// </summary>
    public static readonly GeodeticDatum Sirgas2000 = new("SIRGAS 2000", Ellipsoid.Grs80, 0, 0, 0, "");

    /// <summary>
    /// WGS84 — zero reference. WGS84 shares GRS80's metric ellipsoid and is
    /// zero against SIRGAS at cm level, so its offset is zero.
    /// </summary>
    public static readonly GeodeticDatum Wgs84 = new(
        "WGS84", Ellipsoid.Wgs84, 0, 0, 0, "");

    /// <summary>
    /// SAD69 on the GRS-67 modificado (1/f = 298.25) ellipsoid. Three-parameter
    /// shift: Tx = -67.35, Ty = +3.88, Tz = -38.22, rotations ignored.
    /// </summary>
    public static readonly GeodeticDatum Sad69 = new(
        "SAD69", Ellipsoid.Grs67Modified, -67.35, 3.88, -38.22, "");

    /// <summary>
    /// SAD69 on the GRS67 ellipsoid proper, with the same shift as
    /// <see cref="Sad69"/>.
    /// </summary>
    public static readonly GeodeticDatum Sad69Grs67 = new(
        "SAD69 (Elipsoide GRS67)", Ellipsoid.Grs67, -67.35, 3.88, -38.22, "");

    /// <summary>
    /// Corrego Alegre 1961 — Brazil's classic South American datum on the
    /// International 1924 ellipsoid. Shift to WGS84 per NGA TR8350.2 / PROJ
    /// `+towgs84 = -206.05, +168.28, -3.82`.
    /// </summary>
    public static readonly GeodeticDatum CorregoAlegre = new(
        "Corrego Alegre 1961", Ellipsoid.International1924, -206.05, 168.28, -3.82, "");
}
