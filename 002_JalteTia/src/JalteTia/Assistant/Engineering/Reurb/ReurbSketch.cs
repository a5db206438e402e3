using System.Globalization;
using Localization;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Monta o <see cref="DocSketchData"/> dos croquis: o polígono, os seus vértices numerados e
/// as medidas dos lados, com os membros vizinhos ao fundo. Sempre na unidade do documento,
/// convertida em metros pelo <see cref="ReurbContext"/>.
/// <para>
/// Os pontos vêm de <see cref="LotOutline"/>, que dá a borda como cadeia ordenada de arestas;
/// cada arco é atravessado pela curvatura que o define, e não pela corda.
/// </para>
/// </summary>
public static class ReurbSketch
{
    /// <summary>
    /// Passos com que um arco se desenha no croqui: uma corda por baixo apagaria a curva.
    /// Valor de apresentação: só o desenho olha para ele; a leitura do lado usa o arco exato.
    /// </summary>
    private const int ArcSteps = 12;

    /// <summary>
    /// O lote com os seus lados e confrontantes, e os vizinhos imediatos ao fundo.
    /// </summary>
    public static DocSketchData? Lot(ReurbContext c, ReurbLot lot)
    {
        LotOutline? o = c.Outline(lot);
        if (o is null)
        {
            return null;
        }
        var s = ReurbConfrontantBook.SidesOf(c, lot, null);
        ValueTuple<SketchRing, List<SketchSide>> view = A(
            c, o, StringTable.VertexPrefix(), i => i < s.Count ? s[i].Neighbor : string.Empty);
        SketchRing ring = view.Item1;
        List<SketchSide> sides = view.Item2;
        // O nome do núcleo vai como texto extra; omitido quando é só espaço.
        string? corner = c.Nucleus?.Name.Trim();
        var doc = new DocSketchData
        {
            Rings = [ring],
            Sides = sides,
            Front = sides.Count > 0 ? 0 : -1,
            Around = [.. ReurbConfrontantPreview.ImmediateNeighbors(o, c).Select(n => A(c, n.Item1))],
            Name = lot.Title,
            Extra = corner is { Length: > 0 } ? corner : null,
            AreaText = ReurbMemorial.Meters(c.LotArea(lot)) + StringTable.Square(),
            PerimeterM = c.Meters(o.Perimeter),
            OutlineLegend = StringTable.OutlineDashed(),
            VertexLegend = StringTable.Vertices(),
        };
        return doc;
    }

    /// <summary>
    /// O perímetro do núcleo em primeiro plano, com os lotes e as áreas do núcleo ao fundo.
    /// </summary>
    public static DocSketchData? Perimeter(ReurbContext c)
    {
        LotOutline? o = c.NucleusOutline;
        if (o is null || c.Nucleus is null)
        {
            return null;
        }
        var s = ReurbConfrontantBook.PerimeterOf(c, null);
        ValueTuple<SketchRing, List<SketchSide>> view = A(
            c, o, StringTable.PerimeterVertexPrefix(), i => i < s.Count ? s[i].Neighbor : string.Empty);
        SketchRing ring = view.Item1;
        List<SketchSide> sides = view.Item2;
        // Sem nome no núcleo, o título recebe o rótulo padrão em vez de ficar vazio.
        string name = c.Nucleus.Name.Trim();
        return new DocSketchData
        {
            Rings = [ring],
            Sides = sides,
            Around = A(c),
            Name = name.Length > 0 ? name : StringTable.UnnamedNucleus(),
            AreaText = ReurbMemorial.Meters(c.SquareMeters(o.Area)) + StringTable.Square(),
            PerimeterM = c.Meters(o.Perimeter),
            OutlineLegend = StringTable.Outline(),
            VertexLegend = StringTable.Vertices(),
            AroundLegend = StringTable.Around(),
        };
    }

