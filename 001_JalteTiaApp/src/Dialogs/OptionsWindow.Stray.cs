using Avalonia.Controls;
using Avalonia.Interactivity;

namespace JalteTia.App.Dialogs;

// Two handlers that stood in OptionsWindow.axaml.cs for controls no part of the window creates (an
// MCP port panel and check box, and company/user boxes with their pattern builder); nothing hooks
// them. Kept here, out of the build.
public sealed partial class OptionsWindow
{
    private void McpEnableCheckbox_CheckedChanged(object? sender, RoutedEventArgs e)
    {
        McpPortPanel.IsEnabled = McpEnableCheckbox.IsChecked == true;
    }

    private void UOfficeModeratorCompanyBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        GsX.Text = BuildCompanyUserPattern(Gsw.Text);
    }
}
