/*
 * Builds the main window's command-line autocomplete popup and handles it: suggestion rows, group
 * rows, arrow-key selection, submitting a chosen suggestion, and the "More" menu that docks the
 * command line, toggles history and sets list height. Autocomplete state lives in shared fields:
 * the suggestion array, the group arrays, the selected index `_autoSelected` (-1 for none) and
 * `_typedInput`, the text the user actually typed. `ClearAutoComplete` resets all of it, and
 * `SetInputText` is the single path for writing the input box. The static helpers at the end serve
 * geo-profile editing: snap points, hit testing, nearest vertex or side, and polylines built from
 * perimeter stretches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Lays out a four-column grid: icon, label, a stretching right-aligned description trimmed
        /// with an ellipsis, and a button column. The button column is filled only for index 0.
        /// Clicking anywhere on the row submits the suggestion's `Input`.
        /// </summary>
        private Border CreateSuggestionRow(CommandSuggestion suggestion, int index)
        {
            // A command suggestion uses its command's icon and falls back to "Pin" when `IconFor`
            // returns null. Non-command suggestions always show "Command".
            var icon = new Icon
            {
                Kind = suggestion.Command is { } iconCommand ? IconFor(iconCommand) ?? "Pin" : "Command",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            var label = new TextBlock
            {
                Name = "AutoCompleteLabel",
                Text = suggestion.Label,
                Classes = { "autocomplete-label" },
                VerticalAlignment = VerticalAlignment.Center,
            };
            var description = new TextBlock
            {
                Name = "AutoCompleteDescription",
                Text = suggestion.Description,
                Classes = { "muted", "small" },
                Margin = new Thickness(AutoCompleteDescriptionGap, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The icon keeps the default column 0, so only the label and description need explicit
            // columns.
            Grid.SetColumn(label, 1);
            Grid.SetColumn(description, 2);
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
            row.Children.Add(icon);
            row.Children.Add(label);
            row.Children.Add(description);

            // Кнопки истории и меню «Ещё» есть только у первой строки списка.
            if (index == 0)
            {
                var buttons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(8, 0, 0, 0),
                };
                buttons.Children.Add(CreateHistoryButton(suggestion));
                buttons.Children.Add(CreateMoreButton());
                Grid.SetColumn(buttons, 3);
                row.Children.Add(buttons);
            }

            var border = new Border { Classes = { "autocomplete-item" } };
            border.Child = row;
            // "highlight" always marks the first row, while "selected" follows keyboard
            // navigation. With `_autoSelected` at -1, no row is selected.
            border.Classes.Set("highlight", index == 0);
            border.Classes.Set("selected", index == _autoSelected);

            if (suggestion.Command is { } cmdName)
            {
                // Shows the resolved command's local name, or its name when the local name is
                // null. An unresolved command shows the raw suggestion text; the tip shows it
                // upper-cased in brackets.
                var localName = Commands.TryResolve(cmdName, out var command) ? command.LocalName ?? command.Name : cmdName;
                var help = JalteTia.App.Services.CommandHelp.Find(cmdName);
                // When help exists, its title heads the tip and the suggestion description becomes
                // secondary text. Without help, the description becomes the title and the
                // secondary text is null.
                ToolTip.SetTip(border, new CommandTip(
                    cmdName,
                    help?.Title ?? suggestion.Description,
                    help is null ? null : suggestion.Description,
                    IconFor(cmdName),
                    $"({localName.ToUpperInvariant()})",
                    null));
                ToolTip.SetPlacement(border, PlacementMode.RightEdgeAlignedTop);
                ToolTip.SetHorizontalOffset(border, 8);
            }

            // Copied into a local so the click handler submits this row's input.
            var input = suggestion.Input;
            border.PointerPressed += (_, _) => SubmitAutoCompleteCommand(input);

            return border;
        }

        /// <summary>
        /// The input may hold several commands separated by newlines, and each part is submitted in
        /// order. For "LINE\n0,0", history gets "LINE", and the processor receives "LINE" and then
        /// "0,0".
        /// </summary>
        private void SubmitAutoCompleteCommand(string command)
        {
            ClearAutoComplete();
            // `preview: false` also resets `_typedInput`, so the next keystrokes start from an
            // empty typed text.
            SetInputText(string.Empty, preview: false);
            var parts = command.Split('\n');
            // Only the first part is stored as a previous input, so follow-up parts such as
            // coordinates stay out of history.
            _prevInputs.Add(parts[0]);
            foreach (var part in parts)
            {
                _processor.Submit(part);
            }
            GBO.Focus();
        }

        /// <summary>
        /// `Focusable` is false so clicking the button does not move keyboard focus away from the
        /// input box.
        /// </summary>
        private Button CreateHistoryButton(CommandSuggestion command)
        {
            var button = new Button
            {
                Name = "AutoCompleteHistoryButton",
                Classes = { "command-line-button" },
                Focusable = false,
                Content = new Icon { Kind = "History" },
            };
            ToolTip.SetTip(button, "Поместить команду в командную строку");
            button.Click += (_, _) => InsertHistoryWords(command);
            return button;
        }

        private Button CreateMoreButton()
        {
            var button = new Button
            {
                Name = "AutoCompleteMoreButton",
                Classes = { "command-line-button" },
                Focusable = false,
                Content = new Icon { Kind = "Menu" },
            };
            ToolTip.SetTip(button, "Открыть всплывающее меню");
            button.Click += OpenAutoCompleteMore;
            return button;
        }

        /// <summary>
        /// The row shows an icon, a stretching title, the item count and a chevron. A click hands
        /// the border, the group name, the items and the label function to `OpenSuggestionGroup`.
        /// </summary>
        private Border CreateSuggestionGroupRow(string name, string icon, string label, IReadOnlyList<string> items, Func<string, string> labelFor)
        {
            var chevron = new Icon
            {
                Kind = "ChevronRight",
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var count = new TextBlock
            {
                Text = items.Count.ToString(CultureInfo.InvariantCulture),
                Classes = { "muted", "small" },
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 6, 0),
            };
            Grid.SetColumn(count, 2);
            Grid.SetColumn(chevron, 3);
            var title = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(title, 1);

            var border = new Border
            {
                Name = name,
                Classes = { "autocomplete-item", "autocomplete-group" },
            };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
            row.Children.Add(new Icon
            {
                Kind = icon,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            });
            row.Children.Add(title);
            row.Children.Add(count);
            row.Children.Add(chevron);
            border.Child = row;

            border.PointerPressed += (_, _) => OpenSuggestionGroup(border, name, items, labelFor);
            return border;
        }

        /// <summary>
        /// Closes any open submenu before the backing data is emptied. It then empties every
        /// suggestion and group array, resets the selection to -1, and hides both the group panel
        /// and the tip panel.
        /// </summary>
        private void ClearAutoComplete()
        {
            AutoCompleteSubmenu?.Close();
            _autoSuggestions = Array.Empty<CommandSuggestion>();
            _autoGroupIds = Array.Empty<string>();
            _autoGroupIcons = Array.Empty<string>();
            _autoGroupLabels = Array.Empty<string>();
            _autoGroupHints = Array.Empty<string>();
            _autoSelected = -1;
            AutoCompleteList.Children.Clear();
            AutoCompleteGroupList.Children.Clear();
            AutoCompleteGroupPanel.IsVisible = false;
            CommandTipList.Children.Clear();
            CommandTipPanel.IsVisible = false;
        }

        /// <summary>
        /// Returns false when there are no suggestions, so the caller handles the key normally.
        /// Only Up and Down are consumed. Any other key returns false even with suggestions shown.
        /// </summary>
        private bool HandleAutoCompleteKey(KeyEventArgs eventArgs)
        {
            if (_autoSuggestions.Length == 0)
                return false;
            switch (eventArgs.Key)
            {
                case Key.Up:
                    eventArgs.Handled = true;
                    // Clamped at -1, not 0: the step above the first row is the "nothing selected"
                    // state.
                    _autoSelected = Math.Max(_autoSelected - 1, -1);
                    RefreshAutoCompleteSelection();
                    // Выше первой строки возвращается набранный пользователем текст.
                    if (_autoSelected < 0)
                    {
                        // Written as a preview so `_typedInput` is not overwritten with itself.
                        // The caret then goes to the end of the restored text.
                        SetInputText(_typedInput, true);
                        GBO.CaretIndex = _typedInput.Length;
                    }
                    else
                        PreviewSelectedSuggestion();
                    return true;
                case Key.Down:
                    eventArgs.Handled = true;
                    // Clamped at the last index. With 3 suggestions, repeated Down goes -1, 0, 1,
                    // 2, 2.
                    _autoSelected = Math.Min(_autoSelected + 1, _autoSuggestions.Length - 1);
                    RefreshAutoCompleteSelection();
                    PreviewSelectedSuggestion();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when nothing valid is selected. It also returns null when the selected
        /// input equals the normalized typed text, ignoring case, because choosing it would change
        /// nothing.
        /// </summary>
        private string? GetSelectedSuggestionInput()
        {
            if (_autoSelected < 0 || _autoSelected >= _autoSuggestions.Length)
                return null;
            var input = _autoSuggestions[_autoSelected].Input;
            return string.Equals(input, CommandRegistry.Normalize(_typedInput), StringComparison.OrdinalIgnoreCase)
                ? null
                : input;
        }

        /// <summary>
        /// Raises `_settingInputText` for the duration of the write, and the `finally` clears it
        /// even if setting the text throws. A preview write leaves `_typedInput` untouched, so Up
        /// can later restore what the user typed.
        /// </summary>
        private void SetInputText(string text, bool preview = false)
        {
            _settingInputText = true;
            try
            {
                // `_expectedInputText` stays null when the box already holds exactly this text, so
                // only a real change is recorded as expected.
                _expectedInputText = string.Equals(GBO.Text ?? string.Empty, text, StringComparison.Ordinal) ? null : text;
                GBO.Text = text;
                if (!preview)
                    _typedInput = text;
            }
            finally
            {
                _settingInputText = false;
            }
        }

        /// <summary>
        /// Moves the single `CommandLineBar` control between the floating and docked hosts and
        /// swaps its "docked" and "floating" classes. With `save` false, the options are not
        /// written.
        /// </summary>
        public void SetCommandLineDocked(bool docked, bool save = true)
        {
            IsCommandLineDocked = docked;
            // Docking always collapses the history; undocking leaves `HistoryExpanded` as it was.
            HistoryExpanded &= !docked;
            Panel source = docked ? CommandLineFloatHost : CommandLineDockHost;
            source.Children.Remove(CommandLineBar);
            Panel target = docked ? CommandLineDockHost : CommandLineFloatHost;
            // The check prevents adding the bar twice when it is already in the target host.
            if (!target.Children.Contains(CommandLineBar))
                target.Children.Add(CommandLineBar);
            CommandLineBar.Classes.Set("docked", docked);
            CommandLineBar.Classes.Set("floating", !docked);
            ApplyCommandLineAppearance();
            UpdateHistoryLines();
            if (save)
                SaveOptions();
        }

        // ========== Меню «Ещё» командной строки ==============================
        private void OpenAutoCompleteMore(object? sender, RoutedEventArgs eventArgs)
        {
            // Items depend on docking. Docked, the history window uses Ctrl+F8. Floating, Ctrl+F8
            // toggles the history and the window moves to Ctrl+Alt+F8, and the listing checkbox
            // and the height submenu are added.
            var menu = new ContextMenu { Name = "ContextMenu" };
            menu.Items.Add(MenuCommand(IsCommandLineDocked ? "Отстыковать командную строку" : "Закрепить командную строку", ToggleCommandLineDocking, null, "Pin"));
            menu.Items.Add(MenuCommand(_autoCompleteMode ? "Скрыть панель" : "Показать панель", ToggleAutoCompleteMode, null, "History"));
            if (IsCommandLineDocked)
                menu.Items.Add(MenuCommand("Моя история команд...", ShowHistoryWindow, "Ctrl+F8", "History"));
            else
            {
                menu.Items.Add(MenuCommand(HistoryExpanded ? "Свернуть историю" : "Развернуть историю", ToggleHistoryExpanded, "Ctrl+F8", "History"));
                menu.Items.Add(MenuCommand("Моя история команд...", ShowHistoryWindow, "Ctrl+Alt+F8", "History"));
                var listing = new MenuItem
                {
                    Header = "Выводить результаты в текстовое окно",
                    Name = "ListingInTextWindow",
                    ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = _options.ListingInTextWindow,
                };
                listing.Click += ListingInTextWindow_Click;
                menu.Items.Add(listing);
            }
            if (!IsCommandLineDocked)
            {
                var heightMenu = new MenuItem { Header = "Высота списка", Name = "HeightMenu" };
                // Three fixed percentages plus `MinHistoryHeight`. The radio item matching
                // `PreferredMaxRows` is checked, and 100 gets the "of window" header.
                foreach (var rows in new[] { 100, 85, 70, MinHistoryHeight })
                {
                    var option = new MenuItem
                    {
                        Header = rows == 100 ? "100% окна" : $"{rows}%",
                        Name = $"Height{rows}",
                        ToggleType = MenuItemToggleType.Radio,
                        IsChecked = PreferredMaxRows == rows,
                    };
                    // A `foreach` variable is fresh on each iteration, so each item's handler
                    // applies its own value.
                    option.Click += (_, _) => SetCommandHistoryHeight(rows);
                    heightMenu.Items.Add(option);
                }
                menu.Items.Add(heightMenu);
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuCommand("Закрепление продукта…", OpenAccount, "Ctrl+Alt+L", null));
            // Anchors the menu to the clicked control, or to the command bar when the sender is
            // not a control.
            menu.Open(sender as Control ?? CommandLineBar);
        }

        private void CloseSuggestionList(object? sender, RoutedEventArgs eventArgs)
        {
            // The mode is switched off before clearing, and the message tells the user where to
            // re-enable the panel.
            _autoCompleteMode = false;
            ClearAutoComplete();
            WriteLine("led-ok-01 Список скрыт. Вернуть панель можно в настройках автодополнения.");
        }

        /// <summary>
        /// When set, this replaces the built-in dialog for choosing a geo side.
        /// </summary>
        public Func<JalteTia.App.Dialogs.GeoConfrontanteWindow, System.Threading.Tasks.Task<JalteTia.Assistant.Engineering.GeoSide>>? GeoConfrontanteDialog
        {
            get; set;
        }
        /// <summary>
        /// When set, this is called instead of the built-in replace-contour message box.
        /// </summary>
        public Func<string, System.Threading.Tasks.Task<string?>>? GeoReplaceQuestion
        {
            get; set;
        }

        private Task<string?> AskGeoReplaceAsync(string heading)
        {
            // Read once into a local so the null check and the call use the same delegate.
            var question = GeoReplaceQuestion;
            if (question is null)
            {
                // The fallback offers three choices: replace, keep both, and cancel. The task's
                // result is whatever `ShowMessageAsync` returns for the user's pick.
                return ShowMessageAsync(new MessageRequest
                {
                    Title = "Геопрофиль",
                    Heading = heading,
                    Text = "Заменить существующий контур?",
                    Icon = MessageIcon.Warning,
                    Choices =
                    [
                        new MessageChoice("replace", "Заменить", false, false),
                        new MessageChoice("keep", "Оставить оба", true, false),
                        MessageChoice.Cancel,
                    ],
                });
            }
            return question(heading);
        }

        // У полилинии геопрофиля привязка идёт только к концам открытого контура.
        private static IEnumerable<Vector3d> GetSnapPoints(Entity entity)
        {
            // Entities other than polylines, and polylines without "GEO_PROFILE" app data, snap to
            // their ordinary grip points.
            if (entity is not Polyline polyline || polyline.GetAppData("GEO_PROFILE") is null)
                return entity.GetGripPoints();
            var vertices = polyline.GetVerticesWcs().ToList();
            if (!polyline.IsClosed && vertices.Count >= 2)
                return new[] { vertices[0], vertices[vertices.Count - 1] };
            // A closed geo profile, or one with fewer than two vertices, offers no snap points at
            // all.
            return Array.Empty<Vector3d>();
        }

        /// <summary>
        /// Tests vertices only, not segments, with an inclusive tolerance. It returns the first
        /// matching polyline in list order, or null.
        /// </summary>
        private static Polyline? FindPolylineAt(IReadOnlyList<Entity> entities, Vector3d point, double tolerance)
        {
            return entities.OfType<Polyline>()
                .FirstOrDefault(polyline => polyline.GetVerticesWcs().Any(vertex => Distance(vertex, point) <= tolerance));
        }

        private static string FormatStretchSummary(int count, double length)
        {
            // Uses the singular noun only for a count of exactly 1. Count 3 with length 12.5 gives
            // "3 участков, 12.5 мм", with the decimal separator taken from `FormatCulture` and at
            // most two decimals.
            return $"{count} {(count == 1 ? "участок" : "участков")}, {length.ToString("0.##", FormatCulture)} мм";
        }

        /// <summary>
        /// Each stretch starts at its `From` vertex, and every side appends its end vertex `(side +
        /// 1) % n`. If a stretch of 2 sides on a 4-vertex state covers sides 1 and 2, it yields
        /// vertices 1, 2, 3 as an open polyline.
        /// </summary>
        private static List<Entity> BuildStretchPolylines(Document document, GeoState state, IReadOnlyList<int> sides, CadColor color, LineWeight lineWeight)
        {
            var vertexCount = state.Vertices.Count;
            var result = new List<Entity>();
            foreach (var stretch in GeoPerimeter.Stretches(vertexCount, sides))
            {
                var polyline = new Polyline(document.CurrentLayer, PolylineKind.Lightweight)
                {
                    Color = color,
                    LineWeight = lineWeight,
                    IsClosed = stretch.Count >= vertexCount,
                };
                polyline.Vertices.Add(new PolylineVertex(state.Vertices[stretch.From].Position, 0, 0, 0));
                // A stretch covering the whole perimeter is closed and takes only n - 1 sides,
                // because closing supplies the last edge. Taking all n would repeat the start
                // vertex.
                foreach (var side in stretch.Sides(vertexCount).Take(stretch.Count >= vertexCount ? vertexCount - 1 : stretch.Count))
                {
                    polyline.Vertices.Add(new PolylineVertex(state.Vertices[(side + 1) % vertexCount].Position, 0, 0, 0));
                }
                result.Add(polyline);
            }
            return result;
        }

        /// <summary>
        /// `best` starts at the tolerance, so only vertices within it qualify. Because the test is
        /// `&lt;=`, a later vertex at an equal distance wins. No vertex in range, or no vertices at
        /// all, gives null.
        /// </summary>
        private static int? NearestVertex(GeoState state, Vector3d point, double tolerance)
        {
            int? nearest = null;
            var best = tolerance;
            for (var i = 0; i < state.Vertices.Count; i++)
            {
                var distance = Distance(state.Vertices[i].Position, point);
                if (distance <= best)
                {
                    best = distance;
                    nearest = i;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Side i runs from vertex i to vertex i + 1, and the modulo wraps the last side back to
        /// vertex 0: with 4 vertices, side 3 joins vertex 3 to vertex 0. Ties and the tolerance
        /// work as in `NearestVertex`.
        /// </summary>
        private static int? NearestSide(GeoState state, Vector3d point, double tolerance)
        {
            var count = state.Vertices.Count;
            int? nearest = null;
            var best = tolerance;
            for (var i = 0; i < count; i++)
            {
                var distance = PointSegmentDistance(point, state.Vertices[i].Position, state.Vertices[(i + 1) % count].Position);
                if (distance <= best)
                {
                    best = distance;
                    nearest = i;
                }
            }
            return nearest;
        }
    }
}
