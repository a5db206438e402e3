/*
 * Exposes one write tool whose JSON schema, tool-kind resolver and dry-run predicate are
 * registered together. It also provides helpers that turn division state into JSON replies.
 * AdjustCuts is the stateful path: it reuses, rebuilds or replaces a DivisionAdjustment stored on
 * the document, then applies the requested endpoint drags and break edits to its adjuster. The
 * Build*Json helpers convert plans, solutions, adjustments, division trees and parcel tables into
 * JSON. Areas are shown in hectares rounded to four decimals, and lengths are rounded to two.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Geo.Sgl;

namespace Subdivision2;

/// <summary>Ferramenta MCP de divisão de matrícula: planejamento e ajuste dos cortes.</summary>
internal static partial class DivisionToolSet
{
    /// <summary>
    /// Culture used only to format the distance to the nearest vertex in DescribeNearestVertex.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo(StringTable.kc());

    /// <summary>
    /// Allowed values for the operation property in the schema; every alias NormalizeOperation maps
    /// from lands on one of these entries.
    /// </summary>
    private static readonly string[] Operations =
    [
        StringTable.oq(),
        StringTable.Pr(),
        StringTable.oP(),
        StringTable.op(),
        StringTable.PS(),
        StringTable.Ps(),
        StringTable.oQ(),
        StringTable.PT(),
        StringTable.Pt(),
        StringTable.PU(),
        StringTable.Pu(),
        StringTable.PV()
    ];

    /// <summary>
    /// If any of these keys is present in the raw arguments, AdjustCuts plans afresh instead of
    /// reusing the stored adjustment, and it skips the fallback to the last recorded division.
    /// </summary>
    private static readonly string[] PlanArgumentKeys =
    [
        StringTable.ki(),
        StringTable.Pv(),
        StringTable.GetString176(),
        StringTable.PW(),
        StringTable.Pw(),
        StringTable.PX(),
        StringTable.GetString1031(),
        StringTable.oT()
    ];

    /// <summary>
    /// Unrecognised strings are returned unchanged, so canonical names pass through. Callers
    /// replace a missing operation with StringTable.Pr() before calling, so null never reaches
    /// here.
    /// </summary>
    private static string NormalizeOperation(string operation)
    {
        if (operation == StringTable.oN()) return StringTable.oP();
        if (operation == StringTable.GetString185()) return StringTable.op();
        if (operation == StringTable.on()) return StringTable.oQ();
        // Two different aliases collapse onto the same canonical operation.
        if (operation == StringTable.oO() || operation == StringTable.oo()) return StringTable.oq();
        return operation;
    }

    /// <summary>
    /// The schema carries only a description and no type, so any JSON shape is accepted for the
    /// point. An empty description falls back to a fixed text; otherwise a suffix is appended.
    /// </summary>
    private static JsonObject DescribedPointSchema(string description)
        => new()
        {
            [StringTable.GetString1000()] = description.Length > 0 ? description + StringTable.@or() : StringTable.oR()
        };

    /// <summary>
    /// Same untyped shape as DescribedPointSchema, but the suffix is always appended, even to an
    /// empty description.
    /// </summary>
    private static JsonObject EndpointSchema(string description)
        => new()
        {
            [StringTable.GetString1000()] = description + StringTable.oS()
        };

    /// <summary>
    /// An array schema whose items reuse the untyped point schema, so each element may be any JSON
    /// shape.
    /// </summary>
    private static JsonObject PointListSchema(string description)
        => new()
        {
            [StringTable.GetString991()] = StringTable.GetString1001(),
            [StringTable.GetString1000()] = description,
            [StringTable.GetString1003()] = DescribedPointSchema(StringTable.os())
        };

    // ====================================================================
    // Registro
    // ====================================================================

    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // The declared kind is Write, but ResolveToolKind refines it for each call, and
        // IsScalarArg decides dry-run handling. The three-minute timeout covers planning, which
        // can search many candidate solutions.
        yield return new ToolDefinition(
            StringTable.fl(),
            StringTable.bGR(),
            StringTable.CzM(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.FN(), SchemaHelpers.EnumProperty(StringTable.Czm(), Operations), false),
                (StringTable.PB(), SchemaHelpers.NumberProperty(StringTable.CzN()), false),
                (StringTable.PF(), EndpointSchema(StringTable.Czn()), false),
                (StringTable.Pf(), EndpointSchema(StringTable.CzO()), false),
                (StringTable.Pc(), EndpointSchema(StringTable.Czo()), false),
                (StringTable.PG(), DescribedPointSchema(StringTable.CzP()), false),
                (StringTable.PH(), SchemaHelpers.NumberProperty(StringTable.Czp()), false),
                (StringTable.GetString1031(), SchemaHelpers.ObjectProperty(StringTable.CzQ()), false),
                (StringTable.oT(), SchemaHelpers.ObjectProperty(StringTable.Czq()), false),
                (StringTable.GetString1051(), SchemaHelpers.BooleanProperty(StringTable.CzR()), false),
                (StringTable.Czr(), SchemaHelpers.ObjectProperty(StringTable.CzS()), false),
                (StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.Czs()), false),
                (StringTable.ki(), SchemaHelpers.StringProperty(StringTable.CzT()), false),
                (StringTable.Pv(), SchemaHelpers.StringProperty(StringTable.os()), false),
                (StringTable.GetString176(), SchemaHelpers.NumberProperty(StringTable.Czt()), false),
                (StringTable.PW(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString1001(),
                    [StringTable.GetString1000()] = StringTable.CzU(),
                    [StringTable.GetString1003()] = SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
                    {
                        (StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.os()), false),
                        (StringTable.ki(), SchemaHelpers.StringProperty(StringTable.os()), false),
                        (StringTable.Pv(), SchemaHelpers.StringProperty(StringTable.os()), false),
                        (StringTable.GetString61(), SchemaHelpers.BooleanProperty(StringTable.os()), false),
                        (StringTable.Pw(), PointListSchema(StringTable.Czu()), false),
                        (StringTable.abN(), SchemaHelpers.NumberProperty(StringTable.CzV()), false)
                    })
                }, false),
                (StringTable.Pw(), PointListSchema(StringTable.Czv()), false),
                (StringTable.GetCachedString12528(), SchemaHelpers.StringProperty(StringTable.CzW()), false),
                (StringTable.PX(), SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
                {
                    (StringTable.Un(), SchemaHelpers.EnumProperty(StringTable.Czw(), new[]
                    {
                        StringTable.Xk(),
                        StringTable.vn(),
                        StringTable.vo(),
                        StringTable.PB(),
                        StringTable.vO(),
                        StringTable.GetCachedString12539()
                    }), false),
                    (StringTable.abN(), new JsonObject { [StringTable.GetString1000()] = StringTable.CzX() }, false),
                    (StringTable.GetCachedString12514(), SchemaHelpers.BooleanProperty(StringTable.os()), false),
                    (StringTable.PB(), PointListSchema(StringTable.os()), false),
                    (StringTable.vO(), DescribedPointSchema(StringTable.os()), false),
                    (StringTable.GetString224(), PointListSchema(StringTable.os()), false)
                }), false),
                (StringTable.akm(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString1001(),
                    [StringTable.GetString1000()] = StringTable.Czx(),
                    [StringTable.GetString1003()] = SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
                    {
                        (StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.os()), false),
                        (StringTable.GetString224(), PointListSchema(StringTable.os()), false),
                        (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.os()), false),
                        (StringTable.GetString216(), DescribedPointSchema(StringTable.os()), false),
                        (StringTable.GetCachedString12554(), SchemaHelpers.StringProperty(StringTable.os()), false),
                        (StringTable.GetCachedString12559(), SchemaHelpers.StringProperty(StringTable.CzY()), false),
                        (StringTable.GetCachedString12557(), new JsonObject { [StringTable.GetString1000()] = StringTable.Czy() }, false)
                    })
                }, false),
                (StringTable.GetCachedString12524(), SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
                {
                    (StringTable.MF(), SchemaHelpers.ObjectProperty(StringTable.os()), true),
                    (StringTable.GetCachedString12566(), SchemaHelpers.StringProperty(StringTable.os()), false),
                    (StringTable.PW(), new JsonObject
                    {
                        [StringTable.GetString991()] = StringTable.GetString1001(),
                        [StringTable.GetString1003()] = new JsonObject
                        {
                            [StringTable.GetString991()] = StringTable.GetString996()
                        }
                    }, false)
                }), false),
                (StringTable.GetCachedString12525(), SchemaHelpers.StringProperty(StringTable.os()), false),
                (StringTable.GetCachedString12526(), SchemaHelpers.StringProperty(StringTable.CzZ()), false),
                (StringTable.GetCachedString12527(), SchemaHelpers.BooleanProperty(StringTable.os()), false),
                (StringTable.akk(), SchemaHelpers.ObjectProperty(StringTable.Czz()), false)
            }),
            ToolKind.Write,
            RunToolAsync,
            ResolveToolKind
        ) { DryRun = IsScalarArg, Timeout = TimeSpan.FromMinutes(3) };
    }

    private static string ResolveToolKind(ToolArgs args)
    {
        // When no operation is given, it defaults to StringTable.Pr(), which matches none of the
        // branches below and so yields the fallback kind.
        var operation = NormalizeOperation(args.OptionalString(StringTable.FN()) ?? StringTable.Pr());
        // Aliases resolve through normalization first, so an input of StringTable.on() becomes
        // StringTable.oQ() and returns StringTable.CZX().
        if (operation == StringTable.oQ()) return StringTable.CZX();
        if (operation == StringTable.op()) return StringTable.CZx();
        if (operation == StringTable.PS()) return StringTable.CZY();
        if (operation == StringTable.Ps()) return StringTable.CZy();
        if (operation == StringTable.PT()) return StringTable.CZZ();
        if (operation == StringTable.PU()) return StringTable.CZz();
        if (operation == StringTable.PV()) return StringTable.CzA();
        // Any other operation gets this kind, including the default and the ones IsScalarArg
        // treats as dry run.
        return StringTable.Cza();
    }

    private static bool IsScalarArg(ToolArgs args)
    {
        // This uses the same default as ResolveToolKind, so a request with no operation counts as
        // dry run here.
        var operation = NormalizeOperation(args.OptionalString(StringTable.FN()) ?? StringTable.Pr());
        // True for exactly four canonical operations; alias inputs qualify only if they normalize
        // onto one of them.
        return operation == StringTable.Pr() || operation == StringTable.oq()
            || operation == StringTable.Pt() || operation == StringTable.Pu();
    }

    /// <summary>
    /// Converts square metres to hectares before SglMath's rounding: 12,345 m² becomes 1.2345 ha.
    /// Callers round the result to four decimals again.
    /// </summary>
    private static double ToHectares(double areaM2)
        => SglMath.RoundHectares(areaM2 / 10000d);

    private static (Polyline Polyline, GeoGleba Gleba)? PlainGleba(ToolContext ctx)
    {
        var handleGleba = ctx.Args.OptionalString(StringTable.oT());
        // A missing or empty handle means no plain source. AdjustCuts then builds the setup from
        // the arguments alone.
        if (string.IsNullOrEmpty(handleGleba)) return null;
        var document = ctx.Document;
        // Handles are formatted with a fixed format string and compared case-insensitively. Only
        // the argument is trimmed, so surrounding spaces in the input are harmless.
        var polyline = document.ModelSpace.Entities.OfType<Polyline>()
                           .FirstOrDefault(p => string.Equals(
                               p.Handle.ToString(StringTable.GetString923(), CultureInfo.InvariantCulture),
                               handleGleba!.Trim(),
                               StringComparison.OrdinalIgnoreCase))
                       ?? throw new ToolArgumentException(StringTable.ot() + handleGleba + StringTable.GetString165());
        // A polyline that exists but cannot be read as a gleba is an argument error, not a null
        // result.
        var gleba = GeoDivision.PlainGleba(document, polyline)
                    ?? throw new ToolArgumentException(StringTable.oU());
        return (polyline, gleba);
    }

    private static JsonObject BuildAppliedJson(PlainApplied applied)
    {
        // Rows are paired with Parts by position, so Parts must have at least as many entries as
        // Rows.
        var jsonObject = new JsonObject
        {
            [StringTable.ou()] = applied.Record.Name,
            [StringTable.oV()] = new JsonArray(applied.Rows.Select((r, i) => (JsonNode?)new JsonObject
            {
                // The tuple holds the row name, then the area in m², then a value rounded to two
                // decimals under the Yj key. The area is reported both in m² and in hectares.
                [StringTable.lT()] = r.Item1,
                [StringTable.GetString1046()] = applied.Parts[i].Handle.ToString(StringTable.GetString923(), CultureInfo.InvariantCulture),
                [StringTable.yM()] = Math.Round(r.Item2, 2),
                [StringTable.ki()] = Math.Round(ToHectares(r.Item2), 4),
                [StringTable.Yj()] = Math.Round(r.Item3, 2),
                [StringTable.sF()] = true
            }).ToArray())
        };
        // The total is taken from the unrounded row areas, so it can differ slightly from the sum
        // of the rounded per-row values.
        jsonObject[StringTable.ov()] = Math.Round(applied.Rows.Sum(r => r.Item2), 2);
        // The layer name comes from the first part. When there are no parts, the null-conditional
        // yields null, which concatenates as empty text.
        jsonObject[StringTable.GetString181()] = StringTable.oW() + applied.Parts.FirstOrDefault()?.Layer.Name
                                                 + StringTable.ow() + StringTable.oX() + StringTable.ox();
        return jsonObject;
    }

    /// <summary>
    /// Three ways to obtain the adjustment, tried in order: redo a named recorded division, plan a
    /// new division from the arguments, or reuse the one stored on the document. Edits are then
    /// applied to the chosen line in a fixed order: nearest end, explicit entry/exit, add break,
    /// remove break. A failed edit is logged and does not stop the later ones.
    /// </summary>
    private static ToolOutcome AdjustCuts(ToolContext ctx, string? cutKey, string[] fonteGlebaKeys)
    {
        var document = ctx.Document;
        var args = ctx.Args.Raw;
        // State kept on the document between calls; it is null until a division has been planned
        // or redone.
        var da = DivisionAdjustment.Of(document);
        var log = new List<string>();

        // With nothing stored, no key given and no plan arguments, the last recorded division
        // becomes the target instead of failing.
        if (da == null && string.IsNullOrEmpty(cutKey)
            && !PlanArgumentKeys.Any(chave => args.ContainsKey(chave)))
        {
            var ultima = GeoDivision.All(document).LastOrDefault();
            if (ultima != null) cutKey = ultima.MatrixName;
        }

        if (!string.IsNullOrEmpty(cutKey))
        {
            // An unknown key throws an argument error rather than returning an error outcome.
            var rec = GeoDivision.Find(document, cutKey!)
                      ?? throw new ToolArgumentException(StringTable.oY());
            // Compares record Ids so that repeated calls on the same division keep the current
            // edits instead of rebuilding them.
            if (da?.Redo?.Id != rec.Id)
            {
                da = GeoDivision.Adjust(document, rec, out var motivo);
                // The reason from GeoDivision.Adjust is appended to the error text.
                if (da == null) return ToolOutcome.Error(StringTable.oy() + motivo);
                DivisionAdjustment.Set(document, da);
                log.Add(StringTable.oZ() + rec.MatrixName + StringTable.GetString165());
            }
        }
        else if (da == null || PlanArgumentKeys.Any(chave => args.ContainsKey(chave)))
        {
            // The adjustment request is a copy of all arguments except the source-gleba keys.
            var ajuste = new JsonObject();
            foreach (var (chaveArg, valor) in args)
            {
                if (fonteGlebaKeys.Contains(chaveArg)) continue;
                // DeepClone is required because a JsonNode can belong to only one parent, and
                // these values are still attached to args.
                ajuste[chaveArg] = valor?.DeepClone();
            }
            // This key is always forced to false, whatever the caller passed.
            ajuste[StringTable.OW()] = false;

            var plainSource = PlainGleba(ctx);
            var setup = plainSource == null
                ? GeoDivision.Setup(document, ajuste)
                : GeoDivision.Setup(document, GeoDivision.AsPlain(ajuste), plainSource.Value.Gleba, null, null);
            var plan = GeoDivision.Plan(setup);
            if (plan.Error.Length > 0) return ToolOutcome.Error(plan.Error);
            var solution = plan.Best;
            // When no valid best solution exists, the candidate list is returned for inspection,
            // and no adjustment is created or stored.
            if (solution == null || !solution.Valid)
                return ToolOutcome.Json(BuildPlanJson(setup, plan));

            var setupResult = GeoDivision.Adjuster(setup, solution, out var motivo);
            if (setupResult == null)
                return ToolOutcome.Error(StringTable.oz() + motivo + StringTable.PA());

            // Storing the source polyline keeps it linked to the adjustment for later calls.
            da = new DivisionAdjustment(document, setup, setupResult, null)
            {
                PlainSource = plainSource?.Polyline
            };
            DivisionAdjustment.Set(document, da);
            log.Add(StringTable.Pa() + setup.Matrix.Name + StringTable.GetString1043() + solution.Description + StringTable.kR());
        }

        // The adjustment is non-null here on every path: the key branch sets it or returns, the
        // plan branch sets it or returns, and otherwise the branch condition implies it was
        // already stored.
        var adjuster = da.Adjuster;

        var pointNum = GeoDivision.Number(args[StringTable.PB()]);
        // Line numbers are 1-based and default to 1. An input of 2.4 rounds to 2, giving index 1.
        var lineIndex = (int)Math.Round(pointNum ?? 1) - 1;
        // With no lines, every index is rejected. The message echoes the 1-based number and the
        // line count.
        if (lineIndex < 0 || lineIndex >= adjuster.Lines.Count)
            return ToolOutcome.Error($"{StringTable.Pb()}{lineIndex + 1}{StringTable.PC()}{adjuster.Lines.Count}{StringTable.GetString165()}");

        var pointJOption = args[StringTable.Pc()];
        if (pointJOption != null)
        {
            // An object with a non-empty handle resolves through that handle; anything else is
            // parsed as a point.
            var at = pointJOption is JsonObject pjo && (string?)pjo[StringTable.PD()] is { Length: > 0 } pjh
                ? GeoDivision.Point(document, pjh)
                : GeoDivision.Point(document, pointJOption);
            var line = adjuster.Lines[lineIndex];
            // Picks whichever end lies closer to the given point. A tie goes to the entry.
            var pe = Vector3d.Distance(line.Entry, at) <= Vector3d.Distance(line.Exit, at) ? AdjustRole.Entry : AdjustRole.Exit;
            // Dragging goes through ResolveEnd, so a handle object may also carry a metre offset
            // along the line.
            var ok = adjuster.Drag(lineIndex, pe, 0, ResolveEnd(pointJOption, pe), 0);
            Record(ok, $"{StringTable.Pd()}{lineIndex + 1}{StringTable.GetString205()}{(pe == AdjustRole.Entry ? StringTable.Pe() : StringTable.PE())}");
        }

        // Entry is applied before exit, and both come after the nearest-end drag, so each later
        // drag sees the earlier result.
        foreach (var (key, role) in new[] { (StringTable.PF(), AdjustRole.Entry), (StringTable.Pf(), AdjustRole.Exit) })
        {
            var end = args[key];
            if (end == null) continue;
            // An explicit end is dragged even if the nearest-end option already moved that same
            // end in this call.
            var ok = adjuster.Drag(lineIndex, role, 0, ResolveEnd(end, role), 0);
            Record(ok, $"{StringTable.Pd()}{lineIndex + 1}{StringTable.GetString205()}{(role == AdjustRole.Entry ? StringTable.Pe() : StringTable.PE())}");
        }

        var quebra = args[StringTable.PG()];
        if (quebra != null)
        {
            // The break is added to the selected line at a point resolved from the argument.
            var ok = adjuster.AddBreak(GeoDivision.Point(document, quebra), lineIndex);
            Record(ok, $"{StringTable.Pd()}{lineIndex + 1}{StringTable.Pg()}");
        }

        var delQuebra = GeoDivision.Number(args[StringTable.PH()]);
        if (delQuebra.HasValue)
        {
            // Break numbers are also 1-based, so 1 removes index 0. The range check is left to
            // RemoveBreak, and a failure is only logged.
            var ok = adjuster.RemoveBreak(lineIndex, (int)Math.Round(delQuebra.Value) - 1);
            Record(ok, $"{StringTable.Pd()}{lineIndex + 1}{StringTable.Ph()}{delQuebra.Value}{StringTable.PI()}");
        }

        // Touch is called even when every edit failed or none was requested, so a plain call just
        // reports the current state.
        da.Touch();
        return ToolOutcome.Json(BuildAdjustmentJson(da, log));

        Vector3d ResolveEnd(JsonNode end, AdjustRole role)
        {
            // A handle locates a drawing point. An optional metre value then moves that far along
            // the line from it, measured from the given end.
            if (end is JsonObject eo && (string?)eo[StringTable.PD()] is { Length: > 0 } handle)
            {
                var at = GeoDivision.Point(document, handle);
                var meters = GeoDivision.Number(eo[StringTable.Px()]);
                return meters == null ? at : adjuster.AlongFrom(lineIndex, role, at, meters.Value);
            }

            return GeoDivision.Point(document, end);
        }

        // Each action produces one log line. Failures carry the adjuster's Fail text.
        void Record(bool ok, string actionLabel)
            => log.Add(ok ? actionLabel + StringTable.Py() : actionLabel + StringTable.PY() + adjuster.Fail);
    }

    private static JsonObject BuildAdjustmentJson(DivisionAdjustment da, List<string> log)
    {
        var adjuster = da.Adjuster;
        var names = da.Names;
        var state = da.Setup.Matrix.State;

        var jsonObject = new JsonObject();
        // The header says whether this adjustment redoes a recorded division or comes from a new
        // plan on the matrix.
        jsonObject[StringTable.Pi()] = da.Redo != null
            ? StringTable.Pj() + da.Redo.MatrixName
            : StringTable.PJ() + da.Setup.Matrix.Name;
        jsonObject[StringTable.EB()] = new JsonArray(adjuster.Lines.Select((l, i) => (JsonNode?)BuildLineJson(l, i)).ToArray());
        jsonObject[StringTable.oV()] = new JsonArray(adjuster.Areas.Select((v, i) => (JsonNode?)BuildAreaJson(v, i)).ToArray());
        // Both the sum of the current areas and the adjuster's total are reported, so a mismatch
        // shows up when they are compared.
        jsonObject[StringTable.PK()] = Math.Round(ToHectares(adjuster.Areas.Sum()), 4);
        jsonObject[StringTable.Pk()] = Math.Round(ToHectares(adjuster.TotalM2), 4);
        // The log is null rather than an empty array when no edits ran.
        jsonObject[StringTable.MN()] = log.Count == 0 ? null : new JsonArray(log.Select(l => (JsonNode?)l).ToArray());
        jsonObject[StringTable.PL()] = StringTable.Pl();
        return jsonObject;

        string DescribeNearestVertex(Vector3d point)
        {
            var nearest = state.Vertices.MinBy(v => Vector3d.Distance(v.Position, point));
            // Distance is converted from drawing units to metres. With MetersPerUnit 1, a gap of
            // 0.003 units is 3 mm.
            var distance = Vector3d.Distance(nearest.Position, point) * state.MetersPerUnit;
            // Anything closer than 5 mm is reported as lying on the vertex, with no distance.
            if (distance < 0.005)
                return StringTable.Czc() + nearest.Name;
            return StringTable.bsW() + distance.ToString(StringTable.BEQ(), Culture) + StringTable.CzC() + nearest.Name;
        }

        JsonObject BuildLineJson(AdjustLine line, int i)
        {
            // Line i separates names i and i+1. Missing names come back null from
            // ElementAtOrDefault and concatenate as empty text.
            var lineJson = new JsonObject
            {
                [StringTable.Ea()] = i + 1,
                [StringTable.CzD()] = names.ElementAtOrDefault(i) + StringTable.mg() + names.ElementAtOrDefault(i + 1),
                [StringTable.Pe()] = ToJsonPoint(line.Entry),
                [StringTable.Czd()] = DescribeNearestVertex(line.Entry),
                [StringTable.CzE()] = ToJsonPoint(line.Exit),
                [StringTable.Cze()] = DescribeNearestVertex(line.Exit)
            };
            // Breaks are null instead of an empty array when the line has none.
            lineJson[StringTable.bNn()] = line.Breaks.Count == 0
                ? null
                : new JsonArray(line.Breaks.Select(b => (JsonNode?)ToJsonPoint(b)).ToArray());
            // The lock hint appears if either end or any break is locked; otherwise it is null.
            lineJson[StringTable.CzF()] = line.EntryLocked || line.ExitLocked || line.BreakLocked.Any(x => x)
                ? StringTable.Czf()
                : null;
            return lineJson;
        }

        // Areas beyond the last line have no target and get null.
        JsonObject BuildAreaJson(double area, int i)
            => new()
            {
                [StringTable.lT()] = names.ElementAtOrDefault(i),
                [StringTable.ki()] = Math.Round(ToHectares(area), 4),
                [StringTable.CzG()] = i < adjuster.Lines.Count ? (JsonNode?)Math.Round(ToHectares(adjuster.Lines[i].TargetM2), 4) : null
            };
    }

    private static JsonObject BuildTreeJson(Document document)
    {
        // One report entry is produced per tree node.
        var nos = GeoDivision.Tree(document);
        var jsonObject = new JsonObject
        {
            [StringTable.oq()] = new JsonArray(nos.Select(n => (JsonNode?)BuildNodeReport(n)).ToArray())
        };

        // A table is included only for the root of the first recorded division.
        var m = GeoDivision.All(document).FirstOrDefault();
        if (m != null) jsonObject[StringTable.oO()] = BuildTableJson(GeoDivision.Root(document, m));

        // A message is added only when the tree is empty.
        if (nos.Count == 0)
            jsonObject[StringTable.GetString181()] = StringTable.PM();
        return jsonObject;
    }

    private static JsonObject BuildNodeReport(DivisionNode node)
    {
        var jsonObject = new JsonObject
        {
            [StringTable.lT()] = node.Name,
            [StringTable.aDh()] = node.Depth,
            [StringTable.ki()] = Math.Round(ToHectares(node.AreaM2), 4)
        };

        string? corte = null;
        if (node.Cut != null)
        {
            // The mode is read from the nested cut parameters; a default string is used when the
            // path is absent.
            var modo = (string?)node.Cut.Params[StringTable.PX()]?[StringTable.Un()] ?? StringTable.GetString310();
            // Example: a mode followed by the parcel count, such as the mode text plus "3" and its
            // suffix.
            corte = $"{modo}{StringTable.aAP()}{node.Cut.Parcels.Count}{StringTable.CzB()}";
        }

        jsonObject[StringTable.bod()] = corte;
        // The locked flag is meaningful only for nodes that were cut; uncut nodes get null.
        jsonObject[StringTable.GetCachedString12581()] = node.Cut == null ? null : (JsonNode?)node.Locked;
        jsonObject[StringTable.GetString201()] = node.Error;
        return jsonObject;
    }

    /// <summary>
    /// Zero names give a fixed text, and one or two names are written out in full. More than two
    /// show the first and last names plus the count, so five names show only the first, the last
    /// and 5.
    /// </summary>
    private static string JoinNames(IReadOnlyList<string> status)
        => status.Count switch
        {
            0 => StringTable.Pm(),
            1 => status[0],
            2 => status[0] + StringTable.GetString205() + status[1],
            _ => $"{status[0]}{StringTable.KP()}{status[^1]}{StringTable.GetString1043()}{status.Count}{StringTable.GetString922()}"
        };

    private static JsonObject BuildPlanJson(DivisionSetup setup, DivisionPlan plan)
    {
        var jsonObject = new JsonObject
        {
            [StringTable.PN()] = setup.Matrix.Name,
            [StringTable.Pn()] = Math.Round(ToHectares(plan.MatrixAreaM2), 4),
            [StringTable.PO()] = setup.Request.Measure == null ? StringTable.PP() : StringTable.Po()
        };
        // On error, only the header and the error text are returned; the solutions are skipped.
        if (plan.Error.Length > 0)
        {
            jsonObject[StringTable.GetString201()] = plan.Error;
            return jsonObject;
        }

        // Null when no best solution was chosen.
        jsonObject[StringTable.Pp()] = plan.Best?.Id;
        jsonObject[StringTable.PQ()] = new JsonArray(plan.Solutions.Select(s => (JsonNode?)BuildSolutionJson(setup, s)).ToArray());
        // Notes are added only when setup produced some.
        if (setup.Notes.Count > 0)
            jsonObject[StringTable.GetString193()] = new JsonArray(setup.Notes.Select(n => (JsonNode?)n).ToArray());
        return jsonObject;
    }

    private static JsonObject BuildSolutionJson(DivisionSetup setup, DivisionSolution solution)
        => new()
        {
            [StringTable.lO()] = solution.Id,
            [StringTable.Czg()] = solution.Description,
            [StringTable.CzH()] = solution.Valid,
            [StringTable.aIt()] = new JsonArray(solution.Parcels.Select(p => (JsonNode?)BuildParcelJson(setup, p)).ToArray()),
            [StringTable.Czh()] = new JsonArray(solution.Cuts.Select(c => (JsonNode?)BuildCutJson(solution, c)).ToArray()),
            [StringTable.CzI()] = solution.NewVertices.Count,
            [StringTable.Czi()] = solution.Detours > 0 ? (JsonNode?)solution.Detours : null,
            [StringTable.MN()] = solution.Issues.Count == 0
                ? null
                : new JsonArray(solution.Issues.Select(i => (JsonNode?)IssueMessage(i)).ToArray())
        };

    private static JsonObject BuildParcelJson(DivisionSetup setup, DivisionParcel parcel)
    {
        var jsonObject = new JsonObject
        {
            [StringTable.lT()] = parcel.Name,
            [StringTable.ki()] = Math.Round(ToHectares(parcel.AreaM2), 4),
            [StringTable.CzJ()] = Math.Round(parcel.PlaneAreaM2 / 10000d, 4)
        };
        jsonObject[StringTable.Czj()] = parcel.TargetM2 is { } target ? (JsonNode?)Math.Round(target / 10000d, 4) : null;
        // Closure is reported only when the parcel has a target.
        jsonObject[StringTable.CzK()] = parcel.TargetM2.HasValue ? (JsonNode?)Math.Round(parcel.ClosureM2, 4) : null;
        // The piece count appears only when the parcel has more than one piece.
        jsonObject[StringTable.Czk()] = parcel.Pieces.Count > 1 ? (JsonNode?)parcel.Pieces.Count : null;
        // Frontage is reported only when the request specified access.
        jsonObject[StringTable.CzL()] = setup.Request.Access == null ? null : (JsonNode?)Math.Round(parcel.FrontageM, 2);
        return jsonObject;
    }

    private static JsonObject BuildCutJson(DivisionSolution solution, DivisionCut cut)
        => new()
        {
            [StringTable.CzD()] = ParcelName(solution, cut.Left) + StringTable.mg() + ParcelName(solution, cut.Right),
            [StringTable.GetString64()] = Math.Round(cut.LengthM, 2),
            [StringTable.Ei()] = new JsonArray(cut.Points.Select(p => (JsonNode?)JsonExtensions.ToJsonArray(p)).ToArray())
        };

    /// <summary>
    /// Error-level issues get one label; every other level gets the second.
    /// </summary>
    private static string IssueMessage(DivisionIssue issue)
        => $"{StringTable.CVc()}{(issue.Level == DivisionIssueLevel.Error ? StringTable.GetString201() : StringTable.GetString200())}{StringTable.Czb()}{issue}";

    private static string ParcelName(DivisionSolution solution, int index)
    {
        // An index outside the parcel list, such as -1, yields a fixed placeholder instead of
        // throwing.
        if (index < 0 || index >= solution.Parcels.Count) return StringTable.Pq();
        return solution.Parcels[index].Name;
    }

    private static JsonObject BuildTableJson(ParcelTable table)
        => new()
        {
            [StringTable.PN()] = table.Root.MatrixName,
            [StringTable.PO()] = table.Sgl ? StringTable.Po() : StringTable.PP(),
            [StringTable.EB()] = new JsonArray(table.Rows.Select(r => (JsonNode?)BuildRowJson(table, r)).ToArray()),
            [StringTable.PK()] = Math.Round(ToHectares(table.Sum), 4),
            [StringTable.Pk()] = Math.Round(ToHectares(table.MatrixAreaM2), 4),
            [StringTable.PR()] = Math.Round(table.Difference, 4)
        };

    private static JsonObject BuildRowJson(ParcelTable table, ParcelRow row)
        => new()
        {
            [StringTable.BMd()] = row.Name,
            [StringTable.ki()] = Math.Round(ToHectares(row.AreaM2), 4),
            [StringTable.Yj()] = Math.Round(row.PerimeterM, 2),
            [StringTable.aLX()] = Math.Round(row.Percent, 2),
            [StringTable.CzL()] = table.Access.Length > 0 ? (JsonNode?)Math.Round(row.FrontageM, 2) : null,
            [StringTable.Czl()] = row.BelowFmp ? (JsonNode?)true : null
        };

    /// <summary>
    /// Keeps only X and Y, each rounded to three decimals; Z is dropped.
    /// </summary>
    internal static JsonArray ToJsonPoint(Vector3d at)
    {
        var jsonArray = new JsonArray();
        jsonArray.Add(Math.Round(at.X, 3));
        jsonArray.Add(Math.Round(at.Y, 3));
        return jsonArray;
    }
}
