using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

/// <summary>Geometria e edição do roteiro (planilha de divisas): extensão dos lados, rumos,
/// confrontantes e as primitivas do chat que os rótulos da poligonal enxergam.</summary>
public static partial class GeoPerimeter
{
    /// <summary>Quantos lados tem o trecho.</summary>
    /// <param name="n">O número de lados.</param>
    /// <returns>Em texto: "3 lados" ou "1 lado".</returns>
    public static string SideCount(int n) => n == 1 ? StringTable.GetString6589() : $"{n}{StringTable.GetString6588()}";

    /// <summary>Quantos trechos tem uma confrontação.</summary>
    /// <param name="n">O número de trechos.</param>
    /// <returns>Em texto: "8 trechos" ou "1 trecho".</returns>
    public static string StretchCount(int n) => n == 1 ? StringTable.GetString6591() : $"{n}{StringTable.GetString6590()}";

    /// <summary>O vértice de partida e o de chegada de um trecho, como aparecem na planilha.</summary>
    /// <param name="s">O roteiro.</param>
    /// <param name="t">O trecho.</param>
    /// <returns>"P1 → P49", ou o texto da volta inteira quando o trecho cobre todos os lados.</returns>
    public static string StretchText(GeoState s, GeoStretch t)
    {
        // A stretch whose count reaches the vertex count is the whole loop, and it is shown with
        // the full-turn text rather than a From → To pair.
        return t.Count < s.Vertices.Count
            ? s.Vertices[t.From].Name + StringTable.GetString1070() + s.Vertices[t.To].Name
            : StringTable.GetString6592();
    }

    /// <summary>A extensão de um trecho — a soma dos lados que o formam.</summary>
    /// <param name="s">O roteiro.</param>
    /// <param name="t">O trecho.</param>
    /// <returns>Em metros.</returns>
    public static double StretchLength(GeoState s, GeoStretch t)
    {
        return t.Sides(s.Vertices.Count).Sum(s.SideLength);
    }

    /// <summary>O rumo de um trecho (o do seu primeiro lado), na rosa de oito pontos da planilha.</summary>
    /// <param name="s">O roteiro.</param>
    /// <param name="t">O trecho.</param>
    /// <returns>"Norte", "Nordeste", "Leste", "Sudeste", "Sul", "Sudoeste", "Oeste" ou
    /// "Noroeste".</returns>
    public static string Bearing(GeoState s, GeoStretch t)
    {
        var n = s.Vertices.Count;
        var a = s.Vertices[t.From].Position;
        // A stretch that covers the whole loop, or that starts and ends on the same vertex, has no
        // distinct end, so its first side is used instead: From to the next vertex, wrapping at n.
        var b = s.Vertices[t.Count >= n || t.To == t.From ? (t.From + 1) % n : t.To].Position;
        return Bearing(a, b);
    }

    /// <summary>O rumo de um segmento de <paramref name="a"/> para <paramref name="b"/>, na rosa de
    /// oito pontos da planilha.</summary>
    /// <remarks>O ângulo é medido a partir do eixo Y, no sentido horário.</remarks>
    /// <param name="a">Donde segue o segmento.</param>
    /// <param name="b">Donde termina.</param>
    /// <returns>"Norte", "Nordeste", "Leste", "Sudeste", "Sul", "Sudoeste", "Oeste" ou "Noroeste".</returns>
    public static string Bearing(Vector3d a, Vector3d b)
    {
        // Atan2(dx, dy) measures clockwise from +Y. Adding 360 before % 360 turns negative results
        // into 0–360.
        var angle = (Math.Atan2(b.X - a.X, b.Y - a.Y) * 180.0 / Math.PI + 360.0) % 360.0;
        string[] names =
        [
            StringTable.GetString2283(), StringTable.GetString6593(), StringTable.GetString6594(), StringTable.GetString6595(),
            StringTable.GetString2636(), StringTable.GetString6596(), StringTable.GetString6597(), StringTable.GetString6598()
        ];
        // The 22.5° shift centres each 45° sector on its compass point. Example: 350° gives
        // floor(372.5 / 45) = 8, and 8 % 8 = 0 is the first name. 30° gives floor(52.5 / 45) = 1.
        return names[(int)Math.Floor((angle + 22.5) / 45) % 8];
    }

    /// <summary>Os confrontantes do roteiro, cada um com os lados que lhe pertencem.</summary>
    /// <param name="s">O roteiro.</param>
    /// <returns>Os grupos de lados de cada confrontante.</returns>
    public static List<GeoConfrontanteGroup> Groups(GeoState s)
    {
        var n = s.Vertices.Count;
        // Side names are grouped without regard to case. The lookup by confrontante name below
        // must match one of these keys, or the indexer throws.
        var names = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < n; i++)
            if (!s.Sides[i].IsEmpty)
            {
                if (!names.TryGetValue(s.Sides[i].Name, out var members)) names[s.Sides[i].Name] = members = [];
                members.Add(i);
            }

        // The group order follows s.Confrontantes, not the order in which the sides appear.
        return [.. s.Confrontantes.Select(Confrontante)];

