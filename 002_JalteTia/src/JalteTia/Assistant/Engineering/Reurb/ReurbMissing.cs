using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Marca no desenho os lados sem confrontante: os do perímetro do núcleo e os dos lotes.
/// Cada lado ganha um traço numa camada própria e, onde couber, um selo com texto ao lado.
/// </summary>
public static class ReurbMissing
{
    /// <summary>Camada própria dos sinais.</summary>
    public const string Layer = "UMB-REURB-FALTA";

    /// <summary>Registro dos sinais.</summary>
    public const string Record = "UMB_REURB_FALTA";

    /// <summary>O perímetro do núcleo, no lugar de um número de lote.</summary>
    public const string PerimeterOwner = "P";

    public const string KindStretch = "trecho";

    public const string KindSeal = "selo";

    public const string KindText = "texto";

    public const string AllDone = "Todos os lados têm confrontante.";

    /// <summary>Cor da camada dos sinais.</summary>
    private const short LayerColor = 20;

    /// <summary>1 = <see cref="Refresh"/> em curso — a flutuação não desenha por cima.</summary>
    private static int refreshing;

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Como se chama um lote no desenho: o número do lote, seguido da quadra quando houver.</summary>
    public static string ShortTitle(ReurbLot lot)
    {
        var numero = ReurbStore.LotTitle(null, lot.Number);
        var quadra = lot.Quadra.Trim();
        // A quadra longer than two characters, or starting with "Quadra", is joined with a dash. A
        // short code is joined with " em ".
        return quadra.Length == 0 ? numero : (quadra.Length > 2 || quadra.StartsWith("Quadra", StringComparison.OrdinalIgnoreCase) ? numero + " — " + quadra : numero + " em " + quadra);
    }

    /// <summary>Onde fica um lado do perímetro: o lado e os vértices que o limitam.</summary>
    public static string WherePerimeter(int side, int count)
        => $"Perímetro, lado {side + 1} (do vértice {side + 1} ao {(side + 1) % Math.Max(1, count) + 1})";

    /// <summary>Onde fica um lado de lote: o lote pelo nome, o número e o nome do lado.</summary>
    public static string WhereLot(ReurbLot lot, ReurbSide side)
        => $"{lot.Title}, {1 + side.Index}º lado ({side.Name.ToLowerInvariant()})";

    /// <summary>O lado é <b>sem confrontante</b> e tem ao menos o lado mínimo do núcleo?</summary>
    public static bool IsMissing(ReurbContext c, ReurbSide side) => c.Meters(side.Edge.Length) >= (c.Nucleus ?? new()).MinSide && IsMissing(side);

    /// <summary>O lado está marcado como sem confrontante, ou não tem vizinho?</summary>
    public static bool IsMissing(ReurbSide side) => side.Status == ReurbSideStatus.Missing || side.Neighbor.Length == 0;

    /// <summary>
    /// Os sinais: cada lado sem confrontante — perímetro primeiro, depois os lotes na ordem do núcleo.
    /// </summary>
    public static List<ReurbMissingSide> List(ReurbContext c)
    {
        List<ReurbMissingSide> marks = [];
        var perimeter = ReurbConfrontantBook.PerimeterOf(c);
        // Perimeter sides are listed by status alone. Only lot sides pass through the minimum side
        // length of the nucleus.
        foreach (var side in perimeter.Where(IsMissing))
            marks.Add(new(true, c.NucleusPolyline?.Handle ?? 0, side.Index, side.Edge, PerimeterOwner + (side.Index + 1).ToString(Invariant), WherePerimeter(side.Index, perimeter.Count), $"Perímetro do núcleo, {1 + side.Index}º lado: traço do confrontante não confirmado."));
        foreach (var lot in c.Ordered())
            foreach (var side in ReurbConfrontantBook.SidesOf(c, lot).Where(s => IsMissing(c, s)))
                marks.Add(new(false, lot.Polyline.Handle, side.Index, side.Edge, ReurbStore.LotOwner, WhereLot(lot, side), $"{ShortTitle(lot)}, {1 + side.Index}º lado ({side.Name.ToLowerInvariant()}): confrontante da PONTA não confrontado neste lado."));
        return marks;
    }

