namespace JalteTia.App.Dialogs;

public sealed partial class OptionsWindow
{
    /// <summary>
    /// The options window has no markup view: its constructor builds every control in code (the
    /// tabs, the header, the footer) and sets Content itself, so there is no view to load here.
    /// </summary>
    private void InitializeComponent()
    {
    }
}
