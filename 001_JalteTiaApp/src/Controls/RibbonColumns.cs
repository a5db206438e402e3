using Avalonia.Controls;

namespace JalteTia.App.Controls;

/// <summary>The small-item area of a ribbon panel: items stack top-down and wrap into further columns when the panel's height is filled.</summary>
public sealed class RibbonColumns : WrapPanel
{
}
