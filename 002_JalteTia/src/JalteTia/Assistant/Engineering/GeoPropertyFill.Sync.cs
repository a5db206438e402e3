using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoPropertyFill
{
    /// <summary>Separates the parts of a fill's signature.</summary>
    private const char FillSeparator = '|';

    /// <summary>
    /// Brings the property fills in line with the glebas (all of them, or only <paramref name="only"/>):
    /// every included, external gleba has one solid hatch in its palette colour, recorded with the
    /// signature of its ring, colour and pattern; a fill whose signature still holds is kept, a stale
    /// one is replaced and the fills of glebas gone are erased. Returns how many fills were drawn.
    /// </summary>
    public static int Sync(EditorSession s, Transaction tr, GeoState? only = null)
    {
        Document d = s.Document;
        var existing = Fills(d);
        var kept = new HashSet<Hatch>();
        int drawn = 0;
        foreach (GeoGleba gleba in GeoGlebas.All(d))
        {
            if (only is not null && gleba.Polyline != only.Polyline) continue;
            if (!gleba.Included || gleba.Internal || gleba.State.Vertices.Count < 3) continue;
            var ring = gleba.State.Vertices.Select(v => new Vector3d(v.Position.X, v.Position.Y, 0)).ToList();
            int color = GeoPerimeter.Palette[(Math.Max(gleba.Number, 1) - 1) % GeoPerimeter.Palette.Length];
            const int hatch = 0;
            string sig = Sig(gleba.Polyline, ring, Paint(color), hatch);
            string handle = gleba.Polyline.Handle.ToString("X", System.Globalization.CultureInfo.InvariantCulture) + FillSeparator;
            var mine = existing.Where(h => h.GetAppData(RecordName)!.StartsWith(handle, StringComparison.Ordinal)).ToList();
            if (mine.Count == 1 && mine[0].GetAppData(RecordName) == sig) { kept.Add(mine[0]); continue; }
            var fill = new Hatch(AltLayer(d, tr)) { Color = Paint(color), PatternName = "SOLID", PatternType = HatchPatternType.Predefined };
            fill.Loops.Add(CurvePath.FromPoints(ring, true));
            fill.SetAppData(RecordName, sig);
            tr.Add(fill, d.ModelSpace);
            drawn++;
        }
        // Fills not kept are stale or belong to glebas that are gone (or, with only one gleba
        // synced, to that gleba alone).
        var stale = existing.Where(h => !kept.Contains(h)
            && (only is null || h.GetAppData(RecordName)!.StartsWith(only.Polyline.Handle.ToString("X", System.Globalization.CultureInfo.InvariantCulture) + FillSeparator, StringComparison.Ordinal)))
            .Cast<Entity>().ToList();
        if (stale.Count > 0) tr.Erase(stale);
        return drawn;
    }
}
