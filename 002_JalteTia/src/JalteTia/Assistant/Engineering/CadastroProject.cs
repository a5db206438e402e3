/*
 * Moves a property's data into CadastroDb, either from a drawing or from a SIGEF memorial. For a
 * drawing, Values flattens the geo fields into a dictionary. People gathers owners, the
 * representative and each side's confrontante and representative from included glebas. Plan
 * matches each person and the technician against the database without writing anything. Save then
 * applies that plan, wrapping the CadProperty that PropertyOf built at planning time. The two
 * memorial savers skip the plan step: they merge owners straight into the database before saving a
 * property built from the memorial's fields and rows.
 */
using System.Globalization;
using JalteTia.Geo.Cadastro;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>Bridge between a drawing and <see cref="CadastroDb"/> — snapshots the same objects the Georreferenciador reads.</summary>
public static class CadastroProject
{
    /// <summary>
    /// Role labels are stored with each recorded use and property person, and they are half of the
    /// deduplication key in People.
    /// </summary>
    public const string RoleOwner = "proprietário";
    public const string RoleRepresentative = "representante";
    public const string RoleConfrontante = "confrontante";

    /// <summary>
    /// Save compares a planned person's Where with OriginProject, so only people tagged with it,
    /// not side people with a «confronta com» label, become the property's people.
    /// </summary>
    public const string OriginProject = "projeto";
    public const string OriginMemorial = "memorial SIGEF";

    /// <summary>
    /// Keys are compared ordinally, and ToDictionary throws if the read yields the same key twice.
    /// </summary>
    public static Dictionary<string, string> Values(Core.Model.Document d)
        => GeoPropertyData.Read(d).ToDictionary(v => v.Field.Key, v => v.Value, StringComparer.Ordinal);

    /// <summary>
    /// People registered somewhere on the drawing — the same ones the Georreferenciador
    /// recognises, which is the whole point of the crosswalk.
    /// </summary>
    public static List<(string Role, string Where, CadPerson Person)> People(Core.Model.Document d)
    {
        var values = Values(d);
        // A field absent from the drawing reads as an empty string, never null.
        string Get(string key) => values.GetValueOrDefault(key, string.Empty);

        // Project-level people are appended before side people, so the final grouping keeps their
        // OriginProject entry when the same person and role also appear on a side.
        var all = new List<(string Role, string Where, CadPerson Person)>();
        foreach (var owner in CadastroPeople.Owners(Get))
            all.Add((RoleOwner, OriginProject, owner));

        var representative = CadastroPeople.Representative(Get);
        if (representative is not null)
            all.Add((RoleRepresentative, OriginProject, representative));

        foreach (var gleba in GeoGlebas.All(d).Where(g => g.Included))
        {
            var state = gleba.State;
            for (var i = 0; i < state.Sides.Count; i++)
            {
                var side = state.Sides[i];
                // The label joins the side's own name with the state's name for side i, so a side
                // entry records where on the drawing the person was found.
                var where = $"confronta com «{side.Name}» – {state.SideName(i)}";
                var owner = CadastroPeople.SideOwner(side);
                if (owner is not null) all.Add((RoleConfrontante, where, owner));
                var representativeSide = CadastroPeople.SideRepresentative(side);
                if (representativeSide is not null) all.Add((RoleRepresentative, where, representativeSide));
            }
        }

        // One person usually appears on several sides; they are one record each.
        return all
            .GroupBy(p => (Key: PersonLabel(p.Person), Role: p.Role))
            .Select(g => g.First())
            .ToList();
    }

    // -- Drawing ---------------------------------------------------------------

    /// <summary>What opening the drawing would do to the database — computed, not executed.</summary>
    public static CadastroPlan Plan(Core.Model.Document d, string projectPath, CadastroDb db)
    {
        var people = new List<CadPersonPlan>();
        foreach (var (role, where, person) in People(d))
        {
            // A diff is computed only against a stored match; a person with no match carries an
            // empty diff and is merged later by Save.
            var stored = db.FindPersonMatch(person);
            people.Add(new CadPersonPlan(role, where, person, stored,
                stored is null ? Array.Empty<CadDiff>() : CadastroDb.Diff(stored, person)));
        }

        var values = Values(d);
        // The technician is matched by name, registration and document, with missing fields passed
        // as empty strings.
        var technician = db.FindTechnicianMatch(new CadTechnician
        {
            Name = values.GetValueOrDefault(CadastroDatabase.DataTechnicianName, string.Empty),
            Registration = values.GetValueOrDefault(CadastroDatabase.DataTechnicianRegistration, string.Empty),
            Document = values.GetValueOrDefault(CadastroDatabase.DataTechnicianDocument, string.Empty),
        });

        // TechnicianId stays null when no stored technician matches.
        return new CadastroPlan(PropertyOf(d, projectPath), people, technician?.Id);
    }

