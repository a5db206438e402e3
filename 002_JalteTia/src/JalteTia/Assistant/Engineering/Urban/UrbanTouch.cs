using System.Collections.Generic;
using System.Linq;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>Which urban street an edge of the plat is drawn on.</summary>
/// <param name="Name">The street's urban name.</param>
/// <param name="Width">Its drawn width.</param>
public sealed record UrbanStreetTouch(string Name, double Width);

/// <summary>Which urban street an edge of a plat is drawn on.</summary>
public static class UrbanStreets
{
    /// <summary>Each edge of the boundary to the urban street that overlaps it most, by index in <see cref="LotOutline.Edges"/>.</summary>
    public static IReadOnlyDictionary<int, UrbanStreetTouch> Of(Document d, LotOutline outline)
    {
        Dictionary<int, UrbanStreetTouch> touch = [];
        // Only named streets that are not crossings count. With none, the street map is never
        // built.
        List<ReurbArea> all = ReurbStore.RawAreas(d).Where(static a => a.IsStreet && !a.IsCrossing && ReurbLists.Fold(a.Data.Name).Length > 0).ToList();
        if (all.Count == 0)
            return touch;
        ReurbContext context = ReurbContext.Of(d);
        ReurbStreetMap map = ReurbStreets.Map(context);
        IReadOnlyList<LotEdge> edges = outline.Edges();
        for (int i = 0; i < edges.Count; i++)
        {
            (ReurbVia Via, double Length)? best = null;
            foreach (ReurbVia via in map.Vias)
            {
                // Sums the length an edge shares with every segment outline of one street.
                // Segments without an outline add nothing.
                double length = via.Segments.Sum(a =>
                {
                    LotOutline? o = context.Outline(a);
                    return o is null ? 0.0 : LotSides.SharedLength(edges[i], [o]);
                });
                // A street must cover more than 30% of the edge; a 10 m edge needs over 3 m
                // shared. On a tie the first street found is kept. Edges with no such street get
                // no key.
                if (length > edges[i].Length * 0.3 && (best is null || length > best.Value.Length))
                    best = (via, length);
            }
            if (best is { } b)
                touch[i] = new UrbanStreetTouch(b.Via.Name, b.Via.Width);
        }
        return touch;
    }

    /// <summary>Which street the front line rests on.</summary>
    public static string? Front(Document d, UrbanItem item)
    {
        Polyline? polyline = item.Outline;
        // Only polyline carriers have an outline; point carriers always return null.
        LotOutline? outline = polyline is null ? null : LotOutline.FromPolyline(polyline, 0.01);
        // Edge 0 of the outline is taken as the front line.
        return outline is null || !Of(d, outline).TryGetValue(0, out UrbanStreetTouch? touch) ? null : touch.Name;
    }
}
