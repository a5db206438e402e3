/*
 * Handles what a double-click on an entity does, the menu clicks that submit commands or toggle
 * canvas options, and the in-place block editor. The block editor covers its banner, swapping the
 * canvas between a block definition and model space, and the window and canvas colors that follow
 * the current space. It also exposes settable delegates for busy spinners and cadastral,
 * technician and signature dialogs, and a technicians migration that reports failures on the
 * command line. Most clicks go through SubmitCommandAndFocus, which hands a command to the
 * processor. Block editing depends on SyncBlockEditingSpace and RefreshBlockEditorBar running
 * together, so the banner, the canvas space and the color context stay in step.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Editing;
using JalteTia.App.Services;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Fonts;
using JalteTia.IO;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Geo.Cadastro;
using System.Diagnostics;

namespace JalteTia.App;

/// <summary>
/// The application shell: command line, wiring commands to the canvas, and the file menu.
/// </summary>
public partial class MainWindow : Window, ICadHost
{
    /// <summary>Double-click on an entity: runs the matching edit command, or opens the properties panel.</summary>
    public void OnEntityDoubleClicked(Entity entity)
    {
        // The checks run in a fixed order and the first match returns. Barcode and terrain-surface
        // entities only print a status line; nothing is edited.
        if (entity.GetAppData(BarcodeRecord.XdataKey) == BarcodeRecord.Applied)
        {
            WriteLine(Strings.Ribbon_BarcodeTitle);
            return;
        }
        if (TerrainSurfaces.IsSurface(entity))
        {
            WriteLine(Strings.Status_TerrainSurfaceUse);
            return;
        }
        // A missing-mark entity clears the canvas selection before the run starts. The run
        // receives the mark's perimeter, handle and side, not the entity itself.
        ReurbMissingMark? mark = ReurbMissing.MarkOf(entity);
        if (mark != null)
        {
            GaW.SetSelection(Array.Empty<Entity>());
            RunMissingMark(mark.Perimeter, mark.Handle, mark.Side);
            return;
        }
        if (entity is Polyline polyline)
        {
            // Only polylines that carry a lot record stop here. The message depends on whether the
            // document has a nucleus. Plain polylines fall through to the properties panel.
            if (polyline.GetAppData(ReurbStore.LotRecord) != null)
            {
                WriteLine(ReurbStore.Nucleus(_document).HasValue ? Strings.Status_ReurbGleba : Strings.Status_ReurbMissing);
                return;
            }
        }
        else if (entity is Hatch)
        {
            SubmitCommandAndFocus(Strings.Status_HatchFill);
            return;
        }
        else if (entity is MText || entity is AttributeDefinition || (entity is Text && entity is not AttributeReference))
        {
            SubmitCommandAndFocus(Strings.Status_ShapeText);
            return;
        }
        else if (entity is Insert insert)
        {
            // Inserts are tried as a geo card, then a geo analytic table, then an attribute block.
            // The attribute branch matches only when Attributes is a non-empty List; any other
            // insert reaches the properties panel.
            if (IsGeoCard((Entity)insert))
            {
                EditGeoCard(insert, Strings.Entity_Trail_EditFilterBlock);
                return;
            }
            if (GeoAnalyticTable.IsGeoTable(insert))
            {
                SelectTable(insert, Strings.Entity_Trail_EditEndBlock);
                return;
            }
            if (insert.Attributes is List<AttributeReference> attributes && attributes.Count > 0)
            {
                SubmitCommandAndFocus(Strings.Status_AttributeBlock);
                return;
            }
        }
        // This is the fallback for every entity that no branch above handled.
        ShowPropertiesPanel(true);
    }

    /// <summary>
    /// Every command button and text or hatch double-click goes through here. Focus moves to GBO
    /// only when GaZ is not editing, so an active edit keeps the keyboard.
    /// </summary>
    private void SubmitCommandAndFocus(string command)
    {
        this._processor.Submit(command);
        if (!this.GaZ.IsEditing) this.GBO.Focus();
    }

    private void OnOpenClick(object? sender, RoutedEventArgs eventArgs)
    {
        // The task returned by OpenFileAsync is not awaited, so the click handler returns at once.
        OpenFileAsync(null);
    }

    private void OnMTextClick(object? sender, RoutedEventArgs eventArgs)
    {
        SubmitCommandAndFocus(Command.MText);
    }

    private void OnLeaderClick(object? sender, RoutedEventArgs eventArgs)
    {
        SubmitCommandAndFocus(Command.Leader);
    }

    private void OnTrimClick(object? sender, RoutedEventArgs eventArgs)
    {
        SubmitCommandAndFocus(Command.TrimCommand);
    }

    private void OnExitClick(object? sender, RoutedEventArgs eventArgs)
    {
        this.Close();
    }

    private void OnZoomExtentsClick(object? sender, RoutedEventArgs eventArgs)
    {
        this.GaW.ZoomExtents(true);
    }

    private void OnZoomPreviousClick(object? sender, RoutedEventArgs eventArgs)
    {
        this.GaW.ZoomPrevious();
    }

    private void OnPlotClick(object? sender, RoutedEventArgs eventArgs)
    {
        SubmitCommandAndFocus(Command.Plot);
    }

    private void OnBlockEditClick(object? sender, RoutedEventArgs eventArgs)
    {
        SubmitCommandAndFocus(Command.BlockEdit);
    }

    private void OnPropertiesPanelClick(object? sender, RoutedEventArgs eventArgs)
    {
        ShowPropertiesPanel(null);
    }

    private void OnLineWeightToggleClick(object? sender, RoutedEventArgs eventArgs)
    {
        // The toggle reads the current option and passes its negation, so the canvas options stay
        // the single source of the state.
        this.SetLineWeightDisplay(!this.GaW.Options.ShowLineWeights);
    }

    private void OnDebugOverlayToggleClick(object? sender, RoutedEventArgs eventArgs)
    {
        this.SetDebugOverlayShown(!this.GaW.ShowDebugOverlay);
    }

    private void OnLayersClick(object? sender, RoutedEventArgs eventArgs)
    {
        SubmitCommandAndFocus(Command.Layers);
    }

    private void OnOpenLogFolderClick(object? sender, RoutedEventArgs eventArgs)
    {
        // CreateDirectory does nothing if the folder already exists, and it guarantees the shell
        // has a real folder to open. UseShellExecute must be true to open a folder path through
        // the operating system rather than run it as a program.
        Directory.CreateDirectory(AppLog.Directory);
        Process.Start(new ProcessStartInfo(AppLog.Directory) { UseShellExecute = true });
        WriteLine(Strings.Status_LogFolderPath + AppLog.Directory);
    }

    /// <summary>
    /// Block editing wins over paper space: a layout shown while a block is being edited still
    /// gives the block context.
    /// </summary>
    internal string DrawingColorContext => this._document?.EditingBlock is not null ? Strings.Constant_Block : (this.GaW.Layout is not null ? Strings.Constant_PaperSpace : Strings.Constant_ModelSpace);

    /// <summary>
    /// Paper space is the only context that maps to another one. A paper-space drawing uses the
    /// model-space background color, while the block and model-space contexts pass through
    /// unchanged.
    /// </summary>
    private string BackgroundColorContext => this.DrawingColorContext == Strings.Constant_PaperSpace ? Strings.Constant_ModelSpace : this.DrawingColorContext;

    /// <summary>Builds the block-edit dialog.</summary>
    public Func<IReadOnlyList<BlockEditItem>, string, Window> BlockEditDialog
    {
        get => this._blockEditDialog;
        set => this._blockEditDialog = value;
    }

    /// <summary>The in-place block editor bar (built on first access; hidden while not editing).</summary>
    public Border BlockEditorBar => this._blockEditorBar ?? (this._blockEditorBar = BuildBlockEditorBar());

    /// <summary>Whether a block is being edited.</summary>
    public bool IsBlockEditorOpen => this._document?.EditingBlock is not null;

    /// <summary>Wires the in-place block editor into this window: the dialog and the banner.</summary>
    private void WireBlockEditor()
    {
        // Call this once. The bar goes directly after GaW in Gav.Children, and a control can have
        // only one parent, so inserting it twice is not allowed.
        this._editorUi.BlockEditDialog = this.PickBlockToEditAsync;
        this.Gav.Children.Insert(this.Gav.Children.IndexOf(this.GaW) + 1, this.BlockEditorBar);
    }

    private Border BuildBlockEditorBar()
    {
        // The title is kept in a field so RefreshBlockEditorBar can rewrite its text without
        // searching the tree.
        this._blockEditorTitle = new TextBlock
        {
            Name = Strings.Block_Name,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        // Focusable is false on both buttons, so clicking them does not take keyboard focus away
        // from the canvas.
        var closeButton = new Button { Name = Strings.Constant_Close, Content = Strings.Block_Close, Focusable = false };
        ToolTip.SetTip(closeButton, Strings.Block_Close);
        closeButton.Click += OnBlockEditorCloseClick;
        var saveButton = new Button { Name = Strings.Constant_Discharder, Content = Strings.Constant_Wator, Focusable = false, Margin = new Thickness(4, 0, 0, 0) };
        ToolTip.SetTip(saveButton, Strings.Form_Recapitalize);
        saveButton.Click += OnBlockEditorSaveClick;
        // The bar starts hidden; RefreshBlockEditorBar shows it only while block editor state
        // exists.
        return new Border
        {
            Name = Strings.Constant_ShapesBackground,
            Classes = { Strings.Constant_ToolbarBlock },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 0, 0),
            IsVisible = false,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { this._blockEditorTitle, closeButton, saveButton } },
        };
    }

    private byte[] RenderBlockThumbnail(Document document, BlockDefinition block)
    {
        // The display list is built for this one block and disposed as soon as the 300 by 220
        // thumbnail bytes have been rendered.
        using (DisplayList displayList = this.DisplayListBuilderFor(false).Build(document, block))
        {
            return RenderThumbnail(displayList, 300, 220, 0.06);
        }
    }

    /// <summary>
    /// Returns true when a block is being edited or the canvas had to return to model space, and
    /// false when nothing was done. In the editing case it returns true even if the canvas already
    /// showed the block.
    /// </summary>
    private bool SyncBlockEditingSpace(Document document)
    {
        BlockDefinition? shown = this.GaW.DisplayList?.Space;
        BlockDefinition? editing = document.EditingBlock;
        if (editing is not null)
        {
            // The display list is rebuilt only when the canvas is not already showing this exact
            // block by reference. Before switching, the current viewport is saved per document so
            // the return to model space can restore it.
            if (!object.ReferenceEquals(shown, editing))
            {
                this._blockEditReturnViews.GetOrCreateValue(document).View = this.GaW.Viewport.Snapshot();
                // Whatever SetSpace returns is disposed when it is not null.
                this.GaW.SetSpace(this.DisplayListBuilderFor(false).Build(document, editing), null, null)?.Dispose();
            }

            this.RefreshBlockEditorBar();
            return true;
        }

        // The canvas returns to model space only when it shows some other space and no layout is
        // active. The saved view is restored if one exists; otherwise null is passed.
        if (shown is not null && !object.ReferenceEquals(shown, document.ModelSpace) && this.GaW.Layout is null)
        {
            this.GaW.SetSpace(this.DisplayListBuilderFor(false).Build(document, document.ModelSpace), null, this._blockEditReturnViews.TryGetValue(document, out var returnView)
            ? returnView.View
            : null)
            ?.Dispose();
            this.RefreshBlockEditorBar();
            return true;
        }

        return false;
    }

    private void RefreshBlockEditorBar()
    {
        // State is null when there is no document or no block is open. In that case the bar hides
        // and the title is set to empty.
        BlockEditorState? state = this._document is not null ? BlockEditor.StateOf(this._document) : null;
        this.BlockEditorBar.IsVisible = state is not null;
        if (this._blockEditorTitle is not null)
        {
            this._blockEditorTitle.Text = state is null ? string.Empty : Strings.Block_EditingPrefix + state.Name;
        }

        // Opening or closing a block changes DrawingColorContext, so the colors are re-checked
        // here.
        this.RefreshColorContext();
    }

    /// <summary>
    /// The given layout is shown only long enough to read its crosshair color, then the previous
    /// layout is shown again. For example, a color of 255, 128, 0 becomes "255", separator, "128",
    /// separator, "0". The method returns null when the canvas reports no crosshair color.
    /// </summary>
    internal string? LayoutCrosshairColor(Layout? layout)
    {
        Layout? previous = this.GaW.Layout?.Layout;
        this.ShowLayout(layout);
        SkiaSharp.SKColor? crosshair = this.GaW.CrosshairColor;
        this.ShowLayout(previous);
        if (!crosshair.HasValue) return null;
        SkiaSharp.SKColor color = crosshair.GetValueOrDefault();
        return $"{color.Red}{Strings.Constant_RgbSeparator}{color.Green}{Strings.Constant_RgbSeparator}{color.Blue}";
    }

    private void RefreshColorContext()
    {
        // The window colors are re-applied only when the context string changes, so repeated
        // refreshes with the same space do nothing. The canvas background uses the background
        // context, so paper space gets the model-space color.
        if (this._lastDrawingColorContext != this.DrawingColorContext)
        {
            this._lastDrawingColorContext = this.DrawingColorContext;
            WindowColorScheme colors = this._options.GetWindowColors();
            this.ApplyWindowColors(colors);
            this.GaW.Options.Background = this.WindowColorOr(colors, this.BackgroundColorContext);
            this.GaW.InvalidateScene();
        }
    }

    /// <summary>The delay before a busy spinner is shown.</summary>
    public TimeSpan BusyDelay
    {
        get => this._busyDelay;
        set => this._busyDelay = value;
    }

    /// <summary>Fires each time a busy spinner appears, with the opened window.</summary>
    public Action<BusyWindow>? BusyOpened
    {
        get => this._busyOpened;
        set => this._busyOpened = value;
    }

    /// <summary>The text of every busy spinner this window has shown, in order.</summary>
    public List<string> BusyShown => this._busyShown;

    /// <summary>The default for <see cref="BusyInline"/>.</summary>
    public static bool DefaultBusyInline
    {
        get => _defaultBusyInline;
        set => _defaultBusyInline = value;
    }

    /// <summary>When true, the busy spinner shows as a panel over the editor, not a separate window.</summary>
    public bool BusyInline
    {
        get => this._busyInline;
        set => this._busyInline = value;
    }

    /// <summary>Every busy spinner ever opened, oldest first.</summary>
    public List<BusyRecord> BusyLog => this._busyLog;

    internal static BusyWindow CreateBusyWindow(string text, bool cancellable = true)
    {
        return new BusyWindow(text, cancellable);
    }

    internal static void FinishBusyWindow(BusyWindow busy)
    {
        busy.Finish();
    }

    private bool ShowBusyOnce(BusyWindow busy)
    {
        // Tag marks a spinner as already handled, so its text is recorded and BusyOpened fires at
        // most once per spinner. When this window is not visible, the dialog is not shown but the
        // hook still runs. The result is the spinner's visibility, so it is false in that case.
        if (busy.IsVisible || busy.Tag is true) return busy.IsVisible;
        busy.Tag = true;
        this.BusyShown.Add(busy.Text);
        if (this.IsVisible) busy.ShowDialog(this);
        this.BusyOpened?.Invoke(busy);
        return busy.IsVisible;
    }

    /// <summary>Asks the user a question; null when unset.</summary>
    public Func<MessageRequest, Task<string>> CadastroQuestion
    {
        get => this._cadastroQuestion;
        set => this._cadastroQuestion = value;
    }

    /// <summary>Prompts for a password; null when unset.</summary>
    public Func<bool, string> CadastroPasswordPrompt
    {
        get => this._cadastroPasswordPrompt;
        set => this._cadastroPasswordPrompt = value;
    }

    /// <summary>Opens a file picker for one cadastral plan; null means no picker.</summary>
    public Func<string, string> CadastroFilePrompt
    {
        get => this._cadastroFilePrompt;
        set => this._cadastroFilePrompt = value;
    }

    /// <summary>Builds the editor for one plan update; null means no editor.</summary>
    public Func<CadastroPlan, IReadOnlySet<int>> CadastroUpdatePrompt
    {
        get => this._cadastroUpdatePrompt;
        set => this._cadastroUpdatePrompt = value;
    }

    /// <summary>Opens the configured boundary dialog; null means no dialog is available.</summary>
    public Func<CadastroBoundaryWindow, Task<bool>> CadastroBoundaryDialog
    {
        get => this._cadastroBoundaryDialog;
        set => this._cadastroBoundaryDialog = value;
    }

    /// <summary>Shows the cadastral browser; null means no browser is configured.</summary>
    public Func<CadastroBrowserWindow, Task> CadastroBrowserDialog
    {
        get => this._cadastroBrowserDialog;
        set => this._cadastroBrowserDialog = value;
    }

    private void DrawCadastroReference(Document document, Transaction transaction, CadProperty? linked)
    {
        // Nothing happens when linked is null. The "no links" message appears only when drawing
        // the reference returns zero.
        if (linked is not null && CadastroBoundary.DrawReference(document, transaction, linked) == 0)
        {
            WriteLine(Strings.Command_CadLinksNone);
        }
    }

    /// <summary>Builds the technicians dialog.</summary>
    public Func<CadastroTechniciansWindow, Task> TechniciansDialog
    {
        get => this._techniciansDialog;
        set => this._techniciansDialog = value;
    }

    /// <summary>Opens the vertex rename preview; returns whether the renames are confirmed.</summary>
    public Func<IReadOnlyList<VertexRename>, bool> CredentialRenamePrompt
    {
        get => this._credentialRenamePrompt;
        set => this._credentialRenamePrompt = value;
    }

    /// <summary>Opens the saved-signature selector; null means no dialog is available.</summary>
    public Func<string?> SignaturePrompt
    {
        get => this._signaturePrompt;
        set => this._signaturePrompt = value;
    }

    /// <summary>Opens the signature crop editor; null means no editor is available.</summary>
    public Func<string, string?> SignatureCrop
    {
        get => this._signatureCrop;
        set => this._signatureCrop = value;
    }

    /// <summary>Shows the technicians manager as its own window.</summary>
    public Task OpenTechniciansAsync() => OpenCadastroTechniciansAsync();

    private void MigrateCadastroTechnicians()
    {
        try
        {
            // Migrate returns a message to print, or null when there is nothing to report.
            string? message = CadastroTechnicians.Migrate(CadastroService.Db, this._options.GeoProfile);
            if (message is not null) WriteLine(message);
        }
        catch (Exception ex) when (ex is CadastroException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only the database, file-access and cadastral exceptions listed above are caught and
            // reported with the restore prefix. Any other exception propagates to the caller.
            WriteLine(Strings.Form_Restore + ex.Message);
        }
    }
}
