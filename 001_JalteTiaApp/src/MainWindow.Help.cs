/*
 * Holds the latest manual topic window; only MainWindow code can set it.
 */
using JalteTia.App.Dialogs;

namespace JalteTia.App;

public partial class MainWindow
{
    internal ManualTopicWindow? LastManualWindow { get; private set; }
}
