using System.Text.Json.Nodes;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoPerimeter
{
    /// <summary>
    /// Redraws a gleba's confrontante lines: the gleba's old ones are erased, then every run of
    /// consecutive sides with the same confrontante becomes one polyline on the confrontante layer,
    /// in the confrontante's palette colour, carrying the gleba tag and that colour in its record.
    /// </summary>
    private static void RebuildSideLines(EditorSession s, Transaction tr, GeoState state)
    {
        Document d = s.Document;
        var old = d.ModelSpace.Entities.OfType<Polyline>()
            .Where(p => p.GetAppData(ConfrontanteRecordName) is { } raw && GeoGlebas.Owns(state, raw)).ToList();
        if (old.Count > 0) tr.Erase(old);

        int n = state.Vertices.Count;
        if (n < 2 || state.Sides.Count < n) return;
        Layer layer = PointSurvey.EnsureLayer(d, tr, ConfrontanteLayer, 7);
        double scale = ConfrontanteLineTypeScale(d);
        // A run starts at a side whose predecessor has another name, so a closed ring of one
        // name starts at side 0.
        int first = Enumerable.Range(0, n).FirstOrDefault(i => !SameSide(state.Sides[i], state.Sides[(i + n - 1) % n]));
        for (int k = 0; k < n;)
        {
            int i = (first + k) % n;
            GeoSide side = state.Sides[i];
            int run = 1;
            while (k + run < n && SameSide(state.Sides[(i + run) % n], side)) run++;
            k += run;
            if (side.IsEmpty) continue;
            int color = state.ColorOf(side.Name);
            var line = new Polyline(layer) { Color = CadColor.FromIndex(color), LineTypeScale = scale, LineTypeGeneration = true };
            for (int j = 0; j <= run; j++)
            {
                Vector3d at = state.Vertices[(i + j) % n].Position;
                line.Vertices.Add(new PolylineVertex(new Vector3d(at.X, at.Y, 0), 0, 0, 0));
            }
            var record = new JsonObject();
            GeoGlebas.Tag(record, state);
            record["color"] = color;
            line.SetAppData(ConfrontanteRecordName, record.ToJsonString(AssistantJson.Options));
            tr.Add(line, d.ModelSpace);
        }
    }

    private static bool SameSide(GeoSide a, GeoSide b) => string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Distance in the plane; Z is ignored.</summary>
    private static double DistanceBetween(Vector3d a, Vector3d b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
