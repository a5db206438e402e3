/*
 * Wires the main window to two side features: the areas window, whose drawing and import requests
 * are queued as prompt commands on the active drawing, and the drawing assistant, whose engine is
 * created lazily and shared by the docked or floating panel and an optional MCP server on a
 * per-process pipe. A running server is advertised through an instance record that is rewritten
 * whenever the active drawing's name changes. Crash recovery runs a three-minute timer and keeps
 * one autosave file per assistant-created drawing, at a path derived deterministically from the
 * drawing. Assistant options are read from _options on startup, pushed to the engine and panel,
 * and saved back when the panel changes them.
 */
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.Engineering.Areas;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Geo.Areas;
using JalteTia.Licensing;
using JalteTia.Rendering;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Shows or closes the single areas window. The license gate is checked only when showing, so
    /// closing always works. A second show request reuses and activates the open window instead of
    /// creating another.
    /// </summary>
    private void ToggleAreas(bool show)
    {
        if (show && !Gate(LicenseArea.Areas)) return;
        if (!show)
        {
            _areasWindow?.Close();
            return;
        }
        if (_areasWindow is { } open)
        {
            open.Activate();
            return;
        }
        // The window receives callbacks for import, link opening and polygon picking, so its
        // buttons are routed back into this window's prompt and browser.
        var win = new AreasWindow(
            new AreasWindowActions
            {
                Import = ImportAreaAsync,
                OpenSigef = ShowSigefUrl,
                PickPolygon = BeginPickAreaPolygon,
            },
            AreasClientOverride,
            Tiles,
            GetAreasWindowStart(),
            AreasWebMap);
        // Closing the main window also closes the areas window.
        Closed += (_, _) => win.Close();
        // The field is cleared only if it still points at this instance, so a late Closed from an
        // older window cannot drop a newer one; the toolbar toggle is unchecked either way.
        win.Closed += (_, _) =>
        {
            if (ReferenceEquals(_areasWindow, win)) _areasWindow = null;
            AreasToggle.IsChecked = false;
        };
        // The field is set before Show, so a toggle during showing finds the open window.
        _areasWindow = win;
        win.Show();
    }

    /// <summary>Estado inicial da janela de áreas: caixa envolvente das áreas do desenho (ou, sem
    /// elas, das extensões do desenho), com 15% de folga e mínimo de 0,003°.</summary>
    private AreasWindowStart GetAreasWindowStart()
    {
        var doc = ActiveDocument;
        // Without a geographic projection for the drawing there is no start view at all.
        var projection = doc is null ? null : AreaOverlap.ToGeo(doc);
        if (projection is null) return AreasWindowStart.None;
        var overlap = AreaOverlap.FromDocument(doc!, null, out _, null);
        var polygons = new List<IReadOnlyList<LonLat>>();
        if (overlap is not null) polygons.AddRange(overlap.Rings);
        var ext = doc!.ComputeExtents();
        // Fallback ring when the drawing has no areas: the extents' corners in the order min,
        // (max.X, min.Y), max, (min.X, max.Y), each projected to lon/lat with Z set to 0.
        if (polygons.Count == 0 && !ext.IsEmpty)
            polygons.Add(
            [
                ToLonLat(ext.Min, projection.Invoke), ToLonLat(new Vector3d(ext.Max.X, ext.Min.Y, 0), projection.Invoke),
                ToLonLat(ext.Max, projection.Invoke), ToLonLat(new Vector3d(ext.Min.X, ext.Max.Y, 0), projection.Invoke),
            ]);
        // Projected points that are NaN or infinite are dropped; if none remain the window opens
        // with no start view.
        var points = polygons.SelectMany(r => r).Where(p => double.IsFinite(p.Lon) && double.IsFinite(p.Lat)).ToList();
        if (points.Count == 0) return AreasWindowStart.None;
        var box = GeoBox.Of(points);
        // Margin is 15% of the larger side but at least 0.003°: a 0.1° × 0.04° box grows by
        // 0.015°, while a 0.01° × 0.004° box gets 0.0015°, raised to 0.003°.
        return new AreasWindowStart(box.Grow(Math.Max(Math.Max(box.Width, box.Height) * 0.15, 0.003)), polygons, overlap);
    }

    /// <summary>Dispara no prompt do desenho ativo o comando de desenho de área.</summary>
    private void BeginPickAreaPolygon()
    {
        // Area drawing needs a document whose prompt will run the command.
        if (ActiveDocument is null)
        {
            WriteLine("Crie ou abra um desenho antes de desenhar uma área.");
            return;
        }
        // The main window and the drawing control take focus first so the submitted command runs
        // in the active drawing's prompt.
        Activate();
        GaW.Focus();
        _processor.Submit("_AREAS");
    }

    /// <summary>Abre a janela de áreas com o polígono recebido em edição e informa a sua área.</summary>
    internal void EditAreaPolygon(AreaDrawingPolygon polygon)
    {
        // Makes sure the areas window exists; if the license gate refused it, nothing is edited.
        ToggleAreas(true);
        var win = _areasWindow;
        if (win is null) return;
        win.SetPolygon(polygon, true);
        win.Activate();
        // A second activation after 200 ms, skipped if the window was closed or replaced
        // meanwhile.
        DispatcherTimer.RunOnce(() =>
        {
            if (ReferenceEquals(_areasWindow, win)) win.Activate();
        }, TimeSpan.FromMilliseconds(200));
        // Area is printed with Brazilian number formatting, two decimals: 1234.5 ha shows as
        // 1.234,50 ha.
        WriteLine($"{polygon.Name}: {polygon.AreaHa.ToString("n2", CultureInfo.GetCultureInfo("pt-BR"))} ha — selecione 'Salvar matrícula…' no painel Areas.");
    }

    /// <summary>Enfileira o import como o comando <c>AREA_IMPORT</c> do desenho ativo.</summary>
    private Task ImportAreaAsync(AreaImportRequest request)
    {
        // Without an active document the request is dropped with a message, and the returned task
        // is already complete.
        if (ActiveDocument is null)
        {
            WriteLine("Crie ou abra um desenho antes de importar uma área.");
            return Task.CompletedTask;
        }

        // The request is parked in AreaImportPending before the command name is submitted, since
        // the command text carries no arguments.
        AreaImportPending.Set(request);
        Activate();
        GaW.Focus();
        _processor.Submit("AREA_IMPORT");
        // The import is only queued, so the caller's task completes at once rather than when the
        // import finishes.
        return Task.CompletedTask;
    }

    private void ShowSigefUrl(Uri uri)
    {
        ShowSigefBrowser();
        // Navigation happens only if showing the browser produced one.
        _sigefBrowser?.Navigate(uri);
    }

    /// <summary>Motor do assistente, criado sob demanda; servido pelo servidor MCP e pelo painel.</summary>
    internal AssistantEngine AssistantEngine => _assistant ??= new AssistantEngine(new AssistantHostAdapter(this));

    /// <summary>O painel do assistente, se já foi criado.</summary>
    internal AssistantPanel AssistantPanelControl => _assistantChat;

    /// <summary>Há um servidor MCP em execução.</summary>
    internal bool IsAssistantServerRunning => _assistantServer is not null;

    /// <summary>
    /// Maps the stored setting text to a mode; any unrecognised text falls back to Default.
    /// </summary>
    internal AssistantMode CurrentAssistantMode => _options.AssistantMode switch
    {
        Settings.AssistantModeSama => AssistantMode.Sama,
        Settings.AssistantModeCustom => AssistantMode.Custom,
        _ => AssistantMode.Default,
    };

    /// <summary>
    /// Inverse of CurrentAssistantMode, used when the panel changes mode so the saved text
    /// round-trips.
    /// </summary>
    private static string AssistantModeKey(AssistantMode m) => m switch
    {
        AssistantMode.Sama => Settings.AssistantModeSama,
        AssistantMode.Custom => Settings.AssistantModeCustom,
        _ => Settings.AssistantModeDefault,
    };

    /// <summary>Liga o assistente à janela na inicialização.</summary>
    private void WireDrawingAssistant()
    {
        // Settings are loaded before shortcuts and before the panel is restored, so both see the
        // saved options; the instance record is published last.
        Closed += OnClosed;
        LoadAssistantSettings();
        WireAssistantShortcuts();
        if (_options.AssistantPanel) RestoreAssistantPanel();
        RefreshAssistantStatus();
        PublishAssistantInstance();
    }

    /// <summary>Prazo de confirmação aceito (60, 180 ou 600 s); qualquer outro valor vira 180 s.</summary>
    internal static int ConfirmTimeoutChoice(int seconds) => seconds is 60 or 180 or 600 ? seconds : 180;

    /// <summary>Aplica as preferências do assistente ao motor e ao painel; liga o servidor MCP se o
    /// editor deve subir um.</summary>
    private void ApplyAssistantSettings()
    {
        // A copy of the current limits with only the entity cap and call timeout replaced; other
        // limit fields keep their values.
        AssistantEngine.Limits = AssistantEngine.Limits with
        {
            MaxEntitiesPerCall = _options.AssistantMaxEntities,
            CallTimeout = TimeSpan.FromSeconds(_options.AssistantTimeoutSeconds),
        };
        AssistantEngine.ConfirmTimeout = TimeSpan.FromSeconds(ConfirmTimeoutChoice(_options.AssistantConfirmSeconds));
        ApplyAssistantProvider();
        if (_assistantChat is { } chat)
        {
            chat.Mode = CurrentAssistantMode;
            chat.Model = _options.AssistantModel;
            chat.PreferTerminal = _options.AssistantTerminal;
            chat.AutoZoomPreview = _options.AssistantAutoZoom;
            ApplyPreviewStyle(chat);
        }
        var env = AssistantEnvironment.Current;
        // The MCP server runs only when the assistant is enabled, the environment asks for a
        // server and the OS is Windows; in any other case an existing server is stopped.
        if (_options.AssistantEnabled && env.StartServer && OperatingSystem.IsWindows()) StartAssistantServer();
        else StopAssistantServer(env);
        RefreshAssistantStatus();
    }

    [SupportedOSPlatform("windows")]
    private void StartAssistantServer()
    {
        // Repeated calls leave a running server alone, so applying settings twice starts one
        // server.
        if (_assistantServer is not null) return;
        // Removes records of instances that have ended from the shared instances folder before
        // this process adds its own; the count is logged.
        var pruned = InstanceInfo.Prune(AssistantEnvironment.Current.InstancesFolder, null);
        if (pruned > 0)
            AppLog.Info($"Assistente: {pruned} registro(s) de instâncias encerradas removido(s).");
        var server = new AssistantServer(AssistantEngine, InstanceInfo.PipeName(Environment.ProcessId));
        // Client changes are posted to the UI thread because the status refresh writes to
        // controls.
        server.ClientsChanged += (_, _) => Dispatcher.UIThread.Post(RefreshAssistantStatus);
        server.Failed += ex => AppLog.Error("Assistente: falha no servidor MCP", ex);
        server.SessionFailed += ex => AppLog.Error("Assistente: falha numa sessão MCP", ex);
        server.Start();
        _assistantServer = server;
        // The captured server lets the status text read the live client count.
        _assistantClientCount = () => server.ConnectedClients;
        _assistantServerStartedUtc = DateTime.UtcNow;
        // Clearing the last published name forces PublishAssistantInstance to write the record
        // even if the drawing did not change.
        _assistantPublishedDrawing = null;
        PublishAssistantInstance();
        AppLog.Info("Assistente: servidor MCP no pipe '" + server.PipeName + "'");
    }

    private void StopAssistantServer(AssistantEnvironment env)
    {
        // Fields are cleared before disposal, so a second call returns early; disposal is started
        // and not awaited.
        IAsyncDisposable? server = _assistantServer;
        if (server is null) return;
        _assistantServer = null;
        _assistantClientCount = null;
        // The instance record is deleted so other processes no longer see this pipe.
        InstanceInfo.Delete(env.InstancesFolder, Environment.ProcessId);
        _ = server.DisposeAsync().AsTask();
    }

    /// <summary>Atualiza o desenho do painel e, com o servidor ligado, regrava o registro da instância
    /// quando o desenho ativo muda.</summary>
    private void PublishAssistantInstance()
    {
        _assistantChat?.SetDrawing(AssistantDrawingKey, DrawingName);
        // Without a server only the panel is updated; the record is rewritten only when the
        // drawing name differs from the last one written.
        if (_assistantServer is null || DrawingName == _assistantPublishedDrawing) return;
        _assistantPublishedDrawing = DrawingName;
        var env = AssistantEnvironment.Current;
        try
        {
            new InstanceInfo
            {
                ProcessId = Environment.ProcessId,
                Pipe = InstanceInfo.PipeName(Environment.ProcessId),
                Drawing = DrawingName,
                StartedUtc = _assistantServerStartedUtc,
            }.Write(env.InstancesFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File-system errors are logged as warnings, not thrown, so a blocked instances folder
            // does not break drawing switches.
            AppLog.Warn("Assistente: não foi possível gravar a instância em '" + env.InstancesFolder + "': " + ex.Message);
        }
    }

    private void RefreshAssistantStatus()
    {
        // Example: enabled, server running and three clients gives "3 clientes no servidor MCP
        // (PID n)".
        var status = !_options.AssistantEnabled
            ? "Assistente desativado"
            : _assistantServer is null
                ? "Servidor MCP parado"
                : (_assistantClientCount?.Invoke() ?? 0) switch
                {
                    0 => $"Servidor MCP ativo, aguardando clientes (PID {Environment.ProcessId})",
                    1 => $"Servidor MCP ativo, 1 cliente (PID {Environment.ProcessId})",
                    var count => $"{count} clientes no servidor MCP (PID {Environment.ProcessId})",
                };
        // The second argument is true when the assistant is disabled or its server is stopped.
        _assistantChat?.SetStatus(status, !_options.AssistantEnabled || _assistantServer is null);
        ToolTip.SetTip(AssistantToggle, "Assistente — " + status);
    }

    public void ShowAssistantPanel(bool? visible = null) => SetAssistantPanelVisible(visible, true);

    private void RestoreAssistantPanel() => SetAssistantPanelVisible(true, false);

    private void SetAssistantPanelVisible(bool? visible, bool fromUser)
    {
        // An explicit value wins; otherwise a user click shows the panel if the restore tab is
        // visible, or if neither the docked host nor a floating window is showing, and hides it in
        // the remaining cases.
        var show = visible ?? ((fromUser && AssistantRestoreTab.IsVisible) || (!AssistantHost.IsVisible && _assistantWindow is null));
        // The license gate and the setup check apply only to user requests; restoring at startup
        // skips both.
        if (show && fromUser && !Gate(LicenseArea.Assistant)) return;
        if (show && fromUser && !EnsureAssistantSetup()) return;
        if (show)
        {
            var panel = EnsureAssistantPanel();
            if (_options.AssistantFloating)
            {
                FloatAssistantPanel();
                // In floating mode, a visible restore tab means the floating window is hidden
                // again right after floating.
                if (AssistantRestoreTab.IsVisible) _assistantWindow?.Hide();
            }
            else
            {
                AssistantHost.IsVisible = true;
            }
            panel.ActivateAsync();
        }
        else
        {
            HideAssistantPanel(false);
        }
        AssistantToggle.IsChecked = show;
        // Options are saved only when visibility actually changes.
        if (_options.AssistantPanel != show)
        {
            _options.AssistantPanel = show;
            SaveOptions();
        }
    }

    /// <summary>Cores da pré-visualização do assistente (substituir, criar, adicionar), lidas das
    /// Configurações.</summary>
    private AssistantGhostColors GetAssistantGhostColors() => new(
        ResolveThemeColor(Settings.KeyAssistantGhostColorReplace),
        ResolveThemeColor(Settings.KeyAssistantGhostColorCreate),
        ResolveThemeColor(Settings.KeyAssistantGhostColorAdd));

    private AssistantPanel EnsureAssistantPanel()
    {
        // The panel is built once; later calls return the same instance.
        if (_assistantChat is { } existing) return existing;
        var panel = new AssistantPanel(AssistantEnvironment.Current, Environment.ProcessId)
        {
            Mode = CurrentAssistantMode,
            Model = _options.AssistantModel,
            PreferTerminal = _options.AssistantTerminal,
            AutoZoomPreview = _options.AssistantAutoZoom,
        };
        // The panel's close button goes through the same path as the toggle, so options and the
        // toggle state stay in step.
        panel.CloseRequested += (_, _) => ShowAssistantPanel(false);
        panel.ModeChanged += mode =>
        {
            _options.AssistantMode = AssistantModeKey(mode);
            SaveOptions();
        };
        panel.RequestStarted += request => OnAssistantRequestStarted(request);
        panel.RequestFinished += () => OnAssistantRequestFinished();
        // Both handlers run on RequestFinished, in subscription order: finish handling first, then
        // status text.
        panel.RequestFinished += () => RefreshAssistantStatus();
        panel.StopRequested += () => StopAssistantRequest(panel);
        panel.UndoAll = UndoAllAssistantChanges;
        panel.OpenOptions = () => OpenAssistantOptions();
        panel.UndoLastRequest = UndoLastAssistantRequest;
        panel.SetDrawing(AssistantDrawingKey, DrawingName);
        panel.ShowGhost = changes => ShowAssistantGhost(changes);
        panel.ZoomToGhost = () => ZoomToAssistantGhost();
        WireAssistantPanel(panel);
        WireAssistantPanelEvents(panel);
        _assistantChat = panel;
        // The panel is placed in the docked host here; floating is handled afterwards by the
        // caller.
        AssistantHost.Child = panel;
        RefreshAssistantStatus();
        return panel;
    }

    /// <summary>
    /// Ready and ReadyWithWarnings get a composed line with version and auth; every other stage
    /// shows the setup's own message.
    /// </summary>
    private static string DescribeAssistantSetup(AssistantSetup setup) => setup.Stage switch
    {
        SetupStage.Ready => $"CLI do assistente {setup.Version} ({setup.AuthDescription}): pronto para uso com o desenho.",
        SetupStage.ReadyWithWarnings => $"CLI do assistente {setup.Version} ({setup.AuthDescription}): pronto, com avisos.",
        _ => setup.Message,
    };

    internal string UndoAllAssistantChanges()
    {
        // Undo is refused while a prompt command is running; the same message is written to the
        // command line and returned to the panel.
        if (ActiveDocument is null) return "Nenhum desenho ativo.";
        if (_processor.IsCommandActive) return "Conclua ou cancele o comando atual antes de desfazer.";
        var message = AssistantEngine.UndoAll(ActiveDocument);
        WriteLine(message);
        return message;
    }

    /// <summary>
    /// Key built from the active drawing's file path, null for an unsaved drawing, and its name.
    /// </summary>
    private string AssistantDrawingKey => ViewModels.AssistantHistory.DrawingKey(_activeDrawing?.Document.FilePath, DrawingName);

    internal string? UndoLastAssistantRequest()
    {
        // Unlike UndoAll, this returns null with no message when there is no document or a command
        // is active.
        if (ActiveDocument is null || _processor.IsCommandActive) return null;
        var message = AssistantEngine.UndoLastRequest(ActiveDocument);
        if (message is null) return null;
        WriteLine("Assistente: " + message);
        return message;
    }

    private void OnAssistantToggleClick(object? sender, RoutedEventArgs e) => ShowAssistantPanel();

    /// <summary>PNG de um render só de leitura do desenho ATIVO: o enquadramento de uma modificação
    /// (<paramref name="modificationBounds"/>) ou, sem ela, a tela atual.</summary>
    internal byte[]? RenderActiveDocumentPng(int width, int height, BoundingBox3d? modificationBounds)
    {
        // Without a display list there is nothing to render, so the caller gets null.
        var shared = GaW.DisplayList;
        if (shared is null) return null;

        // A fresh viewport is used, so the on-screen view is never moved by this render.
        var viewport = new Viewport();
        viewport.SetSize(width, height);
        if (modificationBounds is { } box && !box.IsEmpty)
            viewport.ZoomToBox(box, 0.05);                        // o recorte da modificação
        else
        {
            var current = GaW.Viewport;
            // Bottom-left and top-right screen corners are converted to world space; Min/Max below
            // orders them whichever way the Y axis points.
            var (x0, y0) = current.ScreenToWorld(0, current.Height);
            var (x1, y1) = current.ScreenToWorld(current.Width, 0);
            var visible = new BoundingBox3d(
                new Vector3d(Math.Min(x0, x1), Math.Min(y0, y1), 0),
                new Vector3d(Math.Max(x0, x1), Math.Max(y0, y1), 0));
            // The whole drawing is used when the visible box is empty or the view has zero width;
            // the 5% margin is added only when the visible box was empty.
            viewport.ZoomToBox(visible.IsEmpty || current.Width < 1 ? shared.Extents : visible,
                visible.IsEmpty ? 0.05 : 0);                      // a tela atual; sem vista, o desenho
        }
        // The image cache and renderer are local and disposed at the end, so nothing from this
        // render outlives the call.
        using var images = new RasterImageCache { Synchronous = true };
        using var renderer = new SceneRenderer { Options = GaW.Options, Images = images, Map = GaW.Map };
        // Off-screen RGBA surface of the requested size, premultiplied alpha.
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));

        renderer.Render(surface.Canvas, viewport, shared, null, true);
        using var image = surface.Snapshot();
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 90);
        return encoded.ToArray();
    }

    /// <summary>Pasta do autosave de IA da sessão.</summary>
    internal static string AiAutosaveFolder
    {
        // Static storage, so every window shares one session folder.
        get => _aiAutosaveFolder;
        set => _aiAutosaveFolder = value;
    }

    private void InitializeCrashRecovery()
    {
        // Autosave runs every three minutes for the window's lifetime.
        _aiAutosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
        _aiAutosaveTimer.Tick += OnAiAutosaveTick;
        _aiAutosaveTimer.Start();
        Closed += CancelOwnedAsyncOnClosed;
    }

    internal bool IsAiGeneratedDocument(Document document)
    {
        // Asking creates the assistant engine if it did not exist yet.
        return AssistantEngine.Session.IsCreatedDocument(document);
    }

    /// <summary>
    /// Caminho do autosave de IA de um desenho: a pasta da sessão (<see cref="AiAutosaveFolder"/>) +
    /// nome do desenho, o hash FNV-1a do caminho-fonte em maiúsculas (8 hex) e a extensão do formato
    /// nativo do desenho. O hash é determinístico: o mesmo desenho sempre regrava o mesmo arquivo.
    /// </summary>
    internal string AiAutosavePath(Document document)
    {
        // A document may have no tab, and then the name falls back to its file name or
        // "JalteTia".
        var tab = _drawings.FirstOrDefault(t => ReferenceEquals(t.Document, document));
        var name = Path.GetFileNameWithoutExtension(document.FilePath ?? tab?.Name ?? "JalteTia");
        // An unsaved drawing hashes its tab name behind a NUL prefix, which no real path can
        // contain, so it cannot collide with a saved file's path.
        var basis = document.FilePath ?? "\u0000unsaved:" + (tab?.Name ?? name);
        // FNV-1a over the upper-cased text; uint multiplication wraps modulo 2^32, and
        // upper-casing makes paths differing only in letter case share one file.
        var hash = 0x811C9DC5u;
        foreach (var ch in basis.ToUpperInvariant())
            hash = (hash ^ ch) * 0x01000193u;
        // Characters invalid in file names become underscores, so "a:b" becomes "a_b".
        var safeName = string.Concat(name.Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c));
        var extension = JalteTia.IO.CadFileWriter.DefaultFormat(document).Extension;
        // Example: name "Lote 3" with hash 0x0A1B2C3D gives "Lote 3-0A1B2C3D" plus the format's
        // extension, inside the session folder.
        return Path.Combine(AiAutosaveFolder, string.Create(CultureInfo.InvariantCulture, $"{safeName}-{hash:X8}{extension}"));
    }

    /// <summary>Grava o autosave de IA de cada desenho criado pelo assistente que esteja modificado e
    /// apaga o dos não modificados. Devolve os caminhos gravados.</summary>
    internal IReadOnlyList<string> CollectAiAutosavePaths()
    {
        var paths = new List<string>();
        // Iterates a copy of the tab list, so tabs opened or closed during a save do not disturb
        // the loop.
        foreach (var tab in _drawings.ToList())
        {
            var document = tab.Document;
            if (!IsAiGeneratedDocument(document)) continue;
            var savePath = AiAutosavePath(document);
            // An unmodified drawing has its autosave file removed and is not listed.
            if (!document.IsModified) { TryDeleteAiAutosaveFiles(savePath); continue; }
            try
            {
                // The folder is created on every save; CreateDirectory does nothing if it already
                // exists.
                Directory.CreateDirectory(AiAutosaveFolder);
                JalteTia.IO.CadFileWriter.SaveCopy(document, savePath, JalteTia.IO.CadFileWriter.DefaultFormat(document));
                paths.Add(savePath);
                AppLog.Info("AI autosave: salvo em '" + savePath + "'");
            }
            catch (Exception ex) when (ex is JalteTia.IO.CadSaveException or IOException or UnauthorizedAccessException)
            {
                AppLog.Error("AI autosave: falha em " + savePath, ex);
            }
        }
        return paths;
    }

    internal static IReadOnlyList<(string Path, string Label)> AiSessionModels()
    {
        // Copies the pending autosave entries into a list.
        return [.. PendingAiAutosavePaths()];
    }
}
