using JalteTia.App.Controls;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Geo;

namespace JalteTia.App.Commands;

/// <summary>
/// The host application — the subset of <c>ShellWindow</c> that commands need.
/// Commands live in the App assembly and call into this through the interface so the
/// file/new/save/regen work stays in one place.
/// </summary>
public interface ICadHost
{
    /// <summary>Shows the command history window — used for the listing report.</summary>
    public void ShowListing() => ShowHistoryWindow();

    /// <summary>
    /// The canvas, document and editor session belong to the host; commands work through them
    /// without owning them.
    /// </summary>
    CadCanvas Canvas { get; }
    Document Document { get; }
    EditorSession Editor { get; }

    /// <summary>The system variables shared by the command line and the Options dialog's System page.</summary>
    SystemVariables Variables { get; }

    /// <summary>The registry the command line dispatches through — exposed so commands can <see cref="CommandRegistry.Define"/> aliases.</summary>
    CommandRegistry Commands { get; }

    /// <summary>
    /// Writes to the command line history.
    /// </summary>
    void WriteLine(string text);

    void ShowHistoryWindow();

    /// <summary>
    /// A null path leaves the file choice to the host.
    /// </summary>
    Task OpenFileAsync(string? path = null);

    /// <summary>Opens a previously saved copy of the active file (used to recover after a crash).</summary>
    Task RecoverFileAsync(string? path = null);

    /// <summary>
    /// Returns false when the save does not complete.
    /// </summary>
    Task<bool> SaveAsync(SaveMode mode);

    Task NewDrawingAsync();

    /// <summary>With the setting on and a clean drawing, a new drawing replaces the clean active one
    /// instead of adding a tab. Returns false when the user cancels.</summary>
    Task<bool> CloseActiveDrawingAsync();

    /// <summary>Closes every open drawing, saving dirty ones like the QUIT command — done before a project is cleared.</summary>
    Task CloseAllDrawingsAsync();

    void Quit();

    /// <summary>
    /// Meant for whole-drawing recomputes, not for each edit.
    /// </summary>
    Task RegenAsync(); // full geometry recompute (startup, file open)

    /// <summary>
    /// In these panel methods, a null argument toggles the panel, while true or false shows or
    /// hides it.
    /// </summary>
    void ShowLayerPanel(bool? visible = null);

    void ShowPropertiesPanel(bool? visible = null);

    /// <summary>Shows the graphics configuration dialog.</summary>
    Task ShowGraphicsConfigAsync();

    /// <summary>Shows the Options dialog (the workspace classes among the app options).</summary>
    Task ShowOptionsAsync();

    /// <summary>Shows the account window (settings tab + log).</summary>
    Task AccountAsync();

    /// <summary>Shows the built-in browser on Gallebex.</summary>
    Task GallebexBrowserAsync();

    /// <summary>Shows the About dialog.</summary>
    Task AboutAsync();

    /// <summary>Updates: <c>check</c> fetches the manifest and asks before installing; otherwise the manifest is shown.</summary>
    Task UpdatesAsync(bool check);

    /// <summary>Opens page setup for a layout (Paper/Plot tab in AutoCAD).</summary>
    Task ShowPageSetupAsync(Layout? layout = null);

    /// <summary>Shows a plot preview of the current layout.</summary>
    Task ShowPlotPreviewAsync();

    /// <summary>Plots the drawing (PDF/TIFF) the <c>PLOT</c> way the user asked.</summary>
    Task RunPlotAsync(EditorSession session);

    /// <summary>Exports the current layout to PDF; review renders no file and opens it.</summary>
    Task ExportPdfAsync(string? path = null, bool review = false);

    /// <summary>Shows the publish-to-web dialog (PUBLISHTOWEB).</summary>
    Task ShowPublishAsync();

    /// <summary>Shows the project data (DBPROJETO).</summary>
    Task ShowProjectDataAsync();

    /// <summary>
    /// Completes when the host's work ends; the interface leaves the sheet-set details to the host.
    /// </summary>
    Task MakeSheetSetAsync();

    /// <summary>Shows the navigation-compass settings dialog.</summary>
    Task ShowNavigationCompassSettingsAsync();

