namespace Localization;

// Getters the geo files use and no compiled part of the table holds: each returns its own name.
internal partial class StringTable
{
    public static string SituationNeedsFrame() => nameof(SituationNeedsFrame);
    public static string SituationOffline() => nameof(SituationOffline);
    public static string SituationExportFailed(string reason) => nameof(SituationExportFailed) + ": " + reason;
}
