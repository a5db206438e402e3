/*
 * Static tables of strings, grouped by where the window uses them. Most members are `nameof`
 * expressions, so the compiler fixes each result to the member's own identifier, exactly as
 * spelled. The lookup methods `Tr`, `Str` and `T` hand back the key they are given. The
 * number-taking methods `A` and `Str(int)` join their method's name to the number. No class keeps
 * state, so members can be read in any order from any thread.
 */
namespace JalteTia.App;

// Texts, keys and names the main window reads from tables that no file holds: each returns its own name
// (a key-taking lookup returns its key); no text is decoded here.

internal static class CommandStrings
{
    /// <summary>
    /// `nameof` gives the simple identifier as a compile-time literal, so this returns
    /// "GeoDataComplete". Each read yields that same constant, with no lookup and no allocation.
    /// </summary>
    public static string GeoDataComplete => nameof(GeoDataComplete);
    /// <summary>
    /// The Prefix/Suffix pairs return their names too. Wrapping the value 3 as prefix + value +
    /// suffix gives "GeoDataMissingPrefix3GeoDataMissingSuffix".
    /// </summary>
    public static string GeoDataMissingPrefix => nameof(GeoDataMissingPrefix);
    public static string GeoDataMissingSuffix => nameof(GeoDataMissingSuffix);
    public static string GeoDataNoChanges => nameof(GeoDataNoChanges);
    public static string GeoDataWrittenPrefix => nameof(GeoDataWrittenPrefix);
    public static string GeoDataWrittenSuffix => nameof(GeoDataWrittenSuffix);
    public static string MgrNoGeoTable => nameof(MgrNoGeoTable);
    public static string ModelSpaceName => nameof(ModelSpaceName);
    public static string NoDrawingOpen => nameof(NoDrawingOpen);
    public static string NotAGeoTable => nameof(NotAGeoTable);
    public static string PickGeoTableHint => nameof(PickGeoTableHint);
    public static string PickGeoTablePrompt => nameof(PickGeoTablePrompt);
    public static string PlotDeviceNone => nameof(PlotDeviceNone);
    public static string PlotDevicePdf => nameof(PlotDevicePdf);
    /// <summary>
    /// The result holds the whole identifier, here "PlotGeoTablesOpaque", and never a shortened or
    /// reworded form.
    /// </summary>
    public static string PlotGeoTablesOpaque => nameof(PlotGeoTablesOpaque);
    /// <summary>
    /// This returns the word "PlotImageExtension", not a dot-led extension. A file name built with
    /// it ends in that text.
    /// </summary>
    public static string PlotImageExtension => nameof(PlotImageExtension);
    public static string PlotJobSeparator => nameof(PlotJobSeparator);
    public static string PlotNoDevice => nameof(PlotNoDevice);
    public static string PlotPdfExtension => nameof(PlotPdfExtension);
    public static string PlottingTo => nameof(PlottingTo);
    public static string PlottingToEnd => nameof(PlottingToEnd);
    public static string PublishedFilePrefix => nameof(PublishedFilePrefix);
    public static string PublishedFileSheets => nameof(PublishedFileSheets);
    public static string PublishedFilesPrefix => nameof(PublishedFilesPrefix);
    public static string PublishedFilesSuffix => nameof(PublishedFilesSuffix);
    public static string PublishedFileSuffix => nameof(PublishedFileSuffix);
    public static string PublishNoSheets => nameof(PublishNoSheets);
    public static string UndoGeoData => nameof(UndoGeoData);
    public static string UntitledDrawing => nameof(UntitledDrawing);
}

