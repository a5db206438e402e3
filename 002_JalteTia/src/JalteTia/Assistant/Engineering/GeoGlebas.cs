using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using NetTopologySuite.Operation.Overlay;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// The gleba areas of a drawing: the record-bound polylines, the active one, the
/// parcela/void tree built from their containment, and the id stamp on their records.
/// </summary>
public static class GeoGlebas
{
    public const string Key = "gleba";

    /// <summary>
    /// The active gleba per document. Weak-keyed: a discarded document must not be kept
    /// alive by its own UI state.
    /// </summary>
    private static readonly ConditionalWeakTable<Document, Polyline> s_active = new();

    /// <summary>Raised after a drawing's active gleba actually changes.</summary>
    public static event Action<Document>? ActiveChanged;

    /// <summary>
    /// Every polyline in modelspace that carries the gleba app data.
    /// </summary>
    public static List<Polyline> Polylines(Document d) =>
        d.ModelSpace.Entities.OfType<Polyline>()
            .Where(p => p.GetAppData(GeoPerimeter.RecordName) is not null).ToList();

    /// <summary>
    /// The gleba the <c>GEO</c> commands act on: the one the user last picked, or — when
    /// none has been chosen or the chosen one no longer exists — the last gleba in the drawing.
    /// </summary>
    public static Polyline? Active(Document d)
    {
        var pls = Polylines(d);
        // If the remembered polyline has been deleted from the drawing, the active one falls back
        // to the last gleba. The table entry is left as it is.
        return s_active.TryGetValue(d, out var a) && pls.Contains(a)
            ? a
            : pls.LastOrDefault();
    }

    /// <summary>Makes <paramref name="pl"/> the active gleba.</summary>
    public static void SetActive(Document d, Polyline pl)
    {
        // Picking the current gleba again does not raise ActiveChanged, so listeners do not redo
        // their work.
        if (s_active.TryGetValue(d, out var prev) && ReferenceEquals(prev, pl))
        {
            return;
        }

        s_active.AddOrUpdate(d, pl);
        ActiveChanged?.Invoke(d);
    }

    /// <summary>
    /// Every area of the drawing with at least three vertices. Each area's container is the
    /// smallest larger, non-excluded area that covers it; an area whose container has no
    /// container of its own is an internal void, every other area is a parcela. Parcelas are
    /// listed by parcela number, then drawing order, each followed by its voids.
    /// </summary>
    public static List<GeoGleba> All(Document d)
    {
        var all = Polylines(d).Select(pl => GeoPerimeter.Read(d, pl)).OfType<GeoState>()
            .Where(s => s.Vertices.Count >= 3).ToList();
        var nts = all.Select(s => GeometryOps.Valid(GeometryOps.Polygon(
            [.. s.Vertices.Select(v => v.Position)]))).ToList();

        var parent = new int[all.Count];
        for (var h = 0; h < all.Count; h++)
        {
            parent[h] = -1;
            for (var i = 0; i < all.Count; i++)
            {
                // The container is the smallest strictly larger, non-excluded area that covers
                // this one. Requiring a larger Area stops two equal outlines from each becoming
                // the other's container, which would make IsHole loop. An excluded area can still
                // have a container, but it never serves as one.
                if (i != h && !all[i].Settings.Excluded && all[i].Area > all[h].Area && nts[i].Covers(nts[h])
                    && (parent[h] < 0 || all[i].Area < all[parent[h]].Area))
                {
                    parent[h] = i;
                }
            }
        }

        // An area is a void only when its container is top-level. An area inside a void has a
        // container that is itself contained, so it counts as a parcela again.
        bool IsHole(int j) => parent[j] >= 0 && parent[parent[j]] < 0;

        // The recursion ends after one step: the container of a void is top-level, so it is not a
        // void itself.
        string Parcela(int j) => IsHole(j)
            ? Parcela(parent[j])
            : all[j].Settings.Property?.Parcela ?? SigefProperty.Empty.Parcela;

        // Excluded voids stay in the listing as entries of their own, but they are not subtracted
        // from their parcela.
        List<GeoState> Holes(int j) => IsHole(j)
            ? new List<GeoState>()
            : Enumerable.Range(0, all.Count)
                .Where(h => IsHole(h) && parent[h] == j && !all[h].Settings.Excluded)
                .Select(h => all[h]).ToList();

        GeoGleba Emit(int p, int index)
        {
            var holes = Holes(p);
            var name = all[p].Settings.Property?.Gleba;
            return new GeoGleba(all[p], index + 1, Parcela(p), IsHole(p),
                parent[p] >= 0 ? all[parent[p]].Polyline : null,
                string.IsNullOrEmpty(name) ? $"Gleba {index + 1}" : name)
            {
                Holes = holes,
                Official = holes.Count == 0
                    ? all[p].Sgl // already the full official figure — no second geo read
                    : GeoSgl.Compute(all[p], all[p].ToGeo, holes) // nested voids netted too
            };
        }

        // The output lists each parcela and then its voids right after it. The voids take numbers
        // in that sequence, so Number, Pick and Caption all follow this order. A void that is
        // excluded still gets a slot here.
        var order = new List<int>();
        foreach (var r in Enumerable.Range(0, all.Count)
            .Where(i => !IsHole(i))
            .OrderBy(i => JalteTia.Geo.Sigef.SigefBasic.CInt(Parcela(i)))
            .ThenBy(i => i))
        {
            order.Add(r);
            order.AddRange(Enumerable.Range(0, all.Count).Where(h => IsHole(h) && parent[h] == r));
        }

        return order.Select((p, index) => Emit(p, index)).ToList();
    }

