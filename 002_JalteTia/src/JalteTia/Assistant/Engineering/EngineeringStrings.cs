/*
 * Groups the keys the engineering code reads into static classes by area, some nested one level
 * under an outer class and Token.Reurb.Axis two levels down. Constants can serve as switch case
 * labels and attribute arguments, and the compiler copies their values into the code that uses
 * them. Methods take a params array and read none of it. Because nameof yields only the bare
 * member name, keys spelled alike in different classes hold equal strings. Names that differ only
 * in letter case stay apart under ordinal comparison and collide under a case-insensitive one. No
 * class keeps state, so calls need no order.
 */
namespace JalteTia.Assistant.Engineering;

// Hidden-string tables the engineering files read and no file holds: each getter returns its own name
// (nothing is decoded). Keys the files compare or switch on are constants of their own name.

internal static class Strings
{
    /// <summary>
    /// Equals "ASTERISK_PERIOD_dem": nameof copies the identifier as written, so the value has
    /// underscores exactly where the name does and no other characters.
    /// </summary>
    public const string ASTERISK_PERIOD_dem = nameof(ASTERISK_PERIOD_dem);
    /// <summary>
    /// Differs from the line above only in its last three letters, so the two values are unequal
    /// under ordinal and case-insensitive comparison alike.
    /// </summary>
    public const string ASTERISK_PERIOD_tif = nameof(ASTERISK_PERIOD_tif);
    /// <summary>
    /// Renaming this constant changes both the identifier and the value, so a rename also changes
    /// any text matched or stored under the old value.
    /// </summary>
    public const string ActionNew = nameof(ActionNew);
    /// <summary>
    /// A long identifier gives a long value: this one is 42 characters, the same as its name,
    /// including the doubled underscore after objects.
    /// </summary>
    public const string Add_datums_from_other_objects__Want_to_add = nameof(Add_datums_from_other_objects__Want_to_add);
    /// <summary>
    /// ApplicantRoleREURB and ApplicantRoleUrban share their first 13 characters ("ApplicantRole")
    /// and differ after that, so a prefix check of that length cannot tell them apart.
    /// </summary>
    public const string ApplicantRoleREURB = nameof(ApplicantRoleREURB);
    public const string ApplicantRoleUrban = nameof(ApplicantRoleUrban);
    /// <summary>
    /// The four CmdSurface* constants line up by suffix (Clear, Edit, Options, Unclear) with the
    /// DescSurface* ones below; each value still differs from its partner by the Cmd or Desc
    /// prefix, so no two are equal.
    /// </summary>
    public const string CmdSurfaceClear = nameof(CmdSurfaceClear);
    public const string CmdSurfaceEdit = nameof(CmdSurfaceEdit);
    public const string CmdSurfaceOptions = nameof(CmdSurfaceOptions);
    public const string CmdSurfaceUnclear = nameof(CmdSurfaceUnclear);
    /// <summary>
    /// ConsentBoth, ConsentLetters and ConsentOnPlan are distinct under both ordinal and
    /// case-insensitive comparison, so each can stand as its own switch label.
    /// </summary>
    public const string ConsentBoth = nameof(ConsentBoth);
    public const string ConsentLetters = nameof(ConsentLetters);
    public const string ConsentOnPlan = nameof(ConsentOnPlan);
    /// <summary>
    /// This value and Created_by_tsurface share the prefix "Create", so a StartsWith test on that
    /// prefix matches both. They part at the seventh character: an underscore here, a d there.
    /// </summary>
    public const string Create_a_surface_from_a_DEM_or_point_file = nameof(Create_a_surface_from_a_DEM_or_point_file);
    public const string Created_by_tsurface = nameof(Created_by_tsurface);
    /// <summary>
    /// Holds "DEM_points". It sorts before Degree only because uppercase E precedes lowercase e in
    /// ordinal order.
    /// </summary>
    public const string DEM_points = nameof(DEM_points);
    public const string Degree = nameof(Degree);
    public const string DescSurfaceClear = nameof(DescSurfaceClear);
    public const string DescSurfaceEdit = nameof(DescSurfaceEdit);
    public const string DescSurfaceOptions = nameof(DescSurfaceOptions);
    public const string DescSurfaceUnclear = nameof(DescSurfaceUnclear);
    /// <summary>
    /// Six Field* constants here have exact twins in UrbanDocs: FieldAreaWarnPercent, FieldArt,
    /// FieldDocumentNote, FieldMinArea, FieldMinFrontage and FieldRegimeBens. Each twin pair holds
    /// one string, so used as keys of one ordinal dictionary such as GeoDoc.Fields, a pair would
    /// address the same entry.
    /// </summary>
    public const string FieldApplicantCpf = nameof(FieldApplicantCpf);
    public const string FieldApplicantNationality = nameof(FieldApplicantNationality);
    public const string FieldApplicantProfession = nameof(FieldApplicantProfession);
    public const string FieldApplicantRg = nameof(FieldApplicantRg);
    public const string FieldApplicantRgIssuer = nameof(FieldApplicantRgIssuer);
    public const string FieldApplicantRole = nameof(FieldApplicantRole);
    public const string FieldAreaWarnPercent = nameof(FieldAreaWarnPercent);
    public const string FieldArt = nameof(FieldArt);
    public const string FieldCoordinateSystem = nameof(FieldCoordinateSystem);
    public const string FieldCpf = nameof(FieldCpf);
    public const string FieldDeedText = nameof(FieldDeedText);
    public const string FieldDeveloperOrApplicant = nameof(FieldDeveloperOrApplicant);
    public const string FieldDocumentNote = nameof(FieldDocumentNote);
    public const string FieldInscriptionNumber = nameof(FieldInscriptionNumber);
    /// <summary>
    /// Holds "FieldMaritalStatus", which is unequal to CadField.MaritalStatus and
    /// FieldDefinitions.MaritalStatus ("MaritalStatus"). The class name never enters a nameof
    /// value, but the Field prefix here is part of the identifier, so it stays.
    /// </summary>
    public const string FieldMaritalStatus = nameof(FieldMaritalStatus);
    public const string FieldMinArea = nameof(FieldMinArea);
    public const string FieldMinFrontage = nameof(FieldMinFrontage);
    public const string FieldMunicipality = nameof(FieldMunicipality);
    /// <summary>
    /// Holds "FieldName". A lookup written against the bare text "Name" would not find it, because
    /// nothing adds or strips the prefix.
    /// </summary>
    public const string FieldName = nameof(FieldName);
    public const string FieldOffice = nameof(FieldOffice);
    public const string FieldPartiesAddress = nameof(FieldPartiesAddress);
    public const string FieldPlanFormat = nameof(FieldPlanFormat);
    public const string FieldRegimeBens = nameof(FieldRegimeBens);
    public const string FieldRegistrationKind = nameof(FieldRegistrationKind);
    public const string FieldRegistrationNumber = nameof(FieldRegistrationNumber);
    public const string FieldService = nameof(FieldService);
    public const string FieldSpouseCpf = nameof(FieldSpouseCpf);
    /// <summary>
    /// FieldState ("FieldState") and CadField.State ("State") are distinct values; only identical
    /// identifiers give identical values.
    /// </summary>
    public const string FieldState = nameof(FieldState);
    public const string FieldTechnicianTitle = nameof(FieldTechnicianTitle);
    /// <summary>
    /// The Fmt* values contain no braces, so string.Format returns each of them unchanged, whatever
    /// arguments it is given.
    /// </summary>
    public const string FmtSurfaceCleared = nameof(FmtSurfaceCleared);
    public const string FmtSurfaceEdited = nameof(FmtSurfaceEdited);
    public const string FmtSurfaceOptions = nameof(FmtSurfaceOptions);
    public const string FormNewWork = nameof(FormNewWork);
    /// <summary>
    /// FormProperty is a prefix of FormPropertyIntro, which in turn is a prefix of
    /// FormPropertyIntroLocked, so only an exact comparison picks out one of the three.
    /// </summary>
    public const string FormProperty = nameof(FormProperty);
    public const string FormPropertyIntro = nameof(FormPropertyIntro);
    public const string FormPropertyIntroLocked = nameof(FormPropertyIntroLocked);
    public const string FormRoleTitleHelp = nameof(FormRoleTitleHelp);
    public const string FormSectionDeed = nameof(FormSectionDeed);
    public const string FormSectionDocument = nameof(FormSectionDocument);
    /// <summary>
    /// FormSectionPeople is a prefix of FormSectionPeople2, and FormSectionProject of
    /// FormSectionProjectHelp. The 2 is a plain character of the value, not a number.
    /// </summary>
    public const string FormSectionPeople = nameof(FormSectionPeople);
    public const string FormSectionPeople2 = nameof(FormSectionPeople2);
    public const string FormSectionProject = nameof(FormSectionProject);
    public const string FormSectionProjectHelp = nameof(FormSectionProjectHelp);
    public const string FormSectionRegistry = nameof(FormSectionRegistry);
    public const string FormSectionSpouse = nameof(FormSectionSpouse);
    public const string FormSectionSurvey = nameof(FormSectionSurvey);
    public const string FormSectionTechnician = nameof(FormSectionTechnician);
    /// <summary>
    /// Holds the identifier text with its trailing underscore. The 0 in it is a plain character,
    /// not a {0} placeholder, so formatting it with arguments leaves it as it is.
    /// </summary>
    public const string Formato_detectado_0pulsa_Intro_o_elige_otro_ = nameof(Formato_detectado_0pulsa_Intro_o_elige_otro_);
    /// <summary>
    /// Hidden, like its neighbours, is a compile-time constant, so it can appear in case labels and
    /// attribute arguments, which the method entries further down cannot.
    /// </summary>
    public const string Hidden = nameof(Hidden);
    public const string I_need_a_closed_polyline = nameof(I_need_a_closed_polyline);
    /// <summary>
    /// The nine Kw* constants each hold their own name, so no two are equal, and none contains a
    /// space.
    /// </summary>
    public const string KwBorder = nameof(KwBorder);
    public const string KwClear = nameof(KwClear);
    public const string KwDisplay = nameof(KwDisplay);
    /// <summary>
    /// KwMaxLength and PromptMaxLength hold different strings although they end alike. Only the
    /// shared ending of the names connects them; the values themselves carry no link.
    /// </summary>
    public const string KwMaxLength = nameof(KwMaxLength);
    public const string KwMinAngle = nameof(KwMinAngle);
    public const string KwOptions = nameof(KwOptions);
    public const string KwPoints = nameof(KwPoints);
    public const string KwRebuild = nameof(KwRebuild);
    public const string KwTriangles = nameof(KwTriangles);
    public const string Location_set_from_the_DEM_1 = nameof(Location_set_from_the_DEM_1);
    /// <summary>
    /// MKTERRAIN is all capitals and has no other-cased twin in this class, so ordinal and
    /// case-insensitive comparison give the same answers for it.
    /// </summary>
    public const string MKTERRAIN = nameof(MKTERRAIN);
    public const string MsgNoTriangle = nameof(MsgNoTriangle);
    public const string MsgNotASurface = nameof(MsgNotASurface);
    /// <summary>
    /// The value keeps the 0 and the word order of the name: "New_surface_name_0Enter_for_that", 32
    /// characters long.
    /// </summary>
    public const string New_surface_name_0Enter_for_that = nameof(New_surface_name_0Enter_for_that);
    public const string New_surface_name_suffix = nameof(New_surface_name_suffix);
    /// <summary>
    /// Holds "Off". Compared with OrdinalIgnoreCase it matches "off" or "OFF"; compared ordinally
    /// it matches only itself.
    /// </summary>
    public const string Off = nameof(Off);
    public const string Pick_a_datum_polyline = nameof(Pick_a_datum_polyline);
    public const string PromptMaxLength = nameof(PromptMaxLength);
    public const string PromptMinAngle = nameof(PromptMinAngle);
    /// <summary>
    /// PromptPickClear and PromptPickUnclear differ by the letters "Un", and neither value is a
    /// prefix of the other, so StartsWith on one never accepts the other.
    /// </summary>
    public const string PromptPickClear = nameof(PromptPickClear);
    public const string PromptPickEnforceEdge = nameof(PromptPickEnforceEdge);
    public const string PromptPickSurfaceEdit = nameof(PromptPickSurfaceEdit);
    public const string PromptPickUnclear = nameof(PromptPickUnclear);
    public const string PromptSurfaceOption = nameof(PromptSurfaceOption);
    /// <summary>
    /// Each Prop* help, tip or invalid text is its own constant per field. For example, PropCpfHelp
    /// and PropCpfInvalid hold different strings that share the prefix "PropCpf".
    /// </summary>
    public const string PropAreaWarnHelp = nameof(PropAreaWarnHelp);
    public const string PropCoordHelp = nameof(PropCoordHelp);
    public const string PropCpfHelp = nameof(PropCpfHelp);
    public const string PropCpfInvalid = nameof(PropCpfInvalid);
    public const string PropDeedTip = nameof(PropDeedTip);
    public const string PropDocumentNoteTip = nameof(PropDocumentNoteTip);
    /// <summary>
    /// PropIssunerHelp is used as spelled, and its value carries the same letters, so any lookup
    /// must use this exact spelling.
    /// </summary>
    public const string PropIssunerHelp = nameof(PropIssunerHelp);
    public const string PropMinAreaTip = nameof(PropMinAreaTip);
    public const string PropMinFrontageTip = nameof(PropMinFrontageTip);
    public const string PropNameHelp = nameof(PropNameHelp);
    public const string PropPeopleLockedHelp = nameof(PropPeopleLockedHelp);
    public const string PropPlanFormatHelp = nameof(PropPlanFormatHelp);
    public const string PropSpouseCpfHelp = nameof(PropSpouseCpfHelp);
    public const string PropSpouseHelp = nameof(PropSpouseHelp);
    public const string PropStateInvalid = nameof(PropStateInvalid);
    /// <summary>
    /// Holds the digits 0, 1 and 2 as literal characters between underscores. string.Format finds
    /// no braces in it, so no argument appears in the result.
    /// </summary>
    public const string Read_0_points_from_1_format_2 = nameof(Read_0_points_from_1_format_2);
    public const string Reading_0_points_work = nameof(Reading_0_points_work);
    /// <summary>
    /// RebuildAuto and RebuildOnShow share "Rebuild" with KwRebuild, whose value is "KwRebuild", so
    /// it equals neither of them.
    /// </summary>
    public const string RebuildAuto = nameof(RebuildAuto);
    public const string RebuildOnShow = nameof(RebuildOnShow);
    /// <summary>
    /// RegistrationMatricula and RegistrationTranscricao are unequal to ReurbDocs.FieldMatricula
    /// and UrbanDocs.KindTranscricao, because each prefix is part of its value.
    /// </summary>
    public const string RegistrationMatricula = nameof(RegistrationMatricula);
    public const string RegistrationTranscricao = nameof(RegistrationTranscricao);
    /// <summary>
    /// ST_moreops mixes letter case. Under OrdinalIgnoreCase it equals "st_MOREOPS" or any other
    /// casing; under Ordinal it equals only itself.
    /// </summary>
    public const string ST_moreops = nameof(ST_moreops);
    public const string Select_datum_polyline_0Enter_when_done = nameof(Select_datum_polyline_0Enter_when_done);
    public const string Showing = nameof(Showing);
    public const string SvcAdjudicacaoReurb = nameof(SvcAdjudicacaoReurb);
    public const string SvcDesmembramento = nameof(SvcDesmembramento);
    public const string SvcUsucapiao = nameof(SvcUsucapiao);
    /// <summary>
    /// TB_Name, TSF and TSURFACE are three distinct values. TSURFACE differs from tsurface further
    /// down only by case: they are equal under OrdinalIgnoreCase and unequal under Ordinal.
    /// </summary>
    public const string TB_Name = nameof(TB_Name);
    public const string TSF = nameof(TSF);
    public const string TSURFACE = nameof(TSURFACE);
    public const string TabApplicant = nameof(TabApplicant);
    public const string TabApplicantHelp = nameof(TabApplicantHelp);
    public const string TabPeople = nameof(TabPeople);
    public const string TabPeopleHelp = nameof(TabPeopleHelp);
    public const string TabTechnicianHelp = nameof(TabTechnicianHelp);
    public const string TitleSurfaceOptions = nameof(TitleSurfaceOptions);
    public const string TxnSurfaceOptions = nameof(TxnSurfaceOptions);
    /// <summary>
    /// YEs and Yes_No are distinct. YEs equals Msg.Yes ("Yes") under OrdinalIgnoreCase but not
    /// under Ordinal.
    /// </summary>
    public const string YEs = nameof(YEs);
    /// <summary>
    /// Yes_No and yes_no near the end differ only in case, so a case-insensitive set or dictionary
    /// would hold them as one key.
    /// </summary>
    public const string Yes_No = nameof(Yes_No);
    /// <summary>
    /// A lone underscore is a legal C# identifier, so nameof gives a one-character value, "_".
    /// </summary>
    public const string _ = nameof(_);
    /// <summary>
    /// The leading underscore lets the name go on with a digit; the value "_1_line_s_skipped" keeps
    /// that underscore as its first character.
    /// </summary>
    public const string _1_line_s_skipped = nameof(_1_line_s_skipped);
    public const string _with_the_location_marked = nameof(_with_the_location_marked);
    public const string app_bullet = nameof(app_bullet);
    /// <summary>
    /// archivo_de_puntos and archivos_de_puntos differ by one letter, s, so an ordinal
    /// StartsWith("archivo") matches both.
    /// </summary>
    public const string archivo_de_puntos = nameof(archivo_de_puntos);
    public const string archivos_de_puntos = nameof(archivos_de_puntos);
    public const string auto = nameof(auto);
    /// <summary>
    /// A two-letter name gives a two-letter value, "be".
    /// </summary>
    public const string be = nameof(be);
    /// <summary>
    /// cmd_reurblotedwg and cmdloc_reurblotedwg differ by "loc" after "cmd", as cmd_urbdwg and
    /// cmdloc_urbdwg do, so all four values are distinct.
    /// </summary>
    public const string cmd_reurblotedwg = nameof(cmd_reurblotedwg);
    public const string cmd_urbdwg = nameof(cmd_urbdwg);
    public const string cmdloc_reurblotedwg = nameof(cmdloc_reurblotedwg);
    public const string cmdloc_urbdwg = nameof(cmdloc_urbdwg);
    public const string desc_reurblotedwg = nameof(desc_reurblotedwg);
    public const string desc_urbdwg = nameof(desc_urbdwg);
    public const string desde = nameof(desde);
    /// <summary>
    /// Holds "dll_6". The 6 is one character of the identifier, not a number the code reads.
    /// </summary>
    public const string dll_6 = nameof(dll_6);
    public const string file_for_the_surface = nameof(file_for_the_surface);
    /// <summary>
    /// in is a C# keyword, so the trailing underscore makes the name legal. The value is "in_",
    /// underscore included, not "in".
    /// </summary>
    public const string in_ = nameof(in_);
    public const string interrupted = nameof(interrupted);
    /// <summary>
    /// Holds lowercase "no". It equals ReurbPt.No and Msg.No ("No") only when compared ignoring
    /// case.
    /// </summary>
    public const string no = nameof(no);
    /// <summary>
    /// perror__ keeps both trailing underscores in its value, eight characters in all.
    /// </summary>
    public const string perror__ = nameof(perror__);
    /// <summary>
    /// The three planlot_* values share "plan" with the five planstyle_* and three planwrite_*
    /// values. planlot_ and planstyle_ part at the fifth character, l against s.
    /// </summary>
    public const string planlot_naoloteada = nameof(planlot_naoloteada);
    public const string planlot_quadra = nameof(planlot_quadra);
    public const string planlot_title = nameof(planlot_title);
    public const string planstyle_classic_label = nameof(planstyle_classic_label);
    public const string planstyle_minimal_label = nameof(planstyle_minimal_label);
    public const string planstyle_modern_label = nameof(planstyle_modern_label);
    public const string planstyle_standard_label = nameof(planstyle_standard_label);
    public const string planstyle_technical_label = nameof(planstyle_technical_label);
    public const string planwrite_no_writer = nameof(planwrite_no_writer);
    public const string planwrite_partial_ext = nameof(planwrite_partial_ext);
    public const string planwrite_version2018 = nameof(planwrite_version2018);
    public const string point_count_format = nameof(point_count_format);
    public const string reurb_date_culture = nameof(reurb_date_culture);
    public const string reurb_date_format = nameof(reurb_date_format);
    /// <summary>
    /// reurb_no_nucleus and reurb_none share the prefix "reurb_no", so a prefix match on it returns
    /// both.
    /// </summary>
    public const string reurb_no_nucleus = nameof(reurb_no_nucleus);
    public const string reurb_none = nameof(reurb_none);
    public const string reurb_wrote = nameof(reurb_wrote);
    /// <summary>
    /// reurblot_dwg_on and reurblot_dwgs_on differ by one s, and reurblot_dwg_none does not start
    /// with reurblot_dwg_on. A StartsWith test on either "on" value therefore picks only itself.
    /// </summary>
    public const string reurblot_dwg_none = nameof(reurblot_dwg_none);
    public const string reurblot_dwg_on = nameof(reurblot_dwg_on);
    public const string reurblot_dwgs_on = nameof(reurblot_dwgs_on);
    /// <summary>
    /// At 50 characters this is the longest value in Strings; the double underscore passes into the
    /// value unchanged.
    /// </summary>
    public const string ruta_del_archivo__entre_comillas_si_tiene_espacios = nameof(ruta_del_archivo__entre_comillas_si_tiene_espacios);
    public const string seeded_from_a_DEM = nameof(seeded_from_a_DEM);
    public const string skipped_ = nameof(skipped_);
    /// <summary>
    /// Holds "t_", two characters. It is distinct from tsurface and tin_dat_pts_csv_kot, although
    /// all three begin with t.
    /// </summary>
    public const string t_ = nameof(t_);
    /// <summary>
    /// Holds exactly its identifier, so splitting the value on '_' yields five parts: tin, dat,
    /// pts, csv and kot.
    /// </summary>
    public const string tin_dat_pts_csv_kot = nameof(tin_dat_pts_csv_kot);
    public const string tsurface = nameof(tsurface);
    /// <summary>
    /// The value ends in "dxf" with no dot before it, so it never equals a file extension such as
    /// ".dxf".
    /// </summary>
    public const string urb_ext_dxf = nameof(urb_ext_dxf);
    public const string urbdwg_empty = nameof(urbdwg_empty);
    public const string urbdwg_folder = nameof(urbdwg_folder);
    public const string urbdwg_images = nameof(urbdwg_images);
    public const string urbdwg_quadra_lote = nameof(urbdwg_quadra_lote);
    /// <summary>
    /// yes_no is the last constant. The methods that follow are run at each call instead of being
    /// folded in at compile time.
    /// </summary>
    public const string yes_no = nameof(yes_no);
    /// <summary>
    /// Returns "A" for any arguments, or none. The params array is built at the call and never
    /// read, so A(), A(null) and A(1, "x") all give the same string.
    /// </summary>
    public static string A(params object?[] args) => nameof(A);
    /// <summary>
    /// Returns "AnnoCola". As a method rather than a const it cannot be a switch case label, so
    /// callers can only compare against its result at run time.
    /// </summary>
    public static string AnnoCola(params object?[] args) => nameof(AnnoCola);
    /// <summary>
    /// BIX and BIx differ only in the case of the last letter: equal under OrdinalIgnoreCase,
    /// unequal under Ordinal. A case-insensitive dictionary could hold only one of them.
    /// </summary>
    public static string BIX(params object?[] args) => nameof(BIX);
    public static string BIx(params object?[] args) => nameof(BIx);
    /// <summary>
    /// BOt and BOu differ only in their last letter; both ignore their arguments.
    /// </summary>
    public static string BOt(params object?[] args) => nameof(BOt);
    public static string BOu(params object?[] args) => nameof(BOu);
    /// <summary>
    /// BYS, BYV and BYt share "BY". Their values differ from the By* methods below in the case of
    /// the Y as well as in the letter after it.
    /// </summary>
    public static string BYS(params object?[] args) => nameof(BYS);
    public static string BYV(params object?[] args) => nameof(BYV);
    public static string BYt(params object?[] args) => nameof(BYt);
    /// <summary>
    /// The By* run: ByA, ByX, ByY and ByZ, then Bye, Byp, Byx and Byy, each returning its own name.
    /// </summary>
    public static string ByA(params object?[] args) => nameof(ByA);
    /// <summary>
    /// ByX and Byx further down are equal ignoring case, as are ByY and Byy; only ordinal
    /// comparison keeps each pair apart.
    /// </summary>
    public static string ByX(params object?[] args) => nameof(ByX);
    public static string ByY(params object?[] args) => nameof(ByY);
    public static string ByZ(params object?[] args) => nameof(ByZ);
    public static string Bye(params object?[] args) => nameof(Bye);
    public static string Byp(params object?[] args) => nameof(Byp);
    public static string Byx(params object?[] args) => nameof(Byx);
    public static string Byy(params object?[] args) => nameof(Byy);
    /// <summary>
    /// CFX, CFY and CFZ pair with CFx, CFy and CFz, and CfA to CfE pair with Cfa to Cfe. Each pair
    /// is equal under OrdinalIgnoreCase; CfF has no such partner.
    /// </summary>
    public static string CFX(params object?[] args) => nameof(CFX);
    public static string CFY(params object?[] args) => nameof(CFY);
    public static string CFZ(params object?[] args) => nameof(CFZ);
    public static string CFx(params object?[] args) => nameof(CFx);
    public static string CFy(params object?[] args) => nameof(CFy);
    public static string CFz(params object?[] args) => nameof(CFz);
    /// <summary>
    /// CfC, CfD, CfE and CfF also exist in Resources.StringTable and return the same text there,
    /// because nameof ignores the enclosing class: Strings.CfC() and Resources.StringTable.CfC()
    /// both give "CfC".
    /// </summary>
    public static string CfA(params object?[] args) => nameof(CfA);
    public static string CfB(params object?[] args) => nameof(CfB);
    public static string CfC(params object?[] args) => nameof(CfC);
    public static string CfD(params object?[] args) => nameof(CfD);
    public static string CfE(params object?[] args) => nameof(CfE);
    public static string CfF(params object?[] args) => nameof(CfF);
    /// <summary>
    /// Cfc, Cfd and Cfe likewise equal Resources.StringTable.Cfc, Cfd and Cfe under ordinal
    /// comparison.
    /// </summary>
    public static string Cfa(params object?[] args) => nameof(Cfa);
    public static string Cfb(params object?[] args) => nameof(Cfb);
    public static string Cfc(params object?[] args) => nameof(Cfc);
    public static string Cfd(params object?[] args) => nameof(Cfd);
    public static string Cfe(params object?[] args) => nameof(Cfe);
    /// <summary>
    /// Returns "Get" and nothing more; it looks nothing up by its arguments.
    /// </summary>
    public static string Get(params object?[] args) => nameof(Get);
    /// <summary>
    /// Each GetString* method returns its full name with the number, so GetString10097(3) gives
    /// "GetString10097". The number is never parsed or used as an index.
    /// </summary>
    public static string GetString10097(params object?[] args) => nameof(GetString10097);
    public static string GetString10098(params object?[] args) => nameof(GetString10098);
    public static string GetString10099(params object?[] args) => nameof(GetString10099);
    public static string GetString10100(params object?[] args) => nameof(GetString10100);
    public static string GetString10101(params object?[] args) => nameof(GetString10101);
    public static string GetString10102(params object?[] args) => nameof(GetString10102);
    public static string GetString10103(params object?[] args) => nameof(GetString10103);
    public static string GetString10104(params object?[] args) => nameof(GetString10104);
    public static string GetString10105(params object?[] args) => nameof(GetString10105);
    public static string GetString10106(params object?[] args) => nameof(GetString10106);
    public static string GetString10107(params object?[] args) => nameof(GetString10107);
    public static string GetString10108(params object?[] args) => nameof(GetString10108);
    public static string GetString10109(params object?[] args) => nameof(GetString10109);
    /// <summary>
    /// GetString10097 to GetString10161 make a run of 65 consecutive numbers. Each is a separate
    /// method, so a caller stepping through the run must name each one; there is no indexed access.
    /// </summary>
    public static string GetString10110(params object?[] args) => nameof(GetString10110);
    public static string GetString10111(params object?[] args) => nameof(GetString10111);
    public static string GetString10112(params object?[] args) => nameof(GetString10112);
    public static string GetString10113(params object?[] args) => nameof(GetString10113);
    public static string GetString10114(params object?[] args) => nameof(GetString10114);
    public static string GetString10115(params object?[] args) => nameof(GetString10115);
    public static string GetString10116(params object?[] args) => nameof(GetString10116);
    public static string GetString10117(params object?[] args) => nameof(GetString10117);
    public static string GetString10118(params object?[] args) => nameof(GetString10118);
    public static string GetString10119(params object?[] args) => nameof(GetString10119);
    public static string GetString10120(params object?[] args) => nameof(GetString10120);
    public static string GetString10121(params object?[] args) => nameof(GetString10121);
    public static string GetString10122(params object?[] args) => nameof(GetString10122);
    public static string GetString10123(params object?[] args) => nameof(GetString10123);
    public static string GetString10124(params object?[] args) => nameof(GetString10124);
    /// <summary>
    /// Each call that passes one or more arguments allocates a fresh params array, even though the
    /// result does not depend on it.
    /// </summary>
    public static string GetString10125(params object?[] args) => nameof(GetString10125);
    public static string GetString10126(params object?[] args) => nameof(GetString10126);
    public static string GetString10127(params object?[] args) => nameof(GetString10127);
    public static string GetString10128(params object?[] args) => nameof(GetString10128);
    public static string GetString10129(params object?[] args) => nameof(GetString10129);
    public static string GetString10130(params object?[] args) => nameof(GetString10130);
    public static string GetString10131(params object?[] args) => nameof(GetString10131);
    public static string GetString10132(params object?[] args) => nameof(GetString10132);
    public static string GetString10133(params object?[] args) => nameof(GetString10133);
    public static string GetString10134(params object?[] args) => nameof(GetString10134);
    public static string GetString10135(params object?[] args) => nameof(GetString10135);
    public static string GetString10136(params object?[] args) => nameof(GetString10136);
    public static string GetString10137(params object?[] args) => nameof(GetString10137);
    public static string GetString10138(params object?[] args) => nameof(GetString10138);
    public static string GetString10139(params object?[] args) => nameof(GetString10139);
    /// <summary>
    /// Returns "GetString10140", 14 characters, like every name in this run: nine for GetString and
    /// five digits.
    /// </summary>
    public static string GetString10140(params object?[] args) => nameof(GetString10140);
    public static string GetString10141(params object?[] args) => nameof(GetString10141);
    public static string GetString10142(params object?[] args) => nameof(GetString10142);
    public static string GetString10143(params object?[] args) => nameof(GetString10143);
    public static string GetString10144(params object?[] args) => nameof(GetString10144);
    public static string GetString10145(params object?[] args) => nameof(GetString10145);
    public static string GetString10146(params object?[] args) => nameof(GetString10146);
    public static string GetString10147(params object?[] args) => nameof(GetString10147);
    public static string GetString10148(params object?[] args) => nameof(GetString10148);
    public static string GetString10149(params object?[] args) => nameof(GetString10149);
    public static string GetString10150(params object?[] args) => nameof(GetString10150);
    public static string GetString10151(params object?[] args) => nameof(GetString10151);
    public static string GetString10152(params object?[] args) => nameof(GetString10152);
    public static string GetString10153(params object?[] args) => nameof(GetString10153);
    public static string GetString10154(params object?[] args) => nameof(GetString10154);
    public static string GetString10155(params object?[] args) => nameof(GetString10155);
    public static string GetString10156(params object?[] args) => nameof(GetString10156);
    public static string GetString10157(params object?[] args) => nameof(GetString10157);
    public static string GetString10158(params object?[] args) => nameof(GetString10158);
    public static string GetString10159(params object?[] args) => nameof(GetString10159);
    public static string GetString10160(params object?[] args) => nameof(GetString10160);
    public static string GetString10161(params object?[] args) => nameof(GetString10161);
    /// <summary>
    /// From here the numbers sort as text, not as values: GetString1545 comes before GetString165,
    /// and GetString2319 before GetString239, because comparison stops at the first character that
    /// differs.
    /// </summary>
    public static string GetString1126(params object?[] args) => nameof(GetString1126);
    public static string GetString1545(params object?[] args) => nameof(GetString1545);
    public static string GetString165(params object?[] args) => nameof(GetString165);
    /// <summary>
    /// GetString170 and GetString916 also exist in Resources.StringTable and return the same text,
    /// so a call to either class gives an equal string.
    /// </summary>
    public static string GetString167(params object?[] args) => nameof(GetString167);
    public static string GetString170(params object?[] args) => nameof(GetString170);
    public static string GetString199(params object?[] args) => nameof(GetString199);
    public static string GetString205(params object?[] args) => nameof(GetString205);
    public static string GetString208(params object?[] args) => nameof(GetString208);
    /// <summary>
    /// GetString2208 is 13 characters and GetString208 is 12: the length is the digit count plus
    /// nine for the GetString prefix.
    /// </summary>
    public static string GetString2208(params object?[] args) => nameof(GetString2208);
    public static string GetString2319(params object?[] args) => nameof(GetString2319);
    public static string GetString239(params object?[] args) => nameof(GetString239);
    public static string GetString2516(params object?[] args) => nameof(GetString2516);
    public static string GetString2540(params object?[] args) => nameof(GetString2540);
    public static string GetString2758(params object?[] args) => nameof(GetString2758);
    public static string GetString3157(params object?[] args) => nameof(GetString3157);
    public static string GetString3181(params object?[] args) => nameof(GetString3181);
    public static string GetString3185(params object?[] args) => nameof(GetString3185);
    public static string GetString323(params object?[] args) => nameof(GetString323);
    public static string GetString3258(params object?[] args) => nameof(GetString3258);
    public static string GetString3278(params object?[] args) => nameof(GetString3278);
    public static string GetString3283(params object?[] args) => nameof(GetString3283);
    public static string GetString3292(params object?[] args) => nameof(GetString3292);
    /// <summary>
    /// The params array is declared as object?, so null elements are accepted, and none is
    /// dereferenced.
    /// </summary>
    public static string GetString3886(params object?[] args) => nameof(GetString3886);
    /// <summary>
    /// GetString4263 and GetString4264 are adjacent numbers but separate methods; each returns only
    /// its own name.
    /// </summary>
    public static string GetString4263(params object?[] args) => nameof(GetString4263);
    public static string GetString4264(params object?[] args) => nameof(GetString4264);
    public static string GetString4334(params object?[] args) => nameof(GetString4334);
    public static string GetString5694(params object?[] args) => nameof(GetString5694);
    public static string GetString5695(params object?[] args) => nameof(GetString5695);
    public static string GetString6040(params object?[] args) => nameof(GetString6040);
    public static string GetString8764(params object?[] args) => nameof(GetString8764);
    public static string GetString916(params object?[] args) => nameof(GetString916);
    public static string GetString923(params object?[] args) => nameof(GetString923);
    /// <summary>
    /// Returns "Slice" and cuts nothing; its arguments are ignored like everyone else's.
    /// </summary>
    public static string Slice(params object?[] args) => nameof(Slice);
    /// <summary>
    /// A two-letter name; the value is those two letters, "Yo".
    /// </summary>
    public static string Yo(params object?[] args) => nameof(Yo);
    /// <summary>
    /// Among aAM, aAP, aRI, aRJ, aRi and aRk, only aRI and aRi are equal ignoring case.
    /// </summary>
    public static string aAM(params object?[] args) => nameof(aAM);
    /// <summary>
    /// aAP also exists in Resources.StringTable with the same result.
    /// </summary>
    public static string aAP(params object?[] args) => nameof(aAP);
    public static string aRI(params object?[] args) => nameof(aRI);
    public static string aRJ(params object?[] args) => nameof(aRJ);
    public static string aRi(params object?[] args) => nameof(aRi);
    public static string aRk(params object?[] args) => nameof(aRk);
    /// <summary>
    /// adi, ahY, bUf, bYX and btI also exist in Resources.StringTable, and each returns the same
    /// string in both classes.
    /// </summary>
    public static string adF(params object?[] args) => nameof(adF);
    public static string adi(params object?[] args) => nameof(adi);
    public static string ahY(params object?[] args) => nameof(ahY);
    public static string amI(params object?[] args) => nameof(amI);
    public static string bMO(params object?[] args) => nameof(bMO);
    public static string bUf(params object?[] args) => nameof(bUf);
    public static string bYX(params object?[] args) => nameof(bYX);
    public static string bgK(params object?[] args) => nameof(bgK);
    public static string btI(params object?[] args) => nameof(btI);
    /// <summary>
    /// cVA through cVZ and cVa through cVy are 51 methods. Under OrdinalIgnoreCase each of cVA to
    /// cVY equals its lowercase partner, and cVZ, with no cVz, is the only one left unpaired.
    /// </summary>
    public static string cVA(params object?[] args) => nameof(cVA);
    public static string cVB(params object?[] args) => nameof(cVB);
    public static string cVC(params object?[] args) => nameof(cVC);
    public static string cVD(params object?[] args) => nameof(cVD);
    public static string cVE(params object?[] args) => nameof(cVE);
    public static string cVF(params object?[] args) => nameof(cVF);
    public static string cVG(params object?[] args) => nameof(cVG);
    public static string cVH(params object?[] args) => nameof(cVH);
    public static string cVI(params object?[] args) => nameof(cVI);
    public static string cVJ(params object?[] args) => nameof(cVJ);
    public static string cVK(params object?[] args) => nameof(cVK);
    public static string cVL(params object?[] args) => nameof(cVL);
    public static string cVM(params object?[] args) => nameof(cVM);
    public static string cVN(params object?[] args) => nameof(cVN);
    public static string cVO(params object?[] args) => nameof(cVO);
    public static string cVP(params object?[] args) => nameof(cVP);
    public static string cVQ(params object?[] args) => nameof(cVQ);
    public static string cVR(params object?[] args) => nameof(cVR);
    public static string cVS(params object?[] args) => nameof(cVS);
    public static string cVT(params object?[] args) => nameof(cVT);
    public static string cVU(params object?[] args) => nameof(cVU);
    public static string cVV(params object?[] args) => nameof(cVV);
    public static string cVW(params object?[] args) => nameof(cVW);
    public static string cVX(params object?[] args) => nameof(cVX);
    public static string cVY(params object?[] args) => nameof(cVY);
    public static string cVZ(params object?[] args) => nameof(cVZ);
    /// <summary>
    /// cVa begins the lowercase half. Ordinal order puts it after cVZ because every uppercase
    /// letter sorts before every lowercase one.
    /// </summary>
    public static string cVa(params object?[] args) => nameof(cVa);
    public static string cVb(params object?[] args) => nameof(cVb);
    public static string cVc(params object?[] args) => nameof(cVc);
    public static string cVd(params object?[] args) => nameof(cVd);
    public static string cVe(params object?[] args) => nameof(cVe);
    public static string cVf(params object?[] args) => nameof(cVf);
    public static string cVg(params object?[] args) => nameof(cVg);
    public static string cVh(params object?[] args) => nameof(cVh);
    public static string cVi(params object?[] args) => nameof(cVi);
    public static string cVj(params object?[] args) => nameof(cVj);
    public static string cVk(params object?[] args) => nameof(cVk);
    public static string cVl(params object?[] args) => nameof(cVl);
    public static string cVm(params object?[] args) => nameof(cVm);
    public static string cVn(params object?[] args) => nameof(cVn);
    public static string cVo(params object?[] args) => nameof(cVo);
    public static string cVp(params object?[] args) => nameof(cVp);
    public static string cVq(params object?[] args) => nameof(cVq);
    public static string cVr(params object?[] args) => nameof(cVr);
    public static string cVs(params object?[] args) => nameof(cVs);
    public static string cVt(params object?[] args) => nameof(cVt);
    public static string cVu(params object?[] args) => nameof(cVu);
    public static string cVv(params object?[] args) => nameof(cVv);
    public static string cVw(params object?[] args) => nameof(cVw);
    public static string cVx(params object?[] args) => nameof(cVx);
    public static string cVy(params object?[] args) => nameof(cVy);
    /// <summary>
    /// Among csS, csr, cuZ, cuy and cuz, only cuZ and cuz are equal ignoring case.
    /// </summary>
    public static string csS(params object?[] args) => nameof(csS);
    public static string csr(params object?[] args) => nameof(csr);
    public static string cuZ(params object?[] args) => nameof(cuZ);
    public static string cuy(params object?[] args) => nameof(cuy);
    public static string cuz(params object?[] args) => nameof(cuz);
    /// <summary>
    /// du, lT and oq are the last three methods. Each name is two letters, and each returns exactly
    /// those two letters.
    /// </summary>
    public static string du(params object?[] args) => nameof(du);
    public static string lT(params object?[] args) => nameof(lT);
    public static string oq(params object?[] args) => nameof(oq);
}

