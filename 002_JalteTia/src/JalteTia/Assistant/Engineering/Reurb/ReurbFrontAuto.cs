/*
 * Decides which side of a lot is its front by tagging every edge with what it shares length with,
 * then matching a few fixed patterns to choose an Automatic, Ask or Confirm decision. A FrontInput
 * snapshot of streets, lots, areas and the nucleus is captured once and reused, so Refresh
 * classifies a whole batch of lots against the same data. Refresh passes on only the lots whose
 * front point or origin would change to ApplyFronts. ApplyFronts rotates the side-keyed data by
 * the front shift, relabels the lots grouped by label settings, writes the data back and refreshes
 * the front marks.
 */
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Computes a lot's front side automatically, destination-aware: each bounding edge is classified
/// by what it touches — a neighbour lot, a street (a declared street or a street-kind area), another
/// area, or the nucleus bound — in that order. The nucleus's own bounds never count as an exit:
/// a lot's only frontage on the nucleus stays a Bound, so it is never auto-front.
/// </summary>
public static class ReurbFrontAuto
{
    /// <summary>Classifies one lot's front the same way <see cref="Refresh"/> does, without touching any data.</summary>
    /// <remarks>
    /// <paramref name="selfHandle"/> is the lot's own handle, so its own record is never counted as
    /// its own neighbour; the nucleus path passes none.
    /// </remarks>
    public static ReurbFrontClass Classify(Document d, LotOutline outline, ulong? selfHandle = null) =>
        ClassifyOutline(FrontInput.Capture(d), outline, selfHandle);

