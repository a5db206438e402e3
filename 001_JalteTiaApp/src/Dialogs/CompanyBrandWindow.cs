/*
 * Edits company branding in two scopes, this computer's profile and the current project, and keeps
 * a working copy of each so switching scope does not lose unsaved edits. Reload fills the text
 * boxes, slot rows and plan style from the active copy while a loading flag suppresses side
 * effects. Snapshot writes the controls back into the copy that was shown, and SwitchScope runs
 * Snapshot and then Reload. Empty slots are filled through Resolve: first the computer profile
 * when the project is shown, then a parent slot, then the factory image. Changing the stamp logo
 * rechecks dependent rows and redraws the plan stamp preview. Changes compares the active working
 * copy with what the window received, and the footer closes with true or false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Reurb;
using Bitmap = Avalonia.Media.Imaging.Bitmap;

namespace JalteTia.App.Dialogs;

/// <summary>Marca da empresa — onde cada imagem aparece. O usuário aponta a imagem que quer; o Umbrella mede o arquivo e diz em que lugar ela fica bonita.</summary>
public sealed partial class CompanyBrandWindow : UmbrellaWindow
{
    /// <summary>
    /// Wire is the stored value and Label is what the combo box shows. The "custom" entry must stay
    /// last, because the PlanColor setter selects the last index for any colour not listed here.
    /// </summary>
    private static readonly (string Wire, string Label)[] ColorOptions =
    {
        (PlanStyle.ColorLogo, "Colorido (usa a cor da sua empresa)"),
        (PlanStyle.ColorGray, "Cinza mais suave"),
        (PlanStyle.ColorOfModel, "Preto — recomendado para quem imprime"),
        ("custom", "Outra cor")
    };

    private const string WindowName = "CompanyBrandWindow";
    /// <summary>
    /// savedProfile and savedProject are the baselines used by Changes. profileEdits and
    /// projectEdits are the working copies that Snapshot and Reload move between the controls.
    /// </summary>
    private readonly Dictionary<string, string> savedProfile, savedProject, profileEdits;
    private readonly Dictionary<string, string> projectEdits;
    private readonly Dictionary<string, TextBox> texts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SlotRow> rows = new(StringComparer.Ordinal);
    private readonly RadioButton computerChoice = new() { Name = "BrandScopeComputer", Content = "Deste computador", GroupName = "BrandScope", IsChecked = true };
    private readonly RadioButton projectChoice = new() { Name = "BrandScopeProject", Content = "Deste projeto", GroupName = "BrandScope" };
    private readonly TextBlock scopeNote = new() { Name = "BrandScopeNote", TextWrapping = TextWrapping.Wrap };
    private readonly Border scopeBanner = new() { Name = "BrandScopeBanner", Padding = new Thickness(8, 4), BorderThickness = new Thickness(1) };
    private readonly ComboBox planModelBox = new() { Name = "BrandPlanModel", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox planColorBox = new() { Name = "BrandPlanColor", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox customColorBox = new() { Name = "BrandPlanCustomColor", Watermark = "#RRGGBB", Width = 96 };
    private readonly Border colorSwatch = new() { Name = "BrandPlanSwatch", Width = 22, Height = 18, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock planNote = new() { Name = "BrandPlanNote", Classes = { ThemeKeys.ClassMuted }, TextWrapping = TextWrapping.Wrap };
    private readonly Image planPreview = new() { Name = "BrandPlanPreview", Stretch = Stretch.Uniform };
    /// <summary>
    /// True while Reload is setting controls. It stops the scope handler and the colour handler
    /// from reacting to values set programmatically, and stops dependents from redrawing the
    /// preview.
    /// </summary>
    private bool loading;
    /// <summary>
    /// The scope the controls currently show, captured in Reload. It lags the radio buttons during
    /// a switch, so Snapshot still writes to the scope being left.
    /// </summary>
    private bool showingProject;
    /// <summary>
    /// The slot most recently given a non-empty image, preferred by UseSameImage.
    /// </summary>
    private string lastSlot = CompanyProfile.StampLogo;
    private Func<BrandSlot, Task<string?>>? pickImage;
    private Func<BrandSlot, string, Task<string?>>? cropImage;
    private Action<string> openExternal;

    public CompanyBrandWindow() : this(new Dictionary<string, string>(), new Dictionary<string, string>())
    {
    }

    /// <param name="used">Quais das marcados neste documento de fato usam (carimbo da prancha, QR do PCF, …) — as demais ficam recolhidas. <see langword="null"/> mostra todas.</param>
    public CompanyBrandWindow(IReadOnlyDictionary<string, string> profile, IReadOnlyDictionary<string, string> project, IReadOnlySet<string>? used = null)
    {
        // By default a path is opened through the shell, and the returned process handle is
        // disposed immediately.
        openExternal = p => Process.Start(new ProcessStartInfo(p) { UseShellExecute = true })?.Dispose();

        // Materialize keeps only known tags with non-blank values, trimmed, so the baselines
        // compare cleanly with the trimmed edits in Changes.
        savedProfile = Materialize(profile);
        // With no project data the project scope is unavailable: its radio button is disabled and
        // the Project setter refuses it.
        savedProject = project == null ? null : Materialize(project);
        profileEdits = new Dictionary<string, string>(savedProfile, StringComparer.Ordinal);
        projectEdits = new(savedProject ?? new(), StringComparer.Ordinal);
        Name = "CompanyBrandWindow";
        Title = "Marca da empresa";
        HelpCommand = "BRAND";
        Width = 760;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        projectChoice.IsEnabled = savedProject != null;
        // The two radio buttons share a group, so toggling either one changes computerChoice. A
        // single handler therefore catches both directions.
        computerChoice.IsCheckedChanged += (_, _) => SwitchScope();
        scopeBanner.Child = scopeNote;
        scopeBanner.Bind(Border.BorderBrushProperty, scopeBanner.GetResourceObservable(ThemeKeys.TextMuted));
        scopeBanner.Bind(Border.BackgroundProperty, scopeBanner.GetResourceObservable(ThemeKeys.SurfaceRaised));

        var docGrid = new FieldGrid(4);
        // Tag is the profile key that the box edits, and Full makes the field span the whole grid
        // width.
        var docFields = new (string Tag, string Label, bool Full)[]
        {
            (CompanyProfile.LegalName, "Nome do documento", true),
            (CompanyProfile.Name, "PCF – Escala da copa V2", false),
            (CompanyProfile.Cnpj, "PCF – Subtítulo da copa V2", false),
            (CompanyProfile.Address, "PCF – Legenda da arqueação", true),
            (CompanyProfile.City, "PCF – Endereço da arqueação", false),
            (CompanyProfile.Phone, "PCF – Escala do tipo do mapa", false),
            (CompanyProfile.Email, "PCF – Título do memorial no mapa", false),
            (CompanyProfile.Site, "PCF – Memorial principal ao abrir", false),
            (CompanyProfile.Registration, "CAT - Identificação do documento", true),
            (CompanyProfile.Responsible, "CAT - Planta de localização", false)
        };
        foreach (var f in docFields)
        {
            var box = new TextBox { Name = "BrandDoc_" + f.Tag, HorizontalAlignment = HorizontalAlignment.Stretch };
            texts[f.Tag] = box;
            docGrid.Add(f.Label, box, wide: f.Full);
        }
        var notes = new TextBox
        {
            Name = "BrandDocNotes",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 66,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The multi-line notes box is stored under the Lgpd tag.
        texts[CompanyProfile.Lgpd] = notes;
        docGrid.Add("Observações", notes, wide: true);
        var clear = new Button { Name = "BrandClearPlanAll", Content = "Limpar a planta do mapa da arqueação" };
        // Clears only the notes box. The value is saved, like every other field, when Changes is
        // read.
        clear.Click += (_, _) => notes.Text = string.Empty;
        var clearHost = new ContentControl { Content = clear };
        DockPanel.SetDock(clearHost, Dock.Right);
        docGrid.AddFull(new DockPanel
        {
            Children =
            {
                clearHost,
                new TextBlock
                {
                    Text = "Limpa a imagem gravada ao aprovar a prancha, em todo documento - os que já tiverem continuam como estão.",
                    Classes = { ThemeKeys.ClassMuted },
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        });

        var plan = ReurbSection();
        var slots = new StackPanel { Spacing = 6 };
        var rest = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
        // With no used set every slot counts as in use. Slots not in use go into a collapsed
        // expander whose header shows how many there are.
        foreach (var slot in BrandSlots.All)
        {
            var inUse = used == null || used.Contains(slot.Tag);
            var row = new SlotRow(this, slot, inUse);
            rows[slot.Tag] = row;
            (inUse ? slots : rest).Children.Add(row.Root);
        }
        if (rest.Children.Count > 0)
            slots.Children.Add(new Expander
            {
                Name = "BrandRest",
                Header = $"Outros arquivos ligados ao Umbrella – {rest.Children.Count}",
                IsExpanded = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = rest
            });

        var footer = new DialogFooter("Salvar", "Cancelar");
        footer.Ok.Name = "BrandSave";
        footer.Ok.Classes.Add(ThemeKeys.ClassPrimary);
        footer.Cancel.Name = "BrandCancel";
        // The dialog result tells the caller whether to save (true) or to discard (false).
        footer.Ok.Click += (_, _) => Close(true);
        footer.Cancel.Click += (_, _) => Close(false);

        var inner = new Button { Name = "BrandSameImage", Content = "Usar a mesma imagem em todos os locais" };
        var reset = new Button { Name = "BrandDefaults", Content = "Restaurar imagens padrão do Umbrella" };
        inner.Click += (_, _) => UseSameImage();
        reset.Click += (_, _) => RestoreDefaults();
        footer.Actions.Children.Add(inner);
        footer.Actions.Children.Add(reset);

        Content = new StackPanel
        {
            Children =
            {
                new StackPanel
                {
                    Margin = new Thickness(12, 10, 12, 8),
                    Spacing = 8,
                    Children =
                    {
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 12,
                            Children =
                            {
                                new TextBlock { Text = "Guardar", VerticalAlignment = VerticalAlignment.Center },
                                computerChoice,
                                projectChoice
                            }
                        },
                        scopeBanner,
                        new JalteTia.App.Controls.SectionHeader(WindowName, "Documento", "Textos impressos na arqueação e nas pranchas deste projeto.", "Campos do documento", docGrid, true) { HelpTopic = "Marca da empresa" },
                        new JalteTia.App.Controls.SectionHeader(WindowName, "Papel timbrado das pranchas", "Cotas no papel: o carimbo fica onde está e a logo desce para essa faixa, com o texto abaixo dela. As três primeiras valem para o papel A4 — cada papel tem as suas.", "Papel timbrado", plan, true) { HelpTopic = "Marca da empresa" },
                        new JalteTia.App.Controls.SectionHeader(WindowName, "Logo", "Uma mesma logo pode ser recolocada onde preferir, sem refazer o monograma.", "Imagens da marca", slots, true) { HelpTopic = "Marca da empresa" }
                    }
                },
                footer
            }
        };

        // Runs last, because Reload needs every text box, slot row and plan control to exist
        // already.
        Reload();
    }

    /// <summary>
    /// Builds the plan style controls and the stamp preview. Any change to the model, the colour or
    /// the custom text goes through OnPlanColorChanged.
    /// </summary>
    private Control ReurbSection()
    {
        planModelBox.ItemsSource = PlanStyle.Models.Select(m => m.Label).ToList();
        planColorBox.ItemsSource = ColorOptions.Select(o => o.Label).ToList();
        planModelBox.SelectionChanged += (_, _) => OnPlanColorChanged();
        planColorBox.SelectionChanged += (_, _) => OnPlanColorChanged();
        customColorBox.TextChanged += (_, _) => OnPlanColorChanged();
        colorSwatch.Bind(Border.BorderBrushProperty, colorSwatch.GetResourceObservable(ThemeKeys.Border));
        ToolTip.SetTip(planModelBox, "Umbrella ou sua empresa\n\nUmbrella usa a identidade da JalteTia. Sua empresa usa a logo, a cor e os dados da empresa." +
            "\n\nEscolha Sua empresa para deixar as letras menores e em tons de cinza, para combinar com o carimbo." +
            "\n\nO visto da Umbrella entra apenas no papel A4; no A3 e nos demais, a faixa traz a logo do escritório e a legenda Visto do JalteTia acima." +
            "\n\nA posição nas pranchas e no mapa temático é escolhida na própria prancha — é diferente da logo deste quadro, que vale para os documentos em geral.");
        ToolTip.SetTip(planColorBox, "Preto: leve cinza no lugar de preto puro.\nCores: troque o logo e as letras.\n\nPreto no branco no lugar de preto puro; o traço preto e pontos de ênfase permanecem.");
        ToolTip.SetTip(customColorBox, "Use 6 dígitos, como #0F22F1.\n\nEscolha Usar a cor da sua empresa, ou Preto, para deixar Cor na prancha.");

        var grid = new FieldGrid(2);
        grid.Add("Visual da prancha", planModelBox);
        grid.Add("Cor na prancha", planColorBox);
        grid.Add("Cor personalizada", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { customColorBox, colorSwatch } });
        grid.AddFull(planNote);

        var preview = new Border
        {
            Name = "ReurbPreview",
            Width = 300,
            Height = 192,
            Padding = new Thickness(3),
            Margin = new Thickness(12, 0, 0, 0),
            BorderThickness = new Thickness(1),
            Child = planPreview
        };
        preview.Bind(Border.BorderBrushProperty, preview.GetResourceObservable(ThemeKeys.Border));
        preview.Bind(Border.BackgroundProperty, preview.GetResourceObservable(ThemeKeys.SurfaceContent));
        Grid.SetColumn(preview, 1);
        return new Grid { ColumnDefinitions = new("*,Auto"), Children = { grid, preview } };
    }

    public string PlanModel
    {
        // An unselected combo box (index -1) is read as the first model.
        get => PlanStyle.Models[Math.Max(0, planModelBox.SelectedIndex)].Key;
        // The value is normalized before lookup. An unknown model gives index -1, which is clamped
        // to 0 and so selects the first model.
        set => planModelBox.SelectedIndex = Math.Max(0, PlanStyle.Models.ToList().FindIndex(m => m.Key == PlanStyle.NormalizeModel(value)));
    }

    public string PlanColor
    {
        get
        {
            // The custom entry returns the normalized text of the custom box. Every other entry
            // returns its fixed wire value.
            var wire = ColorOptions[Math.Max(0, planColorBox.SelectedIndex)].Wire;
            return wire == "custom" ? PlanStyle.NormalizeColor(customColorBox.Text) : wire;
        }
        set
        {
            // A colour that matches no listed wire, for example "#0F22F1", is written into the
            // custom box and the last ("custom") entry is selected.
            var normalized = PlanStyle.NormalizeColor(value);
            var index = Array.FindIndex(ColorOptions, c => c.Wire == normalized);
            if (index < 0)
                customColorBox.Text = normalized;
            planColorBox.SelectedIndex = index < 0 ? ColorOptions.Length - 1 : index;
        }
    }

    public bool HasPlanPreview => planPreview.Source != null;

    /// <summary>Modelo e cor de partida — o que conta como "não mexeu".</summary>
    private (string Model, string Color) PlanInitial =>
        showingProject
            ? (PlanStyle.NormalizeModel(profileEdits.GetValueOrDefault(CompanyProfile.PlanStamp)), PlanStyle.NormalizeColor(profileEdits.GetValueOrDefault(CompanyProfile.PlanColor)))
            : (PlanStyle.Default.Model, PlanStyle.ColorLogo);

    /// <summary>
    /// The custom box is enabled only for the custom entry. During Reload the preview is skipped
    /// because Reload renders it once at the end.
    /// </summary>
    private void OnPlanColorChanged()
    {
        var custom = ColorOptions[Math.Max(0, planColorBox.SelectedIndex)].Wire == "custom";
        customColorBox.IsEnabled = custom;
        if (loading)
            return;
        RenderPreview();
    }

    /// <summary>
    /// Builds a brand from the factory defaults with the current screen values. The logo is the
    /// resolved stamp logo, including inherited ones. The name comes from the Name box, then its
    /// fallback, then a fixed text. The brand is rendered at scale 2. When one of the listed
    /// exceptions occurs, the preview is cleared and HasPlanPreview reports false.
    /// </summary>
    private void RenderPreview()
    {
        try
        {
            var logo = rows.TryGetValue(CompanyProfile.StampLogo, out var row) ? Resolve(CompanyProfile.StampLogo, row.Path).File : string.Empty;
            var company = texts.TryGetValue(CompanyProfile.Name, out var nameBox) && nameBox.Text is { Length: > 0 } typed ? typed.Trim() : FallbackText(CompanyProfile.Name);
            var brand = DocBrand.Factory with
            {
                Name = company.Length == 0 ? "Escritório de agrimensura" : company,
                LogoPath = logo.Length > 0 && System.IO.File.Exists(logo) ? CompanyProfile.Rasterized(logo) : null,
                PlanStamp = PlanModel,
                PlanColor = PlanColor
            };
            var info = ReurbSheetInfo.Of(brand, DateTime.Today.ToString("d", System.Globalization.CultureInfo.InvariantCulture));
            planPreview.Source = new Bitmap(new System.IO.MemoryStream(ReurbPlans.StampPreview(info, 2f)));
            var custom = ColorOptions[Math.Max(0, planColorBox.SelectedIndex)].Wire == "custom";
            // The swatch shows the accent the style actually resolved to, and gray when there is
            // none.
            colorSwatch.Background = info.Style.Accent is { } accent ? new SolidColorBrush(Color.FromRgb(accent.Red, accent.Green, accent.Blue)) : Brushes.Gray;
            // An unparseable custom colour takes priority in the note. Otherwise the wording
            // depends on whether there is an accent colour or a colour other than ColorOfModel.
            planNote.Text = custom && PlanStyle.ParseColor(customColorBox.Text) == null
                ? "Esta cor não é uma cor válida. Use 6 dígitos, por exemplo #0F22F1."
                : info.Style.Accent != null || PlanColor != PlanStyle.ColorOfModel ? "O texto permanece cinza escuro. No A4, o visto do Umbrella fica logo abaixo, nessa mesma faixa." : "O visto do Umbrella fica logo abaixo da logo, ainda nessa faixa do papel A4.";
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException or ArgumentException or System.Xml.XmlException or NotSupportedException)
        {
            planPreview.Source = null;
        }
    }

    /// <summary>Escolhe a imagem do local (Arquivo › Abrir) e devolve o caminho, ou <see langword="null"/> se cancelou. Quem chama trata do recorte.</summary>
    public Func<BrandSlot, Task<string?>>? PickImage { get => pickImage; set => pickImage = value; }

    /// <summary>Abre o recorte de uma imagem: devolve o caminho de trabalho com o recorte, ou <see langword="null"/> se cancelou.</summary>
    public Func<BrandSlot, string, Task<string?>>? CropImage { get => cropImage; set { cropImage = value; foreach (var row in rows.Values) row.Refresh(); } }

    /// <summary>O texto atual do botão de recorte de um local.</summary>
    public string? CropButton(string tag) => rows[tag].CropButton;

    /// <summary>Se o local não está em uso neste documento.</summary>
    public bool IsUnused(string tag) => !rows[tag].InUse;

    /// <summary>
    /// Crops the row's current Path, which may already be a prepared file. A cancelled crop leaves
    /// the slot unchanged.
    /// </summary>
    public async Task CropAsync(string tag)
    {
        var row = rows[tag];
        var crop = CropImage;
        if (crop != null && row.Path.Length > 0)
        {
            var cropped = await crop(row.Slot, row.Path);
            if (cropped != null)
                SetImage(tag, cropped);
        }
    }

    /// <summary>Ligado = a marca do projeto; desligado = a marca deste computador. A opção do projeto fica desabilitada se o projeto ainda não tem nada gravado.</summary>
    public bool Project
    {
        // Reports the radio state, which can already be ahead of showingProject while a switch is
        // in progress.
        get => projectChoice.IsChecked == true;
        // Asking for the project scope without project data checks the computer option instead.
        set => (value && savedProject != null ? (RadioButton)projectChoice : computerChoice).IsChecked = true;
    }

    /// <summary>Se a restauração do padrão foi feita na marca deste computador.</summary>
    public bool RestoreAll { get; private set; }

    /// <summary>Tudo que efetivamente mudou em relação ao que a tela recebeu. Valor vazio desfaz o que estava gravado.</summary>
    public IReadOnlyList<(string Tag, string Value)> Changes
    {
        get
        {
            // Snapshot runs first, so edits still on screen are counted. A tag whose trimmed value
            // differs from the baseline is returned, and an emptied field comes back as (tag, "")
            // to remove the stored value.
            Snapshot();
            var (baseline, text) = Project
                ? (savedProject ?? new Dictionary<string, string>(), projectEdits)
                : ((IReadOnlyDictionary<string, string>)savedProfile, profileEdits);
            return CompanyProfile.Tags.Select(t => (Tag: t, Value: text.GetValueOrDefault(t, string.Empty).Trim()))
                                      .Where(x => x.Value != baseline.GetValueOrDefault(x.Tag, string.Empty))
                                      .ToList();
        }
    }

    public string Text(string tag) => texts[tag].Text ?? string.Empty;
    public void SetText(string tag, string value) => texts[tag].Text = value;
    public string Image(string tag) => rows[tag].Path;
    public IReadOnlyList<string> Warnings(string tag) => rows[tag].Warnings;
    public bool IsDefault(string tag) => rows[tag].IsDefault;

    /// <summary>Abre um arquivo externo — arquivo ReadMe e pasta das imagens padrão. Por padrão, pelo explorador do sistema.</summary>
    public Action<string> OpenExternal { get => openExternal; set => openExternal = value; }

    /// <summary>
    /// When no ReadMe path is known, only a warning is logged and nothing opens.
    /// </summary>
    public void OpenReadMe()
    {
        var path = BrandDefaults.ReadMePath;
        if (path != null)
        {
            OpenExternal(path);
            return;
        }
        AppLog.Warn("Não encontrei o que mudou neste JalteTia. Atualize pela página de atualização do sistema.");
    }

    /// <summary>Abre a pasta das imagens padrão.</summary>
    public void OpenBrandFolder()
    {
        // The folder must also exist on disk. Otherwise a warning naming it is logged.
        var folder = BrandDefaults.Folder;
        if (folder != null && System.IO.Directory.Exists(folder))
        {
            OpenExternal(folder);
            return;
        }
        AppLog.Warn($"Não encontrei a pasta {BrandDefaults.Folder} deste JalteTia.");
    }

    /// <summary>O caminho mostrado num local sem imagem própria, e de onde ele vem; vazio, se não há nada para mostrar.</summary>
    private (string File, string Via) Resolve(string t, string p)
    {
        // A slot's own path always wins, and its source label is empty.
        if (p.Length > 0)
            return (p, string.Empty);

        string inherited;
        // In project scope a non-empty computer-profile value for the same tag comes next.
        if (showingProject && profileEdits.TryGetValue(t, out inherited) && inherited.Length > 0)
            return (inherited, "Aplicado da marca deste computador");

        // When Parent gives no parent, DocLogo still inherits from StampLogo.
        var parent = CompanyProfile.Parent(t) ?? (t == CompanyProfile.DocLogo ? CompanyProfile.StampLogo : null);
        if (parent != null && rows.TryGetValue(parent, out var from))
        {
            // Recurses through the parent's own Path, so a chain of parents resolves to the first
            // ancestor that has a file.
            var path = Resolve(parent, from.Path).File;
            if (path.Length > 0)
                return (path, parent == CompanyProfile.StampLogo ? "Usando a sua logo" : "Aplicado da logo");
        }

        // Nothing resolved. The message depends on whether a factory default exists to fill the
        // slot.
        return (string.Empty, BrandDefaults.Has(t) ? "Use a imagem original do Umbrella se o local estiver vazio" : "O local fica vazio até você selecionar uma imagem");
    }

    /// <summary>
    /// Rechecks the rows that inherit from this tag, using the same parent rule as Resolve. A
    /// stamp-logo change also redraws the plan preview unless Reload is running.
    /// </summary>
    private void RefreshDependents(string t)
    {
        foreach (var entry in rows)
            if (CompanyProfile.Parent(entry.Key) == t || (t == CompanyProfile.StampLogo && entry.Key == CompanyProfile.DocLogo))
                entry.Value.Recheck();
        if (t == CompanyProfile.StampLogo && !loading)
            RenderPreview();
    }

    /// <summary>Grava o caminho de um local e atualiza o que depende dele — a logo geral mexe na miniatura do padrão, no papel timbrado e no aviso.</summary>
    public void SetImage(string tag, string path)
    {
        // Only a non-empty path becomes the source for UseSameImage. Clearing a slot leaves
        // lastSlot unchanged.
        rows[tag].Set(path);
        if (path.Length > 0)
            lastSlot = tag;
    }

    public void Fit(string tag, BrandFit fit) => rows[tag].ApplyFit(fit);

    /// <summary>Leva para todos os locais a última imagem escolhida, ou a primeira que houver.</summary>
    public void UseSameImage()
    {
        // Prefers the path of the last slot set, then the first non-empty path in dictionary
        // order. When every slot is empty, nothing happens.
        var source = rows.TryGetValue(lastSlot, out var row) && row.Path.Length > 0 ? row.Path : rows.Values.Select(r => r.Path).FirstOrDefault(p => p.Length > 0);
        if (source == null)
            return;

        foreach (var item in rows.Values)
            item.Set(source);
    }

    /// <summary>
    /// Clears only the active scope's controls and resets the plan style to the initial values.
    /// RestoreAll records whether this happened in the computer scope.
    /// </summary>
    public void RestoreDefaults()
    {
        foreach (var box in texts.Values)
            box.Text = string.Empty;
        foreach (var row in rows.Values)
            row.Set(string.Empty);
        (PlanModel, PlanColor) = PlanInitial;
        RestoreAll = !Project;
    }

    /// <summary>Só as chaves conhecidas que têm valor, sem espaços nas pontas.</summary>
    private static Dictionary<string, string> Materialize(IReadOnlyDictionary<string, string> values) => CompanyProfile.Tags.Where(t => values.TryGetValue(t, out var v) && v.Trim().Length > 0).ToDictionary(t => t, t => values[t].Trim(), StringComparer.Ordinal);

    /// <summary>
    /// Ignored during Reload. Otherwise it saves the scope being left and then shows the new one.
    /// </summary>
    private void SwitchScope()
    {
        if (loading)
            return;
        Snapshot();
        Reload();
    }

    /// <summary>
    /// Writes to the copy of the scope being shown. A plan model or colour equal to the initial
    /// value is stored as empty, meaning unset. For example, in computer scope a ColorLogo choice
    /// stores "" and ColorGray stores ColorGray.
    /// </summary>
    private void Snapshot()
    {
        var target = showingProject ? projectEdits : profileEdits;
        foreach (var (tag, box) in texts)
            target[tag] = box.Text ?? string.Empty;
        foreach (var (tag, v) in rows)
            target[tag] = v.Path;
        var (model, color) = PlanInitial;
        target[CompanyProfile.PlanStamp] = PlanModel == model ? string.Empty : PlanModel;
        // An empty colour that still differs from the initial one is stored as "-", so it is not
        // mistaken for unset.
        target[CompanyProfile.PlanColor] = PlanColor == color ? string.Empty : PlanColor.Length == 0 ? "-" : PlanColor;
    }

    /// <summary>
    /// Sets loading first so that setting the controls does not trigger scope switches or repeated
    /// previews. The flag is released at the end.
    /// </summary>
    private void Reload()
    {
        loading = true;
        // showingProject is captured here, so a Snapshot taken before this line still targets the
        // previous scope.
        showingProject = Project;
        var map = showingProject ? projectEdits : profileEdits;
        foreach (var (tag, box) in texts)
        {
            box.Text = map.GetValueOrDefault(tag, string.Empty);
            var fallback = FallbackText(tag);
            box.Watermark = fallback is { Length: > 0 } ? fallback : null;
        }
        foreach (var (tag, v) in rows)
            v.Set(map.GetValueOrDefault(tag, string.Empty));

        var (model, color) = PlanInitial;
        // An empty stored model or colour means unset, so the initial value for this scope is
        // shown instead.
        PlanModel = map.GetValueOrDefault(CompanyProfile.PlanStamp) is { Length: > 0 } m ? m : model;
        PlanColor = map.GetValueOrDefault(CompanyProfile.PlanColor) is { Length: > 0 } c ? c : color;
        customColorBox.IsEnabled = ColorOptions[Math.Max(0, planColorBox.SelectedIndex)].Wire == "custom";
        RenderPreview();

        // The banner counts the tags saved for the project, which were received as overriding the
        // computer profile. It is shown when there are any or when the project scope is active.
        var overridden = savedProject?.Keys.ToList() ?? new List<string>();
        scopeBanner.IsVisible = overridden.Count > 0 || showingProject;
        scopeNote.Text = overridden.Count > 0
            ? $"Sua marca do projeto está ligada e sobrepõe os {overridden.Count} {(overridden.Count == 1 ? "local" : "locais")} da logo pessoal deste computador; os demais locais vêm da marca deste computador."
            : "Marque também o projeto para personalizar apenas este documento; ele continua com a marca pessoal deste computador enquanto isso.";
        loading = false;
    }

    /// <summary>
    /// In project scope the computer profile's value is the hint. Otherwise a few tags have fixed
    /// hints and the rest have none.
    /// </summary>
    private string FallbackText(string t)
    {
        if (showingProject && profileEdits.GetValueOrDefault(t, string.Empty) is { Length: > 0 } inherited)
            return inherited;

        return t switch
        {
            var _ when t == CompanyProfile.Name || t == CompanyProfile.LegalName => "Escritório de agrimensura",
            var _ when t == CompanyProfile.Cnpj => "O nome que aparece no carimbo e no papel timbrado",
            var _ when t == CompanyProfile.Site => "A fonte escolhida no visto do papel timbrado",
            var _ when t == CompanyProfile.Lgpd => "A mesma logomarca do JalteTia",
            _ => string.Empty
        };
    }
}
