/*
 * Implements two assistant tools: one marks a region of the drawing as a typed area, and one
 * reorganizes streets; both return JSON reports. MarkReurbArea first resolves an outline from one
 * of three inputs: an axis entity plus a width, an area polyline, or a picked point. It then
 * merges the supplied options over any area data already stored on that polyline and validates
 * them before opening an undoable transaction to write the area. After the commit it rebuilds a
 * ReurbContext to find the marked area and reports on it. OrganizeStreets runs the organizer in a
 * transaction and builds its report with OrganizeResultJson and BuildMapJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Localization;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Lots;
using JalteTia.Editor.Scripting;

namespace Subdivision2
{
    internal static partial class ReurbToolHandlers
    {
        /// <summary>
        /// The steps run in a fixed order: target selection, then reading prior data, then option
        /// validation, then writing. Every ToolArgumentException raised before the transaction
        /// leaves the document untouched.
        /// </summary>
        private static Task<ToolOutcome> MarkReurbArea(ToolContext context)
        {
            AreaFilter area = new AreaFilter();
            ToolArgs args = context.Args;
            Document doc = context.Document;

            JsonObject? options = args.Raw[StringTable.GetString1235()] as JsonObject;
            // The width comes only from the nested options object. A missing, zero or negative
            // value leaves it null, so an existing stored width survives the merge further down.
            double? width = null;
            if (options != null && options[StringTable.GetString1638()] != null)
            {
                double value = new ToolArgs(options).Double(StringTable.GetString1638(), 0d);
                if (value > 0d)
                {
                    width = value;
                }
            }

            LotOutline outline;
            List<Vector3d>? axis;
            // This branch is taken only when the handle resolves to an entity that GetEntityPoints
            // accepts as an axis. Any other entity falls through to the next branch and is looked
            // up again as an area polyline.
            if (args.Has(StringTable.GetString1046())
                && (axis = GetEntityPoints(FindEntityByHandle(context, StringTable.GetString1046()))) != null)
            {
                // An outline built from an axis needs a width. Without one the call fails before
                // anything is written.
                if (!width.HasValue)
                {
                    throw new ToolArgumentException(StringTable.GetString3225());
                }
                // An outline built from an axis has no source polyline, so no prior area data is
                // read for it.
                area.TargetAreaPolyline = null;
                // The width is converted from metres to drawing units. For example, 6 m with 0.001
                // m per unit gives 6000 units.
                outline = ReurbStreetOrganizer.FromAxis(axis, width.Value / PaperUnits.MetersPerUnit(doc))
                    ?? throw new ToolArgumentException(StringTable.GetString3226());
            }
            else if (args.Has(StringTable.GetString1046()))
            {
                area.TargetAreaPolyline = FindEntityByHandle(context, StringTable.GetString1046()) as Polyline;
                // The handle must resolve to a Polyline that LotOutline.FromPolyline turns into an
                // outline at tolerance 0.01. Otherwise the call fails.
                LotOutline? picked = area.TargetAreaPolyline == null ? null : LotOutline.FromPolyline(area.TargetAreaPolyline, 0.01);
                outline = picked ?? throw new ToolArgumentException(StringTable.GetString3227());
            }
            else
            {
                // With no handle, a point is required. The lot boundary around it supplies both
                // the outline and its source polyline.
                Vector3d? point = args.OptionalPoint(StringTable.GetString1923());
                if (!point.HasValue)
                {
                    throw new ToolArgumentException(StringTable.GetString3228());
                }
                LotBoundaryResult boundary = FindBoundaryLot(doc, point.Value, false);
                outline = boundary.Outline;
                area.TargetAreaPolyline = boundary.Source;
            }

            // The target polyline is cleared when it is the nucleus polyline or carries app data
            // under the GetString3207 key. Clearing it means no prior data is read from it and
            // MarkArea gets no source polyline.
            if (area.TargetAreaPolyline != null)
            {
                (Polyline, ReurbNucleus)? nucleus = ReurbStore.Nucleus(doc);
                if (ReferenceEquals(nucleus.HasValue ? nucleus.Value.Item1 : null, area.TargetAreaPolyline)
                    || area.TargetAreaPolyline.GetAppData(StringTable.GetString3207()) != null)
                {
                    area.TargetAreaPolyline = null;
                }
            }

            ReurbAreaData? prior = area.TargetAreaPolyline == null
                ? null
                : ReurbJson.Parse<ReurbAreaData>(area.TargetAreaPolyline.GetAppData(StringTable.GetString3206()));

            // The options object is read again here. When it is missing, an empty object is used,
            // so every option below falls back to prior or default values.
            JsonObject areaArgs = args.Raw[StringTable.GetString1235()] as JsonObject ?? new JsonObject();
            // Any key matched by the IsNotStreetKey predicate is rejected by name before any
            // option is applied.
            string? unknownKey = areaArgs.Select(DelegateCache.Default.PairKeyB).FirstOrDefault(DelegateCache.Default.IsNotStreetKey);
            if (unknownKey != null)
            {
                throw new ToolArgumentException(StringTable.GetString3190() + unknownKey + StringTable.GetString3229());
            }

            ToolArgs areaToolArgs = new ToolArgs(areaArgs);
            // The kind is resolved in this order: the trimmed explicit option, then the prior
            // stored kind, then GetString3181.
            area.ExcludedOptionKey = areaToolArgs.OptionalString(StringTable.GetString1223())?.Trim()
                ?? prior?.Kind
                ?? StringTable.GetString3181();
            // The call fails when IsOtherOptionKey holds for every entry of AreaKinds. The error
            // message lists the key of each allowed kind.
            if (ReurbLists.AreaKinds.All(area.IsOtherOptionKey))
            {
                throw new ToolArgumentException(StringTable.GetString3230()
                    + string.Join(StringTable.GetString205(), ReurbLists.AreaKinds.Select(DelegateCache.Default.OptionKeyB))
                    + StringTable.GetString165());
            }

            // Starting from the stored data keeps unspecified fields. The name follows the same
            // explicit-then-prior order but falls back to an empty string.
            area.AreaData = prior?.Clone() ?? new ReurbAreaData();
            string name = areaToolArgs.OptionalString(StringTable.GetString1234())?.Trim() ?? prior?.Name ?? string.Empty;
            area.AreaData.Kind = area.ExcludedOptionKey;
            area.AreaData.Name = name;

            // The street-specific fields below are handled only when the resolved kind equals
            // GetString3181.
            if (area.ExcludedOptionKey == StringTable.GetString3181())
            {
                OptionValueFilter streetKind = new OptionValueFilter();
                streetKind.OptionValue = areaToolArgs.OptionalString(StringTable.GetString3231())?.Trim();
                if (streetKind.OptionValue != null)
                {
                    // An empty street kind is allowed and clears the field. A non-empty value must
                    // match one of ReurbStreetKinds.All.
                    if (streetKind.OptionValue.Length != 0 && !ReurbStreetKinds.All.Any(streetKind.MatchesOptionValue))
                    {
                        throw new ToolArgumentException(StringTable.GetString3232()
                            + string.Join(StringTable.GetString205(), ReurbStreetKinds.All.Select(DelegateCache.Default.OptionKeyC))
                            + StringTable.GetString3233());
                    }
                    area.AreaData.StreetKind = streetKind.OptionValue.Length != 0 ? streetKind.OptionValue : null;
                }

                // Each of these fields has three states. An absent option keeps the prior value, a
                // blank option clears it to null, and any other value replaces it. For example, a
                // code of "  " trims to "" and clears Code.
                area.AreaData.Width = width ?? area.AreaData.Width;
                string? code = areaToolArgs.OptionalString(StringTable.GetString3234())?.Trim();
                area.AreaData.Code = code != null ? (code.Length > 0 ? code : null) : area.AreaData.Code;
                string? segmentName = areaToolArgs.OptionalString(StringTable.GetString2319())?.Trim();
                area.AreaData.SegmentName = segmentName != null ? (segmentName.Length > 0 ? segmentName : null) : area.AreaData.SegmentName;
            }
            else
            {
                // For every other kind, all street-only fields, including Crossing, are reset to
                // null.
                area.AreaData.StreetKind = null;
                area.AreaData.Width = null;
                area.AreaData.Code = null;
                area.AreaData.SegmentName = null;
                area.AreaData.Crossing = null;
            }

            // The session supplies the text measurer that the write operations use.
            EditorSession session = context.Session(new ScriptEditorUi());
            using (Transaction tx = doc.StartTransaction(context.UndoName))
            {
                try
                {
                    ReurbArea? existing = null;
                    // An existing area is updated in place only when the target has prior data
                    // flagged Generated and the kind is GetString3181. The matching raw area is
                    // found through IsTargetArea.
                    if (area.TargetAreaPolyline != null && prior != null && prior.Generated
                        && area.ExcludedOptionKey == StringTable.GetString3181())
                    {
                        existing = ReurbStore.RawAreas(doc).FirstOrDefault(area.IsTargetArea);
                    }

                    // An existing non-crossing area is rewritten with WriteVia and keeps its
                    // polyline. Every other case goes through MarkArea, which returns the polyline
                    // now holding the area.
                    if (existing != null && !existing.IsCrossing)
                    {
                        ReurbStreetOps.WriteVia(doc, tx, session.TextMeasurer, existing, area.AreaData);
                        area.OtherAreaPolyline = area.TargetAreaPolyline;
                    }
                    else
                    {
                        area.OtherAreaPolyline = ReurbOps.MarkArea(doc, tx, session.TextMeasurer, outline, area.TargetAreaPolyline, area.AreaData);
                    }
                }
                catch (InvalidOperationException ex)
                {
                    throw new ToolArgumentException(ex.Message);
                }
                tx.Commit();
            }

            // The context is rebuilt after the commit so it reflects the written area. If neither
            // predicate matches any area, First throws.
            ReurbContext reurb = ReurbContext.Of(doc);
            ReurbArea marked = reurb.Areas.FirstOrDefault(area.IsOtherArea) ?? reurb.Areas.First(area.IsMatchingStreet);
            area.OtherAreaPolyline = marked.Polyline;
            // Crossed names are collected only for areas of kind GetString3181. Other kinds get an
            // empty list, so the crossed suffix and array are omitted.
            List<string> crossed = area.AreaData.Kind == StringTable.GetString3181()
                ? ReurbStreetOrganizer.Crossed(doc, area.OtherAreaPolyline)
                : new List<string>();

            JsonObject result = new JsonObject();
            result[StringTable.GetString1046()] = FormatHandle(area.OtherAreaPolyline.Handle);
            result[StringTable.GetString1223()] = area.AreaData.Kind;
            result[StringTable.GetString1234()] = marked.Title;
            LotOutline? markedOutline = reurb.Outline(marked);
            // The size is 0 when the marked area yields no outline. It is rounded to 2 decimals in
            // the JSON value.
            double squareMeters = markedOutline != null ? reurb.SquareMeters(markedOutline.Area) : 0d;
            result[StringTable.GetString2572()] = Math.Round(squareMeters, 2);
            result[StringTable.GetString405()] = area.OtherAreaPolyline.Layer.Name;
            result[StringTable.GetString1773()] = marked.Title
                + StringTable.GetString167()
                + LotGeometry.SquareMeters(squareMeters)
                + StringTable.GetString165()
                + (crossed.Count > 0
                    ? StringTable.GetString3235() + string.Join(StringTable.GetString205(), crossed) + StringTable.GetString3236()
                    : string.Empty);
            if (crossed.Count > 0)
            {
                result[StringTable.GetString3237()] = new JsonArray(crossed.Select(DelegateCache.Default.StringToJsonNode).ToArray());
            }
            return Task.FromResult<ToolOutcome>(ToolOutcome.Json(result));
        }

        /// <summary>
        /// A Line yields its two endpoints. A Polyline qualifies only if it does not form an
        /// outline at tolerance 0.01, has at least 2 vertices, and every vertex passes
        /// IsStraightVertex; it yields its vertex locations in order. Anything else yields null,
        /// and MarkReurbArea then treats the handle as an area polyline.
        /// </summary>
        private static List<Vector3d>? GetEntityPoints(Entity entity)
        {
            switch (entity)
            {
                case Line line:
                    return new List<Vector3d> { line.Start, line.End };
                case Polyline polyline when LotOutline.FromPolyline(polyline, 0.01) == null
                    && polyline.Vertices.Count >= 2
                    && polyline.Vertices.All(DelegateCache.Default.IsStraightVertex):
                    return polyline.Vertices.Select(DelegateCache.Default.VertexLocation).ToList();
                default:
                    return null;
            }
        }

        private static JsonObject BuildMapJson(ReurbContext reurb)
        {
            AreaJsonContext map = new AreaJsonContext();
            map.Context = reurb;
            ReurbStreetMap streets = ReurbStreets.Map(map.Context);
            JsonObject result = new JsonObject();

            // The summary joins three counts, taken from vias, summed via segments and crossings,
            // each formatted by ReurbText.Count. An extra note is appended when the organizer
            // reports an overlap.
            string summary = ReurbText.Count(streets.Vias.Count, StringTable.GetString3181(), StringTable.GetString3164(), true)
                + StringTable.GetString205()
                + ReurbText.Count(streets.Vias.Sum(DelegateCache.Default.ViaSegmentCount), StringTable.GetString2319(), StringTable.GetString1686(), false)
                + StringTable.GetString323()
                + ReurbText.Count(streets.Crossings.Count, StringTable.GetString3238(), StringTable.GetString3239(), false)
                + StringTable.GetString165();
            result[StringTable.GetString1773()] = summary
                + (ReurbStreetOrganizer.HasOverlap(map.Context.Document) ? StringTable.GetString3240() : string.Empty);

            result[StringTable.GetString3164()] = new JsonArray(streets.Vias.Select(map.ViaToJson).ToArray());
            result[StringTable.GetString3241()] = new JsonArray(streets.Crossings.Select(DelegateCache.Default.CrossingToJson).ToArray());
            result[StringTable.GetString3242()] = new JsonArray(map.Context.Axes.Select(map.AxisToJson).ToArray());
            // Voids are computed only when at least one area passes IsGeneratedArea. At most 20
            // are reported.
            IEnumerable<ReurbVoid> voids = map.Context.Areas.Any(DelegateCache.Default.IsGeneratedArea)
                ? ReurbStreetGenerator.Voids(map.Context)
                : new List<ReurbVoid>();
            result[StringTable.GetString3243()] = new JsonArray(voids.Take(20).Select(DelegateCache.Default.VoidToJson).ToArray());
            result[StringTable.GetString3244()] = new JsonArray(streets.Unnamed.Select(DelegateCache.Default.AreaHandleToJson).ToArray());
            result[StringTable.GetString1690()] = new JsonArray(ReurbStreets.Suggestions(map.Context).Select(DelegateCache.Default.SuggestionToJson).ToArray());
            return result;
        }

        /// <summary>
        /// Reuses the full map report built from a fresh context. Its summary is replaced by the
        /// organizer's own summary, and the before and after values are rounded to 2 decimals.
        /// </summary>
        private static JsonObject OrganizeResultJson(Document doc, ReurbOrganizeResult organized)
        {
            JsonObject result = BuildMapJson(ReurbContext.Of(doc));
            result[StringTable.GetString1773()] = organized.Summary();
            result[StringTable.GetString3245()] = organized.Changed;
            result[StringTable.GetString3246()] = Math.Round(organized.Before, 2);
            result[StringTable.GetString3247()] = Math.Round(organized.After, 2);
            if (organized.Notes.Count > 0)
            {
                // The notes array appears only when there is at least one note.
                result[StringTable.GetString1274()] = new JsonArray(organized.Notes.Select(DelegateCache.Default.StringToJsonNode2).ToArray());
            }
            return result;
        }

        /// <summary>
        /// The transaction is committed only when the organizer reports a change. Otherwise it is
        /// disposed without a commit. The report is built after the using block, so it reads the
        /// document as it stands then.
        /// </summary>
        private static Task<ToolOutcome> OrganizeStreets(ToolContext context)
        {
            Document doc = context.Document;
            EditorSession session = context.Session(new ScriptEditorUi());
            ReurbOrganizeResult organized;
            using (Transaction tx = doc.StartTransaction(context.UndoName))
            {
                organized = ReurbStreetOrganizer.Organize(doc, tx, session.TextMeasurer, null);
                if (organized.Changed)
                {
                    tx.Commit();
                }
            }
            return Task.FromResult<ToolOutcome>(ToolOutcome.Json(OrganizeResultJson(doc, organized)));
        }
    }
}
