/*
 * Carries the added, updated and kept counts from saving one property's cadastro, and builds a
 * one-line summary from them.
 */
namespace JalteTia.Assistant.Engineering;

public sealed record CadastroSaveResult(long PropertyId, int Added, int Updated, int Kept,
    string PropertyName)
{
    /// <summary>
    /// The unmatched-kept part is added only when Kept is above zero; with Kept 0 nothing follows
    /// the updated count.
    /// </summary>
    public string Summary => $"Cadastro saved: {PropertyName} — \u2191{Added} added, \u2191{Updated} updated, {(Kept > 0 ? $"\u2193{Kept} unmatched kept" : string.Empty)}";
}
