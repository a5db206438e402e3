/*
 * Turns the bytes of a parcel CSV into a SigefParcelFile. The bytes are decoded and the first 40
 * lines are offered to the dedicated vertex and limit readers. If neither claims the file, the
 * delimiter is detected and the header row is located by classifying its columns into Roles. Each
 * data row then becomes a vertex, with UTM rows projected using a zone taken from the row or from
 * the text above the header. Vertices are grouped into parcels by parcel code or denomination.
 * Every failure comes back as a file with Problem set and a masked, truncated header instead of an
 * exception.
 */
using System.Globalization;
using System.Text;
using App.Parsing;
using Localization;

namespace JalteTia.Geo.Sigef;

public static partial class SigefParcelCsv
{
    /// <summary>
    /// Limits how many leading lines are searched for a format marker or a header row, and how many
    /// lines are sampled for the delimiter.
    /// </summary>
    private const int SCAN_LINES = 40;

    /// <summary>
    /// The second argument makes invalid bytes throw, which is what lets DecodeBytes fall back to
    /// Latin-1 rather than insert replacement characters.
    /// </summary>
    private static readonly UTF8Encoding STRICT_UTF8 = new UTF8Encoding(false, true);

    public static SigefParcelFile Read(string fileName, byte[] bytes, string path = "")
    {
        string header;

        var text = DecodeBytes(bytes);
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF files.
        var lines = text.Split('\n').Select(f => f.TrimEnd('\r')).ToList();
        // Only failure results use this first non-blank line; a successful result rebuilds its
        // header from the detected header row.
        header = lines.FirstOrDefault(f => f.Trim().Length > 0) ?? string.Empty;

        SigefParcelFile FailWith(string f)
            => new()
            {
                FileName = fileName,
                Path = path,
                Format = SigefParcelFormat.Csv,
                Problem = f,
                Header = SigefParcelFiles.TruncateHeader(SigefPrivacy.MaskAll(header))
            };

        if (text.Trim().Length == 0)
        {
            return FailWith(StringTable.GetString330());
        }

        // A dedicated vertex or limit layout anywhere in the first 40 lines takes over entirely,
        // receiving the line index where it was detected.
        for (var i = 0; i < lines.Count && i < SCAN_LINES; i++)
        {
            var fmt = SigefParcelReader.DetectCsvKind(lines[i]);

            if (fmt == SigefCsvKind.Vertices)
            {
                return SigefParcelReader.ReadVertexFile(fileName, lines, i, path);
            }

            if (fmt == SigefCsvKind.Limits)
            {
                return SigefParcelReader.ReadLimitFile(fileName, lines, i, path);
            }
        }

        var delimiter = Detect([.. lines.Take(SCAN_LINES)]);
        var roles = Array.Empty<Role>();
        var headerIndex = -1;

        // The header is the first line whose classified cells hold a complete latitude/longitude
        // pair or a complete east/north pair; roles stays aligned with that line's columns.
        for (var i = 0; i < lines.Count && i < SCAN_LINES; i++)
        {
            var resolved = SplitCsvLine(lines[i], delimiter).Select(ClassifyHeader).ToArray();
            var coordinates = (resolved.Contains(Role.Lat) && resolved.Contains(Role.Lon))
               || (resolved.Contains(Role.East) && resolved.Contains(Role.North));

            if (coordinates)
            {
                headerIndex = i;
                roles = resolved;
                break;
            }
        }

        if (headerIndex < 0)
        {
            return FailWith(StringTable.GetString331());
        }

        var headerNames = SplitCsvLine(lines[headerIndex], delimiter);

        // Samples at most 20 non-blank data rows, used only to reclassify vertex code columns.
        var data = lines
            .Skip(headerIndex + 1)
            .Where(f => f.Trim().Length > 0)
            .Take(20)
            .Select(f => SplitCsvLine(f, delimiter))
            .ToList();

        for (var col = 0; col < roles.Length; col++)
        {
            var cells = data.Where(rows => col < rows.Length && rows[col].Trim().Length > 0).Select(rows => rows[col].Trim()).ToList();

            if (roles[col] == Role.VertexCode && cells.Count > 0)
            {
                // A column is treated as a parcel code when more than half its filled cells look
                // like one; for example, 7 of 12 gives 14 > 12 and switches, while 6 of 12 does
                // not.
                var parcelShaped = cells.Count(ValueParsing.IsParcelCode) * 2 > cells.Count;

                if (parcelShaped)
                {
                    roles[col] = Role.ParcelCode;
                }
            }
        }

        var index = new Dictionary<Role, int>();

        for (var col = 0; col < roles.Length; col++)
        {
            if (roles[col] != Role.None)
            {
                // TryAdd keeps the leftmost column for each role, so a repeated role in the header
                // is ignored after the first.
                index.TryAdd(roles[col], col);
            }
        }

        string GetCell(string[] cells, Role role)
            => !index.TryGetValue(role, out var column) || column >= cells.Length ? string.Empty : cells[column].Trim();

        // Among vertex code columns, one whose header contains one of these words wins over the
        // leftmost vertex code column chosen above.
        var vertexColumns = Enumerable.Range(0, roles.Length)
            .Where(f => roles[f] == Role.VertexCode
                     && ValueParsing.Sanitize(headerNames[f]).Split(' ').Any(w => w == StringTable.GetString363() || w == StringTable.GetString414() || w == StringTable.GetString401()))
            .ToList();

        if (vertexColumns.Count > 0)
        {
            index[Role.VertexCode] = vertexColumns[0];
        }

        // When both pairs are present, latitude/longitude wins and easting/northing is ignored.
        var geographic = index.ContainsKey(Role.Lat) && index.ContainsKey(Role.Lon);
        // Datum hints can sit in preamble lines or in the header itself, so all lines up to and
        // including the header are searched once as the fallback zone.
        var datumLine = string.Join(' ', lines.Take(headerIndex).Append(lines[headerIndex]));
        var datum = ZoneFromDatum(datumLine);

        var rows = new List<string[]>();

        // Unlike the 20-row sample, every non-blank line after the header is processed.
        for (var i = headerIndex + 1; i < lines.Count; i++)
        {
            if (lines[i].Trim().Length == 0)
            {
                continue;
            }

            rows.Add(SplitCsvLine(lines[i], delimiter));
        }

        var notes = new List<string>();
        var badRows = new List<int>();
        var groups = new List<(string Code, List<(string[] Cells, SigefParcelVertex Vertex)> Vertices, string Crs)>();
        // Rows group by parcel code, else by denomination, else all land in one group keyed by an
        // empty string.
        var grouping = index.ContainsKey(Role.ParcelCode) ? Role.ParcelCode : index.ContainsKey(Role.Denominacao) ? Role.Denominacao : Role.None;

        for (var i = 0; i < rows.Count; i++)
        {
            var cells = rows[i];
            double? lon;
            double? lat;
            string crs;

            if (geographic)
            {
                lon = ValueParsing.Number(GetCell(cells, Role.Lon));
                lat = ValueParsing.Number(GetCell(cells, Role.Lat), true);
                crs = StringTable.GetString300();
            }
            else
            {
                // A row's own zone and hemisphere cells take priority over the datum text; a UTM
                // row with neither makes the whole file fail at that row.
                var zone = InferZone(GetCell(cells, Role.Zone), GetCell(cells, Role.Hemisphere)) ?? datum;
                var east = ValueParsing.Number(GetCell(cells, Role.East));
                var north = ValueParsing.Number(GetCell(cells, Role.North));

                if (zone == null)
                {
                    return FailWith(StringTable.GetString332());
                }

                lon = null;
                lat = null;
                crs = StringTable.GetString333() + zone.Value.Zone + (zone.Value.South ? StringTable.GetString61() : StringTable.GetString60());

                if (east is { } e && north is { } n)
                {
                    // Projection happens only when a coordinate system is found for the zone;
                    // otherwise lon and lat stay null and the row is counted as bad below.
                    var epsgSirgas = Points.PointCoordinates.SirgasUtm(zone.Value.Zone, zone.Value.South);

                    if (epsgSirgas is { } sirgas && Projections.CoordinateSystems.Find(sirgas) is { } system)
                    {
                        var projected = system.ToLatLong(e, n);
                        lon = projected.Item2;
                        lat = projected.Item1;
                    }
                }
            }

            // Rows lacking either value, or outside ±90 latitude or ±180 longitude, are skipped
            // and reported instead of failing the file.
            if (lon is not { } lo || lat is not { } la || Math.Abs(la) > 90 || Math.Abs(lo) > 180)
            {
                // The reported number is headerIndex + 2 + i; for example, a header at index 0 and
                // the first data row give 2.
                badRows.Add(headerIndex + 2 + i);
                continue;
            }

            var vertex = new SigefParcelVertex { Code = GetCell(cells, Role.VertexCode), Lon = lo, Lat = la, Alt = ValueParsing.Number(GetCell(cells, Role.Alt)), SigmaLon = ValueParsing.Number(GetCell(cells, Role.SigmaLon)), SigmaLat = ValueParsing.Number(GetCell(cells, Role.SigmaLat)), SigmaAlt = ValueParsing.Number(GetCell(cells, Role.SigmaAlt)), Method = GetCell(cells, Role.Method), Limit = GetCell(cells, Role.Limit), Confrontante = GetCell(cells, Role.Confrontante), Cns = GetCell(cells, Role.Cns), Matricula = GetCell(cells, Role.Matricula) };
            var groupKey = grouping == Role.None ? string.Empty : GetCell(cells, grouping);
            // Group keys compare ignoring case, and each group keeps the CRS of the first row that
            // created it.
            var at = groups.FindIndex(f => string.Equals(f.Code, groupKey, StringComparison.OrdinalIgnoreCase));

            if (at < 0)
            {
                groups.Add((groupKey, [], crs));
                at = groups.Count - 1;
            }

            groups[at].Vertices.Add((cells, vertex));
        }

        if (badRows.Count > 0)
        {
            // Several bad rows are summarised as a count plus the first row number; a single bad
            // row is reported by its number alone.
            notes.Add(badRows.Count != 1
                ? string.Concat(badRows.Count.ToString(CultureInfo.InvariantCulture), StringTable.GetString334(),
                    badRows[0].ToString(CultureInfo.InvariantCulture),
                    StringTable.GetString99())
                : string.Concat(StringTable.GetString236(),
                    badRows[0].ToString(CultureInfo.InvariantCulture),
                    StringTable.GetString335()));
        }

        var parcels = new List<SigefParcel>();
        foreach (var (code, vertices, groupCrs) in groups)
        {
            string GetGroupCell(Role role)
                => vertices.Select(f => GetCell(f.Cells, role)).FirstOrDefault(f => f.Length > 0) ?? string.Empty;

            var ordered = SigefParcelFiles.RemoveTrailingDuplicates([.. vertices.Select(f => f.Vertex)]);
            var parcelCode = grouping == Role.ParcelCode ? code : GetGroupCell(Role.ParcelCode);
            var denomination = GetGroupCell(Role.Denominacao);

            // A group left with fewer than three vertices cannot form a polygon; it is reported
            // under its denomination, code or a generic label and dropped.
            if (ordered.Count < 3)
            {
                notes.Add(string.Concat(denomination.Length > 0 ? denomination
                                          : parcelCode.Length > 0 ? parcelCode : StringTable.GetString336(),
                        StringTable.GetString337()));
                continue;
            }

            parcels.Add(new SigefParcel {
                Code = parcelCode, Denominacao = denomination, Matricula = GetGroupCell(Role.Matricula), Cns = GetGroupCell(Role.Cns), Sncr = GetGroupCell(Role.Sncr), Municipio = GetGroupCell(Role.Municipio), Detentor = GetGroupCell(Role.Detentor), Documento = SigefPrivacy.Mask(GetGroupCell(Role.Documento)), DeclaredAreaHa = ValueParsing.Number(GetGroupCell(Role.Area)), Vertices = ordered, Crs = groupCrs
            });
        }

        if (parcels.Count == 0)
        {
            // The with expression keeps the notes, so the caller can still see why each group was
            // dropped.
            return FailWith(StringTable.GetString241()) with { Notes = notes };
        }

        return new SigefParcelFile { FileName = fileName, Path = path, Format = SigefParcelFormat.Csv, Parcels = parcels, // Never the raw header — it can carry names and CPF/CNPJ.
            Header = SigefParcelFiles.TruncateHeader(SigefPrivacy.MaskAll(string.Join(delimiter, headerNames))), Notes = notes };
    }

