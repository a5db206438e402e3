using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalteTia.Geo.Cadastro;

/// <summary>
/// The personal register.  One SQLite file under the user profile — nothing shared, nothing
/// synced, nothing sent anywhere.
/// </summary>
public sealed partial class CadastroDb
{
    /// <summary>
    /// The schema this programme speaks.  It is stamped inside the file (<c>user_version</c>),
    /// never in a file name, so newer data is refused by an older programme instead of being
    /// silently treated as empty.
    /// </summary>
    public const int SchemaVersion = 2;

    /// <summary>The register in its default place, under roaming AppData next to the
    /// settings.</summary>
    public static CadastroDb OpenDefault() => new(Path.Combine(Folder, FileName));

    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalteTia", "registro");

    /// <summary>The folder the default register is opened from.  A test points it elsewhere
    /// so it never opens the person's real register.</summary>
    public static string Folder { get; set; } = DefaultFolder;

    public const string FileName = "umbrella.db";

    /// <summary>How many backup files are kept; the oldest is removed when an eighth is
    /// written.  Seven keeps a week of daily ones.</summary>
    public const int BackupsKept = 7;

    /// <summary>Dates are kept as text and ordered as text.</summary>
    private static string Stamp(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    private static DateTime? Stamped(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal)
        || !DateTime.TryParse(reader.GetString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? null
            : value;

    /// <summary>
    /// The protector defaults to the DPAPI one when none is given; the same protector must be used
    /// for the life of a file, since the key stored in meta can only be unwrapped by the protector
    /// that wrapped it.
    /// </summary>
    public CadastroDb(string path, ICadastroProtector? protector = null)
    {
        // The path is made absolute once, so the backup folder and every later open resolve
        // against the same directory whatever the working directory becomes.
        FilePath = Path.GetFullPath(path);
        _protector = protector ?? new DpapiCadastroProtector();
    }

    private readonly ICadastroProtector _protector;
    /// <summary>
    /// Set after the first successful migration so later opens skip the version check; Restore and
    /// WipeAll clear it because the file underneath has changed.
    /// </summary>
    private bool _migrated;

    public string FilePath { get; }

    /// <summary>Where <see cref="BackupIfDue"/> keeps them, beside the register.</summary>
    public string BackupFolder =>
        Path.Combine(Path.GetDirectoryName(FilePath)!, "backup-registro");

    public bool Exists => File.Exists(FilePath);

    private readonly object _gate = new();

    /// <summary>
    /// Every public member opens and disposes its own connection under the gate; with pooling off
    /// each open is a real file open, so nothing keeps the file locked between calls.
    /// </summary>
    private SqliteConnection Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Pooling = false
        }.ToString());
        connection.Open();

        using (var pragma = connection.CreateCommand())
        {
            // Foreign keys are off by default in SQLite and are per connection, so this must run
            // on every open or the ON DELETE CASCADE and SET NULL clauses in the schema do
            // nothing. DELETE journal mode keeps the register a single file, with no side files to
            // copy or wipe.
            pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = DELETE;";
            pragma.ExecuteNonQuery();
        }

        // Migration runs before the connection is handed out, so no caller can read or write a
        // file at an older schema.
        if (!_migrated)
        {
            Migrate(connection, SchemaVersion);
            _migrated = true;
        }

