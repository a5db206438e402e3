using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>
/// Um segmento do perímetro: o confrontante ao seu lado.
/// </summary>
public sealed record UrbanSideInfo(int Index, string Side, string Neighbor, string Reference, bool Street, bool Notify);

/// <summary>
/// Imóvel lindeiro (enxergado à volta) e por qual segmento do perímetro ele é confrontado.
/// </summary>
public sealed record UrbanNeighborShape(LotOutline Outline, int Side);

/// <summary>
/// Uma fração do terreno, na base de cálculo por fração.
/// </summary>
public sealed record UrbanPartShape(string Name, LotOutline Outline, double Area, double Frontage);

/// <summary>
/// Tudo que a camada cartográfica precisa, montado de uma vez: memorial (perímetro, rumos,
/// distâncias), o livro, as frentes e as frações.
/// </summary>
public sealed class UrbanScene
{
    /// <summary>
    /// Camada do desenho cuja polyline guarda a matrícula, para ninguém usá-la como perímetro.
    /// </summary>
    public const string DeedLayer = "UMB-URBANO-MATRICULA";

    /// <summary>Largura suposta de via quando o desenho do projeto não traz eixo de rua.</summary>
    public const double DefaultStreetWidth = 12.0;

    /// <summary>Perímetro do imóvel em planta.</summary>
    public required LotOutline Outline { get; init; }

    public required ReurbMemorialData Memorial { get; init; }

    /// <summary>Dados cadastrais do imóvel.</summary>
    public required UrbanProperty Property { get; init; }

    /// <summary>Fator que converte unidade de desenho em metro.</summary>
    public double MetersPerUnit { get; init; } = 1.0;

    /// <summary>Lados do perímetro, com o confrontante de cada um.</summary>
    public IReadOnlyList<UrbanSideInfo> Sides { get; init; } = Array.Empty<UrbanSideInfo>();

    /// <summary>Imóveis vizinhos enxergados à volta, qualquer que seja a camada de onde viram.</summary>
    public IReadOnlyList<UrbanNeighborShape> Neighbors { get; init; } = Array.Empty<UrbanNeighborShape>();

    /// <summary>Eixos de rua do desenho próximos ao imóvel.</summary>
    public IReadOnlyList<LotStreet> StreetAxes { get; init; } = Array.Empty<LotStreet>();

    /// <summary>
    /// Encontro de cada lado do perímetro com a via.
    /// </summary>
    public IReadOnlyDictionary<int, UrbanStreetTouch> Vias { get; init; } = new Dictionary<int, UrbanStreetTouch>();

    /// <summary>Polígono da matrícula que contém o imóvel, quando o desenho o traz.</summary>
    public LotOutline? Deed { get; init; }

    /// <summary>Frações do terreno (base de cálculo por fração), já com medida e testada calculadas.</summary>
    public IReadOnlyList<UrbanPartShape> Parts { get; init; } = Array.Empty<UrbanPartShape>();

    /// <summary>True quando o terreno está loteado em frações.</summary>
    public bool IsSplit => Property.Service == UrbanServices.Desmembramento && Parts.Count > 0;

    /// <summary>Mapa de situação salvo para o imóvel, quando houver. <see cref="UrbanSituationMap.Load"/>.</summary>
    public UrbanSituationImage? SituationImage { get; init; }

