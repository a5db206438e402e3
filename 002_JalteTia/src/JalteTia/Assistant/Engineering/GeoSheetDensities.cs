using System.Runtime.CompilerServices;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Rendering;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Szacuje <b>gęstość czytelności</b> arkusza z <b>wysianych etykiet</b> — bez
/// renderu: <b>minimalny odstęp</b> sąsiadujących wierzchołków krawędzi [mm na
/// arkuszu] i <b>koszt</b> rozmieszczenia etykiet wierzchołków i kart
/// przyległych.
/// </summary>
public static class GeoSheetDensities
{
    /// <summary>
    /// Próg czytelności: wierzchołki bliżej niż to <b>na arkuszu</b> [mm] =
    /// <b>za gęsty listek</b>.
    /// </summary>
    public const double DefaultMinGapMm = 4.5;

    /// <summary>Stan SESYJNY progu, używany przez <c>Evaluate</c>, gdy nie
    /// podano progu jawnie.</summary>
    public static double MinGapMm { get; set; } = DefaultMinGapMm;

    /// <summary>Waga za odstęp poniżej progu (<b>niższy koszt = czytelniej</b>;
    /// 0 = żaden z powodów).</summary>
    public const double GapWeight = 40.0;

    /// <summary>Wierzchołek bez etykiety, za sztukę.</summary>
    public const double UnplacedWeight = 8.0;

    /// <summary>Karta przyległej działki (grupy z <i>GeoPerimeter.Groups</i>)
    /// kolidująca z zajętym miejscem lub wcześniejszą kartą, za sztukę.</summary>
    public const double CrowdedWeight = 6.0;

    /// <summary>Etykieta wysiana odnośnikiem, za sztukę.</summary>
    public const double LeaderWeight = 0.5;

    public const double UnplacedTolerance = 0.0;

    /// <summary>Udział etykiet <i>Leader</i>.</summary>
    public const double LeaderShare = 1.0 / 3.0;

    /// <summary>Udział etykiet <i>HeavyLeader</i>.</summary>
    public const double HeavyLeaderShare = 0.6;

    /// <summary>Rozmiar symbolu wierzchołka na arkuszu [mm].</summary>
    public const double SymbolMm = 1.0;

    public static (double Gap, string Between) MinGap(
        IReadOnlyList<GeoGleba> glebas, Func<Vector3d, bool>? hidden = null)
    {
        // Odstęp w jednostkach rysunku, po kolejnych krawędziach każdej gleby.
        double gap = double.PositiveInfinity;
        string between = string.Empty;
        foreach (var g in glebas)
        {
            var verts = g.State.Vertices;
            // A gleba with fewer than two vertices adds no pairs; with two, both directions of the
            // same edge are checked.
            for (int i = 0; i < verts.Count && verts.Count > 1; i++)
            {
                var (a, b) = (verts[i], verts[(i + 1) % verts.Count]);
                if (hidden != null && hidden(a.Position) && hidden(b.Position))
                    continue; // oba ukryte ⇒ nie dociska minimum
                var d = Math.Sqrt(Math.Pow(b.Position.X - a.Position.X, 2) + Math.Pow(b.Position.Y - a.Position.Y, 2));
                // Only a strictly smaller distance replaces the pair, so on ties the first edge
                // found is reported.
                if (d < gap) { between = a.Name + " – " + b.Name; gap = d; }
            }
        }
        // With no qualifying edge the result is infinity and an empty pair name.
        return (gap, between);
    }

    // Cache na dokumencie, klucz: karty gleb + rewizja + miernik tekstu +
    // skala + próg; po przekroczeniu 200 wpisów czyszczony.
    private static readonly ConditionalWeakTable<Document, Dictionary<string, GeoSheetDensity>>
        Cache = new();

