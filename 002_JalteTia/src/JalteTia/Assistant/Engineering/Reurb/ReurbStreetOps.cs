/*
 * Edits the street areas ("canteiros") of a Reurb drawing inside a transaction supplied by the
 * caller. It handles four jobs: renaming or retyping a street, choosing crossing owners, splitting
 * a street area at a point, and joining touching areas of the same street. Each operation reads
 * the current areas from ReurbStore and writes changed data back through the transaction. WriteVia
 * can also rebuild areas from the street axes, rekey crossings and rerun the street generator.
 * Split and Join refresh labels when they succeed, while ApplyCrossings hands its work to
 * ReurbStreetOrganizer.Organize.
 */
using NetTopologySuite.Operation.Overlay;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

public static class ReurbStreetOps
{
    /// <summary>
    /// Copies the edited street's fields to every non-crossing street area filed under the old or
    /// new key, and returns how many areas were written.
    /// </summary>
    public static int WriteVia(Document d, Transaction tr, ITextMeasurer measurer, ReurbArea area, ReurbAreaData data)
    {
        // When key and newKey differ, the street is being renamed. The rename step for crossings
        // further down only runs in that case.
        string key = ReurbStreets.Key(area);
        string name = data.Name.Trim();
        string newKey = ReurbStreets.Key(name, area.Polyline.Handle);
        var handles = new List<ulong>();

        // This list is taken before any write. Later steps use it to find the polylines to erase
        // and to check for areas left under the old key.
        var polys = ReurbStore.RawAreas(d).Where(a => a.IsStreet && !a.IsCrossing).ToList();
        var axes = ReurbAxes.All(d).Where(a => a.Key == key || a.Key == newKey).ToList();
        // This is true when the user asks for StreetVectors drawing but no axis exists under
        // either key. It turns on the Missing search further down and may undo the Drawing change.
        bool noStreetLayer = data.Drawing == ReurbLayers.StreetVectors && axes.Count == 0;

        // Saves each area's Drawing value before the loop overwrites it, so the undo step can put
        // the old value back.
        var shape = polys.ToDictionary(a => a.Polyline.Handle, a => a.Data.Drawing);
        foreach (var a in polys.Where(a => a.Polyline.Handle == area.Polyline.Handle
                                           || ReurbStreets.Key(a) == key || ReurbStreets.Key(a) == newKey))
        {
            bool self = a.Polyline.Handle == area.Polyline.Handle;
            ReurbAreaData copy = a.Data.Clone();
            copy.Name = name;
            copy.StreetKind = data.StreetKind;
            copy.Width = data.Width;
            copy.Code = data.Code;
            copy.Roadway = data.Roadway;
            copy.District = data.District;
            copy.Drawing = data.Drawing;
            // Only the edited area takes the new segment name. The other areas of the street keep
            // their own.
            if (self)
                copy.SegmentName = data.SegmentName;
            ReurbStore.Write(tr, a.Polyline, copy);
            handles.Add(a.Polyline.Handle);
        }

        // Axes are rewritten only when registered, or when the new drawing mode is StreetVectors.
        // The Provisional flag survives only if the folded old and new names match, so a real
        // rename clears it.
        foreach (var s in axes.Where(s => s.Registered || data.Drawing == ReurbLayers.StreetVectors))
            ReurbAxes.Write(d, tr, s.Entity, new ReurbAxisData
            {
                Name = name,
                StreetKind = data.StreetKind,
                Code = data.Code,
                Roadway = data.Roadway,
                District = data.District,
                Auto = s.Data.Auto,
                Provisional = s.Data.Provisional && ReurbLists.Fold(s.Data.Name) == ReurbLists.Fold(name),
            });

        // A null width counts as 0, which skips the rebuild below.
        double canteiro = data.Width ?? 0;
        // The areas are rebuilt from the axes only when a hand-drawn area switches into
        // StreetVectors mode with a positive width.
        if (data.Drawing == ReurbLayers.StreetVectors && canteiro > 0 && !area.Data.Generated
            && area.Data.Drawing != ReurbLayers.StreetVectors)
        {
            var axis = ReurbAxes.All(d).Where(a => a.Key == newKey).ToList();
            if (axis is { Count: > 0 })
            {
                // The width is in meters and f is meters per drawing unit. For example, 12 m with
                // f = 0.001 gives an offset of 12000 units.
                double f = PaperUnits.MetersPerUnit(d);
                var outlines = axis.Select(a => ReurbStreetOrganizer.FromAxis(a.Points, canteiro / f))
                                   .OfType<LotOutline>().ToList();
                // All or nothing: if any axis fails to yield a LotOutline, no area is erased and
                // none is created.
                if (outlines.Count == axis.Count)
                {
                    Layer leito = ReurbStore.EnsureAreaLayer(d, tr, ReurbLayers.AreaCanteiro);
                    // Erases every area written in the first loop, the edited one included. Their
                    // handles still count toward the return value.
                    tr.Erase(polys.Where(a => handles.Contains(a.Polyline.Handle)).Select(a => a.Polyline), null);
                    foreach (LotOutline outline in outlines)
                    {
                        var poly = outline.ToPolyline(leito);
                        poly.Color = CadColor.ByLayer;
                        tr.Add(poly, null);
                        ReurbAreaData copy = data.Clone();
                        copy.Name = name;
                        // New areas start with no segment name.
                        copy.SegmentName = null;
                        ReurbStore.Write(tr, poly, copy);
                    }
                }
            }
        }

        if (key != newKey)
            foreach ((Polyline p, ReurbCrossingData cd) in ReurbStore.Crossings(d))
            {
                // A crossing that names the old key is renamed only when no other area outside the
                // written set still uses that key.
                if ((cd.A == key || cd.B == key)
                    && !polys.Any(a => a.Polyline.Handle != area.Polyline.Handle && ReurbStreets.Key(a) == key
                                       && !handles.Contains(a.Polyline.Handle)))
                {
                    var rebuilt = cd with { A = Rename(cd.A), B = Rename(cd.B), Owner = Rename(cd.Owner) };
                    // The crossing is registered with the transaction as modified before its app
                    // data is replaced.
                    tr.Modify(p, null);
                    p.SetAppData(ReurbJson.CrossingApp, ReurbJson.Write(rebuilt));
                }
            }

        if (ReurbStreetGenerator.HasGenerated(d))
        {
            var search = noStreetLayer ? ReurbStreetGenerator.Search.Missing : ReurbStreetGenerator.Search.None;
            // If Snapshot yields nothing, plan stays null and Apply is skipped.
            ReurbStreetGenerator.Plan? plan = ReurbStreetGenerator.Snapshot(d, out _, search) is { } input
                ? ReurbStreetGenerator.Compute(input) : null;
            // If the generator cannot produce the renamed street, each written area gets back its
            // saved Drawing, and the plan is recomputed without the Missing search.
            if (noStreetLayer && plan?.Vias.ContainsKey(newKey) != true)
            {
                foreach (ReurbArea a in ReurbStore.RawAreas(d).Where(a => handles.Contains(a.Polyline.Handle)))
                {
                    ReurbAreaData copy = a.Data.Clone();
                    copy.Drawing = shape.GetValueOrDefault(a.Polyline.Handle);
                    ReurbStore.Write(tr, a.Polyline, copy);
                }
                plan = ReurbStreetGenerator.HasGenerated(d)
                    && ReurbStreetGenerator.Snapshot(d, out _, ReurbStreetGenerator.Search.None) is { } clean
                    ? ReurbStreetGenerator.Compute(clean) : null;
            }
            if (plan != null)
                ReurbStreetGenerator.Apply(d, tr, measurer, plan);
        }
        // Labels and automatic fronts are refreshed on every path, even when nothing was matched.
        ReurbOps.RefreshLabels(d, tr, measurer);
        ReurbFrontAuto.Refresh(d, tr, measurer);
        return handles.Count;

        // Maps only an exact match of the old key to newKey; any other value passes through
        // unchanged.
        string Rename(string s) => s == key ? newKey : s;
    }

