/*
 * Runs a line type dialog whose controls are all built in code. The left column shows the loaded
 * line types and the two scale fields. The right column reads a line type file through the
 * injected reader and lets several of its entries be copied into the loaded list. Reading a file
 * resets the pending additions. Loading merges the chosen file entries into both lists by
 * case-insensitive name. OK checks both scales before closing with a result, and Cancel closes
 * with null.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.App.Dialogs;

public sealed class LineTypeManagerWindow : UmbrellaWindow
{
    /// <summary>
    /// Injected file reader; a null return counts as file not found and leaves the previous file
    /// contents in place.
    /// </summary>
    private readonly Func<string, IReadOnlyList<LineTypeDialogItem>?> ReadFileAction;
    /// <summary>
    /// Starts as a copy of the state's loaded items and grows as file entries are loaded; its order
    /// matches the rows of CurrentListBox, which Select relies on.
    /// </summary>
    private readonly List<LineTypeDialogItem> Loaded = new();
    /// <summary>
    /// Names taken from the current file since the last read; a non-empty list is what makes Accept
    /// report FileName.
    /// </summary>
    private readonly List<string> Added = new();
    private readonly ListBox CurrentListBox;
    private readonly ListBox FileListBox;
    private readonly TextBox FileTextBox;
    private readonly TextBlock SelectedText;
    private readonly TextBox GlobalScaleTextBox;
    private readonly TextBox CurrentScaleTextBox;
    private readonly TextBlock ErrorText;
    /// <summary>
    /// Entries of the last successfully read file, matched back from FileListBox row text in
    /// LoadSelected.
    /// </summary>
    private IReadOnlyList<LineTypeDialogItem> AvailableItems = Array.Empty<LineTypeDialogItem>();
    private string FileName;
    private string Selected;

    /// <summary>
    /// Supplies a two-item sample state and a reader that always returns null, so Read in this form
    /// always reports a missing file.
    /// </summary>
    public LineTypeManagerWindow()
        : this(new LineTypeDialogState(
                [new LineTypeDialogItem("Continuous", "Solid line"), new LineTypeDialogItem("Dashed", "Dashed line")],
                "Continuous", 1, 1, "lines.lin"),
            _ => null)
    {
    }

    public LineTypeManagerWindow(LineTypeDialogState state, Func<string, IReadOnlyList<LineTypeDialogItem>?> readFile)
    {
        ReadFileAction = readFile;
        Loaded.AddRange(state.Loaded);
        Selected = state.Current;
        Title = "Line Types";
        HelpCommand = "LINETYPE";
        Width = 620;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CurrentListBox = new ListBox { Name = "CurrentListBox", Height = 200 };
        FileListBox = new ListBox { Name = "FileListBox", Height = 160, SelectionMode = SelectionMode.Multiple };
        FileTextBox = new TextBox { Name = "FileNameTextBox", Text = state.DefaultFile };
        SelectedText = new TextBlock { Name = "SelectedLineTypeTextBlock" };
        GlobalScaleTextBox = new TextBox { Name = "GlobalScaleTextBox", Text = ScaleText(state.GlobalScale) };
        CurrentScaleTextBox = new TextBox { Name = "CurrentScaleTextBox", Text = ScaleText(state.CurrentScale) };
        ErrorText = new TextBlock { Name = "ErrorTextBlock", Foreground = Brushes.OrangeRed, IsVisible = false };
        // Needs CurrentListBox and SelectedText created above; fills the loaded list and the
        // selected line type label before the layout is built.
        RefreshCurrent();

        var loadButton = new Button { Name = "LoadButton", Content = "Load...", MinWidth = 80 };
        // The Load... button takes the highlighted row of the loaded list as the selected line
        // type; it reads no file.
        loadButton.Click += SelectClick;
        var readButton = new Button { Name = "ReadButton", Content = "Read", MinWidth = 80, Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        readButton.Click += ReadClick;
        var loadSelected = new Button { Name = "LoadSelectedButton", Content = "<- Load", HorizontalAlignment = HorizontalAlignment.Stretch };
        loadSelected.Click += LoadClick;

        // The text box stretches in the first column and the Read button keeps its natural width
        // beside it.
        var fileGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(readButton, 1);
        fileGrid.Children.Add(FileTextBox);
        fileGrid.Children.Add(readButton);
        var fileLists = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Label("Loaded line types:"),
                CurrentListBox,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { loadButton, SelectedText } },
                Label("Available line types:"),
                LabeledField("Global scale factor:", GlobalScaleTextBox),
                LabeledField("Current object scale:", CurrentScaleTextBox)
            }
        };
        var globalFile = new StackPanel
        {
            Spacing = 6,
            Margin = new Avalonia.Thickness(16, 0, 0, 0),
            Children =
            {
                Label("Global line types file:"),
                fileGrid,
                FileListBox,
                loadSelected
            }
        };
        Grid.SetColumn(globalFile, 1);

        var okButton = new Button { Name = "OkButton", Content = "OK", MinWidth = 80, IsDefault = true };
        var cancelButton = new Button { Name = "CancelButton", Content = "Cancel", MinWidth = 80, IsCancel = true, Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        okButton.Click += OkClick;
        cancelButton.Click += CancelClick;
        var footer = new StackPanel { Margin = new Avalonia.Thickness(0, 12, 0, 0), Spacing = 6 };
        // With the footer docked at the bottom, the two-column grid added after it fills the
        // remaining space.
        DockPanel.SetDock(footer, Dock.Bottom);
        footer.Children.Add(ErrorText);
        footer.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { okButton, cancelButton } });
        Content = new DockPanel
        {
            Margin = new Avalonia.Thickness(12),
            Children =
            {
                footer,
                new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Children = { fileLists, globalFile } }
            }
        };
    }

    public void ReadFile()
    {
        // Whitespace is trimmed before quotes, so ' "lines.lin" ' becomes lines.lin; an empty
        // result skips the reader and shows the error.
        var name = (FileTextBox.Text ?? string.Empty).Trim().Trim('"');
        var items = name.Length == 0 ? null : ReadFileAction(name);
        if (items is null) { ShowError("Linetype file not found: " + name + "."); return; }
        ErrorText.IsVisible = false;
        FileName = name;
        AvailableItems = items;
        // Clearing keeps the pending additions to entries from one file, since Accept pairs Added
        // with the single FileName.
        Added.Clear();
        FileListBox.ItemsSource = items.Select(item => LineTypeText(item.Name, item.Description)).ToList();
    }

    public void LoadSelected()
    {
        // Matching is by display text, so an entry is found only if LineTypeText reproduces the
        // exact row string shown in the list.
        var selected = FileListBox.SelectedItems?.Cast<string>().ToHashSet() ?? new HashSet<string>();
        foreach (var item in AvailableItems.Where(item => selected.Contains(LineTypeText(item.Name, item.Description))))
        {
            // Both checks ignore case; an entry that is already loaded is still recorded in Added,
            // but the existing Loaded item is kept, not replaced.
            if (!Added.Contains(item.Name, StringComparer.OrdinalIgnoreCase)) Added.Add(item.Name);
            if (!Loaded.Exists(existing => existing.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase))) Loaded.Add(item);
        }
        RefreshCurrent();
    }

    private void Select()
    {
        var index = CurrentListBox.SelectedIndex;
        // An index of -1 (no row highlighted) leaves Selected unchanged.
        if (index >= 0 && index < Loaded.Count)
        {
            Selected = Loaded[index].Name;
            RefreshCurrent();
        }
    }

    private void RefreshCurrent()
    {
        // Saved before the list is replaced, then clamped: index 3 with two loaded items becomes
        // 1, and -1 stays -1.
        var index = CurrentListBox.SelectedIndex;
        CurrentListBox.ItemsSource = Loaded.Select(item => LineTypeText(LineTypeTools.DisplayName(item.Name), item.Description)).ToList();
        CurrentListBox.SelectedIndex = Math.Min(index, Loaded.Count - 1);
        SelectedText.Text = "Selected line type: " + LineTypeTools.DisplayName(Selected);
    }

    private void Accept()
    {
        // Each scale must parse and be above zero; the first failure shows its message and keeps
        // the window open.
        if (!TryScale(GlobalScaleTextBox.Text, out var global) || global <= 0) { ShowError("Global scale factor must be a positive number."); return; }
        if (!TryScale(CurrentScaleTextBox.Text, out var current) || current <= 0) { ShowError("Current object scale must be a positive number."); return; }
        // FileName is sent only when something was added from the file; otherwise the result
        // carries null for it.
        Close(new LineTypeDialogResult(Added.Count > 0 ? FileName : null, Added.ToArray(), Selected, global, current));
    }

    private void ShowError(string text) { ErrorText.Text = text; ErrorText.IsVisible = true; }

    /// <summary>
    /// For example, Dashed with Dashed line gives Dashed - Dashed line; an empty detail gives just
    /// the name.
    /// </summary>
    private static string LineTypeText(string name, string detail) => detail.Length == 0 ? name : name + " - " + detail;

    private static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 6, 0, 0) };

    private static Grid LabeledField(string text, Control field)
    {
        var grid = new Grid { ColumnDefinitions = DialogRows.LabelAndField(120) };
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(field, 1);
        grid.Children.Add(label);
        grid.Children.Add(field);
        return grid;
    }

    /// <summary>
    /// Shows up to four decimals in the invariant culture, so 1 shows as 1 and 0.123456 as 0.1235.
    /// </summary>
    private static string ScaleText(double value) => value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Commas become dots, so 0,5 parses as 0.5, while a grouped value like 1,000.5 turns into
    /// 1.000.5 and fails to parse.
    /// </summary>
    private static bool TryScale(string? text, out double value) =>
        double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);

    private void SelectClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Select();
    private void ReadClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ReadFile();
    private void LoadClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => LoadSelected();
    private void OkClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Accept();
    /// <summary>
    /// Closing with null marks the dialog as cancelled; OK closes with a LineTypeDialogResult
    /// instead.
    /// </summary>
    private void CancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close(null);
}
