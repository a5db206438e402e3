/*
 * Gives the sheet-proposals dialog its texts as static getters. Each getter returns its own member
 * name as a string, so reading AssistantTexts.Sheet yields "Sheet" and reading ScaleOptionHelp
 * yields "ScaleOptionHelp". Nothing is looked up, cached or shared between getters, so every read
 * returns the same literal, and callers may read them in any order.
 */
namespace JalteTia.App.Dialogs;

/// <summary>The texts of the sheet-proposals dialog, read by name. No text table ships with them,
/// so each getter gives its own name.</summary>
internal static class AssistantTexts
{
    /// <summary>
    /// Each Option getter has a Help partner with the same stem, such as ScaleOption and
    /// ScaleOptionHelp, so a label and its help line are two separate reads.
    /// </summary>
    public static string AdjustSheetList => nameof(AdjustSheetList);
    public static string AdvancedFit => nameof(AdvancedFit);
    public static string AllSheetsFit => nameof(AllSheetsFit);
    /// <summary>
    /// ContentsColon, ContentsJoin, ProposalSheetsJoin and WarningJoin return those words
    /// themselves, so text built with them contains the name, not a separator character.
    /// </summary>
    public static string ContentsColon => nameof(ContentsColon);
    public static string ContentsJoin => nameof(ContentsJoin);
    public static string FitOptions => nameof(FitOptions);
    public static string GeoNorthition => nameof(GeoNorthition);
    public static string NorthModelOption => nameof(NorthModelOption);
    public static string NorthModelOptionHelp => nameof(NorthModelOptionHelp);
    public static string OneOf => nameof(OneOf);
    public static string OrientationHelp => nameof(OrientationHelp);
    public static string OrientationLabel => nameof(OrientationLabel);
    public static string PaperFormat => nameof(PaperFormat);
    public static string PaperFormatHelp => nameof(PaperFormatHelp);
    /// <summary>
    /// The five Precheck getters are read apart from one another; an empty precheck still reads
    /// "PrecheckNone", not an empty string.
    /// </summary>
    public static string PrecheckBefore => nameof(PrecheckBefore);
    public static string PrecheckHeading => nameof(PrecheckHeading);
    public static string PrecheckHeadingExplanation => nameof(PrecheckHeadingExplanation);
    public static string PrecheckNone => nameof(PrecheckNone);
    public static string PrecheckTitle => nameof(PrecheckTitle);
    public static string PrintModeOption => nameof(PrintModeOption);
    public static string PrintModeOptionHelp => nameof(PrintModeOptionHelp);
    public static string ProposalSheetsJoin => nameof(ProposalSheetsJoin);
    public static string Proposals => nameof(Proposals);
    public static string Recommended => nameof(Recommended);
    public static string ScaleOption => nameof(ScaleOption);
    public static string ScaleOptionHelp => nameof(ScaleOptionHelp);
    public static string Sheet => nameof(Sheet);
    public static string SheetContents => nameof(SheetContents);
    public static string SheetDetails => nameof(SheetDetails);
    public static string SheetEntire => nameof(SheetEntire);
    public static string SheetsWord => nameof(SheetsWord);
    /// <summary>
    /// The Situation getters label the situation choices one by one; SituationOption and
    /// SituationOptionHelp are the heading and help around them.
    /// </summary>
    public static string SituationCadastre => nameof(SituationCadastre);
    public static string SituationImage => nameof(SituationImage);
    public static string SituationList => nameof(SituationList);
    public static string SituationNone => nameof(SituationNone);
    public static string SituationOpenStreet => nameof(SituationOpenStreet);
    public static string SituationOpenTopo => nameof(SituationOpenTopo);
    public static string SituationOption => nameof(SituationOption);
    public static string SituationOptionHelp => nameof(SituationOptionHelp);
    public static string SituationRecord => nameof(SituationRecord);
    public static string StampModelOption => nameof(StampModelOption);
    public static string StampModelOptionHelp => nameof(StampModelOptionHelp);
    public static string TableModelOption => nameof(TableModelOption);
    public static string TableModelOptionHelp => nameof(TableModelOptionHelp);
    public static string WarningJoin => nameof(WarningJoin);
    public static string WhyFits => nameof(WhyFits);
}
