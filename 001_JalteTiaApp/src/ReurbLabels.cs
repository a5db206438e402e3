namespace JalteTia.App;

/// <summary>The kinds and captions of a REURB missing-data mark's tip; each holds its own name.</summary>
internal static class ReurbLabels
{
    public const string Front = nameof(Front);
    public const string DataFront = nameof(DataFront);
    public const string Side = nameof(Side);
}
