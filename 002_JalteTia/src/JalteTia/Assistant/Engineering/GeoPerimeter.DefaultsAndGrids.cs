/*
 * Builds the JSON settings record that a perimeter polyline carries as app data, and holds helpers
 * and defaults shared by the class. SetProperty and SetNumbering copy the current settings with
 * one change, serialize them with the existing sides, and store the string under RecordName.
 * SetNumbering then re-reads the polyline and reapplies the sides. Two private grid indexes bucket
 * vertices or point inserts into square cells, so a nearest-match lookup scans only the 3×3 cells
 * around the query point.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoPerimeter
{
	/// <summary>
	/// Store a perimeter-wide SIGEF registration in the perimeter's settings.
	/// </summary>
	public static void SetProperty(Transaction tr, GeoState state, SigefProperty property)
	{
		// The polyline is registered with the transaction before its app data is replaced. The
		// whole record is rewritten, and the record copy keeps every other setting and all current
		// sides.
		tr.Modify(state.Polyline);
		state.Polyline.SetAppData(RecordName, SerializeSettings(state.Settings with { Property = property }, state.Sides));
	}

	/// <summary>
	/// Persist a renumbering credential/padding/separator and reapply the sides.
	/// </summary>
	public static void SetNumbering(EditorSession s, Transaction tr, GeoState state, string credential, int padding, string separator)
	{
		// Same write pattern as SetProperty, but only the credential, padding and separator
		// change.
		tr.Modify(state.Polyline);
		state.Polyline.SetAppData(RecordName,
			SerializeSettings(state.Settings with { Credential = credential, Padding = padding, Separator = separator }, state.Sides));
		// The state passed in still holds the old settings, so the polyline is read again and
		// ApplyEdits sees the new numbering.
		var refreshed = Read(s.Document, state.Polyline);
		ApplyEdits(s, tr, refreshed, refreshed.Sides);
	}

	/// <summary>
	/// A missing node or one that fails with FormatException gives null; other exceptions from
	/// FromJson still propagate.
	/// </summary>
	private static DescritivoTemplates? ParseTemplates(JsonNode? node)
	{
		if (node is null) return null;
		try { return DescritivoTemplates.FromJson(node); }
		catch (FormatException) { return null; }
	}

	/// <summary>Serialize default settings with the given number of empty sides.</summary>
	internal static string BuildBlankSettings(int vertices)
	{
		// Renumbering is switched off for blank settings; every other setting keeps its default.
		var plain = new GeoSettings { Renumber = false };
		var geometry = new List<GeoSide>();
		// Produces exactly vertices entries, so a polyline with 4 vertices gets a record with 4
		// default sides.
		geometry.AddRange(Enumerable.Repeat(new GeoSide(), vertices));
		return SerializeSettings(plain, geometry);
	}

	private static string SerializeSettings(GeoSettings settings, IReadOnlyList<GeoSide> sides)
	{
		// An empty id is stored as null, and excluded is written only as true or null. Any start
		// other than First is written as "north". Style and text-spec lists are null when missing
		// or empty. Credential, Padding and Separator use their property names as keys, so those
		// keys are capitalized unlike the rest.
		var json = new JsonObject
		{
			["id"] = settings.Id.Length > 0 ? settings.Id : null,
			["excluded"] = settings.Excluded ? true : null,
			["start"] = settings.Start == PerimeterStart.First ? "first" : "north",
			["clockwise"] = settings.Clockwise,
			["renumber"] = settings.Renumber,
			[nameof(GeoSettings.Credential)] = settings.Credential,
			[nameof(GeoSettings.Padding)] = settings.Padding,
			[nameof(GeoSettings.Separator)] = settings.Separator,
			["templates"] = settings.Templates?.ToJson(),
			["property"] = settings.Property?.ToJson(),
			["cardStyle"] = settings.CardStyle,
			["cardStyles"] = settings.CardStyles is { Count: > 0 } styles ? new JsonArray(styles.Select(s => (JsonNode)s.ToJson()).ToArray()) : null,
			["tableModel"] = settings.TableModel?.ToJson(),
			["stampModel"] = settings.StampModel?.ToJson(),
			["textSpecs"] = settings.TextSpecs is { Count: > 0 } specs ? new JsonArray(specs.Select(t => (JsonNode)t.ToJson()).ToArray()) : null,
			["limitMarks"] = settings.LimitMarks,
			["sides"] = new JsonArray(sides.Select(side => (JsonNode)side.ToJson()).ToArray()),
		};
		return json.ToJsonString(AssistantJson.Options);
	}

	/// <summary>
	/// The two formatted points are ordered ordinally, so the key is the same whichever way the
	/// edge is walked. (1,2)→(3,4) and (3,4)→(1,2) both give "1.0000,2.0000|3.0000,4.0000".
	/// </summary>
	private static string PairKey(Vector3d a, Vector3d b)
	{
		var first = FormatCoordinate(a);
		var second = FormatCoordinate(b);
		return string.CompareOrdinal(first, second) < 0
			? $"{first}|{second}"
			: $"{second}|{first}";
	}

	/// <summary>
	/// Uses invariant culture and four decimals and ignores Z, so (1.23456, 2, 9) becomes
	/// "1.2346,2.0000".
	/// </summary>
	internal static string FormatCoordinate(Vector3d point) => FormattableString.Invariant($"{point.X:F4},{point.Y:F4}");

	/// <summary>
	/// Up to five values are joined with spaces. With more, only the first five are listed,
	/// followed by a count of the rest: seven values add "+2".
	/// </summary>
	private static string JoinLimited(IEnumerable<string> values)
	{
		var list = values.ToList();
		return list.Count <= 5
			? string.Join(" ", list)
			: string.Join(" ", list.Take(5)) + $" … (+{list.Count - 5}";
	}

	/// <summary>
	/// A null collection gives false. The comparison ignores case, so "Norte" matches "NORTE".
	/// </summary>
	internal static bool ContainsName(IReadOnlyCollection<string>? names, string? value)
		=> names is not null && names.Any(name => string.Equals(name, value, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Z is set to zero, so later comparisons work on plan coordinates only.
	/// </summary>
	internal static Vector3d ToVector(Insert insert) => new Vector3d(insert.InsertPoint.X, insert.InsertPoint.Y, 0.0);

	/// <summary>
	/// The list is kept by reference and indexes into it are returned, so the caller's list must
	/// not change while the index is in use.
	/// </summary>
	private sealed class NearestVertexIndex
	{
		private readonly List<Vector3d> vertices;
		private readonly double cellSize;
		private readonly Dictionary<(long X, long Y), List<int>> cells = [];

		public NearestVertexIndex(List<Vector3d> points, double cellSize)
		{
			this.vertices = points;
			// A floor keeps the cell size positive, so the division in CellOf never divides by
			// zero or a negative.
			this.cellSize = Math.Max(cellSize, 1.0e-9);
			for (var i = 0; i < points.Count; i++)
			{
				var cell = CellOf(points[i]);
				if (!cells.TryGetValue(cell, out var bucket))
					cells[cell] = bucket = [];
				bucket.Add(i);
			}
		}

		/// <summary>
		/// Floor, not truncation, so negative coordinates fall into the right cell: with cell size
		/// 1, x = -0.5 maps to -1, not 0.
		/// </summary>
		private (long X, long Y) CellOf(Vector3d point)
			=> ((long)Math.Floor(point.X / cellSize), (long)Math.Floor(point.Y / cellSize));

		public int? FindNearestIndex(Vector3d point, HashSet<int> ignore)
		{
			var center = CellOf(point);
			var best = (Index: (int?)null, Distance: double.MaxValue);
			// A match must lie within cellSize, and such a point is at most one cell away on each
			// axis, so the 3×3 block around the query covers every candidate.
			for (var dx = -1; dx <= 1; dx++)
			for (var dy = -1; dy <= 1; dy++)
			{
				foreach (var index in cells.GetValueOrDefault((center.X + dx, center.Y + dy)) ?? [])
				{
					var distance = DistanceBetween(vertices[index], point);
					// Ignored indexes are skipped, and a tie keeps the first candidate found. If
					// nothing qualifies, the result is null.
					if (!ignore.Contains(index) && distance <= cellSize && distance < best.Distance)
						best = (index, distance);
				}
			}

			return best.Index;
		}
	}

	/// <summary>
	/// Works like NearestVertexIndex but buckets inserts by their insertion point and returns the
	/// insert paired with its survey point.
	/// </summary>
	private sealed class InsertGrid
	{
		private readonly double cellSize;
		private readonly Dictionary<(long X, long Y), List<(Insert Insert, SurveyPoint Point)>> cells = [];

		public InsertGrid(List<(Insert Insert, SurveyPoint Point)> points, double cellSize)
		{
			this.cellSize = Math.Max(cellSize, 1.0e-9);
			foreach (var item in points)
			{
				var cell = CellOf(item.Insert.InsertPoint);
				if (!cells.TryGetValue(cell, out var bucket))
					cells[cell] = bucket = [];
				bucket.Add(item);
			}
		}

		private (long X, long Y) CellOf(Vector3d point)
			=> ((long)Math.Floor(point.X / cellSize), (long)Math.Floor(point.Y / cellSize));

		public (Insert Insert, SurveyPoint Point) FindNearestPoint(Vector3d point, HashSet<Insert> ignore)
		{
			var center = CellOf(point);
			var best = (Insert: (Insert?)null, Point: (SurveyPoint?)null, Distance: double.MaxValue);
			for (var dx = -1; dx <= 1; dx++)
			for (var dy = -1; dy <= 1; dy++)
			{
				if (!cells.TryGetValue((center.X + dx, center.Y + dy), out var bucket))
					continue;
				foreach (var (insert, data) in bucket)
				{
					if (ignore.Contains(insert))
						continue;
					// Planar distance: only X and Y of the insertion point count.
					var distance = Math.Sqrt(Math.Pow(insert.InsertPoint.X - point.X, 2) + Math.Pow(insert.InsertPoint.Y - point.Y, 2));
					if (distance <= cellSize && distance < best.Distance)
						best = (insert, data, distance);
				}
			}

			// If no insert lies within cellSize, both parts of the result are null despite the
			// non-null types.
			return (best.Insert!, best.Point!);
		}
	}

	/// <summary>
	/// Mutable static state, shared by every caller in the process.
	/// </summary>
	private static bool defaultLimitMarks = true;

	private static double labelOffset = 6.0;

	public static readonly int[] Palette = [1, 5, 6, 30, 4, 2, 200, 140, 40, 220];

	/// <summary>Order of the standard limit-line groups.</summary>
	public static readonly string[] LimitGroups =
	[
		GeoAssistantStrings.GroupConfrontancia,
		GeoAssistantStrings.GroupServidaoAdministrativa,
		GeoAssistantStrings.GroupAea,
		GeoAssistantStrings.GroupFaixaDominio,
		GeoAssistantStrings.GroupLinhaTransmissao,
		GeoAssistantStrings.GroupCurvaNivel,
		GeoAssistantStrings.GroupRodoviaFederal,
		GeoAssistantStrings.GroupRodoviaEstadual,
	];

	public static readonly IReadOnlyDictionary<string, string> DefaultLimitLineTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		[GeoAssistantStrings.GroupConfrontancia] = GeoAssistantStrings.LineTypeNormal,
		[GeoAssistantStrings.GroupServidaoAdministrativa] = GeoAssistantStrings.LineTypeNormal,
		[GeoAssistantStrings.GroupAea] = GeoAssistantStrings.LineTypeGap,
		[GeoAssistantStrings.GroupFaixaDominio] = GeoAssistantStrings.LineTypeNormal,
		[GeoAssistantStrings.GroupLinhaTransmissao] = GeoAssistantStrings.LineTypeNormal,
		[GeoAssistantStrings.GroupCurvaNivel] = GeoAssistantStrings.LineTypeHidden,
		[GeoAssistantStrings.GroupRodoviaFederal] = GeoAssistantStrings.LineTypeNormal,
		[GeoAssistantStrings.GroupRodoviaEstadual] = GeoAssistantStrings.LineTypeTracoPonto,
	};

	/// <summary>
	/// Starts as the built-in defaults. Lookups in the default map ignore case.
	/// </summary>
	private static IReadOnlyDictionary<string, string> limitLineTypeMap = DefaultLimitLineTypes;

	/// <summary>Confront kinds, each a key and a label.</summary>
	public static readonly (string Key, string Label)[] Kinds =
	[
		(GeoAssistantStrings.KindProprietario, GeoAssistantStrings.KindProprietarioLabel),
		(GeoAssistantStrings.KindConfrontante, GeoAssistantStrings.KindConfrontanteLabel),
		(GeoAssistantStrings.KindCaminho, GeoAssistantStrings.KindCaminhoLabel),
		(GeoAssistantStrings.KindArruamento, GeoAssistantStrings.KindArruamentoLabel),
		(GeoAssistantStrings.KindCorregoRioLagoMar, GeoAssistantStrings.KindCorregoRioLagoMarLabel),
		(GeoAssistantStrings.KindServidaoAmbiental, GeoAssistantStrings.KindServidaoAmbientalLabel),
		(GeoAssistantStrings.KindAlinhamento, GeoAssistantStrings.KindAlinhamentoLabel),
		(GeoAssistantStrings.KindAreaCompensacao, GeoAssistantStrings.KindAreaCompensacaoLabel),
		(GeoAssistantStrings.KindOutros, GeoAssistantStrings.KindOutrosLabel),
	];

	/// <summary>
	/// Invariant culture, so numbers read or written with it do not depend on the machine's locale.
	/// </summary>
	private static readonly System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.InvariantCulture;
}
