/*
 * Defines a two-tab window for browsing the people and properties stored in the shared cadastro
 * database. Each tab works the same way: the search box text becomes a database query, the results
 * are stored in a list of id and text pairs and shown in the list box, and selecting a row
 * re-reads that id from the database to build the detail text. Property actions, delete
 * confirmation and technician creation are delegates supplied through `CadastroBrowserActions`.
 * Database failures are turned into status or detail text by `Safe`, so the window stays open when
 * the cadastro cannot be read.
 */
namespace JalteTia.App.Dialogs;

using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Geo.Cadastro;

/// <summary>The people / properties browser. Two tabs: a searchable person list with its detail, and the
/// same for properties. Each tab has an action row (person: delete; property: open, open project, boundary,
/// delete). The property actions themselves come from `CadastroBrowserActions`.</summary>
public sealed class CadastroBrowserWindow : UmbrellaWindow
{
    /// <summary>
    /// Culture used to format the dates and the perimeter in the detail panes, so they follow
    /// Brazilian conventions whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.GetCultureInfo("pt-BR");

    private readonly CadastroBrowserActions actions;
    private readonly TextBox peopleSearch;
    private readonly ListBox peopleList;
    private readonly TextBlock personDetail;
    private readonly TextBox propertySearch;
    private readonly ListBox propertyList;
    private readonly TextBlock propertyDetail;
    private readonly TextBlock status;
    private readonly TabControl tabs;

    /// <summary>
    /// Holds the people rows in the same order as the strings given to `peopleList`, so a selected
    /// index maps straight to a database id; `properties` follows the same rule for `propertyList`.
    /// </summary>
    private List<(long Id, string Text)> people = [];
    private List<(long Id, string Text)> properties = [];

    /// <summary>
    /// Passes null for every delegate. With these actions the property buttons do nothing, no "Novo
    /// técnico…" button is added, and deletes run without asking for confirmation.
    /// </summary>
    public CadastroBrowserWindow() : this(new CadastroBrowserActions { OpenReference = null!, OpenProject = null!, Boundary = null!, Technicians = null!, Confirm = null! }) { }

    public CadastroBrowserWindow(CadastroBrowserActions actions)
    {
        Name = "CadastroBrowserDialog";
        Title = "Cadastro";
        Width = 860;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        peopleSearch = new TextBox { Name = "CadastroPeopleSearch", Watermark = "Nome ou CPF/CNPJ" };
        peopleList = new ListBox { Name = "CadastroPeopleList", Height = 300 };
        personDetail = new TextBlock { Name = "CadastroPersonDetail", TextWrapping = TextWrapping.Wrap };
        propertySearch = new TextBox { Name = "CadastroPropertySearch", Watermark = "Nome, matrícula, CNS ou município" };
        propertyList = new ListBox { Name = "CadastroPropertyList", Height = 300 };
        propertyDetail = new TextBlock { Name = "CadastroPropertyDetail", TextWrapping = TextWrapping.Wrap };
        status = new TextBlock { Name = "CadastroBrowserStatus", TextWrapping = TextWrapping.Wrap };
        status.Classes.Add("owMeta");
        tabs = new TabControl { Name = "CadastroBrowserTabs" };
        this.actions = actions;

        // Each keystroke in a search box re-runs the query and rebuilds the list.
        peopleSearch.TextChanged += (_, _) => RefreshPeople();
        propertySearch.TextChanged += (_, _) => RefreshProperties();
        peopleList.SelectionChanged += (_, _) => UpdatePersonDetail();
        propertyList.SelectionChanged += (_, _) => UpdatePropertyDetail();

        var deletePerson = Button("CadastroPersonDelete", "Excluir seleção…", DeletePersonAsync);
        var open = Button("CadastroPropertyOpen", "Abrir", () => RunPropertyActionAsync(this.actions.OpenReference));
        ToolTip.SetTip(open,
            "O desenho cadastrado é descoberto pelo banco de desenhos (manifesto); Abrir também atualiza o banco");
        var openProject = Button("CadastroPropertyProject", "Projeto", () => RunPropertyActionAsync(this.actions.OpenProject));
        var boundary = Button("CadastroPropertyBoundary", "Limite", () => RunPropertyActionAsync(this.actions.Boundary));
        ToolTip.SetTip(boundary, "Usa o limite do imóvel cadastrado no desenho");
        var deleteProperty = Button("CadastroPropertyDelete", "Excluir…", DeletePropertyAsync);
        tabs.Items.Add(new TabItem
        {
            Header = "Pessoas",
            Content = Body(peopleSearch, peopleList, personDetail, deletePerson),
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Propriedades",
            Content = Body(propertySearch, propertyList, propertyDetail, open, openProject, boundary, deleteProperty),
        });

        var footer = new DialogFooter("cadastroBrowser", "Cancelar", 88, true);
        footer.Ok.Content = "Fechar";
        footer.Ok.Name = "CadastroBrowserClose";
        footer.Cancel.IsVisible = false;
        footer.Ok.Click += (_, _) => Close();
        // The technician button is only added when a delegate is supplied; the string it returns
        // replaces the status line.
        if (actions.Technicians is { } technicians)
        {
            var newTechnician = new Button { Name = "CadastroBrowserNewTechnician", Content = "Novo técnico…" };
            newTechnician.Click += async (_, _) => status.Text = await technicians();
            footer.Actions.Children.Add(newTechnician);
        }

        // The footer is docked to the bottom and added first, so the panel holding the tabs and
        // status takes the remaining space above it.
        DockPanel.SetDock(footer, Dock.Bottom);
        Content = new DockPanel
        {
            Children =
            {
                footer,
                new StackPanel { Margin = new Thickness(10), Spacing = 8, Children = { tabs, status } },
            },
        };

        // Both lists are filled before the window is shown. The initial status is the service
        // description, or the failure text if the cadastro cannot be read.
        RefreshPeople();
        RefreshProperties();
        status.Text = Safe(CadastroService.Describe);
    }

