using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using System.IO;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;

namespace JalteTia.App.Dialogs;

public sealed partial class OptionsWindow : UmbrellaWindow
{
    /// <summary>
    /// Each theme's Value from AppThemes.All, kept in the same order.
    /// </summary>
    private static readonly string[] Themes = AppThemes.All.Select(t => t.Value).ToArray();
    private static readonly string[] ProjectionValues =
        [cpk.iqh.gK(), cpk.iqh.oU(), cpk.iqh.BgR()];
    private static readonly int[] ScalingPercents = [ 100, 125, 150, 175, 200 ];
    private static readonly string[] Units =
        [cpk.iqh.Cgt(), cpk.iqh.BYe(), cpk.iqh.vM(), cpk.iqh.CgU(), cpk.iqh.HS()];
    private static readonly double[] Citations = [ 9, 10, 11, 12, 13, 14, 16, 18 ];
    private static readonly (string Value, string Label)[] ModelTabOptions =
    [
        (cpk.iqh.Cgu(), cpk.iqh.CgV()),
        (cpk.iqh.xF(), cpk.iqh.Cgv()),
        (cpk.iqh.CgW(), cpk.iqh.Cgw()),
        (cpk.iqh.CgX(), cpk.iqh.Cgx()),
        (cpk.iqh.CgY(), cpk.iqh.Cgy()),
        (cpk.iqh.CgZ(), cpk.iqh.Cgz()),
    ];
    /// <summary>
    /// Pairs each stored integer setting with its display label; the values are not contiguous (3
    /// and 11 to 13 are absent), so a stored value must be looked up by Value, not used as an
    /// index.
    /// </summary>
    private static readonly IReadOnlyList<(int Value, string Label)> Citations1 =
        [ (0, "Best (slowest)"), (1, "Best"),
          (2, "Fine"), (4, "Fine"),
          (5, "Medium"), (6, "Medium"),
          (7, "Medium 2"), (8, "Medium"),
          (9, "Rough"), (10, "Rough"), (14, "Fastest") ];

    // Path editor: one entry per category pane with a uniform list-editor body.
    private static readonly (string Key, string Header, bool Single, string? Note)[] PathEditors =
    [
        (cpk.iqh.CGW(), cpk.iqh.CHf(), false, null),
        (cpk.iqh.CGw(), cpk.iqh.CHG(), false, null),
        (cpk.iqh.CGX(), cpk.iqh.CHg(), false, null),
        (cpk.iqh.CGx(), cpk.iqh.CHH(), false, cpk.iqh.CHh()),
        (cpk.iqh.CGY(), cpk.iqh.CHI(), false, cpk.iqh.CHi()),
        (cpk.iqh.CGy(), cpk.iqh.CHJ(), true, cpk.iqh.CHj()),
        (cpk.iqh.CGZ(), cpk.iqh.CHK(), true, null),
        (cpk.iqh.CGz(), cpk.iqh.CHk(), true, null),
        (cpk.iqh.CgA(), cpk.iqh.CHL(), true, null),
    ];
    private static readonly (string Value, string Label)[] LabeledOptions =
    [
        (cpk.iqh.byT(), cpk.iqh.CHl()),
        (cpk.iqh.CHM(), cpk.iqh.CHm()),
        (cpk.iqh.CHN(), cpk.iqh.CHn()),
        (cpk.iqh.CHO(), cpk.iqh.CHo()),
        (cpk.iqh.CHP(), cpk.iqh.CHp()),
        (cpk.iqh.CHQ(), cpk.iqh.BDs()),
        (cpk.iqh.CHq(), cpk.iqh.CHR()),
        (cpk.iqh.CHr(), cpk.iqh.BVZ()),
    ];
    private static readonly string[] OptionKeys =
        [cpk.iqh.bPq(), cpk.iqh.bPR(), cpk.iqh.CHS(), cpk.iqh.CHs(), cpk.iqh.bPr()];
    /// <summary>
    /// Public so other code can fall back to this RGB 66, 129, 255 color when no preview color is
    /// set.
    /// </summary>
    public static readonly WindowColor DefaultSelectionPreviewColor = WindowColor.FromRgb(66, 129, 255);
    private static readonly string[] ModeKeys = [cpk.iqh.xh(), cpk.iqh.aUM(), cpk.iqh.aUm()];
    private static readonly string?[] OptionalModeKeys = [null, cpk.iqh.abu(), cpk.iqh.abV(), cpk.iqh.CHT()];
    private static readonly string[] StyleKeys = [cpk.iqh.BgR(), cpk.iqh.OM(), cpk.iqh.xI(), cpk.iqh.CHt()];
    private static readonly string[] ToggleKeys = [cpk.iqh.OM(), cpk.iqh.On()];
    private static readonly int[] Intervals = [ 60, 180, 600 ];

