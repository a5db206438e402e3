/*
 * Builds the memorial for a lot, the nucleus' perimeter, a public area or a via: identification
 * lines, a vertex list, a course list and narrative paragraphs, all read from a ReurbContext's
 * outlines. Each builder takes an outline, converts its corners with VerticesOf and its edges with
 * CoursesOf, then hands both to Describe for the text. Via joins the memorials of its strips and
 * shifts their course indices to match. Courses refer to vertices by index, so Vertices and
 * Courses must stay aligned. Rows, Closure and DescribedArea read a finished memorial back, and
 * Closure and DescribedArea go into Parts when a memorial has any.
 */
using System.Globalization;
using System.Text;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Memorial text for a lot, a public area, a via or the nucleus' perimeter: the identification lines,
/// the vertex and course tables and the narrative.
/// </summary>
public static class ReurbMemorial
{
    public const string NoNeighbor = "(confrontante não informado)";

    /// <summary>The culture numbers are written in.</summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.GetCultureInfo(Localization.StringTable.kc());

    /// <summary>
    /// One coordinate, with values below half a millimeter written as zero.
    /// </summary>
    public static string Coord(double v) => (Math.Abs(v) < 0.0005 ? 0 : v).ToString(Localization.StringTable.GetString11106(), Culture);

    /// <summary>Lengths and areas.</summary>
    public static string Meters(double v) => v.ToString(Localization.StringTable.GetString11107(), Culture);

    /// <summary>
    /// Both the narrative and the course table go through here, so one azimuth prints the same way
    /// in each; the second argument passed to SurveyAngles.Dms is always 0.
    /// </summary>
    public static string Azimuth(double degrees)
        => SurveyAngles.Dms(degrees, 0);

    /// <summary>The identification and description for one lot, from its outline.</summary>
    public static ReurbMemorialData? Lot(ReurbContext c, ReurbLot lot)
    {
        // With no outline there is nothing to describe, so the caller gets null and must handle
        // it.
        var o = c.Outline(lot);
        if (o is null) return null;
        // A missing nucleus is replaced by a fresh one, so the lines below can read its fields
        // without null checks; blank fields then print through Or's fallback.
        var n = c.Nucleus ?? new ReurbNucleus();
        // The book may hold fewer sides than the outline has edges, so the lambdas below check the
        // index first.
        var sides = ReurbConfrontantBook.SidesOf(c, lot, null);
        var vertices = Vertices(c, o, Localization.StringTable.aqQ());
        // Edge K takes its name and neighbor from sides[K] when it exists; otherwise the name
        // comes from LotSides.Name(K, o.Count). A blank or missing neighbor becomes the biE()
        // text. For example, with 5 edges and 4 sides, edge 4 gets LotSides.Name(4, 5) and the
        // fallback neighbor.
        var courses = Courses(c, o, K => K < sides.Count ? sides[K].Name : LotSides.Name(K, o.Count), K => K < sides.Count && sides[K].Neighbor.Trim().Length > 0 ? sides[K].Neighbor.Trim() : Localization.StringTable.biE());
        var area = c.LotArea(lot);
        var perimeter = c.Meters(o.Perimeter);
        var d = lot.Data;

        // The front is the first side's neighbor when that side is a street.
        var road = sides.Count > 0 && sides[0].Street ? sides[0].Neighbor.Trim() : string.Empty;
        // The lot's own street field wins; the front road is used only when that field is blank.
        var number = d.Street.Trim().Length > 0 ? d.Street.Trim() : road;
        // With no street the address stays empty and its line is skipped below. Otherwise the
        // house-number slot always adds one of two texts, and the neighborhood and postal code are
        // added only when they are not blank.
        var addr = number.Length == 0 ? string.Empty : number + (d.HouseNumber.Trim().Length > 0 ? Localization.StringTable.GetString11109() + d.HouseNumber.Trim() : Localization.StringTable.GetString11108()) + (d.Neighborhood.Trim().Length > 0 ? Localization.StringTable.GetString205() + d.Neighborhood.Trim() : string.Empty) + (d.PostalCode.Trim().Length > 0 ? Localization.StringTable.GetString11110() + d.PostalCode.Trim() : string.Empty);

        var place = Place(n);

        // These three lines are always written; Or puts fallback text in place of a blank name or
        // place.
        var lines = new List<string>
        {
            Localization.StringTable.bGC() + lot.Title,
            Localization.StringTable.bwE() + Or(n.Name),
            Localization.StringTable.bGc() + Or(place),
        };
        // Address, registration and inscription lines appear only when they have content.
        if (addr.Length > 0) lines.Add(Localization.StringTable.bGE() + addr);
        if (d.Registration.Trim().Length > 0) lines.Add(Localization.StringTable.GetString11111() + d.Registration.Trim());
        if (d.Inscription.Trim().Length > 0) lines.Add(Localization.StringTable.bGF() + d.Inscription.Trim());
        lines.Add(Localization.StringTable.bwe() + ReurbLists.Label(ReurbLists.LotModalities, d.Modality));
        lines.Add(Localization.StringTable.GetString11112() + ReurbLists.Label(ReurbLists.Uses, d.Use));
        // The area comes from c.LotArea and the perimeter from the outline, and both are formatted
        // by Meters.
        lines.Add($"{Localization.StringTable.bGf()}{Meters(area)}{Localization.StringTable.bGG()}{Meters(perimeter)}{Localization.StringTable.kA()}");

        var system = n.SystemDescription();
        // Describe is called with the front road and sideWords true, so every course names its
        // side and runs of courses on one neighbor are never merged.
        return new ReurbMemorialData
        {
            Title = Localization.StringTable.GetString11113(),
            Subject = lot.Title,
            Identification = lines,
            Vertices = vertices,
            Courses = courses,
            Area = area,
            Perimeter = perimeter,
            System = system,
            Description = Describe(vertices, courses, area, perimeter, system, road, true),
            Place = place,
        };
    }