internal static partial class Rry
{
    /// <summary>
    /// The class is partial, so other declarations may add members under the same name. This
    /// block's members return their identifiers unchanged, so `ag` returns "ag".
    /// </summary>
    public static string ag => nameof(ag);
    public static string APG => nameof(APG);
    public static string aYb => nameof(aYb);
    public static string bgO => nameof(bgO);
    public static string Bi => nameof(Bi);
    public static string Bib => nameof(Bib);
    /// <summary>
    /// `BiJ` and `Bij` differ only in case and return "BiJ" and "Bij". Ordinal comparison keeps
    /// them apart, but a case-insensitive comparison treats them as equal.
    /// </summary>
    public static string BiJ => nameof(BiJ);
    public static string Bij => nameof(Bij);
    public static string Bil => nameof(Bil);
    public static string BiR => nameof(BiR);
    public static string BIW => nameof(BIW);
    public static string bK => nameof(bK);
    public static string CjH => nameof(CjH);
    public static string ClH => nameof(ClH);
    public static string DrH => nameof(DrH);
    public static string DZq => nameof(DZq);
    public static string fKh => nameof(fKh);
    public static string JG => nameof(JG);
    public static string KA => nameof(KA);
    public static string LS => nameof(LS);
    public static string Nu => nameof(Nu);
    public static string OI => nameof(OI);
    public static string VjH => nameof(VjH);
    public static string ya => nameof(ya);
    public static string YG => nameof(YG);
    public static string YI => nameof(YI);
    public static string YS => nameof(YS);
}

/// <summary>
/// Names keep their underscores, so the result is the full identifier. For example,
/// `MainWindow_Text_Save_as` returns "MainWindow_Text_Save_as".
/// </summary>
internal static class FCL
{
    public static string MainWindow_OpenFileDialog_Title => nameof(MainWindow_OpenFileDialog_Title);
    public static string MainWindow_Text_Assist_Log_Files => nameof(MainWindow_Text_Assist_Log_Files);
    public static string MainWindow_Text_Click_insert => nameof(MainWindow_Text_Click_insert);
    public static string MainWindow_Text_DWG_file => nameof(MainWindow_Text_DWG_file);
    public static string MainWindow_Text_DWG_picker => nameof(MainWindow_Text_DWG_picker);
    public static string MainWindow_Text_DXF_picker => nameof(MainWindow_Text_DXF_picker);
    public static string MainWindow_Text_Export_default_extension => nameof(MainWindow_Text_Export_default_extension);
    public static string MainWindow_Text_ext_dalrodor => nameof(MainWindow_Text_ext_dalrodor);
    /// <summary>
    /// This returns "MainWindow_Text_ext_dwg" and holds no leading dot. Any check that compares it
    /// with a real file extension will not match.
    /// </summary>
    public static string MainWindow_Text_ext_dwg => nameof(MainWindow_Text_ext_dwg);
    public static string MainWindow_Text_ext_dxf => nameof(MainWindow_Text_ext_dxf);
    public static string MainWindow_Text_No_insert => nameof(MainWindow_Text_No_insert);
    public static string MainWindow_Text_Open_Assist_Log => nameof(MainWindow_Text_Open_Assist_Log);
    public static string MainWindow_Text_Open_Bin => nameof(MainWindow_Text_Open_Bin);
    public static string MainWindow_Text_Save_as => nameof(MainWindow_Text_Save_as);
    public static string MainWindow_Text_Save_export_title => nameof(MainWindow_Text_Save_export_title);
    public static string MainWindow_Text_Save_file_pattern => nameof(MainWindow_Text_Save_file_pattern);
    public static string MainWindow_Text_Save_file_suffix => nameof(MainWindow_Text_Save_file_suffix);
    public static string MainWindow_Text_Save_file_title => nameof(MainWindow_Text_Save_file_title);
    public static string MainWindow_Text_That_object_is_not_an_insert => nameof(MainWindow_Text_That_object_is_not_an_insert);
}

