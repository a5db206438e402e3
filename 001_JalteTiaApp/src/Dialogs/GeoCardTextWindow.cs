/*
 * Builds a fixed-width modal dialog that shows a warning text, one labelled text box per key/value
 * pair, a reset button and OK/Cancel. The constructor puts each pair on its own grid row and
 * stores the box with its tag in _fields. Result, SetText and the row layout all read that list.
 * OK and reset both close with true, and Cancel closes with false. Reset is set only by the reset
 * button, so callers use it to tell the two true outcomes apart. The parameterless constructor
 * supplies a single NOTE row with reset disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Окно ввода строк карточки: набор свободных строк по тегам и
/// кнопка «Сбросить (пустые значения)», доступная при isFree.
/// </summary>
public sealed class GeoCardTextWindow : UmbrellaWindow
{
    /// <summary>
    /// Entries keep the input order. Result's ToDictionary throws if two pairs share a tag, and
    /// SetText's First throws if no entry has the tag.
    /// </summary>
    private readonly List<(string Tag, TextBox Box)> _fields = new();
    private readonly Button _reset;
    private readonly TextBlock _warning;

    /// <summary>Создаёт окно с заводской строкой.</summary>
    public GeoCardTextWindow() : this(
        [("NOTE", "ВЕДОМОСТЬ ПОСТРОЕНИЯ ГРУНТОВОЙ ПОВЕРХНОСТИ")], false)
    {
    }

    /// <summary>Создаёт окно с заданными строками; isFree разрешает сброс.</summary>
    public GeoCardTextWindow(IReadOnlyList<(string Key, string Value)> texts, bool isFree)
    {
        _reset = new Button { Name = "BtReset", Content = "Сбросить (пустые значения)" };
        _warning = new TextBlock { Name = "TbWarning", Text = "Предупреждение", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _warning.Classes.Add("Muted");
        Title = "Ведомость контуров и границ";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var grid = new Grid
        {
            ColumnDefinitions = JalteTia.App.Controls.DialogRows.LabelAndField(130, "*"),
            RowSpacing = 4
        };
        // Each pair adds one Auto-height row, and Count - 1 is the index of that new row. For
        // example, the second pair lands in row 1, with its label in column 0 and its box in
        // column 1.
        foreach (var pair in texts)
        {
            // The control name is "Tb" followed by the key, so key NOTE gives TbNOTE.
            var box = new TextBox { Name = "Tb" + pair.Key, Text = pair.Value };
            var label = new TextBlock { Text = pair.Key, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Span(label, grid.RowDefinitions.Count - 1, 0);
            Span(box, grid.RowDefinitions.Count - 1, 1);
            grid.Children.Add(label);
            grid.Children.Add(box);
            _fields.Add((pair.Key, box));
        }

        // Reset can only be pressed when isFree is true, and CanReset reports this same flag.
        _reset.IsEnabled = isFree;
        ToolTip.SetTip(_reset, "Удалить строку последней карточки; доступна, когда предупреждение для этой границы не требуется.");
        _reset.Click += OnReset;
        var ok = new Button { Name = "BtOk", Content = "OK", MinWidth = 80, IsDefault = true };
        ok.Classes.Add("Primary");
        var cancel = new Button { Name = "BtCancel", Content = "Отмена", MinWidth = 80, IsCancel = true };
        // The boolean passed to Close becomes the dialog result the caller gets back.
        ok.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);

        var buttons = new DockPanel { Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(_reset, Dock.Left);
        buttons.Children.Add(_reset);
        buttons.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { ok, cancel }
        });

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(12),
            Spacing = 8,
            Children = { _warning, grid, buttons }
        };
    }

    /// <summary>Нажата ли кнопка «Сбросить (пустые значения)».</summary>
    public bool Reset { get; private set; }

    /// <summary>Доступен ли сброс.</summary>
    public bool CanReset => _reset.IsEnabled;

    /// <summary>Текст предупреждения.</summary>
    public string Warning => _warning.Text ?? string.Empty;

    /// <summary>Итоговые строки по тегам.</summary>
    public IReadOnlyDictionary<string, string> Result => _fields.ToDictionary(x => x.Tag, x => x.Box.Text ?? string.Empty, StringComparer.Ordinal);

    /// <summary>Заменяет текст поля с заданным тегом.</summary>
    public void SetText(string tag, string value) => _fields.First(x => x.Tag == tag).Box.Text = value;

    private static void Span(Control c, int r, int cl) { Grid.SetRow(c, r); Grid.SetColumn(c, cl); }

    /// <summary>
    /// Reset is set before Close so that it is already true when the caller reads the result. The
    /// field texts are left unchanged here.
    /// </summary>
    private void OnReset(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Reset = true;
        Close(true);
    }
}
