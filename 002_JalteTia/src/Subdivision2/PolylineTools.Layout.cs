/*
 * Lays out and refines lot subdivisions over document polylines. BuildLayoutAsync gathers entities
 * inside a boundary, erases matching layer polylines in one undoable transaction, then passes the
 * remaining entities to CountLotsAsync. RunSubdivisionAsync turns the stored closed polyline into
 * a polygon plus lot parameters for ListLayoutsAsync. RefineOptionAsync rebuilds an option inside
 * a document trial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Localization;
using NetTopologySuite.Geometries;
using Schemas;
using JalteTia.Assistant.Engineering.Loteamento;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace Subdivision2;

internal static partial class PolylineTools
{
	private static async Task BuildLayoutAsync(ToolContext context, Func<string, ToolDefinition> toolFactory, Polygon boundary, HashSet<Entity> selectedEntities, JsonObject arguments, JsonObject options)
	{
		PlanningArgs custom = new PlanningArgs();
		custom.Region = boundary;
		custom.ExcludedEntities = selectedEntities;
		Document document = context.Document;
		HashSet<Entity> hashSet = FindPolylinesInside(document, custom.Region);
		// Selected entities are skipped; each remaining entity inside the region is converted
		// through BufferEntity into the geometry list.
		custom.ExistingGeometries = Enumerable.ToList(Enumerable.Select(Enumerable.Where(hashSet, new Func<Entity, bool>(custom.IsNotExcluded)), DelegateCache2.Instance.BufferEntity));
		List<JalteTia.Core.Entities.Polyline> list = Enumerable.ToList(Enumerable.Where(BlockSubdivisionTool.PolylinesOnLayer(document, StringTable.NC()), new Func<JalteTia.Core.Entities.Polyline, bool>(custom.IsInRegionAndUnique)));
		// Checking the count first avoids opening an empty undo transaction when no layer polyline
		// qualifies.
		if (list.Count > 0)
		{
			using (Transaction val = document.StartTransaction(context.UndoName))
			{
				foreach (JalteTia.Core.Entities.Polyline item in list)
				{
					val.Erase(item, null);
				}
				val.Commit();
			}
		}
		// Identity comparison keeps distinct entities apart even if their Equals would match.
		HashSet<Entity> value = new HashSet<Entity>(Enumerable.Where(hashSet, new Func<Entity, bool>(custom.IsNotExcluded)), ReferenceEqualityComparer.Instance);
		await CountLotsAsync(context, toolFactory, custom.Region, arguments, options, value).ConfigureAwait(true);
	}

	private static async Task<JsonArray> RunSubdivisionAsync(ToolContext context, Func<string, ToolDefinition> toolFactory)
	{
		// Without a stored polyline there is nothing to subdivide, so the call fails as an
		// argument error.
		JalteTia.Core.Entities.Polyline polyline = LoteamentoStore.Gleba(context.Document) ?? throw new ToolArgumentException(StringTable.cMe());
		return await ListLayoutsAsync(context, toolFactory, BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(polyline)), JsonExtensions.ToInvariantString(polyline.Handle), BlockSubdivisionTool.ApplyLotArguments(context, BlockSubdivisionTool.ReadLotParameters(context.Document))).ConfigureAwait(true);
	}

	internal static async Task<LoteamentoOption> RefineOptionAsync(ToolContext context, Func<string, ToolDefinition> toolFactory, LoteamentoOption option, JsonObject arguments)
	{
		Document document = context.Document;
		// Only one trial may be active, so a nested refinement is rejected before any work starts.
		if (document.Trial != null)
		{
			throw new ToolArgumentException(StringTable.clF());
		}
		// The new context carries the refinement arguments but keeps the original limits, deadline
		// and undo name.
		ToolContext toolContext = new ToolContext(context.Host, document, new ToolArgs(arguments), context.Limits, context.Deadline, context.UndoName);
		DocumentTrial trial = document.BeginTrial(context.UndoName);
		try
		{
			LoteamentoOption result = await BuildOptionAsync(toolContext, toolFactory, option.Id, option.Title, arguments).ConfigureAwait(true);
			// The rebuilt option keeps the caller's score rather than whatever BuildOptionAsync
			// produced.
			return result with
			{
				Score = option.Score
			};
		}
		catch (ToolFailureException ex)
		{
			throw new ToolArgumentException(ex.Message);
		}
		finally
		{
			// Runs on success and on failure, so the trial always ends before the result or
			// exception leaves.
			trial.Finish();
		}
	}
}
