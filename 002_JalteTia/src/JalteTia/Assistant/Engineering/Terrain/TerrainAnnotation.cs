using JalteTia.Core.Entities;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Re-renders every annotation kind's text from the surfaces' current model.
/// </summary>
public static class TerrainAnnotation
{
    /// <summary>
    /// Re-render every annotation family from the surfaces' CURRENT model — surface model
    /// labels, profile view text, and drainage evaluation summaries. Returns the number of
    /// regenerated items.
    /// </summary>
    public static int Rescale(EditorSession s, Transaction tr) => TerrainSheet.RunGuarded(() =>
        Work(s, tr));

    /// <summary>
    /// Returns the count of items regenerated; a drainage route counts once per route annotated,
    /// and a surface or profile view counts once each.
    /// </summary>
    private static int Work(EditorSession s, Transaction tr)
    {
        var doc = s.Document;
        int n = 0;

        // (a) every surface's own labels
        foreach (var ts in TerrainSurfaces.All(doc).Where(x => !x.Definition.Labels.IsEmpty).ToList())
        {
            TerrainSurfaces.Regenerate(s, tr, ts.Insert);
            n++;
        }

        // (b) every profile view still in model space
        foreach (var (insert, _) in TerrainProfiles.All(doc).ToList())
        {
            // Profile views that are no longer in model space are skipped, so they are neither
            // regenerated nor counted.
            if (!doc.ModelSpace.Entities.Contains(insert))
            {
                continue;
            }

            TerrainProfiles.Regenerate(s, tr, insert);
            n++;
        }

        // (c) drainage evaluation summaries
        foreach (var grp in TerrainDrainage.Routes(doc).Where(r => r.Polyline.Vertices.Count >= 2)
                     .GroupBy(r => r.Data.Surface, StringComparer.OrdinalIgnoreCase).ToList())
        {
            // Routes are grouped by surface name without regard to case, so a route whose surface
            // is missing or has no model gets no summary and is left as it is.
            TerrainSurface? ts = TerrainSurfaces.Find(doc, grp.Key);
            ISurfaceModel? model = ts == null ? null : TerrainSurfaces.Model(doc, ts.Insert).Model;
            if (model == null)
            {
                continue;
            }

            // Evaluation runs once per surface against the current model; each route is then
            // matched to its result by number, and the first match wins.
            var evaluated = TerrainDrainage.Evaluate(doc, grp.Key, model);
            foreach (var r in grp.ToList())
            {
                var ev = evaluated.FirstOrDefault(e => e.Number == r.Data.Number);
                // Only evaluated routes with at least two points are annotated, which matches the
                // two-vertex filter applied to the source polylines.
                if (ev?.Route is { Points.Count: >= 2 } route)
                {
                    TerrainDrainage.Annotate(s, tr, r.Polyline, route);
                    n++;
                }
            }
        }
        return n;
    }
}
