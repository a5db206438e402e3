/*
 * Builds a modal dialog around a GeoTextStylesEditor that loads either the given spec list or
 * GeoTextStyles.Factory. Under the editor sit an explanatory text, a "save as default" check box,
 * a factory-reset button and OK/Cancel. OK closes with true and Cancel with false. After closing,
 * the caller reads the edited styles from Editor and the check-box state from AsDefault.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Окно редактора GEOTEXT-стилей. Галка AsDefault — «Сохранить как стиль по умолчанию».
/// </summary>
public sealed class GeoTextStylesWindow : UmbrellaWindow
{
    /// <summary>Редактор таблицы (вкладки стилей + карточка выбранного).</summary>
    public GeoTextStylesEditor Editor { get; }

    /// <summary>Галка «Сохранить как стиль по умолчанию».</summary>
    public bool AsDefault
    {
        // IsChecked is a nullable bool, so both an unchecked box and an indeterminate one (null)
        // read as false.
        get => _asDefault.IsChecked == true;
        set => _asDefault.IsChecked = value;
    }

    private readonly CheckBox _asDefault;

    /// <summary>Создаёт окно с заводскими стилями.</summary>
    public GeoTextStylesWindow() : this(GeoTextStyles.Factory) { }

    /// <summary>Создаёт окно с заданной копией таблицы стилей.</summary>
    public GeoTextStylesWindow(IReadOnlyList<GeoTextSpec> specs)
    {
        Title = "Стили текста геоотчёта";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The editor must exist before Content is assigned below, because it is placed directly
        // into the layout.
        Editor = new GeoTextStylesEditor(specs);

        _asDefault = new CheckBox { Name = "CkDefault", Content = "Сохранить как стиль по умолчанию" };

        var reset = new Button { Name = "BtReset", Content = "Сбросить к заводским" };
        // Reloads the factory table into the editor without closing the window and without
        // touching the AsDefault check box.
        reset.Click += (_, _) => Editor.Load(GeoTextStyles.Factory);
        var ok = new Button { Name = "BtOk", Content = "OK", MinWidth = 80, IsDefault = true };
        ok.Classes.Add("Primary");
        var cancel = new Button { Name = "BtCancel", Content = "Отмена", MinWidth = 80, IsCancel = true };
        ok.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);

        var buttons = new DockPanel { Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(reset, Dock.Left);
        buttons.Children.Add(reset);
        buttons.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { ok, cancel }
        });

        // Children are laid out top to bottom: help text, editor, check box, then the button row.
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(12),
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    // The placeholder list here is display text only, and this window performs no
                    // substitution itself.
                    Text = "Настройте тексты оформления геоотчёта. Плейсхолдеры вставляются подставлением пробела/запятой/точки и обычным текстом: {N_TOCKA}, {NOMER}, {CIKL}, {TOCHKI}, {DATA}, {NACHALO}, {KONETS}, {ISPOLNITEL}, {POLEVOY}, {IMYA}, {TAB}, {GLAVA}, {OTDEL}, {OSNOVANIE}, plus {PolyElevM}/{PolyElevM2}, {PolyElevCm}/{PolyElevCm2}, {PolyElevFtUs}/{PolyElevFtUs2}. Стили применяются в строгом порядке файла GEOTEXT.dat колонки 15–19.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Classes = { "Muted" },
                    MaxWidth = 760,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
                },
                Editor,
                _asDefault,
                buttons
            }
        };
    }
}
