using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo;
using JalteTia.IO;
using JalteTia.Rendering.Settings;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost {
  /// <summary>
  /// Runs <paramref name="body"/> inside one transaction on the open drawing, commits it when the
  /// body changed something and writes the body's messages to the command line.
  /// </summary>
  private (int, List<string>) RunInTransaction(Func<EditorSession, Transaction, (int, List<string>)> body) {
    Document document = _document;
    EditorSession editor = document != null ? _editor : null;
    if (document == null || editor == null) {
      return (0, ["No drawing is open."]);
    }
    // Starting a transaction while a command holds the drawing would interleave two edits.
    if (_processor.IsCommandActive) {
      WriteLine("Finish the current command first.");
      return (0, ["Finish the current command first."]);
    }
    (int, List<string>) result;
    using (Transaction transaction = document.StartTransaction("Edit")) {
      result = body(editor, transaction);
      // Nothing is committed when the body reports zero changes; disposing the transaction without
      // Commit leaves the drawing untouched, and the views below are reloaded only after a commit.
      if (result.Item1 > 0) {
        // Stamps are refreshed inside the same transaction so they land in the one commit with the
        // edit.
        GeoSheet.RefreshStamps(editor, transaction);
        transaction.Commit();
      }
    }
    foreach (string line in result.Item2) {
      WriteLine(line);
    }
    if (result.Item1 > 0) {
      _geoPanel?.Reload();
      _pointsPanel?.Reload();
    }
    return result;
  }

  /// <summary>The features some failure turned off — for the status tooltip and the one-time notice.</summary>
  public IReadOnlyList<string> DisabledServices => _disabledServices;

  /// <summary>Whether startup may offer to restore a leftover recovery folder.</summary>
  public static bool OfferRecoveryOnStart {
    get => _offerRecoveryOnStart;
    set => _offerRecoveryOnStart = value;
  }

  /// <summary>Asks where a recovered file is to be saved.</summary>
  public Func<RecoveryItem, Task<string>> PickRecoverySavePath {
    get => _pickRecoverySavePath;
    set => _pickRecoverySavePath = value;
  }

  internal bool IsAutoSaveTimerRunning => _autoSaveTimer.IsEnabled;

  /// <summary>The recovery dialog on screen, or <c>null</c>.</summary>
  public RecoveryWindow RecoveryDialog {
    get => _recoveryDialog;
    private set => _recoveryDialog = value;
  }

  /// <summary>Wire the crash and recovery paths into the running window.</summary>
  private void InitializeCrashGuard() {
    PickRecoverySavePath = AskRecoverySavePathAsync;
    CrashGuard.Context = CaptureCrashContext;
    CrashGuard.SaveRecovery = SaveRecoveryFiles;
    CrashGuard.ShowDialog = ShowCrashDialog;
    CrashGuard.InstallDispatcherHandler();
    _backgroundFailedHandler = BackgroundWorkFailed;
    BackgroundWork.Failed += _backgroundFailedHandler;
    Closed += DetachCrashGuard;
  }

  /// <summary>The crash dialog currently on screen, or <c>null</c>.</summary>
  public CrashDialog CrashDialogOpen {
    get => _crashDialogOpen;
    private set => _crashDialogOpen = value;
  }

  /// <summary>Show the crash dialog once the window is on screen, so it centers over it.</summary>
  private void ShowCrashDialog(CrashReport report) {
    if (CrashDialogOpen != null || !IsVisible) {
      return;
    }
    CrashDialog dialog = new(report, false);
    CrashDialogOpen = dialog;
    dialog.Closed += OnCrashDialogClosed;
    dialog.ShowDialog(this);
  }

  /// <summary>Under the status bar, once per service until a fix or restart.</summary>
  private void BackgroundWorkFailed(string service, Exception exception) {
    if (service == "Assistant") {
      // The assistant's services write into its data folder; point them somewhere writable.
      ApplyAssistantEnvironment(AssistantEnvironment.Current);
      RefreshAssistantStatus();
    } else if (service == "Map") {
      // The map is a convenience next to the feature that matters; turn it off rather than log each try.
      if (GeoMapMode != MapKind.None) {
        SetGeoMapMode(MapKind.None);
      }
    } else if (service == "Auto-save") {
      _autoSaveTimer.Stop();
    }
    // Each service is listed once, so a repeated failure only refreshes the text and tooltip.
    if (!_disabledServices.Contains(service)) {
      _disabledServices.Add(service);
    }

    // One failure names the service; two or more show a count, such as "2 features unavailable".
    Gad.Text = "⚠ " + (_disabledServices.Count != 1
        ? $"{_disabledServices.Count} features unavailable"
        : service + " unavailable");
    Gad.IsVisible = true;
    ToolTip.SetTip(Gad,
        string.Join(", ", _disabledServices.Select(s => s.ToLowerInvariant())) +
        $" {exception.Message}\nLog: {AppLog.CurrentFile}\nRestart the program to try again.");
    WriteLine(service + " failed: " + exception.Message);
  }

  /// <summary>Everything crash recovery saves, as file paths the crash window can reopen.</summary>
  private IReadOnlyList<RecoveryFile> SaveRecoveryFiles(string time) {
    List<RecoveryFile> saved = new();
    // ToList snapshots the matching tabs before any file is written.
    foreach (DrawingTab tab in _drawings.Where(NeedsRecoveryCopy).ToList()) {
      // Each tab is saved on its own so one failed copy does not stop the rest; failures are only
      // logged and left out of the result.
      try {
        Directory.CreateDirectory(CrashGuard.RecoveryFolder);
        CadSaveFormat format = CadFileWriter.DefaultFormat(tab.Document);
        string stem = SafeFileName(Path.GetFileNameWithoutExtension(tab.Name));
        string path = Path.Combine(CrashGuard.RecoveryFolder, stem + ".recovered-" + time + format.Extension);
        CadFileWriter.SaveCopy(tab.Document, path, format);
        saved.Add(new RecoveryFile(path, tab.Name));
        AppLog.Info($"Saved recovery copy of '{tab.Name}' to {path}.");
      } catch (Exception exception) {
        AppLog.Error($"Could not save a recovery copy of '{tab.Name}'.", exception);
      }
    }
    return saved;
  }

  /// <summary>A name safe to use as a file name on every platform — undrawn tabs have no real one.</summary>
  private static string SafeFileName(string name) {
    char[] invalid = Path.GetInvalidFileNameChars();
    // Every character invalid in a file name becomes '-', so "a/b" turns into "a-b"; the length
    // never changes.
    return new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray());
  }

  /// <summary>
  /// What the recovery dialog offers: the copies a crash saved; after a crash, unless another window
  /// is running, the leftover recovery files and auto-saves; and, without another window, the
  /// untitled drawings.
  /// </summary>
  private List<RecoveryItem> RecoveryItems(JsonObject crash, bool crashWasTracked, bool anotherRunning) {
    List<RecoveryItem> items = new();

    // A missing crash record or a missing "recovery" array yields no entries rather than failing.
    JsonArray savedEntries = crash?["recovery"] as JsonArray;
    IEnumerable<JsonObject> entries = savedEntries?.OfType<JsonObject>() ?? Array.Empty<JsonObject>();
    foreach (JsonObject entry in entries) {
      AddRecoveryItem(items, entry["path"]?.GetValue<string>() ?? string.Empty,
          entry["drawing"]?.GetValue<string>() ?? "drawing", true);
    }
    // Non-short-circuit OR; both operands are plain booleans, so the result is the same as with
    // ||.
    if ((crash != null | crashWasTracked) && !anotherRunning) {
      if (Directory.Exists(CrashGuard.RecoveryFolder)) {
        foreach (string path in Directory.EnumerateFiles(CrashGuard.RecoveryFolder).Where(IsRestorableRecoveryFile)) {
          string file = Path.GetFileNameWithoutExtension(path);
          int suffixAt = file.LastIndexOf(".recovered-", StringComparison.Ordinal);
          // The title drops the ".recovered-<time>" suffix but keeps the extension, so
          // "plan.recovered-1200.dwg" is listed as "plan.dwg"; a suffix at position 0 leaves the
          // whole name.
          AddRecoveryItem(items, path, (suffixAt > 0 ? file.Substring(0, suffixAt) : file) + Path.GetExtension(path), true);
        }
      }
      if (Directory.Exists(AutoSaveFolder)) {
        foreach (string path in Directory.EnumerateFiles(AutoSaveFolder, "*.autosave")) {
          string file = Path.GetFileNameWithoutExtension(path);
          // Auto-save names end in "_<stamp>"; the title is everything before the last underscore,
          // so "site_plan_0930" shows as "site_plan". A name whose only underscore is first is
          // kept whole.
          int stampAt = file.LastIndexOf('_');
          AddRecoveryItem(items, path, stampAt > 0 ? file.Substring(0, stampAt) : file, false);
        }
      }
    }
    if (!anotherRunning) {
      foreach ((string path, string name) in AiSessionModels()) {
        AddRecoveryItem(items, path, name, false);
      }
    }
    return items;
  }

  /// <summary>The format of a recovery file: by its extension when it names one, else by its first bytes.</summary>
  private static string RecoveryFileKind(string path) {
    string extension = Path.GetExtension(path);
    if (extension.Equals(".dwg", StringComparison.OrdinalIgnoreCase)
        || extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase)
        || extension.Equals(".cadz", StringComparison.OrdinalIgnoreCase)) {
      return extension.ToLowerInvariant();
    }
    // Files whose extension names no known format are sniffed from their first bytes; anything not
    // matching the two signatures falls back to ".dxf".
    byte[] header = new byte[4];
    using (FileStream stream = File.OpenRead(path)) {
      // A file shorter than four bytes leaves the rest of the header zero, which then matches
      // neither signature.
      stream.Read(header, 0, 4);
    }
    if (header[0] == 'P' && header[1] == 'K') {
      return ".cadz";
    }
    if (header[0] == 'A' && header[1] == 'C' && header[2] == '1') {
      return ".dwg";
    }
    return ".dxf";
  }

  /// <summary>A recovered file is a snapshot or an auto-save, never the drawing file itself.</summary>
  private bool DeleteRecoveryFile(RecoveryItem item) {
    try {
      File.Delete(item.Path);
      AppLog.Info($"Deleted recovery file {item.Path}.");
      return true;
    } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
      WriteLine($"Could not delete {item.Path}: {exception.Message}");
      return false;
    }
  }

  /// <summary>Version shown on the start screen and in the crash dialog — one source of truth.</summary>
  public static string AppVersionText {
    get {
      string version = typeof(MainWindow).Assembly
          .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
      // Falls back to the three-part assembly version, then to "unknown" when neither is
      // available.
      version ??= typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "unknown";
      // Build metadata after '+' is dropped, so "1.4.2+abc123" shows as "Version 1.4.2".
      int plus = version.IndexOf('+', StringComparison.Ordinal);
      return $"Version {(plus > 0 ? version[..plus] : version)}";
    }
  }

  private void InitializeStartScreen() {
    // Set first so the sort handler, fired by the SelectedIndex change below, is still ignored
    // until the screen is built.
    _startScreenBuilt = true;
    // Built from the same text the crash report puts under the same label.
    GBp.Text = AppVersionText;
    // An unknown or missing stored mode gives index -1, clamped to the first entry.
    GBU.SelectedIndex = Math.Max(0, Array.IndexOf(_startSortModes, _settings.StartSort ?? "nearbyAndRecentFiles"));
    GBS.IsEnabled = File.Exists(SampleDrawingPath);
    GBS.Click += OnStartOpenSampleClick;
    GBt.TextChanged += OnStartTextChanged;
    GBU.SelectionChanged += OnStartSortChanged;
    foreach (string item in StartNewsItems) {
      TextBlock line = new() { Text = "• " + item };
      line.Classes.Add("start-news");
      line.Classes.Add("muted");
      line.TextWrapping = TextWrapping.Wrap;
      GBs.Children.Add(line);
    }
  }

  private void OnStartNewDrawingClick(object sender, RoutedEventArgs e) {
    NewDrawingAsync("start");
  }

  private void OnStartNewFromTemplateClick(object sender, RoutedEventArgs e) {
    NewFromTemplateAsync(null, null);
  }

  private void OnStartOpenSampleClick(object sender, RoutedEventArgs e) {
    OpenSampleDrawingAsync();
  }

  /// <summary>The pinned recent files, newest pin first, in file-menu order.</summary>
  public IReadOnlyList<string> PinnedFiles => _settings.PinnedFiles ?? new List<string>();

  /// <summary>Whether a recent file is pinned to the top of the start-screen list.</summary>
  public bool IsPinned(string path) => PinnedFiles.Any(pinned => string.Equals(pinned, path, StringComparison.OrdinalIgnoreCase));

  /// <summary>Pin or unpin <paramref name="path"/>, keeping newest pins first and writing the change.</summary>
  public void SetPinned(string path, bool pinned) {
    string full = Path.GetFullPath(path);
    // Removing any existing entry first keeps each path listed once; re-pinning moves it to the
    // front.
    List<string> updated = PinnedFiles.Where(pinned => !string.Equals(pinned, full, StringComparison.OrdinalIgnoreCase)).ToList();
    if (pinned) {
      updated.Insert(0, full);
    }
    // An empty list is stored as null so the section reads as unset.
    _settings.PinnedFiles = updated.Count == 0 ? null : updated;
    // With a settings load error nothing is written, so a damaged file is not overwritten; the
    // in-memory change still applies.
    if (_settings.LoadError is null) {
      try {
        JalteTiaSettings.SaveSection(_settings.WritablePath, "pinnedFiles", _settings.PinnedFiles);
      } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) {
        AppLog.Warn($"Could not save pinnedFiles to {_settings.WritablePath}: {exception.Message}");
      }
    }
    RefreshRecentFiles();
  }

  /// <summary>
  /// Pinned files come first, and a recent file that is also pinned is not listed twice.
  /// </summary>
  public IReadOnlyList<string> StartRecentFiles => [.. PinnedFiles, .. RecentFiles.Where(path => !IsPinned(path))];

  public string StartSort => _startSortModes.Contains(_settings.StartSort) ? _settings.StartSort : "nearbyAndRecentFiles";

  public IReadOnlyList<string> VisibleRecentFiles {
    get {
      string query = GBt.Text?.Trim() ?? "";
      // A fixed culture ignoring case and accents keeps search results the same on every system
      // locale.
      System.Globalization.CompareInfo comparer = CultureInfo.GetCultureInfo("en-US").CompareInfo;
      CompareOptions compareOptions = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
      IEnumerable<string> matchingFiles = StartRecentFiles
          .Where(path => query.Length == 0 || comparer.IndexOf(path, query, compareOptions) >= 0);
      List<string> visible = matchingFiles.ToList();
      List<string> visibleFiles = new(
          OrderForStart(visible.Where(IsPinned)).Concat(OrderForStart(visible.Where(path => !IsPinned(path)))));
      return visibleFiles;
    }
  }

  private void OnStartTextChanged(object sender, TextChangedEventArgs e) {
    RefreshRecentFiles();
  }

  private void OnStartSortChanged(object sender, SelectionChangedEventArgs e) {
    // Ignores the change raised while the start screen is still being set up, and a cleared
    // selection.
    if (!_startScreenBuilt || GBU.SelectedIndex < 0) {
      return;
    }
    string mode = _startSortModes[GBU.SelectedIndex];
    if (mode != StartSort) {
      // The default mode is stored as null so it is left out of the saved settings.
      _settings.StartSort = mode == "nearbyAndRecentFiles" ? null : mode;
      SaveSetting("startSort", _settings.StartSort);
    }
    RefreshRecentFiles();
  }

  /// <summary>
  /// Initializes start screen list from stored preference when the handler may not yet run.
  /// </summary>
  public void SetStartSort(string mode) {
    if (!_startScreenBuilt) {
      InitializeStartScreen();
    }
    // An unknown mode falls back to the first entry, as at startup.
    GBU.SelectedIndex = Math.Max(0, Array.IndexOf(_startSortModes, mode));
  }

  private void SaveSetting(string name, object value) {
    if (_settings.LoadError is not null) {
      return;
    }
    try {
      JalteTiaSettings.SaveSection(_settings.WritablePath, name, value);
    } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) {
      AppLog.Warn($"Could not save setting {name} to {_settings.WritablePath}: {exception.Message}");
    }
  }

  /// <summary>Forget a drawing everywhere the program remembers it: recents and pins.</summary>
  public void RemoveRecentFile(string path) {
    string full = Path.GetFullPath(path);
    // With no stored recents there is nothing to remove or save.
    if (_settings.RecentFiles is { } recent) {
      _settings.RecentFiles = recent.Where(item => !string.Equals(item, full, StringComparison.OrdinalIgnoreCase)).ToList();
      SaveSetting(nameof(_settings.RecentFiles), _settings.RecentFiles);
    }
    if (IsPinned(full)) {
      List<string> pinned = PinnedFiles.Where(item => !string.Equals(item, full, StringComparison.OrdinalIgnoreCase)).ToList();
      _settings.PinnedFiles = pinned.Count == 0 ? null : pinned;
      SaveSetting("pinnedFiles", _settings.PinnedFiles);
    }
    RefreshRecentFiles();
  }

  private void RefreshRecentFiles() {
    if (!_startScreenBuilt) {
      InitializeStartScreen();
    }
    GBu.Children.Clear();
    foreach (string path in VisibleRecentFiles) {
      GBu.Children.Add(CreateRecentFileButton(path));
    }

    bool searching = !string.IsNullOrWhiteSpace(GBt.Text);

    // The heading is part of the list: shown only when there is something to list.
    GBT.IsVisible = StartRecentFiles.Count > 0;
    GBV.Text = searching
        ? $"\"{GBt.Text.Trim()}\""
        : "No recent drawings yet.";

    // The empty message shows whenever no row is listed, quoting the query while searching.
    GBV.IsVisible = GBu.Children.Count == 0;
  }

  /// <summary>
  /// Builds the context menu of a recent-file row; a pinned row offers Unpin instead of Pin to Top.
  /// </summary>
  private ContextMenu CreateRecentFileMenu(string path, bool isPinned, bool isAccessible) {
    ContextMenu menu = new ContextMenu {
      Name = "RecentFileContextMenu",
    };
    MenuItem reveal = MenuCommand("Reveal in File Explorer", () => RevealFile(path), null, "explore");
    reveal.IsEnabled = isAccessible;
    menu.Items.Add(reveal);
    MenuItem remove = MenuCommand("Remove from List", () => RemoveRecentFile(path), null, "explore");
    remove.IsEnabled = isAccessible;
    menu.Items.Add(remove);
    menu.Items.Add(new Separator());
    menu.Items.Add(MenuCommand(isPinned ? "Unpin" : "Pin to Top", () => SetPinned(path, !isPinned), null, "star"));
    menu.Items.Add(MenuCommand("Copy File Path", () => ClipboardPut(path), null, "copy"));
    return menu;
  }

  /// <summary>Shows the file in the system file explorer.</summary>
  private static void RevealFile(string path) {
    try {
      if (OperatingSystem.IsWindows()) {
        // "/select," opens the folder with the file highlighted; the quotes keep paths with spaces
        // in one argument.
        ProcessStartInfo startInfo = new("explorer.exe", "/select,\"" + path + "\"");
        startInfo.UseShellExecute = false;
        Process.Start(startInfo)?.Dispose();
      } else {
        string folder = Path.GetDirectoryName(path);
        if (folder is not null) {
          // Other platforms open the containing folder through the shell, without selecting the
          // file.
          ProcessStartInfo startInfo = new(folder);
          startInfo.UseShellExecute = true;
          Process.Start(startInfo)?.Dispose();
        }
      }
    } catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException) {
      AppLog.Warn($"Could not reveal in the file explorer {path}: {exception.Message}");
    }
  }
}
