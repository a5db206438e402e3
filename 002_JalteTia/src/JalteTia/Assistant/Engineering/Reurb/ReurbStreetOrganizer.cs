/*
 * Rebuilds the REURB street polygons of a drawing and the crossing polygons between them, all
 * inside the caller's transaction. Street pieces are grouped by key into one merged shape per
 * street. Generated shapes can replace a group, and existing crossing marks and facing stretches
 * can grow a shape. Each pair of streets is then intersected, and every overlap gets one owner,
 * taken from an interactive choice, a stored manual choice or a ranking rule. The overlap is cut
 * out of the other street, and also out of the owner when crossings are kept as polygons of their
 * own. Each StreetGroup.Shape is changed in place from step to step, so the order of steps decides
 * the result. Finally the street polygons are rewritten, crossing polygons are reused or created
 * and hatched, stale marks are erased, and labels are refreshed if anything changed.
 */
namespace JalteTia.Assistant.Engineering.Reurb;

using System.Globalization;
using NetTopologySuite.Operation.Buffer;
using NetTopologySuite.Operation.Overlay;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Lots;

/// <summary>
/// Organizes the REURB street polygons of a drawing: the pieces of every
/// named street are merged into one street shape, each overlap of two
/// streets becomes a crossing owned by exactly one of them, the street
/// polygons are rewritten to what they hold, and every crossing gets its
/// own hatched polygon.
/// </summary>
public static class ReurbStreetOrganizer
{
    /// <summary>Organizes every street and crossing of the drawing.</summary>
    public static ReurbOrganizeResult Organize(Document d, Transaction tr, ITextMeasurer measurer, IReadOnlyDictionary<ulong, string>? owners = null)
        => Organize(d, tr, measurer, owners, null);

