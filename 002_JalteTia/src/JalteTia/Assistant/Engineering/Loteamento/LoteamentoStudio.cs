/*
 * Keeps an in-memory editing session over several subdivision options. Each option has its own
 * rules, layout, preferred side, commercial block indexes and movable area parcels, all held in an
 * OptionState looked up by option id. The public setters and the Click, Drag and Drop handlers
 * change the current state and advance a generation counter. A text key built from rules, layout,
 * shops, parcels and the edited flag is compared with the key stored at the last measurement to
 * decide whether the result is stale. Args turns the state into JSON for an outside measurement,
 * and Measured stores that result back. Warm runs a local measurement that Picture and Line show
 * while it still matches the current key.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using global::JalteTia.Assistant.Mcp.Tools;
using global::JalteTia.Core.Geometry;
using global::JalteTia.Editor.Input;
using NetTopologySuite.Algorithm.Locate;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Overlay;
using NetTopologySuite.Operation.Union;
using Subdivision2;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>Sandbox offline do Urban Studio: várias opções continuam vivas e cada uma guarda suas medidas.</summary>
public sealed class LoteamentoStudio
{
    /// <summary>
    /// Shown by Click when the point lies inside one of the seed's fixed areas.
    /// </summary>
    private const string FixedAreaTip = "Esta área é fixa (faixa, fundo de quadra sem rua ou sobra da divisa): ela não muda de lugar nem vira lote.";

    /// <summary>
    /// Index 0 ("livre") has a zero direction, which ShopsFacing treats as no preferred side and
    /// answers with an empty set.
    /// </summary>
    public static IReadOnlyList<FormSide> Sides => AllSides;

    /// <summary>
    /// Number formats in the status line use this culture, so decimals always print with a dot.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// The order matters: Sides[0] is the default used by Reset, by SetSide for an unknown key and
    /// by each new OptionState.
    /// </summary>
    private static readonly IReadOnlyList<FormSide> AllSides = new System.Collections.ObjectModel.ReadOnlyCollection<FormSide>(new[]
    {
        new FormSide("livre", "Sem frente preferida", default(Vector3d)),
        new FormSide("sul", "Frente pra sul", new Vector3d(0, -1, 0)),
        new FormSide("norte", "Frente pra norte", new Vector3d(0, 1, 0)),
        new FormSide("leste", "Frente pra leste", new Vector3d(1, 0, 0)),
        new FormSide("oeste", "Frente pra oeste", new Vector3d(-1, 0, 0)),
    });

    /// <summary>
    /// One shared empty list handed out whenever there is nothing to mark, so callers must never
    /// add to it.
    /// </summary>
    private static readonly List<IReadOnlyList<Vector3d>> NoRings = [];

    private readonly List<LoteamentoOption> Options_;
    /// <summary>
    /// One state per option id; if two options share an id, the later one replaces the earlier.
    /// </summary>
    private readonly Dictionary<string, OptionState> Boards = [];

    /// <summary>
    /// Lot splits keyed by the shop flag, the rules, the seed depth and corner radius, and the
    /// block's area, centroid and point count; emptied in full once it grows past 6000 entries.
    /// </summary>
    private readonly Dictionary<string, List<LotPiece>> SplitCache = [];
    /// <summary>
    /// Serializes Warm, so only one local measurement, and the SplitCache writes inside it, runs at
    /// a time.
    /// </summary>
    private readonly object Guard = new();

    /// <summary>
    /// Rules given to the constructor; Reset puts them back on the current option.
    /// </summary>
    private readonly LoteamentoLotRules Defaults;
    private string Now = string.Empty;
    /// <summary>
    /// Only "praça", "comercio" and "lote" are kept; the Tool setter turns any other value into
    /// "miolo".
    /// </summary>
    private string Tool_ = "miolo";
    /// <summary>
    /// One-off hint put before the warnings in Line; cleared when the option changes, on Reset, and
    /// at the start of Click and Drop.
    /// </summary>
    private string Tip = string.Empty;
    private int Change;

    // Arraste os lados do lote: o que o desenho mostra enquanto o botão do mouse está apertado,
    // que é o que a planta passa a ser quando ele soltar.
    private Polygon? DragRing;
    /// <summary>
    /// Ring of the dragged parcel moved by the cursor offset, drawn as a see-through preview.
    /// </summary>
    private IReadOnlyList<Vector3d>? Ghost;

    /// <summary>
    /// Single-entry cache checked by reference against the option and its shop set. It works
    /// because every change to the shops assigns a new set instead of editing the old one.
    /// </summary>
    private (LoteamentoOption Option, IReadOnlySet<int> Shops, List<IReadOnlyList<Vector3d>> Rings)? ShopCache;

    /// <summary>
    /// Needs at least one option, because options[0] becomes the current one. Options without a
    /// seed get a fixed default layout built around their street width; the others parse the layout
    /// from their args.
    /// </summary>
    public LoteamentoStudio(IReadOnlyList<LoteamentoOption> options, LoteamentoLotRules rules)
    {
        Options_ = options.ToList();
        Defaults = rules;
        Current = options[0].Id;
        foreach (LoteamentoOption option in options)
        {
            LotLayout? seed = option.Seed;
            LoteamentoLayoutRules layout = seed is null
                ? new LoteamentoLayoutRules(option.Shape.StreetWidth, 0, "grade", 5, 25, false, 20, 4, "auto")
                : LoteamentoLayoutRules.FromJson(option.Args, seed.Params, seed.Gleba.Area);
            OptionState board = new(option, rules, layout);
            // The stored key equals the live key from the start, so NeedsMeasure begins false for
            // every option.
            board.MeasuredKey = KeyOf(board);
            Boards[option.Id] = board;
        }
    }

    // A folha em que os botões trabalham — o desenho consulta o mesmo id para mostrar a mesma.
    public string Current
    {
        get => Now;
        // Drag preview and tip are dropped only on a real switch. The value must be an id in
        // Boards, since Now_ indexes the dictionary directly.
        set
        {
            if (Now != value)
            {
                CancelDrag();
                Tip = string.Empty;
            }

            Now = value;
        }
    }

    // De quem são as medidas, o desenho e o que os botões têm a mostrar.
    public LoteamentoLotRules Rules => Now_.Rules;
    public LoteamentoLayoutRules Layout => Now_.Layout;
    public string Side => Now_.Side;
    public IReadOnlyList<LoteamentoOption> Options => Options_;
    /// <summary>
    /// Falls back to 10 when the measured option has no seed.
    /// </summary>
    public double FrontMin => Seed?.Params.FrontMin ?? 10;

    private OptionState Now_ => Boards[Current];
    /// <summary>
    /// Taken from the last measured option, not the original one, so it follows each new
    /// measurement.
    /// </summary>
    private LotLayout? Seed => Now_.Measured.Seed;
    public string Tool
    {
        get => Tool_;
        set
        {
            // Example: "rua" or an empty string both become "miolo".
            bool kind = value == "praça" || value == "comercio" || value == "lote";
            Tool_ = kind ? value : "miolo";
        }
    }

    public void SetRules(LoteamentoLotRules rules)
    {
        // Change advances only when the value differs, so setting the same rules again keeps
        // cached pictures valid.
        if (Now_.Rules != rules)
        {
            Now_.Rules = rules;
            Change++;
        }
    }

    public void SetLayout(LoteamentoLayoutRules layout)
    {
        OptionState c = Now_;
        if (c.Layout != layout)
        {
            // Changing green, green percentage or institutional percentage drops the hand-edit
            // flag. Args then sends maxGreenPct again instead of the edited parcel rings.
            if (c.Layout.Green != layout.Green || c.Layout.GreenPct != layout.GreenPct || c.Layout.InstitutionalPct != layout.InstitutionalPct)
                c.AreasEdited = false;

            c.Layout = layout;
            Change++;
        }
    }

    public void SetSide(string side)
    {
        OptionState c = Now_;
        // An unknown key falls back to "livre".
        side = Sides.Any(f => f.Key == side) ? side : Sides[0].Key;
        if (c.Side == side)
            return;

        c.Side = side;
        // The shop set is recomputed from the side, which replaces any blocks marked by hand.
        c.Shops = ShopsFacing(c.Measured.Seed, side);
        Change++;
    }

    /// <summary>Volta esta planta ao medido: medidas, posição dos lados e sem comércios na via marcada.</summary>
    public void Reset()
    {
        OptionState c = Now_;
        // Everything returns to the constructor-time option. The movable parcels are rebuilt from
        // its seed and the stored key is recomputed, so NeedsMeasure is false right after.
        c.Measured = c.Original;
        c.Public = new System.Collections.ObjectModel.ReadOnlyCollection<Parcel>(c.Original.Seed?.Movable.Select(m => new Parcel(m.Patio, m.Polygon)).ToList() ?? []);
        c.Shops = new HashSet<int>();
        c.Side = Sides[0].Key;
        c.Rules = Defaults;
        c.Layout = c.OriginalLayout;
        c.AreasEdited = false;
        c.MeasuredKey = KeyOf(c);
        c.Quick = null;
        CancelDrag();
        Tip = string.Empty;
        Change++;
    }

    // O que conta nas medidas e no lote.
    private static string KeyOf(OptionState c) => KeyOf(c.Rules, c.Layout, c.Shops, c.Public, c.AreasEdited);

    private static string KeyOf(LoteamentoLotRules rules, LoteamentoLayoutRules layout,
        IReadOnlySet<int> shops, IReadOnlyList<Parcel> movable, bool edited) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{rules}|{layout}|{edited}|{string.Join(',', shops.Order())}|{string.Join(',', movable.Select(m => $"{m.Kind}@{m.Ring.Area:R}@{m.Ring.InteriorPoint.X:R},{m.Ring.InteriorPoint.Y:R}"))}");

    /// <summary>Há medição pendente na opção atual?</summary>
    public bool NeedsMeasure => KeyOf(Now_) != Now_.MeasuredKey;

    /// <summary>Conta de toda mudança de regra, layout ou lado (usada pelo desenho como marca de cache).</summary>
    public int Generation => Change;

    // O que cada conta mede, como dado: a da rede de trabalho e a do desenho.
    public JsonObject Args() => Args_(Now_);
    private static JsonObject Args_(OptionState c)
    {
        // Works on a deep clone, so the measured option's own args stay untouched. Any old "tear"
        // entry is removed and rebuilt below from the current state.
        JsonObject form = (JsonObject)c.Measured.Args.DeepClone();
        form["rules"] = new JsonObject { ["mode"] = c.Rules.Mode, ["front"] = c.Rules.Front, ["align"] = c.Rules.Align };
        c.Layout.WriteJson(form);
        form.Remove("tear");

        JsonObject work = new();
        if (c.AreasEdited)
        {
            // With hand edits, every movable parcel ring is sent with its kind and maxGreenPct is
            // removed; without them only the layout's green value is sent as maxGreenPct.
            work["movableRings"] = new JsonArray(c.Public.Select(m => (JsonNode)new JsonObject { ["kind"] = m.Kind, ["ring"] = PolylineTools.MedianArea(Rings(m.Ring)) }).ToArray());
            form.Remove("maxGreenPct");
        }
        else
            form["maxGreenPct"] = c.Layout.Green;

        // Indexes at or past the seed's block count are skipped, and the remaining rings are sent
        // in ascending index order.
        if (c.Shops.Count > 0)
        {
            LotLayout? seed = c.Measured.Seed;
            if (seed is not null)
                work["commercial"] = new JsonObject
                {
                    ["front"] = c.Rules.ShopFront,
                    ["rings"] = new JsonArray(c.Shops.Where(i => i < seed.Blocks.Count).Order().Select(i => (JsonNode)PolylineTools.MedianArea(Rings(seed.Blocks[i]))).ToArray()),
                };
        }

        // "tear" is written only when it holds parcels or commercial rings.
        if (work.Count > 0)
            form["tear"] = work;

        return form;
    }

    /// <summary>Guarda a opção que o miolo mexeu e reconta as medidas, dela mesma e do desenho, pelo resultado novo.</summary>
    public bool Measured(LoteamentoOption measured, string? key = null)
    {
        // Returns false for an unknown id, or when a key was passed and the state changed since
        // that request, so a late result cannot overwrite newer edits.
        if (!Boards.TryGetValue(measured.Id, out OptionState? c) || key is not null && KeyOf(c) != key)
            return false;

        // O comércio é marcado por índice de quadra e cada remedição reordena as quadras: vale a quadra
        // nova que a antiga cobre em mais da metade.
        if (c.Shops.Count > 0)
        {
            // Example: a new block of 100 m² that an old marked block covers by 60 m² stays
            // marked, since 60 > 50. Each old block is tested on its own, so two old blocks
            // covering 40 m² each do not mark it.
            LotLayout? was = c.Measured.Seed, now = measured.Seed;
            if (was is not null && now is not null)
            {
                System.Collections.Generic.List<Polygon> was_ = c.Shops.Where(i => i < was.Blocks.Count).Select(i => was.Blocks[i]).ToList();
                c.Shops = new HashSet<int>(Enumerable.Range(0, now.Blocks.Count).Where(i =>
                    was_.Exists(o => o.EnvelopeInternal.Intersects(now.Blocks[i].EnvelopeInternal) &&
                                     o.Intersection(now.Blocks[i]).Area > 0.5 * now.Blocks[i].Area)));
            }
        }

        c.Measured = measured;
        // O que o miolo deixou solto (a sobra da divisa) continua solto: do contrário "Refazer" perde o traçado à mão e o fundo volta colado na borda.
        c.Public = new System.Collections.ObjectModel.ReadOnlyCollection<Parcel>(measured.Seed?.Movable.Select(m => new Parcel(m.Patio, m.Polygon)).ToList() ?? []);
        // The key is taken after the parcels are replaced, so NeedsMeasure turns false and any
        // quick snapshot is dropped.
        c.MeasuredKey = KeyOf(c);
        c.Quick = null;
        return true;
    }

    /// <summary>Identidade do estado da opção atual.</summary>
    public string StateKey => KeyOf(Now_);

    /// <summary>A conta da opção dona da folha, para o miolo que foi medir por ela voltar à mesma.</summary>
    public LoteamentoOption CurrentOption => Now_.Measured;

    /// <summary>Mede e desenha a opção atual adiantado; o resultado só fica se a opção não tiver mudado enquanto isso.</summary>
    public void Warm()
    {
        OptionState c = Now_;
        LotLayout? seed = c.Measured.Seed;
        if (seed is null)
            return;

        // Values are copied before the lock, so the key and the measurement describe the same
        // state even if the option changes meanwhile.
        LoteamentoLotRules rules = c.Rules;
        IReadOnlySet<int> shops = c.Shops;
        IReadOnlyList<Parcel> movable = c.Public;
        LoteamentoOption option = c.Measured;
        string key = KeyOf(rules, c.Layout, shops, movable, c.AreasEdited);
        lock (Guard)
        {
            // Nothing to do if the stored quick snapshot was already measured for this exact
            // state.
            if (c.Quick?.Key == key)
                return;

            PlanSnapshot result = Measure(key, option, rules, shops, movable, seed);
            if (ReferenceEquals(c.Measured, option)) // se o rearranjo já mudou de turno, o que se mediu é velho
                c.Quick = result;
        }
    }

    /// <summary>A medição saída do miolo — ou <see langword="null"/> enquanto o miolo não mediu (ou mediu outro turno).</summary>
    private PlanSnapshot? Shown()
    {
        OptionState c = Now_;
        // The quick snapshot is used only while a real measurement is pending and its key matches
        // the live state. Once the measured option matches, that option is shown instead.
        return NeedsMeasure && c.Quick is { } q && q.Key == KeyOf(c) ? q : null;
    }

    /// <summary>Lotes e lados da foto do rearranjo, contra a regra da opção em mira.</summary>
    public (LoteamentoOptionShape Shape, LoteamentoPreviewMarks Marks) Picture()
    {
        PlanSnapshot? measured = Shown();
        LoteamentoOptionShape shape = measured?.Shape ?? Now_.Measured.Shape;
        // Without a matching snapshot, commercial rings come from the measured option's lots
        // through the single-entry cache.
        List<IReadOnlyList<Vector3d>> rings = measured?.ShopRings ?? Shops(Now_.Measured);
        IReadOnlyList<IReadOnlyList<Vector3d>> bad = measured is null ? NoRings : measured.BadRings;
        IReadOnlyList<IReadOnlyList<Vector3d>> dragged = DragRing is not null
            ? new IReadOnlyList<Vector3d>[] { Rings(DragRing) }
            : Array.Empty<IReadOnlyList<Vector3d>>();
        return (shape, new LoteamentoPreviewMarks(rings, bad, dragged) { Ghost = Ghost });
    }

    /// <summary>Lotes da opção que caem nas quadras marcadas como comércio.</summary>
    private List<IReadOnlyList<Vector3d>> Shops(LoteamentoOption measured)
    {
        // Returns the shared empty list when no block is marked or the option has no seed.
        OptionState c = Boards[measured.Id];
        LotLayout? seed = c.Shops.Count == 0 ? null : measured.Seed;
        if (seed is null)
            return NoRings;

        if (ShopCache is { } cached && ReferenceEquals(cached.Option, measured) && ReferenceEquals(cached.Shops, c.Shops))
            return cached.Rings;

        // Each marked block is grown by 0.05 so that a lot whose interior point sits on the block
        // edge still counts.
        List<Geometry> blocks = c.Shops.Where(i => i < seed.Blocks.Count).Select(i => seed.Blocks[i].Buffer(0.05)).ToList();
        List<IReadOnlyList<Vector3d>> rings = measured.Shape.Lots
            .Where(r => r.Count >= 3 && blocks.Exists(b => b.Contains(GeometryOps.Polygon(r, null).InteriorPoint)))
            .ToList();
        ShopCache = (measured, c.Shops, rings);
        return rings;
    }

    /// <summary>
    /// Builds the status line. The flag is true whenever a minimum is missed or a lot is too small;
    /// a tip alone never sets it.
    /// </summary>
    public (string Text, bool Light) Line()
    {
        LoteamentoOption measured = Now_.Measured;
        PlanningParameters? limit = measured.Seed?.Params;
        PlanSnapshot? shown = Shown();
        int lots = shown?.Lots ?? measured.Lots;
        double green = shown?.GreenPct ?? measured.GreenPct;
        double institutional = shown?.InstitutionalPct ?? measured.InstitutionalPct;
        double highlights = shown?.LotsPct ?? measured.LotsPct;
        double average = shown?.Average ?? measured.AverageLot;
        int shops = shown?.Shops ?? measured.CommercialLots;
        // The prefix is "Rearranjo" when the quick snapshot is shown, "(ajustando…)" when a
        // measurement is pending without one, and nothing otherwise.
        string prefix = shown is not null ? "Rearranjo · " : NeedsMeasure ? "(ajustando…) " : string.Empty;
        string count = $"{prefix}{lots} lotes";
        string families = shops <= 0 ? string.Empty : $"  ·  {shops} comércio(s)";
        string text = count + families +
                      $"  ·  média {average.ToString("0", Invariant)} m²  ·  {highlights.ToString("0.#", Invariant)} % nos lotes  ·  {green.ToString("0.#", Invariant)} % verde  ·  {institutional.ToString("0.#", Invariant)} % institucional  ·  via {measured.RoadPct.ToString("0.#", Invariant)} %";
        List<string> warnings = [];
        // The small margin keeps a value that equals the minimum from warning because of rounding.
        if (limit is not null && green + 0.000001 < limit.GreenMinPct)
            warnings.Add("verde mínimo: " + limit.GreenMinPct.ToString("0", Invariant) + " %");

        if (limit is not null && institutional + 0.000001 < limit.InstitutionalMinPct)
            warnings.Add("institucional mínimo: " + limit.InstitutionalMinPct.ToString("0", Invariant) + " %");

        if (shown is not null && shown.Bad > 0)
            warnings.Add($"{shown.Bad} fora do patamar de nichas (menores que o mínimo)");

        // The tip comes first, followed by the warnings, separated by en spaces.
        if (Tip.Length > 0)
            return ($"{text} · {string.Join('\u2002', warnings.Prepend(Tip))}", warnings.Count > 0);

        return warnings.Count > 0 ? ($"{text} · {string.Join('\u2002', warnings)}", true) : (text, false);
    }

    // LOTE

    /// <summary>A área móvel mais próxima do cursor dentro da tolerância — ou <see langword="null"/>.</summary>
    private Parcel? Lot(Vector3d at, double tolerance)
    {
        NetTopologySuite.Geometries.Point point = GeometryOps.Point(at);
        // A point inside a parcel has distance 0. Ties go to the smaller parcel, so a small area
        // drawn over a bigger one is picked first.
        return Now_.Public.Where(m => m.Ring.Distance(point) <= tolerance)
            .OrderBy(m => m.Ring.Distance(point)).ThenBy(m => m.Ring.Area).FirstOrDefault();
    }

    /// <summary>Índice da quadra do miolo sob o cursor (na sequência do projeto) — ou <c>-1</c> se não for quadra.</summary>
    private int Block(Vector3d at, double tolerance)
    {
        // The closest block within tolerance wins; on equal distance the lower index is kept,
        // because the comparison is strict.
        LotLayout? seed = Seed;
        if (seed is null)
            return -1;

        NetTopologySuite.Geometries.Point point = GeometryOps.Point(at);
        var best = -1;
        var distance = double.MaxValue;
        for (var i = 0; i < seed.Blocks.Count; i++)
        {
            var along = seed.Blocks[i].Distance(point);
            if (along <= tolerance && along < distance)
            {
                best = i;
                distance = along;
            }
        }

        return best;
    }

    /// <summary>Está dentro do miolo fixo (faixa, fundo de quadra sem rua ou sobra da divisa).</summary>
    private bool Fixed(Vector3d at)
    {
        LotLayout? seed = Seed;
        return seed is not null && seed.Fixed.Any(f => f.Polygon.Contains(GeometryOps.Point(at)));
    }

    /// <summary>
    /// Parcels win over blocks: a point near both starts a drag, not a click.
    /// </summary>
    public FormPictureGrab Grab(Vector3d at, double tolerance) =>
        Lot(at, tolerance) is not null ? FormPictureGrab.Drag : Block(at, tolerance) >= 0 ? FormPictureGrab.Click : FormPictureGrab.None;

    /// <summary>
    /// Null when there is no seed or no parcel under the start point. The moved parcel is left out
    /// of the others, so its old space counts as free when fitting.
    /// </summary>
    private (Parcel Lot, List<Parcel> Public, Polygon? Ring, bool Bad)? Pick(Vector3d from, Vector3d to, double tolerance)
    {
        LotLayout? seed = Seed;
        if (seed is null)
            return null;

        Parcel? lot = Lot(from, tolerance);
        if (lot is null)
            return null;

        List<Parcel> others = Now_.Public.Where(m => !ReferenceEquals(m, lot)).ToList();
        int fit = Block(to, tolerance);
        // Not over a block: no ring, and Bad is true only when the target lies outside the gleba
        // grown by the tolerance.
        if (fit < 0)
            return (lot, others, null, !seed.Gleba.Buffer(tolerance).Contains(GeometryOps.Point(to)));

        // Asks Fit for a piece of the target block about the size of the moved parcel.
        return (lot, others, Fit(seed, others, fit, lot.Ring.Area, to), false);
    }

    /// <summary>Guarda o desenho da arrastada até a quadra de soltura, para o préview transparente, sem trocar a conta.</summary>
    /// <returns>True se soltar ali mudaria a planta.</returns>
    public bool Drag(Vector3d from, Vector3d to, double tolerance)
    {
        // The old preview is cleared first, so a failed pick leaves nothing drawn.
        DragRing = null;
        Ghost = null;
        if (Pick(from, to, tolerance) is not { } pick)
        {
            Tip = string.Empty;
            return false;
        }

        var (lot, _, fit, bad) = pick;
        Vector3d delta = to - from;
        Ghost = new System.Collections.ObjectModel.ReadOnlyCollection<Vector3d>(Rings(lot.Ring).Select(p => p + delta).ToList());
        DragRing = fit;
        // Tips in order: the parcel fits, it lands outside or on another use, the block has no
        // free space left, or the target is not a block.
        Tip = fit is not null ? "Vai por cima do lote" : bad ? "Por cima de outro (solta do outro lado) ou fora do loteamento" : Block(to, tolerance) >= 0 ? "Não cola por baixo de nada ali — solta na borda oposta" : "Por cima da quadra (fora do miolo)";
        // True means a drop here would change the plan, either by placing the parcel or by
        // removing it.
        return fit is not null || bad;
    }

    /// <summary>Solta a arrastada — conta tudo de novo. Falso se a soltura não muda nada.</summary>
    public bool Drop(Vector3d from, Vector3d to, double tolerance)
    {
        var pick = Pick(from, to, tolerance);
        CancelDrag();
        Tip = string.Empty;
        if (pick is not { } picked)
            return false;

        var (lot, others, fit, bad) = picked;
        if (fit is null && !bad)
            return false;

        // Example: dropping outside the gleba (bad, no fit) removes the parcel; dropping on a
        // block with space replaces it with the fitted ring and keeps its kind.
        Now_.Public = fit is null ? others : [.. others, new Parcel(lot.Kind, fit)];
        Now_.AreasEdited = true;
        Change++;
        return true;
    }
    public void CancelDrag()
    {
        DragRing = null;
        Ghost = null;
    }

    /// <summary>Clique no miolo: marca ou desmarca comércio, troca ou apaga um uso, ou recorta um uso novo na quadra. False se o clique não vale.</summary>
    public bool Click(Vector3d at, double tolerance)
    {
        Tip = string.Empty;
        LotLayout? seed = Seed;
        if (seed is null)
            return false;

        OptionState c = Now_;
        var block = Block(at, tolerance);
        Parcel? lot = Lot(at, tolerance);
        // Always builds a new set, which keeps the reference check of ShopCache working.
        HashSet<int> ShopsExcept(int index) => new(c.Shops.Where(i => i != index));

        // The commercial tool only toggles the block under the point and ignores parcels.
        if (Tool_ == "comercio")
        {
            if (block < 0)
                return false;

            c.Shops = c.Shops.Contains(block) ? ShopsExcept(block) : [.. c.Shops, block];
            Change++;
            return true;
        }

        if (lot is not null)
        {
            // Clicking a parcel with a different non-lot tool changes its kind. With the lot tool,
            // or a tool of the same kind, the parcel is removed. Example: the "praça" tool on a
            // "praça" parcel deletes it.
            c.Public = new System.Collections.ObjectModel.ReadOnlyCollection<Parcel>(Tool_ != "lote" && lot.Kind != Tool_
                ? c.Public.Select(m => ReferenceEquals(m, lot) ? m with { Kind = Tool_ } : m).ToList()
                : c.Public.Where(m => !ReferenceEquals(m, lot)).ToList());
        }
        else if (Tool_ == "lote")
        {
            // The lot tool on empty ground can only unmark a commercial block.
            if (block < 0 || !c.Shops.Contains(block))
            {
                Tip = Fixed(at) ? FixedAreaTip : "Na via só vale pôr comércio (mexer as medidas de uso é da Rede de Trabalho).";
                return false;
            }

            c.Shops = ShopsExcept(block);
            Change++;
            return true;
        }
        else
        {
            // Other tools carve a new parcel from the free part of the block under the point, and
            // that block loses its commercial mark.
            Polygon? bite = block >= 0 ? Solve(seed, c.Public, block) : null;
            if (bite is null)
            {
                Tip = Fixed(at) ? FixedAreaTip : block >= 0 ? "Essa quadra não tem como virar lote (cerca do mapa ou sem espaço)." : string.Empty;
                return false;
            }

            c.Public = new System.Collections.ObjectModel.ReadOnlyCollection<Parcel>([.. c.Public, new Parcel(Tool_, bite)]);
            c.Shops = ShopsExcept(block);
        }

        c.AreasEdited = true;
        Change++;
        return true;
    }

    // A maior parte sem furos da quadra que sobra fora das áreas móveis e fixas.
    private static Polygon? Solve(LotLayout seed, IReadOnlyList<Parcel> usos, int block)
    {
        // Removes every parcel and fixed area whose envelope meets the block, then keeps the
        // largest hole-free region. Returns null when none is left or it is 1 m² or less.
        Geometry piece = seed.Blocks[block];
        foreach (Polygon other in usos.Select(m => m.Ring).Concat(seed.Fixed.Select(f => f.Polygon)).Where(p => p.EnvelopeInternal.Intersects(piece.EnvelopeInternal)))
            piece = GeometryOps.Overlay(piece, other, SpatialFunction.Difference);
        PlanarRegion? region = GeometryOps.Regions(piece).Where(r => r.Holes.Count == 0).MaxBy(r => r.Area);
        return region is null || region.Area <= 1 ? null : GeometryOps.Polygon(region.Shell, null);
    }
    private static Polygon? Fit(LotLayout seed, IReadOnlyList<Parcel> usos, int block, double reserve, Vector3d toward)
    {
        Polygon? piece = Solve(seed, usos, block);
        if (piece is null)
            return null;

        PlanningParameters limit = seed.Params;
        Vector3d axis = Subdivision.MainDirection(piece);
        // The reserve is at least twice FrontMin times the Subdivision.Span taken across the main
        // direction.
        reserve = Math.Max(reserve, 2 * limit.FrontMin * Subdivision.Span(piece, Subdivision.Perp(axis)));
        // If cutting would leave less than two minimum lots, the whole free piece is used.
        if (piece.Area - reserve < 2 * limit.AreaMin)
            return piece;

        NetTopologySuite.Geometries.Point centroid = piece.Centroid;
        // The cut direction flips depending on whether the drop point projects before or after the
        // centroid along the main axis.
        Vector3d direction = Subdivision.Dot(toward, axis) <= Subdivision.Dot(new Vector3d(centroid.X, centroid.Y, 0), axis) ? axis : axis * -1;
        (Geometry taken, Geometry rest)? cut = Subdivision.CutByArea(piece, direction, reserve);
        // The cut is accepted only when both parts are single hole-free regions and the rest still
        // holds two minimum lots; otherwise the whole piece is returned.
        if (cut is { } split &&
            GeometryOps.Regions(split.taken) is [{ Holes.Count: 0 } taken] &&
            GeometryOps.Regions(split.rest) is [{ Holes.Count: 0 } rest] && !(rest.Area < 2 * limit.AreaMin))
            return GeometryOps.Polygon(taken.Shell, null);

        return piece;
    }

    /// <summary>Quadras que acompanham, em ao menos 20 m, a divisa da gleba voltada para o lado <paramref name="side"/>.</summary>
    private static HashSet<int> ShopsFacing(LotLayout? seed, string side)
    {
        // Empty when there is no seed, the side is unknown or its direction is zero, as with
        // "livre".
        HashSet<int> yes = [];
        FormSide? facing = seed is null ? null : Sides.FirstOrDefault(s => s.Key == side);
        if (seed is null || facing is null || !(facing.Direction.Length > 0))
            return yes;

        List<Vector3d> loop = seed.Gleba.Shell.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0)).ToList();
        // The sign of the ring's signed area decides which perpendicular of each edge is used as
        // its normal below.
        var orientation = GeometryOps.SignedArea(loop) > 0;
        // Blocks are grown by the street width plus 2, so a block with a street between it and the
        // border still reaches the border edges.
        var offset = seed.Params.StreetWidth + 2;
        for (var i = 0; i < seed.Blocks.Count; i++)
        {
            Geometry track = seed.Blocks[i].Buffer(offset);
            Vector3d axis = Subdivision.MainDirection(seed.Blocks[i]);
            var touched = 0.0;
            for (var a = 0; a + 1 < loop.Count; a++)
            {
                Vector3d from = loop[a], delta = loop[a + 1] - from;
                // Skips edges shorter than 1e-6 and edges more than 30° off the block's main
                // direction.
                if (delta.Length < 1e-6 || Math.Abs(Subdivision.Dot(delta, axis)) / delta.Length < Math.Cos(Math.PI / 6))
                    continue;

                Vector3d inward = orientation ? new Vector3d(delta.Y, -delta.X, 0) : new Vector3d(-delta.Y, delta.X, 0);
                // Counts the edge's length inside the grown block only when the chosen normal lies
                // within 50° of the side's direction.
                if (!(Subdivision.Dot(inward, facing.Direction) / inward.Length < Math.Cos(50 * Math.PI / 180)))
                    touched += track.Intersection(GeometryOps.Line(new System.Collections.ObjectModel.ReadOnlyCollection<Vector3d>(new[] { from, loop[a + 1] }))).Length;
            }

            // Example: two qualifying edges with 12 m and 9 m inside the grown block give 21 m, so
            // the block is marked.
            if (touched >= 20)
                yes.Add(i);
        }

        return yes;
    }
    /// <summary>Mede a opção com as regras, os comércios e as áreas móveis dados: lotes por quadra, percentuais e anéis marcados.</summary>
    private PlanSnapshot Measure(string key, LoteamentoOption seeded, LoteamentoLotRules m, IReadOnlySet<int> work, IReadOnlyList<Parcel> movable, LotLayout seed)
    {
        PlanningParameters limit = seed.Params;
        // Movable parcels and fixed areas are both cut out of the blocks before lots are split.
        List<Polygon> usos = [.. movable.Select(p => p.Ring), .. seed.Fixed.Select(f => f.Polygon)];

        var quadras = new List<IReadOnlyList<Vector3d>>();
        var pieces = new List<IReadOnlyList<Vector3d>>();
        var shoprings = new List<IReadOnlyList<Vector3d>>();
        var badrings = new List<IReadOnlyList<Vector3d>>();
        var inside = 0.0;
        Geometry whole = seed.Gleba.Boundary;
        for (var b = 0; b < seed.Blocks.Count; b++)
        {
            Geometry block = seed.Blocks[b];
            List<Polygon> streets = usos.Where(s => s.EnvelopeInternal.Intersects(block.EnvelopeInternal)).ToList();
            foreach (Polygon s in streets)
                block = GeometryOps.Overlay(block, s, SpatialFunction.Difference);

            var shop = work.Contains(b);
            // Leftover regions smaller than AreaMin, or with holes, are dropped and produce no
            // lots.
            foreach (PlanarRegion band in GeometryOps.Regions(block).Where(r => r.Area >= limit.AreaMin && r.Holes.Count == 0))
            {
                Polygon grid = GeometryOps.Polygon(band.Shell, null);
                quadras.Add(band.Shell);
                foreach (LotPiece piece in Split(grid, shop, seed, streets, whole, m))
                {
                    pieces.Add(piece.Shell);
                    inside += piece.Area;
                    if (shop)
                        shoprings.Add(piece.Shell);

                    // A lot is bad when the splitter flags it or its area is below AreaMin less
                    // 1e-3.
                    if (piece.BelowMinimum || piece.Area < limit.AreaMin - 1e-3)
                        badrings.Add(piece.Shell);
                }
            }
        }

        // Keeps the percentages finite when the gleba area is zero.
        var whole2 = Math.Max(1e-9, seed.Gleba.Area);
        List<Parcel> kept = seeded.Seed?.Movable.Select(p => new Parcel(p.Patio, p.Polygon)).ToList() ?? [];
        // Example: a 10 000 m² gleba whose "miolo" parcels grow from 500 to 800 m² raises green by
        // 3 points. "praça" area changes adjust the institutional percentage the same way.
        var green = seeded.GreenPct + 100 * (KindArea(movable, "miolo") - KindArea(kept, "miolo")) / whole2;
        var highlights = seeded.InstitutionalPct + 100 * (KindArea(movable, "praça") - KindArea(kept, "praça")) / whole2;

        List<(string Kind, IReadOnlyList<Vector3d> Ring)> straps =
        [
            .. seed.Fixed.Select(f => (f.Patio, (IReadOnlyList<Vector3d>)Rings(f.Polygon))),
            .. movable.Select(p => (p.Kind, (IReadOnlyList<Vector3d>)Rings(p.Ring))),
        ];
        // Zones list the fixed areas first and then the movable parcels.
        LoteamentoOptionShape shape = seeded.Shape with { Quadras = quadras, Lots = pieces, Zones = straps };
        return new PlanSnapshot(key, shape, pieces.Count, shoprings.Count, badrings.Count, 100 * inside / whole2, green, highlights, pieces.Count > 0 ? inside / pieces.Count : 0, shoprings, badrings);
    }

    /// <summary>A divisão de cada quadra em lotes, com as mesmas regras do desenho — guardada em cache.</summary>
    private List<LotPiece> Split(Polygon piece, bool shop, LotLayout seed, List<Polygon> streets, Geometry whole, LoteamentoLotRules limit)
    {
        // The block is identified by area, centroid and point count instead of its full
        // coordinates.
        var key = string.Create(CultureInfo.InvariantCulture, $"{shop}|{limit}|{seed.Params.Depth}|{seed.Params.CornerRadius}|{piece.Area:R}|{piece.Centroid.X:R},{piece.Centroid.Y:R}|{piece.NumPoints}");
        if (SplitCache.TryGetValue(key, out List<LotPiece>? lots))
            return lots;

        // Edges that touch a parcel or the gleba border (within 0.05) are cut from the block
        // outline; what remains is passed as the street side, but only when something is left.
        Geometry side = piece.Boundary;
        foreach (Geometry street in streets.Select(s => s.Boundary).Append(whole).Where(g => g.EnvelopeInternal.Intersects(piece.EnvelopeInternal)))
            side = GeometryOps.Overlay(side, street.Buffer(0.05), SpatialFunction.Difference);

        // Minimum mode applies only to non-commercial blocks. The fixed front is max(FrontMin,
        // ShopFront) for shops, max(FrontMin, Front) in "fixo" mode, and 0 otherwise.
        QuadraRules rules = new(seed.Params.FrontMin, seed.Params.AreaMin, seed.Params.Depth, !shop && limit.Mode == "minimo", seed.Params.CornerRadius, true, null, Localization.StringTable.GetString946())
        {
            FixedFront = shop ? Math.Max(seed.Params.FrontMin, limit.ShopFront) : limit.Mode == "fixo" ? Math.Max(seed.Params.FrontMin, limit.Front) : 0,
            Align = !shop && limit.Align,
        };
        if (!side.IsEmpty)
            rules = rules with { StreetSide = side };

        try
        {
            lots = Subdivision.SplitQuadra(piece, rules, seed.Axes).Lots;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or global::NetTopologySuite.Geometries.TopologyException)
        {
            lots = []; // quadra que o cortador não partiu fica sem lotes
        }

        // Emptied all at once so it never holds much more than 6000 splits.
        if (SplitCache.Count > 6000)
            SplitCache.Clear();

        SplitCache[key] = lots;
        return lots;
    }

    /// <summary>O anel como o rearranjo o conhece: tantos vértices, sem o repetido do fecho.</summary>
    private static List<Vector3d> Rings(Polygon piece)
    {
        // Example: a closed square with 5 coordinates gives 4 vertices.
        var ring = piece.Shell.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0)).ToList();
        if (ring.Count > 1 && ring[0].Equals(ring[^1]))
            ring.RemoveAt(ring.Count - 1);

        return ring;
    }

    private static double KindArea(IEnumerable<Parcel> parcels, string kind) =>
        parcels.Where(p => p.Kind == kind).Sum(p => p.Ring.Area);

    public sealed record FormSide(string Key, string Title, Vector3d Direction);

    public readonly record struct Point(Vector3d World, double Tolerance);

    private sealed record Parcel(string Kind, Polygon Ring);

    /// <summary>
    /// Key holds the state key at measurement time; Warm and Shown compare it with the live key.
    /// </summary>
    private sealed record PlanSnapshot(string Key, LoteamentoOptionShape Shape, int Lots, int Shops, int Bad, double LotsPct, double GreenPct, double InstitutionalPct, double Average, List<IReadOnlyList<Vector3d>> ShopRings, List<IReadOnlyList<Vector3d>> BadRings);

    /// <summary>
    /// Original and OriginalLayout never change and serve Reset. Measured is replaced by each
    /// accepted measurement, and MeasuredKey records the state it belongs to.
    /// </summary>
    private sealed class OptionState(LoteamentoOption option, LoteamentoLotRules rules, LoteamentoLayoutRules layout)
    {
        public LoteamentoOption Original { get; } = option;
        public LoteamentoLayoutRules OriginalLayout { get; } = layout;
        public LoteamentoOption Measured { get; set; } = option;
        public LoteamentoLotRules Rules { get; set; } = rules;
        public LoteamentoLayoutRules Layout { get; set; } = layout;
        public string Side { get; set; } = Sides[0].Key;
        public IReadOnlyList<Parcel> Public { get; set; } = new System.Collections.ObjectModel.ReadOnlyCollection<Parcel>(option.Seed?.Movable.Select(x => new Parcel(x.Patio, x.Polygon)).ToList() ?? []);
        public IReadOnlySet<int> Shops { get; set; } = new HashSet<int>();
        public bool AreasEdited { get; set; }
        public string MeasuredKey { get; set; } = string.Empty;
        public PlanSnapshot? Quick { get; set; }
    }
}
