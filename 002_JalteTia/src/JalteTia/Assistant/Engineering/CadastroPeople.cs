using Localization;
using JalteTia.Geo.Cadastro;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// The OWNERS of the project, which is what matters on the
/// cadastro side. Distinct from a memorial's CONFRONTANTES:
/// those occupy a boundary and are stored per segment, but
/// they are the same cadastral persons, held once in the CDC.
/// </summary>
public static class CadastroPeople
{
    /// <summary>
    /// People are cadastral SUBJECTS: people rarely have a
    /// single address, and what a notice needs is the one that
    /// matches. The full text wins if filled in; otherwise it
    /// is assembled from the parts, which is how it is entered.
    /// </summary>
    public static string AddressText (CadPerson p)
    {
        // A filled full text is returned as is, without the complement appended.
        string full = p.Get (CadField.Address).Trim ();
        if (full is { Length: > 0 })
            return full;

        // Parts keep this fixed order and blank ones are dropped, e.g. street "Rua A", no number,
        // city "X" gives "Rua A — X".
        List<string> parts = [.. new[]
            {
                p.Get (CadField.Street), p.Get (CadField.Number),
                p.Get (CadField.District), p.Get (CadField.City),
                p.Get (CadField.State)
            }.Select (x => x.Trim ())
             .Where (x => x.Length > 0)
        ];
        // The complement always comes last, after the state, whatever order the parts were entered
        // in.
        string complement = p.Get (CadField.Complement).Trim ();
        if (complement is { Length: > 0 })
            parts.Add ("Compl: " + complement);

        return string.Join (" — ", parts);
    }

    /// <summary>
    /// Fills in the full address text from the parts, unless
    /// it was given as a field of its own.
    /// </summary>
    private static Dictionary<string, string> WithAddress (Dictionary<string, string> fields)
    {
        CadPerson person = new () { Fields = fields };
        // An address given explicitly is never overwritten; an assembled one is added only when at
        // least one part had text, so an empty person gains no empty Address key.
        if (!fields.ContainsKey (CadField.Address))
        {
            string address = AddressText (person);
            if (address is { Length: > 0 })
                fields[CadField.Address] = address;
        }
        return fields;
    }

    /// <summary>
    /// A document of fourteen digits is a CNPJ, so the person
    /// is a company.
    /// </summary>
    private static CadPerson Person (string name, string document, Dictionary<string, string> fields)
    {
        return new CadPerson
        {
            Name = name.Trim (),
            Document = document.Trim (),
            Company = CadastroText.Digits (document).Length == 14,
            Fields = fields
        };
    }