    // --- format detection -------------------------------------------------------

    internal static string DecodeBytes(byte[] bytes)
    {
        // Skips a UTF-8 byte order mark (EF BB BF) so it does not end up in the first header cell.
        var skip = bytes.Length >= 3 && bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191 ? 3 : 0;

        try
        {
            return STRICT_UTF8.GetString(bytes, skip, bytes.Length - skip);
        }
        catch (DecoderFallbackException)
        {
            // The Latin-1 fallback decodes the whole array, since any byte sequence is valid
            // Latin-1.
            return Encoding.Latin1.GetString(bytes); // legacy Latin-1
        }
    }

    // Delimiter by count in the sample: semicolon unless tabs outnumber it, then tab, then comma.
    private static char Detect(IEnumerable<string> lines)
    {
        // For example, 4 semicolons and 9 tabs gives tab; 4 and 4 gives semicolon; commas count
        // only when neither of the other two appears at all.
        var text = string.Join('\n', lines);
        var semicolons = text.Count(f => f == ';');
        var tabs = text.Count(f => f == '\t');
        var commas = text.Count(f => f == ',');

        if (semicolons > 0 && (semicolons >= tabs))
        {
            return ';';
        }

        if (tabs > 0)
        {
            return '\t';
        }

        if (commas > 0)
        {
            return ',';
        }

        return ';';
    }

