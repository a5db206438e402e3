/*
 * Builds the form descriptions for the LOTEAMENTO flow and turns what the user enters back into
 * tool arguments. The parameter screen is seeded from values stored in the document, and ArgsFrom
 * reads its fields back into a JsonObject. TraceConfirm and StartArgs show the traced area and
 * build the payload that starts the run. Studio wires one shared LoteamentoStudio into the
 * Refresh, Recalculate, picture and Validate callbacks, so every edit updates that object and a
 * status line is sent back. The static Dimension and Tables toggles set the studio's initial
 * checkbox values, and numbers are parsed whether typed with '.' or ','.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using SkiaSharp;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>
/// The LOTEAMENTO forms: parameter screen, trace confirmation, the <c>LOTEAMENTOFORM</c>
/// studio and the exclusion-zone screen.
/// </summary>
public static class LoteamentoForms
{
    /// <summary>
    /// The pt-BR culture formats option summaries and validation messages, so those show comma
    /// decimals. It is also the second parser tried by Num and ZoneWidth. Field values written by
    /// Fmt use the invariant culture instead.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Whether the studio's dimension toggle is on.</summary>
    public static bool Dimension { get; set; } = true;

    /// <summary>Whether the studio's table toggle is on.</summary>
    public static bool Tables { get; set; } = true;

    /// <summary>Whether the callback frontend can host the reusable visual settings screen.</summary>
    public static bool Available(EditorSession s) => s.Ui.HasFormDialog;

    /// <summary>The parameter screen of a LOTEAMENTO start.</summary>
    public static FormRequest Params(Core.Model.Document d)
    {
        // Lot parameters stored in the document seed the screen. When none are stored, each field
        // below falls back to its literal default, such as 10 for the minimum front and 200 for
        // the minimum area.
        Subdivision2.PlanningParameters? preset = Subdivision2.BlockSubdivisionTool.ReadLotParameters(d);
        // A numeric attribute read separately from the preset seeds only the avenue-every field.
        // It is written with 0 decimals, and 2000 is used when the document has none.
        double? area = Subdivision2.BlockSubdivisionTool.ReadNumericAttribute(d);
        // Name identifies which screen the values came from, and the field keys below are the keys
        // ArgsFrom reads back.
        return new FormRequest
        {
            Name = nameof(Params),
            Title = L.Loteamento_title,
            HelpCommand = cmdNames.LOTEAMENTO,
            AcceptLabel = L.btnAccept,
            Intro = L.Loteamento_intro,
            Width = 520,
            LabelWidth = 110,
            RowSpacing = 4,
            Fields =
            [
                new FormField
                {
                    // The preset choice keeps the stored preset when there is one, otherwise it
                    // selects the city option.
                    Key = kloteamento.Preset,
                    Label = L.Loteamento_preset_label,
                    Kind = FormFieldKind.Choice,
                    Value = preset?.Preset ?? kloteamento.city,
                    Options =
                    [
                        new FormOption(kloteamento.municipal, L.Loteamento_preset_municipal),
                        new FormOption(kloteamento.city, L.Loteamento_preset_city)
                    ]
                },
                new FormField
                {
                    Key = kloteamento.Municipality,
                    Label = L.Loteamento_municipality_label,
                    Kind = FormFieldKind.Text,
                    Value = preset?.Municipality ?? string.Empty
                },
                new FormField
                {
                    Key = kloteamento.ParamFrontMin,
                    Label = L.Loteamento_frontMin_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(preset?.FrontMin ?? 10)
                },
                new FormField
                {
                    Key = kloteamento.ParamAreaMin,
                    Label = L.Loteamento_areaMin_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(preset?.AreaMin ?? 200)
                },
                new FormField
                {
                    Key = kloteamento.ParamDepth,
                    Label = L.Loteamento_depth_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(preset?.Depth ?? 25)
                },
                new FormField
                {
                    Key = kloteamento.ParamStreetWidth,
                    Label = L.Loteamento_streetWidth_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(preset?.StreetWidth ?? 12)
                },
                new FormField
                {
                    Key = kloteamento.ParamBlockLength,
                    Label = L.Loteamento_blockLen_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(preset?.BlockLength ?? 200)
                },
                new FormField
                {
                    Key = kloteamento.ParamSidewalk,
                    Label = L.Loteamento_sidewalk_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(preset?.Sidewalk ?? 0),
                    Tip = L.Loteamento_sidewalk_tip
                },
                new FormField
                {
                    Key = L.Loteamento_corner_label,
                    Label = L.Loteamento_corner_prompt,
                    Kind = FormFieldKind.Choice,
                    Value = preset?.CornerStyle ?? L.Keyword_Sair,
                    Options =
                    [
                        new FormOption(L.Keyword_Sair, L.Loteamento_corner_sharpKw),
                        new FormOption(L.Loteamento_corner_roundingKw, L.Loteamento_corner_roundingDesc)
                    ]
                },
                new FormField
                {
                    Key = kloteamento.ParamCornerRadius,
                    Label = L.Loteamento_radius_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(preset?.CornerRadius ?? 5),
                    Tip = L.Loteamento_radius_tip
                },
                new FormField
                {
                    Key = kloteamento.ParamGreen,
                    Label = L.Loteamento_green_minPct_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(preset?.GreenMinPct ?? 10)
                },
                new FormField
                {
                    Key = kloteamento.ParamInstitutionalMinPct,
                    Label = L.Loteamento_inst_minPct_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(preset?.InstitutionalMinPct ?? 5)
                },
                new FormField
                {
                    Key = kloteamento.ParamAvenueEvery,
                    Label = L.Loteamento_avenueEvery_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(area ?? 2000, 0)
                }
            ]
        };
    }

    /// <summary>The LOTEAMENTO start arguments read from the parameter screen.</summary>
    public static JsonObject ArgsFrom(FormValues v) => new()
    {
        [kloteamento.Preset] = v.Text(kloteamento.Preset),
        [kloteamento.ArgMunicipality] = v.Text(kloteamento.Municipality),
        [kloteamento.ArgFrontMin] = Num(v, kloteamento.ParamFrontMin),
        [kloteamento.ArgAreaMin] = Num(v, kloteamento.ParamAreaMin),
        [kloteamento.ArgDepth] = Num(v, kloteamento.ParamDepth),
        [kloteamento.ArgStreetWidth] = Num(v, kloteamento.ParamStreetWidth),
        [kloteamento.ArgBlockLength] = Num(v, kloteamento.ParamBlockLength),
        [kloteamento.ArgCornerRadius] = Num(v, kloteamento.ParamCornerRadius),
        [kloteamento.ParamCornerStyle] = v.Text(L.Loteamento_corner_label) == L.Loteamento_corner_roundingKw
            ? L.Loteamento_corner_roundingKw
            : L.Keyword_Sair,
        [kloteamento.ArgSidewalk] = Num(v, kloteamento.ParamSidewalk),
        [kloteamento.ParamGreenMinPct] = Num(v, kloteamento.ParamGreen),
        [kloteamento.ArgInstitutionalMinPct] = Num(v, kloteamento.ParamInstitutionalMinPct),
        [kloteamento.ArgAvenueEvery] = Num(v, kloteamento.ParamAvenueEvery)
    };

    /// <summary>The "is this my area?" confirmation: the traced Gleba as a picture, the
    /// detected axes and quadras as counts, and the width of the streets between them.</summary>
    public static FormRequest TraceConfirm(
        Core.Model.Document d, Polyline gleba, int axisCount, int quadraCount,
        IReadOnlyList<(IReadOnlyList<Vector3d> Corridor, bool Clipped)> axes,
        IReadOnlyList<IReadOnlyList<Vector3d>> quadras, double streetWidth)
    {
        // The intro text depends on axisCount. With axisCount 3 and lists of 5 axes and 12
        // quadras, the full text gets 3, 5 and 12. With axisCount 0, the preview text gets only 5
        // and 12.
        return new FormRequest
        {
            Name = nameof(TraceConfirm),
            Title = L.Loteamento_trace_confirm_title,
            HelpCommand = cmdNames.LOTEAMENTOTRACE,
            AcceptLabel = L.btnAccept,
            Intro = axisCount > 0
                ? string.Format(L.Loteamento_trace_confirm_intro_full,
                    axisCount, axes.Count, quadras.Count)
                : string.Format(L.Loteamento_trace_confirm_intro_preview,
                    axes.Count, quadras.Count),
            Width = 980,
            PictureWidth = 480,
            PictureZoom = true,
            PictureHint = L.Loteamento_trace_confirm_picture_hint,
            Fields =
            [
                new FormField
                {
                    // This info field repeats the counts and writes the street width with the
                    // invariant "0.##" pattern, so 12 shows as "12" and 12.5 as "12.5". The
                    // numbered-quadras suffix is appended only when quadraCount is above zero.
                    Key = kform.Picture,
                    Label = "",
                    Kind = FormFieldKind.Info,
                    Value = string.Format(L.Loteamento_trace_confirm_picture,
                        axes.Count, quadras.Count,
                        streetWidth.ToString("0.##", CultureInfo.InvariantCulture))
                        + (quadraCount > 0
                            ? string.Format(L.Loteamento_trace_confirm_picture_numbered, quadraCount)
                            : "")
                }
            ],
            Picture = (v, space) =>
            {
                /// <summary>Preview theme from the live UI palette.</summary>
                ReurbPreviewTheme Theme() =>
                    new(new SKColor(space.Paper), new SKColor(space.Ink), new SKColor(space.Dim), new SKColor(space.Warn), space.Dark);

                // The picture is redrawn on each call at the current pixel size, scale and view.
                // The theme is rebuilt from the live palette every time, so a palette change shows
                // on the next draw.
                return LoteamentoTracePreview.Png(
                    d, gleba, axes, quadras, streetWidth, (float)space.Width, (float)space.Height,
                    Theme(), (float)space.Scale, space.View);
            }
        };
    }

    /// <summary>The confirmation's start payload; protections are added only for large glebas.</summary>
    public static JsonObject StartArgs(string gleba, double glebaArea)
    {
        // The payload always carries the gleba and a balance block with the ideal mode, a street
        // width of 12 and framing allowed. Nothing from the parameter screen is read here.
        JsonObject args = new()
        {
            [kloteamento.ParamGleba] = gleba,
            [kloteamento.ParamBalance] = new JsonObject
            {
                [kloteamento.Per] = L.Loteamento_studio_mode_ideal,
                [kloteamento.BalanceStreetWidth] = 12,
                [kloteamento.ParamAllowFraming] = true
            }
        };
        // Protections are added only from an area of 100,000 upward. At 99,999 the payload has no
        // protections key at all.
        if (glebaArea >= 100_000)
        {
            // The width is 25 at 200,000 and above, and 20 in between. For example, 150,000 gives
            // 20 and 250,000 gives 25. The other two entries are the same at every size.
            args[kloteamento.ParamProtections] = new JsonObject
            {
                [kloteamento.ParamWidth] = glebaArea >= 200_000 ? 25 : 20,
                [kloteamento.Width] = 4,
                [kloteamento.Max] = L.Loteamento_area_max
            };
        }
        // The caller receives a fresh object on each call, so changing it does not affect later
        // payloads.
        return args;
    }

    /// <summary>One option's summary: lots, quadras, average lot and the area shares.</summary>
    public static string OptionLine(LoteamentoOption o) =>
        $"{o.Lots}{L.Loteamento_option_lots}{o.Quadras}{L.Loteamento_option_quadras}"
        + $"{o.AverageLot.ToString(kloteamento.AreaFormat, Inv)}{L.Loteamento_option_average}"
        + $"{o.LotsPct.ToString(kloteamento.PctFormat, Inv)}{L.Loteamento_option_lotsPct}"
        + $"{o.GreenPct.ToString(kloteamento.PctFormat, Inv)}{L.Loteamento_option_greenPct}"
        + $"{o.InstitutionalPct.ToString(kloteamento.PctFormat, Inv)}{L.Loteamento_option_instPct}"
        + $"{o.RoadPct.ToString(kloteamento.PctFormat, Inv)}{L.Loteamento_option_end}";

    /// <summary>The consolidated <c>LOTEAMENTOFORM</c> studio: option list, rules, a live
    /// measured preview and picture editing.</summary>
    public static FormRequest Studio(LoteamentoStudio studio, string recommended, string title,
        Func<LoteamentoOption, JsonObject, Task<LoteamentoOption>> measure)
    {
        // The recommended option becomes current before anything else runs. Warm, Point, Line and
        // the picture all act on the current option, and every call to Studio resets the selection
        // this way.
        studio.Current = recommended;
        // The rules and layout are read once here for the fields' initial values. AllUpdates reads
        // them from the studio again each time it runs.
        LoteamentoLotRules rules = studio.Rules;
        // This layout snapshot gives the infrastructure and protection fields their starting
        // values.
        LoteamentoLayoutRules layout = studio.Layout;
        // The first option's seed front is the lowest front Validate accepts, with 10 used when
        // that option has no seed. Indexing element 0 means the studio needs at least one option.
        // For example, with a minimum of 10, exact mode and a front of 9.5 fail, and so does a
        // shop front of 9.5. A front of 10 minus 1e-10 passes because of the 1e-9 margin.
        double frontMinimum = studio.Options[0].Seed?.Params.FrontMin ?? 10d;
        // Warming runs on the thread pool and its task is discarded. The form is never blocked by
        // it, and nothing here waits for it or sees its exceptions.
        void Warm() { _ = Task.Run(studio.Warm); }
        // Warming starts as soon as the studio form is built, before the user touches anything.
        Warm();

        // Line turns the studio's one-line status into an update of the option field's note, with
        // the warning flag the studio reports.
        IReadOnlyList<FormUpdate> Line()
        {
            (string note, bool warning) = studio.Line();
            // Status notes always go on the option field, so warnings from measuring, layout
            // problems and picture edits all appear in the same place.
            return [new FormUpdate(kloteamento.StudioOption) { Note = note, Warning = warning }];
        }

        // AllUpdates rewrites every editable field from the studio's current state. Option changes
        // and resets use it because the new option's rules may differ from what the form shows.
        IReadOnlyList<FormUpdate> AllUpdates()
        {
            // The rules are read again at call time rather than taken from the initial snapshot,
            // so values set by Reset or an option switch are what the form shows.
            LoteamentoLotRules current = studio.Rules;
            // The layout is likewise read at call time.
            LoteamentoLayoutRules layoutRules = studio.Layout;
            // Percentages are clamped at zero before display, so a negative stored share shows as
            // 0.00. The corner and green fields get raw choice keys rather than numbers.
            var updates = new List<FormUpdate>
            {
                new(kloteamento.ParamMode) { Value = current.Mode },
                new(kloteamento.ParamFrontMin) { Value = Fmt(current.Front, 2) },
                new(kloteamento.ParamAlign) { Value = FormField.Bool(current.Align) },
                new(kloteamento.ParamShopFront) { Value = Fmt(current.ShopFront, 2) },
                new(kloteamento.StudioShopSide) { Value = studio.Side },
                new(kloteamento.ParamDepth) { Value = Fmt(layoutRules.Depth, 2) },
                new(kloteamento.ParamStreetWidth) { Value = Fmt(layoutRules.StreetWidth, 2) },
                new(kloteamento.ParamSidewalk) { Value = Fmt(layoutRules.Sidewalk, 2) },
                new(kloteamento.ParamCornerRadius) { Value = layoutRules.Corner },
                new(kloteamento.StudioCornerSize) { Value = Fmt(layoutRules.CornerSize, 2) },
                new(kloteamento.ParamAvenue) { Value = FormField.Bool(layoutRules.Avenue) },
                new(kloteamento.ParamAvenueWidth) { Value = Fmt(layoutRules.AvenueWidth, 2) },
                new(kloteamento.ParamMedian) { Value = Fmt(layoutRules.Median, 2) },
                new(kloteamento.ParamGreen) { Value = layoutRules.Green },
                new(kloteamento.ParamGreenPct) { Value = Fmt(System.Math.Max(0, layoutRules.GreenPct), 2) },
                new(kloteamento.ParamInstPct) { Value = Fmt(System.Math.Max(0, layoutRules.InstitutionalPct), 2) }
            };
            // The status line goes last, so its note is set after the field values it describes.
            updates.AddRange(Line());
            // The returned list contains one update per field plus the status note.
            return updates;
        }

        // Converts a pixel position on the picture into world coordinates, with a hit tolerance of
        // four pixels expressed in meters. For example, at 0.5 meters per pixel the tolerance is 2
        // meters.
        LoteamentoStudio.Point Point(FormPictureSpace space, double x, double y)
        {
            // The mapping uses the current option's gleba, so clicks line up with the shape being
            // drawn. First throws if no option carries the current id.
            IReadOnlyList<Vector3d> gleba = studio.Options.First(o => o.Id == studio.Current).Shape.Gleba;
            // Both the position and the tolerance depend on the view, so zooming in shrinks the
            // tolerance in meters.
            return new LoteamentoStudio.Point(
                LoteamentoOptionsPreview.ToWorld(gleba, space.Width, space.Height, space.View, x, y),
                4 * LoteamentoOptionsPreview.MetersPerPixel(gleba, space.Width, space.Height, space.View));
        }

        // Rebuilds layout rules from the form with fallbacks of 12 for street width, 0 for
        // sidewalk, 5 for corner size, 25 for depth, 20 for avenue width and 4 for median. The two
        // percentages fall back to the studio's current values and are clamped at zero.
        LoteamentoLayoutRules Layout(FormValues v) =>
            new(v.Number(kloteamento.ParamStreetWidth, 12), v.Number(kloteamento.ParamSidewalk, 0),
                v.Text(kloteamento.ParamCornerRadius), v.Number(kloteamento.StudioCornerSize, 5),
                v.Number(kloteamento.ParamDepth, 25), v.Check(kloteamento.ParamAvenue),
                v.Number(kloteamento.ParamAvenueWidth, 20), v.Number(kloteamento.ParamMedian, 4),
                v.Text(kloteamento.ParamGreen))
            {
                GreenPct = System.Math.Max(0, v.Number(kloteamento.ParamGreenPct, studio.Layout.GreenPct)),
                InstitutionalPct = System.Math.Max(0, v.Number(kloteamento.ParamInstPct, studio.Layout.InstitutionalPct))
            };

        // Validate runs in three steps. A front below the minimum in exact mode fails first, then
        // a shop front below the minimum. Otherwise the result is whatever problem the rules read
        // from the form report.
        FormRequest request = new()
        {
            Name = nameof(Studio),
            Title = L.Loteamento_studio_title,
            HelpCommand = cmdNames.LOTEAMENTOFORM,
            AcceptLabel = L.Loteamento_form_launch,
            Intro = string.Format(L.Loteamento_studio_intro,
                studio.Options.Count, recommended),
            Width = 1220,
            PictureWidth = 660,
            Stretch = true,
            PictureZoom = true,
            PictureHint = L.Loteamento_studio_picture_hint,
            Fields =
            [
                new FormField
                {
                    // Each entry is labelled as the id, a separator and the title, and only the
                    // recommended option gets the extra suffix. The initial note is the studio's
                    // current status text.
                    Key = kloteamento.StudioOption,
                    Label = L.Loteamento_studio_option,
                    Kind = FormFieldKind.Choice,
                    Value = recommended,
                    Options = [.. studio.Options.Select(o => new FormOption(o.Id,
                        o.Id + L.Loteamento_studio_separator + o.Title + (o.Id == recommended ? L.Loteamento_studio_recommended_suffix : "")))],
                    Note = studio.Line().Text
                },
                new FormField
                {
                    Key = kloteamento.ParamMode,
                    Label = L.Loteamento_studio_mode,
                    Kind = FormFieldKind.Choice,
                    Value = rules.Mode,
                    Options =
                    [
                        new FormOption(L.Loteamento_studio_mode_ideal, L.Loteamento_studio_mode_ideal_help),
                        new FormOption(L.Loteamento_studio_mode_exact, L.Loteamento_studio_mode_exact_help),
                        new FormOption(L.Loteamento_studio_mode_smallest, L.Loteamento_studio_mode_smallest_help)
                    ],
                    Section = L.Loteamento_studio_section_shape
                },
                new FormField
                {
                    Key = kloteamento.ParamFrontMin,
                    Label = L.Loteamento_studio_front,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(rules.Front, 2),
                    EnabledBy = kloteamento.StudioModeExact,
                    Indent = true,
                    Section = L.Loteamento_studio_section_shape,
                    Tip = L.Loteamento_studio_front_tip
                },
                new FormField
                {
                    Key = kloteamento.ParamDepth,
                    Label = L.Loteamento_studio_block_depth,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(layout.Depth, 2),
                    Section = L.Loteamento_studio_section_shape,
                    Tip = L.Loteamento_studio_depth_tip
                },
                new FormField
                {
                    Key = kloteamento.ParamAlign,
                    Label = L.Loteamento_studio_align,
                    Kind = FormFieldKind.Check,
                    Value = FormField.Bool(rules.Align),
                    Section = L.Loteamento_studio_section_shape
                },
                new FormField
                {
                    Key = kloteamento.ParamStreetWidth,
                    Label = L.Loteamento_streetWidth_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(layout.StreetWidth, 2),
                    Section = L.Loteamento_studio_section_infrastructure,
                    Tip = L.Loteamento_studio_street_tip
                },
                new FormField
                {
                    Key = kloteamento.ParamSidewalk,
                    Label = L.Loteamento_sidewalk_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(layout.Sidewalk, 2),
                    Section = L.Loteamento_studio_section_infrastructure,
                    Tip = L.Loteamento_studio_sidewalk_tip
                },
                new FormField
                {
                    Key = kloteamento.ParamCornerRadius,
                    Label = L.Loteamento_corner_prompt,
                    Kind = FormFieldKind.Choice,
                    Value = layout.Corner,
                    Options =
                    [
                        new FormOption(L.Loteamento_studio_corner_leave, L.Loteamento_studio_corner_leave_help),
                        new FormOption(L.Loteamento_corner_roundingKw, L.Loteamento_corner_roundingDesc),
                        new FormOption(L.Keyword_Sair, L.Loteamento_corner_sharpKw)
                    ],
                    Section = L.Loteamento_studio_section_infrastructure
                },
                new FormField
                {
                    Key = kloteamento.StudioCornerSize,
                    Label = L.Loteamento_radius_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(layout.CornerSize, 2),
                    EnabledBy = kloteamento.StudioCornerRounded,
                    Indent = true,
                    Section = L.Loteamento_studio_section_infrastructure,
                    Tip = L.Loteamento_studio_corner_tip
                },
                new FormField
                {
                    Key = kloteamento.ParamAvenue,
                    Label = L.Loteamento_avenue_label,
                    Kind = FormFieldKind.Check,
                    Value = FormField.Bool(layout.Avenue),
                    Section = L.Loteamento_studio_section_infrastructure
                },
                new FormField
                {
                    Key = kloteamento.ParamAvenueWidth,
                    Label = L.Loteamento_width_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(layout.AvenueWidth, 2),
                    EnabledBy = kloteamento.StudioAvenueEnabled,
                    Indent = true,
                    Section = L.Loteamento_studio_section_infrastructure
                },
                new FormField
                {
                    Key = kloteamento.ParamMedian,
                    Label = L.Loteamento_median_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(layout.Median, 2),
                    EnabledBy = kloteamento.StudioAvenueEnabled,
                    Indent = true,
                    Section = L.Loteamento_studio_section_infrastructure
                },
                new FormField
                {
                    Key = kloteamento.ParamGreenPct,
                    Label = L.Loteamento_green_pct_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(System.Math.Max(0, layout.GreenPct), 2),
                    Minimum = 0,
                    Maximum = 50,
                    Step = 1,
                    Section = L.Loteamento_studio_section_protections,
                    Tip = L.Loteamento_studio_pct_tip
                },
                new FormField
                {
                    Key = kloteamento.ParamInstPct,
                    Label = L.Loteamento_inst_pct_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(System.Math.Max(0, layout.InstitutionalPct), 2),
                    Minimum = 0,
                    Maximum = 50,
                    Step = 1,
                    Section = L.Loteamento_studio_section_protections,
                    Tip = L.Loteamento_studio_inst_pct_tip
                },
                new FormField
                {
                    Key = kloteamento.ParamGreen,
                    Label = L.Loteamento_green_label,
                    Kind = FormFieldKind.Choice,
                    Value = layout.Green,
                    Options =
                    [
                        new FormOption(L.Loteamento_green_leftKw, L.Loteamento_studio_green_left_help),
                        new FormOption(kloteamento.Park, L.Loteamento_studio_green_park_help),
                        new FormOption(kloteamento.Square, L.Loteamento_studio_green_square_help),
                        new FormOption(kloteamento.Sports, L.Loteamento_studio_green_sports_help),
                        new FormOption(L.Loteamento_green_bufferKw, L.Loteamento_green_bufferDesc),
                        new FormOption(L.Loteamento_green_noneKw, L.Loteamento_studio_green_none_help)
                    ],
                    Section = L.Loteamento_studio_section_protections,
                    Tip = L.Loteamento_studio_green_tip
                },
                new FormField
                {
                    Key = kloteamento.StudioShopSide,
                    Label = L.Loteamento_studio_shop_side,
                    Kind = FormFieldKind.Choice,
                    Value = kloteamento.StudioShopSideDefault,
                    Options = [.. LoteamentoStudio.Sides.Select(s => new FormOption(s.Key, s.Title))],
                    Section = L.Loteamento_studio_section_protections,
                    Tip = L.Loteamento_studio_shop_side_tip
                },
                new FormField
                {
                    Key = kloteamento.ParamShopFront,
                    Label = L.Loteamento_shop_width_label,
                    Kind = FormFieldKind.Number,
                    Value = Fmt(rules.ShopFront, 2),
                    Indent = true,
                    Section = L.Loteamento_studio_section_protections
                },
                new FormField
                {
                    Key = kloteamento.StudioSidewalks,
                    Label = L.Loteamento_studio_sidewalks,
                    Kind = FormFieldKind.Choice,
                    Value = L.Loteamento_studio_sidewalks_visual,
                    Options =
                    [
                        new FormOption(L.Loteamento_studio_sidewalks_visual, L.Loteamento_studio_sidewalks_visual_help),
                        new FormOption(L.Loteamento_studio_sidewalks_master, L.Loteamento_studio_sidewalks_master_help),
                        new FormOption(kloteamento.StudioShopSide, L.Loteamento_studio_sidewalks_kerb_help),
                        new FormOption(kloteamento.ParamMode, L.Loteamento_studio_sidewalks_exact_help)
                    ],
                    Section = L.Loteamento_studio_section_display
                },
                new FormField
                {
                    Key = kloteamento.StudioReset,
                    Label = "",
                    Kind = FormFieldKind.Info,
                    Value = L.Loteamento_studio_dimension_help,
                    Inline = true,
                    Section = L.Loteamento_studio_section_display,
                    Tip = L.Loteamento_dim_fields_tip
                },
                new FormField
                {
                    Key = kloteamento.ParamDimension,
                    Label = L.Loteamento_toggle_dimension_label,
                    Kind = FormFieldKind.Check,
                    Value = FormField.Bool(Dimension),
                    Section = L.Loteamento_studio_section_plan,
                    Tip = L.Loteamento_toggle_dimension_help
                },
                new FormField
                {
                    Key = kloteamento.ParamTables,
                    Label = L.Loteamento_toggle_tables_label,
                    Kind = FormFieldKind.Check,
                    Value = FormField.Bool(Tables),
                    Section = L.Loteamento_studio_section_plan,
                    Tip = L.Loteamento_toggle_tables_help
                },
                new FormField
                {
                    Key = kloteamento.StudioTitle,
                    Label = L.Loteamento_title_label,
                    Kind = FormFieldKind.Text,
                    Value = title.Length > 0 ? title : cmdNames.LOTEAMENTOFORM,
                    EnabledBy = kloteamento.StudioTitleEnabled,
                    Indent = true,
                    Section = L.Loteamento_studio_section_plan
                }
            ],
            Refresh = (v, field) =>
            {
                // Refresh chooses its work by the changed field's key. The title, dimension and
                // table fields fall to the default case and produce no updates. The local
                // functions below are only called from this expression.
                return field switch
                {
                    kloteamento.StudioOption => Option(),
                    kloteamento.ParamMode or kloteamento.ParamFrontMin or kloteamento.ParamAlign or
                        kloteamento.ParamShopFront => Rules(),
                    kloteamento.ParamStreetWidth or kloteamento.ParamSidewalk or kloteamento.ParamCornerRadius or
                        kloteamento.StudioCornerSize or kloteamento.ParamDepth or kloteamento.ParamAvenue or
                        kloteamento.ParamAvenueWidth or kloteamento.ParamMedian or kloteamento.ParamGreen or
                        kloteamento.ParamGreenPct or kloteamento.ParamInstPct => LayoutChanged(),
                    kloteamento.StudioShopSide => Side(),
                    kloteamento.StudioSidewalks => Tool(),
                    kloteamento.StudioReset => Reset(),
                    _ => Array.Empty<FormUpdate>()
                };
                // Switching options changes the studio's selection, starts warming for it and
                // refreshes every field.
                IReadOnlyList<FormUpdate> Option()
                {
                    // The selected id becomes the studio's current option. Point and the picture
                    // then follow it.
                    studio.Current = v.Text(kloteamento.StudioOption);
                    // Warming restarts for the newly selected option.
                    Warm();
                    // All fields are refreshed rather than just the status, because each option
                    // may carry different rules.
                    return AllUpdates();
                }
                // Lot-rule fields push the rules read from the whole form into the studio and
                // return the new status.
                IReadOnlyList<FormUpdate> Rules()
                {
                    // All four rule fields are read together, so changing one never leaves the
                    // studio with the others stale.
                    studio.SetRules(ReadLotRules(v)); return Line();
                }

                // Layout edits are checked before they are applied. A layout with a problem is
                // never passed to the studio.
                IReadOnlyList<FormUpdate> LayoutChanged()
                {
                    // When the layout has a problem, the studio keeps its previous layout. The
                    // problem text is appended to the status after a separator and flagged as a
                    // warning.
                    string? problem = Layout(v).Problem(); if (problem is not null) return [new FormUpdate(kloteamento.StudioOption) { Note = studio.Line().Text + L.Semicolon_space + problem, Warning = true }];
                    // The layout is read from the form a second time here and then applied, after
                    // which the status line is returned.
                    studio.SetLayout(Layout(v)); return Line();
                }
                // The shop-side choice is passed straight to the studio.
                IReadOnlyList<FormUpdate> Side()
                {
                    // The studio takes the chosen side key, and the status line reflects it.
                    studio.SetSide(v.Text(kloteamento.StudioShopSide)); return Line();
                }

                // The sidewalks choice sets the studio's tool and touches no geometry.
                IReadOnlyList<FormUpdate> Tool()
                {
                    // Recalculate also skips this field, so changing the tool never triggers a
                    // measure.
                    studio.Tool = v.Text(kloteamento.StudioSidewalks); return Line();
                }
                // Reset restores the studio's defaults, rewarms it and rewrites every field.
                IReadOnlyList<FormUpdate> Reset()
                {
                    // Warming starts after the reset so it works on the restored state.
                    studio.Reset(); Warm(); return AllUpdates();
                }
            },
            Recalculate = async (v, field) =>
            {
                // Display-only fields never trigger a measure, and nothing runs when the studio
                // reports that no measure is needed.
                if (field is kloteamento.StudioTitle or kloteamento.StudioSidewalks or kloteamento.ParamDimension
                    or kloteamento.ParamTables
                    || !studio.NeedsMeasure)
                {
                    // The empty result tells the form there is nothing to change.
                    return Array.Empty<FormUpdate>();
                }
                // The generation is captured before waiting so a later edit can be detected
                // afterwards.
                int measured = studio.Generation;
                // The half-second wait acts as a debounce. For example, with two edits 200 ms
                // apart, the first call sees a changed generation after the wait and returns
                // nothing, and only the second measures. ConfigureAwait(true) resumes on the
                // captured context.
                await Task.Delay(500).ConfigureAwait(true);
                // A newer edit, or a state that no longer needs measuring, ends this call without
                // work.
                if (measured != studio.Generation || !studio.NeedsMeasure)
                {
                    // The newer edit's own Recalculate handles the measure.
                    return Array.Empty<FormUpdate>();
                }
                // The state key is taken before the measure starts so the studio can tie the
                // result to the state it was requested for.
                string key = studio.StateKey;
                // Only argument errors are caught here. Any other exception thrown by the measure
                // propagates to the form.
                try
                {
                    // The caller's measure function receives the current option and the studio's
                    // arguments.
                    LoteamentoOption result = await measure(studio.CurrentOption, studio.Args()).ConfigureAwait(true);
                    // The result is handed back together with the key captured before measuring.
                    studio.Measured(result, key);
                }
                catch (ToolArgumentException ex)
                {
                    // An argument error becomes a warning appended to the status, so the form
                    // stays open with the message shown.
                    return [new FormUpdate(kloteamento.StudioOption) { Note = studio.Line().Text + L.Semicolon_space + ex.Message, Warning = true }];
                }
                // After a successful measure, the refreshed status line is returned.
                return Line();
            },
            PictureGrab = (_, space, x, y) =>
            {
                // The grab position is converted with the same mapping the edits use.
                LoteamentoStudio.Point point = Point(space, x, y);
                // The studio decides from the world point and tolerance whether anything can be
                // grabbed there.
                return studio.Grab(point.World, point.Tolerance);
            },
            PictureEdit = async (_, space, gesture) =>
            {
                // The gesture's start point gives the tolerance for moves and drops.
                LoteamentoStudio.Point from = Point(space, gesture.FromX, gesture.FromY);
                // The gesture's current point is where a drag ends and where a click lands. A
                // click uses this point's tolerance.
                LoteamentoStudio.Point end = Point(space, gesture.X, gesture.Y);
                // Only drops and clicks can set this flag. Moves are applied without warming.
                var changed = false;
                // Moves update the drag, drops and clicks report whether the layout changed, and
                // any other phase cancels the drag.
                switch (gesture.Phase)
                {
                    // A move passes both points to the studio as a drag in progress.
                    case FormPictureGesturePhase.Move: studio.Drag(from.World, end.World, from.Tolerance); break;
                    // A drop finishes the drag, and its result decides whether warming is awaited.
                    case FormPictureGesturePhase.Drop: changed = studio.Drop(from.World, end.World, from.Tolerance); break;
                    // A click acts at the end point only.
                    case FormPictureGesturePhase.Click: changed = studio.Click(end.World, end.Tolerance); break;
                    // Any phase other than Move, Drop or Click cancels a drag in progress, so an
                    // interrupted gesture leaves no half-moved element behind.
                    default: studio.CancelDrag(); break;
                }
                // Warming is awaited only when a drop or click actually changed the layout, so the
                // returned line reflects the re-warmed state. Move and cancel phases do no
                // warming.
                if (changed) await Task.Run(studio.Warm).ConfigureAwait(true);
                // The status line is returned after every phase.
                return Line();
            },
            Picture = (v, space) =>
            {
                // The theme is rebuilt from the live palette on each draw, with the accent colour
                // passed separately to the preview.
                ReurbPreviewTheme theme = new(new SKColor(space.Paper), new SKColor(space.Ink),
                    new SKColor(space.Dim), new SKColor(space.Warn), space.Dark);
                (LoteamentoOptionShape shape, LoteamentoPreviewMarks marks) = studio.Picture();
                // The studio returns the current shape together with its marks, and both are drawn
                // at the space's size, scale and view.
                return LoteamentoOptionsPreview.Png(
                    shape, (float)space.Width, (float)space.Height, theme,
                    new SKColor(space.Accent), (float)space.Scale, space.View, marks);
            },
            Validate = v =>
                v.Text(kloteamento.ParamMode) == L.Loteamento_studio_mode_exact
                && v.Number(kloteamento.ParamFrontMin, 0) + 1e-9 < frontMinimum
                    ? L.Loteamento_studio_smallest_lots + v.Number(kloteamento.ParamFrontMin, 0).ToString("0.##", Inv)
                        + L.Loteamento_studio_below_minimum + frontMinimum.ToString("0.##", Inv) + L.R3
                    : v.Number(kloteamento.ParamShopFront, 0) + 1e-9 < frontMinimum
                    ? L.Loteamento_studio_shop_too_small + frontMinimum.ToString("0.##", Inv) + L.R3
                    : ReadLotRules(v).Problem()
        };
        // The callbacks above keep the shared studio captured, so the returned request stays tied
        // to it for as long as the form is open.
        return request;
    }

    /// <summary>
    /// Zero decimals uses the pattern "0", otherwise "0." followed by that many zeros, always in
    /// the invariant culture. For example, 12.5 becomes "12.50" and Fmt(2000, 0) becomes "2000".
    /// </summary>
    private static string Fmt(double d, int decimals = 2) =>
        d.ToString(decimals == 0 ? "0" : "0." + new string('0', decimals), CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses a field's text as a number that may have been typed with either decimal separator.
    /// </summary>
    private static double Num(FormValues d, string key)
    {
        // The text is first parsed invariantly with ',' replaced by '.', so "12,5" becomes 12.5.
        // If that fails, the unchanged text is parsed with the pt-BR culture.
        if (double.TryParse(d.Text(key).Replace(',', '.'), System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out double n) || double.TryParse(d.Text(key),
                    System.Globalization.NumberStyles.Float, Inv, out n)) return n;
        // Text neither parse accepts, such as an empty string, becomes 0 rather than an error.
        return 0;
    }

    /// <summary>The two dimensions an exclusion zone needs beyond its reason: where it sits
    /// and how wide it is.</summary>
    public static FormRequest ExclusionZone() => new()
    {
        Name = nameof(ExclusionZone),
        Title = L.Loteamento_studio_exclusion_title,
        HelpCommand = cmdNames.LOTEAMENTOZONE,
        AcceptLabel = L.Loteamento_studio_exclusion_accept,
        Intro = L.Loteamento_studio_exclusion_intro,
        Width = 440,
        Fields =
        [
            new FormField
            {
                // The side choice starts on its first option's key. The width field starts on a
                // localized default text, which ZoneWidth parses the same way as the other numeric
                // fields.
                Key = kreurb.Side,
                Label = L.Loteamento_studio_exclusion_edge,
                Kind = FormFieldKind.Choice,
                Value = kloteamento.Sports,
                Options =
                [
                    new FormOption(kloteamento.Sports, L.Loteamento_area_side_east),
                    new FormOption(L.Loteamento_area_side_west, L.Loteamento_area_side_west_desc),
                    new FormOption(L.Loteamento_area_side_south, L.Loteamento_area_side_south_desc),
                    new FormOption(L.Loteamento_studio_sidewalks_visual, L.Loteamento_area_side_north),
                    new FormOption(L.Loteamento_studio_sidewalks_master, L.Loteamento_area_side_all)
                ]
            },
            new FormField
            {
                Key = kloteamento.ParamWidth,
                Label = L.Loteamento_area_width,
                Kind = FormFieldKind.Number,
                Value = L.Loteamento_area_width_value,
                Tip = L.Loteamento_studio_exclusion_width_tip
            }
        ]
    };

    /// <summary>The width field parsed the way every other numeric field on this screen is —
    /// '.' or ',' — so a decimal typed either way means the same number.</summary>
    public static double ZoneWidth(FormValues v) =>
        double.TryParse(v.Text(kloteamento.ParamWidth).Replace(',', '.'),
            System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
        || double.TryParse(v.Text(kloteamento.ParamWidth),
            System.Globalization.NumberStyles.Float, Inv, out n) ? n : 0;

    /// <summary>
    /// Builds lot rules from the mode, front, align and shop-front fields, with 12 and 15 as the
    /// fallbacks for the two widths. Refresh uses it to update the studio, and Validate uses it for
    /// its final check.
    /// </summary>
    internal static LoteamentoLotRules ReadLotRules(FormValues d) =>
        new(d.Text(kloteamento.ParamMode), d.Number(kloteamento.ParamFrontMin, 12),
            d.Check(kloteamento.ParamAlign), d.Number(kloteamento.ParamShopFront, 15));

}
