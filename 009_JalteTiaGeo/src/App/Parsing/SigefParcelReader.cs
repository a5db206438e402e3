/*
 * Reads SIGEF CSV exports whose fields are separated by ';' and turns them into SigefParcelFile
 * results. DetectCsvKind looks at the header row to choose between the vertex layout and the limit
 * layout, and the caller then passes the lines and the header index to ReadVertexFile or
 * ReadLimitFile. Both readers split the data rows and look up cells by normalized header name.
 * They group rows by parcel code and use SplitRingsByIndex to cut each parcel into exterior and
 * internal rings. The vertex reader also compares geographic and planar coordinates through
 * ProjectionDivergence, while the limit reader builds each ring from the start points of its
 * edges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Localization;
using JalteTia.Geo.Points;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Sigef;

namespace App.Parsing;

// Leitura dos CSV do SIGEF, com separador ';': um arquivo de vértices e um
// arquivo de limites (confrontantes).
internal static partial class SigefParcelReader
{
    /// <summary>Rótulo de um CSV de vértices do SIGEF.</summary>
    public const string VerticesSignature = "SIGEF, vértices";

    /// <summary>Rótulo de um CSV de limites do SIGEF.</summary>
    public const string LimitsSignature = "SIGEF, limites";

    /// <summary>Tolerância de divergência entre a coordenada geográfica do CSV e a plana, em metros.</summary>
    public const double ProjectionTolerance = 0.05;

    /// <summary>
    /// Columns that must all appear in the header for a vertex file. They are compared exactly with
    /// the trimmed, upper-cased header cells, and the Cell helpers look up the same names.
    /// </summary>
    private static readonly string[] VertexColumns = [StringTable.GetString223(), StringTable.GetString224(), StringTable.GetString230(), StringTable.GetString232(), StringTable.GetString222()];

    /// <summary>
    /// Columns that must all appear in the header for a limit file. The vertex test runs first, so
    /// a header holding both sets is classed as vertices.
    /// </summary>
    private static readonly string[] LimitColumns = [StringTable.GetString223(), StringTable.GetString249(), StringTable.GetString250(), StringTable.GetString222()];

    /// <summary>
    /// Used to parse numbers and to print line numbers and counts, so the output does not depend on
    /// the machine's culture.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Culture used only to format the distances in the divergence note.
    /// </summary>
    private static readonly CultureInfo DisplayCulture = CultureInfo.GetCultureInfo(StringTable.GetString257());

    /// <summary>Classifica o CSV pelo cabeçalho <paramref name="content" />.</summary>
    /// <returns><see cref="SigefCsvKind.Generic" />, se a classificação falha.</returns>
    public static SigefCsvKind DetectCsvKind(string content)
    {
        List<string> list = ReadHeaderColumns(content);
        // List.Contains is an exact, case-sensitive match, so a single missing or misspelled
        // column makes the file fall through to the next test.
        if (VertexColumns.All(list.Contains))
        {
            return SigefCsvKind.Vertices;
        }
        if (LimitColumns.All(list.Contains))
        {
            return SigefCsvKind.Limits;
        }
        return SigefCsvKind.Generic;
    }

    /// <summary>Divide a primeira linha no separador ';' e devolve as colunas normalizadas.</summary>
    private static List<string> ReadHeaderColumns(string content)
    {
        // The leading U+FEFF byte-order mark is stripped first, so it does not stick to the first
        // column name and make that column fail to match.
        return SigefParcelCsv.SplitCsvLine(content.TrimStart('\uFEFF'), ';').Select((string c) => c.Trim().ToUpperInvariant()).ToList();
    }

    /// <summary>Linhas de dados (não vazias) depois de <paramref name="index" />, com o número da linha.</summary>
    private static List<(int Line, string[] Cells)> DataRows(IReadOnlyList<string> lines, int index)
    {
        List<(int, string[])> list = [];
        for (int i = index + 1; i < lines.Count; i++)
        {
            // Blank or whitespace-only lines are dropped here, so they never show up among the
            // skipped lines.
            if (lines[i].Trim().Length > 0)
            {
                list.Add((i + 1, SigefParcelCsv.SplitCsvLine(lines[i], ';')));
            }
        }
        return list;
    }

    private static bool IsInternalFlag(string value)
    {
        // The cell is folded by ValueParsing.Fold and then checked for an ordinal prefix from the
        // string table. A true result puts the row in an internal ring.
        return ValueParsing.Fold(value).StartsWith(StringTable.GetString220(), StringComparison.Ordinal);
    }

    /// <summary>Inteiro (invariante) ou <see langword="null" />, se <paramref name="text" /> é vazio ou inválido.</summary>
    private static int? ParseInt(string text)
    {
        // An empty or blank cell fails TryParse and gives null. NumberStyles.Integer accepts a
        // leading sign and surrounding whitespace.
        if (!int.TryParse(text.Trim(), NumberStyles.Integer, Invariant, out var result))
        {
            return null;
        }
        return result;
    }

    /// <summary>Decimal (invariante) ou <see langword="null" />, se o texto é vazio.</summary>
    private static double? ParseDouble(string text)
    {
        string text2 = text.Trim();
        if (text2.Length == 0)
        {
            return null;
        }
        // The fast invariant parse runs only when the text has no comma. For example, "12.5"
        // returns 12.5 here, while "12,5" and any non-finite or unparseable text go to
        // ValueParsing.Number.
        if (!text2.Contains(',') && double.TryParse(text2, NumberStyles.Float, Invariant, out var result) && double.IsFinite(result))
        {
            return result;
        }
        return ValueParsing.Number(text2);
    }

    /// <summary>Extrai o primeiro ponto de um WKT `POINT Z (lon lat alt)`.</summary>
    private static (double Lon, double Lat)? ParsePoint(string wkt)
    {
        // Only the first POINT in the cell is read, and only its first two numbers are captured.
        // Altitude comes from its own column instead.
        Match match = PointRegex().Match(wkt);
        if (!match.Success)
        {
            return null;
        }
        (double, double)? tuple = ParseLonLat(match.Groups[1].Value, match.Groups[2].Value);
        (double, double)? nullable = tuple;
        // Null here means the coordinates did not parse or were out of range, and the caller then
        // skips the row.
        if (!nullable.HasValue)
        {
            return null;
        }
        var (item, item2) = nullable.GetValueOrDefault();
        return (Lon: item, Lat: item2);
    }

    private static (double Lon, double Lat)? ParseLonLat(string lonText, string latText)
    {
        // Both texts must parse as finite numbers with |lon| ≤ 180 and |lat| ≤ 90. For example,
        // ("-47.9", "-15.8") is accepted, while a longitude of 200 gives null.
        if (!double.TryParse(lonText, NumberStyles.Float, Invariant, out var result) || !double.TryParse(latText, NumberStyles.Float, Invariant, out var result2) || !double.IsFinite(result) || !double.IsFinite(result2) || !(Math.Abs(result) <= 180.0) || !(Math.Abs(result2) <= 90.0))
        {
            return null;
        }
        return (Lon: result, Lat: result2);
    }

    /// <summary>Pontos inicial e final de um WKT <c>LINESTRING Z (lon lat alt, …)</c>.</summary>
    private static ((double Lon, double Lat)? Start, (double Lon, double Lat)? End) ParseLineEnds(string wkt)
    {
        // The capture stops at the first ')', so only the first LINESTRING in the cell is read.
        Match match = LineStringRegex().Match(wkt);
        if (!match.Success)
        {
            return (Start: null, End: null);
        }
        // Points are split on commas and each point on whitespace. Points with fewer than two
        // tokens are dropped, but points whose values are invalid stay as null entries, so Start
        // or End can be null even when the list has two or more items.
        List<(double, double)?> list = (from s in match.Groups[1].Value.Split(',')
                                        select s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries) into p
                                        where p.Length >= 2
                                        select ParseLonLat(p[0], p[1])).ToList();
        // A line needs at least two points to have distinct ends, so anything shorter leaves both
        // ends null.
        if (list.Count < 2)
        {
            return (Start: null, End: null);
        }
        return (Start: list[0], End: list[list.Count - 1]);
    }

    /// <summary>Agrupa os itens em externos e internos e abre um novo ring sempre que um índice se repete; cada ring é ordenado pelo índice quando todos os seus itens o têm.</summary>
    internal static List<(bool Internal, List<T> Items)> SplitRingsByIndex<T>(IEnumerable<T> items, Func<T, bool> isInternal, Func<T, int?> index)
    {
        // Grouping by the flag and ordering by key puts the exterior (false) group before the
        // internal (true) group. Inside each group the input order is kept.
        List<(bool, List<T>)> source = [];
        foreach (IGrouping<bool, T> item3 in from g in items.GroupBy(isInternal)
                                             orderby g.Key
                                             select g)
        {
            List<T> list = [];
            HashSet<int> hashSet = [];
            foreach (T item in item3)
            {
                // A repeated index closes the current ring, and the new ring's set starts with
                // that index. Indices 1,2,3,1,2,3 give two rings. Items with a null index never
                // cause a split.
                if (index(item) is int num && !hashSet.Add(num))
                {
                    source.Add((item3.Key, list));
                    list = [];
                    hashSet = [num];
                }
                list.Add(item);
            }
            // The last open ring is added here. A ring can never be added empty, because the first
            // item of a group cannot repeat an index.
            if (list.Count > 0)
            {
                source.Add((item3.Key, list));
            }
        }
        // A ring is sorted by index only when every item has one. OrderBy is stable, so equal
        // indices keep their file order. If any item lacks an index, the ring stays in file order.
        return source.Select(((bool Internal, List<T> Items) b) => (b.Internal, (!b.Items.All((T i) => index(i) is not null)) ? b.Items : b.Items.OrderBy((T i) => index(i).Value).ToList())).ToList();
    }

    /// <summary>Arquivo sem parcelas, com o problema indicado.</summary>
    private static SigefParcelFile FailedFile(string fileName, string path, SigefCsvKind kind, string header, string problem)
    {
        // Parcels is left unset, so a failed file carries only the header, the problem text and
        // whatever the caller adds.
        return new SigefParcelFile
        {
            FileName = fileName,
            Path = path,
            Format = SigefParcelFormat.Csv,
            Kind = kind,
            Problem = problem,
            Header = SigefParcelFiles.TruncateHeader(header)
        };
    }

    /// <summary>Converte um CSV de vértices. <paramref name="index" /> é a linha do cabeçalho.</summary>
    public static SigefParcelFile ReadVertexFile(string fileName, IReadOnlyList<string> lines, int index, string path)
    {
        List<string> columns = ReadHeaderColumns(lines[index]);
        // The header summary is a prefix from the string table followed by the non-empty
        // normalized column names joined with ';'.
        string header = string.Concat(StringTable.GetString221(), string.Join(';', columns.Where((string c) => c.Length > 0)));
        List<VertexRecord> rows = [];
        List<int> skipped = [];
        // A row whose geometry cell has no valid POINT is not converted, and only its line number
        // is kept for the note.
        foreach (var (line, cells) in DataRows(lines, index))
        {
            (double Lon, double Lat)? point = ParsePoint(Cell(cells, StringTable.GetString222()));
            if (!point.HasValue)
            {
                skipped.Add(line);
                continue;
            }
            // The parcel code is lower-cased so that codes differing only in case are grouped
            // together. Altitude goes through ParseDouble, while sigmas and planar coordinates use
            // ValueParsing.Number directly.
            rows.Add(new VertexRecord(Cell(cells, StringTable.GetString223()).ToLowerInvariant(), new SigefParcelVertex
            {
                Code = Cell(cells, StringTable.GetString224()),
                Lon = point.Value.Lon,
                Lat = point.Value.Lat,
                Alt = ParseDouble(Cell(cells, StringTable.GetString225())),
                SigmaLon = ValueParsing.Number(Cell(cells, StringTable.GetString226())),
                SigmaLat = ValueParsing.Number(Cell(cells, StringTable.GetString227())),
                SigmaAlt = ValueParsing.Number(Cell(cells, StringTable.GetString228())),
                Method = Cell(cells, StringTable.GetString229()),
                Type = Cell(cells, StringTable.GetString230()).ToUpperInvariant()
            }, IsInternalFlag(Cell(cells, StringTable.GetString231())), ParseInt(Cell(cells, StringTable.GetString232())), ValueParsing.Number(Cell(cells, StringTable.GetString233())), ValueParsing.Number(Cell(cells, StringTable.GetString234()))));
        }
        List<string> notes = [];
        if (skipped.Count > 0)
        {
            // With one skipped line the note names that line. With more, it gives the count and
            // only the first line number.
            notes.Add((skipped.Count == 1) ? (StringTable.GetString236() + skipped[0].ToString(Invariant) + StringTable.GetString237()) : (skipped.Count.ToString(Invariant) + StringTable.GetString235() + skipped[0].ToString(Invariant) + StringTable.GetString99()));
        }
        List<SigefParcel> parcels = [];
        // GroupBy keeps parcels in the order their first row appears.
        foreach (IGrouping<string, VertexRecord> group in rows.GroupBy((VertexRecord r) => r.Parcel))
        {
            List<(bool Internal, List<VertexRecord> Items)> rings = SplitRingsByIndex(group, (VertexRecord r) => r.Internal, (VertexRecord r) => r.Index);
            List<(bool Internal, List<VertexRecord> Items)> exterior = rings.Where(((bool Internal, List<VertexRecord> Items) r) => !r.Internal).ToList();
            List<string> parcelNotes = [];
            // A parcel with no exterior ring, or with fewer than three vertices in its first
            // exterior ring, is dropped, and the note goes to the file rather than to a parcel.
            if (exterior.Count == 0 || exterior[0].Items.Count < 3)
            {
                notes.Add(StringTable.GetString238());
                continue;
            }
            // Extra exterior rings only add a note. Only the first one becomes the outline, and
            // the others are also left out of the divergence check.
            if (exterior.Count > 1)
            {
                parcelNotes.Add(StringTable.GetString239());
            }
            // Only internal rings with at least three vertices become holes. The count comparison
            // below notes any that were too short.
            List<IReadOnlyList<SigefParcelVertex>> holes = rings.Where(((bool Internal, List<VertexRecord> Items) r) => r.Internal && r.Items.Count >= 3).Select(((bool Internal, List<VertexRecord> Items) r) => (IReadOnlyList<SigefParcelVertex>)[.. r.Items.Select((VertexRecord i) => i.Vertex).ToList()]).ToList();
            if (rings.Count(((bool Internal, List<VertexRecord> Items) r) => r.Internal) > holes.Count)
            {
                parcelNotes.Add(StringTable.GetString240());
            }
            List<VertexRecord> allRows = [];
            // The divergence check covers the first exterior ring plus every internal ring,
            // including the short ones that were not kept as holes.
            allRows.AddRange(exterior[0].Items.Concat(rings.Where(((bool Internal, List<VertexRecord> Items) r) => r.Internal).SelectMany(((bool Internal, List<VertexRecord> Items) r) => r.Items)));
            string divergence = ProjectionDivergence([.. allRows]);
            if (divergence != null)
            {
                parcelNotes.Add(divergence);
            }
            List<SigefParcelVertex> outer = [];
            outer.AddRange(exterior[0].Items.Select((VertexRecord i) => i.Vertex));
            parcels.Add(new SigefParcel
            {
                Code = group.Key,
                Vertices = [.. outer],
                Holes = holes,
                Notes = parcelNotes
            });
        }
        if (parcels.Count == 0)
        {
            // When no parcel survives, the failed file still carries the skipped-line and
            // dropped-parcel notes, set through a record with-expression.
            return FailedFile(fileName, path, SigefCsvKind.Vertices, header, StringTable.GetString241()) with
            {
                Notes = notes
            };
        }
        return new SigefParcelFile
        {
            FileName = fileName,
            Path = path,
            Format = SigefParcelFormat.Csv,
            Kind = SigefCsvKind.Vertices,
            Parcels = parcels,
            Header = SigefParcelFiles.TruncateHeader(header),
            Notes = notes
        };

        // Lookup by normalized header name. A missing column or a row shorter than the header
        // gives an empty string, which the parsers above turn into null or empty values.
        string Cell(string[] cells, string column)
        {
            int position = columns.IndexOf(column);
            if (position < 0 || position >= cells.Length)
            {
                return string.Empty;
            }
            return cells[position].Trim();
        }
    }

    /// <summary>Compara as coordenadas geográficas com as planas na zona SIRGAS 2000 UTM da média dos pontos; devolve a nota de divergência ou <see langword="null" />.</summary>
    private static string ProjectionDivergence(IReadOnlyList<VertexRecord> rows)
    {
        // Points at exactly (0, 0) are treated as unset and are excluded from both the zone choice
        // and the comparison.
        List<VertexRecord> list = rows.Where((VertexRecord r) => r.Vertex.Lon != 0.0 || r.Vertex.Lat != 0.0).ToList();
        if (list.Count == 0)
        {
            return null;
        }
        // The zone comes from the mean longitude and the hemisphere from the sign of the mean
        // latitude, so a parcel that crosses a zone border is projected into one zone only.
        int num = PointCoordinates.Zone(list.Average((VertexRecord r) => r.Vertex.Lon));
        bool south = list.Average((VertexRecord r) => r.Vertex.Lat) < 0.0;
        int? num2 = PointCoordinates.SirgasUtm(num, south);
        // With no SIRGAS UTM code for that zone, or no coordinate system for the code, the check
        // is skipped silently.
        if (!num2.HasValue)
        {
            return null;
        }
        int value = num2.GetValueOrDefault();
        CoordinateSystem coordinateSystem = CoordinateSystems.Find(value);
        if (coordinateSystem == null)
        {
            return null;
        }
        List<(string Code, double Distance)> list2 = [];
        foreach (VertexRecord row in list)
        {
            // Vertices without both planar coordinates cannot be compared and are skipped.
            if (!row.MetricX.HasValue || !row.MetricY.HasValue)
            {
                continue;
            }
            (double, double) tuple = coordinateSystem.FromLatLong(row.Vertex.Lat, row.Vertex.Lon);
            var (val, val2) = tuple;
            // Euclidean distance in metres between the projected point and the CSV's X/Y. For
            // example, dx 0.03 and dy 0.04 give 0.05, which is not above the tolerance, while 0.06
            // would be reported.
            double num3 = Math.Sqrt(Math.Pow(val - row.MetricX.Value, 2.0) + Math.Pow(val2 - row.MetricY.Value, 2.0));
            if (num3 > ProjectionTolerance)
            {
                list2.Add((row.Vertex.Code, num3));
            }
        }
        if (list2.Count == 0)
        {
            return null;
        }
        // At most six vertices are listed. Distances under 10 m show two decimals, so 0.1234 shows
        // as 0.12, and larger ones show one, so 12.34 shows as 12.3.
        string arg = string.Join(StringTable.GetString64(), list2.Take(6).Select(((string Code, double Distance) o) => o.Code + "=" + o.Distance.ToString((o.Distance < 10.0) ? "F2" : "F1", DisplayCulture) + " m"));
        // The wording is chosen by count, with a single-vertex phrase when exactly one vertex
        // diverges.
        string arg2 = ((list2.Count != 1) ? (StringTable.GetString242() + list2.Count.ToString(Invariant) + StringTable.GetString243()) : StringTable.GetString244());
        // The note names the zone number and the hemisphere. An extra marker is appended when more
        // than six vertices diverge.
        return arg2 + $"{StringTable.GetString245()}{num.ToString(Invariant)}{(south ? StringTable.GetString61() : StringTable.GetString60())}{StringTable.GetString246()}{arg}{((list2.Count > 6) ? StringTable.GetString56() : string.Empty)}{StringTable.GetString247()}";
    }

    /// <summary>Converte um CSV de limites. <paramref name="index" /> é a linha do cabeçalho.</summary>
    public static SigefParcelFile ReadLimitFile(string fileName, IReadOnlyList<string> lines, int index, string path)
    {
        List<string> columns = ReadHeaderColumns(lines[index]);
        string header = string.Concat(StringTable.GetString248(), string.Join(';', columns.Where((string c) => c.Length > 0)));
        List<SigefLimitRow> rows = [];
        foreach (var (line, cells) in DataRows(lines, index))
        {
            // Rows with a missing or unreadable LINESTRING are still kept, with null start and end
            // coordinates.
            var (start, end) = ParseLineEnds(Cell(cells, StringTable.GetString222()));
            // Every data row goes into Limits, including rows whose geometry did not parse.
            rows.Add(new SigefLimitRow(Cell(cells, StringTable.GetString223()).ToLowerInvariant(), Cell(cells, StringTable.GetString249()), Cell(cells, StringTable.GetString250()), Cell(cells, StringTable.GetString251()).ToUpperInvariant(), ValueParsing.Number(Cell(cells, StringTable.GetString252())), ValueParsing.Number(Cell(cells, StringTable.GetString253())), Cell(cells, StringTable.GetString254()), IsInternalFlag(Cell(cells, StringTable.GetString231())), ParseInt(Cell(cells, StringTable.GetString232())), line, start?.Lon, start?.Lat, end?.Lon, end?.Lat));
        }
        List<string> notes = [];
        List<SigefParcel> parcels = [];
        foreach (IGrouping<string, SigefLimitRow> group in rows.GroupBy((SigefLimitRow r) => r.Parcel))
        {
            // Rings are split before rows without a start point are removed, so a row without
            // geometry still counts when checking for repeated indices.
            List<(bool Internal, List<SigefLimitRow> Items)> rings = SplitRingsByIndex(group, (SigefLimitRow r) => r.Internal, (SigefLimitRow r) => r.Index).Select(((bool Internal, List<SigefLimitRow> Items) r) => (r.Internal, Items: r.Items.Where((SigefLimitRow i) => i.StartLon is not null).ToList())).ToList();
            // Only the first exterior ring is used, and extra exterior rings are dropped without a
            // note. When none exists, the default tuple gives a null list.
            var (_, exterior) = rings.FirstOrDefault(((bool Internal, List<SigefLimitRow> Items) r) => !r.Internal);
            if (exterior == null || exterior.Count < 3)
            {
                notes.Add(StringTable.GetString255());
                continue;
            }
            List<IReadOnlyList<SigefParcelVertex>> holes = [];
            holes.AddRange(rings.Where(((bool Internal, List<SigefLimitRow> Items) r) => r.Internal && r.Items.Count >= 3).Select(((bool Internal, List<SigefLimitRow> Items) r) => ToLimitVertices(r.Items)));
            parcels.Add(new SigefParcel
            {
                Code = group.Key,
                Vertices = ToLimitVertices(exterior),
                Holes = [.. holes]
            });
        }
        // Unlike the vertex reader, this result always carries Parcels and Limits, and Problem is
        // set only when no parcel was built.
        return new SigefParcelFile
        {
            FileName = fileName,
            Path = path,
            Format = SigefParcelFormat.Csv,
            Kind = SigefCsvKind.Limits,
            Parcels = parcels,
            Limits = rows,
            Header = SigefParcelFiles.TruncateHeader(header),
            Notes = notes,
            Problem = ((parcels.Count == 0) ? StringTable.GetString256() : string.Empty)
        };

        // Same lookup as in ReadVertexFile, tied to this header's columns.
        string Cell(string[] cells, string column)
        {
            int position = columns.IndexOf(column);
            if (position < 0 || position >= cells.Length)
            {
                return string.Empty;
            }
            return cells[position].Trim();
        }
    }

    /// <summary>Vértices geodésicos do anel a partir dos limites das bordas.</summary>
    internal static IReadOnlyList<SigefParcelVertex> ToLimitVertices(List<SigefLimitRow> rows)
    {
        List<SigefParcelVertex> list = [];
        // Each edge contributes only its start point, so the ring's vertices follow the edge order
        // and end points are ignored. Every row must have StartLon and StartLat, or Value throws.
        list.AddRange(rows.Select(delegate (SigefLimitRow e)
        {
            SigefParcelVertex result = new SigefParcelVertex
            {
                Code = e.From,
                Lon = e.StartLon.Value,
                Lat = e.StartLat.Value,
                Limit = e.Type,
                Confrontante = e.Confrontante,
                Azimuth = e.Azimuth,
                Distance = e.Length
            };
            return result;
        }));
        return [.. list];
    }

    /// <summary>
    /// Captures the first two numbers after POINT with an optional Z. The numbers may have a minus
    /// sign and an exponent, but a leading '+' is not matched.
    /// </summary>
    [GeneratedRegex(@"POINT\s*Z?\s*\(\s*(-?[\d.]+(?:[eE]-?\d+)?)\s+(-?[\d.]+(?:[eE]-?\d+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex PointRegex();

    /// <summary>
    /// Captures everything between the opening parenthesis and the first ')' as the coordinate
    /// list.
    /// </summary>
    [GeneratedRegex(@"LINESTRING\s*Z?\s*\(([^)]*)\)", RegexOptions.IgnoreCase)]
    private static partial Regex LineStringRegex();

    /// <summary>Um vértice com a parcela que o referencia, como chega do CSV.</summary>
    private sealed record VertexRecord(string Parcel, SigefParcelVertex Vertex, bool Internal, int? Index, double? MetricX, double? MetricY);
}
