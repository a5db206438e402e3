/*
 * Defines a user control that declares no members of its own beyond what UserControl already
 * provides.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using JalteTia.App.ViewModels;

namespace JalteTia.App.Controls;

public class PropertyInfoBar : UserControl
{
}
