/*
 * Merges two or more selected closed outlines into one closed boundary and updates the area labels
 * inside them, all in one undoable transaction. RunBoundaryTool unions the outlines' polygons and
 * stops with a warning unless exactly one region results. It then collects the labels lying in
 * each original outline and rebuilds the first selected entity as the boundary, with corner arcs
 * restored. Each label is kept, erased or rewritten by ApplyTextReplacement, any holes are drawn
 * as separate polylines, and a JSON summary is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Scripting;
using Engineering = JalteTia.Assistant.Engineering;

namespace Subdivision2;

internal static partial class CoordinateTransformTool
{
    private static Task<ToolOutcome> RunBoundaryTool(ToolContext context)
    {
        ToolArgs args = context.Args;
        Document doc = context.Document;
        List<Entity> selected = args.Entities(doc, "entities", context.Limits.MaxEntitiesPerCall);
        if (selected.Count < 2)
            throw new ToolArgumentException("render_area needs at least 2 closed polylines to union.");
        List<List<Vector3d>> circuits = selected.Select(ExtractPolygonVertices).ToList();
        NetTopologySuite.Geometries.Geometry union = Engineering.GeometryOps.Union(circuits.Select(c => (NetTopologySuite.Geometries.Geometry)Engineering.GeometryOps.Polygon(c)));
        List<Engineering.PlanarRegion> regions = Engineering.GeometryOps.Regions(union);
        if (regions.Count != 1)
            return Task.FromResult(ToolOutcome.Warning($"union produced {regions.Count} disjoint regions — not a single slab; nothing drawn",
                "render_area needs the polylines to overlap or touch; a single-region result is required to emit the closed area boundary"));
        Engineering.PlanarRegion region = regions[0];
        ITextMeasurer measurer = context.Session(new ScriptEditorUi()).TextMeasurer;
        // Entities are matched by identity, so labels that are themselves selected are skipped,
        // whatever equality the entity types define.
        HashSet<Entity> selectedSet = new(selected, ReferenceEqualityComparer.Instance);
        List<List<Entity>> enclosed = circuits.Select(_ => new List<Entity>()).ToList();
        foreach (Entity entity in doc.CurrentSpace.Entities)
        {
            // Only Text, MText and block inserts carrying at least one attribute are treated as
            // labels; everything else, and any selected entity, is skipped.
            if (selectedSet.Contains(entity) || entity is not (Text or MText) && !(entity is Insert ins && ins.Attributes is { Count: > 0 }))
                continue;
            Vector3d pt = GetEntityAnchor(entity, doc, measurer);
            // A label in the overlap of several outlines is assigned to the first outline in
            // selection order that contains its anchor.
            int hit = circuits.FindIndex(c => PolygonMath.IsPointInPolygon(c, pt));
            if (hit >= 0)
                enclosed[hit].Add(entity);
        }
        string mode = args.OptionalString("bndPolyAttMode") ?? "Retain";
        int firstWithText = enclosed.FindIndex(e => e.Count > 0);
        // The shell is reversed when its signed area is negative, so it always has positive
        // winding before arcs are reapplied.
        List<Vector3d> shell = [.. region.Shell];
        if (PolygonMath.SignedArea(shell) < 0)
            shell.Reverse();
        // Arcs are taken from every selected polyline, not just the first, and are handed to
        // WithArcs together with the shell.
        IReadOnlyList<Engineering.CornerArc> corners = [.. selected.OfType<Polyline>().SelectMany(p => Engineering.Subdivision.Arcs(p.Vertices))];
        List<PolylineVertex> decorated = Engineering.Subdivision.WithArcs(shell, corners);
        Polyline outline = new(selected[0].Layer) { IsClosed = true };
        outline.Vertices.AddRange(decorated);
        // The area is measured on the arc-decorated outline; this value feeds the labels, the
        // message and the JSON.
        double shellArea = EntityMeasure.PolylineArea(outline);
        List<Entity> folded = [];
        List<Entity> absorbed = [];
        // The transaction is disposed in the finally block whether or not Commit was reached, so
        // an exception leaves it uncommitted.
        Transaction transaction = doc.StartTransaction(context.UndoName);
        try
        {
            Entity target = selected[0];
            // A 2D polyline is edited in place and keeps its handle; any other entity gets a new
            // polyline carrying its common properties. In that case target is reassigned, so the
            // reported handle is the replacement's.
            if (target is Polyline polyline && !polyline.Is3D)
            {
                transaction.Modify(polyline);
                polyline.Vertices.Clear();
                polyline.Vertices.AddRange(decorated);
                polyline.IsClosed = true;
            }
            else
            {
                Polyline converted = CurveFactory.CopyCommon(target, new Polyline(target.Layer) { IsClosed = true });
                converted.Vertices.AddRange(decorated);
                target = transaction.Replace(target, converted);
            }
            // Only the first selection survives; every other selected outline is erased.
            transaction.Erase([.. selected.Skip(1)]);
            for (int i = 0; i < circuits.Count; i++)
                foreach (Entity entity in enclosed[i])
                {
                    // "Retain" keeps every label and "Delete" drops every label. Any other value
                    // keeps only the labels of the first outline that has any; with labels in
                    // outlines 1 and 2 but none in 0, only outline 1's survive.
                    bool keep = mode == "Retain" || (mode != "Delete" && i == firstWithText);
                    if (!keep) { folded.Add(entity); continue; }
                    // When attachDisplayValue is false, kept labels stay in place unchanged and
                    // are not counted as absorbed.
                    if (!args.Bool("attachDisplayValue", true)) continue;
                    // The outline's own area is passed along with the merged area so the old
                    // figure can be found and replaced by the new one.
                    if (ApplyTextReplacement(transaction, entity, PolygonMath.Area(circuits[i]), shellArea, measurer))
                        absorbed.Add(entity);
                }
            if (folded.Count > 0) transaction.Erase(folded);
            // Each hole is wrapped as a region with no holes of its own, so each becomes one
            // closed polyline drawn relative to target.
            List<Polyline> holeCircuits = region.Holes.Count > 0
                ? CreatePolylinesFromRegions(context, transaction, region.Holes.Select(hole => new Engineering.PlanarRegion(hole, [])), target)
                : [];
            transaction.Commit();
            JsonObject result = new()
            {
                ["boundary"] = global::Schemas.JsonExtensions.ToInvariantString(target.Handle),
                ["area"] = FormatLength(shellArea),
                ["explicitAreaRecorded"] = global::Schemas.JsonExtensions.RoundForJson(shellArea),
                ["consumedPolylines"] = region.Shell.Count,
                ["attributesDeleted"] = EntitiesToJson(folded),
                ["attributesFolded"] = EntitiesToJson(absorbed),
            };
            result["message"] = $"{selected.Count} polylines solved into one closed area boundary {Schemas.JsonExtensions.ToInvariantString(target.Handle)} " +
                $"({FormatLength(shellArea)} m²).{(absorbed.Count > 0 ? $" Area, length, chainage and marker updated for {absorbed.Count} folded attribute(s)." : "")}";
            if (holeCircuits.Count > 0)
                result["holePolylines"] = $"Drew {holeCircuits.Count} hole polyline(s): {string.Join(", ", holeCircuits.Select(h => global::Schemas.JsonExtensions.ToInvariantString(h.Handle)))}";
            return Task.FromResult(ToolOutcome.Json(result));
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Returns true only if something was rewritten; the caller counts those entities as folded.
    /// </summary>
    private static bool ApplyTextReplacement(Transaction transaction, Entity entity, double localArea, double wholeArea, ITextMeasurer measurer)
    {
        switch (entity)
        {
            case Insert insert:
                bool any = false;
                foreach (AttributeReference attribute in insert.Attributes)
                {
                    // Attributes whose tag does not contain "area", ignoring case, are left
                    // unchanged.
                    if (!attribute.Tag.Contains("area", StringComparison.OrdinalIgnoreCase) && !attribute.Tag.Contains("vArea", StringComparison.OrdinalIgnoreCase)) continue;
                    // The value is chosen in three steps. ReplaceNumberNear is tried first; if it
                    // gives null, the first NumberPattern match is swapped for the merged area,
                    // formatted with that match's precision, keeping the text around it. If
                    // nothing matches, the whole value becomes the formatted merged area.
                    string updated = ReplaceNumberNear(attribute.Value, localArea, wholeArea) ?? (NumberPattern().Match(attribute.Value) is { Success: true } number
                        ? string.Concat(attribute.Value.AsSpan(0, number.Index), FormatWithSamplePrecision(number.Value, wholeArea), attribute.Value.AsSpan(number.Index + number.Length))
                        : FormatLength(wholeArea));
                    // Modify is recorded once per insert, before its first attribute change.
                    if (!any) transaction.Modify(insert);
                    attribute.Value = updated;
                    attribute.UpdateInsertPointFromAlignment(measurer);
                    any = true;
                }
                return any;
            case Text text when ReplaceNumberNear(text.Value, localArea, wholeArea) is { } updatedText:
                transaction.Modify(text);
                text.Value = updatedText;
                text.UpdateInsertPointFromAlignment(measurer);
                return true;
            // Unlike Text, MText is not realigned after its value changes.
            case MText mtext when ReplaceNumberNear(mtext.Value, localArea, wholeArea) is { } updatedMText:
                transaction.Modify(mtext);
                mtext.Value = updatedMText;
                return true;
        }
        return false;
    }

    [GeneratedRegex(@"\d+")]
    private static partial Regex DigitPattern();
}
