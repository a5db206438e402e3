/*
 * Converts a drawing document's project settings and per-entity application data to and from a
 * JSON bundle. BuildProjectJson walks the entities from ReferenceCollector and writes each one's
 * data under its handle, with a per-key count and the file references and model names it is given.
 * ApplyProjectJson does the reverse: it replaces the project settings and rewrites each listed
 * entity's data, and it clears the data of entities whose handles the bundle does not list.
 * UpgradeProjectJson brings bundles older than version 1 to the layout the other methods read.
 * ParseStored and StoredText pair up so that stored text that is compact JSON becomes nested nodes
 * and comes back as the same text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using CadConversion;
using Resources;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;

namespace ProjectStorage;

internal static class ProjectJson
{
	public const string FilesKey = "arquivos";

	public const string ProjectDataKey = "dadosDoProjeto";
	public const string ObjectsKey = "objetos";
	public const string ModelsKey = "modelos";

	/// <summary>
	/// Relaxed escaping leaves characters such as non-ASCII letters unescaped on re-serialisation,
	/// so the text comparison in ParseStored can still match stored text that was written without
	/// escapes.
	/// </summary>
	private static readonly JsonSerializerOptions Options = new()
	{
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};

	public static JsonObject BuildProjectJson(Document document, IReadOnlyList<FileReference> references, IReadOnlyList<string> models, bool hasCoordinates)
	{
		JsonObject project = new();
		foreach ((ProjectField field, string value) in document.Settings.Project.Filled)
		{
			project[field.Tag] = value;
		}

		JsonArray objects = [];
		// An ordinal sorted dictionary lists the counts object's keys in a stable order, whatever
		// order the entities arrive in.
		SortedDictionary<string, int> contextCounts = new(StringComparer.Ordinal);

		foreach ((Entity entity, string origin) in ReferenceCollector.EnumerateEntities(document))
		{
			// Entities with handle 0 are left out because ApplyProjectJson matches objects back to
			// entities only by handle.
			if (entity.AppData is not { Count: > 0 } appData || entity.Handle == 0)
			{
				continue;
			}

			JsonObject context = [];
			// Ordinal ordering makes the output deterministic: keys "b" and "A" come out as "A",
			// then "b".
			foreach ((string key, string value) in appData.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
			{
				context[key] = ParseStored(value);
				contextCounts[key] = contextCounts.TryGetValue(key, out int count)
					? count + 1
					: 1;
			}

			objects.Add(new JsonObject
			{
				[StringTable.GetString758()] = entity.Handle.ToString(StringTable.GetString47(), System.Globalization.CultureInfo.InvariantCulture),
				[StringTable.GetString759()] = entity.DxfName,
				[StringTable.GetString760()] = origin,
				[StringTable.GetString761()] = entity.Layer?.Name,
				[StringTable.GetString762()] = context
			});
		}

		JsonObject counts = [];
		foreach ((string tag, int count) in contextCounts)
		{
			counts[tag] = count;
		}

		return new JsonObject
		{
			[StringTable.GetString759()] = StringTable.GetString763(),
			[StringTable.GetString764()] = 1,
			[StringTable.GetString765()] = hasCoordinates,
			[StringTable.GetString766()] = project,
			[StringTable.GetString767()] = counts,
			[StringTable.GetString768()] = objects,
			[StringTable.GetString769()] = new JsonArray(references.Select(static reference => (JsonNode)new JsonObject
			{
				[StringTable.GetString797()] = reference.Reference,
				[StringTable.GetString798()] = reference.Entry,
				[StringTable.GetString799()] = reference.Origin
			}).ToArray()),
			[StringTable.GetString726()] = new JsonArray(models.Select(static node => (JsonNode)node).ToArray())
		};
	}

	/// <summary>
	/// A string becomes a parsed node only when re-serialising that node reproduces the exact text,
	/// so no text is lost. "{\"a\":1}" qualifies. "{ \"a\": 1 }" stays a string, because compact
	/// output drops the spaces.
	/// </summary>
	private static JsonNode ParseStored(string stored)
	{
		if (stored.Length > 1
			&& stored[0] is '[' or '{')
		{

			// Malformed JSON throws JsonException, and the text is then kept as a plain string.
			try
			{
				JsonNode? node = JsonNode.Parse(stored);
				if (node is not null && node.ToJsonString(Options) == stored)
				{
					return node;
				}
			}
			catch (JsonException)

			{
			}
		}

		return JsonValue.Create(stored)!;
	}

	/// <summary>
	/// This is the inverse of ParseStored. A string value gives back its text, other nodes give
	/// their compact JSON, and null gives an empty string.
	/// </summary>
	private static string StoredText(JsonNode? node)
	{
		return node is JsonValue value && value.TryGetValue(out string? text)
			? text
			: node?.ToJsonString(Options) ?? string.Empty;
	}

	public static JsonObject UpgradeProjectJson(JsonObject document, int version, IReadOnlyList<string> localPaths)
	{
		// In pre-version-1 bundles, project data under the older key moves to the current key,
		// unless the current key is already set.
		if (version < 1)
		{
			if (document[StringTable.GetString766()] is null
				&& document[StringTable.GetString770()] is JsonObject project)
			{
				_ = document.Remove(StringTable.GetString770());
				document[StringTable.GetString766()] = project;
			}

			// The ??= builds a files list only when the bundle has none. Each kept local path's
			// reference drops as many leading characters as one table string's length plus one.
			document[StringTable.GetString769()] ??= new JsonArray(localPaths
				.Where(static path => path.StartsWith(StringTable.GetString663(), StringComparison.OrdinalIgnoreCase))
				.Select(static path => (JsonNode)new JsonObject
				{
					[StringTable.GetString797()] = path.Substring(StringTable.GetString800().Length + 1),
					[StringTable.GetString798()] = path,
					[StringTable.GetString799()] = StringTable.GetString801()
				})
				.ToArray());
		}

		// Version 1 is stamped on every input, including bundles already at a higher version.
		document[StringTable.GetString764()] = 1;
		return document;
	}

	/// <summary>
	/// Only entries that are objects with a non-empty reference and a non-empty entry are yielded.
	/// </summary>
	public static IEnumerable<(string Reference, string Entry)> EnumerateObjectFields(JsonObject value)
	{
		if (value[StringTable.GetString769()] is not JsonArray files)
		{
			yield break;
		}

		foreach (JsonObject file in files.OfType<JsonObject>())
		{
			string? reference = file[StringTable.GetString797()]?.GetValue<string>();
			if (string.IsNullOrEmpty(reference))
			{
				continue;
			}

			string? entry = file[StringTable.GetString798()]?.GetValue<string>();
			if (string.IsNullOrEmpty(entry))
			{
				continue;
			}

			yield return (reference, entry);
		}
	}

	public static List<string> ApplyProjectJson(Document document, JsonObject documentBundle)
	{
		List<string> warnings = [];
		if (documentBundle[StringTable.GetString766()] is JsonObject projectData)
		{
			ProjectData parsed = new();
			foreach ((string tag, JsonNode? node) in projectData)
			{
				// Only the fields this build knows are applied; anything else is
				// ignored.
				if (ProjectData.Field(tag) is not null)
				{
					parsed[tag] = StoredText(node);
				}
			}

			// The settings are replaced only when they differ. The count of changed fields is used
			// just for the warning text.
			if (!parsed.SameAs(document.Settings.Project))
			{
				int changed = ProjectData.Fields.Count(field => parsed[field.Tag] != document.Settings.Project[field.Tag]);
				document.Settings.Project = parsed;
				warnings.Add($"{StringTable.GetString771()}{changed}{StringTable.GetString772()}");
			}
		}

		if (documentBundle[StringTable.GetString768()] is not JsonArray objects)
		{
			return warnings;
		}

		// TryAdd keeps the first entity seen for a duplicated handle.
		Dictionary<ulong, Entity> byId = [];
		foreach ((Entity entity, _) in ReferenceCollector.EnumerateEntities(document))
		{
			if (entity.Handle != 0)
			{
				_ = byId.TryAdd(entity.Handle, entity);
			}
		}

		HashSet<ulong> matched = [];
		int applied = 0;
		int unknown = 0;
		foreach (JsonObject item in objects.OfType<JsonObject>())
		{
			string? idText = item[StringTable.GetString758()]?.GetValue<string>();
			// Items with a missing or unparsable id are skipped silently. They are not counted as
			// unknown, and they are not marked as matched.
			if (idText is null
				|| !ulong.TryParse(idText, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out ulong id))
			{
				continue;
			}

			_ = matched.Add(id);
			if (!byId.TryGetValue(id, out Entity? entity))
			{
				unknown++;
				continue;
			}

			Dictionary<string, string> replacement = new(StringComparer.Ordinal);
			if (item[StringTable.GetString762()] is JsonObject appData)
			{
				foreach ((string tag, JsonNode? node) in appData)
				{
					// Only tags with this prefix are carried back. ApplyContext then deletes any
					// other tags from the entity.
					if (tag.StartsWith(StringTable.GetString773(), StringComparison.Ordinal))
					{
						replacement[tag] = StoredText(node);
					}
				}
			}

			/* Identical context must not touch the drawing. */
			if (ApplyContext(document, entity, replacement))
			{
				applied++;
			}
		}

		// An entity that has data but is not listed in the bundle has all its data cleared, and it
		// is counted as removed.
		int removed = 0;
		foreach ((ulong id, Entity entity) in byId)
		{
			if (matched.Contains(id) || entity.AppData is not { Count: > 0 })
			{
				continue;
			}

			if (ApplyContext(document, entity, new Dictionary<string, string>()))
			{
				removed++;
			}
		}

		if (applied + removed > 0)
		{
			warnings.Add($"{StringTable.GetString774()}{applied + removed}{StringTable.GetString775()}");
		}

		if (unknown > 0)
		{
			warnings.Add($"{unknown}{StringTable.GetString776()}");
		}

		return warnings;
	}

	/// <summary>
	/// Makes the entity's data equal to desired. If the counts match and every pair matches,
	/// nothing is written and the method returns false. Example: current {x:1, y:2} and desired
	/// {x:1} differ in count, so y is removed, x is rewritten, and the method returns true.
	/// </summary>
	private static bool ApplyContext(Document document, Entity entity, Dictionary<string, string> desired)
	{
		IReadOnlyDictionary<string, string> current = entity.AppData ?? new Dictionary<string, string>();
		if (current.Count == desired.Count
			&& current.All(pair => desired.TryGetValue(pair.Key, out string? value) && value == pair.Value))
		{
			return false;
		}

		// The stale keys are copied to a list before SetAppData is called on them with null.
		foreach (string stale in current.Keys.Where(tag => !desired.ContainsKey(tag)).ToList())
		{
			entity.SetAppData(stale, null);
		}

		foreach ((string tag, string value) in desired)
		{
			entity.SetAppData(tag, value);

		}

		// The entity is touched only when its data actually changed.
		document.TouchEntity(entity);
		return true;
	}
}