    /// <summary>
    /// Saves the plan. People already on file are not overwritten without
    /// <paramref name="accepted"/> — that conservatism is the whole of the safeguard.
    /// </summary>
    public static CadastroSaveResult Save(CadastroPlan plan, string projectPath, CadastroDb db,
        IReadOnlySet<int>? accepted = null)
    {
        int added = 0, updated = 0, kept = 0;
        var owners = new List<CadPropertyPerson>();

        // The loop index is the key into accepted, so accepted holds positions in plan.People;
        // with three people and accepted = {1}, only the second person's changes are written.
        for (var i = 0; i < plan.People.Count; i++)
        {
            var planned = plan.People[i];
            long personId;

            if (planned.Stored is null)
            {
                (personId, var created) = db.MergePerson(planned.Project);
                // MergePerson may fold the person into an existing record, in which case nothing
                // is counted as added.
                if (created) added++;
            }
            else
            {
                personId = planned.Stored.Id;
                // With accepted null, no stored person is updated; a changed but unaccepted person
                // is counted in kept and left as stored.
                if (planned.Changed && accepted?.Contains(i) == true)
                {
                    db.SavePerson(CadastroPeople.Updated(planned.Stored, planned.Project));
                    updated++;
                }
                else if (planned.Changed) kept++;
            }

            // Every planned person, side people included, is recorded as a use of this project
            // under their role.
            db.AddUse(personId, projectPath, planned.Role);
            if (planned.Where == OriginProject)
                owners.Add(new CadPropertyPerson(personId, planned.Project.Name, planned.Role));
        }

        // The with expression keeps the property captured at Plan time and only replaces its
        // people and technician.
        var property = plan.Property with { People = owners, TechnicianId = plan.TechnicianId };
        var propertyId = db.SaveProperty(property);
        return new CadastroSaveResult(propertyId, added, updated, kept, property.Name);
    }

    public static CadProperty PropertyOf(Core.Model.Document d, string projectPath)
    {
        var values = Values(d);
        string Get(string key) => values.GetValueOrDefault(key, string.Empty).Trim();

        var glebas = new List<CadGleba>();
        var vertices = new List<CadVertex>();
        var limits = new List<CadLimit>();

        foreach (var gleba in GeoGlebas.All(d).Where(g => g.Included))
        {
            var state = gleba.State;
            // Gleba area is divided by 10,000, converting square metres to hectares: 25,000
            // becomes 2.5 ha.
            glebas.Add(new CadGleba(gleba.Number, gleba.Name, gleba.Area / 10_000.0, state.Length));

            for (var i = 0; i < state.Vertices.Count; i++)
            {
                var vertex = state.Vertices[i];
                var point = vertex.Point;
                // Coordinates from the gleba state win; the point's own latitude and longitude are
                // used only when both are present.
                var geo = state.LatLong(i) ?? (point?.Latitude is { } la && point.Longitude is { } lo ? (la, lo) : null);
                // A vertex with no coordinates is skipped together with its limit, and the later
                // ones keep their i + 1 numbers, leaving a gap.
                if (geo is not (var lat, var lon)) continue;

                vertices.Add(new CadVertex(gleba.Number, i + 1, point?.Name ?? string.Empty,
                    point is null ? string.Empty : SigefCatalog.Code(point.VertexType),
                    lat, lon, point?.EllipsoidalHeight ?? point?.Elevation,
                    point?.SigmaY, point?.SigmaX, point?.SigmaZ, point?.Method ?? string.Empty));

                // Sides are indexed in step with vertices, so side i is the limit leaving vertex
                // i.
                var side = state.Sides[i];
                // The end vertex wraps around: with four vertices, limit 4 runs from vertex 4 back
                // to vertex 1.
                limits.Add(new CadLimit(gleba.Number, i + 1,
                    vertex.Name, state.Vertices[(i + 1) % state.Vertices.Count].Name,
                    state.LimitOf(i), side.Name, side.Matricula, side.Cns));
            }
        }

        var (municipality, uf) = SplitMunicipality(Get(CadastroDatabase.DataMunicipality));
        // Area sums all included glebas, while the perimeter leaves out internal ones. The name
        // falls back to the project file name when the field is blank.
        return new CadProperty
        {
            Name = Get(CadastroDatabase.DataPropertyName).Length > 0 ? Get(CadastroDatabase.DataPropertyName) : Path.GetFileNameWithoutExtension(projectPath),
            Situation = Get(CadastroDatabase.DataSituation),
            Number = Get(CadastroDatabase.DataPropertyNumber),
            Cns = Get(CadastroDatabase.DataCns),
            Registry = Get(CadastroDatabase.DataRegistry),
            Sncr = Get(CadastroDatabase.DataSncr),
            Certification = Get(CadastroDatabase.DataCertification),
            CertificationDate = Get(CadastroDatabase.DataCertificationDate),
            Municipality = municipality, Uf = uf,
            AreaHa = glebas.Sum(g => g.AreaHa),
            PerimeterM = GeoGlebas.All(d).Where(g => g.Included && !g.Internal).Sum(g => g.State.Length),
            Origin = OriginProject, Project = projectPath, SavedAt = DateTime.Now,
            Glebas = glebas, Vertices = vertices, Limits = limits,
        };
    }

