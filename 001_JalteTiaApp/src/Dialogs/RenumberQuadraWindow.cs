/*
 * Lets the user pick a quadra, a start number and one of two orders, then asks the supplied
 * planner for a renumbering plan and shows its old and new numbers in a list beside a rendered PNG
 * preview. Changing any of the three choices calls Refresh. Refresh re-runs the planner, rebuilds
 * the rows and the status text, enables Apply only when at least one lot changes, and redraws the
 * preview. The _building flag keeps Refresh and the resize-driven redraw idle until the
 * constructor has built every control. Apply closes with true and Cancel with false, and the
 * caller then reads Plan, Quadra, StartNumber and Reverse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering.Reurb;

namespace JalteTia.App.Dialogs;

/// <summary>Renumerar os lotes de uma quadra: escolhas (quadra, partida, sentido), grelha dos
/// dois numeros e pre-visualizacao ao lado.</summary>
public sealed partial class RenumberQuadraWindow : UmbrellaWindow
{
    /// <summary>
    /// Width of the label column, shared by the field grid and the start field so their labels line
    /// up.
    /// </summary>
    private const double LabelWidth = 110;
    /// <summary>
    /// Called as (quadra name, start number, reverse). Refresh catches any exception it throws and
    /// shows the message as status text.
    /// </summary>
    private readonly Func<string, int, bool, ReurbRenumberPlan> _planner;
    private readonly IReadOnlyList<ReurbQuadraInfo> _quadras;
    private readonly ComboBox _quadraBox;
    private readonly NumberField _startField;
    private readonly ComboBox _orderBox;
    private readonly ListBox _previewList;
    private readonly Image _previewImage;
    private readonly Border _previewFrame;
    private readonly TextBlock _statusText;
    private readonly DialogFooter _footer;
    /// <summary>
    /// Stays true until the end of the constructor. The change handlers are attached before the
    /// list, image and footer exist, so running Refresh earlier would reach controls that are still
    /// null.
    /// </summary>
    private bool _building = true;
    /// <summary>Planeamento corrente; nulo quando a escolha nao admite renumeracao.</summary>
    private ReurbRenumberPlan? _plan;
    /// <summary>
    /// With an empty list, the main constructor falls back to one quadra named "Q1". The planner
    /// here returns an empty plan, so the status reads "nada a renumerar" and Apply stays disabled.
    /// </summary>
    public RenumberQuadraWindow() : this(Array.Empty<ReurbQuadraInfo>(), "Q1", static (quadra, start, reverse) => new ReurbRenumberPlan(quadra, start, reverse, false, Array.Empty<ReurbRenumberItem>()), 1)
    {
    }
    public RenumberQuadraWindow(IReadOnlyList<ReurbQuadraInfo> quadras, string quadra, Func<string, int, bool, ReurbRenumberPlan> planner, int start = 1)
    {
        _planner = planner;
        // An empty list is replaced by one placeholder with 0 lots, built from the given name, so
        // the combo always has an item and Quadra resolves to a name.
        _quadras = quadras.Count > 0 ? quadras : [new ReurbQuadraInfo(quadra, 0, Array.Empty<string>())];
        Title = "Renumerar quadra";
        Width = 880;
        Height = 480;
        MinWidth = 760;
        MinHeight = 400;
        CanResize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        HelpSection = "reurb-prep";

        // A quadra with zero lots is shown as "Sem numerados" plus its name, or "quadra" when the
        // name is empty. Any other quadra shows its Label.
        _quadraBox = new ComboBox { Name = "renum-quadra", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = _quadras.Select(static info => info.Lots > 0 ? info.Label : "Sem numerados  —  " + (info.Name.Length > 0 ? info.Name : "quadra")).ToList() };
        // FindIndex gives -1 when no name matches under ReurbQuadras.Same, and Math.Max then
        // selects the first quadra.
        _quadraBox.SelectedIndex = Math.Max(0, _quadras.ToList().FindIndex(info => ReurbQuadras.Same(info.Name, quadra)));
        // The box is disabled when there is only one quadra to choose.
        _quadraBox.IsEnabled = _quadras.Count > 1;
        _startField = new NumberField("renum-start", 1, 99999, 1, 0, string.Empty, LabelWidth) { Value = start, HorizontalAlignment = HorizontalAlignment.Left };
        // Index 0 is the default order. Reverse treats index 1 as the second order.
        _orderBox = new ComboBox { Name = "renum-order", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = new[] { "Ao longo da quadra (recomendado)", "Rota de recolha" }, SelectedIndex = 0 };
        // Each of the three choices re-plans as soon as it changes.
        _quadraBox.SelectionChanged += (_, _) => Refresh();
        _startField.ValueChanged += (_, _) => Refresh();
        _orderBox.SelectionChanged += (_, _) => Refresh();
        ToolTip.SetTip(_quadraBox, "O quadro (quarteirao ou setor de urbanizacao) a renumerar; os lotes nao mudam de quadro.");
        ToolTip.SetTip(_startField, "Numero da portaria do primeiro lote da quadra.");
        ToolTip.SetTip(_orderBox, "O sentido em que os numeros sobem ao longo da quadra (rota de recolha e portaria, do CTM).");

        _previewList = new ListBox { Name = "renum-preview", Background = Brushes.Transparent };
        _previewImage = new Image { Name = "renum-image", Stretch = Stretch.Uniform };
        _statusText = new TextBlock { Name = "renum-status", TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
        _statusText.Classes.Add("muted");
        _statusText.Classes.Add("eyebrow");
        _footer = new DialogFooter("Aplicar", "Cancelar", 88, true);
        _footer.Ok.Name = "renum-ok";
        _footer.Cancel.Name = "renum-cancel";
        _footer.Ok.Click += (_, _) => Close(true);
        _footer.Cancel.Click += (_, _) => Close(false);
        var heading = new TextBlock { Text = "RENUMERACAO INCLUSIVA", TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
        heading.Classes.Add("eyebrow");
        heading.Margin = new Thickness(0, 0, 0, 8);
        var fields = new FieldGrid(2, false, LabelWidth) { RowSpacing = 4 };
        _quadraBox.Width = 220;
        _orderBox.Width = 300;
        fields.Add("Quadra a renumerar", _quadraBox);
        fields.Add("Numero de partida", _startField);
        fields.Add("Ordem", _orderBox);
        var section = new SectionHeader("Escolhas da renumeracao", "A quadra, o numero de partida e o sentido em que os numeros crescem ao longo da quadra. Podem alterar-se depois mesmo da pre-visualizacao ja ser visivel.", "Opcional", null, fields, true);
        var columnsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), MinHeight = 22, Margin = new Thickness(10, 0) };
        foreach ((string caption, int column) in new[] { ("ATUAL", 0), ("NOVO", 1) })
        {
            var captionText = new TextBlock { Text = caption };
            captionText.Classes.Add("eyebrow");
            captionText.Classes.Add("muted");
            captionText.FontWeight = FontWeight.SemiBold;
            captionText.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(captionText, column);
            columnsGrid.Children.Add(captionText);
        }
        var columnsHeader = new Border { Child = columnsGrid };
        columnsHeader.Classes.Add("listFrame");
        var listFrame = new Border { BorderThickness = new Thickness(1), Margin = new Thickness(0, 10, 0, 0) };
        var listPanel = new DockPanel();
        listPanel.Children.Add(columnsHeader);
        listPanel.Children.Add(_previewList);
        listFrame.Child = listPanel;
        DockPanel.SetDock(columnsHeader, Dock.Top);
        listFrame.Bind(Border.BorderBrushProperty, listFrame.GetResourceObservable("BorderInputBrush"));
        listFrame.Bind(Border.BackgroundProperty, listFrame.GetResourceObservable("SurfaceCardBrush"));
        var leftPanel = new DockPanel { Margin = new Thickness(10, 10, 5, 10) };
        DockPanel.SetDock(heading, Dock.Top);
        leftPanel.Children.Add(heading);
        DockPanel.SetDock(section, Dock.Top);
        leftPanel.Children.Add(section);
        DockPanel.SetDock(_statusText, Dock.Bottom);
        _statusText.Margin = new Thickness(0, 6, 0, 0);
        leftPanel.Children.Add(_statusText);
        leftPanel.Children.Add(listFrame);
        _previewFrame = new Border { BorderThickness = new Thickness(1), Margin = new Thickness(5, 10, 10, 10), Child = _previewImage, MinWidth = 260, MinHeight = 200 };
        _previewFrame.Bind(Border.BorderBrushProperty, _previewFrame.GetResourceObservable("BorderInputBrush"));
        _previewFrame.Bind(Border.BackgroundProperty, _previewFrame.GetResourceObservable("SurfaceCardBrush"));
        // Redraws the PNG at the frame's new size whenever its bounds change. This is skipped
        // while the constructor is still building.
        _previewFrame.PropertyChanged += (_, change) =>
        {
            if (change.Property == Visual.BoundsProperty && !_building)
            {
                RenderPreview();
            }
        };
        // Preview colours come from theme resources, so switching theme redraws the preview.
        ActualThemeVariantChanged += (_, _) => RenderPreview();
        // The left column takes 10 star shares, kept between 460 and 480 pixels. The preview takes
        // 14 shares with at least 280.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(10, GridUnitType.Star) { MinWidth = 460, MaxWidth = 480 }, new ColumnDefinition(14, GridUnitType.Star) { MinWidth = 280 } }
        };
        layout.Children.Add(leftPanel);
        layout.Children.Add(_previewFrame);
        Grid.SetColumn(_previewFrame, 1);
        var root = new DockPanel();
        DockPanel.SetDock(_footer, Dock.Bottom);
        root.Children.Add(_footer);
        root.Children.Add(layout);
        Content = root;
        // The flag is cleared before the first Refresh, which builds the first plan, list, status
        // and preview.
        _building = false;
        Refresh();
    }
    /// <summary>Planeamento corrente; nulo quando o planeamento falhou.</summary>
    public ReurbRenumberPlan? Plan
    {
        get => _plan;
        private set => _plan = value;
    }
    /// <summary>Quadra escolhida.</summary>
    public string Quadra => _quadraBox.SelectedIndex >= 0 && _quadraBox.SelectedIndex < _quadras.Count ? _quadras[_quadraBox.SelectedIndex].Name : "";
    /// <summary>Antes -&gt; depois dos lotes, para a janela e para o registo.</summary>
    public string PreviewText => Plan is null ? "" : string.Join(Environment.NewLine, Plan.Items.Select(item => item.From + " → " + item.To));
    /// <summary>Se existe alguma alteracao a aplicar.</summary>
    public bool CanApply => _footer.Ok.IsEnabled;
    /// <summary>Aviso sobre o que falta; vazio quando nao ha nada a assinalar.</summary>
    public string Notes => _statusText.Text ?? "";
    /// <summary>Numero atribuido ao primeiro lote do sentido de numeracao.</summary>
    public int StartNumber
    {
        // The field value is rounded to the nearest integer, for example 12.6 becomes 13.
        get => (int)Math.Round(_startField.Value);
        set
        {
            // Setting the value re-plans right away, so Plan and the preview follow it.
            _startField.Value = value;
            Refresh();
        }
    }
    /// <summary>Se a segunda ordem de numeracao esta escolhida.</summary>
    public bool Reverse
    {
        get => _orderBox.SelectedIndex == 1;
        set
        {
            // True selects the second order and false the first, then the plan is rebuilt.
            _orderBox.SelectedIndex = value ? 1 : 0;
            Refresh();
        }
    }
    /// <summary>
    /// Recomputes everything from the current choices. Planner failure leaves Plan null and
    /// everything cleared. Success updates list, status, Apply state and image.
    /// </summary>
    private void Refresh()
    {
        if (_building)
        {
            return;
        }
        int changed;
        try
        {
            // On any exception the list and image are cleared, the message becomes Notes, and
            // Apply is disabled.
            Plan = _planner(Quadra, StartNumber, Reverse);
        }
        catch (Exception ex)
        {
            Plan = null;
            _previewList.ItemsSource = null;
            _previewImage.Source = null;
            _statusText.Text = ex.Message;
            _footer.Ok.IsEnabled = false;
            return;
        }
        // Compares numbers ordinally. Items 1→1, 2→3, 3→2 give changed = 2.
        changed = Plan.Items.Count(item => !string.Equals(item.From, item.To, StringComparison.Ordinal));
        _previewList.ItemsSource = Plan.Items.Select(BuildRow).ToList();
        // There are three cases: no items, items that all keep their number, or a summary with the
        // count of lots that change.
        _statusText.Text = Plan.Items.Count == 0 ? "A quadra nao tem lotes numerados; nada a renumerar." : changed == 0 ? ReurbText.Lots(Plan.Items.Count) + " ja com estes numeros; escolha outro sentido ou numero de partida." : ReurbText.Lots(Plan.Items.Count) + " · " + ReurbText.Count(changed, "lote a mudar", "lotes a mudar") + " · a pre-visualizacao pode mudar o sentido.";
        // Apply needs at least one real change, so a plan that reproduces the current numbers
        // cannot be applied.
        _footer.Ok.IsEnabled = changed > 0;
        RenderPreview();
    }
    /// <summary>
    /// Builds a two-column row. An unchanged item shows "· igual" in the muted style, and a changed
    /// one shows the new number in semibold.
    /// </summary>
    private static Grid BuildRow(ReurbRenumberItem item)
    {
        var changes = !string.Equals(item.From, item.To, StringComparison.Ordinal);
        var fromText = new TextBlock { Text = "#" + item.From, VerticalAlignment = VerticalAlignment.Center };
        var toText = new TextBlock { Text = changes ? "→ #" + item.To : "· igual", VerticalAlignment = VerticalAlignment.Center, FontWeight = changes ? FontWeight.SemiBold : FontWeight.Normal };
        fromText.Classes.Set("muted", !changes);
        toText.Classes.Set("muted", !changes);
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), MinHeight = 20, Margin = new Thickness(4, 0) };
        row.Children.Add(fromText);
        row.Children.Add(toText);
        Grid.SetColumn(toText, 1);
        return row;
    }
    private void RenderPreview()
    {
        // Without a plan there is nothing to draw. The image was already cleared by Refresh's
        // failure path.
        if (Plan is null)
        {
            return;
        }
        try
        {
            // Drawing area is the frame's bounds minus its border.
            var size = _previewFrame.Bounds.Size.Deflate(_previewFrame.BorderThickness);
            // Before the first layout, or when the frame is smaller than 40 pixels either way, a
            // fixed 420 by 320 size is used instead.
            if (size.Width < 40 || size.Height < 40)
            {
                size = new Size(420, 320);
            }
            // Passing the screen's render scaling gives a sharper PNG on high-density displays. It
            // is 1.0 when the window has no top level.
            var scale = (float)(TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0);
            var png = ReurbRenumberPreview.Png(Plan, (float)size.Width, (float)size.Height, PreviewTheme(), scale);
            // The PNG bytes are decoded into an Avalonia bitmap through a memory stream.
            using var stream = new MemoryStream(png);
            _previewImage.Source = new Bitmap(stream);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            _previewImage.Source = null;
        }
    }
    /// <summary>
    /// Takes each colour from the current theme's resources, falling back per colour to the light
    /// preview theme. The dark flag follows the actual theme variant.
    /// </summary>
    private ReurbPreviewTheme PreviewTheme()
    {
        var light = ReurbConfrontantPreview.LightTheme;
        return new ReurbPreviewTheme(ResolveColor("SurfaceElementActiveBrush", light.Paper), ResolveColor("TextPrimaryBrush", light.Ink), ResolveColor("TextMutedBrush", light.Dim), ResolveColor("WarningBrush", light.Warn), AppThemes.IsDark(ActualThemeVariant));
    }
    private SKColor ResolveColor(string key, SKColor fallback)
    {
        // Only a resource that is a Color is used. A missing key or any other resource type gives
        // the fallback.
        if (this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is Color color)
        {
            // Copies the channels one to one, alpha included, into a SkiaSharp colour.
            return new SKColor(color.R, color.G, color.B, color.A);
        }
        return fallback;
    }
}