    /// <summary>
    /// A área do mesmo jeito que o lote, com o tipo da área como texto extra.
    /// </summary>
    public static DocSketchData? Area(ReurbContext c, ReurbArea area)
    {
        LotOutline? o = c.Outline(area);
        if (o is null)
        {
            return null;
        }
        var s = c.Sides(area);
        ValueTuple<SketchRing, List<SketchSide>> view = A(
            c, o, StringTable.VertexPrefix(), i => i < s.Count ? s[i].Neighbor : string.Empty);
        SketchRing ring = view.Item1;
        List<SketchSide> sides = view.Item2;
        var doc = new DocSketchData
        {
            Rings = [ring],
            Sides = sides,
            Around = [.. ReurbConfrontantPreview.ImmediateNeighbors(o, c).Select(n => A(c, n.Item1))],
            Name = area.Title,
            Extra = ReurbLists.Label(ReurbLists.AreaKinds, area.Data.Kind),
            AreaText = ReurbMemorial.Meters(c.PublicArea(area)) + StringTable.Square(),
            PerimeterM = c.Meters(o.Perimeter),
            OutlineLegend = StringTable.OutlineContour(),
            VertexLegend = StringTable.Vertices(),
        };
        return doc;
    }

    /// <summary>
    /// A via pública com todos os seus trechos em primeiro plano, cada um com os seus vértices
    /// numerados, e os vizinhos dos trechos ao fundo.
    /// </summary>
    public static DocSketchData? Via(ReurbContext c, ReurbVia via)
    {
        // This runs before any outline is checked. A via with zero segments falls through to the
        // loop and returns null because no ring is built.
        if (via.Segments.Count == 1)
        {
            // Um trecho só é desenhado como a área que ele é.
            return Area(c, via.Segments[0]);
        }
        var rings = new List<SketchRing>(); var sides = new List<SketchSide>(); var around = new List<SketchRing>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        double perimeter = 0;
        for (int i = 0; i < via.Segments.Count; i++)
        {
            LotOutline? o = c.Outline(via.Segments[i]);
            if (o is null)
            {
                continue;
            }
            var s = c.Sides(via.Segments[i]);
            ValueTuple<SketchRing, List<SketchSide>> view = A(
                c, o, StringTable.GetString11120() + (i + 1).ToString(CultureInfo.InvariantCulture) + StringTable.GetString11121(), j => j < s.Count ? s[j].Neighbor : string.Empty, rings.Count);
            SketchRing ring = view.Item1;
            List<SketchSide> sides1 = view.Item2;
            rings.Add(ring);
            sides.AddRange(sides1);
            // The total is the sum of the segment perimeters in metres, so edges shared between
            // segments are counted once per segment.
            perimeter += c.Meters(o.Perimeter);
            // Vizinhos repetidos caem uma vez, e os próprios trechos da via não contam como vizinhos.
            foreach (var n in ReurbConfrontantPreview.ImmediateNeighbors(o, c))
            {
                // seen.Add runs first, so a signature is marked as seen even when it belongs to a
                // segment and is then rejected. Any later match of it is also skipped.
                if (seen.Add(n.Item1.Signature())
                    && !via.Segments.Any(segment => c.Outline(segment)?.Signature() == n.Item1.Signature()))
                {
                    around.Add(A(c, n.Item1));
                }
            }
        }
        // Every segment lacked an outline, so there is nothing to draw.
        if (rings.Count == 0)
        {
            return null;
        }
        return new DocSketchData
        {
            Rings = rings,
            Sides = sides,
            Around = around,
            Name = via.Name,
            Extra = via.KindLabel + StringTable.Separator() + ReurbText.Number(via.Segments.Count) + StringTable.SegmentsWord(),
            AreaText = ReurbMemorial.Meters(via.Area) + StringTable.Square(),
            PerimeterM = perimeter,
            OutlineLegend = StringTable.OutlineCenterline(),
            VertexLegend = StringTable.Vertices(),
        };
    }

    /// <summary>
    /// O aviso ao confrontante: o perímetro do núcleo em primeiro plano, com os vértices dos
    /// lados afetados destacados, e os outros membros ao fundo.
    /// </summary>
    public static DocSketchData? Notice(ReurbContext c, ReurbNoticeItem item)
    {
        LotOutline? o = c.NucleusOutline;
        if (o is null || c.Nucleus is null)
        {
            return null;
        }
        ValueTuple<SketchRing, List<SketchSide>> view = A(
            c, o, StringTable.PerimeterVertexPrefix(), _ => string.Empty);
        SketchRing ring = view.Item1;
        List<SketchSide> sides = view.Item2;
        var limit = new List<ValueTuple<int, int>>();
        // Indices outside the nucleus sides are dropped silently, including negative ones.
        foreach (int i in item.SideIndices.Where(i => i >= 0 && i < sides.Count))
        {
            // This marks the vertices from the side's corner up to, but not including, the next
            // corner, including arc interior points. Every pair refers to ring 0, the only ring in
            // the notice.
            for (int v = sides[i].From; v < sides[i].To; v++)
            {
                limit.Add((0, v));
            }
        }
        // O nome é o do membro como foi declarado.
        string name = item.Confrontant.Name.Trim();
        return new DocSketchData
        {
            Rings = [ring],
            Limit = limit,
            Around = A(c),
            Name = c.Nucleus.Name.Trim().Length > 0
                ? c.Nucleus.Name.Trim()
                : StringTable.UnnamedNucleus(),
            Extra = name.Length > 0
                ? StringTable.Confrontant() + name
                : null,
            AreaText = ReurbMemorial.Meters(c.SquareMeters(o.Area)) + StringTable.Square(),
            PerimeterM = c.Meters(o.Perimeter),
            LimitLegend = StringTable.Referenced(),
            OtherSidesLegend = StringTable.Neighbors(),
            LimitVertexLegend = StringTable.Confrontants(),
        };
    }

