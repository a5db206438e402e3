/*
 * Immutable record describing one lot side, its edge and texts, with a derived owner label.
 */
using Localization;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;
/// <summary>Uma celula do memorial, contada no desenho.</summary>
public sealed record ReurbMissingSide(
    bool Perimeter,
    ulong Handle,
    int Side,
    LotEdge Edge,
    string Seal,
    string Where,
    string Tip) {
    /// <summary>
    /// Non-perimeter sides show their handle, formatted with invariant culture so the label doesn't
    /// vary with the machine's locale.
    /// </summary>
    public string Owner =>
        Perimeter ? StringTable.uo() : Handle.ToString(StringTable.GetString923(), System.Globalization.CultureInfo.InvariantCulture);
}
