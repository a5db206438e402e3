namespace JalteTia.App.Services.Sigef;

internal static partial class SigefWorkspace
{
    /// <summary>The attribute codes offered for a batch of rows; a hidden-string entry no table holds.</summary>
    public static IReadOnlyList<string> CampoCOD => [nameof(CampoCOD)];
}
