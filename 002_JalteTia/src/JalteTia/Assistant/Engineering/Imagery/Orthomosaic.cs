using NetTopologySuite.Geometries;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Raster;

namespace JalteTia.Assistant.Engineering.Imagery;

/// <summary>
/// Pairs the photo's details and placement plan with the drawing's coordinate system, which is null
/// when the drawing has none.
/// </summary>
public sealed record OrthoAnalysis(OrthoImageInfo Info, OrthoPlan Plan, CoordinateSystem? DrawingSystem)
{
    /// <summary>Geotags found but the drawing has no coordinate system to read them by.</summary>
    public bool OfferSystem => DrawingSystem is null && Info.System is not null;
}

/// <summary>Result of a re-projected drawing copy.</summary>
public sealed record OrthoInsertResult(
    Core.Entities.RasterImage Image, string StoredPath,
    System.Collections.Generic.IReadOnlyList<string> Lines, ReprojectedOrtho Copy, OrthoAnalysis Analysis);
