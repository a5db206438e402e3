using JalteTia.Core;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One neighbour as read from a memorial cell, such as a plain name, an
/// identifier such as <c>CNS: ...; Matrícula: ...</c>, or a possession, road or
/// estate description.
/// </summary>
/// <param name="Side">The neighbour as read.</param>
/// <param name="Format">The shape the cell was recognised as: one of the named constants.</param>
public sealed record SigefMemorialSide(GeoSide Side, string Format)
{
    /// <summary>
    /// These strings are the values stored in Format. Readers compare against them, so changing one
    /// changes what callers see.
    /// </summary>
    public const string Registered = "imóvel registrado (CNS e matrícula)";
    public const string Possession = "posse";
    public const string Water = "curso d'água";
    /// <summary>
    /// Road is also the first road preset and the Kind given to road neighbours.
    /// </summary>
    public const string Road = "estrada";
    public const string Estate = "espólio ou herdeiros";
    public const string Name = "nome do confrontante";
    public const string Free = "texto livre";
}