    /// <summary>
    /// Rebuilds the path tree from _listsByKey, with one category node per PathEditors entry.
    /// Children are tagged (key, index) and categories (key, -1), which is how SelectedPathNode
    /// tells them apart. The select argument expands its category and picks the child at Index. An
    /// out-of-range Index selects the category instead, so removing the last remaining entry (Index
    /// -1) leaves the category selected.
    /// </summary>
    private void RebuildPathTree((string Key, int Index)? select)
    {
        List<TreeViewItem> categories = [];
        TreeViewItem? selected = null;
        foreach ((string key, string header, _, _) in PathEditors)
        {
            // Empty paths get placeholder text as their header so the node stays visible and
            // selectable.
            List<TreeViewItem> children = _listsByKey[key]
                .Select((path, index) => new TreeViewItem
                {
                    Header = string.IsNullOrEmpty(path) ? cpk.iqh.CgS() : path,
                    Tag = (key, index),
                })
                .ToList();
            TreeViewItem category = new()
            {
                Header = header,
                Tag = (key, -1),
                ItemsSource = children,
                IsExpanded = select.HasValue && select.Value.Key == key,
            };
            categories.Add(category);
            if (select is { } target && target.Key == key)
            {
                selected = target.Index >= 0 && target.Index < children.Count ? children[target.Index] : category;
            }
        }

        _helpList.ItemsSource = categories;
        _helpList.SelectedItem = selected;
        // Runs after SelectedItem is set so the editor box shows the newly selected entry.
        SynchronizeSelection();
    }

    /// <summary>
    /// Copies the selected entry into the editor box. A category node or no selection clears and
    /// disables the box. suppressSelection is raised around the Text assignment because that change
    /// fires PathText_PropertyChanged. Without it, CommitEditor would write the loaded text
    /// straight back.
    /// </summary>
    private void SynchronizeSelection()
    {
        (string, int)? node = SelectedPathNode;
        suppressSelection = true;
        _configChecksOut.Text = node is { Item2: >= 0 } entry ? _listsByKey[entry.Item1][entry.Item2] : string.Empty;
        _configChecksOut.IsEnabled = node is { Item2: >= 0 };
        suppressSelection = false;
    }

    /// <summary>
    /// Writes the editor text into the list slot of the selected entry and refreshes that node's
    /// header live. It does nothing while SynchronizeSelection is loading text or when a category
    /// node is selected.
    /// </summary>
    private void CommitEditor()
    {
        if (suppressSelection || SelectedPathNode is not { Item2: >= 0 } node)
        {
            return;
        }

        _listsByKey[node.Item1][node.Item2] = _configChecksOut.Text ?? string.Empty;
        if (_helpList.SelectedItem is TreeViewItem item)
        {
            item.Header = string.IsNullOrEmpty(_configChecksOut.Text) ? cpk.iqh.CgS() : _configChecksOut.Text;
        }
    }

    /// <summary>
    /// With a category selected the new path is appended; with an entry selected it goes right
    /// after it. For example, with index 2 selected it is inserted at 3. Editors marked Single
    /// accept an entry only while their list is empty. With nothing selected nothing happens.
    /// </summary>
    public void AddPath(string? value = null)
    {
        if (SelectedPathNode is not { } node)
        {
            return;
        }

        List<string> paths = _listsByKey[node.Item1];
        if (PathEditors.First(editor => editor.Key == node.Item1).Single && paths.Count > 0)
        {
            return;
        }

        int index = node.Item2 >= 0 ? node.Item2 + 1 : paths.Count;
        paths.Insert(index, value ?? string.Empty);
        RebuildPathTree((node.Item1, index));
    }

    /// <summary>
    /// After removal the same index is reselected, clamped to the new last entry. Removing index 3
    /// of 4 selects index 2. Removing the only entry passes -1, so the category is selected.
    /// </summary>
    private void RemoveSelectedPath()
    {
        if (SelectedPathNode is not { Item2: >= 0 } node)
        {
            return;
        }

        _listsByKey[node.Item1].RemoveAt(node.Item2);
        RebuildPathTree((node.Item1, Math.Min(node.Item2, _listsByKey[node.Item1].Count - 1)));
    }

