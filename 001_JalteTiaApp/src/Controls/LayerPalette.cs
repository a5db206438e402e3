using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.ViewModels;
using JalteTia.Core.Model;

namespace JalteTia.App.Controls;

/// <summary>
/// The layer palette. It has a toolbar strip with the layer manager and the
/// make-object's-layer-current tools, followed by several disabled tools.
/// Below the strip are a current-layer dropdown, a layer-state dropdown and a
/// collapsible layer list, which starts collapsed. Each row has on / freeze /
/// lock toggles, a colour swatch and the layer name. Picking a layer in the
/// dropdown, or clicking a name in the list, makes that layer current
/// (Document.SetCurrentLayer). ShowList toggles the collapsed list.
/// </summary>
public sealed class LayerPalette : UserControl
{
    private readonly ComboBox _combo;              // current-layer dropdown
    private readonly ItemsControl _palette;        // the layer rows
    private readonly ScrollViewer _listHost;
    private readonly TextBlock _listLabel;         // show/hide text
    private readonly Icon _listIcon;               // triangle
    private Document? doc;
    private bool isDark;
    private bool updating;
    private List<LayerItemViewModel> rows;         // rows in combo order

    public LayerPalette()
    {
        _combo = new ComboBox
        {
            Name = nameof(_combo),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new global::Avalonia.Thickness(8, 4, 8, 0)
        };
        _palette = new ItemsControl { Name = nameof(_palette) };
        _listLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new global::Avalonia.Thickness(4, 0, 0, 0)
        };
        _listIcon = new Icon { Width = 11, Height = 11 };
        rows = new();

        Name = nameof(LayerPalette);

        // Toolbar strip: manager, object-layer.
        var strip = new WrapPanel
        {
            Margin = new global::Avalonia.Thickness(6, 4, 6, 0)
        };
        strip.Children.Add(IconButton("btnManager", "LayerManager", "\u5C42\u7279\u6027\u7BA1\u7406\u5668", Manager));
        strip.Children.Add(IconButton("btnSetCurrent", "LayerSetCurrent", "\u8BBE\u4E3A\u5F53\u524D\u5C42", SetCurrentFromSelection));
        foreach (var (codeIcon, tip) in new (string Icon, string Tip)[]
        {
            ("LayerPurge", "\u6E05\u7406\u672A\u4F7F\u7528\u7684\u5C42"),
            ("LayerMoveTo", "\u5C06\u9009\u62E9\u5BF9\u8C61\u79FB\u52A8\u5230\u76EE\u524D\u5B58\u5728\u7684\u5C42"),
            ("LayerCopy", "\u590D\u5236\u9009\u5B9A\u7684\u5C42"),
            ("LayerDelete", "\u5220\u9664\u9009\u5B9A\u7684\u5C42"),
            ("LayerDeleteUnused", "\u5220\u9664\u672A\u4F7F\u7528\u7684\u5C42"),
            ("LayerShowAll", "\u4F7F\u6240\u6709\u7684\u5C42\u90FD\u53EF\u89C1"),
            ("LayerStates", "\u5C42\u72B6\u6001\u7BA1\u7406\u5668")
        })
        {
            var b = IconButton("btnTool" + codeIcon, codeIcon,
                tip + "\uFF08\u6682\u4E0D\u53EF\u7528\uFF09", () => { });
            // These tools have no action yet; the no-op handler is never reached while the button
            // stays disabled.
            b.IsEnabled = false;
            strip.Children.Add(b);
        }
        // Current-layer drop-down, under the toolbar strip.
        _combo.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<LayerItemViewModel>(LayerTemplate, true);
        _combo.SelectionChanged += OnComboChanged;

        // Layer-state drop-down.
        var stateCombo = new ComboBox
        {
            Name = "cboLayerState",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new global::Avalonia.Thickness(8, 4, 8, 0),
            ItemsSource = new[] { "\u672A\u4FDD\u5B58\u7684\u5C42\u72B6\u6001" },
            SelectedIndex = 0
        };
        ToolTip.SetTip(stateCombo, "\u5DF2\u4FDD\u5B58\u7684\u5C42\u72B6\u6001");

        // The collapsible list — the triangle-marked row below the dropdowns.
        var listButton = new Button
        {
            Name = "btnShowList",
            Classes = { "MiniChrome" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new global::Avalonia.Thickness(6, 2, 0, 2),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { _listIcon, _listLabel }
            }
        };
        listButton.Click += OnListToggle;
        _palette.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<LayerItemViewModel>(PaletteRowTemplate, true);
        _listHost = new ScrollViewer
        {
            Content = _palette,
            MaxHeight = 220,
            Margin = new global::Avalonia.Thickness(14, 0, 6, 4)
        };

