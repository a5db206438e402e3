/*
 * Runs a subdivision tool through a per-document cache and counts the lot outlines it labels. A
 * trial run works inside a document trial and records its arguments, the drawing state and its
 * result. A later real run with the same argument JSON and an unchanged handle seed and entity
 * count is compared against that stored result and the entry is dropped. The lot counter sends
 * polylines from a layer inside a boundary to a style tool in chunks, and counts only those that
 * overlap the requested regions.
 */
using System.Linq;

namespace Subdivision2;
internal static partial class PolylineTools
{
	/// <summary>
	/// Runs the loteamento tool with its cache: an option id swaps in that option's arguments; a
	/// trial run (with previews) goes to the timed runner; otherwise the run is keyed by its clean
	/// argument JSON and the drawing state, so a trial result can be matched by the real run.
	/// </summary>
	private static async System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> RunCachedToolAsync(JalteTia.Assistant.Mcp.ToolContext context, System.Func<string, JalteTia.Assistant.Mcp.ToolDefinition> toolResolver)
	{
		JalteTia.Core.Model.Document activeDocument = context.Document;
		// When this argument is true the run is a trial, opened with BeginTrial below.
		bool flag = context.Args.Bool(Localization.StringTable.GetString3814(), false);
		// The timer starts before option lookup and cache checks, so the reported time covers the
		// whole call.
		System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
		string text = context.Args.OptionalString(Localization.StringTable.GetString3817());
		if (text != null && text.Length > 0)
		{
			// After trimming and upper-casing, " a1 " matches only an option whose Id is exactly
			// "A1".
			string targetId = text.Trim().ToUpperInvariant();
			AngleOption option = BuildLabelEntries(context).Find(o => o.Id == targetId) ?? throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.GetString14781() + text + Localization.StringTable.GetString14782());
			// Only the arguments change; host, document, limits, deadline and undo name carry
			// over. The flag keeps its earlier value, so a trial with an option id takes the
			// cached path, not the timed runner.
			context = new JalteTia.Assistant.Mcp.ToolContext(context.Host, activeDocument, new JalteTia.Assistant.Mcp.ToolArgs(option.Args), context.Limits, context.Deadline, context.UndoName);
		}
		else if (flag && context.Args.Bool(Localization.StringTable.GetString1500(), true))
		{
			// The whole call goes to the timed runner, which skips caching, trial handling and
			// the result fields added below.
			return await RunTimedAsync(context, toolResolver, timer).ConfigureAwait(true);
		}
		// The key is built after any option swap, so it reflects the option's arguments.
		string targetKey = ToCleanArgsJson(context.Args);
		System.Text.Json.Nodes.JsonObject value;
		if (flag)
		{
			// A trial already open on the document makes the call fail rather than nest.
			if (activeDocument.Trial != null)
				throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.GetString14726());
			// Handle seed and entity count are captured before the trial begins. A real run reuses
			// the entry only while both still hold these values.
			ulong handle = activeDocument.HandleSeed;
			int index = activeDocument.CurrentSpace.Entities.Count;
			var trial = activeDocument.BeginTrial(context.UndoName);
			try
			{
				value = await BuildSubdivisionArgsAsync(context, toolResolver).ConfigureAwait(true);
			}
			catch (ToolFailureException ex)
			{
				// A failed trial becomes a warning outcome and records no cache entry.
				return BuildWarningOutcome(ex);
			}
			finally
			{
				// The trial is closed once, after the awaited work completes or throws.
				trial.Finish();
			}
			// AddOrUpdate replaces any earlier trial entry for this document.
			cacheKeysByDocument.AddOrUpdate(activeDocument, new CacheKey(targetKey, handle, index, value));
			value[Localization.StringTable.GetString14731()] = true;
			value[Localization.StringTable.GetString181()] = Localization.StringTable.GetString14783() + (string)value[Localization.StringTable.GetString181()] + Localization.StringTable.GetString14784();
		}
		else
		{
			// A trial entry is used only when key, seed and count all match.
			CacheKey info = cacheKeysByDocument.TryGetValue(activeDocument, out CacheKey cached) && cached.Key == targetKey && cached.Seed == activeDocument.HandleSeed && cached.Count == activeDocument.CurrentSpace.Entities.Count ? cached : null;
			// As a fallback, a stored run set is searched by key. On a hit the whole set is
			// removed, so its other items cannot be matched later.
			if (info is null && DocumentCache.TryGetValue(activeDocument, out CachedRunSet runSet) && runSet.Seed == activeDocument.HandleSeed && runSet.Count == activeDocument.CurrentSpace.Entities.Count)
			{
				CachedItem item = runSet.Items.Find(i => i.Key == targetKey);
				if (item != null)
				{
					info = new CacheKey(targetKey, runSet.Seed, runSet.Count, item.Summary);
					DocumentCache.Remove(activeDocument);
				}
			}
			// The open undo group's step count is recorded so a failure can roll back just the
			// steps this run added.
			int index = activeDocument.Undo.OpenGroupStepCount;
			try
			{
				value = await BuildSubdivisionArgsAsync(context, toolResolver).ConfigureAwait(true);
			}
			catch (ToolFailureException ex)
			{
				// The empty body is intended: the condition undoes one step per pass until the
				// count is back or undo reports false.
				while (activeDocument.Undo.OpenGroupStepCount > index && activeDocument.Undo.UndoLastInGroup())
				{
				}
				return BuildWarningOutcome(ex);
			}
			if (info != null)
			{
				// The match field holds one of two strings, depending on whether the style keys of
				// the trial summary agree with this result.
				value[Localization.StringTable.GetString14785()] = MatchesStyleKeys(info.Summary, value) ? Localization.StringTable.GetString14787() : Localization.StringTable.GetString14786();
				// The entry is removed so one trial result is matched at most once.
				cacheKeysByDocument.Remove(activeDocument);
			}
		}
		// Elapsed seconds are rounded to one decimal, so 2.345 becomes 2.3.
		value[Localization.StringTable.GetString14739()] = System.Math.Round(timer.Elapsed.TotalSeconds, 1);
		return JalteTia.Assistant.Mcp.ToolOutcome.Json(value) with
		{
			Summary = (string)value[Localization.StringTable.GetString181()]
		};
	}

	private static async System.Threading.Tasks.Task<int> CountLotsAsync(JalteTia.Assistant.Mcp.ToolContext context, System.Func<string, JalteTia.Assistant.Mcp.ToolDefinition> toolLookup, NetTopologySuite.Geometries.Polygon boundary, System.Text.Json.Nodes.JsonObject argsJson, System.Text.Json.Nodes.JsonObject chunkJson, System.Collections.Generic.HashSet<JalteTia.Core.Entities.Entity> entities)
	{
		OutlineContainmentFilter filter = new OutlineContainmentFilter();
		filter.Outline = boundary;
		filter.ExcludedEntities = entities;
		JalteTia.Core.Model.Document document = context.Document;
		// Only polylines on this layer whose center lies in the boundary and that are not excluded
		// are kept.
		System.Collections.Generic.List<JalteTia.Core.Entities.Polyline> list = BlockSubdivisionTool.PolylinesOnLayer(document, Localization.StringTable.GetString1357()).Where(filter.CenterInOutline).Where(filter.IsNotExcluded).ToList();
		// With no candidates, no tool is called.
		if (list.Count == 0)
			return 0;
		System.Text.Json.Nodes.JsonArray regions = argsJson?[Localization.StringTable.GetString12214()] as System.Text.Json.Nodes.JsonArray ?? new System.Text.Json.Nodes.JsonArray();
		// Rings with fewer than three points are dropped. Each polygon is widened by 0.001 before
		// the overlap tests.
		filter.Regions = regions.Select(ParseRing)
			.Where(ring => ring.Count >= 3)
			.Select(ring => (NetTopologySuite.Geometries.Geometry)BlockSubdivisionTool.BuildValidPolygon(ring).Buffer(0.001))
			.ToList();
		System.Collections.Generic.List<JalteTia.Core.Entities.Polyline> selectedPolylines = list.Where(filter.OverlapsRegion).ToList();
		// Chunk yields groups of at most MinFrontage polylines; a size of 10 over 25 polylines
		// gives 10, 10 and 5. These calls restyle the non-overlapping outlines, and their results
		// are not counted.
		foreach (JalteTia.Core.Entities.Polyline[] current in list.Except(selectedPolylines).Chunk(MinFrontage))
		{
			// Each chunk gets a fresh copy of the label fields, so writes for one chunk do not
			// leak into the next.
			System.Text.Json.Nodes.JsonObject jsonObject = CopyKeys(chunkJson, labelFieldNames);
			jsonObject[Localization.StringTable.GetString244()] = new System.Text.Json.Nodes.JsonArray(current.Select(p => (System.Text.Json.Nodes.JsonNode)Schemas.JsonExtensions.ToInvariantString(p.Handle)).ToArray());
			await ApplyStyleAsync(context, toolLookup, Localization.StringTable.GetString480(), jsonObject).ConfigureAwait(true);
		}
		int written = 0;
		foreach (JalteTia.Core.Entities.Polyline[] current2 in selectedPolylines.Chunk(MinFrontage))
		{
			System.Text.Json.Nodes.JsonObject jsonObject2 = CopyKeys(chunkJson, labelFieldNames);
			jsonObject2[Localization.StringTable.GetString2262()] = Localization.StringTable.GetString4172();
			double num6 = ReadNumber(argsJson[Localization.StringTable.GetString2099()]);
			// A number that is zero or negative falls back to 15.0.
			jsonObject2[Localization.StringTable.GetString2099()] = num6 > 0.0 ? num6 : 15.0;
			jsonObject2[Localization.StringTable.GetString244()] = new System.Text.Json.Nodes.JsonArray(current2.Select(p => (System.Text.Json.Nodes.JsonNode)Schemas.JsonExtensions.ToInvariantString(p.Handle)).ToArray());
			System.Text.Json.Nodes.JsonObject jsonObject = await ApplyStyleAsync(context, toolLookup, Localization.StringTable.GetString480(), jsonObject2).ConfigureAwait(true);
			// A response without a handle array counts as zero labeled outlines for that chunk;
			// the total is the sum of handle counts returned per chunk, e.g. 5 and 3 give 8.
			written += jsonObject[Localization.StringTable.GetString244()] is System.Text.Json.Nodes.JsonArray jsonArray ? jsonArray.Count : 0;
		}
		return written;
	}

	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
	private partial struct LabelPlacementState // fields of the state machine the decompiler left beside ApplyToPolygonAsync (PolylineTools.ApplyToPolygon.cs), which is its plain form
	{
		/// <summary>
		/// State and Builder track an async method's progress across its awaits. The public fields
		/// are its inputs.
		/// </summary>
		public int State;
		public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
		public JalteTia.Assistant.Mcp.ToolContext Context;
		public NetTopologySuite.Geometries.Polygon Polygon;
		public double Scale;
		public System.Func<string, JalteTia.Assistant.Mcp.ToolDefinition> ToolLookup;
		public string Text;
		public System.Text.Json.Nodes.JsonObject Payload;
		public double Elevation;
		public PlanningParameters Parcel;

		/// <summary>
		/// Private fields keep the clip document, arguments, envelope and anchor alive between
		/// resumptions.
		/// </summary>
		private JalteTia.Core.Model.Document clipDocument;

		private JalteTia.Assistant.Mcp.ToolArgs args;

		private NetTopologySuite.Geometries.Envelope clipEnvelope;

		private JalteTia.Core.Geometry.Vector3d anchor;

		/// <summary>
		/// Two awaiters are stored: one for an awaited task without a value, and one for a task
		/// returning a JSON object.
		/// </summary>
		private System.Runtime.CompilerServices.ConfiguredTaskAwaitable.ConfiguredTaskAwaiter clipAwaiter;

		private System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Text.Json.Nodes.JsonObject>.ConfiguredTaskAwaiter jsonClipAwaiter;
	}
}
