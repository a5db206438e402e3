/*
 * Keeps the register's technicians: listing, loading, matching, saving, merging, deleting and
 * marking one as the default. Saves find their row through TechnicianMatch (id, then document
 * hash, then folded name with registration) and write through the private SaveTechnician, which
 * seals the document and extra fields with the protector and leaves only their hash and tail
 * searchable. Each write here that sets the default mark clears it on every other row.
 */
using Microsoft.Data.Sqlite;

namespace JalteTia.Geo.Cadastro;

public sealed partial class CadastroDb
{
    // ── technicians ─────────────────────────────────────────────────────────

    public IReadOnlyList<CadTechnician> Technicians()
    {
        lock (_gate)
        {
            using var connection = Open();
            // The default comes first, then names without regard to case; each row is loaded
            // whole, unsealing its blob.
            return Ids(connection, "SELECT id FROM tecnicos ORDER BY padrao DESC, nome COLLATE NOCASE").Select(id => LoadTechnician(connection, id)!).ToList();
        }
    }

    public CadTechnician? GetTechnician(long id)
    {
        lock (_gate)
        {
            using var connection = Open();
            return LoadTechnician(connection, id);
        }
    }

    /// <summary>The responsável a new project should open with, or <c>null</c> when the
    /// register has none picked yet.</summary>
    public CadTechnician? DefaultTechnician()
    {
        lock (_gate)
        {
            using var connection = Open();
            // If several rows carry padrao = 1, the first by name is taken; none gives null.
            var found = Scalar(connection, "SELECT id FROM tecnicos WHERE padrao = 1 ORDER BY nome COLLATE NOCASE LIMIT 1");
            return found is long id ? LoadTechnician(connection, id) : null;
        }
    }

    /// <summary>Same rule as a person: by id first, then by CPF, then by name and
    /// registration.</summary>
    public CadTechnician? FindTechnicianMatch(CadTechnician technician)
    {
        lock (_gate)
        {
            using var connection = Open();
            return TechnicianMatch(connection, technician) is { } id ? LoadTechnician(connection, id) : null;
        }
    }

    /// <summary>
    /// The first key that finds a row wins; an id with no row falls through to the document and
    /// then the name.
    /// </summary>
    private long? TechnicianMatch(SqliteConnection connection, CadTechnician technician)
    {
        if (technician.Id > 0
            && Scalar(connection, "SELECT id FROM tecnicos WHERE id = @id", ("@id", technician.Id)) is long bound)
            return bound;

        // Hmac gives null when the document has no digits, which skips this step; otherwise equal
        // digit strings give equal hashes whatever the punctuation.
        var hmac = Hmac(connection, technician.Document);
        if (hmac is not null
            && Scalar(connection, "SELECT id FROM tecnicos WHERE doc_hmac = @hmac LIMIT 1", ("@hmac", hmac)) is long byDocument)
            return byDocument;

        // The name alone is not enough: the folded name must equal nome_busca and the trimmed
        // registration must equal registro, with the most recently updated row winning among
        // several.
        var name = CadastroText.Fold(technician.Name);
        return name.Length == 0
            ? null
            : Scalar(connection,
                  "SELECT id FROM tecnicos WHERE nome_busca = @name AND registro = @registro ORDER BY atualizado DESC LIMIT 1",
                  ("@name", name), ("@registro", technician.Registration.Trim())) as long?;
    }