    /// <summary>Grava a escolha de cada cruzamento da via (vazio = volta ao automático) e
    /// reorganiza o leito.</summary>
    public static bool ApplyCrossings(Document d, Transaction tr, ITextMeasurer measurer,
                                      IReadOnlyDictionary<ulong, string> choices)
    {
        // Maps crossing handles to the street chosen to own them; only these entries go to
        // Organize.
        var owners = new Dictionary<ulong, string>();
        bool changed = false;
        foreach ((Polyline p, ReurbCrossingData cd) in ReurbStore.Crossings(d))
        {
            // Crossings with no entry in choices are left alone.
            if (!choices.TryGetValue(p.Handle, out string? pick)) continue;
            // An empty choice clears a manual pick. It counts as a change only if the crossing was
            // manual.
            if (pick.Length == 0)
            {
                if (!cd.Manual) continue;
                tr.Modify(p, null);
                p.SetAppData(ReurbJson.CrossingApp, ReurbJson.Write(cd with { Manual = false }));
                changed = true;
            }
            else if ((pick == cd.A || pick == cd.B) && (!cd.Manual || cd.Owner != pick))
            {
                owners[p.Handle] = pick;
                changed = true;
            }
        }
        // Nothing is reorganized when no crossing changed.
        if (!changed) return false;
        ReurbStreetOrganizer.Organize(d, tr, measurer, owners);
        return true;
    }

