using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Threading;

using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Docking;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.App;

/// <summary>Implementa ICadHost - contrato entre o App e os comandos do Editor.</summary>
public partial class MainWindow : Avalonia.Controls.Window, ICadHost
{
    /// <summary>
    /// Aplica uma divisão recém-calculada, encerra a edição pendente e relata o resultado no
    /// painel da Divisão e na linha de comando. Num erro de validação, só avisa.
    /// </summary>
    private bool TryApplyDivision(Func<PlainApplied> apply)
    {
        try
        {
            // apply() runs before any state is touched, so a validation failure leaves the pending
            // preview and handle edit as they were.
            var applied = apply();
            // The preview must be cleared before Close. Otherwise CanHideDivisionPanel still sees
            // a pending division, refuses to hide and schedules CloseDivision.
            _divisionSession = null;
            _divisionPanel?.Close();
            _divisionHandleEdit = null;
            _divisionPanel?.ShowResult(
                cpk.iqh.Bba() + applied.Parts.Count + cpk.iqh.BbD() + applied.Parts.FirstOrDefault()?.Layer.Name + cpk.iqh.Bbd() + cpk.iqh.BaZ() + cpk.iqh.BbE(), null, 0, false);
            _divisionPanel?.SetHint(cpk.iqh.Bbe());
            WriteLine(cpk.iqh.BbF() + string.Join(cpk.iqh.lQ(), applied.Rows.Select(row => row.Label)) + cpk.iqh.BBR());
            RefreshCanvas();
            return true;
        }
        catch (InvalidOperationException ex)
        {
            WriteLine(cpk.iqh.BBA() + ex.Message + cpk.iqh.BbC());
            _divisionPanel?.SetHint(cpk.iqh.Bbc() + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Guarda do painel da divisão: com uma divisão pendente, recusa o fechamento e agenda o
    /// encerramento dela (uma única vez).
    /// </summary>
    private bool CanHideDivisionPanel()
    {
        if (_divisionSession == null || _divisionCloseRequested)
        {
            return true;
        }
        // Set the flag before posting so the hide that CloseDivision triggers is let through,
        // and repeated hide attempts do not queue more closes.
        _divisionCloseRequested = true;
        // Posted rather than called, so the close runs after the dock manager has finished
        // handling the refused hide.
        Dispatcher.UIThread.Post(CloseDivision);
        return false;
    }

    /// <summary>
    /// Pega uma alça da divisão para editá-la interativamente: sem divisão pendente, as alças
    /// são as das divisões gravadas; com ela, as alças de ajuste vêm primeiro.
    /// </summary>
    private void BeginDivisionHandleEdit(int index)
    {
        if (_divisionSession == null)
        {
            var session = _editor;
            // _divisionHandles holds the handles of saved divisions. An index outside it falls
            // through to the preview branch, which also rejects it while no preview exists.
            if (session != null && index >= 0 && index < _divisionHandles.Count)
            {
                var (record, order, _) = _divisionHandles[index];
                _processor.RunInternal(cpk.iqh.BBv(), async () =>
                {
                    if (_divisionPanel != null)
                    {
                        _divisionHandleEdit = await _divisionPanel.StartHandleEdit(record);
                    }
                });
                GaW.Focus();
                return;
            }
        }

        // Handle indices list the preview's adjust handles first, so subtracting their count maps
        // the index into preview.Handles. With no preview the offset is 0 and nothing below runs,
        // because preview is null.
        index -= _divisionSession?.AdjustHandles.Count ?? 0;
        // Read the field once so the check and the lambda below use the same preview, even if the
        // field is cleared while the internal run is pending.
        var preview = _divisionSession;
        if (preview != null && _editor != null && index >= 0 && index < preview.Handles.Count)
        {
            // Copy the area now. The async body runs later, when the preview handle list may
            // already be different.
            var area = preview.Handles[index].Item4;
            _processor.RunInternal(cpk.iqh.BBv(),
                async () =>
                {
                    if (_divisionPanel != null)
                    {
                        _divisionHandleEdit = await _divisionPanel.StartHandleEdit(area, qIndex: index);
                    }
                });
            GaW.Focus();
        }
    }

    /// <summary>
    /// Pede uma resposta ao usuário numa execução interna. Sem sessão de edição, ou com um comando
    /// já ativo, devolve nulo de imediato.
    /// </summary>
    private Task<PromptResult?> RequestPromptAsync(string message, PickFilter? filter, bool allowEmpty)
    {
        // Continuations run asynchronously so that completing the prompt does not resume the
        // awaiting caller inline, inside the command runner's own call stack.
        var completion = new TaskCompletionSource<PromptResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one command may be active. A request made while one runs, or with no editor
        // session, completes at once with null instead of queueing.
        if (_editor is not { } session || _processor.IsCommandActive)
        {
            completion.SetResult(null);
            return completion.Task;
        }

        _processor.RunInternal(cpk.iqh.BBv(), () => CompletePromptAsync(session, message, filter, allowEmpty, completion));
        GaW.Focus();
        return completion.Task;
    }

    /// <summary>
    /// Pede um ponto ao usuário numa execução interna. Sem sessão de edição, ou com um comando
    /// já ativo, devolve nulo de imediato.
    /// </summary>
    private Task<Vector3d?> RequestPointAsync(string message)
    {
        var completion = new TaskCompletionSource<Vector3d?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_editor is not { } session || _processor.IsCommandActive)
        {
            completion.SetResult(null);
            return completion.Task;
        }

        _processor.RunInternal(cpk.iqh.BBv(), () => CompletePointAsync(session, message, completion));
        GaW.Focus();
        return completion.Task;
    }

    /// <summary>
    /// Pede uma sequência de pontos ao usuário numa execução interna. Sem sessão de edição, ou
    /// com um comando já ativo, devolve nulo de imediato.
    /// </summary>
    private Task<List<Vector3d>> RequestPointsAsync(string message)
    {
        var completion = new TaskCompletionSource<List<Vector3d>>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_editor is not { } session || _processor.IsCommandActive)
        {
            // The result is null even though the declared type is non-nullable. Callers must check
            // for null before using the list.
            completion.SetResult(null!);
            return completion.Task;
        }

        _processor.RunInternal(cpk.iqh.BBv(), () => CompletePointsAsync(session, message, completion));
        GaW.Focus();
        return completion.Task;
    }

    /// <summary>
    /// Pede um texto ao usuário numa execução interna. Sem sessão de edição, ou com um comando
    /// já ativo, devolve nulo de imediato.
    /// </summary>
    private Task<string> RequestStringAsync(string message)
    {
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_editor is not { } session || _processor.IsCommandActive)
        {
            // As with the point list, a refused request yields null, not an empty string.
            completion.SetResult(null!);
            return completion.Task;
        }

        _processor.RunInternal(cpk.iqh.BBv(), () => CompleteStringAsync(session, message, completion));
        GaW.Focus();
        return completion.Task;
    }