/// <summary>
/// Resources wraps one nested class and has no members of its own, so code reaches the table as
/// Resources.StringTable.
/// </summary>
internal static class Resources
{
    /// <summary>
    /// StringTable holds methods only, no constants, so none of its values can be a case label.
    /// Each call returns its own name.
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// BLZ and BOU return their names; they open the class because uppercase B names sort
        /// before C.
        /// </summary>
        public static string BLZ(params object?[] args) => nameof(BLZ);
        public static string BOU(params object?[] args) => nameof(BOU);
        public static string Bpy(params object?[] args) => nameof(Bpy);
        /// <summary>
        /// Under OrdinalIgnoreCase, seven of these collide with lowercase twins below: CfC, CfD,
        /// CfE, CfQ, CfU, CfV and CfW. CfF, CfG, CfR and CfX have none.
        /// </summary>
        public static string CfC(params object?[] args) => nameof(CfC);
        public static string CfD(params object?[] args) => nameof(CfD);
        public static string CfE(params object?[] args) => nameof(CfE);
        public static string CfF(params object?[] args) => nameof(CfF);
        public static string CfG(params object?[] args) => nameof(CfG);
        public static string CfQ(params object?[] args) => nameof(CfQ);
        public static string CfR(params object?[] args) => nameof(CfR);
        public static string CfU(params object?[] args) => nameof(CfU);
        public static string CfV(params object?[] args) => nameof(CfV);
        public static string CfW(params object?[] args) => nameof(CfW);
        public static string CfX(params object?[] args) => nameof(CfX);
        /// <summary>
        /// Cfc, Cfd and Cfe equal Strings.Cfc, Cfd and Cfe under ordinal comparison.
        /// </summary>
        public static string Cfc(params object?[] args) => nameof(Cfc);
        public static string Cfd(params object?[] args) => nameof(Cfd);
        public static string Cfe(params object?[] args) => nameof(Cfe);
        public static string Cfq(params object?[] args) => nameof(Cfq);
        public static string Cfu(params object?[] args) => nameof(Cfu);
        public static string Cfv(params object?[] args) => nameof(Cfv);
        public static string Cfw(params object?[] args) => nameof(Cfw);
        /// <summary>
        /// The numbers here follow text order: GetString1632 before GetString170, GetString2368
        /// before GetString237, and GetString33 before GetString3348.
        /// </summary>
        public static string GetString1109(params object?[] args) => nameof(GetString1109);
        public static string GetString1258(params object?[] args) => nameof(GetString1258);
        public static string GetString1262(params object?[] args) => nameof(GetString1262);
        public static string GetString1632(params object?[] args) => nameof(GetString1632);
        /// <summary>
        /// Returns the same string as Strings.GetString170, though the two are separate methods on
        /// separate classes.
        /// </summary>
        public static string GetString170(params object?[] args) => nameof(GetString170);
        public static string GetString1758(params object?[] args) => nameof(GetString1758);
        public static string GetString203(params object?[] args) => nameof(GetString203);
        public static string GetString2368(params object?[] args) => nameof(GetString2368);
        public static string GetString237(params object?[] args) => nameof(GetString237);
        public static string GetString2753(params object?[] args) => nameof(GetString2753);
        public static string GetString2815(params object?[] args) => nameof(GetString2815);
        public static string GetString2937(params object?[] args) => nameof(GetString2937);
        public static string GetString3222(params object?[] args) => nameof(GetString3222);
        /// <summary>
        /// GetString33 to GetString36, GetString40 and GetString41 carry two-digit numbers, so
        /// their values are 11 characters long.
        /// </summary>
        public static string GetString33(params object?[] args) => nameof(GetString33);
        public static string GetString3348(params object?[] args) => nameof(GetString3348);
        public static string GetString34(params object?[] args) => nameof(GetString34);
        public static string GetString35(params object?[] args) => nameof(GetString35);
        public static string GetString3556(params object?[] args) => nameof(GetString3556);
        public static string GetString3563(params object?[] args) => nameof(GetString3563);
        public static string GetString36(params object?[] args) => nameof(GetString36);
        public static string GetString3675(params object?[] args) => nameof(GetString3675);
        public static string GetString3676(params object?[] args) => nameof(GetString3676);
        public static string GetString40(params object?[] args) => nameof(GetString40);
        public static string GetString4012(params object?[] args) => nameof(GetString4012);
        public static string GetString41(params object?[] args) => nameof(GetString41);
        public static string GetString4624(params object?[] args) => nameof(GetString4624);
        public static string GetString4648(params object?[] args) => nameof(GetString4648);
        public static string GetString4946(params object?[] args) => nameof(GetString4946);
        /// <summary>
        /// GetString4946 to GetString4949 are four consecutive numbers, and the run goes on with
        /// 4953, 4954 and 4955. Each name is a method of its own.
        /// </summary>
        public static string GetString4947(params object?[] args) => nameof(GetString4947);
        public static string GetString4948(params object?[] args) => nameof(GetString4948);
        public static string GetString4949(params object?[] args) => nameof(GetString4949);
        public static string GetString4953(params object?[] args) => nameof(GetString4953);
        public static string GetString4954(params object?[] args) => nameof(GetString4954);
        public static string GetString4955(params object?[] args) => nameof(GetString4955);
        public static string GetString4975(params object?[] args) => nameof(GetString4975);
        public static string GetString5002(params object?[] args) => nameof(GetString5002);
        public static string GetString5004(params object?[] args) => nameof(GetString5004);
        public static string GetString5006(params object?[] args) => nameof(GetString5006);
        public static string GetString5008(params object?[] args) => nameof(GetString5008);
        public static string GetString5015(params object?[] args) => nameof(GetString5015);
        public static string GetString5023(params object?[] args) => nameof(GetString5023);
        public static string GetString5056(params object?[] args) => nameof(GetString5056);
        public static string GetString5057(params object?[] args) => nameof(GetString5057);
        public static string GetString5077(params object?[] args) => nameof(GetString5077);
        public static string GetString5078(params object?[] args) => nameof(GetString5078);
        public static string GetString5079(params object?[] args) => nameof(GetString5079);
        public static string GetString5080(params object?[] args) => nameof(GetString5080);
        public static string GetString5081(params object?[] args) => nameof(GetString5081);
        public static string GetString5082(params object?[] args) => nameof(GetString5082);
        public static string GetString5083(params object?[] args) => nameof(GetString5083);
        public static string GetString5084(params object?[] args) => nameof(GetString5084);
        public static string GetString5121(params object?[] args) => nameof(GetString5121);
        /// <summary>
        /// GetString5128 to GetString5151 form 24 consecutive methods, each returning its name with
        /// the number as four digits of text.
        /// </summary>
        public static string GetString5128(params object?[] args) => nameof(GetString5128);
        public static string GetString5129(params object?[] args) => nameof(GetString5129);
        public static string GetString5130(params object?[] args) => nameof(GetString5130);
        public static string GetString5131(params object?[] args) => nameof(GetString5131);
        public static string GetString5132(params object?[] args) => nameof(GetString5132);
        public static string GetString5133(params object?[] args) => nameof(GetString5133);
        public static string GetString5134(params object?[] args) => nameof(GetString5134);
        public static string GetString5135(params object?[] args) => nameof(GetString5135);
        public static string GetString5136(params object?[] args) => nameof(GetString5136);
        public static string GetString5137(params object?[] args) => nameof(GetString5137);
        public static string GetString5138(params object?[] args) => nameof(GetString5138);
        public static string GetString5139(params object?[] args) => nameof(GetString5139);
        public static string GetString5140(params object?[] args) => nameof(GetString5140);
        public static string GetString5141(params object?[] args) => nameof(GetString5141);
        public static string GetString5142(params object?[] args) => nameof(GetString5142);
        public static string GetString5143(params object?[] args) => nameof(GetString5143);
        public static string GetString5144(params object?[] args) => nameof(GetString5144);
        public static string GetString5145(params object?[] args) => nameof(GetString5145);
        public static string GetString5146(params object?[] args) => nameof(GetString5146);
        public static string GetString5147(params object?[] args) => nameof(GetString5147);
        public static string GetString5148(params object?[] args) => nameof(GetString5148);
        public static string GetString5149(params object?[] args) => nameof(GetString5149);
        public static string GetString5150(params object?[] args) => nameof(GetString5150);
        public static string GetString5151(params object?[] args) => nameof(GetString5151);
        /// <summary>
        /// 5191, 5193 and 5195 step by two, and their results share the prefix "GetString519".
        /// </summary>
        public static string GetString5191(params object?[] args) => nameof(GetString5191);
        public static string GetString5193(params object?[] args) => nameof(GetString5193);
        public static string GetString5195(params object?[] args) => nameof(GetString5195);
        public static string GetString5223(params object?[] args) => nameof(GetString5223);
        public static string GetString6431(params object?[] args) => nameof(GetString6431);
        /// <summary>
        /// GetString7500 and GetString7501 are followed by 7507 and then 7546 to 7551, six
        /// consecutive values.
        /// </summary>
        public static string GetString7500(params object?[] args) => nameof(GetString7500);
        public static string GetString7501(params object?[] args) => nameof(GetString7501);
        public static string GetString7507(params object?[] args) => nameof(GetString7507);
        public static string GetString7546(params object?[] args) => nameof(GetString7546);
        public static string GetString7547(params object?[] args) => nameof(GetString7547);
        public static string GetString7548(params object?[] args) => nameof(GetString7548);
        public static string GetString7549(params object?[] args) => nameof(GetString7549);
        public static string GetString7550(params object?[] args) => nameof(GetString7550);
        public static string GetString7551(params object?[] args) => nameof(GetString7551);
        /// <summary>
        /// GetString889 and GetString898 use the same digits in a different order, so their values
        /// differ. Ordinal text order puts both after every GetString7xxx.
        /// </summary>
        public static string GetString889(params object?[] args) => nameof(GetString889);
        public static string GetString898(params object?[] args) => nameof(GetString898);
        /// <summary>
        /// GetString916 equals Strings.GetString916. GetString922 has no equal in Strings, which
        /// holds GetString923 instead.
        /// </summary>
        public static string GetString916(params object?[] args) => nameof(GetString916);
        public static string GetString922(params object?[] args) => nameof(GetString922);
        /// <summary>
        /// MF, PO and XE each return their two-letter name and ignore their arguments.
        /// </summary>
        public static string MF(params object?[] args) => nameof(MF);
        public static string PO(params object?[] args) => nameof(PO);
        public static string XE(params object?[] args) => nameof(XE);
        /// <summary>
        /// The lowercase-led names start here. aAP, adi, ahY, bUf, bYX and btI also exist in
        /// Strings with the same result.
        /// </summary>
        public static string aAP(params object?[] args) => nameof(aAP);
        public static string aRM(params object?[] args) => nameof(aRM);
        public static string aaj(params object?[] args) => nameof(aaj);
        public static string aas(params object?[] args) => nameof(aas);
        public static string adi(params object?[] args) => nameof(adi);
        public static string aee(params object?[] args) => nameof(aee);
        public static string ahY(params object?[] args) => nameof(ahY);
        public static string aju(params object?[] args) => nameof(aju);
        public static string aoF(params object?[] args) => nameof(aoF);
        public static string aog(params object?[] args) => nameof(aog);
        public static string aqQ(params object?[] args) => nameof(aqQ);
        public static string aso(params object?[] args) => nameof(aso);
        public static string atS(params object?[] args) => nameof(atS);
        public static string bAT(params object?[] args) => nameof(bAT);
        public static string bGX(params object?[] args) => nameof(bGX);
        public static string bHL(params object?[] args) => nameof(bHL);
        public static string bUf(params object?[] args) => nameof(bUf);
        public static string bVO(params object?[] args) => nameof(bVO);
        public static string bYX(params object?[] args) => nameof(bYX);
        public static string bnm(params object?[] args) => nameof(bnm);
        public static string btI(params object?[] args) => nameof(btI);
        /// <summary>
        /// buX and bux are equal ignoring case; buw is distinct from both.
        /// </summary>
        public static string buX(params object?[] args) => nameof(buX);
        public static string buw(params object?[] args) => nameof(buw);
        public static string bux(params object?[] args) => nameof(bux);
        /// <summary>
        /// kA, ul and uo close the table. ul and uo differ in one letter and never compare equal.
        /// </summary>
        public static string kA(params object?[] args) => nameof(kA);
        public static string ul(params object?[] args) => nameof(ul);
        public static string uo(params object?[] args) => nameof(uo);
    }
}