    public static GeoSheetDensity Evaluate(EditorSession s, IReadOnlyList<GeoGleba> glebas, int scale, double? minGapMm = null, Func<Vector3d, bool>? hidden = null)
    {
        // Cache tylko gdy brak filtra ukrytych wierzchołków.
        if (hidden != null) return Compute(s, glebas, scale, minGapMm, hidden);
        // Gleba part of the key uses the identity hash of each polyline and of its card-subject
        // object, not its content, so an equal but newly created subject misses the cache.
        string docKey = string.Join(MrD.SA2, glebas.Select(d =>
            RuntimeHelpers.GetHashCode(d.State.Polyline)
                .ToString(System.Globalization.CultureInfo.InvariantCulture) + MrD.SA2 +
            RuntimeHelpers.GetHashCode(d.State.Polyline.GetAppData(AppDataKeys.CardSubject) ?? string.Empty)
                .ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // The threshold in effect (explicit, or the session MinGapMm when none is given) is part
        // of the key, so a changed session threshold keys separately.
        string key = docKey + MrD.SA2 + s.Document.Revision + MrD.SA2
                   + RuntimeHelpers.GetHashCode(s.TextMeasurer) + MrD.SA2 + scale
                   + MrD.SA2 + (minGapMm ?? MinGapMm).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var dict = Cache.GetValue(s.Document, _ => new());
        // Lock only guards the lookup; Compute runs outside it so slow sizing does not block other
        // readers of the same document.
        lock (dict) { if (dict.TryGetValue(key, out var prev)) return prev; }
        var d2 = Compute(s, glebas, scale, minGapMm, null);
        // Clearing drops every entry once more than 200 are held; a concurrent caller may compute
        // the same key twice, and the later write wins.
        lock (dict) { if (dict.Count > 200) dict.Clear(); dict[key] = d2; }
        return d2;
    }

    private static GeoSheetDensity Compute(EditorSession s, IReadOnlyList<GeoGleba> glebas, int scale, double? minGapMm, Func<Vector3d, bool>? hidden)
    {
        double threshold = minGapMm ?? MinGapMm;
        // Jednostki rysunku na 1 mm arkusza.
        double scaleFactor = scale / 1000.0 / JalteTia.Editor.PaperUnits.MetersPerUnit(s.Document);
        (double gap, string between) = MinGap(glebas, hidden);
        // scaleFactor is drawing units per sheet mm; at scale 1000 with 1 m per unit it is 1, so a
        // 3-unit gap is 3 mm.
        double gapMm = double.IsInfinity(gap) ? double.PositiveInfinity : gap / scaleFactor;

        var spec = GeoTextStyles.Spec(s.Document, GeoTextKind.Vertice);
        double height = spec.HeightMm * scaleFactor;
        var style = s.Document.TextStyles[GeoTextStyles.NameOf(GeoTextKind.Vertice)]
                    ?? GeoTextStyles.Detached(s.Document, GeoTextKind.Vertice, null);

        var seeds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var labels = new List<LabelSeed>();
        var edges = new List<(Vector3d A, Vector3d B)>();
        foreach (var g in glebas)
        {
            var verts = g.State.Vertices;
            for (int i = 0; i < verts.Count; i++)
            {
                edges.Add((verts[i].Position, verts[(i + 1) % verts.Count].Position));
                // Vertex names shared between glebas, compared case-insensitively, get one label,
                // but every edge is still kept as an obstacle.
                if (!seeds.Add(verts[i].Name)) continue;
                double w = s.TextMeasurer.MeasureWidth(verts[i].Name, style, height, GeoTextStyles.WidthOf(style));
                labels.Add(new LabelSeed(verts[i].Name, verts[i].Position,
                    SymbolMm * scaleFactor, w, height,
                    hidden == null || !hidden(verts[i].Position))); // ukryte ⇒ bez etykiety
            }
        }

        // Wysiew ścieżką symulacyjną; karty przyległych układane po etykietach,
        // kolizje kart liczone osobno.
        int overlapCount = 0;
        var unplacedList = new List<int>();
        (int unplaced, int leaders, var leaderBoxes, var cardBoxes) = PointLabels.Simulate(labels, edges,
            blocked =>
            {
                var cards = new List<(Vector3d A, Vector3d B)>();
                foreach (var g in glebas)
                {
                    var cardStyle = GeoCardStyles.Resolve(g.State, null);
                    foreach (var group in GeoPerimeter.Groups(g.State))
                    {
                        (double cardW, double cardH) = GeoConfrontanteCard.SizeOf(s.Document, group.Data, cardStyle);
                        for (int k = 0; k < group.Stretches.Count; k++)
                        {
                            // Cards at index before or later are this one or added by
                            // AutoPosition, so only earlier cards count as a collision.
                            int before = cards.Count;
                            var pos = GeoConfrontanteCard.AutoPosition(g.State, group, cardW * scaleFactor, cardH * scaleFactor,
                                4.0 * scaleFactor, cards, blocked, k);
                            var min = new Vector3d(pos.X, pos.Y - cardH * scaleFactor, 0);
                            var max = new Vector3d(pos.X + cardW * scaleFactor, pos.Y, 0);
                            // Overlap uses strict inequalities, so boxes that merely touch along
                            // an edge do not count as crowded.
                            if (blocked(min, max) || cards.Take(before).Any(t =>
                                    min.X < t.B.X && max.X > t.A.X && min.Y < t.B.Y && max.Y > t.A.Y))
                                overlapCount++;
                        }
                    }
                }
                return cards;
            }, unplacedList);
        var block = labels.Select(l => (l.Center, l.Center)).Concat(leaderBoxes).Concat(cardBoxes).ToList();

        // An empty block list gives a default extent instead of letting Min and Max throw on an
        // empty sequence.
        var extent = block.Count == 0
            ? default(Rect2d)
            : new Rect2d(block.Min(r => r.Item1.X), block.Min(r => r.Item1.Y),
                block.Max(r => r.Item2.X), block.Max(r => r.Item2.Y));

        // Gap term is 0 once the gap reaches the threshold and grows linearly below it; with
        // threshold 4.5 mm and gapMm 3.0 it adds 40 × 1.5/4.5 ≈ 13.3. An infinite gapMm gives a
        // negative ratio, so the term stays 0.
        double cost =
            GeoSheetDensities.GapWeight * Math.Max(0, (threshold - gapMm) / threshold) +
            GeoSheetDensities.UnplacedWeight * unplaced +
            GeoSheetDensities.CrowdedWeight * overlapCount +
            GeoSheetDensities.LeaderWeight * leaders;

        var res = new GeoSheetDensity(scale, gapMm, between,
            labels.Count(l => l.Labeled), unplaced,
            leaders, leaderBoxes.Count, overlapCount,
            extent, Math.Round(cost, 3))
        {
            // Niewysiane wierzchołki: nazwa i położenie.
            UnplacedVertices = new System.Collections.ObjectModel.ReadOnlyCollection<(string, Vector3d)>(unplacedList.Select(i =>
                (labels[i].Name, labels[i].Center)).ToList())
        };
        return res;
    }
}

/// <summary>
/// Pojedyncza detalizacja: litera, obszar i skala.
/// </summary>
public sealed record GeoDetailSpec(string Letter, Rect2d Region, int Scale = 0);
