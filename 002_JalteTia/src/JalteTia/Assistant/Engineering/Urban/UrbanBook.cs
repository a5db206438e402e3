/*
 * Keeps the per-side neighbour records of an urban property and turns its outline into lot labels,
 * a descriptive memorial and a drawn sheet. Register and Relabel run lot labelling on the outline
 * and move the item onto the polyline that labelling produces. Sides, Complete and Memorial each
 * rebuild a LotOutline from the item's polyline and walk its edges by index. Side records live in
 * two collections on UrbanProperty: Links maps a side index, written as invariant text, to a
 * record Id, and Book holds the records. SetSide, ClearSide, Has and Saved all reach records
 * through that key, so edge order must stay the same between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Editor.Lots;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering.Urban;

public static class UrbanBook
{
    /// <summary>
    /// Side indexes become Links keys through this culture, so the same index always gives the same
    /// key text.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Labels one property outline, moves the item onto the produced polyline and returns that
    /// polyline.
    /// </summary>
    public static Polyline Register(Document d, Transaction tr, ITextMeasurer measurer, AnnotationHeights heights,
        UrbanItem item, LotOutline outline, Polyline? source, Vector3d? frontHint)
    {
        // A source polyline already held by a different urban item (same handle, other Id) is
        // refused, so two items never share one entity; an item may relabel its own polyline.
        if (source is not null
            && UrbanStore.All(d).Any(f => f.Data.Id != item.Data.Id
                                          && f.Entity.Handle == source.Handle))
        {
            throw new InvalidOperationException(StringTable.PenaCadastroJaPossuiUrbano());
        }

        // A blank lot number is replaced by a StringTable placeholder label.
        string number = item.Data.LotNumber.Trim();
        // The outline is cleaned with a 0.05 tolerance before labelling; no quadra is given, and
        // frontHint is passed through as the request's FrontHint.
        LotLabelRequest request = new(outline.Cleaned(0.05), source,
            number.Length > 0 ? number : StringTable.PenaSemNumeroDeLote(), Quadra: null, FrontHint: frontHint);
        // Labelling runs on a one-element batch, so index 0 holds this request's result; lot
        // settings and streets come from the same document's REURB data.
        LotLabelResult produced = LotLabeling.Label(d, tr, measurer, [request],
            ReurbOps.LotSettings(d, heights, null), ReurbStore.Streets(d))[0];

        // The item is fetched again by Id after labelling, falling back to the passed object, so
        // the move acts on the stored instance when one exists.
        UrbanItem current = UrbanStore.ById(d, item.Data.Id) ?? item;
        UrbanStore.MoveToPolyline(tr, current, produced.Lot);
        return produced.Lot;
    }

    public static void Relabel(Document d, Transaction tr, ITextMeasurer measurer, AnnotationHeights heights, UrbanItem item)
    {
        Polyline? polyline = item.Outline;
        // Items with parts are skipped, as are polylines that form no outline within 0.01 or have
        // no vertices.
        if (polyline is null || item.Data.Parts.Count > 0) return;
        LotOutline? outline = LotOutline.FromPolyline(polyline, closeTolerance: 0.01);
        if (outline is null || outline.Count == 0) return;

        // The first edge's midpoint serves as the front hint, and the item's own polyline as
        // source, which the ownership check in Register allows.
        Register(d, tr, measurer, heights, item, outline, polyline,
            outline.Edges()[0].Mid);
    }

    /// <summary>
    /// Returns the first capture group of a StringTable pattern matched case-insensitively against
    /// the trimmed name, or null when it does not match.
    /// </summary>
    public static string? NumberInName(string name)
    {
        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(name.Trim(), StringTable.APenaPChaveDigitosFinsDoNome(),
            System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Builds one ReurbSide per outline edge, in edge order, taking the neighbour from the first
    /// source that has one: a saved record, the property's street for side 0, a street touching
    /// that edge, or another urban item touching the edge midpoint. A side with none of these keeps
    /// an empty neighbour and Missing status.
    /// </summary>
    public static List<ReurbSide> Sides(Document d, UrbanItem item)
    {
        Polyline? polyline = item.Outline;
        LotOutline? outline = polyline is not null ? LotOutline.FromPolyline(polyline, closeTolerance: 0.01) : null;
        // Without a usable outline there are no sides, so callers get an empty list, not null.
        if (outline is null)
            return new List<ReurbSide>();

        IReadOnlyList<LotEdge> edges = outline.Edges();
        List<ReurbSide> built = new(edges.Count);

        IReadOnlyDictionary<int, UrbanStreetTouch> streets = UrbanStreets.Of(d, outline);
        // Only other items that have an outline are kept, so Touches is never handed a null
        // outline.
        List<UrbanItem> others = UrbanStore.All(d).Where(f => f.Data.Id != item.Data.Id && f.Outline is not null).ToList();
        // Reach is the larger of 0.05 m in drawing units and 0.4% of the square root of the area.
        // Example: at 1 unit per metre and area 10,000 the terms are 0.05 and 0.4, so reach is
        // 0.4. The 1e-9 floor keeps the square root defined for zero area.
        double reach = System.Math.Max(0.05 / ReurbContext.Of(d).MetersPerUnit, System.Math.Sqrt(System.Math.Max(outline.Area, 1e-9)) * 0.004);
        for (int index = 0; index < edges.Count; index++)
        {
            string name = LotSides.Name(index, edges.Count);
            (string Neighbor, ReurbSideStatus Status, string Id, bool Name) saved = Saved(item.Data, index);
            string neighbor = saved.Neighbor;
            ReurbSideStatus status = saved.Status;
            string id = saved.Id;
            bool nameIsPerson = saved.Name;

            // A street replaces only a Missing side; a saved record or the side-0 street wins over
            // it. Street names get the flag set to true, while item titles below get false.
            if (status == ReurbSideStatus.Missing && streets.TryGetValue(index, out UrbanStreetTouch street))
            {
                string streetName = street.Name;
                nameIsPerson = true;
                status = ReurbSideStatus.Auto;
                neighbor = streetName;
            }

            if (status == ReurbSideStatus.Missing)
            {
                // The first other item whose boundary lies within reach of the edge midpoint wins,
                // so list order settles ties.
                UrbanItem? neighboring = others.FirstOrDefault(f => Touches(f.Outline!, edges[index].Mid, reach));
                if (neighboring is not null)
                {
                    string title = neighboring.Data.Title;
                    nameIsPerson = false;
                    status = ReurbSideStatus.Auto;
                    neighbor = title;
                }
            }

            // The neighbour text fills both name slots, and the present flag is true whenever it
            // is non-empty.
            built.Add(new ReurbSide(index, name, edges[index], neighbor, neighbor, neighbor.Length > 0, nameIsPerson, status, id, StringTable.ViaFeicao()));
        }

        return built;
    }

    /// <summary>
    /// Counts the sides ReurbMissing reports as missing; an empty list gives zero.
    /// </summary>
    public static int Missing(IReadOnlyList<ReurbSide> sides)
    {
        return sides.Count(f => ReurbMissing.IsMissing(f));
    }

    /// <summary>
    /// Replaces the record linked to a side with a new one built from the given fields. The old
    /// record leaves Book only when no other side links to its Id, so a record shared by several
    /// sides survives for the rest.
    /// </summary>
    public static void SetSide(UrbanProperty data, int index, string kind, string name, string registration, string address, string consent)
    {
        string key = index.ToString(Culture);
        // The count includes this side's own link, so a count of one or less means no other side
        // uses the record.
        if (data.Links.TryGetValue(key, out UrbanSideLink current) && data.Links.Values.Count(f => f.Id == current.Id) <= 1)
            data.Book.RemoveAll(f => f.Id == current.Id);

        // Stored fields are trimmed, while Sentence receives the raw name and registration and
        // trims them itself.
        ReurbConfrontant person = new()
        {
            Kind = kind,
            Name = name.Trim(),
            Registration = registration.Trim(),
            Address = address.Trim(),
            Phrase = Sentence(kind, name, registration)
        };

        data.Book.Add(person);
        // Consent is stored as signed only when the caller passed the signed value and the kind is
        // not KindState; any other input, unknown text included, becomes pending.
        data.Links[key] = new UrbanSideLink
        {
            Id = person.Id,
            Consent = kind != StringTable.KindState() && consent == StringTable.ConsentSigned()
                ? StringTable.ConsentSigned() : StringTable.ConsentPending()
        };
    }

    /// <summary>
    /// Unlinks a side and drops its record once no side points to it; returns false and changes
    /// nothing when the side had no link.
    /// </summary>
    public static bool ClearSide(UrbanProperty data, int index)
    {
        string key = index.ToString(Culture);
        if (!data.Links.TryGetValue(key, out UrbanSideLink? current)) return false;
        data.Links.Remove(key);
        // Checked after the removal, so this side's own link no longer counts.
        if (data.Links.Values.All(f => f.Id != current.Id))
            data.Book.RemoveAll(f => f.Id == current.Id);
        return true;
    }

    /// <summary>
    /// Fills only sides without a usable record and returns how many it filled. A touching urban
    /// item comes first and is entered with the GetString40 kind and pending consent; otherwise a
    /// suggestion for the edge is used.
    /// </summary>
    public static int Complete(Document d, UrbanItem item)
    {
        Polyline? polyline = item.Outline;
        LotOutline? outline = polyline is not null ? LotOutline.FromPolyline(polyline, closeTolerance: 0.01) : null;
        if (polyline is null || outline is null)
            return 0;

        int filled = 0;
        IReadOnlyList<LotEdge> edges = outline.Edges();
        List<UrbanItem> others = UrbanStore.All(d).Where(f => f.Data.Id != item.Data.Id && f.Outline is not null).ToList();
        // Suggested names equal to any urban item's lot number, this item's included, or to the
        // no-number placeholder are rejected, ignoring case.
        HashSet<string> taken = UrbanStore.All(d).Select(f => f.Data.LotNumber.Trim()).Append(StringTable.PenaSemNumeroDeLote()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        double reach = System.Math.Max(0.05 / ReurbContext.Of(d).MetersPerUnit, System.Math.Sqrt(System.Math.Max(outline.Area, 1e-9)) * 0.004);
        for (int index = 0; index < edges.Count; index++)
        {
            // Has needs a non-blank phrase or name, so a side linked to an empty record is
            // overwritten.
            if (Has(item.Data, index))
                continue;
            UrbanItem? neighbor = others.FirstOrDefault(f => Touches(f.Outline!, edges[index].Mid, reach));
            if (neighbor is not null)
            {
                SetSide(item.Data, index, StringTable.GetString40(), neighbor.Data.Title, neighbor.Data.Registration, neighbor.Data.Address, StringTable.ConsentPending());
                filled++;
                continue;
            }

            // Blank or taken suggestions are skipped and not counted.
            ReurbConfrontant? suggestion = ReurbConfrontantSuggest.ForSide(d, edges[index], 1, polyline.Handle);
            if (suggestion is null || suggestion.Name.Trim().Length == 0 || taken.Contains(suggestion.Name.Trim())) continue;
            // Suggested kinds fold onto four kinds: KindState, GetString32 and KindPublicBody
            // become KindState, abandoned road and occupant stay, and anything else becomes
            // GetString40.
            string kind = suggestion.Kind == StringTable.KindState() || suggestion.Kind == StringTable.GetString32() || suggestion.Kind == StringTable.KindPublicBody() ? StringTable.KindState()
                : suggestion.Kind == StringTable.KindAbandonedRoad() ? StringTable.KindAbandonedRoad()
                : suggestion.Kind == StringTable.KindOccupant() ? StringTable.KindOccupant() : StringTable.GetString40();
            SetSide(item.Data, index, kind, suggestion.Name, suggestion.Registration, suggestion.Address, StringTable.ConsentPending());
            filled++;
        }

        return filled;
    }

    /// <summary>
    /// True when the point lies within reach of any boundary segment of the polyline's outline; a
    /// polyline that forms no outline never touches.
    /// </summary>
    private static bool Touches(Polyline polyline, Vector3d point, double reach)
    {
        LotOutline? outline = LotOutline.FromPolyline(polyline, closeTolerance: 0.01);
        if (outline is null)
            return false;
        // The modulo pairs the last densified point with the first, so the closing segment is
        // tested too.
        List<Vector3d> boundary = outline.Densify(0.01);
        for (int index = 0; index < boundary.Count; index++)
        {
            if (LotGeometry.DistanceToSegment(point, boundary[index], boundary[(index + 1) % boundary.Count]) <= reach)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Builds an item's memorial: vertices, courses, area and perimeter come from the outline
    /// scaled by the document's metres per unit, neighbour names from Sides, identification lines
    /// from the property fields. Returns null without an outline.
    /// </summary>
    public static ReurbMemorialData? Memorial(Document d, UrbanItem item)
    {
        Polyline? polyline = item.Outline;
        LotOutline? outline = polyline is not null ? LotOutline.FromPolyline(polyline, closeTolerance: 0.01) : null;
        if (outline is null)
            return null;

        ReurbContext context = ReurbContext.Of(d);
        List<ReurbSide> sides = Sides(d, item);
        List<ReurbVertex> positions = ReurbMemorial.VerticesOf(outline, context.MetersPerUnit, StringTable.VerticeTale());
        // Course indexes past the side list fall back to the generated side name and a StringTable
        // no-neighbour text; blank neighbours get that same text.
        List<ReurbCourse> courses = ReurbMemorial.CoursesOf(outline, context.MetersPerUnit,
            index => index < sides.Count ? sides[index].Name : LotSides.Name(index, outline.Count),
            index => index < sides.Count && sides[index].Neighbor.Trim().Length > 0 ? sides[index].Neighbor.Trim() : StringTable.SemConfrontante());
        double area = context.SquareMeters(outline.Area);
        double perimeter = context.Meters(outline.Perimeter);
        UrbanProperty parcel = item.Data;
        // The datum label is the first side's neighbour, or else the property's street.
        string datumLabel = sides.Count > 0 && sides[0].Neighbor.Trim().Length > 0 ? sides[0].Neighbor.Trim() : parcel.Street.Trim();
        string system = parcel.CoordinateSystem.Trim().Length > 0 ? parcel.CoordinateSystem.Trim() : StringTable.SistemaRepresentativo();

        GeoLocation? representation;
        JalteTia.Geo.Projections.CoordinateSystem resolved;
        // Only the representative system text is replaced: when the document's geo setting
        // resolves to a projected system, its name is used with one StringTable substring swapped
        // for another; a geographic or unresolved system keeps the representative text.
        if (system == StringTable.SistemaRepresentativo())
        {
            representation = d.Settings.Geo;
            if (representation is not null)
            {
                resolved = JalteTia.Geo.Projections.CoordinateSystems.Resolve(representation);
                if (resolved is not null && !resolved.IsGeographic)
                    system = resolved.Name.Replace(StringTable.SistemaUtm(), StringTable.SistemaUtmApenasNaC(), System.StringComparison.Ordinal);
            }
        }

        List<string> identification =
        [
            StringTable.APenaTitulo() + parcel.Title,
            StringTable.PenaLocal() + (parcel.Place.Length > 0 ? parcel.Place : StringTable.PenaALocalidade()),
            StringTable.PenaServico() + UrbanServices.Label(parcel.Service)
        ];
        // Address, registration, inscription and applicant lines appear only when non-blank, and
        // the applicant line also needs PeopleLocked unset; the area and perimeter line always
        // comes last.
        if (parcel.Address.Trim().Length > 0)
            identification.Add(StringTable.LabelEndereco() + parcel.Address.Trim());
        if (parcel.Registration.Trim().Length > 0)
            identification.Add(StringTable.LabelNumeroDoImoveL() + parcel.RegistrationLabel + StringTable.PenaMatriculaM() + parcel.Registration.Trim());
        if (parcel.Inscription.Trim().Length > 0)
            identification.Add(StringTable.LabelIpuacD() + parcel.Inscription.Trim());
        if (!parcel.PeopleLocked && parcel.Applicant.Name.Trim().Length > 0)
            identification.Add(StringTable.LabelNumeroDoImoveL() + UrbanServices.ApplicantRole(parcel.Service) + StringTable.PenaMatriculaM() + parcel.Applicant.Name.Trim());
        identification.Add(StringTable.LabelArea() + ReurbMemorial.Meters(area) + StringTable.LabelArea2() + ReurbMemorial.Meters(perimeter) + StringTable.PenaM());

        // Copied into a new list so the service note and deed rows can be appended.
        List<string> description = new(ReurbMemorial.Describe(positions, courses, area, perimeter, system, datumLabel, true));
        description.Add(Note(parcel.Service));

        ReurbMemorialData memorial = new()
        {
            Title = Title(parcel.Service),
            Subject = parcel.Title,
            Identification = identification,
            Vertices = positions,
            Courses = courses,
            Area = area,
            Perimeter = perimeter,
            System = system,
            Description = description,
            Place = parcel.Place
        };

        // For a dismemberment service with a deed, rows comparing deed and measured values are
        // appended to the description, followed by a warning when UrbanDeed.Warns flags them.
        if (parcel.Service == StringTable.ServiceDismemberment() && parcel.Deed is not null)
        {
            IReadOnlyList<UrbanCompareRow> rows = UrbanDeed.Compare(parcel, memorial);
            if (rows.Count > 0)
            {
                description.Add(StringTable.PenaNaCaderneta());
                foreach (UrbanCompareRow row in rows)
                    description.Add($"{row.Label}{StringTable.PenaCaderneta()}{row.Deed}{StringTable.PenaMedido()}{row.Measured}{StringTable.PenaDiferenca()}{row.Difference}{StringTable.GetString165()}");
                if (UrbanDeed.Warns(rows))
                    description.Add(StringTable.PenaAtencao() + UrbanDeed.Warning(parcel));
            }
        }

        return memorial;
    }

    /// <summary>
    /// Title, PlanTitle and Note each pick one of three StringTable texts: dismemberment,
    /// condominium, or any other service.
    /// </summary>
    public static string Title(string service) => service == StringTable.ServiceDismemberment() ? StringTable.APenaTTULODeTrNsferNCIA() : service == StringTable.ServiceCondominium() ? StringTable.APenaTTULODeR() : StringTable.APenaTTULODeConcess();

    public static string PlanTitle(string service) => service == StringTable.ServiceDismemberment() ? StringTable.APenaLOTEMENTOLOTEAMENTO() : service == StringTable.ServiceCondominium() ? StringTable.APenaLOTECONDOMNIOLOTEAMENTO() : StringTable.PenaLOTEUSUCAPIDO();

    public static string Note(string service) => service == StringTable.ServiceDismemberment() ? StringTable.APenaSEGUNDOOARTDaLEIFEDERALNDeM() : service == StringTable.ServiceCondominium() ? StringTable.APenaSEGUNDOOARTDOUSOExclusivoM() : StringTable.APenaAREAOBJETODEPOSSEEXCLUSIVANASsentendoasAASSEMeSDOSATTDA();

    /// <summary>
    /// A side counts as filled when its link points to a Book record with a non-blank phrase or
    /// name.
    /// </summary>
    private static bool Has(UrbanProperty data, int index)
    {
        return data.Links.TryGetValue(index.ToString(Culture), out UrbanSideLink link)
            && data.Book.Any(f => f.Id == link.Id && (f.Phrase.Trim().Length > 0 || f.Name.Trim().Length > 0));
    }

    /// <summary>
    /// An edited record gives its phrase, else its name, with Edited status and the flag set only
    /// for KindState; failing that, side 0 falls back to the street as Auto; otherwise the side is
    /// Missing with an empty name.
    /// </summary>
    private static (string Neighbor, ReurbSideStatus Status, string Id, bool Name) Saved(UrbanProperty data, int index)
    {
        string key = index.ToString(Culture);
        if (data.Links.TryGetValue(key, out UrbanSideLink link))
        {
            ReurbConfrontant? person = data.Book.FirstOrDefault(f => f.Id == link.Id);
            if (person is not null)
            {
                string name = person.Phrase.Trim().Length > 0 ? person.Phrase.Trim() : person.Name.Trim();
                if (name.Length > 0)
                    return (name, ReurbSideStatus.Edited, person.Id, person.Kind == StringTable.KindState());
            }
        }

        if (index == 0 && data.Street.Trim().Length > 0)
            return (data.Street.Trim(), ReurbSideStatus.Auto, (string?)null, true);

        return (string.Empty, ReurbSideStatus.Missing, (string?)null, false);
    }

    /// <summary>
    /// Empty when name and registration are both blank. Otherwise KindState gives the name alone,
    /// an abandoned road gives the registration phrase or a fixed text, KindWithoutRegistration
    /// appends a fixed suffix, and other kinds append the registration text only when one is given.
    /// </summary>
    private static string Sentence(string kind, string name, string registration)
    {
        string person = name.Trim();
        string matricula = registration.Trim();
        if (person.Length == 0 && matricula.Length == 0)
            return string.Empty;
        return kind switch
        {
            _ when kind == StringTable.KindState() => person,
            _ when kind == StringTable.KindAbandonedRoad() => matricula.Length > 0 ? StringTable.PhraseRoadRegistration() + matricula : StringTable.PenaMaisUmARUAOUCAMINHONAO(),
            _ when kind == StringTable.KindWithoutRegistration() => person + StringTable.PenaQueNoMEDEUMARegistro(),
            _ => person + (matricula.Length > 0 ? StringTable.PenaRegistradaSobrEMATRICULAm() + matricula : string.Empty)
        };
    }

    /// <summary>The page of the split cadastre sheet (A3 landscape, the lot sheet), in points.</summary>
    public static double SheetWidth => ReurbPlans.LotPage.Width;

    /// <summary>See <see cref="SheetWidth"/>.</summary>
    public static double SheetHeight => ReurbPlans.LotPage.Height;

    /// <summary>
    /// The split cadastre sheet: under a title band, the property's outline fitted to <paramref name="area"/>,
    /// its parts (the fractions of the split) outlined and named with their areas, and the neighbours seen
    /// around it in grey. Outlines are drawn <paramref name="lineMm"/> wide, the property's twice as wide.
    /// </summary>
    public static void DrawOutline(SKCanvas c, UrbanScene s, SKRect area, string title, float lineMm)
    {
        // Every size below is millimetres converted to page points through ReurbPlans.Mm.
        float mm = ReurbPlans.Mm(1);
        using (var white = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White })
            c.DrawRect(area, white);
        using var pen = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = lineMm * mm };
        c.DrawRect(area, pen);
        // Falls back to the default typeface when Arial is not found.
        using var typeface = SKTypeface.FromFamilyName("Arial") ?? SKTypeface.Default;
        using var ink = new SKPaint { IsAntialias = true, Color = SKColors.Black, Typeface = typeface, TextSize = 5 * mm, TextAlign = SKTextAlign.Center };
        // The band spans the area less 5 mm margins and is 8 mm tall; the title baseline sits 1.8
        // mm below its middle.
        var band = new SKRect(area.Left + 5 * mm, area.Top + 5 * mm, area.Right - 5 * mm, area.Top + 13 * mm);
        c.DrawRect(band, pen);
        c.DrawText(title, band.MidX, band.MidY + 1.8f * mm, ink);

        var plot = new SKRect(area.Left + 10 * mm, band.Bottom + 5 * mm, area.Right - 10 * mm, area.Bottom - 10 * mm);
        // The fit uses the property and its parts only; neighbours are not measured, so any that
        // reach past the plot are cut off by the clip.
        var own = s.Outline.Vertices.Concat(s.Parts.SelectMany(p => p.Outline.Vertices)).ToList();
        // With fewer than three points or no room for a plot, only the frame and title are drawn.
        if (own.Count < 3 || plot.Width <= 0 || plot.Height <= 0) return;
        double minX = own.Min(v => v.X), maxX = own.Max(v => v.X), minY = own.Min(v => v.Y), maxY = own.Max(v => v.Y);
        // The property fills nine tenths of the plot, centred; y grows upward in the drawing and downward on the page.
        double k = 0.9 * Math.Min(plot.Width / Math.Max(maxX - minX, 1e-9), plot.Height / Math.Max(maxY - minY, 1e-9));
        // Example for k: an extent of 20 by 40 in a 200 by 100 pt plot gives 0.9 × min(10, 2.5) =
        // 2.25 points per unit.
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        SKPoint At(Vector3d v) => new((float)(plot.MidX + (v.X - cx) * k), (float)(plot.MidY - (v.Y - cy) * k));
        SKPath PathOf(LotOutline o)
        {
            var path = new SKPath();
            path.AddPoly([.. o.Vertices.Select(At)], true);
            return path;
        }

        // Restore at the end removes the plot clip from later drawing on the canvas.
        c.Save();
        c.ClipRect(plot);
        using (var grey = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Gray, StrokeWidth = lineMm * mm })
            foreach (var neighbour in s.Neighbors)
            {
                using var path = PathOf(neighbour.Outline);
                c.DrawPath(path, grey);
            }
        using var small = new SKPaint { IsAntialias = true, Color = SKColors.Black, Typeface = typeface, TextSize = 3 * mm, TextAlign = SKTextAlign.Center };
        foreach (var part in s.Parts)
        {
            using (var path = PathOf(part.Outline)) c.DrawPath(path, pen);
            // Part labels sit at the average of the part's vertices, with the area 4 mm below the
            // name in pt-BR number format.
            var mid = At(new Vector3d(part.Outline.Vertices.Average(v => v.X), part.Outline.Vertices.Average(v => v.Y), 0));
            c.DrawText(part.Name, mid.X, mid.Y, small);
            c.DrawText(part.Area.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")) + " m²", mid.X, mid.Y + 4 * mm, small);
        }
        // The property outline is drawn last, at twice the line width, so it lies over parts and
        // neighbours.
        using (var bold = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = SKColors.Black, StrokeWidth = 2 * lineMm * mm })
        using (var path = PathOf(s.Outline))
            c.DrawPath(path, bold);
        c.Restore();
    }
}
