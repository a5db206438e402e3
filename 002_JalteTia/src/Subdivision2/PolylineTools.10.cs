using System.Linq;

namespace Subdivision2;
internal static partial class PolylineTools
{
	private partial struct CachedToolRunStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
	{
		void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
		{
			int num = State;
			JalteTia.Assistant.Mcp.ToolOutcome result = null;
			try
			{
				System.Text.Json.Nodes.JsonObject value = null;
				bool failed = false;
				int step = num;
				if (num != 0 && num != 1 && num != 2)
				{
					Run = new KeyMatcher();
					ActiveDocument = Context.Document;
					bool flag = Context.Args.Bool(Localization.StringTable.GetString3814(), false);
					Timer = System.Diagnostics.Stopwatch.StartNew();
					string text = Context.Args.OptionalString(Localization.StringTable.GetString3817());
					step = -1;
					if (text != null && text.Length > 0)
					{
						IdMatcher matcher = new IdMatcher();
						matcher.TargetId = text.Trim().ToUpperInvariant();
						// Looks up a stored option by the trimmed, upper-cased id and replaces the
						// tool arguments with that option's arguments; an unknown id is an
						// argument error that quotes the id as given.
						AngleOption option = BuildLabelEntries(Context).Find(matcher.MatchesId) ?? throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.GetString14781() + text + Localization.StringTable.GetString14782());
						Context = new JalteTia.Assistant.Mcp.ToolContext(Context.Host, ActiveDocument, new JalteTia.Assistant.Mcp.ToolArgs(option.Args), Context.Limits, Context.Deadline, Context.UndoName);
					}
					else if (flag && Context.Args.Bool(Localization.StringTable.GetString1500(), defaultValue: true))
					{
						// Step 0 hands the whole call to the timed runner and skips caching, trial
						// handling and the result fields added below.
						step = 0;
					}
					if (step != 0)
					{
						Run.TargetKey = ToCleanArgsJson(Context.Args);
						if (flag)
						{
							// Only one trial may be open per document; a second trial request
							// fails instead of nesting.
							if (ActiveDocument.Trial != null)
							{
								throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.GetString14726());
							}
							// Seed and count are read before BeginTrial so the cache key describes
							// the drawing as it was before the trial changed anything.
							Handle = ActiveDocument.HandleSeed;
							Index = ActiveDocument.CurrentSpace.Entities.Count;
							Trial = ActiveDocument.BeginTrial(Context.UndoName);
							step = 1;
						}
						else
						{
							// A cached trial result is reused only while the drawing is unchanged
							// since the trial: same argument JSON, same handle seed and same
							// entity count in the current space. Any edit in between moves the
							// seed or the count and drops the match.
							Info = cacheKeysByDocument.TryGetValue(ActiveDocument, out CacheKey cached) && cached.Key == Run.TargetKey && cached.Seed == ActiveDocument.HandleSeed && cached.Count == ActiveDocument.CurrentSpace.Entities.Count ? cached : null;
							// Fallback to the per-document run set; a hit is copied into a single
							// key and the set is removed, so one run set answers at most one real
							// run.
							if (Info is null && DocumentCache.TryGetValue(ActiveDocument, out CachedRunSet runSet) && runSet.Seed == ActiveDocument.HandleSeed && runSet.Count == ActiveDocument.CurrentSpace.Entities.Count)
							{
								CachedItem item = runSet.Items.Find(Run.MatchesKey);
								if (item != null)
								{
									Info = new CacheKey(Run.TargetKey, runSet.Seed, runSet.Count, item.Summary);
									DocumentCache.Remove(ActiveDocument);
								}
							}
							Index = ActiveDocument.Undo.OpenGroupStepCount;
							step = 2;
						}
					}
				}
				if (step == 0)
				{
					System.Runtime.CompilerServices.ConfiguredTaskAwaitable<JalteTia.Assistant.Mcp.ToolOutcome>.ConfiguredTaskAwaiter awaiter;
					if (num != 0)
					{
						System.Runtime.CompilerServices.ConfiguredTaskAwaitable<JalteTia.Assistant.Mcp.ToolOutcome> configuredTaskAwaitable = RunTimedAsync(Context, ToolResolver, Timer).ConfigureAwait(continueOnCapturedContext: true);
						awaiter = configuredTaskAwaitable.GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							num = 0;
							State = 0;
							PendingAwaiter = awaiter;
							Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = PendingAwaiter;
						PendingAwaiter = default(System.Runtime.CompilerServices.ConfiguredTaskAwaitable<JalteTia.Assistant.Mcp.ToolOutcome>.ConfiguredTaskAwaiter);
						num = -1;
						State = -1;
					}
					result = awaiter.GetResult();
				}
				else if (step == 1)
				{
					try
					{
						try
						{
							System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Text.Json.Nodes.JsonObject>.ConfiguredTaskAwaiter awaiter;
							if (num != 1)
							{
								System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Text.Json.Nodes.JsonObject> configuredTaskAwaitable = BuildSubdivisionArgsAsync(Context, ToolResolver).ConfigureAwait(continueOnCapturedContext: true);
								awaiter = configuredTaskAwaitable.GetAwaiter();
								if (!awaiter.IsCompleted)
								{
									num = 1;
									State = 1;
									SettledAwaiter = awaiter;
									Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
									return;
								}
							}
							else
							{
								awaiter = SettledAwaiter;
								SettledAwaiter = default(System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Text.Json.Nodes.JsonObject>.ConfiguredTaskAwaiter);
								num = -1;
								State = -1;
							}
							value = awaiter.GetResult();
						}
						catch (ToolFailureException ex)
						{
							result = BuildWarningOutcome(ex);
							failed = true;
						}
					}
					finally
					{
						// Finishes the trial only when the method is not suspended at an await
						// (num is negative), so the trial is closed once, after the awaited work
						// completes or throws, not on each suspension.
						if (num < 0)
						{
							Trial.Finish();
						}
					}
					if (!failed)
					{
						// Stores the handle seed and entity count captured before the trial began,
						// so a later real run on the same unchanged drawing can match this entry.
						cacheKeysByDocument.AddOrUpdate(ActiveDocument, new CacheKey(Run.TargetKey, Handle, Index, value));
						value[Localization.StringTable.GetString14731()] = true;
						value[Localization.StringTable.GetString181()] = Localization.StringTable.GetString14783() + (string)value[Localization.StringTable.GetString181()] + Localization.StringTable.GetString14784();
						Trial = null;
					}
				}
				else
				{
					try
					{
						System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Text.Json.Nodes.JsonObject>.ConfiguredTaskAwaiter awaiter;
						if (num != 2)
						{
							System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Text.Json.Nodes.JsonObject> configuredTaskAwaitable = BuildSubdivisionArgsAsync(Context, ToolResolver).ConfigureAwait(continueOnCapturedContext: true);
							awaiter = configuredTaskAwaitable.GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								num = 2;
								State = 2;
								SettledAwaiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = SettledAwaiter;
							SettledAwaiter = default(System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Text.Json.Nodes.JsonObject>.ConfiguredTaskAwaiter);
							num = -1;
							State = -1;
						}
						value = awaiter.GetResult();
					}
					catch (ToolFailureException ex)
					{
						// Rolls back only the undo steps this run added to the open group,
						// counting down to the step count recorded before the run; the loop also
						// stops if an undo step cannot be taken.
						while (ActiveDocument.Undo.OpenGroupStepCount > Index && ActiveDocument.Undo.UndoLastInGroup())
						{
						}
						result = BuildWarningOutcome(ex);
						failed = true;
					}
					if (!failed)
					{
						if (Info != null)
						{
							// Reports whether the real run's result matches the cached trial
							// summary, then drops the cache entry so it is compared only once.
							value[Localization.StringTable.GetString14785()] = MatchesStyleKeys(Info.Summary, value) ? Localization.StringTable.GetString14787() : Localization.StringTable.GetString14786();
							cacheKeysByDocument.Remove(ActiveDocument);
						}
						Info = null;
					}
				}
				if (step != 0 && !failed)
				{
					// Elapsed time is rounded to one decimal place, e.g. 2.347 s is reported as
					// 2.3.
					value[Localization.StringTable.GetString14739()] = System.Math.Round(Timer.Elapsed.TotalSeconds, 1);
					result = JalteTia.Assistant.Mcp.ToolOutcome.Json(value) with
					{
						Summary = (string)value[Localization.StringTable.GetString181()]
					};
				}
			}
			catch (System.Exception exception)
			{
				// State -2 marks the machine finished; references are cleared so the document and
				// timer are not kept alive by the finished task.
				State = -2;
				Run = null;
				ActiveDocument = null;
				Timer = null;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Run = null;
			ActiveDocument = null;
			Timer = null;
			Builder.SetResult(result);
		}

