using JalteTia.Core.Model;
using JalteTia.Geo;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App;

/// <summary>The host members the commands call under the interface's names (<see cref="Commands.ICadHost"/>):
/// each is the window's method that does the work under its own name.</summary>
public partial class MainWindow
{
    public Task AccountAsync() => ShowAccountAsync();
    public Task UpdatesAsync(bool check) => ShowUpdatesAsync(check);
    public Task ShowOptionsAsync() => OnOptionsAsync();
    public Task ShowPageSetupAsync(Layout? layout = null) => OnPageSetupManagerAsync(layout);
    public Task ShowPublishAsync() => OnPublishAsync();
    public Task ShowProjectDataAsync() => EditProjectDataAsync();
    public Task MakeSheetSetAsync() => SheetSetAsync();
    public Task ShowNavigationCompassSettingsAsync() => OnNavigationCompassSettingsAsync();
    public Task ShowUnitsAsync() => ShowUnitsDialogAsync();
    public Task ShowSpellCheckAsync() => CheckSpellingAsync();
    public Task ShowQuickSelectAsync() => OnQuickSelectAsync();
    public Task InsertOrthophotoAsync(string path, Func<string, Task<string>> ask) => InsertOrthoAsync(path, ask);
    public Task ShowTerrain3DAsync(string name, bool compare = false) => ShowTerrainViewerAsync(name, compare);
    public Task GeoCardAsync(string option) => RunGeoCardActionAsync(option);
    public Task PropertyDataAsync(string? focus = null) => EditGeoPropertyDataAsync(focus);
    public Task TraceByImageAsync() => TraceImageAreasAsync();
    public Task OpenCadastroBrowserAsync() => ShowCadastroBrowserAsync();
    public Task AskSigefZoneAsync() => ResolveSigefZoneAsync();
    public Task GenerateSigefOdsAsync() => ExportSigefOdsAsync();
    public Task AnalyticTableAsync(string option) => RunGeoTableActionAsync(option);
    public Task BoundaryVerticesAsync(long? propertyId = null) => CadastroBoundaryAsync(propertyId);
    public Task GeoTextStylesAsync(string? changes = null) => EditGeoTextStylesAsync(this, changes);
    public Task GeoTemplatesAsync() => DescritivoTemplatesAsync();
    public Task ImportSigefOdsAsync() => HandleSigefImport();
    public Task ArrangeLabelsAsync() => PointScaleCommandAsync(null!);

    /// <summary>The overlap check runs in the areas window (its overlap layer).</summary>
    public Task ConsultOverlapAsync()
    {
        ShowAreasWindow();
        return Task.CompletedTask;
    }

    /// <summary>Review shows the plot preview only; otherwise the active layout is plotted to PDF
    /// (with no path the preview asks first).</summary>
    public Task ExportPdfAsync(string? path = null, bool review = false)
        => review ? ShowPlotPreviewAsync() : QuickPlotAsync(false, path!);

    /// <summary>Arranges the geo sheets of the active drawing.</summary>
    public Task MakeSheetAsync()
    {
        if (_document is not { } document || _editor is not { } session)
        {
            WriteLine(Lang.Cad.NoActiveDrawing);
            return Task.CompletedTask;
        }
        return RunGeoSheetsAsync(document, session, false);
    }

    /// <summary>Opens the confrontante form for all sides of the active perimeter.</summary>
    public async Task GeoConfrontanteAsync()
    {
        if (!CheckGeoPerimeter(out var document, out var session)) return;
        if (GeoPerimeter.Read(document) is not { } geo) return;
        await GeoConfrontante(document, session, geo, Enumerable.Range(0, geo.Vertices.Count).ToList(), true);
    }

    /// <summary>The active drawing's map kind, stored in its settings.</summary>
    public MapKind GeoMapMode => _document is { } document ? (MapKind)document.Settings.GeoMapMode : MapKind.None;

    public void SetGeoMapMode(MapKind kind)
    {
        if (_document is not { } document) return;
        document.Settings.GeoMapMode = (int)kind;
        _failedGeoTiles.Clear();
        _geoMapLoaded = false;
        _geoMapError = null;
        UpdateGeoMap();
    }
}
