namespace JalteTia.App;

// Interface texts the stamp designer reads that no table holds: each returns its own name.
internal static partial class UiText
{
    /// <summary>
    /// UiText is partial, and another part declares the nested class Shared, so a member named
    /// Shared here would clash with it.
    /// </summary>
    public static string AnnotationScaleValidation => nameof(AnnotationScaleValidation);
    /// <summary>
    /// Apply, Cancel, Delete and the other short names return exactly those words.
    /// </summary>
    public static string Apply => nameof(Apply);
    public static string Cancel => nameof(Cancel);
    public static string Delete => nameof(Delete);
    public static string Edit => nameof(Edit);
    public static string Export => nameof(Export);
    /// <summary>
    /// The Icon members return their names, so an icon slot filled from one shows that text.
    /// </summary>
    public static string GeoStampArrowBlockHint => nameof(GeoStampArrowBlockHint);
    public static string GeoStampArrowScaleLabel => nameof(GeoStampArrowScaleLabel);
    public static string GeoStampAttributesHelp => nameof(GeoStampAttributesHelp);
    public static string GeoStampAttributesIcon => nameof(GeoStampAttributesIcon);
    public static string GeoStampAttributesSection => nameof(GeoStampAttributesSection);
    public static string GeoStampDrawBox => nameof(GeoStampDrawBox);
    public static string GeoStampGapLabel => nameof(GeoStampGapLabel);
    public static string GeoStampGridFactorLabel => nameof(GeoStampGridFactorLabel);
    public static string GeoStampGridRound => nameof(GeoStampGridRound);
    public static string GeoStampGridTypeLabel => nameof(GeoStampGridTypeLabel);
    public static string GeoStampGuidesWeightLabel => nameof(GeoStampGuidesWeightLabel);
    public static string GeoStampLayoutHelp => nameof(GeoStampLayoutHelp);
    public static string GeoStampLayoutIcon => nameof(GeoStampLayoutIcon);
    public static string GeoStampLayoutSection => nameof(GeoStampLayoutSection);
    public static string GeoStampLengthLabel => nameof(GeoStampLengthLabel);
    public static string GeoStampLineColorLabel => nameof(GeoStampLineColorLabel);
    public static string GeoStampLineWeightLabel => nameof(GeoStampLineWeightLabel);
    public static string GeoStampLinesHelp => nameof(GeoStampLinesHelp);
    public static string GeoStampLinesIcon => nameof(GeoStampLinesIcon);
    public static string GeoStampLinesSection => nameof(GeoStampLinesSection);
    public static string GeoStampTextAngleLabel => nameof(GeoStampTextAngleLabel);
    public static string GeoStampTextHeightLabel => nameof(GeoStampTextHeightLabel);
    public static string GeoStampTextHelp => nameof(GeoStampTextHelp);
    public static string GeoStampTextIcon => nameof(GeoStampTextIcon);
    public static string GeoStampTextScaleLabel => nameof(GeoStampTextScaleLabel);
    public static string GeoStampTextSection => nameof(GeoStampTextSection);
    public static string GeoStampTitle => nameof(GeoStampTitle);
    public static string GeoStampValuesHelp => nameof(GeoStampValuesHelp);
    public static string GeoStampValuesIcon => nameof(GeoStampValuesIcon);
    public static string GeoStampValuesSection => nameof(GeoStampValuesSection);
    public static string Import => nameof(Import);
    public static string ReportBugHint => nameof(ReportBugHint);
    public static string Restore => nameof(Restore);
    public static string TitleBlockNumberValidation => nameof(TitleBlockNumberValidation);
    public static string UseOnDrawing => nameof(UseOnDrawing);
}
