/*
 * Numbers the lots of city blocks (quadras) and, unless the split-only mode is chosen, writes
 * block labels and lot numbers into the drawing, reporting everything as JSON. ExecuteLotLabeling
 * gathers the blocks and their lot sides through BuildLotGroups, then measures each lot's front
 * and street frontage into LabelInput records. It labels blocks and lots inside a single undoable
 * transaction and then summarizes the results. The other private helpers cover geometry: a polygon
 * centroid, a proximity test against a boundary or zones, a clearance test for block attributes,
 * angle folding and growing a quad.
 */
namespace Subdivision2;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NetTopologySuite.Geometries;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Lots;
using JalteTia.Editor.Scripting;

internal static partial class BlockSubdivisionTool
{
    private static Vector3d PolygonCentroid(IReadOnlyList<Vector3d> vertices)
    {
        // The helper builds an NTS polygon from the vertices and takes its area centroid, which is
        // not the vertex average; Z is set to 0, so any height on the input is lost.
        NetTopologySuite.Geometries.Point centroid = GeometryOps.Polygon(vertices, null).Centroid;
        return new Vector3d(centroid.X, centroid.Y, 0.0);
    }

    private static Task<ToolOutcome> ExecuteLotLabeling(ToolContext context)
    {
        ToolArgs args = context.Args;
        Document document = context.Document;
        // An explicit 'quadra' argument resolves at most 500 entities; without it, every polyline
        // on the "quadra" layer is used.
        List<Entity> list = args.Has("quadra") ? args.Entities(document, "quadra", 500) : PolylinesOnLayer(document, "quadra").ToList<Entity>();
        if (list.Count == 0)
        {
            throw new ToolArgumentException("'quadra' selects no quadra");
        }
        // Only the exact value "first" sets this flag, and the flag also picks the default naming
        // direction on the next line.
        bool isRemainderFirst = args.OptionalString("last_lot") == "first";
        string? first = args.OptionalString("naming") ?? (isRemainderFirst ? "backward" : "forward");
        // Each group holds the block entity, its polygon, its outer sides as (polyline, vertices)
        // pairs and a direction vector, and BuildLotGroups orients them with 'frente', which
        // defaults to "north".
        List<(Entity q, Polygon quadra, List<ValueTuple<Polyline, List<Vector3d>>> outerSides, Vector3d direction)> q = BuildLotGroups(document, list, args.OptionalString("frente") ?? "north")
            .Select(group => (group.Item1, group.Item2, group.Item3, group.Item4))
            .ToList();
        List<LabelInput> labelRegions = new List<LabelInput>();
        global::System.Text.Json.Nodes.JsonArray jsonArray = new global::System.Text.Json.Nodes.JsonArray();
        for (int i = 0; i < q.Count; i++)
        {
            (Entity, Polygon, List<ValueTuple<Polyline, List<Vector3d>>>, Vector3d) tuple = q[i];
            Entity item = tuple.Item1;
            Polygon polygon = tuple.Item2;
            List<ValueTuple<Polyline, List<Vector3d>>> item2 = tuple.Item3;
            Vector3d item3 = tuple.Item4;
            // Naming by position means the order returned by BuildLotGroups decides which name
            // each block gets.
            string text = QuadraName(i, isRemainderFirst, first);
            global::System.Text.Json.Nodes.JsonArray jsonArray2 = new global::System.Text.Json.Nodes.JsonArray();
            Geometry allowed = BuildUsableArea(document, polygon, null);
            for (int j = 0; j < item2.Count; j++)
            {
                (Polyline, List<Vector3d>) obj = item2[j];
                Polyline item4 = obj.Item1;
                List<Vector3d> item5 = obj.Item2;
                // When the usable area is empty the street frontage is 0 and not measured, so the
                // lot is still listed.
                double num = (allowed.IsEmpty ? 0.0 : Subdivision.StreetFrontage(item5, allowed, item3));
                double num2 = GetEntityMeasure(item4);
                // Lot indices are 1-based within each block, so a block with three sides yields
                // lots 1, 2 and 3.
                labelRegions.Add(new LabelInput(item4, item5, num2, num, text, j + 1));
                jsonArray2.Add(new global::System.Text.Json.Nodes.JsonObject
                {
                    ["index"] = j + 1,
                    ["handle"] = JsonExtensions.ToInvariantString(item4.Handle),
                    ["front_m"] = FormatNumber(num2, 2),
                    ["street_frontage_m"] = FormatNumber(num, 2)
                });
            }
            jsonArray.Add(new global::System.Text.Json.Nodes.JsonObject
            {
                ["quadra"] = text,
                ["handle"] = JsonExtensions.ToInvariantString(item.Handle),
                ["lots"] = jsonArray2
            });
        }
        // This point is only reached when blocks exist, so an empty list here means no block had
        // an outer side.
        if (labelRegions.Count == 0)
        {
            return Task.FromResult(ToolOutcome.Warning("the selected quadras have no dimensioned outer side to subdivide along", "checking the quadras' contours"));
        }
        List<Entity> list2 = new List<Entity>();
        global::System.Text.Json.Nodes.JsonObject? jsonObject = null;
        // Any mode except the localized split-mode name, including the default "placement", writes
        // labels; split mode only reports the measurements.
        if ((args.OptionalString("mode") ?? "placement") != Localization.ToolStrings.SplitModeName())
        {
            // An explicit 'depth' overrides the document's default insert scale, and this value is
            // passed both to block labeling and to the lot label settings.
            double num3 = (args.OptionalDouble("depth") ?? BlockTools.GetDefaultInsertScale(document));
            EditorSession session = context.Session(new ScriptEditorUi());
            ITextMeasurer textMeasurer = session.TextMeasurer;
            using IDisposable defaults = session.UseEntityDefaults();
            using (Transaction transaction = document.StartTransaction(context.UndoName))
            {
                Layer targetLayer = document.Layers["C-DIVS-LOTE"];
                List<Polygon> lotPolygons = q.Select((t) => t.Item2).ToList();
                // Entities on C-DIVS-LOTE whose polygon equals one of these block polygons are
                // erased first, so running the tool again does not stack a second set of labels.
                transaction.Erase([.. document.CurrentSpace.Entities.Where((Entity entity) => entity.Layer == targetLayer && lotPolygons.Contains(PolygonOf(entity)))]);
                for (int k = 0; k < q.Count; k++)
                {
                    List<Polyline> list3 = q[k].Item3.Select((s) => s.Item1).ToList();
                    // The cast gives null when the block entity is not a Polyline.
                    list2.Add(JalteTia.Editor.Lots.QuadraLabeling.Label(document, transaction, textMeasurer, list3, q[k].Item1 as Polyline, QuadraName(k, isRemainderFirst, first), num3, 3.8, false));
                }
                List<LotLabelRequest> requests = labelRegions.Select((LabelInput region) =>
                {
                    (Polyline polyline, List<Vector3d> vertices, double front, double streetFrontage, string quadra, int index) = region;
                    // When the polyline yields no outline, the measured vertices are used, and the
                    // index is written with invariant culture, e.g. "3".
                    return new LotLabelRequest(LotOutline.FromPolyline(polyline) ?? new LotOutline(vertices), polyline, index.ToString(System.Globalization.CultureInfo.InvariantCulture), quadra);
                }).ToList();
                jsonObject = LotToolRegistry.SummarizeResults(LotLabeling.Label(document, transaction, textMeasurer, requests, LotToolRegistry.BuildLabelSettings(context, num3), null));
                // Nothing reaches the drawing unless this commit runs, and an exception before it
                // leaves the drawing unchanged.
                transaction.Commit();
            }
        }
        global::System.Text.Json.Nodes.JsonObject result = new global::System.Text.Json.Nodes.JsonObject
        {
            ["success"] = $"{q.Count} quadra(s) into {labelRegions.Count} lots" + ((jsonObject != null) ? " (numbering: " + (string?)jsonObject["success"] : "; mode: split lines only, nothing labeled"),
            ["quadra"] = jsonArray
        };
        if (jsonObject != null)
        {
            // The labeling summary's own success text has already been folded into the top-level
            // message, so it is dropped here.
            jsonObject.Remove("success");
            result[Localization.ToolStrings.LabelingKey()] = jsonObject;
            result["dimensions"] = ToJsonArray(list2);
            result[Localization.ToolStrings.ValidationKey()] = LotToolRegistry.ValidationReport(document);
        }
        return Task.FromResult(ToolOutcome.Json(result));
    }