    /// <summary>
    /// The owners are held in one field, separated by semicolons.
    /// Only the first one carries the project's other fields.
    /// </summary>
    public static List<CadPerson> Owners (Func<string, string> value)
    {
        // Blank entries between semicolons and surrounding spaces are dropped, so "A; ;B" gives
        // two owners and an empty field gives none.
        string[] names = value (FieldDefinitions.Owners).Split (
            ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        List<CadPerson> result = [];
        for (int k = 0; k < names.Length; k++)
        {
            // No metadata was captured for the extra names — the
            // .urb holds one value per field — so they are rows
            // to be filled in, not invented as data.
            if (k > 0)
            {
                // Extra owners get an empty document and no fields, so Person marks them as
                // natural persons whatever they are.
                result.Add (Person (
                    names[k], string.Empty, new ()));
                continue;
            }

            Dictionary<string, string> fields = new (StringComparer.Ordinal);
            foreach ((string header, string field) in OwnerColumns)
            {
                string v = value (header).Trim ();
                if (v is { Length: > 0 })
                    fields[field] = v;
            }
            // The document is read from its own column, not from OwnerColumns, so it never lands
            // in the field dictionary.
            result.Add (Person (
                names[0], value (FieldDefinitions.OwnerDocument), WithAddress (fields)));
        }

        return result;
    }

    public static CadPerson? Representative (Func<string, string> value)
    {
        string name = value (FieldDefinitions.RepName).Trim ();
        if (name.Length == 0)
            return null;

        Dictionary<string, string> fields = new (StringComparer.Ordinal);
        foreach ((string header, string field) in RepColumns)
        {
            // Each representative column is read under the prefix, which RepresentativeValues adds
            // back on the way out, so the two stay symmetric.
            string v = value (FieldDefinitions.RepPrefix + header).Trim ();
            if (v is { Length: > 0 })
                fields[field] = v;
        }

        return Person (name, value (FieldDefinitions.RepDocument), fields);
    }

    /// <summary>
    /// The person on a segment's OTHER side.
    /// </summary>
    public static CadPerson? SideOwner (GeoSide side)
    {
        string name = ConfrontanteFields.Get (side, FieldDefinitions.Owners).Trim ();
        if (name.Length == 0)
            return null;

        Dictionary<string, string> fields = new (StringComparer.Ordinal);
        foreach ((string header, string field) in SideColumns)
        {
            string v = ConfrontanteFields.Get (side, header).Trim ();
            if (v is { Length: > 0 })
                fields[field] = v;
        }

        return Person (
            name, ConfrontanteFields.Get (side, FieldDefinitions.OwnerDocument), fields);
    }

    public static CadPerson? SideRepresentative (GeoSide side)
    {
        // Reuses Representative with the side as the source, so a side's representative follows
        // the same prefixed columns and null rule.
        return Representative (header =>
            ConfrontanteFields.Get (side, header));
    }

    public static Dictionary<string, string> OwnerValues (CadPerson p)
    {
        Dictionary<string, string> values = new (StringComparer.Ordinal)
        {
            [FieldDefinitions.Owners] = p.Name
        };
        // The document is written formatted and only when present, so a blank document never
        // clears the column.
        if (p.Document.Trim ().Length > 0)
            values[FieldDefinitions.OwnerDocument] = CadastroText.Format (p.Document);
        foreach ((string header, string field) in OwnerColumns)
        {
            string v = p.Get (field).Trim ();
            if (v is { Length: > 0 })
                values[header] = v;
        }

        // A person stored as a bare free text has no separate
        // address, but the text itself is still the address.
        bool hasAny = new[]
                {
                    CadField.Street, CadField.Number,
                    CadField.City, CadField.State, CadField.Complement
                }.Any (k => p.Get (k).Trim ().Length > 0);
        // Only when none of street, number, city, state or complement holds text does the full
        // address go into the street column; district alone does not count, so a record with just
        // a district still loses its free-text address here.
        if (!hasAny)
        {
            string address = p.Get (CadField.Address).Trim ();
            if (address is { Length: > 0 })
                values[CadField.Street] = address;
        }

        return values;
    }

    public static Dictionary<string, string> RepresentativeValues (CadPerson p)
    {
        Dictionary<string, string> values = new (StringComparer.Ordinal)
        {
            [FieldDefinitions.RepName] = p.Name
        };
        if (p.Document.Trim ().Length > 0)
            values[FieldDefinitions.RepDocument] = CadastroText.Format (p.Document);
        foreach ((string header, string field) in RepColumns)
        {
            string v = p.Get (field).Trim ();
            if (v is { Length: > 0 })
                values[FieldDefinitions.RepPrefix + header] = v;
        }
        return values;
    }

    public static Dictionary<string, string> SideValues (CadPerson p)
    {
        Dictionary<string, string> values = new (StringComparer.Ordinal)
        {
            [FieldDefinitions.Owners] = p.Name
        };
        if (p.Document.Trim ().Length > 0)
            values[FieldDefinitions.OwnerDocument] = CadastroText.Format (p.Document);
        foreach ((string header, string field) in SideColumns)
        {
            // The side's full-address column is rebuilt by AddressText rather than read as stored,
            // so a record kept only as parts still fills it; an empty result leaves the column
            // out.
            string v = field == CadField.Address ? AddressText (p) : p.Get (field).Trim ();
            if (v.Length > 0)
                values[header] = v;
        }
        return values;
    }

    /// <summary>
    /// Project data wins where it has a value; stored fields it
    /// leaves empty are kept, so editing one borrowed line can
    /// never silently omit the other fields.
    /// </summary>
    public static CadPerson Updated (CadPerson stored, CadPerson project)
    {
        // Starts from a copy of the stored fields so project fields only overwrite, never remove;
        // keys absent from the project keep their stored values.
        Dictionary<string, string> fields = new (stored.Fields, StringComparer.Ordinal);
        foreach ((string id, string value) in project.Fields)
            if (value.Trim ().Length > 0)
                fields[id] = value.Trim ();

        // A corporate record never falls back to natural
        // person even if one letter of the project row changes.
        return stored with
        {
            Name = project.Name.Trim ().Length > 0 ? project.Name.Trim () : stored.Name,
            Document = project.Document.Trim ().Length > 0 ? project.Document.Trim () : stored.Document,
            Company = stored.Company || project.Company,
            Fields = fields
        };
    }

    /// <summary>
    /// The two columns that matter in a confirmation list:
    /// WHO it is and what it has done before. Salting the name
    /// with its document is what lets "ambiguous" mean
    /// something to the user.
    /// </summary>
    public static string Describe (CadPersonHit hit)
    {
        // A missing masked document or last use adds nothing, so a bare hit shows just its name.
        string doc = hit.MaskedDocument.Length > 0 ? " · " + hit.MaskedDocument : string.Empty;
        string last = hit.LastUse is { } at
            ? $"última uso {at:dd/MM/yyyy}" +
                (hit.LastProject.Length > 0 ? " — " + Path.GetFileNameWithoutExtension (hit.LastProject) + StringTable.GetString922 () : string.Empty)
            : string.Empty;
        return hit.Name + doc + last;
    }

    /// <summary>
    /// Source column, destination field, for the project's owner.
    /// The first columns are stored under a field of another name;
    /// the rest keep their own.
    /// </summary>
    private static readonly (string Column, string Field)[] OwnerColumns =
    [
        (FieldDefinitions.Nationality, CadField.Nationality),
        (FieldDefinitions.MaritalStatus, CadField.MaritalStatus),
        (FieldDefinitions.Profession, CadField.Profession),
        (FieldDefinitions.Phone, CadField.Phone),
        (FieldDefinitions.Email, CadField.Email),

        (CadField.Zip, CadField.Zip),
        (CadField.Crea, CadField.Crea),
        (CadField.IdCard, CadField.IdCard),
        (CadField.Street, CadField.Street),
        (CadField.Number, CadField.Number),
        (CadField.District, CadField.District),
        (CadField.City, CadField.City),
        (CadField.State, CadField.State),
        (CadField.Complement, CadField.Complement),
        (CadField.Spouse, CadField.Spouse),
        (FieldDefinitions.RepName, FieldDefinitions.RepName),
        (FieldDefinitions.RepDocument, FieldDefinitions.RepDocument),
        (CadField.Share, CadField.Share),
        (CadField.Registry, CadField.Registry),
        (CadField.Title, CadField.Title),
        (CadField.Possession, CadField.Possession),
        (CadField.Notes, CadField.Notes)
    ];

    /// <summary>
    /// A segment's side keeps each field under its own name,
    /// the full address text included.
    /// </summary>
    private static readonly (string Column, string Field)[] SideColumns =
    [
        (CadField.Nationality, CadField.Nationality),
        (CadField.MaritalStatus, CadField.MaritalStatus),
        (CadField.Profession, CadField.Profession),
        (CadField.Phone, CadField.Phone),
        (CadField.Email, CadField.Email),
        (CadField.Zip, CadField.Zip),
        (CadField.Crea, CadField.Crea),
        (CadField.IdCard, CadField.IdCard),
        (CadField.Address, CadField.Address),
        (CadField.Spouse, CadField.Spouse),
        (FieldDefinitions.RepName, FieldDefinitions.RepName),
        (FieldDefinitions.RepDocument, FieldDefinitions.RepDocument),
        (CadField.Share, CadField.Share),
        (CadField.Registry, CadField.Registry),
        (CadField.Title, CadField.Title),
        (CadField.Possession, CadField.Possession),
        (CadField.Notes, CadField.Notes)
    ];

    /// <summary>
    /// The representative's fields; each column is the field
    /// under the representative prefix.
    /// </summary>
    private static readonly (string Column, string Field)[] RepColumns =
    [
        (CadField.Nationality, CadField.Nationality),
        (CadField.MaritalStatus, CadField.MaritalStatus),
        (CadField.Profession, CadField.Profession),
        (CadField.Phone, CadField.Phone),
        (CadField.Email, CadField.Email)
    ];
}
