using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;

namespace Subdivision2;

/// <summary>Paper scale of a drawing and the annotation check report the preview and validation
/// tools read.</summary>
internal static class AnnotationExport
{
    /// <summary>The checks <see cref="BuildReport"/> knows.</summary>
    public static readonly IReadOnlyList<string> ValidOptions = ["text_overlap"];

    /// <summary>The tools of this set; the source holds none of their own.</summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions() => [];

    /// <summary>Drawing units in one paper millimetre at 1:1 (1 in a drawing in mm, 0.001 in one
    /// in metres).</summary>
    public static double GetPaperScale(Document document) => PaperUnits.UnitsPerMm(document);

    /// <summary>Whether two rings overlap beyond a shared edge: a vertex of one lies inside the
    /// other farther than <paramref name="tolerance"/> from its edges, or two edges cross.</summary>
    public static bool RingsOverlap(IReadOnlyList<Vector3d> a, IReadOnlyList<Vector3d> b, double tolerance)
    {
        if (a.Any(p => Inside(b, p, tolerance)) || b.Any(p => Inside(a, p, tolerance))) return true;
        for (int i = 0; i < a.Count; i++)
            for (int j = 0; j < b.Count; j++)
                if (Cross(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count], tolerance)) return true;
        return false;
    }

    private static bool Inside(IReadOnlyList<Vector3d> ring, Vector3d p, double tolerance)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            if (DistanceToSegment(p, ring[j], ring[i]) <= tolerance) return false;
            if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y)
                && p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                inside = !inside;
        }
        return inside;
    }

    private static double DistanceToSegment(Vector3d p, Vector3d a, Vector3d b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, length = dx * dx + dy * dy;
        double t = length <= 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length, 0, 1);
        return Math.Sqrt(Math.Pow(p.X - a.X - t * dx, 2) + Math.Pow(p.Y - a.Y - t * dy, 2));
    }

    /// <summary>Two segments cross at a point away from all four ends.</summary>
    private static bool Cross(Vector3d a1, Vector3d a2, Vector3d b1, Vector3d b2, double tolerance)
    {
        double d = (a2.X - a1.X) * (b2.Y - b1.Y) - (a2.Y - a1.Y) * (b2.X - b1.X);
        if (Math.Abs(d) < 1e-12) return false;
        double t = ((b1.X - a1.X) * (b2.Y - b1.Y) - (b1.Y - a1.Y) * (b2.X - b1.X)) / d;
        double u = ((b1.X - a1.X) * (a2.Y - a1.Y) - (b1.Y - a1.Y) * (a2.X - a1.X)) / d;
        double la = Math.Sqrt(Math.Pow(a2.X - a1.X, 2) + Math.Pow(a2.Y - a1.Y, 2));
        double lb = Math.Sqrt(Math.Pow(b2.X - b1.X, 2) + Math.Pow(b2.Y - b1.Y, 2));
        return t * la > tolerance && (1 - t) * la > tolerance && u * lb > tolerance && (1 - u) * lb > tolerance;
    }

    /// <summary>Runs the asked checks over the current space. The result holds, per check, the
    /// items found (handles, text and position) and their count.</summary>
    public static JsonObject BuildReport(ToolContext ctx, ToolArgs args)
    {
        var asked = args.Has(StringTable.mX()) ? args.Strings(StringTable.mX()) : [.. ValidOptions];
        var groups = new JsonObject();
        if (asked.Contains("text_overlap"))
        {
            var measurer = ctx.Session(new JalteTia.Editor.Scripting.ScriptEditorUi()).TextMeasurer;
            var texts = ctx.Document.CurrentSpace.Entities.OfType<Text>()
                .Select(t => (Text: t, Outline: AreaLabelTools.MeasureEntityBounds(ctx.Document, measurer, t)))
                .Where(t => t.Outline is not null).ToList();
            var items = new JsonArray();
            for (int i = 0; i < texts.Count && items.Count < ctx.Limits.MaxQueryResults; i++)
                for (int k = i + 1; k < texts.Count; k++)
                {
                    if (!RingsOverlap(texts[i].Outline!, texts[k].Outline!, 0)) continue;
                    var at = PolygonMath.Centroid(texts[i].Outline!);
                    items.Add(new JsonObject
                    {
                        ["handles"] = new JsonArray(JsonExtensions.ToInvariantString(texts[i].Text.Handle), JsonExtensions.ToInvariantString(texts[k].Text.Handle)),
                        [StringTable.EI()] = new JsonArray(at.X, at.Y),
                        ["text"] = "\"" + texts[i].Text.DisplayText + "\" overlaps \"" + texts[k].Text.DisplayText + "\".",
                    });
                }
            groups["text_overlap"] = new JsonObject { [StringTable.TZ()] = items, ["count"] = items.Count };
        }
        return new JsonObject { [StringTable.mW()] = groups };
    }
}
