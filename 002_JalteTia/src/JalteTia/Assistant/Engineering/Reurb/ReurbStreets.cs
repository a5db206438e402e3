/*
 * Splits named street parcels into segments and reads a street map and its issues from the
 * drawing. WithSegments groups non-crossing parcels by Key and orders each group along the axis
 * that Axis derives. For each parcel, Partition takes the widest crossing contact near each end,
 * and SegmentName builds the segment label from those ends. The result is cached per first street
 * polyline under a signature string. Map gathers vias, crossings and unnamed parcels. Check and
 * Suggestions then compare parcels pairwise with Touch and Facing.
 */
namespace JalteTia.Assistant.Engineering.Reurb;

using System.Globalization;
using System.Runtime.CompilerServices;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Buffer;
using NetTopologySuite.Operation.Overlay;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;
using Epx = global::Localization.StringTable;
using Geometry = NetTopologySuite.Geometries.Geometry;

/// <summary>
/// As vias do relatório: as parcelas de rua rotuladas, agrupadas pelo nome, partidas em trechos e informadas
/// ponta a ponta. <see cref="Check"/> é a leitura disso que a vistoria usa.
/// </summary>
public static class ReurbStreets
{
    public const string Limit = "limite do núcleo";

    public const string DeadEnd = "sem saída";
    public const string EndOfStreet = "fim da via";

    /// <summary>
    /// Invariant formatting keeps handle numbers in keys and signatures identical whatever the
    /// current culture is.
    /// </summary>
    private static readonly CultureInfo Cx = CultureInfo.InvariantCulture;

    /// <summary>
    /// A chave pela qual a via se liga aos seus trechos: o nome escrito por quem rotulou, dobrado, ou, quando não há,
    /// a identidade do desenho.
    /// </summary>
    public static string Key(ReurbArea area) => Key(area.Data.Name, area.Polyline.Handle);

    /// <summary>
    /// A name that folds to null or empty gets a fixed prefix plus the decimal handle, so every
    /// unnamed parcel gets its own key and never groups with another parcel. For example, handle
    /// 1234 becomes the prefix followed by "1234".
    /// </summary>
    public static string Key(string? name, ulong handle)
    {
        var named = ReurbLists.Fold(name);

        return string.IsNullOrEmpty(named) ? Epx.aZd() + handle.ToString(Cx) : named;
    }

    /// <summary>O título da linha de um cruzamento no caderno de vias.</summary>
    public static string CrossingTitle(string owner, string other) => Epx.CkT() + ReurbStreetKinds.Of(owner) + Epx.NT() + ReurbStreetKinds.WithArticle(other);

    /// <summary>
    /// The outline is densified at 0.01 and built as a polygon with no holes, then passed through
    /// GeometryOps.Valid so that the overlay operations in Touch and Check receive a valid
    /// geometry.
    /// </summary>
    public static Geometry Shape(LotOutline outline) => GeometryOps.Valid(GeometryOps.Polygon(outline.Densify(0.01), null));

    /// <summary>A largura que "tocar" exige: dois centímetros, convertidos para as unidades do desenho.</summary>
    public static double TouchTolerance(double metersPerUnit) => 0.02 / metersPerUnit;

