namespace JalteTia.App.Dialogs;

/// <summary>
/// The answer of the sheet-set preview. Cancel comes first, so closing the window without a
/// button (the dialog's default result) cancels.
/// </summary>
public enum SheetSetPreviewChoice
{
    Cancel,
    Create,
    Adjust,
}