    #region ========= MENU DA DIVISÃO =========
    /// <summary>
    /// Acrescenta ao menu o item de divisão do perímetro e, quando o perímetro já tem divisões
    /// gravadas, o item de redivisão.
    /// </summary>
    private void AddDivisionMenuItems(
        ItemCollection items, Document document, Polyline? polyline)
    {
        var divideItem = MenuItem(cpk.iqh.Bbf(), () => StartDivision(document, polyline), null, cpk.iqh.BbG());
        divideItem.Name = cpk.iqh.Bbg();
        items.Add(divideItem);

        string? perimeterId = GeoPerimeter.Read(document, polyline)?.Settings.Id;
        // Perimeter ids are compared ordinally. The redivide item appears only if at least one
        // saved division has this perimeter as its source.
        if (perimeterId != null && GeoDivision.All(document).Any(record => string.Equals(record.MatrixId, perimeterId, StringComparison.Ordinal)))
        {
            var redivideItem = MenuItem(cpk.iqh.BbH(), () => StartRedivision(document, polyline), null, cpk.iqh.tO());
            redivideItem.Name = cpk.iqh.Bbh();
            items.Add(redivideItem);
        }
    }
    #endregion

    #region ======================== DOCKING SYSTEM ========================
    /// <summary>Quando true, a janela restaura o layout de painéis gravado em vez do padrão.</summary>
    public static bool RestoreInterfaceLayout { get; set; }

    /// <summary>Sistema de docking da janela principal.</summary>
    internal JalteTia.App.Docking.DockManager Docking => _dockManager ?? throw new InvalidOperationException(cpk.iqh.BbI());

    internal JalteTia.App.Controls.BlocksPanel BlocksPanelControl => _blocksPanel;

