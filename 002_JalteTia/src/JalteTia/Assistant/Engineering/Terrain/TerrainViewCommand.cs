/*
 * Runs the two terrain view commands: one draws a profile view of an alignment polyline, the other
 * a volume view. `RunAsync` checks that surfaces exist and picks a polyline. It then follows one
 * of two paths: a single form, when `TerrainForms` reports one is available, or a chain of
 * command-line prompts. Both paths build a `TerrainViewDefinition`, pass it to
 * `TerrainProfiles.CreateAsync` inside a transaction that is committed afterwards, and then print
 * the alignment length as a number and as a station. The `kind` string chosen at construction
 * selects names, prompts and defaults throughout.
 */
namespace JalteTia.Assistant.Engineering.Terrain;

using System.Globalization;
using JalteTia.Core.Entities;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

/// <summary>
/// The terrain view commands. Both pick an alignment polyline and the
/// terrain surfaces, then draw a station/elevation view at a picked point.
/// </summary>
public sealed class TerrainViewCommand : EditorCommand
{
    /// <summary>
    /// View kind given at construction. It is compared with the profile-kind entry to choose names,
    /// prompt texts and the default exaggeration, and with the volume-kind entry to decide whether
    /// the interval and offset prompts run.
    /// </summary>
    private readonly string kind;

    /// <summary>Creates the command for the given view kind.</summary>
    public TerrainViewCommand(string kind) => this.kind = kind;

    /// <inheritdoc />
    public override string Name => kind == TerrainViewCommandText_ProfileKind() ? TerrainViewCommandText_Profile() : TerrainViewCommandText_Volume();

    /// <inheritdoc />
    public override string LocalName => kind == TerrainViewCommandText_ProfileKind() ? TerrainViewCommandText_Profile_Local() : TerrainViewCommandText_Volume_Local();

    /// <inheritdoc />
    public override IReadOnlyList<string> Aliases => kind == TerrainViewCommandText_ProfileKind() ? new[] { TerrainViewCommandText_Profile_Alias() } : new[] { TerrainViewCommandText_Volume_Alias() };

    /// <inheritdoc />
    public override string Description => kind == TerrainViewCommandText_ProfileKind()
        ? TerrainViewCommandText_Profile_Description()
        : TerrainViewCommandText_Volume_Description();

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        // Called on every run before any surface is read.
        TerrainSurfaces.EnsureReactor();
        var doc = s.Document;

        var surfaces = TerrainSurfaces.All(doc).ToList();
        // With no terrain surfaces there is nothing to draw, so the command prints a message and
        // ends before asking for anything.
        if (surfaces.Count == 0)
        {
            s.WriteLine(TerrainViewCommandText_A());
            return;
        }

        var pick = await ObjectSelector.PickOneAsync(s,
            PickFilters.Of<Polyline>(TerrainViewCommandText_B()),
            TerrainViewCommandText_C()).ConfigureAwait(false);
        // The pattern matches only when a pick came back and its entity is a `Polyline`. A
        // cancelled or empty pick ends the command without a message.
        if (pick is not { Entity: Polyline alignment })
        {
            return;
        }

        // Starts as every surface name. The prompt path may narrow it, while the form path gets it
        // as the list to choose from.
        var names = surfaces.Select(d => d.Name).ToList();

