/*
 * Edits the owners of the sides of one urban lot and shows a preview of the lot with the chosen
 * side highlighted. The constructor builds the form and calls Reload. Reload finds the lot's
 * polyline, derives its outline and side list, fills the side list, loads the form and draws the
 * preview. The form holds one side at a time. Write saves it back into Data when the selection
 * moves, on the complete button and on OK. The loading flag marks code-driven changes so that Idx
 * and Write do not react to them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

using JalteTia.App;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Editor das confrontações de um imóvel urbano. As divisas vêm do
/// perímetro e ficam numeradas; ao escolher uma, preenche cada lado:
/// confrontante, cadastro, endereço e natureza. A miniatura realça o lado
/// escolhido.
/// </summary>
public sealed class UrbanConfrontantsWindow : UmbrellaWindow
{
    /// <summary>
    /// Width of the label column passed to the FieldGrid.
    /// </summary>
    private const double Labels = 110;
    private readonly Document doc;
    private readonly ObservableCollection<Row> rows = [];
    private readonly ListBox sideGrid = new() { Name = "UrbanOwnerSideGrid", Background = Brushes.Transparent, MinHeight = 88, MaxHeight = 220 };
    private readonly ComboBox kind = new() { Name = "UrbanOwnerKind", Width = 220 };
    private readonly TextBox name = new() { Name = "UrbanOwnerName", Watermark = Texts.Pick("Nome ou razão social", "Name or company") };
    private readonly TextBox registration = new() { Name = "UrbanOwnerRegistration", Watermark = Texts.Pick("Matrícula ou documento", "Registration or document"), Width = 150, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox address = new() { Name = "UrbanOwnerAddress", Watermark = Texts.Pick("Endereço", "Address") };
    private readonly ComboBox consent = new() { Name = "UrbanOwnerConsent", Width = 150 };
    private readonly Image preview = new() { Name = "UrbanOwnerPreview", Stretch = Stretch.Uniform };
    private readonly Border canvas;
    private readonly TextBlock status = new()
    {
        Name = "UrbanOwnerStatus",
        Classes = { "UiFieldHelp", "UiMuted" },
        TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// Set by Reload from the lot's polyline; Draw does nothing while it is null.
    /// </summary>
    private LotOutline? outline;
    private List<ReurbSide> sides = [];
    private Bitmap? bitmap;
    /// <summary>
    /// True while code fills the list or the form. Idx and Write return early while it is set.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Index of the side the form shows. Idx moves it only after Write has saved the side it held
    /// before.
    /// </summary>
    private int selected;
    private readonly UrbanProperty data;
    private readonly DialogFooter footer;

    public UrbanConfrontantsWindow(Document doc, UrbanProperty data)
    {
        this.doc = doc;
        // The window edits the object returned by Clone. Data exposes that object, so a caller
        // reads the edits from Data after the window closes with true.
        this.data = data.Clone();
        Title = Texts.Pick("Confrontantes: ", "Owners: ") + Data.Title;
        Width = 980;
        Height = 620;
        MinWidth = 820;
        MinHeight = 480;
        CanResize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        HelpCommand = "URBAN_OWNERS";
        kind.ItemsSource = UrbanKinds.All.Select(o => o.Label).ToList();
        kind.SelectedIndex = 0;
        consent.ItemsSource = new[]
        {
            Texts.Pick("Com ciência", "Aware"),
            Texts.Pick("Sem ciência", "Not aware")
        };
        consent.SelectedIndex = 0;
        sideGrid.ItemsSource = rows;
        sideGrid.SelectionChanged += Idx;
        kind.SelectionChanged += Owner;
        // Sets the enabled state of the registration, address and awareness fields for the first
        // kind before any side is loaded.
        Owner();

        Button clear = new()
        {
            Name = "UrbanClearSide",
            Content = Texts.Pick("Desmarcar divisa em branco", "Unmark blank side"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        ToolTip.SetTip(clear, Texts.Pick("O lado em branco vira Outro e some da divisa; o endereço num lado publicado se perde. Sem modelo a responder, o memorial parado é o aberto. Nada é criado na planta.", "A blank side becomes Other and leaves the boundary; a printed address is lost. With no model to answer, the blocked memorial is the open one. Nothing is created in the plan."));
        clear.Click += Other;
        Button complete = new()
        {
            Name = "UrbanCompleteBook",
            Content = Texts.Pick("Preencher em branco como outros", "Fill blanks as other"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        ToolTip.SetTip(complete, Texts.Pick("Preenche os lados sem confrontante com 'outros', do jeito que a legislação nacional de REURB aceita; o editor passa a dizer 'preenchido automaticamente'. Sem refazer o mapeamento nem tocar na planta.", "Fills the sides without an owner with 'others', the way Brazilian REURB rules accept; the editor then says 'filled automatically'. Without remapping or touching the plan."));
        complete.Click += Complete;
        TextBlock note = new()
        {
            Name = "UrbanOwnerNote",
            Text = Texts.Pick("Só a natureza 'Outro' responde sozinha na autoridade ambiental ou do patrimônio. Confirme cada par na certidão de matrícula antes de gravar.", "Only the 'Other' kind answers alone at the environmental or heritage authority. Confirm every pair with the registry certificate before saving."),
            Classes = { "UiFieldHelp", "UiMuted" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        };
        Border sideFrame = new()
        {
            Name = Texts.CwT(),
            BorderThickness = new Thickness(1),
            Child = sideGrid
        };
        sideFrame.Bind(Border.BorderBrushProperty, sideFrame.GetResourceObservable(AppTokens.BrushBorder));
        sideFrame.Bind(Border.BackgroundProperty, sideFrame.GetResourceObservable(AppTokens.BrushControl));
        FieldGrid fields = new(2, false, Labels)
        {
            RowSpacing = 4
        };
        fields.Add(Texts.Bw(), kind, null, null, false);
        fields.Add(Texts.ED(), name, null, null, true);
        fields.Add(Texts.FI(), registration, null, null, false);
        fields.Add(Texts.bhz(), address, null, null, true);
        fields.Add(Texts.Pick("Ciência", "Awareness"), consent, null, null, false);
        StackPanel actions = new()
        {
            Spacing = 2,
            Classes = { Texts.afL() },
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { complete, clear }
                },
                status
            }
        };
        fields.Add(string.Empty, actions, null, null, true);
        SectionHeader form = new(Texts.CwU(), Texts.bN(), Texts.Pick("Leitura e datas opcionais no assistente da REURB.", "Reading and optional dates in the REURB assistant."), null, fields, true)
        { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel left = new()
        {
            Name = "UrbanOwnerLeft",
            Margin = new Thickness(10, 10, 5, 10)
        };
        DockPanel.SetDock(note, Dock.Top);
        left.Children.Add(note);
        DockPanel.SetDock(sideFrame, Dock.Top);
        left.Children.Add(sideFrame);
        left.Children.Add(new ScrollViewer
        {
            Name = "UrbanOwnerFormScroll",
            Content = form,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        canvas = new Border
        {
            Name = "UrbanOwnerCanvas",
            BorderThickness = new Thickness(1),
            Margin = new Thickness(5, 10, 10, 10),
            Child = preview,
            MinWidth = 280,
            MinHeight = 220
        };
        canvas.Bind(Border.BorderBrushProperty, canvas.GetResourceObservable(AppTokens.BrushBorder));
        canvas.Bind(Border.BackgroundProperty, canvas.GetResourceObservable(AppTokens.BrushControl));
        canvas.PropertyChanged += Left;
        Grid main = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(12, GridUnitType.Star) { MinWidth = 480, MaxWidth = 600 },
                new ColumnDefinition(10, GridUnitType.Star) { MinWidth = 300 }
            },
            Children = { left, canvas }
        };
        Grid.SetColumn(canvas, 1);
        footer = new DialogFooter(Texts.nz(), Texts.qM(), 88, true);
        footer.Ok.Name = "UrbanOwnerOk";
        footer.Ok.Click += Ok;
        footer.Cancel.Click += Cancel;
        DockPanel.SetDock(footer, Dock.Bottom);
        Content = new DockPanel { Children = { footer, main } };
        ActualThemeVariantChanged += Upd;
        Opened += Load;
        // This first draw runs before the window has a size, so Draw uses its fallback size. The
        // Opened and Bounds handlers redraw once the real size is known.
        Reload();
    }

    public UrbanProperty Data => data;
    public DialogFooter Footer => footer;

    /// <summary>
    /// Picks the first polyline whose app data under UrbanStore.Record contains Data.Id as an
    /// ordinal substring. Enumerable.First throws InvalidOperationException when no polyline
    /// matches, so every caller needs the lot's polyline to exist.
    /// </summary>
    private Polyline First()
        => doc.ModelSpace.Entities.OfType<Polyline>()
            .First(p => p.GetAppData(UrbanStore.Record)?.Contains(Data.Id, StringComparison.Ordinal) == true);

    /// <summary>
    /// Rebuilds everything from the document: the outline, the side list, the rows, the form, the
    /// preview and the status line.
    /// </summary>
    private void Reload()
    {
        Polyline item = First();
        outline = LotOutline.FromPolyline(item, 0.01);
        sides = UrbanBook.Sides(doc, new UrbanItem(item, Data));
        // Clearing and refilling rows changes the selection. The flag stops those changes from
        // reaching Write through Idx.
        loading = true;
        rows.Clear();
        foreach (ReurbSide side in sides) rows.Add(new Row(side.Index, side.Name, side.Neighbor.Length > 0 ? side.Neighbor : Texts.Pick("sem confrontante ainda", "not answered yet")));
        // Clamps only the list selection, for example 5 with three rows gives 2 and an empty list
        // gives 0. The selected field keeps its old value, so Load returns early if that value is
        // out of range.
        sideGrid.SelectedIndex = Math.Clamp(selected, 0, Math.Max(0, rows.Count - 1));
        loading = false;
        Load();
        Draw();
        int gaps = UrbanBook.Missing(sides);
        // The status is replaced only when it is empty or holds one of the progress messages set
        // here or in Complete. Any other text stays. The count then picks a message: 0 gives
        // ready, 1 gives the singular text and 3 gives the missing-count text with 3 in it.
        if (status.Text is null || status.Text == Texts.Md() || status.Text.StartsWith(Texts.Pick("Preenchi", "Filled"), StringComparison.Ordinal) || status.Text.StartsWith(Texts.Pick("Todos", "All"), StringComparison.Ordinal) || status.Text.StartsWith(Texts.Pick("Registro ", "Record "), StringComparison.Ordinal) || status.Text.StartsWith(Texts.YC(), StringComparison.Ordinal))
            status.Text = gaps == 0
                ? Texts.Pick("Todos os lados têm confrontante: já pode registrar.", "All sides have an owner: ready to register.")
                : gaps == 1
                    ? Texts.Cwx()
                    : Texts.Pick("Faltam ", "") + gaps + Texts.aSl();
    }

    /// <summary>
    /// Fills the form from Data for the selected side. Links are keyed by the side index as an
    /// invariant-culture string, so side 3 looks up "3".
    /// </summary>
    private void Load()
    {
        if (selected < 0 || selected >= sides.Count) return;
        loading = true;
        string key = selected.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ReurbConfrontant? owner = null;
        string awareness = Texts.Pick("Sem ciência", "Not aware");
        if (Data.Links.TryGetValue(key, out UrbanSideLink value))
        {
            // A link whose Id has no entry in Book leaves owner null, so the form shows blank
            // fields with the default kind.
            owner = Data.Book.FirstOrDefault(o => o.Id == value.Id);
            awareness = value.Consent;
        }
        // With no owner, the kind falls back to the NatNao key. If UrbanKinds has no entry with
        // that key, FindIndex returns -1 and Math.Max turns it into the first kind.
        string nature = owner?.Kind ?? SituacaoNaoRegular.NatNao;
        kind.SelectedIndex = Math.Max(0, UrbanKinds.All.ToList().FindIndex(o => o.Key == nature));
        name.Text = owner?.Name ?? string.Empty;
        registration.Text = owner?.Registration ?? string.Empty;
        address.Text = owner?.Address ?? string.Empty;
        // Load and Write share one mapping: index 0 stands for the aware text. Change both
        // together, or reopening a side will flip its stored awareness.
        consent.SelectedIndex = awareness == Texts.Pick("Com ciência", "Aware") ? 0 : 1;
        // Applies the kind-dependent enabling again. This can force awareness to index 0 when the
        // kind is Other.
        Owner();
        loading = false;
    }

    /// <summary>
    /// Saves the form into Data for the selected side, then refreshes that side's row. It does
    /// nothing while loading or when selected is out of range.
    /// </summary>
    private void Write()
    {
        if (loading || selected < 0 || selected >= sides.Count) return;
        string text = name.Text?.Trim() ?? string.Empty;
        // A name that is blank after trimming clears the side rather than storing an empty owner.
        // If ClearSide returns false, the row is left unrefreshed.
        if (text.Length == 0)
        {
            if (!UrbanBook.ClearSide(Data, selected)) return;
        }
        else
        {
            // A kind selection of -1 maps to the first kind.
            string target = UrbanKinds.All[Math.Max(0, kind.SelectedIndex)].Key;
            UrbanBook.SetSide(Data, selected, target, text, registration.Text ?? string.Empty, address.Text ?? string.Empty, consent.SelectedIndex == 0
                ? Texts.Pick("Com ciência", "Aware")
                : Texts.Pick("Sem ciência", "Not aware"));
        }
        // Recomputes the sides from the document and the updated Data, so the row below shows the
        // neighbour just written.
        sides = UrbanBook.Sides(doc, new UrbanItem(First(), Data));
        if (selected < rows.Count)
        {
            // Swapping the item can move the list's selection. The saved index is restored with
            // loading set, so Idx does not run Write again during this call.
            int index = sideGrid.SelectedIndex;
            loading = true;
            rows[selected] = new Row(selected, sides[selected].Name, sides[selected].Neighbor.Length > 0 ? sides[selected].Neighbor : Texts.Pick("sem confrontante ainda", "not answered yet"));
            sideGrid.SelectedIndex = index;
            loading = false;
        }
    }

    /// <summary>
    /// Blanks the form so that Write sees an empty name and clears the side. Load then shows
    /// whatever Data keeps for that side. Unlike Reload, this always replaces the status text.
    /// </summary>
    public void ClearSelected()
    {
        // The flag only marks these assignments as code-driven. The blank name is what Write acts
        // on.
        loading = true;
        name.Text = string.Empty;
        registration.Text = string.Empty;
        address.Text = string.Empty;
        loading = false;
        Write();
        Load();
        Draw();
        int missing = UrbanBook.Missing(sides);
        status.Text = missing == 0 ? Texts.Pick("Todos os lados têm confrontante: já pode registrar.", "All sides have an owner: ready to register.") : missing == 1 ? Texts.Cwx() : Texts.Pick("Faltam ", "") + missing + Texts.aSl();
    }

    /// <summary>
    /// The Other kind needs no registration, address or awareness, so those fields are disabled and
    /// awareness is fixed at index 0.
    /// </summary>
    private void Owner()
    {
        bool office = UrbanKinds.All[Math.Max(0, kind.SelectedIndex)].Key == SituacaoNaoRegular.NatOutro;
        registration.IsEnabled = address.IsEnabled = consent.IsEnabled = !office;
        if (office) consent.SelectedIndex = 0;
        ToolTip.SetTip(consent, office ? Texts.Pick("Vale para natureza pessoa ou empresa; com natureza Outro fica como está.", "Only for person or company natures; kept as is with the Other nature.") : Texts.Pick("Informação para a Defensoria e o cartório na notificação da notícia da REURB.", "Information for the Public Defender and registry office in the REURB notice's notification."));
    }

    /// <summary>
    /// Renders the preview as PNG bytes and replaces the displayed bitmap with them.
    /// </summary>
    private void Draw()
    {
        if (outline is null) return;
        Size content = canvas.Bounds.Size.Deflate(canvas.BorderThickness);
        // Before layout, or when the canvas is tiny, either side under 40 makes the drawing use
        // 440 by 520 instead.
        if (content.Width < 40 || content.Height < 40) content = new Size(440, 520);
        HashSet<int> highlight = [selected];
        // Passing the render scaling lets the PNG match the screen's pixel density. Without a top
        // level it falls back to 1.
        float scale = (float)(TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);
        byte[] png = ReurbConfrontantPreview.Png(ReurbContext.Of(doc), sides, outline, highlight, (float)content.Width, (float)content.Height, Theme(), null, scale);
        using MemoryStream memory = new(png);
        // Disposes the previous bitmap so that each redraw frees the one it replaces.
        bitmap?.Dispose();
        bitmap = new Bitmap(memory);
        preview.Source = bitmap;
    }

    /// <summary>
    /// Builds the preview colours from the app's resources for the current theme variant. The dark
    /// flag comes from the same variant.
    /// </summary>
    private ReurbPreviewTheme Theme()
    {
        ReurbPreviewTheme defaults = ReurbConfrontantPreview.LightTheme;
        return new ReurbPreviewTheme(
            Brush(AppTokens.ColorBackground, defaults.Paper),
            Brush(AppTokens.ColorPrimaryText, defaults.Ink),
            Brush(AppTokens.ColorMutedText, defaults.Dim),
            Brush(AppTokens.ColorDanger, defaults.Warn),
            JalteTia.App.Services.AppThemes.IsDark(ActualThemeVariant));

        SkiaSharp.SKColor Brush(string key, SkiaSharp.SKColor fallback)
        {
            // A missing resource, or one that is not a Color, falls back to the matching
            // light-theme default.
            if (!this.TryFindResource(key, ActualThemeVariant, out object? value) || value is not Color color)
                return fallback;
            return new SkiaSharp.SKColor(color.R, color.G, color.B, color.A);
        }
    }

    private sealed record Row(int Index, string Name, string Neighbor)
    {
        /// <summary>
        /// Combines the side name and its neighbour into the text of the row.
        /// </summary>
        public override string ToString() => Name + Texts.aFP() + Neighbor;
    }
    // Evento do ListBox: anterior sai, atual entra.

    private void Idx(object? sender, SelectionChangedEventArgs e)
    {
        // A negative index, as when the selection is cleared, is ignored. In that case nothing is
        // saved and selected keeps the side it had.
        if (loading || sideGrid.SelectedIndex < 0) return;
        // The order matters. Write runs while selected still points at the side being left, so its
        // edits are saved before the form loads the new side.
        Write();
        selected = sideGrid.SelectedIndex;
        Load();
        Draw();
    }

    private void Owner(object? sender, SelectionChangedEventArgs e) => Owner();
    private void Other(object? sender, RoutedEventArgs e) => ClearSelected();

    /// <summary>
    /// Saves the open side first so that Complete sees its edits. Reload then rebuilds the rows
    /// from the completed data.
    /// </summary>
    private void Complete(object? sender, RoutedEventArgs e)
    {
        Write();
        UrbanItem item = new(First(), Data);
        int left = UrbanBook.Complete(doc, item);
        Reload();
        // The count returned by Complete drives this message and replaces the one Reload just set.
        // For example 0 gives ready, 1 gives the singular text and 4 gives the record text with 4.
        status.Text = left == 0
            ? Texts.Pick("Preenchi os lados livres com o nome 'outros': já pode registrar.", "Filled the free sides with the name 'others': ready to register.")
            : left == 1
                ? Texts.CXB()
                : Texts.Pick("Registro ", "Record ") + left + Texts.aSl();
    }

    private void Left(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Redraws only when the canvas bounds change, so the PNG follows the panel size.
        if (e.Property == BoundsProperty) Draw();
    }

    private void Ok(object? sender, RoutedEventArgs e)
    {
        // Edits are otherwise saved only when the side changes, so this Write keeps what is typed
        // in the open side before closing with true.
        Write();
        Close(true);
    }

    private void Cancel(object? sender, RoutedEventArgs e) => Close(false);
    /// <summary>
    /// Redraws with colours from the new theme variant.
    /// </summary>
    private void Upd(object? sender, EventArgs e) => Draw();

    /// <summary>
    /// Redraws once the window is open and the canvas has its real size.
    /// </summary>
    private void Load(object? sender, EventArgs e) => Draw();
}
