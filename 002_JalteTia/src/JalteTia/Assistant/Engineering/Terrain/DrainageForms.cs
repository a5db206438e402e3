/*
 * Builds and reads back two editor forms for terrain drainage. The first lists accumulation zones,
 * each with a class and a drained flag, plus the study thresholds. The second picks a collector
 * pond, a destination and the ditch shape. Study and ReadStudy share field keys, and so do Route,
 * ReadDitch and RouteAsync, so a key renamed on one side must be renamed on the other. StudyAsync
 * shows the study form inside one transaction, redraws a preview on each change, and then saves
 * and draws on accept. RouteAsync saves changed blocked layers, routes a drawn polyline or one
 * pond, and may draw a profile.
 */
using System.Globalization;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// The accumulation **decisions** form and the drainage **route** form.
/// </summary>
public static class DrainageForms
{
    /// <summary>How many zones one form lists.</summary>
    public const int MaxListed = 40;

    /// <summary>
    /// A fixed culture for lowercasing the suggested class name, so the section heading does not
    /// change with the user's culture.
    /// </summary>
    static readonly CultureInfo Fixed = CultureInfo.GetCultureInfo(StringTable.kc());

    /// <summary>
    /// The first key of each option is what ClassKey writes and ParseClass reads, so these three
    /// keys must stay in step with both methods.
    /// </summary>
    static readonly IReadOnlyList<FormOption> Classes = new FormOption[]
    {
        new(StringTable.biO(), StringTable.bjh()),
        new(StringTable.bio(), StringTable.bjI()),
        new(StringTable.biP(), StringTable.bji())
    };

    /// <summary>One zone's class as a field's value (a field's value is text).</summary>
    static string ClassKey(AccumulationClass d) =>
        d switch { AccumulationClass.Level => StringTable.biO(), AccumulationClass.Pond => StringTable.bio(),
                   _ => StringTable.biP() };

    /// <summary>
    /// The inverse of ClassKey. ClassKey writes the third key for every class other than Level and
    /// Pond, so that key reads back as Natural. Any other text yields null, which ReadStudy passes
    /// to With as is.
    /// </summary>
    static AccumulationClass? ParseClass(string d) =>
        d == StringTable.biO() ? AccumulationClass.Level
        : d == StringTable.bio() ? AccumulationClass.Pond
        : d == StringTable.biP() ? AccumulationClass.Natural : null;

