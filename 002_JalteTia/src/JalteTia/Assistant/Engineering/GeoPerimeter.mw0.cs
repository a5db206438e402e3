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
}
