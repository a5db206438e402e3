using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Divisão das camadas-base das glebas numa camada por gleba — a base com
/// o sufixo e o número da gleba — e congelamento, nas vistas das folhas,
/// das camadas das glebas que a folha não mostra.
/// </summary>
public static class GeoGlebaLayers
{
    public const string Suffix = "-G";

    /// <summary>As camadas-base que se dividem por gleba.</summary>
    public static readonly IReadOnlyList<string> Bases = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[]
    {
        Localization.StringTable.BKK(),
        Localization.StringTable.BKk(),
        Localization.StringTable.BKL(),
        Localization.StringTable.BKl(),
        Localization.StringTable.BKM(),
        PointSurvey.LayerName(SigefVertexType.Monument),
        PointSurvey.LayerName(SigefVertexType.Point),
        PointSurvey.LayerName(SigefVertexType.Virtual),
        PointSurvey.LayerName(SigefVertexType.Unknown)
    });

    /// <summary>Camada por gleba — a base, o sufixo e o número.</summary>
    public static string LayerName(string baseLayer, int number) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{baseLayer}{Localization.StringTable.BKI()}{number}");

    /// <summary>Se a camada é a base ou uma sua fatia.</summary>
    public static bool Is(string layer, string baseLayer) =>
        string.Equals(layer, baseLayer, StringComparison.OrdinalIgnoreCase)
        || Split(layer) is ({ } b, _) && string.Equals(b, baseLayer,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>A base e o número da gleba de uma camada dividida;
    /// <c>null</c> se o nome não for uma base da lista seguida do sufixo
    /// e de um número a partir de 1.</summary>
    public static (string Base, int Number)? Split(string layer)
    {
        var i = layer.LastIndexOf(Localization.StringTable.BKI(), StringComparison.OrdinalIgnoreCase);
        // Split returns null unless the suffix sits past position 0 and is followed only by digits
        // that parse to at least 1. NumberStyles.None rejects signs, spaces and separators, so
        // "-G+2" or "-G 2" is not a slice.
        if (i <= 0 || !int.TryParse(
                layer.AsSpan(i + Localization.StringTable.BKI().Length),
                NumberStyles.None, CultureInfo.InvariantCulture,
                out var number) || number < 1)
            return null;
        // The part before the last suffix must match a listed base, case-insensitively. The listed
        // spelling is returned, so callers compare against the canonical name and not the layer's
        // casing.
        var baseName = layer[..i];
        var bs = Bases.FirstOrDefault(b =>
            string.Equals(b, baseName, StringComparison.OrdinalIgnoreCase));
        return bs is null ? null : (bs, number);
    }

    /// <summary>A camada-base de um nome — pela lista e, à falta, pela
    /// fatia. <c>null</c> fora de uma gleba.</summary>
    private static string? BaseOf(string layer)
    {
        var bs = Bases.FirstOrDefault(b =>
            string.Equals(b, layer, StringComparison.OrdinalIgnoreCase));
        // A base name is matched before any slice, so a base layer whose own name ends in the
        // suffix and a number still maps to itself.
        return bs ?? Split(layer)?.Base;
    }

    /// <summary>A que glebas pertence cada coisa: o limite e os marcadores
    /// de cada gleba, os quadros e o que traz a gleba nos seus dados, e os
    /// textos que seguem o seu quadro ou o marcador do seu ponto.</summary>
    public static Dictionary<Entity, HashSet<int>> Owners(
        Document d, IReadOnlyList<GeoGleba> all)
    {
        // Entities are keyed by reference, so two distinct objects that compare equal still get
        // separate ownership sets.
        var owners = new Dictionary<Entity, HashSet<int>>(
            ReferenceEqualityComparer.Instance);
        var byId = new Dictionary<string, int>(StringComparer.Ordinal);
        var number = new Dictionary<ulong, int>();
        var pontosDaGleba = new Dictionary<string, Insert>(StringComparer.OrdinalIgnoreCase);

        void Claim(Entity e, int n)
        {
            if (!owners.TryGetValue(e, out var set))
                owners[e] = set = new HashSet<int>();
            set.Add(n);
        }

        int? NumberOf(string? json)
        {
            if (json is null) return null;
            try
            {
                return JsonNode.Parse(json) is JsonObject o &&
                       byId.TryGetValue((string?)o[Localization.StringTable.GetString1031()] ?? string.Empty,
                           out var n)
                    ? n : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        foreach (var gleba in all)
        {
            // TryAdd keeps the first gleba for a repeated id. Cards and app data that name that id
            // resolve to that first number only.
            byId.TryAdd(gleba.State.Settings.Id, gleba.Number);
            number[gleba.Polyline.Handle] = gleba.Number;
            Claim(gleba.Polyline, gleba.Number);
            foreach (var v in gleba.State.Vertices)
            {
                // Vertices without a marker are skipped. A point name seen twice keeps the first
                // marker, so later labels follow that gleba.
                if (v.Insert is not { } marker) continue;
                Claim(marker, gleba.Number);
                if (v.Point is { } p)
                    pontosDaGleba.TryAdd(p.Name, marker);
            }
        }
        var ecra = new Dictionary<ulong, int>();  // o número de cada quadro
        // This first pass fills ecra with every card's number. The label pass below needs the
        // complete map, so the two loops cannot be merged.
        foreach (var e in d.ModelSpace.Entities)
        {
            int? n;
            if (e is Insert q && GeoConfrontanteCard.Read(q) is { } card)
                n = byId.TryGetValue(card.Gleba, out var candidate) ? candidate : null;
            else if (e is Hatch ecran && ecran.GetAppData(Localization.StringTable.BKi()) is { } raw &&
                     ulong.TryParse(raw.Split(';')[0],
                        NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var card0) &&
                     number.TryGetValue(card0, out var candidate0))
                n = candidate0;
            else
                n = NumberOf(e.GetAppData(Localization.StringTable.BKJ()))
                    ?? NumberOf(e.GetAppData(Localization.StringTable.BKj()));
            // Only Inserts are recorded as cards. A hatch or another entity claimed here is never
            // the target of a label.
            if (n is { } num)
            {
                Claim(e, num);
                if (e is Insert)
                    ecra[e.Handle] = num;
            }
        }
        // Label texts follow their card first. Only when no card resolves do they follow the point
        // marker, taking every gleba that marker belongs to.
        foreach (var e in d.ModelSpace.Entities)
        {
            // Os textos de uma rótula seguem o seu quadro ou, à falta, o
            // marcador do seu ponto.
            if (LabelLeaders.CardOf(e) is { } card1 && ecra.TryGetValue(card1, out var num1))
            {
                Claim(e, num1);
                continue;
            }
            if (PointLabels.LeaderPoint(e) is { } ldr &&
                pontosDaGleba.TryGetValue(ldr, out var ins) &&
                owners.TryGetValue(ins, out var ns))
                foreach (var v in ns)
                    Claim(e, v);
        }
        return owners;
    }

    /// <summary>As glebas que a folha atual mostra, com as internas
    /// contidas nelas; <c>null</c> sem escolha ou com uma só gleba.</summary>
    public static List<GeoGleba>? Shown(Document d, List<GeoGleba> all)
        => Shown(all, GeoSheet.Current(d)?.Glebas);

    public static List<GeoGleba>? Shown(List<GeoGleba> all,
        IReadOnlyList<string>? wanted)
    {
        // With no selection, or fewer than two glebas, there is nothing to hide, so null means
        // "show all".
        if (wanted is not { Count: > 0 } || all.Count < 2) return null;
        try
        {
            var keep = GeoSheet.SelectGlebas(all, wanted, false);
            var numbers = keep.Select(g => g.Number).ToHashSet();
            var polylines = keep.Select(g => g.Polyline)
                .ToHashSet<object>(ReferenceEqualityComparer.Instance);
            // Internal glebas whose container is a kept polyline are added. The number check keeps
            // an already-kept gleba from being listed twice.
            return keep.Concat(all.Where(g => g.Internal
                && g.Container is { } pl && polylines.Contains(pl)
                && numbers.Contains(g.Number) is false))
                .ToList();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>As camadas das glebas que as vistas de uma folha com
    /// <paramref name="wanted"/> devem ter congeladas.</summary>
    public static List<Layer> FrozenFor(Document d,
        IReadOnlyList<string>? wanted)
    {
        var all = GeoGlebas.All(d);
        var show = Shown(all, wanted);
        return show is null ? [] : FrozenFor(d, all, show);
    }

    /// <summary>
    /// As camadas divididas das glebas que não estão em
    /// <paramref name="shown"/>.
    /// </summary>
    public static List<Layer> FrozenFor(Document d,
        IReadOnlyList<GeoGleba> all, IReadOnlyList<GeoGleba> shown)
    {
        var keep = shown.Select(g => g.Number).ToHashSet();
        var hidden = all.Select(g => g.Number)
            .Where(n => !keep.Contains(n)).ToHashSet();
        // Only slice layers whose number belongs to a hidden gleba are returned. Base layers are
        // never frozen here.
        return d.Layers.Where(l =>
            Split(l.Name) is (_, var n) &&
            hidden.Contains(n))
          .ToList();
    }

    /// <summary>
    /// Passa cada coisa das glebas para a camada da sua gleba — ou de
    /// volta à base, quando não é de uma só gleba ou há menos de duas — e
    /// congela nas vistas das folhas as camadas das glebas que a folha não
    /// mostra. Devolve quantas coisas mudaram de camada.
    /// </summary>
    public static int Sync(Document d, Transaction tr)
    {
        var all = GeoGlebas.Polylines(d);
        // Runs with fewer than two glebas only when slice layers exist, so those entities can be
        // moved back to the base.
        if (all.Count < 2 && !d.Layers.Any(l => Split(l.Name) is not null))
            return 0;
        var glebas = GeoGlebas.All(d);
        var owners = Owners(d, glebas);
        // Uma gleba só não lhe atribui a número
        var partilhar = glebas.Count >= 2;
        var returns = 0;
        foreach (var (t, nums) in owners)
        {
            var baseName = BaseOf(t.Layer.Name);
            if (baseName is null) continue;
            // An entity owned by several glebas, or any entity when there is only one gleba, goes
            // to the base layer. For example, base "X" with owner set {3} gives "X-G3", while {3,
            // 4} gives "X".
            var target = partilhar && nums.Count == 1
                ? LayerName(baseName, nums.First()) : baseName;
            // The comparison ignores case, so a layer differing only in case is not rewritten.
            if (string.Equals(t.Layer.Name, target, StringComparison.OrdinalIgnoreCase))
                continue;
            var to = GetOrCreateLayer(d, tr, target, baseName, t.Layer);
            tr.Modify(t, d.ModelSpace); t.Layer = to; returns++;
        }
        var show = Shown(d, glebas);
        foreach (var layout in GeoSheet.Pages(d))
        foreach (var v in layout.Layout.Block.Entities.OfType<PaperViewport>())
        {
            // Frozen layers that are not slices are kept as they were. Every slice freeze is
            // recomputed from the current sheet selection, which drops stale ones.
            var its = v.FrozenLayers.Where(f => Split(f.Name) is null)
              .Concat(show is null ? [] : FrozenFor(d, glebas, show))
              .Distinct().ToList();
            // Same count and full containment of a distinct list means the set is unchanged, so no
            // modification is recorded.
            if (its.Count == v.FrozenLayers.Count && its.All(v.FrozenLayers.Contains))
                continue;
            tr.Modify(v, layout.Layout.Block);
            v.FrozenLayers.Clear(); v.FrozenLayers.AddRange(its);
        }
        return returns;
    }

    /// <summary>A camada pelo nome; se ainda não existe, é criada com as
    /// propriedades da base (ou, à falta desta, de
    /// <paramref name="fallback"/>).</summary>
    private static Layer GetOrCreateLayer(Document d, Transaction tr, string name, string baseName, Layer fallback)
    {
        if (d.Layers[name] is { } existing) return existing;
        // Properties come from the base layer when it exists. Otherwise they come from the
        // entity's current layer, so a new slice looks like its source.
        var basis = d.Layers[baseName] ?? fallback;
        var layer = new Layer(name)
        {
            Color = basis.Color,
            LineTypeName = basis.LineTypeName,
            LineWeight = basis.LineWeight,
            IsPlottable = basis.IsPlottable,
            Transparency = basis.Transparency,
            IsOn = basis.IsOn
        };
        Subdivision2.ToolCatalog3.AddNamedItem(tr, d.Layers, layer);
        return layer;
    }

    /// <summary>
    /// Depois de uma edição: com várias glebas, ou com camadas já
    /// divididas, corre <see cref="Sync"/> se a transação tocou ou
    /// acrescentou coisas numa camada das glebas.
    /// </summary>
    public static void Follow(Transaction tr, EditorSession s)
    {
        var d = s.Document;
        if (GeoGlebas.Polylines(d).Count < 2
            && !d.Layers.Any(l => Split(l.Name) is not null)) return;
        // Entities added or touched on a base or slice layer trigger a full resync. Edits
        // elsewhere leave layers and viewports untouched.
        if (tr.TouchedEntities.Concat(tr.AddedEntities).Any(e =>
            Split(e.Layer.Name) is not null || BaseOf(e.Layer.Name) is not null))
            Sync(d, tr);
    }
}