        return connection;
    }

    /// <summary>The schema a file declares; 0 for a file that has none yet.</summary>
    internal static int ReadSchemaVersion(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version";
        // user_version is 0 on a fresh file, which Migrate treats as "lay down the full schema".
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Version 1 schema. pessoas keeps the document only inside the sealed blob plus its keyed hash
    /// (doc_hmac) and tail (doc_final); nome_busca holds the folded name that searches and matches
    /// run against.
    /// </summary>
    private const string Schema =
        "CREATE TABLE meta (chave TEXT PRIMARY KEY, valor TEXT NOT NULL);\n"
        + "CREATE TABLE pessoas (\n"
        + "    id INTEGER PRIMARY KEY,\n"
        + "    nome TEXT NOT NULL,\n"
        + "    nome_busca TEXT NOT NULL,\n"
        + "    tipo TEXT NOT NULL,\n"
        + "    doc_hmac TEXT,\n"
        + "    doc_final TEXT,\n"
        + "    dados BLOB,\n"
        + "    criado TEXT NOT NULL,\n"
        + "    atualizado TEXT NOT NULL,\n"
        + "    ultimo_uso TEXT);\n"
        + "CREATE INDEX ix_pessoas_hmac ON pessoas (doc_hmac);\n"
        + "CREATE INDEX ix_pessoas_nome ON pessoas (nome_busca);\n"
        + "CREATE TABLE pessoa_usos (\n"
        + "    id INTEGER PRIMARY KEY,\n"
        + "    pessoa_id INTEGER NOT NULL REFERENCES pessoas (id) ON DELETE CASCADE,\n"
        + "    projeto TEXT NOT NULL,\n"
        + "    papel TEXT NOT NULL,\n"
        + "    data TEXT NOT NULL,\n"
        + "    UNIQUE (pessoa_id, projeto, papel));\n"
        + "CREATE TABLE imoveis (\n"
        + "    id INTEGER PRIMARY KEY,\n"
        + "    denominacao TEXT NOT NULL,\n"
        + "    nome_busca TEXT NOT NULL,\n"
        + "    situacao TEXT, matricula TEXT, cns TEXT, cartorio TEXT, sncr TEXT,\n"
        + "    certificacao TEXT, certificacao_data TEXT, municipio TEXT, uf TEXT,\n"
        + "    area_ha REAL, perimetro_m REAL, origem TEXT, projeto TEXT, salvo TEXT NOT NULL);\n"
        + "CREATE INDEX ix_imoveis_cert ON imoveis (certificacao);\n"
        + "CREATE TABLE imovel_pessoas (\n"
        + "    imovel_id INTEGER NOT NULL REFERENCES imoveis (id) ON DELETE CASCADE,\n"
        + "    pessoa_id INTEGER NOT NULL REFERENCES pessoas (id) ON DELETE CASCADE,\n"
        + "    papel TEXT NOT NULL,\n"
        + "    PRIMARY KEY (imovel_id, pessoa_id, papel));\n"
        + "CREATE TABLE glebas (\n"
        + "    id INTEGER PRIMARY KEY,\n"
        + "    imovel_id INTEGER NOT NULL REFERENCES imoveis (id) ON DELETE CASCADE,\n"
        + "    ordem INTEGER NOT NULL, nome TEXT, area_ha REAL, perimetro_m REAL);\n"
        + "CREATE TABLE vertices (\n"
        + "    id INTEGER PRIMARY KEY,\n"
        + "    imovel_id INTEGER NOT NULL REFERENCES imoveis (id) ON DELETE CASCADE,\n"
        + "    gleba INTEGER NOT NULL, ordem INTEGER NOT NULL, codigo TEXT, tipo TEXT,\n"
        + "    lat REAL NOT NULL, lon REAL NOT NULL, alt REAL, sigma_n REAL, sigma_e REAL, sigma_h REAL, metodo TEXT);\n"
        + "CREATE INDEX ix_vertices_pos ON vertices (lat, lon);\n"
        + "CREATE TABLE limites (\n"
        + "    id INTEGER PRIMARY KEY,\n"
        + "    imovel_id INTEGER NOT NULL REFERENCES imoveis (id) ON DELETE CASCADE,\n"
        + "    gleba INTEGER NOT NULL, ordem INTEGER NOT NULL, de TEXT, para TEXT, tipo TEXT,\n"
        + "    confrontante TEXT, matricula TEXT, cns TEXT);";

    /// <summary>
    /// The 1 → 2 step. It only adds a table and a nullable column, so rows written at version 1
    /// remain valid unchanged.
    /// </summary>
    private const string Schema2 =
        "CREATE TABLE tecnicos (\n"
        + "    id INTEGER PRIMARY KEY,\n"
        + "    nome TEXT NOT NULL,\n"
        + "    nome_busca TEXT NOT NULL,\n"
        + "    doc_hmac TEXT,\n"
        + "    doc_final TEXT,\n"
        + "    dados BLOB,\n"
        + "    formacao TEXT, conselho TEXT, registro TEXT, credenciamento TEXT,\n"
        + "    tipo_resp TEXT, numero_resp TEXT, assinatura TEXT, empresa TEXT,\n"
        + "    padrao INTEGER NOT NULL DEFAULT 0,\n"
        + "    atualizado TEXT NOT NULL);\n"
        + "ALTER TABLE imoveis ADD COLUMN tecnico_id INTEGER REFERENCES tecnicos (id) ON DELETE SET NULL;";

    /// <summary>
    /// Columns 0–6 as SearchPeople reads them; the subquery gives the project of the person's most
    /// recent use, or NULL when there is none.
    /// </summary>
    private const string PersonSelect =
        "SELECT p.id, p.nome, p.nome_busca, p.tipo, p.doc_final, p.ultimo_uso,\n"
        + "       (SELECT u.projeto FROM pessoa_usos u WHERE u.pessoa_id = p.id ORDER BY u.data DESC LIMIT 1)\n"
        + "FROM pessoas p";

    /// <summary>Bring a file up to <paramref name="target"/>.  One transaction per step, so a
    /// file is never left half-way.</summary>
    internal static void Migrate(SqliteConnection connection, int target)
    {
        var current = ReadSchemaVersion(connection);
        // A newer file is refused before any transaction begins, so an older programme never
        // writes to it.
        if (current > SchemaVersion)
            throw new CadastroException(
                $"Este registo foi escrito por uma versão mais recente do JALTETIA (esquema {current}) "
                + $"e esta versão só conhece o esquema {SchemaVersion} — nada foi alterado. "
                + "Actualize o programa antes de abrir o registo; abri-lo agora poderia corrompê-lo "
                + "para a outra versão.");

        while (current < target)
        {
            // Each step commits on its own: if step 1 → 2 fails, the file stays a complete version
            // 1 and the next open retries from there.
            using var transaction = connection.BeginTransaction();
            var migration = current switch
            {
                // Empty file → full schema.
                0 => Schema,
                // 1 → 2: the technicians, and a property's link to one.  Existing rows are
                // untouched.
                1 => Schema2,
                _ => throw new CadastroException(
                    $"O esquema {current} é mais recente do que o desta versão do programa e não "
                    + "existe migração que o leve até aqui — nada foi alterado.")
            };

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = migration;
                command.ExecuteNonQuery();
            }
            // The counter moves before stamping, so the stamp records the schema just created: 0
            // becomes 1 after Schema, 1 becomes 2 after Schema2.
            current++;

            using (var stamp = connection.CreateCommand())
            {
                stamp.Transaction = transaction;
                stamp.CommandText = current == 1
                    ? "PRAGMA user_version = 1"
                    : "PRAGMA user_version = 2";
                stamp.ExecuteNonQuery();
            }
            // The stamp commits together with the step's DDL, so the version and the tables can
            // never disagree.
            transaction.Commit();
        }
    }

    /// <summary>Creates or upgrades the register file at <paramref name="path"/> up to
    /// <paramref name="target"/>.</summary>
    internal static void CreateDatabase(string path, int target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        Migrate(connection, target);
    }

    // ── secrets ─────────────────────────────────────────────────────────────

    private byte[]? _keyCache;

    /// <summary>One random key per register, wrapped by the protector the first time it is
    /// touched and kept in <c>meta</c> from then on.  The document hashes are keyed with it.</summary>
    private byte[] Key(SqliteConnection connection)
    {
        // Cached per instance so the protector is asked to unwrap at most once per file; Restore
        // and WipeAll drop the cache.
        if (_keyCache is not null)
            return _keyCache;

        if (Scalar(connection, "SELECT valor FROM meta WHERE chave = 'cadastro.chave'") is string sealed_)
        {
            _keyCache = _protector.Unprotect(Convert.FromBase64String(sealed_));
            return _keyCache;
        }

        // A new key is made only when meta has none. Losing that row, or the protector that
        // wrapped it, leaves every stored doc_hmac unreachable by search or match.
        var key = RandomNumberGenerator.GetBytes(32);
        Run(connection, "INSERT INTO meta (chave, valor) VALUES ('cadastro.chave', @valor)",
            ("@valor", Convert.ToBase64String(_protector.Protect(key))));
        _keyCache = key;
        return key;
    }

    private string? Hmac(SqliteConnection connection, string? value)
    {
        // Only the digits are hashed, so a formatted and an unformatted document give the same
        // hash. Input with no digits gives null, which is stored as NULL and never matches.
        var digits = CadastroText.Digits(value ?? string.Empty);
        if (digits.Length == 0)
            return null;

        return Convert.ToHexString(HMACSHA256.HashData(Key(connection), Encoding.UTF8.GetBytes(digits)));
    }

    /// <summary>The document and the other fields in a single sealed blob; only the document's
    /// hash and its tail stay searchable.</summary>
    private byte[] Seal(string document, IReadOnlyDictionary<string, string> fields)
    {
        // The document is kept under the "name" key of the sealed body; a caller's field of that
        // name is dropped so it cannot overwrite the document.
        var body = new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = document.Trim() };
        foreach (var (key, value) in fields)
            if (!string.IsNullOrWhiteSpace(value) && key != "name")
                body[key] = value.Trim();

        return _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions));
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private (string Document, Dictionary<string, string> Fields) Open(object? blob)
    {
        // A NULL or empty blob comes back as no document and no fields, rather than failing.
        if (blob is not byte[] sealed_ || sealed_.Length == 0)
            return (string.Empty, new Dictionary<string, string>(StringComparer.Ordinal));

        var body = JsonSerializer.Deserialize<Dictionary<string, string>>(
                       _protector.Unprotect(sealed_),
                       JsonOptions)
                   ?? new Dictionary<string, string>(StringComparer.Ordinal);

        var document = body.TryGetValue("name", out var value) ? value : string.Empty;
        // "name" is taken out so Fields holds only the caller's own keys, mirroring Seal.
        body.Remove("name");
        return (document, new Dictionary<string, string>(body, StringComparer.Ordinal));
    }

    // ── people ──────────────────────────────────────────────────────────────

    public IReadOnlyList<CadPersonHit> SearchPeople(string text, int limit = 8)
    {
        var search = text?.Trim() ?? string.Empty;
        if (search.Length == 0)
            return [];

        lock (_gate)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();

            // A document looks nothing like a name, so it is matched as an exact hash.
            var digitsOnly = CadastroText.LooksLikeDocument(search)
                          && CadastroText.Digits(search).Length * 2 >= search.Replace("%", "", StringComparison.Ordinal).Length;

            if (digitsOnly)
            {
                command.CommandText = PersonSelect + "\nWHERE p.doc_hmac = @doc ORDER BY p.nome LIMIT @limit";
                // The non-null assertion relies on LooksLikeDocument having found digits, since
                // Hmac returns null only when there are none.
                command.Parameters.AddWithValue("@doc", Hmac(connection, search)!);
            }
            else
            {
                // The stored fold is searched by its first word, with the caller's wildcards
                // escaped so they stand for themselves; every word is checked below.
                var folded = CadastroText.Fold(search);
                // Only the first word narrows the query; the other words are checked per row in
                // MatchesWords.
                var first = folded.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
                if (first.Length == 0)
                    return [];

                command.CommandText = PersonSelect
                    + "\nWHERE p.nome_busca LIKE @a ESCAPE '!' OR p.nome_busca LIKE @b ESCAPE '!'"
                    + "\nORDER BY p.nome LIMIT @limit";
                var stripped = Literal(first);
                command.Parameters.AddWithValue("@a", stripped + "%");
                command.Parameters.AddWithValue("@b", "% " + stripped + "%");
            }
            command.Parameters.AddWithValue("@limit", limit);

            var hits = new List<CadPersonHit>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Hash hits skip the word check, since the folded name cannot contain the typed
                // document.
                if (!CadastroText.MatchesWords(reader.GetString(2), CadastroText.Fold(search)) && !CadastroText.LooksLikeDocument(search))
                    continue;

                var company = reader.GetString(3) == "J";
                hits.Add(new CadPersonHit(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    company,
                    CadastroText.Mask(reader.IsDBNull(4) ? null : reader.GetString(4), company),
                    Stamped(reader, 5),
                    reader.IsDBNull(6) ? string.Empty : reader.GetString(6)));

                // SQL LIMIT bounds the rows read, and the word filter can drop some, so fewer than
                // limit hits may come back.
                if (hits.Count >= limit)
                    break;
            }
            return hits;
        }
    }

    /// <summary>Escapes the wildcards of <c>LIKE</c>, so a typed <c>%</c> or <c>_</c> is
    /// matched as itself.</summary>
    private static string Literal(string value) => value
        .Replace("!", "!!", StringComparison.Ordinal)
        .Replace("%", "!%", StringComparison.Ordinal)
        .Replace("_", "!_", StringComparison.Ordinal);

    /// <summary>The whole identity, unmasked.</summary>
    public CadPerson? GetPerson(long id)
    {
        lock (_gate)
        {
            using var connection = Open();
            return LoadPerson(connection, id);
        }
    }

    /// <summary>Whoever is already in the register by this CPF/CNPJ, or <c>null</c>.  Offline,
    /// hash against hash — nothing is sent anywhere to answer it.</summary>
    public CadPerson? FindPersonByDocument(string? document)
    {
        if (!CadastroText.LooksLikeDocument(document))
            return null;

        lock (_gate)
        {
            using var connection = Open();
            var found = Scalar(
                connection,
                "SELECT id FROM pessoas WHERE doc_hmac = @hmac LIMIT 1",
                ("@hmac", Hmac(connection, document)));
            return found is long id ? LoadPerson(connection, id) : null;
        }
    }

    /// <summary>The row <see cref="MergePerson"/> would update, without writing anything.</summary>
    public CadPerson? FindPersonMatch(CadPerson person)
    {
        lock (_gate)
        {
            using var connection = Open();
            return PersonMatch(connection, person) is { } id ? LoadPerson(connection, id) : null;
        }
    }

    /// <summary>
    /// The existing row a person would merge into — its own id first, so renaming somebody
    /// never forks them — then his CPF, and only then the exact name of the same kind of party.
    /// </summary>
    private long? PersonMatch(SqliteConnection connection, CadPerson person)
    {
        // An id from a previous save wins even when the name or document has since changed.
        if (person.Id > 0
            && Scalar(connection, "SELECT id FROM pessoas WHERE id = @id", ("@id", person.Id)) is long bound)
            return bound;

        var hmac = Hmac(connection, person.Document);
        // A non-empty document that matches no row falls through to the name lookup.
        if (hmac is not null
            && Scalar(connection, "SELECT id FROM pessoas WHERE doc_hmac = @hmac LIMIT 1", ("@hmac", hmac)) is long byDocument)
            return byDocument;

        var name = CadastroText.Fold(person.Name);
        if (name.Length == 0)
            return null;

        // When a document is given, a name match is only taken from a row with no document, so two
        // people with the same name and different documents are never joined.
        var sql = hmac is null
            ? "SELECT id FROM pessoas WHERE nome_busca = @name AND tipo = @tipo ORDER BY ultimo_uso DESC LIMIT 1"
            : "SELECT id FROM pessoas WHERE nome_busca = @name AND tipo = @tipo AND doc_hmac IS NULL ORDER BY ultimo_uso DESC LIMIT 1";
        return Scalar(connection, sql, ("@name", name), ("@tipo", PartyKind(person))) as long?;
    }

    /// <summary>A company is a <c>J</c> even when no CNPJ is on file.</summary>
    private static string PartyKind(CadPerson p) =>
        p.Company || CadastroText.Digits(p.Document).Length == 14 ? "J" : "F";

    /// <summary>
    /// The person a slot binds to: the matching row is updated, otherwise a new one is made.
    /// </summary>
    public long SavePerson(CadPerson person)
    {
        lock (_gate)
        {
            using var connection = Open();
            var match = PersonMatch(connection, person);

            return SavePerson(connection, person, match);
        }
    }

    /// <summary>
    /// The same, and says whether a new row was made.  A row that is already there only has
    /// its blanks filled.
    /// </summary>
    public (long Id, bool IsNew) MergePerson(CadPerson person)
    {
        lock (_gate)
        {
            using var connection = Open();
            var existing = PersonMatch(connection, person);
            if (existing is null)
                return (SavePerson(connection, person, null), true);

            // The stored row wins; the project only fills what it leaves blank.
            var current = LoadPerson(connection, existing.Value);
            var fields = new Dictionary<string, string>(current.Fields, StringComparer.Ordinal);
            foreach (var (key, value) in person.Fields)
                if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(fields.GetValueOrDefault(key)))
                    fields[key] = value;

            var merged = current with
            {
                Name = string.IsNullOrWhiteSpace(current.Name) ? person.Name : current.Name,
                Document = string.IsNullOrWhiteSpace(current.Document) ? person.Document : current.Document,
                Fields = fields
            };
            SavePerson(connection, merged, existing);
            return (existing.Value, false);
        }
    }

    private long SavePerson(SqliteConnection connection, CadPerson person, long? existing)
    {
        // Local time in the invariant text format, so stamps sort correctly as text.
        var now = Stamp(DateTime.Now);
        var name = person.Name.Trim();
        var hmac = Hmac(connection, person.Document);
        // Only the tail of the document is kept in plain text for display; the full document lives
        // only in the sealed blob.
        var tail = NullIfEmpty(CadastroText.Tail(person.Document));
        var kind = PartyKind(person);

        var values = new (string, object?)[]
        {
            ("@nome", name),
            ("@fold", CadastroText.Fold(name)),
            ("@tipo", kind),
            ("@hmac", hmac),
            ("@final", tail),
            ("@blob", Seal(person.Document, person.Fields)),
            ("@agora", now)
        };

        if (existing is long id)
        {
            Run(connection,
                """
                UPDATE pessoas SET nome = @nome, nome_busca = @fold, tipo = @tipo, doc_hmac = @hmac,
                       doc_final = @final, dados = @blob, atualizado = @agora WHERE id = @id
                """,
                values.Append(("@id", (object?)id)).ToArray());
            return id;
        }

        Run(connection,
            """
            INSERT INTO pessoas (nome, nome_busca, tipo, doc_hmac, doc_final, dados, criado, atualizado, ultimo_uso)
            VALUES (@nome, @fold, @tipo, @hmac, @final, @blob, @agora, @agora, NULL)
            """,
            values);
        // Valid only because this same connection did the INSERT just before, and each call uses a
        // connection of its own.
        return (long)Scalar(connection, "SELECT last_insert_rowid()")!;
    }

    private CadPerson? LoadPerson(SqliteConnection connection, long id)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, nome, tipo, dados, ultimo_uso FROM pessoas WHERE id = @id";
        command.Parameters.AddWithValue("@id", id);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;

        // A blob that cannot be unprotected (another key, user or machine) makes this throw, and
        // with it any load or listing that reaches this row.
        var (document, fields) = Open(reader.IsDBNull(3) ? null : reader.GetValue(3));
        var person = new CadPerson
        {
            Id = reader.GetInt64(0),
            Name = reader.GetString(1),
            Company = reader.GetString(2) == "J",
            Document = document,
            Fields = fields,
            LastUse = Stamped(reader, 4)
        };
        // The uses are listed after this reader is closed, so only one is open on the
        // connection at a time.
        reader.Close();
        // The uses are attached here, so every loaded person carries them.
        return person with { Uses = Uses(connection, id) };
    }

    private static List<CadUse> Uses(SqliteConnection connection, long id)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT projeto, papel, data FROM pessoa_usos WHERE pessoa_id = @id ORDER BY data DESC, id DESC";
        command.Parameters.AddWithValue("@id", id);
        using var reader = command.ExecuteReader();
        var uses = new List<CadUse>();
        while (reader.Read())
            uses.Add(new CadUse(reader.GetString(0), reader.GetString(1), Stamped(reader, 2) ?? DateTime.MinValue));
        return uses;
    }

    public void AddUse(long personId, string project, string role, DateTime? when = null)
    {
        var at = Stamp(when ?? DateTime.Now);
        lock (_gate)
        {
            using var connection = Open();
            // A repeat is the same act described twice, not evidence of two.
            Run(connection,
                "INSERT OR IGNORE INTO pessoa_usos (pessoa_id, projeto, papel, data) VALUES (@pessoa, @projeto, @papel, @data)",
                ("@pessoa", personId), ("@projeto", project ?? string.Empty), ("@papel", role ?? string.Empty), ("@data", at));
            // ultimo_uso is recomputed as the latest use rather than set to this one, so a
            // back-dated use never moves it backwards. Text dates compare correctly because of the
            // Stamp format.
            Run(connection,
                "UPDATE pessoas SET ultimo_uso = (SELECT MAX(data) FROM pessoa_usos WHERE pessoa_id = @pessoa) WHERE id = @pessoa",
                ("@pessoa", personId), ("@data", at));
        }
    }

    public void DeletePerson(long id)
    {
        lock (_gate)
        {
            using var connection = Open();
            // The foreign keys remove this person's uses and property links along with the row.
            Run(connection, "DELETE FROM pessoas WHERE id = @id", ("@id", id));
        }
    }

    /// <summary>Every person in the register, whole.</summary>
    public IReadOnlyList<CadPerson> AllPeople()
    {
        lock (_gate)
        {
            using var connection = Open();
            // One LoadPerson per id, each unsealing a blob, so the cost grows with the register.
            return Ids(connection, "SELECT id FROM pessoas ORDER BY nome COLLATE NOCASE").Select(id => LoadPerson(connection, id)!).ToList();
        }
    }

    /// <summary>
    /// What this person differs on — in nome, documento or any field the project fills in.
    /// A field the project left blank is not a conflict.
    /// </summary>
    public static IReadOnlyList<CadDiff> Diff(CadPerson stored, CadPerson project)
    {
        var diffs = new List<CadDiff>();
        void Consider(string key, string register, string file)
        {
            // A blank project value is not a conflict. Both sides are trimmed and compared
            // case-sensitively.
            if (!string.IsNullOrWhiteSpace(file) && !string.Equals(register.Trim(), file.Trim(), StringComparison.Ordinal))
                diffs.Add(new CadDiff(key, CadPersonKeys.Label(key), register.Trim(), file.Trim()));
        }

        Consider(CadPersonKeys.Nome, stored.Name, project.Name);
        // Documents are compared by digits only, so formatting alone is not reported as a
        // difference.
        if (CadastroText.Digits(stored.Document) != CadastroText.Digits(project.Document))
            Consider(CadPersonKeys.Cpf, CadastroText.Format(stored.Document), CadastroText.Format(project.Document));
        foreach (var key in CadPersonKeys.All)
            Consider(key, stored.Get(key), project.Get(key));
        return diffs;
    }
}
