namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// The confrontant kinds under the names the suggestion code reads; the values are
/// <see cref="ReurbConfrontant"/>'s own kinds, which are what gets stored.
/// </summary>
public static class ReurbConfrontantKind
{
    public const string Lot = ReurbConfrontant.KindLot;
    public const string Road = ReurbConfrontant.KindStreet;
    public const string PublicArea = ReurbConfrontant.KindArea;
    public const string Water = ReurbConfrontant.KindWater;

    /// <summary>A neighbour outside the nucleus, known by its owner and registration.</summary>
    public const string UrbanLegal = ReurbConfrontant.KindOutside;
}
