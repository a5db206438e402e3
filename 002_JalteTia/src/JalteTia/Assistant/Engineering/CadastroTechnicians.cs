using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Cadastro;
using JalteTia.Geo.Points;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// The technician profile (<see cref="CadTechnician"/>) against the project that
/// points it out (scenario 10.5): the geo properties carry it, the vertices carry
/// its credential, and this is the one cross-section of the two sides — applying
/// a record to the open document, reading the record back out of one, migrating
/// the legacy JSON profile into the database once (scenario 10.10), and exporting
/// a subset as the portable richer format. Pure asks for tests; the commands are
/// the screen around them.
/// </summary>
public static class CadastroTechnicians
{
    /// <summary>The name of the undo step a profile application records — one command, many fields (scenario 10.5).</summary>
    public const string UndoName = "TECNICOS";

    /// <summary>The flag the one-off migration leaves in the database's metadata, so it runs once.</summary>
    public const string MigratedMeta = "tecnico_perfil_migrado";

    /// <summary>
    /// Every key a technician fills: the named ones (<see cref="From"/>), then
    /// the additional fields (<see cref="AdditionalFields"/>).
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } =
    [
        Chave.Tecnico, Chave.Formacao, Chave.Conselho, Chave.TipoResponsa, Chave.Registro,
        Chave.Credencial, Chave.Documento, Chave.Empresa, Chave.Cnpj, Chave.Contato, Chave.EnderecoEmpresa, Chave.Email,
    ];

    /// <summary>
    /// The legends are the keys inside CadTechnician's free-form fields; From and Values must both
    /// use this table so a round trip keeps them.
    /// </summary>
    private static readonly (string Key, string Legend)[] AdditionalFields =
    {
        (Chave.Empresa, "EMPRESA"), (Chave.Cnpj, "CNPJ"), (Chave.Contato, "CONTATO"),
        (Chave.EnderecoEmpresa, "ENDEREÇO"), (Chave.Email, "E-MAIL"),
    };

    /// <summary>
    /// The profile flattened to geo-property values — every item, with the fixed
    /// key <see cref="Chave.Tecnico"/> first (<see cref="GeoPropertyPolicy"/>
    /// finds what to update by it). The responsibility number
    /// (<see cref="Chave.NumeroResponsa"/>) is added only when the project has
    /// none of its own yet and the profile has one to put there.
    /// </summary>
    public static List<(string Key, string Value)> Values(CadTechnician t, string currentArt = "")
    {
        // Chave.Tecnico has to stay first: GeoPropertyPolicy finds what to update by it.
        var values = new List<(string, string)>
        {
            (Chave.Tecnico, t.Name.Trim()),
            (Chave.Formacao, t.Formation.Trim()),
            (Chave.Conselho, t.Council.Trim()),
            (Chave.TipoResponsa, t.ResponsibilityKind.Trim()),
            (Chave.Registro, t.Registration.Trim()),
            (Chave.Credencial, t.Credential.Trim().ToUpperInvariant()),
            (Chave.Documento, t.Document.Trim().Length > 0 ? CadastroText.Format(t.Document) : string.Empty),
        };
        values.AddRange(AdditionalFields.Select(p => (p.Key, t.Get(p.Legend).Trim())));
        // The responsibility number is offered only when the project has none, so an ART already
        // on the drawing is never overwritten by the profile's.
        if (currentArt.Trim().Length == 0 && t.ResponsibilityNumber.Trim().Length > 0)
            values.Add((Chave.NumeroResponsa, t.ResponsibilityNumber.Trim()));
        return values;
    }

    /// <summary>The technician a value map carries — by its name; null when it has none.</summary>
    public static CadTechnician From(Func<string, string> value)
    {
        var name = value(Chave.Tecnico).Trim();
        if (name.Length == 0)
            return null;

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, legend) in AdditionalFields)
        {
            var v = value(key).Trim();
            // Blank additional fields are left out of the dictionary rather than kept as empty
            // strings.
            if (v is { Length: > 0 })
                fields[legend] = v;
        }
        return new CadTechnician
        {
            Name = name,
            Document = value(Chave.Documento).Trim(),
            Fields = fields,
            Formation = value(Chave.Formacao).Trim(),
            Council = value(Chave.Conselho).Trim(),
            Registration = value(Chave.Registro).Trim(),
            Credential = value(Chave.Credencial).Trim().ToUpperInvariant(),
            ResponsibilityKind = value(Chave.TipoResponsa).Trim(),
        };
    }

    /// <summary>The technician a legacy JSON profile names (scenario 10.10) — null when it names none.</summary>
    public static CadTechnician FromProfile(IReadOnlyDictionary<string, string> profile)
        => profile is not null
            ? From(k =>
            {
                // A key with no field definition, or no tag, reads as empty rather than failing,
                // so a profile with partial data still yields a technician.
                var key = GeoPropertyData.Field(k)?.Tag;
                return key is null ? string.Empty : profile.GetValueOrDefault(key, string.Empty);
            })
            : null;

    /// <summary>The technician the open document's properties name — null on a document with none.</summary>
    public static CadTechnician FromProject(Document d)
    {
        var datos = GeoPropertyData.Read(d);
        return From(k => datos.FirstOrDefault(p => p.Field.Key == k)?.Value ?? string.Empty);
    }

    /// <summary>The database technician matching the open project's — null on a clean drawing, and when nothing recognises them.</summary>
    public static CadTechnician Current(Document d, CadastroDb db)
    {
        var t = FromProject(d);
        // Nothing is looked up when the database file does not exist, so a clean install never
        // gets opened here.
        return t is null || !db.Exists ? null : db.FindTechnicianMatch(t);
    }

    /// <summary>
    /// Bring a legacy per-user profile into the database, once (scenario 10.10):
    /// imported as the database's default technician when it brings a name and
    /// the database has no technician yet — and the flag closes the door on
    /// running a second time. Returns what happened for the status line, null
    /// when the flag was already there or nothing was imported.
    /// </summary>
    public static string Migrate(CadastroDb db, IReadOnlyDictionary<string, string> profile)
    {
        var t = FromProfile(profile);
        // A profile with no name returns before the flag is set, so the migration can still run
        // later; once the flag is there it never runs again.
        if (t is null || (db.Exists && db.GetMeta(MigratedMeta) is not null))
            return null;

        string nota = null;
        // An existing technician wins: the profile is not imported, but the flag below is still
        // set so the question is not asked again.
        if (db.Technicians().Count == 0)
        {
            db.SaveTechnician(t with { IsDefault = true });
            nota = $"Perfil migrado para o cadastro: {t.Name} (predefinido)";
        }
        // The flag holds the migration time in round-trip format; only its presence is checked.
        db.SetMeta(MigratedMeta, DateTime.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        return nota;
    }

    /// <summary>
    /// The vertices a credential change renames: the named shape (<see cref="SigefCatalog"/>)
    /// with another credential. A vertex whose new name is already taken is left
    /// as it is, with the collision worded into <paramref name="notes"/>.
    /// Vertices with no parseable identification stay as they are.
    /// </summary>
    public static List<VertexRename> CredentialRenames(Document d, string credential, List<string> notes = null)
    {
        var to = credential.Trim().ToUpperInvariant();
        var renames = new List<VertexRename>();
        if (!SigefCatalog.IsCredential(to))
            return renames;

        // The set of taken names grows as renames are planned, so two vertices that would compose
        // to the same new name never both get it; the later one is reported.
        var taken = PointSurvey.Names(d);
        foreach (var (insert, p) in PointSurvey.Points(d))
        {
            var code = SigefCatalog.ParseCode(p.Name);
            // Names that do not parse, and vertices already under this credential, are skipped, so
            // running the rename twice changes nothing the second time.
            if (code is null || string.Equals(code.Credential, to, StringComparison.OrdinalIgnoreCase))
                continue;

            var renamed = SigefCatalog.ComposeId(to, code.Type, code.Number, code.Digits, code.Separator);
            if (taken.Contains(renamed))
            {
                notes?.Add($"{p.Name} não foi renomeado: já existe a identificação {renamed} neste arquivo.");
                continue;
            }

            taken.Add(renamed);
            renames.Add(new VertexRename(insert, p.Name, renamed, code.Type));
        }
        return renames;
    }

    /// <summary>
    /// Apply a technician to the open project: write the missing/changed fields
    /// (<see cref="GeoPropertyPolicy"/>'s rule — never destroy), and optionally
    /// rename the vertices to the technician's credential. Missing boundaries etc.
    /// are reported for the interaction to say plainly.
    /// </summary>
    public static TechnicianApplied Apply(EditorSession s, Transaction tr, CadTechnician t, bool renameVertices)
    {
        var d = s.Document;
        var currentArt = GeoPropertyData.Read(d).FirstOrDefault(p => p.Field.Key == Chave.NumeroResponsa)?.Value ?? string.Empty;
        var (changed, errors) = GeoPropertyData.Write(s, tr, Values(t, currentArt));

        var notes = new List<string>();
        var renames = new List<VertexRename>();
        // A blank credential skips renaming entirely, even when renaming was asked for.
        if (renameVertices && t.Credential.Trim().Length > 0)
            renames = RenameVertices(s, tr, t.Credential, notes);

        return new TechnicianApplied(changed, errors, renames, notes);
    }

    /// <summary>
    /// Rename the project's named vertices to a credential — and, because the
    /// numbering method's template carries the credential token, regenerate every
    /// boundary's numbers at once (scenario 10.5: "regenerar os numerados" must
    /// follow the credential change, not leave the old one behind).
    /// </summary>
    public static List<VertexRename> RenameVertices(EditorSession s, Transaction tr, string credential, List<string> notes = null)
    {
        var d = s.Document;
        var to = credential.Trim().ToUpperInvariant();
        var renames = CredentialRenames(d, to, notes);
        // No point edit is recorded when nothing was renamed; the numbering below still runs for
        // every boundary.
        if (renames.Count > 0)
            PointSurvey.Update(s, tr, [.. renames.Select(r => new PointEdit(r.Insert, r.To))], false);

        foreach (var g in GeoGlebas.All(d))
        {
            // The perimeter read from the drawing takes precedence; the boundary's own state is
            // the fallback when the read returns null.
            var state = GeoPerimeter.Read(d, g.Polyline) ?? g.State;
            // Padding 4 and the model's default separator stand in only where the boundary's
            // settings leave them unset.
            GeoPerimeter.SetNumbering(s, tr, state, to, state.Settings.Padding ?? 4, state.Settings.Separator ?? SigefModel.Default.Vertex.SepField);
        }
        return renames;
    }

    /// <summary>One line for a technician chosen from the register — for confirmations and the chrome's picker.</summary>
    public static string Line(CadTechnician t)
    {
        var parts = new List<string> { t.Name };
        // Council and registration share one part; an empty one is trimmed away instead of leaving
        // a stray space.
        if (t.Council.Length > 0 || t.Registration.Length > 0)
            parts.Add((t.Council + " " + t.Registration).Trim());
        if (t.Credential.Length > 0)
            parts.Add("credencial " + t.Credential);
        return string.Join(" · ", parts) + (t.IsDefault ? " — predefinido" : string.Empty);
    }

    /// <summary>
    /// Write the given technicians to a password-protected portable file.
    /// Fresh ids on the way out, so a subset exports as self-contained.
    /// </summary>
    public static void ExportFile(IEnumerable<CadTechnician> technicians, string path, string password)
    {
        // A fresh GUID folder per export, so two exports never share a staging database.
        var dir = Path.Combine(Path.GetTempPath(), "JalteTia-Cadastro", "tecnicos-" + Guid.NewGuid().ToString("N"));
        try
        {
            var source = new CadastroDb(Path.Combine(dir, "origem.cadastro.db"));
            foreach (var t in technicians)
                source.SaveTechnician(t with { Id = 0 });
            CadastroTransfer.ExportFile(source, path, password);
        }
        finally
        {
            // SQLite pooling can keep the staging file open; clearing the pools first is what lets
            // the folder be deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // A failed cleanup is swallowed only as IOException, so it never hides a failed
            // export, and the temp folder may remain.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
