/*
 * Stacks a caller's list, an optional toolbar and a detail pane in three grid rows, wrapping the
 * list in a themed border and exposing the detail pane afterwards.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace JalteTia.App.Controls;

/// <summary>A bordered list (the element the caller supplies, fixed row height) above an optional
/// right-aligned toolbar, with the caller's detail pane below.</summary>
public sealed class ListWithDetail : Grid
{
    public ListWithDetail(Control list, Control? toolbar, Control detail, double listHeight = 150)
    {
        Name = "j";
        // Invariant culture keeps a decimal point in the row string, so a listHeight of 150.5
        // yields "150.5,6,Auto" under any locale.
        RowDefinitions = new RowDefinitions(listHeight.ToString(CultureInfo.InvariantCulture) + ",6,Auto");

        var box = new Border { Child = list, BorderThickness = new Thickness(1) };
        // Binding to the resource observable lets the border follow changes to the theme
        // resources.
        box.Bind(Border.BorderBrushProperty, box.GetResourceObservable("Sh.Border"));
        box.Bind(Border.BackgroundProperty, box.GetResourceObservable("Sh.Field"));
        Children.Add(box);

        if (toolbar is not null)
        {
            toolbar.HorizontalAlignment = HorizontalAlignment.Right;
            toolbar.Margin = new Thickness(0, 4, 0, 0);
            SetRow(toolbar, 1);
            Children.Add(toolbar);
        }

        detail.Margin = new Thickness(0, 6, 0, 0);
        SetRow(detail, 2);
        Children.Add(detail);
        Detail = detail;
    }

    public Control Detail { get; }
}
