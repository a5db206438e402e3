/*
 * Groups a viewport rectangle, a model centre, a paper-per-unit ratio and the list of frozen
 * layers.
 */
using System.Collections.Generic;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace AreaTracing
{
    internal sealed record ViewportSettings(Rect2d Viewport, Vector3d ModelCenter, double PaperPerUnit, IReadOnlyList<Layer> Frozen);
}
