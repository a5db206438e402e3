/*
 * Lets the user pick which geo sheet blocks appear, edit the grid, reference vertex, legend texts
 * and situation image, and watch a rendered preview of one block. Every edit builds a new
 * GeoBlockOptions record through Change, which stores it in Options and immediately asks the
 * host's preview callback to redraw the chosen block. Image picking, adoption, download and
 * georeferencing are optional host callbacks set as properties after construction; a missing one
 * makes its button do nothing. Options follows each edit live, so the caller reads it once the
 * dialog closes with true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The geo sheet blocks (grid, north, legend, situation map): which of them go on the sheets, the
/// grid, the reference vertex, the legend's texts and the situation image, with a preview of one
/// block. Closes with true when accepted; <see cref="Options"/> then holds the choice.
/// </summary>
public sealed class GeoSheetBlocksWindow : UmbrellaWindow
{
    /// <summary>One legend entry as the dialog edits it: its text (empty = the automatic one) and
    /// whether it is hidden.</summary>
    public sealed record LegendRow(string Key, string Label, string AutoLabel, bool Hidden);

    /// <summary>
    /// Host renderer called with the selected block kind and the current options on every change; a
    /// null result clears the preview image.
    /// </summary>
    private readonly Func<GeoBlockKind, GeoBlockOptions, Bitmap?> _preview;
    /// <summary>
    /// One entry per legend row passed in, kept in order so ChangeLegend can rebuild the whole
    /// legend list from the current checkbox and text states.
    /// </summary>
    private readonly List<(LegendRow Row, CheckBox Shown, TextBox Text)> _legend = [];
    private readonly ComboBox _previewKind;
    private readonly Image _previewImage = new() { Height = 220, Stretch = Avalonia.Media.Stretch.Uniform };
    private readonly TextBox _image;

    public GeoSheetBlocksWindow(GeoBlockOptions options, IReadOnlyList<LegendRow> legend, IReadOnlyList<string> vertexNames,
        int scale, Func<GeoBlockKind, GeoBlockOptions, Bitmap?> preview)
    {
        Options = options;
        _preview = preview;
        Title = "Blocos da prancha";
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var body = new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(12) };
        // The scale line appears only for a positive scale; zero or negative hides it.
        if (scale > 0) body.Children.Add(new TextBlock { Text = "Escala 1:" + scale });

        var kinds = new WrapPanel();
        foreach (var kind in GeoSheetBlocks.Kinds)
        {
            var box = new CheckBox { Content = GeoSheetBlocks.Label(kind), IsChecked = options.Has(kind), Margin = new Avalonia.Thickness(0, 0, 12, 0) };
            box.IsCheckedChanged += (_, _) => Change(Options.WithEnabled(kind, box.IsChecked == true));
            kinds.Children.Add(box);
        }
        body.Children.Add(kinds);

        var interval = new NumericUpDown { Minimum = 0, Increment = 50, Value = options.GridInterval, FormatString = "0", Width = 140 };
        // A cleared field (null value) becomes 0, and the cast drops any fraction.
        interval.ValueChanged += (_, _) => Change(Options with { GridInterval = (int)(interval.Value ?? 0) });
        var geographic = new CheckBox { Content = "Malha geográfica", IsChecked = options.GridGeographic };
        geographic.IsCheckedChanged += (_, _) => Change(Options with { GridGeographic = geographic.IsChecked == true });
        // A stored vertex not in the offered names leaves the combo empty rather than selecting a
        // stale name.
        var vertex = new ComboBox { ItemsSource = vertexNames, SelectedItem = vertexNames.Contains(options.ReferenceVertex) ? options.ReferenceVertex : null, MinWidth = 140 };
        // Clearing the selection stores an empty string, never null.
        vertex.SelectionChanged += (_, _) => Change(Options with { ReferenceVertex = vertex.SelectedItem as string ?? string.Empty });
        body.Children.Add(Row("Intervalo da malha (0 = automático)", interval));
        body.Children.Add(geographic);
        body.Children.Add(Row("Vértice de referência", vertex));

        var legendRows = new StackPanel { Spacing = 2 };
        foreach (var row in legend)
        {
            var shown = new CheckBox { IsChecked = !row.Hidden };
            var text = new TextBox { Text = row.Label, Watermark = row.AutoLabel, MinWidth = 360 };
            shown.IsCheckedChanged += (_, _) => ChangeLegend();
            // Text edits reach Options only on focus loss, unlike the checkbox, which applies at
            // once.
            text.LostFocus += (_, _) => ChangeLegend();
            _legend.Add((row, shown, text));
            legendRows.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { shown, text } });
        }
        body.Children.Add(new Expander { Header = "Convenções", Content = new ScrollViewer { MaxHeight = 200, Content = legendRows } });

        _image = new TextBox { Text = options.SituationImage, Watermark = "Imagem da situação", IsReadOnly = true, MinWidth = 300 };
        var pick = new Button { Content = "..." };
        pick.Click += async (_, _) =>
        {
            // Stops when no picker is set or the user cancels; otherwise the path goes through
            // AdoptImage when one is given.
            if (PickImage is null || await PickImage() is not { } path) return;
            SetImage(AdoptImage is null ? path : AdoptImage(path));
        };
        var google = new Button { Content = "Google" };
        google.Click += async (_, _) =>
        {
            if (RefreshGoogle is not null && await RefreshGoogle(Options) is { } path) SetImage(path);
        };
        var georef = new Button { Content = "Georreferenciar" };
        georef.Click += async (_, _) =>
        {
            // Needs an image already set; on success only the preview redraws, because
            // georeferencing does not change the options themselves.
            if (GeoreferenceImage is not null && !string.IsNullOrEmpty(Options.SituationImage)
                && await GeoreferenceImage(Options.SituationImage)) ShowPreview();
        };
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _image, pick, google, georef } });

        _previewKind = new ComboBox { ItemsSource = GeoSheetBlocks.Kinds.Select(GeoSheetBlocks.Label).ToList(), SelectedIndex = 0 };
        _previewKind.SelectionChanged += (_, _) => ShowPreview();
        body.Children.Add(Row("Pré-visualizar", _previewKind));
        body.Children.Add(_previewImage);

        var footer = new DialogFooter();
        // ChangeLegend runs first so a legend text still being typed, which has not lost focus
        // yet, is included in Options before closing.
        footer.Ok.Click += (_, _) => { ChangeLegend(); Close(true); };
        footer.Cancel.Click += (_, _) => Close(false);
        var root = new DockPanel();
        // The footer is added first and docked to the bottom, so the scroll viewer added last
        // fills the rest and the buttons stay visible while the body scrolls.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = body });
        Content = root;
        ShowPreview();
    }

    /// <summary>The options as chosen so far.</summary>
    public GeoBlockOptions Options { get; private set; }

    /// <summary>Brings a picked image into the project; returns the path to use.</summary>
    public Func<string, string>? AdoptImage { get; set; }

    /// <summary>Asks for an image file; null when cancelled.</summary>
    public Func<Task<string?>>? PickImage { get; set; }

    /// <summary>Downloads the situation image again for the options; returns its path, or null.</summary>
    public Func<GeoBlockOptions, Task<string?>>? RefreshGoogle { get; set; }

    /// <summary>Georeferences the image at the path; true when it was done.</summary>
    public Func<string, Task<bool>>? GeoreferenceImage { get; set; }

    private static Control Row(string label, Control control)
        => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }, control } };

    /// <summary>
    /// Keeps the read-only path box and Options.SituationImage in step.
    /// </summary>
    private void SetImage(string path)
    {
        _image.Text = path;
        Change(Options with { SituationImage = path });
    }

    /// <summary>
    /// Text is trimmed, with null becoming empty; an unchecked or indeterminate box marks the item
    /// hidden, for example a cleared checkbox with text " Rio " gives the label "Rio" and Hidden
    /// true.
    /// </summary>
    private void ChangeLegend()
        => Change(Options with { Legend = _legend.Select(l => new GeoLegendItem(l.Row.Key, l.Text.Text?.Trim() ?? string.Empty, l.Shown.IsChecked != true)).ToList() });

    private void Change(GeoBlockOptions options)
    {
        Options = options;
        ShowPreview();
    }

    private void ShowPreview()
    {
        // The preview kind list is built after the first options changes, so it may not exist yet.
        if (_previewKind is null || _previewKind.SelectedIndex < 0) return;
        // The combo's items were built from GeoSheetBlocks.Kinds in the same order, so its
        // selected index is also the index of the block kind to render.
        _previewImage.Source = _preview(GeoSheetBlocks.Kinds[_previewKind.SelectedIndex], Options);
    }
}
