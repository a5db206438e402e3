/*
 * Holds the ImportPointsWindow's fixed strings and pushes the current point profile into the
 * format controls. Each nameof constant carries its own identifier as its value. The theme keys,
 * culture name and format strings are literals, the accent class and default method come from
 * other constants, and the vertex-type codes are fetched from SigefCatalog on each access.
 * ApplyProfile fills the separator, header-line, system, EPSG and note controls from Current while
 * Suppress is set. It then enables Delete and Save as according to the profile, and finally calls
 * Read so the loaded files are read again with that profile.
 */
using Avalonia.Controls;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Geo.Points;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The window's texts, control names, theme keys and formats, and the
/// profile's display in the format controls. The texts are hidden strings no table holds, so
/// each reads as its own name.
/// </summary>
public sealed partial class ImportPointsWindow
{
    /// <summary>
    /// Because nameof yields the identifier itself, renaming any of these constants also changes
    /// the text, control name or key it supplies. Any code that matches that string must change
    /// with it.
    /// </summary>
    private const string AcceptButtonName = nameof(AcceptButtonName);
    private const string AcceptTooltip = nameof(AcceptTooltip);
    private const string AdjustButtonName = nameof(AdjustButtonName);
    private const string AdjustButtonText = nameof(AdjustButtonText);
    private const string AutoScaleBoxName = nameof(AutoScaleBoxName);
    private const string AutoScaleProjectPrefix = nameof(AutoScaleProjectPrefix);
    private const string AutoScaleProjectSuffix = nameof(AutoScaleProjectSuffix);
    private const string BadgeButtonName = nameof(BadgeButtonName);
    private const string BadgeListName = nameof(BadgeListName);
    private const string BadgeScrollerName = nameof(BadgeScrollerName);
    private const string BodyScrollName = nameof(BodyScrollName);
    private const string BuiltInPrefix = nameof(BuiltInPrefix);
    private const string BuiltInPrefixLabel = nameof(BuiltInPrefixLabel);
    private const string BuiltInSuffix = nameof(BuiltInSuffix);
    private const string BuiltInSuffixLabel = nameof(BuiltInSuffixLabel);
    private const string CancelButtonName = nameof(CancelButtonName);
    private const string CancelText = nameof(CancelText);
    private const string CloseParenthesis = nameof(CloseParenthesis);
    private const string CompactBoxName = nameof(CompactBoxName);
    private const string CredentialBoxName = nameof(CredentialBoxName);
    private const string CredentialPrefix = nameof(CredentialPrefix);
    private const string CredentialSetting = nameof(CredentialSetting);
    private const string CredentialSuffix = nameof(CredentialSuffix);
    private const string CustomName = nameof(CustomName);
    private const string DeferredMiddle = nameof(DeferredMiddle);
    private const string DeferredPrefix = nameof(DeferredPrefix);
    private const string DeferredSuffix = nameof(DeferredSuffix);
    private const string DeleteButtonName = nameof(DeleteButtonName);
    private const string DetectButtonName = nameof(DetectButtonName);
    private const string DetectButtonText = nameof(DetectButtonText);
    private const string DetectedProfilePrefix = nameof(DetectedProfilePrefix);
    private const string DetectedTextName = nameof(DetectedTextName);
    private const string DetectorPrefix = nameof(DetectorPrefix);
    private const string DropHintText = nameof(DropHintText);
    private const string DropTextName = nameof(DropTextName);
    private const string DropZoneName = nameof(DropZoneName);
    private const string DuplicateButtonName = nameof(DuplicateButtonName);
    private const string DuplicatesBoxName = nameof(DuplicatesBoxName);
    private const string DuplicatesCaption = nameof(DuplicatesCaption);
    private const string EastHeader = nameof(EastHeader);
    private const string EditButtonName = nameof(EditButtonName);
    private const string EditProfileText = nameof(EditProfileText);
    private const string ElevationHeader = nameof(ElevationHeader);
    private const string ElevationUnitText = nameof(ElevationUnitText);
    private const string EpsgBoxName = nameof(EpsgBoxName);
    private const string EpsgWatermarkText = nameof(EpsgWatermarkText);
    private const string FieldColumn = nameof(FieldColumn);
    private const string FileSeparatorText = nameof(FileSeparatorText);
    private const string FirstFilePrefix = nameof(FirstFilePrefix);
    private const string FormatSectionHint = nameof(FormatSectionHint);
    private const string FormatSectionTitle = nameof(FormatSectionTitle);
    private const string Gap = nameof(Gap);
    private const string GeographicChoice = nameof(GeographicChoice);
    private const string GroupBoxName = nameof(GroupBoxName);
    private const string GroupCaption = nameof(GroupCaption);
    private const string GroupHelpTopic = nameof(GroupHelpTopic);
    private const string HeaderLinesBoxName = nameof(HeaderLinesBoxName);
    private const string HeaderLinesCaption = nameof(HeaderLinesCaption);
    private const string HiddenProblemsPrefix = nameof(HiddenProblemsPrefix);
    private const string ImportButtonName = nameof(ImportButtonName);
    private const string IncludeHeader = nameof(IncludeHeader);
    private const string IncludePointTooltip = nameof(IncludePointTooltip);
    private const string IssueSummaryPrefix = nameof(IssueSummaryPrefix);
    private const string IssuesMiddle = nameof(IssuesMiddle);
    private const string IssuesPrefix = nameof(IssuesPrefix);
    private const string IssuesSuffix = nameof(IssuesSuffix);
    private const string KeepDuplicatesText = nameof(KeepDuplicatesText);
    private const string LargestPrecisionPrefix = nameof(LargestPrecisionPrefix);
    private const string LayerBoxName = nameof(LayerBoxName);
    private const string LineWord = nameof(LineWord);
    private const string LinkBoxName = nameof(LinkBoxName);
    private const string LocalChoice = nameof(LocalChoice);
    private const string LocalSystemText = nameof(LocalSystemText);
    private const string MapPreviewName = nameof(MapPreviewName);
    private const string MessageSeparator = nameof(MessageSeparator);
    private const string MetersSuffix = nameof(MetersSuffix);
    private const string MethodBoxName = nameof(MethodBoxName);
    private const string MethodHeader = nameof(MethodHeader);
    private const string MissingNameText = nameof(MissingNameText);
    private const string MonumentPluralText = nameof(MonumentPluralText);
    private const string MonumentSingularText = nameof(MonumentSingularText);
    private const string NameHeader = nameof(NameHeader);
    private const string NamePlural = nameof(NamePlural);
    private const string NameSingular = nameof(NameSingular);
    private const string NewButtonName = nameof(NewButtonName);
    private const string NewProfileBaseName = nameof(NewProfileBaseName);
    private const string NewProfileText = nameof(NewProfileText);
    private const string NoFileSelectedText = nameof(NoFileSelectedText);
    private const string NoPointsText = nameof(NoPointsText);
    private const string NoProjectSystemText = nameof(NoProjectSystemText);
    private const string NonGeodeticText = nameof(NonGeodeticText);
    private const string NorthHeader = nameof(NorthHeader);
    private const string NothingImportable = nameof(NothingImportable);
    private const string NothingToImport = nameof(NothingToImport);
    private const string OverviewTextName = nameof(OverviewTextName);
    private const string PickButtonName = nameof(PickButtonName);
    private const string PlacementSectionHint = nameof(PlacementSectionHint);
    private const string PlacementSectionText = nameof(PlacementSectionText);
    private const string PlacementSectionTitle = nameof(PlacementSectionTitle);
    private const string PointPluralText = nameof(PointPluralText);
    private const string PointSingularText = nameof(PointSingularText);
    private const string ProblemLineSeparator = nameof(ProblemLineSeparator);
    private const string ProblemsName = nameof(ProblemsName);
    private const string ProfileButtonsName = nameof(ProfileButtonsName);
    private const string ProfileNoteName = nameof(ProfileNoteName);
    private const string ProfileSectionText = nameof(ProfileSectionText);
    private const string ProfilesName = nameof(ProfilesName);
    private const string ProjectedChoice = nameof(ProjectedChoice);
    private const string ProjectedEpsgChoice = nameof(ProjectedEpsgChoice);
    private const string ReadingPrefix = nameof(ReadingPrefix);
    private const string ReplaceDuplicatesText = nameof(ReplaceDuplicatesText);
    private const string ReviewButtonName = nameof(ReviewButtonName);
    private const string ReviewHeaderText = nameof(ReviewHeaderText);
    private const string ReviewName = nameof(ReviewName);
    private const string ReviewTooltip = nameof(ReviewTooltip);
    private const string RowListName = nameof(RowListName);
    private const string RowScrollName = nameof(RowScrollName);
    private const string RowsSectionText = nameof(RowsSectionText);
    private const string SaveAsBaseName = nameof(SaveAsBaseName);
    private const string SaveAsButtonName = nameof(SaveAsButtonName);
    private const string ScaleBoxName = nameof(ScaleBoxName);
    private const string SectionKey = nameof(SectionKey);
    private const string SeparatorBoxName = nameof(SeparatorBoxName);
    private const string SeparatorCaption = nameof(SeparatorCaption);
    private const string ShowElevationBoxName = nameof(ShowElevationBoxName);
    private const string ShowingFirstPrefix = nameof(ShowingFirstPrefix);
    private const string ShowingFirstSuffix = nameof(ShowingFirstSuffix);
    private const string SigmaEastHeader = nameof(SigmaEastHeader);
    private const string SigmaElevationHeader = nameof(SigmaElevationHeader);
    private const string SigmaNorthHeader = nameof(SigmaNorthHeader);
    private const string SkipDuplicatesText = nameof(SkipDuplicatesText);
    private const string SourceBoxName = nameof(SourceBoxName);
    private const string SourceCaption = nameof(SourceCaption);
    private const string SuggestedPlural = nameof(SuggestedPlural);
    private const string SuggestedSingular = nameof(SuggestedSingular);
    private const string SuggestionBorderName = nameof(SuggestionBorderName);
    private const string SuggestionLabelName = nameof(SuggestionLabelName);
    private const string SummaryErrors = nameof(SummaryErrors);
    private const string SummaryExcluded = nameof(SummaryExcluded);
    private const string SummaryIncluded = nameof(SummaryIncluded);
    private const string SummaryPoints = nameof(SummaryPoints);
    private const string SummarySeparator = nameof(SummarySeparator);
    private const string SummaryTextName = nameof(SummaryTextName);
    private const string SurfaceButtonName = nameof(SurfaceButtonName);
    private const string SurfaceButtonText = nameof(SurfaceButtonText);
    private const string SurfaceTooltip = nameof(SurfaceTooltip);
    private const string SystemBoxName = nameof(SystemBoxName);
    private const string TableBoxName = nameof(TableBoxName);
    private const string TraverseBoxName = nameof(TraverseBoxName);
    private const string TypeHeader = nameof(TypeHeader);
    private const string UnknownProfileText = nameof(UnknownProfileText);
    private const string UnreadableCoordinatesText = nameof(UnreadableCoordinatesText);
    private const string UnreadableElevationText = nameof(UnreadableElevationText);
    private const string UnreadableText = nameof(UnreadableText);
    private const string UnsupportedColumnCodesPrefix = nameof(UnsupportedColumnCodesPrefix);
    private const string UntypedPrefix = nameof(UntypedPrefix);
    private const string UntypedSuffix = nameof(UntypedSuffix);
    private const string VirtualPluralText = nameof(VirtualPluralText);
    private const string VirtualSingularText = nameof(VirtualSingularText);
    private const string ZoomBoxName = nameof(ZoomBoxName);
    private const string ZoomText = nameof(ZoomText);

