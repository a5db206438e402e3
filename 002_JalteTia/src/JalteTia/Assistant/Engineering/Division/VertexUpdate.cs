/*
 * Immutable records for division editing results, manually entered vertex data and per-vertex
 * before/after text changes.
 */
using System.Collections.Generic;
using Localization;

namespace JalteTia.Assistant.Engineering.Division;

public sealed record DivisionEdited
(
    DivisionApplied Applied,
    IReadOnlyList<(string, string)> Pending,
    int KeptLines
);

public sealed record ManualVertexInfo
(
    string Method, double? Height, double? SigmaE, double? SigmaN, double? SigmaH,
    IReadOnlyDictionary<string, string> Metadata )
{
    /// <summary>
    /// A vertex counts as free when its metadata contains the key returned by StringTable.lv(); the
    /// value stored under that key is not checked.
    /// </summary>
    public bool Free => Metadata.ContainsKey(StringTable.lv());
}

public sealed record VertexUpdate(string Name, string Before, string After);