    /// <summary>Create or update, the way <see cref="SavePerson"/> does — and with the same
    /// fill-in-the-blanks rule when <see cref="MergeTechnician"/> (not this) decides a match.</summary>
    public long SaveTechnician(CadTechnician technician)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Match and write share one savepoint, so a failed write undoes the cleared default
            // marks as well as any partial update.
            return Transaction(connection, () => SaveTechnician(connection, technician, TechnicianMatch(connection, technician)));
        }
    }

    /// <summary>Like <see cref="MergePerson(CadPerson)"/>: says whether a new row was made,
    /// and fills only what the stored one leaves blank.  The first technician saved keeps its
    /// default mark; a later new one does not take it.</summary>
    public (long Id, bool IsNew) MergeTechnician(CadTechnician technician)
    {
        lock (_gate)
        {
            using var connection = Open();
            var existing = TechnicianMatch(connection, technician);
            if (existing is null)
            {
                // any is true when the table already has a row, so only the first technician saved
                // this way can come in as default; Id = 0 makes SaveTechnician insert.
                var any = Scalar(connection, "SELECT COUNT(*) FROM tecnicos")! is long n && n > 0;
                return (SaveTechnician(connection, technician with { Id = 0, IsDefault = technician.IsDefault && !any }, null), true);
            }

            // The stored values win: each listed text field and each extra field is taken from the
            // incoming technician only where the stored one is blank. Name, id and the default
            // mark stay as stored.
            var current = LoadTechnician(connection, existing.Value)!;
            var fields = new Dictionary<string, string>(current.Fields, StringComparer.Ordinal);
            foreach (var (key, value) in technician.Fields)
                if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(fields.GetValueOrDefault(key)))
                    fields[key] = value;

            var merged = current with
            {
                Document = FirstNonBlank(current.Document, technician.Document),
                Fields = fields,
                Formation = FirstNonBlank(current.Formation, technician.Formation),
                Council = FirstNonBlank(current.Council, technician.Council),
                Registration = FirstNonBlank(current.Registration, technician.Registration),
                Credential = FirstNonBlank(current.Credential, technician.Credential),
                ResponsibilityKind = FirstNonBlank(current.ResponsibilityKind, technician.ResponsibilityKind),
                ResponsibilityNumber = FirstNonBlank(current.ResponsibilityNumber, technician.ResponsibilityNumber),
                Signature = FirstNonBlank(current.Signature, technician.Signature),
                Company = FirstNonBlank(current.Company, technician.Company)
            };
            // The merged row keeps its own default mark: if it was the default, SaveTechnician
            // clears every row's flag and sets it again on this one.
            SaveTechnician(connection, merged, existing);
            return (existing.Value, false);
        }
    }

    /// <summary>
    /// Writes one technician, updating existing or inserting a new row. With IsDefault set, every
    /// row's padrao is cleared first, so this row ends as the only default. The document is stored
    /// only inside the sealed blob, with doc_hmac and doc_final as its searchable forms, and the
    /// credential is kept in upper case.
    /// </summary>
    private long SaveTechnician(SqliteConnection connection, CadTechnician technician, long? existing)
    {
        if (technician.IsDefault)
            Run(connection, "UPDATE tecnicos SET padrao = 0");

        var values = new (string, object?)[]
        {
            ("@nome", technician.Name.Trim()),
            ("@fold", CadastroText.Fold(technician.Name)),
            ("@hmac", Hmac(connection, technician.Document)),
            ("@final", NullIfEmpty(CadastroText.Tail(technician.Document))),
            ("@blob", Seal(technician.Document, technician.Fields)),
            ("@formacao", technician.Formation.Trim()),
            ("@conselho", technician.Council.Trim()),
            ("@registro", technician.Registration.Trim()),
            ("@credenciamento", technician.Credential.Trim().ToUpperInvariant()),
            ("@respTipo", technician.ResponsibilityKind.Trim()),
            ("@respNumero", technician.ResponsibilityNumber.Trim()),
            ("@assinatura", technician.Signature.Trim()),
            ("@empresa", technician.Company.Trim()),
            ("@padrao", technician.IsDefault ? 1 : 0),
            ("@agora", Stamp(DateTime.Now))
        };

        if (existing is long id)
        {
            Run(connection,
                """
                UPDATE tecnicos SET nome = @nome, nome_busca = @fold, doc_hmac = @hmac, doc_final = @final, dados = @blob,
                       formacao = @formacao, conselho = @conselho, registro = @registro, credenciamento = @credenciamento,
                       tipo_resp = @respTipo, numero_resp = @respNumero, assinatura = @assinatura, empresa = @empresa,
                       padrao = @padrao, atualizado = @agora WHERE id = @id
                """,
                values.Append(("@id", (object?)id)).ToArray());
            return id;
        }

        Run(connection,
            """
            INSERT INTO tecnicos (nome, nome_busca, doc_hmac, doc_final, dados, formacao, conselho, registro,
                   credenciamento, tipo_resp, numero_resp, assinatura, empresa, padrao, atualizado)
            VALUES (@nome, @fold, @hmac, @final, @blob, @formacao, @conselho, @registro, @credenciamento,
                   @respTipo, @respNumero, @assinatura, @empresa, @padrao, @agora)
            """,
            values);
        return (long)Scalar(connection, "SELECT last_insert_rowid()")!;
    }

    private CadTechnician? LoadTechnician(SqliteConnection connection, long id)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, nome, dados, formacao, conselho, registro, credenciamento, tipo_resp, numero_resp, assinatura, empresa, padrao FROM tecnicos WHERE id = @id";
        command.Parameters.AddWithValue("@id", id);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;

        // A NULL or empty blob gives an empty document and no fields without calling the
        // protector.
        var (document, fields) = Open(reader.IsDBNull(2) ? null : reader.GetValue(2));
        return new CadTechnician
        {
            Id = reader.GetInt64(0),
            Name = reader.GetString(1),
            Document = document,
            Fields = fields,
            Formation = Text(reader, 3),
            Council = Text(reader, 4),
            Registration = Text(reader, 5),
            Credential = Text(reader, 6),
            ResponsibilityKind = Text(reader, 7),
            ResponsibilityNumber = Text(reader, 8),
            Signature = Text(reader, 9),
            Company = Text(reader, 10),
            IsDefault = reader.GetInt64(11) == 1
        };
    }

    public void DeleteTechnician(long id)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Properties that pointed at this technician keep their rows; with foreign keys on,
            // the schema's ON DELETE SET NULL clears their tecnico_id.
            Run(connection, "DELETE FROM tecnicos WHERE id = @id", ("@id", id));
        }
    }

    /// <summary>Marks one responsável as the default and clears it everywhere else.</summary>
    public void SetDefaultTechnician(long id)
    {
        lock (_gate)
        {
            using var connection = Open();
            // One statement sets the chosen row and clears every other, so there is never a moment
            // with two defaults; an id with no row leaves none marked.
            Run(connection, "UPDATE tecnicos SET padrao = CASE WHEN id = @id THEN 1 ELSE 0 END", ("@id", id));
        }
    }
}