    /// <summary>
    /// A municipality stored as «Cidade–UF», the way the Georreferenciador writes it.
    /// The one-character city name isn't confused with the separator, because a
    /// separator is only recognised with its state after it.
    /// </summary>
    public static (string Municipality, string Uf) SplitMunicipality(string text)
    {
        var value = text.Trim();
        var dash = value.LastIndexOf('-');
        // «Campinas-SP» has its dash at 8 and length 11, so 11 − 8 = 3 and the result is
        // («Campinas», «SP»). «Campinas - SP» leaves four characters after the dash, so it is not
        // split. A leading dash, or any semicolon in the text, also keeps the whole text as the
        // municipality with an empty UF.
        return dash > 0 && value.Length - dash == 3 && !value.Contains(';', StringComparison.Ordinal)
            ? (value[..dash].Trim(), value[(dash + 1)..].Trim().ToUpperInvariant())
            : (value, string.Empty);
    }

    // -- SIGEF memorial file (supplier analyser) -------------------------------

    /// <summary>
    /// Saves a SIGEF memorial file as a property — its people and the geometry it
    /// declares, each per parcel. Used by the supplier analyser.
    /// </summary>
    public static long SaveMemorialFile(SigefMemorialPreview preview, string pdfPath, CadastroDb db)
    {
        var file = preview.File;
        // Owner and property fields are read from the first parcel only, which requires at least
        // one parcel.
        string Get(string key) => file.Parcels[0].Get(key).Trim();

        var owners = new List<CadPropertyPerson>();
        foreach (var owner in CadastroPeople.Owners(Get))
        {
            // Owners are merged at once with no diff or acceptance step, unlike Save; each becomes
            // a property person under RoleOwner.
            var (personId, _) = db.MergePerson(owner);
            db.AddUse(personId, pdfPath, RoleOwner);
            owners.Add(new CadPropertyPerson(personId, owner.Name, RoleOwner));
        }

        var glebas = new List<CadGleba>();
        var vertices = new List<CadVertex>();
        var limits = new List<CadLimit>();
        for (var p = 0; p < file.Parcels.Count; p++)
        {
            var parcel = file.Parcels[p];
            // preview.Parcels is read by the same index as file.Parcels, so both must list the
            // parcels in the same order.
            var declared = preview.Parcels[p];
            // Parcel p becomes gleba p + 1, named «Parcela n» when no gleba name is declared. The
            // file's measured area and perimeter take precedence over the declared ones.
            glebas.Add(new CadGleba(
                p + 1,
                declared.Gleba.Length > 0 ? declared.Gleba : $"Parcela {p + 1}",
                parcel.AreaHa ?? declared.AreaHa,
                parcel.PerimeterM ?? declared.PerimeterM));

            for (var i = 0; i < parcel.Rows.Count; i++)
            {
                var row = parcel.Rows[i];
                vertices.Add(new CadVertex(p + 1, i + 1, row.Code, TypeOf(row.Code),
                    row.Lat, row.Lon, row.Alt, null, null, null, string.Empty));

                // The side is parsed from the row's confrontação text. The limit's own description
                // is left empty because the memorial rows supply none here.
                var side = SigefMemorialConfrontacao.Read(row.Confrontacao).Side;
                limits.Add(new CadLimit(p + 1, i + 1, row.Code, parcel.Rows[(i + 1) % parcel.Rows.Count].Code,
                    string.Empty, side.Name, side.Matricula, side.Cns));
            }
        }

        var (municipality, uf) = SplitMunicipality(Get(CadastroDatabase.DataMunicipality));
        // Situation becomes «SIGEF» only when the first parcel has a number. Parcel numbers «123»,
        // «», «123» and «456» join into «123 · 456».
        return db.SaveProperty(new CadProperty
        {
            Name = preview.Imovel.Length > 0 ? preview.Imovel : Path.GetFileNameWithoutExtension(pdfPath),
            Situation = Get(CadastroDatabase.DataPropertyNumber).Length > 0 ? "SIGEF" : string.Empty,
            // A memorial covers several parcels, so their numbers join into one.
            Number = string.Join(" · ", file.Parcels.Select(p => p.Get(CadastroDatabase.DataPropertyNumber).Trim()).Where(v => v.Length > 0).Distinct(StringComparer.Ordinal)),
            Cns = Get(CadastroDatabase.DataCns),
            Sncr = Get(CadastroDatabase.DataSncr),
            Certification = Get(CadastroDatabase.DataCertification),
            CertificationDate = Get(CadastroDatabase.DataCertificationDate),
            Municipality = municipality, Uf = uf,
            AreaHa = glebas.Sum(g => g.AreaHa),
            PerimeterM = glebas.Sum(g => g.PerimeterM),
            Origin = OriginMemorial, Project = pdfPath, SavedAt = DateTime.Now,
            People = owners, Glebas = glebas, Vertices = vertices, Limits = limits,
        });
    }