        GeoConfrontanteGroup Confrontante(string name)
        {
            var members = names[name];
            return new GeoConfrontanteGroup(name, s.Sides[members[0]], s.ColorOf(name), Stretches(n, members),
                members.Count, members.Sum(s.SideLength));
        }
    }

    /// <summary>Os trechos do roteiro que ainda não têm confrontante — a fila do
    /// "atribuir confrontantes".</summary>
    /// <param name="s">O roteiro.</param>
    /// <returns>Os trechos formados por esses lados.</returns>
    public static List<GeoStretch> EmptyStretches(GeoState s)
    {
        var n = s.Vertices.Count;
        return BuildStretches(n, i => s.Sides[i].IsEmpty);
    }

    /// <summary>Os vértices de mudança do roteiro.</summary>
    /// <param name="s">O roteiro.</param>
    /// <returns>Os índices desses vértices, do primeiro ao último na
    /// <see cref="GeoState.Vertices"/>.</returns>
    public static List<int> ChangeVertices(GeoState s)
    {
        var n = s.Vertices.Count;
        // A vertex counts when the sides on both of its hands have a confrontante and the two
        // confrontantes differ.
        return [.. Enumerable.Range(0, n).Where(i => !s.Sides[i].IsEmpty && !s.Sides[(i + n - 1) % n].IsEmpty
            && !SameSide(s.Sides[i], s.Sides[(i + n - 1) % n]))];
    }

    /// <summary>Aplica o mesmo lado (confrontante e seus dados) a vários lados do roteiro, numa só
    /// gravação.</summary>
    /// <param name="s">O editor com o documento aberto.</param>
    /// <param name="tr">A transação em curso.</param>
    /// <param name="state">O roteiro, como ele está lido.</param>
    /// <param name="sides">Os lados que recebem os dados (índices na <see cref="GeoState.Vertices"/> de
    /// <paramref name="state"/>); repetições contam uma vez.</param>
    /// <param name="side">O lado a aplicar.</param>
    /// <returns>Quantos lados foram aplicados (sem repetição).</returns>
    public static int SetSides(EditorSession s, Transaction tr, GeoState state,
        IEnumerable<int> sides, GeoSide side)
    {
        var sidesNow = state.Sides.ToList();
        var applied = 0;
        // Distinct makes a repeated index count once. Each index must lie within the side list, or
        // the assignment throws.
        foreach (var index in sides.Distinct())
        {
            sidesNow[index] = side;
            applied++;
        }

        ApplyEdits(s, tr, state, sidesNow);
        return applied;
    }

    /// <summary>Aplica os lados de uma fila decidida em bloco: cada resposta aterrissa no seu lado
    /// (índices na <see cref="GeoState.Vertices"/> de <paramref name="state"/>), em um commit único.
    /// Lado ausente aqui mantém-se.</summary>
    /// <param name="s">O editor com o documento aberto.</param>
    /// <param name="tr">A transação em curso.</param>
    /// <param name="state">O roteiro, como ele está lido.</param>
    /// <param name="changes">Os pares (índice, lado) a fixar.</param>
    /// <returns>Quantos lados foram aplicados.</returns>
    public static int Assign(EditorSession s, Transaction tr, GeoState state,
        IEnumerable<(int Index, GeoSide Side)> changes)
    {
        var sidesNow = state.Sides.ToList();
        var applied = 0;
        // Nothing is de-duplicated here. A repeated index is overwritten by the last pair and
        // still adds to the count.
        foreach (var (i, side) in changes)
        {
            sidesNow[i] = side;
            applied++;
        }

        ApplyEdits(s, tr, state, sidesNow);
        return applied;
    }

    /// <summary>Insere vértices intermediários no roteiro. Cada par <c>(i, point)</c> diz: o ponto
    /// entra depois do i-ésimo vértice e antes do próximo; vários pontos na mesma posição entram na
    /// ordem dada. O lado novo herda os dados do lado que foi partido.</summary>
    /// <param name="s">O editor com o documento aberto.</param>
    /// <param name="tr">A transação em curso.</param>
    /// <param name="state">O roteiro, como ele está lido.</param>
    /// <param name="insertions">Os vértices novos.</param>
    /// <returns>O roteiro de novo: já com os vértices no desenho.</returns>
    public static GeoState InsertVertices(EditorSession s, Transaction tr, GeoState state, IReadOnlyList<(int Position, Vector3d Point)> insertions)
    {
        if (insertions.Count == 0) return state;
        var pl = state.Polyline;
        tr.Modify(pl);
        var sides = state.Sides.ToList();
        // Groups are handled from the highest position down so that inserting after vertex k never
        // shifts the indices of lower positions still to be handled. Positions refer to the
        // roteiro as it was read, not as it grows.
        foreach (var g in insertions.Select((ins, order) => (ins.Position, ins.Point, Order: order))
                                    .GroupBy(x => x.Position)
                                    .OrderByDescending(g => g.Key))
        {
            // The new vertex keeps the Z of the vertex it follows, and only X and Y come from the
            // given point.
            var z = pl.Vertices[g.Key].Location.Z;
            var side = sides[g.Key];
            foreach (var x in g.OrderByDescending(x => x.Order))
            {
                // Inserting each point at g.Key + 1 pushes earlier inserts forward, so walking the
                // same-position group in descending Order leaves the points in the caller's order.
                // Example: points A, B at position 2 end up as 2, A, B, 3.
                pl.Vertices.Insert(g.Key + 1, new PolylineVertex(new Vector3d(x.Point.X, x.Point.Y, z), 0, 0, 0));
                // The side list grows in step with the vertex list, so both sides of the split
                // vertex carry the same confrontante data.
                sides.Insert(g.Key + 1, side);
            }
        }

        // The new side list is saved before the re-read, so that Read sees vertex and side counts
        // that match.
        pl.SetAppData(StringTable.GetString6538(), SerializeSettings(state.Settings, sides));
        var updated = Read(s.Document, pl);
        ApplyEdits(s, tr, updated, updated.Sides);
        // The polyline is read a second time so the returned state reflects whatever ApplyEdits
        // wrote.
        return Read(s.Document, pl);
    }

    /// <summary>Renomeia um confrontante (com <paramref name="data"/> dizendo o novo nome e os
    /// dados).</summary>
    /// <param name="s">O editor com o documento aberto.</param>
    /// <param name="tr">A transação em curso.</param>
    /// <param name="state">O roteiro, como ele está lido.</param>
    /// <param name="name">O nome como está hoje.</param>
    /// <param name="data">O lado com o novo nome e os dados trazidos pelo pedido.</param>
    /// <returns>Em quantos lados o nome implica.</returns>
    public static int Rename(EditorSession s, Transaction tr, GeoState state, string name,
        GeoSide data)
    {
        // This match is exact and case-sensitive, unlike the case-insensitive grouping in Groups.
        var sides = Enumerable.Range(0, state.Sides.Count).Where(i => state.Sides[i].Name == name).ToList();
        if (sides.Count == 0) return 0;
        // If another side already has the new name, its data wins over the typed data, so the two
        // owners merge into one.
        var known = string.Equals(name, data.Name, StringComparison.Ordinal)
            ? null
            : state.Sides.FirstOrDefault(x => x.Name == data.Name);
        // Cards are renamed only when the target name is new and actually differs. When merging
        // into an existing name, the old cards are left alone.
        if (known is null && !string.Equals(name, data.Name, StringComparison.Ordinal))
            foreach (var (card, _) in GeoConfrontanteCard.Cards(s.Document, state).Where(x => x.Name == name).ToList())
            {
                tr.Modify(card);
                // The card keeps the colour of the old name.
                GeoConfrontanteCard.Write(card, GeoConfrontanteCard.Read(card) with { Name = data.Name },
                    state.ColorOf(name));
            }

        return SetSides(s, tr, state, sides, known ?? data);
    }

    /// <summary>Todos os confrontantes presentes no desenho: os dos lados do roteiro de cada gleba e
    /// os dos pontos levantados, sem repetição e em ordem alfabética.</summary>
    /// <param name="d">O documento.</param>
    public static List<string> Names(Document d)
    {
        var fromPolylines = GeoGlebas.Polylines(d).Select(x => Read(d, x))
                            .OfType<GeoState>().SelectMany(x => x.Sides.Select(y => y.Name));
        var fromMatriculas = PointSurvey.Points(d).Select(x => x.Point.Confrontante);
        // Empty names are dropped. Duplicates are removed without regard to case, and the result
        // is sorted by the current culture.
        return fromPolylines.Concat(fromMatriculas).Where(x => x != "").Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Completa o lado digitado com os dados do confrontante de mesmo nome já gravado noutra
    /// gleba do desenho; o que foi digitado prevalece.</summary>
    /// <param name="d">O documento.</param>
    /// <param name="state">O roteiro em edição.</param>
    /// <param name="side">O lado digitado.</param>
    public static GeoSide WithKnown(Document d, GeoState state, GeoSide side)
    {
        // A blank name, or one already used on this roteiro, is returned unchanged. Only other
        // glebas are consulted.
        if (side.Name.Length == 0 || state.Sides.Any(x => x.Name == side.Name)) return side;
        var known = GeoGlebas.Polylines(d).Where(x => x != state.Polyline)
                             .Select(x => Read(d, x)).OfType<GeoState>()
                             .SelectMany(x => x.Sides).FirstOrDefault(x => x.Name == side.Name);
        if (known is null) return side;
        // The stored fields are copied in first, then every non-empty typed field overwrites its
        // key. Empty typed fields never erase known ones.
        var fields = new SortedDictionary<string, string>(known.Fields.ToDictionary(), StringComparer.Ordinal);
        foreach (var (k, v) in side.Fields.Where(x => x.Value.Length > 0)) fields[k] = v;
        return side with
        {
            Name = known.Name,
            Kind = side.Kind.Length > 0 ? side.Kind : known.Kind,
            Matricula = side.Matricula.Length > 0 ? side.Matricula : known.Matricula,
            Cns = side.Cns.Length > 0 ? side.Cns : known.Cns,
            Limit = side.Limit.Length > 0 ? side.Limit : known.Limit,
            Fields = fields
        };
    }
}
