using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// One place that knows the regularization records on the drawing; the rest reads and writes through here.
/// </summary>
public static partial class ReurbStore
{
    public const string NucleusRecord = "UMB_REURB_NUCLEO";
    public const string LotRecord = "UMB_REURB_LOTE";
    public const string OccupantsRecord = "UMB_REURB_OCUPANTES";
    public const string AreaRecord = "UMB_REURB_AREA";
    public const string RegistrationRecord = "UMB_REURB_MATRICULA";
    public const string BuildingRecord = "UMB_REURB_EDIF";
    public const string LabelRecord = "UMB_REURB_ROTULO";
    public const string CrossingRecord = "UMB_REURB_CRUZAMENTO";
    public const string CrossingHatchRecord = "UMB_REURB_CRUZAMENTO_HACHURA";
    public const string CrossingLayer = "REURB-CRUZAMENTOS";
    public const string AxisRecord = "UMB_REURB_EIXO";
    public const string AxisLayer = "REURB-EIXOS";
    public const string CurbLayer = "REURB-MEIO-FIO";
    public const string NucleusLayer = "REURB-NUCLEO";
    public const string RegistrationLayer = "REURB-MATRICULAS";
    public const string BuildingLayer = "REURB-EDIFICACAO";
    public const string LabelLayer = "REURB-ROTULOS";
    public const string FrontLayer = "UMB-REURB-FRENTE";
    public const string FrontRecord = "UMB_REURB_FRENTE";

    /// <summary>Each classified land kind gets its own layer and colour.</summary>
    private static readonly Dictionary<string, (string Layer, int Color)> AreaLayers =
        new(StringComparer.Ordinal)
        {
            [ReurbLotType.Public] = ("REURB-RUA", 8),
            [ReurbLotType.GreenArea] = ("REURB-AREAS-VERDES", 3),
            [ReurbLotType.Institutional] = ("REURB-AREAS-INSTITUCIONAIS", 5),
            [ReurbLotType.Service] = ("REURB-AREAS-SERVICOS", 4),
            [ReurbLotType.EventSpace] = ("REURB-AREA-FESTAS", 30),
            [ReurbLotType.Internal] = ("REURB-VIAS-INTERNAS", 94),
        };

    /// <summary>
    /// An unknown kind falls back to the public street layer rather than failing. EnsureAreaLayer
    /// does the same.
    /// </summary>
    public static string AreaLayerName(string kind)
        => AreaLayers.TryGetValue(kind, out var a) ? a.Layer : AreaLayers[ReurbLotType.Public].Layer;

    /// <summary>The quadra + lot identity, normalized on both parts.</summary>
    public static string LotKey(string quadra, string number)
        => ReurbQuadras.Key(quadra) + '|' + ReurbQuadras.Key(number);

    /// <summary>The lot title as <c>LOTE {N} - QUADRA {N}</c>. A single-digit number is padded with a leading zero.</summary>
    public static string LotTitle(string quadra, string number)
    {
        string n = (number ?? string.Empty).Trim();
        // Only a single ASCII digit is padded. For example, "7" becomes "07", while "12" and "A"
        // stay as they are.
        if (n.Length == 1 && char.IsAsciiDigit(n[0])) n = "0" + n;
        string q = (quadra ?? string.Empty).Trim();
        // When the quadra is blank, the title is just "LOTE 07".
        return string.IsNullOrEmpty(q) ? "LOTE " + n : "LOTE " + n + " - QUADRA " + q;
    }

    /// <summary>The nucleus polyline together with its data, when the drawing has one.</summary>
    public static (Polyline Polyline, ReurbNucleus Nucleus)? Nucleus(Document d)
    {
        // The first polyline in model space order that carries a nucleus record wins. Any later
        // ones are ignored.
        foreach (var pl in d.ModelSpace.Entities.OfType<Polyline>())
        {
            var n = ReurbJson.Parse<ReurbNucleus>(pl.GetAppData(NucleusRecord));
            if (n != null) return (pl, n);
        }
        return null;
    }