    public static long SaveMemorial(SigefMemorial m, string pdfPath, CadastroDb db)
    {
        // A field the memorial lacks reads as an empty string.
        string Get(string key) => m.Fields.TryGetValue(key, out var v) ? v.Trim() : string.Empty;

        var owners = new List<CadPropertyPerson>();
        foreach (var owner in CadastroPeople.Owners(Get))
        {
            var (personId, _) = db.MergePerson(owner);
            db.AddUse(personId, pdfPath, RoleOwner);
            owners.Add(new CadPropertyPerson(personId, owner.Name, RoleOwner));
        }

        var (municipality, uf) = SplitMunicipality(Get(CadastroDatabase.DataMunicipality));
        // The whole memorial becomes gleba 1, and each vertex's type is taken from its name by
        // TypeOf.
        var vertices = m.Vertices.Select((v, i) => new CadVertex(1, i + 1, v.Name, TypeOf(v.Name),
            v.Lat, v.Lon, v.Alt, null, null, null, string.Empty)).ToList();
        // Limits are built from the vertex list; with no vertices Select never runs, so the modulo
        // is never evaluated on a zero count.
        var limits = vertices.Select((v, i) => new CadLimit(1, i + 1, v.Code,
            vertices[(i + 1) % vertices.Count].Code, string.Empty, string.Empty, string.Empty, string.Empty)).ToList();

        // A missing area or perimeter is saved as 0 on both the property and its single gleba.
        return db.SaveProperty(new CadProperty
        {
            Name = Get(CadastroDatabase.DataPropertyName).Length > 0 ? Get(CadastroDatabase.DataPropertyName) : Path.GetFileNameWithoutExtension(pdfPath),
            Number = Get(CadastroDatabase.DataPropertyNumber),
            Cns = Get(CadastroDatabase.DataCns),
            Sncr = Get(CadastroDatabase.DataSncr),
            Certification = Get(CadastroDatabase.DataCertification),
            CertificationDate = Get(CadastroDatabase.DataCertificationDate),
            Municipality = municipality, Uf = uf,
            AreaHa = m.AreaHa ?? 0, PerimeterM = m.PerimeterM ?? 0,
            Origin = OriginMemorial, Project = pdfPath, SavedAt = DateTime.Now,
            People = owners,
            Glebas = new[] { new CadGleba(1, "Imóvel", m.AreaHa ?? 0, m.PerimeterM ?? 0) },
            Vertices = vertices, Limits = limits,
        });
    }

    /// <summary>A vertex kind («M», «V», «P»…) from its code, e.g. «AAAA-M-95540» → «M».</summary>
    public static string TypeOf(string code)
    {
        var parts = code.Split('-');
        // Only a three-part code with a one-character middle part yields a type, upper-cased:
        // «aaaa-m-1» gives «M», while «M-95540» gives an empty string.
        return parts.Length == 3 && parts[1].Length == 1 ? parts[1].ToUpperInvariant() : string.Empty;
    }

    /// <summary>
    /// Uses pt-BR grouping and decimal marks with four decimals: 1234.5 becomes «1.234,5000 ha».
    /// </summary>
    public static string Hectares(double ha) => ha.ToString("#,##0.0000", CultureInfo.GetCultureInfo("pt-BR")) + " ha";

    internal static string PersonLabel(CadPerson person)
    {
        var digits = CadastroText.Digits(person.Document);
        // A document with 11 or 14 digits keys the person by those digits; any other document
        // falls back to the folded name, so two people sharing that name are treated as one.
        return digits is { Length: 11 or 14 }
            ? "doc:" + digits
            : "nome:" + CadastroText.Fold(person.Name);
    }
}