    /// <summary>The identification and description for the nucleus' perimeter.</summary>
    public static ReurbMemorialData? Perimeter(ReurbContext c)
    {
        // Unlike Lot, this needs a real nucleus as well as its outline; without either the result
        // is null.
        var o = c.NucleusOutline;
        if (o is null || c.Nucleus is not { } n) return null;
        var sides = ReurbConfrontantBook.PerimeterOf(c, null);
        var vertices = Vertices(c, o, Localization.StringTable.uo());
        // Perimeter sides are numbered rather than named: edge K is the BMb() text followed by K +
        // 1, so the third edge (K = 2) ends in 3.
        var courses = Courses(c, o, K => $"{Localization.StringTable.BMb()}{K + 1}", K => K < sides.Count && sides[K].Neighbor.Trim().Length > 0 ? sides[K].Neighbor.Trim() : Localization.StringTable.biE());
        // The area is taken from the nucleus outline's own area, not from a stored figure.
        var area = c.SquareMeters(o.Area);
        var perimeter = c.Meters(o.Perimeter);
        var place = Place(n);
        // With no registrations the fourth line falls back to fixed text; otherwise the
        // registrations are joined with the GetString208() separator.
        var lines = new List<string>
        {
            Localization.StringTable.bwE() + Or(n.Name),
            Localization.StringTable.bGc() + Or(place),
            Localization.StringTable.bwe() + ReurbLists.Label(ReurbLists.Modalities, n.Modality),
            Localization.StringTable.GetString11114() + (n.Registrations.Count > 0 ? string.Join(Localization.StringTable.GetString208(), n.Registrations) : Localization.StringTable.GetString11115()),
        };
        // The office line appears only when an office is given, and the Cns, between its two
        // texts, only when it is not blank.
        if (n.Office.Trim().Length > 0) lines.Add(Localization.StringTable.GetString11116() + n.Office.Trim() + (n.Cns.Trim().Length > 0 ? Localization.StringTable.GetString11117() + n.Cns.Trim() + Localization.StringTable.GetString922() : string.Empty));
        if (n.Process.Trim().Length > 0) lines.Add(Localization.StringTable.GetString11118() + n.Process.Trim());
        lines.Add($"{Localization.StringTable.bGf()}{Meters(area)}{Localization.StringTable.bGG()}{Meters(perimeter)}{Localization.StringTable.kA()}");
        var system = n.SystemDescription();
        // With no front and sideWords false, consecutive courses on the same informed neighbor are
        // merged. The copy lets the equipment paragraph go after the narrative, area and system
        // paragraphs.
        var body = Describe(vertices, courses, area, perimeter, system, string.Empty, false).ToList();
        body.Add(EquipmentParagraph(n));
        return new ReurbMemorialData
        {
            Title = Localization.StringTable.GetString11119(),
            Subject = Or(n.Name),
            Identification = lines,
            Vertices = vertices,
            Courses = courses,
            Area = area,
            Perimeter = perimeter,
            System = system,
            Description = body,
            Place = place,
        };
    }

