/*
 * Lists the technician records stored through CadastroService.Db and edits one at a time: the list
 * sits on the left, the form on the right, and a footer holds close, import, export and an
 * optional use button. Selecting a row calls Populate, which fills the controls and keeps a text
 * snapshot of the form, and Dirty compares later form states against that snapshot. Changing
 * selection, New, Duplicate, Export and Close first call AutoSave, which saves a dirty record that
 * has a name. Save validates through Invalid, writes to the database, then Reload rebuilds the
 * list and reselects the saved row. The _populating flag stops OnSelectionChanged from reacting
 * while code moves the selection, and the actions object's callbacks may each be null and are
 * checked before use.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PI.Localization;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Geo.Cadastro;
using JalteTia.Geo.Points;

namespace JalteTia.App.Dialogs;

/// <summary>CRUD de responsaveis tecnicos.</summary>
public sealed class CadastroTechniciansWindow : UmbrellaWindow
{
    /// <summary>Area de assinatura do registro: 50 x 20.</summary>
    public static readonly BrandSlot SignatureSlot = new(
        LocalizationManager.Text("cadastro.signature.slot.name"),
        LocalizationManager.Text("cadastro.signature.slot.description"),
        LocalizationManager.Text("signature.asset.extensions"),
        [new BrandMeasure(LocalizationManager.Text("cadastro.measure.box"), 50, 20)]);

    /// <summary>
    /// Each Key becomes a key in _fields and part of the text box name "Tec" + Key, and the indexer
    /// falls back to these keys. Formacao, Sexo, TipoDoc and Assinatura are not here because combos
    /// and the signature box handle them. The constructor, Populate and BuildCurrent refer to these
    /// keys by literal string, so a renamed key must be changed in all of them.
    /// </summary>
    private static readonly (string Key, string Label, string Placeholder)[] Fields =
    [
        ("Nome", LocalizationManager.Text("common.name"), LocalizationManager.Text("common.noSelection")),
        ("Documento", LocalizationManager.Text("common.document"), LocalizationManager.Text("cadastro.technician.cpfPlaceholder")),
        ("Nascimento", LocalizationManager.Text("cadastro.person.birthDate"), LocalizationManager.Text("common.noSelection")),
        ("DiaNascimento", LocalizationManager.Text("cadastro.person.birthDay"), LocalizationManager.Text("cadastro.person.dayPlaceholder")),
        ("MesNascimento", LocalizationManager.Text("cadastro.person.birthMonth"), LocalizationManager.Text("cadastro.person.monthPlaceholder")),
        ("Titulo", LocalizationManager.Text("cadastro.technician.formation"), LocalizationManager.Text("cadastro.technician.formationPlaceholder")),
        ("Conselho", LocalizationManager.Text("cadastro.technician.council"), LocalizationManager.Text("cadastro.technician.councilPlaceholder")),
        ("Registro", LocalizationManager.Text("cadastro.technician.registration"), LocalizationManager.Text("common.noSelection")),
        ("Credenciado", LocalizationManager.Text("cadastro.technician.credentialLabel"), LocalizationManager.Text("cadastro.technician.credentialPlaceholder")),
        ("Responsabilidade", LocalizationManager.Text("cadastro.technician.rtNumberLabel"), LocalizationManager.Text("cadastro.technician.rtNumberPlaceholder")),
        ("Vinculo", LocalizationManager.Text("cadastro.technician.capEntity"), LocalizationManager.Text("common.noSelection")),
        ("EntidadeCap", LocalizationManager.Text("cadastro.technician.capPlaceholder"), LocalizationManager.Text("common.noSelection")),
        ("Empresa", LocalizationManager.Text("cadastro.technician.companyTooltip"), LocalizationManager.Text("common.noSelection")),
    ];

    private readonly CadastroTechnicianActions _actions;
    private readonly ListBox _list;
    /// <summary>
    /// The ordinal comparer makes keys case-sensitive, so the indexer returns an empty string for
    /// "nome" but the text for "Nome".
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = new(StringComparer.Ordinal);
    private readonly ComboBox _formation;
    private readonly ComboBox _gender;
    private readonly ComboBox _rtKind;
    private readonly CheckBox _default;
    private readonly TextBox _signature;
    private readonly Image _signatureImage;
    private readonly TextBlock _status;
    /// <summary>
    /// Holds the records in list order; _list.ItemsSource is built from this list, so a list index
    /// is also an index here.
    /// </summary>
    private List<CadTechnician> _loaded = [];
    /// <summary>
    /// The record whose Id and other untouched properties BuildCurrent carries forward with a with
    /// expression; Id 0 marks a record not yet stored, which DeleteAsync and UseAsync test.
    /// </summary>
    private CadTechnician _current = new();
    /// <summary>
    /// Set while code changes the selection or fills controls, so that OnSelectionChanged does not
    /// AutoSave or reload in the middle of that work.
    /// </summary>
    private bool _populating;
    /// <summary>
    /// Forces Dirty to true for a new or duplicated record even when its form text still matches
    /// the snapshot.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// The TextOf of the form taken at the end of the last Populate; Dirty compares the live form
    /// against it.
    /// </summary>
    private string _loadedSignature = string.Empty;

    /// <summary>
    /// Uses a default actions object; the second constructor lets callers supply confirm, import,
    /// export, signature and use callbacks.
    /// </summary>
    public CadastroTechniciansWindow() : this(new CadastroTechnicianActions()) { }

    public CadastroTechniciansWindow(CadastroTechnicianActions actions)
    {
        _actions = actions;
        Name = "CadastroTechnicians";
        Title = LocalizationManager.Text("cadastro.technicians.title");
        HelpCommand = LocalizationManager.Text("help.command.cadastro");
        Width = 820;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _list = new ListBox { Name = "TecnicoList", MinHeight = 200 };
        _list.SelectionChanged += OnSelectionChanged;

        // Each combo gets a no-selection entry at index 0, so the indexer can read index 0 as
        // empty and SelectOrCustom can fall back to it.
        _formation = Combo("FormacaoCombo", [LocalizationManager.Text("common.noSelection"), .. PersonIdentity.IdentityChoices]);
        _gender = Combo("SexoCombo", [LocalizationManager.Text("common.noSelection"), .. PersonIdentity.GenderChoices]);
        _rtKind = Combo("TipoDocRtCombo", [LocalizationManager.Text("common.noSelection"), .. GeoPropertyData.RtDocumentKinds]);

        _default = new CheckBox { Name = "PadraoCheck", Content = LocalizationManager.Text("cadastro.technician.default") };
        _signature = new TextBox { Name = "AssinaturaBox", IsReadOnly = true, Watermark = LocalizationManager.Text("cadastro.signature.watermark") };
        _signatureImage = new Image { Name = "AssinaturaImage", Height = 48, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        _status = new TextBlock { Name = "CadastroStatus", Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };

        var ListButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 4, 0, 0) };
        // New and Duplicate are synchronous, so they are wrapped in lambdas that return a
        // completed task to fit MakeButton.
        foreach (var Button in new[]
        {
            MakeButton("TecNovoButton", LocalizationManager.Text("common.new"), () => { New(); return Task.CompletedTask; }),
            MakeButton("TecDuplicarButton", LocalizationManager.Text("common.duplicate"), () => { Duplicate(); return Task.CompletedTask; }),
            MakeButton("TecExcluirButton", LocalizationManager.Text("common.delete"), DeleteAsync),
        })
            ListButtons.Children.Add(Button);
        var ImportButton = MakeButton("TecImportarButton", LocalizationManager.Text("common.import"), ImportAsync);
        var ExportButton = MakeButton("TecExportarButton", LocalizationManager.Text("common.export"), ExportAsync);
        var ListBorder = new Border { Child = _list, BorderThickness = new Thickness(1) };
        // Binding to the resource observable lets the border brush and background follow changes
        // to those resources instead of being read once.
        ListBorder.Bind(Border.BorderBrushProperty, ListBorder.GetResourceObservable("LineBrush"));
        ListBorder.Bind(Border.BackgroundProperty, ListBorder.GetResourceObservable("SurfaceBrush"));
        // The list buttons dock at the bottom; because the bordered list is added last, it fills
        // the remaining height.
        DockPanel.SetDock(ListButtons, Dock.Bottom);
        var Left = new DockPanel { Children = { ListButtons, ListBorder } };

        var Form = new StackPanel { Spacing = 4 };
        // Enables shared-size grouping for grids inside Form, so rows can share column widths.
        Grid.SetIsSharedSizeScope(Form, true);
        foreach (var (Key, Label, Placeholder) in Fields)
        {
            // The Label element is not read here; the row captions come from the Add calls below.
            _fields[Key] = new TextBox { Name = "Tec" + Key, Watermark = Placeholder };
        }

        // The order of these Add calls is the order of the rows on screen.
        Add(LocalizationManager.Text("common.name"), [new(_fields["Nome"], 0, null, 1)]);
        Add(LocalizationManager.Text("common.document"), [new(_fields["Documento"], 130, null, 1), new(_formation, 168, LocalizationManager.Text("cadastro.person.identity"), 1)]);
        Add(LocalizationManager.Text("cadastro.person.birth"), [new(_fields["Nascimento"], 130, null, 1), new(_fields["DiaNascimento"], 64, LocalizationManager.Text("common.day"), 1), new(_fields["MesNascimento"], 48, LocalizationManager.Text("common.month"), 1)]);
        Add(LocalizationManager.Text("cadastro.person.gender"), [new(_gender, 168, null, 1)]);
        Add(LocalizationManager.Text("cadastro.technician.formation"), [new(_fields["Titulo"], 0, null, 1)]);
        Add(LocalizationManager.Text("cadastro.technician.council"), [new(_fields["Conselho"], 0, null, 1), new(_fields["Registro"], 140, LocalizationManager.Text("cadastro.technician.registrationPlaceholder"), 1)]);
        Add(LocalizationManager.Text("cadastro.technician.credential"), [new(_fields["Credenciado"], 130, null, 1), new(_rtKind, 120, LocalizationManager.Text("cadastro.technician.rtKind"), 1)]);
        Add(LocalizationManager.Text("cadastro.technician.rtNumber"), [new(_fields["Responsabilidade"], 220, null, 1)]);
        Add(LocalizationManager.Text("cadastro.technician.capEntity"), [new(_fields["Vinculo"], 130, null, 1), new(_fields["EntidadeCap"], 0, LocalizationManager.Text("cadastro.technician.capPlaceholder"), 1)]);
        Add(LocalizationManager.Text("cadastro.technician.company"), [new(_fields["Empresa"], 0, null, 1)]);
        ToolTip.SetTip(_fields["Nascimento"], LocalizationManager.Text("cadastro.person.birthTooltip"));
        ToolTip.SetTip(_gender, LocalizationManager.Text("cadastro.technician.genderTooltip"));
        ToolTip.SetTip(_fields["Credenciado"], LocalizationManager.Text("cadastro.technician.credentialTooltip"));
        ToolTip.SetTip(_fields["Responsabilidade"], LocalizationManager.Text("cadastro.technician.rtNumberTooltip"));
        ToolTip.SetTip(_fields["Empresa"], LocalizationManager.Text("cadastro.technician.companyTooltip"));

        var Choose = MakeButton("AssinaturaChoose", LocalizationManager.Text("signature.label"), ChooseSignatureAsync);
        var Crop = MakeButton("AssinaturaCrop", LocalizationManager.Text("signature.crop"), CropSignatureAsync);
        // Clearing goes through Preview with an empty string, which empties the path box and
        // disposes and hides the preview image.
        var Clear = MakeButton("AssinaturaClear", LocalizationManager.Text("common.clear"), () => { Preview(string.Empty); return Task.CompletedTask; });
        foreach (var Button in new[] { Choose, Crop, Clear })
        {
            Button.Margin = new Thickness(6, 0, 0, 0);
        }

        var SignatureButtons = new StackPanel { Orientation = Orientation.Horizontal, Children = { Choose, Crop, Clear } };
        DockPanel.SetDock(SignatureButtons, Dock.Right);
        // The buttons dock right and the read-only path box, added last, takes the rest of the
        // row.
        var SignatureRow = new DockPanel { Children = { SignatureButtons, _signature } };
        Add(LocalizationManager.Text("person.field.firma"), [new(SignatureRow, 0, null, 1)]);
        // A row with an empty caption puts the preview image under the signature path.
        Add(string.Empty, [new(_signatureImage, 0, null, 1)]);
        _signatureImage.HorizontalAlignment = HorizontalAlignment.Left;

        var SaveButton = MakeButton("TecSalvarButton", LocalizationManager.Text("common.save"), () => { Save(); return Task.CompletedTask; });
        SaveButton.Classes.Add("accent");
        DockPanel.SetDock(SaveButton, Dock.Right);
        // Save docks right and the default checkbox fills the rest of the row.
        var DefaultRow = new DockPanel
        {
            Margin = new Thickness(0, 6, 16, 0),
            Children = { SaveButton, _default },
        };
        DockPanel.SetDock(DefaultRow, Dock.Bottom);

        // The width is fixed and the height follows content, so the window grows with the form
        // until the scroll viewer reaches 620 and starts scrolling; horizontal scrolling is
        // disabled so the content takes the viewer's width.
        var FormScroll = new ScrollViewer
        {
            Name = "TecnicoFormScroll",
            MaxHeight = 620,
            Content = Form,
            Padding = new Thickness(0, 0, 16, 0),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        var Right = new DockPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            Children = { DefaultRow, FormScroll },
        };

        // Star columns share the width in a 250 to 570 ratio, which matches the window width of
        // 820 before margins.
        var Body = new Grid { ColumnDefinitions = new("250*,570*") };
        Grid.SetColumn(Right, 1);
        Body.Children.Add(Left);
        Body.Children.Add(Right);

        var Footer = new DialogFooter(LocalizationManager.Text("dialog.close"), LocalizationManager.Text("dialog.help"), 88, false);
        Footer.Ok.Name = "TecFecharOk";
        Footer.Ok.Click += OnClose;
        // The use button exists only when a Use action is supplied; UseAsync still checks for
        // null.
        if (_actions.Use != null)
        {
            var Apply = MakeButton("TecUsarButton", LocalizationManager.Text("cadastro.technician.use"), UseAsync);
            ToolTip.SetTip(Apply, LocalizationManager.Text("cadastro.technician.useTooltip"));
            Footer.Actions.Children.Add(Apply);
        }

        Footer.Actions.Children.Add(ImportButton);
        Footer.Actions.Children.Add(ExportButton);

        // Footer and status dock at the bottom in the order they are added, so the footer sits
        // lowest with the status line above it, and Body, added last, fills the rest.
        var Shell = new DockPanel();
        DockPanel.SetDock(Footer, Dock.Bottom);
        Shell.Children.Add(Footer);
        _status.Margin = new Thickness(10, 0, 10, 8);
        DockPanel.SetDock(_status, Dock.Bottom);
        Shell.Children.Add(_status);
        Body.Margin = new Thickness(10, 10, 10, 8);
        Shell.Children.Add(Body);
        Content = Shell;

        // Reload fills the list and shows the first row. With no database or no records, New
        // starts a blank record marked as default, because _loaded is empty, and the status is
        // replaced with the empty-list message.
        Reload();
        if (_loaded.Count == 0)
        {
            New();
            _status.Text = LocalizationManager.Text("cadastro.technician.empty");
        }

        // This local function captures Form, so every row call above adds to the same stack panel.
        void Add(string label, FieldPart[] parts) => Form.Children.Add(FieldLine.Create("TecnicoLabel", label, parts));
    }

    /// <summary>Linhas da lista.</summary>
    public IReadOnlyList<string> Lines => _loaded.Select(CadastroTechnicians.Line).ToList();

    /// <summary>Mensagem corrente.</summary>
    public string Status => _status.Text ?? string.Empty;

    /// <summary>
    /// A record built fresh from the controls on each read, not the stored _current.
    /// </summary>
    public CadTechnician Current => BuildCurrent();

    /// <summary>Indice selecionado.</summary>
    public int SelectedIndex => _list.SelectedIndex;

    /// <summary>Seleciona a linha de um registro.</summary>
    public void Select(int index) => _list.SelectedIndex = index;

    /// <summary>Campo por chave; as combos e a assinatura tem chaves proprias, as demais vao para as caixas de texto.</summary>
    public string this[string key]
    {
        // Combos whose index 0 is the no-selection entry return an empty string for that entry;
        // BuildCurrent keeps only non-empty trimmed values, but ResponsibilityKind takes the raw
        // text.
        get => key switch
        {
            "Formacao" => _formation.SelectedIndex > 0 ? _formation.SelectedItem as string ?? string.Empty : string.Empty,
            "Sexo" => _gender.SelectedIndex > 0 ? _gender.SelectedItem as string ?? string.Empty : string.Empty,
            "TipoDoc" => _rtKind.SelectedIndex > 0 ? _rtKind.SelectedItem as string ?? string.Empty : string.Empty,
            "Assinatura" => _signature.Text ?? string.Empty,
            _ => _fields.TryGetValue(key, out var Field) ? Field.Text ?? string.Empty : string.Empty,
        };
        // Combo keys go through SelectOrCustom and the signature key through Preview, which also
        // loads the image. Any other key sets the matching text box, and unknown keys are ignored.
        set
        {
            switch (key)
            {
                case "Formacao": SelectOrCustom(_formation, value); return;
                case "Sexo": SelectOrCustom(_gender, value); return;
                case "TipoDoc": SelectOrCustom(_rtKind, value); return;
                case "Assinatura": Preview(value); return;
            }

            if (_fields.TryGetValue(key, out var Field))
            {
                Field.Text = value;
            }
        }
    }

    /// <summary>
    /// Only reads and writes the checkbox; the value reaches the database on the next Save.
    /// </summary>
    public bool IsDefault
    {
        get => _default.IsChecked == true;
        set => _default.IsChecked = value;
    }

    /// <summary>
    /// ItemsSource is a string array, which SelectOrCustom casts back, so combos built here must
    /// keep array sources.
    /// </summary>
    private static ComboBox Combo(string name, string[] items) => new()
    {
        Name = name,
        ItemsSource = items,
        SelectedIndex = 0,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>
    /// Matches the trimmed value against the items without regard to case. When nothing matches,
    /// FindIndex gives -1 and Math.Max turns it into 0. Example: a value absent from the list
    /// selects the no-selection entry, and the indexer then reads an empty string for that key.
    /// </summary>
    private static void SelectOrCustom(ComboBox Box, string Value)
    {
        var Items = (string[])Box.ItemsSource!;
        Box.SelectedIndex = Math.Max(0, Array.FindIndex(Items, Item => string.Equals(Item, Value.Trim(), StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The click handler awaits the action, so async handlers such as DeleteAsync run to completion
    /// on the UI thread between awaits.
    /// </summary>
    private static Button MakeButton(string name, string text, Func<Task> action)
    {
        var Button = new Button { Name = name, Content = text };
        Button.Click += async (_, _) => await action();
        return Button;
    }

    /// <summary>
    /// True when New or Duplicate set _dirty, or when the form's text differs from the snapshot
    /// taken by Populate.
    /// </summary>
    private bool Dirty => _dirty || TextOf(BuildCurrent()) != _loadedSignature;

    /// <summary>
    /// Joins every compared property with a separator character. Extra fields are sorted by key so
    /// dictionary order cannot cause a false difference; for example, Sexo=M and Formacao=X always
    /// come out as Formacao=X then Sexo=M. Id is not part of the text.
    /// </summary>
    private static string TextOf(CadTechnician Tech) => string.Join('\u0001',
        Tech.Name, Tech.Document, Tech.Formation, Tech.Council, Tech.Registration,
        Tech.Credential, Tech.ResponsibilityKind, Tech.ResponsibilityNumber, Tech.Company, Tech.Signature, Tech.IsDefault ? "1" : "0",
        string.Join('\u0002', Tech.Fields.OrderBy(Pair => Pair.Key, StringComparer.Ordinal).Select(Pair => Pair.Key + '=' + Pair.Value)));

    /// <summary>
    /// Returns the action's own message, or the error prefix plus the exception message for the
    /// listed exception types; other exceptions propagate. Save relies on this to leave SavedId at
    /// 0 when the write throws.
    /// </summary>
    private string Guard(Func<string> act)
    {
        try
        {
            return act();
        }
        catch (Exception Ex) when (Ex is CadastroException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException or InvalidDataException)
        {
            return LocalizationManager.Text("dialog.errorPrefix") + Ex.Message;
        }
    }

    /// <summary>
    /// _populating covers the ItemsSource swap and the selection change so OnSelectionChanged does
    /// not fire AutoSave. A missing database gives an empty list. An id that is absent gives -1,
    /// which Math.Max turns into the first row: with SelectId 7 stored at index 2, row 2 is
    /// selected, while an unknown SelectId selects row 0. An empty list selects -1 and
    /// ShowSelection leaves the form as it was.
    /// </summary>
    private void Reload(long? SelectId = null)
    {
        _populating = true;
        try
        {
            _loaded = CadastroService.Db.Exists
                ? CadastroService.Db.Technicians().ToList()
                : [];
        }
        catch (Exception Ex) when (Ex is CadastroException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            _loaded = [];
            _status.Text = LocalizationManager.Text("dialog.errorPrefix") + Ex.Message;
        }

        _list.ItemsSource = _loaded.Select(CadastroTechnicians.Line).ToList();
        var Index = SelectId is null ? -1 : _loaded.FindIndex(Tech => Tech.Id == SelectId.Value);
        _list.SelectedIndex = _loaded.Count == 0 ? -1 : Math.Max(0, Index);
        _populating = false;
        ShowSelection(_list.SelectedIndex);
    }

    /// <summary>
    /// The clicked record's Id is read before AutoSave, because a save calls Reload, which rebuilds
    /// the list and selects the saved record. The clicked row is then found again by Id and
    /// reselected under _populating. Id 0 or no row leaves the selection where Reload put it.
    /// </summary>
    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_populating)
        {
            var Clicked = _list.SelectedIndex >= 0 && _list.SelectedIndex < _loaded.Count ? _loaded[_list.SelectedIndex].Id : 0L;
            AutoSave();
            var Index = Clicked == 0 ? -1 : _loaded.FindIndex(Tech => Tech.Id == Clicked);
            if (Index >= 0 && Index != _list.SelectedIndex)
            {
                _populating = true;
                _list.SelectedIndex = Index;
                _populating = false;
            }

            ShowSelection(_list.SelectedIndex);
        }
    }

    /// <summary>
    /// Pending edits are saved before the window closes; a failed validation still closes, with the
    /// message left in the status line.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e)
    {
        AutoSave();
        Close();
    }

    /// <summary>
    /// Out-of-range indexes, including -1 for no selection, leave the form unchanged.
    /// </summary>
    private void ShowSelection(int Index)
    {
        if (Index < 0 || Index >= _loaded.Count)
        {
            return;
        }

        Populate(_loaded[Index]);
    }

    /// <summary>
    /// Fills every control under _populating and sets _current, so later BuildCurrent calls start
    /// from this record. The snapshot is taken from BuildCurrent rather than from Tech, so document
    /// formatting, trimming and combo normalization do not count as edits. _dirty is cleared here;
    /// New and Duplicate set it again afterwards.
    /// </summary>
    private void Populate(CadTechnician Tech)
    {
        _populating = true;
        _current = Tech;
        this["Nome"] = Tech.Name;
        this["Documento"] = Tech.Document.Length > 0 ? CadastroText.Format(Tech.Document) : string.Empty;
        this["Formacao"] = Tech.Get("Formacao");
        this["Nascimento"] = Tech.Get("Nascimento");
        this["DiaNascimento"] = Tech.Get("DiaNascimento");
        this["MesNascimento"] = Tech.Get("MesNascimento");
        this["Sexo"] = Tech.Get("Sexo");
        this["Titulo"] = Tech.Formation;
        this["Conselho"] = Tech.Council;
        this["Registro"] = Tech.Registration;
        this["Credenciado"] = Tech.Credential;
        this["TipoDoc"] = Tech.ResponsibilityKind;
        this["Responsabilidade"] = Tech.ResponsibilityNumber;
        this["Vinculo"] = Tech.Get("Vinculo");
        this["EntidadeCap"] = Tech.Get("EntidadeCap");
        this["Empresa"] = Tech.Company;
        this["Assinatura"] = Tech.Signature;
        _default.IsChecked = Tech.IsDefault;
        _populating = false;
        _dirty = false;
        _loadedSignature = TextOf(BuildCurrent());
    }

    /// <summary>
    /// Starts from _current with a with expression, keeping Id and any property not listed, and
    /// replaces Fields with a new dictionary. The credential is trimmed and upper-cased, the
    /// document keeps its formatting, and ResponsibilityKind takes the combo text as it is.
    /// </summary>
    private CadTechnician BuildCurrent()
    {
        var Fields = new Dictionary<string, string>(StringComparer.Ordinal);
        Keep("Formacao", this["Formacao"]);
        Keep("Nascimento", this["Nascimento"]);
        Keep("DiaNascimento", this["DiaNascimento"]);
        Keep("MesNascimento", this["MesNascimento"]);
        Keep("Sexo", this["Sexo"]);
        Keep("Vinculo", this["Vinculo"]);
        Keep("EntidadeCap", this["EntidadeCap"]);
        return _current with
        {
            Name = this["Nome"].Trim(),
            Document = this["Documento"].Trim(),
            Fields = Fields,
            Formation = this["Titulo"].Trim(),
            Council = this["Conselho"].Trim(),
            Registration = this["Registro"].Trim(),
            Credential = this["Credenciado"].Trim().ToUpperInvariant(),
            ResponsibilityKind = this["TipoDoc"],
            ResponsibilityNumber = this["Responsabilidade"].Trim(),
            Company = this["Empresa"].Trim(),
            Signature = this["Assinatura"].Trim(),
            IsDefault = _default.IsChecked == true,
        };

        // Blank or whitespace values are left out, so an extra field cleared in the form is
        // removed from the saved record.
        void Keep(string key, string value)
        {
            if (value.Trim().Length > 0)
            {
                Fields[key] = value.Trim();
            }
        }
    }

    /// <summary>Erro de entrada ou null.</summary>
    private string? Invalid(CadTechnician Tech)
    {
        // Checks run in order, name, then document, then credential, and the first failure returns
        // its message.
        if (Tech.Name.Length == 0)
        {
            return LocalizationManager.Text("cadastro.technician.nameRequired");
        }

        // Only the digits count: a formatted entry such as 123.456.789-09 yields 11 digits, which
        // are then passed to CpfValid. An empty document is allowed.
        var Doc = CadastroText.Digits(Tech.Document);
        if (Tech.Document.Length > 0 && (Doc.Length != 11 || !PersonIdentity.CpfValid(Doc)))
        {
            return LocalizationManager.Text("cadastro.technician.cpfInvalid");
        }

        // The credential is already upper-cased by BuildCurrent before this check, and an empty
        // credential is allowed.
        if (Tech.Credential.Length > 0 && !SigefCatalog.IsCredential(Tech.Credential))
        {
            return LocalizationManager.Text("cadastro.technician.credentialInvalid");
        }

        return null;
    }

    /// <summary>
    /// Returns false with the validation message and no database write when Invalid fails.
    /// Otherwise the write runs inside Guard, the status shows either the saved message or the
    /// error, and Reload reselects the saved row, which also resets the snapshot.
    /// </summary>
    public bool Save()
    {
        var Tech = BuildCurrent();
        var Error = Invalid(Tech);
        if (Error != null)
        {
            _status.Text = Error;
            return false;
        }

        // Stays 0 when Guard catches an exception, and Save uses that to report failure.
        var SavedId = 0L;
        var Message = Guard(() =>
        {
            SavedId = CadastroService.Db.SaveTechnician(Tech);
            return LocalizationManager.Text("cadastro.technician.prefix") + Tech.Name + LocalizationManager.Text("cadastro.technician.saved")
                + (Tech.IsDefault ? LocalizationManager.Text("common.defaultLabelLower") : LocalizationManager.Text("cadastro.technician.savedEnd"));
        });
        _status.Text = Message;
        if (SavedId == 0)
        {
            return false;
        }

        _dirty = false;
        Reload(SavedId);
        return true;
    }

    /// <summary>
    /// A dirty record with an empty name is not saved, so a new blank record is dropped when the
    /// user moves away. A validation failure only leaves its message in the status line and the
    /// caller carries on.
    /// </summary>
    private void AutoSave()
    {
        if (Dirty && BuildCurrent().Name.Length > 0)
        {
            Save();
        }
    }

    /// <summary>
    /// Pending edits are saved first, then the selection is cleared under _populating so no second
    /// AutoSave runs. The new record is marked default only when nothing is stored yet.
    /// </summary>
    public void New()
    {
        AutoSave();
        _populating = true;
        _list.SelectedIndex = -1;
        _populating = false;
        Populate(new CadTechnician { IsDefault = _loaded.Count == 0 });
        _dirty = true;
        _status.Text = LocalizationManager.Text("cadastro.technician.fillFields");
    }

    /// <summary>
    /// Id 0 makes the copy save as a new record; the document is cleared and the default flag
    /// dropped, and the name gets the copy suffix.
    /// </summary>
    public void Duplicate()
    {
        AutoSave();
        var Copy = BuildCurrent() with { Id = 0, Name = BuildCurrent().Name + LocalizationManager.Text("cadastro.technician.copy"), Document = string.Empty, IsDefault = false };
        _populating = true;
        _list.SelectedIndex = -1;
        _populating = false;
        Populate(Copy);
        _dirty = true;
        _status.Text = LocalizationManager.Text("cadastro.technician.copyReady");
    }

    /// <summary>
    /// An unsaved record with Id 0 is discarded by reloading, which shows the first stored row
    /// again.
    /// </summary>
    public async Task DeleteAsync()
    {
        if (_current.Id == 0)
        {
            Reload();
            return;
        }

        // The record is kept before the await, so the confirmation and the delete refer to the
        // same record even if the selection changes meanwhile.
        var Tech = _current;
        // Without a Confirm action the delete proceeds without asking.
        if (_actions.Confirm is { } Confirm
            && !await Confirm(LocalizationManager.Text("cadastro.technician.delete") + Tech.Name + LocalizationManager.Text("cadastro.technician.deleteQuestion")))
        {
            return;
        }

        _status.Text = Guard(() =>
        {
            CadastroService.Db.DeleteTechnician(Tech.Id);
            return LocalizationManager.Text("cadastro.technician.prefix") + Tech.Name + LocalizationManager.Text("cadastro.technician.deleted");
        });
        _dirty = false;
        // Reload without an id selects the first remaining row, or leaves the form unchanged when
        // none remain.
        Reload();
    }

    private async Task ImportAsync()
    {
        if (_actions.Import is { } Import)
        {
            _status.Text = await Import();
            // Keeps the current record selected after the import when it has been stored;
            // otherwise the first row is shown.
            Reload(_current.Id != 0 ? _current.Id : null);
        }
    }

    private async Task ExportAsync()
    {
        // Pending edits are saved first so the export includes them; nothing is exported when the
        // list is empty.
        AutoSave();
        if (_actions.Export is { } Export && _loaded.Count > 0)
        {
            _status.Text = await Export(_loaded);
        }
    }

    /// <summary>Escolhe o arquivo da assinatura e, havendo recorte, usa a imagem recortada.</summary>
    private async Task ChooseSignatureAsync()
    {
        if (_actions.PickSignature is { } Pick && await Pick() is { Length: > 0 } Picked)
        {
            // An empty crop result, or a missing crop action, keeps the picked path.
            Preview(_actions.CropSignature is { } Crop && await Crop(Picked) is { Length: > 0 } Cropped ? Cropped : Picked);
        }
    }

    private async Task CropSignatureAsync()
    {
        // Crops the current path; an empty path or an empty crop result leaves the signature
        // unchanged.
        var Reference = this["Assinatura"];
        if (Reference is { Length: > 0 } && _actions.CropSignature is { } Crop && await Crop(Reference) is { Length: > 0 } Cropped)
        {
            Preview(Cropped);
        }
    }

    /// <summary>
    /// A dirty record is saved first, and a failed save stops here with its message. A successful
    /// save reloads and repopulates _current, so a record saved here has a nonzero Id by the next
    /// check.
    /// </summary>
    public async Task UseAsync()
    {
        if (Dirty && !Save())
        {
            return;
        }

        _status.Text = _current.Id == 0 || _actions.Use == null
            ? LocalizationManager.Text("cadastro.technician.saveFirst")
            : await _actions.Use(_current);
    }

    /// <summary>
    /// The path text is always set, even when the image fails to load. The previous bitmap is
    /// disposed before a new one replaces it, and a path that does not exist simply shows no image.
    /// Load errors of the listed kinds go to the status line, and the image is hidden whenever
    /// there is no source.
    /// </summary>
    private void Preview(string Value)
    {
        _signature.Text = Value;
        (_signatureImage.Source as IDisposable)?.Dispose();
        _signatureImage.Source = null;
        if (Value.Length > 0 && File.Exists(Value))
        {
            try
            {
                using var Stream = File.OpenRead(Value);
                _signatureImage.Source = new Bitmap(Stream);
            }
            catch (Exception Ex) when (Ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                _status.Text = LocalizationManager.Text("cadastro.signature.previewError") + Ex.Message;
            }
        }

        _signatureImage.IsVisible = _signatureImage.Source is not null;
    }
}