    public static LotOutline? NucleusOutline(Document d)
        => Nucleus(d) is { } n ? LotOutline.FromPolyline(n.Polyline, 0.01)?.Clockwise() : null;

    /// <summary>Every committed lot, with its data, in model space order.</summary>
    public static List<ReurbLot> Lots(Document d)
        => d.ModelSpace.Entities.OfType<Polyline>()
            .Select(e => (pl: e, rec: JalteTia.Editor.Lots.LotRecord.Of(e)))
            .Where(x => x.rec != null)
            .Select(x => new ReurbLot(x.pl, x.rec!, ReurbJson.Parse<ReurbLotData>(x.pl.GetAppData(LotRecord)) ?? new ReurbLotData()))
            .ToList();

    /// <summary>
    /// Every area on the drawing; when there are at least two streets, the street areas are split into segments.
    /// </summary>
    public static List<ReurbArea> Areas(Document d)
    {
        var raw = RawAreas(d);

        // Street segmenting needs at least two streets. With one or none, the raw areas are
        // returned unchanged.
        return raw.Count(a => a.IsStreet) >= 2
            ? ReurbStreets.WithSegments(raw, NucleusOutline(d), PaperUnits.MetersPerUnit(d))
            : raw;
    }

    /// <summary>The areas as written, without the street segments.</summary>
    public static List<ReurbArea> RawAreas(Document d)
        => d.ModelSpace.Entities.OfType<Polyline>()
            .Select(e => (pl: e, data: ReurbJson.Parse<ReurbAreaData>(e.GetAppData(AreaRecord))))
            .Where(x => x.data != null)
            .Select(x => new ReurbArea(x.pl, x.data!))
            .ToList();

    /// <summary>Every crossing polygon on the drawing, with its data.</summary>
    public static List<(Polyline Polygon, ReurbCrossingData Crossing)> Crossings(Document d)
        => d.ModelSpace.Entities.OfType<Polyline>()
            .Select(e => (pl: e, data: ReurbJson.Parse<ReurbCrossingData>(e.GetAppData(CrossingRecord))))
            .Where(x => x.data != null)
            .Select(x => (x.pl, x.data!))
            .ToList();

    /// <summary>Every matricula polygon on the drawing, with its data.</summary>
    public static List<ReurbRegistration> Registrations(Document d)
        => d.ModelSpace.Entities.OfType<Polyline>()
            .Select(e => (pl: e, data: ReurbJson.Parse<ReurbRegistrationData>(e.GetAppData(RegistrationRecord))))
            .Where(x => x.data != null)
            .Select(x => new ReurbRegistration(x.pl, x.data!))
            .ToList();

    /// <summary>The streets of the plat: registered axes plus the collected streets they do not cover, without
    /// two-point streets whose midpoint lies inside a street area.</summary>
    public static List<LotStreet> Streets(Document d)
    {
        var streets = LotStreets.Collect(d);
        var axes = ReurbAxes.Registered(d);
        if (axes.Count > 0)
        {
            var combined = new List<LotStreet>();
            // Collected streets that lie on the same line as a registered axis are dropped, so the
            // axis takes their place.
            combined.AddRange(streets.Where(s => !axes.Exists(a => a.SameLine(s.Axis))));
            // An axis with an empty name still becomes a street, under the name "Rua sem nome".
            combined.AddRange(axes.Select(a => new LotStreet(a.Name.Length > 0 ? a.Name : "Rua sem nome", a.Points)));
            streets = combined;
        }

        // Only street areas count here. Each outline is densified so the containment test below
        // follows its edges closely.
        var publics = Areas(d).Where(a => a.IsStreet)
            .Select(a => LotOutline.FromPolyline(a.Polyline, 0.01)?.Densify(0.01)).OfType<List<Vector3d>>().ToList();
        if (publics.Count == 0 || streets.Count == 0) return streets;
        // Only two-point streets are dropped, and only when their midpoint lies inside a street
        // area. For example, an axis from (0,0) to (10,0) is tested at (5,0). Longer streets are
        // always kept.
        return streets.Where(s => !(s.Axis.Count == 2 && publics.Exists(o => LotGeometry.Contains(o, (s.Axis[0] + s.Axis[1]) * 0.5)))).ToList();
    }