    /// <summary>Divide o canteiro que contém o ponto pela reta que passa nele e segue o canteiro.</summary>
    public static bool Split(Document d, Transaction tr, ITextMeasurer measurer, ReurbArea area,
                             Vector3d point, out string why)
    {
        why = string.Empty;
        // Candidates are the non-crossing areas with the same street key as area, area itself
        // included.
        var others = ReurbStore.RawAreas(d).Where(a => a.IsStreet && !a.IsCrossing && ReurbStreets.Key(a) == ReurbStreets.Key(area)).ToList();
        (ReurbArea? owner, LotOutline? outline) = others.Select(a => (a,
            JalteTia.Editor.Lots.LotOutline.FromPolyline(a.Polyline, 0.01))).FirstOrDefault(x => x.Item2?.Contains(point) == true);
        // No candidate outline contains the point.
        if (outline == null)
        {
            why = "Aponte o ponto que divide o canteiro.";
            return false;
        }
        // Generated areas are refused.
        if (owner!.Data.Generated) { why = "Canteiro de logradouro não se divide na mão."; return false; }

        double f = PaperUnits.MetersPerUnit(d);
        // The precision grid works out to 1e-7 meters, expressed in drawing units.
        var grid = new ReurbStreetOrganizer.GeometryOps(1e-07 / f);
        // O corte segue o canteiro: reta que passa no ponto, alinhada ao retângulo mínimo.
        var box = ReurbStreets.Shape(outline);
        // The cut direction is the angle of the outline's minimum rectangle, so the cut runs along
        // the area's main axis.
        double theta = LotGeometry.MinimumRectangle(outline.Densify(0.01)).Item1;
        var dir = new Vector3d(Math.Cos(theta), Math.Sin(theta), 0);
        var cut = GeometryOps.HalfPlane(box.EnvelopeInternal, point, dir, 0);
        // Pieces come from both sides of the half-plane. Area times f squared is in square meters,
        // so slivers of 0.01 m² or less are dropped. Sorting puts the largest piece first.
        var pieces = ReurbStreetOrganizer.PolygonsOf(grid.OverlayGeometries(box, cut, SpatialFunction.Intersection))
                                         .Concat(ReurbStreetOrganizer.PolygonsOf(grid.OverlayGeometries(box, cut, SpatialFunction.Difference)))
                                         .Where(p => p.Area * f * f > 0.01)
                                         .OrderByDescending(p => p.Area).ToList();
        // A line that misses the area leaves a single piece.
        if (pieces.Count < 2) { why = "Não cortou o canteiro em dois."; return false; }

        // The largest piece keeps the original polyline and its data. Each other piece becomes a
        // new polyline on the same layer with a copy of that data and no segment name.
        ReurbStreetOrganizer.ReplaceStreetShape(tr, owner.Polyline, pieces[0]);
        foreach (var piece in pieces.Skip(1))
        {
            Polyline poly = ReurbStreetOrganizer.ToLotOutline(piece).ToPolyline(owner.Polyline.Layer);
            poly.Color = CadColor.ByLayer;
            tr.Add(poly, null);
            ReurbAreaData copy = owner.Data.Clone();
            copy.SegmentName = null;
            ReurbStore.Write(tr, poly, copy);
        }
        ReurbOps.RefreshLabels(d, tr, measurer);
        return true;
    }