/// <summary>
/// Every member here is a property, so none can appear in a switch case label or an attribute
/// argument.
/// </summary>
internal static class GeoSheetMessages
{
    public static string DefaultTitle => nameof(DefaultTitle);
    public static string Generating => nameof(Generating);
    public static string GeneratingStep => nameof(GeneratingStep);
    public static string LayoutsPrefix => nameof(LayoutsPrefix);
    /// <summary>
    /// Used as a `string.Join` separator, this puts its own name between the items. Joining "a" and
    /// "b" gives "aListSeparatorb".
    /// </summary>
    public static string ListSeparator => nameof(ListSeparator);
    public static string NoteSeparator => nameof(NoteSeparator);
    public static string StampsRefreshedPrefix => nameof(StampsRefreshedPrefix);
    public static string StampsRefreshedSuffix => nameof(StampsRefreshedSuffix);
    public static string SummaryPrefix => nameof(SummaryPrefix);
    public static string SummarySuffix => nameof(SummarySuffix);
}

/// <summary>
/// These return their identifiers as spelled. `StatusBarMenuPrefix` and `StatusNotePrefix` yield
/// those exact words.
/// </summary>
internal static class AutomationPelrimex
{
    public static string FileCard => nameof(FileCard);
    public static string FileCardBrandIcon => nameof(FileCardBrandIcon);
    public static string FileCardPin => nameof(FileCardPin);
    public static string StatusBarFooterCoords => nameof(StatusBarFooterCoords);
    public static string StatusBarFooterGrips => nameof(StatusBarFooterGrips);
    public static string StatusBarFooterProgress => nameof(StatusBarFooterProgress);
    public static string StatusBarFooterUnits => nameof(StatusBarFooterUnits);
    public static string StatusBarManageConfigureItems => nameof(StatusBarManageConfigureItems);
    public static string StatusBarMenu => nameof(StatusBarMenu);
    public static string StatusBarMenuPrefix => nameof(StatusBarMenuPrefix);
    public static string StatusNoteCustom => nameof(StatusNoteCustom);
    public static string StatusNoteMenu => nameof(StatusNoteMenu);
    public static string StatusNotePrefix => nameof(StatusNotePrefix);
}

/// <summary>
/// Each member's result starts with "UEx" because every identifier here does.
/// </summary>
internal static class RS
{
    public static string UExGstAutoStampedOne => nameof(UExGstAutoStampedOne);
    public static string UExGstNoStampModel => nameof(UExGstNoStampModel);
    public static string UExLicenseSessionLogout => nameof(UExLicenseSessionLogout);
    public static string UExLicenseSessionLogoutConfirm => nameof(UExLicenseSessionLogoutConfirm);
    public static string UExLicenseSessionLogoutDetail => nameof(UExLicenseSessionLogoutDetail);
    public static string UExLicenseSessionLogoutHint => nameof(UExLicenseSessionLogoutHint);
    public static string UExLicenseSessionLogoutTitle => nameof(UExLicenseSessionLogoutTitle);
    public static string UExLicenseSessionSignOut => nameof(UExLicenseSessionSignOut);
    public static string UExLicenseValidated => nameof(UExLicenseValidated);
    public static string UExNoActiveDrawing => nameof(UExNoActiveDrawing);
    public static string UExUnitsUndo => nameof(UExUnitsUndo);
    public static string UExUrbanConfrontantsUndo => nameof(UExUrbanConfrontantsUndo);
}

internal static class Part106X
{
    /// <summary>
    /// `nameof` keeps underscores as written. `s__colon` returns "s__colon" with two underscores,
    /// and `s_Custom___` keeps its three trailing ones.
    /// </summary>
    public static string ex_Could => nameof(ex_Could);
    public static string parenN_ANG_disabled => nameof(parenN_ANG_disabled);
    public static string parenN_ANG_enabled_horizontalConst => nameof(parenN_ANG_enabled_horizontalConst);
    public static string s__colon => nameof(s__colon);
    public static string s_ANGBASE_disabled => nameof(s_ANGBASE_disabled);
    public static string s_ANGBASE_enabled_horizontal => nameof(s_ANGBASE_enabled_horizontal);
    public static string s_Audible_chimes => nameof(s_Audible_chimes);
    public static string s_Custom___ => nameof(s_Custom___);
    public static string s_ORTHO_disabled => nameof(s_ORTHO_disabled);
    public static string s_ORTHO_enabled => nameof(s_ORTHO_enabled);
}

