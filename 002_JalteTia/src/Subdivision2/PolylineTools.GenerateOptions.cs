/*
 * Generates subdivision options by running a fixed list of presets, each inside its own document
 * trial, and keeping only results that differ from those already collected. The survivors are then
 * scored against the largest lot count found among them. The helpers do related work.
 * CountLotsAsync clears the lot layer and recolours labelled lots through the style tool in colour
 * groups. ArrangePlazaAsync turns one lot into a green area and erases its polyline.
 * ApplyStepAsync reports progress to the current long work item and stops the run if it has been
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Localization;
using NetTopologySuite.Geometries;
using Schemas;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Work;
using JalteTia.Editor.Lots;

namespace Subdivision2
{
    internal static partial class PolylineTools
    {
        /// <summary>
        /// Runs every subdivision preset inside a trial of the document and
        /// returns the distinct options, each scored against the largest lot count.
        /// </summary>
        internal static async Task<List<LoteamentoOption>> GenerateOptionsAsync(
            ToolContext context,
            Func<string, ToolDefinition> makeDefinition,
            JsonObject arguments,
            Action<int, int, string> progress)
        {
            // The builder collects the rules, label candidates, boundary polygon and queued preset
            // entries, and later holds the capacity that ScoreOption uses.
            var builder = new OptionBuilder();
            Document document = context.Document;
            // Generation refuses to start while a trial is already open, because every preset
            // below opens its own trial on this document.
            if (document.Trial != null)
            {
                throw new ToolArgumentException(StringTable.GetString14726());
            }

            // This context carries the caller's arguments, so the lot parameters and the boundary
            // entity are read from the request and not from the original context's arguments.
            var optionsContext = new ToolContext(context.Host, document, new ToolArgs(arguments),
                context.Limits, context.Deadline, context.UndoName);
            builder.Rules = BlockSubdivisionTool.ApplyLotArguments(optionsContext,
                BlockSubdivisionTool.ReadLotParameters(document));
            builder.Candidates = BuildLabelEntries(optionsContext);
            // The boundary comes from one entity resolved by an argument key, whose closed
            // vertices are turned into a valid polygon; any failure here throws before any preset
            // runs.
            builder.LotBoundary = BlockSubdivisionTool.BuildValidPolygon(
                BlockSubdivisionTool.ReadClosedVertices(
                    BlockSubdivisionTool.ResolveSingleEntity(optionsContext, StringTable.GetString1031())));
            builder.Results = new List<(string, string, JsonObject)>();
            // Six entries are queued in this order. The last one reuses the first name but passes
            // 1 instead of 0 and a non-empty detail.
            builder.AddOption(StringTable.GetString3915(), 0, string.Empty);
            builder.AddOption(StringTable.GetString3876(), 0, string.Empty);
            builder.AddOption(StringTable.GetString3878(), 0, string.Empty);
            builder.AddOption(StringTable.GetString3916(), 0, string.Empty);
            builder.AddOption(StringTable.GetString3923(), 0, string.Empty);
            builder.AddOption(StringTable.GetString3915(), 1, StringTable.GetString14772());

            var options = new List<LoteamentoOption>();
            var errors = new List<string>();
            for (int index = 0; index < builder.Results.Count; index++)
            {
                (string name, string detail, JsonObject entryArgs) = builder.Results[index];
                // The callback is optional and receives the zero-based index, the total and a
                // label built from the entry's name and detail.
                progress?.Invoke(index, builder.Results.Count,
                    $"{StringTable.GetString14773()}{name}{StringTable.GetString2037()}{builder.Results.Count}{StringTable.GetString167()}{detail}");

                // The fraction is index over total, so with six entries the third preset (index 2)
                // reports about 0.33. This call also throws when the work item is cancelled, so
                // cancellation is checked before each preset starts.
                await ApplyStepAsync(
                    $"{StringTable.GetString14774()}{name}{StringTable.GetString1043()}{index + 1}{StringTable.GetString2037()}{builder.Results.Count}{StringTable.GetString922()}",
                    (double)index / builder.Results.Count).ConfigureAwait(true);

                // Each preset gets a fresh context built from its own argument object, while the
                // limits, deadline and undo name are shared with the caller.
                var optionContext = new ToolContext(context.Host, document, new ToolArgs(entryArgs),
                    context.Limits, context.Deadline, context.UndoName);
                // Finish runs in the finally block, so the trial is finished even when building
                // throws, including exceptions other than ToolFailureException.
                DocumentTrial trial = document.BeginTrial(context.UndoName);
                try
                {
                    try
                    {
                        var matcher = new DuplicateOptionMatcher();
                        // SameAs compares each stored option with this reference, so the first
                        // occurrence of an equivalent result is kept and later duplicates are
                        // dropped.
                        matcher.Reference = await BuildOptionAsync(optionContext, makeDefinition, name, detail, entryArgs)
                            .ConfigureAwait(true);
                        if (!options.Exists(matcher.SameAs))
                        {
                            options.Add(matcher.Reference);
                        }
                    }
                    catch (ToolFailureException ex)
                    {
                        // Only tool failures are recorded and the loop continues; any other
                        // exception propagates once the trial has been finished.
                        errors.Add(detail + StringTable.GetString167() + ex.Message);
                    }
                }
                finally
                {
                    trial.Finish();
                }
            }

            if (options.Count == 0)
            {
                // The message appends at most three distinct recorded errors, and only when there
                // were any.
                throw new ToolArgumentException(StringTable.GetString14775() +
                    (errors.Count > 0
                        ? StringTable.GetString14776() + string.Join(StringTable.GetString1313(), errors.Distinct().Take(3))
                        : string.Empty));
            }

            // For example, lot counts of 12, 15 and 15 give a capacity of 15. The Max with 1 keeps
            // the capacity at least 1 even when every option counts zero lots.
            builder.LotCapacity = Math.Max(1, options.Max(option => DelegateCache2.Instance.GetLotCount(option)));
            return options.Select(builder.ScoreOption).ToList();
        }

        /// <summary>
        /// Clears the previous lot styling, colours the labelled lots group by group
        /// and returns how many labelled lots were found.
        /// </summary>
        private static async Task<int> CountLotsAsync(
            ToolContext context,
            Func<string, ToolDefinition> makeDefinition,
            LoteamentoStyle style)
        {
            var selector = new LotColorSelector();
            selector.Style = style;
            Document document = context.Document;
            using (Transaction transaction = document.StartTransaction(context.UndoName))
            {
                // Everything on the lot layer is erased and committed before any new styling, so
                // the lots are always recoloured from a cleared layer.
                transaction.Erase([.. document.CurrentSpace.Entities.Where(DelegateCache2.Instance.IsOnLotLayer)], null);
                transaction.Commit();
            }

            // When the style's colour matches this specific string, the method stops after
            // clearing, colours nothing and returns 0.
            if (selector.Style.Color == StringTable.GetString1066())
            {
                return 0;
            }

            selector.Rules = BlockSubdivisionTool.ReadLotParameters(document);
            List<(Polyline, LotRecord)> labeledLots = LotLabeling.Labeled(document).ToList();
            // The quadra names are made distinct and sorted ordinally, which gives the selector an
            // order that does not depend on the order the lots were found in.
            selector.QuadraNames = labeledLots
                .Select(DelegateCache2.Instance.LotQuadraName)
                .Distinct()
                .Order(StringComparer.Ordinal)
                .ToList();

            using (Transaction transaction = document.StartTransaction(context.UndoName))
            {
                // The target layer is resolved in its own committed transaction before the style
                // calls that name it.
                ToolCatalog3.ResolveLayer(context, transaction, StringTable.GetString14724());
                transaction.Commit();
            }

            // Lots are grouped by their chosen colour index, so there is one style call per
            // colour, carrying every handle in that group. The key is written with the invariant
            // culture.
            foreach (IGrouping<int, (Polyline, LotRecord)> group in labeledLots.GroupBy(selector.ChooseColorForPair))
            {
                await ApplyStyleAsync(context, makeDefinition, StringTable.GetString453(), new JsonObject
                {
                    [StringTable.GetString244()] = new JsonArray(group.Select(DelegateCache2.Instance.GetLotHandleJson).ToArray()),
                    [StringTable.GetString270()] = StringTable.GetString1091(),
                    [StringTable.GetString238()] = StringTable.GetString14724(),
                    [StringTable.GetString240()] = group.Key.ToString(CultureInfo.InvariantCulture),
                    [StringTable.GetString2591()] = StringTable.GetString10421(),
                    [StringTable.GetString2601()] = false,
                }).ConfigureAwait(true);
            }

            using (Transaction transaction = document.StartTransaction(context.UndoName))
            {
                // The draw order is rebuilt with the lot-layer entities listed first and all
                // others after them, each part keeping its existing relative order.
                IReadOnlyList<Entity> drawOrder = document.CurrentSpace.DrawOrder();
                transaction.SetDrawOrder(
                    [.. drawOrder.Where(DelegateCache2.Instance.IsOnLotLayerCheck),
                     .. drawOrder.Where(DelegateCache2.Instance.IsNotOnLotLayer)],
                    null);
                transaction.Commit();
            }

            // This is the number of labelled lots, not the number of colour groups.
            return labeledLots.Count;
        }

        /// <summary>
        /// Turns the given lot into a green area through the style tool and then
        /// erases the source polyline.
        /// </summary>
        private static async Task ArrangePlazaAsync(
            ToolContext context,
            Func<string, ToolDefinition> makeDefinition,
            Polygon boundary,
            string layer,
            PlanningParameters settings,
            Polyline lot,
            bool includeHidden)
        {
            // Nothing happens when there is no lot or when the green minimum percentage is zero or
            // negative.
            if (lot is null || settings.GreenMinPct <= 0d)
            {
                return;
            }

            var arguments = new JsonObject
            {
                [StringTable.GetString1031()] = layer,
                [StringTable.GetString3821()] = new JsonArray(new JsonObject
                {
                    [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(lot.Handle),
                    [StringTable.GetString2107()] = StringTable.GetString3926(),
                }),
            };
            // The extra false flag is added only when hidden items are excluded; otherwise the key
            // is left out of the arguments.
            if (!includeHidden)
            {
                arguments[StringTable.GetString2288()] = false;
            }

            await ApplyStyleAsync(context, makeDefinition, StringTable.GetString483(), arguments).ConfigureAwait(true);

            // The polyline is erased only after the style call has finished, because that call's
            // arguments reference the lot by its handle.
            using (Transaction transaction = context.Document.StartTransaction(context.UndoName))
            {
                transaction.Erase(lot, null);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Reports a progress step to the running long work item, honouring cancellation.
        /// </summary>
        private static async Task ApplyStepAsync(string label, double progress)
        {
            WorkItem work = LongWork.Current;
            // Without a current work item there is no progress report and no cancellation check.
            if (work is null)
            {
                return;
            }

            work.Step(label, progress);
            // Cancellation is checked right after the step is recorded, so a cancelled run stops
            // at the next step.
            work.ThrowIfCancelled();
            // Awaiting a one-millisecond delay returns control to the caller's context before
            // continuing, and ConfigureAwait(true) resumes on that captured context.
            await Task.Delay(1).ConfigureAwait(true);
        }
    }
}
