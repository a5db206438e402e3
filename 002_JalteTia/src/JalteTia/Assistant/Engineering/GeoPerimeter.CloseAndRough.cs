using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoPerimeter
{
    /// <summary>Closes the gleba polylines left open (three vertices or more), as one undo step; the number closed.</summary>
    public static int CloseAll(EditorSession s)
    {
        var open = GeoGlebas.Polylines(s.Document).Where(p => !p.IsClosed && p.Vertices.Count >= 3).ToList();
        if (open.Count == 0) return 0;
        using var tr = s.StartTransaction(nameof(CloseAll));
        foreach (var polyline in open)
        {
            tr.Modify(polyline, s.Document.ModelSpace);
            polyline.IsClosed = true;
        }
        tr.Commit();
        return open.Count;
    }

    /// <summary>The extent choice for a rough outline (the hull of the drawing's points).</summary>
    public const string ExtentRough = nameof(ExtentRough);

    /// <summary>The automatic proposal, worked out off the UI thread; null when the drawing has too few usable points.</summary>
    public static Task<GeoAutoProposal?> AutoProposeAsync(Document d, DrawingSettings settings, Action<string>? progress) =>
        Task.Run<GeoAutoProposal?>(() =>
        {
            try { return AutoProposal(d); }
            catch (InvalidOperationException error)
            {
                progress?.Invoke(error.Message);
                return null;
            }
        });

    /// <summary>A rough outline: the convex hull of the points; null with fewer than three hull points.</summary>
    public static GeoAutoProposal? Rough(IReadOnlyList<Vector3d> points)
    {
        var hull = GeometryOps.ConvexHull(points);
        return hull.Count < 3 ? null : new GeoAutoProposal(hull, ExtentRough, []);
    }
}