    /// <summary>The identification and description for one plot — a <i>Área Pública</i> inside the nucleus.</summary>
    public static ReurbMemorialData? Area(ReurbContext c, ReurbArea area)
        => Named(c, area, Localization.StringTable.aqQ());

    /// <summary>
    /// The identification and description for a <i>via</i>. A via with one strip speaks as that area; one
    /// with more is described strip by strip and totalled. <c>null</c> when no strip has an outline.
    /// </summary>
    public static ReurbMemorialData? Via(ReurbContext c, ReurbVia via)
    {
        // One strip speaks as the area it is.
        if (via.Segments.Count == 1) return Area(c, via.Segments[0]);

        // Each strip that has an outline gets its own memorial, whose vertex prefix carries the
        // strip's 1-based position. A strip with no outline is skipped, but the numbering keeps
        // its original index, so it leaves a gap in the prefixes.
        var parts = new List<(ReurbArea Area, ReurbMemorialData Memorial)>();
        for (var k = 0; k < via.Segments.Count; k++)
            if (Named(c, via.Segments[k], $"{Localization.StringTable.GetString11120()}{k + 1}{Localization.StringTable.GetString11121()}") is { } part)
                parts.Add((via.Segments[k], part));
        // A via with no segments, or none with an outline, has no memorial.
        if (parts.Count == 0) return null;

        var n = c.Nucleus ?? new ReurbNucleus();
        var place = Place(n);
        // Both totals add up the strips' own figures, so a boundary two strips share counts in the
        // perimeter of each.
        var area = parts.Sum(p => p.Memorial.Area);
        var perimeter = parts.Sum(p => p.Memorial.Perimeter);
        var lines = new List<string>
        {
            $"{Localization.StringTable.GetString11122()}{via.Name}",
            $"{Localization.StringTable.GetString11123()}{via.KindLabel}{(via.Code.Length > 0 ? $"{Localization.StringTable.GetString11124()}{via.Code}" : string.Empty)}",
            $"{Localization.StringTable.GetString11125()}{Meters(via.Width)}{Localization.StringTable.kA()}",
            $"{Localization.StringTable.bwE()}{Or(n.Name)}",
            $"{Localization.StringTable.bGc()}{Or(place)}",
            $"{Localization.StringTable.GetString11126()}{parts.Count.ToString(CultureInfo.InvariantCulture)}{Localization.StringTable.GetString11127()}{Meters(area)}{Localization.StringTable.ul()}",
        };
        // What it meets is the map's crossings that this via owns.
        var meets = ReurbStreets.Map(c).Crossings.Where(e => !e.Own && e.Data.Owner == via.Key).ToList();
        // One entry per crossing, naming the other street with its article and the crossing's
        // area; the line is added only when there is at least one crossing.
        if (meets.Count > 0) lines.Add($"{Localization.StringTable.GetString11128()}{string.Join(Localization.StringTable.GetString208(), meets.Select(e => $"{Localization.StringTable.DgM()}{ReurbStreetKinds.WithArticle(e.OtherName)}{Localization.StringTable.GetString1043()}{Meters(e.Area)}{Localization.StringTable.aNy()}"))}");

        var system = n.SystemDescription();
        // The body opens with a paragraph stating how many strips are described.
        var body = new List<string> { $"{Localization.StringTable.GetString11129()}{parts.Count.ToString(CultureInfo.InvariantCulture)}{Localization.StringTable.GetString11130()}" };
        var vertices = new List<ReurbVertex>();
        var courses = new List<ReurbCourse>();
        for (var k = 0; k < parts.Count; k++)
        {
            var (part, memorial) = parts[k];
            // Each strip gets a heading with its name, with the prefix removed by Title, and its
            // own area and perimeter. Then comes that strip's narrative, the first of its
            // description paragraphs.
            body.Add($"{Localization.StringTable.YZ()}{(k + 1).ToString(CultureInfo.InvariantCulture)}{Localization.StringTable.aPo()}{Title(part)}{Localization.StringTable.bTn()}{Meters(memorial.Area)}{Localization.StringTable.GetString11131()}{Meters(memorial.Perimeter)}{Localization.StringTable.uv()}");
            body.Add(memorial.Description[0]);
            // Each strip's courses index into the joined vertex list.
            var offset = vertices.Count;
            vertices.AddRange(memorial.Vertices);
            // For example, if the first strip has 4 vertices, a second-strip course from 0 to 1
            // becomes 4 to 5, and its closing course back to 0 becomes a course back to 4, the
            // strip's own first vertex.
            courses.AddRange(memorial.Courses.Select(r => r with { From = r.From + offset, To = r.To + offset }));
        }
        // The total paragraph restates the strip count, the summed area and the via's name.
        body.Add($"{Localization.StringTable.GetString11132()}{parts.Count.ToString(CultureInfo.InvariantCulture)}{Localization.StringTable.GetString11133()}{Meters(area)}{Localization.StringTable.GetString11134()}{via.Name}{Localization.StringTable.GetString165()}");
        // Named's descriptions hold three paragraphs, so Skip(2) keeps only the first strip's
        // coordinate-system line. All strips use the same nucleus, so that line stands for every
        // strip.
        body.AddRange(parts[0].Memorial.Description.Skip(2));
        var result = new ReurbMemorialData
        {
            Title = Localization.StringTable.GetString11135(),
            Subject = via.Name,
            Identification = lines,
            Vertices = vertices,
            Courses = courses,
            Area = area,
            Perimeter = perimeter,
            System = system,
            Description = body,
            Place = place,
        };
        // The strips' own memorials.
        result.Parts = new System.Collections.ObjectModel.ReadOnlyCollection<ReurbMemorialData>(parts.Select(p => p.Memorial).ToList());
        // Vertices and courses now hold every strip joined end to end, which is not one closed
        // ring. Closure and DescribedArea therefore go through Parts instead when it is not empty.
        return result;
    }