    /// <summary>
    /// Monta o quadro do item. Nulo quando falta o perímetro ou o memorial.
    /// </summary>
    public static UrbanScene? Of(Document d, UrbanItem item)
    {
        JalteTia.Core.Entities.Polyline? outline = item.Outline;
        // Without an outline, a valid shape or a memorial, no scene is built.
        if (outline is null) return null;
        LotOutline? poly = LotOutline.FromPolyline(outline, 0.01);
        if (poly is null) return null;
        ReurbMemorialData? memorial = UrbanBook.Memorial(d, item);
        if (memorial is null) return null;
        ReurbContext ctx = ReurbContext.Of(d);
        UrbanProperty data = item.Data;
        List<ReurbSide> book = UrbanBook.Sides(d, item);
        List<UrbanSideInfo> sides = new(book.Count);
        foreach (ReurbSide side in book)
        {
            // Side links are keyed by the side index written in invariant culture.
            data.Links.TryGetValue(side.Index.ToString(System.Globalization.CultureInfo.InvariantCulture), out UrbanSideLink? link);
            ReurbConfrontant? who = link is null ? null : data.Book.FirstOrDefault(c => c.Id == link.Id);
            // The registered confrontant's trimmed name is preferred. Otherwise the neighbour text
            // from the book side is used.
            string name = who is { } w && w.Name.Trim().Length > 0 ? w.Name.Trim() : side.Neighbor.Trim();
            string reg = who is { } r && r.Registration.Trim().Length > 0 ? "Matrícula " + r.Registration.Trim() : string.Empty;
            // A side is a street if either the book marks it as one or the linked confrontant is
            // of street kind.
            bool street = side.Street || who?.Kind == UrbanConfrontant.StreetKind;
            sides.Add(new UrbanSideInfo(side.Index, side.Name, name, reg, street, link?.Consent == UrbanConfrontant.ConsentYes));
        }

        // The property's own outline and its part polylines are excluded, so they never show up as
        // neighbours.
        HashSet<ulong> own = new() { outline.Handle };
        foreach (UrbanPart part in data.Parts) own.Add(part.Handle);
        HashSet<string> ignored = new(Reurb.ReurbStore.BoundaryIgnoredLayers, StringComparer.OrdinalIgnoreCase);
        // This is the square root of the area, so it is a length scale and not an area. The 1e-9
        // floor keeps the root defined for a degenerate outline. For example, an area of 400 gives
        // 20.
        double ownArea = Math.Sqrt(Math.Max(poly.Area, 1e-9));
        (double x0, double y0, double x1, double y1) = Box(poly.Densify(0.01));

        // Tudo que mora perto do imóvel, em qualquer camada.
        double pad = Math.Max(x1 - x0, y1 - y0) * 2.5;
        // The tolerance is the larger of 5 cm converted to drawing units and 0.4% of that length
        // scale. For example, with 1 unit per metre and a length scale of 20, this is max(0.05,
        // 0.08) = 0.08.
        double tol = Math.Max(0.05 / ctx.MetersPerUnit, ownArea * 0.004);
        List<UrbanNeighborShape> neighbors = new();
        LotOutline? deed = null;
        foreach (Entity en in d.ModelSpace.Entities)
        {
            // Only closed polylines on visible, unfrozen layers are considered.
            if (en is not JalteTia.Core.Entities.Polyline pl || !pl.IsClosed || own.Contains(pl.Handle) || !pl.Layer.IsOn || pl.Layer.IsFrozen) continue;
            LotOutline? other = LotOutline.FromPolyline(pl, 0.01);
            if (other is null || !other.IsValid) continue;
            (double a, double b, double c, double e) = Box(other.Densify(0.01));
            // This is a cheap bounding-box rejection against the property box, widened by 2.5
            // times its larger extent.
            if (c < x0 - pad || a > x1 + pad || e < y0 - pad || b > y1 + pad) continue;
            string layer = pl.Layer.Name;
            if (layer.Contains("MATRICULA", StringComparison.OrdinalIgnoreCase) || layer.Contains("MATRÍCULA", StringComparison.OrdinalIgnoreCase))
            {
                // A deed polygon counts only if it contains the property centroid. Among several,
                // the one whose area is closest to the property's wins, so a larger enclosing deed
                // loses to a tighter one.
                if (other.Contains(poly.Centroid) && (deed is null || Math.Abs(other.Area - poly.Area) < Math.Abs(deed.Area - poly.Area))) deed = other;
                continue;
            }
            // A shape that contains the centroid encloses the property, so it is not treated as a
            // neighbour.
            if (ignored.Contains(layer) || other.Contains(poly.Centroid)) continue;
            // Shapes more than 60 times the property area are never kept, even when they touch.
            if (other.Area > poly.Area * 60.0) continue;
            // The neighbour list stops growing at 300 entries. The loop keeps running so that a
            // deed polygon later in the list can still be found.
            if (neighbors.Count >= 300) continue;
            int touched = Touched(poly, other, tol);
            // A shape that touches no side is still kept as context, unless it is more than 6
            // times the property area.
            if (touched < 0 && other.Area > poly.Area * 6.0) continue;
            neighbors.Add(new UrbanNeighborShape(other, touched));
        }

        List<UrbanPartShape> parts = new();
        foreach (UrbanPart part in data.Parts)
        {
            // A part whose handle no longer resolves to a polyline is silently left out.
            JalteTia.Core.Entities.Polyline? pl = d.ModelSpace.Entities.FirstOrDefault(e => e.Handle == part.Handle) as JalteTia.Core.Entities.Polyline;
            if (pl is null) continue;
            LotOutline? o = LotOutline.FromPolyline(pl, 0.01);
            if (o is null) continue;
            parts.Add(new UrbanPartShape(part.Name, o, ctx.SquareMeters(o.Area), Frontage(poly, o, ctx)));
        }
        // A street axis is kept if it has at least two points and any one of them falls inside the
        // padded box.
        List<LotStreet> streets = ReurbStore.Streets(d).Where(s => s.Axis.Count >= 2 && s.Axis.Any(p => p.X > x0 - pad && p.X < x1 + pad && p.Y > y0 - pad && p.Y < y1 + pad)).ToList();
        UrbanSituationImage? image = UrbanSituationMap.Load(d, data);
        return new UrbanScene
        {
            Outline = poly,
            Memorial = memorial,
            Property = data,
            MetersPerUnit = ctx.MetersPerUnit,
            Sides = sides,
            Neighbors = neighbors,
            StreetAxes = streets,
            Vias = UrbanStreets.Of(d, poly),
            Deed = deed,
            Parts = parts,
            SituationImage = image
        };
    }