        Content = new StackPanel
        {
            Children = { strip, _combo, stateCombo, listButton, _listHost }
        };
        // Set through the property, not the field, so the label text and triangle icon start in
        // step with the hidden list.
        ShowList = false;            // list collapsed by default
    }

    /// <summary>Open the layer manager.</summary>
    public System.Action? OpenManager { get; set; }

    /// <summary>Turn the current object's layer into the current layer.</summary>
    public System.Action? MakeObjectLayerCurrent { get; set; }

    public System.Action<string>? Report { get; set; }

    public System.Action<bool>? ShowListChanged { get; set; }

    /// <summary>Whether the collapsed layer list is shown.</summary>
    public bool ShowList
    {
        get => _listHost.IsVisible;
        set
        {
            _listHost.IsVisible = value;
            _listLabel.Text = value ? "\u9690\u85CF\u5bf9\u8c61\u5C42" : "\u663E\u793A\u5bf9\u8c61\u5C42";
            _listIcon.Kind = value ? "TriangleDown" : "TriangleRight";
        }
    }

    /// <summary>
    /// Exposes the same list the controls use; it becomes stale after the next Reload, which
    /// replaces it.
    /// </summary>
    public IReadOnlyList<LayerItemViewModel> Items => rows;

    /// <summary>
    /// Null when no document is attached or no layer is current.
    /// </summary>
    public LayerItemViewModel? CurrentItem => _combo.SelectedItem as LayerItemViewModel;

    public void Attach(Document? document, bool dark)
    {
        doc = document;
        isDark = dark;
        Reload();
    }

    public void Reload()
    {
        // Setting ItemsSource and SelectedItem raises SelectionChanged; the flag makes
        // OnComboChanged ignore those programmatic changes so a reload never calls
        // SetCurrentLayer. The finally clears it even if building the rows throws.
        updating = true;
        try
        {
            rows = doc is null
                ? new List<LayerItemViewModel>()
                : doc.Layers.OrderBy(lay => lay.Name, System.StringComparer.OrdinalIgnoreCase).Select(CreateItem).ToList();
            // The combo and the list share one list instance, so both always show the same rows in
            // the same order; rows is replaced wholesale, never edited in place.
            _combo.ItemsSource = rows;
            _palette.ItemsSource = rows;
            SelectCurrent();
        }
        finally
        {
            updating = false;
        }
    }

    /// <summary>Recompute the row flags (on / frozen / locked / current).</summary>
    public void RefreshItems()
    {
        foreach (LayerItemViewModel row in rows)
        {
            row.Refresh();
        }
        // Only the reselection is guarded; Refresh on each row runs unguarded because it does not
        // touch the combo selection.
        updating = true;
        try
        {
            SelectCurrent();
        }
        finally
        {
            updating = false;
        }
    }

    /// <summary>
    /// Picks the first row whose IsCurrent is set; if none is current the combo selection is
    /// cleared to null.
    /// </summary>
    private void SelectCurrent() => _combo.SelectedItem = rows.FirstOrDefault(r => r.IsCurrent);

    private Control PaletteRowTemplate(LayerItemViewModel _, INameScope scope) => BuildRow(false);

    private void OnListToggle(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ShowList = !ShowList;
        // Raised only on a user toggle; setting ShowList from code does not notify.
        ShowListChanged?.Invoke(ShowList);
    }

    private Control LayerTemplate(LayerItemViewModel _, INameScope scope) => BuildRow(true);

    private void OnComboChanged(object? s, SelectionChangedEventArgs e)
    {
        // Skips programmatic changes, a detached palette and a cleared selection (null item), so
        // only a user pick reaches the document.
        if (updating || doc is null || _combo.SelectedItem is not LayerItemViewModel row)
        {
            return;
        }
        // A non-null result is an error message meaning the layer did not become current.
        string? message = doc.SetCurrentLayer(row.Layer);
        if (message is not null)
        {
            Report?.Invoke(message);
            // The combo already shows the refused layer, so the selection is put back on the row
            // that is still current. This raises SelectionChanged again with updating false, but
            // that row is already current.
            SelectCurrent();          // cannot make a layer current -> revert
        }
    }

    private void OnRowClicked(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The clicked button's DataContext is the row's view model, inherited from the item
        // container the template was built for.
        if ((s as Control)?.DataContext is LayerItemViewModel row)
        {
            // Unlike the combo handler there is no revert here, since clicking a name in the list
            // does not move any selection.
            string? message = doc?.SetCurrentLayer(row.Layer);
            if (message is not null)
            {
                Report?.Invoke(message);
            }
        }
    }

    private LayerItemViewModel CreateItem(Layer layer)
    {
        // Each row gets the document and theme captured at creation; after Attach changes either,
        // Reload rebuilds the rows so they pick up the new values.
        return new LayerItemViewModel(layer, doc, isDark, false, ReportMessage);
    }

    private void ReportMessage(string message) => Report?.Invoke(message);

    /// <summary>
    /// The shared layer-row chrome, used by both the current-layer combo and
    /// the collapsible palette list. In the list (inCombo = false) the name is
    /// a button that makes the layer current and is shown bold for the
    /// current layer; in the combo the name is plain text after the icons.
    /// </summary>
    private Control BuildRow(bool inCombo)
    {
        // The swatch is created per call, so each template instance owns its own border; the same
        // control must not be added to two parents.
        var swatch = new global::Avalonia.Controls.Border
        {
            Width = 10,
            Height = 10,
            Margin = new global::Avalonia.Thickness(4, 0, 6, 0),
            BorderThickness = new global::Avalonia.Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        swatch[!Border.BackgroundProperty] = new Binding("ColorBrush");
        // Bound to the resource rather than read once, so the border colour follows theme resource
        // changes.
        swatch.Bind(Border.BorderBrushProperty, this.GetResourceObservable("border.light"));
        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        name[!TextBlock.TextProperty] = new Binding(nameof(LayerItemViewModel.Name));

        if (!inCombo)
        {
            // Bold marks the current layer only in the list; the combo's selected item already
            // shows which layer is current.
            name[!TextBlock.FontWeightProperty] = new Binding(nameof(LayerItemViewModel.IsCurrent))
            {
                Converter = new FuncValueConverter<bool, FontWeight>(
                    isCurrent => isCurrent ? FontWeight.SemiBold : FontWeight.Normal)
            };

            // In the palette list the name is a button that makes the layer current.
            var nameButton = new Button
            {
                Name = "btnLayerP",
                Classes = { "MiniChrome" },
                Content = name,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            ToolTip.SetTip(nameButton, "\u5C42\u72B6\u6001");
            nameButton.Click += OnRowClicked;

            // The icon strip is docked left; the name takes the rest.
            var strip = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    RowIconButton("btnOnP", "OnIcon",
                        "\u6253\u5f00/\u5173\u95ed\u6240\u9009\u5c42", row => row.ToggleOn()),
                    RowIconButton("btnFreezeP", "FrozenIcon",
                        "\u51BB\u7ED3/\u89E3\u51BB\u6240\u9009\u5C42", row => row.ToggleFrozen()),
                    RowIconButton("btnLockP", "LockedIcon",
                        "\u9501\u5b9a/\u89E3\u9501\u6240\u9009\u5C42", row => row.ToggleLocked()),
                    swatch
                }
            };

            // The dock must be set before adding; the last child of a DockPanel fills the
            // remaining width, which is why the name button is added after the strip.
            DockPanel.SetDock(strip, Dock.Left);
            var dock = new DockPanel();
            dock.Children.Add(strip);
            dock.Children.Add(nameButton);
            return dock;
        }

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                RowIconButton("btnOnX", "OnIcon",
                    "\u6253\u5f00/\u5173\u95ed\u6240\u9009\u5c42", row => row.ToggleOn()),
                RowIconButton("btnLockX", "LockedIcon",
                    "\u9501\u5b9a/\u89E3\u9501\u6240\u9009\u5C42", row => row.ToggleLocked()),
                RowIconButton("btnFreezeX", "FrozenIcon",
                    "\u51BB\u7ED3/\u89E3\u51BB\u6240\u9009\u5C42", row => row.ToggleFrozen()),
                swatch,
                name
            }
        };
        return stack;
    }

    /// <summary>A compact button for one row icon; acts on the row's layer.</summary>
    private static Button RowIconButton(string name, string icon, string tip, System.Action<LayerItemViewModel> onClick)
    {
        var button = new Button
        {
            Name = name,
            Classes = { "MiniChrome", "RowIcon" },
            Padding = new global::Avalonia.Thickness(1),
            Content = new Icon { [!Icon.KindProperty] = new Binding(icon) }
        };
        ToolTip.SetTip(button, tip);
        button.Click += (s, e) =>
        {
            // Marked handled so the click does not bubble to an enclosing button or a combo item
            // and also change the current layer.
            e.Handled = true;
            // The row is found from the button's inherited DataContext, not captured, because one
            // template builds buttons for many rows.
            if ((s as Control)?.DataContext is LayerItemViewModel row)
            {
                onClick(row);
            }
        };
        return button;
    }

    /// <summary>Icon-only button for the toolbar strip.</summary>
    private static Button IconButton(string name, string icon, string tip, System.Action onClick)
    {
        var button = new Button
        {
            Name = name,
            Classes = { "MiniChrome" },
            Content = new Icon { Kind = icon }
        };
        ToolTip.SetTip(button, tip);
        button.Click += (_, e) => onClick();
        return button;
    }

    /// <summary>Open the layer manager.</summary>
    private void Manager() => OpenManager?.Invoke();

    /// <summary>Turn the current object's layer into the current layer.</summary>
    private void SetCurrentFromSelection() => MakeObjectLayerCurrent?.Invoke();
}
