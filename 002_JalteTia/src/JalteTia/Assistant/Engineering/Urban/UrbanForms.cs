/*
 * Builds the property dialog from an UrbanProperty and writes the submitted answers back onto the
 * same object. Property copies the record into fields grouped by tab and section, and the host
 * runs ValidateProperty on submit. Apply then reads the same keys back, and FillPeople handles the
 * personal fields only when the record isn't locked. CPFs are shown masked, and any value still
 * holding a mask character is ignored on the way back, so the stored digits survive a round trip
 * unchanged. The secret document note is returned to the caller instead of being stored.
 */
using System.Collections.Generic;
using System.Linq;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>The property's dialog the command plays, and the trip back from it onto the model. REURB fields are
/// reused (CPF, marital status, property regimes, the privacy mask) so the sheet reads like a REURB minute's.</summary>
public static class UrbanForms
{
    /// <summary>The "New file" command's action.</summary>
    public const string ActionNew = "novo";

    /// <summary>
    /// Returns true only when the session is set to use dialogs and its UI can host a form dialog;
    /// if either is false, the form can't be offered this way.
    /// </summary>
    public static bool Available(EditorSession s) => s.UseDialogs && s.Ui.HasFormDialog;

    /// <summary>
    /// Each field's value is captured as a string when the request is built, so changes made to
    /// data afterwards don't reach a form that is already open.
    /// </summary>
    public static FormRequest Property(UrbanProperty data)
    {
        // When locked, the personal text fields start blank and the intro changes, but marital
        // status and property regime still show the stored values.
        var lockPeople = data.PeopleLocked;
        var applicant = data.Applicant;
        var spouse = applicant.Spouse ?? new ReurbPerson();
        // Every field key here must match the key Apply reads, or the value is lost on submit. The
        // technician tab is named by ReurbDocs.FieldTecnico, and its fields use that same value as
        // their Tab.
        return new FormRequest
        {
            Name = "urbano-propriedade", Title = Strings.FormProperty, HelpCommand = UrbanizationCommands.Data, AcceptLabel = Strings.ActionNew,
            Intro = lockPeople
                ? Strings.FormPropertyIntroLocked
                : Strings.FormPropertyIntro,
            Width = 700, Height = 560, LabelWidth = 150, RowSpacing = 4,
            Tabs = new[]
            {
                new FormOption(Strings.TabApplicant, Strings.TabApplicantHelp),
                new FormOption(Strings.TabPeople, Strings.TabPeopleHelp),
                new FormOption(ReurbDocs.FieldTecnico, Strings.TabTechnicianHelp),
            },
            // the reset carries no data — the host asks for confirmation, wipes, then reopens this form filled in fresh
            Actions = new[] { new FormOption(UrbanForms.ActionNew, Strings.FormNewWork) },
            Validate = ValidateProperty,
            Fields = new[]
            {
                F(UrbanDocs.FieldServico, Strings.FieldService, data.Service, UrbanServices.All, Strings.TabApplicant, Strings.FormSectionProject, tip: Strings.FormSectionProjectHelp),

                F(UrbanDocs.FieldNome, Strings.FieldDeveloperOrApplicant, data.Name, Strings.TabApplicant, Strings.FormSectionProject, 0, Strings.PropNameHelp),
                F(UrbanDocs.FieldEndereco, Strings.FieldPartiesAddress, data.Address, Strings.TabApplicant, Strings.FormSectionProject),
                F(UrbanDocs.FieldMunicipio, Strings.FieldMunicipality, data.Municipality, Strings.TabApplicant, Strings.FormSectionProject),
                F(UrbanDocs.FieldEstado, Strings.FieldState, data.State, Strings.TabApplicant, Strings.FormSectionProject, 64) with { SameRow = true },

                F(UrbanDocs.FieldTipoRegistro, Strings.FieldRegistrationKind, data.RegistrationKind, new[]
                {
                    new ReurbOption(ReurbDocs.FieldMatricula, Strings.RegistrationMatricula),
                    new ReurbOption(UrbanDocs.KindTranscricao, Strings.RegistrationTranscricao),
                }, Strings.TabApplicant, Strings.FormSectionRegistry),
                F(ReurbDocs.FieldMatricula, Strings.FieldRegistrationNumber, data.Registration, Strings.TabApplicant, Strings.FormSectionRegistry, 150) with { SameRow = true },
                F(UrbanDocs.FieldOficioRi, Strings.FieldOffice, data.Office, Strings.TabApplicant, Strings.FormSectionRegistry),
                F(ReurbDocs.FieldInscricao, Strings.FieldInscriptionNumber, data.Inscription, Strings.TabApplicant, Strings.FormSectionRegistry, 220),

                F(UrbanDocs.FieldDatum, Strings.FieldCoordinateSystem, data.CoordinateSystem, Strings.TabApplicant, Strings.FormSectionSurvey, 0, Strings.PropCoordHelp),
                F(UrbanDocs.FieldFormatoPlanta, Strings.FieldPlanFormat, PlanFormats.Normalize(data.PlanFormat), PlanFormats.All, Strings.TabApplicant, Strings.FormSectionSurvey, tip: Strings.PropPlanFormatHelp),

                N(UrbanDocs.FieldMinArea, Strings.FieldMinArea, data.MinArea, "m²", Strings.TabApplicant, Strings.SvcDesmembramento, UrbanDocs.MinimaCondition, Strings.PropMinAreaTip),
                N(UrbanDocs.FieldMinFrontage, Strings.FieldMinFrontage, data.MinFrontage, "m", Strings.TabApplicant, Strings.SvcDesmembramento, UrbanDocs.MinimaCondition, Strings.PropMinFrontageTip) with { SameRow = true },

                N(UrbanDocs.FieldAreaWarnPercent, Strings.FieldAreaWarnPercent, data.AreaWarnPercent, "%", Strings.TabApplicant, Strings.FormSectionDeed, UrbanDocs.DeedCondition, Strings.PropAreaWarnHelp),
                new() { Key = UrbanDocs.FieldMemorial, Label = Strings.FieldDeedText, Value = data.DeedText, Tab = Strings.TabApplicant,
                    Section = Strings.FormSectionDeed, EnabledBy = UrbanDocs.DeedCondition, Rows = 5, Tip = Strings.PropDeedTip },

                Info(UrbanDocs.FieldPapel, Strings.FieldApplicantRole, UrbanServices.ApplicantRole(data.Service), Strings.TabPeople, Strings.FormSectionPeople),
                F(UrbanDocs.FieldRequerenteNome, Strings.FieldName, lockPeople ? string.Empty : applicant.Name, Strings.TabPeople, Strings.FormSectionPeople, 0, lockPeople ? Strings.PropPeopleLockedHelp : null),
                F(UrbanDocs.FieldRequerenteCpf, Strings.FieldCpf, lockPeople ? string.Empty : Masked(applicant.Cpf), Strings.TabPeople, Strings.FormSectionPeople, 150, Strings.PropCpfHelp),
                F(UrbanDocs.FieldRequerenteRg, Strings.FieldApplicantRg, lockPeople ? string.Empty : applicant.Rg, Strings.TabPeople, Strings.FormSectionPeople, 150) with { SameRow = true },
                F(UrbanDocs.FieldRequerenteRgOrgao, Strings.FieldApplicantRgIssuer, lockPeople ? string.Empty : applicant.RgIssuer, Strings.TabPeople, Strings.FormSectionPeople, 64, Strings.PropIssunerHelp) with { SameRow = true },
                F(UrbanDocs.FieldRequerenteNacionalidade, Strings.FieldApplicantNationality, lockPeople ? string.Empty : applicant.Nationality, Strings.TabPeople, Strings.FormSectionPeople2, 150),
                F(UrbanDocs.FieldRequerenteProfissao, Strings.FieldApplicantProfession, lockPeople ? string.Empty : applicant.Profession, Strings.TabPeople, Strings.FormSectionPeople2, 0) with { SameRow = true },
                F(UrbanDocs.FieldEstadoCivil, Strings.FieldMaritalStatus, applicant.MaritalStatus, ReurbLists.MaritalStatus, Strings.TabPeople, Strings.FormSectionPeople2),
                F(UrbanDocs.FieldRegimeBens, Strings.FieldRegimeBens, applicant.PropertyRegime, ReurbLists.PropertyRegimes, Strings.TabPeople, Strings.FormSectionPeople2, UrbanDocs.MarriedCondition),
                F(UrbanDocs.FieldConjugeNome, Strings.FieldName, lockPeople ? string.Empty : spouse.Name, Strings.TabPeople, Strings.FormSectionSpouse, 0, Strings.PropSpouseHelp, UrbanDocs.PartnerCondition),
                F(UrbanDocs.FieldConjugeCpf, Strings.FieldCpf, lockPeople ? string.Empty : Masked(spouse.Cpf), Strings.TabPeople, Strings.FormSectionSpouse, 150, Strings.PropSpouseCpfHelp, UrbanDocs.PartnerCondition),
                F(UrbanDocs.FieldDocumentNote, Strings.FieldDocumentNote, string.Empty, Strings.TabPeople, Strings.FormSectionDocument, 220, secret: true) with { Note = Strings.PropDocumentNoteTip },

                F(ReurbDocs.FieldTecnico, Strings.FieldName, data.Technician, ReurbDocs.FieldTecnico, Strings.FormSectionTechnician, 0, Strings.FormSectionTechnician),
                F(UrbanDocs.FieldTituloResponsavel, Strings.FieldTechnicianTitle, data.TechnicianTitle, ReurbDocs.FieldTecnico, Strings.FormSectionTechnician, 220, Strings.FormRoleTitleHelp),
                F(UrbanDocs.FieldArt, Strings.FieldArt, data.Art, ReurbDocs.FieldTecnico, Strings.FormSectionTechnician, 220),
            },
        };
    }