    /// <summary>
    /// <paramref name="generated"/> holds street shapes that are not on the
    /// drawing yet; they replace the given pieces of the same key.
    /// </summary>
    internal static ReurbOrganizeResult Organize(Document d, Transaction tr, ITextMeasurer measurer, IReadOnlyDictionary<ulong, string>? owners,
        IReadOnlyDictionary<string, (NetTopologySuite.Geometries.Geometry Shape, ReurbAreaData Data)>? generated)
    {
        // Drawing units are converted to metres by this factor and areas by its square. For a
        // drawing in millimetres (meters = 0.001), axisTolerance is 0.5 / 0.001 = 500 units and
        // minimum is 0.005 / 1e-6 = 5000 units², so both thresholds stay fixed in metres whatever
        // the unit.
        var meters = PaperUnits.MetersPerUnit(d);
        var areaScale = meters * meters;
        var touch = ReurbStreets.TouchTolerance(meters);
        var axisTolerance = 0.5 / meters;
        var minimum = 0.005 / areaScale;

        // Ranks come from the nucleus street order, if a nucleus is stored. OwnCrossings decides
        // whether a crossing becomes a polygon of its own, cut out of both streets, or stays
        // inside its owner.
        var nucleus = ReurbStore.Nucleus(d)?.Item2;
        var marksCrossings = nucleus?.OwnCrossings ?? false;
        IReadOnlyDictionary<string, int> ranks = ReurbStreetKinds.Ranks(nucleus?.StreetOrder);
        var missing = new List<string>();
        // Every overlay below snaps to a grid of 1e-7 m, expressed in drawing units, so repeated
        // unions and differences of the same edges agree.
        var cut = new GeometryOps(1e-7 / meters);

        // This list also holds crossing polygons. Only the non-crossing ones become street pieces,
        // and a polyline whose outline cannot be built is skipped without notice.
        var streets = ReurbStore.RawAreas(d).Where(a => a.IsStreet).ToList();
        var givenStreets = new List<StreetPiece>();
        foreach (var a in streets.Where(a => !a.IsCrossing))
        {
            var outline = LotOutline.FromPolyline(a.Polyline, 0.01);
            if (outline is not null)
                givenStreets.Add(new StreetPiece { Polyline = a.Polyline, Data = a.Data, Shape = cut.UnionSingle(ReurbStreets.Shape(outline)), Outline = outline });
        }

        // Existing crossing polygons, each with its stored street pair. Those whose outline cannot
        // be built are dropped here and so are never reused or erased.
        var marks = ReurbStore.Crossings(d)
            .Select(x => LotOutline.FromPolyline(x.Item1, 0.01) is { } o
                ? new CrossingCandidate(x.Item1, x.Item2, cut.UnionSingle(ReurbStreets.Shape(o)))
                : null)
            .OfType<CrossingCandidate>().ToList();
        // When there are no street pieces but generated shapes are given, organizing goes on and
        // the generated shapes alone form the streets.
        if (givenStreets.Count == 0)
        {
            // Nothing to organize: only the old crossing marks go.
            if (generated is null || generated.Count == 0)
            {
                // Marks go together with their hatches. Progressed is true only when a mark was
                // actually erased.
                Erase(d, tr, marks.Select(m => m.Polyline));
                return new(0, 0, 0, 0, 0, [], missing, marks.Count > 0);
            }
        }

        // Area before organizing, in m². It covers the street pieces plus those crossing marks
        // that also carry area data, which are the crossings kept as polygons of their own.
        double startArea = cut.UnionGeometries(givenStreets.Select(p => p.Shape)
            .Concat(marks.Where(m => m.Polyline.GetAppData(ReurbStore.AreaKey) != null).Select(m => m.Shape))).Area * areaScale;

        var streetsByKey = new Dictionary<string, StreetGroup>(StringComparer.Ordinal);
        // Pieces are sorted by handle, so the first piece, whose name and data speak for the
        // street, is the same on every run.
        foreach (var group in givenStreets.GroupBy(k => ReurbStreets.Key(k.Data.Name, k.Polyline.Handle)))
        {
            var pieces = group.OrderBy(k => k.Polyline.Handle).ToList();
            // The second value of each piece's minimum rectangle is summed as the street length in
            // drawing units. The width falls back to area divided by that length. With meters = 1,
            // pieces of 800 units² and a summed length of 100 give a width of 8 m.
            var named = pieces.Sum(p => LotGeometry.MinimumRectangle(p.Outline.Densify(0.01)).Item2);
            // The first stored positive width wins over the derived one.
            var width = pieces.Select(p => p.Data.Width.GetValueOrDefault()).FirstOrDefault(w => w > 0);
            // The first piece kind that is a known street kind is taken; only when none is known
            // is a kind inferred from the first piece's name.
            var kind = pieces.Select(p => p.Data.StreetKind).FirstOrDefault(k => ReurbStreetKinds.All.Any(o => o.Key == k))
                       ?? ReurbStreetKinds.Infer(pieces[0].Data.Name);
            var street = new StreetGroup
            {
                Key = group.Key,
                Name = pieces[0].Data.Name.Trim().Length > 0 ? pieces[0].Data.Name.Trim() : ReurbText.Unnamed,
                Kind = kind,
                Width = width > 0 ? width : named > 0 ? pieces.Sum(p => p.Outline.Area) / named * meters : 0,
                Length = named * meters,
                Axis = ReurbStreets.Axis(pieces.Select(p => p.Outline)),
                Shape = cut.UnionGeometries(pieces.Select(p => p.Shape)),
            };
            // The pieces are kept with the group so their polylines can be rewritten or erased at
            // the end.
            street.Pieces.AddRange(pieces);
            streetsByKey[group.Key] = street;
        }

        // Generated streets take the place of the given pieces of the same key.
        if (generated is not null)
            foreach (var (key, (region, data)) in generated)
            {
                // A generated street keeps the pieces and axis of the group it replaces, so its
                // old polylines can still hold the new regions. Given = true keeps its shape from
                // being grown by marks or facing stretches below.
                var shape = cut.UnionSingle(region);
                streetsByKey.TryGetValue(key, out var existing);
                // The length is summed over every polygon of the generated shape, the same way as
                // for drawn pieces.
                var named = PolygonsOf(shape).Sum(MinimumRectangleLength);
                var street = new StreetGroup
                {
                    Key = key,
                    Name = data.Name.Trim().Length > 0 ? data.Name.Trim() : ReurbText.Unnamed,
                    Kind = ReurbStreetKinds.Of(data),
                    Width = data.Width is > 0 ? data.Width.Value : named > 0 ? shape.Area / named * meters : 0d,
                    Length = named * meters,
                    Axis = existing?.Axis ?? ReurbStreets.Axis(PolygonsOf(shape).Select(p => ToLotOutline(p))),
                    Shape = shape,
                    Template = data,
                    Given = true,
                };
                if (existing is not null)
                    street.Pieces.AddRange(existing.Pieces);
                streetsByKey[key] = street;
            }

        if (generated is not null && generated.Count > 0)
        {
            // With generated streets the start area is taken again from all street shapes, without
            // the crossing marks.
            startArea = cut.UnionGeometries(streetsByKey.Values.Select(s => s.Shape)).Area * areaScale;
        }

        // Crossing marks that touch both of their streets add their shape to them.
        var intersected = new List<CrossingCandidate>();
        foreach (var mark in marks)
        {
            // A mark whose two street keys are equal cannot stand for a crossing and is left out.
            if (mark.Data.A == mark.Data.B) continue;
            // The mark counts only if both named streets still exist and it lies within the touch
            // tolerance of each. Only counted marks can later be reused as the prior polygon of a
            // crossing.
            if (streetsByKey.TryGetValue(mark.Data.A, out var ka) && streetsByKey.TryGetValue(mark.Data.B, out var kb)
                && mark.Shape.Distance(ka.Shape) <= touch && mark.Shape.Distance(kb.Shape) <= touch)
            {
                // The mark's shape is grown by two grid cells before the union, so it reaches
                // slightly past the shared edge. Generated streets keep their own shape.
                if (!ka.Given) ka.Shape = cut.OverlayGeometries(ka.Shape, cut.BufferGeometry(mark.Shape), SpatialFunction.Union);
                if (!kb.Given) kb.Shape = cut.OverlayGeometries(kb.Shape, cut.BufferGeometry(mark.Shape), SpatialFunction.Union);
                intersected.Add(mark);
            }
        }

        // Two pieces of one named street facing each other across another
        // street: the stretch of the other street between them joins it.
        foreach (var street in streetsByKey.Values.Where(s => s.Named && !s.Given && s.Pieces.Count > 1).ToList())
        {
            // Every pair of the street's pieces is tested against every piece of every other
            // street. The cost grows with the square of the piece count times the number of other
            // pieces.
            for (int i = 0; i < street.Pieces.Count; i++)
                for (int j = i + 1; j < street.Pieces.Count; j++)
                    foreach (var other in streetsByKey.Values)
                    {
                        if (other.Key == street.Key) continue;
                        foreach (var piece in other.Pieces)
                        {
                            // Facing returns nothing when the two pieces do not face each other
                            // across this piece within the given tolerances.
                            if (ReurbStreets.Facing(street.Pieces[i].Shape, street.Pieces[j].Shape, piece.Shape, touch, axisTolerance, 0.25)
                                is not { } facing)
                                continue;
                            // Each piece gives either the exactly two vertices on the other
                            // piece's boundary or none. Four points therefore means both sides of
                            // the gap were found on the boundary.
                            var corners = TouchPoints(street.Pieces[i].Shape, piece.Shape, touch)
                                .Concat(TouchPoints(street.Pieces[j].Shape, piece.Shape, touch)).ToList();
                            // When that fails, a rectangle is built from the facing result
                            // instead: the fourth item scaled by half the third spans across, and
                            // the ends are pushed out along the first-to-second direction by twice
                            // the touch tolerance.
                            if (corners.Count != 4)
                            {
                                var half = facing.Item4 * (facing.Item3 * 0.5);
                                var along = facing.Item2 - facing.Item1;
                                var pad = along * (touch * 2d / Math.Sqrt(along.X * along.X + along.Y * along.Y));
                                corners = [facing.Item1 - half - pad, facing.Item1 + half - pad, facing.Item2 - half + pad, facing.Item2 + half + pad];
                            }
                            // The convex hull of the corners, clipped to the other street's piece,
                            // is the stretch that may join this street. Fewer than three hull
                            // points cannot make an area.
                            var hull = Engineering.GeometryOps.ConvexHull(corners);
                            if (hull.Count < 3) continue;
                            var meeting = cut.OverlayGeometries(Engineering.GeometryOps.Polygon(hull, null), piece.Shape, SpatialFunction.Intersection);
                            // Any part already covered by a crossing mark of these two streets,
                            // grown by the touch tolerance, is taken out of the stretch first.
                            foreach (var extending in intersected.Where(m => m.Data.Has(street.Key, other.Key)))
                                meeting = cut.OverlayGeometries(meeting, extending.Shape.Buffer(touch, Mitre), SpatialFunction.Difference);
                            if (meeting.Area > minimum)
                            {
                                street.Shape = cut.OverlayGeometries(street.Shape, cut.BufferGeometry(meeting), SpatialFunction.Union);
                            }
                        }
                    }
        }

        // Every overlap of two streets is a crossing held by one of them.
        var found = new List<CrossingLink>();
        // Keys are visited in ordinal order and each pair only once. Because a loser is cut right
        // away, later pairs see the reduced shapes, and the visiting order can change which
        // overlaps exist.
        var streetOrder = streetsByKey.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        for (int i = 0; i < streetOrder.Count; i++)
            for (int j = i + 1; j < streetOrder.Count; j++)
            {
                var current = streetsByKey[streetOrder[i]];
                var other = streetsByKey[streetOrder[j]];
                if (!current.Shape.EnvelopeInternal.Intersects(other.Shape.EnvelopeInternal)) continue;
                var crossing = cut.OverlayGeometries(current.Shape, other.Shape, SpatialFunction.Intersection);
                // An overlap may split into several polygons; each one above the minimum area is a
                // crossing of its own.
                foreach (var part in PolygonsOf(crossing).Where(p => p.Area > minimum))
                {
                    // The prior mark must link both streets and cover more than half of the
                    // smaller of the two areas. For a part of 100 and a mark of 60 the overlap
                    // must exceed 30. The largest overlap wins.
                    var indication = intersected.Where(m => m.Data.Has(current.Key, other.Key))
                        .Select(m => (Mark: m, Overlap: cut.OverlayGeometries(m.Shape, part, SpatialFunction.Intersection).Area))
                        .Where(x => x.Overlap > Math.Min(part.Area, x.Mark.Shape.Area) * 0.5)
                        .OrderByDescending(x => x.Overlap).Select(x => x.Mark).FirstOrDefault();
                    StreetGroup owner;
                    string reason;
                    var manual = false;
                    // An interactive owner applies only to the mark found for this part, and only
                    // when it names one of the two streets. Otherwise a stored manual owner is
                    // used, and if that does not apply either, the rule in CrossingOwner decides.
                    if (indication is not null && owners is not null
                        && owners.TryGetValue(indication.Polyline.Handle, out var indicated)
                        && (indicated == current.Key || indicated == other.Key))
                    {
                        owner = indicated == current.Key ? current : other;
                        reason = ReurbText.DecisionInteractive;
                        manual = true;
                    }
                    else if (indication is { Data.Manual: true }
                             && (indication.Data.Owner == current.Key || indication.Data.Owner == other.Key))
                    {
                        owner = indication.Data.Owner == current.Key ? current : other;
                        reason = ReurbText.DecisionInteractive;
                        manual = true;
                    }
                    else
                    {
                        (owner, reason) = CrossingOwner(current, other, part, ranks, touch, axisTolerance);
                    }
                    var loser = owner == current ? other : current;
                    found.Add(new CrossingLink(part, owner, loser, reason, manual, indication));

                    // The crossing leaves the loser. With crossings kept as own polygons it leaves
                    // the owner too, so neither street polygon covers it.
                    loser.Shape = cut.OverlayGeometries(loser.Shape, part, SpatialFunction.Difference);
                    if (marksCrossings)
                    {
                        owner.Shape = cut.OverlayGeometries(owner.Shape, part, SpatialFunction.Difference);
                    }
                }
            }
        if (found.Count > 1)
        {
            // Crossings covering the same place are kept once.
            var collapse = new List<CrossingLink>();
            foreach (var crossing in found)
            {
                if (marksCrossings)
                {
                    // With own crossing polygons, a crossing is kept unless more than half of the
                    // smaller of it and an already kept crossing overlap, whoever owns it.
                    if (!collapse.Exists(c => cut.OverlayGeometries(c.Shape, crossing.Shape, SpatialFunction.Intersection).Area > Math.Min(c.Shape.Area, crossing.Shape.Area) * 0.5))
                        collapse.Add(crossing);
                }
                else
                {
                    // Without own polygons, a crossing is kept only while at least half of it
                    // still lies in its owner. An owner can lose the area to a later pair. It is
                    // also dropped when it duplicates a kept crossing of the same owner.
                    var area = cut.OverlayGeometries(crossing.Shape, crossing.Owner.Shape, SpatialFunction.Intersection).Area;
                    if (area >= crossing.Shape.Area * 0.5
                        && !collapse.Exists(c => c.Owner == crossing.Owner && cut.OverlayGeometries(c.Shape, crossing.Shape, SpatialFunction.Intersection).Area > Math.Min(c.Shape.Area, crossing.Shape.Area) * 0.5))
                        collapse.Add(crossing);
                }
            }
            if (collapse.Count != found.Count)
            {
                found = collapse;
                if (marksCrossings)
                {
                    // After dropping duplicates, every street shape is cut again by the union of
                    // the kept crossings.
                    var carried = cut.UnionGeometries(found.Select(m => m.Shape));
                    foreach (var street in streetsByKey.Values) street.Shape = cut.OverlayGeometries(street.Shape, carried, SpatialFunction.Difference);
                }
            }
        }

        var progressed = false;
        int created = 0, erected = 0;
        double closed = 0;
        foreach (var street in streetsByKey.Values)
        {
            // Regions are taken largest first, so the largest region gets the first pick of the
            // existing polylines.
            var pieces = PolygonsOf(street.Shape).Where(p => p.Area > minimum).OrderByDescending(p => p.Area).ToList();
            if (street.Given)
            {
                // A generated street is split at its holes.
                if (pieces.Any(p => p.NumInteriorRings > 0))
                {
                    // Generated streets are cut through their holes into parts without holes; a
                    // drawn street is never cut.
                    pieces = pieces.SelectMany(p => Polygons(p, cut, 0)).Where(p => p.Area > minimum).OrderByDescending(p => p.Area).ToList();
                }
            }
            // A region that still has a hole, such as on a drawn street or after the depth limit
            // of Polygons, stops the whole street. Its polylines stay untouched and count as
            // created, and their area counts as closed.
            if (pieces.Any(p => p.NumInteriorRings > 0))
            {
                // A street with holes is reported and left as it is.
                missing.Add(street.Name + ReurbText.HasHoles);
                created += street.Pieces.Count;
                closed += street.Pieces.Sum(p => p.Shape.Area) * areaScale;
            }
            else
            {
                var leftover = street.Pieces.ToList();
                foreach (var region in pieces)
                {
                    created++;
                    closed += region.Area * areaScale;
                    var outer = region.ExteriorRing.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0)).ToList();
                    // The third value of the minimum rectangle is used as the region's width.
                    var width = LotGeometry.MinimumRectangle(outer).Item3;

                    // Small-piece reports are made only when the street ends up with more regions
                    // than it had polylines. A region under 2 m² or narrower than 0.5 m is
                    // reported with its name, its area and its centroid in metres, in pt-BR number
                    // format.
                    if (street.Pieces.Count < pieces.Count)
                    {
                        // A small or thin extra piece is reported.
                        if (region.Area * areaScale < 2 || width * meters < 0.5)
                        {
                            var at = region.Centroid.Coordinate;
                            missing.Add(string.Create(CultureInfo.GetCultureInfo("pt-BR"),
                                $"{street.Name} · {LotGeometry.SquareMeters(region.Area * areaScale)} · {at.X * meters:0.00}, {at.Y * meters:0.00}"));
                        }
                    }

                    // The existing polygon overlapping the piece most keeps it;
                    // otherwise a new polygon is written.
                    var container = leftover
                        .Select(p => (Piece: p, Overlap: cut.OverlayGeometries(p.Shape, region, SpatialFunction.Intersection).Area))
                        .Where(x => x.Overlap > minimum)
                        .OrderByDescending(x => x.Overlap).Select(x => x.Piece).FirstOrDefault();
                    // The polyline is taken out of the leftover list, so each old polyline holds
                    // at most one region. It is rewritten only when the shapes differ by more than
                    // the minimum area.
                    if (container is not null)
                    {
                        leftover.Remove(container);
                        if (region.SymmetricDifference(container.Shape).Area > minimum)
                        {
                            ReplaceStreetShape(tr, container.Polyline, region);
                            progressed = true;
                        }
                    }
                    else
                    {
                        // A new polyline copies the template of a generated street, or else the
                        // first piece's data, without the segment name. It goes on the first
                        // piece's layer, or on the default area layer when the street had no
                        // polylines.
                        var data = (street.Template ?? street.Pieces[0].Data).Clone();
                        data.SegmentName = null;
                        var template = ToLotOutline(region).ToPolyline(street.Pieces.Count > 0
                            ? street.Pieces[0].Polyline.Layer
                            : ReurbStore.EnsureAreaLayer(d, tr, ReurbStore.DefaultLayer));
                        template.Color = CadColor.ByLayer;
                        tr.Add(template);
                        ReurbStore.Write(tr, template, data);
                        erected++;
                        progressed = true;
                    }
                }

                // Old polylines left without a region are erased.
                if (leftover.Count > 0)
                {
                    // Polygons that no longer hold any piece go.
                    tr.Erase(leftover.Select(p => (Entity)p.Polyline));
                    progressed = true;
                }
            }
        }

        var decisions = new List<ReurbCrossingDecision>();
        var reused = new HashSet<Polyline>();
        Layer? layer = null;
        foreach (var crossing in found)
        {
            // The crossing layer is created only once there is a crossing to write.
            layer ??= ReurbStore.EnsureLayer(d, tr, ReurbStore.CrossingLayer, 8);
            // A is always the owner and B the other street, whatever order the pair was found in.
            var crossingData = new ReurbCrossingData
            {
                A = crossing.Owner.Key,
                B = crossing.Other.Key,
                Owner = crossing.Owner.Key,
                Manual = crossing.Manual,
                Reason = crossing.Reason,
            };
            var crossingJson = ReurbJson.Write(crossingData);
            // Area data is written only for crossings kept as own polygons. The drawing label is
            // set only when both streets are generated.
            var areaJson = marksCrossings
                ? ReurbJson.Write(new ReurbAreaData
                {
                    Kind = ReurbStore.DefaultLayer,
                    Name = ReurbStreets.CrossingTitle(crossing.Owner.Name, crossing.Other.Name),
                    Crossing = true,
                    Drawing = crossing.Owner.Given && crossing.Other.Given ? ReurbText.GeneratedDrawing : null,
                })
                : null;

            Polyline polyline;
            // A prior mark is reused by one crossing at most; a second crossing with the same mark
            // gets a new polyline.
            if (crossing.Prior is not null && reused.Add(crossing.Prior.Polyline))
            {
                // The earlier crossing polygon is kept and updated where needed.
                polyline = crossing.Prior.Polyline;
                var same = crossing.Shape.SymmetricDifference(crossing.Prior.Shape).Area <= minimum;
                // The stored JSON texts are compared, so a crossing that is unchanged in shape and
                // data is not modified.
                if (!same || polyline.GetAppData(ReurbStore.CrossingKey) != crossingJson || polyline.GetAppData(ReurbStore.AreaKey) != areaJson)
                {
                    if (!same)
                        ReplaceStreetShape(tr, polyline, crossing.Shape);
                    tr.Modify(polyline);
                    polyline.SetAppData(ReurbStore.CrossingKey, crossingJson);
                    polyline.SetAppData(ReurbStore.AreaKey, areaJson);
                    progressed = true;
                }
            }
            else
            {
                polyline = ToLotOutline(crossing.Shape).ToPolyline(layer);
                polyline.Color = CadColor.ByLayer;
                polyline.SetAppData(ReurbStore.CrossingKey, crossingJson);
                polyline.SetAppData(ReurbStore.AreaKey, areaJson);
                tr.Add(polyline);
                reused.Add(polyline);
                progressed = true;
            }

            // The hatch is redrawn, or kept if it still matches, with its angle taken from the
            // owner's axis.
            progressed |= Redraw(d, tr, polyline, layer, crossing.Owner.Axis);
            // A crossing inside its owner is already counted in the owner's area, so its area is
            // added only when it is a polygon of its own.
            if (marksCrossings)
                closed += crossing.Shape.Area * areaScale;
            var center = crossing.Shape.Centroid.Coordinate;
            decisions.Add(new ReurbCrossingDecision(crossing.Owner.Name, crossing.Other.Name, crossing.Reason, crossing.Shape.Area * areaScale,
                new Vector3d(center.X, center.Y, 0), crossing.Manual, marksCrossings, polyline.Handle));
        }

        // Crossing marks no crossing holds any more go.
        var stale = marks.Where(m => !reused.Contains(m.Polyline)).Select(m => m.Polyline).ToList();
        // Marks that no crossing reused are erased with their hatches.
        if (stale.Count > 0)
        {
            Erase(d, tr, stale);
            progressed = true;
        }

        // Labels and front data are refreshed only when the drawing was changed.
        if (progressed)
        {
            ReurbOps.RefreshLabels(d, tr, measurer, null, null, false);
            ReurbFrontAuto.Refresh(d, tr, measurer, null);
        }

        // The result holds the start and closed areas in m², the count of named streets, the
        // created and newly written polygon counts, the decisions in natural title order, the
        // reports and whether anything changed.
        return new(startArea, closed, streetsByKey.Values.Count(s => s.Named), created, erected,
            [.. decisions.OrderBy(c => c.Title, NaturalComparer.Instance)], missing, progressed);
    }

    /// <summary>Organizes again with the crossing given to the street of <paramref name="ownerKey"/>.</summary>
    public static ReurbOrganizeResult SetOwner(Document d, Transaction tr, ITextMeasurer measurer, Polyline crossing, string ownerKey)
        => Organize(d, tr, measurer, new Dictionary<ulong, string> { [crossing.Handle] = ownerKey });

    /// <summary>Drops the manual owner of a crossing and organizes again.</summary>
    public static ReurbOrganizeResult ClearOwner(Document d, Transaction tr, ITextMeasurer measurer, Polyline crossing)
    {
        // Only a stored manual flag is cleared. The new organize then decides the owner by the
        // rule, because no owner map is passed.
        if (ReurbJson.Parse<ReurbCrossingData>(crossing.GetAppData(ReurbStore.CrossingKey)) is { Manual: true } data)
        {
            data.Manual = false;
            tr.Modify(crossing);
            crossing.SetAppData(ReurbStore.CrossingKey, ReurbJson.Write(data));
        }
        return Organize(d, tr, measurer);
    }

    /// <summary>The smallest crossing polygon containing a point.</summary>
    public static (Polyline Polyline, ReurbCrossingData Data)? CrossingAt(Document d, Vector3d p)
        => ReurbStore.Crossings(d)
            .Select(x => (x, Outline: LotOutline.FromPolyline(x.Item1, 0.01)))
            .Where(x => x.Outline is not null && x.Outline.Contains(p))
            .OrderBy(x => x.Outline!.Area)
            .Select(x => ((Polyline Polyline, ReurbCrossingData Data)?)x.x)
            .FirstOrDefault();

    /// <summary>The names of the other streets overlapping a given street polygon.</summary>
    public static List<string> Crossed(Document d, Polyline street)
    {
        var found = new List<string>();
        var outline = LotOutline.FromPolyline(street, 0.01);
        // An empty list is returned for a polyline without a valid outline or without area data.
        if (outline is null || ReurbJson.Parse<ReurbAreaData>(street.GetAppData(ReurbStore.AreaKey)) is not { } own) return found;
        var meters = PaperUnits.MetersPerUnit(d);
        var mine = ReurbStreets.Shape(outline);
        var key = ReurbStreets.Key(own.Name, street.Handle);
        // Crossing polygons, this polyline itself and other pieces of the same street are all left
        // out.
        foreach (var area in ReurbStore.RawAreas(d).Where(a => a.IsStreet && !a.IsCrossing && a.Polyline.Handle != street.Handle && ReurbStreets.Key(a) != key))
        {
            var shape = LotOutline.FromPolyline(area.Polyline, 0.01);
            if (shape is null || !mine.EnvelopeInternal.Intersects(ReurbStreets.Shape(shape).EnvelopeInternal)) continue;
            // An overlap counts only above 0.01 m². Each street name is listed once, in drawing
            // order.
            if (Engineering.GeometryOps.Cut(mine, ReurbStreets.Shape(shape), SpatialFunction.Intersection).Area * meters * meters <= 0.01) continue;
            if (!found.Contains(area.StreetName))
                found.Add(area.StreetName);
        }
        return found;
    }

    /// <summary>Whether any two street polygons overlap.</summary>
    public static bool HasOverlap(Document d)
    {
        var meters = PaperUnits.MetersPerUnit(d);
        // Crossing polygons are included, since the filter takes every street area. Every pair is
        // tested, with the envelope check first as the cheap test.
        var polys = ReurbStore.RawAreas(d).Where(a => a.IsStreet).Select(a => LotOutline.FromPolyline(a.Polyline, 0.01)).OfType<LotOutline>().Select(ReurbStreets.Shape).ToList();
        for (int i = 0; i < polys.Count; i++)
            for (int j = i + 1; j < polys.Count; j++)
                if (polys[i].EnvelopeInternal.Intersects(polys[j].EnvelopeInternal) && Engineering.GeometryOps.Cut(polys[i], polys[j], SpatialFunction.Intersection).Area * meters * meters > 0.01)
                    return true;
        return false;
    }

    /// <summary>A street polygon from its axis and its width, with flat ends.</summary>
    public static LotOutline? FromAxis(IReadOnlyList<Vector3d> axis, double width)
    {
        // An axis with fewer than two points or a width that is not positive gives null.
        if (axis.Count < 2 || width <= 0) return null;
        // Half the width on each side gives the full width. Flat end caps end the polygon at the
        // axis ends, and mitre joins give sharp corners, limited to 5.
        var buffer = Engineering.GeometryOps.Line(axis).Buffer(width / 2, new BufferParameters { JoinStyle = JoinStyle.Mitre, MitreLimit = 5, EndCapStyle = EndCapStyle.Flat });
        var outer = PolygonsOf(buffer).OrderByDescending(p => p.Area).FirstOrDefault();
        // Only the largest polygon of the buffer is used. A hole, or an outline that is not valid,
        // gives null.
        if (outer is null || outer.NumInteriorRings > 0) return null;
        var outline = ToLotOutline(outer);
        return outline.IsValid ? outline : null;
    }

    /// <summary>
    /// Gives every street made of several polygons, where any of them lacks
    /// a street kind, one name and one kind on all its polygons.
    /// </summary>
    public static string? Migrate(Document d, ITextMeasurer measurer)
    {
        // Pieces whose name folds to an empty text are left out. A street is migrated only if it
        // has more than one piece and at least one of them lacks a kind.
        var areas = ReurbStore.RawAreas(d).Where(a => a.IsStreet && !a.IsCrossing
            && ReurbLists.Fold(a.Data.Name).Length > 0).ToList();
        var streets = areas.GroupBy(a => ReurbStreets.Key(a)).Where(g => g.Count() > 1
            && g.Any(a => string.IsNullOrEmpty(a.Data.StreetKind))).ToList();
        // Null means nothing had to change; no transaction is started then.
        if (streets.Count == 0) return null;

        // This method opens and commits its own transaction, unlike Organize, which works in the
        // caller's.
        using var tr = d.StartTransaction("REURB · Ruas – tipo de via");
        var names = new List<string>();
        foreach (var group in streets)
        {
            // Handle order makes the first piece's trimmed name the one written on every piece.
            var pieces = group.OrderBy(a => a.Polyline.Handle).ToList();
            var name = pieces[0].Data.Name.Trim();
            // The first kind given on any piece, else the one the name suggests.
            var kind = pieces.Select(a => a.Data.StreetKind).FirstOrDefault(k => !string.IsNullOrEmpty(k))
                       ?? ReurbStreetKinds.Infer(name);
            foreach (var a in pieces)
            {
                a.Data.Name = name;
                a.Data.StreetKind = kind;
                ReurbStore.Write(tr, a.Polyline, a.Data);
            }
            names.Add(name + " · " + ReurbText.Number(pieces.Count) + ReurbText.Overlapping);
        }
        // Labels are refreshed only for the polylines of the migrated streets.
        ReurbOps.RefreshLabels(d, tr, measurer, [.. streets.SelectMany(g => g).Select(a => a.Polyline.Handle)], null, false);
        tr.Commit();

        var header = names.Count == 1 ? ReurbText.StreetDone : ReurbText.Number(names.Count) + ReurbText.StreetsDone;
        return ReurbText.MigrateIntro + header + global::Localization.StringTable.GetString167() + string.Join(", ", names) + ReurbText.End;
    }

    /// <summary>
    /// The crossing's owner and the reason for it: the higher street kind,
    /// then the wider street, then the street met most squarely, then the
    /// longer street, then the first key.
    /// </summary>
    static (StreetGroup Owner, string Reason) CrossingOwner(StreetGroup a, StreetGroup b, NetTopologySuite.Geometries.Geometry crossing,
        IReadOnlyDictionary<string, int> ranks, double touch, double axisTolerance)
    {
        // A lower rank wins. A kind missing from the ranks counts as 99, so it loses to any ranked
        // kind.
        int ra = ranks.GetValueOrDefault(a.Kind, 99), rb = ranks.GetValueOrDefault(b.Kind, 99);
        if (ra != rb)
        {
            var (winner, loser) = ra < rb ? (a, b) : (b, a);
            return (winner, ReurbText.DecisionTypes(ReurbLists.Label(ReurbStreetKinds.All, winner.Kind).ToLowerInvariant(),
                ReurbLists.Label(ReurbStreetKinds.All, loser.Kind).ToLowerInvariant()));
        }

        // Widths count as equal within the larger of 0.05 m and 2% of the wider street. For 10 m
        // and 10.15 m the margin is 0.2, so the decision goes on to the angle test.
        if (Math.Abs(a.Width - b.Width) > Math.Max(0.05, Math.Max(a.Width, b.Width) * 0.02))
        {
            var (wider, narrower) = a.Width > b.Width ? (a, b) : (b, a);
            return (wider, string.Format(ReurbText.DecisionWidths, LotGeometry.Meters(wider.Width), LotGeometry.Meters(narrower.Width)));
        }

        // The street that passes more straight through the crossing wins, but only when the two
        // values differ by more than 5 degrees.
        var angleA = CrossWidth(a.Shape, crossing, touch, axisTolerance);
        var angleB = CrossWidth(b.Shape, crossing, touch, axisTolerance);
        if (Math.Abs(angleA - angleB) > 5 * Math.PI / 180)
            return (angleA < angleB ? a : b, ReurbText.DecisionTransversal);
        // Lengths must differ by more than 0.05 m; otherwise the ordinal first key wins, so a tie
        // never stays open.
        if (Math.Abs(a.Length - b.Length) > 0.05)
            return a.Length > b.Length ? (a, ReurbText.DecisionLonger) : (b, ReurbText.DecisionLonger);
        return string.CompareOrdinal(a.Key, b.Key) <= 0 ? (a, ReurbText.DecisionAlphabetical) : (b, ReurbText.DecisionAlphabetical);
    }

    /// <summary>Smallest angle between the directions in which the street leaves the crossing.</summary>
    static double CrossWidth(NetTopologySuite.Geometries.Geometry street, NetTopologySuite.Geometries.Geometry crossing, double touch, double axisTolerance)
    {
        // The parts of the street outside the crossing are used, and only those the Touch test
        // ties to the crossing give a direction.
        var outside = Engineering.GeometryOps.Cut(street, crossing, SpatialFunction.Difference);
        var centroid = crossing.Centroid.Coordinate;
        var body = new Vector3d(centroid.X, centroid.Y, 0);
        List<Vector3d> reads = [];
        foreach (var far in PolygonsOf(outside))
        {
            if (ReurbStreets.Touch(far, crossing, touch, axisTolerance) is not { } reading) continue;
            var radius = Math.Sqrt(crossing.Area);
            // Only the stretch within twice the square root of the crossing area around the touch
            // point is measured, so the far course of a long street does not bend the direction.
            var near = Engineering.GeometryOps.Cut(far, Engineering.GeometryOps.Point(reading.Item1).Buffer(radius * 2), SpatialFunction.Intersection);
            var center = near.IsEmpty ? reading.Item1 : new Vector3d(near.Centroid.X, near.Centroid.Y, 0);
            var d2 = center - body;
            var length = Math.Sqrt(d2.X * d2.X + d2.Y * d2.Y);
            if (length > 0) reads.Add(new Vector3d(d2.X / length, d2.Y / length, 0));
        }
        // With fewer than two directions no pair exists, and the result stays π.
        var theta = Math.PI;
        for (int x = 0; x < reads.Count; x++)
            for (int y = x + 1; y < reads.Count; y++)
            {
                var cos = Math.Clamp(reads[x].X * reads[y].X + reads[x].Y * reads[y].Y, -1, 1);
                // For each pair this is π minus the angle between them: 0 for opposite directions
                // and π/2 for perpendicular ones. Directions (1,0) and (-1,0) give cos = -1, acos
                // = π and a result of 0.
                theta = Math.Min(theta, Math.PI - Math.Acos(cos));
            }
        return theta;
    }

    /// <summary>
    /// Mitre buffer settings, made new on each use, for growing crossing marks by the touch
    /// tolerance.
    /// </summary>
    static BufferParameters Mitre => new() { JoinStyle = JoinStyle.Mitre, MitreLimit = 2, QuadrantSegments = 2 };

    /// <summary>
    /// Matches the street pair in either order.
    /// </summary>
    static bool Has(this ReurbCrossingData d, string a, string b) => (d.A == a && d.B == b) || (d.A == b && d.B == a);

    /// <summary>The two outer vertices of <paramref name="piece"/> lying on the boundary of <paramref name="other"/>; none when there are not exactly two.</summary>
    static List<Vector3d> TouchPoints(NetTopologySuite.Geometries.Geometry piece, NetTopologySuite.Geometries.Geometry other, double touch)
    {
        var points = new List<Vector3d>();
        if (piece is not NetTopologySuite.Geometries.Polygon polygon) return points;
        var boundary = other.Boundary;
        // The closing coordinate of the ring repeats the first one and is skipped, so no vertex is
        // counted twice.
        foreach (var c in polygon.ExteriorRing.Coordinates.Take(polygon.ExteriorRing.NumPoints - 1))
            if (boundary.Distance(Engineering.GeometryOps.Factory.CreatePoint(c)) <= touch)
                points.Add(new Vector3d(c.X, c.Y, 0));
        return points.Count != 2 ? [] : points;
    }

    /// <summary>The non-empty polygons of a geometry.</summary>
    internal static List<NetTopologySuite.Geometries.Polygon> PolygonsOf(NetTopologySuite.Geometries.Geometry g)
    {
        // Lines, points and empty polygons are dropped. A lone Polygon has one geometry, itself.
        var parts = new List<NetTopologySuite.Geometries.Polygon>();
        for (int i = 0; i < g.NumGeometries; i++)
            if (g.GetGeometryN(i) is NetTopologySuite.Geometries.Polygon p && !p.IsEmpty) parts.Add(p);
        return parts;
    }

    /// <summary>A polygon cut through its holes, horizontally or vertically, whichever gives fewer parts, until no part has a hole.</summary>
    internal static List<NetTopologySuite.Geometries.Polygon> Polygons(NetTopologySuite.Geometries.Polygon p, GeometryOps cut, int depth = 0)
    {
        // The depth limit stops recursion after 24 levels; a part that reaches it is returned
        // still holding its holes.
        if (p.NumInteriorRings == 0 || depth > 24) return [p];
        var hole = Engineering.GeometryOps.Factory.CreatePolygon(p.GetInteriorRingN(0).Copy() as NetTopologySuite.Geometries.LinearRing);
        // The cut runs through a point inside the first hole, so each cut opens that hole.
        var inside = hole.InteriorPoint.Coordinate;
        var meeting = new Vector3d(inside.X, inside.Y, 0);
        List<NetTopologySuite.Geometries.Polygon>? best = null;
        foreach (var axis in new[] { new Vector3d(1, 0, 0), new Vector3d(0, 1, 0) })
        {
            var half = Engineering.GeometryOps.HalfPlane(p.EnvelopeInternal, meeting, axis, 0);
            var parts = PolygonsOf(cut.OverlayGeometries(p, half, SpatialFunction.Intersection))
                .Concat(PolygonsOf(cut.OverlayGeometries(p, half, SpatialFunction.Difference))).ToList();
            // With strict less-than, the horizontal axis wins a tie.
            if (best is null || parts.Count < best.Count) best = parts;
        }
        return [.. best!.SelectMany(whole => Polygons(whole, cut, depth + 1))];
    }

    /// <summary>The outer ring of a polygon as a clockwise lot outline.</summary>
    internal static LotOutline ToLotOutline(NetTopologySuite.Geometries.Geometry g)
    {
        // The geometry must be a Polygon; any other type makes the cast throw.
        var points = ((NetTopologySuite.Geometries.Polygon)g).ExteriorRing.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0)).ToList();
        // The repeated closing point is dropped, and collinear points within 1e-6 are removed.
        if (points.Count > 1 && points[0].Equals(points[^1])) points.RemoveAt(points.Count - 1);
        return new LotOutline(Engineering.GeometryOps.RemoveCollinear(points, 1e-6), null).Clockwise();
    }

    /// <summary>Rewrites the polygon's vertices, keeping the entity.</summary>
    internal static void ReplaceStreetShape(Transaction tr, Polyline polyline, NetTopologySuite.Geometries.Geometry shape)
    {
        var outline = ToLotOutline(shape);
        // Modify is called before the vertices change, so the transaction sees the edit. The
        // entity and its handle stay the same.
        tr.Modify(polyline);
        polyline.Vertices.Clear();
        foreach (var v in outline.Vertices) polyline.Vertices.Add(new PolylineVertex(v, 0, 0, 0));
        polyline.IsClosed = true;
    }

    static double MinimumRectangleLength(NetTopologySuite.Geometries.Polygon p)
    {
        var points = new List<Vector3d>();
        points.AddRange(p.ExteriorRing.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0)));
        // The second value of the minimum rectangle of the outer ring, used as the length, as for
        // drawn pieces.
        return LotGeometry.MinimumRectangle(points).Item2;
    }

    static IEnumerable<Hatch> HatchOn(Document d, Polyline street)
    {
        // A hatch is linked to its polygon by the polygon handle in invariant text, stored under
        // the generated key.
        var key = street.Handle.ToString(Culture);
        return d.ModelSpace.Entities.OfType<Hatch>().Where(h => h.GetAppData(ReurbStore.GeneratedKey) == key);
    }

    static void Erase(Document d, Transaction tr, IEnumerable<Polyline> streets)
    {
        // The input is read once into a list, and each polygon's hatches are erased before the
        // polygon.
        foreach (var street in streets.ToList())
        {
            tr.Erase(HatchOn(d, street).Cast<Entity>().ToList());
            tr.Erase(street);
        }
    }

    static bool Redraw(Document d, Transaction tr, Polyline street, Layer layer, Vector3d axis)
    {
        var outline = LotOutline.FromPolyline(street, 0.01);
        if (outline is null) return false;
        var angle = Math.Atan2(axis.Y, axis.X);
        // The pattern spacing is 1.5 mm on paper at the current project scale.
        var scale = 1.5 * ProjectScale.Current(d) * PaperUnits.UnitsPerMm(d);
        // The signature joins the outline and the angle. A single hatch with the same signature is
        // kept, so an unchanged crossing is not redrawn and false is returned.
        var signature = outline.Signature() + "|" + angle.ToString(Culture);
        var current = HatchOn(d, street).ToList();
        if (current.Count == 1 && current[0].GetAppData(ReurbStore.HatchKey) == signature) return false;

        // Any other hatches, whether extra or outdated, are erased before one new hatch is
        // written.
        tr.Erase(current.Cast<Entity>().ToList());
        var hatch = new Hatch(layer)
        {
            IsSolid = false,
            PatternName = "ANSI31",
            PatternType = HatchPatternType.UserDefined,
            PatternScale = scale,
            PatternAngle = angle,
            LineWeight = new LineWeight(0),
            Color = CadColor.ByLayer,
            Transparency = CadTransparency.FromPercent(50),
        };
        hatch.SetLoops([CurvePath.FromPoints([.. outline.Vertices], true)]);
        hatch.SetPatternLines(HatchPatternDefinition.UserDefined(angle, scale, false));
        hatch.SetAppData(ReurbStore.GeneratedKey, street.Handle.ToString(Culture));
        hatch.SetAppData(ReurbStore.HatchKey, signature);
        tr.Add(hatch);
        return true;
    }

    /// <summary>
    /// Invariant culture keeps handle keys and hatch signatures the same on every machine.
    /// </summary>
    static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>One street polygon on the drawing.</summary>
    sealed class StreetPiece
    {
        public required Polyline Polyline { get; init; }
        public required ReurbAreaData Data { get; init; }
        public required NetTopologySuite.Geometries.Geometry Shape { get; init; }
        public required LotOutline Outline { get; init; }
    }

    /// <summary>A street with all its pieces and its merged shape.</summary>
    sealed class StreetGroup
    {
        public required string Key { get; init; }
        public required string Name { get; init; }
        public required string Kind { get; init; }
        public required double Width { get; init; }
        public required double Length { get; init; }
        public required Vector3d Axis { get; init; }
        public List<StreetPiece> Pieces { get; } = [];
        /// <summary>
        /// The shape is the only part of a group changed while organizing; every step reads and
        /// rewrites it in turn.
        /// </summary>
        public required NetTopologySuite.Geometries.Geometry Shape { get; set; }

        /// <summary>Whether the street has a name of its own: generated keys start with <c>#</c>.</summary>
        public bool Named => !Key.StartsWith('#');

        /// <summary>The attributes a generated street is written with.</summary>
        public ReurbAreaData? Template { get; init; }
        /// <summary>
        /// True for streets taken from generated shapes. Their shape is not grown by marks or
        /// facing stretches, and holes in it are cut apart.
        /// </summary>
        public bool Given { get; init; }
    }

    /// <summary>A crossing polygon already on the drawing.</summary>
    sealed record CrossingCandidate(Polyline Polyline, ReurbCrossingData Data, NetTopologySuite.Geometries.Geometry Shape);

    /// <summary>A crossing found now, with its owner and the crossing polygon it replaces, if any.</summary>
    sealed record CrossingLink(NetTopologySuite.Geometries.Geometry Shape, StreetGroup Owner, StreetGroup Other, string Reason, bool Manual, CrossingCandidate? Prior);

    /// <summary>Overlay operations at a fixed precision that always return polygonal results.</summary>
    internal sealed class GeometryOps
    {
        readonly double tolerance;
        readonly NetTopologySuite.Geometries.PrecisionModel precision;

        public GeometryOps(double tolerance)
        {
            this.tolerance = tolerance;
            // The precision model scale is the inverse of the tolerance, so results snap to a grid
            // of that size.
            precision = new NetTopologySuite.Geometries.PrecisionModel(1d / tolerance);
        }

        /// <summary>
        /// Grows a geometry by two grid cells, with mitre joins limited to 5.
        /// </summary>
        public NetTopologySuite.Geometries.Geometry BufferGeometry(NetTopologySuite.Geometries.Geometry g)
            => g.Buffer(2 * tolerance, new BufferParameters { JoinStyle = JoinStyle.Mitre, MitreLimit = 5, QuadrantSegments = 2 });

        /// <summary>
        /// Both inputs are passed through Valid first, and the result keeps only its polygons.
        /// </summary>
        public NetTopologySuite.Geometries.Geometry OverlayGeometries(NetTopologySuite.Geometries.Geometry a, NetTopologySuite.Geometries.Geometry b, SpatialFunction op)
            => ToPolygonal(NetTopologySuite.Operation.OverlayNG.OverlayNG.Overlay(Engineering.GeometryOps.Valid(a), Engineering.GeometryOps.Valid(b), op, precision));

        public NetTopologySuite.Geometries.Geometry UnionGeometries(IEnumerable<NetTopologySuite.Geometries.Geometry> geometries)
        {
            var factory = Engineering.GeometryOps.Factory;
            var all = new List<NetTopologySuite.Geometries.Geometry>();
            all.AddRange(geometries.Select(g => Engineering.GeometryOps.Valid(g)));
            // A unary union at the same fixed precision, also reduced to polygons.
            return ToPolygonal(NetTopologySuite.Operation.OverlayNG.UnaryUnionNG.Union(factory.BuildGeometry(all), precision));
        }

        static NetTopologySuite.Geometries.Geometry ToPolygonal(NetTopologySuite.Geometries.Geometry g)
        {
            // A result that is already polygonal is returned as it is.
            if (g is NetTopologySuite.Geometries.Polygon or NetTopologySuite.Geometries.MultiPolygon) return g;
            var parts = PolygonsOf(g);
            // Exactly one polygon is returned alone; any other count, including none, gives a
            // MultiPolygon.
            return parts.Count != 1 ? Engineering.GeometryOps.Factory.CreateMultiPolygon(parts.ToArray()) : parts[0];
        }

        /// <summary>
        /// A union of one geometry snaps it to the grid and merges its overlapping parts into
        /// polygons.
        /// </summary>
        public NetTopologySuite.Geometries.Geometry UnionSingle(NetTopologySuite.Geometries.Geometry g)
            => UnionGeometries([g]);
    }
}
