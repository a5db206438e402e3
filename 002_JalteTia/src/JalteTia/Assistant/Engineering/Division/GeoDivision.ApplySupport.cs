using System.Text.Json.Nodes;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering.Division;

public static partial class GeoDivision
{
    /// <summary>Key of the kind ("table" or "label") on the texts a division draws.</summary>
    static class DivisionJson
    {
        public const string KindKey = "uc-assistant.division.kind";
    }

    /// <summary>The tree's roots are the records with no parent.</summary>
    static class Host
    {
        public const string? RootId = null;
    }

    /// <summary>The record's stored description, or null when it has none.</summary>
    static string? Label(DivisionRecord r) => (string?)r.Json[StringTable.GetCachedString3041()] is { Length: > 0 } l ? l : null;

    extension(DivisionRecord r)
    {
        /// <summary>The division method named in the record's parameters, empty when absent.</summary>
        public string Method => (string?)r.Params["method"] ?? string.Empty;
    }

    /// <summary>Heights of new vertices, weighted by inverse distance from the outline's surveyed heights.</summary>
    sealed class HeightInterpolator(GeoState state)
    {
        public double? At(Vector3d p)
        {
            double sum = 0, weights = 0;
            foreach (GeoVertex v in state.Vertices)
            {
                if (v.Point?.Elevation is not double h) continue;
                double d = v.Position.DistanceTo(p);
                if (d < 1e-12) return h;
                sum += h / d;
                weights += 1 / d;
            }
            return weights > 0 ? sum / weights : null;
        }
    }

    /// <summary>The end points of every cut: where the cuts meet the outline.</summary>
    static List<Vector3d> CollectCutVertices(DivisionSolution solution, DivisionRequest request, List<Vector3d> original, double merge) =>
        [.. solution.Cuts.Where(c => c.Points.Count > 0).SelectMany(c => new[] { c.Points[0], c.Points[^1] })
            .Where(p => !original.Exists(v => v.DistanceTo(p) <= merge))];

    /// <summary>Data of a new vertex: the division method, the interpolated height, the outline's worst
    /// precisions, and the free mark when it lies on no cut end.</summary>
    static ManualVertexInfo BuildManualVertex(Document doc, Vector3d p, List<Vector3d> original, List<Vector3d> limits,
        double merge, HeightInterpolator heights, double sigmaH, double sigmaV)
    {
        Dictionary<string, string> metadata = [];
        if (!limits.Exists(l => l.DistanceTo(p) <= merge)) metadata[StringTable.lv()] = "1";
        return new ManualVertexInfo(VertexMethod, heights.At(p), sigmaH, sigmaH, sigmaV, metadata);
    }

    /// <summary>The confrontante texts and limit marks drawn for the outline.</summary>
    static List<Entity> CollectStateEntities(Document doc, GeoState state) =>
        [.. doc.ModelSpace.Entities.Where(e => e != state.Polyline
            && (GeoGlebas.Owns(state, e.GetAppData(GeoPerimeter.ConfrontanteRecordName))
                || GeoGlebas.Owns(state, e.GetAppData(GeoPerimeter.LimitMarkRecordName))))];

    /// <summary>Index of the original edge that holds segment a-b, or -1.</summary>
    static int FindSharedEdgeIndex(List<Vector3d> original, Vector3d a, Vector3d b, double merge)
    {
        for (int k = 0; k < original.Count; k++)
        {
            Vector3d s = original[k], e = original[(k + 1) % original.Count];
            if (DistanceToSegment(a, s, e) <= merge && DistanceToSegment(b, s, e) <= merge) return k;
        }
        return -1;
    }

    /// <summary>True when the state has an edge from a to b in either direction.</summary>
    static bool HasMatchingEdge(GeoState state, Vector3d a, Vector3d b, double merge)
    {
        int n = state.Vertices.Count;
        for (int k = 0; k < n; k++)
        {
            Vector3d s = state.Vertices[k].Position, e = state.Vertices[(k + 1) % n].Position;
            if (s.DistanceTo(a) <= merge && e.DistanceTo(b) <= merge || s.DistanceTo(b) <= merge && e.DistanceTo(a) <= merge)
                return true;
        }
        return false;
    }

