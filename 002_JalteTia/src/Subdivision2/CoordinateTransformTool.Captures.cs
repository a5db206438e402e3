using JalteTia.Core.Geometry;
using JalteTia.Geo.Projections;

namespace Subdivision2;

internal static partial class CoordinateTransformTool
{
    // What the coordinate conversion keeps across its points: the drawing's georeference and the
    // zone key the caller forced.
    private struct GeoreferenceEntry
    {
        public DrawingGeoreference? Georeference;
        public string? Key;
    }

    // The geometry a half-plane cut works on, with its bounds and the cut's origin.
    private struct GeometryCacheEntry
    {
        public NetTopologySuite.Geometries.Geometry Geometry;
        public NetTopologySuite.Geometries.Envelope Bounds;
        public Vector3d Origin;
    }
}