    private static bool TouchesBoundaryOrZone(Polygon quadra, Geometry divisa, IEnumerable<ValueTuple<string, Entity, Geometry>> zones)
    {
        // The 0.05 distance counts near-touching as touching; a null boundary is skipped and only
        // the zones decide.
        return (divisa != null && quadra.Distance(divisa) < 0.05) ||
               zones.Any((tuple) => quadra.Distance(tuple.Item3) < 0.05);
    }

    private static bool AttributesFitWithin(
        Document document,
        JalteTia.Core.Text.ITextMeasurer textMeasurer,
        Insert insert,
        IReadOnlyList<JalteTia.Core.Geometry.Vector3d> slot,
        double tolerance)
    {
        // The method returns false at the first visible, non-blank attribute whose bounds cannot
        // be measured or whose grown bounds overlap the slot. Hidden or blank attributes are
        // ignored, so an insert without any returns true.
        foreach (AttributeReference attributeReference in insert.Attributes)
        {
            if (!attributeReference.IsHidden && !string.IsNullOrWhiteSpace(attributeReference.Value))
            {
                List<Vector3d>? list = AreaLabelTools.MeasureEntityBounds(document, textMeasurer, attributeReference);
                if (list is null || !PolygonMath.AreDisjoint(slot, OffsetQuad(list, tolerance)))
                {
                    return false;
                }
            }
        }
        return true;
    }

