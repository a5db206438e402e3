using Avalonia.Controls;

namespace JalteTia.App.Dialogs;

public sealed partial class SigefTablePanel : DockPanel
{
}