/// <summary>
/// L nests five classes whose only member is Count, so all five hold "Count" and L.Slopes.Count ==
/// L.Spots.Count is true. Once such a value is a string, nothing tells which class it came from.
/// </summary>
internal static class L
{
    internal static class AutoArea
    {
        /// <summary>
        /// L.AutoArea.Count is "Count", not "AutoArea.Count": nameof on a member yields only its
        /// simple name.
        /// </summary>
        public const string Count = nameof(Count);
    }
    internal static class ContourLines
    {
        public const string Count = nameof(Count);
    }
    internal static class SlopeLines
    {
        public const string Count = nameof(Count);
    }
    internal static class Slopes
    {
        public const string Count = nameof(Count);
    }
    internal static class Spots
    {
        /// <summary>
        /// This Count also equals Points.Count; every Count constant in this file holds the same
        /// value.
        /// </summary>
        public const string Count = nameof(Count);
    }
    /// <summary>
    /// AutoContours, HeightMm and SpacingMm hold their names. The Mm ending is part of the text,
    /// and no unit conversion comes with it.
    /// </summary>
    public const string AutoContours = nameof(AutoContours);
    public const string HeightMm = nameof(HeightMm);
    /// <summary>
    /// Holds "Keyword_Sair" with its prefix, so it is unequal to a bare "Sair".
    /// </summary>
    public const string Keyword_Sair = nameof(Keyword_Sair);
    /// <summary>
    /// Every Loteamento_* constant begins with the 11-character prefix "Loteamento_", so a
    /// StartsWith test on it selects all of them and nothing else in L.
    /// </summary>
    public const string Loteamento_areaMin_label = nameof(Loteamento_areaMin_label);
    public const string Loteamento_area_max = nameof(Loteamento_area_max);
    /// <summary>
    /// The five Loteamento_area_side_* sides plus their two _desc variants are seven separate
    /// strings. Loteamento_area_side_south is a prefix of Loteamento_area_side_south_desc, so
    /// StartsWith on the shorter one also accepts the longer.
    /// </summary>
    public const string Loteamento_area_side_all = nameof(Loteamento_area_side_all);
    public const string Loteamento_area_side_east = nameof(Loteamento_area_side_east);
    public const string Loteamento_area_side_north = nameof(Loteamento_area_side_north);
    public const string Loteamento_area_side_south = nameof(Loteamento_area_side_south);
    public const string Loteamento_area_side_south_desc = nameof(Loteamento_area_side_south_desc);
    public const string Loteamento_area_side_west = nameof(Loteamento_area_side_west);
    public const string Loteamento_area_side_west_desc = nameof(Loteamento_area_side_west_desc);
    /// <summary>
    /// Loteamento_area_width is likewise a prefix of Loteamento_area_width_value, so only an exact
    /// comparison separates them.
    /// </summary>
    public const string Loteamento_area_width = nameof(Loteamento_area_width);
    public const string Loteamento_area_width_value = nameof(Loteamento_area_width_value);
    public const string Loteamento_avenueEvery_label = nameof(Loteamento_avenueEvery_label);
    public const string Loteamento_avenue_label = nameof(Loteamento_avenue_label);
    public const string Loteamento_blockLen_label = nameof(Loteamento_blockLen_label);
    public const string Loteamento_corner_label = nameof(Loteamento_corner_label);
    /// <summary>
    /// Loteamento_corner_roundingKw and Loteamento_corner_sharpKw are distinct values, so an answer
    /// equal to one never equals the other.
    /// </summary>
    public const string Loteamento_corner_prompt = nameof(Loteamento_corner_prompt);
    public const string Loteamento_corner_roundingDesc = nameof(Loteamento_corner_roundingDesc);
    public const string Loteamento_corner_roundingKw = nameof(Loteamento_corner_roundingKw);
    public const string Loteamento_corner_sharpKw = nameof(Loteamento_corner_sharpKw);
    public const string Loteamento_depth_label = nameof(Loteamento_depth_label);
    public const string Loteamento_dim_fields_tip = nameof(Loteamento_dim_fields_tip);
    public const string Loteamento_form_launch = nameof(Loteamento_form_launch);
    public const string Loteamento_frontMin_label = nameof(Loteamento_frontMin_label);
    /// <summary>
    /// The three green_*Kw values (bufferKw, leftKw, noneKw) are different strings, and none is a
    /// prefix of another.
    /// </summary>
    public const string Loteamento_green_bufferDesc = nameof(Loteamento_green_bufferDesc);
    public const string Loteamento_green_bufferKw = nameof(Loteamento_green_bufferKw);
    public const string Loteamento_green_label = nameof(Loteamento_green_label);
    public const string Loteamento_green_leftKw = nameof(Loteamento_green_leftKw);
    public const string Loteamento_green_minPct_label = nameof(Loteamento_green_minPct_label);
    public const string Loteamento_green_noneKw = nameof(Loteamento_green_noneKw);
    public const string Loteamento_green_pct_label = nameof(Loteamento_green_pct_label);
    public const string Loteamento_inst_minPct_label = nameof(Loteamento_inst_minPct_label);
    public const string Loteamento_inst_pct_label = nameof(Loteamento_inst_pct_label);
    public const string Loteamento_intro = nameof(Loteamento_intro);
    public const string Loteamento_median_label = nameof(Loteamento_median_label);
    public const string Loteamento_municipality_label = nameof(Loteamento_municipality_label);
    /// <summary>
    /// The seven option_* values are average, end, greenPct, instPct, lots, lotsPct and quadras.
    /// option_lots is a prefix of option_lotsPct.
    /// </summary>
    public const string Loteamento_option_average = nameof(Loteamento_option_average);
    public const string Loteamento_option_end = nameof(Loteamento_option_end);
    public const string Loteamento_option_greenPct = nameof(Loteamento_option_greenPct);
    public const string Loteamento_option_instPct = nameof(Loteamento_option_instPct);
    public const string Loteamento_option_lots = nameof(Loteamento_option_lots);
    public const string Loteamento_option_lotsPct = nameof(Loteamento_option_lotsPct);
    public const string Loteamento_option_quadras = nameof(Loteamento_option_quadras);
    /// <summary>
    /// Loteamento_preset_city and Loteamento_preset_municipal end in the same words as
    /// kloteamento.city and kloteamento.municipal, but the prefix keeps them unequal to those.
    /// </summary>
    public const string Loteamento_preset_city = nameof(Loteamento_preset_city);
    public const string Loteamento_preset_label = nameof(Loteamento_preset_label);
    public const string Loteamento_preset_municipal = nameof(Loteamento_preset_municipal);
    public const string Loteamento_radius_label = nameof(Loteamento_radius_label);
    public const string Loteamento_radius_tip = nameof(Loteamento_radius_tip);
    public const string Loteamento_shop_width_label = nameof(Loteamento_shop_width_label);
    public const string Loteamento_sidewalk_label = nameof(Loteamento_sidewalk_label);
    public const string Loteamento_sidewalk_tip = nameof(Loteamento_sidewalk_tip);
    public const string Loteamento_streetWidth_label = nameof(Loteamento_streetWidth_label);
    /// <summary>
    /// The Loteamento_studio_* run shares the 18-character prefix "Loteamento_studio_", which sets
    /// it apart from the plain Loteamento_ entries.
    /// </summary>
    public const string Loteamento_studio_align = nameof(Loteamento_studio_align);
    public const string Loteamento_studio_below_minimum = nameof(Loteamento_studio_below_minimum);
    public const string Loteamento_studio_block_depth = nameof(Loteamento_studio_block_depth);
    /// <summary>
    /// Loteamento_studio_corner_leave is a prefix of Loteamento_studio_corner_leave_help, so an
    /// exact comparison is needed to pick one.
    /// </summary>
    public const string Loteamento_studio_corner_leave = nameof(Loteamento_studio_corner_leave);
    public const string Loteamento_studio_corner_leave_help = nameof(Loteamento_studio_corner_leave_help);
    public const string Loteamento_studio_corner_tip = nameof(Loteamento_studio_corner_tip);
    public const string Loteamento_studio_depth_tip = nameof(Loteamento_studio_depth_tip);
    public const string Loteamento_studio_dimension_help = nameof(Loteamento_studio_dimension_help);
    public const string Loteamento_studio_exclusion_accept = nameof(Loteamento_studio_exclusion_accept);
    public const string Loteamento_studio_exclusion_edge = nameof(Loteamento_studio_exclusion_edge);
    public const string Loteamento_studio_exclusion_intro = nameof(Loteamento_studio_exclusion_intro);
    public const string Loteamento_studio_exclusion_title = nameof(Loteamento_studio_exclusion_title);
    public const string Loteamento_studio_exclusion_width_tip = nameof(Loteamento_studio_exclusion_width_tip);
    public const string Loteamento_studio_front = nameof(Loteamento_studio_front);
    public const string Loteamento_studio_front_tip = nameof(Loteamento_studio_front_tip);
    public const string Loteamento_studio_green_left_help = nameof(Loteamento_studio_green_left_help);
    public const string Loteamento_studio_green_none_help = nameof(Loteamento_studio_green_none_help);
    public const string Loteamento_studio_green_park_help = nameof(Loteamento_studio_green_park_help);
    public const string Loteamento_studio_green_sports_help = nameof(Loteamento_studio_green_sports_help);
    public const string Loteamento_studio_green_square_help = nameof(Loteamento_studio_green_square_help);
    public const string Loteamento_studio_green_tip = nameof(Loteamento_studio_green_tip);
    public const string Loteamento_studio_inst_pct_tip = nameof(Loteamento_studio_inst_pct_tip);
    public const string Loteamento_studio_intro = nameof(Loteamento_studio_intro);
    /// <summary>
    /// Loteamento_studio_mode is a prefix of itself and of the six mode_* entries after it, so a
    /// StartsWith match on it returns seven values.
    /// </summary>
    public const string Loteamento_studio_mode = nameof(Loteamento_studio_mode);
    public const string Loteamento_studio_mode_exact = nameof(Loteamento_studio_mode_exact);
    public const string Loteamento_studio_mode_exact_help = nameof(Loteamento_studio_mode_exact_help);
    public const string Loteamento_studio_mode_ideal = nameof(Loteamento_studio_mode_ideal);
    public const string Loteamento_studio_mode_ideal_help = nameof(Loteamento_studio_mode_ideal_help);
    public const string Loteamento_studio_mode_smallest = nameof(Loteamento_studio_mode_smallest);
    public const string Loteamento_studio_mode_smallest_help = nameof(Loteamento_studio_mode_smallest_help);
    public const string Loteamento_studio_option = nameof(Loteamento_studio_option);
    public const string Loteamento_studio_pct_tip = nameof(Loteamento_studio_pct_tip);
    public const string Loteamento_studio_picture_hint = nameof(Loteamento_studio_picture_hint);
    /// <summary>
    /// The value is the 36-character identifier ending in "_suffix"; appended to another string, it
    /// adds all 36 characters as they are.
    /// </summary>
    public const string Loteamento_studio_recommended_suffix = nameof(Loteamento_studio_recommended_suffix);
    public const string Loteamento_studio_section_display = nameof(Loteamento_studio_section_display);
    public const string Loteamento_studio_section_infrastructure = nameof(Loteamento_studio_section_infrastructure);
    public const string Loteamento_studio_section_plan = nameof(Loteamento_studio_section_plan);
    public const string Loteamento_studio_section_protections = nameof(Loteamento_studio_section_protections);
    public const string Loteamento_studio_section_shape = nameof(Loteamento_studio_section_shape);
    /// <summary>
    /// Holds its 27-character name, not a punctuation mark, so joining items with it would put that
    /// whole word between them.
    /// </summary>
    public const string Loteamento_studio_separator = nameof(Loteamento_studio_separator);
    /// <summary>
    /// Loteamento_studio_shop_side is a prefix of Loteamento_studio_shop_side_tip.
    /// </summary>
    public const string Loteamento_studio_shop_side = nameof(Loteamento_studio_shop_side);
    public const string Loteamento_studio_shop_side_tip = nameof(Loteamento_studio_shop_side_tip);
    public const string Loteamento_studio_shop_too_small = nameof(Loteamento_studio_shop_too_small);
    public const string Loteamento_studio_sidewalk_tip = nameof(Loteamento_studio_sidewalk_tip);
    /// <summary>
    /// Loteamento_studio_sidewalks is a prefix of the six sidewalks_* entries after it.
    /// Loteamento_studio_sidewalk_tip is not among them, because it has an underscore where they
    /// have s.
    /// </summary>
    public const string Loteamento_studio_sidewalks = nameof(Loteamento_studio_sidewalks);
    public const string Loteamento_studio_sidewalks_exact_help = nameof(Loteamento_studio_sidewalks_exact_help);
    public const string Loteamento_studio_sidewalks_kerb_help = nameof(Loteamento_studio_sidewalks_kerb_help);
    public const string Loteamento_studio_sidewalks_master = nameof(Loteamento_studio_sidewalks_master);
    public const string Loteamento_studio_sidewalks_master_help = nameof(Loteamento_studio_sidewalks_master_help);
    public const string Loteamento_studio_sidewalks_visual = nameof(Loteamento_studio_sidewalks_visual);
    public const string Loteamento_studio_sidewalks_visual_help = nameof(Loteamento_studio_sidewalks_visual_help);
    public const string Loteamento_studio_smallest_lots = nameof(Loteamento_studio_smallest_lots);
    public const string Loteamento_studio_street_tip = nameof(Loteamento_studio_street_tip);
    public const string Loteamento_studio_title = nameof(Loteamento_studio_title);
    /// <summary>
    /// Loteamento_title is a prefix of Loteamento_title_label; Loteamento_studio_title is a
    /// separate value.
    /// </summary>
    public const string Loteamento_title = nameof(Loteamento_title);
    public const string Loteamento_title_label = nameof(Loteamento_title_label);
    public const string Loteamento_toggle_dimension_help = nameof(Loteamento_toggle_dimension_help);
    public const string Loteamento_toggle_dimension_label = nameof(Loteamento_toggle_dimension_label);
    public const string Loteamento_toggle_tables_help = nameof(Loteamento_toggle_tables_help);
    public const string Loteamento_toggle_tables_label = nameof(Loteamento_toggle_tables_label);
    /// <summary>
    /// The six trace_confirm_* values share "Loteamento_trace_confirm_", and trace_confirm_picture
    /// is a prefix of both picture_hint and picture_numbered.
    /// </summary>
    public const string Loteamento_trace_confirm_intro_full = nameof(Loteamento_trace_confirm_intro_full);
    public const string Loteamento_trace_confirm_intro_preview = nameof(Loteamento_trace_confirm_intro_preview);
    public const string Loteamento_trace_confirm_picture = nameof(Loteamento_trace_confirm_picture);
    public const string Loteamento_trace_confirm_picture_hint = nameof(Loteamento_trace_confirm_picture_hint);
    public const string Loteamento_trace_confirm_picture_numbered = nameof(Loteamento_trace_confirm_picture_numbered);
    public const string Loteamento_trace_confirm_title = nameof(Loteamento_trace_confirm_title);
    public const string Loteamento_width_label = nameof(Loteamento_width_label);
    /// <summary>
    /// Holds "R3". The digit is a character of the name, not a numeric value.
    /// </summary>
    public const string R3 = nameof(R3);
    /// <summary>
    /// Holds the words themselves, 15 characters, not a semicolon followed by a space.
    /// </summary>
    public const string Semicolon_space = nameof(Semicolon_space);
    public const string SpacingMm = nameof(SpacingMm);
    public const string btnAccept = nameof(btnAccept);
    /// <summary>
    /// ToAreaPolygon and ToGeometry are methods that return their names; they build nothing and
    /// read no argument.
    /// </summary>
    public static string ToAreaPolygon(params object?[] args) => nameof(ToAreaPolygon);
    public static string ToGeometry(params object?[] args) => nameof(ToGeometry);
}