    /// <summary>Every listed zone with its **class** and whether it is **drained**; the suggested
    /// class is written beside each zone.</summary>
    public static FormRequest Study(string surface, DrainageStudy study, Func<FormValues, Task> changed)
    {
        // Used only for the threshold fields on the second tab.
        AccumulationOptions o = study.Options;
        List<FormField> fields = new();
        // Only the first MaxListed zones get fields. With 55 shown zones, 15 get no fields, and
        // ReadStudy leaves those zones unchanged because their keys are absent.
        List<AccumulationItem> listed = study.Shown.Take(MaxListed).ToList();
        foreach (AccumulationItem d in listed)
        {
            // A per-zone section heading that groups the zone's three fields under its id, volume
            // and lowercased suggested class.
            string group = d.Id + StringTable.GetString163() + TerrainWaterDrawing.Volume(d.Volume) + StringTable.bip()
                         + DrainageStudy.ClassName(d.Suggested).ToLower(Fixed);
            // A read-only summary of the zone: area, depth, bottom and spill levels to two
            // decimals, the zone it spills to (or the "none" text when SpillsTo is 0 or less),
            // catchment and reason.
            fields.Add(new FormField
            {
                Key = StringTable.XN() + d.Id, Label = StringTable.biQ(), Kind = FormFieldKind.Info,
                Value = StringTable.ank() + TerrainWaterDrawing.Area(d.Area) + StringTable.biq() + TerrainDrainage.FormatNumber(d.Depth, 2)
                      + StringTable.biR() + TerrainDrainage.FormatNumber(d.BottomZ, 2) + StringTable.bir() + TerrainDrainage.FormatNumber(d.SpillZ, 2)
                      + StringTable.pU() + (d.SpillsTo > 0 ? StringTable.bis() + d.SpillsTo : StringTable.biS())
                      + StringTable.biT() + TerrainWaterDrawing.Area(d.Catchment) + StringTable.bit() + d.Reason + StringTable.GetString165(),
                Tab = StringTable.biU(), Section = group
            });
            // Keyed by a prefix plus the zone id. ReadStudy looks up the same key to find the
            // zone's answer.
            fields.Add(new FormField
            {
                Key = StringTable.aBd() + d.Id, Label = StringTable.biu(), Kind = FormFieldKind.Choice,
                Value = ClassKey(d.Class), Options = Classes, Tab = StringTable.biU(), Section = group,
                Tip = StringTable.biV()
            });
            // EnabledBy is built from this zone's class-field key, so whether the drained check is
            // enabled depends on that zone's class choice.
            fields.Add(new FormField
            {
                Key = StringTable.biv() + d.Id, Label = StringTable.biW(), Kind = FormFieldKind.Check,
                Value = FormField.Bool(d.Drain), Tab = StringTable.biU(), Section = group,
                EnabledBy = StringTable.aBd() + d.Id + StringTable.biw(),
                Tip = StringTable.biX()
            });
        }
        // With no listed zones, one info field is added so the zones tab is not left empty.
        if (listed.Count == 0)
            fields.Add(new FormField { Key = StringTable.bix(), Label = StringTable.biY(),
                                       Kind = FormFieldKind.Info, Value = StringTable.biy(), Tab = StringTable.biU() });

        // The form allows 0 to 1,000,000,000. ReadStudy only floors the value at 0 and does not
        // apply the upper bound.
        fields.Add(new FormField { Key = StringTable.biZ(), Label = StringTable.biz(), Kind = FormFieldKind.Number,
            Value = FormField.Num(o.MinVolume), Unit = StringTable.bJA(), Minimum = 0, Maximum = 1_000_000_000, Step = 5, Decimals = 1, Tab = StringTable.sJ(),
            Section = StringTable.bJa(), Tip = StringTable.bJB() });
        fields.Add(new FormField { Key = StringTable.bJb(), Label = StringTable.bJC(), Kind = FormFieldKind.Number,
            Value = FormField.Num(o.MinDepth), Unit = StringTable.GetString64(), Minimum = 0, Maximum = 100, Step = 0.05, Decimals = 2, Tab = StringTable.sJ(),
            Section = StringTable.bJa(), Tip = StringTable.bJB() });
        // Shares are stored as fractions but shown as percentages, so 0.25 shows as 25. ReadStudy
        // clamps the entry to 0.1–100 and divides by 100.
        fields.Add(new FormField { Key = StringTable.bJc(), Label = StringTable.bJD(), Kind = FormFieldKind.Number,
            Value = FormField.Num(o.NaturalCatchmentShare * 100), Unit = StringTable.bJd(), Minimum = 0.1, Maximum = 100, Step = 1, Decimals = 1, Tab = StringTable.sJ(),
            Section = StringTable.bJa(), Tip = StringTable.bJE() });
        fields.Add(new FormField { Key = StringTable.bJe(), Label = StringTable.bJF(), Kind = FormFieldKind.Number,
            Value = FormField.Num(o.StreamShare * 100), Unit = StringTable.bJd(), Minimum = 0.1, Maximum = 100, Step = 1, Decimals = 1, Tab = StringTable.sJ(),
            Section = StringTable.bJa(), Tip = StringTable.bJf() });

        // This info key is reused in the route form. It is unique within each form.
        fields.Add(new FormField { Key = StringTable.GetString200(), Label = StringTable.bJG(), Kind = FormFieldKind.Info,
            Value = StringTable.bJg(),
            Tab = StringTable.sJ(), Section = StringTable.bJa() });
        // Counts every shown zone, not only the listed ones, so the tab title can report more
        // zones than have fields.
        int shown = study.Shown.Count();
        // Changed is passed through unchanged, so the caller decides what a live edit does.
        // StudyAsync uses it to redraw a preview.
        FormRequest request = new()
        {
            Name = StringTable.bJH(),
            Title = StringTable.bJh() + surface,
            Tabs = new FormOption[] { new(StringTable.biU(), StringTable.bJI() + shown + StringTable.GetString922()), new(StringTable.sJ(), StringTable.bJa()) },
            InitialTab = StringTable.biU(),
            // The one button routes the drainage network from the decisions.
            Actions = new FormOption[] { new(StringTable.bJi(), StringTable.bJJ()) },
            HelpCommand = StringTable.bJj(),
            Fields = fields,
            Changed = changed
        };
        return request;
    }

