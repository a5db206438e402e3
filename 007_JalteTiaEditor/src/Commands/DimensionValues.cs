namespace JalteTia.Editor.Commands;

/// <summary>Values of DIMASSOC.</summary>
internal static class AssociativeDimensions
{
    public const int Exploded = 0;
    public const int NonAssociative = 1;
    public const int Linked = 2;
}

/// <summary>Dimension variable names the commands set by meaning.</summary>
internal static class DimVar
{
    public const string TextHorizontalPlacement = "DIMJUST";
}
