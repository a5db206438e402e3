/*
 * Builds and runs the editor command that draws terrain profile, plan and cross-section views
 * along an axis the user picks or selects. RunAsync checks that surfaces exist, asks for the axis
 * and, when forms are available, shows the dialog from BuildForm. The dialog's preview, note and
 * fitted-scale lookups call back into delegates that RunAsync closes over, including a
 * per-exaggeration scale cache. The chosen options then go into TerrainViewDefinition records that
 * are fitted and created inside one transaction. Afterwards the command zooms to the new profile
 * and section views and reports the result.
 */
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Terrain;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Draws profiles of terrain surfaces along a picked alignment, with an
/// optional plan view and cross sections at a set interval.
/// </summary>
public sealed class ProfileSectionsCommand : EditorCommand
{
    /// <summary>
    /// Culture for numbers shown to the user, such as scale labels, notes and the final report;
    /// option values and handles use the invariant culture instead.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture =
        System.Globalization.CultureInfo.GetCultureInfo(StringTable.GetString1097());

    /// <summary>
    /// Fixed choices offered in the dialog for the profile scale, the section scale and the
    /// vertical exaggeration; each value becomes an option key formatted with the invariant
    /// culture.
    /// </summary>
    private static readonly int[] ProfileScales = [100, 200, 250, 500, 750, 1000, 2000, 2500, 5000];
    private static readonly int[] SectionScales = [100, 200, 250, 500, 1000];
    private static readonly double[] Exaggerations = [1, 2, 5, 10, 20, 50];

    /// <summary>
    /// Gives a scale denominator a prefix and a culture-formatted number, so the label shown for an
    /// option and the text in the note match.
    /// </summary>
    private static string FormatScale(int n)
    {
        return StringTable.GetString1196()
            + n.ToString(
                StringTable.GetString4450(),
                Culture);
    }

    /// <summary>
    /// Estimates how many sheets a drawn length needs, using 1000 mm per metre. Example: length 500
    /// and scale 1000 give 500*1000/1000 = 500; with sheetSize 420 the usable length is 360, so
    /// Ceiling(500/360) = 2 sheets. A scale of 0 is divided as 1, the margin never leaves less than
    /// 50, and a zero length still counts as one sheet.
    /// </summary>
    private static string SheetCountText(double length, int scale, double sheetSize)
    {
        const double mmPerMeter = 1000;

        var drawnLength = length
            * mmPerMeter
            / System.Math.Max(scale, 1);
        var usableLength = System.Math.Max(sheetSize - 60, 50);

        var sheets = (int)System.Math.Max(
            1,
            System.Math.Ceiling(drawnLength / usableLength));

        // A single sheet gets its own fixed text; any other count is put between two text parts.
        return sheets == 1
            ? StringTable.GetString9134()
            : StringTable.GetString9133()
                + sheets
                + StringTable.GetString7343();
    }

