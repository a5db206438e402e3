/*
 * Edits a sorted, duplicate-free list of custom scale denominators in a modal window. The
 * constructor keeps only seed values from 1 to MaxDenominator, removes repeats and sorts them.
 * AddTyped parses the text box, inserts a new value in order and selects it, and RemoveSelected
 * deletes the selected entry. RefreshList rebuilds the ListBox items as "1:N" strings after every
 * change, so list indexes match _scales indexes. Accept first adds any pending typed text and
 * closes with true only when that succeeds, while Cancel closes with false.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Core.Model;
using JalteTia.App.Controls;
using JalteTia.App.Services;

namespace JalteTia.App.Dialogs
{
    public sealed class CustomScalesWindow : UmbrellaWindow
    {
        // Seed scales with a larger denominator are dropped.
        public const int MaxDenominator = 10000000;

        /// <summary>
        /// Kept sorted ascending with no duplicates; the ListBox shows it one-to-one, so a selected
        /// index is also an index into this list.
        /// </summary>
        private readonly List<int> _scales;
        private readonly ListBox _list;
        private readonly TextBox _add;
        private readonly Button _remove;
        private readonly TextBlock _error;
        /// <summary>
        /// Holds the last denominator AddTyped accepted; RemoveSelected clears it when that entry
        /// is removed.
        /// </summary>
        private int? _added;

        public CustomScalesWindow()
            : this(Array.Empty<int>())
        {
        }

        public CustomScalesWindow(IEnumerable<int> scales)
        {
            // Example: a seed of {0, 200, 50, 200, 20000000} keeps 50 and 200 in that order. Zero,
            // negatives and denominators above MaxDenominator are dropped, and the repeated 200
            // collapses to one entry.
            _scales = scales.Where(d => d > 0 && d <= MaxDenominator).Distinct().OrderBy(d => d).ToList();

            Name = "customScales";
            Title = "任意スケール";
            Width = 340;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _list = new ListBox
            {
                Name = "list",
                Height = 160,
            };

            _add = new TextBox
            {
                Name = "add",
                Watermark = "例: 1:130",
                Width = 140,
            };
            var addButton = new Button
            {
                Name = "addButton",
                Content = Strings.Add,
                MinWidth = 80,
                Margin = new Thickness(8, 0, 0, 0),
            };
            addButton.Click += (_, _) => AddTyped();

            _remove = new Button
            {
                Name = "remove",
                Content = Strings.Remove,
                MinWidth = 80,
                IsEnabled = false,
            };
            _remove.Click += (_, _) => RemoveSelected();

            _error = new TextBlock
            {
                Name = "error",
                Foreground = Brushes.IndianRed,
                TextWrapping = TextWrapping.Wrap,
                IsVisible = false,
            };

            var ok = new Button
            {
                Name = "ok",
                Content = Strings.OK,
                MinWidth = 80,
                IsDefault = true,
            };
            var cancel = new Button
            {
                Name = "cancel",
                Content = Strings.Cancel,
                MinWidth = 80,
                IsCancel = true,
                Margin = new Thickness(8, 0, 0, 0),
            };
            ok.Click += (_, _) => Accept();
            cancel.Click += (_, _) => Close(false);
            // The Remove button is enabled only while an entry is selected.
            _list.SelectionChanged += (_, _) => _remove.IsEnabled = _list.SelectedIndex >= 0;
            _add.KeyDown += (_, e) =>
            {
                // Blank text is not marked handled here, so Enter on an empty box does not show
                // the parse error.
                if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(_add.Text))
                {
                    AddTyped();
                    e.Handled = true;
                }
            };

            var hint = new TextBlock
            {
                Text = "一覧から選んで削除できます",
                TextWrapping = TextWrapping.Wrap,
            };
            hint.Classes.Add("hint");

            Content = new StackPanel
            {
                Margin = new Thickness(12),
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "分母だけでもOK (例: 1:130)" },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children = { _add, addButton },
                    },
                    _error,
                    new TextBlock { Text = "※スケールの変更はできない", Margin = new Thickness(0, 4, 0, 0) },
                    _list,
                    _remove,
                    hint,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 4, 0, 0),
                        Children = { ok, cancel },
                    },
                },
            };

            // Fills the list from the filtered seed before the window is shown; focus moves to the
            // input box once the window opens.
            RefreshList();
            Opened += (_, _) => _add.Focus();
        }

        /// <summary>The full list the user ended with.</summary>
        public IReadOnlyList<int> Scales => _scales;

        /// <summary>The last scale Add parsed.</summary>
        public int? Added
        {
            get => _added;
            private set => _added = value;
        }

        public string Typed
        {
            get => _add.Text ?? string.Empty;
            set => _add.Text = value;
        }

        /// <summary>
        /// Adds whatever is typed as 1/N or 1:N.
        /// </summary>
        public bool AddTyped()
        {
            // The parse result is used as the denominator, and any value of zero or less counts as
            // a failure. The MaxDenominator limit is applied only to the seed, not here.
            var d = ProjectData.ParseScale(_add.Text);

            if (d <= 0)
            {
                _error.Text = "1:N の数値を入力してください";
                _error.IsVisible = true;
                return false;
            }

            _error.IsVisible = false;

            // A duplicate is not added again, but it is still selected and recorded in _added
            // below. Sorting after each insert keeps the list ascending; for example, adding 75 to
            // [50, 200] gives [50, 75, 200].
            if (!_scales.Contains(d))
            {
                _scales.Add(d);
                _scales.Sort();
            }

            _added = d;
            _add.Text = string.Empty;
            RefreshList();
            // Selection is set after RefreshList replaces the items and uses the value's position
            // in the sorted list, which is index 1 for 75 in the example above.
            _list.SelectedIndex = _scales.IndexOf(d);
            return true;
        }

        public void RemoveSelected()
        {
            var i = _list.SelectedIndex;

            // With nothing selected the index is -1; the upper bound keeps RemoveAt inside
            // _scales.
            if (i < 0 || i >= _scales.Count)
            {
                return;
            }

            // Clearing _added when its own entry goes keeps Added from naming a scale that is no
            // longer listed.
            if (_added == _scales[i])
            {
                _added = null;
            }

            _scales.RemoveAt(i);
            RefreshList();
        }

        /// <summary>Selects <paramref name="scale"/> if it is in the list.</summary>
        public void Select(int scale)
        {
            // IndexOf gives -1 for a scale that is not listed, which clears the selection.
            _list.SelectedIndex = _scales.IndexOf(scale);
        }

        public void Accept()
        {
            // Typed text that does not parse keeps the window open.
            if (!string.IsNullOrWhiteSpace(_add.Text) && !AddTyped())
            {
                return;
            }

            // Close(true) reports acceptance to the caller, and Scales then includes any value
            // just added from the text box.
            Close(true);
        }

        private void RefreshList()
        {
            // A new list is assigned on each call so the control picks up the changed items.
            // Invariant culture keeps the digits plain, so 1250 shows as 1:1250 with no group
            // separator.
            _list.ItemsSource = _scales.Select(d => "1:" + d.ToString(CultureInfo.InvariantCulture)).ToList();
        }
    }
}
