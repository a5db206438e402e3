using System.Globalization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// The edits of the regularization on the drawing: the nucleus, lots (registered, numbered and
/// labelled), areas, registrations and buildings. Every edit goes through the caller's transaction,
/// so one undo takes it back whole; the records themselves are read and written by <see cref="ReurbStore"/>.
/// </summary>
public static class ReurbOps
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ----- nucleus -----

    /// <summary>Makes <paramref name="polyline"/> the nucleus with this data: one nucleus per drawing, so the record leaves any other polyline.</summary>
    public static void SetNucleus(Document d, Transaction tr, Polyline polyline, ReurbNucleus nucleus)
    {
        foreach (var other in d.ModelSpace.Entities.OfType<Polyline>()
                     .Where(p => !ReferenceEquals(p, polyline) && p.GetAppData(ReurbStore.NucleusRecord) != null).ToList())
        {
            tr.Modify(other);
            other.SetAppData(ReurbStore.NucleusRecord, null);
        }
        ReurbStore.Write(tr, polyline, nucleus);
    }

    /// <summary>A new closed polyline for an outline, or the picked boundary itself when one is given; added to the drawing on <paramref name="layer"/>.</summary>
    public static Polyline PolylineFor(Transaction tr, LotOutline outline, Polyline? boundary, Layer layer)
    {
        if (boundary is not null)
        {
            ReurbStore.MoveTo(tr, boundary, layer);
            return boundary;
        }
        var pl = outline.ToPolyline(layer);
        pl.IsClosed = true;
        tr.Add(pl);
        return pl;
    }

    // ----- lots -----

    /// <summary>The label settings of the drawing: the plot scale, the heights and the nucleus' label style (or the lot's own kind).</summary>
    public static LotLabelSettings LotSettings(Document d, AnnotationHeights heights, string? labelKind)
    {
        var nucleus = ReurbStore.Nucleus(d)?.Nucleus;
        var style = ReurbLabelStyle.Of(nucleus);
        if (!string.IsNullOrEmpty(labelKind)) style = style.WithKind(labelKind);
        double number = style.NumberMm > 0 ? style.NumberMm : heights.LotNumber;
        double area = style.AreaMm > 0 ? style.AreaMm : heights.LotArea;
        double side = style.SideMm > 0 ? style.SideMm : heights.LotSides;
        var options = LotLabeling.Options(number, area, side, false, style.SharedOnce, style.Quadra, "numero", style.ToStyle());
        return new LotLabelSettings(LotLabeling.DefaultPlotScale(d), options, true);
    }

    /// <summary>
    /// Registers one lot: labels it (drawing its outline when there is no <paramref name="source"/>),
    /// writes its quadra and number, and its Reurb data.
    /// </summary>
    public static LotLabelResult RegisterLot(Document d, Transaction tr, ITextMeasurer measurer, LotLabelSettings settings,
        LotOutline outline, Polyline? source, string quadra, string number, Vector3d? frontHint,
        (Vector3d Start, Vector3d End)? frontLine = null, ReurbLotData? data = null, string? occupant = null)
    {
        var request = new LotLabelRequest(outline.Cleaned(0.05), source!, number, quadra.Length > 0 ? quadra : null, frontHint, frontLine)
        {
            Occupant = occupant ?? (settings.Options.Style?.Occupant == true && source is not null ? OccupantName(d, source) : null),
        };
        var result = LotLabeling.Label(d, tr, measurer, [request], settings).First();
        ReurbStore.Write(tr, result.Lot, data ?? ReurbStore.LotOf(result.Lot)?.Data ?? new ReurbLotData());
        RefreshFrontMarks(d, tr, [result.Lot.Handle]);
        return result;
    }

    /// <summary>Labels one lot again with its front on the side nearest <paramref name="point"/>; side data follows its physical side.</summary>
    public static LotLabelResult SetFront(Document d, Transaction tr, ITextMeasurer measurer, ReurbLot lot, Vector3d? point,
        (Vector3d Start, Vector3d End)? frontLine = null, string? quadra = null, string? number = null, ReurbLotData? data = null)
    {
        var outline = LotOutline.FromPolyline(lot.Polyline, 0.01)?.Clockwise()
            ?? throw new InvalidOperationException(lot.Title + ": contorno inválido.");
        int count = outline.Count;
        int shift = LotSides.FrontIndex(outline, Array.Empty<LotStreet>(), Array.Empty<LotOutline>(), point, frontLine)
            - LotSides.FrontIndex(outline, Array.Empty<LotStreet>(), Array.Empty<LotOutline>(), lot.Lot.Front, null);
        var stored = (data ?? lot.Data).Clone();
        RotateKeys(stored.Links, shift, count);
        RotateKeys(stored.Neighbors, shift, count);
        var settings = LotLabelSettings.From(lot.Lot);
        var request = new LotLabelRequest(outline.Cleaned(0.05), lot.Polyline, number ?? lot.Number,
            (quadra ?? lot.Quadra) is { Length: > 0 } q ? q : null, point, frontLine)
        {
            Occupant = settings.Options.Style?.Occupant == true ? OccupantName(d, lot.Polyline) : null,
        };
        var result = LotLabeling.Label(d, tr, measurer, [request], settings).First();
        ReurbStore.Write(tr, result.Lot, stored);
        RefreshFrontMarks(d, tr, [result.Lot.Handle]);
        return result;
    }

    /// <summary>
    /// Side data is keyed by the side's number counted from the front. When the front moves by
    /// <paramref name="shift"/> sides, each key moves the other way, so the data stays on its side.
    /// </summary>
    public static void RotateKeys<T>(Dictionary<string, T> map, int shift, int count)
    {
        if (count <= 0 || shift % count == 0 || map.Count == 0) return;
        var moved = new Dictionary<string, T>();
        foreach (var (key, value) in map)
        {
            if (int.TryParse(key, NumberStyles.Integer, Inv, out int i))
                moved[(((i - shift) % count + count) % count).ToString(Inv)] = value;
            else
                moved[key] = value;
        }
        map.Clear();
        foreach (var (key, value) in moved) map[key] = value;
    }

    /// <summary>The first occupant's name of a lot, for the label; null when the lot has none or they can't be read.</summary>
    public static string? OccupantName(Document d, Polyline lot)
        => ReurbStore.Nucleus(d) is { } n && ReurbStore.Occupants(n.Nucleus, lot) is { Count: > 0 } people
            ? people.FirstOrDefault(o => !o.IsEmpty)?.Name
            : null;

    /// <summary>The next lot number of a quadra: one past the highest numeric number in it.</summary>
    public static int NextInQuadra(Document d, string quadra)
    {
        var key = ReurbQuadras.Key(quadra);
        return ReurbStore.Lots(d).Where(l => ReurbQuadras.Key(l.Quadra) == key)
            .Select(l => int.TryParse(l.Number, NumberStyles.None, Inv, out int n) ? n : 0)
            .DefaultIfEmpty(0).Max() + 1;
    }

    /// <summary>The first number from <paramref name="from"/> on that no lot of the quadra holds (the lot <paramref name="except"/> aside).</summary>
    public static int NextFree(Document d, string quadra, int from, ulong except)
    {
        int n = Math.Max(1, from);
        while (Clash(d, quadra, NumberText(d, quadra, n), except) is not null) n++;
        return n;
    }

    /// <summary>A number as the drawing writes them: zero-padded to two digits when its lots are numbered that way.</summary>
    public static string NumberText(Document d, string quadra, int number)
    {
        bool padded = ReurbStore.Lots(d).Any(l => l.Number.Length >= 2 && l.Number[0] == '0');
        return number.ToString(padded ? "00" : "0", Inv);
    }

    /// <summary>The lot of the quadra that already holds this number, other than the lot <paramref name="except"/>.</summary>
    public static ReurbLot? Clash(Document d, string quadra, string number, ulong except)
    {
        var key = ReurbStore.LotKey(quadra, number);
        return ReurbStore.Lots(d).FirstOrDefault(l => l.Key == key && l.Polyline.Handle != except);
    }

    /// <summary>Moves every numeric lot of the quadra from <paramref name="from"/> up by one, to make room; returns how many moved.</summary>
    public static int ShiftQuadra(Document d, Transaction tr, ITextMeasurer measurer, string quadra, int from, ulong except)
    {
        var key = ReurbQuadras.Key(quadra);
        var moving = ReurbStore.Lots(d)
            .Where(l => l.Polyline.Handle != except && ReurbQuadras.Key(l.Quadra) == key
                && int.TryParse(l.Number, NumberStyles.None, Inv, out int n) && n >= from)
            .OrderByDescending(l => int.Parse(l.Number, NumberStyles.None, Inv)).ToList();
        foreach (var lot in moving)
            Renumber(d, tr, measurer, lot, NumberText(d, quadra, int.Parse(lot.Number, NumberStyles.None, Inv) + 1));
        return moving.Count;
    }

    /// <summary>Numbers the lots of a quadra again in reading order from <paramref name="start"/>; returns how many were numbered.</summary>
    public static int RenumberQuadra(Document d, Transaction tr, ITextMeasurer measurer, string quadra, int start, bool street)
    {
        var key = ReurbQuadras.Key(quadra);
        var lots = ReurbStore.Lots(d).Where(l => ReurbQuadras.Key(l.Quadra) == key)
            .Select(l => (Lot: l, Outline: LotOutline.FromPolyline(l.Polyline, 0.01)))
            .Where(x => x.Outline is not null).ToList();
        var ordered = LotLabeling.ReadingOrder(lots, x => x.Outline!);
        int n = start;
        foreach (var (lot, _) in ordered)
            Renumber(d, tr, measurer, lot, (n++).ToString(street ? "00" : "0", Inv));
        return ordered.Count;
    }

    static void Renumber(Document d, Transaction tr, ITextMeasurer measurer, ReurbLot lot, string number)
    {
        var outline = LotOutline.FromPolyline(lot.Polyline, 0.01) ?? throw new InvalidOperationException(lot.Title + ": contorno inválido.");
        var request = new LotLabelRequest(outline.Cleaned(0.05), lot.Polyline, number, lot.Quadra.Length > 0 ? lot.Quadra : null, lot.Lot.Front);
        LotLabeling.Label(d, tr, measurer, [request], LotLabelSettings.From(lot.Lot));
    }

    // ----- labels -----

    /// <summary>Whether any lot or quadra label no longer matches its lot.</summary>
    public static bool LabelsStale(Document d) => LotLabeling.HasStale(d);

    /// <summary>Relabels the lots (only <paramref name="handles"/> when given, only changed ones when <paramref name="changedOnly"/>) and redraws their front marks.</summary>
    public static void RefreshLabels(Document d, Transaction tr, ITextMeasurer measurer,
        IReadOnlyCollection<ulong>? handles = null, IReadOnlyCollection<Polyline>? also = null, bool changedOnly = true)
    {
        IEnumerable<Polyline>? only = null;
        if (handles is not null || also is not null)
        {
            var set = handles is null ? new HashSet<ulong>() : new HashSet<ulong>(handles);
            only = ReurbStore.Lots(d).Select(l => l.Polyline).Where(p => set.Contains(p.Handle)).Concat(also ?? []).Distinct();
        }
        var done = LotLabeling.Update(d, tr, measurer, only, changedOnly);
        RefreshFrontMarks(d, tr, [.. done.Select(r => r.Lot.Handle)]);
    }

    /// <summary>Puts the nucleus' label style on every lot and relabels them; returns how many were relabelled.</summary>
    public static int ApplyLabelStyle(Document d, Transaction tr, ITextMeasurer measurer, AnnotationHeights heights)
    {
        int n = 0;
        foreach (var lot in ReurbStore.Lots(d))
        {
            var outline = LotOutline.FromPolyline(lot.Polyline, 0.01);
            if (outline is null) continue;
            var settings = LotSettings(d, heights, lot.Data.LabelKind) with { PlotScale = lot.Lot.PlotScale, Auto = lot.Lot.Auto };
            var request = new LotLabelRequest(outline.Cleaned(0.05), lot.Polyline, lot.Number, lot.Quadra.Length > 0 ? lot.Quadra : null, lot.Lot.Front)
            {
                Occupant = settings.Options.Style?.Occupant == true ? OccupantName(d, lot.Polyline) : null,
            };
            LotLabeling.Label(d, tr, measurer, [request], settings);
            n++;
        }
        return n;
    }

    /// <summary>
    /// The front marks: a short non-plotting line on the front side of each lot, so the front
    /// the memorial reads is seen on the drawing. Those of <paramref name="handles"/> are drawn again.
    /// </summary>
    public static void RefreshFrontMarks(Document d, Transaction tr, IReadOnlyCollection<ulong> handles)
    {
        if (handles.Count == 0) return;
        var set = new HashSet<ulong>(handles);
        var owners = set.Select(h => h.ToString(Inv)).ToHashSet(StringComparer.Ordinal);
        tr.Erase(d.ModelSpace.Entities.Where(e => e.GetAppData(ReurbStore.FrontRecord) is { } o && owners.Contains(o)).ToList());
        Layer? layer = null;
        foreach (var lot in ReurbStore.Lots(d).Where(l => set.Contains(l.Polyline.Handle)))
        {
            if (ReurbStore.Oriented(lot.Polyline, lot.Lot) is not { Count: > 0 } oriented) continue;
            var edge = oriented.Edge(0);
            layer ??= ReurbStore.EnsureFrontLayer(d, tr);
            var mark = new Polyline(layer, PolylineKind.Lightweight);
            mark.Vertices.Add(new PolylineVertex(edge.Start, edge.Bulge));
            mark.Vertices.Add(new PolylineVertex(edge.End, 0));
            mark.SetAppData(ReurbStore.FrontRecord, lot.Polyline.Handle.ToString(Inv));
            tr.Add(mark);
        }
    }

    /// <summary>After a commit: front marks whose lot is gone are dropped with it.</summary>
    public static void Follow(Transaction tx, EditorSession s)
    {
        var d = s.Document;
        var lots = ReurbStore.Lots(d).Select(l => l.Polyline.Handle.ToString(Inv)).ToHashSet(StringComparer.Ordinal);
        var stray = d.ModelSpace.Entities.Where(e => e.GetAppData(ReurbStore.FrontRecord) is { } o && !lots.Contains(o)).ToList();
        if (stray.Count == 0) return;
        using var tr = d.StartTransaction(tx.Name);
        tr.Erase(stray);
        tr.Commit();
    }

    // ----- areas, registrations, buildings -----

    /// <summary>Marks an area (street, green area…) on its kind's layer; the picked polyline is used when given. Overlapping the nucleus is not required.</summary>
    public static Polyline MarkArea(Document d, Transaction tr, ITextMeasurer measurer, LotOutline outline, Polyline? source, ReurbAreaData data)
    {
        if (source is not null && LotRecord.Of(source) is not null)
            throw new InvalidOperationException("Esta polilinha já é um lote.");
        var pl = PolylineFor(tr, outline.Clockwise(), source, ReurbStore.EnsureAreaLayer(d, tr, data.Kind));
        ReurbStore.Write(tr, pl, data);
        return pl;
    }

    /// <summary>Marks a registration ring (matrícula) on its layer; the picked polyline is used when given.</summary>
    public static Polyline MarkRegistration(Document d, Transaction tr, LotOutline outline, Polyline? source, ReurbRegistrationData data)
    {
        if (source is not null && LotRecord.Of(source) is not null)
            throw new InvalidOperationException("Esta polilinha já é um lote.");
        var pl = PolylineFor(tr, outline.Clockwise(), source, ReurbStore.EnsureLayer(d, tr, ReurbStore.RegistrationLayer, 4));
        ReurbStore.Write(tr, pl, data);
        return pl;
    }

    /// <summary>The registrations read from a file: one ring each, all with the same data; rings too small to be a parcel are skipped.</summary>
    public static (IReadOnlyList<Polyline> Polylines, int Skipped) ImportRegistrations(Document d, Transaction tr,
        IReadOnlyList<JalteTia.Geo.Shapes.ShapefilePolygon> polygons, ReurbRegistrationData data)
    {
        var made = new List<Polyline>();
        int skipped = 0;
        foreach (var p in polygons)
        {
            var ring = p.Ring.Count > 1 && p.Ring[0].DistanceTo(p.Ring[^1]) < 1e-9 ? p.Ring.Take(p.Ring.Count - 1).ToList() : p.Ring.ToList();
            var outline = new LotOutline(ring);
            if (!outline.IsValid) { skipped++; continue; }
            var copy = data.Clone();
            made.Add(MarkRegistration(d, tr, outline, null, copy));
        }
        return (made, skipped);
    }

    /// <summary>Marks a building footprint; a picked polyline that is not a lot becomes the building itself.</summary>
    public static Polyline MarkBuilding(Document d, Transaction tr, LotOutline outline, Polyline? source)
    {
        var pl = PolylineFor(tr, outline, source, ReurbStore.EnsureLayer(d, tr, ReurbStore.BuildingLayer, 2));
        tr.Modify(pl);
        pl.SetAppData(ReurbStore.BuildingRecord, "1");
        return pl;
    }

    /// <summary>Gives each lot of <paramref name="plan"/> its new number; returns how many lots changed.</summary>
    public static int ApplyRenumberQuadra(Document d, Transaction tr, ITextMeasurer measurer, ReurbRenumberPlan plan)
    {
        var lots = ReurbStore.Lots(d).ToDictionary(l => l.Polyline.Handle);
        int count = 0;
        foreach (var item in plan.Items.Where(i => !string.Equals(i.From, i.To, StringComparison.Ordinal)))
        {
            if (!lots.TryGetValue(item.Handle, out var lot)) continue;
            Renumber(d, tr, measurer, lot, item.To);
            count++;
        }
        return count;
    }

    /// <summary>Shows or hides (null: switches) the lots' front marks; returns whether they are visible.</summary>
    public static bool SetFrontMarksVisible(Document d, bool? visible)
    {
        using var tr = d.StartTransaction("Frentes (visão)");
        var layer = ReurbStore.EnsureFrontLayer(d, tr);
        var on = visible ?? !layer.IsOn;
        if (layer.IsOn != on) { tr.Record(() => layer.IsOn = !on, () => layer.IsOn = on); layer.IsOn = on; }
        tr.Commit();
        return on;
    }
}