    /// <summary>
    /// An alias for the shared Primary class name, so this window uses the same class string as
    /// ClassNames instead of a copy of its own.
    /// </summary>
    private const string AccentClass = ClassNames.Primary;
    /// <summary>
    /// These four hold resource key names rather than colours.
    /// </summary>
    private const string DropBorderBrushKey = "Uc.BorderBrush";
    private const string PanelBackgroundKey = "Uc.PanelBrush";
    private const string SuggestionBorderBrushKey = "Uc.AccentBrush";
    private const string WarningBrushKey = "Uc.WarnBrush";
    /// <summary>
    /// A standard culture name. Unlike the texts above, it is a literal and not its own identifier.
    /// </summary>
    private const string CultureName = "pt-BR";
    /// <summary>
    /// A .NET standard numeric format. N0 rounds to a whole number and adds group separators, so
    /// 12345.6 is written as 12,346 in the invariant culture, or with the separators of whatever
    /// culture formats it.
    /// </summary>
    private const string CountFormat = "N0";
    /// <summary>
    /// A custom format with exactly one decimal: 3.14159 gives 3.1 and 12 gives 12.0, with the
    /// decimal mark coming from the formatting culture.
    /// </summary>
    private const string MegabytesFormat = "0.0";
    /// <summary>
    /// A custom format with no decimals: 2.6 is rounded to 3, and zero is written as 0 rather than
    /// as an empty string.
    /// </summary>
    private const string HeaderLinesFormat = "0";
    /// <summary>The main card takes the width the side card (<see cref="SideWidth"/>) leaves.</summary>
    private const string LayoutColumns = "*,Auto";
    /// <summary>
    /// This can be a const only because SigefCatalog.DefaultMethod is itself a compile-time
    /// constant; its value is fixed into this class when it is built.
    /// </summary>
    private const string DefaultMethodCode = SigefCatalog.DefaultMethod;