    /// <summary>
    /// Returns one decision plus the chosen edge index, that edge's midpoint as the front hint, an
    /// origin string, the street name (possibly empty) and a message built from StringTable pieces.
    /// </summary>
    private static ReurbFrontClass ClassifyOutline(FrontInput input, LotOutline outline, ulong? selfHandle)
    {
        // Edges come from the clockwise copy, so the indexes match those LotSides.FrontIndex and
        // ApplyFronts compute on the same clockwise outline.
        LotOutline clockwise = outline.Clockwise();
        IReadOnlyList<LotEdge> edges = clockwise.Edges();
        // A degenerate outline with no edges cannot point at a side, so the result asks at the
        // centroid with index 0.
        if (edges.Count == 0)
            return new ReurbFrontClass(ReurbFrontDecision.Ask, 0, outline.Centroid, StringTable.bTL(), string.Empty, StringTable.ResolveText10946());
        List<LotStreet> streets = input.Streets;
        (double MinX, double MinY, double MaxX, double MaxY) searchBounds = FrontInput.BoundsOf(outline);
        // When declared streets exist, neighbouring records within 25 units of the lot's box are
        // kept. Otherwise the margin is 1 unit, which is enough only for records that actually
        // touch.
        double tolerance = streets.Count > 0 ? 25.0 : 1.0;

        // Box-overlap test widened by the tolerance. With MaxX 100 and tolerance 25, a record
        // whose MinX is 120 is still in reach, but one whose MinX is 130 is not.
        bool IsInReach((double MinX, double MinY, double MaxX, double MaxY) bounds) =>
            bounds.MinX <= searchBounds.MaxX + tolerance && bounds.MaxX >= searchBounds.MinX - tolerance &&
            bounds.MinY <= searchBounds.MaxY + tolerance && bounds.MaxY >= searchBounds.MinY - tolerance;

        // The lot's own record is filtered out by handle, or every edge would overlap itself and
        // read as Lot.
        List<LotOutline> lotOutlines = input.Lots
            .Where(lot => (!selfHandle.HasValue || lot.Handle != selfHandle.Value) && IsInReach(lot.Bounds))
            .Select(lot => lot.Outline)
            .ToList();
        List<(ReurbAreaData, LotOutline)> areaEntries = input.Areas
            .Where(area => IsInReach(area.Bounds))
            .Select(area => (area.Data, area.Outline))
            .ToList();
        LotOutline? nucleus = input.Nucleus;
        // Lots and areas together are the outlines StreetFacing is given, alongside the street
        // list.
        List<LotOutline> allOutlines = lotOutlines.Concat(areaEntries.Select(area => area.Item2)).ToList();
        List<Touch> edgeTouches = edges.Select(edge => TouchOf(edge, streets, lotOutlines, areaEntries, nucleus, allOutlines)).ToList();
        List<int> streetEdgeIndexes = Enumerable.Range(0, edges.Count).Where(index => edgeTouches[index] == Touch.Street).ToList();
        List<int> freeEdgeIndexes = Enumerable.Range(0, edges.Count).Where(index => edgeTouches[index] == Touch.Free).ToList();
        // Rule one: exactly one street edge and no open edge makes that street edge the front with
        // no question asked. The message includes the street name when one was found.
        if (streetEdgeIndexes.Count == 1 && freeEdgeIndexes.Count == 0)
        {
            int streetIndex = streetEdgeIndexes[0];
            string via = StreetNameOf(edges[streetIndex], streets, areaEntries, allOutlines) ?? string.Empty;
            return new ReurbFrontClass(ReurbFrontDecision.Automatic, streetIndex, edges[streetIndex].Mid, StringTable.Bso(), via, via.Length > 0 ? StringTable.ResolveText10948() + via + StringTable.ResolveText10949() : StringTable.ResolveText10947());
        }
        // Rule two: no street at all, exactly one free edge, and every other edge shared with a
        // lot. That lone free side is taken as the front. Any Area or Bound edge breaks this rule,
        // which is how nucleus-only frontage avoids the automatic path.
        if (streetEdgeIndexes.Count == 0 && freeEdgeIndexes.Count == 1 && Enumerable.Range(0, edges.Count).Where(index => index != freeEdgeIndexes[0]).All(index => edgeTouches[index] == Touch.Lot))
        {
            int freeIndex = freeEdgeIndexes[0];
            return new ReurbFrontClass(ReurbFrontDecision.Automatic, freeIndex, edges[freeIndex].Mid, StringTable.Bso(), string.Empty, StringTable.ResolveText10950());
        }
        // An edge that touches nothing at all gives no evidence, so the geometric default from
        // LotSides.FrontIndex is only proposed.
        if (freeEdgeIndexes.Count == edges.Count)
        {
            int askIndex = LotSides.FrontIndex(clockwise, (IReadOnlyList<LotStreet>)streets, (IReadOnlyList<LotOutline>)lotOutlines, new Vector3d?(), new ValueTuple<Vector3d, Vector3d>?());
            return new ReurbFrontClass(ReurbFrontDecision.Ask, askIndex, edges[askIndex].Mid, StringTable.bTL(), StreetNameOf(edges[askIndex], streets, areaEntries, allOutlines) ?? string.Empty, StringTable.ResolveText10951());
        }
        // Every remaining pattern ends in Confirm. LotSides.FrontIndex's pick is overridden when
        // streets exist but that pick is not one of them.
        int frontIndex = LotSides.FrontIndex(clockwise, (IReadOnlyList<LotStreet>)streets, (IReadOnlyList<LotOutline>)lotOutlines, new Vector3d?(), new ValueTuple<Vector3d, Vector3d>?());
        if (streetEdgeIndexes.Count > 0 && !streetEdgeIndexes.Contains(frontIndex))
        {
            // Example: street edges 0 (arc, 40 long), 1 (straight, 12) and 2 (straight, 2.5). Only
            // edge 1 is straight and at least 3 long, so it wins. If no edge qualified, the
            // shortest street edge of any shape would be used.
            List<int> straightIndexes = streetEdgeIndexes.Where(index => !edges[index].IsArc && edges[index].Length >= 3.0).ToList();
            frontIndex = (straightIndexes.Count > 0 ? straightIndexes : streetEdgeIndexes).MinBy(index => edges[index].Length);
        }
        string name = StreetNameOf(edges[frontIndex], streets, areaEntries, allOutlines) ?? string.Empty;
        return new ReurbFrontClass(ReurbFrontDecision.Confirm, frontIndex, edges[frontIndex].Mid, StringTable.bTL(), name, name.Length > 0 ? StringTable.ResolveText10953() + name + StringTable.ResolveText10954() : StringTable.ResolveText10952());
    }