    /// <summary>
    /// The area named by <paramref name="key"/>: its 1-based number in <see cref="All"/>,
    /// else its name, else the parcela number of a non-internal area. Null when none matches.
    /// </summary>
    public static GeoGleba? Pick(Document d, string? key)
    {
        var all = All(d);
        var name = (key ?? string.Empty).Trim();
        // A number is tried before a name. This means a gleba named "2" cannot be picked by name
        // if there are two or more areas.
        if (int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && n >= 1
            && n <= all.Count)
        {
            return all[n - 1];
        }

        // The parcela lookup skips voids, because a void copies its parcela's number and would
        // otherwise match first.
        return all.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(p => !p.Internal
                && string.Equals(p.Parcela, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The area's 1-based position within <see cref="All"/>, as <c>"Gleba N of M"</c>.
    /// Empty when there is no state, fewer than two areas, or the state's polyline is not listed.
    /// </summary>
    public static string Caption(Document d, GeoState state)
    {
        var all = All(d);
        // With only one area there is no caption, even when the state matches it.
        var i = state is null || all.Count < 2
            ? -1
            : all.FindIndex(p => ReferenceEquals(p.Polyline, state.Polyline));
        return i < 0 ? string.Empty : $"Gleba {i + 1} of {all.Count}";
    }

    /// <summary>
    /// The parcela number for a newly closed parcela: the highest parcela number among the
    /// non-internal areas plus one. Voids carry their containing parcela's number and must
    /// not consume lot numbering.
    /// </summary>
    public static string NextParcela(Document d)
    {
        // With no parcelas the result is 0 + 1, so the first parcela is number 1.
        return (All(d).Where(gleba => !gleba.Internal)
            .Select(gleba => JalteTia.Geo.Sigef.SigefBasic.CInt(gleba.Parcela))
            .DefaultIfEmpty(0).Max() + 1)
            .ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The overlap ratio of two rings: the area of their intersection divided by the larger
    /// of the two areas; 0 when either ring has fewer than three points or both are degenerate.
    /// </summary>
    public static double Overlap(IReadOnlyList<Vector3d> a, IReadOnlyList<Vector3d> b)
    {
        if (a.Count < 3 || b.Count < 3)
        {
            return 0d;
        }

        var polygonA = GeometryOps.Valid(GeometryOps.Polygon(a));
        var polygonB = GeometryOps.Valid(GeometryOps.Polygon(b));
        // The overlap is divided by the larger area. A small ring lying entirely inside a ring
        // twice its size therefore scores 0.5, not 1.
        var max = Math.Max(polygonA.Area, polygonB.Area);
        return max <= 0d ? 0d
            : GeometryOps.Overlay(polygonA, polygonB, SpatialFunction.Intersection).Area / max;
    }

    /// <summary>
    /// The existing gleba polyline drawn over the same area as <paramref name="positions"/>:
    /// the one with the greatest <see cref="Overlap"/>, provided it reaches 0.5; null otherwise.
    /// </summary>
    public static Polyline? Same(Document d, IReadOnlyList<Vector3d> positions) =>
        Polylines(d).Select(pl => (Polyline: pl, Overlap: Overlap(pl.Vertices
            .Select(v => v.Location).ToList(), positions)))
            .Where(x => x.Overlap >= 0.5)
            .OrderByDescending(x => x.Overlap)
            .Select(x => x.Polyline)
            .FirstOrDefault();

    /// <summary>
    /// A fresh gleba id: the first 8 hex digits of a random <see cref="Guid"/>.
    /// </summary>
    public static string NewId() =>
        Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)[..8];

    /// <summary>
    /// <c>true</c> when the id stamped on the record <paramref name="json"/> equals
    /// <paramref name="state"/>'s id. A record without an id counts as an empty id.
    /// False for null or unparsable json.
    /// </summary>
    public static bool Owns(GeoState state, string? json)
    {
        if (json is null)
        {
            return false;
        }

        try
        {
            var id = JsonNode.Parse(json) is JsonObject node
                ? (string?)node[Localization.StringTable.GetString1031()] ?? string.Empty
                : string.Empty;
            return string.Equals(id, state.Settings.Id, StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stamps <paramref name="state"/>'s id onto the record json. An empty id writes no stamp.
    /// </summary>
    public static void Tag(JsonObject o, GeoState state)
    {
        if (state.Settings.Id.Length > 0)
        {
            o[Localization.StringTable.GetString1031()] = state.Settings.Id;
        }
    }
}
