namespace JalteTia.Editor.Input;

/// <summary>
/// One entry in the dialog's list of loaded line types, with the name and its description.
/// </summary>
public sealed record LineTypeDialogItem(string Name, string Description);

/// <summary>What the Line Types dialog shows.</summary>
public sealed record LineTypeDialogState(
    IReadOnlyList<LineTypeDialogItem> Loaded,
    string? Current,
    double GlobalScale,
    double CurrentScale,
    string DefaultFile);

/// <summary>Everything the user asked for on the way out.</summary>
public sealed record LineTypeDialogResult(
    string? LoadFile,
    IReadOnlyList<string> Load,
    string? Current,
    double GlobalScale,
    double CurrentScale);