    /// <summary>
    /// Re-derives each lot's front and, where the derived front hint or its origin would change,
    /// rebuilds that lot's label via the same labeling engine a manual front change uses
    /// (side-list rotation + occupants). Lots whose front origin marks them as fixed are skipped.
    /// Returns how many fronts changed plus report lines.
    /// </summary>
    /// <param name="only">Restricts the pass to these lot handles; null keeps the whole-document sweep.</param>
    public static (int Changed, IReadOnlyList<string> Lines) Refresh(Document d, Transaction tr, ITextMeasurer measurer,
        IReadOnlyCollection<ulong>? only = null)
    {
        // num counts changed lots and list holds one report line per change. Both grow together,
        // so they stay equal in length.
        List<string> list = new List<string>();
        int num = 0;
        // A single snapshot serves every lot in the sweep, so edits made later by ApplyFronts do
        // not affect the classification of other lots.
        FrontInput input = FrontInput.Capture(d);
        List<(ReurbLot, LotOutline, ReurbFrontClass)> pending = new List<(ReurbLot, LotOutline, ReurbFrontClass)>();
        foreach (ReurbLot lot in ReurbStore.Lots(d))
        {
            if (only != null && !only.Contains<ulong>(lot.Polyline.Handle))
                continue;
            // A lot whose FrontOrigin equals StringTable.aeP() is left untouched, even when only
            // is null.
            if (string.Equals(lot.Data.FrontOrigin, StringTable.aeP(), StringComparison.Ordinal))
                continue;
            // Lots whose polyline yields no outline are skipped silently and get no report line.
            LotOutline? outline = LotOutline.FromPolyline(lot.Polyline, 0.01);
            if (outline == null)
                continue;
            ReurbFrontClass entry = ClassifyOutline(input, outline, new ulong?(lot.Polyline.Handle));
            // Ask results are never applied. Only Automatic and Confirm can move a front.
            if (entry.Decision == ReurbFrontDecision.Automatic || entry.Decision == ReurbFrontDecision.Confirm)
            {
                Vector3d hint = lot.Lot.Front;
                string origin = lot.Data.FrontOrigin;
                // A change is recorded when the stored front point and the new hint are not within
                // 0.5 of each other, or when the origin string differs. A same-position,
                // same-origin result is a no-op.
                if (!hint.IsAlmostEqualTo(entry.Hint, 0.5) || !string.Equals(origin, entry.Origin, StringComparison.Ordinal))
                {
                    pending.Add((lot, outline, entry));
                    ++num;
                    // The report falls back to a fixed text when no street name was found.
                    string via = entry.Via.Length > 0 ? entry.Via : StringTable.ResolveText10741();
                    list.Add(lot.Title + StringTable.ResolveText10955() + via + StringTable.GetString165());
                }
            }
        }
        // All writes happen in one batch after the scan, and only if something changed.
        if (pending.Count > 0)
            ApplyFronts(d, tr, measurer, pending);
        return (num, (IReadOnlyList<string>)list);
    }