    /// <summary>
    /// Monta o docking: uma zona por borda, as guias de encaixe, o registro dos painéis e o layout
    /// gravado ou o padrão.
    /// </summary>
    private void SetupDocking()
    {
        var zones = new Dictionary<DockSide, JalteTia.App.Docking.DockZone>();
        foreach (var entry in new (DockSide, Panel)[]
                 {
                     (JalteTia.App.Docking.DockSide.Left, LeftDockHost), (JalteTia.App.Docking.DockSide.Right, RightDockHost), (JalteTia.App.Docking.DockSide.Top, TopDockHost),
                     (JalteTia.App.Docking.DockSide.Bottom, BottomDockHost)
                 })
        {
            var (side, host) = entry;
            var zone = new JalteTia.App.Docking.DockZone(side);
            host.Children.Add(zone);
            zones[side] = zone;
        }

        foreach (var (side, otherSide, _, _) in new (DockSide, DockSide, Panel, Panel)[]
                 {
                     (JalteTia.App.Docking.DockSide.Left, JalteTia.App.Docking.DockSide.Right, LeftDockHost, RightDockHost), (JalteTia.App.Docking.DockSide.Right, JalteTia.App.Docking.DockSide.Left,
                         RightDockHost, LeftDockHost)
                 })
        {
            // Only the left and right zones get a cap. Top and bottom have no MaxSize here.
            zones[side].MaxSize = () =>
            {
                double otherSize = 0;
                if (zones.TryGetValue(otherSide, out var otherZone) && otherZone.IsVisible)
                {
                    otherSize = otherZone.GroupsSize;
                }

                // Both sides share a 480 px budget. For example, if the right zone is visible with
                // groups 300 px wide, the left may grow to at most 180. A hidden opposite side
                // counts as 0, and the result never drops below 0.
                return Math.Max(480d - otherSize, 0);
            };
        }

        var guides = new JalteTia.App.Docking.DockGuides();
        CanvasArea.Children.Add(guides);
        // The workspace rectangle starts below the tabs. When the layout is not restored it also
        // starts right of the navigation strip, or 4 px when the strip is hidden, and loses 8 px
        // of width, with width and height clamped at 0.
        _dockManager = new JalteTia.App.Docking.DockManager(this, zones, CanvasArea, guides,
            () => RestoreInterfaceLayout
                ? new Avalonia.Rect(new Avalonia.Point(0, _documentTabs.TabHeight), CanvasArea.Bounds.Size)
                : new Avalonia.Rect(
                    new Avalonia.Point(
                        _documentTabs.NavigationStrip.IsVisible ? _documentTabs.NavigationStrip.Bounds.Width : 4, _documentTabs.TabHeight),
                    new Avalonia.Size(
                        Math.Max(0, CanvasArea.Bounds.Width - (_documentTabs.NavigationStrip.IsVisible ? _documentTabs.NavigationStrip.Bounds.Width : 4) - 8),
                        Math.Max(0, CanvasArea.Bounds.Height - _documentTabs.TabHeight))),
            CreateDefaultLayout)
        {
            GuideOuterArea = () => _documentTabs.PagePlaneScreenRect(),
        };
        GaW.PointerEntered += OnCanvasPointerEntered;

        _pointsPanel = CreatePointsPanel();
        _geoPanel = CreateGeoPanel();
        _sigefTablePanel = CreateGuidesPanel();
        _blocksPanel = new BlocksPanel(() => _editor?.Document)
                    { Insert = InsertBlock };
        _documentsPanel = CreateDocumentsPanel();
        _divisionPanel = CreateDivisionPanel();

        _dockManager.Register(new DockablePanel(cpk.iqh.ap(), cpk.iqh.BaA(), PropertiesPanel));
        _dockManager.Register(new DockablePanel(cpk.iqh.aQ(), cpk.iqh.ov(), Gar));
        _dockManager.Register(new DockablePanel(cpk.iqh.aq(), cpk.iqh.YD(), _pointsPanel) { Shown = OnSurveyPanelShown });
        _dockManager.Register(new DockablePanel(cpk.iqh.aR(), cpk.iqh.UH(), _geoPanel) { Shown = OnGeoPanelShown });
        _dockManager.Register(new DockablePanel(cpk.iqh.ar(), cpk.iqh.VW(), _sigefTablePanel) { Shown = OnGuidesPanelShown });
        _dockManager.Register(new DockablePanel(cpk.iqh.@as(), cpk.iqh.BAZ(), _blocksPanel) { Shown = OnBlocksPanelShown });
        _dockManager.Register(new DockablePanel(cpk.iqh.aS(), cpk.iqh.uW(), _documentsPanel) { Shown = LoadEngineeringPanel });
        // The division panel is the only one with a Hiding guard, so it can refuse to close while
        // a division is pending.
        _dockManager.Register(new DockablePanel(cpk.iqh.aT(), cpk.iqh.Bbi(), _divisionPanel) { Hiding = CanHideDivisionPanel });
        _reportPanel = CreateExternalReferencesPanel();
        _dockManager.Register(new DockablePanel(cpk.iqh.at(), cpk.iqh.BbJ(), _reportPanel) { Shown = OnReportPanelShown });
        _urbanPanel = NewUrbanPanel();
        _dockManager.Register(new DockablePanel(cpk.iqh.aU(), cpk.iqh.Bbj(), _urbanPanel) { Shown = OnMemorialPanelShown });
        _loteamentoPanel = CreateLoteamentoPanel();
        _dockManager.Register(new DockablePanel(cpk.iqh.au(), cpk.iqh.anF(), _loteamentoPanel) { Shown = OnCutsPanelShown });
        _surfacesPanel = CreateSurfacesPanel();
        _dockManager.Register(new DockablePanel(cpk.iqh.aV(), cpk.iqh.arU(), _surfacesPanel) { Shown = OnTopoPanelShown });
        _reurbPanel = CreateReurbPanel();
        _dockManager.Register(new DockablePanel(cpk.iqh.av(), cpk.iqh.BbK(), _reurbPanel) { Shown = OnNotesPanelShown });
        JalteTia.App.Docking.InterfaceLayout layout;
        // A stored layout is used only when restoring is enabled and one loads. Otherwise the
        // default layout is used.
        if (!(RestoreInterfaceLayout && InterfaceLayoutStore.LoadCurrent() is InterfaceLayout saved))
        {
            saved = CreateDefaultLayout();
        }

        layout = saved;
        _dockManager.Apply(layout);
        // Subscribe after Apply, so applying the initial layout does not immediately write it back
        // to the store.
        _dockManager.Changed += SaveDockLayout;
        _dockManager.SideResized += OnDockSideResized;
        _dockManager.Changed += UpdatePanelMenuChecks;
        _dockManager.Changed += OnDockLayoutChanged;
        _dockManager.ShowWhileSuppressed = CanShowWhileSuppressed;
        if (CanvasArea.Parent is Avalonia.Controls.Control parent)
        {
            // Refit the sides whenever the canvas container is resized.
            parent.SizeChanged += (_, _) => RequestDockFit();
        }

        // Request an initial fit, since the first layout pass may not yet have given the window
        // its size.
        RequestDockFit();
    }

