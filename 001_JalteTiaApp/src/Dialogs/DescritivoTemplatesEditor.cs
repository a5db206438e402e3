/*
 * Builds an editing panel with one text box and one live preview per descriptive-text category,
 * plus a separator box, a list of the available variables, and buttons to restore defaults, export
 * and import. Edits flow into the Templates getter, which assembles a record from the boxes.
 * RefreshPreviews then renders each category against a sample neighbour and writes the result
 * under its box. The Templates setter loads values back into the boxes with previews suppressed
 * and then refreshes once. Export and import go through the platform file pickers and report the
 * outcome in a toast line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalteTia.Assistant.Engineering;
using JalteTia.Fonts;

namespace JalteTia.App.Dialogs;

/// <summary>Editor das templates do texto de descritivo (uma por categoria): cada campo mostra a
/// pré-visualização ao vivo com um confrontante de exemplo; "Variáveis" lista [chaves]; as
/// templates podem ser exportadas/importadas como JSON e voltam ao padrão.</summary>
public sealed class DescritivoTemplatesEditor : StackPanel
{
    /// <summary>Exemplos nativos por categoria (os da tabela cadastrados à parte sobrepõem).</summary>
    private static readonly IReadOnlyDictionary<string, GeoSide> Samples =
        new Dictionary<string, GeoSide>(StringComparer.Ordinal)
        {
            ["confrontantes"] = Sample("LOTE 04", "Vizinho", ("nome", "João da Silva"),
                ("contato", "A: Deixou de confrontar com a propriedade, segundo informação do confrontado."),
                ("proprietário", "JOÃO DA SILVA"), ("endereço", "Rua das Flores, 120"), ("CPF", "123.456.789-00")),
            ["acesso"] = Sample("RUA DAS FLORES", "acesso", ("nome", "Rua das Flores"), ("tipo", "Avenida"),
                ("largura", "12,00")),
            ["logradouro"] = Sample("RUA DAS FLORES", "logradouro", ("nome", "Rua das Flores")),
            ["rio"] = Sample("RIO DAS PEDRAS", "Curso d'água"),
        };

    /// <summary>
    /// Boxes and previews share the same category keys, so a key found in one is also in the other.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = new();
    private readonly Dictionary<string, TextBlock> previews = new();
    private readonly TextBox fSeparator;
    private readonly TextBlock fToast;
    private readonly IReadOnlyDictionary<string, GeoSide> fSamples;
    private readonly IReadOnlyCollection<string>? fCustomFields;
    /// <summary>
    /// Set only while the Templates setter fills the boxes, so the per-keystroke refresh does not
    /// run on a half-loaded set.
    /// </summary>
    private bool fSuppress;

    public DescritivoTemplatesEditor() : this(null, null)
    {
    }

    /// <summary>
    /// Passing null samples uses the built-in table, and passing null custom fields hands null to
    /// the renderer.
    /// </summary>
    public DescritivoTemplatesEditor(IReadOnlyDictionary<string, GeoSide>? samples,
        IReadOnlyCollection<string>? customFields)
    {
        fSeparator = new TextBox { Name = "TplSeparator", Width = 80, HorizontalAlignment = HorizontalAlignment.Left };
        fToast = new TextBlock { Name = "TplToast", TextWrapping = TextWrapping.Wrap, Classes = { "muted" }, IsVisible = false };
        fSamples = samples ?? Samples;
        fCustomFields = customFields;
        Spacing = 6;
        // Each category adds its label, its box and its preview in that order, and the box is
        // named from the key.
        foreach (var (key, label) in DescritivoTemplates.Categories)
        {
            var box = new TextBox { Name = "Tpl" + key, HorizontalAlignment = HorizontalAlignment.Stretch };
            var preview = new TextBlock { Name = "TplPreview" + key, TextWrapping = TextWrapping.Wrap, Classes = { "muted" } };
            box.PropertyChanged += OnFieldPropertyChanged;
            fields[key] = box;
            previews[key] = preview;
            Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
            Children.Add(box);
            Children.Add(preview);
        }
        fSeparator.PropertyChanged += OnSeparatorPropertyChanged;
        Children.Add(new DockPanel
        {
            Children =
            {
                new TextBlock { Text = UiText.DText7, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), [DockPanel.DockProperty] = Dock.Left },
                fSeparator,
            },
        });
        // The variables hint puts each variable's first item in brackets, joins them with a
        // separator text and ends with a period.
        Children.Add(new TextBlock
        {
            Name = "TplVariables", TextWrapping = TextWrapping.Wrap, Classes = { "muted" },
            Text = UiText.DText8 + string.Join(UiText.DText9, Descritivo.Variables.Select(v => "[" + v.Item1 + "]")) + ".",
        });
        var defaults = new Button { Name = "TplDefaults", Content = UiText.DText10 };
        var export = new Button { Name = "TplExport", Content = UiText.DText11 };
        var import = new Button { Name = "TplImport", Content = UiText.DText12 };
        defaults.Click += OnDefaults;
        export.Click += OnExport;
        import.Click += OnImport;
        Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { defaults, export, import },
        });
        Children.Add(fToast);
        // This must come last: the setter's refresh reads the separator, the boxes and the
        // previews, and all of them exist only at this point.
        Templates = DescritivoTemplates.Current;
    }

    /// <summary>Valores atuais dos campos (normalizados pelo serviço).</summary>
    public DescritivoTemplates Templates
    {
        get
        {
            // Only a null separator becomes a single space. An empty box gives an empty separator,
            // and the separator text is not trimmed, unlike the category fields.
            var templates = DescritivoTemplates.Default with { Separator = fSeparator.Text ?? " " };
            foreach (var (key, box) in fields)
                templates = templates.With(key, (box.Text ?? string.Empty).Trim());
            return templates;
        }
        set
        {
            // Each box.Text assignment raises PropertyChanged, and without the flag the previews
            // would render once per box from mixed old and new values.
            fSuppress = true;
            foreach (var (key, box) in fields)
                box.Text = value.For(key);
            fSeparator.Text = value.Separator;
            fSuppress = false;
            // One refresh after the flag is cleared brings every preview up to date with the new
            // values.
            RefreshPreviews();
        }
    }

    /// <summary>
    /// The dictionary indexer throws for a category key that is not in the list.
    /// </summary>
    public string Preview(string category)
        => previews[category].Text ?? string.Empty;

    public void Export(string path)
    {
        // Errors are not caught here; OnExport reports IOException and UnauthorizedAccessException,
        // and any other exception propagates.
        File.WriteAllText(path, Templates.ToJson().ToJsonString());
        Show(UiText.DText13 + Path.GetFileName(path) + UiText.DText3);
    }

    public void Import(string path)
    {
        // Parsing and FromJson run before anything is assigned, so a failure leaves the boxes as
        // they were and shows no toast.
        Templates = DescritivoTemplates.FromJson(System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path)));
        Show(UiText.DText14 + Path.GetFileName(path) + UiText.DText3);
    }

    /// <summary>Recalcula a pré-visualização de cada categoria (invalidação ao digitar).</summary>
    private void RefreshPreviews()
    {
        if (fSuppress)
            return;
        var current = Templates;
        foreach (var (key, preview) in previews)
        {
            // A caller's sample takes priority. When the caller's table has no entry for the key,
            // the built-in sample for that key is used.
            var sample = fSamples.TryGetValue(key, out var custom) ? custom : Samples[key];
            var render = Descritivo.Render(current.For(key), sample, current.Separator, fCustomFields);
            // The preview is a prefix, then the rendered text or a placeholder when the text is
            // empty, then the warning appended only when Render reports one.
            preview.Text = UiText.DText15 + (render.Text.Length > 0 ? render.Text : UiText.DText16)
                           + (render.Warning is null ? string.Empty : UiText.DText17 + render.Warning);
        }
    }

    private void Show(string message)
    {
        fToast.Text = message;
        fToast.IsVisible = true;
    }

    private void OnFieldPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextBox.TextProperty)
            RefreshPreviews();
    }

    private void OnSeparatorPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextBox.TextProperty)
            RefreshPreviews();
    }

    /// <summary>
    /// Going through the setter restores both the boxes and the separator, and it refreshes the
    /// previews once.
    /// </summary>
    private void OnDefaults(object? sender, RoutedEventArgs e)
        => Templates = DescritivoTemplates.Default;

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        // With no top-level window, for example before the panel is attached, the click does
        // nothing.
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null)
            return;
        var file = await storage.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = UiText.DText18,
            SuggestedFileName = "descritivo-templates",
            DefaultExtension = "json",
            FileTypeChoices = [new Avalonia.Platform.Storage.FilePickerFileType(UiText.DText19) { Patterns = ["*.json"] }],
        });
        // A cancelled dialog gives a null file, and a file without a local path is skipped as
        // well, so neither case writes anything.
        var local = file?.TryGetLocalPath();
        if (local is not null)
            try
            {
                Export(local);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only file-system and permission errors become a toast; any other exception
                // escapes this async void handler.
                Show(UiText.DText20 + ex.Message);
            }
    }

    private async void OnImport(object? sender, RoutedEventArgs e)
    {
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null)
            return;
        var files = await storage.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = UiText.DText21,
            AllowMultiple = false,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType(UiText.DText19) { Patterns = ["*.json"] }],
        });
        // AllowMultiple is false, so only the first result is read; an empty list means the dialog
        // was cancelled.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } local)
            try
            {
                Import(local);
            }
            catch (Exception ex) when (ex is FormatException or IOException or System.Text.Json.JsonException)
            {
                // Malformed JSON and format errors from FromJson are shown with their bare
                // message, while read failures are caught here too.
                Show(ex.Message);
            }
    }

    /// <summary>
    /// The name and kind set the sample's header, and the pairs are handed to
    /// ConfrontanteFields.With as key/value entries. For example, "rio" passes no pairs at all.
    /// </summary>
    private static GeoSide Sample(string name, string kind, params (string Key, string Value)[] fields)
        => ConfrontanteFields.With(new GeoSide { Name = name, Kind = kind }, fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));
}