    /// <summary>An area's name, without its leading prefix.</summary>
    private static string Title(ReurbArea e)
    {
        // A strip's segment name is preferred to the area's title.
        var t = e.Segment?.Name ?? e.Title;
        // When the name starts with the prefix, in any case, the first seven characters are
        // dropped; any other name is returned whole.
        return t.StartsWith(Localization.StringTable.ResolveText10856(), StringComparison.OrdinalIgnoreCase) ? t[7..] : t;
    }

    /// <summary>One piece of public land, identified and described on its own — a plot or a strip alike.</summary>
    private static ReurbMemorialData? Named(ReurbContext c, ReurbArea e, string words)
    {
        var o = c.Outline(e);
        if (o is null) return null;
        var n = c.Nucleus ?? new ReurbNucleus();
        // Public land takes its sides from c.Sides, not from the confrontant book used for lots.
        var sides = c.Sides(e);
        var vertices = Vertices(c, o, words);
        var courses = Courses(c, o, K => K < sides.Count ? sides[K].Name : LotSides.Name(K, o.Count), K => K < sides.Count && sides[K].Neighbor.Trim().Length > 0 ? sides[K].Neighbor.Trim() : Localization.StringTable.biE());
        // The area comes from c.PublicArea, not from the outline.
        var area = c.PublicArea(e);
        var perimeter = c.Meters(o.Perimeter);
        var place = Place(n);
        var kind = ReurbLists.Label(ReurbLists.AreaKinds, e.Data.Kind);
        var lines = new List<string>
        {
            Localization.StringTable.GetString11136() + e.Title,
            Localization.StringTable.GetString11123() + kind,
            Localization.StringTable.bwE() + Or(n.Name),
            Localization.StringTable.bGc() + Or(place),
            $"{Localization.StringTable.bGf()}{Meters(area)}{Localization.StringTable.bGG()}{Meters(perimeter)}{Localization.StringTable.kA()}",
        };
        var system = n.SystemDescription();
        // The kind being the aee() value decides both the title and whether the narrative names a
        // front.
        var island = e.Data.Kind == Localization.StringTable.aee();
        // Only island areas name a front: a crossing names its own title, and any other island
        // names its street. With sideWords false, runs of courses on one neighbor are merged.
        return new ReurbMemorialData
        {
            Title = island ? Localization.StringTable.GetString11135() : Localization.StringTable.GetString11137(),
            Subject = e.Title,
            Identification = lines,
            Vertices = vertices,
            Courses = courses,
            Area = area,
            Perimeter = perimeter,
            System = system,
            Description = Describe(vertices, courses, area, perimeter, system, island ? (e.IsCrossing ? e.Title : e.StreetName) : string.Empty, false),
            Place = place,
        };
    }

