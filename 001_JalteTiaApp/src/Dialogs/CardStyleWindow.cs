/*
 * Runs an Avalonia dialog that edits a working copy of a list of card styles. A preview list sits
 * on the left, editors in the middle and a large preview on the right. Each editor change goes
 * through Update, which swaps the selected immutable record for a changed copy, marks its id in
 * Edited, clears it from Restored and re-renders the previews. LoadSelected pushes the selected
 * style back into the controls. While it runs, _loading is set so the change handlers those
 * assignments trigger do not count as edits. After Close(true), the caller reads CardStyles,
 * Edited, Restored, AllCards and DrawingDefault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Diálogo dos "Estilos de cartão de confrontante". À esquerda, a galeria dos estilos; à
/// direita, como o rótulo aparece (leiaute, cor de fundo, transparência), QUAIS campos entram
/// e em que ordem — ou, num estilo de bloco, que campo cada atributo do bloco mostra. O
/// "Arquivo..." colhe o bloco de uma cartela pronta.
/// </summary>
public sealed class CardStyleWindow : UmbrellaWindow
{
    /// <summary>
    /// A block the user can base a style on. Tags are its attribute names; they seed the map and
    /// produce one combo per attribute in the block panel.
    /// </summary>
    public sealed record BlockChoice(string Name, IReadOnlyList<string> Tags,
        string Source = "");

    public const string DialogKey = "EstilosDeCartao";

    /// <summary>
    /// Array order is the layout combo's item order. The combo's SelectedIndex indexes back into
    /// this array, and LoadSelected finds the index from a style's layout, so each label must stay
    /// paired with its layout.
    /// </summary>
    private static readonly (GeoCardLayout Layout, string Label)[] Layouts =
    [
        (GeoCardLayout.Tarja, "Tarja"),
        (GeoCardLayout.TarjaSolida, "Tarja sólida"),
        (GeoCardLayout.Simples, "Simples"),
        (GeoCardLayout.Compacto, "Compacto"),
        (GeoCardLayout.Tabela, "Tabela"),
        (GeoCardLayout.Bloco, "Bloco"),
    ];

    private readonly List<GeoCardStyle> _styles;
    /// <summary>
    /// Ids of the built-in styles. These decide whether name and layout are editable and whether
    /// Restaurar can apply.
    /// </summary>
    private readonly HashSet<string> _factoryIds;
    /// <summary>
    /// Renders a style to a bitmap. It is called once per tile when the list is built and again on
    /// each refresh.
    /// </summary>
    private readonly Func<GeoCardStyle, Bitmap> _preview;
    private readonly List<BlockChoice> _blocks;
    /// <summary>
    /// Optional. When null, the "Arquivo..." button is disabled and PickBlockFromFile returns at
    /// once.
    /// </summary>
    private readonly Func<Task<BlockChoice?>>? _pickFile;
    /// <summary>
    /// Tile image per style id, so RefreshPreview can update a list tile in place instead of
    /// rebuilding the list.
    /// </summary>
    private readonly Dictionary<string, Image> _thumbs = new(StringComparer.Ordinal);
    private readonly ListBox _list;
    private readonly Image _previewImage;
    private readonly TextBox _nameBox;
    private readonly ComboBox _layoutBox;
    private readonly WindowColorBox _backgroundBox;
    private readonly TextBox _transparencyBox;
    private readonly CheckBox _autoBox;
    private readonly SectionHeader _fieldsSection;
    private readonly SectionHeader _blockSection;
    private readonly StackPanel _fieldsPanel;
    private readonly ScrollViewer _fieldsScroll;
    private readonly StackPanel _blockPanel;
    private readonly ComboBox _blockBox;
    private readonly StackPanel _blockFieldsPanel;
    private readonly Button _restoreButton;
    private readonly RadioButton _selectedRadio;
    private readonly RadioButton _allRadio;
    private readonly CheckBox _drawingDefaultBox;
    /// <summary>
    /// True only while LoadSelected fills the controls. Update and SetBackground return early while
    /// it is set.
    /// </summary>
    private bool _loading;
    private readonly bool _forCards;
    /// <summary>
    /// Update and RestoreOriginal move an id between these two sets; Add and SetBackground only add
    /// to Edited.
    /// </summary>
    private readonly HashSet<string> _edited = new(StringComparer.Ordinal);
    private readonly HashSet<string> _restored = new(StringComparer.Ordinal);

    /// <summary>
    /// Builds the dialog with every available style, no current id, a preview that returns null, no
    /// blocks, no file picker and neither the cards section nor a selection.
    /// </summary>
    public CardStyleWindow() : this(GeoCardStyles.Available(null), "",
        static _ => null!, [], false, false, null)
    {
    }

    /// <summary>
    /// Builds all controls first, then wires handlers, then lays out the grid. Selecting the start
    /// style and filling the editors comes last, so every control exists by then.
    /// </summary>
    public CardStyleWindow(IReadOnlyList<GeoCardStyle> styles, string current,
        Func<GeoCardStyle, Bitmap> preview,
        IReadOnlyList<BlockChoice> blocks, bool forCards, bool hasSelection,
        Func<Task<BlockChoice?>>? pickFile)
    {
        _factoryIds = GeoCardStyles.Factory.Select(s => s.Id).ToHashSet();
        _list = new ListBox { Name = "CardStyleList", SelectionMode = SelectionMode.Single, Width = 230 };
        _previewImage = new Image { Name = "CardStyleMain", Width = 380, Height = 200, Stretch = Stretch.Uniform };
        _nameBox = new TextBox { Name = "CardStyleName", Classes = { "cad" } };
        _layoutBox = new ComboBox { Name = "CardStyleLayout", Width = 200, Classes = { "cad" } };
        _backgroundBox = new WindowColorBox("CardStyleBackground")
        {
            AciOnly = true,
            Default = WindowColor.FromAci(9),
            DefaultLabel = "(padrão)",
        };
        _transparencyBox = new TextBox { Name = "CardStyleTransparency", Width = 60, Classes = { "cad" } };
        _autoBox = new CheckBox { Name = "CardStyleAuto", Content = "Rótulos automáticos (todos os campos)" };
        _fieldsPanel = new StackPanel { Name = "CardStyleFields", Spacing = 2 };
        _blockPanel = new StackPanel { Name = "CardStyleBlockPanel", Spacing = 6 };
        _blockBox = new ComboBox { Name = "CardStyleBlock", MinWidth = 200 };
        _blockFieldsPanel = new StackPanel { Name = "CardStyleBlockFields", Spacing = 2 };
        _restoreButton = new Button { Name = "CardStyleRestore", Content = "Restaurar" };
        _selectedRadio = new RadioButton { Name = "CardStyleAllStyles", Content = "Somente o selecionado", GroupName = "CardStyleScope" };
        _allRadio = new RadioButton
        {
            Name = "CardStyleOneStyle",
            Content = "Todos os cartões",
            GroupName = "CardStyleScope",
            Margin = new Thickness(16, 0, 0, 0),
        };
        _drawingDefaultBox = new CheckBox { Name = "CardStyleDrawingDefault", Content = "Usar como estilo padrão do desenho" };

        Name = "CardStyleDialog";
        Title = "Estilos de cartão";
        HelpCommand = "GEOESTILOSCARTAO";
        Width = 1120;
        Height = 640;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The caller's list is copied, so adding or replacing styles here does not change it.
        // Records are replaced with new copies, not mutated.
        _styles = styles.ToList();
        _preview = preview;
        _blocks = blocks.ToList();
        _pickFile = pickFile;
        _forCards = forCards;
        _layoutBox.ItemsSource = Layouts.Select(l => l.Label).ToList();
        _fieldsScroll = new ScrollViewer { Content = _fieldsPanel, MaxHeight = 260 };

        // Tiles are added in the same order as _styles. Selected, Update and NewBlockStyle use one
        // index for both lists, so they must stay aligned.
        foreach (var s in _styles) _list.Items.Add(PreviewTile(s));
        _list.SelectionChanged += (_, _) => LoadSelected();
        // A blank or all-space name keeps the old one. There is no rebuild, so the text box is not
        // reset while the user types.
        _nameBox.TextChanged += (_, _) => Update(s =>
        {
            var name = _nameBox.Text?.Trim();
            return s with { Name = string.IsNullOrEmpty(name) ? s.Name : name };
        });
        // Math.Max turns a cleared selection (-1) into the first layout. The rebuild is needed
        // because the layout decides whether the field list or the block panel is shown.
        _layoutBox.SelectionChanged += (_, _) => Update(s => s with { Layout = Layouts[Math.Max(0, _layoutBox.SelectedIndex)].Layout }, rebuild: true);
        // Checked sets Fields to null, meaning automatic. Unchecked copies the rows the automatic
        // mode produces, so the explicit list starts from the current look. The rebuild re-enables
        // the field rows.
        _autoBox.IsCheckedChanged += (_, _) => Update(s => s with { Fields = _autoBox.IsChecked == true ? null : DefaultFieldsOf(s) }, rebuild: true);
        // The default colour is stored as 0, which LoadSelected shows as "(padrão)".
        _backgroundBox.ColorChanged += (_, _) => SetBackground(_backgroundBox.IsDefault ? 0 : _backgroundBox.Index, Transparency());
        // Transparency is applied only when the box loses focus, keeping the current colour, not
        // on every keystroke.
        _transparencyBox.LostFocus += (_, _) => SetBackground(Selected.BackgroundColor, Transparency());
        _blockBox.SelectionChanged += (_, _) =>
        {
            // The index is -1 when nothing is chosen. Choosing a block replaces Block and Source
            // and reseeds Map, which drops any earlier attribute choices.
            if (_blockBox.SelectedIndex >= 0 && _blockBox.SelectedIndex < _blocks.Count)
            {
                var choice = _blocks[_blockBox.SelectedIndex];
                Update(d => d with
                {
                    Block = choice.Name,
                    Source = choice.Source,
                    Map = SeedMap(choice.Tags),
                }, rebuild: true);
            }
        };
        _restoreButton.Click += (_, _) => RestoreOriginal();

        var newStyle = new Button { Name = "CardStyleNew", Content = "Novo" };
        newStyle.Click += (_, _) => NewStyle();
        var newBlockStyle = new Button { Name = "CardStyleNewBlock", Content = "Bloco" };
        // Uses the first known block. With no blocks, NewBlockStyle finds nothing and returns.
        newBlockStyle.Click += (_, _) => NewBlockStyle(_blocks.FirstOrDefault()?.Name);
        var newBlock = new Button { Name = "CardStyleBlockFromFile", Content = "Arquivo..." };
        newBlock.IsEnabled = pickFile != null;
        newBlock.Click += async (_, _) => await PickBlockFromFile();
        _selectedRadio.IsEnabled = hasSelection;
        (hasSelection ? _selectedRadio : _allRadio).IsChecked = true;

        var attributes = new FieldGrid(2, true, 0);
        attributes.Add("Bloco", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { _blockBox, newBlock },
        }, "Cada ATRIBUTO do bloco desenha uma palavra onde ele foi colocado.", "Num bloco de várias palavras, botões turquesa sobem e descem a palavra que está selecionada.", false);
        _blockPanel.Children.Add(attributes);
        _blockPanel.Children.Add(new TextBlock
        {
            Text = "Ligue os atributos que aparecem na tela (e dê uma ordem a eles): "
                 + "os marcados viram a renda e o preâmbulo do cartão. O texto NÃO é "
                 + "lido: ele é recalculado a cada medida.",
            Classes = { "Muted" },
        });
        _blockPanel.Children.Add(new ScrollViewer { Content = _blockFieldsPanel, MaxHeight = 220 });

        var main = new FieldGrid(2, true, 0);
        main.Add("Nome", _nameBox, "Nome que aparece na lista de estilos.", "Estilos embutidos não são renomeados.", false);
        main.Add("Leiaute", _layoutBox, "Como o rótulo do cartão se organiza no texto.", "Estilos de bloco seguem o próprio bloco.", false);
        main.Add("Cor de fundo", _backgroundBox, "Fundo do cartão.", "A cor (AEM) do \"fundo\" que guarda as palavras — por cartão, no desenho.", false);
        main.Add("Transparência", _transparencyBox, "Fundo do cartão.", "0–90: o quanto do desenho por baixo aparece.", false);
        var fields = new StackPanel { Spacing = 4, Children = { _autoBox, _fieldsScroll } };
        _fieldsSection = new SectionHeader("Estilo atual", "RECORD_SCREEN_REGION", "Conjunto das palavras do cartão.", "Campos do geo que o cartão mostra.", fields, true) { HelpTopic = "GEOESTILOSCARTAO" };
        _blockSection = new SectionHeader("Estilo atual", "SHOPPING_BASKET", "Bloco", "Cada ATRIBUTO do bloco desenha uma palavra onde ele foi colocado.", _blockPanel, true) { HelpTopic = "GEOESTILOSCARTAO" };

        var right = new StackPanel
        {
            Children =
            {
                new SectionHeader("Estilo atual", "PENCIL", "Aparência do cartão e o que ele mostra.", "Nome, leiaute e fundo.", main, true) { HelpTopic = "GEOESTILOSCARTAO" },
                _fieldsSection,
                _blockSection,
            },
        };

        // The apply-scope section exists only when the dialog edits cards. Otherwise AllCards and
        // DrawingDefault just read controls that are never shown.
        if (forCards)
        {
            var apply = new StackPanel { Spacing = 2 };
            apply.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { _selectedRadio, _allRadio },
            });
            apply.Children.Add(_drawingDefaultBox);
            right.Children.Add(new SectionHeader("Estilo atual", "COPY_ALL",
                "Em que pontos do desenho o estilo se aplica.", "Cartões e padrão do desenho.", apply, true) { HelpTopic = "GEOESTILOSCARTAO" });
        }

        // o "Arquivo..." do BLOCO ficou na linha dos atributos (limite de largura do diálogo)
        var footer = new DialogFooter(forCards ? "Aplicar" : "OK", "Fechar", 88, true);
        footer.Ok.Click += (_, _) => Accept();
        footer.Cancel.Click += (_, _) => Close(false);
        footer.Actions.Children.Add(newStyle);
        footer.Actions.Children.Add(newBlockStyle);
        footer.Actions.Children.Add(_restoreButton);

        var left = new Border
        {
            Child = new ScrollViewer { Content = _list },
            BorderThickness = new(1),
            Margin = new(8, 8, 0, 8),
        };
        // Bound to theme resources, so the border and background follow resource changes.
        left.Bind(Border.BorderBrushProperty, left.GetResourceObservable("AppBorder"));
        left.Bind(Border.BackgroundProperty, left.GetResourceObservable("AppControlBg"));
        var preview_host = new Border
        {
            Child = _previewImage,
            Classes = { "MutedPanel" },
            Margin = new(8),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Fixed 210 for the list, 360 for the preview; the editors take the rest.
        var body = new Grid
        {
            ColumnDefinitions = new("210,*,360"),
            Children =
            {
                left,
                Column(new ScrollViewer { Content = right }, 1),
                Column(preview_host, 2),
            },
        };

        DockPanel.SetDock(footer, Dock.Bottom);
        Content = new DockPanel { Children = { footer, body } };
        // Starts on the style whose id matches current. FindIndex gives -1 for no match, which is
        // clamped to the first style.
        _list.SelectedIndex = Math.Max(0, _styles.FindIndex(s => s.Id == current));
        LoadSelected();
    }

    public bool ForCards => _forCards;

    public IReadOnlyList<GeoCardStyle> CardStyles => _styles;
    public HashSet<string> Edited => _edited;
    public HashSet<string> Restored => _restored;

    /// <summary>
    /// A missing list selection is clamped to index 0, so this reads the first style.
    /// </summary>
    public GeoCardStyle Selected => _styles[Math.Max(0, _list.SelectedIndex)];
    public bool AllCards
    {
        get => _allRadio.IsChecked == true;
        // Checking one radio unchecks the other through their shared GroupName.
        set => (value ? _allRadio : _selectedRadio).IsChecked = true;
    }

    public bool DrawingDefault
    {
        get => _drawingDefaultBox.IsChecked == true;
        set => _drawingDefaultBox.IsChecked = value;
    }

    /// <summary>
    /// An unknown id gives -1, which clears the selection. Update and SetBackground then do
    /// nothing.
    /// </summary>
    public void Select(string id) => _list.SelectedIndex = _styles.FindIndex(s => s.Id == id);
    /// <summary>
    /// An automatic style is first turned into its explicit default list. With fields [A,B]: adding
    /// C appends it with an empty label, giving [A,B,C]; turning A off gives [B]; on with a label
    /// for B only relabels it. An unchanged result is dropped by Update's Same check.
    /// </summary>
    public void SetField(string key, bool on, string? label = null) =>
        Update(d =>
        {
            var fields = (d.Fields ?? DefaultFieldsOf(d)).ToList();
            var at = fields.FindIndex(f => f.Key == key);
            if (!on) fields.RemoveAll(f => f.Key == key);
            else if (at < 0) fields.Add(new(key, label ?? ""));
            else if (label != null) fields[at] = fields[at] with { Label = label };
            return d with { Fields = fields };
        }, rebuild: true);
    /// <summary>
    /// With fields [A,B,C], MoveField("A", 1) swaps to give [B,A,C]. Returning the record unchanged
    /// leaves Update nothing to store.
    /// </summary>
    public void MoveField(string key, int delta) =>
        Update(d =>
        {
            var fields = (d.Fields ?? DefaultFieldsOf(d)).ToList();
            var at = fields.FindIndex(f => f.Key == key);
            var to = at + delta;
            // fora da fileira é ignorado, sem cortar a lista caso já esteja na borda
            if (at < 0 || to < 0 || to >= fields.Count) return d;
            (fields[at], fields[to]) = (fields[to], fields[at]);
            return d with { Fields = fields };
        }, rebuild: true);
    public void SetAuto(bool auto) => _autoBox.IsChecked = auto;
    /// <summary>
    /// Picks the smallest free number. If personalizado-1 and -2 exist, the copy becomes
    /// personalizado-3, "Personalizado 3". A block layout becomes Tarja in the copy; every other
    /// property is copied from the selected style.
    /// </summary>
    public void NewStyle()
    {
        var i = 1;
        while (_styles.Any(s => s.Id == $"personalizado-{i}")) i++;
        var copy = Selected with
        {
            Id = $"personalizado-{i}",
            Name = $"Personalizado {i}",
            Layout = Selected.Layout == GeoCardLayout.Bloco ? GeoCardLayout.Tarja : Selected.Layout,
        };
        Add(copy);
    }

    /// <summary>
    /// Cria (ou recria) o estilo de cartão de um bloco: o mapa dos atributos é semeado
    /// pelas palavras do bloco que já casam com um campo do geo.
    /// </summary>
    public void NewBlockStyle(string? block)
    {
        // A null or unknown block name changes nothing.
        var pick = _blocks.FirstOrDefault(b => b.Name == block);
        if (pick == null) return;
        // The id comes from the lowercased block name, so block "LOTE" gives "cartao-lote". Each
        // block has at most one such style.
        var id = "cartao-" + pick.Name.ToLowerInvariant();
        var old = _styles.FindIndex(s => s.Id == id);
        // The old style is removed from both lists at the same index and re-added at the end. Add
        // then selects it, and its tile overwrites the _thumbs entry for that id.
        if (old >= 0)
        {
            _styles.RemoveAt(old);
            _list.Items.RemoveAt(old);
        }
        Add(new GeoCardStyle
        {
            Id = id,
            Name = "Cartão " + pick.Name,
            Layout = GeoCardLayout.Bloco,
            Block = pick.Name,
            Source = pick.Source,
            Map = SeedMap(pick.Tags),
        });
    }
    /// <summary>
    /// Liga ou desliga uma palavra do MAPA de um estilo de BLOCO. "" volta a usar o nome
    /// da própria palavra.
    /// </summary>
    public void MapAttribute(string tag, string key) =>
        Update(d =>
        {
            // The map is copied with case-insensitive keys, so the old record keeps its own map.
            // There is no rebuild because the combo already shows the choice.
            var map = new Dictionary<string, string>(d.Map, StringComparer.OrdinalIgnoreCase);
            if (key.Length == 0) map.Remove(tag);
            else map[tag] = key;
            return d with { Map = map };
        });

    /// <summary>
    /// GeoCardStyles.WithBackground may return a style under another id. The same id is a normal
    /// edit. A new id is appended as a new style. An id already in the list replaces that entry and
    /// becomes the selection.
    /// </summary>
    public void SetBackground(int color, int transparency)
    {
        if (_loading || _list.SelectedIndex < 0) return;
        var changed = GeoCardStyles.WithBackground(Selected, color, transparency);
        if (changed.Id == Selected.Id)
        {
            Update(_ => changed);
            return;
        }
        var at = _styles.FindIndex(s => s.Id == changed.Id);
        if (at < 0)
        {
            Add(changed);
            return;
        }
        _styles[at] = changed;
        Edited.Add(changed.Id);
        _list.SelectedIndex = at;
        RefreshPreview(changed);
        LoadSelected();
    }

    /// <summary>
    /// Trims spaces and a trailing % and parses an invariant integer. "35%" gives 35, "120" gives
    /// 90, "-5" gives 0, and unparsable text gives 80.
    /// </summary>
    private int Transparency() => int.TryParse((_transparencyBox.Text ?? "").Trim().TrimEnd('%'),
        System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out var t) ? Math.Clamp(t, 0, 90) : 80;

    /// <summary>
    /// Only closes with true; the caller reads the edited styles and flags from the properties
    /// afterwards.
    /// </summary>
    public void Accept() => Close(true);

    private async Task PickBlockFromFile()
    {
        if (_pickFile == null) return;
        // A null result (nothing picked) leaves blocks and styles unchanged.
        var picked = await _pickFile();
        if (picked == null) return;
        // A picked block replaces any known block with the same name, so the new style is seeded
        // from the picked tags.
        _blocks.RemoveAll(b => b.Name == picked.Name);
        _blocks.Add(picked);
        NewBlockStyle(picked.Name);
    }

    /// <summary>
    /// Appends to _styles and the list at matching indices, marks the style edited and selects it.
    /// </summary>
    private void Add(GeoCardStyle style)
    {
        _styles.Add(style);
        Edited.Add(style.Id);
        _list.Items.Add(PreviewTile(style));
        _list.SelectedIndex = _styles.Count - 1;
    }

    /// <summary>
    /// Volta o estilo selecionado ao embutido de fábrica com o mesmo id.
    /// </summary>
    private void RestoreOriginal()
    {
        // Only ids that have a built-in style can be restored. Restaurar is enabled only when the
        // style differs from every factory style.
        var id = Selected.Id;
        var stock = GeoCardStyles.Factory.FirstOrDefault(s => s.Id == id);
        if (stock == null) return;
        // The id moves from Edited to Restored, so the caller can tell a reset from an edit.
        Edited.Remove(id);
        Restored.Add(id);
        _styles[_list.SelectedIndex] = stock;
        RefreshPreview(stock);
        LoadSelected();
    }

    /// <summary>
    /// Lays out the sample side with Fields cleared, as the automatic mode would. The first item of
    /// each row is kept as a field with an empty label.
    /// </summary>
    private static List<GeoCardField> DefaultFieldsOf(GeoCardStyle s) =>
        GeoCardStyles.Rows(GeoConfrontanteCard.SampleSide, s with { Fields = null })
            .Select(r => new GeoCardField(r.Item1, "")).ToList();

    /// <summary>
    /// Maps each tag to the Keys entry whose key matches ignoring case, keeping that entry's
    /// spelling. Tags ["AREA","XYZ"] with a key "Area" give {"AREA": "Area"}. Tags with no match
    /// get no entry.
    /// </summary>
    private static Dictionary<string, string> SeedMap(IEnumerable<string> tags) =>
        tags.Select(t => (tag: t, key: GeoCardStyles.Keys.FirstOrDefault(k =>
                string.Equals(k.Item1, t, StringComparison.OrdinalIgnoreCase)).Item1))
            .Where(x => x.key != null)
            .ToDictionary(x => x.tag, x => x.key!, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The single write path for edits to the selected style. It skips while loading, with no
    /// selection, or when the result is Same as before. Only a real change marks the id edited and
    /// unmarks it restored.
    /// </summary>
    private void Update(Func<GeoCardStyle, GeoCardStyle> change, bool rebuild = false)
    {
        if (_loading || _list.SelectedIndex < 0) return;
        var at = _list.SelectedIndex;
        var changed = change(_styles[at]);
        if (changed.Same(_styles[at])) return;
        _styles[at] = changed;
        Edited.Add(changed.Id);
        Restored.Remove(changed.Id);
        RefreshPreview(changed);
        if (rebuild) LoadSelected();
    }

    /// <summary>
    /// Renders once and uses the bitmap for the tile and the main preview. The tile's name is
    /// updated only when its panel has the image-plus-TextBlock shape PreviewTile builds.
    /// </summary>
    private void RefreshPreview(GeoCardStyle style)
    {
        var image = _preview(style);
        if (_thumbs.TryGetValue(style.Id, out var thumb))
        {
            thumb.Source = image;
            if (thumb.Parent is StackPanel { Children.Count: 2 } panel && panel.Children[1] is TextBlock name)
                name.Text = style.Name;
        }
        _previewImage.Source = image;
    }

    private void LoadSelected()
    {
        if (_list.SelectedIndex < 0) return;
        _loading = true;
        var style = Selected;
        // Reuses the tile bitmap when there is one instead of rendering again.
        _previewImage.Source = _thumbs.TryGetValue(style.Id, out var thumb) ? thumb.Source : _preview(style);
        // Built-in styles cannot be renamed or change layout. Block styles cannot change layout
        // either, since they follow the block.
        var embutido = _factoryIds.Contains(style.Id);
        _nameBox.Text = style.Name;
        _nameBox.IsEnabled = !embutido;
        _layoutBox.SelectedIndex = Array.FindIndex(Layouts, l => l.Layout == style.Layout);
        // A colour of 0 or less is shown as the default.
        if (style.BackgroundColor > 0) _backgroundBox.Index = style.BackgroundColor;
        else _backgroundBox.ShowDefault();
        _transparencyBox.Text = style.BackgroundTransparency.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _layoutBox.IsEnabled = !embutido && style.Layout != GeoCardLayout.Bloco;
        _restoreButton.IsEnabled = embutido && !GeoCardStyles.Factory.Any(f => f.Same(style));
        var block = style.Layout == GeoCardLayout.Bloco;
        _autoBox.IsVisible = !block;
        _fieldsScroll.IsVisible = !block;
        _blockPanel.IsVisible = block;
        _fieldsSection.IsVisible = !block;
        _blockSection.IsVisible = block;
        _autoBox.IsChecked = style.Fields == null;
        // Both panels are cleared each time, so their rows always match the style just loaded.
        _fieldsPanel.Children.Clear();
        _blockFieldsPanel.Children.Clear();

        if (block)
        {
            _blockBox.ItemsSource = _blocks.Select(b => b.Name).ToList();
            _blockBox.SelectedIndex = _blocks.FindIndex(b => b.Name == style.Block);
            // Option 0 means the attribute shows its own name. Option i+1 is Keys[i].
            var options = new List<string> { "(o próprio nome da palavra)" };
            options.AddRange(GeoCardStyles.Keys.Select(k => k.Item2));
            foreach (var tag in _blocks.FirstOrDefault(b => b.Name == style.Block)?.Tags ?? [])
            {
                var combo = new ComboBox
                {
                    Name = "CardAttr" + tag,
                    ItemsSource = options,
                    MinWidth = 220,
                };
                var current = style.Map.GetValueOrDefault(tag);
                // A mapped value equal to Keys[2]'s key selects option 3. A value not found in
                // Keys gives 1 + (-1) = 0, shown as the own name.
                combo.SelectedIndex = current == null
                    ? 0
                    : 1 + GeoCardStyles.Keys.ToList().FindIndex(k => k.Item1 == current);
                var key = tag;
                // Option 0 sends "", which makes MapAttribute remove the tag from the map.
                combo.SelectionChanged += (_, _) => MapAttribute(key, combo.SelectedIndex <= 0
                    ? ""
                    : GeoCardStyles.Keys[combo.SelectedIndex - 1].Item1);
                _blockFieldsPanel.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = tag, Width = 160, VerticalAlignment = VerticalAlignment.Center },
                        combo,
                    },
                });
            }
        }
        else
        {
            var fields = style.Fields ?? DefaultFieldsOf(style);
            // Chosen fields come first in their order, then the remaining keys. With Keys
            // [A,B,C,D] and Fields [C,A], the rows are C,A,B,D with C and A checked.
            var shown = fields.Select(f => f.Key).Concat(
                GeoCardStyles.Keys.Select(k => k.Item1).Where(key => fields.All(f => f.Key != key)))
                .ToList();
            foreach (var key in shown)
                _fieldsPanel.Children.Add(Field(key, fields.FirstOrDefault(f => f.Key == key)));
            // In automatic mode the rows are shown but cannot be edited.
            _fieldsPanel.IsEnabled = style.Fields != null;
        }
        _loading = false;
    }

    private Control Field(string key, GeoCardField? field)
    {
        // Uses the display name from Keys, falling back to the key itself when it is not listed.
        var label = GeoCardStyles.Keys.FirstOrDefault(k => k.Item1 == key).Item2 ?? key;

        var check = new CheckBox
        {
            Name = "CardField" + key,
            Content = label,
            IsChecked = field != null,
            Width = 210,
        };
        var text = new TextBox
        {
            Name = "CardText" + key,
            Text = field?.Label ?? "",
            Watermark = "Padrão: " + label,
            Width = 170,
            IsEnabled = field != null,
        };
        var up = new Button { Name = "CardUp" + key, Content = "▲", IsEnabled = field != null, Padding = new(6, 0) };
        var down = new Button { Name = "CardDown" + key, Content = "▼", IsEnabled = field != null, Padding = new(6, 0) };
        // SetField rebuilds all rows, which enables or disables this row's text and arrows.
        check.IsCheckedChanged += (_, _) => SetField(key, check.IsChecked == true);
        text.TextChanged += (_, _) =>
        {
            // There is no rebuild on label typing, so the text box keeps its focus. Unchecked
            // fields are ignored, since they are not in the list.
            if (!_loading && check.IsChecked == true)
                Update(d => d with
                {
                    Fields = [.. (d.Fields ?? DefaultFieldsOf(d)).Select(f => f.Key == key ? f with { Label = text.Text ?? "" } : f)],
                });
        };
        up.Click += (_, _) => MoveField(key, -1);
        down.Click += (_, _) => MoveField(key, 1);
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { check, text, up, down },
        };
    }

    /// <summary>
    /// Registers the image in _thumbs under the style id. The image followed by a TextBlock is the
    /// shape RefreshPreview looks for.
    /// </summary>
    private Control PreviewTile(GeoCardStyle style)
    {
        var image = new Image
        {
            Width = 200,
            Height = 100,
            Stretch = Stretch.Uniform,
            Source = _preview(style),
        };
        _thumbs[style.Id] = image;
        var panel = new StackPanel
        {
            Name = "CardStyle_" + style.Id,
            Spacing = 2,
            Margin = new(2, 4),
            Children = { image, new TextBlock { Text = style.Name } },
        };
        return panel;
    }

    /// <summary>
    /// Sets the grid column and returns the same control so it can be placed inline in a collection
    /// initializer.
    /// </summary>
    private static Control Column(Control control, int column)
    {
        Grid.SetColumn(control, column);
        return control;
    }
}
