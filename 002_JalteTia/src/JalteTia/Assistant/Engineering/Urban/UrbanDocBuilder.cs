/*
 * Builds the set of urban subdivision documents for the active process in a Document: the plan
 * sheets, the property memorial, a memorial for each part, the area table, letters to neighbours
 * and a public notice. Build is the only entry point that assembles documents; it stops early with
 * a single warning when there is no active property, or when the memorial or a usable outline is
 * missing. The private builders all finish through Service, which stamps the process's service on
 * the document under UrbanLang.Service, the key UrbanDocLayout.Pages later reads to compose text
 * pages. PlaceDate and Technician give every text document the same place, date and technician
 * lines.
 */
using System.Globalization;
using Localization;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;
using JalteTia.Rendering;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>Os documentos do parcelamento a partir do processo ativo: a planta urbana, o memorial
/// do imóvel e de cada parte, o quadro de áreas, as cartas aos confinantes, com o croqui de
/// cada lado, e o edital de notificação.</summary>
public static class UrbanDocBuilder
{
    /// <summary>
    /// Dates in the sheet info and in PlaceDate are formatted with this culture, so the language
    /// does not follow the machine's current culture.
    /// </summary>
    static readonly CultureInfo Culture = CultureInfo.GetCultureInfo(UrbanLang.Culture);

    /// <summary>
    /// Returns documents and warnings together; warnings never throw, they explain why a document
    /// is absent or what the plan must state.
    /// </summary>
    public static DocSet Build(Document d, bool showPersonal, DateTime? today = null)
    {
        var item = UrbanStore.Active(d);
        // With no active property the result holds no documents and exactly one warning, before
        // any date or memorial is computed.
        if (item is null) return new DocSet(Array.Empty<GeoDoc>(), new[] { new DocWarning(UrbanLang.NoProperty, string.Empty, null) });
        // A given today replaces the current date in every document of the set.
        var date = today ?? DateTime.Today;
        var p = item.Data;
        var memorial = UrbanBook.Memorial(d, item);
        var brand = DocBrand.Of(d);
        var info = ReurbSheetInfo.Of(brand, date.ToString(UrbanLang.SheetDate, Culture));
        var docs = new List<GeoDoc>();
        var warnings = new List<DocWarning>();
        // Any of these failing stops the build with only the NoMetes warning, so no plan, letters
        // or notice are produced either; the outline is rebuilt here with the same 0.01 tolerance
        // that Piece and Areas use, only to test that it can be built.
        if (memorial is null || item.Outline is null || LotOutline.FromPolyline(item.Outline, 0.01) is null)
        {
            warnings.Add(new DocWarning(UrbanLang.NoMetes, string.Empty, null));
            return new DocSet(docs, warnings);
        }
        var signers = UrbanSignatures.Signers(p, memorial, showPersonal);
        var sides = UrbanBook.Sides(d, item);
        docs.Add(Plans(d, item, info, showPersonal));
        // Plan notes are turned into warnings tagged with UrbanLang.Legend, the same id the plan
        // document gets in Sheets, so each warning points at the plan; PlanNotes rebuilds the
        // scene on its own.
        warnings.AddRange(PlanNotes(d, showPersonal).Select(w => new DocWarning(w, string.Empty, UrbanLang.Legend)));
        docs.Add(Whole(p, UrbanLang.Memorial.Id, DocKind.UrbanMemorial,
            UrbanBook.Title(p.Service), UrbanLang.Memorial.By + p.Title, memorial, signers, date));
        // Part memorials and the area table exist only for the reurbanization service.
        if (p.Service == UrbanLang.Reurbanization)
        {
            foreach (var part in p.Parts)
            {
                var piece = Piece(d, p, part);
                // A part whose polygon is missing or does not yield an outline gets no memorial,
                // but it still appears in the area table, with area 0.
                if (piece is null) continue;
                docs.Add(Whole(p, UrbanLang.Part + part.Handle, DocKind.UrbanPartMemorial,
                    UrbanLang.PartOf + part.Name, UrbanLang.Memorial.By + part.Name, piece,
                    Array.Empty<UrbanSignatureLine>(), date));
            }
            docs.Add(Areas(d, item, date));
        }
        // Letters are written only in the mandatory or assumed consent modes; the notice below
        // does not depend on the mode.
        if (p.ConsentMode == UrbanLang.ConsentMandatory || p.ConsentMode == UrbanLang.ConsentAssumed)
        {
            var letters = 0;
            foreach (var side in sides)
            {
                // Asking ToNotify about this single side tells whether the side is still open; an
                // open side goes to the notice instead of getting a letter.
                var notify = UrbanSignatures.ToNotify(p, new[] { side });
                // A side also needs an entry in Links, keyed by its index in invariant digits,
                // e.g. side 3 looks up "3".
                if (notify.Count > 0 || !p.Links.ContainsKey(side.Index.ToString(System.Globalization.CultureInfo.InvariantCulture))) continue;
                letters++;
                // The counter grows only for letters actually written, so an unnamed neighbour on
                // the third letter gets the AdjacentOwnerLetter label followed by 3, whatever its
                // side index.
                var who = side.Neighbor.Length > 0 ? side.Neighbor : UrbanLang.Signatures.AdjacentOwnerLetter + letters;
                docs.Add(Letter(p, memorial, side.Index, who, date));
            }
            if (letters == 0) warnings.Add(new DocWarning(UrbanLang.NoNeighbors, string.Empty, null));
        }
        // Unlike the letter loop, this asks about all sides at once, and a single notice lists
        // every open one.
        var notifyList = UrbanSignatures.ToNotify(p, sides);
        if (notifyList.Count > 0) docs.Add(Notice(p, notifyList, date));
        return new DocSet(docs, warnings);
    }