    /// <summary>Recomputes the study with the form's options, then applies each zone's answer.</summary>
    public static DrainageStudy ReadStudy(DrainageStudy study, FormValues v, Func<double, double, string> hydrography)
    {
        // The with-expression keeps every option not listed here. A missing field falls back to
        // the current value. For the percentage fields, an entry of 150 becomes 1.0 and an entry
        // of 0 becomes 0.001.
        AccumulationOptions o = study.Options with
        {
            MinVolume = Math.Max(0, v.Number(StringTable.biZ(), study.Options.MinVolume)),
            MinDepth = Math.Max(0, v.Number(StringTable.bJb(), study.Options.MinDepth)),
            NaturalCatchmentShare = Math.Clamp(v.Number(StringTable.bJc(), study.Options.NaturalCatchmentShare * 100), 0.1, 100) / 100,
            StreamShare = Math.Clamp(v.Number(StringTable.bJe(), study.Options.StreamShare * 100), 0.1, 100) / 100
        };
        // Recomputes with the new thresholds while passing in the earlier decisions, so zones that
        // still exist can keep their earlier answers.
        DrainageStudy recomputed = DrainageStudy.Compute(study.Analysis, o, hydrography, study.Decisions());
        // All is read once from the freshly computed study. Reassigning recomputed inside the loop
        // does not change which zones are visited.
        foreach (AccumulationItem d in recomputed.All)
        {
            // Only zones that had a class field are changed. Zones past MaxListed, or zones new to
            // this computation, keep whatever Compute gave them.
            if (v.All.ContainsKey(StringTable.aBd() + d.Id))
                recomputed = recomputed.With(d.Id, ParseClass(v.Text(StringTable.aBd() + d.Id)), v.Check(StringTable.biv() + d.Id));
        }
        return recomputed;
    }

    /// <summary>
    /// Every zone on the grid, with its class — and the form is where the study is
    /// corrected **or confirmed**.
    /// </summary>
    public static async Task StudyAsync(EditorSession s, TerrainSurface surface, ISurfaceModel model, DrainageStudy study)
    {
        Document d = s.Document;
        // Built once at the grid's cell size and reused by every preview and by the final read.
        Func<double, double, string> hydrography = TerrainDrainage.Hydrography(d, study.Grid.Cell);
        FormValues? v;
        DrainageStudy answered;
        // The transaction stays open while the form is shown, so preview drawings made inside it
        // are undone by Abort on cancel and committed with the result on accept.
        using (Transaction tr = s.StartTransaction(StringTable.cXm()))
        {
            // Holds the latest preview task. It starts completed, so the await below works when
            // nothing was changed.
            Task preview = Task.CompletedTask;
            // Each change replaces preview with a new task. Only the last one is awaited.
            v = await s.Ui.ShowFormAsync(Study(surface.Name, study, e => preview = OnChanged(e)));
            // Waits for the last preview before reading the final values, so no preview draws
            // after the final drawing. Cancellation of that preview is ignored.
            try { await preview; } catch (OperationCanceledException) { }

            // Cancel aborts the transaction, which drops the preview drawings, and nothing is
            // saved.
            if (v is null) { tr.Abort(); return; }

            // Reads the final answer through the same ReadStudy as the previews, so the result
            // matches what was last shown.
            answered = ReadStudy(study, v, hydrography);
            // Keeps the surface's other settings and replaces only the study options and
            // decisions.
            TerrainDrainage.SaveSettings(s, tr, surface, TerrainDrainage.Settings(d, surface.Name)
                with { Study = answered.Options, Decisions = answered.Decisions() });
            // Redraws the final state over the last preview before the single commit, which gives
            // one undo step.
            TerrainDrainage.DrawStudy(s, tr, surface, answered);
            tr.Commit();

            // Captures tr, so it is meaningful only while the form is open inside the using block.
            async Task OnChanged(FormValues e)
            {
                // Yields first, so the drawing runs after the Changed callback has returned to the
                // form.
                await Task.Yield();
                TerrainDrainage.DrawStudy(s, tr, surface, ReadStudy(study, e, hydrography));
                // Flush is called after each preview draw. The transaction is left open for later
                // previews and for the final Commit or Abort.
                tr.Flush();
            }
        }

        // Reports after the commit, so the report describes what was saved.
        DrainageStudyCommand.Report(s, answered);   // the command line tells you in words too

        // Only the form's route action goes on to routing. A plain accept stops after saving.
        if (v.Action == StringTable.bJi())
        {
            // Settings are re-read after the save, so ditch options and blocked layers are
            // current.
            TerrainDrainageSettings r = TerrainDrainage.Settings(d, surface.Name);
            // The surface is looked up again by name. Null pond and target let the network use its
            // own choice, and Generated sets the replace mode.
            await DrainageRouteCommand.NetworkAsync(s, TerrainSurfaces.Find(d, surface.Name), model, answered,
                                                    r.Ditch, r.BlockedLayers, null, null,
                                                    TerrainDrainage.NetworkReplace.Generated);
        }
    }