    /// <summary>
    /// Swaps the selected entry with its neighbour at offset; a move past either end, such as index
    /// 0 with offset -1, is ignored.
    /// </summary>
    private void MoveSelected(int offset)
    {
        if (SelectedPathNode is not { Item2: >= 0 } node)
        {
            return;
        }

        List<string> paths = _listsByKey[node.Item1];
        int target = node.Item2 + offset;
        if (target < 0 || target >= paths.Count)
        {
            return;
        }

        (paths[node.Item2], paths[target]) = (paths[target], paths[node.Item2]);
        RebuildPathTree((node.Item1, target));
    }

    /// <summary>
    /// The shared table of theme, key and field triples used by BuildColorScheme, ApplyColorScheme
    /// and ColorSchemeExtraEntries, so the three stay in step. A new list is produced on each call.
    /// </summary>
    private IEnumerable<(string Theme, string Key, ColorField Field)> ColorSchemeFields() =>
    [
        (cpk.iqh.awP(), cpk.iqh.BAl(), _paperColors),
        (cpk.iqh.awp(), cpk.iqh.BHb(), _drawingColors),
        (cpk.iqh.awP(), cpk.iqh.Bgv(), _plotWhite),
        (cpk.iqh.awP(), cpk.iqh.BgU(), _autoSnapColor),
    ];

    /// <summary>
    /// Starts from a clone of _canvasColors, so keys not covered by the fields are carried over.
    /// Text that fails WindowColor.TryParse, including empty text, is passed to Set as null.
    /// </summary>
    private WindowColorScheme BuildColorScheme()
    {
        WindowColorScheme scheme = _canvasColors.Clone();
        foreach ((string theme, string key, ColorField field) in ColorSchemeFields())
        {
            WindowColor? color = WindowColor.TryParse(field.Value, out WindowColor parsed) ? parsed : null;
            scheme.Set(theme, key, color);
        }

        scheme.TintXyz = _tintXyz.IsChecked.GetValueOrDefault();
        return scheme;
    }

    /// <summary>
    /// Stores a clone rather than the caller's instance. The text fields show only overrides
    /// (GetOverride), so a missing override gives SetValue(null). The three color pickers show the
    /// resolved value from Get.
    /// </summary>
    private void ApplyColorScheme(WindowColorScheme scheme)
    {
        _canvasColors = scheme.Clone();
        foreach ((string theme, string key, ColorField field) in ColorSchemeFields())
        {
            WindowColor? color = scheme.GetOverride(theme, key);
            field.SetValue(color?.ToString());
        }

        _tintXyz.IsChecked = scheme.TintXyz;
        _selectionWindowColor.Color = scheme.Get(cpk.iqh.awP(), cpk.iqh.BgZ());
        _selectionCrossingColor.Color = scheme.Get(cpk.iqh.awP(), cpk.iqh.Bgz());
        _previewColor.Color = scheme.Get(cpk.iqh.awP(), cpk.iqh.Bgu());
    }

    /// <summary>
    /// Returns the _canvasColors entries minus those edited through the text fields, matched by
    /// WindowColorScheme.KeyOf; removing a key that is absent has no effect.
    /// </summary>
    private Dictionary<string, string> ColorSchemeExtraEntries()
    {
        Dictionary<string, string> entries = _canvasColors.ToDictionary();
        foreach ((string theme, string key, _) in ColorSchemeFields())
        {
            entries.Remove(WindowColorScheme.KeyOf(theme, key));
        }

        return entries;
    }

    /// <summary>
    /// The list text may carry a marker appended to a profile name; it is stripped with an ordinal
    /// replace to get the bare name.
    /// </summary>
    private string? SelectedProfile => _bblList.SelectedItem is string item
        ? item.Replace(cpk.iqh.Cgs(), string.Empty, StringComparison.Ordinal)
        : null;

    /// <summary>
    /// Without a profile store the list holds only a single name, with a fallback used when Current
    /// is unavailable. The selected index is found on the raw names because the active item's text
    /// carries ActiveProfileLabelSuffix. If current is not among the names, the index is -1 and
    /// nothing is selected.
    /// </summary>
    private void LoadProfiles()
    {
        ProfileStore? store = _host.Profiles;
        string current = store?.Current ?? cpk.iqh.Cm();
        _headerStatus.Text = current;
        IReadOnlyList<string> names = store?.Names ?? [ current ];
        _bblList.ItemsSource = names.Select(n => n == current ? n + Languages.ActiveProfileLabelSuffix : n).ToList();
        _bblList.SelectedIndex = names.ToList().FindIndex(n => n == current);
    }