    private static double WrapToHalfPi(double angle)
    {
        // The angle is shifted by steps of π until it lies in a window about π wide around zero;
        // for example, 2.0 becomes 2.0 − π ≈ −1.142, so a direction and its reverse give the same
        // value.
        while (angle > 1.5707963277948966)
        {
            angle -= 3.141592653589793;
        }
        while (angle <= -1.5707963257948965)
        {
            angle += 3.141592653589793;
        }
        return angle;
    }

    /// <summary>Grow a four-corner slot by a tolerance along both of its edge directions; a degenerate edge falls back to the X or Y axis.</summary>
    private static List<Vector3d> OffsetQuad(List<Vector3d> corners, double tolerance)
    {
        // The corners must come in order with edges 0→1 and 0→3, and at least four are required.
        Vector3d vector3d = corners[1] - corners[0];
        Vector3d vector3d2 = corners[3] - corners[0];
        vector3d = ((vector3d.Length < 1E-12) ? new Vector3d(1.0, 0.0, 0.0) : (vector3d * (1.0 / vector3d.Length)));
        vector3d2 = ((vector3d2.Length < 1E-12) ? new Vector3d(0.0, 1.0, 0.0) : (vector3d2 * (1.0 / vector3d2.Length)));
        // For a unit square with corners (0,0),(1,0),(1,1),(0,1) and tolerance 0.1, the result is
        // (−0.1,−0.1),(1.1,−0.1),(1.1,1.1),(−0.1,1.1); a negative tolerance shrinks the quad.
        return
        [
            corners[0] - vector3d * tolerance - vector3d2 * tolerance,
            corners[1] + vector3d * tolerance - vector3d2 * tolerance,
            corners[2] + vector3d * tolerance + vector3d2 * tolerance,
            corners[3] - vector3d * tolerance + vector3d2 * tolerance
        ];
    }
}
