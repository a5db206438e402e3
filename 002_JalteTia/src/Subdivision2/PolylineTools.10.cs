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

	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
	private struct LotCountBuilder : System.Runtime.CompilerServices.IAsyncStateMachine
	{
		public int state;
		public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<int> builder;
		public NetTopologySuite.Geometries.Polygon boundary;
		public System.Collections.Generic.HashSet<JalteTia.Core.Entities.Entity> entities;
		public JalteTia.Assistant.Mcp.ToolContext context;
		public System.Text.Json.Nodes.JsonObject argsJson;
		public System.Text.Json.Nodes.JsonObject chunkJson;
		public System.Func<string, JalteTia.Assistant.Mcp.ToolDefinition> toolLookup;

		private System.Collections.Generic.List<JalteTia.Core.Entities.Polyline> selectedPolylines;

		private int written;

		private System.Collections.Generic.IEnumerator<JalteTia.Core.Entities.Polyline[]> chunkEnumerator;

		private System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Text.Json.Nodes.JsonObject>.ConfiguredTaskAwaiter chunkAwaiter;

		/// <summary>
		/// Labels lot outlines on one layer whose center falls inside the boundary and that are not
		/// excluded. Outlines outside every region are labeled first with the chunk settings alone;
		/// outlines touching a region are labeled next with frontage settings. The result counts
		/// only the second group.
		/// </summary>
		void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
		{
			int num = state;
			int result = 0;
			try
			{
				bool done = false;
				bool firstLoop = num == 0;
				bool secondLoop = num == 1;
				if (num != 0 && num != 1)
				{
					OutlineContainmentFilter filter = new OutlineContainmentFilter();
					filter.Outline = boundary;
					filter.ExcludedEntities = entities;
					JalteTia.Core.Model.Document document = context.Document;
					System.Collections.Generic.List<JalteTia.Core.Entities.Polyline> list = BlockSubdivisionTool.PolylinesOnLayer(document, Localization.StringTable.GetString1357()).Where(filter.CenterInOutline).Where(filter.IsNotExcluded).ToList();
					// No candidate outlines means nothing is labeled and the result is zero.
					if (list.Count == 0)
					{
						result = 0;
						done = true;
					}
					else
					{
						System.Text.Json.Nodes.JsonArray regions = argsJson?[Localization.StringTable.GetString12214()] as System.Text.Json.Nodes.JsonArray;
						// A missing or non-array regions value acts as an empty list, so every
						// candidate falls into the unmarked group.
						if (regions == null)
						{
							regions = new System.Text.Json.Nodes.JsonArray(default(System.Text.Json.Nodes.JsonNodeOptions?));
						}
						// Rings with fewer than three vertices are dropped before they are made
						// into buffered polygons.
						filter.Regions = ((System.Collections.Generic.IEnumerable<System.Text.Json.Nodes.JsonNode>)regions).Select(DelegateCache.VerticesOf ?? (DelegateCache.VerticesOf = new System.Func<System.Text.Json.Nodes.JsonNode, System.Collections.Generic.List<JalteTia.Core.Geometry.Vector3d>>(ParseRing)))
							.Where(DelegateCache2.VertexListFilter ?? (DelegateCache2.VertexListFilter = new System.Func<System.Collections.Generic.List<JalteTia.Core.Geometry.Vector3d>, bool>(DelegateCache2.Instance.HasAtLeastThree)))
							.Select(DelegateCache2.VertexListGeometryFactory ?? (DelegateCache2.VertexListGeometryFactory = new System.Func<System.Collections.Generic.List<JalteTia.Core.Geometry.Vector3d>, NetTopologySuite.Geometries.Geometry>(DelegateCache2.Instance.BufferedPolygon)))
							.ToList();
						selectedPolylines = list.Where(filter.OverlapsRegion).ToList();
						System.Collections.Generic.List<JalteTia.Core.Entities.Polyline> list2 = list.Except(selectedPolylines).ToList();
						if (list2.Count > 0)
						{
							// Unmarked outlines are sent in chunks of MinFrontage items per style
							// call.
							chunkEnumerator = list2.Chunk(MinFrontage).GetEnumerator();
							firstLoop = true;
						}
					}
				}
				if (firstLoop)
				{
					try
					{
						bool resuming = num == 0;
						// After a resume, the first pass completes the pending await instead of
						// advancing the enumerator, so no chunk is skipped.
						while (resuming || chunkEnumerator.MoveNext())
						{
							System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Text.Json.Nodes.JsonObject>.ConfiguredTaskAwaiter awaiter;
							if (!resuming)
							{
								JalteTia.Core.Entities.Polyline[] current = chunkEnumerator.Current;
								System.Text.Json.Nodes.JsonObject jsonObject = CopyKeys(chunkJson, labelFieldNames);
								jsonObject[Localization.StringTable.GetString244()] = new System.Text.Json.Nodes.JsonArray(current.Select(DelegateCache2.PolylineJsonNodeFactory ?? (DelegateCache2.PolylineJsonNodeFactory = new System.Func<JalteTia.Core.Entities.Polyline, System.Text.Json.Nodes.JsonNode>(DelegateCache2.Instance.GetHandleJson))).ToArray());
								awaiter = ApplyStyleAsync(context, toolLookup, Localization.StringTable.GetString480(), jsonObject).ConfigureAwait(continueOnCapturedContext: true).GetAwaiter();
								if (!awaiter.IsCompleted)
								{
									num = 0;
									state = 0;
									chunkAwaiter = awaiter;
									builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
									return;
								}
							}
							else
							{
								awaiter = chunkAwaiter;
								chunkAwaiter = default(System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Text.Json.Nodes.JsonObject>.ConfiguredTaskAwaiter);
								num = -1;
								state = -1;
								resuming = false;
							}
							awaiter.GetResult();
						}
					}
					finally
					{
						// The enumerator is disposed only when the loop ends or throws, not when
						// the method suspends mid-loop.
						if (num < 0 && chunkEnumerator != null)
						{
							chunkEnumerator.Dispose();
						}
					}
					chunkEnumerator = null;
				}
				if (!done && !secondLoop)
				{
					if (selectedPolylines.Count == 0)
					{
						result = 0;
						done = true;
					}
					else
					{
						written = 0;
						chunkEnumerator = selectedPolylines.Chunk(MinFrontage).GetEnumerator();
						secondLoop = true;
					}
				}
				if (secondLoop)
				{
					try
					{
						bool resuming = num == 1;
						while (resuming || chunkEnumerator.MoveNext())
						{
							System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Text.Json.Nodes.JsonObject>.ConfiguredTaskAwaiter awaiter2;
							if (!resuming)
							{
								JalteTia.Core.Entities.Polyline[] current2 = chunkEnumerator.Current;
								System.Text.Json.Nodes.JsonObject jsonObject2 = CopyKeys(chunkJson, labelFieldNames);
								jsonObject2[Localization.StringTable.GetString2262()] = Localization.StringTable.GetString4172();
								double num6 = ReadNumber(argsJson[Localization.StringTable.GetString2099()]);
								// A missing, zero or negative frontage value falls back to 15.
								jsonObject2[Localization.StringTable.GetString2099()] = num6 > 0.0 ? num6 : 15.0;
								jsonObject2[Localization.StringTable.GetString244()] = new System.Text.Json.Nodes.JsonArray(current2.Select(DelegateCache2.PolylineJsonNodeSource ?? (DelegateCache2.PolylineJsonNodeSource = new System.Func<JalteTia.Core.Entities.Polyline, System.Text.Json.Nodes.JsonNode>(DelegateCache2.Instance.GetHandleJsonCopy))).ToArray());
								awaiter2 = ApplyStyleAsync(context, toolLookup, Localization.StringTable.GetString480(), jsonObject2).ConfigureAwait(continueOnCapturedContext: true).GetAwaiter();
								if (!awaiter2.IsCompleted)
								{
									num = 1;
									state = 1;
									chunkAwaiter = awaiter2;
									builder.AwaitUnsafeOnCompleted(ref awaiter2, ref this);
									return;
								}
							}
							else
							{
								awaiter2 = chunkAwaiter;
								chunkAwaiter = default(System.Runtime.CompilerServices.ConfiguredTaskAwaitable<System.Text.Json.Nodes.JsonObject>.ConfiguredTaskAwaiter);
								num = -1;
								state = -1;
								resuming = false;
							}
							System.Text.Json.Nodes.JsonObject jsonObject = awaiter2.GetResult();
							int num10;
							// A response without a handle array counts as zero labeled outlines
							// for that chunk.
							if (!(jsonObject[Localization.StringTable.GetString244()] is System.Text.Json.Nodes.JsonArray jsonArray))
							{
								num10 = 0;
							}
							else
							{
								num10 = jsonArray.Count;
							}
							// The total is the sum of handle counts returned per chunk, e.g.
							// chunks returning 5 and 3 handles give 8.
							written = written + num10;
						}
					}
					finally
					{
						if (num < 0 && chunkEnumerator != null)
						{
							chunkEnumerator.Dispose();
						}
					}
					chunkEnumerator = null;
					result = written;
				}
			}
			catch (System.Exception exception)
			{
				state = -2;
				selectedPolylines = null;
				builder.SetException(exception);
				return;
			}
			state = -2;
			selectedPolylines = null;
			builder.SetResult(result);
		}

		[System.Diagnostics.DebuggerHidden]
		void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
		{
			builder.SetStateMachine(stateMachine);
		}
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
