/*
 * Connects the window's display settings and polyline grip menus to the editing core. Display
 * options come from the settings file through Bind and ApplyDisplay, can be changed by the
 * graphics dialog (ApplyGraphics) or by system variables, and are written back by PersistDisplay.
 * Grip menus follow the hover grip: UpdateGripHover finds a selected polyline vertex with actions,
 * GripContextMenu opens a popup for it, and a 400 ms timer delays closing it. A picked action runs
 * as an internal command. The hatch ribbon tab works in two modes: while no command runs and the
 * selection is only solid-fill hatches, its buttons edit those hatches; otherwise they send input
 * to the running command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Layout;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Scene;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.App;

/// <summary>Hlavní okno: host příkazů nad editačním jádrem.</summary>
public partial class MainWindow : Window, ICadHost
{
    /// <summary>Limit pro kreslení textu v typových čarách (0 = vypnuto).</summary>
    public int LineTypeTextLimit
    {
        get => _lineTypeTextLimit;
        set
        {
            // Clamping here covers every caller, including the LINETYPETEXT variable and
            // ApplyDisplay, before the value reaches GaW; for example -5 becomes 0, which turns
            // text drawing off.
            _lineTypeTextLimit = Math.Clamp(value, 0, 10_000_000);
            GaW.LineTypeTextLimit = _lineTypeTextLimit;
        }
    }

    public void ApplyGraphics(GraphicsConfigState state)
    {
        GaW.RendererPreference = state.Renderer;
        // GPU rain follows the renderer choice: it is off only when Skia is forced, and stays on
        // for Auto and Gpu.
        WaterScene.UseGpuRain = state.Renderer != RendererPreference.Skia;
        GaW.LineSmoothing = state.LineSmoothing;
        GaW.SmoothWheelZoom = state.SmoothWheel;

        GaW.ViewTransitions = state.VtEnable;
        GaW.ViewTransitionMs = state.VtDuration;
        // Low latency and GPU choice take effect only once the view is created again.
        bool latencyChanged = state.LowLatency != _lowLatency || !string.Equals(state.Gpu, _gpuName, StringComparison.OrdinalIgnoreCase);
        _lowLatency = state.LowLatency;
        _gpuName = state.Gpu;
        // Every dialog apply is saved at once, including options that only take effect after the
        // view is recreated.
        this.PersistDisplay();

        if (latencyChanged)
        {
            WriteLine("3D view-Switch switch does not take effect until DEPPIV rivet Bind when you change " +
                                "Your Editor modes → in order IBocean 3D zone or Restart Program.");
        }
    }

    /// <summary>Aktuální stav grafických voleb pro dialog.</summary>
    public GraphicsConfigState GraphicsState()
        => new GraphicsConfigState(
            GaW.RendererPreference, GaW.LineSmoothing, GaW.SmoothWheelZoom,
            GaW.ViewTransitions, GaW.ViewTransitionMs,
            GaW.ActiveRenderer, GaW.RendererDevice, GaW.GpuUnavailableReason)
        { LowLatency = _lowLatency, Gpu = _gpuName,
          Adapters = Services.PresentationSetup.Adapters,
          ChosenAdapter = Services.PresentationSetup.ChosenAdapter };

    private void PersistDisplay()
    {
        // No save is attempted while the settings reported a load error, so that file is not
        // replaced by in-memory values.
        if (_settings.LoadError != null) return;
        // The section is rebuilt from live state in GaW, the window fields and the defaults, so
        // values not changed by the caller are also written with their current values.
        var display = new Rendering.Settings.JalteTiaSettings.DisplaySection
        {
            Renderer = NameOf(GaW.RendererPreference), LineSmoothing = GaW.LineSmoothing,
            VtEnable = GaW.ViewTransitions, VtDuration = GaW.ViewTransitionMs,
            SmoothWheel = GaW.SmoothWheelZoom, ZoomFactor = GaW.ZoomFactor,
            LowLatency = _lowLatency, Gpu = _gpuName, Theme = ThemeSetting,
            LineTypeTextLimit = _lineTypeTextLimit, CommandLineDocked = IsCommandLineDocked,
            CommandLineOpacity = CommandLineOpacity, CliPromptLines = CliPromptLines,
            SelectionPreview = GaW.SelectionPreview, UcsIcon = GaW.UcsIcon,
            HatchQuickPreview = _defaults.HatchQuickPreview,
            HatchQuickPreviewTimeout = _defaults.HatchQuickPreviewTimeout,
            QpMode = _qpMode,
            AnnoAutoScale = _annoAutoScale,
            AnnoMonitor = _annoMonitor,
        };
        try
        {
            Rendering.Settings.JalteTiaSettings.SaveSection(
                _settings.WritablePath, Rendering.Settings.JalteTiaSettings.DisplayKey, display);
            // The in-memory section is replaced only after the write succeeds, and a success
            // re-arms the one-time error message below.
            _settings.Display = display;
            _graphicsSaveErrorReported = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.Text.Json.JsonException)
        {
            // Every failure goes to the log, but the command line shows it only once until a save
            // succeeds again.
            Services.AppLog.Error("rendering settings save failed " + _settings.WritablePath, ex);
            if (!_graphicsSaveErrorReported)
            {
                WriteLine(
                    $"rendering settings NIT saving to {_settings.WritablePath}: {ex.Message}");
                _graphicsSaveErrorReported = true; // chybu hlásit jen jednou
            }
        }
    }

    private void Bind()
    {
        // A missing display section falls back to a new section with its default values, so all
        // later display options always start from some section.
        ApplyDisplay(_settings.Display ?? new Rendering.Settings.JalteTiaSettings.DisplaySection());
        // The handler is attached after the stored preference has been applied.
        GaW.RendererChanged += OnRendererInitialized;
    }

    private void ApplyDisplay(Rendering.Settings.JalteTiaSettings.DisplaySection d)
    {
        GaW.RendererPreference = ParseRenderer(d.Renderer);
        WaterScene.UseGpuRain = GaW.RendererPreference != RendererPreference.Skia;
        WaterScene.EnableGpuRain();
        GaW.LineSmoothing = d.LineSmoothing;
        GaW.SmoothWheelZoom = d.SmoothWheel;
        // Stored values are clamped to the same ranges the system variables allow, so a
        // hand-edited file cannot push GaW outside them; for example a zoom factor of 150 is read
        // as 100.
        GaW.ZoomFactor = Math.Clamp(d.ZoomFactor, 3, 100);
        // An empty or whitespace GPU name is read as "auto".
        _lowLatency = d.LowLatency; _gpuName = string.IsNullOrWhiteSpace(d.Gpu) ? "auto" : d.Gpu;
        GaW.ViewTransitions = Math.Clamp(d.VtEnable, 0, 7);
        GaW.ViewTransitionMs = Math.Clamp(d.VtDuration, 0, 5000);
        // Goes through the property, so the limit is also pushed to GaW.
        LineTypeTextLimit = Math.Clamp(d.LineTypeTextLimit, 0, 10_000_000);
        GaW.SelectionPreview = Math.Clamp(d.SelectionPreview, 0, 3);
        GaW.UcsIcon = Math.Clamp(d.UcsIcon, 0, 3);
        _defaults.HatchQuickPreview = d.HatchQuickPreview;
        _defaults.HatchQuickPreviewTimeout = Math.Clamp(d.HatchQuickPreviewTimeout, 1, 300);
        _qpMode = ClampOrDefault(d.QpMode, 2, -1);
        _annoAutoScale = ClampOrDefault(d.AnnoAutoScale, 4, -4);
        _annoMonitor = ClampOrDefault(d.AnnoMonitor, 2, -2);
    }

    /// <summary>Převede textový režim z nastavení na volbu rendereru; neznámý → automaticky.</summary>
    private static RendererPreference ParseRenderer(string m)
        => m?.Trim().ToLowerInvariant() switch
        {
            "high"   => RendererPreference.Gpu,
            "medium" => RendererPreference.Skia,
            _        => RendererPreference.Auto,
        };

    /// <summary>
    /// Writes the names ParseRenderer reads. Auto is written as "adapter", which ParseRenderer does
    /// not match and therefore reads back as Auto, so a save and reload keeps the choice.
    /// </summary>
    private static string NameOf(RendererPreference p) => p switch
    {
        RendererPreference.Gpu  => "high",
        RendererPreference.Skia => "medium",
        _ => "adapter",
    };

    /// <summary>Registrace systémových proměnných zobrazení.</summary>
    private void Register(SystemVariables v)
    {
        // Each variable's minimum and maximum match the clamps ApplyDisplay uses for the same
        // setting. Getters and setters go straight to the live state, but only ApplyGraphics calls
        // PersistDisplay, so these changes are saved on the next save.
        v.Register(SystemVariable.Integer("LINETYPETEXT", "Typová čára as text (realnao 2Tupk IMX Alwayson, or low textX)",
                                          0, 10_000_000, () => LineTypeTextLimit,     x => LineTypeTextLimit = x));
        v.Register(SystemVariable.Integer("VTENABLE", "View transitions (0/1/2, 4=js zoom surround)",
                                          0, 7,                                        () => GaW.ViewTransitions,
                   x => GaW.ViewTransitions = x));
        v.Register(SystemVariable.Integer("VTDURATION", "Doba prolínání pohledu (ms)", 0, 5000,
                                          () => GaW.ViewTransitionMs, x => GaW.ViewTransitionMs = x));
        // The boolean is shown as 0 or 1, and any nonzero value switches smooth wheel zoom on.
        v.Register(SystemVariable.Integer("SMOOTHWHEEL", "Plynulé kolečko (zoom prokvou „kuželkou by prachu registrům“)",
                                          0, 1, () => GaW.SmoothWheelZoom ? 1 : 0, x => GaW.SmoothWheelZoom = x != 0));
    }

    // ShowGraphicsConfigAsync: one copy, in MainWindow.SettingsDialogs.cs (GraphicsConfigWindow takes the state and closes with the new one).

    /// <summary>Otevřené kontextové menu gripu, jinak null.</summary>
    internal Popup? GripMenu
        => _gripMenu is { IsOpen: true } ? _gripMenu : null;

    private void HookGripEvents()
    {
        GaW.HoverGripChanged += OnHoverGripChanged;
        GaW.SelectionChanged += OnSelectionChanged;
        GaW.GripClicked += OnGripClicked;
        // The timer is created here, so this must run before GripMenuClosing, CheckGripHover or
        // CloseGripMenu, which all use it.
        _gripMenuCloseTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _gripMenuCloseTimer.Tick += OnGripMenuTimerTick;
    }

    /// <summary>True, dokud běží odložené zavření menu gripu.</summary>
    internal bool GripMenuClosing => _gripMenuCloseTimer.IsEnabled;

    /// <summary>Zavře menu gripu, pokud kurzor není ani nad gripem, ani nad menu.</summary>
    internal void CheckGripHover()
    {
        // Any pending delayed close is cancelled first, then the menu closes at once only when the
        // pointer is neither on a grip nor over the menu's content.
        _gripMenuCloseTimer.Stop();
        if (GaW.HoverGrip is null
            && _gripMenu?.Child?.IsPointerOver != true)
            CloseGripMenu();
    }

    private void UpdateGripHover()
    {
        var hover = GaW.HoverGrip;
        (Polyline Host, int Vertex)? target = null;
        // While a command is running, no grip menu is offered and the case is handled like leaving
        // the grip.
        if (hover is { } p && !_processor.IsCommandActive)
            target = Hit(p);

        if (target is { } t)
        {
            // Coming back to a grip cancels a pending close, so moving briefly off and back does
            // not close the menu.
            _gripMenuCloseTimer.Stop();
            // Nové menu jen při změně gripu nebo když menu není otevřené.
            if (_gripMenuTarget != t || _gripMenu is not { IsOpen: true })
                GripContextMenu(t, hover!.Value);
            // When the grip has not changed and the menu is open, nothing is rebuilt.
            return;
        }

        // Kurzor opustil grip: zavření se odloží přes časovač.
        if (_gripMenu is { IsOpen: true }) _gripMenuCloseTimer.Start();
    }

    /// <summary>Editovatelná vybraná polyline s gripem pod kurzorem, který má nabídku akcí.</summary>
    private (Polyline Host, int Vertex)? Hit(Vector3d p)
    {
        // The hit tolerance is the grip size plus 2 pixels, turned into world units at the current
        // zoom; PickGripMenuItem uses the same formula. For example, a grip size of 5 at 0.1 world
        // units per pixel gives 0.7.
        double tol = GaW.Viewport.PixelsToWorld(GaW.Options.GripSize + 2);
        foreach (var poly in GaW.Selection.OfType<Polyline>())
        {
            // Polylines on locked layers are skipped, as are those carrying GripEdit scratch data.
            if (poly.Layer.IsLocked || poly.GetAppData(GripEdit.ScratchKey) is not null)
                continue;
            int vertex = GripEdit.GripIndex(poly, p, tol);
            // A vertex hit counts only if it has at least one menu action, so a grip without
            // actions falls through to the next selected polyline.
            if (vertex >= 0 && PolylineGrips.MenuFor(poly, vertex).Count > 0)
                return (poly, vertex);
        }
        return null;
    }

    /// <summary>Malé kontextové menu u gripu polyline s akcemi daného vrcholu.</summary>
    private void GripContextMenu(
        (Polyline Host, int Vertex) target, Vector3d worldPoint)
    {
        // Any earlier popup is removed first, so only one grip menu at a time is attached to Gav.
        CloseGripMenu();
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        foreach (var mode in PolylineGrips.MenuFor(target.Host, target.Vertex))
        {
            var item = new Button
            {
                Content = PolylineGrips.Label(mode),
                Name = "GripMenuItem" + mode,
            };
            item.Classes.Add("GripMenuItem");
            // Each button captures its own target and mode; clicking one closes the menu before
            // the action runs.
            item.Click += (_, _) => this.PickGripMenuItem(target, mode);
            stack.Children.Add(item);
        }
        var (popX, popY) = GaW.Viewport.WorldToScreen(worldPoint.X, worldPoint.Y);
        // The popup's corner is placed this many pixels right and down of the grip's screen point,
        // e.g. 11 pixels for a grip size of 5, so the menu does not sit on the grip itself.
        float offset = GaW.Options.GripSize + 6f;
        _gripMenu = new Popup
        {
            Name = "GripContextMenu",
            PlacementTarget = GaW,
            Placement = PlacementMode.AnchorAndGravity,
            PlacementRect = new Rect(popX + offset, popY + offset, 1, 1),
            PlacementAnchor = PopupAnchor.TopLeft,
            PlacementGravity = PopupGravity.BottomRight,
            IsLightDismissEnabled = false,
            Child = new Border { Classes = { "GripMenu" }, Padding = new Thickness(2), BorderThickness = new Thickness(1), Child = stack },
        };
        // Leaving the menu's content closes it at once, without the timer delay used when leaving
        // the grip.
        _gripMenu.Child.PointerExited += (_, _) => this.CloseGripMenu();
        // The popup is attached to Gav's children so it has a parent while open; CloseGripMenu
        // removes it again.
        Gav.Children.Add(_gripMenu);
        _gripMenuTarget = target;
        _gripMenu.IsOpen = true;
    }

    private void CloseGripMenu()
    {
        // Stopping the timer here keeps a later tick from acting on a menu that is already gone.
        _gripMenuCloseTimer.Stop();
        if (_gripMenu is not null)
        {
            _gripMenu.IsOpen = false;
            Gav.Children.Remove(_gripMenu);
        }
        // Target and popup are cleared together, so UpdateGripHover will build a new menu the next
        // time any grip is hovered.
        _gripMenu = null;
        _gripMenuTarget = null;
    }

    /// <summary>Spustí akci vybranou v menu gripu.</summary>
    private void PickGripMenuItem((Polyline Host, int Vertex) target, PolylineGripAction mode)
    {
        // The menu is closed before the action runs, so it is not left open during the edit.
        CloseGripMenu();
        var session = _editor;
        // Without an editor session there is nothing to act on, and the click is dropped.
        if (session is null) return;
        double tol = GaW.Viewport.PixelsToWorld(GaW.Options.GripSize + 2);
        _processor.RunInternal("_GRIPEDIT", () =>
        {
            // When a command is active, its explicit session is passed to PrepareCommand;
            // otherwise an empty array is passed.
            EditorSession?[] combat = _processor.Current is null ? Array.Empty<EditorSession?>()
                : [_processor.Current.ExplicitSession];
            // When preparation fails, the action does not run and the run finishes as completed.
            if (!GripEdit.PrepareCommand(session.Document, target.Host, target.Vertex, GaW.Selection, mode, tol, combat))
                return System.Threading.Tasks.Task.CompletedTask;
            return PolylineGrips.RunAsync(session, target.Host, target.Vertex, mode, tol);
        });
        // Focus returns to GBO after the run starts.
        GBO.Focus();
    }

    /// <summary>Panely kontextové karty šrafování (<paramref name="drawing"/> = úprava vybraných šraf).</summary>
    private RibbonPanelDef[] DrawingPanels(bool drawing)
    {
        // The drawing flag switches between editing selected hatches and creating new ones. It
        // picks the Close button (CLOSE_EDIT or CLOSE_CREATE) and whether the Modify panel has the
        // retain-boundary overflow, which exists only in creation. It is also passed to the
        // gallery, properties and associative check.
        return new[]
        {
            new RibbonPanelDef("Modify",
                new[]
                {
                    Item("PICK", "PICK", "Pick points", "Pick") with { Enabled = DrawingPanelEnabled, Lines = "Pick points" },
                },
                new[]
                {
                    Item("PLINE", "LINE", "PLINE (combat 3D/2d)", "Submit") with { Enabled = DrawingPanelEnabled },
                    Item("POLYGON", "POLYGON", "POLYGON (konturáご)", "POLYGON")
                        with { Enabled = DrawingPanelEnabled },
                    Item("HATCH", "HATCH", "HATCH", "HATCH") with { Enabled = DrawingPanelEnabled },
                },
                Array.Empty<RibbonItem>()) { OverflowExtra = drawing ? null : RetainBoundaryCheck },
            new RibbonPanelDef("Diagram", Array.Empty<RibbonItem>(), Array.Empty<RibbonItem>(), Array.Empty<RibbonItem>())
            {
                Extra = () => HatchGallery(drawing),
            },
            new RibbonPanelDef("Blocks", Array.Empty<RibbonItem>(), Array.Empty<RibbonItem>(), Array.Empty<RibbonItem>())
            {
                Extra = () => HatchProperties(drawing),
                OverflowExtra = PropertiesPanelOverflow,
            },
            new RibbonPanelDef("Annotation",
                new[]
                {
                    Item("DIM", "DIM", "Dim (linear/angle/radius/diameter)", "Dim"),
                },
                Array.Empty<RibbonItem>(),
                new[]
                {
                    Item("DIM", "DIMLINE", "Dimension line", "DIMLINEARm"),
                    Item("DIM", "DIMANGULAR", "Angle dimension Between of the lines」A", "DIMANGM"),
                    Item("DIM", "DIMRADIUS", "Poloměr", "DIMRADIUSm"),
                    Item("DIM", "DIMDIAMETER", "Průměr", "DIMDIAMETERm"),
                    Item("DIM", "DIMORD", "Ordinate", "DIMORDINATEm"),
                    Item("DIM", "DIMARC", "Arc length", "DIMARCm"),
                }),
            new RibbonPanelDef("Properties",
                new[]
                {
                    Item("LINETYPE", "LINETYPE", "Linetype Manager…", "Props") with { Checked = () => HatchAssociative(drawing) },
                    Item("LINECOLOR", "COLOUR", "Line Color", "LineGroup"),
                    Item("LAYER", "LAYER", "Layer Properties…", "Layer"),
                }, Array.Empty<RibbonItem>(), Array.Empty<RibbonItem>())
            { OverflowExtra = BuildCompactProperties, Launcher = "PROPERTIES" },
            drawing
                ? CompactPanel("Close", new[] { Item("CLOSE", "CLOSE_EDIT", "Close editing", "CloseEdit") },
                    Array.Empty<RibbonItem>(), null)
                : CompactPanel("Close", new[] { Item("CLOSE", "CLOSE_CREATE", "Close creation", "CloseCreate") },
                    Array.Empty<RibbonItem>(), null),
        };
    }

    /// <summary>Vybrané šrafy, pokud výběr obsahuje jen šrafy; jinak prázdný seznam.</summary>
    private List<Hatch> SolidHatches()
    {
        var selection = GaW.Selection;
        // An empty selection, or one with any item that fails IsSolidFill, gives a new empty list,
        // never null; callers can rely on Count.
        if (selection.Count <= 0 || !selection.All(HatchEditing.IsSolidFill)) return new List<Hatch>();
        return selection.OfType<Hatch>().ToList();
    }

    /// <summary>První upravovaná šrafa (jen při úpravě), jinak null.</summary>
    private Hatch? FirstEditedHatch(bool editing)
    {
        // Outside editing mode the selection is ignored, so HatchAssociative shows the default
        // used for new hatches.
        if (editing)
        {
            var current = SolidHatches();
            if (current != null && current.Count >= 1) return current[0];
        }
        return null;
    }

    /// <summary>Asociativita upravované šrafy, jinak výchozí hodnota pro nové šrafy.</summary>
    private bool HatchAssociative(bool editing)
        => FirstEditedHatch(editing)?.IsAssociative ?? _defaults.HatchAssociative;

    private void UpdateHatchContextTab()
    {
        // The Hatch Editor tab is shown only when no command is running and the selection is made
        // only of solid-fill hatches.
        GAd.SetContextual("Hatch Editor", !_processor.IsCommandActive && SolidHatches().Count > 0, true);
    }

    /// <summary>Změna vlastnosti šrafy: při úpravě se použije na vybrané šrafy, jinak se
    /// ověří a zapamatuje pro další kreslení.</summary>
    internal void ChangeHatch(HatchChange change, bool editing, bool refresh = true)
    {
        var session = _editor;
        if (session is null) return;
        // In editing mode the change is applied to the selected hatches under the "Hatch Edit"
        // name. Otherwise it is only validated against the session.
        string? error = editing
            ? HatchEditing.Edit(session, SolidHatches(), change, "Hatch Edit")
            : HatchEditing.Validate(session, change, true);
        // Only a valid change in creation mode is stored as a default for the next hatch, and the
        // preview is redrawn with it.
        if (!editing && error is null)
        {
            HatchEditing.Remember(_defaults, change);
            GaW.RefreshPreview();
        }
        if (error is not null) WriteLine(error);
        // Callers that update several values can pass refresh false and refresh the ribbon once
        // themselves.
        if (refresh) GAd.Refresh();
    }

    /// <summary>Akce tlačítek kontextové karty šrafování; vrací false pro cizí akce.</summary>
    private bool HandleHatchAction(string action)
    {
        // Idle means the same condition that shows the tab, and selects editing mode. When it is
        // false, most buttons send input to the running hatch command instead.
        bool idle = !_processor.IsCommandActive && SolidHatches().Count > 0;
        switch (action)
        {
            case "CLOSE_CREATE":
                _processor.Submit(string.Empty);
                GBO.Focus();
                return true;
            case "CANCEL":
                _processor.Cancel();
                GBO.Focus();
                return true;
            case "PICK":
                GBO.Focus();
                return true;
            case "LINE":
                SubmitInput("_select");
                return true;
            case "POLYGON":
                SubmitInput("_remove");
                return true;
            case "HATCH":
                StartHatchCommand("_'_recreate");
                return true;
            case "CLOSE_EDIT":
                GaW.ClearSelection();
                return true;
            case "LINETYPE":
                HatchChange change;
                if (!idle)
                {
                    // Outside editing mode the button flips the stored default for new hatches. In
                    // editing mode it sets the selected hatches to non-associative.
                    change = new HatchChange { Associative = !_defaults.HatchAssociative };
                }
                else
                {
                    change = new HatchChange { Associative = false };
                }
                ChangeHatch(change, idle);
                return true;
            case "LAYER":
                if (idle) HatchBoundaries();
                else SubmitInput("_match");
                return true;
            case "PROPERTIES":
                if (idle) StartHatchCommand("_'_add");
                else SubmitInput("_settings");
                return true;
            case "DIM":
                if (idle) StartHatchCommand("_'_remove");
                else SubmitInput("_origin");
                return true;
        }
        // Pattern buttons carry the pattern name after the prefix, e.g. "PATTERN_ANSI31" gives
        // "ANSI31". When idle, this starts the hatch command with "_'_pattern ANSI31 "; otherwise
        // it submits "_pattern ANSI31". SOLID uses its own "_'_solid" start.
        if (action.StartsWith("PATTERN_", StringComparison.Ordinal))
        {
            string pattern = action.Substring("PATTERN_".Length);
            if (idle) StartHatchCommand(pattern == "SOLID" ? "_'_solid"
                : "_'_pattern " + pattern + " ");
            else SubmitInput("_pattern " + pattern);
            return true;
        }
        // False tells the caller the action does not belong to this tab.
        return false;
    }

    /// <summary>Spustí úpravu hranic vybraných šraf.</summary>
    private void HatchBoundaries()
    {
        var session = _editor;
        if (session is null) return;
        var hatches = SolidHatches();
        // Both guards end the method without starting a command when there is no session or no
        // solid hatch is selected.
        if (hatches is null || hatches.Count <= 0) return;
        // The hatch list is captured now, so later selection changes do not alter which hatches
        // the run edits.
        _processor.RunInternal("Hatch Edit", () => HatchEditing.Boundaries(session, hatches));
        GBO.Focus();
    }
}