    /// <summary>
    /// Um contorno em <see cref="SketchVertex"/>, os lados com o seu intervalo de vértices, a
    /// leitura da própria aresta e o confrontante de cada lado.
    /// </summary>
    private static ValueTuple<SketchRing, List<SketchSide>> A(ReurbContext e, LotOutline f, string g, Func<int, string> h, int i = 0)
    {
        var vertices = new List<SketchVertex>();
        var sides = new List<SketchSide>();
        IReadOnlyList<LotEdge> edges = f.Edges();
        for (int k = 0; k < edges.Count; k++)
        {
            LotEdge edge = edges[k];
            // O canto numerado é o início da aresta.
            int corner = vertices.Count;
            vertices.Add(new SketchVertex(
                g + (k + 1).ToString(CultureInfo.InvariantCulture),
                e.Meters(edge.Start.X), e.Meters(edge.Start.Y)));
            // O arco é desenhado por pontos intermediários, sem rótulo.
            if (edge.IsArc)
            {
                for (int step = 1; step < ArcSteps; step++)
                {
                    // Each arc gets ArcSteps - 1 unlabeled interior points at t = 1/12 through 11/12.
                    // The arc's end is the next edge's start, so it is never added twice.
                    Vector3d p = edge.PointAt(step / (double)ArcSteps);
                    vertices.Add(new SketchVertex(string.Empty, e.Meters(p.X), e.Meters(p.Y)));
                }
            }
            // A leitura: raio e desenvolvimento no arco, comprimento na reta.
            string reading = edge.IsArc
                ? StringTable.Radio() + ReurbMemorial.Meters(e.Meters(edge.Radius)) + StringTable.ArcLength() + ReurbMemorial.Meters(e.Meters(edge.Length))
                : ReurbMemorial.Meters(e.Meters(edge.Length)) + StringTable.M();
            // The side runs from its numbered corner up to, but not including, the next edge's
            // corner. An arc side therefore covers 12 vertices and a straight side covers one. i
            // is the ring index, so sides from several rings stay apart.
            sides.Add(new SketchSide(i, corner, vertices.Count, reading, h(k).Trim()));
        }
        // The ring is built open because the closing edge already ends where the first vertex
        // starts.
        return (new SketchRing(vertices, false), sides);
    }

    /// <summary>
    /// Um contorno em <see cref="SketchVertex"/> pelos pontos de <c>Densify(0.01)</c>, sem
    /// cotas nem rótulos — para os anéis que ficam ao fundo do desenho.
    /// </summary>
    private static SketchRing A(ReurbContext e, LotOutline f)
    {
        var vertices = new List<SketchVertex>();
        // This uses a fixed densify step in document units, not metres, so the background detail
        // depends on the document unit.
        vertices.AddRange(f.Densify(0.01).Select(p => new SketchVertex(string.Empty, e.Meters(p.X), e.Meters(p.Y))));
        return new SketchRing([.. vertices], false);
    }

    /// <summary>
    /// Os lotes e as áreas do núcleo, cada um como anel de fundo.
    /// </summary>
    private static List<SketchRing> A(ReurbContext e)
    {
        var rings = new List<SketchRing>();
        foreach (ReurbLot lot in e.Lots)
        {
            LotOutline? outline = e.Outline(lot);
            if (outline is not null)
            {
                rings.Add(A(e, outline));
            }
        }
        foreach (ReurbArea area in e.Areas)
        {
            LotOutline? outline = e.Outline(area);
            if (outline is not null)
            {
                rings.Add(A(e, outline));
            }
        }
        return rings;
    }
}