/// <summary>
/// kloteamento holds constants only. None of its values equals any L value, because the Arg, Param
/// and other prefixes here differ from L's.
/// </summary>
internal static class kloteamento
{
    public const string AreaFormat = nameof(AreaFormat);
    /// <summary>
    /// The Arg* constants pair with Param* ones below that differ only in that prefix, for example
    /// ArgAreaMin with ParamAreaMin and ArgFrontMin with ParamFrontMin.
    /// </summary>
    public const string ArgAreaMin = nameof(ArgAreaMin);
    public const string ArgAvenueEvery = nameof(ArgAvenueEvery);
    public const string ArgBlockLength = nameof(ArgBlockLength);
    public const string ArgCornerRadius = nameof(ArgCornerRadius);
    public const string ArgDepth = nameof(ArgDepth);
    public const string ArgFrontMin = nameof(ArgFrontMin);
    public const string ArgInstitutionalMinPct = nameof(ArgInstitutionalMinPct);
    /// <summary>
    /// ArgMunicipality is the only Arg* without a Param* counterpart, and Municipality below is a
    /// third, separate value.
    /// </summary>
    public const string ArgMunicipality = nameof(ArgMunicipality);
    public const string ArgSidewalk = nameof(ArgSidewalk);
    public const string ArgStreetWidth = nameof(ArgStreetWidth);
    /// <summary>
    /// BalanceStreetWidth and ParamBalance both contain "Balance" but at different positions, so
    /// StartsWith("Balance") matches only the first.
    /// </summary>
    public const string BalanceStreetWidth = nameof(BalanceStreetWidth);
    /// <summary>
    /// Holds the text "Max", not a numeric maximum.
    /// </summary>
    public const string Max = nameof(Max);
    public const string Municipality = nameof(Municipality);
    /// <summary>
    /// The Param* run has 27 constants, ParamAlign to ParamWidth, each holding "Param" followed by
    /// the rest of its name.
    /// </summary>
    public const string ParamAlign = nameof(ParamAlign);
    public const string ParamAllowFraming = nameof(ParamAllowFraming);
    public const string ParamAreaMin = nameof(ParamAreaMin);
    /// <summary>
    /// ParamAvenue is a prefix of ParamAvenueEvery and ParamAvenueWidth, and ParamGreen is a prefix
    /// of ParamGreenMinPct and ParamGreenPct, so prefix tests on the short names also accept the
    /// long ones.
    /// </summary>
    public const string ParamAvenue = nameof(ParamAvenue);
    public const string ParamAvenueEvery = nameof(ParamAvenueEvery);
    public const string ParamAvenueWidth = nameof(ParamAvenueWidth);
    public const string ParamBalance = nameof(ParamBalance);
    public const string ParamBlockLength = nameof(ParamBlockLength);
    public const string ParamCornerRadius = nameof(ParamCornerRadius);
    public const string ParamCornerStyle = nameof(ParamCornerStyle);
    public const string ParamDepth = nameof(ParamDepth);
    public const string ParamDimension = nameof(ParamDimension);
    public const string ParamFrontMin = nameof(ParamFrontMin);
    public const string ParamGleba = nameof(ParamGleba);
    public const string ParamGreen = nameof(ParamGreen);
    public const string ParamGreenMinPct = nameof(ParamGreenMinPct);
    public const string ParamGreenPct = nameof(ParamGreenPct);
    /// <summary>
    /// ParamInstPct and ParamInstitutionalMinPct share only "ParamInst", and neither is a prefix of
    /// the other.
    /// </summary>
    public const string ParamInstPct = nameof(ParamInstPct);
    public const string ParamInstitutionalMinPct = nameof(ParamInstitutionalMinPct);
    public const string ParamMedian = nameof(ParamMedian);
    public const string ParamMode = nameof(ParamMode);
    public const string ParamProtections = nameof(ParamProtections);
    public const string ParamShopFront = nameof(ParamShopFront);
    public const string ParamSidewalk = nameof(ParamSidewalk);
    public const string ParamStreetWidth = nameof(ParamStreetWidth);
    public const string ParamTables = nameof(ParamTables);
    public const string ParamWidth = nameof(ParamWidth);
    /// <summary>
    /// Park, Sports and Square are plain words. Square equals UrbanLang.Square, since both hold
    /// "Square".
    /// </summary>
    public const string Park = nameof(Park);
    /// <summary>
    /// Holds "PctFormat". It has no {0} placeholder, so string.Format returns it unchanged, as it
    /// does AreaFormat.
    /// </summary>
    public const string PctFormat = nameof(PctFormat);
    public const string Per = nameof(Per);
    public const string Preset = nameof(Preset);
    public const string Sports = nameof(Sports);
    public const string Square = nameof(Square);
    /// <summary>
    /// There are eleven Studio* constants. StudioShopSide is a prefix of StudioShopSideDefault, and
    /// StudioTitle is a prefix of StudioTitleEnabled.
    /// </summary>
    public const string StudioAvenueEnabled = nameof(StudioAvenueEnabled);
    public const string StudioCornerRounded = nameof(StudioCornerRounded);
    public const string StudioCornerSize = nameof(StudioCornerSize);
    public const string StudioModeExact = nameof(StudioModeExact);
    public const string StudioOption = nameof(StudioOption);
    public const string StudioReset = nameof(StudioReset);
    public const string StudioShopSide = nameof(StudioShopSide);
    public const string StudioShopSideDefault = nameof(StudioShopSideDefault);
    public const string StudioSidewalks = nameof(StudioSidewalks);
    public const string StudioTitle = nameof(StudioTitle);
    public const string StudioTitleEnabled = nameof(StudioTitleEnabled);
    public const string Width = nameof(Width);
    /// <summary>
    /// city and municipal are lowercase. city equals CadField.City only under a case-insensitive
    /// comparison.
    /// </summary>
    public const string city = nameof(city);
    public const string municipal = nameof(municipal);
}

