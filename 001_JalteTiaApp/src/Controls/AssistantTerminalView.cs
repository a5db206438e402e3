using Avalonia.Controls;

namespace JalteTia.App.Controls;

/// <summary>The assistant panel's terminal area.</summary>
public sealed class AssistantTerminalView : UserControl
{
}
