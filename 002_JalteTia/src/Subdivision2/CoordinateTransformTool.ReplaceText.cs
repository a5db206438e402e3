/*
 * Renumbers a set of text-bearing drawing entities in spatial order, and separately reports the
 * geometric elements of the arc segments of one curve. RunReplaceText gathers entities, either
 * from an explicit list or from a named layer in the current space, and rejects anything that is
 * not an Insert, Text or MText. It then measures an anchor and a height for each entity, sorts
 * them with the chosen ordering mode, and writes sequential zero-padded numbers inside one
 * transaction. It returns JSON with the changes and the skipped handles. ApplyTextTemplate,
 * MeasureTextHeight, MedianPositive and GroupByProximity serve only that path, while
 * ListArcSegments builds one JSON row per arc segment of a single curve entity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Scripting;

namespace Subdivision2;

internal static partial class CoordinateTransformTool
{
    /// <summary>
    /// Runs synchronously and wraps its result in a completed task; every argument error is raised
    /// as ToolArgumentException before the transaction starts, so a rejected call leaves the
    /// document untouched.
    /// </summary>
    private static Task<ToolOutcome> RunReplaceText(ToolContext context)
    {
        ToolArgs args = context.Args;
        Document document = context.Document;
        List<Entity> entities;
        // An explicit entity list takes precedence, and the layer argument is only read when that
        // list is absent.
        if (args.Has(StringTable.GetString244()))
        {
            entities = args.Entities(document, StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
        }
        else
        {
            string? layerName = args.OptionalString(StringTable.GetString238());
            if (layerName == null)
            {
                throw new ToolArgumentException(StringTable.GetString2300());
            }

            // The layer name is trimmed before lookup, but the untrimmed name is echoed in the
            // error message.
            if (document.Layers[layerName.Trim()] is not { } layer)
            {
                throw new ToolArgumentException(StringTable.GetString1351() + layerName + StringTable.GetString1352());
            }

            // Entities on a frozen layer are left out, and only the current space is searched for
            // entities on the named layer.
            entities = (from e in document.CurrentSpace.Entities
                where !e.Layer.IsFrozen
                where ReferenceEquals(e.Layer, layer)
                select e).ToList();
        }

        // The type check runs before the empty check, so one bad entity fails the whole call; at
        // most 20 offending handles are listed in the message.
        List<string> unsupported = (from e in entities
            where e is not (Insert or Text or MText)
            select JsonExtensions.ToInvariantString(e.Handle)).ToList();
        if (unsupported.Count > 0)
        {
            throw new ToolArgumentException(StringTable.GetString2301() + string.Join(StringTable.GetString205(), unsupported.Take(20)) + StringTable.GetString165());
        }

        if (entities.Count == 0)
        {
            throw new ToolArgumentException(StringTable.GetString2302());
        }

        // The session's text measurer is needed both for anchors and heights and later for
        // re-aligning edited text, so one instance is shared by both phases.
        ITextMeasurer measurer = context.Session(new ScriptEditorUi()).TextMeasurer;
        List<(Entity Entity, Vector3d Position, double Height)> items = entities.Select(
            (Entity e) => (Entity: e, Position: GetEntityAnchor(e, document, measurer), Height: MeasureTextHeight(e, document, measurer))).ToList();
        // The default row/column tolerance is half the median positive height, with a floor of
        // 1e-6; for heights 2.5, 2.5 and 3.0 the median is 2.5, giving a tolerance of 1.25.
        double tolerance = args.OptionalDouble(StringTable.GetString2303()) ?? Math.Max(1E-06, MedianPositive(items.Select(t => t.Height)) * 0.5);
        string mode = args.OptionalString(StringTable.GetString2304()) ?? StringTable.GetString1072();
        List<Entity> ordered;
        if (mode == StringTable.GetString1072() || mode == StringTable.GetString2305())
        {
            // Rows run from top to bottom: items are pre-sorted by descending Y, clustered by Y
            // within the tolerance, and each row is then sorted by ascending X.
            ordered = GroupByProximity(items.OrderByDescending(t => t.Position.Y).ToList(), t => t.Position.Y, tolerance).SelectMany((row, rowIndex) =>
            {
                row.Sort((left, right) => left.Position.X.CompareTo(right.Position.X));
                return row.Select(t => t.Entity);
            }).ToList();
        }
        else if (mode == StringTable.GetString1516())
        {
            // Columns run from left to right: items are clustered by ascending X, and each column
            // is read from top to bottom.
            ordered = GroupByProximity(items.OrderBy(t => t.Position.X).ToList(), t => t.Position.X, tolerance)
                .SelectMany(column => column.OrderByDescending(t => t.Position.Y).Select(t => t.Entity)).ToList();
        }
        else if (mode == StringTable.GetString2306())
        {
            // Orders items by Euclidean distance from the unweighted centroid of all anchors, so
            // the entity nearest the middle gets the first number.
            double centerX = items.Average(t => t.Position.X);
            double centerY = items.Average(t => t.Position.Y);
            ordered = (from t in items
                orderby Math.Sqrt((t.Position.X - centerX) * (t.Position.X - centerX) + (t.Position.Y - centerY) * (t.Position.Y - centerY))
                select t.Entity).ToList();
        }
        else if (mode == StringTable.GetString1770())
        {
            // Orders items by their parameter along a separately chosen curve entity; an entity
            // that PlanarCurve.From cannot turn into a curve raises an argument error.
            PlanarCurve curve = PlanarCurve.From(GetSingleEntity(context, StringTable.GetString2307())) ?? throw new ToolArgumentException(StringTable.GetString2308());
            ordered = (from t in items
                orderby curve.ParamOf(t.Position)
                select t.Entity).ToList();
        }
        else
        {
            throw new ToolArgumentException(StringTable.GetString2309() + mode + StringTable.GetString2310());
        }

        // The number count starts at the given start value and each position in the ordered list
        // takes the next value, including positions that end up skipped.
        int start = args.Int(StringTable.GetString1565(), 1);
        // The digit count is clamped to 1..6 and drives zero padding; for example, start 7 with 3
        // digits gives "007".
        int digits = Math.Clamp(args.Int(StringTable.GetString2311(), 1), 1, 6);
        string? template = args.OptionalString(StringTable.GetString2312());
        // A template must contain the placeholder token, because ApplyTextTemplate substitutes the
        // number only at that token.
        if (template != null && !template.Contains(StringTable.GetString2313(), StringComparison.Ordinal))
        {
            throw new ToolArgumentException(StringTable.GetString2314());
        }

        string? tagName = args.OptionalString(StringTable.GetString1482());
        JsonArray changes = new JsonArray();
        List<string> skipped = new List<string>();
        // All edits share one transaction named by the context's undo name, so the renumbering can
        // be undone as a single step.
        using (Transaction transaction = document.StartTransaction(context.UndoName))
        {
            for (int index = 0; index < ordered.Count; index++)
            {
                // The custom format string is made of zeros only, e.g. "000", so the number is
                // padded to at least that many digits without being truncated.
                string number = (start + index).ToString(new string('0', digits), CultureInfo.InvariantCulture);
                Entity entity = ordered[index];
                string? oldText = null;
                string? newText = null;
                switch (entity)
                {
                    case Insert insert:
                        {
                            // With a tag name, only an attribute whose tag matches
                            // case-insensitively is used, and an Insert without such an attribute
                            // is skipped.
                            AttributeReference? attribute = tagName == null
                                ? null
                                : insert.Attributes.FirstOrDefault((AttributeReference a) => string.Equals(a.Tag, tagName, StringComparison.OrdinalIgnoreCase));
                            // Without a tag name, the fallbacks are tried in order: tag containing
                            // the number, then tag equal to it, then value containing it; the
                            // first that yields an attribute wins.
                            if (attribute == null && tagName == null)
                            {
                                attribute = insert.Attributes.FirstOrDefault((AttributeReference a) => a.Tag.Contains(number, StringComparison.Ordinal))
                                            ?? insert.Attributes.FirstOrDefault((AttributeReference a) => a.Tag.Equals(number, StringComparison.OrdinalIgnoreCase))
                                            ?? insert.Attributes.FirstOrDefault((AttributeReference a) => a.Value.Contains(number, StringComparison.Ordinal));
                            }

                            if (attribute != null)
                            {
                                oldText = attribute.Value;
                                newText = ApplyTextTemplate(oldText, number, template);
                                if (newText != null)
                                {
                                    // transaction.Modify is called before each value is written,
                                    // so the prior state is recorded for undo.
                                    transaction.Modify(insert);
                                    attribute.Value = newText;
                                    // Re-aligning after the value change keeps justified text
                                    // anchored where it was, because the insert point depends on
                                    // the measured width of the new string.
                                    attribute.UpdateInsertPointFromAlignment(measurer);
                                }
                            }

                            break;
                        }
                    case Text text:
                        {
                            oldText = text.Value;
                            newText = ApplyTextTemplate(oldText, number, template);
                            if (newText != null)
                            {
                                transaction.Modify(text);
                                text.Value = newText;
                                text.UpdateInsertPointFromAlignment(measurer);
                            }

                            break;
                        }
                    // MText is given only its new value, with no insert-point update, unlike
                    // attributes and single-line text.
                    case MText mtext:
                        {
                            oldText = mtext.Value;
                            newText = ApplyTextTemplate(oldText, number, template);
                            if (newText != null)
                            {
                                transaction.Modify(mtext);
                                mtext.Value = newText;
                            }

                            break;
                        }
                }

                // An entity whose text did not change is reported as skipped, while recorded
                // changes are capped at MaxQueryResults even though every edit is still applied.
                if (newText == null)
                {
                    skipped.Add(JsonExtensions.ToInvariantString(entity.Handle));
                }
                else if (changes.Count < context.Limits.MaxQueryResults)
                {
                    changes.Add(new JsonObject
                    {
                        [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(entity.Handle),
                        [StringTable.GetString2315()] = oldText,
                        [StringTable.GetString1628()] = newText
                    });
                }
            }

            // Commit runs only after the loop; an exception inside the loop leaves the using block
            // without committing.
            transaction.Commit();
        }

        JsonObject result = new JsonObject
        {
            [StringTable.GetString1693()] = changes
        };
        // The summary computes its range as the start value through start plus applied count minus
        // one, e.g. 10 entities with 2 skipped from start 1 reads as 8 changed, 1 to 8.
        result[StringTable.GetString181()] = ordered.Count - skipped.Count + StringTable.GetString2316() + start + StringTable.GetString1070() + (start + ordered.Count - skipped.Count - 1) + StringTable.GetString165();
        if (skipped.Count > 0)
        {
            result[StringTable.GetString200()] = StringTable.GetString2317() + string.Join(StringTable.GetString205(), skipped.Take(20)) + StringTable.GetString165();
        }

        return Task.FromResult(ToolOutcome.Json(result));
    }

    private static string? ApplyTextTemplate(string text, string number, string? template)
    {
        // A template replaces the whole text, so the old value is ignored and the result is never
        // null.
        if (template != null) return template.Replace(StringTable.GetString2313(), number, StringComparison.Ordinal);
        // Without a template, only the first DigitPattern match is replaced, and null (meaning
        // skip) is returned when there is no match.
        Match match = DigitPattern().Match(text);
        if (!match.Success) return null;
        // Splices the number in place of the match, e.g. "P-12A" with a match on "12" and number
        // "05" becomes "P-05A".
        return string.Concat(text.AsSpan(0, match.Index), number.AsSpan(), text.AsSpan(match.Index + match.Length));
    }

    /// <summary>
    /// Text and MText use their own height property; other entities use the vertical span of their
    /// computed extents, and 1.0 when the extents are empty.
    /// </summary>
    private static double MeasureTextHeight(Entity entity, Document document, ITextMeasurer measurer) => entity is Text text ? text.Height : entity is MText mtext ? mtext.Height : document.ComputeExtents(new SingleItemList<Entity>(entity), new GeometryContext(document, measurer)) is { IsEmpty: false } boundingBox3d ? boundingBox3d.Max.Y - boundingBox3d.Min.Y : 1.0;

    /// <summary>
    /// Zero and negative heights are dropped; if nothing remains, 1.0 is used so the derived
    /// tolerance stays positive.
    /// </summary>
    private static double MedianPositive(IEnumerable<double> values)
    {
        List<double> source = (from h in values
            where h > 0.0
            orderby h
            select h).ToList();
        if (source.Count == 0) return 1.0;
        // Picks the upper middle element for even counts: for [1, 2, 3, 4] the index is 2, giving
        // 3.
        return source[source.Count / 2];
    }

    // Clusters an already-sorted sequence, starting a new group whenever the key differs from the
    // first key of the current group by more than the tolerance.
    private static List<List<T>> GroupByProximity<T>(List<T> items, Func<T, double> key, double tolerance)
    {
        List<List<T>> list = [];
        foreach (T item in items)
        {
            // Comparing against the first key of the group rather than the last stops chains of
            // small steps from drifting: with Y values 10, 9.5 and 9.0 and tolerance 0.6, 9.0 is
            // 1.0 from 10 and starts a new row.
            if (list.Count > 0 && Math.Abs(key(list[^1][0]) - key(item)) <= tolerance)
                list[^1].Add(item);
            else
                list.Add([item]);
        }

        return list;
    }

    /// <summary>
    /// Emits one row per arc segment of a planar curve with circular-curve elements; line segments
    /// are passed over, and an optional segment index restricts output to that position.
    /// </summary>
    private static Task<ToolOutcome> ListArcSegments(ToolContext context)
    {
        Entity entity = GetSingleEntity(context, StringTable.GetString1046());
        if (PlanarCurve.From(entity) is not { } planarCurve)
            throw new ToolArgumentException(StringTable.GetString2318());

        // The index is matched against the position in the full segment list, not among arcs only,
        // so an index that points at a line segment yields nothing.
        int? segmentIndex = !context.Args.Has(StringTable.GetString1090()) ? null : context.Args.Int(StringTable.GetString1090(), 0);
        JsonArray jsonArray = [];
        for (int index = 0; index < planarCurve.Count; index++)
        {
            if (planarCurve.Segs[index] is not ArcSeg arcSeg)
                continue;

            if (segmentIndex.HasValue && segmentIndex.GetValueOrDefault() != index)
                continue;

            // A full circle has no start, end or tangent, so its row reports only center, radius,
            // circumference 2πR and area πR².
            if (arcSeg.IsFull)
            {
                jsonArray.Add(new JsonObject
                {
                    [StringTable.GetString2319()] = index,
                    [StringTable.GetString1223()] = StringTable.GetString426(),
                    [StringTable.GetString1640()] = JsonExtensions.ToJsonArray(arcSeg.Center),
                    [StringTable.GetString1931()] = FormatNumber(arcSeg.Radius, 3),
                    [StringTable.GetString39()] = FormatNumber(6.2831853071795862 * arcSeg.Radius, 3),
                    [StringTable.GetString32()] = FormatLength(3.1415926535897931 * arcSeg.Radius * arcSeg.Radius)
                });
                continue;
            }

            // Elements use the absolute sweep, and the sign is kept only for the direction label;
            // for R = 10 and 90°, arc length is 15.708, chord 14.142, middle ordinate 2.929 and
            // external 4.142.
            double sweep = Math.Abs(arcSeg.Sweep);
            double radius = arcSeg.Radius;
            Vector3d start = arcSeg.Start;
            Vector3d end = arcSeg.End;
            // The tangent length R·tan(Δ/2) grows without bound as the sweep nears π, which is why
            // tangent, external and intersection are set to null from just below π upward; R = 10
            // and 90° give 10.
            double tangentLength = radius * Math.Tan(sweep / 2.0);
            Vector3d tangent = arcSeg.TangentAt(0.0);
            // Only the XY length of the start tangent is used for normalising, so the intersection
            // point is placed by plan distance along the tangent from the start point.
            double tangentNorm = Math.Sqrt(tangent.X * tangent.X + tangent.Y * tangent.Y);
            Vector3d intersection = start + tangent * (tangentLength / tangentNorm);
            jsonArray.Add(new JsonObject
            {
                [StringTable.GetString2319()] = index,
                [StringTable.GetString1223()] = StringTable.GetString429(),
                [StringTable.GetString1931()] = FormatNumber(radius, 3),
                [StringTable.GetString2320()] = SurveyAngles.Dms(sweep * 180.0 / Math.PI, 0),
                [StringTable.GetString2321()] = FormatNumber(radius * sweep, 3),
                [StringTable.GetString2322()] = FormatNumber(2.0 * radius * Math.Sin(sweep / 2.0), 3),
                [StringTable.GetString2323()] = FormatNumber(radius * (1.0 - Math.Cos(sweep / 2.0)), 3),
                [StringTable.GetString2324()] = sweep < 3.141592652589793 ? FormatNumber(tangentLength, 3) : null,
                [StringTable.GetString2325()] = sweep < 3.141592652589793 ? FormatNumber(radius * (1.0 / Math.Cos(sweep / 2.0) - 1.0), 3) : null,
                [StringTable.GetString2326()] = arcSeg.Sweep > 0.0 ? StringTable.GetString2328() : StringTable.GetString2327(),
                [StringTable.GetString2329()] = JsonExtensions.ToJsonArray(start),
                [StringTable.GetString2330()] = JsonExtensions.ToJsonArray(end),
                [StringTable.GetString2331()] = sweep < 3.141592652589793 ? JsonExtensions.ToJsonArray(intersection) : null,
                [StringTable.GetString1640()] = JsonExtensions.ToJsonArray(arcSeg.Center),
                [StringTable.GetString2332()] = SurveyAngles.Dms(VectorAzimuth(end - start), 0)
            });
        }

        // An empty result is an error whose message depends on whether a segment index was
        // requested, rather than an empty array.
        if (jsonArray.Count == 0)
        {
            string message = ((!segmentIndex.HasValue) ? StringTable.GetString2335() : (StringTable.GetString2333() + segmentIndex + StringTable.GetString2334()));
            throw new ToolArgumentException(message);
        }

        JsonObject jsonObject = new JsonObject
        {
            [StringTable.GetString2336()] = jsonArray
        };
        jsonObject[StringTable.GetString181()] = jsonArray.Count + StringTable.GetString2337();
        return Task.FromResult(ToolOutcome.Json(jsonObject));
    }
}
