/*
 * Lets the user pick which model level each document kind uses, stage a replacement .docx, and
 * save, export or remove level files, while showing a preview and copyable markers. Setting Kind
 * redraws everything and drops any staged file. Each LevelRow button calls a public method on the
 * window. An edit copies the level's bytes to a temp file, and the poll timer calls CheckEdited
 * once that file has been rewritten and can be opened exclusively. CheckEdited and Import both
 * turn a DocModels.Inspect result into a Pending record, and ConfirmPending writes that record's
 * bytes. The caller reads the outcome through Chosen, FilesChanged, OpenTexts, LastCopied and
 * Messages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DocumentFormat.OpenXml.Packaging;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Janela "Modelos .docx dos documentos": para cada documento mostra os niveis de modelo,
/// permite escolher o nivel em uso, editar o modelo no Word, importar, exportar e remover
/// arquivos, e mostra a pre-visualizacao e os marcadores que podem ser copiados.
/// </summary>
public sealed class DocModelsWindow : UmbrellaWindow
{
    /// <summary>Topico do manual desta janela.</summary>
    public const string ManualTopic = "Modelos .docx dos documentos";

    /// <summary>Direcoes de todos os documentos, na ordem dos botoes da janela.</summary>
    private static readonly (DocKind Kind, string Name)[] s_directions =
    {
        (DocKind.Memorial, "Memorial"),
        (DocKind.Carta, "Carta de anuência"),
        (DocKind.Termo, "Termo de responsabilidade"),
    };

    /// <summary>
    /// Passed to every DocModels call; AllowsLevel uses it to decide whether the project level can
    /// be edited or imported.
    /// </summary>
    private readonly string? _drawingPath;
    /// <summary>
    /// A private copy of the caller's choices, one level per kind; a missing key means no recorded
    /// choice, and InUse then passes null to DocModels.InUse.
    /// </summary>
    private readonly Dictionary<DocKind, DocModelLevel> _chosen;
    /// <summary>
    /// One toggle per document kind; the Kind setter checks only the one that matches.
    /// </summary>
    private readonly Dictionary<DocKind, ToggleButton> _toggles = new();
    /// <summary>
    /// Filled in the constructor, one row per enum value, and reset together by RefreshLevels.
    /// </summary>
    private readonly Dictionary<DocModelLevel, LevelRow> _levels = new();
    private readonly Image _previewImage = new() { Name = "DOCS-PREVIEW", Stretch = Stretch.Uniform };
    private readonly TextBlock _previewEmpty = new() { Name = "DOCS-PREVIEW-EMPTY", Classes = { "Muted" }, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly Border _pendingBar = new() { Name = "DOCS-PENDING", Padding = new Thickness(8, 6), BorderThickness = new Thickness(1), IsVisible = false };
    private readonly TextBlock _pendingTitle = new() { Name = "DOCS-PENDING-TITLE", FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _pendingWarnings = new() { Name = "DOCS-PENDING-WARNINGS", TextWrapping = TextWrapping.Wrap };
    private readonly Button _reopen = new() { Name = "DOCS-PENDING-REOPEN", Content = "Abrir no Word novamente" };
    private readonly Button _save = new() { Name = "DOCS-PENDING-SAVE", Content = "Salvar", Classes = { "Primary" } };
    private readonly Button _discard = new() { Name = "DOCS-PENDING-DISCARD", Content = "Descartar" };
    private readonly WrapPanel _always = new() { Name = "DOCS-ALWAYS" };
    /// <summary>
    /// Runs only while an edit is waiting: started in EditInWordAsync, stopped by CheckEdited,
    /// DiscardPending and Closed.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(1.5) };
    private DocKind _kind;
    /// <summary>
    /// The staged file; null means nothing is staged. Its Bytes are set only after a passed
    /// inspection, and HasPending, Save and the preview depend on that.
    /// </summary>
    private Pending? _pending;
    private Func<DocKind, byte[], Bitmap>? _preview;
    private Func<string, Task>? _openInWord;
    private Func<DocKind, Task<string?>>? _pickImport;
    private Func<DocKind, string, Task<string?>>? _pickExport;
    private string? _lastCopied;
    /// <summary>
    /// Accumulates status lines for the caller and is never cleared by this window.
    /// </summary>
    private readonly List<string> _messages = new();

    /// <summary>
    /// Opens on the memorial with no drawing path and no recorded choices.
    /// </summary>
    public DocModelsWindow() : this(DocKind.Memorial, null, new Dictionary<DocKind, DocModelLevel>()) { }

    public DocModelsWindow(DocKind kind, string? drawingPath, IReadOnlyDictionary<DocKind, DocModelLevel> chosen)
    {
        _drawingPath = drawingPath;
        // Copied so that UseLevel, ConfirmPending and Remove change only this window's dictionary,
        // never the caller's.
        _chosen = new Dictionary<DocKind, DocModelLevel>(chosen);

        Name = "WDOCUMENTOS";
        Title = "Modelos .docx dos documentos";
        HelpCommand = "documentos";
        Width = 820;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var directionBar = new StackPanel { Name = "DOCS-DIRECTIONS", Orientation = Orientation.Horizontal };
        foreach (var (docKind, label) in s_directions)
        {
            // A separator goes before every button except the first, so the three directions get
            // two separators.
            if (directionBar.Children.Count > 0)
                directionBar.Children.Add(new Avalonia.Controls.Shapes.Path { Classes = { "FormSeparator" } });
            var b = new ToggleButton { Name = $"DOCS-DIR-{docKind}", Classes = { "NavTab" }, Content = label };
            // The Kind setter then sets IsChecked on every toggle, so the clicked tab stays
            // checked even if the click toggled it off.
            b.Click += (_, _) => Kind = docKind;
            _toggles[docKind] = b;
            directionBar.Children.Add(b);
        }
        var nav = new StackPanel { Spacing = 6 };
        // Rows are added in the enum's declaration order, which is also the visual order.
        foreach (var level in Enum.GetValues<DocModelLevel>())
        {
            var row = new LevelRow(this, level);
            _levels[level] = row;
            nav.Children.Add(row.Root);
        }
        // Brushes come from resource observables, so they follow later resource changes instead of
        // being read once.
        _pendingBar.Bind(Border.BorderBrushProperty, _pendingBar.GetResourceObservable("UmbrellaAccent"));
        _pendingBar.Bind(Border.BackgroundProperty, _pendingBar.GetResourceObservable("UmbrellaWindow"));
        // This button runs CheckEdited again, retrying the read of the edited file; it does not
        // launch the editor a second time.
        _reopen.Click += (_, _) => CheckEdited();
        _save.Click += (_, _) => ConfirmPending();
        _discard.Click += (_, _) => DiscardPending();
        _pendingBar.Child = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                _pendingTitle,
                _pendingWarnings,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { _reopen, _save, _discard },
                },
            },
        };
        // The pending bar sits under the level rows in the left column and stays hidden until
        // something is staged.
        nav.Children.Add(_pendingBar);
        // A fixed 250 x 354 box; 354 / 250 is about 1.416, close to a portrait page.
        var preview = new Border { Name = "DOCS-PREVIEW-BOX", Width = 250, Height = 354, BorderThickness = new Thickness(1) };
        preview.Child = new Panel { Children = { _previewImage, _previewEmpty } };
        preview.Bind(Border.BorderBrushProperty, preview.GetResourceObservable("UmbrellaForm"));
        preview.Bind(Border.BackgroundProperty, preview.GetResourceObservable("UmbrellaWindow"));
        _previewEmpty.VerticalAlignment = VerticalAlignment.Center;

        // "*,Auto" gives the preview its own 250 plus a 12 margin, and the level column takes the
        // rest of the 820 width.
        var body = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto") };
        body.Children.Add(nav);
        body.Children.Add(preview);
        Grid.SetColumn(preview, 1);
        preview.Margin = new Thickness(12, 0, 0, 0);

        var help = new Button { Name = "DOCS-OTHER", Content = "?", Classes = { "HelpButton" } };
        help.Click += (_, _) => UmbrellaWindow.HelpTopicRequested?.Invoke(this, ManualTopic);
        var actions = new StackPanel { Spacing = 4 };
        actions.Children.Add(new DockPanel { Children = { new ContentControl { [DockPanel.DockProperty] = Dock.Right, Content = help }, new TextBlock { Text = "Documentos alternativos  Mantém um modelo em reserva sem substituir o do projeto.", Classes = { "Muted" }, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center } } });
        actions.Children.Add(_always);
        var body2 = new StackPanel
        {
            Margin = new Thickness(12, 8, 12, 8),
            Spacing = 8,
            Children =
            {
                directionBar,
                new SectionHeader(Name, "MODELO DO PROJETO", "Modelo .docx", "Modelo ativo do projeto", body, true) { HelpTopic = ManualTopic },
                new SectionHeader(Name, "AÇÕES DO PROJETO", "Ações", "Ações no modelo ativo", actions, true) { HelpTopic = ManualTopic },
            },
        };

        // Only one footer button, which closes with true; the window has no cancel path.
        var footer = new DialogFooter("Fechar", buttonWidth: 88, showCancel: false);
        footer.Ok.Name = "DOCS-CLOSE";
        footer.Ok.Click += (_, _) => Close(true);
        var texts = new Button
        {
            Name = "DOCS-OPEN-TEXTS",
            Content = "Abrir textos"
        };
        ToolTip.SetTip(texts, "Abre os modelos de texto do projeto na galeria de textos prontos.");
        // Also closes with true, so the caller must read OpenTexts to tell this apart from Close.
        texts.Click += (_, _) =>
        {
            OpenTexts = true;
            Close(true);
        };
        footer.Actions.Children.Add(texts);
        // Stopping the timer on Closed keeps Poll from touching the window after it is gone.
        _poll.Tick += (_, _) => Poll();
        Closed += (_, _) => _poll.Stop();

        Content = new StackPanel { Children = { body2, footer } };
        // Set last, after every control exists, so the setter's first pass fills the toggles,
        // markers, rows and preview.
        Kind = kind;
    }

    /// <summary>
    /// Quem devolve a imagem do .docx. Nulo: a janela mostra so o texto, sem a imagem.
    /// </summary>
    public Func<DocKind, byte[], Bitmap>? Preview
    {
        get => _preview;
        set => _preview = value;
    }

    /// <summary>Quem entrega o .docx ao Word; nulo abre o arquivo no programa associado.</summary>
    public Func<string, Task>? OpenInWord
    {
        get => _openInWord;
        set => _openInWord = value;
    }

    /// <summary>O seletor de arquivo para importar um modelo.</summary>
    public Func<DocKind, Task<string?>>? PickImport
    {
        get => _pickImport;
        set => _pickImport = value;
    }

    /// <summary>
    /// Receives the kind and its default file name and returns the destination, or null to cancel;
    /// OnFiles exports nothing when this is unset or returns null.
    /// </summary>
    public Func<DocKind, string, Task<string?>>? PickExport
    {
        get => _pickExport;
        set => _pickExport = value;
    }

    /// <summary>A escolha ao fechar - nivel por direcao.</summary>
    public IReadOnlyDictionary<DocKind, DocModelLevel> Chosen => _chosen;
    /// <summary>
    /// Set by ConfirmPending and Remove, never reset, so it stays true once any level file was
    /// written or deleted.
    /// </summary>
    public bool FilesChanged { get; private set; }
    public bool OpenTexts { get; private set; }

    /// <summary>O ultimo marcador copiado para a area de transferencia.</summary>
    public string? LastCopied
    {
        get => _lastCopied;
        private set => _lastCopied = value;
    }

    /// <summary>
    /// Returns the live list, so whatever the caller changes in it is seen here as well.
    /// </summary>
    public List<string> Messages => _messages;

    /// <summary>O documento mostrado na janela.</summary>
    public DocKind Kind
    {
        get => _kind;
        set
        {
            // Order matters: the toggles first, then DiscardPending drops a file staged for the
            // previous kind so Save cannot write it under the new one, then markers and rows for
            // the new kind.
            _kind = value;
            foreach (var (k, b) in _toggles) b.IsChecked = k == value;
            DiscardPending();
            RefreshAlways();
            RefreshLevels();
        }
    }

    /// <summary>
    /// O nivel em uso na direcao - a escolha gravada, resolvida por <see cref="DocModels.InUse"/>.
    /// </summary>
    public DocModelLevel InUse => DocModels.InUse(_kind, _drawingPath, _chosen.TryGetValue(_kind, out var c) ? c : null);

    /// <summary>Se ha um arquivo verificado esperando ser salvo.</summary>
    public bool HasPending => _pending?.Bytes is not null;
    /// <summary>
    /// An empty array when nothing is staged, so callers never get null.
    /// </summary>
    public IReadOnlyList<string> PendingWarnings => _pending?.Warnings ?? (IReadOnlyList<string>)Array.Empty<string>();
    public string? EditingPath => _pending?.EditPath;

    /// <summary>Passa a usar o nivel, so se o arquivo dele existe.</summary>
    public bool UseLevel(DocModelLevel level)
    {
        // A level without a file is refused, leaving the choice unchanged and adding no message.
        if (!DocModels.Exists(level, _kind, _drawingPath)) return false;
        _chosen[_kind] = level;
        // For example, "Memorial: usando o modelo de " plus the level label in lower case.
        _messages.Add($"{DocTitle(_kind)}: usando o modelo de " + DocModels.LevelLabel(level).ToLowerInvariant() + ".");
        RefreshLevels();
        return true;
    }

    /// <summary>
    /// "Editar no Word": copia o arquivo do nivel (ou, se nao existir, o do nivel em uso) para uma
    /// pasta temporaria, abre no Word e passa a verificar quando o arquivo e gravado
    /// (<see cref="CheckEdited"/>). O nivel nativo nao e editavel.
    /// </summary>
    public async Task EditInWordAsync(DocModelLevel level)
    {
        // The factory level is never edited, and the project level is refused when AllowsLevel
        // finds no project folder.
        if (level == DocModelLevel.Factory || !AllowsLevel(level)) return;
        // If the level has no file of its own, editing starts from the bytes of the level
        // currently in use.
        var source = DocModels.Exists(level, _kind, _drawingPath) ? level : InUse;
        // Each edit gets its own folder, named from the first 8 hex characters of a new GUID.
        var temp = Path.Combine(Path.GetTempPath(), "JALTETIA", "documentos",
            Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(temp);
        var path = Path.Combine(temp, DocModels.FileName(_kind));
        await File.WriteAllBytesAsync(path, DocModels.Bytes(source, _kind, _drawingPath));
        // Start is the write time right after the copy; Poll treats a later write time as a save.
        // Null Bytes and no warnings make Render show the opening state.
        _pending = new Pending(level, path, File.GetLastWriteTimeUtc(path), null, Array.Empty<string>(), false);
        Render();
        // Polling starts before the opener runs, so a save is still noticed when the opener
        // returns at once.
        _poll.Start();
        // Only these three exception types are caught; the message and temp path go to the
        // warnings line and the pending edit stays active.
        try { await (OpenInWord ?? DefaultOpenInWord)(path); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        { _pendingWarnings.Text = "Nao foi possivel abrir o .docx em um programa associado: " + ex.Message
            + "\ncaminho: " + path; }
    }

    /// <summary>
    /// Le o arquivo editado, se o Word ja o liberou: vira a imagem e as advertencias.
    /// Devolve se o arquivo pode ser lido.
    /// </summary>
    public bool CheckEdited()
    {
        // False when no edit is pending, including after an import, which has no EditPath.
        if (_pending?.EditPath is not { } path) return false;
        // An exclusive open fails with IOException while another process holds the file; the
        // handle is disposed at once so Inspect can read the file.
        try { using var _ = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None); }
        catch (IOException) { _pendingWarnings.Text = "O Word ainda nao fechou o arquivo."; return false; }
        // Polling stops once the file is readable; if inspection then fails, Bytes stays null and
        // only the reopen button checks again.
        _poll.Stop();
        var (inspect, bytes) = DocModels.Inspect(_kind, path);
        // Warnings are kept either way, but bytes only when the inspection passed.
        _pending = _pending! with { Bytes = inspect.Ok ? bytes : null, Warnings = inspect.Warnings, Ok = inspect.Ok };
        Render();
        return true;
    }

    /// <summary>Confere um arquivo escolhido para o nivel e o deixa pendente.</summary>
    public bool Import(DocModelLevel level, string path)
    {
        // Same gate as EditInWordAsync: no factory level, and no project level without a project
        // folder.
        if (level == DocModelLevel.Factory || !AllowsLevel(level)) return false;
        var (inspect, bytes) = DocModels.Inspect(_kind, path);
        // No EditPath, so Poll and the reopen button never apply to an import.
        _pending = new Pending(level, null, DateTime.UtcNow, inspect.Ok ? bytes : null, inspect.Warnings, inspect.Ok);
        Render();
        // A file that fails is still staged, so its warnings show in the pending bar.
        return inspect.Ok;
    }

    /// <summary>"Salvar": grava o arquivo pendente no nivel e passa a usa-lo.</summary>
    public void ConfirmPending()
    {
        // Does nothing unless bytes passed inspection, so an edit still in progress or a failed
        // file cannot be saved.
        if (_pending is not { Bytes: { } bytes } pending) return;
        DocModels.Write(pending.Level, _kind, _drawingPath, bytes);
        FilesChanged = true;
        // Saving also makes the saved level the choice for the current kind.
        _chosen[_kind] = pending.Level;
        // With two warnings the message ends in " (2 advertencia(s))." and each warning is then
        // added as its own message.
        _messages.Add(DocTitle(_kind) + " do nivel de " + DocModels.LevelLabel(pending.Level).ToLowerInvariant() + " salvo"
            + (pending.Warnings.Count > 0 ? $" ({pending.Warnings.Count} advertencia(s))." : "."));
        foreach (var warning in pending.Warnings) _messages.Add(warning);
        // Clears the staged file, stops polling and redraws the rows, so the preview falls back to
        // the level in use.
        DiscardPending();
    }

    /// <summary>"Descartar": esquece o arquivo pendente.</summary>
    public void DiscardPending()
    {
        _poll.Stop();
        _pending = null;
        Render();
        RefreshLevels();
    }

    /// <summary>Grava o arquivo do nivel no caminho dado.</summary>
    public void Export(DocModelLevel level, string path)
    {
        // Writes the bytes DocModels returns for the given level, even when that level has no file
        // of its own.
        File.WriteAllBytes(path, DocModels.Bytes(level, _kind, _drawingPath));
        _messages.Add($"{DocTitle(_kind)} do nivel de {DocModels.LevelLabel(level).ToLowerInvariant()} gravado em {path}.");
    }

    /// <summary>
    /// Remove o arquivo proprio do nivel; se a escolha era esse nivel, ela e desfeita.
    /// </summary>
    public bool Remove(DocModelLevel level)
    {
        // When DocModels.Remove returns false, nothing changes and no message is added.
        if (!DocModels.Remove(level, _kind, _drawingPath)) return false;
        FilesChanged = true;
        // The choice is cleared only when it pointed at the removed level, so InUse then resolves
        // with no recorded choice.
        if (_chosen.TryGetValue(_kind, out var c) && c == level) _chosen.Remove(_kind);
        _messages.Add($"{DocTitle(_kind)} do nivel de {DocModels.LevelLabel(level).ToLowerInvariant()} removido (volta ao padrao).");
        RefreshLevels();
        return true;
    }

    /// <summary>Copia o marcador para o usuario colar no modelo.</summary>
    public void Copy(string marker)
    {
        // For marker X this stores "{author, CreateDate=X}", the same text the marker button
        // shows.
        _lastCopied = "{author, CreateDate=" + marker + "}";
        // The clipboard task is not awaited; without a top level or clipboard only LastCopied is
        // set.
        TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(_lastCopied);
    }

    /// <summary>
    /// First throws for a kind missing from s_directions, so every kind shown must appear there.
    /// </summary>
    private static string DocTitle(DocKind d) => s_directions.First(p => p.Kind == d).Name;

    /// <summary>O nivel do projeto so vale quando ha a pasta do projeto.</summary>
    private bool AllowsLevel(DocModelLevel level)
        => level != DocModelLevel.Project || DocModels.ProjectFolder(_drawingPath) is not null;

    /// <summary>
    /// UseShellExecute opens the file with its associated program. The returned process, if any, is
    /// disposed at once, and the completed task means the caller does not wait for the editor.
    /// </summary>
    private static Task DefaultOpenInWord(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        return Task.CompletedTask;
    }

    private void Poll()
    {
        // Checks only while an edit is unsaved, the file exists and its write time is newer than
        // Start; if CheckEdited finds it still locked, the next tick tries again.
        if (_pending is { EditPath: { } path, Bytes: null } && File.Exists(path)
            && File.GetLastWriteTimeUtc(path) > _pending.Start) CheckEdited();
    }

    private void RefreshAlways()
    {
        _always.Children.Clear();
        // Required markers come first, in bold, with the "always allowed" tooltip, followed by the
        // optional ones.
        foreach (var (marker, ours) in DocModels.RequiredMarkers(_kind).Select(m => (m, true))
                     .Concat(DocModels.OptionalMarkers(_kind).Select(m => (m, false))))
        {
            var copy = new Button
            {
                Name = $"DOCS-MARKER-{marker}",
                Content = new TextBlock { Text = "{author, CreateDate=" + marker + "}" },
                FontWeight = ours ? FontWeight.SemiBold : FontWeight.Normal,
                Margin = new Thickness(0, 0, 4, 4),
                Classes = { "Secondary" },
            };
            ToolTip.SetTip(copy, (ours ? "Sempre permitido - " : "Somente se existir no modelo - ")
                + "copia o marcador para o Safe Draw.");
            var m = marker;
            copy.Click += (_, _) => Copy(m);
            _always.Children.Add(copy);
        }
    }

    private void Render()
    {
        // The bar is shown exactly while something is staged; with nothing staged, the rest is
        // skipped.
        _pendingBar.IsVisible = _pending is not null;
        if (_pending is not { } pending) return;
        var word = DocModels.LevelLabel(pending.Level).ToLowerInvariant();
        // Reopen shows only for an edit that has no accepted bytes yet.
        _reopen.IsVisible = pending.EditPath is not null && pending.Bytes is null && !pending.Ok;
        _save.IsVisible = pending.Bytes is not null;
        // No bytes and no warnings is the state right after EditInWordAsync, and also any failed
        // check that produced no warnings; the preview is left as it is.
        if (pending.Bytes is null && pending.Warnings.Count == 0)
        {
            _pendingTitle.Text = $"Abrindo o modelo de {word} no Word...";
            _pendingWarnings.Text = "A imagem aparece quando voce salvar e fechar o arquivo.";
            return;
        }
        _pendingTitle.Text = pending.Bytes is null
            ? "O arquivo nao pode ser usado"
            : $"Modelo pronto para o nivel de {word}.";
        _pendingWarnings.Text = pending.Warnings.Count == 0
            ? "Verificacao concluida."
            : string.Join("\n", pending.Warnings);
        // A failed file passes null, so RefreshPreview falls back to the level in use.
        RefreshPreview(pending.Bytes);
    }

    private void RefreshLevels()
    {
        // Read once, so every row compares against the same level.
        var active = InUse;
        foreach (var (level, row) in _levels) row.Reset(level == active);
        // A staged valid file keeps its preview; otherwise the preview shows the level in use.
        if (_pending is not { Bytes: not null }) RefreshPreview(null);   // nada pendente: a pre-visualizacao volta ao que vale
    }

    /// <summary>Mostra a imagem do .docx dado ou, sem ele, a do nivel em uso.</summary>
    private void RefreshPreview(byte[]? docx)
    {
        Bitmap? bmp = null;
        // With no Preview, the null-conditional call skips evaluating its arguments, so the bytes
        // are not read. Listed read or package errors leave no image instead of failing.
        try { bmp = Preview?.Invoke(_kind, docx ?? DocModels.Bytes(InUse, _kind, _drawingPath)); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or OpenXmlPackageException or InvalidOperationException)
        { bmp = null; }
        _previewImage.Source = bmp;
        _previewEmpty.IsVisible = bmp is null;
        // Tells "no previewer set" apart from "previewer gave no image".
        _previewEmpty.Text = Preview is null ? "Pré-visualização não disponível." : "Sem pré-visualização.";
    }

    /// <summary>
    /// Level is the target level; EditPath is the temp file, or null for an import; Start is the
    /// baseline for Poll; Bytes is present only when Ok.
    /// </summary>
    private sealed record Pending(DocModelLevel Level, string? EditPath, DateTime Start, byte[]? Bytes, IReadOnlyList<string> Warnings, bool Ok);

    /// <summary>
    /// Uma linha por nivel: "Usar" marca a escolha, "Editar no Word", "Importar", "Exportar" e
    /// "Remover" o arquivo proprio - o nivel nativo so tem "Usar" e "Exportar".
    /// </summary>
    private sealed class LevelRow
    {
        private readonly DocModelsWindow _owner;
        private readonly DocModelLevel _level;
        private readonly TextBlock _title;
        private readonly TextBlock _detail;
        private readonly Button _use;
        private readonly Button? _edit;
        private readonly Button? _import;
        private readonly Button? _restore;

        /// <summary>
        /// The factory row gets only Usar and Exportar; the other rows show Usar, edit, import,
        /// Exportar and Restaurar in that order.
        /// </summary>
        public LevelRow(DocModelsWindow owner, DocModelLevel level)
        {
            _owner = owner;
            _level = level;
            var tag = level.ToString();
            _title = new TextBlock { Text = DocModels.LevelLabel(level), FontWeight = FontWeight.SemiBold };
            _detail = new TextBlock { Name = "DOCS-DETAIL-" + tag, Classes = { "Muted" }, TextWrapping = TextWrapping.Wrap };
            _use = new Button { Name = "DOCS-USE-" + tag, Content = "Usar" };
            // The result is ignored; Reset disables this button when the level has no file or is
            // already active.
            _use.Click += (_, _) => owner.UseLevel(level);
            var files = new Button { Name = "DOCS-FILES-" + tag, Content = "Exportar" };
            files.Click += OnFiles;
            var buttons = new WrapPanel { Children = { _use } };
            if (level != DocModelLevel.Factory)
            {
                _edit = new Button { Name = "DOCS-EDIT-" + tag, Content = "Editar no Word" };
                _edit.Click += async (_, _) => await owner.EditInWordAsync(level);
                _import = new Button { Name = "DOCS-IMPORT-" + tag, Content = "Importar" };
                _import.Click += OnImport;
                _restore = new Button { Name = "DOCS-RESTORE-" + tag, Content = "Restaurar" };
                _restore.Click += OnRestore;
                buttons.Children.Add(_edit);
                buttons.Children.Add(_import);
            }
            buttons.Children.Add(files);
            if (_restore is not null)
                buttons.Children.Add(_restore);

            // Every button gets the same margin, whichever set the row has.
            foreach (var b in buttons.Children.OfType<Button>()) b.Margin = new Thickness(0, 4, 6, 0);
            Root = new Border
            {
                Name = "DOCS-LEVEL-" + tag,
                Padding = new Thickness(8, 6),
                BorderThickness = new Thickness(1),
                Child = new StackPanel { Spacing = 2, Children = { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _title, _detail } }, buttons } },
            };
            Root.Bind(Border.BackgroundProperty, Root.GetResourceObservable("UmbrellaWindow"));
        }

        public Control Root { get; }

        /// <summary>
        /// Called for every row after any change, with active true only for the level that InUse
        /// resolves to.
        /// </summary>
        public void Reset(bool active)
        {
            var available = DocModels.Exists(_level, _owner._kind, _owner._drawingPath);
            var allowed = _owner.AllowsLevel(_level);
            // Checked in order: active, factory, not allowed, then file present. For example, a
            // project level with a folder but no file and not active reads "Cai no da lista
            // principal".
            _detail.Text = active ? "Escolhido" : _level == DocModelLevel.Factory ? "Usa os assets próprios" : !allowed
                    ? "Somente com a pasta do projeto"
                : available ? _level == DocModelLevel.Company ? "Arquivo próprio" : "Salvo na pasta do projeto" : "Cai no da lista principal";
            // Usar needs an existing file and a level that is not already active.
            _use.IsEnabled = available && !active;
            // Edit and import follow AllowsLevel, and restore follows file existence; on the
            // factory row these buttons are null and are skipped.
            _edit?.SetValue(InputElement.IsEnabledProperty, allowed);
            _import?.SetValue(InputElement.IsEnabledProperty, allowed);
            _restore?.SetValue(InputElement.IsEnabledProperty, available);
            // The accent brush marks the active row, and every other row gets the form brush.
            Root.Bind(Border.BorderBrushProperty, Root.GetResourceObservable(active ? "UmbrellaAccent" : "UmbrellaForm"));
        }

        /// <summary>
        /// Exports only when a picker is set and it returns a path; a cancelled pick does nothing.
        /// </summary>
        private async void OnFiles(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_owner.PickExport is { } pick
                && await pick(_owner._kind, DocModels.FileName(_owner._kind)) is { } path)
                _owner.Export(_level, path);
        }

        private async void OnImport(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_owner.PickImport is { } pick && await pick(_owner._kind) is { } path)
                _owner.Import(_level, path);
        }

        /// <summary>
        /// Restaurar deletes the level's own file through Remove, so the kind falls back to another
        /// level.
        /// </summary>
        private void OnRestore(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            => _owner.Remove(_level);
    }
}