    /// <summary>
    /// The dialog for the profile, plan and section options. Its preview
    /// redraws from the current values of the chosen surfaces.
    /// </summary>
    private static FormRequest BuildForm(
        double startStation,
        IReadOnlyList<string> surfaceNames,
        IReadOnlyList<(
            string Name,
            IReadOnlyList<ProfileSample> Samples)> profiles,
        System.Func<double, int> spacingToCount,
        double sheetHeight)
    {
        // Resolves the profile scale the dialog currently implies. A typed positive integer is
        // used as it stands. Empty text, the auto option's key or text that does not parse falls
        // back to spacingToCount, which gives the fitted scale for the current exaggeration (10
        // when it is unset).
        int ReadSpacing(FormValues v)
        {
            var typed = v.Text(StringTable.GetString1194());
            return typed is { Length: > 0 }
                && typed != StringTable.GetString2413()
                && int.TryParse(
                    typed,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var parsed)
                && parsed > 0
                    ? parsed
                    : spacingToCount(v.Number(
                        StringTable.GetString9161(),
                        10));
        }

        // Builds the note shown under the scale field. It divides the scale by the exaggeration to
        // get the second figure, for example 1000 / 10 = 100. The exaggeration is clamped to at
        // least 0.01 so the division cannot be by zero.
        string BuildNote(FormValues v)
        {
            var scale = ReadSpacing(v);
            var vx = System.Math.Max(
                v.Number(
                    StringTable.GetString9161(),
                    10),
                0.01);
            return
                StringTable.GetString9158() +
                FormatScale(scale) +
                StringTable.GetString9159() +
                (scale / vx).ToString(StringTable.GetString3397(),
                    Culture) + StringTable.GetString9160() +
                SheetCountText(startStation, scale, sheetHeight) + StringTable.GetString165();
        }

        // Draws the preview from profiles that were sampled once before the dialog opened, so
        // changing options never resamples the terrain. With only one surface the selection field
        // does not exist, so every name is used.
        byte[] RenderPicture(FormValues v, FormPictureSpace space)
        {
            IReadOnlyList<string> selectedNames = surfaceNames.Count > 1
                ? v.List(StringTable.GetString4527())
                : surfaceNames;
            // Keeps the profiles whose names were selected, comparing without regard to case, and
            // orders them by where each name sits in the selection list.
            var shown = profiles
                .Where(p => selectedNames.Contains(
                    p.Name,
                    System.StringComparer.OrdinalIgnoreCase))
                .OrderBy(profile => selectedNames
                    .ToList()
                    .FindIndex(n => string.Equals(
                        n,
                        profile.Name,
                        System.StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Passes the current values for sections, interval, exaggeration and scale to the
            // renderer, along with the same sheet-count text the note uses.
            var scale = ReadSpacing(v);
            return AreaTracing.ProfileRenderer.RenderProfileChart(
                space,
                shown,
                startStation,
                v.Check(StringTable.GetString9139()),
                v.Number(StringTable.GetString9143(), 20),
                v.Number(StringTable.GetString9161(), 10),
                scale,
                SheetCountText(startStation, scale, sheetHeight));
        }

        // Updates only the note on the scale field, and only when the scale or exaggeration field
        // changed. Any other field returns an empty update list.
        IReadOnlyList<FormUpdate> RefreshFields(FormValues v, string field)
        {
            if (field != StringTable.GetString1194()
                && field != StringTable.GetString9161())
            {
                return [];
            }

            return
            [
                new FormUpdate(StringTable.GetString1194())
                {
                    Note = BuildNote(v)
                }
            ];
        }

        // Returns an error text, or null when the form may be accepted. At least one of profile or
        // sections must be checked, so a plan view alone is refused. When several surfaces exist,
        // at least one must be selected.
        string ValidateForm(FormValues v)
        {
            if (!v.Check(StringTable.GetString3027())
                && !v.Check(StringTable.GetString9139()))
            {
                return StringTable.GetString15960();
            }

            return surfaceNames.Count > 1
                && v.List(StringTable.GetString4527()).Count == 0
                    ? StringTable.GetString15959()
                    : null;
        }

        var fields = new List<FormField>
        {
            new FormField
            {
                // Read-only line that shows the axis length twice, as a plain number with two
                // decimals and as a station label.
                Key = StringTable.GetString2903(),
                Label =
                    StringTable.GetString9135(),
                Kind = FormFieldKind.Info,
                Value =
                    TerrainPick.FormatNumber(startStation, 2)
                    + StringTable.GetString9136()
                    + Stationing.Format(startStation, StationFormat.Label, 2)
                    + StringTable.GetString922()
            },
            new FormField
            {
                Key = StringTable.GetString3027(),
                Label = StringTable.GetString9137(),
                Kind = FormFieldKind.Check,
                Value = StringTable.GetString3888(),
                Section = StringTable.GetString9138()
            },
            new FormField
            {
                Key = StringTable.GetString9139(),
                Label = StringTable.GetString9140(),
                Kind = FormFieldKind.Check,
                Value = StringTable.GetString3888(),
                Section = StringTable.GetString9138()
            },
            new FormField
            {
                Key = StringTable.GetString9141(),
                Label = StringTable.GetString9142(),
                Kind = FormFieldKind.Check,
                Value = StringTable.GetString3888(),
                Section = StringTable.GetString9138()
            },
            new FormField
            {
                Key = StringTable.GetString9143(),
                Label = StringTable.GetString9144(),
                Kind = FormFieldKind.Number,
                Value = StringTable.GetString8402(),
                Unit = StringTable.GetString64(),
                Minimum = 0.1,
                Maximum = 10000,
                Step = 5,
                Section = StringTable.GetString9145(),
                EnabledBy = StringTable.GetString9146(),
                Tip = StringTable.GetString9147()
            },
            new FormField
            {
                Key = StringTable.GetString1638(),
                Label = StringTable.GetString9148(),
                Kind = FormFieldKind.Number,
                Value = StringTable.GetString8402(),
                Unit = StringTable.GetString64(),
                Minimum = 0.1,
                Maximum = 10000,
                Step = 5,
                Section = StringTable.GetString9145(),
                EnabledBy = StringTable.GetString9146(),
                Tip = StringTable.GetString9149()
            },
        };

        // Shown only when more than one surface exists.
        if (surfaceNames.Count > 1)
        {
            // Starts with every surface name selected, one name per line, in the
            // main-surface-first order that RunAsync built.
            fields.Add(new FormField
            {
                Key = StringTable.GetString4527(),
                Label =
                    StringTable.GetString9150(),
                Kind = FormFieldKind.Choice,
                Value =
                    string.Join(
                        '\n',
                        surfaceNames),
                Options = [.. surfaceNames.Select(n => new FormOption(n, n))],
                Section = StringTable.GetString9151(),
                Tip = StringTable.GetString9152()
            });
        }

        // Fitted scale at the default exaggeration of 10. It labels the auto option, and the
        // initial note divides it by 10d so the note matches what BuildNote produces before any
        // change.
        var autoScale = spacingToCount(10);
        fields.Add(new FormField
        {
            Key = StringTable.GetString1194(),
            Label =
                StringTable.GetString9153(),
            Kind = FormFieldKind.Choice,
            Value = StringTable.GetString2413(),
            Section = StringTable.GetString9154(),
            EnabledBy = StringTable.GetString9155(),
            Width = 220,
            Options =
            [
                new FormOption(
                    StringTable.GetString2413(), StringTable.GetString9156() + FormatScale(
                        autoScale)
                    + StringTable.GetString922()),
                ..ProfileScales.Select(n =>
                    new FormOption(
                        n.ToString(
                            System.Globalization.CultureInfo.InvariantCulture),
                        FormatScale(
                            n)))
            ],
            Tip = StringTable.GetString9157(),
            Note = StringTable.GetString9158()
                + FormatScale(autoScale)
                + StringTable.GetString9159()
                + (autoScale / 10d).ToString(StringTable.GetString3397(), Culture)
                + StringTable.GetString9160()
                + SheetCountText(
                    startStation,
                    autoScale,
                    sheetHeight)
                + StringTable.GetString165()
        });
        // Option keys are the exaggeration values in invariant form. The labels for 1 and 10 have
        // dedicated texts, and every other value gets a culture-formatted number followed by a
        // suffix.
        fields.Add(new FormField
        {
            Key = StringTable.GetString9161(),
            Label =
                StringTable.GetString9162(),
            Kind = FormFieldKind.Choice,
            Value = StringTable.GetString8920(),
            Section = StringTable.GetString9154(),
            EnabledBy = StringTable.GetString9155(),
            Width = 220,
            Options =
            [
                ..Exaggerations.Select(x => new FormOption(
                    x.ToString(
                        StringTable.GetString1094(),
                        System.Globalization.CultureInfo.InvariantCulture),
                    x == 1
                        ? StringTable.GetString15958()
                        : x == 10
                            ? StringTable.GetString15957()
                            : x.ToString(
                                StringTable.GetString1094(),
                                Culture)
                                + StringTable.GetString1175()))
            ],
            Tip = StringTable.GetString9163()
        });
        // The auto option has no numeric key. RunAsync casts the value it reads here to int and
        // treats anything that is not positive as "fit the section scale".
        fields.Add(new FormField
        {
            Key = StringTable.GetString9164(),
            Label =
                StringTable.GetString9165(),
            Kind = FormFieldKind.Choice,
            Value =
                StringTable.GetString2413(),
            Section = StringTable.GetString9154(),
            EnabledBy = StringTable.GetString9146(),
            Width = 220,
            Options =
            [
                new FormOption(
                    StringTable.GetString2413(),
                    StringTable.GetString9166()),
                ..SectionScales.Select(n => new FormOption(
                    n.ToString(
                        System.Globalization.CultureInfo.InvariantCulture),
                    FormatScale(n)))
            ],
            Tip = StringTable.GetString9167()
        });
        // Two station formats are offered. RunAsync maps one option key to StationFormat.Plus and
        // every other value to StationFormat.Label.
        fields.Add(new FormField
        {
            Key = StringTable.GetString9168(),
            Label =
                StringTable.GetString9169(),
            Kind = FormFieldKind.Choice,
            Value = StringTable.GetString8402(),
            Section = StringTable.GetString9154(),
            Width = 220,
            Options =
            [
                new FormOption(
                    StringTable.GetString8402(),
                    StringTable.GetString9170()),
                new FormOption(
                    StringTable.GetString9171(),
                    StringTable.GetString9172())
            ],
            Tip = StringTable.GetString9173()
        });

        // Wires the local functions into the request: Picture draws the preview, Refresh rewrites
        // the note and Validate blocks acceptance.
        return new FormRequest
        {
            Name = StringTable.GetString9174(),
            Title = StringTable.GetString9175(),
            HelpCommand = StringTable.GetString9130(),
            AcceptLabel = StringTable.GetString9176(),
            Width = 860,
            PictureWidth = 400,
            Picture = RenderPicture,
            Refresh = RefreshFields,
            Intro = StringTable.GetString9177(),
            Fields = fields,
            Validate = ValidateForm
        };
    }

    public override async System.Threading.Tasks.Task RunAsync(
        JalteTia.Editor.EditorSession s)
    {
        // The reactor is ensured before the surfaces are enumerated.
        TerrainSurfaces.EnsureReactor();
        var document = s.Document;
        var all = TerrainSurfaces.All(document).ToList();
        if (all.Count == 0)
        {
            // With no surfaces there is nothing to profile, so the command writes a message and
            // stops before asking for an axis.
            s.WriteLine(StringTable.GetString4508());
            return;
        }

        // Defaults to the sheet's main surface.
        var surface = TerrainSheet.Main(document)
            ?? all[0];
        // The axis is asked for against the model of the chosen surface's insert. A null result
        // means the user cancelled.
        var axis = await TerrainAxis
            .AskAsync(s, TerrainSurfaces.Model(document,
                    surface.Insert)
                .Model, false);
        if (axis == null)
        {
            return;
        }

        // The main surface first, the others in their own order.
        var names = all.Select(l => l.Name)
            .OrderBy(n => !string.Equals(n, surface.Name, System.StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ToList();
        // Defaults used as they stand when no form can be shown: all three views are drawn with
        // interval and offset 20, exaggeration 10 and fitted scales.
        var drawProfile = true;
        var drawSections = true;
        var drawPlan = true;
        var interval = 20d;
        var offset = 20d;
        var exaggeration = 10d;
        var profileScale = 0;           // 0 = fit
        var sectionScale = 0;           // 0 = fit
        var format = StationFormat.Label;

        if (TerrainForms.Available(s))
        {
            // A newly picked axis is built from its points, while an existing entity supplies its
            // own alignment.
            var alignment = axis.Existing == null
                ? new Alignment([.. axis.Points.Select(p => (p.X, p.Y))])
                : TerrainProfiles.AlignmentOf(axis.Existing);
            // Used only for fitting scales while the dialog is open; its Alignment is empty
            // because the axis line does not exist yet.
            var viewDefinition = new TerrainViewDefinition
            {
                Kind = StringTable.GetString3027(),
                Alignment = string.Empty,
                Surfaces = names
            };
            // Memoises fitted scales by exaggeration. The preview and the note call spacingToCount
            // on each redraw, and fitting repeats the profile computation.
            var scaleCache = new Dictionary<double, int>();
            var values = await s.Ui.ShowFormAsync(
                BuildForm(axis.Length, names,
                    TerrainProfiles.Profiles(document, alignment, names),
                    ratio => scaleCache.TryGetValue(ratio, out var cached)
                        ? cached
                        : scaleCache[ratio] = TerrainProfiles.FitProfileScale(
                            document,
                            viewDefinition with { Exaggeration = ratio },
                            alignment),
                    TerrainProfiles.SheetArea(document).Item1));
            // A null result means the dialog was cancelled, so nothing is drawn.
            if (values == null)
            {
                return;
            }

            drawProfile = values.Check(StringTable.GetString3027());
            drawSections = values.Check(StringTable.GetString9139());
            drawPlan = values.Check(StringTable.GetString9141());
            interval = values.Number(StringTable.GetString9143(), 20);
            offset = values.Number(StringTable.GetString1638(), 20);
            exaggeration = values.Number(StringTable.GetString9161(), 10);
            // Scale fields are read as numbers with 0 as the fallback and cast to int; 0 later
            // means "fit".
            profileScale = (int)values.Number(StringTable.GetString1194(), 0);
            sectionScale = (int)values.Number(StringTable.GetString9164(), 0);
            format = values.Text(StringTable.GetString9168()) == StringTable.GetString9171()
                ? StationFormat.Plus
                : StationFormat.Label;
            if (names.Count > 1)
            {
                // The selection replaces the names, in the order the list returns them, only when
                // a selection field existed.
                names = values.List(StringTable.GetString4527()).ToList();
            }
        }

        var created = new List<Insert>();
        using (var tr = s.StartTransaction(StringTable.GetString9175()))
        {
            // The axis line is ensured inside the transaction. Its handle, formatted as text, ties
            // the view definitions to it.
            var axisLine = TerrainAxis.Ensure(s, tr, axis);
            var axisHandle = ((Entity)axisLine).Handle.ToString(StringTable.GetString923(), System.Globalization.CultureInfo.InvariantCulture);
            var view = new TerrainViewDefinition
            {
                Kind = StringTable.GetString3027(),
                Alignment = axisHandle,
                Surfaces = names,
                Exaggeration = exaggeration,
                Format = format
            };
            var alignment = TerrainProfiles.AlignmentOf(axisLine);

            // The new views go east of everything already in the drawing.
            var extents = document.ComputeExtents(new GeometryContext(document, s.TextMeasurer), null);
            double xMin, xMax, yMin, yMax;
            if (!extents.IsEmpty)
            {
                xMin = extents.Min.X;
                xMax = extents.Max.X;
                yMin = extents.Min.Y;
                yMax = extents.Max.Y;
            }
            else
            {
                xMin = 0;
                xMax = 0;
                yMin = 0;
                yMax = 0;
            }

            // The profile scale is settled first because TextHeight depends on the view, and the
            // text height in turn places every view.
            view = view with
            {
                SheetScale = profileScale > 0
                    ? profileScale
                    : TerrainProfiles.FitProfileScale(document, view, alignment)
            };
            var textH = TerrainProfiles.TextHeight(document, view);
            // Places the new views right of the existing drawing by at least 40 text heights or
            // 10% of its width. Example: xMin 0, xMax 1000 and textH 2.5 give max(100, 100) = 100,
            // so planX = 1100.
            var planX = xMax + System.Math.Max(textH * 40, (xMax - xMin) * 0.1);

            if (drawPlan)
            {
                // The plan view carries no surfaces. It takes the section kind as its Method only
                // when sections are drawn, and its scale comes from the larger side of the
                // existing extents.
                created.Add(await TerrainProfiles.CreateAsync(s, tr, view with
                    {
                        Kind = StringTable.GetString9141(),
                        Surfaces = [],
                        Method = drawSections
                            ? StringTable.GetString9139()
                            : string.Empty,
                        Interval = interval,
                        Left = offset,
                        Right = offset,
                        SheetScale = TerrainProfiles.PlanScale(
                            document,
                            System.Math.Max(
                                xMax - xMin,
                                yMax - yMin))
                    },
                    StringTable.GetString15961(),
                    null));
            }

            if (drawProfile)
            {
                // The profile is offset from planX by 26 text heights and raised 36 text heights
                // above the bottom of the old extents.
                created.Add(await TerrainProfiles.CreateAsync(s, tr, view with
                    {
                        OriginX = planX + textH * 26,
                        OriginY = yMin + textH * 36
                    },
                    StringTable.GetString15962(),
                    null));
            }

            if (drawSections)
            {
                // Sections always use exaggeration 1. SheetScale starts at 0 so that
                // FitSectionScale sees an unscaled view.
                var sectionView = view with
                {
                    Kind = StringTable.GetString9139(),
                    Exaggeration = 1,
                    Interval = interval,
                    Left = offset,
                    Right = offset,
                    SheetScale = 0
                };
                sectionView = sectionView with
                {
                    SheetScale = sectionScale > 0
                        ? sectionScale
                        : TerrainProfiles.FitSectionScale(document, sectionView, alignment)
                };
                // Columns are fitted only after the scale is settled, against the sheet area's
                // first size less 12, because the number of columns depends on the scale.
                sectionView = sectionView with
                {
                    Columns = TerrainProfiles.FitColumns(
                        document,
                        sectionView,
                        TerrainProfiles.SheetArea(document).Item1 - 12)
                };
                // Sections go below the profile when it is drawn; otherwise they start at the top
                // of the old extents.
                created.Add(await TerrainProfiles.CreateAsync(s, tr, sectionView with
                    {
                        OriginX = planX,
                        OriginY = drawProfile
                            ? yMin - textH * 12
                            : yMax
                    },
                    StringTable.GetString15963(),
                    null));
            }

            // All views are committed together; leaving the block without a commit discards them.
            tr.Commit();
        }

        // The plan view, when made, is the first entry, so it is skipped and the zoom frames only
        // the profile and sections. If only a plan was drawn, the list is empty and the zoom does
        // not happen.
        var shown = created.Skip(drawPlan ? 1 : 0).ToList();
        var extentsAll = document.ComputeExtents(shown, new GeometryContext(document, s.TextMeasurer));
        if (!extentsAll.IsEmpty)
        {
            // The padding is 4% of the larger side, for example 20 on a 500 by 200 box.
            var pad = System.Math.Max(
                extentsAll.Max.X
                    - extentsAll.Min.X,
                extentsAll.Max.Y
                    - extentsAll.Min.Y)
                * 0.04;
            s.Ui.ZoomTo(
                extentsAll.Min.X
                    - pad,
                extentsAll.Min.Y
                    - pad,
                extentsAll.Max.X
                    + pad,
                extentsAll.Max.Y
                    + pad);
        }

        // The message picks its text from the profile and section flags. Form validation keeps at
        // least one of them set, and the default path sets both.
        var made = drawProfile && drawSections
            ? StringTable.GetString15966()
            : drawProfile ? StringTable.GetString15965() : StringTable.GetString15964();
        s.WriteLine(made
                    + StringTable.GetString15967()
                    + axis.Length.ToString(StringTable.GetString5856(), Culture)
                    + StringTable.GetString15968()
                    + Stationing.Format(axis.Length, StationFormat.Label, 2)
                    + StringTable.GetString15969());
        // The closing hint differs depending on whether the document already has view pages.
        s.WriteLine(
            TerrainSheet.ViewPages(document).Count > 0
                ? StringTable.GetString15971()
                : StringTable.GetString15970());
    }

    public override string Name => StringTable.GetString9129();

    public override string LocalName => StringTable.GetString9130();

    /// <summary>
    /// The command answers to one extra alias in addition to Name and LocalName.
    /// </summary>
    public override IReadOnlyList<string> Aliases => [StringTable.GetString9131()];

    public override string Description => StringTable.GetString9132();
}