    /// <summary>Shows the geographic-location dialog.</summary>
    Task ShowGeographicLocationAsync();

    /// <summary>Shows the drawing-units dialog.</summary>
    Task ShowUnitsAsync();

    /// <summary>The active drawing's satellite-image source (BackgroundMapCommand).</summary>
    MapKind GeoMapMode { get; }

    /// <summary>Changes the satellite image source and refreshes the backdrop.</summary>
    void SetGeoMapMode(MapKind kind);

    /// <summary>Activates a layout tab (creates the tab if needed).</summary>
    void ShowLayout(Layout layout);

    /// <summary>Switches the command line to the current viewport. Returns false (and says so) when there is none.</summary>
    bool EnterModelSpace(PaperViewport? viewport = null);

    /// <summary>Switches back to the layout's sheet. Returns false when there is no sheet to go back to.</summary>
    bool EnterPaperSpace();

    /// <summary>The current viewport on a layout — <c>ZOOM nX/nXP</c> and its keywords act on it (null off a layout).</summary>
    PaperViewport? ViewportScaleTarget { get; }

    /// <summary>Sets a viewport's standard scale value (<paramref name="factor"/> = 1/N of the sheet).</summary>
    void SetViewportScale(PaperViewport viewport, double factor);
    /// <summary>
    /// These dialogs and panels are all opened through the host so their windows stay owned by the
    /// shell.
    /// </summary>
    Task ShowFindReplaceAsync();
    Task ShowSpellCheckAsync();
    Task ShowQuickSelectAsync();
    void ShowAssistantPanel(bool? visible = null);
    void ShowLotsPanel(bool? visible = null);
    Task ImportPointsAsync();
    /// <summary>
    /// The callback lets the host keep prompting on the caller's command line; the path may be
    /// null, in which case the host picks the file.
    /// </summary>
    Task InsertOrthophotoAsync(string path, Func<string, Task<string>> ask);
    /// <summary>
    /// True shows the palette; false hides it.
    /// </summary>
    void ShowExternalReferences(bool show);
    void ShowSurfaces(bool show);
    void ShowReurb(bool show);
    void ShowUrban(bool show);
    void ShowLoteamento(bool show);
    /// <summary>
    /// The compare flag is false by default.
    /// </summary>
    Task ShowTerrain3DAsync(string name, bool compare = false);
    Task ExportPointsAsync();
    void ShowPointTable();
    void ShowPointsPanel(bool? visible = null);
    void ShowGeoPanel(bool? visible = null);
    /// <summary>FILLCONFRONTANTES: null = toggle; returns whether the confrontantes' fill is on.</summary>
    bool SetConfrontanteColors(bool? on = null);

    /// <summary>PERIMETER — prints the perimeter table for the selected properties.</summary>
    Task GeoPerimeterAsync();

    /// <summary>CONFRONTANTE — prints each selected property's confrontantes table.</summary>
    Task GeoConfrontanteAsync();

    /// <summary>ADQUIRENTES (option 2) — selected properties that need a recipient name.</summary>
    Task GeoCardAsync(string option);

    /// <summary>AnalyticTable — accepts a selection of properties and shows their coordinates.</summary>
    Task AnalyticTableAsync(string option);

    /// <summary>SHEET — the non-property geo labels (CARD) — the Geo panel's Sheet tab.</summary>
    Task GeoSheetAsync(string option);

    /// <summary>MAKESHEET — the drawing's labels normalised to the sheet text styles.</summary>
    Task MakeSheetAsync();

    /// <summary>PROPERTYDATA — the property data form (DBPROJETO).</summary>
    Task PropertyDataAsync(string? focus = null);

    /// <summary>ADVANCED — the custom text style behind each geo label kind.</summary>
    Task GeoTemplatesAsync();
    /// <summary>
    /// A null argument opens the text styles without applying changes.
    /// </summary>
    Task GeoTextStylesAsync(string? changes = null);
    Task RenumberVerticesAsync();
    /// <summary>
    /// A null id leaves the choice of property to the host.
    /// </summary>
    Task BoundaryVerticesAsync(long? propertyId = null);
    Task TraceByImageAsync();
    Task DivideAsync();
    Task RedoDivisionAsync();