    /// <summary>
    /// O contato de duas parcelas: o lugar médio entre elas, a direção do contato e a sua largura — ou nulo,
    /// quando não se encostam por um trecho bastante.
    /// </summary>
    public static (Vector3d At, Vector3d Axis, double Width)? Touch(Geometry a, Geometry b, double tolerance, double minLength)
    {
        // The envelope is copied so that expanding it does not grow a's own cached envelope. It
        // serves as a cheap rejection test before any buffering.
        var box = a.EnvelopeInternal.Copy();
        box.ExpandBy(tolerance);

        if (!box.Intersects(b.EnvelopeInternal))
        {
            return null;
        }

        // Mitre joins with two quadrant segments keep the buffer's corners nearly square. Cut
        // against b, the buffer then leaves a thin strip along the edge the two parcels share.
        var ring = a.Buffer(tolerance, new BufferParameters
        {
            JoinStyle = JoinStyle.Mitre,
            MitreLimit = 2.0,
            QuadrantSegments = 2
        });

        var touch = GeometryOps.Cut(ring, b, SpatialFunction.Intersection);

        // A zero-area result means the parcels meet only at a point or not at all.
        if (touch.IsEmpty || touch.Area <= 0.0)
        {
            return null;
        }

        // As this method uses the rectangle, the second value is the strip's extent along the
        // contact and the third is its thickness; LaneWidth reads the values the same way.
        var (angle, rectWidth, rectLength) = LotGeometry.MinimumRectangle(touch.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0.0)).ToList());
        // The buffer reaches tolerance past each end of the shared edge. With tolerance 0.02, a
        // shared edge of 3.0 gives a strip about 3.04 long, which becomes 3.0 here.
        var width = rectWidth - 2.0 * tolerance;

        // The contact is rejected when it is shorter than minLength, or when the strip is thicker
        // than both 8 × tolerance and its own width. A deep overlap wider than it is long fails
        // the second test.
        return width < minLength || rectLength > Math.Max(tolerance * 8.0, width)
            ? null
            : (new Vector3d(touch.Centroid.Coordinate.X, touch.Centroid.Coordinate.Y, 0.0),
               new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0),
               width);
    }

    /// <summary>O eixo de uma via, na orientação de leste/norte: o dos seus contornos, que é o dela em qualquer desenho.</summary>
    public static Vector3d Axis(IEnumerable<LotOutline> outlines)
    {
        // Every outline is densified into one point set, so the rectangle fits the whole street
        // rather than a single parcel.
        var vertices = new List<Vector3d>();

        vertices.AddRange(outlines.SelectMany(o => o.Densify(0.01)));

        var (angle, _, _) = LotGeometry.MinimumRectangle(vertices);
        var axis = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0);

        // The axis is flipped so that its dominant component is positive, pointing east when it is
        // more horizontal and north otherwise; ties count as horizontal. For example, (-0.8, 0.6)
        // becomes (0.8, -0.6).
        return (Math.Abs(axis.X) >= Math.Abs(axis.Y) ? axis.X < 0.0 : axis.Y < 0.0) ? new(-axis.X, -axis.Y, 0.0) : axis;
    }

    /// <summary>
    /// This is a planar dot product that ignores Z. Here it gives a point's station along an axis.
    /// </summary>
    private static double Dot(Vector3d p, Vector3d dir) => p.X * dir.X + p.Y * dir.Y;

    /// <summary>
    /// As áreas com o seu trecho: cada via nomeada de mais de uma parcela é rateada em trechos. O rateio fica guardado
    /// junto do desenho e só é refeito quando as ruas ou o núcleo mudam.
    /// </summary>
    public static List<ReurbArea> WithSegments(List<ReurbArea> areas, LotOutline? nucleus, double metersPerUnit)
    {
        var street = areas.Where(a => a.IsStreet).ToList();
        // Crossings and parcels whose name folds to empty are left out. Only keys with at least
        // two parcels are split into segments.
        var via = street.Where(a => !a.IsCrossing && ReurbLists.Fold(a.Data.Name).Length > 0).GroupBy(Key).Where(g => g.Count() > 1).ToList();

        if (via.Count == 0)
        {
            // The original list instance is returned, and no Segment is set on any parcel.
            return areas;
        }

        // Because the cache is a ConditionalWeakTable keyed on the first street polyline, the
        // entry lives only as long as that entity object. street[0] exists because the via list is
        // non-empty.
        var entity = street[0].Polyline;
        var cache = Cache.GetOrCreateValue(entity);
        // Any change in the street parcels' order, handles, attached data or vertices, or in the
        // nucleus, changes this string and forces Partition to run again.
        var signature = string.Join(Epx.BCm(), street.Select(Signature)) + Epx.Ckt() + (nucleus?.Signature() ?? string.Empty);

        if (cache.Signature != signature)
        {
            cache.Values = Partition(street, via, nucleus, metersPerUnit);
            cache.Signature = signature;
        }

        // Parcels without a cached entry, such as single-parcel streets and crossings, come back
        // unchanged. The others are record copies with Segment set.
        return areas.Select(a => cache.Values.TryGetValue(a.Polyline.Handle, out var info) ? a with { Segment = info } : a).ToList();
    }

    /// <summary>
    /// Holds the last signature next to the partition computed for it. The two are only replaced
    /// together.
    /// </summary>
    private sealed class StreetCacheEntry
    {
        public string Signature = string.Empty;
        public Dictionary<ulong, ReurbSegmentInfo> Values = [];
    }

    private static readonly ConditionalWeakTable<Polyline, StreetCacheEntry> Cache = new();

    /// <summary>Tudo o que decide o rateio: a identidade, os dados anexados e o traçado de uma parcela.</summary>
    private static string Signature(ReurbArea area) =>
        area.Polyline.Handle.ToString(Cx) + Epx.acl()
        + (area.Polyline.GetAppData(Epx.aeR()) ?? string.Empty) + Epx.acl()
        + (area.Polyline.GetAppData(Epx.aFM()) ?? string.Empty) + Epx.acl()
        + Fingerprint(area.Polyline);

    private static string Fingerprint(Polyline polyline)
    {
        // HashCode is seeded randomly per process, so the fingerprint can only be compared within
        // one run. That is enough for this in-memory cache.
        var hash = new HashCode();

        foreach (var v in polyline.Vertices)
        {
            hash.Add(v.Location.X);
            hash.Add(v.Location.Y);
            hash.Add(v.Bulge);
        }

        return polyline.Vertices.Count.ToString(Cx) + Epx.agW() + hash.ToHashCode().ToString(Cx);
    }

    /// <summary>O rateio de cada via em trechos, na ordem do seu eixo, com o que acontece em cada ponta.</summary>
    private static Dictionary<ulong, ReurbSegmentInfo> Partition(List<ReurbArea> areas, List<IGrouping<string, ReurbArea>> via, LotOutline? nucleus, double metersPerUnit)
    {
        var result = new Dictionary<ulong, ReurbSegmentInfo>();
        var shape = new Dictionary<ulong, LotOutline>();
        var bodies = new Dictionary<ulong, Geometry>();

        // Parcels whose polyline yields no outline are absent from both maps and are skipped
        // everywhere below.
        foreach (var area in areas)
        {
            var contour = LotOutline.FromPolyline(area.Polyline, 0.01);

            if (contour is not null)
            {
                shape[area.Polyline.Handle] = contour;
                bodies[area.Polyline.Handle] = Shape(contour);
            }
        }

        // Maps each non-crossing key to its first parcel's StreetName, so that a crossing can be
        // labelled with the street on its far side.
        var names = areas.Where(a => !a.IsCrossing).GroupBy(Key).ToDictionary(g => g.Key, g => g.First().StreetName);
        // The nucleus boundary is a line, so Distance measures how far a point is from the edge,
        // not from the interior. It is null when there is no nucleus.
        var limit = nucleus is null ? null : GeometryOps.Polygon(nucleus.Densify(0.01), null).Boundary;
        var touch = TouchTolerance(metersPerUnit);

        foreach (var group in via)
        {
            var contours = group.Where(c => shape.ContainsKey(c.Polyline.Handle)).ToList();

            // Fewer than two usable outlines gives no order, so these parcels get no segment info.
            if (contours.Count < 2)
            {
                continue;
            }

            var axis = Axis(contours.Select(c => shape[c.Polyline.Handle]));
            // Parcels are sorted by their centroid's station along the axis. The handle settles
            // equal stations so the order is stable.
            var ordered = contours.OrderBy(c => Dot(shape[c.Polyline.Handle].Centroid, axis)).ThenBy(c => c.Polyline.Handle).ToList();

            for (var i = 0; i < ordered.Count; i++)
            {
                var entry = ordered[i];
                var contour = shape[entry.Polyline.Handle];
                var body = bodies[entry.Polyline.Handle];
                var stations = contour.Densify(0.01).Select(v => Dot(v, axis)).ToList();
                var start = stations.Min();
                var end = stations.Max();
                // The floor keeps the division for beside and ratio finite when a parcel has no
                // extent along the axis.
                var length = Math.Max(end - start, 1e-9);

                (string Name, double Width)? before = null;
                (string Name, double Width)? after = null;

                foreach (var area in areas)
                {
                    // A neighbour is any other parcel with a body that is a crossing or belongs to
                    // another street. It must touch for at least 0.5 m, and |cos| ≤ 0.75 requires
                    // the contact to lie about 41° or more off the street axis, so contacts along
                    // the street's sides are ignored.
                    if (area.Polyline.Handle != entry.Polyline.Handle
                        && bodies.TryGetValue(area.Polyline.Handle, out var other)
                        && (area.IsCrossing || Key(area) != group.Key)
                        && Touch(body, other, touch, 0.5 / metersPerUnit) is { } at
                        && Math.Abs(Dot(at.Axis, axis)) <= 0.75)
                    {
                        var name = area.StreetName;

                        if (area.IsCrossing && ReurbJson.Parse<ReurbCrossingData>(area.Polyline.GetAppData(Epx.aFM())) is { } pair)
                        {
                            // The crossing data holds two street keys. The one that is not this
                            // group names the end, and the crossing's own StreetName is the
                            // fallback.
                            var partner = pair.A == group.Key ? pair.B : pair.A;
                            name = names.GetValueOrDefault(partner) ?? name;
                        }

                        // This is the contact's relative position along the parcel. With start 10,
                        // end 30 and a contact at 12, it is 0.1, so it counts as before. Contacts
                        // between 0.3 and 0.7 are ignored, and the widest contact wins at each
                        // end.
                        var beside = (Dot(at.At, axis) - start) / length;

                        if (beside < 0.3 && (before is null || at.Width > before.Value.Width))
                        {
                            before = (name, at.Width);
                        }

                        if (beside > 0.7 && (after is null || at.Width > after.Value.Width))
                        {
                            after = (name, at.Width);
                        }
                    }
                }

                var centroid = contour.Centroid;
                // Area over length is roughly the mean width in drawing units; OpenEnd uses it for
                // its tolerance.
                var ratio = contour.Area / length;
                var startName = before is not null ? before.Value.Name : OpenEnd(start);
                var endName = after is not null ? after.Value.Name : OpenEnd(end);
                var named = (entry.Data.SegmentName ?? string.Empty).Trim();
                // A segment name typed by the user takes precedence. The last constructor argument
                // records that it did.
                var segment = named.Length > 0 ? named : SegmentName(i + 1, startName, before is not null, endName, after is not null);

                result[entry.Polyline.Handle] = new(i + 1, ordered.Count, startName, endName, segment, named.Length > 0);

                // A ponta de um trecho que nenhuma via toca: encosta no limite do núcleo, ou a rua acaba.
                string OpenEnd(double station)
                {
                    if (limit is null)
                    {
                        return Epx.CkW();
                    }

                    // Projects the given station onto the axis line through the centroid. The end
                    // is called the limit when that point lies within the larger of 1 m and a
                    // quarter of the width of the boundary.
                    var p = centroid + axis * (station - Dot(centroid, axis));

                    return limit.Distance(GeometryOps.Point(p)) <= Math.Max(1.0 / metersPerUnit, ratio * 0.25) ? Epx.DiK() : Epx.Cku();
                }
            }
        }

        return result;
    }

    /// <summary>Como chama cada ponta de um trecho pelo que ali acontece: uma rua, outra, encostar no núcleo ou acabar.</summary>
    public static string SegmentName(int index, string start, bool startIsStreet, string end, bool endIsStreet)
    {
        // The label depends on which ends are streets. The Cku and CkW texts that OpenEnd returns
        // select special forms.
        if (startIsStreet && endIsStreet)
        {
            return Epx.CkU() + ReurbStreetKinds.WithArticle(start) + Epx.GetString323() + ReurbStreetKinds.WithArticle(end);
        }

        if (startIsStreet)
        {
            return end == Epx.Cku() ? Epx.ResolveText10856() + ReurbStreetKinds.Of(start) + Epx.Ckv() : Epx.ResolveText10856() + ReurbStreetKinds.Of(start) + Epx.CkV() + end;
        }

        if (endIsStreet)
        {
            return start == Epx.Cku() ? Epx.Ckw() + ReurbStreetKinds.WithArticle(end) : start == Epx.CkW() ? Epx.CkX() + ReurbStreetKinds.WithArticle(end) : Epx.Ckx() + start + Epx.GetString11162() + ReurbStreetKinds.WithArticle(end);
        }

        // With no street at either end, the label is a fixed text plus the 1-based index.
        return Epx.ResolveText10856() + index.ToString(Cx);
    }

    /// <summary>O mapa do relatório lido do desenho.</summary>
    public static ReurbStreetMap Map(ReurbContext c)
    {
        // Only non-crossing street parcels with an outline are used, so the Outline lookups in
        // Check can assume a value.
        var street = c.Areas.Where(a => a.IsStreet && !a.IsCrossing && c.Outline(a) is not null).ToList();
        var vias = new List<ReurbVia>();

        foreach (var group in street.Where(a => ReurbLists.Fold(a.Data.Name).Length > 0).GroupBy(Key))
        {
            // Parcels that were never partitioned have index 0 and fall back to handle order.
            var segments = group.OrderBy(a => a.Segment?.Index ?? 0).ThenBy(a => a.Polyline.Handle).ToList();
            var first = segments[0];
            // This takes the first positive stored width. When there is none, LaneWidth estimates
            // the width and the flag passed after it records that it was estimated.
            var width = segments.Select(a => a.Data.Width ?? 0.0).FirstOrDefault(w => w > 0.0);
            // The first stored kind that matches a known key is used; otherwise the kind is
            // inferred from the first parcel's name.
            var kind = segments.Select(a => a.Data.StreetKind).FirstOrDefault(k => ReurbStreetKinds.All.Any(t => t.Key == k)) ?? ReurbStreetKinds.Infer(first.Data.Name);
            var code = segments.Select(a => (a.Data.Code ?? string.Empty).Trim()).FirstOrDefault(t => t.Length > 0) ?? string.Empty;

            vias.Add(new(
                group.Key, first.StreetName, kind, width > 0.0 ? width : LaneWidth(c, segments),
                width <= 0.0, code, segments, segments.Sum(c.PublicArea)));
        }

        var nameOf = vias.ToDictionary(v => v.Key, v => v.Name);

        foreach (var area in street.Where(a => ReurbLists.Fold(a.Data.Name).Length == 0))
        {
            // Unnamed keys get a shared fixed name, so crossings that point to them still resolve.
            nameOf[Key(area)] = Epx.CKm();
        }

        // A crossing counts as its own parcel, the Own flag, when its polyline is among the
        // context's crossing areas.
        var paved = c.Areas.Where(a => a.IsCrossing).Select(a => a.Polyline.Handle).ToHashSet();
        var crossings = new List<ReurbCrossing>();

        foreach (var (polyline, data) in ReurbStore.Crossings(c.Document))
        {
            if (LotOutline.FromPolyline(polyline, 0.01) is not { } outline)
            {
                continue;
            }

            var a = nameOf.GetValueOrDefault(data.A) ?? string.Empty;
            var b = nameOf.GetValueOrDefault(data.B) ?? string.Empty;
            crossings.Add(new(polyline, data, a, b, nameOf.GetValueOrDefault(data.Owner) ?? string.Empty, paved.Contains(polyline.Handle), c.SquareMeters(outline.Area), outline.Centroid));
        }

        var vs = new List<ReurbVia>();

        vs.AddRange(vias.OrderBy(v => v.Name, NaturalComparer.Instance));

        var cs = new List<ReurbCrossing>();

        cs.AddRange(crossings.OrderBy(x => x.Title, NaturalComparer.Instance).ThenBy(x => x.Polyline.Handle));

        var us = new List<ReurbArea>();

        us.AddRange(street.Where(a => ReurbLists.Fold(a.Data.Name).Length == 0));

        return new(vs, cs, us);
    }

    /// <summary>
    /// Total area divided by the summed rectangle long sides gives a mean width. For parcels of
    /// area 100 and 60 with long sides 20 and 12, that is 160 / 32 = 5, converted through c.Meters;
    /// it is 0 when no parcel has an outline.
    /// </summary>
    private static double LaneWidth(ReurbContext c, IReadOnlyList<ReurbArea> segments)
    {
        var area = 0.0;
        var length = 0.0;

        foreach (var s in segments)
        {
            if (c.Outline(s) is not { } outline)
            {
                continue;
            }

            var (_, width, _) = LotGeometry.MinimumRectangle(outline.Densify(0.01));
            area += outline.Area;
            length += width;
        }

        return length > 0.0 ? c.Meters(area / length) : 0.0;
    }

    /// <summary>A colisão e a pendência deste desenho — o que a vistoria aponta.</summary>
    public static List<ReurbIssue> Check(ReurbContext c)
    {
        var result = new List<ReurbIssue>();
        var map = Map(c);

        foreach (var area in map.Unnamed)
        {
            result.Add(new(Epx.ResolveText10988(), Epx.CkY() + LotGeometry.SquareMeters(c.PublicArea(area)) + Epx.Cky(), area.Polyline.Handle, c.Outline(area)!.Centroid));
        }

        foreach (var suggestion in Suggestions(c))
        {
            result.Add(new(Epx.ResolveText10994(), suggestion.Text, suggestion.A, suggestion.At));
        }

        // Unlike Map, this list keeps crossings, so a crossing can link two segments below.
        var street = c.Areas.Where(a => a.IsStreet && c.Outline(a) is not null).ToList();
        var shape = street.ToDictionary(a => a.Polyline.Handle, a => Shape(c.Outline(a)!));
        var touch = TouchTolerance(c.MetersPerUnit);
        var reach = 0.5 / c.MetersPerUnit;

        foreach (var via in map.Vias.Where(v => v.Segments.Count > 1))
        {
            // This is union-find with path compression over the segment indexes of one via.
            var link = Enumerable.Range(0, via.Segments.Count).ToArray();

            int Find(int i) => link[i] == i ? i : link[i] = Find(link[i]);

            for (var a = 0; a < via.Segments.Count; a++)
            {
                for (var b = a + 1; b < via.Segments.Count; b++)
                {
                    var ga = shape[via.Segments[a].Polyline.Handle];
                    var gb = shape[via.Segments[b].Polyline.Handle];

                    // Two segments join when they touch for at least 0.5 m, when they overlap, or
                    // when both touch the same third street parcel.
                    if (Touch(ga, gb, touch, reach) is not null || ga.Intersects(gb) || street.Any(other => other.Polyline.Handle != via.Segments[a].Polyline.Handle && other.Polyline.Handle != via.Segments[b].Polyline.Handle && Touch(ga, shape[other.Polyline.Handle], touch, reach) is not null && Touch(gb, shape[other.Polyline.Handle], touch, reach) is not null))
                    {
                        link[Find(a)] = Find(b);
                    }
                }
            }

            // More than one root means the via falls into disconnected pieces. The issue is placed
            // on its first segment.
            if (Enumerable.Range(0, via.Segments.Count).Select(Find).Distinct().Count() > 1)
            {
                var area = via.Segments[0];
                result.Add(new(Epx.ResolveText10816(), via.Name + Epx.CkZ(), area.Polyline.Handle, c.Outline(area)!.Centroid));
            }
        }

        var vias = map.Vias.Select(v => v.Key).Concat(map.Unnamed.Select(Key)).ToHashSet();

        foreach (var crossing in map.Crossings)
        {
            // The owner must be a known street key and one of the crossing's two streets.
            var ok = vias.Contains(crossing.Data.Owner) && (crossing.Data.Owner == crossing.Data.A || crossing.Data.Owner == crossing.Data.B);

            if (ok && !crossing.Own)
            {
                var body = Shape(LotOutline.FromPolyline(crossing.Polyline, 0.01)!);
                var covered = street.Where(a => !a.IsCrossing && Key(a) == crossing.Data.Owner).Sum(a => GeometryOps.Cut(body, shape[a.Polyline.Handle], SpatialFunction.Intersection).Area);

                // A crossing that is not Own must be at least 98% covered by its owner's parcels.
                // A body of area 50 needs 49.
                ok = covered >= body.Area * 0.98;
            }

            if (!ok)
            {
                var names = crossing.NameA.Length > 0 && crossing.NameB.Length > 0 ? Epx.GetString170() + ReurbStreetKinds.Of(crossing.NameA) + Epx.NT() + ReurbStreetKinds.WithArticle(crossing.NameB) : string.Empty;
                result.Add(new(Epx.ResolveText10984(), Epx.ResolveText10889() + names + Epx.Ckz(), crossing.Polyline.Handle, crossing.At));
            }
        }

        return result;
    }

    /// <summary>
    /// Duas parcelas que encostam, frente a frente, numa terceira: os dois lugares de contato, a menor das larguras
    /// e a direção do primeiro contato — ou nulo, quando não se encaram.
    /// </summary>
    public static (Vector3d First, Vector3d Second, double Width, Vector3d Across)? Facing(Geometry first, Geometry second, Geometry across, double tolerance, double minLength, double reach)
    {
        if (Touch(first, across, tolerance, minLength) is not { } a || Touch(second, across, tolerance, minLength) is not { } b)
        {
            return null;
        }

        var mid = (a.At + b.At) * 0.5;
        var apart = b.At - a.At;
        var between = Math.Sqrt(Dot(apart, apart));

        // The two contacts must be at least 4 × tolerance apart, and their midpoint must lie
        // inside the middle parcel.
        if (between < tolerance * 4.0 || !across.Covers(GeometryOps.Point(mid)))
        {
            return null;
        }

        // Os dois contatos têm de correr no mesmo sentido.
        if (Math.Abs(Dot(a.Axis, b.Axis)) < 0.7)
        {
            return null;
        }

        // reach scales the larger contact width: with widths 6 and 8 and reach 2, the offset along
        // the contact may be at most 16. The perpendicular offset must be at least 30% of the
        // distance, so the contacts face each other rather than lying end to end.
        var span = Math.Abs(Dot(apart, a.Axis));
        var width = Math.Min(a.Width, b.Width);

        if (span > reach * Math.Max(a.Width, b.Width) || Math.Abs(Dot(apart, new Vector3d(-a.Axis.Y, a.Axis.X, 0.0))) < between * 0.3)
        {
            return null;
        }

        return (a.At, b.At, width, a.Axis);
    }

    /// <summary>As sugestões para as ruas sem nome que se encaram através de outra parcela de rua.</summary>
    public static List<ReurbStreetSuggestion> Suggestions(ReurbContext c)
    {
        var result = new List<ReurbStreetSuggestion>();
        var street = c.Areas.Where(a => a.IsStreet && !a.IsCrossing && c.Outline(a) is not null).ToList();
        var unnamed = street.Where(a => ReurbLists.Fold(a.Data.Name).Length == 0).ToList();

        // At least two unnamed parcels are needed to form a pair.
        if (unnamed.Count < 2)
        {
            return result;
        }

        var shape = street.ToDictionary(a => a.Polyline.Handle, a => Shape(c.Outline(a)!));
        var touch = TouchTolerance(c.MetersPerUnit);
        var reach = 0.5 / c.MetersPerUnit;

        for (var a = 0; a < unnamed.Count; a++)
        {
            for (var b = a + 1; b < unnamed.Count; b++)
            {
                foreach (var between in street)
                {
                    if (between.Polyline.Handle == unnamed[a].Polyline.Handle || between.Polyline.Handle == unnamed[b].Polyline.Handle)
                    {
                        continue;
                    }

                    // In this call the 0.5 m distance is passed as minLength, and 2.0 is passed as
                    // the width multiplier reach.
                    if (Facing(shape[unnamed[a].Polyline.Handle], shape[unnamed[b].Polyline.Handle], shape[between.Polyline.Handle], touch, reach, 2.0) is { } fit)
                    {
                        result.Add(new(unnamed[a].Polyline.Handle, unnamed[b].Polyline.Handle, between.Data.Name.Trim(), (fit.First + fit.Second) * 0.5));

                        // Only the first middle parcel found is used, so each pair yields at most
                        // one suggestion, named after that parcel's trimmed name.
                        break;
                    }
                }
            }
        }

        return result;
    }
}
