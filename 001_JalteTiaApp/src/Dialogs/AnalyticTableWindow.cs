/*
 * Edits a working copy of table models in a three-part window: a list of cards with preview
 * thumbnails, a form for the selected model, and a large preview. Every control event goes through
 * Apply. Apply builds a new record with `with`, skips results equal to the stored one, and stores
 * the rest. It also records the id in Edited, takes it out of Restored, redraws the previews, and
 * rebuilds the form only when asked. Refresh fills the form with the `loading` flag raised, so
 * values written into controls are not written back into the model. After the window closes,
 * callers read Models, Edited, Restored, Choice, Gleba and DrawingDefault.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Editor dos modelos de quadro analítico.
///
/// Lista os modelos — fábrica e do usuário —, mantém um preview por linha, e
/// edita o modelo escolhido: colunas (marcação, cabeçalho próprio, grupo,
/// decimais, formato dos valores, ordem) e as propriedades do próprio modelo
/// (título, grupos, rodapés, alturas, moldura, linhas e reticulado).
/// </summary>
public sealed class AnalyticTableWindow : UmbrellaWindow
{
    public const string DialogKey = "QuadroAnalitico";

    /// <summary>Como o quadro analítico é evocado.</summary>
    public enum Purpose
    {
        /// <summary>
        /// Insert shows the gleba combo (when glebas are given) and the drawing-default check.
        /// Change shows only the check. Element hides the list, narrows the window and adds the
        /// decision buttons.
        /// </summary>
        Insert,
        Change,
        Options,
        Element
    }

    /// <summary>Decisões da janela para o toque na tabela.</summary>
    public enum ElementChoice
    {
        /// <summary>
        /// Accept, and so the OK button, picks Apply; the other three are picked only by the extra
        /// footer buttons that Element mode adds.
        /// </summary>
        Apply,
        SaveAsModel,
        ApplyToAll,
        Revert
    }

    /// <summary>Ordem fixa dos modos de zebra nas telas.</summary>
    public static readonly string[] ZebraNames = { cpk.iqh.bcF(), cpk.iqh.bcf(), cpk.iqh.bcG() };

    /// <summary>
    /// Fixed culture for formatting and parsing the per-column decimals box, so its text does not
    /// follow the user's regional settings.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.GetCultureInfo(cpk.iqh.bR());

    /// <summary>
    /// Value/label pairs for the format combo of Azimuth columns: the label is shown, and the value
    /// at the same index is what gets stored in the column.
    /// </summary>
    private static readonly (string Value, string Label)[] LengthFormats =
    {
        (cpk.iqh.bcg(), cpk.iqh.bcH()),
        (cpk.iqh.bch(), cpk.iqh.bcI())
    };

    /// <summary>
    /// Pairs for LatLong columns: the same two pairs as LengthFormats, with one more placed between
    /// them.
    /// </summary>
    private static readonly (string Value, string Label)[] AreaFormats =
    {
        (cpk.iqh.bcg(), cpk.iqh.bcH()),
        (cpk.iqh.bci(), cpk.iqh.bcJ()),
        (cpk.iqh.bch(), cpk.iqh.bcI())
    };

    /// <summary>
    /// Working list kept index-aligned with list.Items; every add or remove touches both at the
    /// same index, because Selected, Apply and Restore index models by list.SelectedIndex.
    /// </summary>
    private readonly List<GeoTableModel> models;
    /// <summary>
    /// Ids of the factory models; they block deleting, lock name editing outside Element mode, and
    /// decide whether restore is offered.
    /// </summary>
    private readonly HashSet<string> factoryIds;
    /// <summary>
    /// Renderer supplied by the caller; this class calls it only for models that have at least one
    /// column.
    /// </summary>
    private readonly Func<GeoTableModel, Bitmap?> preview;
    /// <summary>
    /// Card image per model id, so Repreview can swap a thumbnail and label in place without
    /// rebuilding the list.
    /// </summary>
    private readonly Dictionary<string, Image> images = new Dictionary<string, Image>(StringComparer.Ordinal);
    private readonly ListBox list = new ListBox
    {
        Name = cpk.iqh.bbg(),
        SelectionMode = SelectionMode.Single
    };
    private readonly PreviewPane previewPane = new PreviewPane(cpk.iqh.bbH(), 420, 300);
    private readonly TextBox nameBox = new TextBox
    {
        Name = cpk.iqh.bbh(),
        Classes = { cpk.iqh.qE() }
    };
    private readonly Border columnsHost = new Border { Name = cpk.iqh.bbI() };
    private readonly TextBox titleBox = new TextBox
    {
        Name = cpk.iqh.bbi(),
        Classes = { cpk.iqh.qE() },
        Watermark = cpk.iqh.bbJ()
    };
    private readonly CheckBox groupsBox = new CheckBox { Name = cpk.iqh.bbj(), Content = cpk.iqh.bbK() };
    private readonly CheckBox footerSglBox = new CheckBox { Name = cpk.iqh.bbk(), Content = cpk.iqh.bbL() };
    private readonly CheckBox footerUtmBox = new CheckBox { Name = cpk.iqh.bbl(), Content = cpk.iqh.bbM() };
    private readonly NumberField textHeightField = new NumberField(cpk.iqh.bbm(), 0.5, 10.0, 0.1, 2, cpk.iqh.bbN(), 90);
    private readonly NumberField headerHeightField = new NumberField(cpk.iqh.bbn(), 0.5, 10.0, 0.1, 2, cpk.iqh.bbN(), 90);
    private readonly NumberField titleHeightField = new NumberField(cpk.iqh.bbO(), 0.5, 15.0, 0.1, 2, cpk.iqh.bbN(), 90);
    private readonly ComboBox zebraStyleBox = new ComboBox { Name = cpk.iqh.bbo(), Classes = { cpk.iqh.qE() }, Width = 170.0, ItemsSource = ZebraNames };
    private readonly WindowColorBox zebraColorBox = new WindowColorBox(cpk.iqh.bbP()) { AciOnly = true, MinWidth = 130.0, Classes = { cpk.iqh.qE() } };
    private readonly NumberField zebraTransparencyField = new NumberField(cpk.iqh.bbp(), 0.0, 90.0, 5.0, 0, cpk.iqh.Pl(), 90);
    private readonly NumberField frameField = new NumberField(cpk.iqh.bbQ(), 0.0, 3.0, 0.05, 2, cpk.iqh.bbN(), 90);
    private readonly NumberField linesField = new NumberField(cpk.iqh.bbq(), 0.0, 2.11, 0.01, 2, cpk.iqh.bbN(), 90);
    private readonly NumberField maxRowsField = new NumberField(cpk.iqh.bbR(), 0.0, 1000.0, 5.0, 0, cpk.iqh.FE(), 90);
    private readonly CheckBox blocksBox = new CheckBox { Name = cpk.iqh.bbr(), Content = cpk.iqh.bbS() };
    private readonly Button restoreButton = new Button { Name = cpk.iqh.bbs(), Content = cpk.iqh.bbT() };
    private readonly Button deleteButton = new Button { Name = cpk.iqh.bbt(), Content = cpk.iqh.aQL() };
    private readonly ComboBox glebaBox = new ComboBox { Name = cpk.iqh.bbU(), Classes = { cpk.iqh.qE() }, Width = 200.0 };
    private readonly CheckBox drawingDefaultBox = new CheckBox { Name = cpk.iqh.bbu(), Content = cpk.iqh.bbV() };
    /// <summary>
    /// Raised for the whole of Refresh; Apply and the column-row text handlers check it so controls
    /// being filled do not write back into the model.
    /// </summary>
    private bool loading;
    private readonly Purpose mode;
    /// <summary>
    /// Set only when the gleba combo is built in Insert mode; otherwise it stays 0, which makes
    /// Gleba report 0.
    /// </summary>
    private readonly int glebaCount;

    /// <summary>
    /// Opens in Options mode over the available models, with a renderer that gives no bitmap, so
    /// cards and preview show no image.
    /// </summary>
    public AnalyticTableWindow() : this(GeoTableModels.Available(null), cpk.iqh.xg(), model => null, Purpose.Options)
    {
    }

    public AnalyticTableWindow(IReadOnlyList<GeoTableModel> models, string current,
        Func<GeoTableModel, Bitmap?> preview, Purpose purpose,
        IReadOnlyList<string>? glebas = null)
    {
        // Factory ids are copied into a set once, so the membership checks in Refresh and
        // DeleteSelected do not walk the factory list.
        var fixedIds = new HashSet<string>();
        foreach (string factoryId in GeoTableModels.Factory.Select(m => m.Id))
            fixedIds.Add(factoryId);
        factoryIds = fixedIds;
        this.Name = cpk.iqh.bbv();
        // In Element mode the title embeds the first gleba, or a fixed text when no glebas are
        // given.
        Title = purpose is Purpose.Element
            ? cpk.iqh.bbw() + (glebas?.FirstOrDefault() ?? cpk.iqh.Zw()) + cpk.iqh.bbX()
            : cpk.iqh.bbW();
        HelpCommand = cpk.iqh.JX();
        // Element mode hides the list column, so the window is narrower.
        Width = purpose is Purpose.Element ? 1040.0 : 1240.0;
        Height = 760;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Edits replace records in this copy, so the caller's list is left as it was until it
        // reads Models.
        this.models = new List<GeoTableModel>(models);
        this.preview = preview;
        mode = purpose;

        // One card per model in the same order, which sets up the index alignment between models
        // and list.Items.
        foreach (GeoTableModel model in this.models)
            list.Items.Add(Card(model));

        list.SelectionChanged += (_, _) => Refresh();

        // Blank or whitespace-only text keeps the current name, so clearing the box never leaves a
        // model unnamed; the card label follows through Repreview.
        nameBox.TextChanged += (_, _) => Apply(model =>
        {
            var trimmed = nameBox.Text?.Trim();
            return model with { Name = trimmed is { Length: > 0 } ? trimmed : model.Name };
        }, false);
        titleBox.TextChanged += (_, _) => Apply(model => model with { Title = titleBox.Text ?? string.Empty }, false);
        groupsBox.IsCheckedChanged += (_, _) => Apply(model => model with { Groups = groupsBox.IsChecked == true }, false);
        footerSglBox.IsCheckedChanged += (_, _) => Apply(model => model with { FooterSgl = footerSglBox.IsChecked == true }, false);
        footerUtmBox.IsCheckedChanged += (_, _) => Apply(model => model with { FooterUtm = footerUtmBox.IsChecked == true }, false);
        zebraStyleBox.SelectionChanged += (_, _) =>
        {
            // An index of -1 (no selection) is skipped. Any other index is cast straight to the
            // zebra enum, so ZebraNames must list the modes in enum order.
            if (zebraStyleBox.SelectedIndex >= 0)
                Apply(model => model with { ZebraStyle = (GeoTableZebra)zebraStyleBox.SelectedIndex }, false);
        };
        zebraColorBox.ColorChanged += (_, _) => Apply(model => model with { ZebraColor = zebraColorBox.Index }, false);
        BindNumber(
            zebraTransparencyField,
            (model, value) => model with { ZebraTransparency = (int)Math.Round(value) });
        blocksBox.IsCheckedChanged += (_, _) => Apply(model => model with { Blocks = blocksBox.IsChecked == true }, false);
        BindNumber(
            textHeightField,
            (model, value) => model with { TextHeight = value });
        BindNumber(
            headerHeightField,
            (model, value) => model with { HeaderHeight = value });
        BindNumber(
            titleHeightField,
            (model, value) => model with { TitleHeight = value });
        BindNumber(
            frameField,
            (model, value) => model with { Frame = value });
        BindNumber(
            linesField,
            (model, value) => model with { Lines = value });
        BindNumber(
            maxRowsField,
            (model, value) => model with { MaxRows = (int)Math.Round(value) });

        restoreButton.Click += (_, _) => Restore();
        deleteButton.Click += (_, _) => DeleteSelected();

        var newButton = new Button { Name = cpk.iqh.bbx(), Content = cpk.iqh.bbY() };
        newButton.Click += (_, _) => NewModel();
        var exportButton = new Button { Name = cpk.iqh.bby(), Content = cpk.iqh.pT() };
        // Picking a file is delegated to the caller. With no picker set, or when the picker
        // returns null, nothing is exported.
        exportButton.Click += async (_, _) =>
        {
            Func<Task<string?>>? pick = PickExport;
            if (pick is null) return;
            string? path = await pick();
            if (path is not null) Export(path);
        };
        var importButton = new Button { Name = cpk.iqh.bbZ(), Content = cpk.iqh.pU() };
        importButton.Click += async (_, _) =>
        {
            Func<Task<string?>>? pick = PickImport;
            if (pick is null) return;
            string? path = await pick();
            if (path is not null) Import(path);
        };

        var identitySection = new FieldGrid(4, true, 0.0);
        identitySection.Add(cpk.iqh.ED(), nameBox, null, null, true);
        identitySection.Add(cpk.iqh.aIS(), titleBox, null, cpk.iqh.bbz(), true);
        ToolTip.SetTip(titleBox, cpk.iqh.bbz());
        // With more than one gleba, an extra leading entry is put before the names, so gleba i
        // sits at combo index i+1. With exactly one, the combo holds just that gleba at index 0.
        if (purpose is Purpose.Insert && glebas is { Count: > 0 })
        {
            List<string> glebaItems = glebas.Count > 1 ? [cpk.iqh.bCA(), .. glebas] : glebas.ToList();
            glebaBox.ItemsSource = glebaItems;
            glebaBox.SelectedIndex = 0;
            identitySection.Add(cpk.iqh.eo(), glebaBox, null, null, false);
            glebaCount = glebas.Count;
        }

        // The drawing-default check is offered only when a table is being inserted or changed.
        if (purpose is Purpose.Insert or Purpose.Change)
            identitySection.Add(cpk.iqh.BD(), drawingDefaultBox, null, null, true);

        var columnsScroll = new ScrollViewer { Content = columnsHost, MaxHeight = 240.0 };

        var compileSection = new FieldGrid(2, true, 0.0);
        compileSection.Add(cpk.iqh.bCa(), groupsBox, null, null, false);
        var footerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16.0 };
        footerRow.Children.Add(footerSglBox);
        footerRow.Children.Add(footerUtmBox);
        compileSection.Add(cpk.iqh.bCB(), footerRow, null, null, false);
        compileSection.Add(cpk.iqh.bCb(), maxRowsField, cpk.iqh.bCC(), cpk.iqh.bCc(), false);
        compileSection.Add(cpk.iqh.bL(), blocksBox, null, null, false);

        var sizesSection = new FieldGrid(4, true, 0.0);
        sizesSection.Add(cpk.iqh.vE(), textHeightField, cpk.iqh.bCD(), cpk.iqh.bCd(), false);
        sizesSection.Add(cpk.iqh.Bok(), frameField, cpk.iqh.bCE(), cpk.iqh.bCe(), false);
        sizesSection.Add(cpk.iqh.bCa(), headerHeightField, cpk.iqh.bCF(), cpk.iqh.bCf(), false);
        sizesSection.Add(cpk.iqh.bCG(), linesField, cpk.iqh.bCg(), cpk.iqh.bCH(), false);
        sizesSection.Add(cpk.iqh.aIS(), titleHeightField, cpk.iqh.bCD(), cpk.iqh.bCh(), false);

        var appearanceSection = new FieldGrid(4, true, 0.0);
        appearanceSection.Add(cpk.iqh.dc(), zebraStyleBox, cpk.iqh.bCI(), null, false);
        appearanceSection.Add(cpk.iqh.CK(), zebraColorBox, cpk.iqh.bCi(), cpk.iqh.eW(), false);
        appearanceSection.Add(cpk.iqh.CN(), zebraTransparencyField, cpk.iqh.bCJ(), cpk.iqh.bCj(), false);

        var form = new StackPanel();
        form.Children.Add(new SectionHeader(cpk.iqh.bCK(), cpk.iqh.Bpb(), cpk.iqh.CJ(), cpk.iqh.fP(), identitySection, true) { HelpTopic = cpk.iqh.bCk() });
        form.Children.Add(new SectionHeader(cpk.iqh.bCK(), cpk.iqh.bCL(), cpk.iqh.BTS(), cpk.iqh.aUa(), columnsScroll, true) { HelpTopic = cpk.iqh.bCl() });
        form.Children.Add(new SectionHeader(cpk.iqh.bCK(), cpk.iqh.bCM(), cpk.iqh.bCm(), cpk.iqh.Bcp(), compileSection, true) { HelpTopic = cpk.iqh.bCN() });
        form.Children.Add(new SectionHeader(cpk.iqh.bCK(), cpk.iqh.bCn(), cpk.iqh.bCO(), cpk.iqh.ayn(), sizesSection, true) { HelpTopic = cpk.iqh.bCo() });
        form.Children.Add(new SectionHeader(cpk.iqh.bCK(), cpk.iqh.bCP(), cpk.iqh.bAl(), cpk.iqh.Ii(), appearanceSection, true) { HelpTopic = cpk.iqh.bCp() });

        // The OK label depends on purpose; Options uses a third text.
        string okText = purpose switch
        {
            Purpose.Insert => cpk.iqh.aHA(),
            Purpose.Change or Purpose.Element => cpk.iqh.adI(),
            _ => cpk.iqh.bCQ()
        };

        // OK goes through Accept to Choose(Apply) and closes with true. Cancel closes with false
        // and does not touch Choice.
        var footer = new DialogFooter(okText, cpk.iqh.qM(), 96, true);
        footer.Ok.Click += (_, _) => Accept();
        footer.Cancel.Click += (_, _) => Close(false);
        // The decision buttons replace restore/export/import here; each one records its choice and
        // closes with true.
        if (purpose is Purpose.Element)
        {
            AddActionButton(cpk.iqh.bCq(), cpk.iqh.aUb(),
                cpk.iqh.bCR(), ElementChoice.SaveAsModel);
            AddActionButton(cpk.iqh.bCr(), cpk.iqh.aUD(),
                cpk.iqh.bCS(), ElementChoice.ApplyToAll);
            AddActionButton(cpk.iqh.bCs(), cpk.iqh.aGI(),
                cpk.iqh.bCT(), ElementChoice.Revert);
        }
        else
        {
            footer.Actions.Children.Add(restoreButton);
            footer.Actions.Children.Add(exportButton);
            footer.Actions.Children.Add(importButton);
        }

        var listButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Avalonia.Thickness(0.0, 6.0, 0.0, 0.0)
        };
        listButtons.Children.Add(newButton);
        listButtons.Children.Add(deleteButton);

        var listBorder = new Border();
        listBorder.Child = new ScrollViewer { Content = list };
        listBorder.BorderThickness = new Avalonia.Thickness(1.0);
        // Border and background follow the theme resources through observables, so they update
        // when those resources change.
        listBorder.Bind(Border.BorderBrushProperty, listBorder.GetResourceObservable(cpk.iqh.rD()));
        listBorder.Bind(Border.BackgroundProperty, listBorder.GetResourceObservable(cpk.iqh.rT()));
        var listPanel = new DockPanel { Margin = new Avalonia.Thickness(8.0, 8.0, 0.0, 8.0) };
        DockPanel.SetDock(listButtons, Dock.Bottom);
        listPanel.Children.Add(listButtons);
        listPanel.Children.Add(listBorder);
        var previewColumn = new StackPanel { Width = 420.0, Margin = new Avalonia.Thickness(8.0), Spacing = 4 };
        previewColumn.Children.Add(new TextBlock { Text = cpk.iqh.vg(), Classes = { cpk.iqh.pO() } });
        previewColumn.Children.Add(previewPane);
        // Three columns in the order list, form, preview; the layout string is chosen by purpose
        // because the list is hidden in Element mode.
        var editor = new Grid { ColumnDefinitions = new ColumnDefinitions(purpose is Purpose.Element ? cpk.iqh.bCU() : cpk.iqh.bCt()) };
        listPanel.IsVisible = purpose is not Purpose.Element;
        editor.Children.Add(listPanel);
        var scroll = new ScrollViewer { Content = form };
        Grid.SetColumn(scroll, 1);
        editor.Children.Add(scroll);
        Grid.SetColumn(previewColumn, 2);
        editor.Children.Add(previewColumn);
        var presenter = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        presenter.Children.Add(footer);
        presenter.Children.Add(editor);
        Content = presenter;
        // An unknown current id gives -1 from FindIndex, which Max turns into 0, so the first
        // model is selected. Refresh is also called directly, so the form is filled even when
        // setting the index raises no selection change.
        list.SelectedIndex = Math.Max(0, this.models.FindIndex(item => item.Id == current));
        Refresh();

        // Local helper that captures footer, so it is usable only after the footer exists.
        Button AddActionButton(string name, string content, string tip, ElementChoice choice)
        {
            var button = new Button { Name = name, Content = content };
            ToolTip.SetTip(button, tip);
            button.Click += (_, _) => Choose(choice);
            footer.Actions.Children.Add(button);
            return button;
        }
    }

    /// <summary>
    /// Each call builds a new set of columns for the header row or a key row, since each grid needs
    /// its own definitions; the shared size group on the first column lines up the checkboxes
    /// across rows.
    /// </summary>
    private static ColumnDefinitions RowColumns()
    {
        var widths = new ColumnDefinitions(cpk.iqh.bCu());
        widths[0].SharedSizeGroup = cpk.iqh.bCV();
        widths[0].MinWidth = 26.0;
        return widths;
    }

    /// <summary>O propósito em que a janela foi aberta.</summary>
    public Purpose Mode => mode;

    /// <summary>Quantidade de glebas oferecidas na inserção; zero quando não há escolha.</summary>
    private int GlebaCount => glebaCount;

    public Func<Task<string?>>? PickExport { get; set; }

    public Func<Task<string?>>? PickImport { get; set; }

    public IReadOnlyList<GeoTableModel> Models => models;
    /// <summary>
    /// Ids changed or added in this session. Apply, AddModel and Import put an id here and take it
    /// out of Restored; Restore and DeleteSelected do the reverse, so an id sits in at most one of
    /// the two sets.
    /// </summary>
    public HashSet<string> Edited { get; } = new HashSet<string>(StringComparer.Ordinal);
    public HashSet<string> Restored { get; } = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// With no selection the index is clamped to 0, so this gives the first model rather than
    /// throwing.
    /// </summary>
    public GeoTableModel Selected => models[Math.Max(0, list.SelectedIndex)];

    /// <summary>A gleba escolhida: 0 quando não há escolha, o índice da lista
    /// quando há, e nulo quando ficou na primeira opção do combo.</summary>
    public int? Gleba => GlebaCount <= 1 ? 0 : glebaBox.SelectedIndex > 0 ? glebaBox.SelectedIndex - 1 : null;

    /// <summary>
    /// Inverse of Gleba: with three glebas, 1 selects combo index 2 and null selects index 0; with
    /// one gleba the index passes through unchanged.
    /// </summary>
    public void SelectGleba(int? index) =>
        glebaBox.SelectedIndex = index is int value ? (GlebaCount > 1 ? value + 1 : value) : 0;

    public bool DrawingDefault { get => drawingDefaultBox.IsChecked == true; set => drawingDefaultBox.IsChecked = value; }

    /// <summary>
    /// Message from the last export or import, success or failure; empty until one runs.
    /// </summary>
    public string Status { get; private set; } = string.Empty;

    /// <summary>Posiciona a lista sobre o modelo de id dado.</summary>
    public void Select(string id) => list.SelectedIndex = models.FindIndex(item => item.Id == id);

    /// <summary>Marca ou tira uma coluna: tirar leva também o que o usuário escreveu nela.</summary>
    public void SetColumn(string key, bool on)
    {
        // Runs live because marking or unmarking changes which row fields are enabled and where
        // the column sits. Unmarking drops the column with its header, group, decimals and format.
        // Marking a key already present changes nothing, and a new column is added at the end.
        Apply(model =>
        {
            var columns = model.Columns.ToList();
            if (!on)
            {
                columns.RemoveAll(column => column.Key == key);
            }
            else if (columns.All(column => column.Key != key))
            {
                columns.Add(new GeoTableColumn(key, cpk.iqh.Md(), null, cpk.iqh.Md(), cpk.iqh.Md()));
            }

            return model with { Columns = columns };
        }, true);
    }

    /// <summary>Cabeçalho, grupo, decimais e formato de uma coluna.
    /// <paramref name="clearDecimals"/> leva os decimais de volta ao padrão da chave.</summary>
    public void SetColumnDetails(string key,
        string? header = null,
        string? group = null,
        int? decimals = null,
        string? format = null,
        bool clearDecimals = false)
    {
        // A null argument keeps the stored value, while an empty string replaces it; the text
        // boxes pass empty text, so clearing a box clears the override. clearDecimals wins over
        // decimals. Runs without rebuilding the form, so the box being typed in keeps focus.
        Apply(model => model with
        {
            Columns = model.Columns.Select(existing => existing.Key == key
                ? existing with { Header = header ?? existing.Header,
                    Group = group ?? existing.Group,
                    Decimals = clearDecimals ? null : decimals ?? existing.Decimals,
                    Format = format ?? existing.Format }
                : existing).ToList()
        }, false);
    }

    /// <summary>Sobe (<c>-1</c>) ou desce (<c>+1</c>) uma coluna; nas pontas da lista nada muda.</summary>
    public void MoveColumn(string key, int delta)
    {
        // Example with columns [A, B, C]: moving B by -1 gives from 1, to 0 and [B, A, C]. Moving
        // C by +1 gives to 3, which equals Count, so the model comes back unchanged, Apply's Same
        // check stops there, and nothing is marked edited. An unknown key gives from -1 and also
        // changes nothing.
        Apply(model =>
        {
            var columns = model.Columns.ToList();
            int from = columns.FindIndex(column => column.Key == key);
            int to = from + delta;
            if (from < 0 || to < 0 || to >= columns.Count) return model;
            (columns[from], columns[to]) = (columns[to], columns[from]);
            return model with { Columns = columns };
        }, true);
    }

    /// <summary>
    /// Changes from outside always rebuild the form, since any property may have moved.
    /// </summary>
    public void Change(Func<GeoTableModel, GeoTableModel> change) => Apply(change, true);

    /// <summary>Gera modelo novo numerado sobre o em foco.</summary>
    public void NewModel()
    {
        // Takes the smallest positive number whose id is free. If the numbered ids 1 and 3 exist,
        // 2 is used. The clone copies every setting of the selected model, including its columns.
        int number = 1;
        while (models.Any(m => m.Id == cpk.iqh.bCv() + number))
            number++;
        var clone = Selected with { Id = cpk.iqh.bCv() + number, Name = Selected.Name + cpk.iqh.bCW() + number + cpk.iqh.lH() };
        AddModel(clone);
    }

    /// <summary>Exclui o do usuário em foco, se houver e sobrar algum. A fábrica fica.</summary>
    public void DeleteSelected()
    {
        // Factory models stay, and the last remaining model cannot be deleted. The same index is
        // then removed from models, images and list.Items to keep them aligned. The selection
        // moves to the same index, or to the new last item when the deleted one was last.
        if (factoryIds.Contains(Selected.Id) || models.Count <= 1) return;
        int index = list.SelectedIndex;
        string id = Selected.Id;
        Edited.Remove(id);
        Restored.Add(id);
        models.RemoveAt(index);
        images.Remove(id);
        list.Items.RemoveAt(index);
        list.SelectedIndex = Math.Min(index, models.Count - 1);
    }

    /// <summary>Exporta os do usuário — ou o em foco, se nenhum foi feito.</summary>
    public void Export(string path)
    {
        // User models are picked with GeoTableModels.IsFactory rather than factoryIds. When there
        // are none, the selected model is exported even if it is a factory one. The text is
        // written without a byte-order mark.
        List<GeoTableModel> user = models.Where(m => !GeoTableModels.IsFactory(m)).ToList();
        var send = user.Count > 0 ? user : new List<GeoTableModel> { Selected };
        try
        {
            File.WriteAllText(path, GeoTableModels.Export(send), new System.Text.UTF8Encoding(false));
            Status = $"{send.Count}{cpk.iqh.bCw()}";
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            Status = problem.Message;
        }
    }

    /// <summary>Importa: os de mesmo id substituem em lugar, os demais chegam ao fim.</summary>
    public void Import(string path)
    {
        try
        {
            // Reading and parsing finish before the loop, so a file that fails to read or parse
            // leaves models unchanged and only sets Status.
            List<GeoTableModel> incoming = GeoTableModels.Import(File.ReadAllText(path));
            foreach (GeoTableModel model in incoming)
            {
                int index = models.FindIndex(existing => existing.Id == model.Id);
                if (index >= 0)
                {
                    // An id already present is replaced at its position and keeps its card;
                    // Repreview updates the thumbnail and label, and the id is recorded as edited.
                    models[index] = model;
                    Edited.Add(model.Id);
                    Restored.Remove(model.Id);
                    Repreview(model);
                }
                else
                {
                    AddModel(model);
                }
            }

            Status = $"{incoming.Count}{cpk.iqh.bCX()}";
            // Repreview points the large preview at each imported model; this Refresh sets it back
            // to the model that is selected.
            Refresh();
        }
        catch (Exception problem) when (problem is FormatException or IOException or UnauthorizedAccessException)
        {
            Status = cpk.iqh.bCx() + problem.Message;
        }
    }

    public void Accept() => Choose(ElementChoice.Apply);
    public ElementChoice Choice { get; private set; }

    /// <summary>Fecha com a decisão escolhida.</summary>
    public void Choose(ElementChoice choice)
    {
        // Choice is set before closing, so it holds the decision when the caller reads it after
        // the window returns.
        Choice = choice;
        Close(true);
    }

    /// <summary>Inclui no fim, marca como do usuário e o seleciona.</summary>
    private void AddModel(GeoTableModel model)
    {
        // models grows before list.Items, so the new card's index matches. Selecting the new item
        // raises SelectionChanged, which refills the form for it.
        models.Add(model);
        Edited.Add(model.Id);
        Restored.Remove(model.Id);
        list.Items.Add(Card(model));
        list.SelectedIndex = models.Count - 1;
    }

    /// <summary>Descarta a edição do em foco: a versão da fábrica retorna.</summary>
    private void Restore()
    {
        // Only ids that exist among the factory models can be restored; for others this returns
        // without change. The factory record itself goes back into the working list.
        string id = Selected.Id;
        GeoTableModel? factory = GeoTableModels.Factory.FirstOrDefault(m => m.Id == id);
        if (factory is null) return;
        Edited.Remove(id);
        Restored.Add(id);
        models[list.SelectedIndex] = factory;
        Repreview(factory);
        Refresh();
    }

    private void BindNumber(NumberField control, Func<GeoTableModel, double, GeoTableModel> set)
    {
        control.ValueChanged += (_, value) => Apply(model => set(model, value), false);
    }

    /// <summary>Aplica uma mudança ao em foco: nada acontece em seleção vazia ou
    /// durante o preenchimento, nada é escrito quando o resultado repete o
    /// guardado. <paramref name="live"/> refaz o formulário.</summary>
    private void Apply(Func<GeoTableModel, GeoTableModel> change, bool live)
    {
        // Does nothing with no selection or while Refresh is filling controls. The Same check
        // keeps a control that re-sends an unchanged value from marking the model edited.
        if (loading || list.SelectedIndex < 0) return;
        int index = list.SelectedIndex;
        GeoTableModel updated = change(models[index]);
        if (updated.Same(models[index])) return;
        models[index] = updated;
        Edited.Add(updated.Id);
        Restored.Remove(updated.Id);
        Repreview(updated);
        if (live)
            Refresh();
    }

    private void Repreview(GeoTableModel model)
    {
        // A model with no columns gets no bitmap, which clears both its thumbnail and the large
        // preview. The label update relies on the image-plus-text layout that Card builds.
        var bitmap = model.Columns.Count > 0 ? preview(model) : null;
        if (images.TryGetValue(model.Id, out Image? image))
        {
            image.Source = bitmap;
            if (image.Parent is StackPanel card && card.Children is { Count: 2 }
                && card.Children[1] is TextBlock label)
                label.Text = model.Name;
        }

        // The large preview always shows the model just passed, even when it is not the selected
        // one.
        previewPane.Source = bitmap;
    }

    private Control Card(GeoTableModel model)
    {
        var image = new Image
        {
            Width = 200,
            Height = 90,
            Stretch = Stretch.Uniform,
            Source = model.Columns.Count > 0 ? preview(model) : null
        };
        // Registered by id, so a later card for the same id replaces the earlier entry.
        images[model.Id] = image;

        var panel = new StackPanel
        {
            Name = cpk.iqh.bCY() + model.Id,
            Spacing = 2,
            Margin = new Avalonia.Thickness(2.0, 4.0)
        };
        panel.Children.Add(image);
        panel.Children.Add(new TextBlock { Text = model.Name });
        return panel;
    }

    /// <summary>Preenche o formulário com o modelo selecionado.</summary>
    private void Refresh()
    {
        // With no selection the form keeps its last contents.
        if (list.SelectedIndex < 0) return;
        loading = true;
        GeoTableModel selected = Selected;
        images.TryGetValue(selected.Id, out Image? image);
        // The card's bitmap is reused when one exists, so the preview is not drawn again;
        // otherwise the renderer is called directly.
        previewPane.Source = image is not null ? image.Source as Bitmap : preview(selected);

        bool isFactory = factoryIds.Contains(selected.Id);
        nameBox.Text = selected.Name;
        // User models can always be renamed; factory models only in Element mode.
        nameBox.IsEnabled = !isFactory || Mode is Purpose.Element;
        // Restore is offered only for a factory id whose current content differs from every
        // factory record.
        restoreButton.IsEnabled = isFactory && !GeoTableModels.Factory.Any(model => model.Same(selected));
        deleteButton.IsEnabled = !isFactory;
        titleBox.Text = selected.Title;
        groupsBox.IsChecked = selected.Groups;
        footerSglBox.IsChecked = selected.FooterSgl;
        footerUtmBox.IsChecked = selected.FooterUtm;
        zebraStyleBox.SelectedIndex = (int)selected.ZebraStyle;
        zebraColorBox.Index = selected.ZebraColor;
        zebraTransparencyField.Value = selected.ZebraTransparency;
        blocksBox.IsChecked = selected.Blocks;
        textHeightField.Value = selected.TextHeight;
        headerHeightField.Value = selected.HeaderHeight;
        titleHeightField.Value = selected.TitleHeight;
        frameField.Value = selected.Frame;
        linesField.Value = selected.Lines;
        maxRowsField.Value = selected.MaxRows;

        // The whole column grid is rebuilt on each fill and replaces the previous one in
        // columnsHost, dropping the old rows and their handlers.
        var columns = new FieldGrid(2, false, 0.0) { Name = cpk.iqh.bCy() };
        var header = new Grid { ColumnDefinitions = RowColumns() };
        int headerIndex = 0;
        foreach (string name in new[]
                 {
                     cpk.iqh.RP(), cpk.iqh.aIS(), cpk.iqh.bCZ(), cpk.iqh.bCz(), cpk.iqh.bcA()
                 })
        {
            var label = new TextBlock { Text = name, Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() } }; label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, headerIndex++);
            header.Children.Add(label);
        }
        columns.Add(cpk.iqh.bca(), header, null, null, false).Classes.Add(cpk.iqh.Qq());

        // Uma linha por coluna do modelo, na ordem dele, e depois as chaves do
        // cadastro que ainda não estão no quadro.
        var shown = selected.Columns.Select(column => column.Key)
            .Concat(GeoTableModels.Keys.Select(model => model.Key).Where(key => selected.Columns.All(column => column.Key != key))).ToList();
        foreach (string key in shown)
        {
            GeoTableKey model = GeoTableModels.KeyOf(key);
            GeoTableColumn? column = selected.Columns.FirstOrDefault(existing => existing.Key == key);
            columns.Add(model.Label, ColumnRow(model, column), null, null, false);
        }

        columnsHost.Child = columns;

        loading = false;
    }

    /// <summary>A linha de uma chave: a marca, o cabeçalho, o grupo, os decimais,
    /// o formato e os botões de ordem.</summary>
    private Control ColumnRow(GeoTableKey model, GeoTableColumn? column)
    {
        // A key is marked when the model holds a column for it. Unmarked rows keep every field
        // except the checkbox disabled, but still show the key's defaults as placeholders.
        bool marked = column is not null;
        var check = new CheckBox { Name = cpk.iqh.bcB() + model.Key, IsChecked = marked, MinHeight = 0.0, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(check, cpk.iqh.bcb() + model.Label);
        var header = new TextBox
        {
            Name = cpk.iqh.bcC() + model.Key, Classes = { cpk.iqh.qE() }, Text = column?.Header ?? string.Empty,
            Watermark = model.Header, IsEnabled = marked,
            Margin = new Avalonia.Thickness(0.0, 1.0, 4.0, 1.0)
        };
        var band = new TextBox
        {
            Name = cpk.iqh.bcc() + model.Key, Classes = { cpk.iqh.qE() }, Text = column?.Group ?? string.Empty,
            IsEnabled = marked, Margin = new Avalonia.Thickness(0.0, 1.0, 4.0, 1.0)
        };
        // The placeholder shows the decimals that would take effect, computed from the column or,
        // for an unmarked key, from a blank column. Text-kind keys get no placeholder and the box
        // stays disabled.
        var decimals = new TextBox
        {
            Name = cpk.iqh.bcD() + model.Key, Classes = { cpk.iqh.qE() },
            Text = column?.Decimals?.ToString(Invariant) ?? string.Empty,
            Watermark = model.Kind == GeoTableValue.Text
                ? string.Empty
                : GeoAnalyticTable.DecimalsOf(column ?? new GeoTableColumn(model.Key, cpk.iqh.Md(), null, cpk.iqh.Md(), cpk.iqh.Md()), model).ToString(Invariant),
            IsEnabled = marked && model.Kind != GeoTableValue.Text,
            Margin = new Avalonia.Thickness(0.0, 1.0, 4.0, 1.0)
        };
        (string Value, string Label)[] formats;
        // Only Azimuth and LatLong keys offer formats; other kinds get an empty list and a
        // disabled combo.
        switch (model.Kind)
        {
            case GeoTableValue.Azimuth:
                formats = LengthFormats;
                break;

            case GeoTableValue.LatLong:
                formats = AreaFormats;
                break;

            default:
                formats = Array.Empty<(string Value, string Label)>();
                break;
        }

        var format = new ComboBox
        {
            Name = cpk.iqh.bcd() + model.Key, Classes = { cpk.iqh.qE() }, HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = marked && formats.Length > 0, ItemsSource = formats.Select(a => a.Label).ToList(),
            Margin = new Avalonia.Thickness(0.0, 1.0, 4.0, 1.0)
        };
        if (formats.Length > 0)
        {
            // An unmarked key shows its own default format. A stored value missing from the list
            // falls back to index 0.
            string current = column is null ? model.Format : GeoAnalyticTable.FormatOf(column, model);
            format.SelectedIndex = Math.Max(0, Array.FindIndex(formats, f => f.Value == current));
        }
        var up = new Button { Name = cpk.iqh.bcE() + model.Key, Content = cpk.iqh.rR(), IsEnabled = marked, Padding = new Avalonia.Thickness(6.0, 0.0) };
        var down = new Button { Name = cpk.iqh.bce() + model.Key, Content = cpk.iqh.ZO(), IsEnabled = marked, Padding = new Avalonia.Thickness(6.0, 0.0) };

        // No loading check is needed here, because SetColumn goes through Apply, which already
        // ignores changes while the form is being filled.
        check.IsCheckedChanged += (_, _) =>
            SetColumn(model.Key, check.IsChecked == true);
        header.TextChanged += (_, _) =>
        {
            if (!loading)
                SetColumnDetails(model.Key, header: header.Text ?? string.Empty);
        };
        band.TextChanged += (_, _) =>
        {
            if (!loading)
                SetColumnDetails(model.Key, group: band.Text ?? string.Empty);
        };
        decimals.TextChanged += (_, _) =>
        {
            if (loading)
                return;
            // An empty or blank box removes the override, so the key's default decimals apply.
            if ((decimals.Text ?? string.Empty).Trim().Length == 0)
            {
                SetColumnDetails(model.Key, clearDecimals: true);
                return;
            }

            // Only whole numbers from 0 to 8 are stored. Text such as "9", "-1" or "2.5" is
            // ignored: the stored value stays, and the box keeps what was typed until the next
            // refresh.
            if (int.TryParse(decimals.Text, NumberStyles.Integer, Invariant, out int places)
                && places is >= 0 and <= 8)
            {
                SetColumnDetails(model.Key, decimals: places);
            }
        };
        format.SelectionChanged += (_, _) =>
        {
            // Also checks the index against formats, so an empty list or no selection writes
            // nothing.
            if (!loading && format.SelectedIndex >= 0 && format.SelectedIndex < formats.Length)
                SetColumnDetails(model.Key, format: formats[format.SelectedIndex].Value);
        };
        up.Click += (_, _) => MoveColumn(model.Key, -1);
        down.Click += (_, _) => MoveColumn(model.Key, 1);

        var mover = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2.0 };
        mover.Children.Add(up);
        mover.Children.Add(down);
        // Each cell goes into the column equal to the number of cells already added, so the array
        // order sets the column order, in step with the header labels.
        var row = new Grid { ColumnDefinitions = RowColumns(), Height = 24.0 };
        foreach (Control cell in new Control[] { check, header, band, decimals, format, mover })
        {
            Grid.SetColumn(cell, row.Children.Count);
            cell.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(cell);
        }

        return row;
    }
}
