/*
 * Describes one segment's position, endpoints and name, and builds a compact label from them.
 */
using System.Globalization;

namespace JalteTia.Assistant.Engineering.Reurb;

public sealed record ReurbSegmentInfo(
    int Index,
    int Count,
    string Start,
    string End,
    string Name,
    bool Custom)
{
    /// <summary>
    /// The invariant culture keeps the index digits the same in every culture.
    /// </summary>
    public string Short =>
        $"陋" +
        $"{Index.ToString(CultureInfo.InvariantCulture)}" +
        $"鋼{Start}" +
        $"陵{End}鉾";
}