internal static class Part173X
{
    /// <summary>
    /// The two members differ in their leading letter and return "m_Pin" and "s_Unpin".
    /// </summary>
    public static string m_Pin => nameof(m_Pin);
    public static string s_Unpin => nameof(s_Unpin);
}

internal static class Part179
{
    public static string StatusbarManageItems => nameof(StatusbarManageItems);
}

internal static class Part183
{
    public static string Tooltip_ProjectDrawing => nameof(Tooltip_ProjectDrawing);
}

internal static class Part187X
{
    public static string m_AmodeDescription => nameof(m_AmodeDescription);
    public static string m_AngularSnapDescription => nameof(m_AngularSnapDescription);
    public static string m_OrthoDescription => nameof(m_OrthoDescription);
    public static string m_ProjectionDescription => nameof(m_ProjectionDescription);
}

internal static class Part188X
{
    public static string m_ProjectScaleDescription => nameof(m_ProjectScaleDescription);
    /// <summary>
    /// This returns the non-empty text "s_Empty", so a length or emptiness test on it sees nine
    /// characters.
    /// </summary>
    public static string s_Empty => nameof(s_Empty);
}

internal static class Part190T
{
    /// <summary>
    /// `ew` is a two-letter identifier, and its value is the same two letters.
    /// </summary>
    public static string ew => nameof(ew);
}

internal static class Lit
{
    /// <summary>
    /// `ProjectSetupDescription` and the `Unlab` members return their identifiers, so `UnlabLabel`
    /// yields "UnlabLabel".
    /// </summary>
    public static string ProjectSetupDescription => nameof(ProjectSetupDescription);
    public static string UnlabDrawingHeading => nameof(UnlabDrawingHeading);
    public static string UnlabDrawingText => nameof(UnlabDrawingText);
    public static string UnlabDrawingTitle => nameof(UnlabDrawingTitle);
    public static string UnlabLabel => nameof(UnlabLabel);
    public static string UnlabStyleOnly => nameof(UnlabStyleOnly);
}

internal static class AppVariableNames
{
    /// <summary>
    /// Each variable name here is its own identifier, spelled with the same capitals.
    /// </summary>
    public static string AnnotationScale => nameof(AnnotationScale);
    public static string Fangle => nameof(Fangle);
    public static string ModeNote => nameof(ModeNote);
    public static string ModeOrtho => nameof(ModeOrtho);
    public static string Projection => nameof(Projection);
}

internal static partial class Command
{
    /// <summary>
    /// `const` members like this one can serve as switch case labels and attribute arguments. The
    /// class is partial, so more members may sit in other declarations.
    /// </summary>
    public const string Adjust_ShowAdjusted = nameof(Adjust_ShowAdjusted);
    public const string Assistant = nameof(Assistant);
    public const string ATTACH = nameof(ATTACH);
    public const string Attach_KeepScale = nameof(Attach_KeepScale);
    /// <summary>
    /// `Connect` is a property, unlike its `const` neighbours, so it cannot be used as a constant
    /// pattern in a switch.
    /// </summary>
    public static string Connect => nameof(Connect);
    public const string ImageFrame = nameof(ImageFrame);
    public const string Import_Points = nameof(Import_Points);
    public const string Layers = nameof(Layers);
    public const string OPTIONS = nameof(OPTIONS);
    public const string Options_LineWeight = nameof(Options_LineWeight);
    public const string Properties = nameof(Properties);
    /// <summary>
    /// All six `Ribbon…` members are properties. A `RibbonLine_Weight` read returns
    /// "RibbonLine_Weight", underscore included.
    /// </summary>
    public static string RibbonColor => nameof(RibbonColor);
    public static string RibbonCommand => nameof(RibbonCommand);
    public static string RibbonLine_Weight => nameof(RibbonLine_Weight);
    public static string RibbonSetting => nameof(RibbonSetting);
    public static string RibbonSystemVariable => nameof(RibbonSystemVariable);
    public static string RibbonWorkspace => nameof(RibbonWorkspace);
    public const string Theme_Dark = nameof(Theme_Dark);
    public const string Theme_Light = nameof(Theme_Light);
    public const string Theme_Toggle = nameof(Theme_Toggle);
    public const string Tools_More = nameof(Tools_More);
    public const string Workspace_Menu = nameof(Workspace_Menu);
}