    private void SelectProfile(string profile)
    {
        List<string> items = _bblList.ItemsSource?.Cast<string>().ToList() ?? [];
        // Matches the exact item text, so SelectedIndex becomes -1 when no item matches.
        _bblList.SelectedIndex = items.FindIndex(item => item == profile);
    }

    /// <summary>
    /// Runs action synchronously and returns an already completed task. A null message means
    /// success: the typed name in _bblFilter is then reselected after the reload. The status shows
    /// the action's message, or okMessage when it is null. Only I/O, access and JSON exceptions are
    /// caught and shown; others propagate. Without a store nothing happens.
    /// </summary>
    private Task ProfileActionAsync(Func<ProfileStore, string?> action, string okMessage)
    {
        ProfileStore? store = _host.Profiles;
        if (store is null)
        {
            return Task.CompletedTask;
        }

        try
        {
            string? message = action(store);
            string? name = _bblFilter.Text?.Trim();
            LoadProfiles();
            if (message is null && !string.IsNullOrEmpty(name))
            {
                SelectProfile(name);
            }

            _bblStatus.Text = message ?? okMessage;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _bblStatus.Text = "Profile action failed: " + ex.Message;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The order matters: the state is built first, then file associations are validated, then Save
    /// runs. Short-circuiting means Save is skipped when an earlier step fails. Any failure keeps
    /// the window open.
    /// </summary>
    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        OptionsState? state = TryBuildState();
        if (state is null || !ValidateFileAssociations() || !Save())
        {
            return;
        }

        Result = state;
        Close(state);
    }

    /// <summary>
    /// Closing with null is how the caller sees a cancel rather than an OptionsState.
    /// </summary>
    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Close(null);

    private void HelpButton_Click(object? sender, RoutedEventArgs e)
    {
        _host.Help?.Invoke();
    }

    private void AddPathButton_Click(object? sender, RoutedEventArgs e)
    {
        AddPath();
    }

    private void RemoveButton_Click(object? sender, RoutedEventArgs e)
    {
        RemoveSelectedPath();
    }

    private void MoveUpButton_Click(object? sender, RoutedEventArgs e)
    {
        MoveSelected(-1);
    }

    private void MoveDownButton_Click(object? sender, RoutedEventArgs e)
    {
        MoveSelected(1);
    }

    private void OptionsTree_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        SynchronizeSelection();
    }

    /// <summary>
    /// Only Text changes are committed, and they are committed on each edit, so there is no
    /// separate apply step for paths.
    /// </summary>
    private void PathText_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextBox.TextProperty)
        {
            CommitEditor();
        }
    }

    private void AssocDefaultButton_Click(object? sender, RoutedEventArgs e)
    {
        // Shows whatever the host's FileAssociation callback returns; with no callback the note
        // becomes null.
        _themeNote.Text = _host.FileAssociation?.Invoke(cpk.iqh.BIN());
    }

    private void AssocWorkbenchButton_Click(object? sender, RoutedEventArgs e)
    {
        _themeNote.Text = _host.FileAssociation?.Invoke(cpk.iqh.BIn());
    }

    /// <summary>
    /// Built disabled, so the radio only displays a state and cannot be changed by the user.
    /// </summary>
    internal static RadioButton BuildCoverageRadio(string label, string group, bool isChecked = false) => new()
    {
        Content = label,
        GroupName = group,
        IsChecked = isChecked,
        IsEnabled = false,
    };

    internal static RadioButton BuildReturnsRadio(string content, string group, bool isChecked = false) => new()
    {
        Content = content,
        GroupName = group,
        IsChecked = isChecked,
        IsEnabled = false,
    };

    /// <summary>
    /// Enabled only when the host exposes a Database. A click starts RunDatabaseActionAsync with
    /// status and discards the task, so the handler does not wait for it to finish.
    /// </summary>
    private Button OfficeDbButton(string name, string label, string status, string tip)
    {
        Button button = new()
        {
            Name = name,
            Content = label,
            IsEnabled = _host.Database is not null,
            Margin = new Avalonia.Thickness(0, 0, 6, 4),
        };
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => _ = RunDatabaseActionAsync(status);
        return button;
    }
}