    /// <summary>
    /// O sinal seguinte ao informado, na ordem da lista; depois do último, volta ao primeiro.
    /// </summary>
    public static ReurbMissingSide? Next(ReurbContext c, bool perimeter, ulong handle, int side)
    {
        var marks = List(c);
        if (marks.Count == 0) return null;
        var lots = c.Ordered().Select((lote, indice) => new { Handle = lote.Polyline.Handle, Index = indice }).ToDictionary(item => item.Handle, item => item.Index);
        (int Kind, int Owner, int Side) Order(bool perimeter, ulong handle, int side) => (perimeter ? 0 : 1, perimeter ? 0 : lots.GetValueOrDefault(handle, int.MaxValue), side);
        var after = Order(perimeter, handle, side);
        // Marks are ordered with the perimeter first, then lots in nucleus order, then by side.
        // The first mark strictly after the given one is returned, and past the last it wraps to
        // the first. A lot handle not in the nucleus sorts after every lot.
        return marks.FirstOrDefault(m => Order(m.Perimeter, m.Handle, m.Side).CompareTo(after) > 0) ?? marks[0];
    }

    /// <summary>A camada dos sinais existe e está acesa?</summary>
    public static bool Visible(Document d) => d.Layers[Layer] is { IsOn: true };

    public static IEnumerable<Entity> Marks(Document d) => d.ModelSpace.Entities.Where(e => e.GetAppData(Record) is not null);

    public static ReurbMissingMark? MarkOf(Entity e)
    {
        var data = e.GetAppData(Record);
        if (data is null) return null;
        try
        {
            if (JsonNode.Parse(data) is not JsonObject json) return null;
            var owner = json[nameof(ReurbMissingSide.Owner)]?.GetValue<string>();
            if (owner is null) return null;
            var perimeter = owner == PerimeterOwner;
            // A lot owner is read as a hexadecimal handle. Text that does not parse yields handle
            // 0.
            var handle = perimeter ? 0UL : ulong.TryParse(owner, NumberStyles.HexNumber, Invariant, out var parsed) ? parsed : 0UL;
            return new(perimeter, handle, json[nameof(ReurbMissingSide.Side)]?.GetValue<int>() ?? 0, json[nameof(ReurbMissingMark.Kind)]?.GetValue<string>() ?? KindStretch, json[nameof(ReurbMissingSide.Tip)]?.GetValue<string>() ?? string.Empty);
        }
        catch (JsonException) { return null; }
    }

    public static List<Entity> MarksOf(Document d, bool perimeter, ulong handle, int side)
    {
        return [.. Marks(d).Where(e =>
        {
            var mark = MarkOf(e);
            return mark is not null && mark.Perimeter == perimeter && (perimeter || mark.Handle == handle) && mark.Side == side;
        })];
    }

    // ── desenho ─────────────────────────────────

    /// <summary>
    /// A camada dos sinais — criada na primeira corrida, e <b>não imprime</b>.
    /// </summary>
    public static Layer EnsureLayer(Document d, JalteTia.Core.Model.Editing.Transaction tr)
    {
        // An existing layer is forced back to non-plotting on every run.
        if (d.Layers[Layer] is { } layer) { layer.IsPlottable = false; return layer; }
        layer = new(Layer) { Color = CadColor.FromIndex(LayerColor), IsPlottable = false };
        d.Layers.Add(layer);
        // Undoing the transaction removes a layer created here, and redo adds it back.
        tr.Record(() => d.Layers.Remove(layer), () => d.Layers.Add(layer));
        return layer;
    }

    /// <summary>
    /// Acende ou apaga a camada dos sinais. <paramref name="visible"/> <c>null</c> inverte;
    /// <c>true</c>/<c>false</c> força. Quem acende <b>desenha</b>; sem sinal, a camada fica apagada.
    /// </summary>
    public static (bool Visible, int Count) SetVisible(Document d, bool? visible = null, ITextMeasurer? measurer = null)
    {
        using var tr = d.StartTransaction("Confrontante (visão)");
        var layer = EnsureLayer(d, tr);
        // When no visibility is given, the call inverts the layer state, with one exception. If
        // the layer is already on but holds no marks, it redraws instead of hiding, so an empty
        // but lit layer is filled rather than switched off.
        var on = visible ?? !layer.IsOn || !Marks(d).Any();
        var count = 0;
        Interlocked.Exchange(ref refreshing, 1);
        // The flag is raised before any redraw, so Follow, running inside the same transaction,
        // skips this edit instead of redrawing a second time over the marks drawn here.
        try { count = on ? Refresh(d, tr, measurer: measurer) : Hide(d, tr); }
        finally { Interlocked.Exchange(ref refreshing, 0); }
        on &= count > 0;
        // The state change is recorded only when it actually changes, so undo restores the
        // previous on/off state.
        if (layer.IsOn != on) { tr.Record(() => layer.IsOn = !on, () => layer.IsOn = on); layer.IsOn = on; }
        tr.Commit();
        return (on, count);
    }

    private static int Hide(Document d, Transaction tr)
    {
        tr.Erase([.. Marks(d)]);
        // The count returned is the number of sides still missing, even though their marks were
        // just erased.
        return List(ReurbContext.Of(d)).Count;
    }