    /// <summary>
    /// Reajusta as laterais para caberem na largura disponível, descontando o que cada zona
    /// visível ocupa além dos seus grupos.
    /// </summary>
    private void RebalanceDockSides()
    {
        if (_dockManager == null)
        {
            return;
        }

        // Do not refit while the user drags a side splitter.
        if (_dockManager.Zone(JalteTia.App.Docking.DockSide.Left).IsResizing || _dockManager.Zone(JalteTia.App.Docking.DockSide.Right).IsResizing)
        {
            return; // arrastando: a largura é a do usuário
        }

        // The width being shared is the canvas plus both side hosts, i.e. everything the sides may
        // take back from the canvas.
        double available = CanvasArea.Bounds.Width + LeftDockHost.Bounds.Width + RightDockHost.Bounds.Width;
        if (available <= 0)
        {
            return; // janela ainda sem tamanho
        }

        double excess = 0;
        foreach (var (
                     side, host) in new (DockSide, Panel)[] { (JalteTia.App.Docking.DockSide.Left, LeftDockHost), (JalteTia.App.Docking.DockSide.Right, RightDockHost) })
        {
            var zone = _dockManager.Zone(side);
            if (zone is not null && zone.IsVisible)
            {
                // The excess is what a visible host occupies beyond its panel groups. It is
                // subtracted so that FitSides divides only the space for groups.
                excess += Math.Max(0, host.Bounds.Width - zone.GroupsSize);
            }
        }

        // 360 px is kept for the canvas. For example, 1400 available with 20 of excess leaves 1020
        // for the side groups.
        _dockManager.FitSides(available - 360 - excess);
    }