/// <summary>
/// CadField holds 21 constants. Five of them (Email, MaritalStatus, Nationality, Phone and
/// Profession) equal the FieldDefinitions constants of the same names.
/// </summary>
internal static class CadField
{
    public const string Address = nameof(Address);
    public const string City = nameof(City);
    public const string Complement = nameof(Complement);
    public const string Crea = nameof(Crea);
    public const string District = nameof(District);
    /// <summary>
    /// Also equals FieldDefinitions.Email and Chave.Email: three constants, one string.
    /// </summary>
    public const string Email = nameof(Email);
    public const string IdCard = nameof(IdCard);
    public const string MaritalStatus = nameof(MaritalStatus);
    public const string Nationality = nameof(Nationality);
    public const string Notes = nameof(Notes);
    /// <summary>
    /// Number and Notes share only their first letter, and neither is a prefix of any other
    /// CadField value.
    /// </summary>
    public const string Number = nameof(Number);
    public const string Phone = nameof(Phone);
    public const string Possession = nameof(Possession);
    public const string Profession = nameof(Profession);
    public const string Registry = nameof(Registry);
    public const string Share = nameof(Share);
    public const string Spouse = nameof(Spouse);
    public const string State = nameof(State);
    public const string Street = nameof(Street);
    /// <summary>
    /// Equals UrbanLang.Letters.Title, UrbanLang.Limit.Title, UrbanLang.Table.Title and
    /// GeoTableModelMsg.Title, all of which hold "Title".
    /// </summary>
    public const string Title = nameof(Title);
    public const string Zip = nameof(Zip);
}

/// <summary>
/// UrbanLang nests eleven classes and then has top-level constants. A nested constant's value never
/// includes its class, so UrbanLang.Identification.Area, UrbanLang.Numbers.Area and UrbanLang.Area
/// are all "Area".
/// </summary>
internal static class UrbanLang
{
    internal static class Figure
    {
        /// <summary>
        /// Holds "Mandatory", which differs from UrbanLang.ConsentMandatory. Figure and Figures
        /// differ by one letter and are separate types.
        /// </summary>
        public const string Mandatory = nameof(Mandatory);
    }
    internal static class Figures
    {
        /// <summary>
        /// Figures.Foot equals Letters.Foot, and Figures.Id equals Letters.Id, Memorial.Id and
        /// GeoTableModelMsg.Id: same identifiers, same strings.
        /// </summary>
        public const string File = nameof(File);
        public const string Foot = nameof(Foot);
        public const string Id = nameof(Id);
    }
    internal static class Identification
    {
        /// <summary>
        /// Identification.Part equals UrbanLang.Part, and Identification.Area equals
        /// UrbanLang.Area.
        /// </summary>
        public const string Area = nameof(Area);
        public const string Nucleus = nameof(Nucleus);
        public const string Part = nameof(Part);
    }
    internal static class Letters
    {
        /// <summary>
        /// Letters holds eleven constants. Char equals UrbanLang.Char, and Title equals Limit.Title
        /// and Table.Title.
        /// </summary>
        public const string About = nameof(About);
        public const string After = nameof(After);
        public const string Char = nameof(Char);
        public const string Close = nameof(Close);
        public const string Foot = nameof(Foot);
        /// <summary>
        /// Only the lowercase for is a C# keyword, so this name needs no escape; its value is "For"
        /// with a capital F.
        /// </summary>
        public const string For = nameof(For);
        public const string Id = nameof(Id);
        public const string Line = nameof(Line);
        public const string Sign = nameof(Sign);
        public const string Sketch = nameof(Sketch);
        public const string Title = nameof(Title);
    }
    internal static class Limit
    {
        public const string Leg = nameof(Leg);
        public const string Title = nameof(Title);
    }
    internal static class Memorial
    {
        /// <summary>
        /// By is two letters and equals no other constant in this file.
        /// </summary>
        public const string By = nameof(By);
        public const string Id = nameof(Id);
        public const string Table = nameof(Table);
    }
    internal static class Numbers
    {
        public const string Area = nameof(Area);
    }
    internal static class Plans
    {
        public const string Footer = nameof(Footer);
        /// <summary>
        /// Holds "Of". UrbanLang.AreaOf and PartOf end with it but are longer strings, so only an
        /// EndsWith test would match them.
        /// </summary>
        public const string Of = nameof(Of);
    }
    internal static class Signatures
    {
        public const string AdjacentOwnerLetter = nameof(AdjacentOwnerLetter);
    }
    internal static class Split
    {
        /// <summary>
        /// SheetPlural and SheetSingular share "Sheet" and differ after it. Both are constants, so
        /// neither carries a count.
        /// </summary>
        public const string SheetPlural = nameof(SheetPlural);
        public const string SheetSingular = nameof(SheetSingular);
    }
    internal static class Table
    {
        /// <summary>
        /// Table.Name equals GeoTableModelMsg.Name and Token.Reurb.Axis.Name: one string in three
        /// classes.
        /// </summary>
        public const string Name = nameof(Name);
        public const string Title = nameof(Title);
    }
    /// <summary>
    /// Area is a prefix of AreaAll, AreaOf, Areas and AreateTitle, so only an exact comparison
    /// keeps these five apart.
    /// </summary>
    public const string Abstract = nameof(Abstract);
    public const string Area = nameof(Area);
    public const string AreaAll = nameof(AreaAll);
    public const string AreaOf = nameof(AreaOf);
    public const string Areas = nameof(Areas);
    /// <summary>
    /// AreateTitle is spelled with "Areate", and its value keeps that spelling.
    /// </summary>
    public const string AreateTitle = nameof(AreateTitle);
    public const string Art = nameof(Art);
    public const string Char = nameof(Char);
    /// <summary>
    /// ConsentAssumed and ConsentMandatory differ from Strings.ConsentBoth, ConsentLetters and
    /// ConsentOnPlan; no two of these five are equal.
    /// </summary>
    public const string ConsentAssumed = nameof(ConsentAssumed);
    public const string ConsentMandatory = nameof(ConsentMandatory);
    public const string Courses = nameof(Courses);
    public const string Culture = nameof(Culture);
    /// <summary>
    /// Holds "Date". UrbanLang.SheetDate ends with it, and GeoField.Data differs from it in the
    /// last letter.
    /// </summary>
    public const string Date = nameof(Date);
    public const string Description = nameof(Description);
    /// <summary>
    /// Holds "Empty", five characters, so it is not string.Empty and string.IsNullOrEmpty returns
    /// false for it.
    /// </summary>
    public const string Empty = nameof(Empty);
    public const string Format = nameof(Format);
    public const string Information = nameof(Information);
    /// <summary>
    /// Holds "LabelSep", not a separator character, so concatenating it adds those eight letters.
    /// </summary>
    public const string LabelSep = nameof(LabelSep);
    public const string Legend = nameof(Legend);
    public const string Letter = nameof(Letter);
    /// <summary>
    /// NoNeighbor is a prefix of NoNeighbors. StartsWith("No") also catches NoMetes, NoPlans,
    /// NoProperty and every Notice* entry.
    /// </summary>
    public const string NoMetes = nameof(NoMetes);
    public const string NoNeighbor = nameof(NoNeighbor);
    public const string NoNeighbors = nameof(NoNeighbors);
    public const string NoPlans = nameof(NoPlans);
    public const string NoProperty = nameof(NoProperty);
    public const string Notice = nameof(Notice);
    public const string NoticeFile = nameof(NoticeFile);
    public const string NoticeFooter = nameof(NoticeFooter);
    public const string NoticeId = nameof(NoticeId);
    /// <summary>
    /// Part is a prefix of PartOf and PartTotal, and it equals UrbanLang.Identification.Part.
    /// </summary>
    public const string Part = nameof(Part);
    public const string PartOf = nameof(PartOf);
    public const string PartTotal = nameof(PartTotal);
    /// <summary>
    /// Reurbanization equals Kw.Reurbanization, and Service equals Kw.Service: the same strings in
    /// two classes.
    /// </summary>
    public const string Reurbanization = nameof(Reurbanization);
    public const string Service = nameof(Service);
    public const string SheetDate = nameof(SheetDate);
    public const string Square = nameof(Square);
    public const string TextOnly = nameof(TextOnly);
    /// <summary>
    /// Holds "VertexPrefix", 12 characters, so using it as a prefix would add the whole word.
    /// </summary>
    public const string VertexPrefix = nameof(VertexPrefix);
    public const string Vertices = nameof(Vertices);
}

