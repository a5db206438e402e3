/*
 * A dialog that lets the user assign the confrontant of each side of a REURB nucleus outline,
 * working on a copy of the nucleus. Render rebuilds everything from the document context and the
 * copy: the perimeter, the stretch list, the options in both combos, the texts and the preview.
 * Actions that change the nucleus (apply, confirm, remaining for all) edit the copy, clear Chosen
 * and call Render. Selection-only actions update Chosen and Anchor, then call RefreshSelection,
 * UpdateSelection and RenderPreview. The Syncing flag keeps list and combo events raised by code
 * from feeding back into Chosen. On close, Result, WantsNew, ChosenSides and Nucleus tell the
 * caller what to do next.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

namespace JalteTia.App.Dialogs;

/// <summary>Diálogo do contorno REURB: pré-visualização do perímetro, trechos lidos no desenho com o anterior inferido, medidas livres e a escolha do anterior de cada lado.</summary>
public sealed class ReurbContourWindow : UmbrellaWindow
{
    /// <summary>
    /// Public lower bounds on the window size, copied into MinWidth and MinHeight in the
    /// constructor.
    /// </summary>
    public const double MinimumWidth = 820, MinimumHeight = 520;
    /// <summary>
    /// Source of every ReurbContext, which the Context property builds again on each access.
    /// </summary>
    private readonly Document Doc;
    /// <summary>
    /// The copy made in the constructor; all edits from this window go here, and the Nucleus
    /// property hands it back to the caller.
    /// </summary>
    private readonly ReurbNucleus Nuc;
    /// <summary>
    /// Rows bound to StretchList, rebuilt from Stretches0 on each Render and kept in the same
    /// order.
    /// </summary>
    private readonly ObservableCollection<StretchRow> Stretches = new();
    /// <summary>
    /// Multiple selection lets several stretches be picked at once; OnStretchSelectionChanged joins
    /// their sides into Chosen.
    /// </summary>
    private readonly ListBox StretchList = new()
    {
        Name = "StretchList", SelectionMode = SelectionMode.Multiple, Background = Brushes.Transparent,
        MinHeight = 76, MaxHeight = 190,
    };
    /// <summary>
    /// Top hint whose text Render sets from the number and total length of free sides.
    /// </summary>
    private readonly TextBlock Hint = new()
    {
        Name = "Hint", Classes = { "helper", "muted" }, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8),
    };
    /// <summary>
    /// Its text, tooltip and enabled state come from Render, from the number of stretches that
    /// carry a suggestion.
    /// </summary>
    private readonly Button ConfirmAllButton = new()
    {
        Name = "ConfirmAllButton", Classes = { "tertiary" }, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 6, 0, 0),
    };
    private readonly TextBlock FreeInfo = new() { Name = "FreeInfo", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox WhoCombo = new() { Name = "WhoCombo", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Button ApplyButton = new() { Name = "ApplyButton", Content = "Aplicar", MinWidth = 88 };
    private readonly Button ChooseFreeButton = new() { Name = "ChooseFreeButton", Content = "Escolher os livres", Classes = { "tertiary" }, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Button SetButton = new() { Name = "SetButton", Content = "Definir", Classes = { "tertiary" }, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox WhichCombo = new() { Name = "WhichCombo", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Button RemainingButton = new() { Name = "RemainingButton", HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock Note = new() { Name = "Note", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button RemainingForAllButton = new() { Name = "RemainingForAllButton", Content = "Confirmar", Classes = { "tertiary" }, MinWidth = 88 };
    private readonly Button BackButton = new() { Name = "BackButton", Content = "Voltar", MinWidth = 88 };
    private readonly TextBlock Status = new()
    {
        Name = "Status", Classes = { "solution", "muted" }, TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0),
    };
    /// <summary>
    /// Starts hidden; ShowRemainingCard shows either this card or KeepPanel, never both.
    /// </summary>
    private readonly Border RemainingCard = new()
    {
        Name = "RemainingCard", Padding = new(10, 8), CornerRadius = new(4), IsVisible = false,
    };
    /// <summary>
    /// Assigned in the constructor because it wraps the KeepForm grid built there.
    /// </summary>
    private readonly StackPanel KeepPanel;
    /// <summary>
    /// NaN width and height leave the size to layout; RenderPreview reads the resulting bounds to
    /// size the raster.
    /// </summary>
    private readonly PreviewPane PreviewHost = new("Pré-visualização", 420, 360)
    {
        HoverZoom = false, Width = double.NaN, Height = double.NaN, MinWidth = 260, MinHeight = 220,
    };
    /// <summary>
    /// Indexes into Perimeter of the sides the user has picked; Render drops any index outside
    /// 0..Count-1.
    /// </summary>
    private readonly HashSet<int> Chosen = [];
    /// <summary>
    /// Parallel to the WhoCombo items: combo index i is Options[i], which ApplyToChosen relies on.
    /// </summary>
    private List<Option> Options = [];
    /// <summary>
    /// Stretches as returned by ReurbContour, in the same order as the rows; ConfirmStretch indexes
    /// into this list.
    /// </summary>
    private List<ReurbStretch> Stretches0 = [];
    /// <summary>
    /// Perimeter sides of the working nucleus, read again by both Render and RenderPreview so
    /// hit-testing and tooltips use current data.
    /// </summary>
    private List<ReurbSide> Perimeter = [];
    /// <summary>
    /// Null until the first Render; OnBoundsChanged checks it so no preview is drawn before the
    /// outline is known.
    /// </summary>
    private LotOutline? Outline;
    /// <summary>
    /// First side of a two-click range; cleared by Shift-clicks, by finishing a range and by every
    /// selection made any other way.
    /// </summary>
    private int? Anchor;
    /// <summary>
    /// True while code sets list selection or combo items, so OnStretchSelectionChanged and
    /// OnWhichChanged ignore those events.
    /// </summary>
    private bool Syncing;
    /// <summary>
    /// Current preview image, kept so it can be disposed when the next one replaces it.
    /// </summary>
    private Avalonia.Media.Imaging.Bitmap? PreviewBitmap;
    /// <summary>Rodapé do diálogo, com os botões de gravar e cancelar.</summary>
    public DialogFooter Footer { get; }
    /// <summary>True quando o diálogo foi fechado para gravar.</summary>
    public bool Result { get; private set; }
    /// <summary>True quando o diálogo fechou para definir no desenho o anterior dos lados escolhidos.</summary>
    public bool WantsNew { get; private set; }
    /// <summary>Cópia do núcleo, com os anteriores aplicados neste diálogo.</summary>
    public ReurbNucleus Nucleus => Nuc;
    /// <summary>Lados escolhidos, pelo índice do perímetro, ordenados.</summary>
    public IReadOnlyList<int> ChosenSides => [.. Chosen.Order()];
    /// <summary>Textos da lista de trechos, em ordem.</summary>
    public IReadOnlyList<string> StretchTexts => [.. Stretches.Select(static s => s.Stretch.Text)];
    /// <summary>Lados do perímetro ainda sem anterior.</summary>
    public int FreeCount => Perimeter.Count(ReurbMissing.IsMissing);
    /// <summary>Texto do botão de aplicar aos lados restantes.</summary>
    public string RemainingButtonText => RemainingButton.Content as string ?? string.Empty;
    /// <summary>Pergunta do cartão do restante, vazia quando o cartão está escondido.</summary>
    public string RemainingQuestion => !RemainingCard.IsVisible ? string.Empty : Note.Text ?? string.Empty;
    /// <summary>Opções do seletor de anterior, em ordem.</summary>
    public IReadOnlyList<string> WhoOptions => [.. Options.Select(static o => o.Label)];
    /// <summary>
    /// Built again on every access, so methods read it once into a local.
    /// </summary>
    private ReurbContext Context => ReurbContext.Of(Doc);

    /// <summary>
    /// Out-of-range indexes in chosen are kept at first and dropped by the Render call at the end;
    /// that Render throws InvalidOperationException when the document has no nucleus outline.
    /// </summary>
    public ReurbContourWindow(Document doc, ReurbNucleus nucleus, IEnumerable<int>? chosen = null)
    {
        Doc = doc;
        // Edits go to the clone, so closing with Cancel leaves the passed nucleus untouched by
        // this window.
        Nuc = nucleus.Clone();
        if (chosen is not null)
        {
            foreach (int i in chosen) Chosen.Add(i);
        }
        Title = "Anteriores em contorno";
        CanResize = true;
        Width = 980;
        Height = 620;
        MinWidth = MinimumWidth;
        MinHeight = MinimumHeight;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        HelpCommand = "REURB";

        StretchList.ItemsSource = Stretches;
        // The method group binds to the two-argument overload below, the form the template takes.
        StretchList.ItemTemplate = new FuncDataTemplate<StretchRow>(BuildStretchRow);
        StretchList.SelectionChanged += OnStretchSelectionChanged;
        ConfirmAllButton.Click += OnConfirmAll;
        ApplyButton.Click += OnApply;
        ChooseFreeButton.Click += OnChooseAllFree;
        SetButton.Click += OnPickOnDrawing;
        ToolTip.SetTip(SetButton, "Fecha a janela e volta ao desenho para definir o anterior dos lados escolhidos.");
        ToolTip.SetTip(ChooseFreeButton, "Escolhe de uma vez todos os lados livres do contorno.");
        ToolTip.SetTip(ApplyButton, "Aplica o item escolhido à seleção atual de lados.");
        RemainingButton.Click += OnAskRemainingForAll;
        RemainingForAllButton.Click += OnRemainingForAll;
        BackButton.Click += OnBack;
        WhichCombo.SelectionChanged += OnWhichChanged;

        Border ListFrame = new()
        {
            Name = "StretchFrame", BorderThickness = new(1),
            Child = StretchList,
        };
        // Bound to theme resources rather than fixed brushes, so the frame follows light and dark
        // themes.
        ListFrame.Bind(Border.BorderBrushProperty, ListFrame.GetResourceObservable("AppBorderBrush"));
        ListFrame.Bind(Border.BackgroundProperty, ListFrame.GetResourceObservable("AppControlBackground"));

        Grid WhoRow = new() { ColumnDefinitions = new("*,Auto") };
        WhoRow.Children.Add(WhoCombo);
        WhoRow.Children.Add(ApplyButton);
        Grid.SetColumn(ApplyButton, 1);
        ApplyButton.Margin = new(6, 0, 0, 0);
        ChooseFreeButton.Margin = new(0, 0, 16, 0);
        WrapPanel WholeRow = new() { Orientation = Orientation.Horizontal };
        WholeRow.Children.Add(ChooseFreeButton);
        WholeRow.Children.Add(SetButton);
        StackPanel Apply = new() { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 6, 0, 0) };
        Apply.Children.Add(BackButton);
        Apply.Children.Add(RemainingForAllButton);

        // The card holds the question text and the Voltar/Confirmar buttons; Voltar only hides it
        // again.
        RemainingCard.Child = new StackPanel { Children = { Note, Apply } };
        RemainingCard.Bind(Border.BackgroundProperty, RemainingCard.GetResourceObservable("AppControlBackground"));

        FieldGrid WhoForm = new(2, false, 110) { RowSpacing = 4 };
        WhoForm.Add("O que é este lado", WhoRow, null, null, true);
        WhoForm.Add(string.Empty, WholeRow, null, null, true);

        FieldGrid KeepForm = new(2, false, 110) { RowSpacing = 4 };
        WhichCombo.Width = 300;
        KeepForm.Add("Manter como está", WhichCombo, null, null, false);
        KeepForm.Add(string.Empty, RemainingButton, null, null, true);
        KeepPanel = new() { Children = { KeepForm } };

        StackPanel Panel = new() { Name = "Panel", Margin = new(10, 10, 5, 10), Spacing = 6 };
        Panel.Children.Add(Hint);
        Panel.Children.Add(new SectionHeader("Contorno", "Anteriores nesta folha", "Trechos lidos no desenho, com o anterior inferido quando houver.", null, new StackPanel { Children = { ListFrame, ConfirmAllButton } }, true));
        Panel.Children.Add(new SectionHeader("Contorno", "Medidas sem anterior", "Lados do contorno ainda sem anterior.", null, new StackPanel { Spacing = 6, Children = { FreeInfo, WhoForm } }, true));
        Panel.Children.Add(new SectionHeader("Contorno", "Restantes depois da divisa", "O que vale para os lados que sobram.", null, new StackPanel { Spacing = 6, Children = { KeepPanel, RemainingCard } }, true));
        Panel.Children.Add(Status);

        PreviewHost.Bind(Border.BackgroundProperty, PreviewHost.GetResourceObservable("AppControlBackground"));
        // Pointer events go on the overlay, whose coordinates HitSide maps into the image.
        PreviewHost.Overlay.PointerPressed += OnPreviewPressed;
        PreviewHost.Overlay.PointerMoved += OnPreviewMoved;
        PreviewHost.Overlay.PointerExited += OnPreviewLeft;
        // PropertyChanged fires for every property, and OnBoundsChanged filters it to Bounds.
        PreviewHost.PropertyChanged += OnBoundsChanged;
        ActualThemeVariantChanged += OnThemeChanged;

        TextBlock PreviewTitle = new()
        {
            Name = "PreviewTitle", Text = "Desenho da folha", Classes = { "helper", "muted" },
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0),
        };
        DockPanel PreviewPanel = new()
        {
            Name = "PreviewPanel", Margin = new(5, 10, 10, 10),
        };
        DockPanel.SetDock(PreviewTitle, Dock.Bottom);
        PreviewPanel.Children.Add(PreviewTitle);
        PreviewPanel.Children.Add(PreviewHost);

        Grid Split = new() { Name = "SplitGrid" };
        // Star weights 14:10 split the width, with the form column held between 440 and 560
        // pixels.
        Split.ColumnDefinitions = new()
        {
            new ColumnDefinition(14, GridUnitType.Star) { MinWidth = 440, MaxWidth = 560 },
            new ColumnDefinition(10, GridUnitType.Star) { MinWidth = 300 },
        };
        Split.Children.Add(new ScrollViewer { Name = "PanelScroll", Content = Panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        Split.Children.Add(PreviewPanel);
        Grid.SetColumn(PreviewPanel, 1);

        Footer = new DialogFooter("Salvar", "Cancelar", 88, true);
        Footer.Ok.Click += OnAccept;
        Footer.Cancel.Click += OnCancel;
        DockPanel Body = new() { Name = "Body" };
        DockPanel.SetDock(Footer, Dock.Bottom);
        Body.Children.Add(Footer);
        Body.Children.Add(Split);
        Content = Body;
        // Fills every control once the tree exists; it must come after KeepPanel and the buttons
        // are built, since it writes to them.
        Render();
    }

    /// <summary>Recalcula o perímetro, os trechos, as opções e a pré-visualização; os lados escolhidos que ainda existem são mantidos.</summary>
    private void Render()
    {
        ReurbContext Context = this.Context;
        // The dialog cannot work without an outline, because both the preview and hit-testing draw
        // from it.
        Outline = Context.NucleusOutline ?? throw new InvalidOperationException("sem núcleo");
        Perimeter = [.. ReurbConfrontantBook.PerimeterOf(Context, Nuc)];
        Stretches0 = ReurbContour.Stretches(Context, Nuc);
        // For example, if the perimeter shrinks from 8 to 6 sides, indexes 6 and 7 are removed
        // here before anything uses them.
        Chosen.RemoveWhere(i => i < 0 || i >= Perimeter.Count);
        // Without this flag, the SelectedItems.Add calls below would raise
        // OnStretchSelectionChanged, which would replace Chosen with only the union of the listed
        // rows.
        Syncing = true;
        Stretches.Clear();
        foreach (ReurbStretch S in Stretches0) Stretches.Add(new StretchRow(S));
        // A row is selected only when all its sides are chosen: with Chosen {2,3}, a stretch with
        // sides {2,3} is selected, but one with {3,4} is not.
        foreach (StretchRow Row in Stretches.Where(s => s.Stretch.Sides.All(Chosen.Contains)))
        {
            StretchList.SelectedItems?.Add(Row);
        }

        // Options come in three groups: one per registration (its office found by folded
        // comparison, or empty), then book entries, then stretch suggestions. The last two groups
        // skip anything Same already lists.
        List<string> Who = ReurbContour.Registrations(Context, Nuc);
        List<Option> Options = [];
        foreach (string Registration in Who)
        {
            ReurbConfrontant Kind = ReurbContour.Remaining(Registration, Context.Registrations.FirstOrDefault(D => ReurbLists.Fold(D.Data.Registration) == ReurbLists.Fold(Registration))?.Data.Office ?? string.Empty);
            Options.Add(new(Display(Kind.Display()), Kind));
        }
        foreach (ReurbConfrontant Known in Nuc.Book.Where(K => !Options.Any(O => Same(O.Confrontant, K))))
        {
            Options.Add(new(Display(Known.Display()), Known));
        }
        foreach (ReurbConfrontant Suggested in Stretches0.Select(static s => s.Suggestion).OfType<ReurbConfrontant>().Where(S => !Options.Any(O => Same(O.Confrontant, S))))
        {
            Options.Add(new(Display(Suggested.Display()), Suggested));
        }

        // Keeps the previous pick clamped to the new range; for example, index 5 with 3 options
        // becomes 2, and -1 becomes 0, so the first option is picked whenever any exist.
        int Kept = WhoCombo.SelectedIndex;
        this.Options = Options;
        WhoCombo.ItemsSource = Options.Select(static o => o.Label).ToList();
        WhoCombo.SelectedIndex = Options.Count == 0 ? -1 : Math.Clamp(Kept, 0, Options.Count - 1);
        WhoCombo.IsEnabled = Options.Count > 0;
        // Set while Syncing is true, so OnWhichChanged stays silent; UpdateKeep is called
        // explicitly below instead.
        int Which = WhichCombo.SelectedIndex;
        WhichCombo.ItemsSource = Who;
        WhichCombo.SelectedIndex = Who.Count == 0 ? -1 : Math.Clamp(Which, 0, Who.Count - 1);
        Syncing = false;

        List<int> Free = ReurbContour.Free(Context, Nuc);
        Hint.Text = Free.Count > 0
            ? $"Há {ReurbText.Count(Free.Count, "medida livre", "medidas livres", false)} ({LotGeometry.Meters(ReurbContour.Meters(Context, Free))}). Escolha o medidor ao lado de cada trecho e aplique;" + " cada lado pode assumir uma origem diferente."
            : "Todas as medidas do contorno têm medidor. Confira se cada testada bate com o desenho do órgão.";
        // Counts stretches with a suggestion; zero disables ConfirmAllButton.
        int Pending = Stretches0.Count(S => S.Suggestion is not null);
        ConfirmAllButton.Content = Pending == 0
            ? "Nenhum trecho inferido pelo banco"
            : "Confirmar " + ReurbText.Count(Pending, "trecho inferido", "trechos inferidos", false) + " de uma vez";
        ConfirmAllButton.IsEnabled = Pending > 0;
        ToolTip.SetTip(ConfirmAllButton, Pending == 0 ? "Nenhum trecho sem medidor está preenchido agora; a lista só lista o que é pergunta encontrada pela ficha de medidas." : "Confirma os trechos sem medidor preenchidos por solução com o texto inferido; os não preenchidos seguem para a ficha de medidas.");
        StretchList.IsVisible = Stretches.Count > 0;

        // Hides the remaining card after every rebuild, so a question asked before a change does
        // not stay open.
        UpdateKeep();
        ShowRemainingCard(false);
        UpdateSelection();
        // Also reloads Perimeter from the nucleus before drawing.
        RenderPreview();
    }

    /// <summary>Compara dois anteriores pelo tipo e pelos textos normalizados.</summary>
    private static bool Same(ReurbConfrontant A, ReurbConfrontant B) => A.Kind == B.Kind
        && ReurbLists.Fold(A.Name) == ReurbLists.Fold(B.Name)
        && ReurbLists.Fold(A.Registration) == ReurbLists.Fold(B.Registration)
        && ReurbLists.Fold(A.Agency) == ReurbLists.Fold(B.Agency)
        && ReurbLists.Fold(A.WaterName) == ReurbLists.Fold(B.WaterName);

    /// <summary>
    /// Uppercases only the first character with pt-BR rules and returns an empty string unchanged;
    /// for example, "lote 3" becomes "Lote 3".
    /// </summary>
    private static string Display(string Text) => Text.Length == 0 ? Text
        : char.ToUpper(Text[0], CultureInfo.GetCultureInfo("pt-BR")) + Text[1..];
    /// <summary>Atualiza o resumo dos lados escolhidos e a habilitação do botão Aplicar.</summary>
    private void UpdateSelection()
    {
        // ChosenSides gives the indexes sorted, for the count and the total in meters.
        ReurbContext Context = this.Context;
        IReadOnlyList<int> Chosen = ChosenSides;
        FreeInfo.Text = Chosen.Count == 0
            ? "Escolha na lista uma testada que tenha origens distintas pelo texto do desenho, ou nas duas faces do eixo da via do lado cujo medidor deseja definir; cada clique por cima também escolhe e preenche."
            : $"{ReurbText.Count(Chosen.Count, "divisa escolhida", "divisas escolhidas", false)}, {LotGeometry.Meters(ReurbContour.Meters(Context, Chosen))} no total";
        // The "solution" style applies only while nothing is chosen, when the text is guidance.
        FreeInfo.Classes.Set("solution", Chosen.Count == 0);
        // Applying needs both a side and an option, so an empty option list keeps the button off.
        ApplyButton.IsEnabled = Chosen.Count > 0 && Options.Count > 0;
    }

    /// <summary>Marca na lista os trechos cujos lados estão todos escolhidos, sem tratar isso como troca de seleção.</summary>
    private void RefreshSelection()
    {
        // Guards the Clear and Add calls below so the list handler does not overwrite Chosen.
        Syncing = true;
        StretchList.SelectedItems?.Clear();
        foreach (StretchRow Row in Stretches.Where(AllChosen))
        {
            StretchList.SelectedItems?.Add(Row);
        }
        Syncing = false;
    }

    /// <summary>
    /// All is true for an empty sequence, so a stretch with no sides counts as fully chosen.
    /// </summary>
    private bool AllChosen(StretchRow row) => row.Stretch.Sides.All(Chosen.Contains);

    /// <summary>Atualiza o botão dos lados restantes e a habilitação do seletor de matrícula.</summary>
    private void UpdateKeep()
    {
        ReurbContext Context = this.Context;
        List<int> Free = ReurbContour.Free(Context, Nuc);
        // The remaining-sides actions need a registration picked in WhichCombo.
        bool Enabled = WhichCombo.SelectedIndex >= 0;
        RemainingButton.Content = Free.Count == 0 ? "Nenhum lado livre"
            : $"Aplicar aos restantes: {ReurbText.Sides(Free.Count)} ({LotGeometry.Meters(ReurbContour.Meters(Context, Free))})";
        // Needs at least one free side as well as a registration.
        RemainingButton.IsEnabled = Free.Count > 0 & Enabled;
        ToolTip.SetTip(RemainingButton, Enabled ? "Aplica o medidor escolhido ao lado selecionado e aos lados restantes seguidos pelo vínculo." : "Escolha o que vale para os lados restantes.");
        WhichCombo.IsEnabled = Enabled;
    }

    /// <summary>Alterna entre o cartão do restante e o painel de manutenção.</summary>
    private void ShowRemainingCard(bool show)
    {
        RemainingCard.IsVisible = show;
        KeepPanel.IsVisible = !show;
    }

    /// <summary>Abre o cartão do restante com a pergunta e escolhe os lados livres.</summary>
    private void OnRemainingAnswer()
    {
        // Only prepares the question and the selection; nothing is applied until RemainingForAll
        // runs from the card's Confirmar button.
        ReurbContext Context = this.Context;
        List<int> Free = ReurbContour.Free(Context, Nuc);
        // Returns with no message when no side is free or no registration is picked.
        if (Free.Count == 0 || WhichCombo.SelectedItem is not string Which) return;
        // The preview text uses the fixed office word "cartório", while RemainingForAll looks up
        // the real office in the registrations.
        Note.Text = $"{ReurbText.Count(Free.Count, "lado livre", "lados livres", false)} ({LotGeometry.Meters(ReurbContour.Meters(Context, Free))}) no total. {ReurbText.Word(Free.Count, "O restante fica", "Os restantes ficam")} como {ReurbContour.Remaining(Which, "cartório").Display()}.";
        // Replaces the user's selection with the free sides, so the preview highlights what the
        // answer will cover.
        Chosen.Clear();
        Chosen.UnionWith(Free);
        RefreshSelection();
        UpdateSelection();
        RenderPreview();
        ShowRemainingCard(true);
    }

    /// <summary>Aplica o anterior da matrícula escolhida a todos os lados livres.</summary>
    public void RemainingForAll()
    {
        // Applies to all currently free sides and not to Chosen, whatever the user picked before.
        ReurbContext Context = this.Context;
        List<int> Free = ReurbContour.Free(Context, Nuc);
        if (Free.Count == 0 || WhichCombo.SelectedItem is not string Which) return;
        // Office of the first registration whose folded number matches, or empty when none does.
        string Office = Context.Registrations.FirstOrDefault(D => ReurbLists.Fold(D.Data.Registration) == ReurbLists.Fold(Which))?.Data.Office ?? string.Empty;
        int Applied = ReurbContour.Apply(Nuc, Free, ReurbContour.Remaining(Which, Office));
        Chosen.Clear();
        // The status is set after Render, so the message survives the rebuild.
        Render();
        Status.Text = ReurbText.Done(Applied, "lado seguido pelo vínculo", "lados seguidos pelo vínculo") + " em " + Which + ".";
    }

    /// <summary>Abre o cartão do restante para os lados livres.</summary>
    public void AskRemainingForAll() => OnRemainingAnswer();
    /// <summary>Confirma todos os trechos inferidos e atualiza a interface.</summary>
    public void ConfirmAll()
    {
        // Confirms over every stretch in Stretches0; the returned count drives the message below.
        int Done = ReurbContour.Confirm(Nuc, Stretches0);
        Chosen.Clear();
        Render();
        Status.Text = Done == 0
            ? "Todos os medidores já tinham confirmação."
            : ReurbText.Done(Done, "medidor confirmado", "medidores confirmados") + "; trechos sem inferência continuam na lista para definir aqui.";
    }

    /// <summary>Confirma o anterior inferido de um trecho e atualiza a interface.</summary>
    public void ConfirmStretch(int index)
    {
        // Ignores out-of-range indexes and stretches with no suggestion, including -1 from a
        // failed lookup in the row's button.
        if (index < 0 || index >= Stretches0.Count || Stretches0[index].Suggestion is null) return;
        // Captured before Render replaces Stretches0, so the status line can still read its span
        // and suggestion.
        ReurbStretch S = Stretches0[index];
        ReurbContour.Confirm(Nuc, [S]);
        Chosen.Clear();
        Render();
        Status.Text = S.Span + " como " + S.Suggestion!.Display() + ".";
    }

    /// <summary>Escolhe todos os lados livres do contorno e atualiza a interface.</summary>
    public void ChooseAllFree()
    {
        Chosen.Clear();
        // Free is computed from the nucleus, so sides already assigned are never included.
        Chosen.UnionWith(ReurbContour.Free(Context, Nuc));
        Anchor = null;
        RefreshSelection();
        UpdateSelection();
        RenderPreview();
    }

    /// <summary>Seleciona medidas pelo intervalo informado e atualiza a interface.</summary>
    public void ChooseRange(int first, int last)
    {
        Chosen.Clear();
        // The span between the two indexes is left to ReurbContour.Range, which also gets the
        // perimeter size.
        Chosen.UnionWith(ReurbContour.Range(Perimeter.Count, first, last));
        Anchor = null;
        RefreshSelection();
        UpdateSelection();
        RenderPreview();
    }

    /// <summary>Aplica a origem escolhida às medidas selecionadas, atualiza a interface e exibe o resultado.</summary>
    public void ApplyToChosen(int? option = null)
    {
        // An explicit option overrides the combo, so code can apply an option without changing the
        // visible selection.
        int Index = option ?? WhoCombo.SelectedIndex;
        // Fails with a message naming what is missing: no chosen side first, then a bad option
        // index.
        if (Chosen.Count == 0 || Index < 0 || Index >= Options.Count)
        {
            Status.Text = Chosen.Count == 0 ? "Marque pelo menos uma medida livre no desenho ou clique no trecho e escolha quem a fez." : "Escolha a origem no seletor.";
            return;
        }
        Option Who = Options[Index];
        // Apply returns the number of sides it changed, which the status reports.
        int Applied = ReurbContour.Apply(Nuc, Chosen, Who.Confrontant);
        Chosen.Clear();
        Render();
        Status.Text = ReurbText.Done(Applied, "lado seguido pelo vínculo", "lados seguidos pelo vínculo") + " como " + Who.Confrontant.Display() + ".";
    }

    /// <summary>
    /// The size of the last rendered image, which HitSide uses so clicks map onto the same layout
    /// that was drawn.
    /// </summary>
    public Avalonia.Size PreviewSize { get; private set; } = new(520, 420);

    /// <summary>Redesenha a pré-visualização na resolução do painel.</summary>
    private void RenderPreview()
    {
        ReurbContext Context = this.Context;
        Perimeter = [.. ReurbConfrontantBook.PerimeterOf(Context, Nuc)];
        // The border is taken off the panel bounds so the image fits inside the frame.
        Avalonia.Size Size = PreviewHost.Bounds.Size.Deflate(PreviewHost.BorderThickness);
        // Before layout the bounds can be zero or tiny; anything under 40 pixels on either side
        // falls back to 520 by 420.
        if (Size.Width < 40 || Size.Height < 40) Size = new(520, 420);
        PreviewSize = Size;
        // The screen scale factor, or 1 when the window has no top level yet, so the PNG is drawn
        // at device resolution.
        float Scale = (float)(Avalonia.Controls.TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d);
        byte[] Raster = ReurbConfrontantPreview.Png(Context, Perimeter, Outline!, Chosen,
            (float)Size.Width, (float)Size.Height, PreviewThemeOf(), ReurbPreviewView.FitNorthUp, Scale);
        using MemoryStream Stream = new(Raster);
        // The old bitmap is disposed before a new one is made from the PNG bytes, so repeated
        // redraws on resize and theme change do not pile up images.
        PreviewBitmap?.Dispose();
        PreviewBitmap = new(Stream);
        PreviewHost.Source = PreviewBitmap;
    }

    /// <summary>Monta a paleta da pré-visualização a partir dos recursos do tema, caindo na clara para cada chave ausente.</summary>
    private JalteTia.Assistant.Engineering.Reurb.ReurbPreviewTheme PreviewThemeOf()
    {
        // Each theme key that is missing, or is not a Color, falls back to the matching
        // light-theme color.
        JalteTia.Assistant.Engineering.Reurb.ReurbPreviewTheme Light = ReurbConfrontantPreview.LightTheme;
        return new(
            ColorOf("AppModalBackground", Light.Paper),
            ColorOf("AppModalForeground", Light.Ink),
            ColorOf("AppModalBorderBrush", Light.Dim),
            ColorOf("AppDanger", Light.Warn),
            JalteTia.App.Services.AppThemes.IsDark(ActualThemeVariant));
    }

    private SkiaSharp.SKColor ColorOf(string Key, SkiaSharp.SKColor Fallback)
    {
        // Only a Color resource counts; a brush or any other value under the key returns the
        // fallback.
        if (!this.TryFindResource(Key, ActualThemeVariant, out object? Value) || Value is not Avalonia.Media.Color C) return Fallback;
        // Copies the channels across from the Avalonia color into SkiaSharp's red, green, blue,
        // alpha order.
        return new(C.R, C.G, C.B, C.A);
    }

    /// <summary>Devolve o lado sob o ponteiro na imagem desenhada, ou -1.</summary>
    private int HitSide(Avalonia.Point Pointer)
    {
        // A pointer outside the drawn image gives -1 straight away.
        if (PreviewHost.ToImage(Pointer) is not { } Image) return -1;
        return ReurbConfrontantPreview.Hit(Outline!, Perimeter, Image.X, Image.Y,
            (float)PreviewSize.Width, (float)PreviewSize.Height, null, ReurbPreviewView.FitNorthUp);
    }

    private void OnPreviewMoved(object? sender, PointerEventArgs e)
    {
        // Clears the tooltip both for a miss and for a stale index past the current perimeter.
        int Side = HitSide(e.GetPosition(PreviewHost.Overlay));
        if (Side < 0 || Side >= Perimeter.Count)
        {
            ToolTip.SetTip(PreviewHost.Overlay, null);
            return;
        }
        ReurbSide H = Perimeter[Side];
        // Side i runs from vertex i+1 to vertex (i+1) mod Count + 1; with 4 sides, side 3 reads
        // "vértice 4 ao vértice 1", closing the ring.
        ToolTip.SetTip(PreviewHost.Overlay, $"Medida {Side + 1}, do vértice {Side + 1} ao vértice {(Side + 1) % Perimeter.Count + 1}: " + (ReurbMissing.IsMissing(H) ? "Medida livre, ainda sem medidor" : H.Neighbor));
    }

    /// <summary>Escolhe o lado clicado; com Shift, alterna o lado na escolha atual.</summary>
    private void OnPreviewPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button selects; other buttons are ignored.
        if (!e.GetCurrentPoint(PreviewHost.Overlay).Properties.IsLeftButtonPressed) return;
        int Side = HitSide(e.GetPosition(PreviewHost.Overlay));
        if (Side < 0) return;
        ClickSide(Side, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
    }
    /// <summary>Seleciona um lado por clique. <paramref name="shift"/> alterna o lado no conjunto atual; sem ele, o primeiro clique escolhe o lado e o segundo, noutro lado, escolhe o trecho entre os dois.</summary>
    public void ClickSide(int side, bool shift = false)
    {
        // HashSet.Add returns false when the side is already present, so the same line both adds
        // and removes.
        if (shift)
        {
            if (!Chosen.Add(side)) Chosen.Remove(side);
            Anchor = null;
        }
        else if (Anchor is int First && First != side)
        {
            Chosen.Clear();
            Chosen.UnionWith(ReurbContour.Range(Perimeter.Count, First, side));
            Anchor = null;
        }
        else
        {
            Chosen.Clear();
            Chosen.Add(side);
            Anchor = side;
        }
        RefreshSelection();
        UpdateSelection();
        RenderPreview();
        // Shows the range hint only while an anchor is waiting for its second click; otherwise it
        // clears any earlier status.
        Status.Text = Anchor.HasValue ? $"Trecho da medida {side + 1} escolhido; a próxima passagem define a extensão completa do trecho." : string.Empty;
    }

    /// <summary>Monta o item da lista de trechos, com o botão de confirmar quando há anterior inferido.</summary>
    private Control BuildStretchRow(StretchRow row)
    {
        // The template can be called with null, which gets an empty placeholder.
        if (row is null) return new Border();
        ReurbStretch Stretch = row.Stretch;
        TextBlock Span = new() { Text = $"{Stretch.Span}, {ReurbText.Sides(Stretch.Sides.Count)}, {LotGeometry.Meters(Stretch.Meters)} no total" };
        Span.TextTrimming = TextTrimming.CharacterEllipsis;
        TextBlock Text = new()
        {
            Text = Stretch.Suggestion is null ? "Sem inferência do banco; defina este trecho usando medidor." : $"Inferido na planta: {Stretch.Suggestion.Display()}",
        };
        Text.Classes.Add("muted");
        Text.TextTrimming = TextTrimming.CharacterEllipsis;
        Text.Classes.Set("solution", Stretch.Suggestion is not null);
        Text.Classes.Set("warning", Stretch.Suggestion is null);
        StackPanel Column = new()
        {
            Spacing = 1, VerticalAlignment = VerticalAlignment.Center,
            Children = { Span, Text },
        };
        // The suggestion's source, trimmed, is appended in parentheses to the tooltip only when it
        // is not empty.
        string? Source = Stretch.Suggestion?.Source.Trim();
        ToolTip.SetTip(Column, Stretch.Text + (Source is { Length: > 0 } ? $" ({Source})" : string.Empty));
        Grid Layout = new()
        {
            ColumnDefinitions = new("*,Auto"),
            Margin = new(4, 3),
            Children = { Column },
        };
        // Only stretches with a suggestion get a Confirm button; the rest show a warning line
        // instead.
        if (Stretch.Suggestion is not null)
        {
            Button Confirm = new()
            {
                Name = "ConfirmStretchButton", Content = "Confirmar",
                Classes = { "tertiary" }, VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 4, 0),
            };
            ToolTip.SetTip(Confirm, "Confirma o anterior encontrado no desenho nos lados deste trecho.");
            Confirm.Click += (_, Event) =>
            {
                // Marks the click handled so handlers further along the route do not also process
                // it.
                Event.Handled = true;
                // The index is looked up when clicked rather than when built; a stretch that is no
                // longer in the list gives -1, which ConfirmStretch ignores.
                ConfirmStretch(Stretches0.IndexOf(Stretch));
            };
            Grid.SetColumn(Confirm, 1);
            Layout.Children.Add(Confirm);
        }
        return Layout;
    }

    /// <summary>
    /// The two-argument form the template constructor takes; the name scope is not used.
    /// </summary>
    private Control BuildStretchRow(StretchRow item, INameScope scope) => BuildStretchRow(item);

    /// <summary>Aceita a escolha do trecho pela lista: a seleção da lista toma o lugar da do perímetro.</summary>
    private void OnStretchSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by Render and RefreshSelection.
        if (Syncing) return;
        // The list wins: Chosen becomes exactly the union of the sides of the selected rows,
        // dropping any single sides picked on the preview.
        Chosen.Clear();
        foreach (StretchRow Row in StretchList.SelectedItems?.OfType<StretchRow>() ?? Array.Empty<StretchRow>())
        {
            Chosen.UnionWith(Row.Stretch.Sides);
        }
        Anchor = null;
        UpdateSelection();
        RenderPreview();
    }

    private void OnConfirmAll(object? sender, RoutedEventArgs e) => ConfirmAll();
    private void OnApply(object? sender, RoutedEventArgs e) => ApplyToChosen();
    private void OnChooseAllFree(object? sender, RoutedEventArgs e) => ChooseAllFree();

    /// <summary>Fecha a janela para definir no desenho o anterior dos lados escolhidos.</summary>
    private void OnPickOnDrawing(object? sender, RoutedEventArgs e)
    {
        // Closing to pick on the drawing needs at least one chosen side, which the caller reads
        // from ChosenSides.
        if (Chosen.Count == 0)
        {
            Status.Text = "Marque o ponto na planta ou escolha trechos antes de gravar o vínculo.";
            return;
        }
        // Both flags are set: Result lets the caller keep the edited nucleus, and WantsNew asks it
        // to reopen the drawing.
        WantsNew = true;
        Result = true;
        Close(true);
    }

    private void OnAskRemainingForAll(object? sender, RoutedEventArgs e) => OnRemainingAnswer();
    private void OnRemainingForAll(object? sender, RoutedEventArgs e) => RemainingForAll();
    private void OnBack(object? sender, RoutedEventArgs e) => ShowRemainingCard(false);
    private void OnWhichChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Skipped while Render refills the combo, because Render calls UpdateKeep itself.
        if (!Syncing) UpdateKeep();
    }

    /// <summary>Limpa a dica ao sair da pré-visualização.</summary>
    private void OnPreviewLeft(object? sender, PointerEventArgs e)
    {
        ToolTip.SetTip(PreviewHost.Overlay, null);
    }

    /// <summary>Redesenha a pré-visualização quando o painel muda de tamanho.</summary>
    private void OnBoundsChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Redraws only on Bounds changes, and only after the first Render has set Outline.
        if (e.Property == Visual.BoundsProperty && Outline is not null) RenderPreview();
    }

    /// <summary>Redesenha a pré-visualização com a paleta do novo tema.</summary>
    private void OnThemeChanged(object? sender, System.EventArgs e)
    {
        RenderPreview();
    }

    /// <summary>
    /// Result is true only on Salvar or on closing to pick on the drawing.
    /// </summary>
    private void OnAccept(object? sender, RoutedEventArgs e)
    {
        Result = true;
        Close(true);
    }

    /// <summary>
    /// Leaves Result false, so the caller discards the edited copy.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>
    /// Wraps a stretch so the list template has its own item type.
    /// </summary>
    private sealed record StretchRow(ReurbStretch Stretch);
    /// <summary>
    /// Pairs the capitalized combo label with the confrontant that ApplyToChosen applies.
    /// </summary>
    private sealed record Option(string Label, ReurbConfrontant Confrontant);
}