        // Form path: every setting comes from the form except the origin, which is still picked in
        // the drawing. This branch always returns, so none of the prompt code below runs after it.
        if (TerrainForms.Available(s))
        {
            // The alignment length is passed to the form; a null result means the form was
            // dismissed, and the command stops.
            var values = await s.Ui.ShowFormAsync(TerrainForms.View(kind, names,
                TerrainProfiles.AlignmentOf(alignment).Length)).ConfigureAwait(false);
            if (values is null)
            {
                return;
            }

            var formOrigin = await s.GetPointAsync(new PointPrompt
            {
                Message = kind == TerrainViewCommandText_ProfileKind() ? TerrainViewCommandText_D() : TerrainViewCommandText_E(),
            }).ConfigureAwait(false);
            if (!formOrigin.IsOk)
            {
                return;
            }

            // The handle is formatted with the invariant culture so the stored alignment reference
            // does not vary with the user's locale. `with` keeps everything `ReadView` produced
            // and overwrites only the origin with the picked point.
            var formView = TerrainForms.ReadView(new TerrainViewDefinition { Kind = kind, Alignment = alignment.Handle.ToString(TerrainViewCommandText_HandleFormat(), CultureInfo.InvariantCulture) }, values) with
            {
                OriginX = formOrigin.Point.X,
                OriginY = formOrigin.Point.Y,
            };

            // The transaction is named after the lowercased local name. `Commit` is reached only
            // if `CreateAsync` completes without throwing.
            using var t = s.StartTransaction(LocalName.ToLowerInvariant());
            await TerrainProfiles.CreateAsync(s, t, formView,
                kind == TerrainViewCommandText_ProfileKind() ? TerrainViewCommandText_F() : TerrainViewCommandText_G()).ConfigureAwait(false);
            t.Commit();

            // The alignment is read again after the view is created, only to report its length,
            // both to two decimals and as a station in the view's own format.
            var formSta = TerrainProfiles.AlignmentOf(alignment);
            s.WriteLine(TerrainViewCommandText_H() + TerrainPick.FormatNumber(formSta.Length, 2) + TerrainViewCommandText_I() + Stationing.Format(formSta.Length, formView.Format, 2) + TerrainViewCommandText_J());
            return;
        }