    // The type box's codes, as the catalogue writes each vertex type.
    private static string UntypedCode => SigefCatalog.Code(SigefVertexType.Unknown);
    /// <summary>
    /// These are properties rather than constants, so each read calls SigefCatalog.Code again and
    /// returns what the catalogue gives for that vertex type at that moment.
    /// </summary>
    private static string PointCode => SigefCatalog.Code(SigefVertexType.Point);
    private static string MonumentCode => SigefCatalog.Code(SigefVertexType.Monument);
    private static string VirtualCode => SigefCatalog.Code(SigefVertexType.Virtual);

    /// <summary>A point that can take part in a surface: one with an elevation.</summary>
    private static bool IsSurfacePoint(SurveyPoint point) => point.Elevation is not null;

    /// <summary>Shows the current profile in the format controls, then reads the files with it.</summary>
    private void ApplyProfile()
    {
        // Read once into a local, so every control below is filled from the same profile object.
        var profile = Current;
        // Suppress keeps the controls' change handlers from writing the profile back while they
        // are filled from it.
        Suppress = true;
        // The finally clears Suppress even when a setter throws. If Suppress were left set, later
        // user edits to these controls would no longer be written back to the profile.
        try
        {
            // The cast uses the separator enum's numeric value as the item index, so the box's
            // items must stay in the enum's order. The system switch that follows maps Geographic
            // to 2 and Local to 3. Any other system maps to 0 when it has no EPSG code, or to 1
            // when it has one.
            SeparatorBox.SelectedIndex = (int)profile.Separator;
            HeaderLinesBox.Value = profile.HeaderLines;
            // The indexes follow SystemChoices (see ReadSystem).
            SystemBox.SelectedIndex = profile.System switch
            {
                PointSystemKind.Geographic => 2,
                PointSystemKind.Local => 3,
                _ => profile.Epsg is null ? 0 : 1,
            };
            // A profile with no EPSG code clears the box to an empty string. Otherwise the code is
            // written using Culture.
            EpsgBox.Text = profile.Epsg?.ToString(Culture) ?? string.Empty;
            // The note shows FormatLabel's text for the profile just applied.
            ProfileNote.Text = FormatLabel(profile);
            // Delete is disabled for built-in profiles and enabled for every other profile.
            DeleteButton.IsEnabled = !profile.BuiltIn;
            // Save as is enabled only when the library has no profile with this name. One such
            // case is the profile the files constructor adds to Sources because Library.Find did
            // not return it.
            SaveAsButton.IsEnabled = Library.Find(profile.Name) is null;
        }
        finally { Suppress = false; }
        // Read runs after the finally block, with Suppress cleared and every control already
        // showing the new profile. The files are therefore read again once, with the settings just
        // displayed.
        Read();
    }
}