    /// <summary>
    /// Layout padrão dos painéis; a largura das laterais vem do recurso de tema, ou 300 px.
    /// </summary>
    private JalteTia.App.Docking.InterfaceLayout CreateDefaultLayout()
    {
        // The resource must be a boxed double. A missing resource, or one of another type such as
        // int, falls back to 300.
        if (!this.TryFindResource(cpk.iqh.Bbk(), out object? resource)
            || resource is not double width)
        {
            width = 300;
        }

        double sideWidth = width;
        return new JalteTia.App.Docking.InterfaceLayout
        {
            Panels =
            [
                new () { Id = cpk.iqh.ap (), State = JalteTia.App.Docking.PanelState.Docked, Side = JalteTia.App.Docking.DockSide.Right, Group =0, Weight = 0.4 },
                new () { Id = cpk.iqh.@as (), State = JalteTia.App.Docking.PanelState.Hidden, LastState = JalteTia.App.Docking.PanelState.Docked, Side = JalteTia.App.Docking.DockSide.Right, Group =0, Order = 1, Weight = 0.4 },
                new () { Id = cpk.iqh.aQ (), State = JalteTia.App.Docking.PanelState.Docked, Side = JalteTia.App.Docking.DockSide.Right, Group =1, Weight = 0.6 },
                new () { Id = cpk.iqh.aq (), State = JalteTia.App.Docking.PanelState.Hidden, LastState = JalteTia.App.Docking.PanelState.Floating, Side = JalteTia.App.Docking.DockSide.Bottom, Width = 1000, Height = 480 },
                new () { Id = cpk.iqh.aR (), State = JalteTia.App.Docking.PanelState.Hidden, LastState = JalteTia.App.Docking.PanelState.Docked, Side = JalteTia.App.Docking.DockSide.Left, Group =0, Weight = 1 },
                new () { Id = cpk.iqh.ar (), State = JalteTia.App.Docking.PanelState.Hidden, LastState = JalteTia.App.Docking.PanelState.Docked, Side = JalteTia.App.Docking.DockSide.Bottom, Group =0, Weight = 1 },
                new () { Id = cpk.iqh.aS (), State = JalteTia.App.Docking.PanelState.Hidden, LastState = JalteTia.App.Docking.PanelState.Docked, Side = JalteTia.App.Docking.DockSide.Right, Group =2, Weight = 8 },
                new () { Id = cpk.iqh.aT (), State = JalteTia.App.Docking.PanelState.Hidden, LastState = JalteTia.App.Docking.PanelState.Docked, Side = JalteTia.App.Docking.DockSide.Left, Group =0, Order =1, Weight = 1 },
                new () { Id = cpk.iqh.at (), State = JalteTia.App.Docking.PanelState.Hidden, LastState = JalteTia.App.Docking.PanelState.Floating, Side = JalteTia.App.Docking.DockSide.Left, Width = 520, Height = 460 },
                new () { Id = cpk.iqh.aU (), State = JalteTia.App.Docking.PanelState.Hidden,
                                 LastState = JalteTia.App.Docking.PanelState.Docked, Side = JalteTia.App.Docking.DockSide.Left, Group =1,  Weight = 1 },
                new () { Id = cpk.iqh.au (), State = JalteTia.App.Docking.PanelState.Hidden,
                                 LastState = JalteTia.App.Docking.PanelState.Docked, Side = JalteTia.App.Docking.DockSide.Left, Group =1, Order =1,Weight = 1 },
                new () { Id = cpk.iqh.aV (), State = JalteTia.App.Docking.PanelState.Hidden,
                                 LastState = JalteTia.App.Docking.PanelState.Docked, Side = JalteTia.App.Docking.DockSide.Left, Group =1, Order =2,Weight = 1 },
                new () { Id = cpk.iqh.av (), State = JalteTia.App.Docking.PanelState.Hidden,
                                 LastState = JalteTia.App.Docking.PanelState.Docked, Side = JalteTia.App.Docking.DockSide.Left, Group =1, Order =3,Weight = 1 }
            ],
            Sides = new Dictionary<JalteTia.App.Docking.DockSide, double>
                { [JalteTia.App.Docking.DockSide.Left] = sideWidth, [JalteTia.App.Docking.DockSide.Right] = sideWidth, [JalteTia.App.Docking.DockSide.Top] = 220, [JalteTia.App.Docking.DockSide.Bottom] = _bottomDockSize }
        };
    }

    /// <summary>Salva o layout atual (chamado após qualquer mudança via DockManager).</summary>
    private void SaveDockLayout()
    {
        // Nothing is saved while a layout restore is pending or saving is suppressed, so
        // intermediate states never overwrite the stored layout.
        if (_dockManager != null && _pendingLayoutRestore == null && !_suppressLayoutSave)
        {
            JalteTia.App.Docking.InterfaceLayoutStore.SaveCurrent(_dockManager.Layout);
        }
    }

