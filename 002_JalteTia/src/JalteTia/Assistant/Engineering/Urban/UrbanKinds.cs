/*
 * Pairs five fixed urban lot-kind keys with their display labels and resolves a key to its label
 * through that list.
 */
using JalteTia.Assistant.Engineering.Reurb;

namespace JalteTia.Assistant.Engineering.Urban;

/// 0.9.25: tabelas FECHADAS do dominio urbano; o plano so carrega CHAVES.
public static class UrbanKinds {
    public const string Owner = "proprietario";
    public const string Possessor = "possuidor";
    public const string Street = "via";
    public const string Remainder = "remanescente";
    public const string Unknown = "sem_matricula";

    /// <summary>
    /// Each entry reuses a constant above as its key, so a stored key maps back to exactly one
    /// label here.
    /// </summary>
    public static IReadOnlyList<ReurbOption> All { get; } = [
        new ReurbOption(Owner, "Lote do proprietário"),
        new ReurbOption(Possessor, "Lote do possuidor"),
        new ReurbOption(Street, "Área viária"),
        new ReurbOption(Remainder, "Área remanescente"),
        new ReurbOption(Unknown, "Sem matrícula identificada"),
    ];

    /// <summary>
    /// A null key is passed on as an empty string.
    /// </summary>
    public static string Label(string key) => ReurbLists.Label(All, key ?? string.Empty);
}
