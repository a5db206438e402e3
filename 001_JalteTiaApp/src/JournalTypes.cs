namespace JalteTia.App;

/// <summary>Undo-journal names of the window's own edits; each holds its own name.</summary>
internal static class JournalTypes
{
    public const string UpdateLotLabels = nameof(UpdateLotLabels);
}