    /// <summary>Inserts the new vertices lying on a neighbour's edges into its outline and renames its
    /// sides bordering the matrix after the piece that now shares them. Returns the neighbour's id and
    /// new vertex sequence, or null when nothing changed.</summary>
    static JsonObject? ApplySplitToPolyline(EditorSession s, Transaction tr, GeoState state, string matrixName,
        List<GeoState> pieces, List<string> names, IReadOnlyList<Vector3d> newVertices, double merge)
    {
        int n = state.Vertices.Count;
        List<(int Position, Vector3d Point)> insertions = [];
        for (int k = 0; k < n; k++)
        {
            Vector3d a = state.Vertices[k].Position, b = state.Vertices[(k + 1) % n].Position;
            insertions.AddRange(newVertices
                .Where(p => DistanceToSegment(p, a, b) <= merge && p.DistanceTo(a) > merge && p.DistanceTo(b) > merge)
                .OrderBy(p => p.DistanceTo(a)).Select(p => (k, p)));
        }
        if (insertions.Count == 0) return null;
        GeoState changed = GeoPerimeter.InsertVertices(s, tr, state, insertions);
        int m = changed.Vertices.Count;
        List<(int, GeoSide)> sides = [];
        for (int k = 0; k < m; k++)
        {
            if (changed.Sides[k].Name != matrixName) continue;
            Vector3d a = changed.Vertices[k].Position, b = changed.Vertices[(k + 1) % m].Position;
            int piece = pieces.FindIndex(g => HasMatchingEdge(g, a, b, merge));
            if (piece >= 0) sides.Add((k, changed.Sides[k] with { Name = names[piece] }));
        }
        if (sides.Count > 0) GeoPerimeter.Assign(s, tr, changed, sides);
        return new JsonObject
        {
            ["id"] = changed.Settings.Id,
            ["vertices"] = new JsonArray([.. changed.Vertices.Select(v => (JsonNode)v.Name)])
        };
    }

    /// <summary>The parameters stored on the record, so Edit can set the division up again.</summary>
    static JsonObject BuildDivisionParams(DivisionSetup setup, DivisionSolution solution, List<Vector3d> original)
    {
        JsonObject p = (JsonObject)setup.Params.DeepClone();
        p.Remove("commit");
        return p;
    }

    /// <summary>Undoes <see cref="Apply"/>: erases the pieces and their labels, puts the moved points
    /// back, and gives the outline its registry link, layer and visibility again.</summary>
    public static Polyline Restore(EditorSession s, Transaction tr, DivisionRecord record)
    {
        Document doc = s.Document;
        List<Entity> erase = [];
        foreach (GeoGleba g in GeoGlebas.All(doc).Where(g => record.Parcels.Contains(g.State.Settings.Id)))
        {
            erase.Add(g.State.Polyline);
            erase.AddRange(CollectStateEntities(doc, g.State));
        }
        erase.AddRange(doc.ModelSpace.Entities.OfType<MText>().Where(t =>
            t.GetAppData(StringTable.GetCachedString12574()) is { } j && JsonNode.Parse(j) is JsonObject o
            && (string?)o[StringTable.GetCachedString12575()] == record.Id));
        if (erase.Count > 0) tr.Erase(new System.Collections.ObjectModel.ReadOnlyCollection<Entity>(erase), null);

        if (record.Json[StringTable.GetCachedString12576()] is JsonArray moved)
            foreach (JsonObject m in moved.OfType<JsonObject>())
            {
                string handle = (string?)m[StringTable.GetString1046()] ?? "";
                Entity? e = doc.ModelSpace.Entities.FirstOrDefault(x =>
                    string.Equals(x.Handle.ToString(StringTable.GetString923(), formatCulture), handle, StringComparison.OrdinalIgnoreCase));
                if (e is null || doc.Layers[(string?)m[StringTable.GetString405()] ?? ""] is not { } layer) continue;
                tr.Modify(e, null);
                e.Layer = layer;
            }

        Polyline matrix = record.Matrix;
        tr.Modify(matrix, null);
        matrix.SetAppData(StringTable.GetCachedString6538(), (string?)record.Json[StringTable.GetCachedString12518()]);
        matrix.SetAppData(StringTable.GetCachedString12517(), null);
        if (doc.Layers[(string?)record.Json[StringTable.GetCachedString12579()] ?? ""] is { } own) matrix.Layer = own;
        ShowMatrix(tr, doc, true);
        return matrix;
    }
}