		[System.Diagnostics.DebuggerHidden]
		void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Labels lot outlines on one layer whose center falls inside the boundary and that are not
	/// excluded. Outlines outside every region are labeled first with the chunk settings alone;
	/// outlines touching a region are labeled next with frontage settings. The result counts
	/// only the second group.
	/// </summary>
	private static async System.Threading.Tasks.Task<int> CountLotsAsync(JalteTia.Assistant.Mcp.ToolContext context, System.Func<string, JalteTia.Assistant.Mcp.ToolDefinition> toolLookup, NetTopologySuite.Geometries.Polygon boundary, System.Text.Json.Nodes.JsonObject argsJson, System.Text.Json.Nodes.JsonObject chunkJson, System.Collections.Generic.HashSet<JalteTia.Core.Entities.Entity> entities)
	{
		OutlineContainmentFilter filter = new OutlineContainmentFilter();
		filter.Outline = boundary;
		filter.ExcludedEntities = entities;
		JalteTia.Core.Model.Document document = context.Document;
		System.Collections.Generic.List<JalteTia.Core.Entities.Polyline> list = BlockSubdivisionTool.PolylinesOnLayer(document, Localization.StringTable.GetString1357()).Where(filter.CenterInOutline).Where(filter.IsNotExcluded).ToList();
		// No candidate outlines means nothing is labeled and the result is zero.
		if (list.Count == 0)
			return 0;
		// A missing or non-array regions value acts as an empty list, so every candidate falls
		// into the unmarked group.
		System.Text.Json.Nodes.JsonArray regions = argsJson?[Localization.StringTable.GetString12214()] as System.Text.Json.Nodes.JsonArray ?? new System.Text.Json.Nodes.JsonArray();
		// Rings with fewer than three vertices are dropped before they are made into buffered
		// polygons.
		filter.Regions = regions.Select(ParseRing)
			.Where(ring => ring.Count >= 3)
			.Select(ring => (NetTopologySuite.Geometries.Geometry)BlockSubdivisionTool.BuildValidPolygon(ring).Buffer(0.001))
			.ToList();
		System.Collections.Generic.List<JalteTia.Core.Entities.Polyline> selectedPolylines = list.Where(filter.OverlapsRegion).ToList();
		// Unmarked outlines are sent in chunks of MinFrontage items per style call.
		foreach (JalteTia.Core.Entities.Polyline[] current in list.Except(selectedPolylines).Chunk(MinFrontage))
		{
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
			// A missing, zero or negative frontage value falls back to 15.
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
	private partial struct LabelPlacementState // fields of the state machine the decompiler left beside ApplyToPolygonAsync (PolylineTools.11.cs), which is its plain form
	{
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

		private JalteTia.Core.Model.Document clipDocument;

		private JalteTia.Assistant.Mcp.ToolArgs args;

		private NetTopologySuite.Geometries.Envelope clipEnvelope;

		private JalteTia.Core.Geometry.Vector3d anchor;

		private System.Runtime.CompilerServices.ConfiguredTaskAwaitable.ConfiguredTaskAwaiter clipAwaiter;

		private System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Text.Json.Nodes.JsonObject>.ConfiguredTaskAwaiter jsonClipAwaiter;
	}
}