    /// <summary>As notas da planta urbana: quando há alguma, a primeira declara formato, escala e
    /// número de folhas.</summary>
    public static IReadOnlyList<string> PlanNotes(Document d, bool showPersonal)
    {
        var item = UrbanStore.Active(d);
        var scene = item is null ? null : UrbanScene.Of(d, item);
        if (scene is null) return Array.Empty<string>();
        var layout = ReurbPlans.UrbanLayoutOf(scene, showPersonal);
        var mandatory = $"{UrbanLang.Figure.Mandatory}{layout.FormatText}{UrbanLang.Format}"
            + $"{ReurbPlans.ScaleText(layout.Scale)}{StringTable.GetString205()}"
            + $"{ReurbText.Count(layout.SheetCount, UrbanLang.Split.SheetSingular, UrbanLang.Split.SheetPlural, true)}{StringTable.GetString165()}";
        return layout.Notes.Count == 0 ? Array.Empty<string>() : new[] { mandatory }.Concat(layout.Notes).ToArray();
    }

    /// <summary>
    /// If no scene can be built the sheet list stays empty and Sheets puts a note paragraph in its
    /// place.
    /// </summary>
    static GeoDoc Plans(Document d, UrbanItem item, ReurbSheetInfo info, bool showPersonal)
    {
        var p = item.Data;
        var sheets = new List<(SkiaSharp.SKSize size, Action<SkiaSharp.SKCanvas> draw)>();
        var scene = UrbanScene.Of(d, item);
        if (scene is not null) sheets.AddRange(ReurbPlans.UrbanSheets(scene, info, showPersonal));
        return Sheets(UrbanLang.Legend, UrbanLang.Plans.Of + p.Title, UrbanLang.Plans.Footer + p.Title, p.Service, sheets);
    }

