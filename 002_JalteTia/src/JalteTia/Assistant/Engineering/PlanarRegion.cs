using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering
{
    /// <summary>
    /// A polygon: its shell and its holes.
    /// </summary>
    public sealed record PlanarRegion(List<Vector3d> Shell, List<List<Vector3d>> Holes)
    {
        /// <summary>
        /// The area in square drawing units, holes taken out.
        /// </summary>
        public double Area => System.Math.Abs(GeometryOps.SignedArea(Shell)) - Holes.Sum(h => System.Math.Abs(GeometryOps.SignedArea(h)));
    }
}