    /// <summary>The paragraph listing the nucleus' equipments.</summary>
    public static string EquipmentParagraph(ReurbNucleus n)
    {
        // With no equipment the paragraph is a fixed text rather than an empty list.
        if (n.Equipments.Count == 0) return Localization.StringTable.GetString11138();
        var parts = n.Equipments.Select(e =>
        {
            var kind = ReurbLists.Label(ReurbLists.EquipmentKinds, e.Kind);
            // An equipment item with a blank name is named by its kind's label instead.
            var name = e.Name.Trim().Length > 0 ? e.Name.Trim() : kind;
            var desc = e.Description.Trim().Length > 0 ? $"{Localization.StringTable.aLW()}{e.Description.Trim()}" : string.Empty;
            // A position is written only when both East and North are set, through Coord, so a
            // value under half a millimeter prints as zero.
            var pos = e.East is { } east && e.North is { } north ? $"{Localization.StringTable.Dgm()}{Coord(east)}{Localization.StringTable.wn()}{Coord(north)}{Localization.StringTable.bCr()}" : string.Empty;
            return $"{kind}{Localization.StringTable.GetString167()}{name}{desc}{pos}";
        });
        return $"{Localization.StringTable.GetString11139()}{string.Join(Localization.StringTable.GetString208(), parts)}{Localization.StringTable.GetString165()}";
    }

    /// <summary>
    /// Empty when no municipality is given; the state is added in upper case only when given, so
    /// "sp" prints as "SP".
    /// </summary>
    private static string Place(ReurbNucleus n)
        => n.Municipality.Trim().Length == 0
            ? string.Empty
            : n.Municipality.Trim() + (n.State.Trim().Length > 0 ? Localization.StringTable.GetString916() + n.State.Trim().ToUpperInvariant() : string.Empty);

    /// <summary>
    /// Blank or whitespace-only text becomes the bGD() fallback; any other text is trimmed.
    /// </summary>
    private static string Or(string s) => s.Trim().Length > 0 ? s.Trim() : Localization.StringTable.bGD();

    /// <summary>Every corner of a poligonal outline, named by <paramref name="prefix"/> and converted to meters.</summary>
    public static List<ReurbVertex> VerticesOf(LotOutline o, double metersPerUnit, string prefix)
        => o.Vertices.Select((p, k) => new ReurbVertex(
            prefix + (k + 1).ToString(CultureInfo.InvariantCulture),
            Math.Round(p.X * metersPerUnit, 3),
            Math.Round(p.Y * metersPerUnit, 3)))
            .ToList();