/// <summary>
/// `Create`, `Info` and `PartArgument` are properties, and every other member is `const`. Only the
/// `const` ones can be used as case labels.
/// </summary>
internal static class GeoSheetCommands
{
    public const string Center = nameof(Center);
    public static string Create => nameof(Create);
    public const string Dissolve = nameof(Dissolve);
    public const string Edit = nameof(Edit);
    public const string Fit = nameof(Fit);
    public static string Info => nameof(Info);
    public const string Lock = nameof(Lock);
    public static string PartArgument => nameof(PartArgument);
    public const string RebuildStamp = nameof(RebuildStamp);
    public const string Refresh = nameof(Refresh);
    public const string Reload = nameof(Reload);
    public const string Replace = nameof(Replace);
    public const string Reset = nameof(Reset);
    public const string Rewrite = nameof(Rewrite);
    public const string RewritePart = nameof(RewritePart);
    public const string Stamps = nameof(Stamps);
    public const string StampsAll = nameof(StampsAll);
    public const string Unlock = nameof(Unlock);
    public const string View = nameof(View);
}

internal static class L10n
{
    /// <summary>
    /// This is an identity lookup: `Tr("Save")` returns "Save", unchanged and in the same case.
    /// </summary>
    public static string Tr(string key) => key;
}

internal static class Locs
{
    /// <summary>
    /// `Locs.Str` takes a string key and returns it as given. It is a different method from
    /// `Words.Str`, which takes an int.
    /// </summary>
    public static string Str(string key) => key;
}

internal static class LanguageService
{
    /// <summary>
    /// This also returns its key unchanged, so `T`, `Tr` and `Locs.Str` give the same result for
    /// the same key.
    /// </summary>
    public static string T(string key) => key;
}

internal static class cpw
{
    /// <summary>
    /// `nameof(A)` is "A", and the int is appended by string concatenation. So `A(12)` returns
    /// "A12" and `A(0)` returns "A0".
    /// </summary>
    public static string A(int id) => nameof(A) + id;
}

internal static class Words
{
    /// <summary>
    /// This builds "Str" plus the number, so `Str(7)` returns "Str7". The same id always gives the
    /// same text.
    /// </summary>
    public static string Str(int id) => nameof(Str) + id;
}

internal static class MainWindowText
{
    /// <summary>
    /// Members of the nested class `Ui` are methods, not properties, so callers must write
    /// `MainWindowText.Ui.BuiltInTableId()` with parentheses.
    /// </summary>
    internal static class Ui
    {
        public static string BuiltInTableId() => nameof(BuiltInTableId);
        /// <summary>
        /// The three `DalrodorCopy…` messages return their own names, such as "DalrodorCopyFailed".
        /// </summary>
        public static string DalrodorCopyBeside() => nameof(DalrodorCopyBeside);
        public static string DalrodorCopyEnd() => nameof(DalrodorCopyEnd);
        public static string DalrodorCopyFailed() => nameof(DalrodorCopyFailed);
        public static string DalrodorCopySaved() => nameof(DalrodorCopySaved);
        public static string DalrodorExtension() => nameof(DalrodorExtension);
        /// <summary>
        /// `iNs` and `iNt` differ by one letter and return "iNs" and "iNt" respectively.
        /// </summary>
        public static string iNs() => nameof(iNs);
        public static string iNt() => nameof(iNt);
    }
}
