/*
 * Builds the dialog requests for importing SIGEF parcels: Parcels lays out a plan as selectable
 * rows, page details, unread files, mode, perimeter and zone choices and vertex conflicts, and
 * hooks a preview picture to SigefParcelsPreview, while Again builds a one-field recap for a
 * parcel already drawn. Field keys are a StringTable prefix plus a zero-based index. Index parses
 * those keys back, and On and Options read the submitted FormValues through them. Options must
 * receive the same plan that Parcels got, because the keys carry only positions in plan.Parcels
 * and plan.Conflicts.
 */
using System.Globalization;
using Localization;
using JalteTia.Editor.Input;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering.SigefParcels;

/// <summary>The two SIGEF dialogs: the plan of a file (<see cref="Parcels" />)
/// and the pre-drawn recap (<see cref="Again" />).</summary>
public static class SigefParcelForms
{
    public const string FormName = "SigefParcels";

    /// <summary>Parcels shown on screen; the dialog says how many are left out.</summary>
    public const int Shown = 60;

    public const string ParcelPrefix = "p";
    public const string ParcelInfoPrefix = "pi";
    public const string VertexPrefix = "v";
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// The second value of each pair is the one Options tests for: the ll value maps to Imovel, aDr
    /// to Replace and aSY to a conflict that uses SIGEF; any other submitted value falls back to
    /// the first meaning.
    /// </summary>
    private static readonly FormOption[] ModeOptions = new FormOption[] { new(StringTable.MF(), StringTable.bSp()), new(StringTable.ll(), StringTable.BHx()) };
    private static readonly FormOption[] PerimeterOptions = new FormOption[] { new(StringTable.aic(), StringTable.bSQ()), new(StringTable.aDr(), StringTable.bSq()) };
    private static readonly FormOption[] ConflictOptions = new FormOption[] { new(StringTable.Rj(), StringTable.bSR()), new(StringTable.aSY(), StringTable.bSr()) };
    /// <summary>
    /// Thirteen options in total, eight from the first range and five from the second; for d = 18
    /// the first range yields the value "31978" and the second "31972", each label interpolating
    /// both d and that number.
    /// </summary>
    private static readonly IReadOnlyList<FormOption> ZoneOptions =
    [
        .. Enumerable.Range(18, 8).Select(static d => new FormOption((31960 + d).ToString(Invariant), $"{StringTable.CachedString16539()}{d}{StringTable.CachedString16540()}{31960 + d}{StringTable.GetString922()}")),
        .. Enumerable.Range(18, 5).Select(static d => new FormOption((31954 + d).ToString(Invariant), $"{StringTable.CachedString16539()}{d}{StringTable.CachedString16541()}{31954 + d}{StringTable.GetString922()}"))
    ];

    public static IReadOnlyList<FormOption> Zones => ZoneOptions;

    /// <summary>The recap shown for a parcel that is already in the drawing.</summary>
    public const string AgainFormName = "SigefParcelAgain";

    public const string AlreadyThere = "Esta parcela já está no desenho";

    /// <summary>
    /// The intro picks its middle text by whether the parcel's Existing mode is Imovel; the only
    /// field shows the parcel's Row, with its Code as the tip.
    /// </summary>
    public static FormRequest Again(SigefPlannedParcel parcel) => new()
    {
        Name = StringTable.brQ(),
        Title = StringTable.brq(),
        HelpCommand = StringTable.brR(),
        AcceptLabel = StringTable.brr(),
        Intro = StringTable.brS() + (parcel.Existing is SigefParcelMode.Imovel ? StringTable.brT() : StringTable.brs()) + StringTable.brt(),
        Width = 520,
        Fields =
        [
            new FormField
            {
                Key = StringTable.BMd(),
                Label = StringTable.brU(),
                Kind = FormFieldKind.Text,
                Value = parcel.Row,
                Tip = parcel.Parcel.Code
            }
        ]
    };