    /// <summary>Applies a submitted <see cref="Property"/> back onto <paramref name="data"/>; returns the text of the
    /// secret field, which is not stored on <paramref name="data"/>. Personal data only when <paramref name="data"/>
    /// isn't locked to a site file.</summary>
    public static string Apply(UrbanProperty data, FormValues v)
    {
        // the service keeps its stored type unless the form names one the catalog knows
        data.Service = UrbanServices.Known(v.Text(UrbanDocs.FieldServico)) ? v.Text(UrbanDocs.FieldServico) : data.Service;
        // These text fields are overwritten unconditionally, so a field submitted empty clears the
        // stored value.
        data.Name = v.Text(UrbanDocs.FieldNome);
        data.Address = v.Text(UrbanDocs.FieldEndereco);
        data.Municipality = v.Text(UrbanDocs.FieldMunicipio);
        data.State = v.Text(UrbanDocs.FieldEstado);
        // Any answer other than the transcrição key is stored as the matrícula key, so a blank or
        // unknown choice reads as matrícula.
        data.RegistrationKind = v.Text(UrbanDocs.FieldTipoRegistro) == UrbanDocs.KindTranscricao ? UrbanDocs.KindTranscricao : ReurbDocs.FieldMatricula;
        data.Registration = v.Text(ReurbDocs.FieldMatricula);
        data.Office = v.Text(UrbanDocs.FieldOficioRi);
        data.Inscription = v.Text(ReurbDocs.FieldInscricao);
        data.CoordinateSystem = v.Text(UrbanDocs.FieldDatum);
        // The format is normalized both when shown and when saved, so an unrecognized stored value
        // round-trips in its normalized form.
        data.PlanFormat = PlanFormats.Normalize(v.Text(UrbanDocs.FieldFormatoPlanta));
        // The minima are read only for desmembramento; under any other service the stored values
        // stay as they were, even though the form still sent them.
        if (data.Service == UrbanServices.Desmembramento)
        {
            // The stored value is the fallback when the field is missing, and Max clamps a
            // negative entry to zero, e.g. -5 becomes 0.
            data.MinArea = System.Math.Max(0, v.Number(UrbanDocs.FieldMinArea, data.MinArea));
            data.MinFrontage = System.Math.Max(0, v.Number(UrbanDocs.FieldMinFrontage, data.MinFrontage));
        }

        // The deed block updates when text was given or the service is usucapião. For other
        // services, an empty text leaves AreaWarnPercent, DeedText and Deed untouched, so clearing
        // the text under desmembramento keeps the old deed.
        var text = v.Text(UrbanDocs.FieldMemorial);
        if (text.Length > 0 || data.Service == UrbanServices.Usucapiao)
        {
            data.AreaWarnPercent = System.Math.Max(0, v.Number(UrbanDocs.FieldAreaWarnPercent, data.AreaWarnPercent));
            data.DeedText = text;
            // Empty text sets Deed to null without calling Parse; this can only happen under
            // usucapião, because the guard above filters out other services with empty text.
            data.Deed = text.Length == 0 ? null : UrbanDeed.Parse(text);
        }

        data.Technician = v.Text(ReurbDocs.FieldTecnico);
        data.TechnicianTitle = v.Text(UrbanDocs.FieldTituloResponsavel);
        data.Art = v.Text(UrbanDocs.FieldArt);

        // A locked record shows its personal fields blank, so applying them would wipe the stored
        // people; skipping FillPeople keeps them.
        if (!data.PeopleLocked) FillPeople(data, v);
        // The note goes back to the caller and is never written onto data.
        return v.Text(UrbanDocs.FieldDocumentNote);
    }

