/*
 * Turns a parcel boundary file, given as a path or as bytes, into a SigefParcelFile with parcels,
 * notes and a header line, or with a problem text when it cannot be read. The byte overload picks
 * a reader: zip archives first, then the file extension, then the first non-blank character of the
 * content. Zip archives are routed again by their members, to the ODS, KML, shapefile, CSV or
 * GeoJSON readers. The KML, GeoJSON and shapefile readers collect polygon rings and annotation
 * points with attribute dictionaries, and Build turns those into parcels. The listed parse
 * exceptions become failed files, not thrown errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using App.Parsing;
using Localization;

namespace JalteTia.Geo.Sigef;

/// <summary>Reads parcel boundary files (KML/KMZ, GeoJSON, CSV, zipped shapefiles and ODS
/// spreadsheets) into <see cref="SigefParcel"/> records; a file that cannot be read comes back
/// with a problem description instead of parcels.</summary>
public static partial class SigefParcelFiles
{
	public const string Geodetic = "SIRGAS 2000, geodésicas";

	public const string Unrecognized = "Formato não reconhecido";

	/// <summary>Distance in degrees between two vertices below which they count as the same point
	/// (about 3 mm on the ground).</summary>
	private const double ClosingEpsilon = 0.00000003;

	/// <summary>Largest file or zip member that is read.</summary>
	private const long MaxNestedBytes = 64L * 1024 * 1024;

	/// <summary>Extensions recognised as parcel files.</summary>
	public static readonly IReadOnlyList<string> Extensions =
	[
		StringTable.Ep(), StringTable.ES(), StringTable.EO(), StringTable.eO(), StringTable.eo(),
		StringTable.Eo(), StringTable.EP(), StringTable.EQ()
	];

	/// <summary>
	/// A null name is treated as empty. The extension is lowercased and then compared exactly
	/// against the Extensions entries.
	/// </summary>
	public static bool IsParcelExtension(string fileName) =>
		Extensions.Contains(Path.GetExtension(fileName ?? "").ToLowerInvariant());

	/// <summary>
	/// A name qualifies only if its extension is accepted. It must then either contain a UUID or
	/// have a folded form that contains one of four fixed fragments.
	/// </summary>
	public static bool LooksLikeSigefName(string fileName)
	{
		if (!IsParcelExtension(fileName)) return false;
		string name = Path.GetFileNameWithoutExtension(fileName);
		// UuidPattern is not anchored, so a UUID anywhere in the name matches, for example a
		// prefix followed by a UUID.
		if (UuidPattern().IsMatch(name)) return true;
		// The four fragment checks are ordinal and run on the folded name, so they only match
		// fragments in the form Fold produces.
		string folded = ValueParsing.Fold(name);
		return folded.Contains(StringTable.du(), StringComparison.Ordinal)
			|| folded.Contains(StringTable.GetString362(), StringComparison.Ordinal)
			|| folded.Contains(StringTable.GetString363(), StringComparison.Ordinal)
			|| folded.Contains(StringTable.EK(), StringComparison.Ordinal);
	}

	/// <summary>
	/// Checks that the file exists and is not too large before reading it all into memory. It then
	/// hands the bytes to the content-based overload and passes that result through WithPartner.
	/// </summary>
	public static SigefParcelFile Read(string path)
	{
		string fileName = Path.GetFileName(path);
		try
		{
			var info = new FileInfo(path);
			// A missing file and an oversized file each return a failed file with a fixed header
			// text rather than throwing.
			if (!info.Exists)
				return CreateFailedFile(fileName, path, SigefParcelFormat.Unknown, StringTable.Ek(), StringTable.EL());
			// Files larger than MaxNestedBytes (64 MiB) are rejected here, so File.ReadAllBytes
			// never loads more than that.
			if (info.Length > MaxNestedBytes)
				return CreateFailedFile(fileName, path, SigefParcelFormat.Unknown, StringTable.El(), StringTable.EL());
			// Only I/O and permission errors from this step reach the catch below. Parse errors
			// are already turned into failed files inside the byte overload.
			return WithPartner(Read(fileName, File.ReadAllBytes(path), path));
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			// The exception message is appended to a fixed prefix, so the caller sees the
			// operating-system reason.
			return CreateFailedFile(fileName, path, SigefParcelFormat.Unknown, StringTable.EM() + e.Message, StringTable.EL());
		}
	}

	private static SigefCsvKind SniffCsvKind(string path)
	{
		byte[] buffer = new byte[1024];
		int read;
		using (var stream = File.OpenRead(path))
			read = stream.Read(buffer, 0, buffer.Length);
		string line = SigefParcelCsv.DecodeBytes(buffer[..read]).Split('\n')
			.Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
		return SigefParcelReader.DetectCsvKind(line);
	}

	/// <summary>
	/// Routes the bytes to a reader and turns any of the listed parse exceptions into a failed file
	/// whose header is an excerpt of the input. The path is only recorded on the result and is
	/// never opened here.
	/// </summary>
	public static SigefParcelFile Read(string fileName, byte[] bytes, string path = "")
	{
		string extension = Path.GetExtension(fileName).ToLowerInvariant();
		// The two bytes 0x50 0x4B ("PK") start a zip local header. A zip is detected by content,
		// so a zip with any extension, or none, goes to ReadZip before the extension is checked.
		bool isZip = bytes.Length >= 4 && bytes[0] == 0x50 && bytes[1] == 0x4B;
		try
		{
			if (isZip) return ReadZip(fileName, bytes, path, extension);
			// Up to 512 bytes are decoded as UTF-8. A leading BOM and whitespace are trimmed, so
			// the sniff below sees the first meaningful character. The result is used only when no
			// extension matches.
			string head = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 512)).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
			// Extension routing comes before content sniffing, so a known extension forces its
			// reader even when the content looks like another format.
			if (extension == StringTable.EO())
				return ReadKml(fileName, bytes, path, SigefParcelFormat.Kml);
			if (extension == StringTable.Eo() || extension == StringTable.EP())
				return ReadGeoJson(fileName, bytes, path);
			if (extension == StringTable.Ep() || extension == StringTable.EQ())
				return SigefParcelCsv.Read(fileName, bytes, path);
			// When no extension matched, content decides: '<' goes to the XML reader, '{' goes to
			// GeoJSON, and anything else goes to the CSV reader, which is the fallback.
			return head.StartsWith('<') ? ReadKml(fileName, bytes, path, SigefParcelFormat.Kml) :
				head.StartsWith('{') ? ReadGeoJson(fileName, bytes, path) :
				SigefParcelCsv.Read(fileName, bytes, path);
		}
		catch (Exception e) when (e is IOException or InvalidDataException or System.Xml.XmlException
			or System.Text.Json.JsonException or FormatException or InvalidOperationException
			or ArgumentException or UnauthorizedAccessException or NotSupportedException or OverflowException
			or IndexOutOfRangeException)
		{
			// The header is an Excerpt of the raw bytes, so the problem text comes with the first
			// readable line of the file.
			return CreateFailedFile(fileName, path, SigefParcelFormat.Unknown, StringTable.Eq() + e.Message, Excerpt(bytes));
		}
	}

	/// <summary>
	/// Builds a result with no parcels. Callers that need notes attach them with a with expression,
	/// since this helper leaves Notes at its default.
	/// </summary>
	internal static SigefParcelFile CreateFailedFile(string file, string path, SigefParcelFormat format,
		string problem, string header = "") => new()
		{
			FileName = file, Path = path, Format = format, Problem = problem, Header = header
		};

	/// <summary>
	/// Tabs become spaces and the text is trimmed. Anything over 200 characters is cut to 200 and
	/// given a fixed suffix, so a 250-character line becomes its first 200 characters plus that
	/// suffix.
	/// </summary>
	internal static string TruncateHeader(string line)
	{
		string s = line.Replace('\t', ' ').Trim();
		return s.Length > 200 ? s[..200] + StringTable.GetString56() : s;
	}

	/// <summary>
	/// Gives failed files a readable first line of their content. Zip data gets a fixed text
	/// instead, because its bytes are not text.
	/// </summary>
	private static string Excerpt(byte[] bytes)
	{
		if (bytes.Length >= 2 && bytes[0] == 0x50 && bytes[1] == 0x4B) return StringTable.ER();
		// Only the first 4096 bytes are decoded. The first non-blank line is masked by
		// SigefPrivacy.MaskAll before truncation, so identifying values are hidden in the header.
		string text = SigefParcelCsv.DecodeBytes(bytes[..Math.Min(bytes.Length, 4096)]);
		string line = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
		return TruncateHeader(SigefPrivacy.MaskAll(line));
	}

	/// <summary>Drops trailing vertices that repeat the first one, by code or by position.</summary>
	internal static List<SigefParcelVertex> RemoveTrailingDuplicates(List<SigefParcelVertex> vertices)
	{
		// Works on the list in place and returns the same list. It stops at one vertex, so a ring
		// of identical points shrinks to one point, not zero. For example, codes A, B, C, A become
		// A, B, C. A ring with a repeated closing point at the same position also loses that last
		// point.
		while (vertices.Count > 1)
		{
			var first = vertices[0];
			var last = vertices[vertices.Count - 1];
			// A code match needs a non-empty first code and ignores case. Two vertices with empty
			// codes only match by position.
			bool sameCode = first.Code.Length > 0 && string.Equals(first.Code, last.Code, StringComparison.OrdinalIgnoreCase);
			// Both axes must differ by less than ClosingEpsilon (3e-8 degrees). This test assumes
			// the coordinates are already in degrees.
			bool samePosition = Math.Abs(first.Lon - last.Lon) < ClosingEpsilon && Math.Abs(first.Lat - last.Lat) < ClosingEpsilon;
			if (!sameCode && !samePosition) break;
			// Removes one vertex per pass, so several repeated closing vertices are all dropped
			// one after another.
			vertices.RemoveAt(vertices.Count - 1);
		}
		return vertices;
	}

	/// <summary>
	/// Chooses how to read an archive from its members. An ODS mimetype member, or the ODS
	/// extension, comes first. Then the first member with the KML extension (read as KMZ), then any
	/// shapefile main file, then loose CSV and GeoJSON members. The first route that applies wins.
	/// </summary>
	private static SigefParcelFile ReadZip(string fileName, byte[] bytes, string path, string archiveExtension)
	{
		using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
		// Empty members and members over 64 MiB are left out of every check below, so an oversized
		// member is treated as if absent.
		var entries = archive.Entries.Where(e => e.Length > 0 && e.Length <= MaxNestedBytes).ToList();
		// The mimetype member is read as ASCII and searched for a fixed marker. This catches ODS
		// content even when the extension says otherwise.
		var mimeType = entries.FirstOrDefault(e => e.FullName == StringTable.GetString165());
		if (mimeType is not null
			&& Encoding.ASCII.GetString(ReadEntry(mimeType)).Contains(StringTable.Er(), StringComparison.Ordinal))
			return ReadOds(fileName, bytes, path);
		// The extension check comes after the mimetype check, so an ODS-named archive without a
		// matching mimetype is still read as ODS.
		if (archiveExtension == StringTable.ES()) return ReadOds(fileName, bytes, path);
		// Only the first matching member is read. Any further KML members in the same archive are
		// ignored.
		var innerKml = entries.FirstOrDefault(e => e.FullName.EndsWith(StringTable.EO(), StringComparison.OrdinalIgnoreCase));
		if (innerKml is not null) return ReadKml(fileName, ReadEntry(innerKml), path, SigefParcelFormat.Kmz);
		// One shapefile main file is enough to hand every member to ReadZipShapefile, which picks
		// its own sidecar files from the list.
		if (entries.Any(e => e.FullName.EndsWith(StringTable.eg(), StringComparison.OrdinalIgnoreCase)))
			return ReadZipShapefile(fileName, path, entries);
		// All CSV-like and GeoJSON-like members are parsed, and their parcels are merged into one
		// result.
		var partCsvFiles = entries.Where(e => e.FullName.EndsWith(StringTable.Ep(), StringComparison.OrdinalIgnoreCase)
			|| e.FullName.EndsWith(StringTable.EQ(), StringComparison.OrdinalIgnoreCase)).ToList();
		var partGeoJsonFiles = entries.Where(e => e.FullName.EndsWith(StringTable.Eo(), StringComparison.OrdinalIgnoreCase)
			|| e.FullName.EndsWith(StringTable.EP(), StringComparison.OrdinalIgnoreCase)).ToList();
		if (partCsvFiles.Count + partGeoJsonFiles.Count > 0)
		{
			// Each member is parsed on its own by its reader, CSV first and then GeoJSON, so the
			// order of parsed follows that grouping and not the archive order.
			var parsed = partCsvFiles.Select(e => SigefParcelCsv.Read(e.Name, ReadEntry(e), StringTable.EL()))
				.Concat(partGeoJsonFiles.Select(e => ReadGeoJson(e.Name, ReadEntry(e), string.Empty))).ToList();
			// Only members reporting Recognized contribute parcels, but notes are gathered from
			// every parsed member, including those not recognized.
			var parsedParcels = parsed.Where(p => p.Recognized).ToList();
			SigefParcelFile result;
			if (parsedParcels.Count > 0)
			{
				// Format and header come from the first recognized member, and parcels from all
				// recognized members are concatenated in order.
				result = new() {
					FileName = fileName, Path = path, Format = parsedParcels[0].Format,
					Parcels = [.. parsedParcels.SelectMany(p => p.Parcels)],
					Header = parsedParcels[0].Header, Notes = [.. parsed.SelectMany(p => p.Notes)]
				};
			}
			else
			{
				// When no member was recognized, the first member's result, with its problem text,
				// is returned under the archive's name and path.
				result = parsed[0] with { FileName = fileName, Path = path };
			}
			return result;
		}
		// No usable member was found. The header lists the member names, truncated to 200
		// characters, so the user can see what the archive holds.
		return CreateFailedFile(fileName, path, SigefParcelFormat.Unknown, StringTable.Es(),
			TruncateHeader(string.Join(StringTable.GetString64(), entries.Select(e => e.Name))));
	}

	/// <summary>
	/// Fully decompresses one member into memory. Members over 64 MiB by declared length were
	/// already filtered out by the caller.
	/// </summary>
	private static byte[] ReadEntry(ZipArchiveEntry entry)
	{
		using var stream = entry.Open();
		using var ms = new MemoryStream();
		stream.CopyTo(ms);
		return ms.ToArray();
	}

	/// <summary>
	/// Reads a spreadsheet through SigefWorkbook and builds one parcel per usable perimeter sheet.
	/// Sheets that are skipped leave a note with their sheet name.
	/// </summary>
	private static SigefParcelFile ReadOds(string fileName, byte[] bytes, string path)
	{
		var workbook = SigefWorkbook.Read(OdsDocument.Load(bytes));
		// With no perimeter sheets the failure header shows the first line of MissingSheet, or is
		// empty when that is null.
		if (workbook.Perimeters.Count == 0)
			return CreateFailedFile(fileName, path, SigefParcelFormat.Ods, StringTable.ET(), TruncateHeader(workbook.MissingSheet?.Split('\n')[0] ?? ""));

		var header = workbook.Identification;
		var parcels = new List<SigefParcel>();
		var notes = new List<string>();
		foreach (var perimeter in workbook.Perimeters)
		{
			// A perimeter that has a Lado value but is not external is noted and skipped, so only
			// external perimeters, or those without a Lado, become parcels.
			if (perimeter.Lado.Length > 0 && !perimeter.IsExternal)
			{
				notes.Add(StringTable.Et() + perimeter.SheetName + StringTable.EU());
				continue;
			}
			(int Zone, bool South)? utm = null;
			// For projected sheets the UTM zone comes from the central meridian. The sheet is
			// skipped with a note if the meridian is missing, cannot be parsed or gives a zone
			// outside 1 to 60.
			if (perimeter.IsUtm)
			{
				double? meridiano = ValueParsing.Number(perimeter.Meridiano);
				if (meridiano is { } m)
				{
					// The meridian is forced negative before the zone is computed. For example, 45
					// or -45 gives (-45 + 183) / 6 = 23, and 51 gives (-51 + 183) / 6 = 22, using
					// integer division.
					int zone = ((int)Math.Round(-Math.Abs(m)) + 183) / 6;
					// The hemisphere is south unless Hemisferio starts with the GetString60 text,
					// so an empty hemisphere counts as south.
					if (zone >= 1 && zone <= 60)
						utm = (zone, !perimeter.Hemisferio.StartsWith(StringTable.GetString60(), StringComparison.OrdinalIgnoreCase));
				}
				if (utm is null)
				{
					notes.Add(StringTable.Et() + perimeter.SheetName + StringTable.Eu());
					continue;
				}
			}
			// The zone and hemisphere give an EPSG code through SirgasUtm, and that code gives the
			// coordinate system used to convert each row.
			int? epsg = utm is { } z
				? Points.PointCoordinates.SirgasUtm(z.Zone, z.South)
				: null;
			Projections.CoordinateSystem? geodetic = epsg is { } code ? Projections.CoordinateSystems.Find(code) : null;

			var vertices = new List<SigefParcelVertex>();
			// Rows flagged IsEmpty are skipped. Rows whose two coordinates do not both parse are
			// dropped at the check below, without a note.
			foreach (var row in perimeter.Vertices.Where(static v => !v.IsEmpty))
			{
				double? lon, lat;
				if (geodetic is not null)
				{
					// Projected rows are parsed as plain numbers and converted. ToLatLong returns
					// latitude first, so the pair is unpacked in that order.
					lon = lat = null;
					if (ValueParsing.Number(row.Long) is { } ux && ValueParsing.Number(row.Lat) is { } uy)
					{
						var (la, lo) = geodetic.ToLatLong(ux, uy);
						lat = la; lon = lo;
					}
				}
				else { lon = ValueParsing.Number(row.Long, false); lat = ValueParsing.Number(row.Lat, true); }
				// A row without both a longitude and a latitude is skipped, so one bad row
				// shortens the ring rather than failing the sheet.
				if (lon is not { } eastingOrLon || lat is not { } northingOrLat) continue;
				vertices.Add(new() {
						Code = row.Name.Trim(),
						Lon = eastingOrLon, Lat = northingOrLat,
						Alt = ValueParsing.Number(row.Height),
						SigmaLon = ValueParsing.Number(row.SigmaLong), SigmaLat = ValueParsing.Number(row.SigmaLat), SigmaAlt = ValueParsing.Number(row.SigmaH),
						Method = row.Method.Trim(), Limit = row.Limit.Trim(),
						Confrontante = row.Descritivo.Trim(), Cns = row.Cns.Trim(), Matricula = row.Matricula.Trim()
					});
			}
			// Repeated closing vertices are removed before the count check, so a closed triangle
			// stored with four rows still counts as three vertices.
			vertices = RemoveTrailingDuplicates(vertices);
			if (vertices.Count < 3)
			{
				notes.Add(StringTable.Et() + perimeter.SheetName + StringTable.EV());
				continue;
			}
			// Parcel details come from the workbook identification, shared by every sheet. Only
			// Denominacao prefers the sheet's own value, and the holder document is masked.
			parcels.Add(new() {
					Denominacao = perimeter.Denominacao.Trim().Length > 0 ? perimeter.Denominacao.Trim() : header.Denominacao.Trim(),
					Imovel = header.Denominacao.Trim(),
					Matricula = header.Matricula.Trim(), Cns = header.Cns.Trim(), Sncr = header.Sncr.Trim(),
					Municipio = header.Municipios.Trim(),
					Detentor = header.Nome.Trim(),
					Documento = SigefPrivacy.Mask(header.CpfCnpj),
					Vertices = vertices,
					Crs = utm is { } zz
						? $"{StringTable.GetString333()}{zz.Zone}{(zz.South ? StringTable.GetString61() : StringTable.GetString60())}"
						: StringTable.GetString300()
				});
		}
		// When every perimeter was skipped, the failure still carries the notes, so the user sees
		// why each sheet was rejected.
		return parcels.Count == 0
			? CreateFailedFile(fileName, path, SigefParcelFormat.Ods, StringTable.EW(), StringTable.EL()) with { Notes = notes }
			: new()
			{
				FileName = fileName, Path = path, Format = SigefParcelFormat.Ods,
				Parcels = parcels, Notes = notes, Header = StringTable.Ev()
			};
	}

	/// <summary>
	/// Parses the XML without any namespace checks, since every match uses local names only. Each
	/// placemark gives an attribute dictionary shared by its polygons and points. Polygon outer
	/// rings and single points are then passed to Build.
	/// </summary>
	private static SigefParcelFile ReadKml(string fileName, byte[] bytes, string path, SigefParcelFormat format)
	{
		// DTDs are rejected and no resolver is set, so the document cannot pull in external
		// definitions or entities while loading.
		var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
		System.Xml.Linq.XDocument doc;
		using (var reader = System.Xml.XmlReader.Create(new MemoryStream(bytes), settings))
			doc = System.Xml.Linq.XDocument.Load(reader);
		// A root with a different local name is rejected, with an excerpt of the file as the
		// header.
		if (doc.Root?.Name.LocalName != StringTable.Ew())
			return CreateFailedFile(fileName, path, format, StringTable.EX(), Excerpt(bytes));

		var polygons = new List<(Dictionary<string, string> Attributes, List<(double Lon, double Lat, double? Alt)> Ring)>();
		var points = new List<(double Lon, double Lat, double? Alt, Dictionary<string, string> Attributes)>();
		int holes = 0;
		// Placemarks are found at any depth, so those nested in folders or documents are included.
		foreach (var placemark in doc.Descendants().Where(static e => e.Name.LocalName == StringTable.XJ()))
		{
			var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
			if (ChildElement(placemark, StringTable.GetString167())?.Value.Trim() is { Length: > 0 } name) attributes[StringTable.GetString167()] = name.Trim();
			// Two kinds of data element are read: one keeps its value in a child element, the
			// other in its own text. The key comes from the name attribute, and a later element
			// with the same key overwrites an earlier one.
			foreach (var data in placemark.Descendants().Where(static e => e.Name.LocalName == StringTable.Ex() || e.Name.LocalName == StringTable.Xj()))
			{
				string key = data.Attribute(StringTable.GetString167())?.Value ?? "";
				string value = data.Name.LocalName == StringTable.Ex()
					? ChildElement(data, StringTable.GetString198())?.Value ?? ""
					: data.Value;
				if (key.Length > 0 && value.Trim().Length > 0) attributes[key] = value.Trim();
			}
			// Description HTML is decoded and its table rows are read as label and value pairs.
			// TryAdd keeps values already set by data elements.
			if (ChildElement(placemark, StringTable.EY())?.Value is { } description)
				foreach (Match match in s_htmlRowPattern().Matches(System.Net.WebUtility.HtmlDecode(description)))
					attributes.TryAdd(match.Groups[1].Value.Trim(), match.Groups[2].Value.Trim());
			foreach (var polygon in placemark.Descendants().Where(static e => e.Name.LocalName == StringTable.eD()))
			{
				// Only the first outer-boundary element and its first coordinates element are
				// read. Inner boundaries are counted into holes but never read.
				var outer = polygon.Descendants().FirstOrDefault(e => e.Name.LocalName == StringTable.XK());
				var coords = outer?.Descendants().FirstOrDefault(e => e.Name.LocalName == StringTable.ec());
				if (coords is not null) polygons.Add((attributes, Coordinates(coords.Value)));
				// Holes are counted across the whole file and reported as one note. The parcel
				// rings ignore them.
				holes += polygon.Descendants().Count(e => e.Name.LocalName == StringTable.Xk());
			}
			foreach (var point in placemark.Descendants().Where(static e => e.Name.LocalName == StringTable.eE()))
			{
				var coords = point.Descendants().FirstOrDefault(e => e.Name.LocalName == StringTable.ec());
				// A point keeps only its first coordinate, and a point with no parsable coordinate
				// is dropped.
				if (coords is not null && Coordinates(coords.Value) is [var p, ..])
					points.Add((p.Lon, p.Lat, p.Alt, attributes));
			}
		}
		List<string> notes = holes > 0
			? [$"{holes}{StringTable.Ey()}"]
			: [];
		// Every ring gets the same geodetic CRS label. The header lists up to twelve distinct
		// attribute keys from the polygon placemarks.
		return Build(fileName, path, format,
			polygons.Select(p => (p.Attributes, p.Ring, StringTable.GetString300())).ToList(), points, notes,
			StringTable.EZ() + string.Join(StringTable.GetString64(), polygons.SelectMany(p => p.Attributes.Keys).Distinct().Take(12)));
	}

	/// <summary>
	/// Looks only at direct children and returns the first one whose local name matches, whatever
	/// its namespace.
	/// </summary>
	private static System.Xml.Linq.XElement? ChildElement(System.Xml.Linq.XElement parent, string localName)
	{
		return parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
	}

	/// <summary>
	/// Reads a whitespace-separated list of comma-separated tuples. For example, "-47.1,-15.2,1000
	/// -47.2,-15.3" gives two points, the second with no altitude.
	/// </summary>
	private static List<(double Lon, double Lat, double? Alt)> Coordinates(string value)
	{
		var ring = new List<(double, double, double?)>();
		// A null separator array splits on any whitespace, and RemoveEmptyEntries drops runs of
		// blanks and line breaks.
		foreach (var token in value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
		{
			var parts = token.Split(',');
			// Tokens with fewer than two parts, or whose first two parts do not parse with
			// invariant culture, are skipped silently. A third part that does not parse leaves the
			// altitude null.
			if (parts.Length >= 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon)
				&& double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat))
				ring.Add((lon, lat, parts.Length >= 3 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double alt) ? alt : null));
		}
		return ring;
	}

	/// <summary>
	/// Reads a FeatureCollection or a single feature or geometry. Coordinates are reprojected when
	/// the crs member names an EPSG code known to CoordinateSystems. Polygon outer rings and points
	/// are then passed to Build.
	/// </summary>
	private static SigefParcelFile ReadGeoJson(string fileName, byte[] bytes, string path)
	{
		// Trailing commas and comments are allowed, so loosely written GeoJSON still parses.
		using var document = System.Text.Json.JsonDocument.Parse(bytes,
			new System.Text.Json.JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = System.Text.Json.JsonCommentHandling.Skip });
		var root = document.RootElement;
		// A root that is not an object, or that has no string type member, is rejected with an
		// excerpt of the file.
		if (root.ValueKind != System.Text.Json.JsonValueKind.Object || !root.TryGetProperty(StringTable.Ez(), out var type)
			|| type.ValueKind != System.Text.Json.JsonValueKind.String)
			return CreateFailedFile(fileName, path, SigefParcelFormat.GeoJson, StringTable.eA(), Excerpt(bytes));

		Projections.CoordinateSystem? crs = null;
		// The whole crs member is searched as text, so both name and link forms work. For example,
		// "urn:ogc:def:crs:EPSG::31983" gives code 31983.
		if (root.TryGetProperty(StringTable.ea(), out var crsNode))
		{
			string crsText = crsNode.ToString();
			if (EpsgPattern().Match(crsText) is { Success: true } match)
			{
				int code = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
				// These three codes leave crs null, so their coordinates go through unchanged as
				// longitude and latitude. Any other code is looked up, and an unknown one also
				// leaves crs null.
				if (code is 4326 or 4674 or 4989) { } else crs = Projections.CoordinateSystems.Find(code);
			}
		}
		// When the root is not a collection with a feature array, it is treated as the only
		// feature, so a bare Feature or a bare geometry also works.
		var features = type.GetString() == StringTable.eB() && root.TryGetProperty(StringTable.eb(), out var list) && list.ValueKind == System.Text.Json.JsonValueKind.Array
			? list.EnumerateArray().ToList()
			: new List<System.Text.Json.JsonElement> { root };
		var polygons = new List<(Dictionary<string, string>, List<(double, double, double?)>, string)>();
		var points = new List<(double, double, double?, Dictionary<string, string>)>();
		foreach (var feature in features)
		{
			var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
			// Only string and number properties are kept, numbers as their raw JSON text. Values
			// that are blank after trimming are dropped.
			if (feature.TryGetProperty(StringTable.GetString190(), out var properties) && properties.ValueKind == System.Text.Json.JsonValueKind.Object)
				foreach (var property in properties.EnumerateObject())
				{
					// Objects, arrays, booleans and nulls map to an empty string and so never
					// become attributes.
					string text = property.Value.ValueKind switch
					{
						System.Text.Json.JsonValueKind.String => property.Value.GetString() ?? "",
						System.Text.Json.JsonValueKind.Number => property.Value.GetRawText(),
						_ => ""
					};
					if (text.Trim().Length > 0) attributes[property.Name] = text.Trim();
				}
			// A feature with no geometry object is read as a geometry itself. Features missing
			// type or coordinates are skipped.
			var geometry = feature.TryGetProperty(StringTable.eC(), out var node) && node.ValueKind == System.Text.Json.JsonValueKind.Object ? node : feature;
			if (!geometry.TryGetProperty(StringTable.Ez(), out var geometryType) || !geometry.TryGetProperty(StringTable.ec(), out var coordinates)) continue;
			string? geometryName = geometryType.GetString();
			if (geometryName == StringTable.eD())
			{
				// Only ring 0, the outer ring, is read, so holes are dropped. The CRS label names
				// the source system when one was found.
				polygons.Add((attributes, coordinates[0].EnumerateArray().Select(c => Lat(c, crs)).ToList(), crs is null ? StringTable.GetString300() : StringTable.ee() + crs.Name));
			}
			else if (geometryName == StringTable.ed())
			{
				// Each part of a multi-polygon becomes its own ring with the same attributes, so
				// one feature can yield several parcels.
				foreach (var polygon in coordinates.EnumerateArray())
					polygons.Add((attributes, polygon[0].EnumerateArray().Select(c => Lat(c, crs)).ToList(), crs is null ? StringTable.GetString300() : StringTable.ee() + crs.Name));
			}
			else if (geometryName == StringTable.eE())
			{
				// Points become vertex annotations for Build. Geometry types other than the three
				// handled here are ignored.
				var p = Lat(coordinates, crs);
				points.Add((p.Item1, p.Item2, p.Item3, attributes));
			}
		}
		return Build(fileName, path, SigefParcelFormat.GeoJson, polygons, points, new List<string>(),
			StringTable.eF() + string.Join(StringTable.GetString64(), polygons.SelectMany(p => p.Item1.Keys).Distinct().Take(12)));
	}

	/// <summary>
	/// Reads x, y and an optional numeric third value. When crs is set, x and y are converted and
	/// the latitude-first result is swapped into longitude-first order. A non-numeric or short
	/// coordinate throws, and the caller's handler turns that into a failed file.
	/// </summary>
	private static (double Lon, double Lat, double? Alt) Lat(System.Text.Json.JsonElement coordinate, Projections.CoordinateSystem? crs)
	{
		double x = coordinate[0].GetDouble(), y = coordinate[1].GetDouble();
		double? alt = coordinate.GetArrayLength() > 2 && coordinate[2].ValueKind == System.Text.Json.JsonValueKind.Number ? coordinate[2].GetDouble() : null;
		if (crs is null) return (x, y, alt);
		var (lat, lon) = crs.ToLatLong(x, y);
		return (lon, lat, alt);
	}

	/// <summary>
	/// Extracts the shapefile members into a new temporary folder so the shapefile reader can open
	/// them by path. It reads every main file and deletes the folder afterwards, even when reading
	/// throws.
	/// </summary>
	private static SigefParcelFile ReadZipShapefile(string fileName, string path, List<ZipArchiveEntry> entries)
	{
		// A new GUID in the folder name keeps separate reads from writing into the same folder.
		string folder = Path.Combine(Path.GetTempPath(), StringTable.ef(), StringTable.eG() + Guid.NewGuid().ToString(StringTable.GetString60()));
		Directory.CreateDirectory(folder);
		try
		{
			var shapeFiles = new List<string>();
			foreach (var e in entries)
			{
				string part = Path.GetExtension(e.Name).ToLowerInvariant();
				// Only the main file and four sidecar extensions are written, so attribute and
				// projection files can sit next to each main file.
				if (part == StringTable.eg() || part == StringTable.eH() || part == StringTable.eh()
					|| part == StringTable.eI() || part == StringTable.ei())
				{
					// The member's full path is passed through a regex replacement to build a flat
					// local file name inside the folder.
					string local = Path.Combine(folder, Regex.Replace(e.FullName, StringTable.eJ(), StringTable.GetString168()));
					File.WriteAllBytes(local, ReadEntry(e));
					if (part == StringTable.eg()) shapeFiles.Add(local);
				}
			}
			var polygons = new List<(Dictionary<string, string> Attributes, List<(double Lon, double Lat, double? Alt)> Ring, string? Crs)>();
			var points = new List<(double Lon, double Lat, double? Alt, Dictionary<string, string> Attributes)>();
			var notes = new List<string>();
			foreach (string shp in shapeFiles)
			{
				// Each main file is checked on its own, so one file with an unusable projection is
				// noted and skipped while the others still load.
				int? type = Shapes.ShapefilePolygons.ShapeType(shp);
				var (toLatLon, crs, problem) = ResolveShapefileCrs(Shapes.ShapefilePolygons.ReadProjectionWkt(shp));
				if (problem is not null) { notes.Add(Path.GetFileName(shp) + StringTable.ej() + problem); continue; }
				switch (type)
				{
					// Shape types 5, 15 and 25 are the polygon variants of the shapefile format.
					// Their rings are converted to longitude and latitude with the resolved
					// transform.
					case 5 or 15 or 25:
						foreach (var polygon in Shapes.ShapefilePolygons.Read(shp))
							polygons.Add((new(polygon.Attributes, StringComparer.Ordinal),
								polygon.Ring.Select(v => toLatLon(v.X, v.Y)).ToList(), crs));
						break;
					// Shape types 1, 11 and 21 are the point variants, used as vertex annotations.
					// Their altitude is always null here, and other shape types are ignored.
					case 1 or 11 or 21:
						foreach (var (position, attributes) in Shapes.ShapefilePolygons.ReadPoints(shp))
						{
							var (lon, lat, _) = toLatLon(position.X, position.Y);
							points.Add((lon, lat, null, new(attributes, StringComparer.Ordinal)));
						}
						break;
				}
			}
			// The header lists up to twelve distinct attribute keys from all polygons.
			string header = StringTable.eK() + string.Join(StringTable.GetString64(), polygons.SelectMany(p => p.Attributes.Keys).Distinct().Take(12));
			// Points alone do not make a result. Without polygons the file fails, with the member
			// names as header and any projection notes attached.
			var result = polygons.Count > 0
				? Build(fileName, path, SigefParcelFormat.Shapefile, polygons, points, notes, header)
				: CreateFailedFile(fileName, path, SigefParcelFormat.Shapefile, StringTable.ek(), TruncateHeader(string.Join(StringTable.GetString64(), entries.Select(e => e.Name)))) with { Notes = notes };
			return result;
		}
		finally
		{
			// Cleanup errors are swallowed so that a leftover folder never replaces the parse
			// result or the original exception.
			try { Directory.Delete(folder, true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		}
	}

	/// <summary>
	/// Picks a transform from the projection WKT. With no WKT, or a WKT without the projected
	/// marker, coordinates pass through as degrees. A UTM zone that can be resolved gives a SIRGAS
	/// UTM inverse projection, and anything else returns a problem text.
	/// </summary>
	private static (Func<double, double, (double Lon, double Lat, double? Alt)> Transform, string Crs, string? Problem) ResolveShapefileCrs(string? wkt)
	{
		if (wkt is null || !wkt.Contains(StringTable.eL(), StringComparison.OrdinalIgnoreCase))
			return (PassThroughCoordinate, StringTable.GetString300(), null);
		// South is chosen by a fixed marker in the WKT, or by the hemisphere letter captured by
		// ZonePattern matching the GetString61 text.
		bool south = wkt.Contains(StringTable.el(), StringComparison.Ordinal)
			|| ZonePattern().Match(wkt) is { Success: true } named && named.Groups[2].Value.Equals(StringTable.GetString61(), StringComparison.OrdinalIgnoreCase);
		int? zone = null;
		// An explicit zone wins over the central meridian. For example, "UTM zone 23S" gives 23,
		// and Central_Meridian",-51 gives (-51 + 183) / 6 = 22, using integer division.
		if (ZonePattern().Match(wkt) is { Success: true } z) zone = int.Parse(z.Groups[1].Value, CultureInfo.InvariantCulture);
		else if (CentralMeridianPattern().Match(wkt) is { Success: true } c && double.TryParse(c.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double meridian))
			zone = ((int)Math.Round(meridian) + 183) / 6;
		// Both the EPSG lookup and the coordinate-system lookup must succeed. The returned
		// transform swaps ToLatLong's latitude-first result into longitude-first order.
		if (zone is { } zoneValue && Points.PointCoordinates.SirgasUtm(zoneValue, south) is { } epsg
			&& Projections.CoordinateSystems.Find(epsg) is { } crs)
		{
			return (
				(easting, northing) => { var (lat, lon) = crs.ToLatLong(easting, northing); return (lon, lat, null); },
				$"{StringTable.GetString333()}{zoneValue}{(south ? StringTable.GetString61() : StringTable.GetString60())}",
				null
			);
		}
		// The pass-through transform is returned with the problem, but the caller skips the file
		// whenever a problem is set.
		return (PassThroughCoordinate, "", StringTable.eM());
	}

	/// <summary>
	/// Turns rings and annotation points into parcels. Parcel fields come from polygon attributes
	/// classified by header role. Vertex codes and accuracies come from the first point lying
	/// within ClosingEpsilon of each vertex. Notes are appended to the caller's list.
	/// </summary>
	private static SigefParcelFile Build(string fileName, string path, SigefParcelFormat format,
		List<(Dictionary<string, string> Attributes, List<(double Lon, double Lat, double? Alt)> Ring, string? Crs)> polygons,
		List<(double Lon, double Lat, double? Alt, Dictionary<string, string> Attributes)> points,
		List<string> notes, string header)
	{
		var parcels = new List<SigefParcel>();
		foreach (var (record, ring, crs) in polygons)
		{
			// Attribute keys are mapped to roles by ClassifyHeader. Unclassified keys are dropped,
			// and when several keys share a role the first one in dictionary order wins.
			var byRole = record.GroupBy(p => SigefParcelCsv.ClassifyHeader(p.Key))
				.Where(g => g.Key != default(SigefParcelCsv.Role))
				.ToDictionary(g => g.Key, g => g.First().Value);
			string Field(SigefParcelCsv.Role role) => byRole.TryGetValue(role, out string? value) ? value : "";
			var vertices = new List<SigefParcelVertex>();
			foreach (var (lon, lat, alt) in ring)
			{
				// A single coordinate that is not finite or outside ±90 latitude or ±180 longitude
				// fails the whole file, dropping parcels already built. For example, an easting of
				// 500000 read as degrees fails here.
				if (!double.IsFinite(lon) || !double.IsFinite(lat) || Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
				{
					return CreateFailedFile(fileName, path, format, StringTable.em(), TruncateHeader(header));
				}
				// A linear search over all points for each vertex, so the cost grows with vertices
				// times points. The first point within epsilon on both axes wins.
				var annotation = points.Where(p => Math.Abs(p.Lon - lon) < ClosingEpsilon && Math.Abs(p.Lat - lat) < ClosingEpsilon)
					.Select(p => p.Attributes).FirstOrDefault();
				var vertexRoles = annotation?.GroupBy(v => SigefParcelCsv.ClassifyHeader(v.Key))
					.Where(g => g.Key != default(SigefParcelCsv.Role))
					.ToDictionary(g => g.Key, g => g.First().Value) ?? new Dictionary<SigefParcelCsv.Role, string>();
				string VertexField(SigefParcelCsv.Role role) => vertexRoles.TryGetValue(role, out string? found) ? found : "";
				// The vertex code comes from the point's VertexCode role, then from its name
				// attribute, and is otherwise empty.
				string vertexCode = VertexField(SigefParcelCsv.Role.VertexCode);
				string vertexName = vertexCode.Length > 0 ? vertexCode
					: annotation is not null && annotation.TryGetValue(StringTable.GetString167(), out var labelled) ? labelled : "";
				// An altitude from the geometry wins over one from the point's attributes.
				vertices.Add(new()
				{
					Code = vertexName,
					Lon = lon, Lat = lat,
					Alt = alt ?? ValueParsing.Number(VertexField(SigefParcelCsv.Role.Alt)),
					SigmaLon = ValueParsing.Number(VertexField(SigefParcelCsv.Role.SigmaLon)),
					SigmaLat = ValueParsing.Number(VertexField(SigefParcelCsv.Role.SigmaLat)),
					SigmaAlt = ValueParsing.Number(VertexField(SigefParcelCsv.Role.SigmaAlt)),
					Method = VertexField(SigefParcelCsv.Role.Method),
					Limit = VertexField(SigefParcelCsv.Role.Limit)
				});
			}
			vertices = RemoveTrailingDuplicates(vertices);
			// Rings with fewer than three distinct vertices after closing repeats are removed are
			// noted and skipped, not treated as errors.
			if (vertices.Count < 3)
			{
				notes.Add(StringTable.eN());
				continue;
			}
			// The placemark name is set by the KML reader under the GetString167 key. GeoJSON and
			// shapefile attributes only have it if the data uses that key.
			string placemarkName = record.TryGetValue(StringTable.GetString167(), out string? label) ? label : "";
			// When the parcel-code field does not pass ValueParsing.IsParcelCode, the first attribute value
			// that does is used as the code.
			string fallbackCode = record.Values.FirstOrDefault(ValueParsing.IsParcelCode) ?? "";

			// Field returns an empty string rather than null, so the code pattern always matches
			// and the IsParcelCode test decides. The holder document is masked, and the declared
			// area is parsed as a number.
			parcels.Add(new()
			{
				Code = Field(SigefParcelCsv.Role.ParcelCode) is { } coded && ValueParsing.IsParcelCode(coded) ? coded : fallbackCode,
				Denominacao = Field(SigefParcelCsv.Role.Denominacao) is { Length: > 0 } d ? d : ValueParsing.IsParcelCode(placemarkName) ? "" : placemarkName,
				Matricula = Field(SigefParcelCsv.Role.Matricula),
				Cns = Field(SigefParcelCsv.Role.Cns),
				Sncr = Field(SigefParcelCsv.Role.Sncr),
				Municipio = Field(SigefParcelCsv.Role.Municipio),
				Detentor = Field(SigefParcelCsv.Role.Detentor),
				Documento = SigefPrivacy.Mask(Field(SigefParcelCsv.Role.Documento)),
				DeclaredAreaHa = ValueParsing.Number(Field(SigefParcelCsv.Role.Area)),
				Vertices = vertices,
				Crs = crs
			});
		}
		// Without parcels the failure keeps the accumulated notes. The header is truncated in both
		// branches.
		return parcels.Count == 0
			? CreateFailedFile(fileName, path, format, StringTable.en(), TruncateHeader(header)) with { Notes = notes }
			: new() { FileName = fileName, Path = path, Format = format, Parcels = parcels, Notes = notes, Header = TruncateHeader(header) };
	}

	/// <summary>
	/// Matches a hyphenated UUID anywhere in the text, in either letter case.
	/// </summary>
	[GeneratedRegex("[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}")]
	private static partial Regex UuidPattern();

	/// <summary>
	/// Allows up to three non-digits between "EPSG" and a 4- or 5-digit code, which covers "EPSG:",
	/// "EPSG::" and "EPSG/".
	/// </summary>
	[GeneratedRegex("EPSG\\D{0,3}(\\d{4,5})", RegexOptions.IgnoreCase)]
	private static partial Regex EpsgPattern();

	/// <summary>
	/// Captures the zone number and the hemisphere letter, allowing spaces or underscores around
	/// "zone", as in "UTM_Zone_22S".
	/// </summary>
	[GeneratedRegex("UTM[\\s_]*zone[\\s_]*(\\d{1,2})\\s*([NS])", RegexOptions.IgnoreCase)]
	private static partial Regex ZonePattern();

	/// <summary>
	/// Reads the number that follows the quoted Central_Meridian parameter name in WKT. A minus
	/// sign is allowed.
	/// </summary>
	[GeneratedRegex("Central_Meridian\"\\s*,\\s*(-?[\\d.]+)", RegexOptions.IgnoreCase)]
	private static partial Regex CentralMeridianPattern();

	/// <summary>
	/// Matches a label cell (td or th) of 2 to 40 characters without '&lt;' or ':', with an
	/// optional trailing colon, followed by a td value cell. For example,
	/// "&lt;td&gt;Area:&lt;/td&gt;&lt;td&gt;12.5&lt;/td&gt;" gives ("Area", "12.5").
	/// </summary>
	[GeneratedRegex("<t[dh][^>]*>\\s*([^<:]{2,40}?)\\s*:?\\s*</t[dh]>\\s*<td[^>]*>\\s*([^<]*?)\\s*</td>", RegexOptions.IgnoreCase)]
	private static partial Regex s_htmlRowPattern();

	/// <summary>
	/// The identity transform used when coordinates are already longitude and latitude. It never
	/// supplies an altitude.
	/// </summary>
	internal static (double Lon, double Lat, double? Alt) PassThroughCoordinate(double easting, double northing) => (easting, northing, null);
}