    /// <summary>OPENCADASTROBROWSER — opens the cadastre browser.</summary>
    Task OpenCadastroBrowserAsync();

    /// <summary>The technical members of the current quote.</summary>
    Task OpenTechniciansAsync();

    /// <summary>SIGEFTABLE — the Sigef document's parties (the active quote's owner, number, AG company) above its vertices.</summary>
    void ShowSigefTable(bool? visible = null);

    /// <summary>DOCUMENTS — the private CAD/PHOTO/PDF secondary structure (surveyor only).</summary>
    void ShowDocuments(bool? visible = null);

    /// <summary>CRIPROJETO — closes the project's drawings then asks for it and opens its folders.</summary>
    Task CloseProjectAsync();

    /// <summary>EXPORTDRAW — the drawing export to KMZ/GeoPackage (PROPANEL ACTIONS).</summary>
    Task ExportDrawingCommandAsync();

    /// <summary>EXPORTCOLETOR — the data collector export.</summary>
    Task ExportCollectorCommandAsync();

    /// <summary>EXPORTSEMDADOSPESSOAIS — the data collector export without the technicians.</summary>
    Task ExportWithoutPersonalDataCommandAsync();

    /// <summary>IMPORTPAC — extracting a received package.</summary>
    Task ExtractPackageCommandAsync();

    /// <summary>DOCUMENTTEMPLATES — the drawing's document templates.</summary>
    Task DocumentTemplatesAsync();

    /// <summary>DOCUMENT — generates the editable DOCX memorial and certificate from the active raw Sigef property.</summary>
    Task DocxModelsAsync();
    /// <summary>
    /// Opens the company branding through the host.
    /// </summary>
    Task CompanyBrandAsync();

    /// <summary>Asks for the INCRA zone — the quote's stored zone (or 22S) is the default — so the Sigef MC/DATUM and the geodetic folder name the right grid.</summary>
    Task AskSigefZoneAsync();

    /// <summary>MAKESIGEFODS — the active property's Sigef project as draft ODS spreadsheets (two, when it needs both fill-out shapes).</summary>
    Task GenerateSigefOdsAsync();

    /// <summary>IMPORTSIGEFODS — the spreadsheet incra_gerencia_projeto sent back, read into the memorial and the vertices file.</summary>
    Task ImportSigefOdsAsync();

    /// <summary>IMPORTSIGEFMEMORIAL — the documento_memorial_descritivo PDF, read into the member, the signer, the certificate and the vertices file.</summary>
    Task ImportSigefMemorialAsync();

    /// <summary>PROPANEL BROWSER: conferences without a property (the Browser) open off the Properties panel.</summary>
    void ShowSigefBrowser();

    /// <summary>AREAS: the drawing's selected entities, grouped by area.</summary>
    void ShowAreasWindow();

    /// <summary>Checks the drawing for overlapping areas.</summary>
    Task ConsultOverlapAsync();
    /// <summary>
    /// Synchronous, unlike the other geo checks; it returns nothing to the caller.
    /// </summary>
    void GeoCheckDrawing();
    Task ArrangeLabelsAsync();
    void ShowBlocksPanel(bool? visible = null);
    /// <summary>DP — puts the docked windows (parcels, survey aids, tools, properties, layers, annotations) back to their default size.</summary>
    void RestoreDefaultInterfaceLayout();
    /// <summary>CLEANSCREEN — hides all the toolbars and panels so the view fills the screen (Reset restores them).</summary>
    void SetCleanScreen(bool on);

    /// <summary>WSLIST — the saved workspaces.</summary>
    IReadOnlyList<string> WorkspaceNames { get; }

    /// <summary>WSSET — switches to a saved workspace; returns false when there's no such one.</summary>
    bool SetWorkspace(string name);

    /// <summary>WSSAVE — saves the current layout as a workspace.</summary>
    void SaveWorkspace(string name);

    /// <summary>WSDELETE — removes a saved workspace; returns false when there's none with that name.</summary>
    bool DeleteWorkspace(string name);

    /// <summary>
    /// Has a default body that does nothing, so hosts are not required to implement it.
    /// </summary>
    public Task ShowInputSearchOptionsAsync() => Task.CompletedTask;
}
