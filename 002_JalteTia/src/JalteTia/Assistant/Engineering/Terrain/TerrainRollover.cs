/*
 * Builds the tooltip label and key/value rows for the entity under the pointer by trying three
 * cases in order: a surface block insert, a profile composite, then any entity carrying the
 * locator app data; anything else gives null. For surfaces, the model built by TerrainSurfaces is
 * kept in static fields for one insert for a short window, so repeated hovers reuse it.
 */
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Terrain;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// What the tooltip should say about the terrain entity under the pointer — just the rows.
/// <para>
/// Rows are genuine <c>(Key, Value)</c> pairs; a null result means the entity is not terrain.
/// </para>
/// </summary>
public static class TerrainRollover
{
    /// <summary>
    /// Held weakly so the cache does not keep an erased or replaced insert alive.
    /// </summary>
    private static System.WeakReference<Insert>? lastInsert;
    private static ISurfaceModel? lastModel;
    private static long lastTick;
    private static ISurfaceModel? CachedModel(Document d, Insert e)
    {
        var t = Environment.TickCount64;
        // A hit needs the very same instance and under 1500 ms since the last build: built at tick
        // 10000, a hover at 11400 reuses the model and one at 11600 rebuilds. The tick is only
        // reset on a rebuild, so steady hovering still rebuilds every 1.5 s.
        if (lastInsert is not null && lastInsert.TryGetTarget(out var last) && ReferenceEquals(last, e) && t - lastTick < 1500) return lastModel;

        // Only InvalidOperationException is caught; it caches null, so a failing surface is not
        // retried until the window ends.
        try { lastModel = TerrainSurfaces.Model(d, e).Model; }
        catch (InvalidOperationException) { lastModel = null; }

        lastInsert = new System.WeakReference<Insert>(e);
        lastTick = t;
        return lastModel;
    }
    /// <summary>
    /// Resolved once when the type initialises and used for every number below.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.GetCultureInfo(StringTable.kc());
    public static (string? Label,
        IReadOnlyList<(string Key, string Value)>? Rows)? Describe(Document d, Entity e, Vector3d? at)
    {
        // Surfaces first: an Insert with a definition is a surface block.
        if (e is Insert si && TerrainSurfaces.Read(si) is { } sp)
        {
            var rows = new List<(string, string)> { (StringTable.GetString247(), sp.Name) };
            if (CachedModel(d, si) is { } s)
            {
                if (at is Vector3d p)
                {
                    // Needs a pointer position; a non-finite elevation is dropped rather than
                    // shown.
                    var z = s.ElevationAt(p.X, p.Y);
                    if (double.IsFinite(z)) rows.Add((StringTable.bPm(), z.ToString(StringTable.BEQ(), Culture) + StringTable.kA()));
                }

                var st = s.Statistics;
                // Min and max use the same numeric format and suffix as the elevation row.
                rows.Add((StringTable.bPN(), st.MinZ.ToString(StringTable.BEQ(), Culture) + StringTable.KP() + st.MaxZ.ToString(StringTable.BEQ(), Culture) + StringTable.kA()));
            }

            // A zero or negative interval skips the contour row even when contours are shown.
            if (sp.Style.ShowContours && sp.Style.Interval > 0)
            {
                var iv = sp.Style.Interval.ToString(StringTable.kB(), Culture);
                rows.Add((StringTable.bnk(), StringTable.bPn() + iv + StringTable.aAP() + iv + StringTable.kA()));
            }

            // The locator app data on the insert picks between the two surface labels.
            var placed = si.GetAppData(StringTable.bOR()) is not null;
            return (placed ? StringTable.bPo() : StringTable.bPO(), rows);
        }

        // A profile composite reads as one.
        if (TerrainProfiles.Read(e) is { } pc)
        {
            // Any kind outside the three compared values falls through to the last label.
            var label = pc.Kind == StringTable.aDf() ? StringTable.bjs()
                : pc.Kind == StringTable.bjt() ? StringTable.bjU()
                : pc.Kind == StringTable.bju() ? StringTable.bPP()
                : StringTable.bPp();
            var kept = new List<(string, string)>();
            // With more than one surface the row takes the other key; all names are joined into
            // one value.
            if (pc.Surfaces.Count > 0) kept.Add((pc.Surfaces.Count > 1 ? StringTable.bjZ() : StringTable.bmR(), string.Join(StringTable.GetString323(), pc.Surfaces)));
            if (pc.Kind == StringTable.bjt() && pc.Interval > 0) kept.Add((StringTable.bjw(), StringTable.bPQ() + pc.Interval.ToString(StringTable.kB(), Culture) + StringTable.kA()));
            kept.Add((StringTable.bPq(), StringTable.bPR()));
            return (label, kept);
        }

        // Locator graphics carry the flag; only a polyline on the locator layer shows its elevation.
        if (e.GetAppData(StringTable.bOR()) is not null)
        {
            var rows = new List<(string, string)>();
            if (e is Polyline pl && e.Layer is { } l && string.Equals(l.Name, StringTable.bOr(), StringComparison.Ordinal))
                rows.Add((StringTable.bad(), pl.Elevation.ToString(StringTable.BEQ(), Culture) + StringTable.kA()));

            rows.Add((StringTable.bPr(), StringTable.bPS()));
            // The label depends only on an exact ordinal match of the layer name.
            return (string.Equals(e.Layer.Name, StringTable.bOS(), StringComparison.Ordinal)
                ? StringTable.bPs() : StringTable.bob(), rows);
        }

        return null;
    }
}