    // Splits a line honoring "quoted cells". Delimiters inside quotes are kept.
    internal static string[] SplitCsvLine(string line, char delimiter)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;

        // A single pass keeps one quoted flag; an unterminated quote swallows the rest of the line
        // into the last cell.
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];

            if (quoted)
            {
                // Inside quotes, a doubled quote becomes one literal quote and the scan skips its
                // second half.
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = false;
                }
                else
                {
                    cell.Append(c);
                }
            }
            else if (c == '"' && cell.ToString().Trim().Length == 0)
            {
                cell.Clear();
                quoted = true;
            }
            else if (c == delimiter)
            {
                cells.Add(cell.ToString());
                cell.Clear();
            }
            else
            {
                cell.Append(c);
            }
        }

        // The final cell is always added, so an empty line gives one empty cell and a trailing
        // delimiter gives a trailing empty cell.
        cells.Add(cell.ToString());
        return [.. cells];
    }

    // --- column dictionary --------------------------------------------------------

    internal enum Role
    {
        None,
        VertexCode,
        ParcelCode,
        Lon,
        Lat,
        East,
        North,
        Alt,
        SigmaLon,
        SigmaLat,
        SigmaAlt,
        Method,
        Limit,
        Confrontante,
        Cns,
        Matricula,
        Sncr,
        Municipio,
        Denominacao,
        Detentor,
        Documento,
        Area,
        Zone,
        Hemisphere
    }

    /// <summary>
    /// Maps one header cell to a Role through an ordered chain of checks where the first match
    /// wins, so moving a check changes results. Has tests for a whole word, Begins tests the start
    /// of the sanitized header, and HasWordPrefix tests the start of any word.
    /// </summary>
    internal static Role ClassifyHeader(string header)
    {
        var normal = ValueParsing.Sanitize(header);

        if (normal.Length == 0)
        {
            return Role.None;
        }

        // Variance/RMS columns would otherwise be classified as the coordinate themselves.
        var words = normal.Split(' ');
        bool Has(string f)
            => words.AsSpan().Contains(f);
        bool Begins(string f)
            => words[0] == f || normal.StartsWith(f, StringComparison.Ordinal);
        bool HasWordPrefix(string f)
            => words.Any(w => w.StartsWith(f, StringComparison.Ordinal));

        if (Has(StringTable.GetString338())
         || Has(StringTable.GetString339())
         || Has(StringTable.GetString340())
         || Has(StringTable.GetString341())
         || (words.Length > 1 && words[0] == StringTable.GetString211()))
        {
            // Inside the precision group, the axis words decide between longitude, latitude and
            // altitude precision.
            if (Has(StringTable.GetString342())
             || Has(StringTable.GetString343())
             || Has(StringTable.GetString344())
             || Has(StringTable.GetString345())
             || Has(StringTable.GetString346())
             || Has(StringTable.GetString347())
             || Has(StringTable.GetString348()))
            {
                return Role.SigmaLon;
            }

            if (Has(StringTable.GetString349())
             || Has(StringTable.GetString350())
             || Has(StringTable.GetString351())
             || Has(StringTable.GetString352())
             || Has(StringTable.GetString353()))
            {
                return Role.SigmaLat;
            }

            if (Has(StringTable.GetString354())
             || Has(StringTable.GetString355())
             || Has(StringTable.GetString7())
             || Has(StringTable.GetString356()))
            {
                return Role.SigmaAlt;
            }

            // A precision header with no recognised axis is ignored, not allowed to fall through
            // to the coordinate rules.
            return Role.None;
        }

        bool lon = Begins(StringTable.GetString344())
          || normal == StringTable.GetString342()
          || normal == StringTable.GetString343()
          || normal == StringTable.GetString357();

        if (lon || normal.StartsWith(StringTable.GetString358(), StringComparison.Ordinal))
        {
            return Role.Lon;
        }

        if (Begins(StringTable.GetString350())
         || normal == StringTable.GetString349()
         || normal.StartsWith(StringTable.GetString359(), StringComparison.Ordinal))
        {
            return Role.Lat;
        }

        var eastKeyword = EAST_WORDS.Contains(normal);
        // Besides the exact set, a header of at most three words whose first word is one of two
        // easting forms counts, unless it contains the excluded word.
        eastKeyword = eastKeyword || ((words[0] == StringTable.GetString346() || words[0] == StringTable.GetString347()) && words.Length <= 3 && !Has(StringTable.GetString360()));

        if (eastKeyword)
        {
            return Role.East;
        }

        var northKeyword = NORTH_WORDS.Contains(normal);
        // The northing rule has the same shape but excludes four words, one of which also
        // identifies vertex code columns.
        northKeyword = northKeyword || ((words[0] == StringTable.GetString352() || words[0] == StringTable.GetString353()) && words.Length <= 3 && !Has(StringTable.GetString361()) && !Has(StringTable.GetString362()) && !Has(StringTable.GetString363()) && !Has(StringTable.GetString364()));

        if (northKeyword)
        {
            return Role.North;
        }

        var altPrefix = Begins(StringTable.GetString355());
        // The single letters "h" and "z" are accepted as altitude headers.
        var altKeyword = normal is "h" or "z"
                      || normal == StringTable.GetString354()
                      || normal == StringTable.GetString365()
                      || normal == StringTable.GetString366()
                      || normal == StringTable.GetString367()
                      || normal == StringTable.GetString368();

        if (altPrefix || altKeyword)
        {
            return Role.Alt;
        }

        if (HasWordPrefix(StringTable.GetString369()))
        {
            return Role.Method;
        }

        if (HasWordPrefix(StringTable.GetString370()))
        {
            return Role.Limit;
        }

        if (HasWordPrefix(StringTable.GetString371()) || Has(StringTable.GetString372()))
        {
            return Role.Confrontante;
        }

        if (Has(StringTable.GetString373()))
        {
            return Role.Cns;
        }

        if (HasWordPrefix(StringTable.GetString374()) || HasWordPrefix(StringTable.GetString375()))
        {
            return Role.Matricula;
        }

        if (Has(StringTable.GetString376()) || Has(StringTable.GetString377()) || normal.Contains(StringTable.GetString378(), StringComparison.Ordinal))
        {
            return Role.Sncr;
        }

        if (HasWordPrefix(StringTable.GetString379()))
        {
            return Role.Municipio;
        }

        var document = Has(StringTable.GetString380()) || Has(StringTable.GetString381());
        document = document || normal == StringTable.GetString382()
                             || normal == StringTable.GetString383();

        if (document)
        {
            return Role.Documento;
        }

        if (HasWordPrefix(StringTable.GetString384())
         || HasWordPrefix(StringTable.GetString385())
         || normal.Contains(StringTable.GetString386(), StringComparison.Ordinal)
         || normal == StringTable.GetString387())
        {
            return Role.Detentor;
        }

        if (HasWordPrefix(StringTable.GetString388())
         || normal == StringTable.GetString389()
         || normal == StringTable.GetString390()
         || normal == StringTable.GetString391())
        {
            return Role.Denominacao;
        }

        if (Begins(StringTable.GetString392()))
        {
            return Role.Area;
        }

        var zone = Has(StringTable.GetString393()) || Has(StringTable.GetString394()) || Has(StringTable.GetString395()) || Has(StringTable.GetString396());

        if (zone)
        {
            return Role.Zone;
        }

        if (Has(StringTable.GetString397()))
        {
            return Role.Hemisphere;
        }

        // These words force None before the vertex and parcel rules, which could otherwise claim
        // the column.
        if (Has(StringTable.GetString398()) || Has(StringTable.GetString364()) || Has(StringTable.GetString399()))
        {
            return Role.None;
        }

        if (HasWordPrefix(StringTable.GetString400()) || Has(StringTable.GetString401()))
        {
            return Role.VertexCode;
        }

        var parcel = HasWordPrefix(StringTable.GetString402())
                  || HasWordPrefix(StringTable.GetString403())
                  || normal == StringTable.GetString404()
                  || normal == StringTable.GetString405()
                  || normal == StringTable.GetString406();

        if (parcel)
        {
            return Role.ParcelCode;
        }

        // The last resort is an exact whole-header match against VERTEX_WORDS; anything else is
        // ignored.
        return VERTEX_WORDS.Contains(normal) ? Role.VertexCode : Role.None;
    }
}