    /// <summary>The person lines currently listed (for tests).</summary>
    public IReadOnlyList<string> PeopleLines => [.. people.Select(p => p.Text)];

    /// <summary>The property lines currently listed (for tests).</summary>
    public IReadOnlyList<string> PropertyLines => [.. properties.Select(p => p.Text)];

    /// <summary>The person detail text currently shown (for tests).</summary>
    public string PersonDetail => personDetail.Text ?? string.Empty;

    /// <summary>The property detail text currently shown (for tests).</summary>
    public string PropertyDetail => propertyDetail.Text ?? string.Empty;

    /// <summary>The status line currently shown (for tests).</summary>
    public string Status => status.Text ?? string.Empty;

    /// <summary>Types into the person search and re-runs it (for tests).</summary>
    public void SearchPeople(string text) => peopleSearch.Text = text;

    /// <summary>Types into the property search and re-runs it (for tests).</summary>
    public void SearchProperties(string text) => propertySearch.Text = text;

    /// <summary>Selects the person row at <paramref name="index"/> (for tests).</summary>
    public void SelectPerson(int index) => peopleList.SelectedIndex = index;

    /// <summary>Selects the property row at <paramref name="index"/> (for tests).</summary>
    public void SelectProperty(int index)
    {
        // Switches to the Propriedades tab, the second tab, before selecting a row, so the
        // selection happens on the tab that is visible.
        tabs.SelectedIndex = 1;
        propertyList.SelectedIndex = index;
    }

    private static Button Button(string id, string label, Func<Task> click)
    {
        var button = new Button { Name = id, Content = label };
        // The handler awaits the supplied task. An exception from it is not caught here.
        button.Click += async (_, _) => await click();
        return button;
    }

    private static Control Body(TextBox search, ListBox list, TextBlock detail, params Button[] buttons)
    {
        var actionRow = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var button in buttons)
        {
            button.Margin = new Thickness(0, 0, 6, 4);
            actionRow.Children.Add(button);
        }