    /// <summary>Layers no allotment analysis should read as land.</summary>
    public static IReadOnlyList<string> BoundaryIgnoredLayers { get; } =
        [.. LotLabeling.LabelLayers, AxisLayer, CurbLayer, FrontLayer, "REURB-AQUISICOES", "REURB-ROTULO-RUA", CrossingLayer];

    /// <summary>Every building polyline on the drawing.</summary>
    public static List<Polyline> Buildings(Document d)
        => d.ModelSpace.Entities.OfType<Polyline>().Where(e => e.GetAppData(BuildingRecord) != null).ToList();

    /// <summary>
    /// A committed lot's outline, clockwise and oriented from the recorded front.
    /// </summary>
    public static LotOutline? Oriented(Polyline pl, LotRecord r)
    {
        var outline = LotOutline.FromPolyline(pl, 0.01)?.Clockwise();
        // No streets or neighbour outlines are passed, so the front comes only from the recorded
        // front on the lot record.
        return outline == null ? null : LotSides.Oriented(outline, LotSides.FrontIndex(outline, Array.Empty<LotStreet>(), Array.Empty<LotOutline>(), r.Front));
    }

    /// <summary>The lot with this quadra + number, when the drawing has it.</summary>
    public static ReurbLot? FindLot(Document d, string quadra, string number)
    {
        string key = LotKey(quadra, number);
        // Matching uses the normalized key, so the quadra and number may differ in the form given
        // and still match.
        return Lots(d).FirstOrDefault(l => l.Key == key);
    }

    /// <summary>The smallest lot whose footprint contains the point, when there is one.</summary>
    public static ReurbLot? LotAt(Document d, Vector3d p)
        => Lots(d).Select(l => (l, o: LotOutline.FromPolyline(l.Polyline, 0.01)))
            .Where(x => x.o != null && x.o!.Contains(p)).OrderBy(x => x.o!.Area).Select(x => x.l).FirstOrDefault();

    /// <summary>A lot's data off its polyline, when it carries one.</summary>
    public static ReurbLot? LotOf(Polyline pl)
        => JalteTia.Editor.Lots.LotRecord.Of(pl) is { } r ? new ReurbLot(pl, r, ReurbJson.Parse<ReurbLotData>(pl.GetAppData(LotRecord)) ?? new ReurbLotData()) : null;

    public static void Write(Transaction tr, Polyline pl, ReurbNucleus n)
    {
        // Modify is called before the data is set, so the change can be undone through the
        // transaction.
        tr.Modify(pl);
        pl.SetAppData(NucleusRecord, ReurbJson.Write(n));
    }

    public static void Write(Transaction tr, Polyline pl, ReurbLotData data)
    {
        tr.Modify(pl);
        pl.SetAppData(LotRecord, ReurbJson.Write(data));
    }

    public static void Write(Transaction tr, Polyline pl, ReurbAreaData data)
    {
        tr.Modify(pl);
        pl.SetAppData(AreaRecord, ReurbJson.Write(data));
    }

    public static void Write(Transaction tr, Polyline pl, ReurbRegistrationData data)
    {
        tr.Modify(pl);
        pl.SetAppData(RegistrationRecord, ReurbJson.Write(data));
    }

    /// <summary>The named layer; created (and undoable) through the transaction when missing.</summary>
    public static Layer EnsureLayer(Document d, Transaction tr, string name, int color)
    {
        // An existing layer keeps its own colour. The given colour only applies to a layer created
        // here.
        var existing = d.Layers[name];
        if (existing != null) return existing;
        var layer = new Layer(name) { Color = CadColor.FromIndex((short)color) };
        d.Layers.Add(layer);
        // The layer is added straight away. Undo removes it and redo adds the same instance back.
        tr.Record(() => d.Layers.Remove(layer), () => d.Layers.Add(layer));
        return layer;
    }