    /// <summary>
    /// Copies the applicant's fields and, when there is a partner, the spouse's name and CPF. It is
    /// called only for unlocked records.
    /// </summary>
    private static void FillPeople(UrbanProperty data, FormValues v)
    {
        var applicant = data.Applicant;
        applicant.Name = v.Text(UrbanDocs.FieldRequerenteNome);
        var cpf = v.Text(UrbanDocs.FieldRequerenteCpf);
        // A blank CPF keeps the stored one, so a CPF can't be cleared by emptying the field; a new
        // entry is stored as digits only, via Digits.
        if (cpf.Length > 0 && !cpf.Contains('*')) applicant.Cpf = ReurbPrivacy.Digits(cpf); // Masked() — re-saving the shown mask would clobber the real digits
        applicant.Rg = v.Text(UrbanDocs.FieldRequerenteRg);
        applicant.RgIssuer = v.Text(UrbanDocs.FieldRequerenteRgOrgao);
        applicant.Nationality = v.Text(UrbanDocs.FieldRequerenteNacionalidade);
        applicant.Profession = v.Text(UrbanDocs.FieldRequerenteProfissao);
        applicant.MaritalStatus = v.Text(UrbanDocs.FieldEstadoCivil);
        applicant.PropertyRegime = v.Text(UrbanDocs.FieldRegimeBens);

        // HasPartner is read after MaritalStatus and PropertyRegime have been assigned. When it is
        // false, any stored spouse is left as it was rather than removed.
        if (applicant.HasPartner)
        {
            // The spouse record is created only when a partner is present and none is stored yet.
            applicant.Spouse ??= new ReurbPerson();
            applicant.Spouse.Name = v.Text(UrbanDocs.FieldConjugeNome);
            var cpf2 = v.Text(UrbanDocs.FieldConjugeCpf);
            // Same rule as the applicant's CPF: blank or still-masked input keeps the stored
            // digits.
            if (cpf2.Length > 0 && !cpf2.Contains('*')) applicant.Spouse.Cpf = ReurbPrivacy.Digits(cpf2);
        }

        data.Applicant = applicant;
    }