    /// <summary>
    /// Redesenha os sinais a partir do desenho — a camada só reflete o estado, não guarda nada.
    /// O <paramref name="measurer"/> posiciona o texto do selo; sem ele, vale a medida aproximada.
    /// </summary>
    public static int Refresh(Document d, JalteTia.Core.Model.Editing.Transaction tr, ReurbContext? context = null, ITextMeasurer? measurer = null)
    {
        var layer = EnsureLayer(d, tr);
        tr.Erase([.. Marks(d)]);
        context ??= ReurbContext.Of(d);
        var missing = List(context);
        if (missing.Count == 0) return 0;
        var scale = ProjectScale.Current(d);
        var paper = scale * PaperUnits.UnitsPerMm(d);                                    // 1 mm sobre papel
        TextStyle? style = d.TextStyles[ReurbStore.TextStyle];
        // O que o selo não pode tocar: os textos visíveis do desenho que não são sinais.
        var index = new BoxIndex(Math.Max(1e-6, 8.0 * paper));
        foreach (var text in d.ModelSpace.Entities.OfType<Text>().Where(t => t.Layer.IsOn && !t.Layer.IsFrozen && t.GetAppData(Record) is null))
        {
            // Text width is estimated at 0.62 of the height per character, and never less than the
            // height. For example, "ABCD" at height 2 gives 4 × 2 × 0.62 = 4.96.
            var size = Math.Max(text.Height, text.Value.Length * text.Height * 0.62);
            index.Add(LabelBox.At(text.UsesAlignmentPoint ? text.AlignmentPoint : text.InsertPoint, text.Rotation, size, text.Height * 1.2));
        }
        var vertices = (context.NucleusOutline?.Vertices ?? [])
            .Concat(context.Lots
                .Select(context.Outline)
                .OfType<LotOutline>()
                .SelectMany(o => o.Vertices))
            .ToList();
        var extent = vertices.Count == 0
            ? 0
            : Math.Sqrt(Math.Pow(vertices.Max(p => p.X) - vertices.Min(p => p.X), 2) + Math.Pow(vertices.Max(p => p.Y) - vertices.Min(p => p.Y), 2));
        // The bar width follows the drawing's diagonal divided by 400, kept between 0.8 and 1.4 mm
        // of paper. With 1 unit per paper mm and a diagonal of 200, 0.5 is raised to 0.8.
        var stroke = Math.Clamp(extent / 400.0, 0.8 * paper, 1.4 * paper);
        foreach (var side in missing)
        {
            // Straight sides shift inward by half the stroke so the bar stays inside the outline.
            // Arcs are not shifted.
            Vector3d inward = side.Edge.IsArc ? Vector3d.Zero : -LotSides.Inward(side.Edge) * (stroke / 2); // cabe na espessura, não pisa em cima do polígono
            Polyline bar = new(layer, PolylineKind.Polyline2D) { ConstantWidth = stroke };
            bar.Vertices.Add(new(side.Edge.Start + inward, side.Edge.Bulge, 0, 0));
            bar.Vertices.Add(new(side.Edge.End + inward, 0, 0, 0));
            bar.SetAppData(Record, Data(side, KindStretch));
            tr.Add(bar);
            var paperR = 1.8 * paper;
            // A perimeter seal grows with its text. For "P12" with paper 1, 3 × 0.62 × 1.8 / 2 +
            // 0.9 = 2.574, which is above the minimum of 2. Lot seals keep a fixed 1.9 mm.
            var r = side.Perimeter ? Math.Max(2 * paper, side.Seal.Length * 0.62 * paperR / 2 + 0.9 * paper) : 1.9 * paper;
            if (Place(side, r, paper, index, stroke) is { } corner)
            {
                // The placed seal goes into the index, so later seals avoid it.
                index.Add(new(corner, Vector3d.UnitX, r, r));
                var dot = new Circle(layer, corner, r);
                dot.SetAppData(Record, Data(side, KindSeal));
                tr.Add(dot);
                var text = new Text(layer, side.Seal, corner, paperR) { HorizontalAlignment = TextHorizontalAlignment.Center, VerticalAlignment = TextVerticalAlignment.Middle, AlignmentPoint = corner };
                if (style is not null) text.Style = style;
                text.UpdateInsertPointFromAlignment(measurer ?? ApproximateTextMeasurer.Instance);
                text.SetAppData(Record, Data(side, KindText));
                tr.Add(text);
            }
        }
        return missing.Count;
    }

