/*
 * Builds the Options dialog's controls in code. Small static factories create tabs, combos,
 * inputs, swatches, notes, detail rows and group frames, and the page builders compose them into
 * trees. SectionPages splits a flat list of children at SectionMark markers into expandable
 * SectionHeader pages, then widens the detail grids it can reach. ThemeSwatches and NavigationPage
 * subscribe to events on the instance fields _theme, _helpList and _configChecksOut, so those
 * fields must be created before these builders run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.App.Workspace;
using System.Linq;

namespace JalteTia.App.Dialogs;

public sealed partial class OptionsWindow : UmbrellaWindow
{
    public OptionsState? Result
    {
        get => _result;
        private set => _result = value;
    }

    public OptionsState State => _state;

    /// <summary>
    /// Copies three font sizes from the application resources for the active theme variant into
    /// this window's own Resources, scaled by TextRatio and rounded to two decimals. For example,
    /// 12 with a ratio of 0.9 gives 10.8. A key that is missing or not a double is skipped, so the
    /// window keeps the application value for that key.
    /// </summary>
    private void ScaleResourcesToDialog()
    {
        foreach (string key in new[] { ThemeResourceKeys.FontSmall, ThemeResourceKeys.FontBody, ThemeResourceKeys.FontSubtitle })
        {
            if (Application.Current is { } app
                && app.TryGetResource(key, app.ActualThemeVariant, out object? raw)
                && raw is double value)
            {
                Resources[key] = Math.Round(value * TextRatio, 2);
            }
        }
    }

    // Tabs scroll on their own when the content is taller than the window.
    private static TabItem Tab(string header, Control content)
    {
        // With horizontal scrolling disabled, the content is measured to the window's width, so
        // wrapping text wraps instead of widening the tab.
        ScrollViewer scroller = new() { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        return new TabItem { Header = header, Padding = new Thickness(5, 2), Content = scroller };
    }

    private static ComboBox Combo(string name, params string[] items) => new()
    {
        Name = name,
        ItemsSource = items,
        MinWidth = 180
    };

    private static TextBox Input(string name, double width = 64) => new()
    {
        Name = name,
        Width = width,
        HorizontalAlignment = HorizontalAlignment.Left
    };

    /// <summary>
    /// Each swatch starts with DrawingColorsWindow.DefaultModel as its fill until something assigns
    /// another brush.
    /// </summary>
    private static Border ColorSwatch(string name, double width, double height) => new()
    {
        Name = name, Width = width, Height = height, CornerRadius = new CornerRadius(3),
        ClipToBounds = true, Background = new SolidColorBrush(DrawingColorsWindow.DefaultModel),
        VerticalAlignment = VerticalAlignment.Center
    };

    // A group frame's pages: the children accumulated after a SectionMark into the page that mark declared.
    private static StackPanel SectionPages(params Control[] children)
    {
        StackPanel root = new() { Margin = new Thickness(4, 8, 12, 4), Spacing = 4 };
        // Children that come before the first mark have no page yet, so they go straight into
        // root. For example, (a, Mark1, b, c, Mark2, d) yields a, then header 1 holding b and c,
        // then header 2 holding d.
        StackPanel? current = null;
        foreach (Control child in children)
        {
            if (child is SectionMark mark)
            {
                current = new StackPanel { Spacing = 4 };
                root.Children.Add(new SectionHeader(GsArcIcons.Settings, mark.Key, mark.Title, null, current, expanded: true) { Margin = new Thickness(0, 6, 0, 0) });
            }
            else if (current != null)
            {
                current.Children.Add(child);
            }
            else
            {
                root.Children.Add(child);
            }
        }
        // Runs after the whole tree is assembled, so it also reaches grids that were placed inside
        // the new pages.
        ScaleCopiedDetailWidths(root);
        return root;
    }

    // Detail grids inside the pages get the wider label column, and their default-width fields grow to match.
    private static void ScaleCopiedDetailWidths(Control node)
    {
        switch (node)
        {
            // The Grid case must come before the Panel case: a Grid is a Panel, and grids without
            // the "detail" class fall through to the Panel case and are searched recursively.
            case Grid grid when grid.Classes.Contains("detail"):
                grid.ColumnDefinitions[0].Width = new GridLength(RowWideLabelWidth);
                // Flattens one level of nesting. A Panel child, such as Detail's WrapPanel row,
                // contributes its own children and then itself.
                foreach (Control field in grid.Children.OfType<Control>().SelectMany(detail => detail is Panel panel ? panel.Children.OfType<Control>().Append(detail) : new[] { detail }))
                {
                    // Only fields whose width is exactly RowFieldWidth grow. Detail gives that
                    // width to a field that is alone in its row. Fields narrowed to 120 in
                    // multi-field rows keep their width.
                    if ((field is ComboBox or ColorField) && field.Width == RowFieldWidth)
                    {
                        field.Width = RowWideFieldWidth;
                    }
                }

                // Stops here, so controls nested deeper inside a detail grid are not searched
                // again.
                break;
            case Panel panel:
                foreach (Control child in panel.Children)
                {
                    ScaleCopiedDetailWidths(child);
                }

                break;
            // Single-child wrappers are followed through their child. Any other control type ends
            // the walk.
            case Decorator { Child: { } decorated }:
                ScaleCopiedDetailWidths(decorated);
                break;
            case ContentControl { Content: Control content }:
                ScaleCopiedDetailWidths(content);
                break;
        }
    }

    private static SectionMark Section(string title) => new(title);

    /// <summary>
    /// Decomposing to FormD separates accents into nonspacing marks, which are then dropped.
    /// Letters and digits are lowercased, and every other character becomes '-'. Splitting on '-'
    /// with RemoveEmptyEntries collapses runs of dashes and trims them from the ends. For example,
    /// "Café &amp; Tea" becomes "cafe---tea" and then "cafe-tea". A title with no letters or digits
    /// yields "".
    /// </summary>
    public static string SectionKey(string title)
    {
        var builder = new System.Text.StringBuilder();
        string normalized = title.Normalize(System.Text.NormalizationForm.FormD);
        foreach (char ch in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            builder.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '-');
        }

        return string.Join('-', builder.ToString().Split('-', StringSplitOptions.RemoveEmptyEntries));
    }

    private static TextBlock Note(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Classes = { "note" } };

    private static Control Nested(Control control)
    {
        // Mutates the control it receives and returns the same instance. Only the left margin
        // grows by 22, so applying it twice indents by 44.
        control.Margin = new Thickness(control.Margin.Left + 22, control.Margin.Top, control.Margin.Right, control.Margin.Bottom);
        return control;
    }

    private WrapPanel ThemeSwatches()
    {
        WrapPanel panel = new() { Name = "SetOptionsThemeSwatches", Margin = new Thickness(0, 2, 0, 4) };
        for (int index = 0; index < AppThemes.All.Count; index++)
        {
            // A per-iteration copy of the index, so each click handler keeps its own tile's index
            // instead of sharing the loop variable.
            int themeIndex = index;
            (string key, string label) = AppThemes.All[index];
            TextBlock caption = new()
            {
                Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                MaxWidth = 68, HorizontalAlignment = HorizontalAlignment.Center
            };
            // Binds the font size to the resource observable, so it follows FontBody as resolved
            // from the caption's position in the tree, including later changes.
            caption.Bind(TextBlock.FontSizeProperty, caption.GetResourceObservable(ThemeResourceKeys.FontBody));
            Button swatch = new()
            {
                Name = "SetOptionsThemeSwatch" + key,
                Classes = { "gsTile" },
                Width = 77,
                Padding = new Thickness(3),
                Margin = new Thickness(0, 0, 3, 4),
                BorderThickness = new Thickness(2),
                VerticalAlignment = VerticalAlignment.Top,
                Content = new StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        new Border { Height = 50, Child = new ThemePreview { ThemeKey = key } },
                        caption
                    }
                }
            };
            ToolTip.SetTip(swatch, label);
            swatch.Click += delegate
            {
                // A click only changes the selection. The border highlight is updated by the
                // SelectionChanged subscription below.
                _theme.SelectedIndex = themeIndex;
            };
            panel.Children.Add(swatch);
        }

        // Highlights the tile whose position matches _theme.SelectedIndex with the application's
        // Accent brush and clears the border of every other tile. This depends on the tiles being
        // added in AppThemes.All order.
        void Sync()
        {
            var accent = Application.Current?.FindResource(ThemeResourceKeys.Accent) as IBrush;
            for (int index = 0; index < panel.Children.Count; index++)
            {
                if (panel.Children[index] is Button tile)
                {
                    tile.BorderBrush = index == _theme.SelectedIndex ? accent : null;
                }
            }
        }

        _theme.SelectionChanged += (_, _) => Sync();
        // The initial call highlights the current selection before any change event fires.
        Sync();
        return panel;
    }

    private static Grid Detail(string label, params Control[] fields)
    {
        // The label column uses RowLabelWidth formatted with the invariant culture and no
        // decimals.
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions(FormattableString.Invariant($"{RowLabelWidth:0},*")), MinHeight = 22, Classes = { "detail" } };
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 10, 0) };
        // Compact fields take the full field width while alone and a narrower one once another field joins the row.
        foreach (Control field in fields)
        {
            // A ColorField is always resized. A ComboBox is resized only if it has no explicit
            // Width and its MinWidth is at most RowFieldWidth. One such field gets RowFieldWidth,
            // and with two or more fields each gets 120. MinWidth is zeroed so that a larger
            // minimum cannot override the narrower width.
            if (field is ColorField || (field is ComboBox && double.IsNaN(field.Width) && field.MinWidth <= RowFieldWidth))
            {
                field.MinWidth = 0;
                field.Width = fields.Length == 1 ? RowFieldWidth : 120;
            }
        }

        // An empty fields array throws here, because fields[0] is read unconditionally.
        Control content = fields[0];
        if (fields.Length > 1)
        {
            var row = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (Control field in fields)
            {
                field.VerticalAlignment = VerticalAlignment.Center;
                // Overwrites each field's existing margin, including any indent added by Nested.
                field.Margin = new Thickness(0, 1, 6, 1);
                row.Children.Add(field);
            }

            content = row;
        }

        content.HorizontalAlignment = HorizontalAlignment.Left;
        content.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(content, 1);
        grid.Children.Add(text);
        grid.Children.Add(content);
        return grid;
    }

    // Wide pages show two columns of group frames side by side.
    private static Control Paired(Control[] first, Control[] second)
    {
        // The two star columns split the width equally around a 20-pixel gutter.
        Grid layout = new() { ColumnDefinitions = new ColumnDefinitions("*,20,*"), Margin = new Thickness(4, 8, 12, 4) };
        StackPanel left = new() { Spacing = 8 };
        left.Children.AddRange(first);
        StackPanel right = new() { Spacing = 8 };
        right.Children.AddRange(second);
        Grid.SetColumn(right, 2);
        layout.Children.Add(left);
        layout.Children.Add(right);
        return layout;
    }

    private static Border Group(string title, params Control[] items)
    {
        StackPanel stack = new() { Spacing = 4 };
        stack.Children.AddRange(items);
        return GroupFrame.Create(title, stack, null);
    }

    /// <summary>
    /// These checkboxes and the Utility buttons are created disabled, so they only display their
    /// state.
    /// </summary>
    private static CheckBox Option(string text, bool check = false) => new() { Content = text, IsChecked = check, IsEnabled = false };

    private static Button Utility(string text) => new() { Content = text, IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left };

    private static Control Aligned(Control field, string text, bool grid = true)
    {
        field.VerticalAlignment = VerticalAlignment.Center;
        // With grid false the field is forced disabled, and the description is styled as a note.
        // With grid true the field keeps its current enabled state.
        field.IsEnabled &= grid;

        TextBlock description = new() { Text = text, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        if (!grid)
        {
            description.Classes.Add("note");
        }

        Grid layout = new() { ColumnDefinitions = new ColumnDefinitions($"{RowLabelWidth:0},*"), MinHeight = 22 };
        description.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(description, 1);
        layout.Children.Add(field);
        layout.Children.Add(description);
        return layout;
    }

    /// <summary>
    /// A disabled, fixed-width text box that shows a value the user cannot edit.
    /// </summary>
    private static TextBox DisabledValue(string text) => new() { Text = text, Width = 64, IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };

    private static TextBlock Caption(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };

    private Control NavigationPage()
    {
        Button expand = new() { Name = "SetOptionsNavigationExpand", Content = GsArcIcons.ExpandAll }, collapse = new() { Name = "SetOptionsNavigationCollapse", Content = GsArcIcons.MinimizeAll };
        Button check = new() { Name = "SetOptionsNavigationCheck", Content = GsArcIcons.Check };
        Button uncheck = new() { Name = "SetOptionsNavigationUncheck", Content = GsArcIcons.Cancel };
        Button load = new() { Name = "SetOptionsNavigationLoadFile", Content = GsArcIcons.Synonym };

        // Each call to NavigationPage subscribes again on the shared _helpList and
        // _configChecksOut fields, so building this page more than once would attach their
        // handlers twice.
        expand.Click += AddPathButton_Click;
        collapse.Click += RemoveButton_Click;
        check.Click += MoveUpButton_Click;
        uncheck.Click += MoveDownButton_Click;
        load.Click += BrowsePathButton_Click;
        _helpList.SelectionChanged += OptionsTree_SelectionChanged;
        _configChecksOut.PropertyChanged += PathText_PropertyChanged;

        StackPanel actions = new()
        {
            Width = 150, Spacing = 10,
            Children = { expand, collapse, check, uncheck, load, Utility(GsArcIcons.FindOn) }
        };
        // Stretching makes every button fill the 150-pixel column, so they all line up at the same
        // width.
        foreach (Button button in actions.Children.OfType<Button>())
        {
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        _helpList.Height = 370;
        // The list takes the star column, and the action buttons take only the width they need on
        // the right.
        Grid commands = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        actions.Margin = new Thickness(18, 0, 0, 0);
        Grid.SetColumn(actions, 1);
        commands.Children.Add(_helpList);
        commands.Children.Add(actions);

        // None of these children is a SectionMark, so all of them go straight into root.
        // SectionPages still supplies the outer margin and widens the Detail row's label column
        // and field.
        return SectionPages(
            new TextBlock { Text = GsArcIcons.SelectShortcutKeysThatYouWouldLikeToSee }, commands,
            Detail(GsArcIcons.FindBookmarks, _configChecksOut),
            Note(GsArcIcons.NavigationGroupsNote));
    }
}
