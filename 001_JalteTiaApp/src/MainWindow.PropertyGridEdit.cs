/*
 * Handles editing in the property grid and the main window's keyboard routing. Values typed or
 * picked in grid text boxes and combo pop-ups go to ApplyRow, which refuses while a command is
 * running and blocks re-entry. A row can also be opened in a dialog through ActivatePropertyRow.
 * CommandLine_KeyDown checks keys in a fixed order: shortcuts, drafting keys, function-key
 * toggles, then command-line editing, which reaches the command processor through
 * AcceptTypedCommand or Submit. Drafting toggles flip flags on _drafting, log a message and resync
 * the status buttons. Errors go through error, where an active QuietScope can capture them instead
 * of showing a dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalteTia.Core.Entities;
using JalteTia.Core.Raster;
using JalteTia.App.Controls;
using JalteTia.App.Commands;
using JalteTia.App.ViewModels;
using JalteTia.Geo.Points;
using JalteTia.Rendering;
using cpk;

namespace JalteTia.App
{
    public partial class MainWindow : Window, ICadHost
    {
        /// <summary>
        /// Callback that receives a row's current colour and returns the chosen colour, or null.
        /// When no callback is set, ActivatePropertyRow hands the dialog a task that completes with
        /// null.
        /// </summary>
        internal Func<WindowColor, Task<WindowColor?>>? SelectPropertyColor
        {
            get => _selectPropertyColor;
            set => _selectPropertyColor = value;
        }

        /// <summary>
        /// Builds the heading from the selection size: empty gives "No selection", one entity gives
        /// its type name, three give "3 objects". If the dialog returns another row, that row is
        /// activated the same way, so chained rows open one after another until the dialog returns
        /// null.
        /// </summary>
        internal async Task ActivatePropertyRow(PropertyRow row)
        {
            IReadOnlyList<Entity> entities = _document is { } d ? GaW.Selection : [];
            string heading = entities.Count == 0
                ? "No selection"
                : entities.Count == 1 ? entities[0].GetType().Name : $"{entities.Count} objects";
            var context = CreatePropertyRowContext(entities);
            var inline = await JalteTia.App.Dialogs.PropertyRowDialog.ShowAsync(
                this, row, context, heading, () => _selectPropertyColor?.Invoke(row.WindowColor) ?? Task.FromResult<WindowColor?>(null));
            if (inline is { })
                await ActivatePropertyRow(inline);
        }

        /// <summary>
        /// Key handling for in-place grid editors. F4 or Alt+Down opens the sibling combo's list,
        /// Enter commits, and Escape restores the original text and moves focus back to GBO.
        /// </summary>
        private void CmbInPlace_KeyDown(object? sender, KeyEventArgs e)
        {
            if (sender is not TextBox { DataContext: PropertyRow row })
                return;

            if (e.Key == Key.F4 || (e.Key == Key.Down && e.KeyModifiers.HasFlag(KeyModifiers.Alt)))
            {
                if (LayerPopupOwner((Control)sender) is { } combo)
                {
                    e.Handled = true;
                    // The key is marked handled before the popup opens, so the text box does not
                    // also act on F4 or Alt+Down.
                    DropLayerPopup(combo, row);
                    return;
                }
            }

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                string typed = (sender as TextBox)?.Text ?? string.Empty;
                // Captures the text now and posts ApplyRow, so the edit is applied after this key
                // event has finished rather than inside it.
                Dispatcher.UIThread.Post(() => ApplyRow(row, typed));
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                (sender as TextBox)!.Text = row.OriginalValue;
                // Re-activates the window before focusing GBO, so the focus change applies even
                // when another window is in front.
                if (!IsActive)
                    Activate();
                GBO.Focus();
            }
        }

        /// <summary>
        /// Finds the combo box that shares a panel with the editor: the first ComboBox among the
        /// parent Panel's children, or null if the parent is not a Panel.
        /// </summary>
        private static ComboBox? LayerPopupOwner(Control source) =>
            (source.Parent as Panel)?.Children.OfType<ComboBox>().FirstOrDefault();

        private void CmbInPlace_DropDownClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Control { DataContext: PropertyRow row } control)
                return;
            if (LayerPopupOwner(control) is not { } combo)
                return;
            // Clicking the drop-down button while the popup is open first closes it
            // (DropDownOpened stamped _layerPopupOpenedUtc), and the click then lands here; skipping a re-drop
            // within 250 ms of the last open on the same combo stops that click from reopening the
            // list it just dismissed.
            if (combo != _layerPopupCombo || (DateTime.UtcNow - _layerPopupOpenedUtc).TotalMilliseconds >= 250)
                DropLayerPopup(combo, row);
        }

        /// <summary>
        /// Packs the document, the layer shared by the given entities, the dark-background option,
        /// the control flag (false unless passed) and the output writer into the context used by
        /// the row dialog.
        /// </summary>
        private PropertyRowContext CreatePropertyRowContext(IReadOnlyList<Entity> entities, bool control = false) =>
            new PropertyRowContext(
                _document,
                PropertyRow.CommonLayer(entities, _document),
                GaW.Options.IsDarkBackground,
                control,
                WriteLine);

        /// <summary>
        /// While fvj is set, selection changes are ignored. Otherwise the picked string is stored
        /// in fvJ and the panel is rebuilt; a non-string item stores null.
        /// </summary>
        private void CmbInPlace_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (fvj)
                return;
            fvJ = Gau.SelectedItem as string;
            RefreshPropertiesPanel();
        }

        /// <summary>
        /// Does nothing when the row has no options or the list is already open. The original value
        /// is preselected only if it is one of the options; otherwise nothing is selected, so the
        /// current value is not replaced by an unrelated entry.
        /// </summary>
        internal static void DropLayerPopup(ComboBox combo, PropertyRow row)
        {
            if (row.Options is not { Count: > 0 } || combo.IsDropDownOpen)
                return;
            combo.ItemTemplate = row.OptionTemplate;
            combo.SelectedItem = row.Options.Contains(row.OriginalValue) ? row.OriginalValue : null;
            combo.Focus();
            combo.IsDropDownOpen = true;
        }

        /// <summary>
        /// Records when and on which combo the list opened; CmbInPlace_DropDownClick uses both to
        /// ignore the click that closes it. If the combo took focus, focus moves back to GBO.
        /// </summary>
        private void CmbInPlace_DropDownOpened(object? sender, EventArgs e)
        {
            _layerPopupOpenedUtc = DateTime.UtcNow;
            _layerPopupCombo = sender as ComboBox;
            if (sender is ComboBox { IsFocused: true })
                GBO.Focus();
        }

        /// <summary>
        /// Applies a pick from a combo only when it differs from the row's original value, so
        /// reselecting the current entry does nothing. Non-string items are ignored.
        /// </summary>
        private void CmbInPlace_SelectionChanged_Role(object? sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox { DataContext: PropertyRow row }
                || (sender as ComboBox)?.SelectedItem is not string picked)
                return;

            if (picked != row.OriginalValue)
                Dispatcher.UIThread.Post(() => ApplyRow(row, picked));
        }

        /// <summary>A grid cell was edited in place — apply the typed value if it
        /// changed.</summary>
        private void InPlace_Commit(object? sender, RoutedEventArgs e)
        {
            if (sender is not TextBox { DataContext: PropertyRow row } box)
                return;
            // A null Text is treated as empty, so clearing a box that held "" is not seen as a
            // change.
            if ((box.Text ?? string.Empty) != row.OriginalValue)
                ApplyRow(row, box.Text ?? string.Empty);
        }

        /// <summary>
        /// Single entry point for grid edits. Read-only rows (Apply is null) and unchanged text are
        /// ignored.
        /// </summary>
        private void ApplyRow(PropertyRow row, string text)
        {
            if (row.Apply is null || text == row.OriginalValue)
                return;

            // While a command is running, the edit is refused with a message instead of being
            // applied, because the running command owns the undo step.
            if (_processor.IsCommandActive)
            {
                WriteLine("Enter or Escape the running command first — it owns the undo step.");
                return;
            }
            if (_applyingRow)
                return;

            // During this block, any nested ApplyRow call returns at once, for example one from a
            // commit handler reached through the focus change or the panel refresh. The finally
            // block clears the flag even if Apply throws.
            _applyingRow = true;
            try
            {
                GBO.Focus();

                // Apply returns null on success or an error string, which is printed after the row
                // name.
                string? error = row.Apply(text);
                if (error is not null)
                    WriteLine(row.Name + cpk.iqh.aG() + error);
                RefreshPropertiesPanel();
            }
            finally
            {
                _applyingRow = false;
            }
        }

        /// <summary>
        /// Copies every drafting flag into its status toggle. Transparency shows as on when there
        /// is no document. Dynamic input shows as on only for a positive DynMode. The scene is
        /// redrawn so the viewport matches the new modes.
        /// </summary>
        private void UpdateStatusToggles()
        {
            GAR.IsChecked = _drafting.OsnapOn;
            GAT.IsChecked = _document?.Settings.TransparencyDisplay ?? true;
            GAq.IsChecked = _drafting.ObjectTrackingOn;
            GAO.IsChecked = _drafting.OrthoMode;
            GAo.IsChecked = _drafting.PolarOn;
            GAS.IsChecked = _drafting.DynMode > 0;
            GAm.IsChecked = _drafting.GridMode;
            GAN.IsChecked = _drafting.SnapMode;
            GAp.IsChecked = _drafting.IsometricSnap;
            GaW.InvalidateScene();
        }

        private void ToggleGrid()
        {
            _drafting.GridMode = !_drafting.GridMode;
            WriteLine(_drafting.GridMode ? "Grid on" : "Grid off");
            UpdateStatusToggles();
        }

        private void ToggleSnap()
        {
            _drafting.SnapMode = !_drafting.SnapMode;
            WriteLine(_drafting.SnapMode ? "Snap on" : "Snap off");
            UpdateStatusToggles();
        }

        private void GridToggle(object? sender, RoutedEventArgs e) => ToggleGrid();

        private void SnapToggle(object? sender, RoutedEventArgs e) => ToggleSnap();

        private void ToggleOsnap()
        {
            _drafting.OsnapOn = !_drafting.OsnapOn;
            WriteLine(_drafting.OsnapOn ? "Object snap on" : "Object snap off");
            UpdateStatusToggles();
        }

        /// <summary>
        /// Ortho and polar exclude each other: turning one on clears the other, while turning one
        /// off leaves the other unchanged.
        /// </summary>
        private void ToggleOrthoMode()
        {
            _drafting.OrthoMode = !_drafting.OrthoMode;
            if (_drafting.OrthoMode)
                _drafting.PolarOn = false;
            WriteLine(_drafting.OrthoMode ? "Ortho on" : "Ortho off");
            UpdateStatusToggles();
        }

        private void TogglePolar()
        {
            _drafting.PolarOn = !_drafting.PolarOn;
            if (_drafting.PolarOn)
                _drafting.OrthoMode = false;
            WriteLine(_drafting.PolarOn ? "Polar on" : "Polar off");
            UpdateStatusToggles();
        }

        private void ToggleDyn()
        {
            // The sign of DynMode stores on or off and keeps the level. For example, 3 becomes -3
            // (off) and -3 becomes 3 (on); a 0 starts at 3.
            _drafting.DynMode = _drafting.DynMode == 0 ? 3 : -_drafting.DynMode;
            WriteLine(_drafting.DynMode > 0 ? "Dynamic input on" : "Dynamic input off");
            UpdateStatusToggles();
        }

        private void OsnapToggle(object? sender, RoutedEventArgs e) => ToggleOsnap();

        private void OrthoToggle(object? sender, RoutedEventArgs e) => ToggleOrthoMode();

        private void PolarToggle(object? sender, RoutedEventArgs e) => TogglePolar();

        private void DynToggle(object? sender, RoutedEventArgs e) => ToggleDyn();

        /// <summary>
        /// While a quiet scope is active, only the first error text is kept on it and no dialog
        /// appears. Otherwise a dialog is shown only if the ErrorDialogs option is on.
        /// </summary>
        private Task error(string title, string text)
        {
            var quietScope = _quietScope;
            if (quietScope is not null)
            {
                quietScope.Error ??= text;
                return Task.CompletedTask;
            }

            return _options.ErrorDialogs
                ? showError(title, text)
                : Task.CompletedTask;
        }

        /// <summary>
        /// The new scope is given the previous scope, so scopes can nest, and the new one becomes
        /// current.
        /// </summary>
        internal QuietScope BeginQuietScope() => _quietScope = new QuietScope(this, _quietScope);

        private Task showError(string title, string text)
        {
            // Splits at the first newline. For "Save failed\n  disk full ", the heading is "Save
            // failed" and the body is "disk full". Text without a newline becomes the heading
            // only, with a null body.
            int headingEnd = text.IndexOf('\n', StringComparison.Ordinal);
            return ShowMessage(new JalteTia.App.Dialogs.MessageRequest
            {
                Title = title,
                Heading = headingEnd < 0 ? text : text[..headingEnd].TrimEnd(),
                Text = headingEnd < 0 ? null : text[(headingEnd + 1)..].Trim(),
                Icon = JalteTia.App.Dialogs.MessageIcon.Error,
            });
        }

        internal Task<string?> ShowMessage(JalteTia.App.Dialogs.MessageRequest message)
        {
            // If no hidden-message map is saved in the options, a fresh empty map is passed, so no
            // message starts out suppressed.
            var hiddenMessages = _options.HiddenMessages
                ?? new Dictionary<string, JalteTia.Rendering.Settings.JalteTiaSettings.HiddenMessage>();
            return JalteTia.App.Dialogs.UmbrellaMessage.ShowAsync(
                this, message, hiddenMessages, SaveOptions);
        }

        /// <summary>
        /// Window-wide key router. Checks run in order and the first match returns, so
        /// command-specific handling has to come before the general shortcuts.
        /// </summary>
        private void CommandLine_KeyDown(object? sender, KeyEventArgs e)
        {
            // While GaZ is editing and holds keyboard focus, every key is left to it.
            if (GaZ.IsEditing && GaZ.IsKeyboardFocusWithin)
                return;

            if (_sigefTablePanel?.HandlesKey(e) == true)
                return;

            bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);

            if (ctrl && e.Key == Key.O)
            {
                e.Handled = true;
                _ = OpenFileAsync(null);
                return;
            }

            // New, save and print shortcuts only start when no command is running. Shift selects a
            // different save command.
            if (ctrl && (e.Key == Key.N || e.Key == Key.S) && !_processor.IsCommandActive)
            {
                e.Handled = true;
                RunCommand(e.Key == Key.N
                    ? cpk.iqh.awa()
                    : e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? cpk.iqh.VV() : cpk.iqh.awA());
                return;
            }

            if (ctrl && e.Key == Key.P && !_processor.IsCommandActive)
            {
                e.Handled = true;
                RunCommand(cpk.iqh.awB());
                return;
            }

            // Ctrl+Shift+A cancels only while a division session exists; otherwise the key
            // continues through the checks below.
            if (ctrl && e.KeyModifiers.HasFlag(KeyModifiers.Shift) && e.Key == Key.A && _divisionSession is not null)
            {
                e.Handled = true;
                CancelDivision();
                return;
            }

            if (ctrl && e.Key == Key.Tab)
            {
                e.Handled = true;
                CycleDrawings(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
                return;
            }

            if (ctrl && e.Key == Key.F4)
            {
                e.Handled = true;
                CloseDrawingAsync(null);
                return;
            }

            if (ctrl && (e.Key == Key.D9 || e.Key == Key.NumPad9))
            {
                e.Handled = true;
                ToggleCommandLine();
                return;
            }

            if (ctrl && (e.Key == Key.D0 || e.Key == Key.NumPad0))
            {
                e.Handled = true;
                SetCleanScreen(!IsCleanScreen);
                return;
            }

            if (ctrl && (e.Key == Key.D1 || e.Key == Key.NumPad1))
            {
                e.Handled = true;
                ShowPropertiesPanel();
                return;
            }

            // Ctrl+Z inside a command that is waiting for input, with GBO empty, goes to the
            // command itself instead of the document undo below. This applies when the active
            // command matches cpk.iqh.JR(), or when the prompt accepts undo and the focused text
            // box is empty.
            if (ctrl && e.Key == Key.Z && _processor.IsAwaitingInput && string.IsNullOrEmpty(GBO.Text)
                && (_processor.ActiveCommand == cpk.iqh.JR()
                    || (_editorUi.PromptAcceptsUndo && (FocusManager?.GetFocusedElement() as TextBox)?.Text is not { Length: > 0 })))
            {
                e.Handled = true;
                _processor.Submit(cpk.iqh.awb());
                return;
            }

            // Document undo and redo run only when no text box has focus, or the focused one is an
            // empty GBO; otherwise a text box keeps its own undo.
            if (ctrl && e.Key is Key.Y or Key.Z && !_processor.IsCommandActive)
            {
                TextBox? activeBox = FocusManager?.GetFocusedElement() as TextBox;
                if (activeBox is null || (activeBox == GBO && string.IsNullOrEmpty(activeBox.Text)))
                {
                    e.Handled = true;
                    RunCommand(e.Key == Key.Z ? cpk.iqh.awc() : cpk.iqh.awC());
                    return;
                }
            }

            // Clipboard shortcuts use the same focus rule as undo, so copy and paste still work
            // inside any text that has been typed. Shift picks the alternative copy and paste
            // commands.
            if (ctrl && e.Key is Key.C or Key.V or Key.X && !_processor.IsCommandActive)
            {
                TextBox? activeBox = FocusManager?.GetFocusedElement() as TextBox;
                if (activeBox is null || (activeBox == GBO && string.IsNullOrEmpty(activeBox.Text)))
                {
                    e.Handled = true;
                    bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                    RunCommand(e.Key switch
                    {
                        Key.C => shift ? cpk.iqh.awd() : cpk.iqh.awD(),
                        Key.X => cpk.iqh.awE(),
                        _ => shift ? cpk.iqh.awF() : cpk.iqh.awe(),
                    });
                    return;
                }
            }

            // Delete is marked handled only when deleteSelection actually ran; otherwise it falls
            // through to the later handlers.
            if (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None && deleteSelection())
            {
                e.Handled = true; 
                return;
            }

            if (HandleDraftingKey(e))
                return;

            switch (e.Key)
            {
                case Key.F1:
                    e.Handled = true;
                    string? tipCommand = CommandTip.Current?.Command;
                    // Help is opened for the command in the current tip if it has one, otherwise
                    // for the active command.
                    OpenCommandHelp(tipCommand is { Length: > 0 } ? tipCommand : _processor.ActiveCommand);
                    break;
                case Key.F2:
                    e.Handled = true;
                    // F2 opens the history window when the command line is docked or Ctrl is held;
                    // otherwise it expands or collapses the inline history.
                    if (IsCommandLineDocked || e.KeyModifiers.HasFlag(KeyModifiers.Control))
                        ShowHistoryWindow();
                    else
                        SetHistoryExpanded(!HistoryExpanded);
                    break;
                case Key.F3:
                    e.Handled = true;
                    ToggleOsnap();
                    break;
                case Key.F7:
                    e.Handled = true;
                    ToggleGrid();
                    break;
                case Key.F9:
                    e.Handled = true;
                    ToggleSnap();
                    break;
                case Key.F8:
                    e.Handled = true;
                    ToggleOrthoMode();
                    break;
                case Key.F10:
                    e.Handled = true;
                    TogglePolar();
                    break;
                case Key.F12:
                    e.Handled = true;
                    ToggleDyn();
                    break;

                default:
                    var focused = FocusManager?.GetFocusedElement();
                    // True when a text box other than GBO has focus. Autocomplete and Enter/Space
                    // are then left to that box.
                    bool otherBox = focused is TextBox focusedBox && focusedBox != GBO;

                    if (!otherBox && HandleAutoCompleteKey(e))
                        return;

                    switch (e.Key)
                    {
                        case Key.Escape:
                            e.Handled = true;
                            GBO.Text = string.Empty;
                            SetHistoryExpanded(false);
                            // Escape tries each canceller in turn and stops at the first that
                            // reports work done. The selection is cleared only when none of them
                            // had anything to cancel.
                            if (!quickLeaderTyping() && !CancelCurrentWork() && !_processor.Cancel()
                                && !GaW.CancelSelectionBox() && !ActivateDynamicInput(false))
                            {
                                GaW.ClearSelection();
                            }
                            break;
                        case Key.Back:
                            // With an empty GBO, Backspace sends cpk.iqh.awb() to the processor,
                            // but only while it is waiting for input in one of the two commands
                            // checked here.
                            if (!otherBox && string.IsNullOrEmpty(GBO.Text)
                                && _processor.IsAwaitingInput
                                && _processor.ActiveCommand is var backCommand && (backCommand == cpk.iqh.Jj() || backCommand == cpk.iqh.JR()))
                            {
                                e.Handled = true;
                                _processor.Submit(cpk.iqh.awb());
                            }
                            break;
                        case Key.Space:
                        case Key.Enter:
                            // Space acts like Enter unless the current prompt accepts spaces as
                            // text.
                            if (otherBox || (e.Key == Key.Space && _processor.AcceptsSpaces))
                                break;
                            e.Handled = true;
                            AcceptTypedCommand();
                            break;
                        case Key.Up:
                            if (focused != GBO)
                                break;
                            e.Handled = true; 
                            recallHistory(-1);
                            break;
                        case Key.Down:
                            if (focused != GBO)
                                break;
                            e.Handled = true;
                            // Down first tries to open the dynamic options menu; history recall
                            // happens only if no menu opened.
                            if (ToggleDynamicOptions())
                                break;
                            recallHistory(1);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Deletes the selection through a command. It refuses while a text box other than GBO has
        /// focus or GBO holds text, while a command runs, or when nothing is selected. The return
        /// value tells the caller whether the key was used.
        /// </summary>
        internal bool deleteSelection()
        {
            if (FocusManager?.GetFocusedElement() is TextBox { } focusedBox && (focusedBox != GBO || !string.IsNullOrEmpty(focusedBox.Text)))
                return false;
            if (_processor.IsCommandActive || GaW.Selection.Count == 0)
                return false;

            RunCommand(cpk.iqh.aQl());
            return true;
        }

        /// <summary>
        /// Typing while no text box has focus is redirected into GBO, so the user can start a
        /// command from the drawing.
        /// </summary>
        private void CommandLine_TextInput(object? sender, TextInputEventArgs e)
        {
            if (FocusManager?.GetFocusedElement() is TextBox || string.IsNullOrEmpty(e.Text))
                return;

            e.Handled = true;
            // When GBO has a selection and its text runs past TypedCommandText, the part beyond
            // TypedCommandText is dropped before the typed characters are added.
            bool hiliteRun = GBO.SelectionStart != GBO.SelectionEnd && (GBO.Text?.Length ?? 0) > TypedCommandText.Length;
            GBO.Text = (hiliteRun ? TypedCommandText : GBO.Text) + e.Text;
            GBO.Focus();
            // The caret moves to the end only when GBO has no selection after the text changes.
            if (GBO.SelectionStart == GBO.SelectionEnd)
                GBO.CaretIndex = GBO.Text?.Length ?? 0;
        }

        internal ContextMenu? DynamicOptionsMenu
        {
            get => _dynamicOptionsMenu;
            private set => _dynamicOptionsMenu = value;
        }

        /// <summary>
        /// Builds a context menu from the highlighted parts of the current prompt. It needs dynamic
        /// input on, an empty GBO and a waiting prompt. It returns false when there is nothing to
        /// show, so the caller can fall back to history recall.
        /// </summary>
        private bool ToggleDynamicOptions()
        {
            if (_drafting.DynMode <= 0 || !string.IsNullOrEmpty(GBO.Text) || !_processor.IsAwaitingInput)
                return false;

            var options = SplitPrompt(_processor.Prompt)
                .Where(part => part.Highlighted && part.Text.Length > 0)
                .Select(part => part.Text)
                .ToList();
            if (options.Count == 0)
                return false;

            var menu = new ContextMenu
            {
                Name = "DynamicOptionsMenu",
                Placement = PlacementMode.Pointer,
            };

            foreach (var option in options)
            {
                var item = new MenuItem
                {
                    Header = option,
                    Name = "DynamicOption:" + option,
                };
                item.Click += (_, _) =>
                {
                    if (DynamicOptionsMenu is not null)
                        DynamicOptionsMenu.Close();
                    // The option text is submitted exactly as the prompt showed it.
                    _processor.Submit(option);
                    GBO.Focus();
                };
                menu.Items.Add(item);
            }

            menu.Closed += (_, _) =>
            {
                // Clears the property only if it still refers to this menu, so an older menu
                // closing late does not wipe out a newer one.
                if (ReferenceEquals(DynamicOptionsMenu, menu))
                    DynamicOptionsMenu = null;
            };

            DynamicOptionsMenu = menu;
            menu.Open(GaW);
            return true;
        }

        private void AcceptTypedCommand()
        {
            // Text from TypedSubmission wins over GBO's raw text, and GaW.DynamicSubmission may
            // replace it again. Only non-blank trimmed text is added to history, but the untrimmed
            // text, even empty, is still submitted.
            string text = TypedSubmission() ?? GBO.Text ?? string.Empty;
            text = GaW.DynamicSubmission(text) ?? text;
            GBO.Text = string.Empty;
            ClearDynamicSelection();
            if (text.Trim().Length > 0)
                _inputHistory.Add(text.Trim());
            _inputHistoryIndex = -1;

            _processor.Submit(text);
            GBO.Focus();
        }

        /// <summary>
        /// Walks the input history. With 3 entries and the index at -1, Up moves to 2 and again to
        /// 1; Down then moves to 2 and next to 3, which is out of range, so GBO is cleared and the
        /// index resets to -1. From -1, Down also just clears.
        /// </summary>
        private void recallHistory(int delta)
        {
            if (_inputHistory.Count == 0)
                return;

            _inputHistoryIndex = _inputHistoryIndex < 0
                ? (delta < 0 ? _inputHistory.Count - 1 : -1)
                : _inputHistoryIndex + delta;

            if (_inputHistoryIndex < 0 || _inputHistoryIndex >= _inputHistory.Count)
            {
                _inputHistoryIndex = -1;
                GBO.Text = string.Empty;
                return;
            }

            GBO.Text = _inputHistory[_inputHistoryIndex];
            GBO.CaretIndex = GBO.Text.Length;
        }

        /// <summary>
        /// Only .tif, .tiff or .geotiff files in any letter case are checked for elevation content.
        /// The &amp;&amp; means other files are never passed to LooksLikeElevation.
        /// </summary>
        internal static bool IsDroppedDemFile(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            bool rasterExtension = extension is ".tif" or ".tiff" or ".geotiff";

            return rasterExtension && TiffDemSource.LooksLikeElevation(path);
        }

        /// <summary>
        /// Accepts any extension listed in PointText.Extensions, plus .e00, .dxf and .dwg, in any
        /// letter case.
        /// </summary>
        internal static bool IsDroppedDataFile(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            bool pointExtension = PointText.Extensions.Contains(extension);
            return pointExtension || extension is ".e00" or ".dxf" or ".dwg";
        }

}
}
