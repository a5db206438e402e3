/*
 * Builds one row of a property list as a bordered three-column grid whose children all bind by
 * relative path to the row's data context. The label sits in the fixed first column. The value
 * area shares the second column between a sample, read-only text, a text editor and a choice list,
 * and the last column holds a pick button. Which of these show depends on bound flags such as
 * HasSample, IsReadOnlyValue, IsEditable and HasOptions. Key, focus, selection and click events go
 * to handlers on the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.Rendering;
using JalteTia.Core.Document;
using JalteTia.App.Services;

namespace JalteTia.App;

public partial class MainWindow : Window, JalteTia.App.Commands.ICadHost
{
    /// <summary>
    /// Every binding here has a relative path, so the returned row shows nothing until it has a
    /// DataContext with the named properties.
    /// </summary>
    private Control BuildPropertyRow()
    {
        var row = new Border();
        row.Classes.Add("property-row");
        row.Classes.Add("hoverable");

        // The label column is 130 pixels and the button column is PropertyButtonColumnWidth; the
        // middle column takes the rest. For example, a 400-pixel row with a 20-pixel button column
        // leaves 250 pixels for the value.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(130, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(PropertyButtonColumnWidth, GridUnitType.Pixel)),
            }
        };
        row.Child = grid;

        var label = new TextBlock
        {
            Margin = new Thickness(8, 2, 4, 2),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 0);
        // Text and tooltip come from Label and LabelToolTip, and long labels are cut with an
        // ellipsis.
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("property-label");
        label.Bind(ToolTip.TipProperty, new Binding("LabelToolTip"));
        grid.Children.Add(label);

        // The sample is left-aligned in the value column and shares that cell with the text and
        // editor, showing only when HasSample is true.
        var sample = new PropertySample
        {
            Margin = new Thickness(6, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(sample, 1);
        sample.Bind(PropertySample.InfoProperty, new Binding("SampleInfo"));
        sample.Bind(Visual.IsVisibleProperty, new Binding("HasSample"));
        grid.Children.Add(sample);

        var valueText = new SelectableTextBlock
        {
            Margin = new Thickness(0, 2, 8, 2),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(valueText, 1);
        // Unlike the editor and choice list, the read-only text spans into the button column and
        // can use that width too.
        Grid.SetColumnSpan(valueText, 2);
        valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
        // The editor below binds the same ValuePadding, so read-only and editable values start at
        // the same offset.
        valueText.Bind(TextBlock.PaddingProperty, new Binding("ValuePadding"));
        valueText.Bind(Visual.IsVisibleProperty, new Binding("IsReadOnlyValue"));
        valueText.Classes.Add("property-value");
        grid.Children.Add(valueText);

        // Stays in column 1 only, like the choice list and unlike the read-only text, so column 2
        // is never covered by the editor.
        var editor = new TextBox
        {
            Margin = new Thickness(0, 1, 2, 1),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(editor, 1);
        editor.Classes.Add("property-editor");
        // Avalonia's TextBox.Text binds two-way by default, so typed text is written back to
        // Value.
        editor.Bind(TextBox.TextProperty, new Binding("Value"));
        editor.Bind(Visual.IsVisibleProperty, new Binding("IsEditable"));
        editor.Bind(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new Binding("ValuePadding"));
        editor.KeyDown += CmbInPlace_KeyDown;
        editor.LostFocus += OnPropertyEditorLostFocus;
        grid.Children.Add(editor);

        // Stays in column 1, leaving column 2 to the pick button; both show under the same
        // HasOptions flag, so they sit side by side.
        var choices = new ComboBox();
        Grid.SetColumn(choices, 1);
        // This sets the default span of one explicitly, so the list never reaches the button
        // column.
        Grid.SetColumnSpan(choices, 1);
        choices.Classes.Add("property-choice");
        choices.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        choices.Bind(Visual.IsVisibleProperty, new Binding("HasOptions"));
        // The window handles both a selection change and the drop-down closing for the list.
        choices.SelectionChanged += OnPropertyChoiceSelectionChanged;
        choices.DropDownClosed += OnPropertyChoiceDropDownClosed;
        grid.Children.Add(choices);

        var pickButton = new Button();
        Grid.SetColumn(pickButton, 2);
        pickButton.Classes.Add("property-pick");
        pickButton.Bind(Visual.IsVisibleProperty, new Binding("HasOptions"));
        pickButton.Click += CmbInPlace_DropDownClick;
        ToolTip.SetTip(pickButton, "Pick");
        pickButton.Content = new Icon
        {
            Kind = "Pick",
            Width = 10,
            Height = 10,
        };
        // Added last, in column 2 beside the choice list.
        grid.Children.Add(pickButton);

        return row;
    }
}