    /// <summary>Lado do perímetro encostado no vizinho. -1 quando não encosta.</summary>
    private static int Touched(LotOutline outline, LotOutline other, double tol)
    {
        List<Vector3d> pts = other.Densify(0.01);
        IReadOnlyList<LotEdge> edges = outline.Edges();
        int v = -1;
        double best = 0.0;
        for (int i = 0; i < edges.Count; i++)
        {
            Vector3d mid = edges[i].Mid;
            double dist = double.MaxValue;
            // The modulo closes the ring, so the last densified point also connects back to the
            // first.
            for (int j = 0; j < pts.Count; j++) dist = Math.Min(dist, LotGeometry.DistanceToSegment(mid, pts[j], pts[(j + 1) % pts.Count]));
            if (dist > tol) continue;
            // Only the longest touching side is reported. On equal lengths the earlier side stays.
            if (edges[i].Length <= best) continue;
            v = i;
            best = edges[i].Length;
        }

        return v;
    }

    /// <summary>
    /// Comprimento da testada da fração para a rua. A frente da área-mãe define a rua; soma as arestas da fração
    /// que seguem essa direção e ficam na rua.
    /// </summary>
    public static double Frontage(LotOutline parent, LotOutline part, ReurbContext ctx)
    {
        // An empty parent has no front, so the frontage is zero.
        if (parent.Count == 0) return 0.0;
        // The first edge of the parent outline is taken as the street front.
        LotEdge front = parent.Edge(0);
        double total = 0.0;
        const double parallel = 0.02;
        foreach (LotEdge edge in part.Edges())
        {
            if (edge.Length < 1e-6 || front.Length < 1e-6) continue;
            Vector3d a = edge.Direction;
            Vector3d b = front.Direction;
            // This is the cross product of the two directions. Edges whose cross product exceeds
            // 0.02 are not taken as parallel to the front.
            if (Math.Abs(a.X * b.Y - a.Y * b.X) > parallel) continue;
            // A parallel edge counts only if its midpoint lies within 5 cm of the parent's first
            // edge.
            if (LotGeometry.DistanceToSegment(edge.Mid, front.Start, front.End) > 0.05 / ctx.MetersPerUnit) continue;
            // Each edge adds no more than the front's own length, converted to metres.
            total += ctx.Meters(Math.Min(edge.Length, front.Length));
        }

        return total;
    }

    public static (double X0, double Y0, double X1, double Y1) Box(IEnumerable<Vector3d> pts)
    {
        // On empty input the box comes back inverted, with MaxValue minimums and MinValue
        // maximums.
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (Vector3d v in pts) { x0 = Math.Min(x0, v.X); y0 = Math.Min(y0, v.Y); x1 = Math.Max(x1, v.X); y1 = Math.Max(y1, v.Y); }
        return (x0, y0, x1, y1);
    }
}
