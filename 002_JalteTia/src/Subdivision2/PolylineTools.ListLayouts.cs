/*
 * Resolves the lot polylines that a subdivision check reports against the parcels that contain
 * them, one pass at a time. Each pass reruns the check and collects the labels reported for each
 * lot on one layer. It then either applies a style tool to a lot and an overlapping neighbour, or
 * classifies the lot, applies a labelling tool and cuts the lot out of its parcel. Passes stop
 * when nothing changes, when no lots are reported, or after five passes. Region labels are then
 * appended, overlapping parcels merged and enclosed polylines marked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Localization;
using NetTopologySuite.Operation.Overlay;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Loteamento;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using Polygon = NetTopologySuite.Geometries.Polygon;

namespace Subdivision2
{
    internal static partial class PolylineTools
    {
        /// <summary>
        /// Returns one entry per lot cut out plus one per labelled region. Entities are erased and
        /// added while it runs, so every pass rebuilds its lookups from the document.
        /// </summary>
        private static async Task<JsonArray> ListLayoutsAsync(ToolContext context, Func<string, ToolDefinition> toolFactory, Polygon boundary, string key, PlanningParameters settings)
        {
            Document document = context.Document;
            JsonArray result = new JsonArray();
            // Pass index 4 is the last pass, and on it the neighbour pairing step is switched off
            // so every remaining lot goes to classification.
            for (int pass = 0; pass < 5; pass++)
            {
                GroupState group = new GroupState();
                bool lastPass = pass == 4;
                // The check is rerun on each pass because the previous pass may have erased
                // parcels and lots and added new pieces, so its earlier entries can name stale
                // handles.
                JsonObject check = BlockSubdivisionTool.RunSubdivisionCheck(context, new ToolArgs(new JsonObject
                {
                    [StringTable.GetString1031()] = key,
                    [StringTable.aLR()] = false
                }), true);
                // ToDictionary throws on a duplicate key, so this needs each entity in the current
                // space to have a distinct handle.
                Dictionary<ulong, Entity> byHandle = document.CurrentSpace.Entities.ToDictionary(DelegateCache2.Instance.GetEntityHandle);
                // Reference equality keeps one key per entity object, whatever equality the entity
                // type defines.
                Dictionary<Entity, HashSet<string>> labelsByLot = new Dictionary<Entity, HashSet<string>>(ReferenceEqualityComparer.Instance);
                JsonArray entries = check[StringTable.mV()] as JsonArray ?? new JsonArray();
                foreach (JsonObject entry in entries.OfType<JsonObject>().Where(DelegateCache2.Instance.HasKnownKey))
                {
                    // Only the first handle of an entry is read, and entries without one are
                    // skipped.
                    string handle = (string)entry[StringTable.GetString244()]?[0];
                    if (handle == null)
                    {
                        continue;
                    }
                    // Handles that resolve to nothing, to a non-polyline, or to a polyline on
                    // another layer are ignored.
                    if (byHandle.GetValueOrDefault(ToolArgs.ParseHandle(handle)) is Polyline candidateLot && candidateLot.Layer.Name == StringTable.NC())
                    {
                        if (!labelsByLot.TryGetValue(candidateLot, out HashSet<string> labels))
                        {
                            // A lot reported by several entries gets one set, so repeated labels
                            // collapse into a single member.
                            labels = labelsByLot[candidateLot] = new HashSet<string>();
                        }
                        labels.Add((string)entry[StringTable.ln()]);
                    }
                }
                group.UsedPolylines = labelsByLot.Keys.OfType<Polyline>().ToList();
                // With no reported lots there is nothing to resolve, so the remaining passes are
                // skipped.
                if (group.UsedPolylines.Count == 0)
                {
                    break;
                }
                // These pairs come from the layer named by NC(), while the parcel list below uses
                // the layer named by Nc().
                List<(Polyline, Polygon)> parcels = BlockSubdivisionTool.PolylinesOnLayer(document, StringTable.NC()).Select(DelegateCache2.Instance.PairWithPolygon).ToList();
                group.ParcelPolygons = BlockSubdivisionTool.PolylinesOnLayer(document, StringTable.Nc()).Select(DelegateCache2.Instance.PolylineWithArea).ToList();
                // Cleared each pass, so a lot or neighbour skipped or consumed now can be handled
                // again on a later pass.
                group.UsedEntities = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
                bool changed = false;
                foreach (IGrouping<Polyline, Polyline> lots in group.UsedPolylines.GroupBy(group.FindContainingParcel))
                {
                    GroupScope scope = new GroupScope();
                    scope.ParcelLookup = group;
                    Polyline parcel = lots.Key;
                    // Lots for which no containing parcel is found are left for a later pass.
                    if (parcel == null)
                    {
                        continue;
                    }
                    scope.ParcelPolygon = BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(parcel));
                    // Computed once per parcel; this stays valid only until that parcel is erased
                    // below.
                    List<(Polyline, Polygon)> neighbours = parcels.Where(scope.ParcelContainsInterior).ToList();
                    foreach (Polyline lot in lots)
                    {
                        CandidateScope candidate = new CandidateScope();
                        candidate.ContainmentTest = scope;
                        candidate.CandidateParcel = lot;
                        CandidateShape shape = new CandidateShape();
                        if (group.UsedEntities.Contains(lot))
                        {
                            continue;
                        }
                        shape.Reference = BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(lot));
                        // The set always holds at least one label, so this is true only when every
                        // reported label passes IsSpecialLabel.
                        bool allTagsMatch = labelsByLot[lot].All(DelegateCache2.Instance.IsSpecialLabel);
                        // Candidates are ordered by SortRank first, and equal ranks are then
                        // ordered by larger overlap with the lot.
                        List<(Polyline, double)> candidates = neighbours
                            .Where(candidate.IsNotSourceOrPlotted)
                            .Select(shape.IntersectionArea)
                            .Where(DelegateCache2.Instance.HasOverlapArea)
                            .OrderByDescending(group.SortRank)
                            .ThenByDescending(DelegateCache2.Instance.OverlapArea)
                            .ToList();
                        bool matched = false;
                        // Pairing is tried when some label fails IsSpecialLabel, or on passes 0
                        // and 1 when the lot is small. For example, with AreaMin 300 a lot of 1000
                        // falls under 4 × 300 = 1200 and is tried even if every label passes.
                        if (!lastPass && (!allTagsMatch || pass < 2 && shape.Reference.Area < 4d * settings.AreaMin))
                        {
                            foreach ((Polyline, double) neighbour in candidates)
                            {
                                try
                                {
                                    await ApplyStyleAsync(context, toolFactory, StringTable.GetString861(), new JsonObject
                                    {
                                        [StringTable.GetString244()] = new JsonArray(JsonExtensions.ToInvariantString(neighbour.Item1.Handle), JsonExtensions.ToInvariantString(lot.Handle)),
                                        [StringTable.WA()] = StringTable.eM()
                                    }).ConfigureAwait(true);
                                }
                                catch (ToolFailureException)
                                {
                                    // A failed tool call moves on to the next candidate instead of
                                    // ending the lot.
                                    continue;
                                }
                                group.UsedEntities.Add(lot);
                                group.UsedEntities.Add(neighbour.Item1);
                                changed = true;
                                matched = true;
                                break;
                            }
                        }
                        // A lot with unmatched labels that still has candidates is left for a
                        // later pass rather than being classified now.
                        if (matched || !lastPass && !allTagsMatch && candidates.Count > 0)
                        {
                            continue;
                        }
                        double measure = BlockSubdivisionTool.GetEntityMeasure(lot);
                        string label = ClassifyLot(document, boundary, settings, measure, allTagsMatch);
                        if (label == null)
                        {
                            // An unclassifiable lot is marked so it is not retried in this pass.
                            group.UsedEntities.Add(lot);
                            continue;
                        }
                        try
                        {
                            await ApplyStyleAsync(context, toolFactory, StringTable.eh(), new JsonObject
                            {
                                [StringTable.GetString1031()] = key,
                                [StringTable.akm()] = new JsonArray(new JsonObject
                                {
                                    [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(lot.Handle),
                                    [StringTable.Un()] = label
                                })
                            }).ConfigureAwait(true);
                        }
                        catch (ToolFailureException)
                        {
                            group.UsedEntities.Add(lot);
                            continue;
                        }
                        // The parcel minus the lot gives the pieces left over, and pieces without
                        // area are dropped before any polyline is made.
                        List<PlanarRegion> remainders = GeometryOps.Regions(GeometryOps.Overlay(scope.ParcelPolygon, shape.Reference, SpatialFunction.Difference)).Where(DelegateCache2.Instance.HasArea).ToList();
                        // The leftover pieces are added on the parcel's layer and the parcel is
                        // erased in the same commit, so the parcel is replaced in one step.
                        using (Transaction transaction = document.StartTransaction(context.UndoName))
                        {
                            foreach (PlanarRegion region in remainders)
                            {
                                Polyline piece = new Polyline(parcel.Layer, PolylineKind.Lightweight) { IsClosed = true };
                                piece.Vertices.AddRange(region.Shell.Select(DelegateCache2.Instance.WrapVector));
                                transaction.Add(piece, null);
                            }
                            transaction.Erase(parcel, null);
                            transaction.Commit();
                        }
                        using (Transaction transaction = document.StartTransaction(context.UndoName))
                        {
                            transaction.Erase(lot, null);
                            transaction.Commit();
                        }
                        group.UsedEntities.Add(lot);
                        changed = true;
                        result.Add(new JsonObject
                        {
                            [StringTable.ln()] = label + StringTable.cMF(),
                            [StringTable.GetString32()] = BlockSubdivisionTool.FormatNumber(measure, 2)
                        });
                        // The parcel just erased makes its polygon and neighbour list stale, so
                        // the other lots in this group wait for the next pass.
                        break;
                    }
                }
                // A pass with no pairing and no cut-out gives the same state next time, so looping
                // further would repeat it.
                if (!changed)
                {
                    break;
                }
            }
            foreach ((string name, double area) in BlockSubdivisionTool.LabelAllRegions(context, boundary))
            {
                result.Add(new JsonObject
                {
                    [StringTable.ln()] = name + StringTable.cMf(),
                    [StringTable.GetString32()] = BlockSubdivisionTool.FormatNumber(area, 2)
                });
            }
            // Runs after all passes and region labelling, on whatever parcels the passes left
            // behind.
            MergeOverlappingParcels(context, boundary);
            MarkEnclosedPolylines(context, key);
            return result;
        }

        internal static async Task<JsonArray> ListLotToolsAsync(ToolContext context, Func<string, ToolDefinition> toolFactory)
        {
            Document document = context.Document;
            // Both the lot parameters and the boundary polyline are required; a missing one is
            // reported as an argument error before anything runs.
            PlanningParameters settings = BlockSubdivisionTool.ReadLotParameters(document) ?? throw new ToolArgumentException(StringTable.cMG());
            Polyline gleba = LoteamentoStore.Gleba(document) ?? throw new ToolArgumentException(StringTable.cMe());
            Polygon boundary = BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(gleba));
            string handle = JsonExtensions.ToInvariantString(gleba.Handle);
            // The boundary handle is passed as the key string, alongside an empty options object.
            JsonArray result = await BuildResultsAsync(context, toolFactory, boundary, handle, settings, new JsonObject(), StringTable.pO()).ConfigureAwait(true);
            // Runs only after the results are built, so it sees the document as those steps left
            // it.
            EraseUnmatchedLots(document, context.UndoName);
            return result;
        }
    }
}
