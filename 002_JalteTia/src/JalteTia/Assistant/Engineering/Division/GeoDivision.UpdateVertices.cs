using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering.Division;

public static partial class GeoDivision
{
    /// <summary>Stamps the division limit (<see cref="DivisionLimit"/>) on every vertex of a division's
    /// pieces that opens a side the division runs along (an edge shared with a sibling piece of the same
    /// record). Sides already stamped stay; returns one entry per vertex changed, inside the caller's
    /// transaction.</summary>
    public static List<VertexUpdate> UpdateVertices(EditorSession s, Transaction tr)
    {
        Document doc = s.Document;
        List<VertexUpdate> updates = [];
        foreach (DivisionRecord record in All(doc))
        {
            List<GeoState> pieces = [.. GeoGlebas.All(doc).Where(g => record.Parcels.Contains(g.State.Settings.Id)).Select(g => g.State)];
            foreach (GeoState piece in pieces)
            {
                double merge = 0.001 / piece.MetersPerUnit;
                int n = piece.Vertices.Count;
                List<(int, GeoSide)> sides = [];
                for (int k = 0; k < n; k++)
                {
                    Vector3d a = piece.Vertices[k].Position, b = piece.Vertices[(k + 1) % n].Position;
                    if (piece.Sides[k].Limit == DivisionLimit
                        || !pieces.Exists(p => p != piece && HasMatchingEdge(p, a, b, merge))) continue;
                    updates.Add(new VertexUpdate(piece.Vertices[k].Name, piece.Sides[k].Limit, DivisionLimit));
                    sides.Add((k, piece.Sides[k] with { Limit = DivisionLimit }));
                }
                if (sides.Count > 0) GeoPerimeter.Assign(s, tr, piece, sides);
            }
        }
        return updates;
    }
}