    /// <summary>
    /// Each sheet is rendered through a throwaway plan document, and only its first paragraph is
    /// kept in the combined document.
    /// </summary>
    static GeoDoc Sheets(string id, string title, string subtitle, string service,
        IReadOnlyList<(SkiaSharp.SKSize size, Action<SkiaSharp.SKCanvas> draw)> sheets)
    {
        var paragraphs = new List<DocParagraph>();
        foreach (var (size, draw) in sheets)
        {
            // Sheets without a draw action are skipped, and the id suffix counts kept paragraphs:
            // three sheets with the second undrawable get suffixes 0 and 1.
            if (draw is null) continue;
            var doc = ReurbDocBuilder.PlanDoc(id + UrbanLang.Char + paragraphs.Count, DocKind.UrbanPlan, title, subtitle,
                size, size.Width / 2.834645669291339d, draw);
            paragraphs.Add(doc.Paragraphs[0]);
        }
        // The empty marker keeps the plan document from having no paragraphs.
        if (paragraphs.Count == 0)
            paragraphs.Add(new DocParagraph { Id = id + UrbanLang.Empty, Block = DocBlock.Note, Text = UrbanLang.NoPlans, Generated = UrbanLang.NoPlans });
        var ready = new GeoDoc(id, DocKind.UrbanPlan, title, subtitle, paragraphs);
        return Service(ready, service);
    }

    /// <summary>O memorial no formato da prefeitura: identificação, descrição, tabela de rumos
    /// e as assinaturas, quando o processo pede que o memorial seja assinado.</summary>
    static GeoDoc Whole(UrbanProperty p, string id, DocKind kind, string title, string subject,
        ReurbMemorialData memorial, IReadOnlyList<UrbanSignatureLine> signers, DateTime date)
    {
        var piece = new ReurbPiece
        {
            Title = title,
            Identification = memorial.Identification,
            DescriptionTitle = UrbanLang.AreateTitle,
            Description = memorial.Description,
            TableTitle = memorial.Courses.Count > 0 ? UrbanLang.Memorial.Table : string.Empty,
            Rows = memorial.Courses.Count > 0 ? ReurbMemorial.Rows(memorial) : new List<IReadOnlyList<string>>(),
            PlaceDate = PlaceDate(p, date),
            Technician = Technician(p),
            Signers = p.SignMemorial ? signers.Select(SignatureLine).ToList() : new List<string>(),
            FileTitle = subject,
            Footer = title,
            Nucleus = p.Title,
        };
        return Service(ReurbDocBuilder.FromPiece(id, kind, title, piece, StringTable.GetString731()), p.Service);
    }

    /// <summary>O memorial de uma parte, tirado do polígono que a desenha; nulo quando o polígono
    /// falta ou não fecha.</summary>
    static ReurbMemorialData? Piece(Document d, UrbanProperty p, UrbanPart part)
    {
        var polygon = d.ModelSpace.Entities.FirstOrDefault(e => e.Handle == part.Handle) as JalteTia.Core.Entities.Polyline;
        var outline = polygon is null ? null : LotOutline.FromPolyline(polygon, 0.01);
        if (outline is null) return null;
        var context = ReurbContext.Of(d);
        var vertices = ReurbMemorial.VerticesOf(outline, context.MetersPerUnit, UrbanLang.VertexPrefix);
        // Neighbours are matched to sides by index, so a four-sided part with two neighbours names
        // sides 0 and 1 and gives NoNeighbor to sides 2 and 3, as it does for blank names.
        var courses = ReurbMemorial.CoursesOf(outline, context.MetersPerUnit,
            index => LotSides.Name(index, outline.Count),
            index => index < part.Neighbors.Count && part.Neighbors[index].Length > 0 ? part.Neighbors[index] : UrbanLang.NoNeighbor);
        // Outline area and perimeter are in drawing units; the context converts them to square
        // metres and metres.
        var area = context.SquareMeters(outline.Area);
        var perimeter = context.Meters(outline.Perimeter);
        var description = ReurbMemorial.Describe(vertices, courses, area, perimeter, p.CoordinateSystem, p.Street, true).ToList();
        description.Add(UrbanBook.Note(UrbanLang.Reurbanization));
        return new ReurbMemorialData
        {
            Title = UrbanLang.PartOf + part.Name,
            Subject = part.Name,
            Identification = new[]
            {
                UrbanLang.Identification.Part + part.Name,
                UrbanLang.Identification.Nucleus + p.Title,
                UrbanLang.Identification.Area + ReurbMemorial.Meters(area) + UrbanLang.Square,
            },
            Vertices = vertices,
            Courses = courses,
            Area = area,
            Perimeter = perimeter,
            System = p.CoordinateSystem,
            Description = description,
            Place = p.Place,
        };
    }

