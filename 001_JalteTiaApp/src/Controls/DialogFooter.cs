using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace JalteTia.App.Controls;

/// <summary>The standard dialog footer under a top border: an Actions strip on the left and
/// equal-width Cancel + OK buttons (a UniformGrid of min-width Buttons) on the right.
/// showCancel:false hides Cancel, leaving a single OK.</summary>
public sealed class DialogFooter : Border
{
    /// <summary>
    /// Minimum width of each footer button; the UniformGrid stretches both to the wider of the two,
    /// so OK and Cancel stay equal.
    /// </summary>
    public const double ButtonWidth = 88;
    private readonly StackPanel actions;

    public DialogFooter(string ok = "OK", string cancel = "Cancelar", double buttonWidth = ButtonWidth, bool showCancel = true)
    {
        Name = "k"; Classes.Add("dlg-foot");
        Padding = new Thickness(10, 8);
        BorderThickness = new Thickness(0, 1, 0, 0);
        Bind(BorderBrushProperty, this.GetResourceObservable("Sh.Border"));

        actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };

        // OK carries IsDefault, so Enter activates it; its 3px left margin pairs with Cancel's 3px
        // right margin to make a 6px gap only when both show.
        Ok = new Button
        {
            Name = "t", Content = ok, MinWidth = buttonWidth, IsDefault = true,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(showCancel ? 3 : 0, 0, 0, 0),
        };
        // Cancel carries IsCancel, so Escape activates it. It goes into the grid even when hidden,
        // so showing it later needs no rebuild.
        Cancel = new Button
        {
            Name = "u", Content = cancel, MinWidth = buttonWidth, IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 3, 0), IsVisible = showCancel,
        };
        // One column when Cancel is hidden; otherwise the invisible Cancel would still hold half
        // the strip and push OK off centre.
        var grid = new UniformGrid { Columns = showCancel ? 2 : 1, Rows = 1 };
        // Added before OK, so Cancel takes the left cell and OK the right.
        grid.Children.Add(Cancel);
        grid.Children.Add(Ok);
        // Keep the column count and OK's margin in step with Cancel's visibility.
        Cancel.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property; only visibility changes affect the layout.
            if (e.Property != IsVisibleProperty) return;
            grid.Columns = Cancel.IsVisible ? 2 : 1;
            Ok.Margin = new Thickness(Cancel.IsVisible ? 3 : 0, 0, 0, 0);
        };
        // Actions in the first column, the button grid in the second.
        var foot = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        foot.Children.Add(actions);
        Grid.SetColumn(grid, 1);
        foot.Children.Add(grid);
        Child = foot;
    }

    /// <summary>
    /// Callers add extra buttons here; they sit left-aligned in the star column, apart from OK and
    /// Cancel.
    /// </summary>
    public StackPanel Actions => actions;
    public Button Ok { get; }
    public Button Cancel { get; }
}