        // With exactly one surface the prompt is skipped and that single name is used. With
        // several, any keyword other than the typed-list one keeps all of them.
        if (surfaces.Count > 1)
        {
            s.WriteLine(TerrainViewCommandText_K() + string.Join(TerrainViewCommandText_L(), names));
            var choice = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = TerrainViewCommandText_M(),
                Keywords = KeywordList.Parse(TerrainViewCommandText_N(), TerrainViewCommandText_O()),
                Default = TerrainViewCommandText_P(),
            }).ConfigureAwait(false);
            if (choice.IsCancel)
            {
                return;
            }

            if (choice.IsKeyword(TerrainViewCommandText_Q()))
            {
                var typed = await s.GetStringAsync(TerrainViewCommandText_R()).ConfigureAwait(false);
                if (!typed.IsOk)
                {
                    return;
                }

                // Splits on commas and semicolons, trims, and drops empty parts, so "A, ;B" gives
                // "A" and "B". Each part is resolved through `TerrainSurfaces.Find` and replaced
                // by the surface's own name. Parts that find nothing become null and are removed
                // by `OfType<string>`. Repeated names are kept.
                names = typed.Text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(n => TerrainSurfaces.Find(doc, n)?.Name).OfType<string>().ToList();
                // Happens when none of the typed names matched a surface; the command reports it
                // and stops rather than drawing an empty view.
                if (names.Count == 0)
                {
                    s.WriteLine(TerrainViewCommandText_S());
                    return;
                }
            }
        }

        // The default vertical exaggeration is 10 for a profile and 1 for a volume view. It also
        // becomes the default of the exaggeration prompt further down.
        var view = new TerrainViewDefinition { Kind = kind, Alignment = alignment.Handle.ToString(TerrainViewCommandText_HandleFormat(), CultureInfo.InvariantCulture), Surfaces = names, Exaggeration = kind == TerrainViewCommandText_ProfileKind() ? 10 : 1 };

        // The interval and left/right distance prompts run only for the volume kind. Any other
        // kind value skips them and leaves those properties unset.
        if (kind == TerrainViewCommandText_VolumeKind())
        {
            var iv = await s.GetDistanceAsync(new DistancePrompt { Message = TerrainViewCommandText_T(), Default = 20 }).ConfigureAwait(false);
            // Cancellation is passed along the chain: if `iv` is cancelled, `lf` and then `rt`
            // become that same cancelled result. This means one check on `rt` stops the command
            // whichever of the three prompts was cancelled.
            var lf = iv.IsCancel ? iv : await s.GetDistanceAsync(new DistancePrompt { Message = TerrainViewCommandText_U(), Default = 20 }).ConfigureAwait(false);
            var rt = lf.IsCancel ? lf : await s.GetDistanceAsync(new DistancePrompt { Message = TerrainViewCommandText_V(), Default = 20 }).ConfigureAwait(false);
            if (rt.IsCancel)
            {
                return;
            }

            // A result that is neither OK nor cancelled falls back to 20. For example, if the
            // interval answer is not OK and left and right are 15 and 25, the view gets Interval
            // 20, Left 15, Right 25.
            view = view with
            {
                Interval = iv.IsOk ? iv.Value : 20,
                Left = lf.IsOk ? lf.Value : 20,
                Right = rt.IsOk ? rt.Value : 20,
            };
        }

        var origin = await s.GetPointAsync(new PointPrompt
        {
            Message = kind == TerrainViewCommandText_ProfileKind() ? TerrainViewCommandText_W() : TerrainViewCommandText_X(),
        }).ConfigureAwait(false);
        if (!origin.IsOk)
        {
            return;
        }

        // Prompts for the vertical exaggeration, offering the kind's default from the definition.
        var vex = await s.GetDistanceAsync(new DistancePrompt
        {
            Message = TerrainViewCommandText_Y(),
            Default = view.Exaggeration,
        }).ConfigureAwait(false);
        if (vex.IsCancel)
        {
            return;
        }

        // Asks for the station format. The answer is read only to tell the plus-style keyword
        // apart from everything else.
        var fmt = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = TerrainViewCommandText_Z(),
            Keywords = KeywordList.Parse(TerrainViewCommandText_AA(), TerrainViewCommandText_AB()),
            Default = TerrainViewCommandText_AC(),
        }).ConfigureAwait(false);
        if (fmt.IsCancel)
        {
            return;
        }

        // A non-cancelled but non-OK exaggeration answer keeps the kind default. Only the keyword
        // from `TerrainViewCommandText_AD` gives `StationFormat.Plus`; every other answer, the
        // default included, gives `StationFormat.Decimal`.
        view = view with
        {
            OriginX = origin.Point.X,
            OriginY = origin.Point.Y,
            Exaggeration = vex.IsOk ? vex.Value : view.Exaggeration,
            Format = fmt.IsKeyword(TerrainViewCommandText_AD()) ? StationFormat.Plus : StationFormat.Decimal,
        };

        // The same create-and-commit step as the form path, with its own label argument per kind.
        using (var t = s.StartTransaction(LocalName.ToLowerInvariant()))
        {
            await TerrainProfiles.CreateAsync(s, t, view,
                kind == TerrainViewCommandText_ProfileKind() ? TerrainViewCommandText_AE() : TerrainViewCommandText_AF()).ConfigureAwait(false);
            t.Commit();
        }

        // Reports the length the same way as the form path, using the format the user chose.
        var sta = TerrainProfiles.AlignmentOf(alignment);
        s.WriteLine(TerrainViewCommandText_AG() + TerrainPick.FormatNumber(sta.Length, 2) + TerrainViewCommandText_AH() + Stationing.Format(sta.Length, view.Format, 2) + TerrainViewCommandText_AI());
    }

    /// <summary>
    /// Each helper from here down returns one entry of `Localization.StringTable`. Several share an
    /// entry: D and W, E and X, F and AE, G and AF, and H, I, J with AG, AH, AI. The form path and
    /// the prompt path therefore show the same origin prompts and the same closing message.
    /// </summary>
    private static string TerrainViewCommandText_ProfileKind()
    {
        return global::Localization.StringTable.aDf();
    }

    /// <summary>
    /// Compared with `kind` only to decide whether the volume distance prompts run.
    /// </summary>
    private static string TerrainViewCommandText_VolumeKind()
    {
        return global::Localization.StringTable.bjt();
    }

    /// <summary>
    /// Format string used for the alignment handle on both paths, so both store the reference in
    /// the same form.
    /// </summary>
    private static string TerrainViewCommandText_HandleFormat()
    {
        return global::Localization.StringTable.GetString923();
    }

    private static string TerrainViewCommandText_A()
    {
        return global::Localization.StringTable.aRS();
    }

    private static string TerrainViewCommandText_B()
    {
        return global::Localization.StringTable.czj();
    }

    private static string TerrainViewCommandText_C()
    {
        return global::Localization.StringTable.czK();
    }

    private static string TerrainViewCommandText_D()
    {
        return global::Localization.StringTable.czL();
    }

    private static string TerrainViewCommandText_E()
    {
        return global::Localization.StringTable.czk();
    }

    private static string TerrainViewCommandText_F()
    {
        return global::Localization.StringTable.cXZ();
    }

    private static string TerrainViewCommandText_G()
    {
        return global::Localization.StringTable.cXz();
    }

    private static string TerrainViewCommandText_H()
    {
        return global::Localization.StringTable.czl();
    }

    private static string TerrainViewCommandText_I()
    {
        return global::Localization.StringTable.bjS();
    }

    private static string TerrainViewCommandText_J()
    {
        return global::Localization.StringTable.kR();
    }

    private static string TerrainViewCommandText_K()
    {
        return global::Localization.StringTable.cYq();
    }

    private static string TerrainViewCommandText_L()
    {
        return global::Localization.StringTable.GetString205();
    }

    private static string TerrainViewCommandText_M()
    {
        return global::Localization.StringTable.czM();
    }

    private static string TerrainViewCommandText_N()
    {
        return global::Localization.StringTable.czm();
    }

    private static string TerrainViewCommandText_O()
    {
        return global::Localization.StringTable.czN();
    }

    private static string TerrainViewCommandText_P()
    {
        return global::Localization.StringTable.cYU();
    }

    private static string TerrainViewCommandText_Q()
    {
        return global::Localization.StringTable.czn();
    }

    private static string TerrainViewCommandText_R()
    {
        return global::Localization.StringTable.czO();
    }

    private static string TerrainViewCommandText_S()
    {
        return global::Localization.StringTable.czo();
    }

    private static string TerrainViewCommandText_T()
    {
        return global::Localization.StringTable.czP();
    }

    private static string TerrainViewCommandText_U()
    {
        return global::Localization.StringTable.czp();
    }

    private static string TerrainViewCommandText_V()
    {
        return global::Localization.StringTable.czQ();
    }

    private static string TerrainViewCommandText_W()
    {
        return global::Localization.StringTable.czL();
    }

    private static string TerrainViewCommandText_X()
    {
        return global::Localization.StringTable.czk();
    }

    private static string TerrainViewCommandText_Y()
    {
        return global::Localization.StringTable.czq();
    }

    private static string TerrainViewCommandText_Z()
    {
        return global::Localization.StringTable.czR();
    }

    private static string TerrainViewCommandText_AA()
    {
        return global::Localization.StringTable.czr();
    }

    private static string TerrainViewCommandText_AB()
    {
        return global::Localization.StringTable.czS();
    }

    private static string TerrainViewCommandText_AC()
    {
        return global::Localization.StringTable.czs();
    }

    private static string TerrainViewCommandText_AD()
    {
        return global::Localization.StringTable.czT();
    }

    private static string TerrainViewCommandText_AE()
    {
        return global::Localization.StringTable.cXZ();
    }

    private static string TerrainViewCommandText_AF()
    {
        return global::Localization.StringTable.cXz();
    }

    private static string TerrainViewCommandText_AG()
    {
        return global::Localization.StringTable.czl();
    }

    private static string TerrainViewCommandText_AH()
    {
        return global::Localization.StringTable.bjS();
    }

    private static string TerrainViewCommandText_AI()
    {
        return global::Localization.StringTable.kR();
    }

    /// <summary>
    /// `Name`, `LocalName`, `Aliases` and `Description` choose between these profile entries and
    /// the volume entries that follow, depending on whether `kind` equals the profile-kind entry.
    /// </summary>
    private static string TerrainViewCommandText_Profile()
    {
        return global::Localization.StringTable.bLs();
    }

    private static string TerrainViewCommandText_Profile_Local()
    {
        return global::Localization.StringTable.bLt();
    }

    private static string TerrainViewCommandText_Profile_Alias()
    {
        return global::Localization.StringTable.bLu();
    }

    private static string TerrainViewCommandText_Profile_Description()
    {
        return global::Localization.StringTable.bLv();
    }

    private static string TerrainViewCommandText_Volume()
    {
        return global::Localization.StringTable.bLS();
    }

    private static string TerrainViewCommandText_Volume_Local()
    {
        return global::Localization.StringTable.bLT();
    }

    private static string TerrainViewCommandText_Volume_Alias()
    {
        return global::Localization.StringTable.bLU();
    }

    private static string TerrainViewCommandText_Volume_Description()
    {
        return global::Localization.StringTable.bLV();
    }
}
