/*
 * Shows the layout proposals as a list of cards and lets the user override the paper format,
 * orientation, scale, stamp, tables, north symbol, situation background, print mode and the on/off
 * toggles, while a draggable thumbnail of the first sheet follows each choice. Picking a card runs
 * ApplyProposal, which copies that proposal's settings into the controls under the _updating guard
 * and shows its ready-made plan. Any later control change runs RefreshPlan, which rebuilds
 * GeoSheetOptions from the controls and asks the injected planner for a new plan. Dragged block
 * positions are kept in _positions, passed to both the thumbnail and the next options, and cleared
 * whenever another proposal is picked. After the window closes, the caller reads Options and Plan
 * on Ok, ManualRequested for the hand-edit path, or LinkRequested and LinkItem when a precheck
 * link was followed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Geometry;

namespace JalteTia.App.Dialogs;

/// <summary>Escolha entre as propostas do assistente de montagem da planta,
/// com miniaturas, opções da folha e ajustes à mão.</summary>
public sealed partial class GeoSheetProposalsWindow : UmbrellaWindow
{
    /// <summary>
    /// The format combo shows "Automática" first and then these names, so combo index i stands for
    /// FormatNames[i - 1]. The Format property depends on that offset of one.
    /// </summary>
    private static readonly string[] FormatNames = ["A0", "A1", "A2", "A3", "A4"];

    /// <summary>
    /// Sizes of the card thumbnails and of the large preview, in the same units the thumbnail
    /// builder receives. PreviewWidth is also the fixed width of the preview column.
    /// </summary>
    private const double CardThumbWidth = 200, CardThumbHeight = 140, PreviewWidth = 440, PreviewHeight = 312;

    private const double ListWidth = 240;

    /// <summary>
    /// Values of GeoBlockOptions.SituationSource. "map" means a map type is stored in
    /// SituationMapType. The other two values are also what the Situation property returns.
    /// </summary>
    private const string SituationMapSource = "map";
    private const string SituationImageName = "image";
    private const string SituationNone = "none";

    /// <summary>Nome fixo do diálogo (CAD.validar-ui desta tela).</summary>
    public const string DialogKey = "MontarPlanta";

    /// <summary>
    /// The proposals in the order they were received. List box indices map one to one onto this
    /// list, and Selected relies on that.
    /// </summary>
    private readonly IReadOnlyList<GeoSheetProposal> _proposals;
    /// <summary>
    /// Called by RefreshPlan to turn the options built from the controls into a new plan. It may
    /// throw InvalidOperationException or ArgumentException, which RefreshPlan turns into a message
    /// in the notes.
    /// </summary>
    private readonly Func<GeoSheetOptions, GeoSheetPlan> _planner;
    private readonly IReadOnlyList<IReadOnlyList<Vector3d>> _outlines;
    /// <summary>
    /// Sorted, distinct, positive scales behind the scale combo. Combo index i stands for _scales[i
    /// - 1], because index 0 is "Automática".
    /// </summary>
    private readonly List<int> _scales;
    private readonly IReadOnlyList<GeoStampModel> _stampModels;
    private readonly IReadOnlyList<GeoTableModel> _tableModels;
    private readonly IReadOnlyList<GeoBlockModel> _northModels;
    private readonly ListBox _proposalList;
    private readonly ComboBox _formatCombo;
    private readonly ComboBox _orientationCombo;
    private readonly ComboBox _scaleCombo;
    private readonly ComboBox _stampCombo;
    private readonly ComboBox _tableCombo;
    private readonly ComboBox _northCombo;
    private readonly ComboBox _situationCombo;
    private readonly ComboBox _printModeCombo;
    private readonly Border _preview;
    private readonly TextBlock _summary;
    private readonly TextBlock _notes;
    private readonly TextBlock _fitLine;
    private readonly TextBlock _contents;
    /// <summary>
    /// Block positions on the sheet set by dragging, keyed by sheet number and "block:" plus the
    /// block key. Only sheet 1 is ever written.
    /// </summary>
    private readonly Dictionary<(int Sheet, string Key), Vector3d> _positions = new();
    /// <summary>
    /// The current large thumbnail. RefreshThumbnail replaces it, and the drag handlers read its
    /// canvas and its Scale.
    /// </summary>
    private GeoSheetThumb? _thumb;
    // The tables, fold-mark, matrícula-text, grid-reference, info and limit-mark toggles, the block
    // toggles by kind, and the Ok button.
    private readonly CheckBox _tablesCheck;
    private readonly CheckBox _foldMarksCheck;
    private readonly CheckBox _matriculaCheck;
    private readonly CheckBox _gridReferenceCheck;
    private readonly CheckBox _infoCheck;
    private readonly CheckBox _limitMarksCheck;
    private readonly Dictionary<GeoBlockKind, CheckBox> _blockChecks;
    private readonly Button _okButton;
    /// <summary>
    /// Starts true so that setting up items, selections and checkboxes in the constructor cannot
    /// start RefreshPlan before every field exists. ApplyProposal also raises it while it fills the
    /// controls.
    /// </summary>
    private bool _updating = true;

    /// <summary>
    /// Parameterless form with no proposals. Its planner always throws, but with no proposal
    /// selected RefreshPlan returns before it would be called.
    /// </summary>
    public GeoSheetProposalsWindow()
        : this([], [], plan => throw new InvalidOperationException("No plan."), GeoSheet.DefaultScales,
            [], GeoStampModels.Available(null), GeoTableModels.Available(null)) { }

    public GeoSheetProposalsWindow(
        IReadOnlyList<GeoPrecheckItem> precheck,
        IReadOnlyList<GeoSheetProposal> proposals,
        Func<GeoSheetOptions, GeoSheetPlan> planner,
        IReadOnlyList<int> scales,
        IReadOnlyList<IReadOnlyList<Vector3d>> outlines,
        IReadOnlyList<GeoStampModel> stampModels,
        IReadOnlyList<GeoTableModel> tableModels)
    {
        // Only block models of kind Norte are offered in the north combo. NorthModel indexes this
        // list directly, with no "automatic" entry.
        List<GeoBlockModel> blockModels = [];
        blockModels.AddRange(GeoSheetBlocks.Models.Where(model =>
            model.Kind == GeoBlockKind.Norte));
        _northModels = blockModels;
        _proposalList = new ListBox
        {
            Name = "ProposalList",
            SelectionMode = SelectionMode.Single
        };

        _formatCombo = Combo("FormatCombo");
        _orientationCombo = Combo("OrientationCombo");
        _scaleCombo = Combo("ScaleCombo");
        _stampCombo = Combo("StampCombo");
        _tableCombo = Combo("TableCombo");
        _northCombo = Combo("NorthCombo");
        _situationCombo = Combo("SituationCombo");
        _tablesCheck = new CheckBox { Name = "TablesCheck", Content = "Incluir tabelas / quadros",
            Margin = new Thickness(0, 0, 14, 0) };
        _foldMarksCheck = new CheckBox { Name = "FoldMarksCheck", Content = "Incluir quadro de dobra",
            Margin = new Thickness(0, 0, 14, 0) };
        _gridReferenceCheck = new CheckBox { Name = "GridReferenceCheck", Content = "Indicar os limites da folha",
            Margin = new Thickness(0, 0, 14, 0) };
        _limitMarksCheck = new CheckBox { Name = "LimitMarksCheck", Content = "Marcas dos cortes para remontar",
            Margin = new Thickness(0, 0, 14, 0) };
        _infoCheck = new CheckBox { Name = "InfoCheck", Content = "Incluir o rodapé (consultor e limites)",
            IsChecked = true, Margin = new Thickness(0, 0, 14, 0) };
        _matriculaCheck = new CheckBox { Name = "MatriculaCheck", Content = "Texto da matrícula",
            IsChecked = true, Margin = new Thickness(0, 0, 14, 0) };
        _printModeCombo = new ComboBox
        {
            Name = "PrintModeCombo",
            ItemsSource = GeoSheetWindow.PrintModes,
            MinWidth = 160,
            SelectedIndex = 0
        };
        _blockChecks = new Dictionary<GeoBlockKind, CheckBox>();
        _preview = new Border { Name = "Preview", MinHeight = 120 };
        _summary = new TextBlock
        {
            Name = "Summary",
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold
        };
        _notes = new TextBlock
        {
            Name = "Notes",
            TextWrapping = TextWrapping.Wrap,
            Classes = { "muted" }
        };
        _fitLine = new TextBlock { Name = "FitLine", TextWrapping = TextWrapping.Wrap };
        _contents = new TextBlock
        {
            Name = "Contents",
            TextWrapping = TextWrapping.Wrap,
            Classes = { "muted" }
        };

        _proposals = proposals;
        _planner = planner;
        _outlines = outlines;
        _stampModels = stampModels;
        _tableModels = tableModels;
        // Joins the offered scales with the scales the proposals actually use, so every proposal's
        // scale can be selected. Example: scales [500, 1000] and proposals at 250 and 500 give
        // [250, 500, 1000], and the combo reads Automática, 1:250, 1:500, 1:1000.
        _scales = scales.Concat(proposals.Select(proposal => proposal.Plan.Scale))
            .Where(scale => scale > 0)
            .Distinct()
            .Order()
            .ToList();

        Name = DialogKey;
        Title = "Montar planta";
        HelpCommand = "help/01-primeira-vez/02-montar-planta-assistido.html";
        Width = 1240;
        Height = 760;
        AllowMaximize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Precheck keeps only the detail texts. PrecheckItems keeps the whole items so the caller
        // can open the window a link points to.
        Precheck = precheck.Select(item => item.Detail).ToList();
        PrecheckItems = precheck;

        foreach (GeoSheetProposal proposal in proposals)
        {
            _proposalList.Items.Add(Card(proposal));
        }

        _formatCombo.ItemsSource = new[] { "Automática" }.Concat(FormatNames).ToList();
        _orientationCombo.ItemsSource = new[] { "Automática", "Paisagem", "Retrato" };
        _formatCombo.SelectedIndex = 0;
        _orientationCombo.SelectedIndex = 0;
        _scaleCombo.ItemsSource = new[] { "Automática" }
            .Concat(_scales.Select(scale => "1:" + ProjectScale.Format(scale)))
            .ToList();
        _stampCombo.ItemsSource = _stampModels.Select(model => model.Name).ToList();
        _tableCombo.ItemsSource = new[] { "Sem tabelas" }
            .Concat(_tableModels.Select(model => model.Name))
            .ToList();
        _northCombo.ItemsSource = _northModels.Select(model => model.Name).ToList();
        _situationCombo.ItemsSource = SituationNames;
        // Every combo triggers a full RefreshPlan when its selection changes. These handlers are
        // attached after the initial SelectedIndex values are set, and _updating is still true at
        // this point anyway.
        foreach (ComboBox combo in new[]
            { _formatCombo, _orientationCombo, _scaleCombo, _stampCombo, _tableCombo, _northCombo, _printModeCombo, _situationCombo })
        { combo.SelectionChanged += SelectionChanged; }

        // Stays checked and disabled because a stamp is always placed. Only its model is chosen,
        // through the stamp combo.
        CheckBox stampCheck = new()
        {
            Name = "StampCheck",
            Content = AssistantTexts.StampModelOption,
            IsChecked = true,
            IsEnabled = false,
            Margin = new Thickness(0, 0, 14, 0)
        };
        ToolTip.SetTip(stampCheck, "O carimbo vai sempre na folha; o modelo se escolhe abaixo.");
        _tablesCheck.IsCheckedChanged += TablesChanged;
        ToolTip.SetTip(_infoCheck, "Mostra o rodapé na folha.");
        _infoCheck.IsCheckedChanged += InfoChanged;
        WrapPanel checks = new()
        {
            Orientation = Orientation.Horizontal,
            Children = { stampCheck, _tablesCheck, _infoCheck }
        };
        // One checkbox per block kind, named after the block key and stored in _blockChecks.
        // SetBlock, ApplyProposal and IsChecked all look the checkbox up there.
        foreach (GeoBlockKind kind in GeoSheetBlocks.Kinds)
        {
            CheckBox blockCheck = new()
            {
                Name = "BlockCheck" + GeoSheetBlocks.Key(kind),
                Content = GeoSheetBlocks.Label(kind),
                Margin = new Thickness(0, 0, 14, 0)
            };
            blockCheck.IsCheckedChanged += BlockChanged;
            _blockChecks[kind] = blockCheck;
            checks.Children.Add(blockCheck);
        }

        ToolTip.SetTip(_matriculaCheck, "Escreve o texto da matrícula na folha.");
        _matriculaCheck.IsCheckedChanged += MatriculaChanged;
        checks.Children.Add(_matriculaCheck);
        ToolTip.SetTip(_foldMarksCheck, "Desenha as marcas de dobra da folha.");
        _foldMarksCheck.IsCheckedChanged += FoldMarksChanged;
        checks.Children.Add(_foldMarksCheck);
        ToolTip.SetTip(_gridReferenceCheck, "Desenha a referência das margens da folha.");
        _gridReferenceCheck.IsCheckedChanged += GridReferenceChanged;
        checks.Children.Add(_gridReferenceCheck);
        ToolTip.SetTip(_limitMarksCheck, "Marca os limites para remontar as folhas.");
        _limitMarksCheck.IsCheckedChanged += LimitMarksChanged;
        checks.Children.Add(_limitMarksCheck);

        // Changing the card starts ApplyProposal, which replaces the field values, instead of
        // RefreshPlan.
        _proposalList.SelectionChanged += ProposalChanged;

        // Ok closes with true, Cancel closes with false, and the hand-edit button closes with
        // false after setting ManualRequested. The caller tells these outcomes apart with those
        // flags.
        DialogFooter footer = new("Montar a planta", "Cancelar", 88, true);
        _okButton = footer.Ok;
        _okButton.Name = "OkButton";
        _okButton.Click += OkClicked;
        Button manual = new() { Name = "ManualButton", Content = "Editar à mão…" };
        ToolTip.SetTip(manual, "Fecha e segue para a montagem à mão.");
        manual.Click += ManualClicked;
        footer.Cancel.Name = "CancelButton";
        footer.Cancel.Click += CancelClicked;
        footer.Actions.Children.Add(manual);
        Button editTexts = new() { Name = "EditTextsButton", Content = "Editar textos…" };
        ToolTip.SetTip(editTexts, "Edita os textos da planta.");
        editTexts.Click += EditTextsClicked;
        footer.Actions.Children.Add(editTexts);

        FieldGrid fields = new(2, true, 0);
        fields.Add(AssistantTexts.PaperFormat, _formatCombo, AssistantTexts.PaperFormatHelp,
            "A folha escolhida vale para a proposta.", false);
        fields.Add(AssistantTexts.OrientationLabel, _orientationCombo, AssistantTexts.OrientationHelp,
            "Automática segue o desenho.", false);
        fields.Add(AssistantTexts.ScaleOption, _scaleCombo, AssistantTexts.ScaleOptionHelp,
            "Automática usa a escala da proposta.", false);
        fields.Add(AssistantTexts.StampModelOption, _stampCombo, AssistantTexts.StampModelOptionHelp,
            "O carimbo que vai na folha.", false);
        fields.Add(AssistantTexts.TableModelOption, _tableCombo, AssistantTexts.TableModelOptionHelp,
            "As tabelas que vão na folha.", false);
        fields.Add(AssistantTexts.NorthModelOption, _northCombo, AssistantTexts.NorthModelOptionHelp,
            "O símbolo de norte da folha.", false);
        fields.Add(AssistantTexts.SituationOption, _situationCombo, AssistantTexts.SituationOptionHelp,
            "O fundo da planta de situação.", false);
        fields.Add(AssistantTexts.PrintModeOption, _printModeCombo, AssistantTexts.PrintModeOptionHelp,
            "Como a folha será impressa.", false);

        StackPanel proposalPanel = new() { Spacing = 4 };
        proposalPanel.Children.Add(_summary);
        proposalPanel.Children.Add(_fitLine);
        proposalPanel.Children.Add(_notes);
        proposalPanel.Children.Add(_contents);
        proposalPanel.Children.Add(new TextBlock
        {
            Text = AssistantTexts.Proposals,
            TextWrapping = TextWrapping.Wrap,
            Classes = { "hint" }
        });

        // When there are no precheck items, the section shows only the "none" text. Otherwise it
        // adds a list with one row per item.
        StackPanel precheckText = new() { Name = "PrecheckPanel", Spacing = 4 };
        precheckText.Children.Add(new TextBlock
        {
            Text = precheck.Count == 0
                ? AssistantTexts.PrecheckNone
                : AssistantTexts.PrecheckBefore,
            Classes = { "muted" }
        });
        if (precheck.Count > 0)
        {
            PropertyList prechecks = new(AssistantTexts.PrecheckTitle, 160);
            foreach (GeoPrecheckItem item in precheck)
            {
                // Each row keeps its own item in a local copy, so the Open button's handler
                // follows the link of the row that was clicked.
                GeoPrecheckItem captured = item;
                TextBlock label = new()
                {
                    Name = "PrecheckRow" + captured.Key,
                    Text = "Detalhe",
                    Classes = { "muted" },
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                ToolTip.SetTip(label, captured.Detail);
                Button open = new()
                {
                    Name = "PrecheckOpen" + captured.Key,
                    Content = "Abrir",
                    Classes = { "linklike" }
                };
                ToolTip.SetTip(open, "Abre a janela deste item: " + captured.Command);
                // Following a link closes the dialog, so the caller can open the window the item
                // names.
                open.Click += (_, _) => FollowLink(captured);
                prechecks.AddRow(captured.Key, captured.Name, captured.Status, new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { label, open }
                });
            }
            precheckText.Children.Add(prechecks);
        }

        StackPanel content = new();
        content.Children.Add(new SectionHeader("De 1 a 3", AssistantTexts.PrecheckHeading,
            AssistantTexts.PrecheckHeading + " Nada bloqueia: ajuste quando quiser e depois monte a planta.",
            AssistantTexts.PrecheckHeadingExplanation, precheckText, precheck.Count > 0)
        {
            HelpTopic = "help/01-primeira-vez/02-montar-planta-assistido.html:princip"
        });
        content.Children.Add(new SectionHeader("De 1 a 3", AssistantTexts.AdvancedFit,
            "Folha, tabelas e o que aparece na folha.",
            "São 3 propostas de montagem diferentes. Ajuste aqui folha, tabelas e carimbo se quiser — para montar do jeito que precisa.",
            checks, true)
        {
            HelpTopic = "help/01-primeira-vez/02-montar-planta-assistido.html:aprova"
        });
        content.Children.Add(new SectionHeader("De 1 a 3", AssistantTexts.FitOptions,
            "Folha, escala e orientação.",
            "Sem escolher: cada proposta já usa a folha, a escala e a orientação do desenho.",
            fields, true)
        {
            HelpTopic = "help/01-primeira-vez/02-montar-planta-assistido.html:aprova"
        });
        content.Children.Add(new SectionHeader("De 1 a 3", AssistantTexts.SheetContents,
            AssistantTexts.SituationOption, AssistantTexts.SituationList,
            proposalPanel, true)
        {
            HelpTopic = "help/01-primeira-vez/02-montar-planta-assistido.html:princip"
        });

        TextBlock proposalCount = new()
        {
            Name = "ProposalCount",
            Text = proposals.Count != 0 ? $"{proposals.Count} propostas" : "Nenhuma proposta.",
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(6, 4)
        };
        DockPanel listPane = new();
        DockPanel.SetDock(proposalCount, Dock.Top);
        listPane.Children.Add(proposalCount);
        listPane.Children.Add(new ScrollViewer { Content = _proposalList });
        Border half = new()
        {
            BorderThickness = new Thickness(1),
            Margin = new Thickness(8, 8, 0, 8),
            Child = listPane
        };
        half.Bind(Border.BorderBrushProperty, half.GetResourceObservable("Neutral80Brush"));
        half.Bind(Border.BackgroundProperty, half.GetResourceObservable("Neutral30Brush"));
        _preview.Margin = new Thickness(8);
        _preview.Width = PreviewWidth;

        Grid split = new();
        split.ColumnDefinitions = new ColumnDefinitions($"{ListWidth},*,Auto");
        split.Children.Add(half);
        ScrollViewer rightScroll = new() { Content = content };
        Grid.SetColumn(rightScroll, 1);
        split.Children.Add(rightScroll);
        Grid.SetColumn(_preview, 2);
        split.Children.Add(_preview);

        DockPanel owned = new();
        DockPanel.SetDock(footer, Dock.Bottom);
        owned.Children.Add(footer);
        owned.Children.Add(split);
        Content = owned;

        // Lowered before the initial selection so the SelectionChanged it raises runs
        // ApplyProposal and fills the fields and preview from that proposal.
        _updating = false;
        // Selects the first recommended proposal. When none is recommended, FindIndex gives -1 and
        // Math.Max turns it into 0, the first card.
        _proposalList.SelectedIndex = proposals.Count > 0
            ? Math.Max(0, proposals.ToList().FindIndex(proposal => proposal.Recommended))
            : -1;
        // With no proposals nothing gets selected and ShowPlan never runs, so Ok stays disabled.
        if (proposals.Count == 0)
        {
            _okButton.IsEnabled = false;
        }
    }

    /// <summary>O que o confere pediu para corrigir, e as explicações todas.</summary>
    public IReadOnlyList<string> Precheck { get; }

    /// <summary>Os itens de Antes de montar, para o comando saber o que abrir.</summary>
    public IReadOnlyList<GeoPrecheckItem> PrecheckItems { get; }

    /// <summary>O comando do item de Antes de montar que se pediu para abrir.</summary>
    public string? LinkRequested { get; private set; }

    /// <summary>O item de Antes de montar que se pediu para abrir.</summary>
    public GeoPrecheckItem? LinkItem { get; private set; }

    /// <summary>Segue um link do confere para a janela que o item cita.</summary>
    public void FollowLink(GeoPrecheckItem item)
    {
        // Closing with false and setting LinkRequested lets the caller tell a followed link apart
        // from Cancel, which leaves these properties null.
        LinkRequested = item.Command;
        LinkItem = item;
        Close(false);
    }

    public IReadOnlyList<GeoSheetProposal> Proposals => _proposals;

    /// <summary>
    /// Null when nothing is selected (index -1) or when the index falls outside _proposals.
    /// </summary>
    public GeoSheetProposal? Selected =>
        _proposalList.SelectedIndex >= 0 && _proposalList.SelectedIndex < _proposals.Count
            ? _proposals[_proposalList.SelectedIndex] : null;

    /// <summary>As opções vistas (escala, formato, tabelas, carimbo).</summary>
    public GeoSheetOptions? Options { get; private set; }

    /// <summary>
    /// The plan shown in the preview. RefreshPlan sets it to null when the planner fails, and
    /// MoveBlock then has nothing to move.
    /// </summary>
    public GeoSheetPlan? Plan { get; private set; }

    /// <summary>Pediu para editar à mão em vez de usar uma das propostas.</summary>
    public bool ManualRequested { get; private set; }

    /// <summary>Edita os textos do desenho; quando confirma, a planta é refeita.</summary>
    public Func<Window, Task<bool>>? EditTexts { get; set; }

    /// <summary>
    /// The plan is rebuilt only when the callback reports a confirmed edit. A missing callback or a
    /// false result leaves everything as it was.
    /// </summary>
    public async Task EditTextsAsync()
    {
        if (EditTexts is not null && await EditTexts(this))
        {
            RefreshPlan();
        }
    }

    /// <summary>
    /// Follows the Ok button: enabled after a plan is shown, disabled when there are no proposals
    /// or the planner failed.
    /// </summary>
    public bool CanCreate => _okButton.IsEnabled;

    public string SummaryText => _summary.Text ?? string.Empty;

    public string NotesText => _notes.Text ?? string.Empty;

    /// <summary>
    /// An unknown id makes FindIndex return -1, which clears the list selection. ApplyProposal then
    /// returns at once, so the fields and plan on screen stay as they were.
    /// </summary>
    public void Select(string id)
    {
        _proposalList.SelectedIndex = _proposals.ToList().FindIndex(proposal => proposal.Id == id);
    }

    /// <summary>Formato fixo (ou nulo para o automático).</summary>
    public string? Format
    {
        // Index 0 ("Automática"), or no selection, gives null. Index 2, for example, gives
        // FormatNames[1], which is "A1".
        get => _formatCombo.SelectedIndex <= 0 ? null : FormatNames[_formatCombo.SelectedIndex - 1];
        // A name not in FormatNames gives IndexOf -1, and adding 1 makes it 0, so unknown formats
        // fall back to automatic.
        set => _formatCombo.SelectedIndex = value is null ? 0 : Array.IndexOf(FormatNames, value) + 1;
    }

    /// <summary>Orientação fixa (ou nulo para a automática).</summary>
    public bool? Landscape
    {
        // Combo order is Automática, Paisagem, Retrato, so 1 means landscape, 2 means portrait,
        // and anything else means automatic.
        get => _orientationCombo.SelectedIndex switch { 1 => true, 2 => false, _ => null };
        set => _orientationCombo.SelectedIndex = value is null ? 0 : value.Value ? 1 : 2;
    }

    public string FitLine => _fitLine.Text ?? string.Empty;

    public string ContentsText => _contents.Text ?? string.Empty;

    /// <summary>Escala fixa (ou zero para a automática).</summary>
    public int Scale
    {
        // Zero stands for automatic. With _scales [250, 500, 1000], index 2 gives 500.
        get => _scaleCombo.SelectedIndex <= 0 ? 0 : _scales[_scaleCombo.SelectedIndex - 1];
        // A scale that is zero, negative or not in _scales selects index 0 (automatic). Otherwise
        // the list position is shifted by one to skip "Automática".
        set => _scaleCombo.SelectedIndex = value > 0 && _scales.IndexOf(value) is var index && index >= 0
            ? index + 1 : 0;
    }

    /// <summary>Carimbo utilizado (nulo = automático).</summary>
    public string? StampModel
    {
        // The stamp combo has no automatic entry, so index 0 is the first model. Null comes back
        // only with no selection or an index past the model list.
        get => _stampCombo.SelectedIndex is >= 0 and var index && index < _stampModels.Count
            ? _stampModels[index].Id : null;
        // An unknown id, or null, selects the first stamp model instead of leaving the combo
        // empty.
        set => _stampCombo.SelectedIndex =
            Math.Max(0, _stampModels.ToList().FindIndex(model => model.Id == value));
    }

    /// <summary>Tabelas usadas (nulo = sem tabelas).</summary>
    public string? TableModel
    {
        // Index 0 is "Sem tabelas" and gives null. Index i stands for _tableModels[i - 1].
        get => _tableCombo.SelectedIndex <= 0 ? null : _tableModels[_tableCombo.SelectedIndex - 1].Id;
        // Null selects "Sem tabelas". An unknown id gives FindIndex -1 plus 1, which is 0, so it
        // also ends up with no tables.
        set => _tableCombo.SelectedIndex = value is null ? 0 :
            _tableModels.ToList().FindIndex(model => model.Id == value) + 1;
    }

    /// <summary>Modelo do símbolo de norte.</summary>
    public string? NorthModel
    {
        // With no selection, AssistantTexts.GeoNorthition is returned in place of a model id.
        get => _northCombo.SelectedIndex < 0 ? AssistantTexts.GeoNorthition
            : _northModels[_northCombo.SelectedIndex].Id;
        // An unknown id, or null, selects the first north model.
        set => _northCombo.SelectedIndex = Math.Max(0,
            _northModels.ToList().FindIndex(model => model.Id == value));
    }

    /// <summary>De onde vem a situação no fundo da planta: ilustração, tipo
    /// de mapa ou nada.</summary>
    public string? Situation
    {
        // Indices 0 to 3 are read from GeoSheetBlocks.MapTypes, 5 is the image and every other
        // index is "none". This follows the order of SituationNames, where 4 is "none" and 5 is
        // the image.
        get => _situationCombo.SelectedIndex switch
        {
            >= 0 and < 4 => GeoSheetBlocks.MapTypes[_situationCombo.SelectedIndex],
            5 => SituationImageName,
            _ => SituationNone
        };
        set
        {
            // Any value other than "image" or "none" is taken as a map type. One that MapTypes
            // does not contain gives IndexOf -1, which becomes 0, the first map type.
            _situationCombo.SelectedIndex = value switch
            {
                SituationImageName => 5,
                SituationNone => 4,
                _ => Math.Max(0, GeoSheetBlocks.MapTypes.ToList().IndexOf(value!))
            };
        }
    }

    /// <summary>
    /// Reduces a block's situation settings to the single value the Situation property uses: the
    /// map type when the source is a map, otherwise the source itself.
    /// </summary>
    private static string SituationOf(GeoBlockOptions block) =>
        block.SituationSource == SituationMapSource
            ? block.SituationMapType
            : block.SituationSource;

    /// <summary>
    /// Applies a Situation value to block options. "image" keeps the image only if a path is stored
    /// and otherwise falls back to "none". "none" clears the source. A map type returns the same
    /// block when it already matches, or switches to a map source with that type and drops the
    /// image path.
    /// </summary>
    private static GeoBlockOptions WithSituation(GeoBlockOptions block, string? value) =>
        value == SituationImageName
            ? block with
            {
                SituationSource = block.SituationImage.Length > 0 ? SituationImageName : SituationNone
            }
            : value == SituationNone
                ? block with { SituationSource = SituationNone }
                : block.SituationSource == SituationMapSource
                    && block.SituationMapType == value
                        ? block
                        : block with
                        {
                            SituationSource = SituationMapSource,
                            SituationMapType = value!,
                            SituationImage = string.Empty
                        };

    /// <summary>Marca ou desmarca um bloco da folha.</summary>
    public void SetBlock(GeoBlockKind kind, bool on)
    {
        // Setting the checkbox raises IsCheckedChanged, which rebuilds the plan unless _updating
        // is set.
        _blockChecks[kind].IsChecked = on;
    }

    /// <summary>Marca ou desmarca as tabelas.</summary>
    public void SetTables(bool on)
    {
        _tablesCheck.IsChecked = on;
    }

    /// <summary>Marca ou desmarca o rodapé interno.</summary>
    public void SetInfo(bool on)
    {
        _infoCheck.IsChecked = on;
    }

    /// <summary>Move um bloco da primeira folha, sem sair do quadro; a posição
    /// vai nas opções da próxima montagem.</summary>
    public bool MoveBlock(GeoBlockKind kind, double dxMm, double dyMm)
    {
        // Only blocks on sheet 1 can be moved, because that is the sheet the thumbnail shows. It
        // returns false when there is no plan or the plan has no block of this kind.
        GeoSheetBlock? block = Plan?.Blocks.FirstOrDefault(item =>
            item.Kind == kind && item.Sheet == 1);
        if (block is null)
        {
            return false;
        }

        (int, string) key = (1, "block:" + GeoSheetBlocks.Key(kind));
        // The first move starts from the block's lower-left corner in the current plan. Later
        // moves add to the position already stored, so drags add up.
        Vector3d origin = _positions.TryGetValue(key, out Vector3d placed)
            ? placed : new Vector3d(block.Box.MinX, block.Box.MinY, 0);
        Rect2d frame = Plan!.Frame;
        // Keeps the whole block inside the frame. Example: frame MinX 20, MaxX 400, width 100,
        // origin 250 and dx 200 give 450, which is clamped to 300.
        double x = Math.Clamp(origin.X + dxMm, frame.MinX, frame.MaxX - block.Box.Width);
        double y = Math.Clamp(origin.Y + dyMm, frame.MinY, frame.MaxY - block.Box.Height);
        _positions[key] = new Vector3d(x, y, 0);
        // Options get a copy of the positions so later drags do not change options already handed
        // out. When no options exist yet, they stay null.
        Options = Options is null ? null : Options with
        {
            Positions = new Dictionary<(int, string), Vector3d>(_positions)
        };
        // Only the thumbnail is redrawn here. The planner is not called again, and the new
        // positions reach it with the next RefreshPlan.
        RefreshThumbnail();
        return true;
    }

    public IReadOnlyDictionary<(int Sheet, string Key), Vector3d> Positions => _positions;

    /// <summary>Põe nos campos as opções da proposta escolhida e mostra o
    /// plano dela.</summary>
    private void ApplyProposal()
    {
        // Returns while the controls are being filled, and when Select cleared the selection or
        // the index is out of range.
        if (_updating || Selected is not { } proposal)
        {
            return;
        }

        // Raised so each assignment below does not start its own RefreshPlan. Every change handler
        // checks it first.
        _updating = true;
        // Drag positions belong to the previous proposal's plan, so they are discarded.
        _positions.Clear();
        // Format, orientation and scale go back to automatic, so the proposal's own choices apply.
        _formatCombo.SelectedIndex = 0;
        _orientationCombo.SelectedIndex = 0;
        _scaleCombo.SelectedIndex = 0;
        StampModel = proposal.Plan.StampModel.Id;
        TableModel = proposal.Options.TableModel;
        NorthModel = proposal.Plan.BlockOptions.NorthModel;
        Situation = SituationOf(proposal.Plan.BlockOptions);
        _tablesCheck.IsChecked = proposal.Options.Tables;
        _foldMarksCheck.IsChecked = proposal.Options.FoldMarks;
        _gridReferenceCheck.IsChecked = proposal.Options.GridReference;
        _limitMarksCheck.IsChecked = proposal.Options.LimitMarks;
        _infoCheck.IsChecked = proposal.Options.Info;
        _printModeCombo.SelectedIndex = proposal.Options.Monochrome ? 1 : 0;
        foreach ((GeoBlockKind kind, CheckBox check) in _blockChecks)
        {
            check.IsChecked = proposal.Plan.BlockOptions.Has(kind);
        }

        _matriculaCheck.IsChecked = proposal.Plan.BlockOptions.MatriculaText;

        // Lowered before showing the plan so later user changes reach RefreshPlan again.
        _updating = false;
        // Takes the proposal's options as they are, with the block settings from its plan. The
        // proposal's stored plan is shown without calling the planner.
        Options = proposal.Options with { Blocks = proposal.Plan.BlockOptions };
        ShowPlan(proposal.Plan);
    }

    private void RefreshPlan()
    {
        if (_updating || Selected is not { } proposal)
        {
            return;
        }

        // Always starts from the selected proposal's own options, so overrides do not pile up
        // across refreshes.
        GeoSheetOptions options = proposal.Options;
        // A fixed format sends the chosen format, orientation and scale, and clears any custom
        // size so the named paper is used.
        if (Format is { } format)
        {
            options = options with
            {
                Format = format,
                Landscape = Landscape,
                Scale = Scale,
                CustomWidth = 0,
                CustomHeight = 0
            };
        }
        else if (Scale > 0 || Landscape is not null)
        {
            // When only the scale or orientation is fixed, the paper of the proposal's plan is
            // kept, named "Personalizado" with its size when it is custom, so the planner does not
            // choose a different paper. An automatic orientation keeps the plan's orientation.
            options = options with
            {
                Scale = Scale,
                Format = proposal.Plan.Format.IsCustom
                    ? "Personalizado"
                    : proposal.Plan.Format.Name,
                Landscape = Landscape ?? proposal.Plan.Landscape,
                CustomWidth = proposal.Plan.Format.Width,
                CustomHeight = proposal.Plan.Format.Height
            };
        }

        // Copies every other control into the options. An unset checkbox counts as off, and print
        // mode index 1 means monochrome.
        options = options with
        {
            StampModel = StampModel,
            TableModel = TableModel,
            Tables = _tablesCheck.IsChecked ?? false,
            FoldMarks = _foldMarksCheck.IsChecked ?? false,
            GridReference = _gridReferenceCheck.IsChecked ?? false,
            LimitMarks = _limitMarksCheck.IsChecked ?? false,
            Info = _infoCheck.IsChecked ?? false,
            Monochrome = _printModeCombo.SelectedIndex == 1,
            Blocks = WithSituation(proposal.Plan.BlockOptions, Situation) with
            {
                Enabled = GeoSheetBlocks.Kinds.Where(IsChecked).ToList(),
                NorthModel = NorthModel,
                MatriculaText = _matriculaCheck.IsChecked ?? false
            },
            Positions = _positions.Count > 0 ? new Dictionary<(int Sheet, string Key), Vector3d>(_positions) : null
        };
        Options = options;
        // Only these two exception types are turned into a message. Any other exception thrown by
        // the planner reaches the caller of RefreshPlan.
        try
        {
            ShowPlan(_planner(options));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // A failed plan clears the texts and the preview, shows the error in the notes and
            // disables Ok until a later change yields a plan.
            Plan = null;
            _summary.Text = string.Empty;
            _fitLine.Text = string.Empty;
            _contents.Text = string.Empty;
            _notes.Text = ex.Message;
            _okButton.IsEnabled = false;
            _preview.Child = null;
        }
    }

    /// <summary>
    /// Used both for a proposal's stored plan and for a plan the planner returned. It is the only
    /// place that enables Ok again.
    /// </summary>
    private void ShowPlan(GeoSheetPlan plan)
    {
        Plan = plan;
        _summary.Text = plan.Summary
            + (plan.Details.Count > 0
                ? AssistantTexts.SheetDetails + string.Join(
                    " · ", plan.Details.Select(GeoSheetDetails.Title))
                : string.Empty);
        // With warnings, the notes show the warnings followed by the notes. With notes only, they
        // show the notes and the adjust hint. With neither, they show that all sheets fit.
        _notes.Text = plan.Warnings.Count > 0
            ? string.Join(AssistantTexts.WarningJoin, plan.Warnings.Concat(plan.Notes))
            : plan.Notes.Count > 0
                ? string.Join(AssistantTexts.WarningJoin, plan.Notes)
                    + AssistantTexts.AdjustSheetList
                : AssistantTexts.AllSheetsFit;
        _fitLine.Text = GeoSheetProposals.FitText(plan) + ".";
        _contents.Text = AssistantTexts.ContentsColon
            + string.Join(AssistantTexts.ContentsJoin, GeoSheetProposals.Contents(plan))
            + ".";
        _okButton.IsEnabled = true;
        RefreshThumbnail();
    }

    /// <summary>Redesenha a miniatura da primeira folha na caixa da direita,
    /// com os blocos arrastáveis.</summary>
    private void RefreshThumbnail()
    {
        // Nothing is drawn while there is no plan, so after a planner failure the preview stays
        // empty.
        if (Plan is not { } plan)
        {
            return;
        }

        // Draws sheet 1 only, with the current drag positions, so moved blocks appear where they
        // were dropped.
        _thumb = GeoSheetThumbnail.Create(plan, 1, _outlines, PreviewWidth, PreviewHeight,
            AssistantTexts.Sheet + " 1", _positions);
        // Only rectangles tagged with a string are made draggable. The drag code reads the block
        // key back from that tag.
        foreach (Rectangle block in _thumb.Canvas.Children.OfType<Rectangle>().Where(rectangle =>
            rectangle.Tag is string))
        {
            AddDrag(block);
        }

        // The caption below the thumbnail says whether the plan fits on one sheet or shows one of
        // several sheets.
        _preview.Child = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                _thumb.Paper,
                new TextBlock
                {
                    Text = plan.Sheets == 1 ? AssistantTexts.SheetEntire
                        : AssistantTexts.OneOf + plan.Sheets + AssistantTexts.SheetsWord,
                    Classes = { "hint" }
                }
            }
        };
    }

    /// <summary>Deixa arrastar um bloco da miniatura; ao soltar, o bloco é
    /// movido na folha pela distância arrastada.</summary>
    private void AddDrag(Rectangle rectangle)
    {
        // The press point is kept per rectangle in this local variable and is null when no drag is
        // under way.
        Point? start = null;
        rectangle.Cursor = new Cursor(StandardCursorType.SizeAll);
        rectangle.PointerPressed += (_, e) =>
        {
            // Positions are taken in canvas coordinates. The pointer is captured so move and
            // release still reach this rectangle if the cursor leaves it.
            start = e.GetPosition(_thumb!.Canvas);
            e.Pointer.Capture(rectangle);
            e.Handled = true;
        };
        rectangle.PointerMoved += (_, e) =>
        {
            if (start is { } origin)
            {
                Point now = e.GetPosition(_thumb!.Canvas);
                // Only shifts the rectangle on screen while dragging. The real move happens on
                // release.
                rectangle.RenderTransform = new TranslateTransform(
                    now.X - origin.X, now.Y - origin.Y);
            }
        };
        rectangle.PointerReleased += (_, e) =>
        {
            if (start is not { } origin || _thumb is not { } thumb)
            {
                return;
            }

            Point now = e.GetPosition(thumb.Canvas);
            start = null;
            e.Pointer.Capture(null);
            // Finds the block kind whose "block:" key equals the rectangle's tag. With no match,
            // FirstOrDefault yields the enum's default value.
            GeoBlockKind kind = GeoSheetBlocks.Kinds.FirstOrDefault(item =>
                "block:" + GeoSheetBlocks.Key(item) == (string)rectangle.Tag!);
            // Dividing the pixel distance by thumb.Scale gives sheet units. The vertical sign is
            // flipped because screen y and sheet y run in opposite directions. When the move
            // succeeds, the thumbnail is rebuilt, and the temporary translation goes away with the
            // old rectangle.
            MoveBlock(kind, (now.X - origin.X) / thumb.Scale,
                -((now.Y - origin.Y) / thumb.Scale));
        };
    }

    /// <summary>Um cartão da lista: miniatura, título, por que cabe, métricas
    /// e alertas.</summary>
    private Control Card(GeoSheetProposal proposal)
    {
        // Card thumbnails are built once, without drag positions, from each proposal's stored
        // plan, so overrides made later in the fields do not change them.
        GeoSheetThumb small = GeoSheetThumbnail.Create(
            proposal.Plan, 1, _outlines, CardThumbWidth, CardThumbHeight,
            AssistantTexts.Sheet + " " + proposal.Id, null);
        TextBlock title = new()
        {
            Text = proposal.Title,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        StackPanel header = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { title }
        };
        StackPanel panel = new()
        {
            Name = "Proposal" + proposal.Id,
            Spacing = 4,
            Width = 210,
            Margin = new Thickness(4),
            Children = { small.Paper, header }
        };
        // The badge is added only to recommended proposals.
        if (proposal.Recommended)
        {
            TextBlock badge = new()
            {
                Name = "RecommendedBadge",
                Text = AssistantTexts.Recommended,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Bind(TextBlock.ForegroundProperty, badge.GetResourceObservable("Neutral10Brush"));
            header.Children.Add(badge);
        }

        // A recommended card explains why it was recommended. The others show how the plan fits.
        panel.Children.Add(new TextBlock
        {
            Name = "Fit" + proposal.Id,
            Text = proposal.Recommended ? AssistantTexts.WhyFits + proposal.Reason + "." : proposal.Fit + ".",
            TextWrapping = TextWrapping.Wrap,
            Classes = { "hint" }
        });
        panel.Children.Add(new TextBlock
        {
            Name = "Metrics" + proposal.Id,
            Text = proposal.Metrics,
            TextWrapping = TextWrapping.Wrap
        });
        foreach ((string detail, int index) in proposal.Alerts.Select((item, index) =>
            (item, index)))
        {
            // When the proposal has a stamp problem, its first alert is that problem. It is drawn
            // in the error brush, and the other alerts in a neutral one.
            bool problem = proposal.StampProblem is not null && index == 0;
            TextBlock alert = new()
            {
                Name = problem ? "StampAlert" + proposal.Id : $"Alert{proposal.Id}_{index}",
                Text = detail,
                TextWrapping = TextWrapping.Wrap
            };
            alert.Bind(TextBlock.ForegroundProperty,
                alert.GetResourceObservable(problem ? "Error40Brush" : "Neutral70Brush"));
            panel.Children.Add(alert);
        }

        // Hovering a card lists that proposal's contents.
        ToolTip.SetTip(panel, string.Join(AssistantTexts.ProposalSheetsJoin, proposal.Contents));
        return panel;
    }

    /// <summary>
    /// Every field combo is created with the same width and the "field" class.
    /// </summary>
    private static ComboBox Combo(string name) => new()
    {
        Name = name,
        Width = 240,
        Classes = { "field" }
    };

    /// <summary>
    /// Order matters: 0 to 3 are the map types, 4 is "none" and 5 is the image, as the Situation
    /// getter and setter expect.
    /// </summary>
    public static readonly IReadOnlyList<string> SituationNames = Array.AsReadOnly(new[]
    {
        AssistantTexts.SituationCadastre,
        AssistantTexts.SituationOpenStreet,
        AssistantTexts.SituationOpenTopo,
        AssistantTexts.SituationRecord,
        AssistantTexts.SituationNone,
        AssistantTexts.SituationImage
    });

    /// <summary>
    /// Every field and checkbox change rebuilds the plan from scratch through RefreshPlan. The
    /// _updating guard makes these calls do nothing while ApplyProposal fills the controls.
    /// </summary>
    private void SelectionChanged(object? sender, SelectionChangedEventArgs e) => RefreshPlan();

    private void TablesChanged(object? sender, RoutedEventArgs e) => RefreshPlan();

    private void InfoChanged(object? sender, RoutedEventArgs e) => RefreshPlan();

    private void BlockChanged(object? sender, RoutedEventArgs e) => RefreshPlan();

    private void MatriculaChanged(object? sender, RoutedEventArgs e) => RefreshPlan();

    private void FoldMarksChanged(object? sender, RoutedEventArgs e) => RefreshPlan();

    private void GridReferenceChanged(object? sender, RoutedEventArgs e) => RefreshPlan();

    private void LimitMarksChanged(object? sender, RoutedEventArgs e) => RefreshPlan();

    /// <summary>
    /// A different card resets the fields to that proposal instead of rebuilding from the current
    /// fields.
    /// </summary>
    private void ProposalChanged(object? sender, SelectionChangedEventArgs e) => ApplyProposal();

    /// <summary>
    /// Ok closes with true. The caller then uses Selected, Options, Plan and Positions.
    /// </summary>
    private void OkClicked(object? sender, RoutedEventArgs e) => Close(true);

    /// <summary>
    /// Closes with false like Cancel, but ManualRequested lets the caller continue with the
    /// hand-edit path.
    /// </summary>
    private void ManualClicked(object? sender, RoutedEventArgs e)
    {
        ManualRequested = true;
        Close(false);
    }

    private void CancelClicked(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>
    /// async void because it is an event handler. An exception from the text editor is not observed
    /// by any caller.
    /// </summary>
    private async void EditTextsClicked(object? sender, RoutedEventArgs e) => await EditTextsAsync();

    /// <summary>
    /// An unset checkbox counts as off. RefreshPlan uses this to build the list of enabled block
    /// kinds.
    /// </summary>
    private bool IsChecked(GeoBlockKind kind) => _blockChecks[kind].IsChecked ?? false;
}
