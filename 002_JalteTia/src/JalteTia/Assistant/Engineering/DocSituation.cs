/*
 * An immutable record whose three flags classify it by comparing Key against fixed strings from
 * the string table.
 */
using Localization;

namespace JalteTia.Assistant.Engineering;

public sealed record DocSituation(string Key, string Label, string Variation)
{
    /// <summary>
    /// True when Key exactly equals any of five table strings, case-sensitively.
    /// </summary>
    public bool HasLetter => Key == StringTable.GetString36() || Key == StringTable.GetString4648() || Key == StringTable.GetString1683() || Key == StringTable.GetString4912() || Key == StringTable.GetString4818();
    /// <summary>
    /// Same exact-match test against six table strings, recomputed on every read.
    /// </summary>
    public bool IsPublic => Key == StringTable.GetString4947() || Key == StringTable.GetString5786() || Key == StringTable.GetString5787() || Key == StringTable.GetString5788() || Key == StringTable.GetString4948() || Key == StringTable.GetString5789();
    public bool IsGeneric => Key == StringTable.GetString5790();
}
