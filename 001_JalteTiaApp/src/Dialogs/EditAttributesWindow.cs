/*
 * Attribute-editing dialog that shows one prompt label and one text box per AttributeField, each
 * box pre-filled with the field's current value. Rows are created in field order and the boxes are
 * stored in fieldBoxes in that same order, so Values matches the input fields index for index. OK
 * closes with the list of edited texts. Cancel closes with null, so a caller can tell a cancel
 * apart from fields that were cleared.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using JalteTia.App.Controls;
using JalteTia.Editor.Input;

namespace JalteTia.App.Dialogs;

public sealed class EditAttributesWindow : UmbrellaWindow
{
    private readonly List<TextBox> fieldBoxes = new();

    public EditAttributesWindow()
        : this("BLOCK", Array.Empty<AttributeField>()) { }

    public EditAttributesWindow(string blockName, IReadOnlyList<AttributeField> fields)
    {
        Title = "Edit Attributes";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowSpacing = 6, ColumnSpacing = 8
        };
        // With no fields, the grid stays empty and Values is an empty list.
        for (int i = 0; i < fields.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var prompt = new TextBlock { Text = fields[i].Prompt, VerticalAlignment = VerticalAlignment.Center };
            // The index suffix gives each box a distinct name, such as FIELDBOX0 and FIELDBOX1.
            // Tag carries the field's tag along with the box.
            var box = new TextBox { Name = "FIELDBOX" + i, Text = fields[i].Value, Tag = fields[i].Tag };
            Grid.SetRow(prompt, i); Grid.SetRow(box, i); Grid.SetColumn(box, 1);
            grid.Children.Add(prompt); grid.Children.Add(box);
            fieldBoxes.Add(box);
        }

        var ok = new Button { Name = "BTNOK", Content = "OK", MinWidth = 80, IsDefault = true };
        var cancel = new Button { Name = "BTNCANCEL", Content = "Cancel", MinWidth = 80, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        ok.Click += (d, e) => Accept();
        cancel.Click += (d, e) => Close(null);

        var root = new DockPanel { Margin = new Thickness(12) };
        root.Children.Add(new TextBlock { Name = "BLOCKLABEL", Text = "Block name: " + blockName,
            Margin = new Thickness(0, 0, 0, 10), [DockPanel.DockProperty] = Dock.Top });
        root.Children.Add(new StackPanel { [DockPanel.DockProperty] = Dock.Bottom, Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0),
            Children = { ok, cancel } });
        // The ScrollViewer caps the field area at 420 units tall, so a long attribute list scrolls
        // instead of growing the window.
        root.Children.Add(new ScrollViewer { MaxHeight = 420, Content = grid });
        Content = root;
        // The first box gets focus once the window opens. When there are no fields, FirstOrDefault
        // yields null and ?. skips the call.
        Opened += (d, e) => fieldBoxes.FirstOrDefault()?.Focus();
    }

    /// <summary>
    /// A null text becomes an empty string, so the list never contains null entries.
    /// </summary>
    public IReadOnlyList<string> Values => fieldBoxes.Select(b => b.Text ?? string.Empty).ToList();

    public void Accept() => Close(Values);
}