    /// <summary>The route form: where the water goes, what blocks it and the ditch's shape.</summary>
    public static FormRequest Route(DrainageStudy study, DitchOptions o, int? chosen,
                                    IReadOnlyList<string>? blocked = null)
    {
        // The ponds, drained ones first.
        List<AccumulationItem> ponds = study.Shown
            .Where(d => d.Class == AccumulationClass.Pond)
            .OrderByDescending(d => d.Drain)
            .ThenBy(d => d.Id)
            .ToList();
        // Option keys are invariant-culture ids, which RouteAsync parses back with the same
        // culture. Drained ponds get an extra label marker.
        List<FormOption> collectors = ponds.Select(d =>
            new FormOption(d.Id.ToString(CultureInfo.InvariantCulture),
                d.Id + StringTable.GetString163() + TerrainWaterDrawing.Volume(d.Volume) + (d.Drain ? StringTable.cXK() : string.Empty)))
            .ToList();

        // The drawn-route option is always last. It also guarantees that collectors[0] exists when
        // there are no ponds.
        collectors.Add(new FormOption(StringTable.bJK(), StringTable.bJk()));
        // The target-pond number field's maximum is the count of all zones, or at least 1. Minimum
        // depth reuses the study form's key, which is safe because the two forms are separate.
        return new()
        {
            Name = StringTable.bJL(),
            Title = StringTable.bJl(),
            AcceptLabel = StringTable.bJM(),
            HelpCommand = StringTable.bJm(),
            Fields = new FormField[]
            {
                new()
                {
                    // Preselects the chosen id. Otherwise it preselects the first option, which is
                    // the first drained pond, or the drawn-route option when there are no ponds.
                    Key = StringTable.bJN(), Label = StringTable.bJn(), Kind = FormFieldKind.Choice, Value = chosen?.ToString(CultureInfo.InvariantCulture) ?? collectors[0].Key,
                    Options = collectors,
                    Section = StringTable.bJO(),
                    Tip = StringTable.bJo()
                },

                new()
                {
                    Key = StringTable.MC(), Label = StringTable.GetString253(), Kind = FormFieldKind.Choice, Value = StringTable.Xk(),
                    Section = StringTable.bJO(),
                    Options = new FormOption[]
                    {
                        new(StringTable.Xk(), StringTable.bJP()),
                        new(StringTable.biO(), StringTable.bJp()),
                        new(StringTable.pQ(), StringTable.bJQ()),
                        new(StringTable.bJq(), StringTable.bJR()),
                        new(StringTable.EI(), StringTable.bJr())
                    },
                    Tip = StringTable.bJS()
                },

                new()
                {
                    Key = StringTable.bJq(), Label = StringTable.bJs(), Kind = FormFieldKind.Number, Value = StringTable.GetString17(), Minimum = 0, Maximum = Math.Max(1, study.All.Count),
                    Decimals = 0,
                    Section = StringTable.bJO(),
                    EnabledBy = StringTable.bJT(),
                    Tip = StringTable.bJt()
                },
                new()
                {
                    Key = StringTable.bJU(), Label = StringTable.bJu(), Value = string.Join(StringTable.GetString205(), blocked ?? Array.Empty<string>()),
                    Section = StringTable.bJO(),
                    Tip = StringTable.bJV()
                },

                new()
                {
                    Key = StringTable.ln(), Label = StringTable.bJv(), Kind = FormFieldKind.Choice,
                    Value = o.Kind == DitchKind.Buried ? StringTable.bJw() : StringTable.bJW(),
                    Options = new FormOption[] { new(StringTable.bJW(), StringTable.bJX()), new(StringTable.bJw(), StringTable.bJx()) },
                    Section = StringTable.bJY()
                },
                new()
                {
                    Key = StringTable.bJy(), Label = StringTable.bJZ(), Kind = FormFieldKind.Number, Value = FormField.Num(o.MinSlope * 100),
                    Unit = StringTable.aoF(),
                    Minimum = 0.01, Maximum = 50, Step = 0.1, Decimals = 2,
                    Section = StringTable.bJY(),
                    Tip = StringTable.bJz()
                },
                new()
                {
                    Key = StringTable.bjA(), Label = StringTable.bja(), Kind = FormFieldKind.Number, Value = FormField.Num(o.MaxDepth), Unit = StringTable.GetString64(),
                    Minimum = 0.1, Maximum = 50, Step = 0.5,
                    Section = StringTable.bJY()
                },
                new()
                {
                    Key = StringTable.bJb(), Label = StringTable.bJC(), Kind = FormFieldKind.Number, Value = FormField.Num(o.MinDepth), Unit = StringTable.GetString64(),
                    Minimum = 0.05, Maximum = 10, Step = 0.1,
                    Section = StringTable.bJY()
                },
                new()
                {
                    Key = StringTable.aYl(), Label = StringTable.bjB(), Kind = FormFieldKind.Number, Value = FormField.Num(o.StripWidth), Unit = StringTable.GetString64(),
                    Minimum = 0.2, Maximum = 500, Step = 1,
                    Section = StringTable.bJY(),
                    Tip = StringTable.bjb()
                },
                new()
                {
                    Key = StringTable.wW(), Label = StringTable.bjC(), Kind = FormFieldKind.Number,
                    Value = FormField.Num(o.BaseWidth), Unit = StringTable.GetString64(),
                    Minimum = 0.05, Maximum = 50, Step = 0.1,
                    Section = StringTable.bJY(), EnabledBy = StringTable.bjc()
                },
                new()
                {
                    Key = StringTable.bjD(), Label = StringTable.bjd(), Kind = FormFieldKind.Number,
                    Value = FormField.Num(o.SideSlope), Unit = StringTable.bjE(),
                    Minimum = 0.05, Maximum = 20, Step = 0.5,
                    Section = StringTable.bJY(), EnabledBy = StringTable.bjc()
                },
                new()
                {
                    Key = StringTable.bje(), Label = StringTable.bjF(), Kind = FormFieldKind.Number,
                    Value = FormField.Num(o.TrenchWidth), Unit = StringTable.GetString64(),
                    Minimum = 0.05, Maximum = 20, Step = 0.1,
                    Section = StringTable.bJY(), EnabledBy = StringTable.bjf()
                },
                new() { Key = StringTable.aDf(), Label = StringTable.bjG(), Kind = FormFieldKind.Check, Value = StringTable.GetString17(),
                        Section = StringTable.UA(),
                        Tip = StringTable.bjg() },
                new() { Key = StringTable.GetString200(), Label = StringTable.bJG(), Kind = FormFieldKind.Info,
                        Value = StringTable.bjH(),
                        Section = StringTable.UA() },
            }
        };
    }

