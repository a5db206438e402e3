/*
 * Handles project-file work for the main window: which save format a path gets, taking and
 * releasing the project lock, building the save options for the project package (thumbnail, output
 * files, signature), export commands, the geo-system button, and the autosave timer.
 * InitializeProjectHooks and InitializeAutoSave must run first, because they fill the delegate
 * properties the other methods depend on. Hooks installed through InstallHook are recorded in
 * _hookCleanups, and StopTimersAndHooks undoes them. The lock calls are paired by file path.
 * TakeProjectLock and TransferProjectLock take a lock, while ReleaseProjectIfUnused and
 * ReleaseProjectLock drop it, but only for paths that IsProjectPath accepts.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Work;
using JalteTia.Geo.Cadastro;
using JalteTia.Geo.Projections;
using JalteTia.IO.Project;
using JalteTia.IO.Samples;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;
using JalteTia.Editor;

namespace JalteTia.App;

public partial class MainWindow : Avalonia.Controls.Window, JalteTia.App.Commands.ICadHost
{
    /// <summary>
    /// Called when the project file is already locked elsewhere. It receives the path and the
    /// holder's lock info and returns the user's choice, or null.
    /// </summary>
    public System.Func<string, JalteTia.IO.Project.DalrodorLockInfo, System.Threading.Tasks.Task<string?>> ConfirmProjectLocked
    {
        get => _confirmProjectLocked;

        set => _confirmProjectLocked = value;
    }

    public System.Func<string, string, System.Threading.Tasks.Task<bool>> ConfirmOpenBackup
    {
        get => _confirmOpenBackup!;

        set => _confirmOpenBackup = value;
    }

    public System.Func<string, System.Threading.Tasks.Task<bool>> ConfirmSuggestDalrodor
    {
        get => _confirmSuggestDalrodor;

        set => _confirmSuggestDalrodor = value;
    }

    /// <summary>
    /// The same packager instance is created once, in InitializeProjectHooks, and shared by all
    /// callers.
    /// </summary>
    internal JalteTia.Assistant.Mcp.IProjectPackager Packager => _packager;

    public System.Func<string, string, string, System.Threading.Tasks.Task<string?>> ExportPathPicker
    {
        get => _exportPathPicker!;

        set => _exportPathPicker = value;
    }

    public System.Func<string, System.Threading.Tasks.Task<string?>> ExtractFolderPicker
    {
        get => _extractFolderPicker!;

        set => _extractFolderPicker = value;
    }

    /// <summary>
    /// MemberNotNull lets the compiler treat the five delegate properties as non-null after this
    /// call, which is why their getters can use the null-forgiving operator.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ConfirmProjectLocked), nameof(ConfirmOpenBackup), nameof(ConfirmSuggestDalrodor), nameof(ExportPathPicker), nameof(ExtractFolderPicker))]
    private void InitializeProjectHooks()
    {
        ConfirmProjectLocked = ProceedOnSharedLockAsync!;
        ConfirmOpenBackup = ConfirmBackupAsync;
        ConfirmSuggestDalrodor = AskAboutFileAsync;
        ExportPathPicker = PickSaveFileAsync;
        ExtractFolderPicker = PickFolderAsync;
        _packager = new ProjectPackager();
        // Installs BuildDalrodorSaveOptions into the static FileDialogAccess.SaveAccess slot. Its
        // cleanup puts back null only if the slot still holds this window's delegate.
        InstallHook<System.Func<JalteTia.Core.Model.Document, JalteTia.IO.Project.DalrodorSaveOptions>>(cpk.iqh.BIB(), BuildDalrodorSaveOptions, () => JalteTia.App.Services.FileDialogAccess.SaveAccess, hook => JalteTia.App.Services.FileDialogAccess.SaveAccess = hook, null);
        // This subscribes to a static event, so OnClosedReleaseModels on Closed is the point where
        // the window should detach from it.
        JalteTia.Assistant.Engineering.DocModels.PackagedModelChanged += OnPackagedModelChanged;
        Closed += OnClosedReleaseModels;
    }

    internal JalteTia.IO.CadSaveFormat SaveFormatFor(JalteTia.Core.Model.Document document)
    {
        // A document that carries project data always saves in the project format. Any other
        // document uses DefaultSaveFormat.
        return JalteTia.IO.Project.DalrodorPackage.HasProjectData(document)
            ? JalteTia.IO.CadSaveFormat.Dalrodor
            : DefaultSaveFormat;
    }

    /// <summary>
    /// Worked example: with a DXF fallback, "a.dxf" returns the fallback at once. A project path
    /// returns Dalrodor. For any other extension, the two literal comparisons below pick a kind,
    /// and an unmatched extension also ends at the fallback.
    /// </summary>
    private static JalteTia.IO.CadSaveFormat FormatForPath(string path, JalteTia.IO.CadSaveFormat fallback)
    {
        string extension = System.IO.Path.GetExtension(path);
        if (string.Equals(extension, fallback.Extension, System.StringComparison.OrdinalIgnoreCase))
        {
            return fallback;
        }

        if (JalteTia.IO.CadSaveFormat.IsProjectPath(path))
        {
            return JalteTia.IO.CadSaveFormat.Dalrodor;
        }

        JalteTia.IO.CadFileKind? fileKind;
        if (!string.Equals(extension, cpk.iqh.BIb(), System.StringComparison.OrdinalIgnoreCase))
        {
            // An extension matching neither literal leaves fileKind null, so control reaches the
            // final fallback return.
            fileKind = string.Equals(extension, cpk.iqh.Bd(), System.StringComparison.OrdinalIgnoreCase) ? JalteTia.IO.CadFileKind.Dwg : null;
        }
        else
        {
            fileKind = JalteTia.IO.CadFileKind.Dxf;
        }

        if (fileKind is { } kind)
        {
            // Takes the first format in CadSaveFormat.All with the matching kind. The 2013
            // defaults are used only if All has no such entry.
            JalteTia.IO.CadSaveFormat? format = JalteTia.IO.CadSaveFormat.All.FirstOrDefault(candidate => candidate.Kind == kind);
            if (format is null)
            {
                return kind == JalteTia.IO.CadFileKind.Dxf ? JalteTia.IO.CadSaveFormat.Dxf2013 : JalteTia.IO.CadSaveFormat.Dwg2013;
            }

            return format;
        }

        return fallback;
    }

    private static bool IsSnapshotName(string name)
    {
        // The match is ordinal and case-sensitive, so "snapshot" in lower case does not count.
        return name.Contains("Instantânea", System.StringComparison.Ordinal) || name.Contains("Snapshot", System.StringComparison.Ordinal) || name.Contains("Instant width", System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Paths that are not project files never get a lock. A document with a ReadOnlyReason logs
    /// that reason and does not take the lock either.
    /// </summary>
    private void TakeProjectLock(JalteTia.Core.Model.Document document, string origin)
    {
        string? filePath = document.FilePath;
        if (filePath is null || !JalteTia.IO.CadSaveFormat.IsProjectPath(filePath))
        {
            return;
        }

        if (origin == "new")
        {
            // For a newly opened document, a lock already held by someone else
            // (_projectLockHolder) turns the document read-only, unless a reason was set earlier.
            JalteTia.IO.Project.DalrodorLockInfo? lockInfo = this._projectLockHolder;
            if (lockInfo is not null && document.ReadOnlyReason is null)
            {
                document.ReadOnlyReason = cpk.iqh.BID() + lockInfo.Describe() + cpk.iqh.eR();
            }
        }

        if (document.ReadOnlyReason is string reason)
        {
            WriteLine(cpk.iqh.BId() + reason + cpk.iqh.BIE());
            return;
        }

        JalteTia.IO.Project.DalrodorLock.Take(filePath);
    }

    private void ReleaseProjectIfUnused(JalteTia.Core.Model.Document document)
    {
        string? path = document.FilePath;
        // The path check uses exact string equality against every open tab. While any tab still
        // shows the same file, both the lock and the file registration stay in place.
        if (path is null || !JalteTia.IO.CadSaveFormat.IsProjectPath(path) || (_drawings.Any(tab => tab.Document.FilePath == path)))
        {
            return;
        }

        ReleaseProjectLock(document);
        JalteTia.Core.Model.DocumentFiles.Unregister(path);
    }

    private static void ReleaseProjectLock(JalteTia.Core.Model.Document document)
    {
        string? filePath = document.FilePath;
        if (filePath is not null && JalteTia.IO.CadSaveFormat.IsProjectPath(filePath))
        {
            JalteTia.IO.Project.DalrodorLock.Release(filePath);
        }
    }

    private static void TransferProjectLock(string? original, string path, JalteTia.IO.CadSaveFormat format)
    {
        // Releases the old lock only when the path really changes. Saving in place skips the
        // release, and the Take below then runs on the same path again.
        if (original is not null && !(SamePath(original, path)) && JalteTia.IO.CadSaveFormat.IsProjectPath(original))
        {
            JalteTia.IO.Project.DalrodorLock.Release(original);
        }

        if (format.IsProject)
        {
            JalteTia.IO.Project.DalrodorLock.Take(path);
        }
    }

    private static void CopyProjectThumbnail(string projectPath, string targetPath)
    {
        if (JalteTia.IO.CadSaveFormat.IsProjectPath(projectPath) && System.IO.File.Exists(projectPath))
        {
            byte[]? thumbnail = JalteTia.IO.Project.DalrodorPackage.ReadThumbnail(projectPath);
            if (thumbnail is not null)
            {
                try
                {
                    // Creates the target folder first so that WriteAllBytes does not fail on a
                    // missing directory. IO and permission errors are only logged, so the caller
                    // never sees them.
                    _ = System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(targetPath)!);
                    System.IO.File.WriteAllBytes(targetPath, thumbnail);
                }

                catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
                {
                    JalteTia.App.Services.AppLog.Warn($"[Miniatura] '{projectPath}': {ex.Message}");
                }
            }
        }
    }

    private JalteTia.IO.Project.DalrodorSaveOptions BuildDalrodorSaveOptions(JalteTia.Core.Model.Document document)
    {
        byte[]? thumbnail = null;
        // Rendering happens only on the UI thread. Off that thread, the code goes straight to the
        // thumbnail already stored in the file.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            // The active document uses the live display list. A background tab uses its parked
            // list, and a document that is not open leaves the list null.
            JalteTia.Rendering.DisplayList? displayList = ReferenceEquals(document, _document)
                ? GaW.DisplayList
                : _drawings.FirstOrDefault(tab => tab.Document == document)?.ParkedList;
            // If the list shows a space other than model space (for example a layout), no image is
            // rendered from it.
            if (displayList is not null && ReferenceEquals(displayList.Space, document.ModelSpace))
            {
                try
                {
                    thumbnail = RenderThumbnailBytes(displayList, ThumbnailWidth, ThumbnailHeight, null, null, 0.06);
                }
                catch (System.Exception ex) when (ex is System.InvalidOperationException or System.ArgumentException)
                {
                    JalteTia.App.Services.AppLog.Warn(cpk.iqh.BIF() + ex.Message);
                }
            }
        }

        if (thumbnail is null)
        {
            string? filePath = document.FilePath;
            // Fallback: reuse the thumbnail already inside the existing project file on disk, so
            // that saving does not drop it.
            if (filePath is not null && JalteTia.IO.CadSaveFormat.IsProjectPath(filePath) && System.IO.File.Exists(filePath))
            {
                thumbnail = JalteTia.IO.Project.DalrodorPackage.ReadThumbnail(filePath);
            }
        }

        System.Collections.Generic.List<JalteTia.IO.Project.DalrodorExtraFile> extras = [];
        if (_options.DalrodorOutputs)
        {
            extras.AddRange(CollectProjectOutputs(document));
        }

        if (_options.DalrodorSignature)
        {
            string? signature = FindTechnicianSignature(document);
            if (signature is not null)
            {
                // The signature file is opened only when the packager calls the factory, not here.
                extras.Add(new JalteTia.IO.Project.DalrodorExtraFile(cpk.iqh.BIf(), cpk.iqh.BIG() + System.IO.Path.GetExtension(signature), () => System.IO.File.OpenRead(signature), true));
            }
        }

        return new JalteTia.IO.Project.DalrodorSaveOptions
        {
            Thumbnail = thumbnail,
            Extras = extras,
            IncludeReferences = _options.DalrodorReferences
        };
    }

    /// <summary>
    /// Collects the output files kept in a folder beside the project. The folder name comes from
    /// ProjectClose.PropertyName. If the path, its directory or that folder is missing, the result
    /// is an empty list.
    /// </summary>
    private static System.Collections.Generic.List<JalteTia.IO.Project.DalrodorExtraFile> CollectProjectOutputs(JalteTia.Core.Model.Document document)
    {
        System.Collections.Generic.List<JalteTia.IO.Project.DalrodorExtraFile> files = [];
        string? filePath = document.FilePath;
        if (filePath is null)
        {
            return files;
        }

        string? directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filePath));
        if (directory is null)
        {
            return files;
        }

        string outputs = System.IO.Path.Combine(directory, JalteTia.Assistant.Engineering.ProjectClose.PropertyName(document, filePath));
        if (!System.IO.Directory.Exists(outputs))
        {
            return files;
        }

        // Searches recursively. Extensions are compared in lower case, so ".PDF" and ".pdf" are
        // treated the same.
        foreach (string file in System.IO.Directory.EnumerateFiles(outputs, cpk.iqh.aiW(), System.IO.SearchOption.AllDirectories))
        {
            string relative = System.IO.Path.GetRelativePath(outputs, file);
            string extension = System.IO.Path.GetExtension(file).ToLowerInvariant();
            bool included = extension == cpk.iqh.BIg() || extension == cpk.iqh.BIH() || extension == cpk.iqh.BIh();
            // Skips any file that has a path segment equal, ignoring case, to the excluded name,
            // at any depth below the outputs folder.
            if (included && !relative.Split(System.IO.Path.DirectorySeparatorChar, System.StringSplitOptions.None).Contains(cpk.iqh.BII(), System.StringComparer.OrdinalIgnoreCase))
            {
                // Relative paths are stored with forward slashes, so package entry names are the
                // same on every platform.
                files.Add(new JalteTia.IO.Project.DalrodorExtraFile(cpk.iqh.BIi(), relative.Replace('\\', '/'), () => System.IO.File.OpenRead(file), false));
            }
        }

        return files;
    }

    private static string? FindTechnicianSignature(JalteTia.Core.Model.Document document)
    {
        // The technician name is trimmed, and a blank name means there is no signature to add.
        string technician = document.Settings.Project[cpk.iqh.BIJ()].Trim();
        if (technician.Length == 0)
        {
            return null;
        }

        try
        {
            JalteTia.Geo.Cadastro.CadastroDb db = JalteTia.Assistant.Engineering.CadastroService.Db;
            // Matches by exact, case-sensitive name. If the cadastro database does not exist,
            // there is no match.
            JalteTia.Geo.Cadastro.CadTechnician? match = db.Exists ? db.Technicians().FirstOrDefault(candidate => candidate.Name == technician) : null;
            string? signature = match?.Signature;
            // The path is returned only when it is non-empty and the file is still on disk.
            return signature is { Length: > 0 } && System.IO.File.Exists(signature) ? signature : null;
        }
        catch (System.Exception ex) when (ex is System.Data.Common.DbException or System.IO.IOException or System.InvalidOperationException or System.UnauthorizedAccessException)
        {
            JalteTia.App.Services.AppLog.Warn(cpk.iqh.BIj() + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The four export commands differ only in the literal key they pass to ExportAsync.
    /// </summary>
    public System.Threading.Tasks.Task ExportDrawingCommandAsync()
    {
        return ExportAsync(cpk.iqh.BIK());
    }

    public System.Threading.Tasks.Task ExportCollectorCommandAsync()
    {
        return ExportAsync(cpk.iqh.BIk());
    }

    public System.Threading.Tasks.Task ExportWithoutPersonalDataCommandAsync()
    {
        return ExportAsync(cpk.iqh.BIL());
    }

    public System.Threading.Tasks.Task ExtractPackageCommandAsync()
    {
        return ExportAsync(cpk.iqh.BIl());
    }

    /// <summary>
    /// The comparison ignores case. "plan.DXF" with ".dxf" stays unchanged, while "plan.txt" with
    /// ".dxf" becomes "plan.txt.dxf".
    /// </summary>
    private static string EnsureExtension(string path, string extension)
    {
        if (!string.Equals(System.IO.Path.GetExtension(path), extension, System.StringComparison.OrdinalIgnoreCase))
        {
            return path + extension;
        }

        return path;
    }

    /// <summary>
    /// Blocks an export that would overwrite the document's own file. Paths are compared with
    /// SamePath, not as raw strings.
    /// </summary>
    private static void EnsureNotSameFile(JalteTia.Core.Model.Document document, string path)
    {
        string? filePath = document.FilePath;
        if (filePath is not null && SamePath(filePath, path))
        {
            throw new System.InvalidOperationException(cpk.iqh.BIM());
        }
    }

    private static string RunFileAssociation(string action)
    {
        // On systems other than Windows, a fixed message is returned. On Windows, any action that
        // is neither of the two literals only reports the current status.
        return !System.OperatingSystem.IsWindows()
            ? cpk.iqh.BIm()
            : action == cpk.iqh.BIN()
                ? JalteTia.App.Services.FileAssociation.Register()
                : action == cpk.iqh.BIn()
                    ? JalteTia.App.Services.FileAssociation.Remove()
                    : JalteTia.App.Services.FileAssociation.Status();
    }

    public System.Func<JalteTia.App.Dialogs.ProjectSetupInput, Avalonia.Controls.Window> ProjectSetupDialog
    {
        get
        {
            return _projectSetupDialog;
        }

        set
        {
            _projectSetupDialog = value;
        }
    }

    private void RegisterProjectSetupCommand()
    {
        Commands.Register(new MainWindow.ProjectSetupCommand(ShowProjectSetupAsync));
    }

    private void ProjectButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The button goes through the command processor, so it follows the same path as typing the
        // command.
        _processor.Submit("projeto");
    }

    private Vector3d ProjectCenter()
    {
        JalteTia.Core.Model.Document? document = _document;
        if (document is not null)
        {
            JalteTia.Core.Geometry.BoundingBox3d ext = document.ComputeExtents();
            // Adding the four coordinates catches any NaN or infinite value in one check. Example:
            // extents (0,0)–(10,4) give the centre (5,2,0).
            if ((!(ext.IsEmpty)) && double.IsFinite(ext.Min.X + ext.Max.X + ext.Min.Y + ext.Max.Y))
            {
                return new Vector3d((ext.Min.X + ext.Max.X) / 2d, (ext.Min.Y + ext.Max.Y) / 2d, 0d);
            }
        }

        // An empty document, or one with non-finite extents, falls back to the centre of the
        // viewport.
        return new Vector3d(GaW.Viewport.CenterX, GaW.Viewport.CenterY, 0d);
    }

    private void UpdateGeoSystemButton()
    {
        JalteTia.Core.Model.GeoLocation? geo = _document?.Settings.Geo;
        JalteTia.Geo.Projections.CoordinateSystem? system = geo is null ? null : JalteTia.Geo.Projections.CoordinateSystems.Resolve(geo);
        // Three cases: no geo settings shows a fixed label, a system that cannot be resolved shows
        // the raw stored name, and a resolved system shows its short form.
        GAL.Content = geo is null
            ? cpk.iqh.BIo()
            : system is null ? geo.CoordinateSystem : JalteTia.App.Dialogs.ProjectSystem.Short(system);
        string tip;
        if (geo is not null)
        {
            // The tooltip is built from the resolved system's text, or the stored name, plus a
            // suffix for geographic or projected coordinates and the horizontal unit name.
            tip = string.Concat(
                cpk.iqh.BIP(),
                system?.ToString() ?? geo.CoordinateSystem,
                geo.Kind == JalteTia.Core.Model.GeoCoordinateKind.Geographic ? cpk.iqh.BIQ() : cpk.iqh.BIp(),
                cpk.iqh.BIq(),
                JalteTia.Core.Model.DrawingUnits.Name(geo.HorizontalUnits),
                cpk.iqh.BIR());
        }
        else
        {
            tip = cpk.iqh.BIr();
        }

        Avalonia.Controls.ToolTip.SetTip(GAL, tip);
    }

    #region Estado de sessão e protecção contra perda

    public System.Func<string, System.Threading.Tasks.Task<NotPreservedAnswer>> ConfirmNotPreserved
    {
        get => _confirmNotPreserved!;

        set => _confirmNotPreserved = value;
    }

    public string AutoSaveFolder
    {
        get => _autoSaveFolder!;

        set => _autoSaveFolder = value;
    }

    public string? LastAutoSavePath
    {
        get => _lastAutoSavePath;

        private set => _lastAutoSavePath = value;
    }

    /// <summary>
    /// Instala o valor e guarda o registo por chave para que a limpeza o possa desligar.
    /// </summary>
    private void InstallHook<T>(string key, T hook, System.Func<T> @get, System.Action<T> @set, T fallback = default) where T : System.Delegate
    {
        // Installing under a key that already has an entry replaces the earlier cleanup, so only
        // the latest hook for that key gets undone.
        @set(hook);
        _hookCleanups[key] = () =>
        {
            // Restores the fallback only while the slot still holds this hook. A hook installed
            // later by someone else is left alone.
            if (@get() == hook)
            {
                @set(fallback);
            }
        };
    }

    private void StopTimersAndHooks()
    {
        _aiAutosaveTimer?.Stop();
        _gripMenuCloseTimer.Stop();
        _divisionDragTimer?.Stop();
        _divisionRefitTimer?.Stop();
        // Runs every recorded cleanup and then clears the dictionary, so a second call has no
        // hooks left to undo.
        foreach (var off in _hookCleanups.Values)
        {
            off.Invoke();
        }

        _hookCleanups.Clear();
    }

    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ConfirmNotPreserved), nameof(AutoSaveFolder))]
    private void InitializeAutoSave()
    {
        ConfirmNotPreserved = AskNotPreservedAsync;
        // Clamped to 0–600 minutes. Zero means autosave is off.
        _autoSaveMinutes = System.Math.Clamp(_settings.Editing.AutoSaveMinutes, 0, 600);
        // A blank configured folder falls back to a "jaltetia-autosave" folder under the system
        // temp path.
        AutoSaveFolder = string.IsNullOrWhiteSpace(_settings.Editing.AutoSaveFolder) ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jaltetia-autosave") : _settings.Editing.AutoSaveFolder!;
        // The timer is built even when the interval is zero, but it starts only for a positive
        // value.
        _autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(_autoSaveMinutes) };
        _autoSaveTimer.Tick += OnAutoSaveTick;
        if (_autoSaveMinutes > 0) _autoSaveTimer.Start();
        Closed += OnSessionClosed;
    }

    private int AutoSaveMinutes
    {
        get => _autoSaveMinutes;
        set
        {
            _autoSaveMinutes = value;
            // A deadline is set only for a positive interval and a modified document. Example: 5
            // minutes at 10:00 UTC gives 10:05. Any other case clears it.
            _nextAutoSaveUtc = value > 0 && _document?.IsModified == true ? System.DateTime.UtcNow.AddMinutes(value) : null;
        }
    }

    private void ArmAutoSave()
    {
        // Sets a deadline only when none is pending, so further edits do not push an armed
        // autosave later.
        if (_autoSaveMinutes > 0 && _nextAutoSaveUtc is not { })
        {
            _nextAutoSaveUtc = System.DateTime.UtcNow.AddMinutes(_autoSaveMinutes);
        }
    }
    #endregion
}
