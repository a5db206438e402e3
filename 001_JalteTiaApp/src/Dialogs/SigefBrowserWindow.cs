/*
 * Shows the SIGEF site in an embedded webview, with a toolbar above it and a list of downloaded
 * parcel files below it, and hands chosen files to host callbacks in SigefBrowserActions. The
 * constructor builds every control and creates a SigefWebViewHost when a browser runtime is found;
 * otherwise it shows a message with a way to the system browser. Browser and page events flow
 * through UpdatePageState into UpdateButtons, and work that starts off the UI thread is posted to
 * the dispatcher. Downloads from the page import, the embedded browser or a watched folder all go
 * into the shared SigefDownloads store, and its Changed event rebuilds the list. System-browser
 * mode closes the embedded browser and watches the downloads folder for parcel files.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.App.Services.Sigef;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Geo.Sigef;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;

namespace JalteTia.App.Dialogs
{
  /// <summary>Hosts the SIGEF site in an embedded browser, next to the list of parcel files
  /// downloaded from it.</summary>
  public sealed partial class SigefBrowserWindow : UmbrellaWindow
  {
    public const string SessionSaved = "Sessão guardada neste computador";
    public const string SignIn = "Entre com a sua conta gov.br";
    public const string ArrivedQuestion = "Chegou um arquivo do SIGEF: levar para o desenho?";

    /// <summary>
    /// Host callbacks. ImportPage, TakeToDrawing and ImportMemorial disable their buttons when
    /// null, a null Ask falls back to UmbrellaMessage, and OpenOutside is invoked without a null
    /// check.
    /// </summary>
    private readonly SigefBrowserActions _actions;

    /// <summary>The window's webview control; null when the browser was not created.</summary>
    private readonly SigefWebViewHost _host;

    /// <summary>Hosts the browser, or the message shown in its place.</summary>
    private readonly ContentControl _browserSlot;

    /// <summary>The read-only address bar.</summary>
    private readonly TextBox _addressBox;

    /// <summary>The sign-in state shown in the toolbar.</summary>
    private readonly TextBlock _sessionText;

    /// <summary>
    /// Label inside the import button; DownloadPageAsync swaps it for a busy text and restores it
    /// in its finally block.
    /// </summary>
    private readonly TextBlock _importText;

    /// <summary>The open parcel's id, shown only when the open page is one.</summary>
    private readonly TextBlock _parcelText;

    /// <summary>The banner above the page that reports an import problem.</summary>
    private readonly TextBlock _pageBanner;
    /// <summary>
    /// Page set from outside through Page; while it is null, Page falls back to the embedded
    /// browser.
    /// </summary>
    private ISigefPage? _page;

    /// <summary>
    /// True only while DownloadPageAsync runs; it refuses a second download and keeps UpdateButtons
    /// from re-enabling the import button mid-run.
    /// </summary>
    private bool _importing;
    /// <summary>
    /// Multiple selection matters: selected rows narrow what TakeAsync sends and which memorial
    /// ImportMemorialAsync picks.
    /// </summary>
    private readonly ListBox _downloadList;
    private readonly TextBlock _downloadsEmpty;
    private readonly Button _takeButton;
    private readonly Border _arrivalBanner;
    private readonly TextBlock _arrivalText;
    /// <summary>
    /// Exists only in system-browser mode; StartWatchingDownloads replaces it, and it is disposed
    /// on close.
    /// </summary>
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// The last file read from the watched folder, which the arrival banner's button takes into the
    /// drawing.
    /// </summary>
    private SigefDownload? _arrival;
    /// <summary>
    /// Holds the result of the profile deletion in SignOutAsync, not merely that the user
    /// confirmed.
    /// </summary>
    private bool _signedOut;
    private readonly SigefSite _site;
    private bool _systemBrowserMode;
    /// <summary>
    /// Read when watching starts, so a new value only takes effect if it is set before
    /// UseSystemBrowser.
    /// </summary>
    private string _downloadsFolder;

    public const string ImportThisParcel = "Importar esta parcela";

    /// <summary>Below this client width the address bar gets a row of its own.</summary>
    public const double AddressOwnRowBelow = 1120d;

    public const string Importing = "Importando…";
    /// <summary>
    /// Remembered by Navigate so that Host_Ready can open it once the browser exists.
    /// </summary>
    private Uri? _startAddress;
    private TimeSpan _importTimeout;

    public const string NoRuntime = "O navegador do Windows que a janela usa não está instalado neste computador: abra o SIGEF no navegador do computador.";

    public const string NotOpened = "O navegador do Windows que a janela usa não abriu neste computador: abra o SIGEF no navegador do computador.";

    /// <summary>Builds the window without the embedded browser.</summary>
    public SigefBrowserWindow()
      : this(new SigefSite(), new SigefBrowserActions(), false)
    { }

    /// <summary>
    /// With createBrowser false, no webview is created and the slot shows the problem message
    /// instead; the rest of the window is built the same way.
    /// </summary>
    public SigefBrowserWindow(SigefSite site, SigefBrowserActions actions, bool createBrowser = true)
    {
      _actions = actions;
      _site = site;
      _browserSlot = new ContentControl
      {
        Name = "sigef-browser"
      };
      _addressBox = new TextBox
      {
        Name = "sigef-address",
        IsReadOnly = true,
        MinWidth = 200
      };
      _sessionText = new TextBlock
      {
        Name = "sigef-session",
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0)
      };
      _backButton = new Button
      {
        Name = "sigef-back",
        Content = cpk.iqh.CNh(),
        IsEnabled = false
      };
      _forwardButton = new Button
      {
        Name = "sigef-forward",
        Content = cpk.iqh.CQi(),
        IsEnabled = false
      };
      _reloadButton = new Button
      {
        Name = "sigef-reload",
        Content = cpk.iqh.aJl()
      };
      _homeButton = new Button
      {
        Name = "sigef-home",
        Content = cpk.iqh.CQK()
      };
      _signOutButton = new Button
      {
        Name = "sigef-sign-out",
        Content = cpk.iqh.CQL()
      };
      _importPageButton = new Button
      {
        Name = "sigef-import",
        IsEnabled = false
      };
      _importText = new TextBlock
      {
        Name = "sigef-page-title",
        Text = cpk.iqh.CQm(),
        VerticalAlignment = VerticalAlignment.Center
      };
      _parcelText = new TextBlock
      {
        Name = "sigef-page",
        IsVisible = false,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0, 0, 0),
        Classes = {
          "reference"
        }
      };
      _pageBanner = new TextBlock
      {
        Name = "sigef-blocked",
        IsVisible = false,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 6)
      };
      _downloadList = new ListBox
      {
        Name = "sigef-downloads",
        SelectionMode = SelectionMode.Multiple,
        MinHeight = 90,
        MaxHeight = 170
      };
      _downloadsEmpty = new TextBlock
      {
        Name = "sigef-downloads-empty",
        Classes = {
          "muted"
        },
        Text = cpk.iqh.CQP(),
        TextWrapping = TextWrapping.Wrap
      };
      _takeButton = new Button
      {
        Name = "sigef-take",
        Content = cpk.iqh.CQQ(),
        IsEnabled = false,
        MinWidth = 150
      };
      _memorialButton = new Button
      {
        Name = "sigef-memorial",
        Content = cpk.iqh.CQR(),
        IsVisible = false
      };
      _importFileButton = new Button
      {
        Name = "sigef-forget-all",
        Content = cpk.iqh.BmX()
      };
      _systemBrowserButton = new Button
      {
        Name = "sigef-system-browser",
        Content = cpk.iqh.CQs()
      };
      _arrivalBanner = new Border
      {
        Name = "sigef-watcher",
        IsVisible = false,
        Padding = new Thickness(8, 4),
        CornerRadius = new CornerRadius(3)
      };
      _arrivalText = new TextBlock
      {
        Name = "sigef-watcher-text",
        Text = cpk.iqh.CQU(),
        VerticalAlignment = VerticalAlignment.Center
      };
      // Both values are captured here but stay settable through DownloadsFolder and ImportTimeout
      // afterwards.
      _downloadsFolder = SigefBrowserProfile.DownloadsFolder();
      _importTimeout = SigefPageImporter.Timeout;
      Name = "sigef-browser";
      Title = cpk.iqh.CQV();
      HelpCommand = cpk.iqh.KB();
      Width = 1180d;
      Height = 820d;
      MinWidth = 940d;
      MinHeight = 520d;
      CanResize = true;
      CloseOnEscape = false;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      // Centres every button vertically so it lines up with the text blocks sharing its toolbar or
      // button row.
      foreach (Button button in new Button[]
      {
        _backButton, _forwardButton, _reloadButton, _homeButton, _signOutButton, _takeButton, _memorialButton, _importFileButton, _systemBrowserButton, _importPageButton
      })
        button.VerticalAlignment = VerticalAlignment.Center;
      // The import button shows an icon and _importText; keeping the label in a field lets the
      // busy text replace it without rebuilding the content.
      _importPageButton.Content = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children = {
          new JalteTia.App.Controls.Icon
          {
            Kind = cpk.iqh.BLQ(),
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
          },
          _importText
        }
      };
      // The tooltip also shows while the button is disabled, so it can explain why; UpdateButtons
      // swaps the tip once the page becomes importable.
      ToolTip.SetShowOnDisabled(_importPageButton, true);
      ToolTip.SetTip(_importPageButton, cpk.iqh.CQv());
      _importPageButton.Click += ImportPage_Click;
      // Binding to a resource observable keeps the colour in step when the resource changes, for
      // example on a theme switch.
      _pageBanner.Bind(TextBlock.ForegroundProperty, _pageBanner.GetResourceObservable(cpk.iqh.RG()));
      ToolTip.SetTip(_homeButton, cpk.iqh.CQW());
      ToolTip.SetTip(_signOutButton, cpk.iqh.CQw());
      ToolTip.SetTip(_systemBrowserButton, cpk.iqh.CQX());
      ToolTip.SetTip(_takeButton, cpk.iqh.CQx());
      _backButton.Click += Back_Click;
      _forwardButton.Click += Forward_Click;
      _reloadButton.Click += Reload_Click;
      _homeButton.Click += Home_Click;
      _signOutButton.Click += SignOut_Click;
      _takeButton.Click += Take_Click;
      _memorialButton.Click += Memorial_Click;
      _importFileButton.Click += ImportFile_Click;
      _systemBrowserButton.Click += SystemBrowser_Click;
      _downloadList.SelectionChanged += Selection_Changed;
      _addressBox.Bind(TemplatedControl.BackgroundProperty, _addressBox.GetResourceObservable(cpk.iqh.aKE()));
      _sessionText.Text = cpk.iqh.CQY();
      // The host raises Ready once its browser exists and Failed when it cannot embed one; both
      // handlers are attached before the host is placed in the slot.
      if (createBrowser && SigefBrowser.RuntimeVersion() != null)
      {
        _host = new SigefWebViewHost(site);
        _host.Ready += Host_Ready;
        _host.Failed += EmbedFailed;
        _browserSlot.Content = _host;
      }
      else
        ShowProblem(createBrowser ? cpk.iqh.CQZ() : cpk.iqh.CQy());
      // Two rows: AdoptAddressRow places the address box in row 0 between navigation and session,
      // or alone in row 1 across all columns.
      Grid toolbar = new Grid
      {
        Name = "sigef-toolbar",
        ColumnDefinitions = new ColumnDefinitions(cpk.iqh.aoj()),
        RowDefinitions = new RowDefinitions("Auto,Auto"),
        Margin = new Thickness(0, 0, 0, 6)
      };
      StackPanel navigation = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        Children = {
          _backButton,
          _forwardButton,
          _reloadButton,
          _homeButton,
          _importPageButton,
          _parcelText
        }
      };
      StackPanel session = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        HorizontalAlignment = HorizontalAlignment.Right,
        Children = {
          _sessionText,
          _signOutButton
        }
      };
      Grid.SetColumn(navigation, 0);
      Grid.SetColumn(session, 2);
      _addressBox.VerticalAlignment = VerticalAlignment.Center;
      toolbar.Children.Add(navigation);
      toolbar.Children.Add(session);
      toolbar.Children.Add(_addressBox);
      // Starts from the requested width of 1180, which is not below 1120, so the address box
      // begins in the first row; later ClientSize changes move it.
      AdoptAddressRow(Width);
      PropertyChanged += Window_PropertyChanged;
      // The banner's two buttons: one only hides it, the other takes the arrived file through
      // TakeArrivalAsync.
      Button dismissButton = new Button
      {
        Name = "sigef-banner-open",
        Content = cpk.iqh.Cqa(),
        VerticalAlignment = VerticalAlignment.Center
      };
      Button takeArrivalButton = new Button
      {
        Name = "sigef-banner-advanced",
        Content = cpk.iqh.Cqb(),
        VerticalAlignment = VerticalAlignment.Center
      };
      dismissButton.Click += Complete_Click;
      takeArrivalButton.Click += SendAdvanced_Click;
      _arrivalBanner.Child = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children = {
          _arrivalText,
          takeArrivalButton,
          dismissButton
        }
      };
      _arrivalBanner.Bind(Border.BackgroundProperty, _arrivalBanner.GetResourceObservable(cpk.iqh.bSy()));
      TextBlock downloadsHeading = new TextBlock
      {
        Text = cpk.iqh.CqC(),
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 8, 0, 4)
      };
      // The list and the empty-state text overlap in one panel; FillDownloadList makes exactly one
      // of them visible.
      Panel downloadsPanel = new Panel
      {
        Children = {
          _downloadList,
          _downloadsEmpty
        }
      };
      DockPanel downloadButtons = new DockPanel
      {
        LastChildFill = false,
        Margin = new Thickness(0, 6, 0, 0)
      };
      StackPanel leftButtons = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children = {
          _importFileButton,
          _systemBrowserButton,
          _memorialButton
        }
      };
      DockPanel.SetDock(leftButtons, Dock.Left);
      DockPanel.SetDock(_takeButton, Dock.Right);
      downloadButtons.Children.Add(leftButtons);
      downloadButtons.Children.Add(_takeButton);
      StackPanel downloadsArea = new StackPanel
      {
        Children = {
          _arrivalBanner,
          downloadsHeading,
          downloadsPanel,
          downloadButtons
        }
      };
      // Toolbar and banner dock at the top and downloads at the bottom; the browser frame is added
      // last, so it fills the remaining space.
      DockPanel root = new DockPanel
      {
        Margin = new Thickness(10)
      };
      DockPanel.SetDock(toolbar, Dock.Top);
      DockPanel.SetDock(_pageBanner, Dock.Top);
      DockPanel.SetDock(downloadsArea, Dock.Bottom);
      root.Children.Add(toolbar);
      root.Children.Add(_pageBanner);
      root.Children.Add(downloadsArea);
      Border frame = new Border
      {
        BorderThickness = new Thickness(1),
        Child = _browserSlot
      };
      frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable(cpk.iqh.rD()));
      root.Children.Add(frame);
      Content = root;
      // SigefDownloads.Changed is a static event, so the window must unsubscribe in Window_Closed
      // or it would go on reacting after closing.
      SigefDownloads.Changed += Dispatch;
      Closed += Window_Closed;
      Closing += Window_Closing;
      // Filled once here so that downloads already in the store appear before any Changed event.
      FillDownloadList();
    }

    /// <summary>The site that owns the profile, the session and the addresses.</summary>
    public SigefSite Site => _site;

    /// <summary>The hosted browser; null when the window was built without one.</summary>
    public SigefBrowser? Browser => _host?.Browser;

    /// <summary>True once the user was sent to the operating system's browser.</summary>
    public bool SystemBrowserMode
    {
      get
      {
        return _systemBrowserMode;
      }
      private set
      {
        _systemBrowserMode = value;
      }
    }

    /// <summary>The folder watched for downloads in system-browser mode.</summary>
    public string DownloadsFolder
    {
      get
      {
        return _downloadsFolder;
      }
      set
      {
        _downloadsFolder = value;
      }
    }

    /// <summary>The rows of the download list.</summary>
    public IReadOnlyList<SigefDownloadRow> Rows
    {
      get
      {
        // Returns a copy of the rows last set by FillDownloadList, and an empty array before the
        // first fill.
        if (_downloadList.ItemsSource is not IEnumerable<SigefDownloadRow> rows)
          return Array.Empty<SigefDownloadRow>();
        return [.. rows];
      }
    }

    /// <summary>
    /// The setter moves the StateChanged subscription from the old page to the new one and then
    /// refreshes, so only one page drives the toolbar.
    /// </summary>
    internal ISigefPage? Page
    {
      get
      {
        return _page ?? Browser;
      }
      set
      {
        ISigefPage? sigefPage = _page;
        if (sigefPage != null)
          sigefPage.StateChanged -= UpdatePageState;
        _page = value;
        if (value != null)
          value.StateChanged += UpdatePageState;
        UpdatePageState();
      }
    }

    /// <summary>The importer's reading of the open page.</summary>
    public SigefPageState PageState
    {
      get
      {
        // In system-browser mode the importer is given no page, so it reports state without
        // reading the hidden webview.
        return SigefPageImporter.State(SystemBrowserMode ? null : Page, Site);
      }
    }

    /// <summary>The page banner's text, empty while the banner is hidden.</summary>
    public string PageMessage
    {
      get
      {
        return _pageBanner.IsVisible ? _pageBanner.Text ?? string.Empty : string.Empty;
      }
    }

    /// <summary>
    /// Runs once the webview exists. It wires state, outside-link and download events, then opens
    /// the address saved by an earlier Navigate, or the site's home when there is none.
    /// </summary>
    private void Host_Ready(SigefBrowser browser)
    {
      browser.StateChanged += UpdatePageState;
      browser.OpenOutside = _actions.OpenOutside;
      browser.Downloaded += DownloadReady;
      Uri? startAddress = StartAddress;
      if (startAddress != null)
        browser.Navigate(startAddress);
      else
        browser.Home();
      UpdatePageState();
    }

    /// <summary>The page the window opens to, when the caller asked for one.</summary>
    public Uri? StartAddress
    {
      get
      {
        return _startAddress;
      }
      private set
      {
        _startAddress = value;
      }
    }

    /// <summary>Opens `page` in the window's browser, but only if it is on SIGEF.</summary>
    public void Navigate(Uri page)
    {
      // Addresses outside the site are ignored. Before the browser is ready, the address is only
      // shown and saved for Host_Ready.
      if (!Site.IsInside(page))
        return;
      StartAddress = page;
      SigefBrowser? sigefBrowser = Browser;
      if (sigefBrowser != null)
        sigefBrowser.Navigate(page);
      else
        _addressBox.Text = page.AbsoluteUri;
    }

    /// <summary>Address, session, and whether "Import this parcel" can do anything.</summary>
    private void UpdatePageState()
    {
      // Page and browser events may arrive off the UI thread, so the method posts itself back and
      // returns, which keeps every control update on the UI thread.
      if (!Dispatcher.UIThread.CheckAccess())
      {
        Dispatcher.UIThread.Post(UpdatePageState);
        return;
      }
      SigefBrowser? sigefBrowser = Browser;
      if (sigefBrowser != null)
      {
        _addressBox.Text = sigefBrowser.Source?.AbsoluteUri ?? string.Empty;
        _backButton.IsEnabled = sigefBrowser.CanGoBack;
        _forwardButton.IsEnabled = sigefBrowser.CanGoForward;
        // Reports signed in only when the browser has a session and is not on the login page.
        _sessionText.Text = sigefBrowser.SignedIn && !sigefBrowser.OnLogin ? cpk.iqh.Cqc() : cpk.iqh.CQY();
      }
      else
      {
        // Without a browser, the address and session come from the page set through Page, and
        // back/forward are left as they are.
        ISigefPage? sigefPage = _page;
        if (sigefPage != null)
        {
          _addressBox.Text = sigefPage.Source?.AbsoluteUri ?? string.Empty;
          _sessionText.Text = sigefPage.SignedIn ? cpk.iqh.Cqc() : cpk.iqh.CQY();
        }
      }
      UpdateButtons();
    }

    /// <summary>
    /// An import is possible only on a loaded parcel page. The id is formatted "N", which gives 32
    /// hex digits with no hyphens; the label shows the first 8 followed by an ellipsis, and the
    /// tooltip shows the full id.
    /// </summary>
    private void UpdateButtons()
    {
      ISigefPage? sigefPage = SystemBrowserMode ? null : Page;
      bool flag = sigefPage != null && Site.TryParcelPage(sigefPage.Source, out Guid _) && sigefPage.Loaded;
      string text = flag && Site.TryParcelPage(sigefPage!.Source, out Guid parcelId) ? parcelId.ToString("N") : string.Empty;
      _parcelText.IsVisible = flag;
      _parcelText.Text = flag ? string.Concat(text.Substring(0, 8), "…") : string.Empty;
      ToolTip.SetTip(_parcelText, flag ? string.Concat(cpk.iqh.CqD(), text) : null);
      // During an import the parcel label still follows the page, but the import button and its
      // tooltip are left to DownloadPageAsync's finally block.
      if (_importing)
        return;
      _importPageButton.IsEnabled = flag && _actions.ImportPage != null;
      ToolTip.SetTip(_importPageButton, !flag ? cpk.iqh.CQv() : cpk.iqh.Cqd());
    }

    /// <summary>
    /// An empty reason hides the banner, so the same call both clears and shows it.
    /// </summary>
    private void ShowPageMessage(string reason)
    {
      _pageBanner.Text = reason;
      _pageBanner.IsVisible = reason.Length > 0;
    }

    /// <summary>Downloads the parcel the open page shows into the profile's download folder
    /// and adds it to the download list.</summary>
    public async Task<SigefPageDownload> DownloadPageAsync()
    {
      // Busy or pageless calls return a failed result instead of throwing, so callers always check
      // Ok.
      if (_importing)
        return new SigefPageDownload((SigefParcelFile?)null, cpk.iqh.cNd(), false);
      ISigefPage? sigefPage = SystemBrowserMode ? null : Page;
      if (sigefPage == null)
        return new SigefPageDownload((SigefParcelFile?)null, cpk.iqh.bay(), false);
      // Busy state is set before the try, so the finally block restores the flag, label, cursor
      // and buttons even on an exception or a timeout.
      _importing = true;
      _importPageButton.IsEnabled = false;
      _importText.Text = cpk.iqh.cNE();
      Cursor? previousCursor = Cursor;
      Cursor = new Cursor(StandardCursorType.Wait);
      ShowPageMessage(string.Empty);
      SigefPageDownload result;
      try
      {
        Task<SigefPageDownload> run = SigefPageImporter.RunAsync(sigefPage, Site, DownloadFolder, AppLog.Info);
        // The import races a delay. On timeout the import task is not cancelled; its result is
        // ignored and a failed result is returned instead.
        if (await Task.WhenAny(run, Task.Delay(ImportTimeout)) == run)
          result = await run;
        else
          result = new SigefPageDownload((SigefParcelFile?)null, cpk.iqh.cNe(), false);
      }
      finally
      {
        _importing = false;
        _importText.Text = cpk.iqh.CQm();
        Cursor = previousCursor;
        UpdateButtons();
      }
      // A successful file goes into the shared store, and the list refreshes through Changed; a
      // failure shows its problem in the page banner.
      if (result.Ok)
        SigefDownloads.Add(result.File, SigefDownloadSource.Browser);
      else
        ShowPageMessage(result.Problem);
      return result;
    }

    /// <summary>Where the page import downloads to.</summary>
    public string DownloadFolder
    {
      get
      {
        return Path.Combine(Site.ProfileFolder, cpk.iqh.baw());
      }
    }

    /// <summary>How long an import may wait before it reports a problem instead of hanging.</summary>
    internal TimeSpan ImportTimeout
    {
      get
      {
        return _importTimeout;
      }
      set
      {
        _importTimeout = value;
      }
    }

    /// <summary>Downloads the open parcel, then runs the host's import action on it.</summary>
    public async Task ImportPageAsync()
    {
      // Quietly does nothing while busy or when the host gave no ImportPage callback; the callback
      // runs only after a successful download.
      if (_importing)
        return;
      Func<SigefParcelFile, Task>? importPage = _actions.ImportPage;
      if (importPage == null)
        return;
      SigefPageDownload result = await DownloadPageAsync();
      if (result.Ok)
        await importPage(result.File);
    }

    /// <summary>Replaces the page with a message and a way to the system browser.</summary>
    private void ShowProblem(string reason)
    {
      // Replaces whatever the slot held and disables navigation, since there is no page left to
      // drive.
      Button openOutside = new Button
      {
        Name = "sigef-open-outside",
        Content = cpk.iqh.CQs(),
        HorizontalAlignment = HorizontalAlignment.Center
      };
      openOutside.Click += OpenOutside_Click;
      _browserSlot.Content = new StackPanel
      {
        Name = "sigef-problem",
        VerticalAlignment = VerticalAlignment.Center,
        Spacing = 10,
        Children = {
          new TextBlock
          {
            Name = "sigef-problem-text",
            Text = reason,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
          },
          openOutside
        }
      };
      foreach (Button button in new Button[]
      {
        _backButton, _forwardButton, _reloadButton, _homeButton
      })
        button.IsEnabled = false;
    }

    /// <summary>The browser could not be embedded.</summary>
    private void EmbedFailed(string reason)
    {
      // Failed may be raised off the UI thread. A reason equal to one known value maps to the same
      // message as a missing runtime, and any other reason maps to a second message.
      Dispatcher.UIThread.Post(() => ShowProblem(reason == cpk.iqh.CZU() ? cpk.iqh.CQZ() : cpk.iqh.cNc()));
    }

    /// <summary>Opens SIGEF in the system browser and empties the window around it.</summary>
    public void UseSystemBrowser()
    {
      // The site opens outside on every call, but the switch below happens only the first time.
      _actions.OpenOutside.Invoke(Site.Home);
      if (SystemBrowserMode)
        return;
      SystemBrowserMode = true;
      // Closing is started but not awaited, so the window goes on while the webview shuts down.
      _host?.CloseBrowserAsync(false);
      ContentControl slot = _browserSlot;
      TextBlock textBlock = new TextBlock();
      textBlock.Name = "portal-choice";
      textBlock.Text = cpk.iqh.CqG();
      textBlock.TextWrapping = TextWrapping.Wrap;
      textBlock.VerticalAlignment = VerticalAlignment.Center;
      textBlock.HorizontalAlignment = HorizontalAlignment.Center;
      textBlock.MaxWidth = 560;
      slot.Content = textBlock;
      _sessionText.Text = cpk.iqh.Cqg();
      foreach (Button button in new Button[]
      {
        _backButton, _forwardButton, _reloadButton, _homeButton
      })
        button.IsEnabled = false;
      StartWatchingDownloads();
    }

    /// <summary>Watches the download folder for parcel files.</summary>
    private void StartWatchingDownloads()
    {
      // Any previous watcher is disposed first, so a repeated call never leaves two watchers
      // raising events.
      StopWatchingDownloads();
      try
      {
        // Creating the folder first lets the watcher start on a fresh profile; IO, access and
        // argument errors are logged, and the window then runs without watching.
        Directory.CreateDirectory(DownloadsFolder);
        _watcher = new FileSystemWatcher(DownloadsFolder)
        {
          IncludeSubdirectories = false,
          EnableRaisingEvents = true
        };
        // Renames are handled too, so a file that gets its final name by renaming is still
        // noticed.
        _watcher.Created += Watcher_Created;
        _watcher.Renamed += Watcher_Renamed;
      }
      catch (Exception value) when (value is IOException or UnauthorizedAccessException or ArgumentException)
      {
        AppLog.Warn(cpk.iqh.CqH() + value.Message);
      }
    }

    private void StopWatchingDownloads()
    {
      _watcher?.Dispose();
      _watcher = null;
    }

    /// <summary>A file appeared in the watched folder; parcel files are read in the background.</summary>
    private void Arrived(string path)
    {
      // Watcher events come from a background thread; only parcel extensions are read, and the
      // read runs guarded in the background.
      if (!SigefParcelFiles.IsParcelExtension(path))
        return;
      BackgroundWork.GuardAsync(cpk.iqh.aPs(), () => ReadArrivalAsync(path));
    }

    /// <summary>Retries the read while the browser is still writing the file.</summary>
    private async Task ReadArrivalAsync(string path)
    {
      SigefParcelFile? info = null;
      // Up to 20 reads: the first after 150 ms, then every 300 ms, so a file unreadable throughout
      // is given up after 150 + 19 × 300 = 5850 ms. Only a problem starting with one prefix counts
      // as not ready yet; any other result ends the loop.
      for (int attempt = 0; attempt < 20 && info == null; attempt++)
      {
        await Task.Delay(attempt == 0 ? 150 : 300).ConfigureAwait(false);
        SigefParcelFile sigefParcelFile = SigefParcelFiles.Read(path);
        info = sigefParcelFile.Problem.StartsWith(cpk.iqh.cpH(), StringComparison.Ordinal) ? null : sigefParcelFile;
      }
      // A file is dropped if it never became readable, or if neither its name looks like a SIGEF
      // file nor its content was recognized.
      if (info == null || !SigefParcelFiles.LooksLikeSigefName(path) && !info.Recognized)
        return;
      SigefDownload download = SigefDownloads.Add(info, SigefDownloadSource.DownloadsFolder);
      // ConfigureAwait(false) leaves this code off the UI thread, so the banner update is posted.
      Dispatcher.UIThread.Post(() => ShowArrival(download, info));
    }

    /// <summary>
    /// _arrival is set even for unrecognized files, but the banner only appears for recognized
    /// ones.
    /// </summary>
    private void ShowArrival(SigefDownload download, SigefParcelFile info)
    {
      _arrival = download;
      _arrivalText.Text = cpk.iqh.cND() + info.FileName + cpk.iqh.lH();
      _arrivalBanner.IsVisible = info.Recognized;
    }

    /// <summary>Takes the file that just arrived into the drawing.</summary>
    private async Task TakeArrivalAsync()
    {
      // The banner hides before the checks, so the click always dismisses it. A null key set sends
      // the whole file with no parcel filter.
      _arrivalBanner.IsVisible = false;
      SigefDownload? arrival = _arrival;
      if (arrival == null)
        return;
      SigefParcelFile? file = arrival.File;
      if (file == null || !file.Recognized)
        return;
      var takeToDrawing = _actions.TakeToDrawing;
      if (takeToDrawing == null)
        return;
      await takeToDrawing([arrival.File], null);
    }

    /// <summary>
    /// Non-parcel downloads are listed with a problem text instead of being parsed.
    /// </summary>
    private void AddBrowserDownload(SigefBrowserDownload download)
    {
      SigefParcelFile file;
      if (!download.Parcel)
      {
        file = new SigefParcelFile
        {
          FileName = Path.GetFileName(download.Path),
          Path = download.Path,
          Problem = cpk.iqh.Cqh()
        };
      }
      else
        file = SigefParcelFiles.Read(download.Path);
      SigefDownloads.Add(file, SigefDownloadSource.Browser);
    }

    /// <summary>
    /// Changed can fire on any thread, so the rebuild is posted to the UI thread.
    /// </summary>
    private void Dispatch()
    {
      Dispatcher.UIThread.Post(FillDownloadList);
    }

    /// <summary>
    /// Memorials and unrecognized files get one row numbered -1; a recognized file gets one row per
    /// parcel, so a file with three parcels yields rows 0, 1 and 2.
    /// </summary>
    private void FillDownloadList()
    {
      List<SigefDownloadRow> list = new List<SigefDownloadRow>();
      foreach (SigefDownload sigefDownload in SigefDownloads.All)
      {
        if (sigefDownload.IsMemorial || !sigefDownload.File.Recognized)
          list.Add(new SigefDownloadRow(sigefDownload, -1));
        else
          list.AddRange(sigefDownload.File.Parcels.Select((SigefParcel _, int number) => new SigefDownloadRow(sigefDownload, number)));
      }
      _downloadList.ItemsSource = list;
      _downloadList.ItemTemplate = new FuncDataTemplate<SigefDownloadRow>(BuildRow, false);
      _downloadsEmpty.IsVisible = list.Count == 0;
      _downloadList.IsVisible = list.Count > 0;
      UpdateDownloadButtons();
    }

    /// <summary>
    /// Unread rows get a name and a resource-bound colour; the tooltip repeats the text because
    /// long rows are trimmed.
    /// </summary>
    private static Control BuildRow(SigefDownloadRow? row, INameScope _)
    {
      TextBlock textBlock = new TextBlock
      {
        Text = row?.Text ?? string.Empty,
        TextTrimming = TextTrimming.CharacterEllipsis
      };
      if (row != null && row.IsUnread)
      {
        textBlock.Name = "sigef-row-unread";
        textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable(cpk.iqh.rf()));
      }
      ToolTip.SetTip(textBlock, row?.Text);
      return textBlock;
    }

    /// <summary>
    /// Take needs at least one row with a key. The memorial button shows when any memorial is
    /// listed, and is enabled for a selected memorial or when exactly one exists; two memorials
    /// with none selected leave it disabled.
    /// </summary>
    private void UpdateDownloadButtons()
    {
      IReadOnlyList<SigefDownloadRow> rows = Rows;
      IList? selectedItems = _downloadList.SelectedItems;
      List<SigefDownloadRow> selected = selectedItems?.OfType<SigefDownloadRow>().ToList() ?? new List<SigefDownloadRow>();
      _takeButton.IsEnabled = rows.Any(row => row.Key.Length > 0) && _actions.TakeToDrawing != null;
      _memorialButton.IsVisible = rows.Any(row => row.IsMemorial);
      _memorialButton.IsEnabled = _actions.ImportMemorial != null && (selected.Any(row => row.IsMemorial) || rows.Count(row => row.IsMemorial) == 1);
    }

    /// <summary>Takes the listed parcel files into the drawing, limited to the selected rows when there are any.</summary>
    public async Task TakeAsync()
    {
      // Files come from all keyed rows, with duplicates removed. Selected keys, when any, narrow
      // the parcels taken: one selected row of a three-parcel file sends that file with a single
      // key.
      var takeToDrawing = _actions.TakeToDrawing;
      if (takeToDrawing == null)
        return;
      List<SigefDownloadRow> rows = Rows.Where(row => row.Key.Length > 0).ToList();
      IList? selectedItems = _downloadList.SelectedItems;
      List<SigefDownloadRow> selected = selectedItems?.OfType<SigefDownloadRow>().Where(row => row.Key.Length > 0).ToList() ?? new List<SigefDownloadRow>();
      List<SigefParcelFile> files = rows.Select(row => row.Download.File).Distinct().ToList();
      IReadOnlySet<string>? keys = selected.Count > 0 ? selected.Select(row => row.Key).ToHashSet(StringComparer.Ordinal) : null;
      if (files.Count > 0)
        await takeToDrawing(files, keys);
    }

    private async Task ImportMemorialAsync()
    {
      IList? selectedItems = _downloadList.SelectedItems;
      // The first selected memorial wins; with none selected, the last memorial in the list is
      // used.
      SigefDownloadRow? row = selectedItems?.OfType<SigefDownloadRow>().FirstOrDefault(item => item.IsMemorial) ?? Rows.LastOrDefault(item => item.IsMemorial);
      if (row == null)
        return;
      Func<string, Task>? importMemorial = _actions.ImportMemorial;
      if (importMemorial == null)
        return;
      await importMemorial(row.Download.File.Path);
    }

    /// <summary>Asks, then closes the browser and deletes its profile.</summary>
    public async Task SignOutAsync()
    {
      // Only the choice whose id matches the first button's id goes on; any other answer,
      // including closing the dialog, leaves the session untouched.
      MessageRequest messageRequest = new MessageRequest
      {
        Title = cpk.iqh.CQV(),
        Heading = cpk.iqh.cNF(),
        Text = cpk.iqh.cNf(),
        Icon = MessageIcon.Question,
        Choices = [
          new MessageChoice(cpk.iqh.cjx(), cpk.iqh.cNG(), true, false),
          new MessageChoice(cpk.iqh.aaG(), cpk.iqh.qM(), false, true)
        ]
      };
      Func<MessageRequest, Task<string>>? ask = _actions.Ask;
      string choice = ask != null ? await ask(messageRequest) : await UmbrellaMessage.ShowAsync(this, messageRequest, null, null);
      if (choice != cpk.iqh.cjx())
        return;
      // The browser is closed before its profile folder is deleted.
      if (_host != null)
        await _host.CloseBrowserAsync(true);
      bool deleted = await SigefBrowserProfile.DeleteAsync(Site.ProfileFolder);
      _signedOut = deleted;
      // The session text reports whether the deletion worked; the webview is recreated only when
      // the window still embeds it.
      _sessionText.Text = deleted ? cpk.iqh.CQY() : cpk.iqh.cNg();
      if (!SystemBrowserMode)
        _host?.Recreate();
    }

    /// <summary>True once signed out.</summary>
    public bool SignedOut
    {
      get
      {
        return _signedOut;
      }
    }

    /// <summary>
    /// Every async click goes through BackgroundWork.GuardAsync with the same label, so failures
    /// are handled in one place.
    /// </summary>
    private void ImportPage_Click(object? sender, RoutedEventArgs e)
    {
      BackgroundWork.GuardAsync(cpk.iqh.aPs(), ImportPageAsync);
    }

    private void Back_Click(object? sender, RoutedEventArgs e)
    {
      Browser?.Back();
    }

    private void Forward_Click(object? sender, RoutedEventArgs e)
    {
      Browser?.Forward();
    }

    private void Reload_Click(object? sender, RoutedEventArgs e)
    {
      Browser?.Reload();
    }

    private void Home_Click(object? sender, RoutedEventArgs e)
    {
      Browser?.Home();
    }

    private void SignOut_Click(object? sender, RoutedEventArgs e)
    {
      BackgroundWork.GuardAsync(cpk.iqh.aPs(), SignOutAsync);
    }

    private void Take_Click(object? sender, RoutedEventArgs e)
    {
      BackgroundWork.GuardAsync(cpk.iqh.aPs(), TakeAsync);
    }

    private void Memorial_Click(object? sender, RoutedEventArgs e)
    {
      BackgroundWork.GuardAsync(cpk.iqh.aPs(), ImportMemorialAsync);
    }

    private void ImportFile_Click(object? sender, RoutedEventArgs e)
    {
      BackgroundWork.GuardAsync(cpk.iqh.aPs(), ImportFileAsync);
    }

    private Task ImportFileAsync()
    {
      return _actions.ImportFile?.Invoke() ?? Task.CompletedTask;
    }

    private void SystemBrowser_Click(object? sender, RoutedEventArgs e)
    {
      UseSystemBrowser();
    }

    private void Selection_Changed(object? sender, SelectionChangedEventArgs e)
    {
      UpdateDownloadButtons();
    }

    /// <summary>
    /// A width of 0 (not measured yet) keeps the first row. At 1000 the box moves to row 1 across
    /// three columns; at 1200 it stays in row 0, column 1.
    /// </summary>
    private void AdoptAddressRow(double width)
    {
      bool flag = width > 0d && width < AddressOwnRowBelow;
      Grid.SetRow(_addressBox, flag ? 1 : 0);
      Grid.SetColumn(_addressBox, !flag ? 1 : 0);
      Grid.SetColumnSpan(_addressBox, flag ? 3 : 1);
      _addressBox.Margin = flag ? new Thickness(0, 6, 0, 0) : new Thickness(8, 0, 0, 0);
    }

    private void Window_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
      // Only client-size changes relayout the toolbar; other property changes are ignored.
      if (e.Property == TopLevel.ClientSizeProperty)
      {
        AdoptAddressRow(ClientSize.Width);
      }
    }

    private void Complete_Click(object? sender, RoutedEventArgs e)
    {
      _arrivalBanner.IsVisible = false;
    }

    private void SendAdvanced_Click(object? sender, RoutedEventArgs e)
    {
      BackgroundWork.GuardAsync(cpk.iqh.aPs(), TakeArrivalAsync);
    }

    /// <summary>
    /// Undoes the static subscription and stops the watcher, neither of which ends with the window
    /// by itself.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
      SigefDownloads.Changed -= Dispatch;
      StopWatchingDownloads();
    }

    /// <summary>
    /// Browser shutdown starts while the window closes and is not awaited.
    /// </summary>
    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
      _host?.CloseBrowserAsync(false);
    }

    /// <summary>
    /// The browser reports downloads off the UI thread, so adding to the store is posted.
    /// </summary>
    private void DownloadReady(SigefBrowserDownload download)
    {
      Dispatcher.UIThread.Post(() => AddBrowserDownload(download));
    }

    private void OpenOutside_Click(object? sender, RoutedEventArgs e)
    {
      UseSystemBrowser();
    }

    /// <summary>
    /// Created and Renamed both feed Arrived, which filters by extension.
    /// </summary>
    private void Watcher_Created(object? sender, FileSystemEventArgs e)
    {
      Arrived(e.FullPath);
    }

    private void Watcher_Renamed(object? sender, RenamedEventArgs e)
    {
      Arrived(e.FullPath);
    }
  }
}
