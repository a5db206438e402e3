/*
 * Stores, finds and reads whole properties with their people, glebas, vertices and limits, finds
 * saved vertices near given points, and handles the meta table, row counts and backup copies of
 * the register. Each public method takes the _gate lock and opens its own connection, then passes
 * it to a private static worker, so the workers share one connection within a call. A save first
 * looks for a stored row through PropertyMatch, then writes the header and replaces its child rows
 * inside one savepoint. Restore and WipeAll clear the migration flag and the cached key so the
 * next Open starts over on whatever file is there.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace JalteTia.Geo.Cadastro;

public sealed partial class CadastroDb
{
    // ── property ────────────────────────────────────────────────────────────

    /// <summary>The saved property this one would replace, without writing anything.</summary>
    public long? FindPropertyMatch(CadProperty property)
    {
        // The lock lets only one call of this instance use the file at a time; a match only reads,
        // so no savepoint is taken.
        lock (_gate)
        {
            using var connection = Open();
            return PropertyMatch(connection, property);
        }
    }

    /// <summary>
    /// Tries each identity in turn and returns the first stored id found, so a stronger key wins
    /// over a weaker one: the property's own id, the certification, the matrícula together with
    /// cns, the SNCR digits, the project, and last the folded name within the same municipality. A
    /// step is skipped when its input is blank, and a key that finds nothing falls through to the
    /// next.
    /// </summary>
    private static long? PropertyMatch(SqliteConnection connection, CadProperty property)
    {
        // An id with no row in imoveis is not trusted; the search goes on with the other keys
        // instead of updating a row that is not there.
        if (property.Id > 0
            && Scalar(connection, "SELECT id FROM imoveis WHERE id = @id", ("@id", property.Id)) is long bound)
            return bound;

        // SQLite's LIKE compares ASCII letters without regard to case, so a certification typed in
        // lower case still finds the stored one.
        if (!string.IsNullOrWhiteSpace(property.Certification)
            && Scalar(connection, "SELECT id FROM imoveis WHERE certificacao LIKE @cert",
                ("@cert", property.Certification.Trim())) is long byCertification)
            return byCertification;

        // The matrícula counts only together with cns: the same number with a different cns does
        // not match.
        if (!string.IsNullOrWhiteSpace(property.Number)
            && !string.IsNullOrWhiteSpace(property.Cns)
            && Scalar(connection,
                    "SELECT id FROM imoveis WHERE matricula = @matricula AND cns = @cns LIMIT 1",
                    ("@matricula", property.Number.Trim()), ("@cns", property.Cns.Trim())) is long byRegistry)
            return byRegistry;

        // The SNCR is compared by its digits alone, the same form SaveProperty stores, so
        // punctuation in the input does not matter; input with no digits skips the step.
        if (CadastroText.Digits(property.Sncr).Length > 0
            && Scalar(connection,
                    "SELECT id FROM imoveis WHERE sncr = @sncr LIMIT 1",
                    ("@sncr", CadastroText.Digits(property.Sncr))) is long bySncr)
            return bySncr;

        if (!string.IsNullOrWhiteSpace(property.Project)
            && Scalar(connection, "SELECT id FROM imoveis WHERE projeto = @projeto",
                ("@projeto", property.Project.Trim())) is long byProject)
            return byProject;

        // Last resort: the folded name must equal nome_busca exactly and the trimmed municipality
        // must equal municipio; among several such rows the most recently saved is taken. An empty
        // fold returns null instead of matching every unnamed row.
        var name = CadastroText.Fold(property.Name);
        return name.Length == 0
            ? null
            : Scalar(connection,
                  "SELECT id FROM imoveis WHERE nome_busca = @name AND municipio = @municipio ORDER BY salvo DESC LIMIT 1",
                  ("@name", name), ("@municipio", property.Municipality.Trim())) as long?;
    }

    /// <summary>Save (or replace) one imóvel with its titulares, glebas, vértices and limites.
    /// The whole graph is one transaction: a half-written property is worse than none at all.</summary>
    public long SaveProperty(CadProperty property)
    {
        // The match and every write run inside one savepoint, so a property that is matched and
        // rewritten cannot be left with only some of its child rows.
        lock (_gate)
        {
            using var connection = Open();
            return Transaction(connection, () => SaveProperty(connection, property));
        }
    }

    private static long SaveProperty(SqliteConnection connection, CadProperty property)
    {
        // The match is looked up inside the savepoint, so it sees the same state the writes then
        // change.
        var existing = PropertyMatch(connection, property);
        // One parameter set serves both UPDATE and INSERT. The name is stored twice, as typed and
        // folded, so PropertyMatch and SearchProperties can compare the fold; the SNCR keeps only
        // its digits; a SavedAt left at default is stamped with the current local time.
        var values = new (string, object?)[]
        {
            ("@denominacao", property.Name.Trim()),
            ("@busca", CadastroText.Fold(property.Name)),
            ("@situacao", property.Situation.Trim()),
            ("@matricula", property.Number.Trim()),
            ("@cns", property.Cns.Trim()),
            ("@cartorio", property.Registry.Trim()),
            ("@sncr", CadastroText.Digits(property.Sncr)),
            ("@certificacao", property.Certification.Trim()),
            ("@certificacao_data", property.CertificationDate.Trim()),
            ("@municipio", property.Municipality.Trim()),
            ("@uf", property.Uf.Trim()),
            ("@area", property.AreaHa),
            ("@perimetro", property.PerimeterM),
            ("@origem", property.Origin),
            ("@projeto", property.Project),
            ("@salvo", Stamp(property.SavedAt == default ? DateTime.Now : property.SavedAt)),
            ("@tecnico", property.TechnicianId)
        };

        long id;
        if (existing is long current)
        {
            // An update rewrites the header and deletes every child row of the property, and the
            // loops below insert the new set, so children dropped from the property leave the
            // register too. Microsoft.Data.Sqlite runs every statement in the command text, with
            // @id bound for each.
            Run(connection,
                """
                UPDATE imoveis SET denominacao = @denominacao, nome_busca = @busca, situacao = @situacao,
                       matricula = @matricula, cns = @cns, cartorio = @cartorio, sncr = @sncr,
                       certificacao = @certificacao, certificacao_data = @certificacao_data,
                       municipio = @municipio, uf = @uf, area_ha = @area, perimetro_m = @perimetro,
                       origem = @origem, projeto = @projeto, salvo = @salvo, tecnico_id = @tecnico
                WHERE id = @id;
                DELETE FROM imovel_pessoas WHERE imovel_id = @id;
                DELETE FROM glebas WHERE imovel_id = @id;
                DELETE FROM vertices WHERE imovel_id = @id;
                DELETE FROM limites WHERE imovel_id = @id;
                """,
                values.Append(("@id", (object?)current)).ToArray());
            id = current;
        }
        else
        {
            Run(connection,
                """
                INSERT INTO imoveis (denominacao, nome_busca, situacao, matricula, cns, cartorio, sncr,
                       certificacao, certificacao_data, municipio, uf, area_ha, perimetro_m, origem, projeto, salvo, tecnico_id)
                VALUES (@denominacao, @busca, @situacao, @matricula, @cns, @cartorio, @sncr,
                       @certificacao, @certificacao_data, @municipio, @uf, @area, @perimetro, @origem, @projeto, @salvo, @tecnico)
                """,
                values);
            // last_insert_rowid is read on the same connection right after the INSERT, so it is
            // the new imoveis row.
            id = (long)Scalar(connection, "SELECT last_insert_rowid()")!;
        }

        // Repeats of the same person in the same role are dropped first: imovel_pessoas has
        // (imovel_id, pessoa_id, papel) as its primary key, and a second insert would throw and
        // roll back the whole save. The same person in two roles keeps both rows.
        foreach (var person in property.People.DistinctBy(p => (p.PersonId, p.Role)))
            Run(connection,
                "INSERT INTO imovel_pessoas (imovel_id, pessoa_id, papel) VALUES (@imovel, @pessoa, @papel)",
                ("@imovel", id), ("@pessoa", person.PersonId), ("@papel", person.Role));

        // Glebas, vertices and limits are written in list order, but LoadProperty sorts them by
        // ordem (and gleba), so those numbers, not list position, decide the order they come back
        // in.
        foreach (var gleba in property.Glebas)
            Run(connection,
                "INSERT INTO glebas (imovel_id, ordem, nome, area_ha, perimetro_m) VALUES (@imovel, @ordem, @nome, @area, @perimetro)",
                ("@imovel", id), ("@ordem", gleba.Order), ("@nome", gleba.Name), ("@area", gleba.AreaHa), ("@perimetro", gleba.PerimeterM));

        foreach (var vertex in property.Vertices)
            Run(connection,
                """
                INSERT INTO vertices (imovel_id, gleba, ordem, codigo, tipo, lat, lon, alt, sigma_n, sigma_e, sigma_h, metodo)
                VALUES (@imovel, @gleba, @ordem, @codigo, @tipo, @lat, @lon, @alt, @sn, @se, @sh, @metodo)
                """,
                ("@imovel", id), ("@gleba", vertex.Gleba), ("@ordem", vertex.Order), ("@codigo", vertex.Code), ("@tipo", vertex.Type),
                ("@lat", vertex.Lat), ("@lon", vertex.Lon), ("@alt", vertex.Alt), ("@sn", vertex.SigmaN), ("@se", vertex.SigmaE),
                ("@sh", vertex.SigmaH), ("@metodo", vertex.Method));

        foreach (var limit in property.Limits)
            Run(connection,
                """
                INSERT INTO limites (imovel_id, gleba, ordem, de, para, tipo, confrontante, matricula, cns)
                VALUES (@imovel, @gleba, @ordem, @de, @para, @tipo, @confrontante, @matricula, @cns)
                """,
                ("@imovel", id), ("@gleba", limit.Gleba), ("@ordem", limit.Order), ("@de", limit.From), ("@para", limit.To),
                ("@tipo", limit.Type), ("@confrontante", limit.Confrontante), ("@matricula", limit.Matricula), ("@cns", limit.Cns));

        return id;
    }

    /// <summary>
    /// Runs work inside a named savepoint. Outside a transaction SAVEPOINT opens one and RELEASE
    /// commits it; on any exception the savepoint is rolled back and released before the exception
    /// is rethrown, so none of the work stays written. Returns whatever work returns.
    /// </summary>
    private static T Transaction<T>(SqliteConnection connection, Func<T> work)
    {
        Run(connection, "SAVEPOINT jaltetia");
        try
        {
            var value = work();
            Run(connection, "RELEASE jaltetia");
            return value;
        }
        catch
        {
            // ROLLBACK TO alone keeps the savepoint open; the RELEASE after it closes it, so the
            // connection is not left inside a transaction.
            Run(connection, "ROLLBACK TO jaltetia; RELEASE jaltetia");
            throw;
        }
    }

    /// <summary>A saved property, without touching the file it came from.</summary>
    public CadProperty? GetProperty(long id)
    {
        lock (_gate)
        {
            using var connection = Open();
            return LoadProperty(connection, id);
        }
    }

    /// <summary>
    /// Reads the header, then each child table with its own command; each reader is disposed before
    /// the next query, so only one is open on the connection at a time. A missing id returns null
    /// before any child is read. Null numbers become 0, null text empty, and an unreadable saved
    /// stamp DateTime.MinValue.
    /// </summary>
    private static CadProperty? LoadProperty(SqliteConnection connection, long id)
    {
        CadProperty? header;
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                "SELECT id, denominacao, situacao, matricula, cns, cartorio, sncr, certificacao, certificacao_data, "
                + "municipio, uf, area_ha, perimetro_m, origem, projeto, salvo, tecnico_id FROM imoveis WHERE id = @id";
            command.Parameters.AddWithValue("@id", id);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
                return null;

            // TechnicianId is null when the column is, which is also what the schema's ON DELETE
            // SET NULL leaves after the technician row is deleted.
            header = new CadProperty
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Situation = Text(reader, 2),
                Number = Text(reader, 3),
                Cns = Text(reader, 4),
                Registry = Text(reader, 5),
                Sncr = Text(reader, 6),
                Certification = Text(reader, 7),
                CertificationDate = Text(reader, 8),
                Municipality = Text(reader, 9),
                Uf = Text(reader, 10),
                AreaHa = reader.IsDBNull(11) ? 0 : reader.GetDouble(11),
                PerimeterM = reader.IsDBNull(12) ? 0 : reader.GetDouble(12),
                Origin = Text(reader, 13),
                Project = Text(reader, 14),
                SavedAt = Stamped(reader, 15) ?? DateTime.MinValue,
                TechnicianId = reader.IsDBNull(16) ? null : reader.GetInt64(16)
            };
        }

        var people = new List<CadPropertyPerson>();
        using (var command = connection.CreateCommand())
        {
            // People come with their names from pessoas, sorted by role and then name; only links
            // that have a pessoas row appear, because of the inner join.
            command.CommandText =
                """
                SELECT ip.pessoa_id, ip.papel, p.nome FROM imovel_pessoas ip
                JOIN pessoas p ON p.id = ip.pessoa_id WHERE ip.imovel_id = @id ORDER BY ip.papel, p.nome
                """;
            command.Parameters.AddWithValue("@id", id);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                people.Add(new CadPropertyPerson(reader.GetInt64(0), reader.GetString(1), reader.GetString(2)));
        }

        var glebas = new List<CadGleba>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT ordem, nome, area_ha, perimetro_m FROM glebas WHERE imovel_id = @id ORDER BY ordem";
            command.Parameters.AddWithValue("@id", id);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                glebas.Add(new CadGleba(reader.GetInt32(0), Text(reader, 1),
                    reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
                    reader.IsDBNull(3) ? 0 : reader.GetDouble(3)));
        }

        var vertices = new List<CadVertex>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                "SELECT gleba, ordem, codigo, tipo, lat, lon, alt, sigma_n, sigma_e, sigma_h, metodo FROM vertices WHERE imovel_id = @id ORDER BY gleba, ordem";
            command.Parameters.AddWithValue("@id", id);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                vertices.Add(Vertex(reader, 0));
        }

        var limits = new List<CadLimit>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT gleba, ordem, de, para, tipo, confrontante, matricula, cns FROM limites WHERE imovel_id = @id ORDER BY gleba, ordem";
            command.Parameters.AddWithValue("@id", id);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                limits.Add(new CadLimit(reader.GetInt32(0), reader.GetInt32(1), Text(reader, 2), Text(reader, 3),
                    Text(reader, 4), Text(reader, 5), Text(reader, 6), Text(reader, 7)));
        }

        // The child lists are attached with a with-expression, so the header keeps the fields just
        // read and only People, Glebas, Vertices and Limits are replaced.
        return header with { People = people, Glebas = glebas, Vertices = vertices, Limits = limits };
    }

    /// <summary>
    /// Reads one vertex from eleven consecutive columns starting at offset: gleba, ordem, codigo,
    /// tipo, lat, lon, alt, the three sigmas and metodo. LoadProperty calls it with 0, NearVertices
    /// with 2 because id and denominacao come first. lat and lon are read as non-null, as the
    /// schema requires; alt and the sigmas may be null.
    /// </summary>
    private static CadVertex Vertex(SqliteDataReader reader, int offset) => new(
        reader.GetInt32(offset), reader.GetInt32(offset + 1), Text(reader, offset + 2), Text(reader, offset + 3),
        reader.GetDouble(offset + 4), reader.GetDouble(offset + 5),
        OptionalReal(reader, offset + 6), OptionalReal(reader, offset + 7), OptionalReal(reader, offset + 8),
        OptionalReal(reader, offset + 9), Text(reader, offset + 10));

    // ── property search ─────────────────────────────────────────────────────

    /// <summary>Matches a property by name, certification number, registration number, SNCR
    /// or owner.  An empty search lists the most recently saved.</summary>
    public IReadOnlyList<CadPropertyHit> SearchProperties(string text, int limit = 20)
    {
        // A null text counts as an empty search, which lists the newest properties up to limit.
        var search = text?.Trim() ?? string.Empty;
        lock (_gate)
        {
            using var connection = Open();
            // The search is prepared three ways once per call: folded words for names, bare digits
            // for numbers, and a document hash when the text looks like a document.
            var folded = CadastroText.Fold(search);
            var digits = CadastroText.Digits(search);
            // A document pasted in has to be reduced to the hash the register holds before it is
            // compared with anything — the same construction the person search uses.
            var document = CadastroText.LooksLikeDocument(search) ? Hmac(connection, search) : null;

            using var command = connection.CreateCommand();
            // Every row is read and filtered here, newest first, until the limit is reached.
            command.CommandText =
                """
                SELECT i.id, i.denominacao, i.nome_busca, i.matricula, i.certificacao, i.sncr, i.area_ha, i.matricula,
                       i.origem, i.salvo,
                       (SELECT p.nome FROM imovel_pessoas ip JOIN pessoas p ON p.id = ip.pessoa_id
                        WHERE ip.imovel_id = i.id AND ip.papel IN ('ProprietárioImóvel','PosseiroImóvel') LIMIT 1),
                       (SELECT p.nome_busca FROM imovel_pessoas ip JOIN pessoas p ON p.id = ip.pessoa_id
                        WHERE ip.imovel_id = i.id AND ip.papel IN ('ProprietárioImóvel','PosseiroImóvel') LIMIT 1),
                       COALESCE((SELECT MAX(p.doc_hmac = @documento) FROM imovel_pessoas ip JOIN pessoas p ON p.id = ip.pessoa_id
                        WHERE ip.imovel_id = i.id AND ip.papel IN ('ProprietárioImóvel','PosseiroImóvel')), 0)
                FROM imoveis i
                ORDER BY i.salvo DESC
                """;
            // With no document the parameter is NULL, so p.doc_hmac = NULL is NULL for every
            // owner, MAX gives NULL and COALESCE makes it 0, and column 12 never matches. With a
            // hash, MAX is 1 as soon as one proprietário or posseiro carries it.
            command.Parameters.AddWithValue("@documento", document ?? (object)DBNull.Value);

            using var reader = command.ExecuteReader();
            var hits = new List<CadPropertyHit>();
            // Filtering happens in C#, row by row in salvo order, and reading stops once limit
            // hits are collected, so a match older than the first limit matches is never reached.
            while (reader.Read() && hits.Count < limit)
            {
                // Columns 3 and 7 both hold matricula: 3 is shown in the hit and 7 is searched.
                var certification = reader.GetString(4);
                var sncr = reader.GetString(5);

                // Any one rule is enough: an empty search; MatchesWords on the property's fold or
                // on the first owner's fold; the certification equal to the text ignoring case;
                // with 4 or more digits, the certification's digits equal to them; with 6 or more,
                // the digits found inside the matrícula or the SNCR; or an owner's document hash
                // equal to the searched one. For example, "1234-5" gives digits "12345": it can
                // equal a certification's digits but is too short for the matrícula and SNCR
                // checks.
                bool Match() =>
                    search.Length == 0
                    || CadastroText.MatchesWords(reader.GetString(2), folded)
                    || (certification is { Length: > 0 } && string.Equals(certification.Trim(), search, StringComparison.OrdinalIgnoreCase))
                    || (digits.Length >= 4 && CadastroText.Digits(certification) == digits)
                    || (digits.Length >= 6 && reader.GetString(7).Contains(digits, StringComparison.Ordinal))
                    || (digits.Length >= 6 && sncr.Contains(digits, StringComparison.Ordinal))
                    || (!reader.IsDBNull(11) && CadastroText.MatchesWords(reader.GetString(11), folded))
                    || reader.GetInt64(12) == 1;

                // The owner shown is the first proprietário or posseiro the subquery returns, or
                // empty when the property has none.
                if (Match())
                    hits.Add(new CadPropertyHit(
                        reader.GetInt64(0),
                        reader.GetString(1),
                        reader.GetString(3),
                        certification,
                        sncr,
                        reader.GetDouble(6),
                        reader.IsDBNull(10) ? string.Empty : reader.GetString(10),
                        reader.GetString(8),
                        Stamped(reader, 9) ?? DateTime.MinValue));
            }
            return hits;
        }
    }

    /// <summary>Every saved property with its owners, registration, certification and glebas.</summary>
    public IReadOnlyList<CadProperty> AllProperties()
    {
        lock (_gate)
        {
            using var connection = Open();
            // Each id is loaded whole on the same connection, one query per table per property,
            // ordered by denominacao with SQLite's default binary collation, so upper case sorts
            // before lower case.
            return Ids(connection, "SELECT id FROM imoveis ORDER BY denominacao").Select(id => LoadProperty(connection, id)!).ToList();
        }
    }

    public void DeleteProperty(long id)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Open turns foreign_keys on, so the cascade on imovel_pessoas, glebas, vertices and
            // limites removes the property's children with it; the pessoas rows themselves stay.
            Run(connection, "DELETE FROM imoveis WHERE id = @id", ("@id", id));
        }
    }

    // ── nearby vertices ─────────────────────────────────────────────────────

    /// <summary>
    /// Vértices from saved properties within <paramref name="toleranceM"/> of a point, ordered
    /// by distance.  Bounding on a degree box first keeps this useful when the register grows.
    /// </summary>
    public IReadOnlyList<CadVertexHit> NearVertices(double lat, double lon, double toleranceM, long? excludeProperty = null) =>
        NearVertices([(lat, lon)], toleranceM, excludeProperty)[0];

    /// <summary>
    /// The same search for many points at once, opening the register a single time.  This is
    /// what a whole perimeter goes through: reopening it for every vertex would make a dense
    /// survey wait on the same file over and over.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<CadVertexHit>> NearVertices(
        IReadOnlyList<(double Lat, double Lon)> points, double toleranceM, long? excludeProperty = null)
    {
        // One connection serves every point; the answer keeps the order of points, with one hit
        // list per point, possibly empty.
        lock (_gate)
        {
            using var connection = Open();
            var answer = new List<IReadOnlyList<CadVertexHit>>();
            foreach (var (lat, lon) in points)
                answer.Add(NearVertices(connection, lat, lon, toleranceM, excludeProperty));
            return [.. answer];
        }
    }

    /// <summary>
    /// Pre-filters with a degree box around the point, so the (lat, lon) index can narrow the rows,
    /// then keeps only vertices whose DistanceM is within the tolerance, nearest first. The box is
    /// larger than the circle, so the distance test is what decides.
    /// </summary>
    private static IReadOnlyList<CadVertexHit> NearVertices(
        SqliteConnection connection, double lat, double lon, double toleranceM, long? excludeProperty)
    {
            const double metresPerDegLat = 111_320.0;
            var dLat = toleranceM / metresPerDegLat;
            // A degree of longitude shrinks with the cosine of the latitude, so the box widens to
            // cover the same metres; the cosine is floored at 0.01 so the division stays finite
            // near a pole. For 10 m at latitude −23°, dLat ≈ 10/111320 ≈ 0.0000898° and dLon ≈
            // 10/(111320 × 0.9205) ≈ 0.0000976°.
            var dLon = toleranceM / (metresPerDegLat * Math.Max(0.01, Math.Cos(lat * Math.PI / 180.0)));

            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT i.id, i.denominacao, v.gleba, v.ordem, v.codigo, v.tipo, v.lat, v.lon, v.alt,
                       v.sigma_n, v.sigma_e, v.sigma_h, v.metodo
                FROM vertices v JOIN imoveis i ON i.id = v.imovel_id
                WHERE v.lat BETWEEN @lat0 AND @lat1 AND v.lon BETWEEN @lon0 AND @lon1
                  AND (@excluir IS NULL OR i.id <> @excluir)
                """;
            command.Parameters.AddWithValue("@lat0", lat - dLat);
            command.Parameters.AddWithValue("@lat1", lat + dLat);
            command.Parameters.AddWithValue("@lon0", lon - dLon);
            command.Parameters.AddWithValue("@lon1", lon + dLon);
            // A null exclusion makes @excluir IS NULL true, so no property is left out; otherwise
            // every vertex of that property is skipped.
            command.Parameters.AddWithValue("@excluir", excludeProperty ?? (object)DBNull.Value);

            using var reader = command.ExecuteReader();
            var hits = new List<CadVertexHit>();
            while (reader.Read())
            {
                var vertex = Vertex(reader, 2);
                var distance = DistanceM(lat, lon, vertex.Lat, vertex.Lon);
                if (distance <= toleranceM)
                    hits.Add(new CadVertexHit(reader.GetInt64(0), reader.GetString(1), vertex, distance));
            }
            return hits.OrderBy(h => h.DistanceM).ToList();
    }

    /// <summary>Distance in metres on an equirectangular approximation.</summary>
    public static double DistanceM(double lat1, double lon1, double lat2, double lon2)
    {
        // R is the WGS84 equatorial radius in metres. The longitude difference is scaled by the
        // cosine of the mean latitude, then Pythagoras on the radians is multiplied by R. For
        // 0.001° of latitude alone: 0.001 × π/180 ≈ 1.745e-5 rad, times R ≈ 111.3 m.
        const double R = 6_378_137.0;
        var avgLat = (lat1 + lat2) / 2 * Math.PI / 180;
        var dLon = (lon2 - lon1) * Math.PI / 180 * Math.Cos(avgLat);
        var dLat = (lat2 - lat1) * Math.PI / 180;
        return Math.Sqrt(dLon * dLon + dLat * dLat) * R;
    }

    // ── meta ────────────────────────────────────────────────────────────────

    public string? GetMeta(string key)
    {
        lock (_gate)
        {
            using var connection = Open();
            return Scalar(connection, "SELECT valor FROM meta WHERE chave = @chave", ("@chave", key)) as string;
        }
    }

    public void SetMeta(string key, string value)
    {
        lock (_gate)
        {
            using var connection = Open();
            // An upsert: a new key is inserted and an existing one has its value replaced, so each
            // key holds one value.
            Run(connection, "INSERT INTO meta (chave, valor) VALUES (@chave, @valor) ON CONFLICT(chave) DO UPDATE SET valor = @valor",
                ("@chave", key), ("@valor", value));
        }
    }

    // ── tools of the trade ──────────────────────────────────────────────────

    /// <summary>Rows in each table, in one pass.</summary>
    public (int People, int Properties, int Technicians) Counts()
    {
        lock (_gate)
        {
            using var connection = Open();
            // Three separate COUNT(*) queries on one connection, each long result converted to
            // int.
            return (
                Convert.ToInt32(Scalar(connection, "SELECT COUNT(*) FROM pessoas"), CultureInfo.InvariantCulture),
                Convert.ToInt32(Scalar(connection, "SELECT COUNT(*) FROM imoveis"), CultureInfo.InvariantCulture),
                Convert.ToInt32(Scalar(connection, "SELECT COUNT(*) FROM tecnicos"), CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Bytes on disk, backups included.</summary>
    public long SizeBytes()
    {
        // Adds the register file, 0 when it does not exist yet, to the size of every backup
        // Backups lists.
        var file = File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0;
        return file + Backups().Sum(path => new FileInfo(path).Length);
    }

    /// <summary>Files already made, newest first by their dated names.</summary>
    public IReadOnlyList<string> Backups()
    {
        if (!Directory.Exists(BackupFolder))
            return [];
        // Names are registro-yyyy-MM-dd.db in one folder, so ordinal descending order of the paths
        // is newest date first, which BackupNow relies on when it keeps only the first
        // BackupsKept.
        return Directory.GetFiles(BackupFolder, "registro-*.db").OrderByDescending(path => path, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Put a daily copy down — but only the first time somebody opens the programme that
    /// day, so a working session that reopens the register all day still leaves one file.
    /// Judged by the names of the backups already there.
    /// </summary>
    public string? BackupIfDue(DateTime now)
    {
        // Without a register file there is nothing to copy, and BackupNow would create one by
        // opening it.
        if (!Exists)
            return null;

        // The day is written as yyyy-MM-dd in the invariant culture, the same form BackupNow names
        // files with, so any file from the same day, whatever the hour, makes this return null.
        var prefix = "registro-" + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return Backups().Any(path => Path.GetFileName(path).StartsWith(prefix, StringComparison.Ordinal))
            ? null
            : BackupNow(now);
    }

    public string BackupNow(DateTime? when = null)
    {
        var now = when ?? DateTime.Now;
        Directory.CreateDirectory(BackupFolder);
        var target = Path.Combine(BackupFolder, "registro-" + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".db");

        // Taken under the gate.  VACUUM INTO writes a compacted copy into a file that must not
        // exist yet, which is a safe way to copy a database while it is open.
        lock (_gate)
        {
            // An earlier copy from the same day is removed, so the day keeps only this newer one.
            if (File.Exists(target))
                File.Delete(target);
            using var connection = Open();
            Run(connection, "VACUUM INTO @target", ("@target", target));
        }

        // Backups lists newest first, so skipping BackupsKept keeps that many of the newest and
        // deletes all older files.
        foreach (var extra in Backups().Skip(BackupsKept))
            File.Delete(extra);

        return target;
    }

    /// <summary>
    /// Put a backup back over the current register.
    /// </summary>
    public void Restore(string backup)
    {
        if (!File.Exists(backup))
            throw new CadastroException("Esse backup já não existe — nada foi alterado.");

        // Checked before the current file is overwritten.
        try
        {
            // The candidate is opened read-only and without pooling, so the check neither changes
            // it nor keeps a handle on it after the using block. It must declare a schema version
            // of at least 1 and contain a meta table; a file SQLite cannot read as a database
            // throws SqliteException, which becomes the same message.
            using var check = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = backup, Mode = SqliteOpenMode.ReadOnly, Pooling = false
            }.ToString());
            check.Open();
            if (ReadSchemaVersion(check) < 1
                || Scalar(check, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'meta'") is not long found
                || found == 0)
                throw new CadastroException("Este ficheiro não é um backup do registo — nada foi alterado.");
        }
        catch (SqliteException failure)
        {
            throw new CadastroException("Este ficheiro não é um backup do registo — nada foi alterado.", failure);
        }

        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The copy replaces the register file whole, while the gate keeps this instance from
            // opening it during the copy.
            File.Copy(backup, FilePath, overwrite: true);
            // The next open migrates the restored file, and the cached key belongs to the file
            // that is leaving.
            _migrated = false;
            _keyCache = null;
        }
    }

    /// <summary>Remove the register and every backup of it.</summary>
    public void WipeAll()
    {
        // The file and the backup folder both go; clearing _migrated and _keyCache makes the next
        // Open build a fresh schema and Key make a new random key, as the stored one went with the
        // file.
        lock (_gate)
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
            if (Directory.Exists(BackupFolder))
                Directory.Delete(BackupFolder, recursive: true);
            _migrated = false;
            _keyCache = null;
        }
    }
}
