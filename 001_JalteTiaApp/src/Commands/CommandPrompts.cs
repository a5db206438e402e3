/*
 * Holds the texts for six command prompts, and each prompt follows one pattern: a default,
 * keywords, local keywords, the prompt and its suffix. Being const, each value is fixed at compile
 * time, so it can also serve as a switch case label. Because nameof yields the identifier,
 * renaming a constant changes the text its callers see.
 */
namespace JalteTia.App.Commands;

// Prompt texts the commands read that no table holds: each returns its own name; no text is decoded here.
internal static partial class CommandPrompts
{
    /// <summary>
    /// Keywords and LocalKeywords hold different strings, for example "AnalyticTableKeywords" and
    /// "AnalyticTableLocalKeywords", so a check against one of them never accepts the other.
    /// </summary>
    public const string AnalyticTableDefault = nameof(AnalyticTableDefault);
    public const string AnalyticTableKeywords = nameof(AnalyticTableKeywords);
    public const string AnalyticTableLocalKeywords = nameof(AnalyticTableLocalKeywords);
    public const string AnalyticTablePrompt = nameof(AnalyticTablePrompt);
    public const string AnalyticTablePromptSuffix = nameof(AnalyticTablePromptSuffix);
    /// <summary>
    /// The confrontant-colour prompt carries four more values beyond the usual five: Yes and No,
    /// and On and Off.
    /// </summary>
    public const string ConfrontanteColorsDefault = nameof(ConfrontanteColorsDefault);
    public const string ConfrontanteColorsKeywords = nameof(ConfrontanteColorsKeywords);
    public const string ConfrontanteColorsLocalKeywords = nameof(ConfrontanteColorsLocalKeywords);
    public const string ConfrontanteColorsNo = nameof(ConfrontanteColorsNo);
    public const string ConfrontanteColorsOff = nameof(ConfrontanteColorsOff);
    public const string ConfrontanteColorsOn = nameof(ConfrontanteColorsOn);
    public const string ConfrontanteColorsPrompt = nameof(ConfrontanteColorsPrompt);
    public const string ConfrontanteColorsPromptSuffix = nameof(ConfrontanteColorsPromptSuffix);
    public const string ConfrontanteColorsYes = nameof(ConfrontanteColorsYes);
    public const string GeoCardDefault = nameof(GeoCardDefault);
    public const string GeoCardKeywords = nameof(GeoCardKeywords);
    public const string GeoCardLocalKeywords = nameof(GeoCardLocalKeywords);
    public const string GeoCardPrompt = nameof(GeoCardPrompt);
    public const string GeoCardPromptSuffix = nameof(GeoCardPromptSuffix);
    public const string GeoPlanDefault = nameof(GeoPlanDefault);
    public const string GeoPlanKeywords = nameof(GeoPlanKeywords);
    public const string GeoPlanLocalKeywords = nameof(GeoPlanLocalKeywords);
    public const string GeoPlanPrompt = nameof(GeoPlanPrompt);
    public const string GeoPlanPromptSuffix = nameof(GeoPlanPromptSuffix);
    public const string GeoQuadroDefault = nameof(GeoQuadroDefault);
    public const string GeoQuadroKeywords = nameof(GeoQuadroKeywords);
    public const string GeoQuadroLocalKeywords = nameof(GeoQuadroLocalKeywords);
    public const string GeoQuadroPrompt = nameof(GeoQuadroPrompt);
    public const string GeoQuadroPromptSuffix = nameof(GeoQuadroPromptSuffix);
    /// <summary>
    /// The geo sheet prompt adds two option texts, PlanOption and QuadroOption, to the usual five.
    /// </summary>
    public const string GeoSheetDefault = nameof(GeoSheetDefault);
    public const string GeoSheetKeywords = nameof(GeoSheetKeywords);
    public const string GeoSheetLocalKeywords = nameof(GeoSheetLocalKeywords);
    public const string GeoSheetPlanOption = nameof(GeoSheetPlanOption);
    public const string GeoSheetPrompt = nameof(GeoSheetPrompt);
    public const string GeoSheetPromptSuffix = nameof(GeoSheetPromptSuffix);
    public const string GeoSheetQuadroOption = nameof(GeoSheetQuadroOption);
    /// <summary>
    /// InvalidOption belongs to none of the six prompt groups; it stands alone.
    /// </summary>
    public const string InvalidOption = nameof(InvalidOption);
}
