using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;

namespace JalteTia.App.Commands;

/// <summary>
/// The contour a line of survey vertices ends on: the closed polyline of the drawing (the
/// perimeter) that passes through both end vertices of the line, as vertex references. The
/// parallel command clips its borders with it; the intersection command crosses the line with it
/// when no second line is picked.
/// </summary>
internal static class VertexAxisEndRefs
{
    /// <summary>The references of the closed contour through both ends of <paramref name="axis"/>; null when no such contour is in model space.</summary>
    public static List<VirtualRef>? Resolve(Document document, IReadOnlyList<VirtualRef> axis)
    {
        if (axis.Count < 2) return null;
        // The same 1 cm on the ground the vertex search uses.
        double tolerance = VirtualVertices.PlaceToleranceM / PaperUnits.MetersPerUnit(document);
        Vector3d first = axis[0].Position, last = axis[^1].Position;
        bool Passes(Polyline contour, Vector3d at) =>
            contour.Vertices.Any(v => Vector3d.Distance(new Vector3d(v.Location.X, v.Location.Y, 0), new Vector3d(at.X, at.Y, 0)) <= tolerance);
        // The axis's own polyline has its ends among its vertices too, so a contour must also
        // hold a vertex that is not one of the axis's.
        var contour = document.ModelSpace.Entities.OfType<Polyline>()
            .Where(p => p.IsClosed && p.Vertices.Count >= 3 && Passes(p, first) && Passes(p, last))
            .FirstOrDefault(p => p.Vertices.Any(v => !axis.Any(a => Vector3d.Distance(new Vector3d(v.Location.X, v.Location.Y, 0), a.Position) <= tolerance)));
        return contour?.Vertices.Select(v => VirtualVertices.At(document, v.Location)).ToList();
    }
}