/// <summary>
/// UrbanDocs holds 33 constants: 27 Field* keys, four *Condition keys, KindTranscricao and
/// ServiceAdjudicacaoReurb.
/// </summary>
internal static class UrbanDocs
{
    public const string DeedCondition = nameof(DeedCondition);
    /// <summary>
    /// FieldAreaWarnPercent and FieldArt here equal the Strings constants of the same names, so
    /// Strings.FieldArt and UrbanDocs.FieldArt are interchangeable wherever only the value counts.
    /// </summary>
    public const string FieldAreaWarnPercent = nameof(FieldAreaWarnPercent);
    public const string FieldArt = nameof(FieldArt);
    public const string FieldConjugeCpf = nameof(FieldConjugeCpf);
    public const string FieldConjugeNome = nameof(FieldConjugeNome);
    public const string FieldDatum = nameof(FieldDatum);
    public const string FieldDocumentNote = nameof(FieldDocumentNote);
    public const string FieldEndereco = nameof(FieldEndereco);
    /// <summary>
    /// FieldEstado is a prefix of FieldEstadoCivil, so a StartsWith match on the first also takes
    /// in the second.
    /// </summary>
    public const string FieldEstado = nameof(FieldEstado);
    public const string FieldEstadoCivil = nameof(FieldEstadoCivil);
    public const string FieldFormatoPlanta = nameof(FieldFormatoPlanta);
    public const string FieldMemorial = nameof(FieldMemorial);
    public const string FieldMinArea = nameof(FieldMinArea);
    public const string FieldMinFrontage = nameof(FieldMinFrontage);
    public const string FieldMunicipio = nameof(FieldMunicipio);
    public const string FieldNome = nameof(FieldNome);
    public const string FieldOficioRi = nameof(FieldOficioRi);
    public const string FieldPapel = nameof(FieldPapel);
    public const string FieldRegimeBens = nameof(FieldRegimeBens);
    /// <summary>
    /// The six FieldRequerente* keys share that 15-character prefix, and FieldRequerenteRg is a
    /// prefix of FieldRequerenteRgOrgao.
    /// </summary>
    public const string FieldRequerenteCpf = nameof(FieldRequerenteCpf);
    public const string FieldRequerenteNacionalidade = nameof(FieldRequerenteNacionalidade);
    public const string FieldRequerenteNome = nameof(FieldRequerenteNome);
    public const string FieldRequerenteProfissao = nameof(FieldRequerenteProfissao);
    public const string FieldRequerenteRg = nameof(FieldRequerenteRg);
    public const string FieldRequerenteRgOrgao = nameof(FieldRequerenteRgOrgao);
    public const string FieldServico = nameof(FieldServico);
    public const string FieldTipoRegistro = nameof(FieldTipoRegistro);
    public const string FieldTituloResponsavel = nameof(FieldTituloResponsavel);
    /// <summary>
    /// KindTranscricao is unequal to Strings.RegistrationTranscricao, because each prefix is part
    /// of its value.
    /// </summary>
    public const string KindTranscricao = nameof(KindTranscricao);
    public const string MarriedCondition = nameof(MarriedCondition);
    public const string MinimaCondition = nameof(MinimaCondition);
    public const string PartnerCondition = nameof(PartnerCondition);
    /// <summary>
    /// Differs from Strings.SvcAdjudicacaoReurb: the prefixes Service and Svc make the two values
    /// unequal.
    /// </summary>
    public const string ServiceAdjudicacaoReurb = nameof(ServiceAdjudicacaoReurb);
}

/// <summary>
/// PhysicalSide nests PublicKinds and holds key constants ending in Key, alongside the kind* and
/// nature* values.
/// </summary>
internal static class PhysicalSide
{
    internal static class PublicKinds
    {
        /// <summary>
        /// Builds a new one-element array holding "PublicKinds" at every call, so a caller may
        /// change the array without affecting later calls. Contains on it is true only for that one
        /// string.
        /// </summary>
        public static string[] ToArray() => [nameof(PublicKinds)];
    }
    /// <summary>
    /// Each *Key constant keeps the Key ending in its value; bankKey, for example, is "bankKey",
    /// seven characters.
    /// </summary>
    public const string bankKey = nameof(bankKey);
    public const string descriptionKey = nameof(descriptionKey);
    public const string divideKey = nameof(divideKey);
    /// <summary>
    /// The nine kind* constants start with a lowercase "kind", so under Ordinal they do not start
    /// with the "Kind" of UrbanDocs.KindTranscricao or the GeoAssistantStrings Kind* values.
    /// </summary>
    public const string kindCerca = nameof(kindCerca);
    public const string kindCursoDagua = nameof(kindCursoDagua);
    public const string kindEnte = nameof(kindEnte);
    public const string kindEstrada = nameof(kindEstrada);
    public const string kindOutro = nameof(kindOutro);
    public const string kindPorteira = nameof(kindPorteira);
    /// <summary>
    /// kindPosse and kindPoste differ in one letter only, s against t, and are never equal.
    /// </summary>
    public const string kindPosse = nameof(kindPosse);
    public const string kindPoste = nameof(kindPoste);
    public const string kindPublica = nameof(kindPublica);
    /// <summary>
    /// natureKey and natureReantropica share the prefix "nature", and neither is a prefix of the
    /// other.
    /// </summary>
    public const string natureKey = nameof(natureKey);
    public const string natureReantropica = nameof(natureReantropica);
    public const string occupationKey = nameof(occupationKey);
    public const string possessorNoticeKey = nameof(possessorNoticeKey);
    /// <summary>
    /// pubKindKey, pubOrgKey, pubPoleKey and pubTitleKey share "pub" and the Key ending. pubKindKey
    /// differs from kindPublica in both word order and case.
    /// </summary>
    public const string pubKindKey = nameof(pubKindKey);
    public const string pubOrgKey = nameof(pubOrgKey);
    public const string pubPoleKey = nameof(pubPoleKey);
    public const string pubTitleKey = nameof(pubTitleKey);
    /// <summary>
    /// roadClassKey, roadDirectionKey and roadPavingKey share "road" and "Key". An EndsWith("Key")
    /// test also picks every other *Key constant in the class.
    /// </summary>
    public const string roadClassKey = nameof(roadClassKey);
    public const string roadDirectionKey = nameof(roadDirectionKey);
    public const string roadPavingKey = nameof(roadPavingKey);
    /// <summary>
    /// Starts with a lowercase "sigef", so under Ordinal it does not start with the "Sigef" of
    /// LandNames.SigefData and the other Sigef* values.
    /// </summary>
    public const string sigefLimitKey = nameof(sigefLimitKey);
    public const string waterKindKey = nameof(waterKindKey);
    public const string waterRegimeKey = nameof(waterRegimeKey);
}

/// <summary>
/// Pelrimex holds only the nested PecaTexto. Its constants are reached as Pelrimex.PecaTexto.Name
/// and each holds just the simple name.
/// </summary>
internal static class Pelrimex
{
    internal static class PecaTexto
    {
        /// <summary>
        /// AreasEncontronadas keeps its spelling in the value, so lookups must use exactly those
        /// letters.
        /// </summary>
        public const string AreasEncontronadas = nameof(AreasEncontronadas);
        public const string AzimuteDistanciaOrigem = nameof(AzimuteDistanciaOrigem);
        /// <summary>
        /// ByLin and ByVert share "By" with Strings methods such as ByA but equal none of them.
        /// </summary>
        public const string ByLin = nameof(ByLin);
        public const string ByVert = nameof(ByVert);
        /// <summary>
        /// The five Confrontante* constants share the 12-character prefix "Confrontante".
        /// ConfrontanteRepresentado is not a prefix of ConfrontanteImovelRepresentado, which has
        /// Imovel in between.
        /// </summary>
        public const string ConfrontanteDescoberto = nameof(ConfrontanteDescoberto);
        public const string ConfrontanteImovelRepresentado = nameof(ConfrontanteImovelRepresentado);
        public const string ConfrontanteIncorporado = nameof(ConfrontanteIncorporado);
        public const string ConfrontanteMistoPoss = nameof(ConfrontanteMistoPoss);
        public const string ConfrontanteRepresentado = nameof(ConfrontanteRepresentado);
        public const string Coordenada = nameof(Coordenada);
        public const string EscopoFechado = nameof(EscopoFechado);
        public const string EscopoFinalidades = nameof(EscopoFinalidades);
        /// <summary>
        /// FechaRetorno and Fecho share "Fech" and then differ, so Fecho is not a prefix of
        /// FechaRetorno.
        /// </summary>
        public const string FechaRetorno = nameof(FechaRetorno);
        public const string Fecho = nameof(Fecho);
        /// <summary>
        /// Finalidade is contained in EscopoFinalidades, so a Contains test would link them while
        /// an equality test would not.
        /// </summary>
        public const string Finalidade = nameof(Finalidade);
        public const string GeodesiaOrigem = nameof(GeodesiaOrigem);
        public const string ImovelRelacao = nameof(ImovelRelacao);
        public const string LinhaLimpaCon = nameof(LinhaLimpaCon);
        public const string LinhaLimpaMur = nameof(LinhaLimpaMur);
        public const string LinhaSecaCon = nameof(LinhaSecaCon);
        public const string Local = nameof(Local);
        public const string LogradouroLeito = nameof(LogradouroLeito);
        public const string ModalidadeGeneralizada = nameof(ModalidadeGeneralizada);
        public const string NdConfrontanteReal = nameof(NdConfrontanteReal);
        public const string NdInvasao = nameof(NdInvasao);
        public const string ObjetoIncorporado = nameof(ObjetoIncorporado);
        /// <summary>
        /// Origem ends AzimuteDistanciaOrigem, GeodesiaOrigem and PartidaOrigem. Partida is a
        /// prefix of the seven Partida* values after it.
        /// </summary>
        public const string Origem = nameof(Origem);
        public const string Partida = nameof(Partida);
        public const string PartidaImovel = nameof(PartidaImovel);
        public const string PartidaOrigem = nameof(PartidaOrigem);
        /// <summary>
        /// PartidaProprietario is a prefix of PartidaProprietarioPosse.
        /// </summary>
        public const string PartidaProprietario = nameof(PartidaProprietario);
        public const string PartidaProprietarioPosse = nameof(PartidaProprietarioPosse);
        public const string PartidaSncr = nameof(PartidaSncr);
        public const string PartidaTabelionato = nameof(PartidaTabelionato);
        public const string PartidaTranscricao = nameof(PartidaTranscricao);
        public const string RepresentacaoImovel = nameof(RepresentacaoImovel);
        /// <summary>
        /// ResponsavelTecnico and the six Rt* constants are all distinct, and RtManual is a prefix
        /// of RtManualSelo.
        /// </summary>
        public const string ResponsavelTecnico = nameof(ResponsavelTecnico);
        public const string RtIcpBrasil = nameof(RtIcpBrasil);
        public const string RtManual = nameof(RtManual);
        public const string RtManualSelo = nameof(RtManualSelo);
        public const string RtNomeDetalhado = nameof(RtNomeDetalhado);
        public const string RtParte = nameof(RtParte);
        public const string RtUnico = nameof(RtUnico);
        /// <summary>
        /// The five Seca* values share "Seca", and SecaDistIndefinida and SecaDistPerdida also
        /// share "SecaDist".
        /// </summary>
        public const string SecaArgum = nameof(SecaArgum);
        public const string SecaAz = nameof(SecaAz);
        public const string SecaDistIndefinida = nameof(SecaDistIndefinida);
        public const string SecaDistPerdida = nameof(SecaDistPerdida);
        public const string SecaLonLon = nameof(SecaLonLon);
        public const string Sna = nameof(Sna);
        public const string SobreFrase = nameof(SobreFrase);
        /// <summary>
        /// Vertice is a prefix of every one of the five Vertice* constants after it, so only an
        /// exact comparison selects it alone.
        /// </summary>
        public const string Vertice = nameof(Vertice);
        /// <summary>
        /// VerticeLonDis and VerticeLonelo share "VerticeLon" and then differ, D against e.
        /// </summary>
        public const string VerticeLonDis = nameof(VerticeLonDis);
        public const string VerticeLonelo = nameof(VerticeLonelo);
        public const string VerticeTransicaoIncorporada = nameof(VerticeTransicaoIncorporada);
        public const string VerticeTransicaoNatural = nameof(VerticeTransicaoNatural);
        public const string VerticeTransicaoNormal = nameof(VerticeTransicaoNormal);
    }
}

/// <summary>
/// GeoTableModelMsg holds 27 constants. Format is a prefix of FormatLeap, FormatRail and FormatSgl,
/// and Group is a prefix of Groups.
/// </summary>
internal static class GeoTableModelMsg
{
    public const string Blocks = nameof(Blocks);
    public const string Columns = nameof(Columns);
    public const string Decimals = nameof(Decimals);
    /// <summary>
    /// FooterSgl, FooterUtm and FormatSgl keep the letter case shown, so "SGL" would match Sgl only
    /// ignoring case.
    /// </summary>
    public const string FooterSgl = nameof(FooterSgl);
    public const string FooterUtm = nameof(FooterUtm);
    public const string Format = nameof(Format);
    public const string FormatLeap = nameof(FormatLeap);
    public const string FormatRail = nameof(FormatRail);
    public const string FormatSgl = nameof(FormatSgl);
    public const string Frame = nameof(Frame);
    public const string Group = nameof(Group);
    public const string Groups = nameof(Groups);
    public const string HeaderHeight = nameof(HeaderHeight);
    /// <summary>
    /// Id, Name and Title here equal UrbanLang.Memorial.Id, UrbanLang.Table.Name and
    /// UrbanLang.Letters.Title.
    /// </summary>
    public const string Id = nameof(Id);
    public const string Key = nameof(Key);
    /// <summary>
    /// Lines is a prefix of LinesKey, Title of TitleHeight, and Zebra of ZebraColor and
    /// ZebraTransparency.
    /// </summary>
    public const string Lines = nameof(Lines);
    public const string LinesKey = nameof(LinesKey);
    public const string MaxRows = nameof(MaxRows);
    public const string Name = nameof(Name);
    /// <summary>
    /// Holds "None", four letters; it is neither null nor empty.
    /// </summary>
    public const string None = nameof(None);
    public const string Solid = nameof(Solid);
    public const string TextHeight = nameof(TextHeight);
    public const string Title = nameof(Title);
    public const string TitleHeight = nameof(TitleHeight);
    public const string Zebra = nameof(Zebra);
    public const string ZebraColor = nameof(ZebraColor);
    public const string ZebraTransparency = nameof(ZebraTransparency);
}