    /// <summary>
    /// The context's meters-per-unit scales each corner. VerticesOf rounds coordinates to three
    /// decimals (millimeters) and names each vertex with the prefix plus its 1-based index, so
    /// prefix "V" on the third corner gives "V3".
    /// </summary>
    private static List<ReurbVertex> Vertices(ReurbContext c, LotOutline o, string prefix)
        => VerticesOf(o, c.MetersPerUnit, prefix);

    /// <summary>One course per stretch.</summary>
    public static List<ReurbCourse> CoursesOf(LotOutline o, double metersPerUnit, Func<int, string> side, Func<int, string> neighbor)
    {
        var courses = new List<ReurbCourse>();
        var edges = o.Edges();
        // Course k runs from vertex k to vertex k + 1, wrapping so that the last edge closes back
        // to vertex 0.
        for (var k = 0; k < edges.Count; k++)
        {
            var e = edges[k];
            // The chord azimuth is turned from radians into degrees, rounded to whole arc-seconds
            // and reduced modulo 360. For example, π/2 gives 90, and 359.99999° rounds to 360 and
            // then becomes 0.
            var az = Math.Round(e.ChordAzimuth * 180d / Math.PI * 3600d) / 3600d % 360d;
            // Arcs pass the chord, radius and arc length, each scaled to meters and rounded to
            // centimeters, plus the sign of the bulge. Straight edges pass their length and zeros
            // for the arc values.
            courses.Add(e.IsArc
                ? new ReurbCourse(k, (k + 1) % edges.Count, side(k), neighbor(k), az,
                    Math.Round(metersPerUnit * e.Chord, 2), Math.Round(metersPerUnit * e.Radius, 2),
                    Math.Round(metersPerUnit * e.Length, 2), Math.Sign(e.Bulge))
                : new ReurbCourse(k, (k + 1) % edges.Count, side(k), neighbor(k), az,
                    Math.Round(metersPerUnit * e.Length, 2), 0d, 0d, 0));
        }
        return courses;
    }

    private static List<ReurbCourse> Courses(ReurbContext c, LotOutline o, Func<int, string> side, Func<int, string> neighbor)
        => CoursesOf(o, c.MetersPerUnit, side, neighbor);

    /// <summary>
    /// Four exact side names get fixed replacements; any other name is lowercased invariantly
    /// behind a fixed leading text.
    /// </summary>
    private static string Lower(string s)
        => s == Localization.StringTable.atD() ? Localization.StringTable.GetString11140()
            : s == Localization.StringTable.avX() ? Localization.StringTable.GetString11141()
                : s == Localization.StringTable.bGy() ? Localization.StringTable.GetString11142()
                    : s == Localization.StringTable.avx() ? Localization.StringTable.GetString11143()
                        : Localization.StringTable.GetString11144() + s.ToLowerInvariant();

