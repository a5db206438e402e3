/*
 * A dialog that edits a PublishList in place and starts publishing it through the optional
 * delegates of a PublishDialogContext. Refresh copies the list into the controls, then
 * ShowSelection fills the page setup box for the selected sheet, and ShowPaper shows that sheet's
 * paper thumbnail, caching it. User edits write back to _list and call Refresh again. The
 * _updating flag stops selection and check handlers from writing back while controls are being
 * filled. PublishAsync checks the input, then runs RunAsync, whose progress lines reach OnProgress
 * to advance the bar and fill the log.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.App.Services;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Gestor de plano de publicação: uma lista de folhas com a configuração de
/// página de cada uma, botões para adicionar, remover, subir, descer, guardar
/// e carregar a lista, opção de PDF de várias páginas, nome e pasta de saída,
/// barra de progresso, miniatura do papel, «Pré-visualizar» e registo.
/// </summary>
public sealed class PublishWindow : UmbrellaWindow
{
    readonly PublishList _list;
    readonly PublishDialogContext _context;
    readonly Avalonia.Controls.ListBox _sheets;
    readonly Avalonia.Controls.ComboBox _pageSetups;
    readonly Avalonia.Controls.CheckBox _multiPage;
    readonly Avalonia.Controls.TextBox _output;
    readonly Avalonia.Controls.Button _publish;
    readonly Avalonia.Controls.ProgressBar _progress;
    readonly Avalonia.Controls.TextBox _log;
    readonly PaperPreview _paper;
    readonly Avalonia.Controls.TextBlock _paperInfo;
    readonly Avalonia.Controls.TextBlock _paperWarning;
    /// <summary>
    /// Thumbnail cache per entry; a null result is stored too, so a sheet with no thumbnail is not
    /// asked for again. Entries support `with`, so they compare by value, and an entry whose page
    /// setup changed gets its own slot.
    /// </summary>
    readonly Dictionary<PublishEntry, (PaperPreviewInfo Info, byte[] Png)?> _thumbnails;
    /// <summary>
    /// Set while Refresh or ShowSelection assigns control values, so the change handlers they
    /// trigger do not write back into _list.
    /// </summary>
    bool _updating;
    /// <summary>
    /// Path text last written into the box by Refresh; PublishAsync copies the box into
    /// _list.Output only when the text differs from it.
    /// </summary>
    string _shownOutput;
    /// <summary>
    /// Starts as a completed task so callers can await Publishing before any publish has run.
    /// </summary>
    Task _publishing;

    public PublishWindow()
        : this(new PublishList(), new PublishDialogContext()) { }

    public PublishWindow(PublishList list, PublishDialogContext context)
    {
        _list = list;
        _context = context;
        Name = "PublishWindow";
        Title = Strings.PublishTitle;
        HelpCommand = Strings.HelpPublish;
        Width = 720;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _sheets = new Avalonia.Controls.ListBox { Name = Strings.PublishSheets, Height = 240 };
        _pageSetups = new Avalonia.Controls.ComboBox { Name = Strings.PublishPageSetup, MinWidth = 220 };
        _multiPage = new Avalonia.Controls.CheckBox { Name = Strings.PublishMulti, Content = Strings.PublishMultiLong };
        _output = new Avalonia.Controls.TextBox { Name = Strings.PublishPathBox, Width = 420 };
        _publish = new Avalonia.Controls.Button { Name = Strings.PublishGo, Content = Strings.PublishTitle, IsDefault = true, MinWidth = 90 };
        _progress = new Avalonia.Controls.ProgressBar
        {
            Name = Strings.PublishProgress, Minimum = 0, Maximum = 1, Height = 6, IsVisible = false
        };
        _log = new Avalonia.Controls.TextBox
        {
            Name = Strings.PublishLog, IsReadOnly = true, AcceptsReturn = true, Height = 90,
            TextWrapping = TextWrapping.Wrap
        };
        _paper = new PaperPreview();
        _paperInfo = new Avalonia.Controls.TextBlock { Name = Strings.PublishPreviewInfo, TextWrapping = TextWrapping.Wrap };
        _paperInfo.Classes.Add("muted");
        _paperWarning = new Avalonia.Controls.TextBlock
        {
            Name = Strings.PublishPreviewWarning, TextWrapping = TextWrapping.Wrap, IsVisible = false
        };
        _thumbnails = [];
        _shownOutput = string.Empty;
        _publishing = Task.CompletedTask;

        // Add, save and load are enabled only when the matching context delegate exists; remove,
        // up and down are always enabled.
        var add = SheetButton(Strings.PublishAdd, Strings.PublishAddLong, () => AddSheetsAsync(), context.AddSheets is not null);
        var remove = SheetButton(Strings.PublishRemove, Strings.PublishRemoveLong, Remove);
        var up = SheetButton(Strings.PublishUp, Strings.PublishUpLong, () => Move(-1));
        var down = SheetButton(Strings.PublishDown, Strings.PublishDownLong, () => Move(1));
        var save = SheetButton(Strings.PublishSave, Strings.PublishSaveLong, () => SaveAsync(), context.SaveList is not null);
        var load = SheetButton(Strings.PublishLoad, Strings.PublishLoadLong, () =>
        {
            LoadAsync();
        }, context.LoadList is not null);
        var browse = new Avalonia.Controls.Button { Name = Strings.PublishBrowse, Content = Strings.Browse, IsEnabled = context.BrowseOutput is not null };
        browse.Click += (_, _) => _ = BrowseAsync();
        var previewButton = new Avalonia.Controls.Button { Name = Strings.PublishPreview, Content = Strings.PublishPreview, MinWidth = 90, IsEnabled = context.Preview is not null };
        previewButton.Click += (_, _) => _ = PreviewAsync();
        var close = new Avalonia.Controls.Button { Name = Strings.Close, Content = Strings.CloseWindow, IsCancel = true, MinWidth = 90 };
        close.Click += (_, _) => Close();

        // The handler drops the returned task; the running publish stays reachable through
        // Publishing.
        _publish.Click += (_, _) => PublishAsync();
        _sheets.SelectionChanged += (_, _) => ShowSelection();
        _pageSetups.SelectionChanged += (_, _) => ApplyPageSetup();
        // Writes the check state straight into the list, except while Refresh is setting it from
        // the list.
        _multiPage.IsCheckedChanged += (_, _) => { if (!_updating) _list.MultiPage = _multiPage.IsChecked == true; };

        var columns = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10
        };
        columns.Children.Add(_sheets);
        var sheetButtons = new Avalonia.Controls.StackPanel { Spacing = 6 };
        sheetButtons.Children.Add(add);
        sheetButtons.Children.Add(remove);
        sheetButtons.Children.Add(up);
        sheetButtons.Children.Add(down);
        sheetButtons.Children.Add(save);
        sheetButtons.Children.Add(load);
        Avalonia.Controls.Grid.SetColumn(sheetButtons, 1);
        columns.Children.Add(sheetButtons);

        // Bound to a theme resource, so the warning colour follows the current theme.
        _paperWarning.Bind(Avalonia.Controls.TextBlock.ForegroundProperty,
            _paperWarning.GetResourceObservable("SystemErrorTextColor"));
        // The paper preview area is shown only when the context can make thumbnails.
        var preview = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitions("240,*"), ColumnSpacing = 10,
            IsVisible = context.Sheet is not null
        };
        preview.Children.Add(_paper);
        var info = new Avalonia.Controls.StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(_paperInfo);
        info.Children.Add(_paperWarning);
        Avalonia.Controls.Grid.SetColumn(info, 1);
        preview.Children.Add(info);

        var body = new Avalonia.Controls.StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 6 };
        body.Children.Add(PageSetupWindow.Heading(Strings.PublishPlan));
        body.Children.Add(columns);
        body.Children.Add(PageSetupWindow.Row(Strings.PublishPageSetup, [_pageSetups]));
        body.Children.Add(preview);
        body.Children.Add(PageSetupWindow.Note(Strings.PublishSheetTip));
        body.Children.Add(PageSetupWindow.Row(string.Empty, [_multiPage]));
        body.Children.Add(PageSetupWindow.Row(Strings.PublishPath, [_output, browse]));
        body.Children.Add(_progress);
        body.Children.Add(_log);
        var footer = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        footer.Children.Add(previewButton);
        footer.Children.Add(_publish);
        footer.Children.Add(close);
        body.Children.Add(footer);
        Content = body;
        // Fills every control from the list; with an empty list the selection ends up as -1.
        Refresh(0);
    }

    public PublishList List => _list;

    public string Log => _log.Text ?? string.Empty;

    public Task Publishing
    {
        get => _publishing;
        private set => _publishing = value;
    }

    /// <summary>
    /// Display labels built by Refresh, not the entries themselves.
    /// </summary>
    public IReadOnlyList<string> Items => _sheets.ItemsSource?.OfType<string>().ToList() ?? [];

    public void SelectSheet(int index) => _sheets.SelectedIndex = index;

    /// <summary>
    /// After removing, the same position stays selected, or the new last one: with 3 sheets,
    /// removing index 2 calls Refresh(1); removing the only sheet calls Refresh(-1), which Refresh
    /// turns into no selection.
    /// </summary>
    public void Remove()
    {
        int index = _sheets.SelectedIndex;
        if (index >= 0 && index < _list.Sheets.Count)
        {
            _list.Sheets.RemoveAt(index);
            Refresh(Math.Min(index, _list.Sheets.Count - 1));
        }
    }

    public void Move(int delta)
    {
        int index = _sheets.SelectedIndex;
        _list.Move(index, delta);
        // The selection follows the moved sheet, clamped to the list: index 0 with delta -1 stays
        // at 0.
        Refresh(Math.Clamp(index + delta, 0, Math.Max(0, _list.Sheets.Count - 1)));
    }

    /// <summary>
    /// Checks run in order: no Publish delegate does nothing, an empty list logs a message, then
    /// the typed path is taken and must not be blank. The message for a blank path depends on the
    /// multi-page setting.
    /// </summary>
    public Task PublishAsync()
    {
        if (_context.Publish is not { } publish)
            return Task.CompletedTask;
        if (_list.Sheets.Count == 0)
        {
            Append(Strings.PublishSheetsNeeded);
            return Task.CompletedTask;
        }
        if ((_output.Text ?? string.Empty) != _shownOutput)
            _list.Output = _output.Text ?? string.Empty;
        if (_list.Output.Trim().Length == 0)
        {
            Append(_list.MultiPage ? Strings.PublishFileNeeded : Strings.PublishOutNeeded);
            return Task.CompletedTask;
        }
        _publish.IsEnabled = false;
        _progress.IsVisible = true;
        // One bar step per sheet; OnProgress adds a step for each file line.
        _progress.Maximum = _list.Sheets.Count;
        _progress.Value = 0;
        // Progress<T> captures the synchronization context current at construction, so OnProgress
        // runs on the UI thread when this is called from it.
        var progress = new Progress<string>(OnProgress);
        Publishing = RunAsync(publish, progress);
        return Publishing;
    }

    /// <summary>
    /// The optional confirmation can cancel before anything is published. Only I/O, access and
    /// invalid-operation errors are logged here; any other exception faults the Publishing task.
    /// </summary>
    async Task RunAsync(Func<PublishList, IProgress<string>, Task<IReadOnlyList<string>>> publish, IProgress<string> progress)
    {
        try
        {
            if (_context.ConfirmPreview is { } confirm && !await confirm(_list))
            {
                Append(Strings.PublishPreviewCancelled);
                return;
            }
            IReadOnlyList<string> files = await publish(_list, progress);
            // One file names its path; any other count, including zero, reports the number of
            // files.
            Append(files.Count == 1
                ? $"{Strings.MadeFile}{files[0]}{Strings.Dot}"
                : $"{Strings.PublishFinishedFiles}{files.Count}{Strings.EntitiesFmt}");
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Append(Strings.PublishFailed + ex.Message);
        }
        finally
        {
            // Re-enables publishing however the run ends; the progress bar is left visible.
            _publish.IsEnabled = true;
        }
    }

    void Append(string line)
    {
        // Adds a newline only when the log already has text, so the first line has no leading
        // break.
        _log.Text = (_log.Text?.Length > 0 ? _log.Text + Environment.NewLine : string.Empty) + line;
    }

    /// <summary>
    /// Rebuilds every control from _list, so text typed in the path box but not yet taken by
    /// PublishAsync is replaced by _list.Output here. ShowSelection runs last, after the flag is
    /// cleared, to fill the page setup box and preview.
    /// </summary>
    void Refresh(int index)
    {
        _updating = true;
        // Label is the sheet name, with the page setup in brackets after it when one is set.
        _sheets.ItemsSource = _list.Sheets.Select(static s =>
            s.PageSetup.Length > 0 ? $"{s.SheetName}{Strings.LeftUnderPage}{s.PageSetup}{Strings.RightBracket}" : s.SheetName)
            .ToList();
        _sheets.SelectedIndex = _list.Sheets.Count == 0 ? -1 : Math.Clamp(index, 0, _list.Sheets.Count - 1);
        _multiPage.IsChecked = _list.MultiPage;
        _output.Text = _list.Output;
        _shownOutput = _list.Output;
        _updating = false;
        ShowSelection();
    }

    void ShowSelection()
    {
        // Ignores the SelectionChanged that Refresh triggers; Refresh calls this itself once the
        // items are in place.
        if (_updating) return;
        _updating = true;
        int index = _sheets.SelectedIndex;
        if (index < 0 || index >= _list.Sheets.Count)
        {
            _pageSetups.ItemsSource = null;
            _pageSetups.IsEnabled = false;
        }
        else
        {
            PublishEntry entry = _list.Sheets[index];
            // The first choice stands for an empty PageSetup, meaning the sheet keeps its own
            // setup.
            List<string> setups = [Strings.KeepCurrent, .. _context.SetupsOf(entry)];
            _pageSetups.ItemsSource = setups;
            // An empty or unknown PageSetup gives IndexOf -1, which Max turns into 0, the
            // keep-current choice.
            _pageSetups.SelectedIndex = Math.Max(0, setups.IndexOf(entry.PageSetup));
            _pageSetups.IsEnabled = true;
        }
        _updating = false;
        // With no valid selection, null clears the preview.
        ShowPaper(index >= 0 && index < _list.Sheets.Count ? _list.Sheets[index] : null);
    }

    public byte[]? PaperThumbnail => _paper.Png;

    public PaperPreviewInfo? PaperInfo => _paper.Info;

    void ShowPaper(PublishEntry? entry)
    {
        (PaperPreviewInfo Info, byte[] Png)? result = null;
        // A thumbnail is requested only when the context has a Sheet delegate and the entry is not
        // cached yet.
        if (entry is not null && _context.Sheet is { } thumbnail && !_thumbnails.TryGetValue(entry, out result))
        {
            result = thumbnail(entry);
            _thumbnails[entry] = result;
        }
        _paper.Info = result?.Info;
        _paper.Png = result?.Png;
        _paperInfo.Text = result?.Info.Text ?? string.Empty;
        _paperWarning.Text = result?.Info.Warning ?? string.Empty;
        // Only a null warning hides the line; an empty string still shows it.
        _paperWarning.IsVisible = result?.Info.Warning is not null;
    }

    void ApplyPageSetup()
    {
        int index = _sheets.SelectedIndex;
        if (_updating || index < 0 || index >= _list.Sheets.Count
            || _pageSetups.SelectedItem is not string setup)
            return;
        // Replaces the entry with a copy, since entries are rebuilt with `with`; the keep-current
        // choice is stored as an empty string. Refresh then updates the label and shows the
        // preview for the new entry.
        _list.Sheets[index] = _list.Sheets[index] with { PageSetup = setup == Strings.KeepCurrent ? string.Empty : setup };
        Refresh(index);
    }

    async Task AddSheetsAsync()
    {
        if (_context.AddSheets is not { } add)
            return;
        var sheets = await add();
        _list.Sheets.AddRange(sheets);
        // Selects the last sheet, which is the last one added when the delegate returned any.
        Refresh(_list.Sheets.Count - 1);
    }

    async Task BrowseAsync()
    {
        if (_context.BrowseOutput is { } browse)
        {
            // Passes the multi-page flag and current path to the picker. Only the box changes
            // here; PublishAsync later sees the text differ from _shownOutput and copies it into
            // the list.
            var path = await browse(_list.MultiPage, _list.Output);
            if (path is not null)
                _output.Text = path;
        }
    }

    async Task LoadAsync()
    {
        if (_context.LoadList is not { } load)
            return;
        var list = await load();
        if (list is null)
            return;
        // Replaces the contents of the same PublishList instance, so the object returned by List
        // stays current.
        _list.Sheets.Clear();
        _list.Sheets.AddRange(list.Sheets);
        _list.MultiPage = list.MultiPage;
        _list.Output = list.Output;
        Refresh(0);
    }

    async Task SaveAsync()
    {
        if (_context.SaveList is { } save)
            await save(_list);
    }

    async Task PreviewAsync()
    {
        // Previews nothing when the list is empty.
        if (_context.Preview is not { } preview || _list.Sheets.Count == 0)
            return;
        await preview(_list);
    }

    /// <summary>
    /// Builds a stretched button that runs the given action on click, enabled as requested.
    /// </summary>
    internal static Avalonia.Controls.Button SheetButton(string name, string text, Action click, bool enabled = true)
    {
        var button = new Avalonia.Controls.Button { Name = name, Content = text, HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = enabled };
        button.Click += (_, _) => click();
        return button;
    }

    void OnProgress(string line)
    {
        // Only lines with the file prefix advance the bar, capped at Maximum; every line goes to
        // the log.
        if (line.StartsWith(FreeThreadProgress.FileProgressPrefix, StringComparison.Ordinal))
            _progress.Value = Math.Min(_progress.Maximum, _progress.Value + 1);
        Append(line);
    }
}