    /// <summary>Checks the typed CPFs (masked ones are left alone) and the state's two-letter code.</summary>
    private static string? ValidateProperty(FormValues v)
    {
        // The applicant's CPF is checked before the spouse's, and the first failure returns its
        // label plus the invalid message. Returning null means the form passes.
        foreach (var (key, label) in new[] { (UrbanDocs.FieldRequerenteCpf, Strings.FieldApplicantCpf), (UrbanDocs.FieldConjugeCpf, Strings.FieldSpouseCpf) })
        {
            var cpf = v.Text(key);
            // Blank and masked values are skipped, matching what FillPeople ignores, so an
            // untouched masked CPF never fails validation.
            if (cpf.Length != 0 && !cpf.Contains('*') && !ReurbPrivacy.CpfValid(cpf)) return label + Strings.PropCpfInvalid;
        }
        // A blank state is allowed; otherwise it must be exactly two characters, so "SP" passes
        // while "S" or "São Paulo" fails.
        var state = v.Text(UrbanDocs.FieldEstado);
        return state.Length > 0 && state.Length != 2 ? Strings.PropStateInvalid : null;
    }

    /// <summary>
    /// Null or empty returns an empty string without calling MaskCpf.
    /// </summary>
    private static string Masked(string? cpf) => string.IsNullOrEmpty(cpf) ? string.Empty : ReurbPrivacy.MaskCpf(cpf);

    /// <summary>One text field.</summary>
    private static FormField F(string key, string label, string value, string tab, string section, double width = 0, string? tip = null, string? enabled = null, bool secret = false)
        => new()
        {
            Key = key, Label = label, Value = value, Tab = tab, Section = section, Width = width, Tip = tip,
            EnabledBy = enabled, Secret = secret
        };

    /// <summary>
    /// Builds a choice field whose options come from the catalog entries' keys and labels; the
    /// width comes from the same option list, converted a second time for FormWidthOrDefault.
    /// </summary>
    private static FormField F(string key, string label, string value, IReadOnlyList<ReurbOption> options, string tab, string section, string? enabled = null, string? tip = null)
        => new()
        {
            Key = key, Label = label, Kind = FormFieldKind.Choice, Value = value,
            Options = options.Select(o => new FormOption(o.Key, o.Label)).ToList(), Width = ReurbForms.FormWidthOrDefault(options.Select(o => new FormOption(o.Key, o.Label)).ToList()),
            Tab = tab, Section = section, EnabledBy = enabled, Tip = tip
        };

    /// <summary>A numeric field, never negative; the warning percentage steps by halves.</summary>
    private static FormField N(string key, string label, double value, string unit, string tab, string section, string enabled, string? tip = null)
        => new()
        {
            Key = key, Label = label, Kind = FormFieldKind.Number, Value = FormField.Num(value), Unit = unit,
            Minimum = 0, Maximum = 1e6, Decimals = 2, Step = key == UrbanDocs.FieldAreaWarnPercent ? 0.5 : 1,
            Tab = tab, Section = section, EnabledBy = enabled, Tip = tip, Width = 110
        };

    /// <summary>A read-only line of text.</summary>
    private static FormField Info(string key, string label, string value, string tab, string section)
        => new() { Key = key, Label = label, Kind = FormFieldKind.Info, Value = value, Tab = tab, Section = section };
}
