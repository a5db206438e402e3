namespace JalteTia.App;

// Texts the docking and the main window read that no table holds: each its own name, S its key;
// no text is decoded here. Pick chooses the wording by the UI language, as Texts.Pick does.
internal static partial class Loc
{
    public const string UiCollapsePanel = nameof(UiCollapsePanel);
    public const string UiAutoCollapsePanel = nameof(UiAutoCollapsePanel);
    public const string UiDockMenu = nameof(UiDockMenu);
    public const string InsertionUnitsSet = nameof(InsertionUnitsSet);
    public const string InsertionUnitsSetEnd = nameof(InsertionUnitsSetEnd);
    public const string NoActiveLayout = nameof(NoActiveLayout);
    public const string OpenProjectFirst = nameof(OpenProjectFirst);
    public const string PlotExportPromptDisabled = nameof(PlotExportPromptDisabled);
    public const string PlotPreviewColorContext = nameof(PlotPreviewColorContext);
    public const string PlotPreviewColorElement = nameof(PlotPreviewColorElement);
    public const string PlotPreviewOpening = nameof(PlotPreviewOpening);
    public const string ProjectSetupSource = nameof(ProjectSetupSource);
    public const string PublishFeature = nameof(PublishFeature);
    public static string S(string key, params object?[] args) => key;
    public static string Pick(string portuguese, string english) => Texts.Pick(portuguese, english);
}