/// <summary>
/// Txt has three methods, Cmd, Rb and T. Each returns its name and reads none of its arguments, so
/// T returns the single letter "T".
/// </summary>
internal static class Txt
{
    public static string Cmd(params object?[] args) => nameof(Cmd);
    public static string Rb(params object?[] args) => nameof(Rb);
    public static string T(params object?[] args) => nameof(T);
}

/// <summary>
/// Every Kind* constant here has a Kind*Label partner holding the same text plus "Label"; there are
/// nine such pairs.
/// </summary>
internal static class GeoAssistantStrings
{
    /// <summary>
    /// The eight Group* values share the prefix "Group", and GroupRodoviaEstadual and
    /// GroupRodoviaFederal also share "GroupRodovia".
    /// </summary>
    public const string GroupAea = nameof(GroupAea);
    public const string GroupConfrontancia = nameof(GroupConfrontancia);
    public const string GroupCurvaNivel = nameof(GroupCurvaNivel);
    public const string GroupFaixaDominio = nameof(GroupFaixaDominio);
    public const string GroupLinhaTransmissao = nameof(GroupLinhaTransmissao);
    public const string GroupRodoviaEstadual = nameof(GroupRodoviaEstadual);
    public const string GroupRodoviaFederal = nameof(GroupRodoviaFederal);
    public const string GroupServidaoAdministrativa = nameof(GroupServidaoAdministrativa);
    /// <summary>
    /// Each Kind* value is a prefix of its Kind*Label partner ("KindCaminho" of
    /// "KindCaminhoLabel"), so a StartsWith match would accept both; telling them apart needs an
    /// exact comparison.
    /// </summary>
    public const string KindAlinhamento = nameof(KindAlinhamento);
    public const string KindAlinhamentoLabel = nameof(KindAlinhamentoLabel);
    public const string KindAreaCompensacao = nameof(KindAreaCompensacao);
    public const string KindAreaCompensacaoLabel = nameof(KindAreaCompensacaoLabel);
    public const string KindArruamento = nameof(KindArruamento);
    public const string KindArruamentoLabel = nameof(KindArruamentoLabel);
    public const string KindCaminho = nameof(KindCaminho);
    public const string KindCaminhoLabel = nameof(KindCaminhoLabel);
    /// <summary>
    /// Holds "KindConfrontante", which is unequal to every Pelrimex.PecaTexto.Confrontante* value
    /// because Kind is part of the string.
    /// </summary>
    public const string KindConfrontante = nameof(KindConfrontante);
    public const string KindConfrontanteLabel = nameof(KindConfrontanteLabel);
    public const string KindCorregoRioLagoMar = nameof(KindCorregoRioLagoMar);
    public const string KindCorregoRioLagoMarLabel = nameof(KindCorregoRioLagoMarLabel);
    public const string KindOutros = nameof(KindOutros);
    public const string KindOutrosLabel = nameof(KindOutrosLabel);
    public const string KindProprietario = nameof(KindProprietario);
    public const string KindProprietarioLabel = nameof(KindProprietarioLabel);
    public const string KindServidaoAmbiental = nameof(KindServidaoAmbiental);
    public const string KindServidaoAmbientalLabel = nameof(KindServidaoAmbientalLabel);
    /// <summary>
    /// The four LineType* values are distinct. LineTypeTracoPonto is the longest at 18 characters,
    /// against 11 for LineTypeGap and 14 for LineTypeHidden and LineTypeNormal.
    /// </summary>
    public const string LineTypeGap = nameof(LineTypeGap);
    public const string LineTypeHidden = nameof(LineTypeHidden);
    public const string LineTypeNormal = nameof(LineTypeNormal);
    public const string LineTypeTracoPonto = nameof(LineTypeTracoPonto);
}

/// <summary>
/// Points holds 22 constants; OrderConf is a prefix of OrderConfAfter.
/// </summary>
internal static class Points
{
    /// <summary>
    /// AfterConf and OrderConfAfter both contain "Conf" and "After" but in different order, so
    /// neither equals or starts the other.
    /// </summary>
    public const string AfterConf = nameof(AfterConf);
    public const string Azimuth = nameof(Azimuth);
    public const string BearingAngle = nameof(BearingAngle);
    public const string Cartographic = nameof(Cartographic);
    public const string Channel = nameof(Channel);
    public const string Confrontation = nameof(Confrontation);
    /// <summary>
    /// Holds the same string as the five L.*.Count constants.
    /// </summary>
    public const string Count = nameof(Count);
    public const string Distance = nameof(Distance);
    /// <summary>
    /// Easting, Northing and Elevation differ from LandNames.EastingHeader, NorthingHeader and
    /// ElevationHeader by the Header ending, so none of them is equal.
    /// </summary>
    public const string Easting = nameof(Easting);
    public const string Elevation = nameof(Elevation);
    public const string Latitude = nameof(Latitude);
    public const string Length = nameof(Length);
    public const string Longitude = nameof(Longitude);
    public const string Northing = nameof(Northing);
    public const string Note = nameof(Note);
    public const string OrderConf = nameof(OrderConf);
    public const string OrderConfAfter = nameof(OrderConfAfter);
    public const string PointNumber = nameof(PointNumber);
    public const string Remarks = nameof(Remarks);
    public const string Tag = nameof(Tag);
    /// <summary>
    /// VertexAngle and VertexType share "Vertex" with UrbanLang.VertexPrefix, and all three are
    /// distinct.
    /// </summary>
    public const string VertexAngle = nameof(VertexAngle);
    public const string VertexType = nameof(VertexType);
}

/// <summary>
/// TerrainText holds 31 constants, thirteen of them in the Ins* run.
/// </summary>
internal static class TerrainText
{
    /// <summary>
    /// Equals Token.Punctuation.Dot: both hold the word "Dot", three letters, not a period.
    /// </summary>
    public const string Dot = nameof(Dot);
    /// <summary>
    /// Holds "Eq", two letters, not an equals sign.
    /// </summary>
    public const string Eq = nameof(Eq);
    /// <summary>
    /// GroupsEnd, GroupsListed and GroupsNone share "Groups", the value of GeoTableModelMsg.Groups,
    /// but none equals it.
    /// </summary>
    public const string GroupsEnd = nameof(GroupsEnd);
    public const string GroupsListed = nameof(GroupsListed);
    public const string GroupsNone = nameof(GroupsNone);
    public const string InsAlreadyGroup = nameof(InsAlreadyGroup);
    public const string InsAskGroup = nameof(InsAskGroup);
    public const string InsGroupsLine = nameof(InsGroupsLine);
    public const string InsIgnore = nameof(InsIgnore);
    /// <summary>
    /// InsKeys is a prefix of InsKeysLocal. InsNoEdits, InsNoGroup, InsNoPoints, InsNoneLeft and
    /// InsNot all begin with "InsNo".
    /// </summary>
    public const string InsKeys = nameof(InsKeys);
    public const string InsKeysLocal = nameof(InsKeysLocal);
    public const string InsMake = nameof(InsMake);
    public const string InsMsg = nameof(InsMsg);
    public const string InsNoEdits = nameof(InsNoEdits);
    public const string InsNoGroup = nameof(InsNoGroup);
    public const string InsNoPoints = nameof(InsNoPoints);
    public const string InsNoneLeft = nameof(InsNoneLeft);
    public const string InsNot = nameof(InsNot);
    /// <summary>
    /// KwAdd, KwExit and KwNone match no Strings Kw* constant, so no value is shared between the
    /// two classes.
    /// </summary>
    public const string KwAdd = nameof(KwAdd);
    public const string KwExit = nameof(KwExit);
    public const string KwNone = nameof(KwNone);
    public const string LMark = nameof(LMark);
    /// <summary>
    /// Holds "ListSep", seven letters; used as a separator it would insert the word, not
    /// punctuation.
    /// </summary>
    public const string ListSep = nameof(ListSep);
    public const string LowestMarkers = nameof(LowestMarkers);
    public const string NothingHasElevation = nameof(NothingHasElevation);
    public const string Op = nameof(Op);
    public const string PickSurface = nameof(PickSurface);
    /// <summary>
    /// Holds "Props10": the 1 and 0 are characters of the text, not a number.
    /// </summary>
    public const string Props10 = nameof(Props10);
    public const string PropsTitle = nameof(PropsTitle);
    public const string Transaction = nameof(Transaction);
    /// <summary>
    /// Holds "XY"; like every constant here, it keeps the letter case of its identifier.
    /// </summary>
    public const string XY = nameof(XY);
}

/// <summary>
/// Chave holds 13 constants; Email equals CadField.Email and FieldDefinitions.Email.
/// </summary>
internal static class Chave
{
    public const string Cnpj = nameof(Cnpj);
    public const string Conselho = nameof(Conselho);
    public const string Contato = nameof(Contato);
    public const string Credencial = nameof(Credencial);
    public const string Documento = nameof(Documento);
    public const string Email = nameof(Email);
    public const string Empresa = nameof(Empresa);
    /// <summary>
    /// Ends with Empresa, which is also a separate constant, so EndsWith("Empresa") matches both.
    /// </summary>
    public const string EnderecoEmpresa = nameof(EnderecoEmpresa);
    public const string Formacao = nameof(Formacao);
    /// <summary>
    /// NumeroResponsa and TipoResponsa both end in "Responsa", so an EndsWith test on it matches
    /// both.
    /// </summary>
    public const string NumeroResponsa = nameof(NumeroResponsa);
    public const string Registro = nameof(Registro);
    public const string Tecnico = nameof(Tecnico);
    public const string TipoResponsa = nameof(TipoResponsa);
}

/// <summary>
/// FormFields holds 27 constants, 14 of them sharing the prefix Onr.
/// </summary>
internal static class FormFields
{
    /// <summary>
    /// The six Export* values share "Export", and none is a prefix of another.
    /// </summary>
    public const string ExportDefault = nameof(ExportDefault);
    public const string ExportFolder = nameof(ExportFolder);
    public const string ExportLabel = nameof(ExportLabel);
    public const string ExportNeedsFolder = nameof(ExportNeedsFolder);
    public const string ExportNote = nameof(ExportNote);
    public const string ExportTip = nameof(ExportTip);
    /// <summary>
    /// Folder is contained in ExportFolder and ExportNeedsFolder but equal to neither.
    /// </summary>
    public const string Folder = nameof(Folder);
    public const string GpkgCheck = nameof(GpkgCheck);
    /// <summary>
    /// Holds "LineEnd", not a newline, so appending it adds seven letters.
    /// </summary>
    public const string LineEnd = nameof(LineEnd);
    public const string NeedNucleus = nameof(NeedNucleus);
    public const string NeedTitling = nameof(NeedTitling);
    public const string OnrApp = nameof(OnrApp);
    /// <summary>
    /// OnrCommand is a prefix of OnrCommandLocal, and OnrWrote is a prefix of OnrWroteIn and
    /// OnrWroteLots.
    /// </summary>
    public const string OnrCommand = nameof(OnrCommand);
    public const string OnrCommandLocal = nameof(OnrCommandLocal);
    public const string OnrDescription = nameof(OnrDescription);
    /// <summary>
    /// OnrDoneWord is a prefix of OnrDoneWords, which differs only by the final s.
    /// </summary>
    public const string OnrDoneWord = nameof(OnrDoneWord);
    public const string OnrDoneWords = nameof(OnrDoneWords);
    public const string OnrFormName = nameof(OnrFormName);
    public const string OnrFormTitle = nameof(OnrFormTitle);
    public const string OnrIntro = nameof(OnrIntro);
    public const string OnrNextSteps = nameof(OnrNextSteps);
    public const string OnrRoundTrip = nameof(OnrRoundTrip);
    public const string OnrWrote = nameof(OnrWrote);
    public const string OnrWroteIn = nameof(OnrWroteIn);
    public const string OnrWroteLots = nameof(OnrWroteLots);
    /// <summary>
    /// Holds "Quoted" and adds no quotation marks.
    /// </summary>
    public const string Quoted = nameof(Quoted);
    public const string WorkExportingOnr = nameof(WorkExportingOnr);
}

/// <summary>
/// Averbar is a prefix of AverbarParaPara, and Para is a prefix of Para2, whose 2 is a character of
/// the text.
/// </summary>
internal static class GeoConfrontanteFields
{
    public const string Averbar = nameof(Averbar);
    public const string AverbarParaPara = nameof(AverbarParaPara);
    public const string Indefinido = nameof(Indefinido);
    /// <summary>
    /// Holds the word itself, 15 characters, not a separator character.
    /// </summary>
    public const string InlineSeparator = nameof(InlineSeparator);
    public const string LabelSuffix = nameof(LabelSuffix);
    public const string Nome = nameof(Nome);
    public const string Para = nameof(Para);
    public const string Para2 = nameof(Para2);
}

/// <summary>
/// CadastroDatabase holds 12 constants, all starting with "Data". DataCertification is a prefix of
/// DataCertificationDate, and the three DataTechnician* values share that longer prefix.
/// </summary>
internal static class CadastroDatabase
{
    public const string DataCertification = nameof(DataCertification);
    public const string DataCertificationDate = nameof(DataCertificationDate);
    public const string DataCns = nameof(DataCns);
    public const string DataMunicipality = nameof(DataMunicipality);
    public const string DataPropertyName = nameof(DataPropertyName);
    public const string DataPropertyNumber = nameof(DataPropertyNumber);
    public const string DataRegistry = nameof(DataRegistry);
    public const string DataSituation = nameof(DataSituation);
    /// <summary>
    /// DataSncr and GeoField.SncrCodigo both contain "Sncr" but are different strings.
    /// </summary>
    public const string DataSncr = nameof(DataSncr);
    public const string DataTechnicianDocument = nameof(DataTechnicianDocument);
    public const string DataTechnicianName = nameof(DataTechnicianName);
    public const string DataTechnicianRegistration = nameof(DataTechnicianRegistration);
}

/// <summary>
/// FieldDefinitions holds ten constants. The three Rep* values share "Rep", and OwnerDocument and
/// RepDocument both end in "Document".
/// </summary>
internal static class FieldDefinitions
{
    public const string Email = nameof(Email);
    public const string MaritalStatus = nameof(MaritalStatus);
    public const string Nationality = nameof(Nationality);
    public const string OwnerDocument = nameof(OwnerDocument);
    /// <summary>
    /// Owners differs from GeoField.Owner by the final s, so the two are unequal under any
    /// comparison.
    /// </summary>
    public const string Owners = nameof(Owners);
    public const string Phone = nameof(Phone);
    public const string Profession = nameof(Profession);
    public const string RepDocument = nameof(RepDocument);
    public const string RepName = nameof(RepName);
    public const string RepPrefix = nameof(RepPrefix);
}

/// <summary>
/// GeoField holds 13 constants. Owner and Proprietario are separate values, and System equals no
/// other constant in this file.
/// </summary>
internal static class GeoField
{
    /// <summary>
    /// AreaHa and PerimeterM keep their unit letters as part of the text; nothing here converts or
    /// reads them.
    /// </summary>
    public const string AreaHa = nameof(AreaHa);
    public const string CnsCartorio = nameof(CnsCartorio);
    public const string CpfCnpj = nameof(CpfCnpj);
    /// <summary>
    /// Holds "Data", which differs from UrbanLang.Date in its last letter and is a prefix of every
    /// CadastroDatabase value.
    /// </summary>
    public const string Data = nameof(Data);
    public const string Denominacao = nameof(Denominacao);
    public const string Matricula = nameof(Matricula);
    public const string Municipios = nameof(Municipios);
    public const string Owner = nameof(Owner);
    public const string PerimeterM = nameof(PerimeterM);
    public const string Proprietario = nameof(Proprietario);
    public const string SncrCodigo = nameof(SncrCodigo);
    public const string System = nameof(System);
    /// <summary>
    /// TitleSignature and GeoSpec.SignatureArea both contain "Signature", at opposite ends, and
    /// they are unequal.
    /// </summary>
    public const string TitleSignature = nameof(TitleSignature);
}

