/*
 * Positional record holding nine display strings, compared by value.
 */
namespace JalteTia.App.Dialogs;

public sealed record UpdateInfo(
    string Installed, string Mode, string LastCheck,
    string Status, string NewVersion, string Notes, string NotesTitle,
    string ActionLabel, string Note);