        // The 3*,4* columns split the width 3 to 4: with 700 px available, the search and list get
        // 300 px and the detail and actions get 400 px.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("3*,4*"), Margin = new Thickness(0, 8, 0, 0) };
        var left = new StackPanel { Spacing = 6, Children = { search, list } };
        var right = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(12, 0, 0, 0),
            Children = { new ScrollViewer { Height = 300, Content = detail }, actionRow },
        };
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Runs a database read and returns its text. Only cadastro, IO, access and SQLite exceptions
    /// are caught, and each becomes a message starting "Falha ao consultar o cadastro". Callers
    /// that only need a side effect return an empty string and ignore the result.
    /// </summary>
    private string Safe(Func<string> read)
    {
        try
        {
            return read();
        }
        catch (Exception e) when (e is CadastroException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            return "Falha ao consultar o cadastro: " + e.Message;
        }
    }

    private void RefreshPeople()
    {
        var query = peopleSearch.Text?.Trim() ?? string.Empty;
        // If the query throws, `people` is not reassigned, so the list is rebuilt from the
        // previous results.
        Safe(() =>
        {
            var db = CadastroService.Db;
            // An empty query lists at most 200 people, most recently used first and then by name.
            // Any text instead asks the database search for at most 50 matches, described by
            // `CadastroPeople.Describe`.
            people = query.Length == 0
                ? [.. db.AllPeople().OrderByDescending(p => p.LastUse).ThenBy(p => p.Name)
                    .Take(200).Select(p => (p.Id, PersonLine(p.Name, p.MaskedDocument, p.LastUse)))]
                : [.. db.SearchPeople(query, 50).Select(p => (p.Id, CadastroPeople.Describe(p)))];
            return string.Empty;
        });
        peopleList.ItemsSource = people.Select(p => p.Text).ToList();
        // The hint is set after the list is replaced, so a fresh list starts with the hint and not
        // with the detail of an earlier selection.
        personDetail.Text = people.Count == 0 ? "Nenhuma pessoa no cadastro." : "Selecione uma pessoa.";
    }

    /// <summary>
    /// Joins name, document and last-use date with " · " and skips the parts that are missing: a
    /// name with an empty document and no last use becomes just the name.
    /// </summary>
    private static string PersonLine(string name, string document, DateTime? lastUse) =>
        name + (document.Length > 0 ? " · " + document : string.Empty)
        + (lastUse is { } at ? $" · {at:dd/MM/yyyy}" : string.Empty);

    private void RefreshProperties()
    {
        var query = propertySearch.Text?.Trim() ?? string.Empty;
        Safe(() =>
        {
            var db = CadastroService.Db;
            // Same pattern as the people list: either the 200 most recently saved properties or at
            // most 50 search matches, each shown as name, municipality and formatted hectares.
            properties = query.Length == 0
                ? [.. db.AllProperties().OrderByDescending(p => p.SavedAt).Take(200)
                    .Select(p => (p.Id, p.Name + " · " + p.Municipality + " · " + CadastroProject.Hectares(p.AreaHa)))]
                : [.. db.SearchProperties(query, 50).Select(p => (p.Id, p.Name + " · " + p.Municipality + " · " + CadastroProject.Hectares(p.AreaHa)))];
            return string.Empty;
        });
        propertyList.ItemsSource = properties.Select(p => p.Text).ToList();
        propertyDetail.Text = properties.Count == 0 ? "Nenhum imóvel no cadastro." : "Selecione um imóvel.";
    }

    /// <summary>
    /// Returns null when no valid row is selected, when the read fails, or when the database
    /// returns nothing for the id. Callers therefore always get a freshly read record.
    /// </summary>
    private CadPerson? DetailPerson()
    {
        int index = peopleList.SelectedIndex;
        CadPerson? person = null;
        if (index < 0 || index >= people.Count)
        {
            return null;
        }

        _ = Safe(() =>
        {
            person = CadastroService.Db.GetPerson(people[index].Id);
            return string.Empty;
        });
        return person;
    }

    private CadProperty? DetailProperty()
    {
        int index = propertyList.SelectedIndex;
        CadProperty? property = null;
        if (index < 0 || index >= properties.Count)
        {
            return null;
        }

        _ = Safe(() =>
        {
            property = CadastroService.Db.GetProperty(properties[index].Id);
            return string.Empty;
        });
        return property;
    }

    private void UpdatePersonDetail()
    {
        var person = DetailPerson();
        // With no person to show, the current detail text, usually the hint, is kept.
        if (person == null)
        {
            return;
        }

        var lines = new List<string> { person.Name, (person.Company ? "" : "") + (person.Document.Length > 0 ? CadastroText.Format(person.Document) : "doc. desconhecido") };
        // Only fields with non-blank values are listed, each labelled through
        // `CadPersonKeys.Label`.
        lines.AddRange(person.Fields.Where(f => f.Value.Trim().Length > 0)
            .Select(f => CadPersonKeys.Label(f.Key) + ": " + f.Value));
        lines.Add(string.Empty);
        lines.Add(person.Uses.Count == 0 ? "Sem uso em projetos." : "Usos:");
        // Each use shows the project file name without its extension, the role and the date.
        lines.AddRange(person.Uses.Select(u => "• " + Path.GetFileNameWithoutExtension(u.Project) + " — " + u.Role + " · " + u.Date.ToString("dd/MM/yyyy", Inv)));
        personDetail.Text = string.Join(Environment.NewLine, lines);
    }

    private void UpdatePropertyDetail()
    {
        var property = DetailProperty();
        if (property == null)
        {
            return;
        }

        var lines = new List<string> { property.Name, "Município de registro: " + property.Municipality + (property.Uf.Length > 0 ? " - " + property.Uf : string.Empty) };
        lines.Add("Registro nº: " + Shown(property.Number) + " · CNS " + Shown(property.Cns) + " · SNCR " + Shown(property.Sncr));
        lines.Add("Certificação: " + Shown(property.Certification));
        // The perimeter always has two decimals in pt-BR form, so 1234.5 appears as 1234,50.
        lines.Add("Área: " + CadastroProject.Hectares(property.AreaHa) + " · Perímetro " + property.PerimeterM.ToString("0.00", Inv)
            + " m · " + property.Vertices.Count + " vértices em " + property.Glebas.Count + " gleba(s)");
        lines.Add("Desenho: " + property.Origin + " · " + property.SavedAt.ToString("dd/MM/yyyy HH:mm", Inv));
        lines.Add("Pasta do projeto: " + Shown(property.Project));
        // The architect line is added only when the property has a technician id and the lookup
        // yields non-empty text.
        if (property.TechnicianId is { } technicianId && Safe(() => CadastroService.Db.GetTechnician(technicianId)?.Name ?? string.Empty) is { Length: > 0 } technician)
        {
            lines.Add("Arquiteto: " + technician);
        }

        if (property.People.Count > 0)
        {
            lines.Add("Partes: " + string.Join("; ", property.People.Select(p => p.Name + " (" + p.Role + ")")));
        }

        // Confrontants are collected from the limits, with blanks and repeated names dropped,
        // keeping the order in which they first appear.
        var confrontations = property.Limits.Select(l => l.Confrontante).Where(c => c.Length > 0).Distinct().ToList();
        if (confrontations.Count > 0)
        {
            lines.Add("Confrontações: " + string.Join("; ", confrontations));
        }

        propertyDetail.Text = string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Blank or whitespace-only text is replaced by "não informado"; any other text is shown as
    /// stored, without trimming.
    /// </summary>
    private static string Shown(string text) => text.Trim().Length > 0 ? text : "não informado";

    private async Task DeletePersonAsync()
    {
        if (DetailPerson() is not { } person)
        {
            status.Text = "Selecione uma pessoa.";
            return;
        }

        // The person is read before the confirmation is awaited, and that record is the one
        // deleted. When no `Confirm` delegate exists, the delete runs at once.
        if (actions.Confirm is { } confirm && !await confirm("Excluir " + person.Name + " do cadastro de pessoas?"))
        {
            return;
        }

        // The status shows either the success message or the failure text. The list is refreshed
        // in both cases.
        status.Text = Safe(() =>
        {
            CadastroService.Db.DeletePerson(person.Id);
            return person.Name + " excluído do cadastro.";
        });
        RefreshPeople();
    }

    private async Task RunPropertyActionAsync(Func<CadProperty, Task<string>>? action)
    {
        // Buttons whose delegate is null do nothing, not even the "select a property" prompt.
        if (action == null)
        {
            return;
        }

        if (DetailProperty() is not { } property)
        {
            status.Text = "Selecione um imóvel.";
            return;
        }

        // The action receives the property freshly read from the database, and the string it
        // returns becomes the status.
        status.Text = await action(property);
    }

    private async Task DeletePropertyAsync()
    {
        if (DetailProperty() is not { } property)
        {
            status.Text = "Selecione um imóvel.";
            return;
        }

        // As with people, a missing `Confirm` delegate means the property is deleted without
        // asking.
        if (actions.Confirm is { } confirm && !await confirm("Excluir " + property.Name + " do cadastro (o desenho aberto, se houver, segue aberto)?"))
        {
            return;
        }

        status.Text = Safe(() =>
        {
            CadastroService.Db.DeleteProperty(property.Id);
            return "Excluído: " + property.Name + ".";
        });
        RefreshProperties();
    }
}