    /// <summary>
    /// Um lugar livre para o selo, do lado de fora do traço: três fileiras, cinco posições ao longo do lado.
    /// Sem lugar livre, fica a primeira posição — ou nenhuma, se o lado for curto demais.
    /// </summary>
    private static Vector3d? Place(ReurbMissingSide s, double width, double paper, BoxIndex index, double stroke)
    {
        var inward = -LotSides.Inward(s.Edge);
        var along = s.Edge.Direction;
        // When the half chord is shorter than the seal, there is no room to slide, and all five
        // positions fall on the midpoint.
        var room = Math.Max(0, s.Edge.Chord / 2 - width);
        Vector3d? first = null;
        for (var row = 0; row < 3; row++)
            foreach (var pull in new[] { 0.0, 0.5, -0.5, 1, -1 })
            {
                // Each row moves one seal step further outward, 2.2 radii beyond the previous row,
                // clear of the bar and half a paper mm.
                var p = s.Edge.Mid + along * (pull * room) + inward * (width + stroke + 0.5 * paper + row * 2.2 * width);
                first ??= p;
                if (!index.Hits(new(p, Vector3d.UnitX, width + 0.3 * paper, width + 0.3 * paper))) return p;
            }
        // When every position is taken, a side shorter than four radii gets no seal. A longer side
        // takes the first position even though it overlaps.
        return s.Edge.Chord < width * 4 ? null : first;
    }

    // ── dados do sinal ──────────────────────────

    private static string Data(ReurbMissingSide s, string kind = KindStretch)
    {
        JsonNode json = new JsonObject();
        json[nameof(ReurbMissingSide.Owner)] = s.Owner;
        json[nameof(ReurbMissingSide.Side)] = s.Side;
        json[nameof(ReurbMissingMark.Kind)] = kind;
        json[nameof(ReurbMissingSide.Tip)] = s.Tip;
        json[nameof(ReurbMissingSide.Where)] = s.Where;
        // The side key written here is what Follow reads back from bars to detect changes.
        json[nameof(Value)] = Value(s);
        return json.ToJsonString(ReurbJson.Options);
    }

    /// <summary>
    /// A chave do lado: dono, lado e pontas — <see cref="Follow"/> compara a do desenho com a que a tabela calcula.
    /// </summary>
    private static string Value(ReurbMissingSide s) => string.Create(CultureInfo.InvariantCulture, $"{s.Owner}|{s.Side}|{s.Edge.Start.X:F3}|{s.Edge.Start.Y:F3}|{s.Edge.End.X:F3}|{s.Edge.End.Y:F3}");

    // ── flutuação ───────────────────────────────

    /// <summary>
    /// Acompanha as edições: com a camada acesa, redesenha os sinais quando os lados sem confrontante
    /// mudam; quando não sobra nenhum, apaga a camada e avisa.
    /// </summary>
    public static void Follow(Transaction tr, EditorSession s)
    {
        var d = s.Document;
        var layer = d.Layers[Layer];
        if (layer is not { IsOn: true } || Volatile.Read(ref refreshing) != 0) return;
        // Only polylines that are not marks count as edits. The bars drawn by Refresh also carry
        // app data, so adding them does not look like a user change.
        var touched = tr.TouchedEntities.Concat(tr.AddedEntities).OfType<Polyline>().Any(p => p.GetAppData(Record) is null);
        var marks = Marks(d).ToList();
        // With nothing touched, the work stops only if marks already exist. An on layer with no
        // marks is always checked against the table.
        if (!touched && marks.Count > 0) return;
        var context = ReurbContext.Of(d);
        var shown = List(context).Select(Value).ToHashSet(StringComparer.Ordinal);
        // Only bars carry the side key, so each drawn side counts once, however many seals or
        // texts it has.
        var drawn = marks.Select(ReadEdgeKey).OfType<string>().ToHashSet(StringComparer.Ordinal);
        // Identical key sets mean the drawing already matches the sides, and nothing is erased or
        // redrawn.
        if (shown.SetEquals(drawn)) return;
        Interlocked.Exchange(ref refreshing, 1);
        try { _ = Refresh(d, tr, context, s.TextMeasurer); }
        finally { Interlocked.Exchange(ref refreshing, 0); }
        if (shown.Count == 0)
        {
            // Undo turns the layer back on, matching the direct switch-off that follows.
            tr.Record(() => layer.IsOn = true, () => layer.IsOn = false);
            layer.IsOn = false;
            s.Ui.WriteLine(AllDone);
        }
    }

    /// <summary>A chave gravada num traço de sinal; outros tipos de sinal não têm.</summary>
    private static string? ReadEdgeKey(Entity e)
    {
        if (JsonNode.Parse(e.GetAppData(Record)!) is not JsonObject json || json[nameof(ReurbMissingMark.Kind)]?.GetValue<string>() != KindStretch) return null;
        return json[nameof(Value)]?.GetValue<string>();
    }
}
