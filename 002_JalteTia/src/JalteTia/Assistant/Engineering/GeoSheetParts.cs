using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Geo.Projections;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One block placed on a sheet: its kind, the sheet (1-based) it sits on, its box in paper
/// units, the scale factor of its content, whether it is a complementary situation and whether
/// its size is fixed (not grown to fill the column).
/// </summary>
public sealed record GeoSheetBlock(GeoBlockKind Kind, int Sheet, Rect2d Box, double Factor, bool Section, bool Fixed);

/// <summary>
/// The UTM grid a sheet is drawn in: the transverse Mercator system and the conversions between
/// drawing coordinates and grid metres.
/// </summary>
public sealed class GeoGridFrame(TransverseMercatorSystem system, Func<Vector3d, (double X, double Y)> toGrid,
    Func<double, double, Vector3d> fromGrid)
{
    public TransverseMercatorSystem System { get; } = system;

    /// <summary>Drawing point → grid easting and northing, in metres.</summary>
    public (double X, double Y) ToGrid(Vector3d drawing) => toGrid(drawing);

    /// <summary>Grid easting and northing → drawing point.</summary>
    public Vector3d FromGrid(double x, double y) => fromGrid(x, y);

    /// <summary>Central meridian of the zone, in degrees (negative west).</summary>
    public double CentralMeridian => System.Projection.CentralMeridian * 180 / Math.PI;

    /// <summary>Southern hemisphere: the false northing of 10 000 km.</summary>
    public bool South => System.Projection.FalseNorthing > 0;
}

/// <summary>
/// The north block's data: the reference vertex, its geodetic latitude and longitude (degrees),
/// the meridian convergence (degrees) and the scale factor there, and the zone's central meridian,
/// hemisphere and datum.
/// </summary>
public sealed record GeoNorthData(string Vertex, double Lat, double Lon, double Convergence, double K,
    double CentralMeridian, bool South, string Datum);

/// <summary>
/// One entry of the conventions block: key, label shown, automatic label, hidden, symbol, and
/// what the symbol is drawn with.
/// </summary>
public sealed record GeoLegendEntry(string Key, string Label, string AutoLabel, bool Hidden, GeoLegendSymbol Symbol)
{
    /// <summary>The block drawn as the symbol (vertex marks).</summary>
    public BlockDefinition? Block { get; init; }

    public CadColor Paint { get; init; }

    public string LineTypeName { get; init; } = string.Empty;

    /// <summary>Line weight in hundredths of a millimetre.</summary>
    public short Weight { get; init; }

    /// <summary>The hatch sampled for the symbol.</summary>
    public Hatch? Hatch { get; init; }
}
