/*
 * Checks a block subdivision drawing and returns a JSON result describing the problems it finds.
 * Parcels and easements are read as closed polylines from their layers and turned into polygons.
 * Each parcel is then tested for minimum area, build-zone access, frontage, depth and overlap with
 * excluded lots, and parcel pairs are tested against each other. More findings come from
 * floor-block labels, easement coverage, ValidateSubdivision, an optional site breakdown and an
 * optional annotation report, all gathered in one findings array. At the end the findings are
 * counted by type, trimmed to a sample unless full output is requested, and summarised in a
 * message.
 */
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Overlay;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor.Scripting;
using Vector3d = JalteTia.Core.Geometry.Vector3d;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    /// <summary>
    /// includeFindings decides whether every finding is copied into the result or at most 8 per
    /// type. Throws ToolArgumentException when the parcel layer yields no usable closed polyline.
    /// </summary>
    internal static JsonObject RunSubdivisionCheck(ToolContext c, ToolArgs a, bool includeFindings)
    {
        Document doc = c.Document;
        PlanningParameters vp = ApplyLotArguments(c, null);
        // The site polygon exists only when a "site" argument is given. Without it no overlapping
        // lots are collected, the boundary-touch test sees no boundary, and the breakdown is
        // skipped.
        Polygon? site = a.Has("site") ? BuildValidPolygon(ReadClosedVertices(ResolveSingleEntity(c, "site"))) : null;

        // Each parcel keeps its polyline, vertices and polygon together. The handle is used in
        // messages, the vertices for frontage and depth, and the polygon for overlay tests.
        // Polygons of 0.5 m² or less are dropped as slivers.
        List<(Polyline pl, List<Vector3d> pts, Polygon poly)> parcels = PolylinesOnLayer(doc, a.OptionalString("parcelLayer") ?? StringTable.DefaultParcelLayer())
            .Select(p => (pl: p, pts: ReadClosedVertices(p)))
            .Select(t => (t.pl, t.pts, poly: BuildValidPolygon(t.pts)))
            .Where(t => t.poly.Area > 0.5).ToList();
        // Easements are filtered with the same 0.5 m² threshold. If the easement list is empty,
        // the access, frontage, depth and exclusion checks below are skipped entirely.
        List<(Polyline pl, Polygon poly)> easements = PolylinesOnLayer(doc, a.OptionalString("easementLayer") ?? StringTable.DefaultEasementLayer())
            .Select(p => (pl: p, poly: BuildValidPolygon(ReadClosedVertices(p))))
            .Where(t => t.poly.Area > 0.5).ToList();
        // An empty easement layer is not an error; only an empty parcel list stops the check.
        if (parcels.Count == 0)
        {
            throw new ToolArgumentException("No closed polyline is on the parcel layer.");
        }

        JsonArray findings = new();
        // Each exclusion carries a parcel handle string, which is later used as the key for its
        // label in the overlap message.
        List<(string ParcelHandle, Entity Entity, Geometry Geometry)> exclusions = site == null ? new() : FindOverlappingLots(doc, site);
        Geometry? siteBoundary = site?.Boundary;
        // Keyed by polyline instance (reference equality), so each build zone's usable area is
        // computed once even when several parcels share that zone.
        Dictionary<Entity, Geometry> clearanceCache = new(ReferenceEqualityComparer.Instance);
        // A parcel's build zone is the first easement that overlaps it by more than 0.001 m². When
        // none does, both tuple fields are null.
        foreach ((Polyline pl, List<Vector3d> pts, Polygon poly) in parcels)
        {
            (Polyline? Build, Polygon? Poly) build = easements.FirstOrDefault(b => b.poly.Intersection(poly).Area > 0.001);
            // The 0.001 tolerance keeps a parcel measuring 599.9995 m² from being flagged against
            // a 600 m² limit.
            double pa = GetEntityMeasure(pl);
            if (pa < vp.AreaMin - 0.001)
            {
                AddLotJson("UNDERSIZE", new SingleItemSequence<Entity>(pl), $"{StringTable.ParcelPrefix()}{JsonExtensions.ToInvariantString(pl.Handle)} area {FormatNumber(pa, 2)} m² < limit {FormatNumber(vp.AreaMin, 2)} m².", StringTable.UndersizeHint());
            }

            if (easements.Count > 0)
            {
                if (build.Build == null)
                {
                    AddLotJson("NO_BUILD_AREA", new SingleItemSequence<Entity>(pl), StringTable.ParcelPrefix() + JsonExtensions.ToInvariantString(pl.Handle) + " no free easement/build zone found.", StringTable.NoBuildAreaHint());
                }
                else
                {
                    if (!clearanceCache.TryGetValue(build.Build, out Geometry? cl))
                    {
                        // The usable area depends only on the zone polygon and the site boundary,
                        // which is why it can be cached per zone.
                        cl = BuildUsableArea(doc, build.Poly!, siteBoundary);
                        clearanceCache[build.Build] = cl;
                    }

                    // The zone's main direction serves as the street normal. Frontage is forced to
                    // 0 when the usable area is empty, so such parcels fall into NO_ACCESS.
                    Vector3d normal = Subdivision.MainDirection(build.Poly!);
                    double fr = cl.IsEmpty ? 0 : Subdivision.StreetFrontage(pts, cl, normal);
                    // Frontage under 0.001 counts as no contact at all and produces NO_ACCESS
                    // instead of BAD_FRONT. Otherwise the same 0.001 tolerance as the area check
                    // applies to the frontage minimum.
                    if (fr < 0.001)
                    {
                        AddLotJson("NO_ACCESS", new SingleItemSequence<Entity>(pl), StringTable.ParcelPrefix() + JsonExtensions.ToInvariantString(pl.Handle) + " does not reach the clearance zone.", StringTable.NoAccessHint());
                    }
                    else if (fr < vp.FrontMin - 0.001)
                    {
                        AddLotJson("BAD_FRONT", new SingleItemSequence<Entity>(pl), $"{StringTable.ParcelPrefix()}{JsonExtensions.ToInvariantString(pl.Handle)} access / front {FormatNumber(fr, 2)} m < {FormatNumber(vp.FrontMin, 2)} m.", StringTable.BadFrontHint());
                    }

                    // Depth is checked only when a required depth is set, the parcel has access,
                    // touches neither the site boundary nor an excluded lot, and carries no
                    // handoff app data.
                    if (vp.Depth > 0 && fr >= 0.001 && !TouchesBoundaryOrZone(poly, siteBoundary, exclusions) && ((Entity)pl).GetAppData(StringTable.LotHandoffKey()) == null)
                    {
                        Vector3d axis = Subdivision.Perp(normal);
                        // Depth is the spread of the vertices projected onto the axis
                        // perpendicular to the normal. For example, projections 2, 5 and 32 give a
                        // depth of 30.
                        double eDepth = pts.Max(p => Vector3d.Dot(p, axis)) - pts.Min(p => Vector3d.Dot(p, axis));
                        // The allowed deviation scales with the required depth: with a required
                        // depth of 30 and SnapTolerance 0.1, anything from 27 to 33 passes.
                        if (Math.Abs(eDepth - vp.Depth) > SnapTolerance * vp.Depth)
                        {
                            AddLotJson("DEPTH", new SingleItemSequence<Entity>(pl), $"{StringTable.ParcelPrefix()}{JsonExtensions.ToInvariantString(pl.Handle)} depth {FormatNumber(eDepth, 2)} m vs required {FormatNumber(vp.Depth, 2)} m ±10% (staircase {FormatNumber(10d, 0)} m).", StringTable.DepthHintPrefix() + FormatNumber(vp.Depth, 2) + StringTable.DepthHintSuffix());
                        }
                    }

                    // Every excluded lot overlapping the parcel by more than 0.01 m² adds its own
                    // finding, which lists both handles.
                    foreach ((string excH, Entity ex, Geometry g) in exclusions)
                    {
                        if (g.Intersection(poly).Area > 0.01)
                        {
                            AddLotJson("CLEARANCE_HIT", new ReadOnlyArray<Entity>(new Entity[] { pl, ex }), $"{StringTable.ParcelPrefix()}{JsonExtensions.ToInvariantString(pl.Handle)} overlaps {categoryLabels[excH]} by {FormatNumber(g.Intersection(poly).Area, 2)} m².", StringTable.ClearanceHitHint());
                        }
                    }
                }
            }
        }

        // Each unordered pair is tested once because j starts after i. The cheap envelope test
        // runs first, so the overlay is computed only for bounding boxes that meet.
        for (int i = 0; i < parcels.Count; i++)
        {
            for (int j = i + 1; j < parcels.Count; j++)
            {
                if (parcels[i].poly.EnvelopeInternal.Intersects(parcels[j].poly.EnvelopeInternal) && GeometryOps.Overlay(parcels[i].poly, parcels[j].poly, SpatialFunction.Intersection).Area > 0.01)
                {
                    AddLotJson("OVERLAP", new ReadOnlyArray<Entity>(new Entity[] { parcels[i].pl, parcels[j].pl }), $"{StringTable.OverlapPrefix()}{JsonExtensions.ToInvariantString(parcels[i].pl.Handle)} ∩ {JsonExtensions.ToInvariantString(parcels[j].pl.Handle)}{StringTable.OverlapSuffix()}", StringTable.OverlapHint());
                }
            }
        }

        // Floor-label checks run only when the drawing defines the floor block.
        BlockDefinition? ko = doc.Blocks[StringTable.FloorBlockName()];
        if (ko != null)
        {
            JalteTia.Core.Text.ITextMeasurer tm = c.Session(new ScriptEditorUi()).TextMeasurer;
            // The allowed height is half of insert scale times paper scale; for example, scale 1
            // and paper scale 100 give 50.
            double h = 0.5 * BlockTools.GetDefaultInsertScale(doc) * AnnotationExport.GetPaperScale(doc);
            foreach (Insert ins in doc.CurrentSpace.Entities.OfType<Insert>().Where(i => i.Layer.Name == StringTable.FloorLayerName() && i.Block == ko))
            {
                // The host is the first parcel whose polygon covers the insert point. Inserts
                // outside every parcel are skipped, because host.Build is then null.
                NetTopologySuite.Geometries.Point insP = GeometryOps.Point(ins.InsertPoint);
                (Polyline? Build, List<Vector3d>? PA, Polygon? Poly) host = parcels.FirstOrDefault(p => p.poly.Covers(insP));
                if (host.Build != null && !AttributesFitWithin(doc, tm, ins, host.PA!, h))
                {
                    AddLotJson("FLOOR_OVERFLOW", new ReadOnlyArray<Entity>(new Entity[] { ins, host.Build }), $"DEBUG_FLOOR_{JsonExtensions.ToInvariantString(host.Build.Handle)} overflows surface / step height {FormatNumber(0.5, 1)} m at/after the host parcel edge.", StringTable.FloorOverflowHint());
                }
            }
        }

        foreach ((Polyline blt, Polygon bpoly) in easements)
        {
            // Parcels covering the easement's interior point are treated as its pieces. The
            // uncovered remainder is the easement measure minus their summed areas.
            List<(Polyline pl, List<Vector3d> pts, Polygon poly)> hl = parcels.Where(pp => pp.poly.Covers(bpoly.InteriorPoint)).ToList();
            double di = GetEntityMeasure(blt) - hl.Sum(pp => pp.poly.Area);
            // Example: an easement of 1200 m² with parcels of 800 and 390 m² leaves 10 m², which
            // exceeds 1.0 and is flagged. Easements with no covering parcel are not flagged.
            if (hl.Count > 0 && di > 1.0)
            {
                AddLotJson("PIETRO_PRZERWANE", new SingleItemSequence<Entity>(blt), $"{StringTable.EasementSplitPrefix()}{JsonExtensions.ToInvariantString(blt.Handle)}{StringTable.EasementSplitMiddle()}{FormatNumber(di, 2)}{StringTable.EasementSplitSuffix()}", StringTable.EasementSplitHint());
            }
        }

        JsonObject res = new()
        {
            ["parcelsOnNEW"] = parcels.Count,
            ["easementsOnEW"] = easements.Count,
        };

        // ValidateSubdivision reuses the geometry and clearance cache built above and may write
        // into res. A located issue gets its point attached to the finding that AddLotJson has
        // just appended, which is always the last element.
        MeasureContext ctx = new MeasureContext(doc, c.Session(new ScriptEditorUi()).TextMeasurer, vp, site, parcels.Select(t => (t.pl, t.pts, t.poly)).ToList(), easements.Select(t => (t.pl, t.poly)).ToList(), exclusions, clearanceCache);
        foreach (ReportIssue issue in ValidateSubdivision(ctx, res))
        {
            AddLotJson(issue.Type, issue.Handles, issue.Message, issue.Hint);
            if (issue.Location is Vector3d point)
            {
                ((JsonObject)findings[findings.Count - 1]!)[StringTable.PointKey()] = JsonExtensions.ToJsonArray(point);
            }
        }

        if (site != null)
        {
            (List<AllocationLine> Lines, double Total, List<string> Warnings, double Share) breakdown = CalculateBreakdown(doc, site, vp);
            res[StringTable.BreakdownValueKey()] = FormatNumber(breakdown.Share, 2);
            foreach (string warning in breakdown.Warnings)
            {
                findings.Add(new JsonObject { ["type"] = StringTable.BreakdownWarningType(), ["handles"] = new JsonArray(), [StringTable.GetString181()] = warning, [StringTable.HintKey()] = StringTable.BreakdownWarningHint() });
            }
        }

        // By default the report is built only when a site is given. When built, it is requested
        // with every valid check.
        if (a.Bool(StringTable.ReportOptionKey(), site != null))
        {
            JsonObject report = AnnotationExport.BuildReport(c, new ToolArgs(new JsonObject { [StringTable.ReportChecksKey()] = new JsonArray(AnnotationExport.ValidOptions.Select(o => (JsonNode)o).ToArray()) }));
            JsonObject checks = report[StringTable.ReportResultsKey()] as JsonObject ?? new JsonObject();
            foreach ((string checkName, JsonNode? checkNode) in checks)
            {
                JsonArray items = checkNode?[StringTable.ReportItemsKey()] as JsonArray ?? new JsonArray();
                List<JsonObject> itemList = items.OfType<JsonObject>().ToList();
                // The stated count may exceed the listed items; the extra entries get a default
                // message, an empty handle list and no point.
                int itemCount = (int?)checkNode?[StringTable.ReportCountKey()] ?? itemList.Count;
                for (int k = 0; k < itemCount; k++)
                {
                    JsonObject? item = k < itemList.Count ? itemList[k] : null;
                    JsonObject entry = new();
                    entry["type"] = StringTable.ReportCheckTypePrefix() + checkName;
                    entry["handles"] = item?["handles"]?.DeepClone() ?? new JsonArray();
                    entry[StringTable.GetString181()] = (string?)item?[StringTable.ReportTextKey()] ?? StringTable.ReportDefaultMessagePrefix() + checkName + StringTable.ReportDefaultMessageSuffix();
                    JsonObject? hintObject = item?[StringTable.HintKey()] as JsonObject;
                    // A hint may be an object, in which case its text field is taken, or a plain
                    // string; when it is missing the default hint is used.
                    entry[StringTable.HintKey()] = hintObject == null
                        ? (string?)item?[StringTable.HintKey()] ?? StringTable.ReportDefaultHint()
                        : (string?)hintObject[StringTable.HintTextKey()];
                    JsonNode? itemPoint = item?[StringTable.PointKey()];
                    if (itemPoint != null)
                    {
                        entry[StringTable.PointKey()] = itemPoint.DeepClone();
                    }

                    findings.Add(entry);
                }
            }

            res[StringTable.ReportSummaryKey()] = report[StringTable.ReportSummaryKey()]?.DeepClone();
        }

        JsonObject byType = new();
        JsonArray listed = new();
        // Findings without a type are grouped under an empty key.
        foreach (IGrouping<string, JsonObject> group in findings.OfType<JsonObject>().GroupBy(f => (string?)f["type"] ?? string.Empty))
        {
            byType[group.Key] = group.Count();
            // byType counts every finding in the group, while only the first 8 per type are listed
            // unless includeFindings is true.
            foreach (JsonObject f in group.Take(includeFindings ? int.MaxValue : 8))
            {
                listed.Add(f.DeepClone());
            }
        }

        // ok and findingsCount reflect all findings, not just the ones listed.
        res[StringTable.OkKey()] = findings.Count == 0;
        res["findingsCount"] = findings.Count;
        res[StringTable.CountsByTypeKey()] = byType;
        res["findings"] = listed;
        res[StringTable.DepthKey()] = FormatNumber(vp.Depth, 2);
        // Without findings the message restates the limits used, with a different wording when
        // there are no easements. Otherwise it gives the total count and a per-type breakdown.
        res[StringTable.GetString181()] = findings.Count <= 0
            ? easements.Count != 0
                ? $"No errors detected via {parcels.Count} parcels / {easements.Count}{StringTable.CleanSummaryTail()}{FormatNumber(vp.AreaMin, 2)}{StringTable.CleanSummaryFront()}{FormatNumber(vp.FrontMin, 2)}{StringTable.CleanSummaryEnd()}"
                : $"No errors detected via {parcels.Count}{StringTable.NoEasementsSummary()}{FormatNumber(vp.AreaMin, 2)}{StringTable.NoEasementsSummaryEnd()}"
            : $"{findings.Count}{StringTable.IssuesSummaryMiddle()}{string.Join(StringTable.GetString205(), byType.Select(kv => $"{kv.Key}: {kv.Value}"))}{StringTable.IssuesSummaryEnd()}";

        return res;

        // Appends to the findings array captured from the enclosing method, writing entity handles
        // as invariant strings in the order given.
        void AddLotJson(string type, IEnumerable<Entity> entities, string msg, string hint)
        {
            JsonArray handles = new(entities.Select(e => (JsonNode)JsonExtensions.ToInvariantString(e.Handle)).ToArray());
            findings.Add(new JsonObject { ["type"] = type, ["handles"] = handles, [StringTable.GetString181()] = msg, [StringTable.HintKey()] = hint });
        }
    }
}