    /// <summary>The narrative, the area and perimeter line and the coordinate-system line.</summary>
    public static List<string> Describe(IReadOnlyList<ReurbVertex> v, IReadOnlyList<ReurbCourse> courses, double area, double perimeter, string system, string front, bool sideWords)
    {
        // A point is written as its name, then northing, then easting, each through Coord.
        string Pt(int e) => $"{v[e].Name}{Localization.StringTable.GetString11163()}{Coord(v[e].Northing)}{Localization.StringTable.GetString11155()}{Coord(v[e].Easting)}{Localization.StringTable.kA()}";
        // The closing course back to vertex 0 prints only the name with a closing phrase, since
        // Pt(0) already gave its coordinates at the start.
        string To(ReurbCourse e) => e.To == 0 ? $"{v[0].Name}{Localization.StringTable.GetString11169()}" : Pt(e.To);
        static string Lined(ReurbCourse e) => e.IsArc
            ? $"{Localization.StringTable.GetString11166()}{Meters(e.Radius)}{Localization.StringTable.GetString11167()}{Meters(e.Development)}{Localization.StringTable.GetString11168()}{Azimuth(e.Azimuth)}{Localization.StringTable.GetString323()}{Meters(e.Distance)}{Localization.StringTable.bCr()}"
            : $"{Localization.StringTable.GetString11164()}{Azimuth(e.Azimuth)}{Localization.StringTable.GetString11165()}{Meters(e.Distance)}{Localization.StringTable.kA()}";

        // The narrative starts at the first vertex with its coordinates, followed by the front
        // when one is given.
        var b = new StringBuilder(Localization.StringTable.GetString11145()).Append(Pt(0));
        if (front.Length > 0) b.Append(Localization.StringTable.GetString11146()).Append(front);
        for (var k = 0; k < courses.Count; k++)
        {
            var e = courses[k];
            b.Append(Localization.StringTable.GetString11147());
            // Side words appear only for lots; every course then names the neighbor, which may be
            // the fallback text.
            if (sideWords) b.Append(' ').Append(Lower(e.Side)).Append(',');
            b.Append(Localization.StringTable.GetString11148()).Append(e.Neighbor).Append(Localization.StringTable.GetString205());

            // A run of courses on one neighbor is said once.
            var last = k;
            while (!sideWords && last + 1 < courses.Count && courses[last + 1].Neighbor == e.Neighbor && e.Neighbor != Localization.StringTable.biE()) last++;
            if (last == k)
            {
                // A single course gets its measures, then the vertex it ends at.
                b.Append(Lined(e)).Append(Localization.StringTable.GetString11149()).Append(To(e));
                continue;
            }
            // These are the vertices passed through inside a run. For k = 2 and last = 4 they run
            // from the end of course 2 to the end of course 3, so a range is written; a run of two
            // courses has only one vertex passed.
            var omitted = last - k == 1
                ? Localization.StringTable.GetString11151() + v[courses[k].To].Name
                : Localization.StringTable.GetString11150() + v[courses[k].To].Name + Localization.StringTable.KP() + v[courses[last - 1].To].Name;
            // The run's end vertex is stated once, and then each of its courses is detailed.
            b.Append(Localization.StringTable.GetString11152()).Append(omitted).Append(Localization.StringTable.GetString11149()).Append(To(courses[last])).Append(Localization.StringTable.GetString11153());
            for (var i = k; i <= last; i++)
            {
                var r = courses[i];
                b.Append(i > k ? Localization.StringTable.GetString208() : string.Empty).Append($"{Localization.StringTable.bPn()}{v[r.From].Name}{Localization.StringTable.KP()}{v[r.To].Name}{Localization.StringTable.GetString205()}").Append(Lined(r));
                // Middle vertices of the run get their coordinates here; the final one was already
                // written by To above.
                if (i < last) b.Append($"{Localization.StringTable.GetString11154()}{Coord(v[r.To].Northing)}{Localization.StringTable.GetString11155()}{Coord(v[r.To].Easting)}{Localization.StringTable.bCr()}");
            }
            // The outer loop's increment then moves past the courses the run has already covered.
            k = last;
        }
        b.Append('.');
        // There are always three paragraphs: narrative, area with perimeter, and coordinate
        // system. Via relies on this order when it takes index 0 and skips 2.
        return [b.ToString(), $"{Localization.StringTable.GetString11156()}{Meters(area)}{Localization.StringTable.GetString11157()}{Meters(perimeter)}{Localization.StringTable.uv()}", $"{Localization.StringTable.GetString11158()}{system}{Localization.StringTable.GetString11159()}"];
    }