    private static void ApplyFronts(
        Document d,
        Transaction tr,
        ITextMeasurer measurer,
        List<(ReurbLot, LotOutline, ReurbFrontClass)> pending)
    {
        List<LotStreet> streets = ReurbStore.Streets(d);
        List<(ReurbLot Lot, ReurbLotData Data, LotLabelSettings Settings, LotLabelRequest Request)> list = new List<(ReurbLot Lot, ReurbLotData Data, LotLabelSettings Settings, LotLabelRequest Request)>();
        foreach ((ReurbLot lot, LotOutline outline, ReurbFrontClass entry) in pending)
        {
            // The side count and both front indexes are taken on the clockwise outline, matching
            // the indexing used by ClassifyOutline.
            LotOutline clockwise = outline.Clockwise();
            int count = clockwise.Edges().Count;
            // With empty street and lot lists, FrontIndex is steered only by the given point.
            // Subtracting the old front's index from the new one gives how many sides the front
            // moved. Example: old front at side 1 and new front at side 3 give a shift of 2.
            int shift = LotSides.FrontIndex(clockwise, (IReadOnlyList<LotStreet>)Array.Empty<LotStreet>(), (IReadOnlyList<LotOutline>)Array.Empty<LotOutline>(), new Vector3d?(entry.Hint), new ValueTuple<Vector3d, Vector3d>?()) - LotSides.FrontIndex(clockwise, (IReadOnlyList<LotStreet>)Array.Empty<LotStreet>(), (IReadOnlyList<LotOutline>)Array.Empty<LotOutline>(), new Vector3d?(lot.Lot.Front), new ValueTuple<Vector3d, Vector3d>?());
            ReurbLotData dstData = lot.Data.Clone();
            // Links and Neighbors are keyed by side, so they are rotated by the same shift over
            // count sides on a clone. The original data stays unchanged until the write below.
            ReurbOps.RotateKeys<ReurbSideLink>(dstData.Links, shift, count);
            ReurbOps.RotateKeys<string>(dstData.Neighbors, shift, count);
            dstData.FrontOrigin = entry.Origin;
            // A street name already on the lot is kept. Only a blank one is filled from the
            // classification.
            if (dstData.Street.Trim().Length == 0 && entry.Via.Trim().Length > 0)
                dstData.Street = entry.Via.Trim();
            LotLabelSettings lotLabelSettings;
            LotRecord? lotRecord = LotRecord.Of((Entity)lot.Polyline);
            // Settings come from the polyline's LotRecord when one exists. Otherwise defaults are
            // built from the document, default heights and the lot's label kind.
            lotLabelSettings = lotRecord == null ? ReurbOps.LotSettings(d, AnnotationHeights.Default, lot.Data.LabelKind) : LotLabelSettings.From(lotRecord);
            // The label request carries the new hint as its front and a quadra only when it is
            // non-empty. The occupant name is looked up only when the style asks for occupants.
            LotLabelRequest lotLabelRequest = new LotLabelRequest(outline.Cleaned(0.05), lot.Polyline, lot.Number, lot.Quadra.Length > 0 ? lot.Quadra : (string?)null, new Vector3d?(entry.Hint), new ValueTuple<Vector3d, Vector3d>?())
            {
                Occupant = lotLabelSettings.Options.Style?.Occupant ?? false ? ReurbOps.OccupantName(d, lot.Polyline) : (string?)null
            };
            list.Add((lot, dstData, lotLabelSettings, lotLabelRequest));
        }
        // Each LotLabeling.Label call receives one settings value, so requests are grouped by
        // equal settings and labeled group by group.
        foreach (IGrouping<LotLabelSettings, (ReurbLot Lot, ReurbLotData Data, LotLabelSettings Settings, LotLabelRequest Request)> grouping in list.GroupBy(item => item.Settings))
            LotLabeling.Label(d, tr, measurer, [.. grouping.Select(item => item.Request)], grouping.Key, (IReadOnlyList<LotStreet>)streets);
        // Lot data is written only after every group has been labeled.
        foreach ((ReurbLot Lot, ReurbLotData Data, LotLabelSettings Settings, LotLabelRequest Request) item in list)
            ReurbStore.Write(tr, item.Lot.Polyline, item.Data);
        // Front marks are refreshed once for all changed lots together, after their data is
        // stored.
        ReurbOps.RefreshFrontMarks(d, tr, [.. list.Select(item => item.Lot.Polyline.Handle)]);
    }

    /// <summary>
    /// Priority is lot, then street, then other area, then nucleus, then free. An edge shared with
    /// a neighbour lot is Lot, even if it also lies along a street.
    /// </summary>
    private static Touch TouchOf(
        LotEdge edge,
        IReadOnlyList<LotStreet> streets,
        IReadOnlyList<LotOutline> lots,
        IReadOnlyList<(ReurbAreaData, LotOutline)> areas,
        LotOutline? nucleus,
        IReadOnlyList<LotOutline> allOutlines)
    {
        // Only a positive shared length counts, so lots meeting at a single corner do not make the
        // edge Lot.
        foreach (LotOutline lotOutline in lots)
        {
            if (lotOutline.Edges().Any(other => LotSides.Overlap(edge, other) > 0.0))
                return Touch.Lot;
        }
        // Every area is checked before deciding, so a street-kind area wins over any other
        // overlapping area.
        bool touchesStreetArea = false;
        bool touchesOtherArea = false;
        foreach ((ReurbAreaData data, LotOutline outline) in areas)
        {
            if (outline.Edges().Any(other => LotSides.Overlap(edge, other) > 0.0))
            {
                if (data.Kind == StringTable.aee())
                    touchesStreetArea = true;
                else
                    touchesOtherArea = true;
            }
        }
        // An area whose Kind equals StringTable.aee() counts as street, as does any declared
        // street that StreetFacing finds within 20 units.
        if (touchesStreetArea || LotSides.StreetFacing(edge, streets, allOutlines, 20.0) != null)
            return Touch.Street;
        if (touchesOtherArea)
            return Touch.Area;
        // The nucleus only yields Bound, never Street or Free, so it cannot trigger either
        // automatic rule.
        if (nucleus != null && nucleus.Edges().Any(other => LotSides.Overlap(edge, other) > 0.0))
            return Touch.Bound;
        // Free means no positive overlap with any lot, area or nucleus edge and no street within
        // reach.
        return Touch.Free;
    }

