namespace JalteTia.App.Dialogs;

// Text getters the terrain viewer uses and no table holds; each returns its own name.
internal static class UiStrings
{
    public static string CoarseFormat => nameof(CoarseFormat);
    public static string CubicMetres => nameof(CubicMetres);
    public static string DetailAccumulation => nameof(DetailAccumulation);
    public static string DetailClass => nameof(DetailClass);
    public static string DetailDepth => nameof(DetailDepth);
    public static string DetailEnd => nameof(DetailEnd);
    public static string DetailVolume => nameof(DetailVolume);
    public static string DotColumns => nameof(DotColumns);
    public static string FineFormat => nameof(FineFormat);
    public static string Hectares => nameof(Hectares);
    public static string LegendClear => nameof(LegendClear);
    public static string LegendClosedMarker => nameof(LegendClosedMarker);
    public static string LegendFlooded => nameof(LegendFlooded);
    public static string LegendLabel => nameof(LegendLabel);
    public static string LegendMarked => nameof(LegendMarked);
    public static string LegendName => nameof(LegendName);
    public static string LegendOpenMarker => nameof(LegendOpenMarker);
    public static string LegendPond => nameof(LegendPond);
    public static string LegendPonding => nameof(LegendPonding);
    public static string LegendSection => nameof(LegendSection);
    public static string LegendToggleTooltip => nameof(LegendToggleTooltip);
    public static string MillionCubicMetres => nameof(MillionCubicMetres);
    public static string NumbersCellNamePrefix => nameof(NumbersCellNamePrefix);
    public static string NumbersChoiceTooltip => nameof(NumbersChoiceTooltip);
    public static string NumbersHeaderFirst => nameof(NumbersHeaderFirst);
    public static string NumbersHeaderSecond => nameof(NumbersHeaderSecond);
    public static string NumbersHeaderThird => nameof(NumbersHeaderThird);
    public static string NumbersRowFirst => nameof(NumbersRowFirst);
    public static string NumbersRowSecond => nameof(NumbersRowSecond);
    public static string NumbersRowThird => nameof(NumbersRowThird);
    public static string NumbersTableTooltip => nameof(NumbersTableTooltip);
    public static string RouteButtonClass => nameof(RouteButtonClass);
    public static string RouteButtonNamePrefix => nameof(RouteButtonNamePrefix);
    public static string RouteJoinsSeparator => nameof(RouteJoinsSeparator);
    public static string RouteTipBlocked => nameof(RouteTipBlocked);
    public static string RouteTipDrains => nameof(RouteTipDrains);
    public static string RouteTipEnd => nameof(RouteTipEnd);
    public static string RouteTipMiddle => nameof(RouteTipMiddle);
    public static string Separator => nameof(Separator);
    public static string SquareMetres => nameof(SquareMetres);
    public static string SummaryCellNamePrefix => nameof(SummaryCellNamePrefix);
    public static string SummaryRowFirst => nameof(SummaryRowFirst);
    public static string SummaryRowSecond => nameof(SummaryRowSecond);
    public static string SummaryRowThird => nameof(SummaryRowThird);
    public static string TerrainViewerSection => nameof(TerrainViewerSection);
    public static string TerrainVolumeCutSelectorNamePrefix => nameof(TerrainVolumeCutSelectorNamePrefix);
    public static string TerrainVolumeDrainageSelectorNamePrefix => nameof(TerrainVolumeDrainageSelectorNamePrefix);
    public static string ThousandCubicMetres => nameof(ThousandCubicMetres);
}
