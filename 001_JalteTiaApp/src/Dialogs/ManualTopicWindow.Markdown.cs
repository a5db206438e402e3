namespace JalteTia.App.Dialogs;

public sealed partial class ManualTopicWindow
{
    // The backticks that open and close inline code in the manual's markdown; the reader drops them.
    private const string InlineCodeOpen = "`";
    private const string InlineCodeClose = "`";
}