    /// <summary>
    /// A named street-kind area that overlaps the edge takes precedence. Otherwise the
    /// declared-street lookup's result is returned, which may be null.
    /// </summary>
    private static string? StreetNameOf(
        LotEdge edge,
        IReadOnlyList<LotStreet> streets,
        IReadOnlyList<(ReurbAreaData, LotOutline)> areas,
        IReadOnlyList<LotOutline> outlines)
    {
        foreach ((ReurbAreaData data, LotOutline outline) in areas)
        {
            // Areas with a blank name are passed over so a later named area can still supply the
            // name.
            if (data.Kind == StringTable.aee() && outline.Edges().Any(other => LotSides.Overlap(edge, other) > 0.0) && data.Name.Trim().Length > 0)
                return data.Name.Trim();
        }
        return LotSides.StreetFacing(edge, streets, outlines, 20.0);
    }

    /// <summary>
    /// A read-only snapshot of the document's street inputs and the outlines with their boxes,
    /// computed once so each classification only filters and tests edges.
    /// </summary>
    private sealed class FrontInput
    {
        public required List<LotStreet> Streets { get; init; }

        public required List<(ulong Handle, LotOutline Outline, (double MinX, double MinY, double MaxX, double MaxY) Bounds)> Lots { get; init; }

        public required List<(ReurbAreaData Data, LotOutline Outline, (double MinX, double MinY, double MaxX, double MaxY) Bounds)> Areas { get; init; }

        public LotOutline? Nucleus { get; init; }

        /// <summary>Axis-aligned bounds of an outline — the cheap "could it touch?" screen that
        /// records go through before the <see cref="LotEdge"/>/<see cref="LotSides"/> overlap tests
        /// run along their edges.</summary>
        public static (double MinX, double MinY, double MaxX, double MaxY) BoundsOf(LotOutline o)
        {
            // Arcs are densified at 0.01 first, so a bulge beyond the chord still widens the box.
            IReadOnlyList<Vector3d> points = !o.HasArcs ? (IReadOnlyList<Vector3d>)o.Vertices : o.Densify(0.01);
            return (points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
        }

        public static FrontInput Capture(Document d)
        {
            // Areas whose polyline gives no outline are dropped before bounds are computed.
            List<(ReurbAreaData Data, LotOutline Outline, (double MinX, double MinY, double MaxX, double MaxY) Bounds)> areas = ReurbStore.Areas(d)
                .Select(area => (area.Data, Outline: LotOutline.FromPolyline(area.Polyline, 0.01)))
                .Where(area => area.Outline != null)
                .Select(area => (area.Data, Outline: area.Outline!, Bounds: BoundsOf(area.Outline!)))
                .ToList();
            // Declared streets are left out entirely whenever any street-kind area exists. In that
            // case streets come only from areas, and the search tolerance drops to 1.
            return new FrontInput()
            {
                Streets = areas.Exists(area => area.Data.Kind == StringTable.aee()) ? new List<LotStreet>() : ReurbStore.Streets(d),
                Lots = ReurbStore.Lots(d)
                    .Select(lot => (Handle: lot.Polyline.Handle, Outline: LotOutline.FromPolyline(lot.Polyline, 0.01)))
                    .Where(lot => lot.Outline != null)
                    .Select(lot => (lot.Handle, Outline: lot.Outline!, Bounds: BoundsOf(lot.Outline!)))
                    .ToList(),
                Areas = areas,
                Nucleus = ReurbStore.Nucleus(d) is { } nucleus ? LotOutline.FromPolyline(nucleus.Item1, 0.01) : null
            };
        }
    }

    /// <summary>
    /// How one edge is classified. Only Street and Free edges drive the automatic rules; Lot edges
    /// matter just for rule two, and Area and Bound edges force Confirm.
    /// </summary>
    private enum Touch
    {
        Free,
        Lot,
        Street,
        Area,
        Bound,
    }
}