    /// <summary>Read back, against what the drawing already keeps.</summary>
    public static DitchOptions ReadDitch(DitchOptions o, FormValues v) => o with
    {
        Kind = v.Text(StringTable.ln()) == StringTable.bJw() ? DitchKind.Buried : DitchKind.Open,
        MinSlope = Math.Clamp(v.Number(StringTable.bJy(), o.MinSlope * 100), 0.01, 50) / 100,
        MaxDepth = Math.Clamp(v.Number(StringTable.bjA(), o.MaxDepth), 0.1, 50),
        MinDepth = Math.Clamp(v.Number(StringTable.bJb(), o.MinDepth), 0.05, 10),
        StripWidth = Math.Clamp(v.Number(StringTable.aYl(), o.StripWidth), 0.2, 500),
        BaseWidth = Math.Clamp(v.Number(StringTable.wW(), o.BaseWidth), 0.05, 50),
        SideSlope = Math.Clamp(v.Number(StringTable.bjD(), o.SideSlope), 0.05, 20),
        TrenchWidth = Math.Clamp(v.Number(StringTable.bje(), o.TrenchWidth), 0.05, 20)
    };

    /// <summary>
    /// The route form: changed obstacles are saved, then either a drawn polyline or the chosen
    /// pond is routed, and its profile is drawn when asked.
    /// </summary>
    public static async Task RouteAsync(EditorSession s, TerrainSurface surface, ISurfaceModel model, DrainageStudy study)
    {
        // Supplies the default ditch options and the current blocked layers.
        TerrainDrainageSettings r = TerrainDrainage.Settings(s.Document, surface.Name);

        // The first drained zone of all zones sets the preselected collector.
        AccumulationItem? first = study.All.FirstOrDefault(d => d.Drain);
        FormValues? v = await s.Ui.ShowFormAsync(Route(study, r.Ditch, first?.Id, r.BlockedLayers));
        // Cancel returns before anything is saved.
        if (v is null) return;

        // The ditch options read here are used for this routing only. Only the blocked layers are
        // saved below.
        DitchOptions ditch = ReadDitch(r.Ditch, v);
        // Splits on commas or semicolons, trims each entry and drops empty ones, so "a; ,b"
        // becomes [a, b].
        List<string> blocked = v.Text(StringTable.bJU()).Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
        // The comparison follows order but ignores case. A reordered list is saved, while a change
        // of case alone is not.
        if (!blocked.SequenceEqual(r.BlockedLayers, StringComparer.OrdinalIgnoreCase))
        {
            // r is updated so the routing below uses the new list, whether or not a pond route
            // follows.
            r = r with { BlockedLayers = blocked };
            using Transaction tr = s.StartTransaction(StringTable.cXk()); // one gesture, one undo
            // The settings save runs in its own short transaction, separate from any routing.
            TerrainDrainage.SaveSettings(s, tr, surface, r);
            tr.Commit();
        }

        Polyline? route;
        // The drawn-route option.
        if (v.Text(StringTable.bJN()) == StringTable.bJK())
        {
            // Accepts only polylines with at least two vertices that ReadRoute does not already
            // recognise as a route.
            PickFilter filter = PickFilters.Of<Polyline>(StringTable.EC(),
                p => p.Vertices.Count >= 2 && TerrainDrainage.ReadRoute(p) is null, null, StringTable.cXL());
            // A cancelled or non-polyline pick yields null and ends the command.
            Polyline? picked = (await ObjectSelector.PickOneAsync(s, filter, StringTable.cXl(), false))?.Item1 as Polyline;
            if (picked is null) return;
            // A 3D polyline keeps its vertices. Any other polyline is flattened along its path at
            // a 0.05 tolerance, falling back to its vertices when it has no path.
            List<Vector3d> onGround = picked.Is3D
                                          ? picked.GetVerticesWcs().ToList()
                                          : picked.BuildLocalPath()?.Flatten(0.05) ?? picked.GetVerticesWcs().ToList();
            // Z is dropped here, so only the X and Y of the drawn line are passed on.
            List<(double X, double Y)> drawn = onGround.Select(d => (d.X, d.Y)).ToList();
            route = await DrainageRouteCommand.AddDrawnAsync(s, surface, model, drawn, ditch, study);
        }
        else
        {
            // A non-numeric choice ends the command silently.
            if (!int.TryParse(v.Text(StringTable.bJN()), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) return;
            // The id can be missing from this study, and in that case nothing is routed.
            AccumulationItem? destination = study.Find(id);
            if (destination is null) return;

            string kind = v.Text(StringTable.MC());
            // Maps the destination choice to a target. Any unmatched key, including the form's
            // default choice, gives Auto. A pond target takes the number field, with 0 when it is
            // absent and a fractional entry truncated.
            DrainageTarget target = kind == StringTable.biO()
                ? new() { Kind = DrainageTargetKind.Coast }
                : kind == StringTable.pQ()
                    ? new() { Kind = DrainageTargetKind.Border }
                    : kind == StringTable.bJq()
                        ? new() { Kind = DrainageTargetKind.Pond, AccumulationId = (int)v.Number(StringTable.bJq(), 0) }
                        : kind == StringTable.EI()
                            ? new() { Kind = DrainageTargetKind.Ground }
                            : DrainageTarget.Auto;

            // A ground target needs a picked point.
            if (target.Kind == DrainageTargetKind.Ground)
            {
                PointPrompt pick = new PointPrompt { Message = StringTable.cXM() };
                PromptResult point = await s.GetPointAsync(pick);
                // A cancelled point pick ends without routing.
                if (!point.IsOk) return;
                target = target with { X = point.Point.X, Y = point.Point.Y };
            }

            // Routes only this one pond. SamePonds sets how existing routes are replaced.
            List<Polyline> each = await DrainageRouteCommand.NetworkAsync(s, surface, model, study, ditch,
                                                                          r.BlockedLayers, [destination.Id],
                                                                          target, TerrainDrainage.NetworkReplace.SamePonds);
            // Takes the first polyline returned, or null when routing produced none.
            route = each.FirstOrDefault();
        }
        // A profile is drawn only when a route exists and the profile check was set.
        if (route is null || !v.Check(StringTable.aDf())) return;

        // The surface is looked up again by name after routing, before its profile is drawn.
        await DrainageRouteCommand.ProfileOfAsync(s, TerrainSurfaces.Find(s.Document, surface.Name), route);
    }
}
