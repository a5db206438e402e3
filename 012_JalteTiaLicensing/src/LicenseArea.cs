namespace JalteTia.Licensing;

/// <summary>
/// Feature areas a licence can grant or withhold independently.
/// </summary>
public enum LicenseArea
{
    SalvarExportar,
    PlotarDocumentos,
    Importar,
    Georreferenciamento,
    Reurb,
    Terreno,
    AssistenteIa,
    /// <summary>The user's own account: stays open even while an update is required.</summary>
    Eu,

    // The same areas under the names the app uses.
    Export = SalvarExportar,
    DataIo = SalvarExportar,
    Plotting = PlotarDocumentos,
    Publishing = PlotarDocumentos,
    Professional = Importar,
    Geo = Georreferenciamento,
    GeoGlebas = Georreferenciamento,
    Sigef = Georreferenciamento,
    NonLiteralDrawing = Georreferenciamento,
    Areas = Reurb,
    Terrain = Terreno,
    Assistant = AssistenteIa,
}