    /// <summary>O croqui da carta: o polígono do imóvel, com o lado do confinante marcado
    /// como limite.</summary>
    static DocSketchData Contained(ReurbMemorialData memorial, int index, string title, string extra)
    {
        var outer = new SketchRing(memorial.Vertices.Select(v => new SketchVertex(v.Name, v.Easting, v.Northing)).ToList(), false);
        var data = new DocSketchData
        {
            Rings = new[] { outer },
            Limit = index < 0 || index >= memorial.Courses.Count
                ? Array.Empty<(int, int)>()
                : new[] { (0, index) },
            Name = title,
            AreaText = ReurbMemorial.Meters(memorial.Area) + UrbanLang.Square,
            PerimeterM = memorial.Perimeter,
            Extra = extra,
            VertexLegend = UrbanLang.Vertices,
            LimitVertexLegend = UrbanLang.Limit.Leg,
            LimitLegend = UrbanLang.Limit.Title,
        };
        return data;
    }

    /// <summary>A carta a um confinante, com o croqui correspondente: o lado e os vértices que
    /// o delimitam.</summary>
    static GeoDoc Letter(UrbanProperty p, ReurbMemorialData memorial, int index, string who, DateTime date)
    {
        // An index beyond the courses gives an empty side text, and the sketch then marks no
        // limit.
        var course = index < memorial.Courses.Count ? memorial.Courses[index] : null;
        var side = course is null ? string.Empty
            : course.Side + StringTable.GetString205() + memorial.Vertices[course.From].Name + UrbanLang.Courses + memorial.Vertices[course.To].Name;
        var piece = new ReurbPiece
        {
            Title = UrbanLang.Letter,
            Identification = new[] { UrbanLang.Letters.Char + who, UrbanLang.Identification.Nucleus + p.Title, UrbanLang.Letters.Line + side },
            DescriptionTitle = UrbanLang.Description,
            Description = new[] { who + UrbanLang.Letters.About + side + UrbanLang.Letters.After + p.Title + UrbanLang.Letters.Close, UrbanBook.Note(p.Service) },
            PlaceDate = PlaceDate(p, date),
            Technician = Technician(p),
            Signers = new[] { who + UrbanLang.Letters.Sign },
            FileTitle = UrbanLang.Letters.Title + who,
            Footer = UrbanLang.Letters.Foot + who,
            Nucleus = p.Title,
            Sketch = Contained(memorial, index, who, side),
            SketchTitle = UrbanLang.Letters.Sketch,
        };
        return Service(ReurbDocBuilder.FromPiece(UrbanLang.Letters.Id + index, DocKind.UrbanLetters, UrbanLang.Letters.For + who, piece, StringTable.GetString731()), p.Service);
    }

    /// <summary>A notificação por edital: só a quem está em aberto, listada em uma única carta.</summary>
    static GeoDoc Notice(UrbanProperty p, IReadOnlyList<UrbanSignatureLine> lines, DateTime date)
    {
        var piece = new ReurbPiece
        {
            Title = UrbanLang.Notice,
            DescriptionTitle = UrbanLang.Abstract,
            Description = lines.Select(l => (l.Name.Length > 0 ? l.Name : l.Who) + UrbanLang.LabelSep + l.Reference + UrbanLang.LabelSep + l.Stretch).ToList(),
            PlaceDate = PlaceDate(p, date),
            Technician = Technician(p),
            FileTitle = UrbanLang.NoticeFile + p.Title,
            Footer = UrbanLang.NoticeFooter,
            Nucleus = p.Title,
        };
        return Service(ReurbDocBuilder.FromPiece(UrbanLang.NoticeId, DocKind.UrbanNotice, UrbanLang.NoticeFooter, piece, StringTable.GetString731()), p.Service);
    }

