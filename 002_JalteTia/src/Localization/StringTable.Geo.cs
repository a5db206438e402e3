namespace Localization
{
    // Getters the geo files use and no compiled part of the table holds: each returns its own name.
    internal partial class StringTable
    {
        public static string SituationNeedsFrame() => nameof(SituationNeedsFrame);
        public static string SituationOffline() => nameof(SituationOffline);
        public static string SituationExportFailed(string reason) => nameof(SituationExportFailed) + ": " + reason;
    }
}

namespace JalteTia.Assistant.Engineering.Areas
{
    // The command names and messages of the area import that the editor's tables don't hold: each is its own name.
    internal static class Commands
    {
        public const string AreaImport = nameof(AreaImport);
        public const string AreaImportLocal = nameof(AreaImportLocal);
    }

    internal static class AppStrings
    {
        public const string CommandAreaImport = nameof(CommandAreaImport);
        public const string CommandCancelledNothingImported = nameof(CommandCancelledNothingImported);
        public const string AreaThemesLoading = nameof(AreaThemesLoading);
        public const string DecisionStatsSuffix = nameof(DecisionStatsSuffix);
        public const string RasterImportTitle = nameof(RasterImportTitle);
    }
}

namespace JalteTia.Assistant.Engineering
{
    // The hidden-string table the sheet density cache reads and no file holds: each is its own name.
    internal static class MrD
    {
        public static string SA2 => nameof(SA2);
    }
}