    /// <summary>The course table of a memorial: a header row and one row per course.</summary>
    public static List<IReadOnlyList<string>> Rows(ReurbMemorialData m)
    {
        // Six columns: the header and each row below must keep the same order.
        var rows = new List<IReadOnlyList<string>>
        {
            new[] { Localization.StringTable.aRI(), Localization.StringTable.aRi(), Localization.StringTable.aRJ(), Localization.StringTable.aRk(), Localization.StringTable.aRL(), Localization.StringTable.aRl() },
        };
        foreach (var e in m.Courses)
        {
            var v = m.Vertices[e.From];
            var to = m.Vertices[e.To].Name;
            var arc = e.IsArc ? $"{Meters(e.Development)}{Localization.StringTable.GetString11160()}{Meters(e.Radius)}{Localization.StringTable.GetString11161()}{Meters(e.Distance)}{Localization.StringTable.GetString922()}" : Meters(e.Distance);
            // The row gives easting before northing, the reverse of the narrative. An arc's cell
            // holds its arc length, radius and chord, and the destination vertex's name is added
            // to the same cell.
            rows.Add(new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] { v.Name, Coord(v.Easting), Coord(v.Northing), Azimuth(e.Azimuth), $"{arc}{Localization.StringTable.GetString11162()}{to}", e.Neighbor }));
        }
        return rows;
    }

    /// <summary>How far the narrated courses miss the closing back to the beginning, in meters — a check, never a correction.</summary>
    public static double Closure(ReurbMemorialData m)
    {
        // For a joined via, the largest misclosure of any strip is returned, since the joined ring
        // is not one closed ring.
        if (m.Parts.Count > 0) return m.Parts.Max(Closure);
        if (m.Vertices.Count == 0) return 0;
        var x = m.Vertices[0].Easting;
        var y = m.Vertices[0].Northing;
        // Each course is walked as a straight step of Distance along its azimuth, so an arc course
        // steps along its chord direction. A 10 m square at 0, 90, 180 and 270 degrees returns
        // exactly to the start. Rounding to arc-seconds and centimeters leaves a small residue on
        // real outlines.
        foreach (var e in m.Courses)
        {
            var az = e.Azimuth * Math.PI / 180d;
            x += e.Distance * Math.Sin(az);
            y += e.Distance * Math.Cos(az);
        }
        // Plain Euclidean distance between the walk's end and vertex 0.
        return Math.Sqrt((x - m.Vertices[0].Easting) * (x - m.Vertices[0].Easting) + (y - m.Vertices[0].Northing) * (y - m.Vertices[0].Northing));
    }

    /// <summary>
    /// The area the narration itself describes: the shoelace over its vertices plus the circular segment of
    /// every arc — what the sagitta adds or, on a concave course, takes away.
    /// </summary>
    public static double DescribedArea(ReurbMemorialData m)
    {
        // A joined via's area is the sum of its strips' areas.
        if (m.Parts.Count > 0) return m.Parts.Sum(DescribedArea);
        var n = m.Vertices.Count;
        if (n == 0) return 0;
        var origin = m.Vertices[0];
        var shoelace = 0d;
        for (var k = 0; k < n; k++)
        {
            var a = m.Vertices[k];
            var b = m.Vertices[(k + 1) % n];
            // The shoelace formula is taken relative to the first vertex, which keeps the products
            // small for large projected coordinates. The square (0,0), (10,0), (10,10), (0,10)
            // sums to 200, giving an area of 100.
            shoelace += (a.Easting - origin.Easting) * (b.Northing - origin.Northing) - (b.Easting - origin.Easting) * (a.Northing - origin.Northing);
        }
        var area = shoelace * 0.5;
        foreach (var e in m.Courses.Where(c => c.IsArc))
        {
            var a = m.Vertices[e.From];
            var b = m.Vertices[e.To];
            // The chord is taken from the rounded vertices, not from the stored Distance.
            var chord = Math.Sqrt((b.Easting - a.Easting) * (b.Easting - a.Easting) + (b.Northing - a.Northing) * (b.Northing - a.Northing));
            // half holds the central angle, 2·asin(chord / 2R), with the ratio capped at 1 so that
            // rounding can't push asin out of its domain.
            var half = 2d * Math.Asin(Math.Min(1d, chord / (2d * e.Radius)));
            // An arc longer than half the circle (arc length / radius > π) uses the reflex angle
            // instead.
            if (e.Development / e.Radius > Math.PI) half = 2d * Math.PI - half;
            // The segment area R²/2·(θ − sin θ), signed by Turn, is added or taken away. For R =
            // 10 and chord = 10, θ = π/3 ≈ 1.0472, so the segment is 50 × (1.0472 − 0.8660) ≈ 9.06
            // m².
            area += e.Turn * e.Radius * e.Radius * 0.5 * (half - Math.Sin(half));
        }
        // The absolute value makes the result independent of the direction in which the vertices
        // run.
        return Math.Abs(area);
    }
}