    /// <summary>O quadro de áreas: a área de cada parte, a soma das partes, a área original e a
    /// diferença entre elas.</summary>
    static GeoDoc Areas(Document d, UrbanItem item, DateTime date)
    {
        var report = UrbanSplit.Check(d, item);
        var rows = new List<IReadOnlyList<string>>
        {
            new[] { UrbanLang.Table.Name, UrbanLang.Numbers.Area },
        };
        foreach (var part in item.Data.Parts)
        {
            var polygon = d.ModelSpace.Entities.FirstOrDefault(e => e.Handle == part.Handle) as JalteTia.Core.Entities.Polyline;
            var lot = polygon is null ? null : LotOutline.FromPolyline(polygon, 0.01);
            var area = lot is null ? 0 : ReurbContext.Of(d).SquareMeters(lot.Area);
            rows.Add(new[] { part.Name, ReurbMemorial.Meters(area) });
        }
        rows.Add(new[] { UrbanLang.PartTotal, ReurbMemorial.Meters(report.Sum) });
        rows.Add(new[] { UrbanLang.AreaOf, ReurbMemorial.Meters(report.Original) });
        rows.Add(new[] { UrbanLang.Area, ReurbMemorial.Meters(report.Difference) });
        // When the check gives no notes, a single AreaAll statement fills the description.
        IReadOnlyList<string> description = report.Notes.Count > 0 ? report.Notes : new[] { UrbanLang.AreaAll };
        var piece = new ReurbPiece
        {
            Title = UrbanLang.Areas,
            DescriptionTitle = UrbanLang.Information,
            Description = description,
            TableTitle = UrbanLang.Table.Title,
            Rows = rows,
            PlaceDate = PlaceDate(item.Data, date),
            Technician = Technician(item.Data),
            FileTitle = UrbanLang.Figures.File + item.Data.Title,
            Footer = UrbanLang.Figures.Foot,
            Nucleus = item.Data.Title,
        };
        return Service(ReurbDocBuilder.FromPiece(UrbanLang.Figures.Id, DocKind.UrbanAreaTable, UrbanLang.Figures.Foot, piece, StringTable.GetString731()), item.Data.Service);
    }

    /// <summary>
    /// The record copy gets a new ordinal dictionary with the service set or replaced, so the
    /// fields of the document passed in are left as they were.
    /// </summary>
    static GeoDoc Service(GeoDoc doc, string service) =>
        doc with { Fields = new Dictionary<string, DocField>(doc.Fields, StringComparer.Ordinal) { [UrbanLang.Service] = new DocField(service, null, null) } };

    /// <summary>
    /// The place and its separator are left out when the place is empty, leaving only the date.
    /// </summary>
    static string PlaceDate(UrbanProperty p, DateTime date) =>
        (p.Place.Length > 0 ? p.Place + StringTable.GetString205() : string.Empty) + date.ToString(UrbanLang.Date, Culture);

    /// <summary>
    /// Each part is trimmed and empty parts are dropped, and the ART number gets its prefix only
    /// when it is present, so a technician with no title but an ART gives two joined parts.
    /// </summary>
    static string Technician(UrbanProperty p) => string.Join(StringTable.GetString194(), new[]
    {
        p.Technician.Trim(),
        p.TechnicianTitle.Trim(),
        p.Art.Trim().Length > 0 ? UrbanLang.Art + p.Art.Trim() : string.Empty,
    }.Where(v => v.Length > 0));

    /// <summary>
    /// The first value is the name, or the Who label when the name is empty, followed by the
    /// non-empty remaining fields.
    /// </summary>
    static string SignatureLine(UrbanSignatureLine line)
    {
        var who = line.Name.Length > 0 ? line.Name : line.Who;
        return string.Join(StringTable.GetString194(), new[] { who, line.Who, line.Document, line.Stretch, line.Reference }.Where(value => value.Length > 0));
    }
}