    /// <summary>
    /// Recarrega os painéis visíveis. O painel de engenharia, quando oculto, é pré-carregado se o
    /// documento já tem perímetro ou núcleo.
    /// </summary>
    private void ReloadVisiblePanels()
    {
        if (_dockManager == null)
        {
            return;
        }

        if (_dockManager.IsVisible(cpk.iqh.aq()))
        {
            _pointsPanel?.Reload();
        }

        if (_dockManager.IsVisible(cpk.iqh.@as()))
        {
            _blocksPanel?.Reload();
        }

        if (_dockManager.IsVisible(cpk.iqh.aR()))
        {
            var geoPanel = _geoPanel;
            // Do not reload the geo panel while it is drawing, so an interactive drawing is not
            // interrupted.
            if (geoPanel is { IsDrawing: false })
            {
                _geoPanel.Reload();
            }
        }

        if (_dockManager.IsVisible(cpk.iqh.ar()))
        {
            _sigefTablePanel?.Reload();
        }

        // Mark the engineering panel stale first. Only a visible load or a preload below clears
        // the need to load it again when shown.
        _engineeringPanelStale = true;
        if (_dockManager.IsVisible(cpk.iqh.aS()))
        {
            LoadEngineeringPanel();
        }
        else if (_documentsPanel is { } engineeringPanel)
        {
            var document = _document;
            if (document is not null
                && (GeoPerimeter.Read(document, null) is not null
                    || ReurbDocBuilder.HasNucleus(document)))
            {
                // Preload only when the document already has a perimeter or a nucleus. An empty
                // document leaves the panel stale until it is shown.
                _engineeringPanelStale = false; // já havia obra: o painel é pré-carregado
                engineeringPanel.Preload();
            }
        }
    }

    /// <summary>
    /// Insere um bloco do painel Blocos: envia o comando preparatório e o comando recebido e
    /// devolve o foco ao canvas.
    /// </summary>
    private void InsertBlock(
        string command)
    {
        // The preparatory command is submitted before the block command, and both are queued in
        // this order.
        _processor.Submit(cpk.iqh.ayf());
        _processor.Submit(command);
        GaW.Focus();
    }

    /// <summary>Mostra ou oculta o painel Blocos.</summary>
    public void ShowBlocksPanel(
        bool? visible = null) =>
        Docking.SetVisible(cpk.iqh.@as(), visible ?? GetToggledVisibility(cpk.iqh.@as()));

    /// <summary>
    /// Controla a visibilidade de um painel por identificador. O Assistente e as janelas à parte
    /// têm tratamento próprio; os demais passam pelo docking.
    /// </summary>
    public bool SetPanelVisible(
        string id, bool visible)
    {
        // These ids are not dock panels. They are handled here so they never reach the dock
        // manager lookup.
        if (id == cpk.iqh.aW())
        {
            ShowAssistantPanel(visible);
            return true;
        }

        if (id == cpk.iqh.aw())
        {
            OutputPanel.IsVisible = visible;
            return true;
        }

        if (id == cpk.iqh.xg())
        {
            ShowToolWindow(visible);
            return true;
        }

        if (id == cpk.iqh.aNe())
        {
            ShowInspectorWindow(visible);
            return true;
        }

        // An id that is not registered returns false, and visibility is left unchanged.
        if (_dockManager?.Panels.Any(panel => panel.Id == id) != true)
        {
            return false;
        }

        _dockManager.SetVisible(id, visible);
        return true;
    }

    /// <summary>Indica se um painel está visível.</summary>
    public bool IsPanelVisible(
        string id)
    {
        if (id == cpk.iqh.aW())
        {
            return AssistantDock.IsVisible || _assistantWindow != null;
        }

        if (id == cpk.iqh.aw())
        {
            return OutputPanel.IsVisible;
        }

        if (id == cpk.iqh.xg())
        {
            return _toolWindow != null;
        }

        if (id == cpk.iqh.aNe())
        {
            return _inspectorWindow != null;
        }

        // The registration check comes first, so an unknown id reports false instead of being
        // passed to IsVisible.
        return _dockManager?.Panels.Any(panel => panel.Id == id) == true
               && _dockManager.IsVisible(id);
    }

    #endregion
}
