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
}