/// <summary>
/// Sgd holds 24 Key_ constants and one name of another shape. Each value repeats its identifier
/// exactly, case included.
/// </summary>
internal static class Sgd
{
    /// <summary>
    /// Each Key_ value here is 12 characters long: four for "Key_" and eight after it, taken as
    /// they stand.
    /// </summary>
    public const string Key_0krXto7F = nameof(Key_0krXto7F);
    public const string Key_1tIihGMX = nameof(Key_1tIihGMX);
    public const string Key_5fYHTjnH = nameof(Key_5fYHTjnH);
    public const string Key_5r627uNN = nameof(Key_5r627uNN);
    public const string Key_7TI8lkDU = nameof(Key_7TI8lkDU);
    public const string Key_AZB5Dqh5 = nameof(Key_AZB5Dqh5);
    public const string Key_BWBjHLXU = nameof(Key_BWBjHLXU);
    public const string Key_E3GOsMhh = nameof(Key_E3GOsMhh);
    public const string Key_JSurbbqm = nameof(Key_JSurbbqm);
    public const string Key_QOEGmO16 = nameof(Key_QOEGmO16);
    public const string Key_RFYqcVaU = nameof(Key_RFYqcVaU);
    public const string Key_UwgCxigj = nameof(Key_UwgCxigj);
    public const string Key_ZBLecrcY = nameof(Key_ZBLecrcY);
    public const string Key_aOYRYRd0 = nameof(Key_aOYRYRd0);
    public const string Key_eZfbTqCL = nameof(Key_eZfbTqCL);
    public const string Key_fLOq0hIE = nameof(Key_fLOq0hIE);
    public const string Key_gyZ24oPX = nameof(Key_gyZ24oPX);
    public const string Key_j5HiiixS = nameof(Key_j5HiiixS);
    public const string Key_kahEOvuE = nameof(Key_kahEOvuE);
    public const string Key_o6zE6pEl = nameof(Key_o6zE6pEl);
    public const string Key_pXbk9roL = nameof(Key_pXbk9roL);
    public const string Key_syRzGwis = nameof(Key_syRzGwis);
    public const string Key_yLewo8gL = nameof(Key_yLewo8gL);
    public const string Key_zPxUnES6 = nameof(Key_zPxUnES6);
    /// <summary>
    /// Starts with v and three underscores. Its value is that full identifier, 23 characters.
    /// </summary>
    public const string v___i9AzDmB0EjirQq5D4EP = nameof(v___i9AzDmB0EjirQq5D4EP);
}

/// <summary>
/// ReurbUi holds 22 constants and one method, oBlock. The leading lowercase letter of each name
/// stays in its value.
/// </summary>
internal static class ReurbUi
{
    public const string dSidewalkTable = nameof(dSidewalkTable);
    public const string mSidewalkAll = nameof(mSidewalkAll);
    public const string mSidewalkEmpty = nameof(mSidewalkEmpty);
    /// <summary>
    /// mSidewalkN is a prefix of mSidewalkNarrow and mSidewalkNothing, so StartsWith on it takes in
    /// three values.
    /// </summary>
    public const string mSidewalkN = nameof(mSidewalkN);
    public const string mSidewalkNarrow = nameof(mSidewalkNarrow);
    public const string mSidewalkNothing = nameof(mSidewalkNothing);
    public const string mSidewalkOne = nameof(mSidewalkOne);
    /// <summary>
    /// mSidewalkTable, dSidewalkTable and tSidewalkTable differ only in their first letter.
    /// pSidewalkTablePoint differs in its first letter and adds a Point ending.
    /// </summary>
    public const string mSidewalkTable = nameof(mSidewalkTable);
    /// <summary>
    /// oAreaCleared is a prefix of oAreaClearedLose, while oAreaKept differs right after "oArea".
    /// </summary>
    public const string oAreaCleared = nameof(oAreaCleared);
    public const string oAreaClearedLose = nameof(oAreaClearedLose);
    public const string oAreaKept = nameof(oAreaKept);
    public const string oEmpty = nameof(oEmpty);
    /// <summary>
    /// oNCrossings, oNSegments and oNVias line up with oOneCrossing, oOneSegment and oOneVia, and
    /// all six are distinct. oNoCrossing differs from oNCrossings by its lowercase o.
    /// </summary>
    public const string oNCrossings = nameof(oNCrossings);
    public const string oNSegments = nameof(oNSegments);
    public const string oNVias = nameof(oNVias);
    public const string oNoCrossing = nameof(oNoCrossing);
    public const string oNothingNew = nameof(oNothingNew);
    public const string oOneCrossing = nameof(oOneCrossing);
    public const string oOneSegment = nameof(oOneSegment);
    public const string oOneVia = nameof(oOneVia);
    public const string pSidewalkTablePoint = nameof(pSidewalkTablePoint);
    public const string tSidewalkTable = nameof(tSidewalkTable);
    /// <summary>
    /// The only method in ReurbUi: it returns "oBlock" and reads none of its arguments.
    /// </summary>
    public static string oBlock(params object?[] args) => nameof(oBlock);
}

/// <summary>
/// Token nests Punctuation and Reurb, and Reurb nests Axis two levels down. Token.Reurb.Axis.Name
/// still holds just "Name".
/// </summary>
internal static class Token
{
    internal static class Punctuation
    {
        public const string Dot = nameof(Dot);
    }
    internal static class Reurb
    {
        internal static class Axis
        {
            /// <summary>
            /// The 16 Axis constants are reached only through Token.Reurb.Axis. Keyword is a prefix
            /// of KeywordOptions, and MarkedLength and MarkedReady share "Marked".
            /// </summary>
            public const string Description = nameof(Description);
            public const string Keyword = nameof(Keyword);
            public const string KeywordOptions = nameof(KeywordOptions);
            public const string LocalName = nameof(LocalName);
            public const string MarkedLength = nameof(MarkedLength);
            public const string MarkedReady = nameof(MarkedReady);
            public const string Name = nameof(Name);
            public const string PickExpected = nameof(PickExpected);
            public const string PickLayerIntro = nameof(PickLayerIntro);
            /// <summary>
            /// The five Prompt* values share "Prompt" and differ after it: Cancel, End, Middle,
            /// Pick and Start.
            /// </summary>
            public const string PromptCancel = nameof(PromptCancel);
            public const string PromptEnd = nameof(PromptEnd);
            public const string PromptMiddle = nameof(PromptMiddle);
            public const string PromptPick = nameof(PromptPick);
            public const string PromptStart = nameof(PromptStart);
            /// <summary>
            /// StreetNumberProvisional and StreetPlacesPending share "Street", and each holds its
            /// full name.
            /// </summary>
            public const string StreetNumberProvisional = nameof(StreetNumberProvisional);
            public const string StreetPlacesPending = nameof(StreetPlacesPending);
        }
    }
    /// <summary>
    /// A method of Token itself, not of its nested classes. Token.Split returns "Split" and splits
    /// nothing.
    /// </summary>
    public static string Split(params object?[] args) => nameof(Split);
}

/// <summary>
/// Labels holds 17 constants and one method. Eleven of the constants start with Deed, and DeedWarn
/// is a prefix of DeedWarnEnd.
/// </summary>
internal static class Labels
{
    public const string DeedArea = nameof(DeedArea);
    public const string DeedBack = nameof(DeedBack);
    public const string DeedFront = nameof(DeedFront);
    public const string DeedLeft = nameof(DeedLeft);
    /// <summary>
    /// Contains("Match") is true for DeedMatch and, only when ignoring case, also for DeedMismatch,
    /// whose "match" is lowercase.
    /// </summary>
    public const string DeedMatch = nameof(DeedMatch);
    public const string DeedMismatch = nameof(DeedMismatch);
    public const string DeedNeighbor = nameof(DeedNeighbor);
    public const string DeedRight = nameof(DeedRight);
    public const string DeedStripCut = nameof(DeedStripCut);
    public const string DeedWarn = nameof(DeedWarn);
    public const string DeedWarnEnd = nameof(DeedWarnEnd);
    public const string Gain = nameof(Gain);
    public const string Longer = nameof(Longer);
    public const string Missing = nameof(Missing);
    /// <summary>
    /// Holds the word, seven letters, not a percent sign.
    /// </summary>
    public const string Percent = nameof(Percent);
    public const string Points = nameof(Points);
    public const string Summary = nameof(Summary);
    /// <summary>
    /// Returns "Matches" whatever arguments it gets; it does no matching.
    /// </summary>
    public static string Matches(params object?[] args) => nameof(Matches);
}

/// <summary>
/// Asstr holds seven constants: five Key_ names and two that start with two underscores. Each value
/// equals its identifier letter for letter.
/// </summary>
internal static class Asstr
{
    public const string Key_4lXtf9x3 = nameof(Key_4lXtf9x3);
    public const string Key_BM9COWjU = nameof(Key_BM9COWjU);
    /// <summary>
    /// Has seven characters after Key_, one fewer than its neighbours, so its value is 11
    /// characters long, not 12.
    /// </summary>
    public const string Key_EifHE9n = nameof(Key_EifHE9n);
    public const string Key_TIflnox2 = nameof(Key_TIflnox2);
    public const string Key_guoackZW = nameof(Key_guoackZW);
    /// <summary>
    /// __RFf77CS and __X6Gtakw keep their two leading underscores in their values, nine characters
    /// each.
    /// </summary>
    public const string __RFf77CS = nameof(__RFf77CS);
    public const string __X6Gtakw = nameof(__X6Gtakw);
}

/// <summary>
/// ReurbPt holds one constant, No, which equals Msg.No and, ignoring case, Strings.no.
/// </summary>
internal static class ReurbPt
{
    public const string No = nameof(No);
}

/// <summary>
/// ReurbCommandsPt holds 15 Notices* constants and the method NoticesWrote, all sharing the prefix
/// "Notices".
/// </summary>
internal static class ReurbCommandsPt
{
    public const string NoticesDescription = nameof(NoticesDescription);
    public const string NoticesEmpty = nameof(NoticesEmpty);
    /// <summary>
    /// NoticesFolder is a prefix of NoticesFolderNote, and NoticesFormName and NoticesFormTitle
    /// share "NoticesForm".
    /// </summary>
    public const string NoticesFolder = nameof(NoticesFolder);
    public const string NoticesFolderNote = nameof(NoticesFolderNote);
    public const string NoticesFormName = nameof(NoticesFormName);
    public const string NoticesFormTitle = nameof(NoticesFormTitle);
    public const string NoticesIntro = nameof(NoticesIntro);
    public const string NoticesLocalName = nameof(NoticesLocalName);
    public const string NoticesMissing = nameof(NoticesMissing);
    public const string NoticesName = nameof(NoticesName);
    public const string NoticesNeedsAddress = nameof(NoticesNeedsAddress);
    public const string NoticesNothingOption = nameof(NoticesNothingOption);
    public const string NoticesSent = nameof(NoticesSent);
    public const string NoticesSplit = nameof(NoticesSplit);
    public const string NoticesStale = nameof(NoticesStale);
    /// <summary>
    /// A method, not a const: it returns "NoticesWrote" at each call and ignores its arguments, so
    /// it cannot be a case label.
    /// </summary>
    public static string NoticesWrote(params object?[] args) => nameof(NoticesWrote);
}

/// <summary>
/// Keys holds 11 constants and the method FirstOrDefault. The three Fence* values share "Fence",
/// and FenceBase is a prefix of FenceBasePoints.
/// </summary>
internal static class Keys
{
    public const string Adjustment = nameof(Adjustment);
    public const string AutoVertex = nameof(AutoVertex);
    public const string BaseSegment = nameof(BaseSegment);
    public const string FenceBase = nameof(FenceBase);
    public const string FenceBasePoints = nameof(FenceBasePoints);
    public const string FenceFrom = nameof(FenceFrom);
    public const string FenceRight = nameof(FenceRight);
    /// <summary>
    /// Holds "Gleba". kloteamento.ParamGleba contains it but is a different value.
    /// </summary>
    public const string Gleba = nameof(Gleba);
    public const string Insert = nameof(Insert);
    public const string MatrixLabel = nameof(MatrixLabel);
    public const string PointKey = nameof(PointKey);
    /// <summary>
    /// Shares its name with the LINQ extension but is a plain static method: it returns
    /// "FirstOrDefault" and picks nothing from its arguments.
    /// </summary>
    public static string FirstOrDefault(params object?[] args) => nameof(FirstOrDefault);
}

/// <summary>
/// GeoLang has one method, ES, which returns "ES" and reads no argument.
/// </summary>
internal static class GeoLang
{
    public static string ES(params object?[] args) => nameof(ES);
}

/// <summary>
/// LandNames holds 15 constants. The four *Header values end in Header, and Sigef* and Vertex* pair
/// by their endings Monument, Ordinary, Reference and Virtual.
/// </summary>
internal static class LandNames
{
    public const string EastingHeader = nameof(EastingHeader);
    public const string ElevationHeader = nameof(ElevationHeader);
    public const string MethodHeader = nameof(MethodHeader);
    public const string NorthingHeader = nameof(NorthingHeader);
    /// <summary>
    /// Unlike the other Sigef* entries, SigefData has no Vertex* name with the same ending.
    /// </summary>
    public const string SigefData = nameof(SigefData);
    public const string SigefMonument = nameof(SigefMonument);
    public const string SigefOrdinary = nameof(SigefOrdinary);
    public const string SigefReference = nameof(SigefReference);
    public const string SigefVirtual = nameof(SigefVirtual);
    /// <summary>
    /// Holds the word "TableNumerals"; no digits appear in it.
    /// </summary>
    public const string TableNumerals = nameof(TableNumerals);
    public const string VertexBlockDesc = nameof(VertexBlockDesc);
    public const string VertexMonument = nameof(VertexMonument);
    public const string VertexOrdinary = nameof(VertexOrdinary);
    public const string VertexReference = nameof(VertexReference);
    public const string VertexVirtual = nameof(VertexVirtual);
}

/// <summary>
/// Kw holds five constants. Reurbanization and Service equal UrbanLang.Reurbanization and
/// UrbanLang.Service, and Subdivision and Subsidence share "Sub".
/// </summary>
internal static class Kw
{
    /// <summary>
    /// Differs from Strings.KwDisplay: the class name Kw is not part of the value, so this is
    /// "Display" and that is "KwDisplay".
    /// </summary>
    public const string Display = nameof(Display);
    public const string Reurbanization = nameof(Reurbanization);
    public const string Service = nameof(Service);
    public const string Subdivision = nameof(Subdivision);
    public const string Subsidence = nameof(Subsidence);
}

internal static class ReurbDocs
{
    public const string FieldInscricao = nameof(FieldInscricao);
    /// <summary>
    /// FieldMatricula differs from GeoField.Matricula by its Field prefix.
    /// </summary>
    public const string FieldMatricula = nameof(FieldMatricula);
    /// <summary>
    /// Ends in Tecnico, the value of Chave.Tecnico, but the prefix keeps the two unequal.
    /// </summary>
    public const string FieldTecnico = nameof(FieldTecnico);
}

internal static class DocAssistStrings
{
    /// <summary>
    /// Holds "FontPrimary", the identifier, not a font family name.
    /// </summary>
    public const string FontPrimary = nameof(FontPrimary);
}

internal static class AreaStrings
{
    public const string Coordinates = nameof(Coordinates);
    /// <summary>
    /// Shares "Sigef" with the LandNames Sigef* values but equals none of them.
    /// </summary>
    public const string SigefLayerName = nameof(SigefLayerName);
}

internal static class ReurbStrings
{
    /// <summary>
    /// OrganizarRuas is a prefix of OrganizarRuasDescricao, so only an exact comparison picks one.
    /// </summary>
    public const string OrganizarRuas = nameof(OrganizarRuas);
    public const string OrganizarRuasDescricao = nameof(OrganizarRuasDescricao);
}

internal static class GeoSpec
{
    /// <summary>
    /// Contains "Signature", as GeoField.TitleSignature does, but the two values are unequal.
    /// </summary>
    public const string SignatureArea = nameof(SignatureArea);
}