    /// <summary>The area the file declares beside the computed one, and
    /// whether they differ.</summary>
    private static (string Text, bool Off) AreaText(SigefParcel parcel)
    {
        // With no declared area only the computed figure is shown, and it is never flagged as
        // different.
        if (parcel.DeclaredAreaHa is not { } declared)
        {
            return (SigefParcelImport.Hectares(parcel.ComputedAreaHa) + StringTable.bru(), false);
        }

        // The flag is raised when the two figures differ by more than 0.001, e.g. declared 12.3456
        // against computed 12.3470 gives 0.0014 and is flagged, while 12.3456 against 12.3460
        // gives 0.0004 and is not.
        return
        (
            SigefParcelImport.Hectares(declared)
            + StringTable.brV()
            + SigefParcelImport.Hectares(parcel.ComputedAreaHa)
            + StringTable.brv(),
            Math.Abs(declared - parcel.ComputedAreaHa) > 0.001
        );
    }

    /// <summary>Details of the first three parcels read from a page, and the
    /// notes the files carry.</summary>
    private static void AddDetails(List<FormField> fields, SigefParcelPlan plan)
    {
        // Only parcels read from a page qualify, and at most the first three of them, in plan
        // order.
        List<SigefPlannedParcel> include = [.. plan.Parcels.Where(static d => d.Parcel.FromPage).Take(3)];
        for (int index = 0; index < include.Count; index++)
        {
            SigefPlannedParcel planned = include[index];
            SigefParcel parcel = planned.Parcel;
            // This number is the position within the qualifying list, not within plan.Parcels, so
            // detail keys do not line up with the row keys built in Parcels.
            string number = index.ToString(Invariant);
            (string declared, bool off) = AreaText(parcel);
            IReadOnlyList<SigefStretch> stretches = SigefParcelSides.Stretches(parcel);
            List<string> bends = [.. parcel.Vertices.Select(static d => d.Limit.Trim()).Where(static d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Select(SigefParcelSides.LimitText)];
            // Adds one detail line keyed by the parcel number and the rule text; blank or
            // whitespace-only text adds nothing, so absent attributes leave no empty rows.
            void Line(string rule, string label, string text, bool warn = false, string note = "")
            {
                if (text.Trim().Length > 0)
                {
                    fields.Add(new()
                    {
                        Key = StringTable.bry() + number + rule,
                        Label = label,
                        Kind = FormFieldKind.Text,
                        Section = StringTable.brz(),
                        Value = text.Trim(),
                        Note = note,
                        NoteWarning = warn
                    });
                }
            }

            Line(StringTable.GetString35(), StringTable.bEk(), parcel.Denominacao);
            Line(StringTable.GetString41(), StringTable.brW(), parcel.Sncr);
            // Registry number and Cns are joined only when non-empty, and Cns gets its own prefix,
            // so either may appear alone.
            Line(StringTable.GetString36(), StringTable.BGY(), string.Join(StringTable.adi(), new[] { parcel.Matricula, parcel.Cns.Length > 0 ? StringTable.awK() + parcel.Cns : string.Empty }.Where(static d => d.Length > 0)));
            Line(StringTable.kI(), StringTable.BQh(), parcel.Municipio);
            Line(StringTable.kJ(), StringTable.BGx(), string.Join(StringTable.adi(), new[] { parcel.Situacao, parcel.CertificacaoData }.Where(static d => d.Length > 0)));
            // The area line carries a warning note only when AreaText reports a mismatch.
            Line(StringTable.GetString32(), StringTable.atb(), declared, off, off ? StringTable.brw() : string.Empty);
            // The sides line is left out when there are no stretches; otherwise it shows a stretch
            // count and, when present, the distinct trimmed limit names, compared ignoring case.
            Line(StringTable.brX(), StringTable.brx(), stretches.Count == 0 ? string.Empty : SigefParcelImport.Count(stretches.Count, StringTable.Wp(), StringTable.QL()) + (bends.Count > 0 ? StringTable.brY() + string.Join(StringTable.GetString205(), bends) : string.Empty));
            if (parcel.PageMissing.Count > 0)
            {
                fields.Add(new()
                {
                    Key = StringTable.bry() + number + StringTable.brZ(),
                    Label = string.Empty,
                    Kind = FormFieldKind.Text,
                    Section = StringTable.brz(),
                    Value = StringTable.bSA() + string.Join(StringTable.GetString205(), parcel.PageMissing) + StringTable.GetString165(),
                    Tip = StringTable.bSa()
                });
            }
        }

        // Notes come from every parcel in the plan, not just the three detailed above; each is
        // prefixed with its parcel caption only when the plan has more than one parcel, and at
        // most 12 are kept.
        List<string> unread = [.. plan.Parcels.SelectMany(d => d.Parcel.Notes.Select(note => plan.Parcels.Count <= 1 ? note : d.Parcel.Caption + StringTable.GetString167() + note)).Take(12)];
        for (int index = 0; index < unread.Count; index++)
        {
            fields.Add(new()
            {
                Key = StringTable.GetString200() + index.ToString(Invariant),
                Label = string.Empty,
                Kind = FormFieldKind.Text,
                Section = StringTable.bSB(),
                Value = unread[index]
            });
        }
    }

    /// <summary>
    /// Rows are limited to Shown parcels, unread files to 10 and conflicts to 40; Options and On
    /// apply the same caps when reading the answers back.
    /// </summary>
    public static FormRequest Parcels(SigefParcelPlan plan, IReadOnlySet<string>? checkedKeys = null, SigefParcelMode defaultMode = SigefParcelMode.Confrontante)
    {
        List<FormField> fields = [];
        for (int index = 0; index < plan.Parcels.Count && index < Shown; index++)
        {
            SigefPlannedParcel planned = plan.Parcels[index];
            string number = index.ToString(Invariant);
            // The check starts set for every parcel when no checkedKeys are given, otherwise only
            // for parcels whose Key is in the set.
            fields.Add(new FormField
            {
                Key = StringTable.nP() + number,
                Kind = FormFieldKind.Check,
                Section = StringTable.bSb(),
                Width = 46,
                Label = (index + 1).ToString(Invariant) + StringTable.GetString165(),
                Value = FormField.Bool(checkedKeys is null || checkedKeys.Contains(planned.Key)),
                Tip = StringTable.bSC()
            });
            // The text row sits on the same line as its check box; an overlap with the drawing
            // above zero m² adds a warning note stating the area.
            fields.Add(new FormField
            {
                Key = StringTable.Wv() + number,
                Label = string.Empty,
                Kind = FormFieldKind.Text,
                Section = StringTable.bSb(),
                SameRow = true,
                Value = planned.Row,
                Tip = $"{planned.Parcel.Code}{StringTable.adi()}{planned.Parcel.Crs}{StringTable.adi()}{planned.File.FileName}",
                Note = planned.OverlapM2 > 0 ? StringTable.bSc() + SigefParcelImport.Area(planned.OverlapM2) + StringTable.bSD() : string.Empty,
                NoteWarning = planned.OverlapM2 > 0
            });
        }

        // Parcels beyond Shown get no row, only a notice with how many were left out, e.g. 75
        // parcels gives 15.
        if (plan.Parcels.Count > Shown)
        {
            fields.Add(new FormField
            {
                Key = StringTable.bSd(),
                Label = string.Empty,
                Kind = FormFieldKind.Text,
                Section = StringTable.bSb(),
                Value = $"{StringTable.bSE()}{plan.Parcels.Count - Shown}{StringTable.bSe()}"
            });
        }

        for (int index = 0; index < plan.Unread.Count && index < 10; index++)
        {
            SigefParcelFile file = plan.Unread[index];
            fields.Add(new FormField
            {
                Key = StringTable.bSF() + index.ToString(Invariant),
                Label = string.Empty,
                Kind = FormFieldKind.Text,
                Section = StringTable.bSf(),
                Value = file.FileName + StringTable.GetString167() + file.Problem,
                Note = file.Header.Length > 0 ? StringTable.bSG() + file.Header : string.Empty,
                NoteWarning = true
            });
        }

        // Details go after the unread-file list and before the choices, so their section lands in
        // that place in the form.
        AddDetails(fields, plan);
        // The mode choice starts on the ll option only for an Imovel default; every other default
        // shows the MF option.
        fields.Add(new FormField { Key = StringTable.aia(), Label = StringTable.bSg(), Kind = FormFieldKind.Choice, Section = StringTable.bSg(), Options = ModeOptions, Width = 220, Value = defaultMode == SigefParcelMode.Imovel ? StringTable.ll() : StringTable.MF(), Tip = StringTable.bSH() });
        if (plan.HasPerimeter)
        {
            fields.Add(new FormField { Key = StringTable.GetString39(), Label = StringTable.bSh(), Kind = FormFieldKind.Choice, Section = StringTable.bSg(), Options = PerimeterOptions, Value = StringTable.aic(), EnabledBy = StringTable.bSI(), Width = 300, Tip = StringTable.bSi() });
        }

        fields.Add(new FormField { Key = StringTable.wO(), Label = StringTable.Bpo(), Kind = FormFieldKind.Text, Section = StringTable.bHL(), Value = plan.SystemNote });
        if (plan.NeedsZone)
        {
            // The zone choice appears only when the plan needs one, and it starts on the plan's
            // Epsg or, failing that, 31983.
            fields.Add(new FormField { Key = StringTable.aGo(), Label = StringTable.bSJ(), Kind = FormFieldKind.Choice, Section = StringTable.bHL(), Options = SigefParcelForms.Zones, Value = (plan.Epsg ?? 31983).ToString(Invariant), Width = 220, EnabledBy = StringTable.bSj(), Tip = StringTable.bSK() });
        }

        IReadOnlyList<SigefVertexConflict> conflicts = plan.Conflicts;
        // Each conflict starts on the Rj option; only a switch to aSY makes Options list its code
        // in UseSigef.
        for (int index = 0; index < conflicts.Count && index < 40; index++)
        {
            fields.Add(new FormField
            {
                Key = StringTable.BiM() + index.ToString(Invariant),
                Label = conflicts[index].Code,
                Kind = FormFieldKind.Choice,
                Section = StringTable.bSk(),
                Options = ConflictOptions,
                Value = StringTable.Rj(),
                Width = 220,
                Note = conflicts[index].Text + StringTable.GetString165(),
                NoteWarning = true,
                Tip = StringTable.bSL()
            });
        }

        List<SigefPlannedParcel> existing = [.. plan.Parcels.Where(static d => d.OverlapM2 > 0)];
        // The summary line appears when there are neither conflicts nor overlaps, or when some
        // parcel overlaps; with conflicts but no overlap it is left out.
        if (conflicts.Count == 0 && existing.Count == 0)
        {
            fields.Add(new FormField { Key = StringTable.aaQ(), Label = string.Empty, Kind = FormFieldKind.Text, Section = StringTable.bSk(), Value = StringTable.bSl() });
        }
        else if (existing.Count > 0)
        {
            fields.Add(new FormField { Key = StringTable.aoz(), Label = string.Empty, Kind = FormFieldKind.Text, Section = StringTable.bSk(), Value = SigefParcelImport.Count(existing.Count, StringTable.bSM(), StringTable.bSm()) + StringTable.bSN() });
        }

        // The picture, hit test and focus close over this plan and re-read the current values each
        // time, so the preview follows the checks and the mode; Validate rejects the form when On
        // returns an empty set.
        return new FormRequest
        {
            Name = StringTable.bSn(),
            Title = StringTable.brq(),
            HelpCommand = StringTable.brR(),
            AcceptLabel = StringTable.bSO(),
            Intro = StringTable.bSo(),
            Width = 1040,
            PictureWidth = 460,
            PictureZoom = true,
            PictureHint = StringTable.bSP(),
            ScrollHeight = 480,
            RowSpacing = 4,
            Fields = fields,
            Picture = (values, space) => SigefParcelsPreview.Png(plan, SigefParcelForms.On(values, plan.Parcels.Count), values.Text(StringTable.aia()) != StringTable.ll(), (float)space.Width, (float)space.Height, SigefPreviewTheme.Of(space), (float)space.Scale, space.View, SigefParcelForms.Index(space.Focus)),
            PictureHit = (values, space, x, y) =>
            {
                // A hit outside any parcel, or on a parcel past Shown, yields null because those
                // parcels have no check field to point at.
                int index = SigefParcelsPreview.Hit(plan, (float)space.Width, (float)space.Height, space.View, x, y);
                return index < 0 || index >= Shown ? null : StringTable.nP() + index.ToString(Invariant);
            },
            PictureFocus = (values, space, key) =>
            {
                // Focus keys of either row prefix resolve to the parcel index; any other key gives
                // -1 and no zoom area.
                int index = SigefParcelForms.Index(key);
                return index < 0 ? null : SigefParcelsPreview.Around(plan, index, (float)space.Width, (float)space.Height);
            },
            Validate = values => SigefParcelForms.On(values, plan.Parcels.Count).Count == 0 ? StringTable.CachedString16542() : null
        };
    }

    /// <summary>
    /// Tries the text-row prefix, then the check prefix; NumberStyles.None accepts digits only, so
    /// "p7" style keys parse while a sign, space or a missing number returns -1.
    /// </summary>
    public static int Index(string? key)
    {
        foreach (string prefix in new[] { StringTable.Wv(), StringTable.nP() })
        {
            if (key is not null && key.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(key[prefix.Length..], NumberStyles.None, Invariant, out int index))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Collects each index whose check value, trimmed, differs from the GetString17 text, plus
    /// every index without a value and every index at or past Shown, which have no check field;
    /// e.g. 65 parcels always include 60 to 64.
    /// </summary>
    public static HashSet<int> On(FormValues values, int count)
    {
        HashSet<int> result = [];
        for (int index = 0; index < count; index++)
        {
            if (index >= Shown || !values.All.TryGetValue(StringTable.nP() + index.ToString(Invariant), out string? text) || text.Trim() != StringTable.GetString17())
            {
                result.Add(index);
            }
        }

        return result;
    }

    /// <summary>
    /// Turns the submitted values into import options, using the same selection set as the preview
    /// and Validate.
    /// </summary>
    public static SigefParcelOptions Options(SigefParcelPlan plan, FormValues values)
    {
        HashSet<int> checks = SigefParcelForms.On(values, plan.Parcels.Count);
        IReadOnlyList<SigefVertexConflict> conflicts = plan.Conflicts;
        return new()
        {
            Mode = values.Text(StringTable.aia()) == StringTable.ll() ? SigefParcelMode.Imovel : SigefParcelMode.Confrontante,
            Perimeter = values.Text(StringTable.GetString39()) == StringTable.aDr() ? SigefPerimeterAction.Replace : SigefPerimeterAction.Keep,
            Selected = plan.Parcels.Where((_, index) => checks.Contains(index)).Select(static d => d.Key).ToHashSet(StringComparer.Ordinal),
            UseSigef = Enumerable.Range(0, Math.Min(conflicts.Count, 40)).Where(d => values.Text(StringTable.BiM() + d.ToString(Invariant)) == StringTable.aSY()).Select(d => conflicts[d].Code).ToHashSet(StringComparer.OrdinalIgnoreCase)
        };
    }
}
