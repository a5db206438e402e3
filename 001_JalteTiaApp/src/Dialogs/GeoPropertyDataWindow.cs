/*
 * Shows a resizable dialog for editing property, owner, representative and technical fields,
 * spread over four tabs. The constructor turns each GeoDataValue into a Row: keys named in
 * LineLayout are grouped into multi-field grid lines in that order, and every other key gets a
 * single-field line of its own. Each edit, person suggestion, CNPJ lookup, technician choice or
 * registry fill writes through the string indexer, and each input change runs Refresh. Refresh
 * recomputes field and tab visibility from the SIGEF certification situation, along with the
 * warning marks and the status texts. Confirm normalizes the trimmed values that differ from their
 * originals and closes with true only when none fail; callers then read Changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalteTia.Assistant.Engineering;
using JalteTia.Geo.Cadastro;
using JalteTia.App.Controls;
using JalteTia.App.Services;

namespace JalteTia.App.Dialogs;

public sealed class GeoPropertyDataWindow : UmbrellaWindow
{
    /// <summary>
    /// Tab keys act as _panels keys, as Row.Tab values and as the arguments of SelectTab and
    /// TabWarns. TabTechnical is also compared with GeoDataField.Group when placing keys that
    /// LineLayout does not name.
    /// </summary>
    public const string TabProperty = "imovel";

    public const string TabOwner = "proprietario";

    public const string TabRepresentative = "representante";

    public const string TabTechnical = "tecnico";

    private const string DataName = "dados_imovel";

    private const string LabelClass = "GeoDataLabel";

    private const string SubLabelClass = "GeoDataSubLabel";

    private const string FieldLinePrefix = "GeoDataField_" + DataName;

    /// <summary>
    /// Fixed width of the mark column at the right end of a line. AddLine adds it, plus a 6-unit
    /// gap, to an explicit width on a line's last part.
    /// </summary>
    private const double MarkWidth = 64d;

    /// <summary>
    /// Array order sets both the tab order and the order in which the constructor creates the
    /// panels.
    /// </summary>
    private static readonly (string Key, string Header)[] Tabs =
    [
        (TabProperty, "INFORMAÇÕES DO IMÓVEL"),
        (TabOwner, "IMÓVEL"),
        (TabRepresentative, "MATRÍCULA"),
        (TabTechnical, "DADOS DO REQUERENTE")
    ];

    /// <summary>
    /// Each entry is one grid line on the named tab, and entries are placed in array order. A width
    /// of 0 leaves the column to FieldLine's sizing, and a positive width fixes it. Keys missing
    /// from the supplied values are dropped, and an entry left with no keys produces no line.
    /// </summary>
    private static readonly (string Tab, (string Key, double Width)[] Fields)[] LineLayout =
    [
        (TabProperty, [("denominacao", 0d)]),
        (TabProperty, [("situacao_certificacao_sigef", 0d), ("tipo_imovel", 0d)]),
        (TabProperty, [("comarca_estado", 0d), ("municipio_cartorio", 0d)]),
        (TabProperty, [("sistema_coordenadas", 0d), ("meridiano_central", 0d), ("datum", 80d)]),
        (TabProperty, [("codigo_sigef", 0d), ("codigo_imovel_incra", 0d)]),
        (TabProperty, [("numero_certificado_sigef", 0d), ("protocolo_incra", 0d)]),
        (TabProperty, [("data_matricula", 0d)]),
        (TabProperty, [("area_registral_m2", 0d), ("area_tecnica_m2", 0d)]),
        (TabProperty, [("cartorio", 0d)]),
        (TabProperty, [("responsaveis_tecnicos", 0d)]),
        (TabProperty, [("inteiro_teor", 0d)]),
        (TabProperty, [("observacoes", 0d)]),
        (TabProperty, [("finalidade", 0d), ("data_levantamento", 0d)]),
        (TabProperty, [("averbacoes", 0d)]),
        (TabOwner, [("proprietario", 0d)]),
        (TabOwner, [("cpf_cnpj", 0d), ("rg", 0d)]),
        (TabOwner, [("cidade", 0d), ("cep", 80d), ("uf", 48d)]),
        (TabOwner, [("data_nascimento", 0d), ("estado_civil", 0d)]),
        (TabOwner, [("nacionalidade", 0d), ("pais", 0d)]),
        (TabOwner, [("bairro", 0d), ("nome_requerente", 80d)]),
        (TabOwner, [("endereco_complemento", 0d), ("observacoes_proprietario", 0d)]),
        (TabOwner, [("email_proprietario", 0d), ("matricula_numero", 0d)]),
        (TabRepresentative, [("numero_registro", 0d)]),
        (TabRepresentative, [("representante", 0d)]),
        (TabRepresentative, [("cpf", 0d), ("data_registro", 0d)]),
        (TabRepresentative, [("proprietario_matricula", 0d), ("endereco_imovel", 80d), ("area_registral", 48d)]),
        (TabRepresentative, [("telefone_proprietario", 0d)]),
        (TabTechnical, [("profissional_tecnico", 0d)]),
        (TabTechnical, [("situacao_crea", 0d), ("conselho", 0d)]),
        (TabTechnical, [("inscricao_municipal", 0d), ("profissional_responsavel", 0d)]),
        (TabTechnical, [("data_certificacao_sigef", 0d), ("art", 0d)]),
        (TabTechnical, [("cpf_confrontante", 0d), ("codigo_parcela", 0d)]),
        (TabTechnical, [("pais_referencia_mc", 0d), ("latitude_verificado", 80d), ("longitude_verificado", 48d)]),
        (TabTechnical, [("descricao_limite_confrontante", 0d), ("codigo_imovel_confrontante", 0d)]),
        (TabTechnical, [("matricula_ut_numero", 0d), ("ut_estado", 0d)]),
        (TabTechnical, [("ut_registro", 0d)]),
        (TabTechnical, [("documento", 0d)])
    ];

    /// <summary>
    /// When one of these keys sits alone on its line, AddLine appends an empty placeholder part
    /// with its own caption, which gives the line a second column.
    /// </summary>
    private static readonly HashSet<string> SplitKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "data_matricula",
        "telefone_proprietario"
    };

    /// <summary>
    /// All rows in creation order. Every lookup by key takes the first match.
    /// </summary>
    private readonly List<Row> _rows = new List<Row>();

    /// <summary>
    /// Rows whose input border is currently bound to WarningBrush. Refresh uses this set so it only
    /// binds or clears the border when a row's missing state changes.
    /// </summary>
    private readonly HashSet<Row> _warned = new HashSet<Row>();

    /// <summary>
    /// One entry per grid line. Refresh uses these to place marks, hide empty lines and decide tab
    /// visibility.
    /// </summary>
    private readonly List<Line> _lines = new List<Line>();

    /// <summary>
    /// One StackPanel per tab key. They are filled by AddLine and by LoadTechnicians.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _panels = new Dictionary<string, StackPanel>(StringComparer.Ordinal);

    private readonly DialogTabs _tabs;

    /// <summary>
    /// Person suggestion helpers keyed by field key, created only for the owner and representative
    /// name and document fields.
    /// </summary>
    private readonly Dictionary<string, PersonSuggest> _suggests = new Dictionary<string, PersonSuggest>(StringComparer.Ordinal);

    /// <summary>
    /// Stays hidden until Confirm finds normalization errors.
    /// </summary>
    private readonly TextBlock _lookupText = new TextBlock
    {
        Name = "LookupText",
        IsVisible = false,
        TextWrapping = TextWrapping.Wrap
    };

    private readonly TextBlock _statusText = new TextBlock
    {
        Name = "StatusText",
        Classes = { SubLabelClass },
        TextWrapping = TextWrapping.Wrap
    };

    private readonly TextBlock _originText = new TextBlock
    {
        Name = "OriginText",
        Classes = { SubLabelClass },
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Stays hidden until a person fill or a CNPJ lookup reports something.
    /// </summary>
    private readonly TextBlock _cnpjStatusText = new TextBlock
    {
        Name = "CnpjStatusText",
        Classes = { SubLabelClass },
        TextWrapping = TextWrapping.Wrap,
        IsVisible = false
    };

    private readonly string? _focused;

    /// <summary>
    /// Stays empty until Confirm succeeds.
    /// </summary>
    private IReadOnlyList<(string Key, string Value)> _changes = Array.Empty<(string, string)>();

    /// <summary>
    /// Indices match the technician combo items one-to-one. The list is empty when the register
    /// database is absent or fails to load.
    /// </summary>
    private List<CadTechnician> _technicians = new List<CadTechnician>();

    private readonly ComboBox _technicianChoice = new ComboBox
    {
        Name = "TechnicianChoice",
        HorizontalAlignment = HorizontalAlignment.Stretch,
        PlaceholderText = "Selecionar da base…"
    };

    /// <summary>
    /// Set while code changes the combo's SelectedIndex, so that the SelectionChanged handler does
    /// not call ChooseTechnician again.
    /// </summary>
    private bool _settingTechnician;

    /// <summary>
    /// With no values no field rows are created. The technician line can still appear if the
    /// register has technicians.
    /// </summary>
    public GeoPropertyDataWindow()
        : this(Array.Empty<GeoDataValue>(), null, null)
    {
    }

    public GeoPropertyDataWindow(IReadOnlyList<GeoDataValue> values, IReadOnlyDictionary<string, string>? profile = null, string? focus = null)
    {
        base.Name = "GeoDataDialog";
        base.Title = "Dados para memorial e CAD";
        base.Width = 780d;
        base.Height = 640d;
        base.MinWidth = 600d;
        base.MinHeight = 420d;
        base.CanResize = true;
        base.ShowInTaskbar = false;
        base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The panels must exist before DialogTabs, LoadTechnicians and AddLine use them. Each
        // panel is a shared-size scope, so "GeoDateColumn" columns line up only across lines of
        // the same tab.
        foreach (var (key, _) in Tabs)
        {
            var stack = new StackPanel
            {
                Name = "Panel" + key,
                Spacing = 6.0,
                Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
            };
            Grid.SetIsSharedSizeScope(stack, true);
            _panels[key] = stack;
        }
        _tabs = new DialogTabs("GeoDataTabs", "geodata.tab.selected", Tabs.Select(t => (t.Key, t.Header, (Control)_panels[t.Key])));
        // Runs before the field lines are built, so that the technician combo line, when present,
        // is the first child of the technical panel.
        LoadTechnicians(values);
        // For a duplicated key, TryAdd keeps the first value.
        var byKey = new Dictionary<string, GeoDataValue>(StringComparer.Ordinal);
        foreach (GeoDataValue value in values)
        {
            byKey.TryAdd(value.Field.Key, value);
        }
        var placed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (tab, fields) in LineLayout)
        {
            // For example, if only "cep" and "uf" of the line (cidade, cep, uf) are present, the
            // line is built with those two parts.
            List<(GeoDataValue, double)> parts = fields
                .Where(p => byKey.ContainsKey(p.Key))
                .Select(p => (byKey[p.Key], p.Width))
                .ToList();
            if (parts.Count <= 0)
            {
                continue;
            }
            AddLine(tab, parts, profile);
            placed.UnionWith(parts.Select(p => p.Item1.Field.Key));
        }
        // placed.Add returns false for keys already on a line, so each remaining key gets exactly
        // one single-field line. Only a Group equal to TabTechnical sends it to the technical tab;
        // any other group goes to the property tab.
        foreach (GeoDataValue value in values.Where(v => placed.Add(v.Field.Key)))
        {
            AddLine((value.Field.Group == TabTechnical) ? TabTechnical : TabProperty, new[] { (value, 0d) }, profile);
        }
        TextBlock content = new TextBlock
        {
            Text = "Guardado só no CAD (não vai para o documento)",
            TextWrapping = TextWrapping.Wrap
        };
        content.Classes.Add(SubLabelClass);
        content.Margin = new Thickness(10.0, 10.0, 10.0, 0.0);
        // A DockPanel lets its last child fill the remaining space. The footer and status stack
        // therefore dock first, and the tab control, added last, takes the middle.
        TextBlock control = content;
        StackPanel control2 = new StackPanel
        {
            Margin = new Thickness(10.0, 4.0, 10.0, 8.0),
            Spacing = 2.0,
            Children = { _originText, _cnpjStatusText, _statusText, _lookupText }
        };
        var footer = new DialogFooter("OK", "Cancelar", 88d, true);
        footer.Ok.Classes.Add("Primary");
        footer.Ok.Click += (_, _) => Confirm();
        footer.Cancel.Click += (_, _) => Close(false);
        _tabs.Control.Margin = new Thickness(10.0, 6.0, 10.0, 0.0);
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(control2, Dock.Bottom);
        DockPanel.SetDock(control, Dock.Top);
        base.Content = new DockPanel
        {
            Name = "Root",
            Children = { footer, control2, control, _tabs.Control }
        };
        // Runs before the tabs are attached with TabProperty as the initial tab, so marks,
        // visibility and tab warnings already reflect the initial values.
        Refresh();
        _tabs.Attach(this, TabProperty);
        _focused = focus;
        // Focusing is deferred until the window has opened, because FocusInitial lays out and
        // scrolls the input into view.
        Opened += (_, _) => FocusInitial(focus);
    }

    public string SelectedTab => _tabs.Selected;

    public IReadOnlyList<string> VisibleTabs => _tabs.Visible;

    public bool TabWarns(string tab)
    {
        return _tabs.Warns(tab);
    }

    public bool SelectTab(string tab)
    {
        return _tabs.Select(tab);
    }

    /// <summary>
    /// Returns null when no row has the key.
    /// </summary>
    public string? TabOf(string key)
    {
        return _rows.FirstOrDefault((Row d) => d.Field.Key == key)?.Tab;
    }

    public string? Focused => _focused;

    public IReadOnlyList<(string Key, string Value)> Changes
    {
        get => _changes;
        private set => _changes = value;
    }

    /// <summary>
    /// The getter returns an empty string for an unknown key, and the setter silently ignores one.
    /// The value passes through the row's Write delegate, so a combo row may match by prefix or
    /// clear its selection instead of storing the text verbatim.
    /// </summary>
    public string this[string key]
    {
        get => _rows.FirstOrDefault((Row d) => d.Field.Key == key)?.Text ?? string.Empty;
        set
        {
            Row? r = _rows.FirstOrDefault((Row d) => d.Field.Key == key);
            if (r != null)
            {
                r.Text = value;
            }
        }
    }

    public IReadOnlyList<string> VisibleKeys => [.. _rows.Where(d => d.Cell.IsVisible).Select(d => d.Field.Key)];

    public IReadOnlyList<string> MissingKeys => [.. _rows.Where(IsMissing).Select(d => d.Field.Key)];

    /// <summary>
    /// Hidden rows and optional fields never count as missing. Text made only of whitespace does.
    /// </summary>
    private static bool IsMissing(Row d)
    {
        return d.Cell.IsVisible && !d.Field.Optional && d.Text.Trim().Length == 0;
    }

    /// <summary>
    /// Returns "⚠", "da planilha", "do cadastro" or an empty string, as set by Refresh.
    /// </summary>
    public string MarkOf(string key)
    {
        return _rows.FirstOrDefault((Row d) => d.Field.Key == key)?.Mark.Text ?? string.Empty;
    }

    public Control? ControlOf(string key)
    {
        return _rows.FirstOrDefault((Row d) => d.Field.Key == key)?.Input;
    }

    public IReadOnlyList<CadTechnician> Technicians => _technicians;

    /// <summary>
    /// An out-of-range index, including the -1 of a cleared selection, is ignored. The values are
    /// built from the chosen technician together with the current "art" text, and null values are
    /// written as empty strings. The combo index is then set under the guard, so the
    /// SelectionChanged handler does not run this method again.
    /// </summary>
    public void ChooseTechnician(int index)
    {
        if (index < 0 || index >= _technicians.Count)
        {
            return;
        }
        foreach (var (Key, Value) in CadastroTechnicians.Values(_technicians[index], this["art"]))
        {
            this[Key] = Value ?? string.Empty;
        }
        _settingTechnician = true;
        _technicianChoice.SelectedIndex = index;
        _settingTechnician = false;
        Refresh();
    }

    /// <summary>
    /// The listed exception types leave an empty list, and the dialog still opens. With no
    /// technicians the combo line is not added at all.
    /// </summary>
    private void LoadTechnicians(IReadOnlyList<GeoDataValue> initial)
    {
        try
        {
            CadastroDb db = CadastroService.Db;
            _technicians = db.Exists
                ? db.Technicians().ToList()
                : new List<CadTechnician>();
        }
        catch (Exception ex) when (ex is CadastroException || ex is IOException || ex is UnauthorizedAccessException || ex is Microsoft.Data.Sqlite.SqliteException)
        {
            _technicians = new List<CadTechnician>();
        }
        if (_technicians.Count == 0)
        {
            return;
        }
        _technicianChoice.ItemsSource = _technicians.Select(CadastroTechnicians.Line).ToList();
        string value = initial.FirstOrDefault((GeoDataValue d) => d.Field.Key == "profissional_tecnico")?.Value ?? string.Empty;
        _settingTechnician = true;
        // Names are compared after CadastroText.Fold on both sides. When nothing matches,
        // FindIndex returns -1 and the combo stays unselected.
        _technicianChoice.SelectedIndex = _technicians.FindIndex((CadTechnician c) => string.Equals(CadastroText.Fold(c.Name), CadastroText.Fold(value), StringComparison.Ordinal));
        _settingTechnician = false;
        _technicianChoice.SelectionChanged += delegate
        {
            if (!_settingTechnician)
            {
                ChooseTechnician(_technicianChoice.SelectedIndex);
            }
        };
        ToolTip.SetTip(_technicianChoice, "Guardado e lançado com o nome. Esta lista vem do Cadastro Imobiliário.");
        // An empty block as wide as a mark column, which keeps the combo's right edge aligned with
        // the field lines below it.
        TextBlock content = new TextBlock
        {
            Classes = { SubLabelClass, LabelClass },
            Width = MarkWidth,
            Margin = new Thickness(6.0, 0.0, 0.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(content, Dock.Right);
        Avalonia.Controls.Controls children = _panels[TabTechnical].Children;
        DockPanel dockPanel = new DockPanel();
        dockPanel.Children.Add(content);
        dockPanel.Children.Add(_technicianChoice);
        children.Add(FieldLine.Create(FieldLinePrefix, "Profissional responsável técnica", new[] { new FieldPart(dockPanel, 0.0, null, 1.0) }));
    }

    /// <summary>
    /// Short captions for the grid, while the full Field.Label is used as the tooltip. Keys not
    /// listed here fall back to the field's own Label.
    /// </summary>
    private static string LabelOf(GeoDataField d)
    {
        return d.Key switch
        {
            "denominacao" => "Denominação",
            "situacao_certificacao_sigef" => "Certificação (SIGEF)",
            "sistema_coordenadas" => "Sistema de coordenadas",
            "codigo_imovel_incra" or "meridiano_central" or "nome_requerente" => "Meridiano central",
            "datum" => "Certificado original",
            "codigo_sigef" => "Código SIGEF",
            "numero_certificado_sigef" => "CNCFV",
            "protocolo_incra" => "Protocolo INCRA",
            "data_matricula" => "Data do contrato",
            "tipo_imovel" => "Código da situação",
            "area_registral_m2" => "Área registral (m²)",
            "responsaveis_tecnicos" => "Objeto da certificação",
            "area_tecnica_m2" => "Área técnica (m²)",
            "inteiro_teor" => "Recebido no SIGEF",
            "observacoes" => "Aprovado / recusado",
            "finalidade" => "Finalidade do levantamento",
            "averbacoes" => "Nº de vezes na UT",
            "data_levantamento" => "Data do levantamento",
            "codigo_parcela" or "rg" or "data_registro" => "Código da parcela",
            "pais_referencia_mc" or "cidade" or "proprietario_matricula" => "País de referência MC",
            "latitude_verificado" or "endereco_imovel" or "cep" => "Protocolo INCRA",
            "longitude_verificado" or "area_registral" or "uf" => "Longitude",
            "descricao_limite_confrontante" or "data_nascimento" or "telefone_proprietario" => "Data de nascimento",
            "estado_civil" => "Estado civil",
            "nacionalidade" => "Nº do site",
            "pais" => "UT localizada",
            "bairro" => "Latitude",
            "endereco_complemento" => "Lado confrontante",
            "observacoes_proprietario" => "UT onde incide",
            "email_proprietario" => "Cód. no INCRA",
            "matricula_numero" => "Inscrição Municipal (IPTU)",
            "numero_registro" => "Registro (data + protocolo)",
            "representante" => "Representante",
            "cpf_confrontante" or "cpf" => "CPF/CNPJ confrontante",
            "profissional_tecnico" => "Profissional técnico",
            "conselho" => "Conselho de classe",
            "data_certificacao_sigef" => "Certificação (data)",
            "art" => "ART",
            "inscricao_municipal" => "Sistema de coordenadas",
            "profissional_responsavel" => "Situação CREA/CAU",
            "codigo_imovel_confrontante" => "Cód. imóvel confront.",
            "ut_estado" => "Estado da UT",
            "ut_registro" => "Registro competente",
            "documento" => "Documento",
            _ => d.Label
        };
    }

    /// <summary>
    /// Builds one Row per part; only the last part gets the wide mark column. The first part has no
    /// inline caption, because its caption is the grid's leading label. Later parts carry their
    /// LabelOf caption in the column just to their left.
    /// </summary>
    private void AddLine(string destino, IReadOnlyList<(GeoDataValue Value, double SecondColumnWidth)> parts, IReadOnlyDictionary<string, string>? profile)
    {
        var list = new List<Row>();
        var list2 = new List<FieldPart>();
        int i;
        for (i = 0; i < parts.Count; i++)
        {
            var (value, valor) = parts[i];
            bool flag = i == parts.Count - 1;
            var row = CreateRow(value, profile, flag);
            row.Tab = destino;
            list.Add(row);
            // An explicit width on the last part grows by the mark column and its gap. For
            // example, "datum" at 80 becomes 80 + 64 + 6 = 150. "cep" at 80 is not last and stays
            // 80, while "uf" at 48 becomes 118. A width of 0 stays 0.
            double width = ((valor > 0.0 && flag) ? (valor + MarkWidth + 6.0) : valor);
            list2.Add(new FieldPart(row.Cell, width, (i == 0) ? null : LabelOf(row.Field), 1.0));
        }
        bool flag2 = parts.Count == 1 && SplitKeys.Contains(list[0].Field.Key);
        if (flag2)
        {
            list2.Add(new FieldPart(new Panel(), 0.0, "Campo separado na digitação", 1.0));
        }
        Grid grid = FieldLine.Create(FieldLinePrefix, LabelOf(list[0].Field), list2.ToArray());
        // When the first two parts are both auto-sized, the second part's caption column joins
        // "GeoDateColumn", so it aligns across lines of the tab. A second part keyed
        // "data_levantamento" is excluded unless the line is split. flag2 is checked first, so
        // list[1], which does not exist on a single-field split line, is never read.
        if (list2.Count >= 2 && list2[0].Width == 0.0 && list2[1].Width == 0.0 && (flag2 || list[1].Field.Key != "data_levantamento"))
        {
            int column = Grid.GetColumn(list2[1].Field) - 1;
            grid.ColumnDefinitions[column].SharedSizeGroup = "GeoDateColumn";
        }
        // The grid's first child is taken as the leading label, and Refresh rewrites its text
        // later.
        TextBlock content = (TextBlock)grid.Children[0];
        content.Name = "Label" + list[0].Field.Key;
        list[0].Label = content;
        for (i = 1; i < list.Count; i++)
        {
            int label_column = Grid.GetColumn(list[i].Cell) - 1;
            // A later part's caption is the "Dim" TextBlock in the column just left of its cell.
            // Refresh hides it when that part becomes the line's first visible field.
            list[i].Label = grid.Children.OfType<TextBlock>().First((TextBlock d) => Grid.GetColumn(d) == label_column && d.Classes.Contains("Dim"));
            ToolTip.SetTip(list[i].Label, list[i].Field.Label);
        }
        // These two fields are 72 units tall and multi-line, so their label moves to the top
        // instead of being centered.
        if (list[0].Field.Key == "responsaveis_tecnicos" || list[0].Field.Key == "observacoes")
        {
            content.VerticalAlignment = VerticalAlignment.Top;
            content.Margin = new Thickness(0.0, 4.0, 8.0, 0.0);
        }
        _rows.AddRange(list);
        _lines.Add(new Line(destino, grid, content, list));
        _panels[destino].Children.Add(grid);
    }

    /// <summary>
    /// An empty value on a profile-backed field falls back to a non-blank profile entry under the
    /// field's Tag, which marks FromProfile. The Row still stores the original value as Original,
    /// so Confirm treats a profile-filled text as a change.
    /// </summary>
    private Row CreateRow(GeoDataValue valor_atual, IReadOnlyDictionary<string, string>? profile, bool ultima)
    {
        GeoDataField d = valor_atual.Field;
        string text = valor_atual.Value;
        bool fromProfile = false;
        if (text.Length == 0 && d.Profile && profile != null && profile.TryGetValue(d.Tag, out string? extra) && extra.Trim().Length > 0)
        {
            text = extra.Trim();
            fromProfile = true;
        }
        Control input;
        Control obj;
        Func<string> item;
        Action<string> item2;
        // Fields with options become a ComboBox; all others become a TextBox, possibly wrapped
        // with extra buttons.
        IReadOnlyList<string>? readOnlyList = GeoPropertyData.Options(d);
        if (readOnlyList != null && readOnlyList.Count > 0)
        {
            var list = readOnlyList.ToList();
            // A current value missing from the options is inserted first, so it stays selected and
            // reads back unchanged.
            if (text.Length > 0 && !list.Contains(text))
            {
                list.Insert(0, text);
            }
            var input2 = new ComboBox
            {
                Name = "GeoDataInput" + d.Key,
                ItemsSource = list,
                SelectedItem = ((text.Length > 0) ? text : null),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            input2.SelectionChanged += (_, _) => Refresh();
            input = input2;
            obj = input2;
            item = () => (input2.SelectedItem as string) ?? string.Empty;
            item2 = delegate(string v)
            {
                // Writing picks an exact item, otherwise the first item that starts with the
                // trimmed text, ignoring case. For example, "ab" picks the first item beginning
                // with "AB". Blank or unmatched text clears the selection, so Read then returns an
                // empty string.
                input2.SelectedItem = list.Contains(v) ? v : (v.Trim().Length > 0 ? list.FirstOrDefault((string entry) => entry.StartsWith(v.Trim(), StringComparison.OrdinalIgnoreCase)) : null);
            };
        }
        else
        {
            TextBox textBox = new TextBox
            {
                Name = "GeoDataInput" + d.Key,
                Text = text,
                Watermark = d.Hint
            };
            textBox.TextChanged += (_, _) => Refresh();
            if (d.Key == "area_registral_m2")
            {
                // Each edit of this field also looks up the registry and fills the "cartorio" and
                // "municipio_cartorio" fields if they are empty.
                textBox.TextChanged += (_, _) => FillCartorio(textBox.Text);
            }
            item = () => textBox.Text ?? string.Empty;
            item2 = delegate(string value)
            {
                textBox.Text = value;
            };
            input = textBox;
            obj = textBox;
            // The suggestion view replaces the bare TextBox as the displayed control. A chosen
            // person fills owner values from the owner keys and representative values from the
            // other two.
            if (d.Key is "proprietario" or "cpf_cnpj" or "representante" or "cpf")
            {
                bool owner = d.Key is "proprietario" or "cpf_cnpj";
                PersonSuggest personSuggest = new PersonSuggest(textBox, "PersonaSuggest" + d.Key, delegate(CadPerson p)
                {
                    ApplyPerson(owner ? CadastroPeople.OwnerValues(p) : CadastroPeople.RepresentativeValues(p));
                });
                _suggests[d.Key] = personSuggest;
                obj = personSuggest.View;
            }
            if (d.Key is "responsaveis_tecnicos" or "observacoes")
            {
                textBox.TextWrapping = TextWrapping.Wrap;
                textBox.AcceptsReturn = true;
                textBox.Height = 72.0;
            }
            if (d.Key is "documento" or "inteiro_teor")
            {
                bool sigef = d.Key == "inteiro_teor";
                textBox.Watermark = sigef ? "Arquivo do Inteiro Teor…" : "Arquivo do documento…";
                Button browse = new Button
                {
                    Name = sigef ? "BrowseSigef" : "BrowseDocument",
                    Content = "Buscar…",
                    Margin = new Thickness(6.0, 0.0, 0.0, 0.0)
                };
                // The picker writes the chosen local path into the TextBox, and that text change
                // triggers Refresh.
                browse.Click += async (_, _) => await PickFileAsync(textBox, sigef);
                DockPanel.SetDock(browse, Dock.Right);
                DockPanel control2 = new DockPanel();
                control2.Children.Add(browse);
                control2.Children.Add(textBox);
                obj = control2;
            }
            // Wraps whatever obj is at this point, including the PersonSuggest view for
            // "cpf_cnpj". Because of that, this block must come after the suggestion block.
            if (d.Key == "cpf_cnpj")
            {
                Button button = new Button
                {
                    Name = "CnpjLookup",
                    Content = "CREA…",
                    Margin = new Thickness(6.0, 0.0, 0.0, 0.0)
                };
                ToolTip.SetTip(button, "Confirmar pelo registro profissional");
                button.Click += delegate
                {
                    BackgroundWork.GuardAsync("Checando o registro profissional…", async delegate
                    {
                        // The button is disabled while the lookup runs and re-enabled in finally,
                        // even if the lookup throws.
                        button.IsEnabled = false;
                        try
                        {
                            await LookupCnpjAsync();
                        }
                        finally
                        {
                            button.IsEnabled = true;
                        }
                    });
                };
                DockPanel.SetDock(button, Dock.Right);
                DockPanel control3 = new DockPanel();
                control3.Children.Add(button);
                control3.Children.Add(obj);
                obj = control3;
            }
        }
        // The mark for the last part is 64 wide with a 6 margin; others get a 4 margin. Refresh
        // later resets every mark to MarkWidth and 6 and shows only one per line.
        TextBlock content2 = new TextBlock
        {
            Name = "Mark" + d.Key,
            Classes = { SubLabelClass, LabelClass },
            Margin = new Thickness((double)(ultima ? 6 : 4), 0.0, 0.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        if (ultima)
        {
            content2.Width = MarkWidth;
        }
        DockPanel.SetDock(content2, Dock.Right);
        DockPanel content3 = new DockPanel
        {
            Name = "F" + d.Key,
            Children = { content2, obj }
        };
        return new Row(d, valor_atual.Value, valor_atual.FromSheet, fromProfile, content3, content2, input, item, item2) { Last = ultima };
    }

    public PersonSuggest? SuggestOf(string key)
    {
        return _suggests.GetValueOrDefault(key);
    }

    /// <summary>
    /// Keys without a row are skipped by the indexer. The notice tells the user the values came
    /// from the register.
    /// </summary>
    private void ApplyPerson(IReadOnlyDictionary<string, string> valores)
    {
        foreach (KeyValuePair<string, string> valor in valores)
        {
            this[valor.Key] = valor.Value;
        }
        _cnpjStatusText.Text = "Preenchido a partir do cadastro · confira antes de salvar";
        _cnpjStatusText.IsVisible = true;
    }

    /// <summary>
    /// When no company comes back, the returned error is shown, or a default message when the error
    /// is null.
    /// </summary>
    public async Task LookupCnpjAsync()
    {
        ShowCnpjStatus("Checando o registro profissional…");
        var (company, error) = await CnpjLookup.FindAsync(this["cpf_cnpj"]);
        if (company is null)
        {
            ShowCnpjStatus(error ?? "Não consegui confirmar o registro profissional.");
            return;
        }
        ApplyCompany(company);
    }

    public void ApplyCompany(CnpjCompany company)
    {
        // CnpjLookup.Fill receives a reader for the current field values and returns only the
        // pairs to write. A count of 0 is reported as "data already match".
        List<(string Key, string Value)> list = CnpjLookup.Fill(company, (string tag) => this[tag]);
        foreach (var (Key, Value) in list)
        {
            this[Key] = Value ?? string.Empty;
        }
        ShowCnpjStatus((list.Count != 0) ? $"CNPJ conferido na Receita Federal · {list.Count} campos preenchidos" : "CNPJ conferido na Receita Federal · os dados já conferem");
    }

    private void ShowCnpjStatus(string texto)
    {
        _cnpjStatusText.Text = texto;
        // An empty text hides the status line.
        _cnpjStatusText.IsVisible = texto.Length > 0;
    }

    /// <summary>
    /// Only empty targets are filled, so text the user typed is never overwritten. When no registry
    /// entry matches, nothing changes.
    /// </summary>
    private void FillCartorio(string? texto)
    {
        CartorioRegistry.Entry? entry = CartorioRegistry.Find(texto);
        if (entry == null)
        {
            return;
        }
        if (this["cartorio"].Trim().Length == 0)
        {
            this["cartorio"] = entry.OfficeName;
        }
        if (this["municipio_cartorio"].Trim().Length == 0)
        {
            this["municipio_cartorio"] = entry.Municipality;
        }
    }

    /// <summary>
    /// Visibility depends only on the certification situation text and the other field texts read
    /// through TextOf. Because of that, any edit can show or hide rows, lines and tabs.
    /// </summary>
    private void Refresh()
    {
        string text = _rows.FirstOrDefault((Row d) => d.Field.Key == "situacao_certificacao_sigef")?.Text ?? string.Empty;
        SigefProperty atual = SigefProperty.Empty with { Situacao = text };
        foreach (var row in _rows)
        {
            FieldLine.SetVisible(row.Cell, GeoPropertyData.Shown(row.Field.Key, atual, TextOf));
            string text2 = row.Text.Trim();
            bool flag = !row.Field.Optional && text2.Length == 0;
            // Priority is the warning first, then "da planilha" while a sheet value is unchanged,
            // then "do cadastro" for a profile fill over an empty original. For example, a sheet
            // value of "10" edited to "12" shows no mark.
            row.Mark.Text = (flag ? "⚠" : ((row.FromSheet && text2 == row.Original) ? "da planilha" : ((row.FromProfile && text2.Length > 0 && row.Original.Length == 0) ? "do cadastro" : string.Empty)));
            // The border binding changes only on a transition, tracked by _warned, so it is not
            // re-bound on every call.
            if (flag != _warned.Contains(row))
            {
                if (flag)
                {
                    _warned.Add(row);
                    row.Input.Bind(TemplatedControl.BorderBrushProperty, row.Input.GetResourceObservable("WarningBrush"));
                }
                else
                {
                    _warned.Remove(row);
                    row.Input.ClearValue(TemplatedControl.BorderBrushProperty);
                }
            }
            if (flag)
            {
                // The warning color replaces the sub-label class, and the class comes back once
                // the field is filled.
                row.Mark.Classes.Remove(SubLabelClass);
                row.Mark.Bind(TextBlock.ForegroundProperty, row.Mark.GetResourceObservable("WarningBrush"));
            }
            else
            {
                row.Mark.ClearValue(TextBlock.ForegroundProperty);
                if (!row.Mark.Classes.Contains(SubLabelClass))
                {
                    row.Mark.Classes.Add(SubLabelClass);
                }
            }
        }
        // Only the last visible row of each line shows its mark. Other rows carry the mark as an
        // input tooltip, capitalized, so "da planilha" becomes "Da planilha" and "⚠" becomes a
        // sentence.
        foreach (Line item in _lines)
        {
            Row? row2 = item.Rows.LastOrDefault((Row d) => d.Cell.IsVisible);
            foreach (Row row3 in item.Rows)
            {
                bool flag2 = row3 == row2;
                row3.Mark.IsVisible = flag2;
                row3.Mark.Width = MarkWidth;
                row3.Mark.Margin = new Thickness(6.0, 0.0, 0.0, 0.0);
                string text3 = row3.Mark.Text ?? string.Empty;
                ToolTip.SetTip(row3.Input, (!flag2 && text3.Length > 0) ? ((text3 == "⚠") ? "Campo obrigatório em branco." : (char.ToUpperInvariant(text3[0]) + text3.Substring(1))) : null);
            }
        }
        // A line with no visible row is hidden. Its leading label takes the caption of its first
        // visible row, falling back to the first row, and that row's own inline caption is hidden
        // so the caption does not appear twice.
        foreach (Line e2 in _lines)
        {
            Row? row4 = e2.Rows.FirstOrDefault((Row d) => d.Cell.IsVisible);
            e2.Grid.IsVisible = row4 != null;
            row4 ??= e2.Rows[0];
            e2.Label.Text = LabelOf(row4.Field);
            ToolTip.SetTip(e2.Label, row4.Field.Label);
            if (row4 != e2.Rows[0])
            {
                row4.Label.IsVisible = false;
            }
        }
        foreach (var (tab, _) in Tabs)
        {
            // The technical tab stays visible even with no visible line, since it can hold the
            // technician combo. Other tabs show only while they have a visible line.
            _tabs.SetVisible(tab, tab == TabTechnical || _lines.Any((Line d) => d.Tab == tab && d.Grid.IsVisible));
            _tabs.SetWarn(tab, _rows.Any((Row d) => d.Tab == tab && IsMissing(d)));
        }
        string text4 = GeoPropertyData.CertificateOrigin(TextOf);
        _originText.Text = ((text4.Length > 0) ? ("Hoje · certificado " + text4 + ". Os campos do outro certificado ficam ocultos e não vão para o CAD.") : string.Empty);
        // The origin note appears only when an origin exists and "responsaveis_tecnicos" would be
        // shown for the current situation.
        _originText.IsVisible = text4.Length > 0 && GeoPropertyData.Shown("responsaveis_tecnicos", atual, TextOf);
        int count = MissingKeys.Count;
        _statusText.Text = ((count == 0) ? "Todos os campos obrigatórios estão preenchidos." : (GeoPropertyData.MissingText(count) + " em branco · em vermelho abaixo"));
    }

    /// <summary>
    /// Tries, in order: the requested key if visible, the first missing field on the selected tab,
    /// the first visible field there, and finally the first row. UpdateLayout runs after switching
    /// tabs, so the input is arranged before Focus and BringIntoView.
    /// </summary>
    private void FocusInitial(string? foco)
    {
        string selected = _tabs.Selected;
        Row? row = _rows.FirstOrDefault((Row d) => d.Field.Key == foco && d.Cell.IsVisible) ?? _rows.FirstOrDefault((Row d) => d.Tab == selected && IsMissing(d)) ?? _rows.FirstOrDefault((Row d) => d.Tab == selected && d.Cell.IsVisible) ?? _rows.FirstOrDefault();
        if (row == null)
        {
            return;
        }
        _tabs.Select(row.Tab);
        UpdateLayout();
        row.Input.Focus();
        Avalonia.Controls.ControlExtensions.BringIntoView(row.Input);
    }

    /// <summary>
    /// Rows whose trimmed text equals Original are skipped. "documento" holds a file path and is
    /// not normalized. All errors are gathered and shown joined by "; ", and the dialog stays open;
    /// Changes is set and the window closed only when there are no errors.
    /// </summary>
    private void Confirm()
    {
        List<(string, string)> list = new List<(string, string)>();
        List<string> list2 = new List<string>();
        foreach (Row item in _rows)
        {
            string text = item.Text.Trim();
            if (text == item.Original)
            {
                continue;
            }
            var (value, error) = item.Field.Key == "documento"
                ? (text, null)
                : GeoPropertyData.Normalize(item.Field.Key, text);
            if (error != null)
            {
                list2.Add(error);
                continue;
            }
            list.Add((item.Field.Key, value ?? string.Empty));
        }
        if (list2.Count > 0)
        {
            _lookupText.Text = string.Join("; ", list2);
            _lookupText.Bind(TextBlock.ForegroundProperty, _lookupText.GetResourceObservable("DangerBrush"));
            _lookupText.IsVisible = true;
            return;
        }
        Changes = list;
        Close(true);
    }

    /// <summary>
    /// A cancelled picker, or a file with no local path, leaves the TextBox unchanged.
    /// </summary>
    private async Task PickFileAsync(TextBox destino, bool sigef)
    {
        IReadOnlyList<IStorageFile> readOnlyList = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = (sigef ? "Inteiro Teor (SIGEF)" : "Documento do imóvel"),
            AllowMultiple = false,
            FileTypeFilter = (!sigef)
                ? new[] { new FilePickerFileType("Imagens e PDF") { Patterns = ["*.pdf", "*.png", "*.jpg"] } }
                : new[] { new FilePickerFileType("Inteiro Teor do SIGEF") { Patterns = ["*.pkg", "*.pdf", "*.png", "*.jpg"] } }
        });
        if (readOnlyList.Count > 0 && readOnlyList[0].TryGetLocalPath() is string text)
        {
            destino.Text = text;
        }
    }

    /// <summary>
    /// Same lookup as the indexer getter. It is passed as a delegate to GeoPropertyData for
    /// visibility and origin checks.
    /// </summary>
    private string TextOf(string key)
    {
        return _rows.FirstOrDefault((Row d) => d.Field.Key == key)?.Text ?? string.Empty;
    }

    private sealed record Line(string Tab, Grid Grid, TextBlock Label, IReadOnlyList<Row> Rows);

    /// <summary>
    /// Read and Write are closures over the row's input, so Text works the same for a ComboBox and
    /// a TextBox. Label and Tab are assigned by AddLine after construction, which is why Label
    /// starts as null!.
    /// </summary>
    private sealed record Row(GeoDataField Field, string Original, bool FromSheet, bool FromProfile, Control Cell, TextBlock Mark, Control Input, Func<string> Read, Action<string> Write)
    {
        public TextBlock Label { get; set; } = null!;

        public string Tab { get; set; } = string.Empty;

        public bool Last { get; init; }

        public string Text
        {
            get => Read();
            set => Write(value);
        }
    }
}
