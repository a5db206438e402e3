using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Assistant.Engineering;
using JalteTia.Geo.Cadastro;

namespace JalteTia.App.Controls;

/// <summary>
/// Auto-suggest para candidatos a condômino ligado a um TextBox. As linhas vêm da pesquisa do
/// cadastro e são formatadas por CadastroPeople.Describe. Clicar numa linha invoca o callback
/// com a PESSOA resolvida (GetPerson), para a tela preencher os campos pelos dados oficiais.
/// </summary>
public sealed class PersonSuggest
{
    private const int MaxLines = 3;

    private readonly TextBox _box;

    private readonly System.Action<CadPerson> _chosen;

    private readonly StackPanel _rows;

    private readonly Border _popup;

    // Um preenchimento programático NÃO pode reabrir a lista.
    private bool _filling;

    // Resultados reais, não apenas as linhas formatadas. Precisamos do ID canónico para resolver
    // o cadastro COMPLETO ao selecionar a linha.
    private IReadOnlyList<CadPersonHit> _hits;

    public PersonSuggest(TextBox box, string name, System.Action<CadPerson> chosen)
    {
        _rows = new StackPanel { Spacing = 0 };
        _hits = System.Array.Empty<CadPersonHit>();
        _box = box;
        _chosen = chosen;
        _popup = new Border
        {
            Name = name + SearchLookup.Lu(),
            IsVisible = false,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 2, 0, 0),
            Child = _rows
        };
        _popup.Bind(Border.BorderBrushProperty,
            _popup.GetResourceObservable(SearchLookup.Li()));
        _popup.Bind(Border.BackgroundProperty,
            _popup.GetResourceObservable(SearchLookup.Lk()));
        // Escrita feita pelo próprio código (durante Fill) não re-filtra.
        _box.PropertyChanged += (_, evt) =>
        {
            // The search runs only on user typing while the box has focus. Text set by code while
            // the box is unfocused, or inside Fill, leaves the list alone.
            if (evt.Property == TextBox.TextProperty && !_filling && _box.IsFocused)
            {
                Search(_box.Text);
            }
        };
        _box.LostFocus += (_, _) =>
        {
            // Clicking a row takes focus from the box. Keeping the popup while the pointer is over
            // it lets the button's Click still arrive.
            if (_popup.IsPointerOver is false)
            {
                Hide();
            }
        };
    }

    /// <summary>
    /// O TextBox com a lista de sugestões por baixo. O dono do campo entrega <see cref="View"/>
    /// para pôr o controlo na grelha.
    /// </summary>
    public Control View
    {
        get
        {
            StackPanel lp = new();
            lp.Children.Add(_box);
            lp.Children.Add(_popup);
            return lp;
        }
    }

    /// <summary>As correspondências atuais, com o ID canónico preservado para o callback.</summary>
    public IReadOnlyList<CadPersonHit> Hits
    {
        get
        {
            return _hits;
        }
        private set
        {
            _hits = value;
        }
    }

    /// <summary>As linhas hoje visíveis.</summary>
    public IReadOnlyList<string> Lines
    {
        get
        {
            List<string> lines = new();
            lines.AddRange(Hits.Select(CadastroPeople.Describe));
            return new System.Collections.ObjectModel.ReadOnlyCollection<string>(lines);
        }
    }

    public void Search(string? text)
    {
        string query = (text ?? string.Empty).Trim();

        // Um documento formatado conta como sinal mesmo curto; fora isso, menos de 3
        // caracteres fecha a lista.
        if (CadastroText.LooksLikeDocument(query) is false &&
            CadastroText.Fold(query).Replace(SearchLookup.kG(), string.Empty, System.StringComparison.Ordinal).Length < 3)
        {
            Hide();
            return;
        }

        try
        {
            // A failing store gives an empty result instead of an exception, so line 162 keeps the
            // popup hidden.
            Hits = CadastroService.Db.SearchPeople(query, 8);
        }
        catch (System.Exception evt) when (evt is CadastroException ||
            evt is System.IO.IOException ||
            evt is System.UnauthorizedAccessException ||
            evt is Microsoft.Data.Sqlite.SqliteException)
        {
            Hits = System.Array.Empty<CadPersonHit>();
        }

        // Rows are rebuilt from scratch so that button indexes always match positions in Hits.
        _rows.Children.Clear();
        for (int index = 0; index < Hits.Count; index++)
        {
            // The lambda captures this per-iteration copy. Capturing the loop variable would make
            // every row call Choose with the final count, which is out of range and ignored.
            int i = index;
            Button lw = new()
            {
                Name = _popup.Name + SearchLookup.Lr() + index.ToString(),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 4)
            };
            StackPanel lp = new();

            // Nome e, por baixo, o perfil que distingue homónimos.
            lp.Children.Add(new TextBlock { Text = Hits[index].Name, TextTrimming = TextTrimming.CharacterEllipsis });
            lp.Children.Add(new TextBlock { Text = Detail(Hits[index]), Classes = { SearchLookup.Lm(), SearchLookup.Ll() }, TextTrimming = TextTrimming.CharacterEllipsis });
            lw.Content = lp;
            ToolTip.SetTip(lw, SearchLookup.Ln());
            lw.Click += (_, _) => Choose(i);
            _rows.Children.Add(lw);
        }

        _popup.IsVisible = Hits.Count > 0;
    }

    /// <summary>
    /// A descrição da pessoa sem o nome e o separador que o segue; texto fixo quando não há
    /// mais nada.
    /// </summary>
    private static string Detail(CadPersonHit c)
    {
        string text = CadastroPeople.Describe(c);
        // This assumes Describe starts with the name followed by a 3-character separator. With a
        // 3-character name, a 6-character description has nothing after the separator and gets the
        // fixed text. A 9-character one yields its last 3 characters.
        if (text.Length <= c.Name.Length + 3)
        {
            return SearchLookup.Lj();
        }

        return text.Substring(c.Name.Length + 3);
    }

    /// <summary>Escolhe a linha pelo índice que o clique registou.</summary>
    public void Choose(int index)
    {
        // A stale index is ignored, for example after Hide or a new search emptied Hits.
        if (index < 0 || index >= Hits.Count)
        {
            return;
        }

        CadPerson? person;
        try
        {
            // Hits are only summaries. The full official record is fetched by the canonical Id at
            // click time.
            person = CadastroService.Db.GetPerson(Hits[index].Id);
        }
        catch (System.Exception evt) when (evt is CadastroException ||
            evt is System.IO.IOException ||
            evt is System.UnauthorizedAccessException ||
            evt is Microsoft.Data.Sqlite.SqliteException)
        {
            // Acervo sumido entre a pesquisa e o clique: não preenche nada, não rebenta.
            person = null;
        }
        // The list closes even when the lookup failed. The person was already read, so clearing
        // Hits here loses nothing.
        Hide();
        if (person is not null)
        {
            // The callback runs inside Fill so that its writes to the box don't reopen
            // suggestions.
            Fill(() => _chosen(person));
        }
    }

    /// <summary>
    /// Executa um preenchimento sem que a escrita no TextBox reabra a lista.
    /// </summary>
    public void Fill(System.Action fill)
    {
        // O callback pode escrever no TextBox; sem isto, essa escrita voltaria a sugerir.
        _filling = true;
        try
        {
            fill();
        }
        finally
        {
            // The flag is reset in finally, so an exception in the callback cannot leave
            // suggestions permanently disabled.
            _filling = false;
        }
    }

    public void Hide()
    {
        // Clearing Hits as well as the rows makes a later Choose with an old index do nothing.
        Hits = System.Array.Empty<CadPersonHit>();
        _rows.Children.Clear();
        _popup.IsVisible = false;
    }
}
