/*
 * Lays out a street axis across a site and resolves overlapping lot outlines. BuildSetbackLayout
 * validates the widths, subtracts existing lots from the site, and erases the recorded plan axis
 * nearest the open area. It then cuts a line through the open area at right angles to the plan
 * angle, optionally reserves a strip or plaza, and draws axis, street and label entities in one
 * transaction committed at the end. MergeOverlappingParcels compares lot polylines inside a region
 * pair by pair, trims or removes overlapping ones in memory, and only opens a transaction to
 * rewrite them when something changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Operation.Overlay;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Scripting;
using Geometry = NetTopologySuite.Geometries.Geometry;
using LineString = NetTopologySuite.Geometries.LineString;
using Point = NetTopologySuite.Geometries.Point;
using Polygon = NetTopologySuite.Geometries.Polygon;

namespace Subdivision2;

internal static partial class PolylineTools
{
    private static AxisPlan BuildSetbackLayout(
        ToolContext context, Polygon site, JsonObject plan, ToolArgs args,
        string mode, PlanningParameters settings)
    {
        Document document = context.Document;
        // A non-positive axis width fails before any document state is read or changed.
        double axisWidth = args.Double(StringTable.GetString232(), 0.0);
        if (axisWidth <= 0.0)
            throw new ToolFailureException(StringTable.SetbackErrorCode(), StringTable.AxisWidthInvalid());

        double medianWidth = args.Double(StringTable.MedianWidthKey(), 0.0);
        // The median must lie in [0, axisWidth): with width 20, a median of 19.99 passes while 20
        // or -1 fails.
        if (medianWidth < 0.0 || medianWidth >= axisWidth)
            throw new ToolFailureException(StringTable.SetbackErrorCode(), StringTable.MedianWidthInvalid());

        string label = args.OptionalString(StringTable.GetString246()) ?? StringTable.DefaultAxisLabel();
        // The plan angle is in degrees; 90 gives direction (0,1), so the normal is (-1,0).
        double angle = ReadNumber(plan[StringTable.AngleKey()]);
        Vector3d direction = new(
            Math.Cos(angle * Math.PI / 180.0),
            Math.Sin(angle * Math.PI / 180.0), 0.0);
        // The normal is the direction turned a quarter turn counterclockwise, and the new axis
        // runs along this normal, not along the direction.
        Vector3d normal = new(-direction.Y, direction.X, 0.0);
        // Only lots off layer "0" count as occupied ground.
        List<Geometry> lots = (from item in BlockSubdivisionTool.FindOverlappingLots(document, site)
                               where item.Item2.Layer.Name != "0"
                               select item.Item3).ToList();
        // With no qualifying lots the open area is the whole site; otherwise it is the site minus
        // their union.
        Geometry open = lots.Count > 0 ? GeometryOps.Overlay(site, GeometryOps.Union(lots), SpatialFunction.Difference) : site;
        Vector3d referencePoint = new(open.Centroid.X, open.Centroid.Y, 0.0);
        // The handle map is built before any erasure so that handles stored in the plan still
        // resolve below.
        Dictionary<ulong, Entity> entitiesByHandle = document.CurrentSpace.Entities.ToDictionary(entity => entity.Handle);
        // Among plan axes whose handle resolves to an entity, the one whose line centroid lies
        // nearest the open area's centroid is chosen; when none resolves, the default tuple leaves
        // Entity null.
        JsonArray axes = plan[StringTable.AxesKey()] as JsonArray ?? new JsonArray();
        (JsonObject Entry, Entity Entity) current = (from entry in axes.OfType<JsonObject>()
                                                     where entry[StringTable.HandleKey()] is JsonNode node && entitiesByHandle.ContainsKey(ToolArgs.ParseHandle(node.ToString()))
                                                     select (Entry: entry, Entity: entitiesByHandle[ToolArgs.ParseHandle(entry[StringTable.HandleKey()]!.ToString())]))
                                                    .OrderBy(item =>
                                                    {
                                                        Point centroid = CoordinateTransformTool.ToLineGeometry(item.Entity).Centroid;
                                                        return (new Vector3d(centroid.X, centroid.Y, 0.0) - referencePoint).Length;
                                                    })
                                                    .FirstOrDefault();
        Vector3d anchor = referencePoint;
        // Commit is only reached at the end, so any failure thrown below leaves the method without
        // committing.
        EditorSession session = context.Session(new ScriptEditorUi());
        using IDisposable defaults = session.UseEntityDefaults();
        using Transaction transaction = document.StartTransaction(context.UndoName);
        // When an earlier axis exists, its centroid becomes the anchor so the new axis lands where
        // the old one was.
        if (current.Entity != null)
        {
            Point centroid = CoordinateTransformTool.ToLineGeometry(current.Entity).Centroid;
            anchor = new Vector3d(centroid.X, centroid.Y, 0.0);
            transaction.Erase(current.Entity, null);
            // Entries without a Handles array fall back to their single Handle; handles that no
            // longer resolve are skipped.
            JsonArray? handles = current.Entry[StringTable.HandlesKey()] as JsonArray;
            if (handles == null)
            {
                handles = new JsonArray();
                handles.Add(current.Entry[StringTable.HandleKey()]?.DeepClone());
            }

            foreach (string handle in handles.Select(node => node?.ToString()).OfType<string>())
            {
                if (entitiesByHandle.TryGetValue(ToolArgs.ParseHandle(handle), out Entity? extra))
                    transaction.Erase(extra, null);
            }
        }

        // The reach equals the envelope perimeter, so the probe clears the site from any anchor
        // inside the envelope: a 100 by 40 site gives reach 280 and a probe 560 long.
        double reach = (site.EnvelopeInternal.Width + site.EnvelopeInternal.Height) * 2.0;
        LineString probe = GeometryOps.Line(new ReadOnlyArray<Vector3d>(new[] { anchor - normal * reach, anchor + normal * reach }));
        Geometry crossing = GeometryOps.Overlay(probe, open, SpatialFunction.Intersection);
        Point anchorPoint = new(anchor.X, anchor.Y);
        // The open area may split the probe into several pieces; the piece nearest the anchor
        // wins, ties go to the longer one, non-line pieces are ignored, and no piece at all is a
        // failure.
        LineString cutLine = Enumerable.Range(0, crossing.NumGeometries)
                .Select(index => crossing.GetGeometryN(index))
                .OfType<LineString>()
                .OrderBy(line => line.Distance(anchorPoint))
                .ThenByDescending(line => line.Length)
                .FirstOrDefault() ?? throw new ToolFailureException(StringTable.SetbackErrorCode(), StringTable.AxisMissingMessage());
        // The envelope test is a cheap filter before the exact intersection test.
        List<Geometry> streets = BlockSubdivisionTool.GetNamedGeometries(document)
                .Where(item => item.Item2.EnvelopeInternal.Intersects(cutLine.EnvelopeInternal))
                .Select(item => item.Item2)
                .Where(geometry => geometry.Intersects(cutLine))
                .ToList();
        // The origin is the centroid of the street crossing nearest the anchor, falling back to
        // the cut line's centroid when no street crosses.
        Vector3d? crossingPoint = streets
                .Select(geometry => geometry.Intersection(cutLine))
                .Where(geometry => !geometry.IsEmpty)
                .Select(geometry => geometry.Centroid)
                .OrderBy(point => point.Distance(anchorPoint))
                .Select(point => (Vector3d?)new Vector3d(point.X, point.Y, 0.0))
                .FirstOrDefault();
        Vector3d origin = crossingPoint ?? new Vector3d(cutLine.Centroid.X, cutLine.Centroid.Y, 0.0);
        // The axis is the unit vector from start to end; the 1e-9 floor avoids dividing by zero
        // for a degenerate line.
        Vector3d axis = new(cutLine.EndPoint.X - cutLine.StartPoint.X, cutLine.EndPoint.Y - cutLine.StartPoint.Y, 0.0);
        axis *= 1.0 / Math.Max(1e-9, axis.Length);
        Geometry? reserved = null;
        Polyline? plazaOutline = null;
        string? warning = null;
        // By default the whole cut line is drawn; only a placed plaza replaces this list.
        List<LineString> segments = [cutLine];
        // A strip that cannot be placed produces a warning, but the axis is still drawn; any other
        // mode reserves nothing and warns nothing.
        if (mode == StringTable.StripMode())
        {
            reserved = BuildStreetBlock(context, transaction, site, origin, axisWidth, settings, streets);
            if (reserved == null)
                warning = StringTable.StripNotPlacedMessage();
        }
        else if (mode == StringTable.PlazaMode())
        {
            (Polygon, Geometry)? fitted = TryFitGreenStrip(site, cutLine, origin, axis, settings);
            if (fitted.HasValue)
            {
                (Polygon plaza, Geometry area) = fitted.GetValueOrDefault();
                // Each region of the fitted area is drawn as a closed outline on the plaza area
                // layer.
                Layer areaLayer = ToolCatalog3.ResolveLayer(context, transaction, StringTable.PlazaAreaLayer());
                foreach (PlanarRegion region in GeometryOps.Regions(area))
                    transaction.Add(CreateClosedPolyline(areaLayer, region.Shell), null);

                // The shell's last coordinate repeats the first, so SkipLast(1) avoids a doubled
                // vertex in the closed polyline.
                plazaOutline = CreateClosedPolyline(
                    ToolCatalog3.ResolveLayer(context, transaction, StringTable.PlazaOutlineLayer()),
                    plaza.Shell.Coordinates.Select(coordinate => new Vector3d(coordinate.X, coordinate.Y, 0.0)).SkipLast(1));
                transaction.Add(plazaOutline, null);
                reserved = area;
                // The axis is split around the plaza, and pieces of 1 unit or less are discarded.
                // If every piece is dropped, no axis line is drawn and the label step below is
                // skipped.
                segments = [.. ExtractLineStrings(GeometryOps.Overlay(cutLine, plaza, SpatialFunction.Difference)).Where(line => line.Length > 1.0)];
                // Every entity overlapping the plaza is erased, with no exemptions.
                EraseOverlappingEntities(context, transaction, plaza, Array.Empty<Entity>());
            }
            else
                warning = StringTable.PlazaNotPlacedMessage();
        }

        Layer axisLayer = ToolCatalog3.ResolveLayer(context, transaction, StringTable.AxisLayer());
        List<Polyline> axisLines = [];
        foreach (LineString segment in segments)
        {
            // Each remaining segment becomes its own lightweight polyline, and its line type is
            // applied with the axis width.
            Polyline polyline = new(axisLayer, PolylineKind.Lightweight);
            polyline.Vertices.AddRange(segment.Coordinates.Select(c => new PolylineVertex(new Vector3d(c.X, c.Y, 0.0))));
            transaction.Add(polyline, null);
            CadToolSet.ApplyLineType(context, transaction, polyline, axisWidth, null);
            axisLines.Add(polyline);
        }

        // Streets are built from the full cut line, not the split segments, with the reserved area
        // passed along.
        CreateStreetPolylines(context, transaction, site, cutLine, medianWidth, settings.StreetWidth, streets, reserved);
        if (label.Trim().Length > 0 && segments.Count > 0)
        {
            LineString longest = segments.MaxBy(line => line.Length)!;
            // The label sits at the middle of one carriageway: for width 20 and median 4 the
            // offset is 2 + 16/4 = 6; with no median it stays on the axis.
            double lateralOffset = medianWidth > 0.0 ? medianWidth / 2.0 + (axisWidth - medianWidth) / 4.0 : 0.0;
            // The offset is the axis turned a quarter turn counterclockwise, so the label moves to
            // the left of the start-to-end direction.
            Vector3d offset = new(-axis.Y, axis.X, 0.0);
            Polyline labelPath = new(axisLayer, PolylineKind.Lightweight);
            labelPath.Vertices.AddRange(longest.Coordinates.Select(coordinate =>
                new PolylineVertex(new Vector3d(coordinate.X + offset.X * lateralOffset, coordinate.Y + offset.Y * lateralOffset, 0.0))));
            List<Geometry> obstacles = [.. streets.Select(geometry => geometry.Buffer(settings.StreetWidth / 2.0))];
            if (reserved != null)
                obstacles.Add(reserved);

            // The label follows the longest segment, using the trimmed text and the axis width.
            CadToolSet.CreateTextAlongSegment(context, transaction, session, PlanarCurve.From(labelPath), label.Trim(), axisWidth, true, null, StringTable.AxisLabelLayer());
        }

        transaction.Commit();
        // The plaza outline is null unless a plaza was placed, and the warning is null when the
        // requested reservation succeeded.
        return new AxisPlan(axisLines, plazaOutline, warning);
    }

    private static void MergeOverlappingParcels(ToolContext context, Polygon region)
    {
        Document document = context.Document;
        // Only lot-layer polylines whose interior point falls inside the region take part.
        List<(Polyline Polyline, Geometry Geometry, List<Vector3d> Vertices)> parcels = BlockSubdivisionTool.PolylinesOnLayer(document, StringTable.LotLayer())
                .Select(polyline =>
                {
                    List<Vector3d> vertices = GetEntityVertices(polyline).ToList();
                    return (Polyline: polyline, Geometry: (Geometry)GeometryOps.Polygon(vertices, null), Vertices: vertices);
                })
                .Where(item => region.Contains(item.Geometry.InteriorPoint))
                .ToList();
        // Both collections compare by reference, so polylines are tracked as distinct objects.
        Dictionary<Polyline, Geometry> reshaped = new(ReferenceEqualityComparer.Instance);
        HashSet<Polyline> swallowed = new(ReferenceEqualityComparer.Instance);
        // Every pair is tested once; pairs with a removed member or disjoint envelopes are
        // skipped.
        for (int i = 0; i < parcels.Count; i++)
        {
            for (int k = i + 1; k < parcels.Count; k++)
            {
                if (swallowed.Contains(parcels[i].Polyline) || swallowed.Contains(parcels[k].Polyline)
                    || !parcels[i].Geometry.EnvelopeInternal.Intersects(parcels[k].Geometry.EnvelopeInternal))
                    continue;

                // Since && binds tighter than ||, a pair overlaps when the shared area exceeds
                // 1e-5, or when both have at least three vertices and their rings overlap within
                // 0.001.
                bool overlaps = GeometryOps.Overlay(parcels[i].Geometry, parcels[k].Geometry, SpatialFunction.Intersection).Area > 1e-5
                    || parcels[i].Vertices.Count >= 3 && parcels[k].Vertices.Count >= 3
                    && AnnotationExport.RingsOverlap(parcels[i].Vertices, parcels[k].Vertices, 0.001);
                if (!overlaps)
                    continue;

                // The larger parcel is cut back (ties keep i) by the smaller one grown by 0.002,
                // leaving a thin gap between them.
                int keep = parcels[i].Geometry.Area >= parcels[k].Geometry.Area ? i : k;
                int trim = keep == i ? k : i;
                // Only hole-free pieces qualify, and the largest of them is kept.
                PlanarRegion? largest = GeometryOps.Regions(GeometryOps.Overlay(parcels[keep].Geometry, parcels[trim].Geometry.Buffer(0.002), SpatialFunction.Difference))
                        .Where(part => part.Holes.Count == 0)
                        .MaxBy(part => GeometryOps.Polygon(part.Shell, null).Area);
                if (largest == null)
                {
                    // When no hole-free piece remains, the smaller parcel is removed instead.
                    swallowed.Add(parcels[trim].Polyline);
                }
                else
                {
                    Geometry trimmed = GeometryOps.Polygon(largest.Shell, null);
                    // Updating the list entry means later pairs are tested against the trimmed
                    // shape.
                    parcels[keep] = (parcels[keep].Polyline, trimmed, largest.Shell);
                    reshaped[parcels[keep].Polyline] = trimmed;
                    // The other parcel is recorded with its current shape unless it was already
                    // reshaped, so it is redrawn as well.
                    reshaped.TryAdd(parcels[trim].Polyline, parcels[trim].Geometry);
                }
            }
        }

        // When nothing changed, no transaction is started.
        if (reshaped.Count == 0 && swallowed.Count == 0)
            return;

        using Transaction transaction = document.StartTransaction(context.UndoName);
        // Removed parcels are dropped from the reshaped set so they are not redrawn.
        foreach (Polyline polyline in swallowed)
        {
            reshaped.Remove(polyline);
            transaction.Erase(polyline, null);
        }

        // Each reshaped parcel is redrawn as a closed lightweight polyline from its first region's
        // shell on the original layer, and the original is erased; a parcel with no regions keeps
        // its original.
        foreach ((Polyline original, Geometry geometry) in reshaped)
        {
            List<PlanarRegion> regions = GeometryOps.Regions(geometry);
            if (regions != null && regions.Count >= 1 && regions[0] is PlanarRegion first)
            {
                Polyline replacement = new(original.Layer, PolylineKind.Lightweight) { IsClosed = true };
                replacement.Vertices.AddRange(first.Shell.Select(vertex => new PolylineVertex(new Vector3d(vertex.X, vertex.Y, 0.0))));
                transaction.Add(replacement, null);
                transaction.Erase(original, null);
            }
        }

        transaction.Commit();
    }
}