    /// <summary>Une os canteiros da mesma via que se tocam, quando a união forma um só polígono sem furos.</summary>
    public static int Join(Document d, Transaction tr, ITextMeasurer measurer, ReurbArea area, out string why)
    {
        why = string.Empty;
        // Generated areas are refused.
        if (area.Data.Generated) { why = "Canteiro de logradouro não se une na mão."; return 0; }
        double f = PaperUnits.MetersPerUnit(d);
        var grid = new ReurbStreetOrganizer.GeometryOps(1e-07 / f);
        // Takes every non-crossing area with the same street key, not only those touching area.
        // Outlines that cannot be built are left out.
        var pieces = ReurbStore.RawAreas(d).Where(a => a.IsStreet && !a.IsCrossing && ReurbStreets.Key(a) == ReurbStreets.Key(area))
            .Select(a => (a, outline: JalteTia.Editor.Lots.LotOutline.FromPolyline(a.Polyline, 0.01))).Where(x => x.outline != null)
            .Select(x => (x.a, shape: (NetTopologySuite.Geometries.Geometry)grid.UnionSingle(ReurbStreets.Shape(x.outline!)))).ToList();
        double tolerance = ReurbStreets.TouchTolerance(f);
        int joined = 0;
        bool changed = true;
        // The scan restarts after each merge because the list has shrunk. It ends once a full pass
        // merges nothing.
        while (changed)
        {
            changed = false;
            for (int i = 0; i < pieces.Count && !changed; i++)
                for (int j = i + 1; j < pieces.Count && !changed; j++)
                {
                    // Pairs farther apart than the touch tolerance are skipped.
                    if (pieces[i].shape.Distance(pieces[j].shape) > tolerance) continue;
                    var union = ReurbStreetOrganizer.PolygonsOf(grid.UnionGeometries([grid.BufferGeometry(pieces[i].shape), pieces[j].shape])).ToList();
                    // A merge is kept only when it forms exactly one polygon with no holes.
                    if (union.Count != 1 || union[0].NumInteriorRings > 0) continue;
                    // The first area of the pair keeps its polyline with the merged shape. The
                    // second is erased and dropped from the list.
                    ReurbStreetOrganizer.ReplaceStreetShape(tr, pieces[i].a.Polyline, union[0]);
                    tr.Erase(pieces[j].a.Polyline, null);
                    pieces[i] = (pieces[i].a, union[0]);
                    pieces.RemoveAt(j);
                    joined++;
                    changed = true;
                }
        }
        if (joined == 0)
        {
            // Which message is shown depends only on whether the street has fewer than two usable
            // areas.
            why = pieces.Count < 2 ? "Esta via não tem outro canteiro para unir."
                                   : "Esse canteiro encosta no outro, mas não encaixa sem sobrar.";
            return 0;
        }
        ReurbOps.RefreshLabels(d, tr, measurer);
        return joined;
    }
}