    /// <summary>The orientation-line layer: hidden from the print.</summary>
    public static Layer EnsureFrontLayer(Document d, Transaction tr)
    {
        var existing = d.Layers[FrontLayer];
        // An existing front layer is forced non-plottable on every call. This change is not
        // recorded in the transaction.
        if (existing != null) { existing.IsPlottable = false; return existing; }
        var layer = new Layer(FrontLayer) { Color = CadColor.FromIndex(30), IsPlottable = false };
        d.Layers.Add(layer);
        tr.Record(() => d.Layers.Remove(layer), () => d.Layers.Add(layer));
        return layer;
    }

    /// <summary>
    /// The fallback kind is always in the table, so the recursion ends after one step.
    /// </summary>
    public static Layer EnsureAreaLayer(Document d, Transaction tr, string kind)
        => AreaLayers.TryGetValue(kind, out var a)
            ? EnsureLayer(d, tr, a.Layer, a.Color)
            : EnsureAreaLayer(d, tr, ReurbLotType.Public);

    public static void MoveTo(Transaction tr, Entity e, Layer layer)
    {
        // When the entity is already on the layer, nothing happens, so its colour is left as is.
        if (ReferenceEquals(e.Layer, layer)) return;
        tr.Modify(e);
        e.Layer = layer;
        // A moved entity takes its colour from the new layer.
        e.Color = CadColor.ByLayer;
    }

    /// <summary>The decrypted occupants of one lot. Empty when none were stored; <c>null</c> when the nucleus has no
    /// key to decrypt with.</summary>
    public static List<ReurbOccupant>? Occupants(ReurbNucleus n, Polyline lot)
    {
        string? blob = lot.GetAppData(OccupantsRecord);
        // No occupant record means no occupants, and no key is needed to say so.
        if (blob == null) return new List<ReurbOccupant>();
        // A stored list that the nucleus has no key for gives null, which is not the same as an
        // empty list.
        if (!ReurbCrypto.TryKey(n, out var key)) return null;
        // A blob that parses to nothing is read as an empty list, not null.
        return ReurbJson.Parse<List<ReurbOccupant>>(ReurbCrypto.Unseal(key, blob)) ?? new List<ReurbOccupant>();
    }

    /// <summary>
    /// Stores one lot's occupants encrypted on the lot polyline, and their count on the lot's open record.
    /// </summary>
    public static void WriteOccupants(Transaction tr, Polyline nucleusPl, ReurbNucleus n, Polyline lot, IReadOnlyList<ReurbOccupant> occupants)
    {
        // The nucleus is written back only when EnsureKey reports it changed, so a fresh key is
        // stored through the transaction before any lot is sealed with it. Without that write, the
        // sealed lists could not be opened later.
        if (ReurbCrypto.EnsureKey(n, out var key)) Write(tr, nucleusPl, n);
        var data = ReurbJson.Parse<ReurbLotData>(lot.GetAppData(LotRecord)) ?? new ReurbLotData();
        // Empty entries are dropped both from the count and from the sealed list, so the two never
        // disagree.
        data.Occupants = occupants.Count(o => !o.IsEmpty);
        tr.Modify(lot);
        lot.SetAppData(LotRecord, ReurbJson.Write(data));
        // Null removes the occupant record, so a lot whose occupants are all empty carries no
        // ciphertext. The count on the lot record is the number of non-empty occupants and always
        // matches what is sealed.
        lot.SetAppData(OccupantsRecord, data.Occupants == 0 ? null : ReurbCrypto.Seal(key, ReurbJson.Write(occupants.Where(o => !o.IsEmpty).ToList())));
    }
}
