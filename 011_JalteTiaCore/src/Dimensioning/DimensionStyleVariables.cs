namespace JalteTia.Core.Dimensioning;

/// <summary>Names of the dimension variables the dimension text is formatted with.</summary>
internal static class DimensionStyleVariables
{
    public const string DimlFac = "DIMLFAC";
    public const string DimRnd = "DIMRND";
    public const string DimLunit = "DIMLUNIT";
    public const string DimZin = "DIMZIN";
    public const string DimPost = "DIMPOST";
    public const string DimAUnit = "DIMAUNIT";
    public const string DimAZin = "DIMAZIN";
}
