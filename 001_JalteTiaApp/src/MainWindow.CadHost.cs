using JalteTia.Core.Model;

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
    public Task ShowProjectDataAsync() => OnProjectDataAsync();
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
}
