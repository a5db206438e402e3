using System.Collections.Generic;
using System.Linq;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Result of a <c>point_import</c> run: inserted vertices, coordinate lines,
/// and the traverse boundary.
/// </summary>
public sealed record PointImportResult(
    IReadOnlyList<Insert> Inserts,
    IReadOnlyList<PointLineInfo> Lines,
    Polyline? Traverse,
    IReadOnlyList<Entity> Table,
    int TablePages,
    IReadOnlyDictionary<SigefVertexType, int> Types,
    IReadOnlyDictionary<string, int> Codes,
    int Replaced,
    int Skipped,
    double SymbolScale,
    string SystemNote)
{
    /// <summary>All created entities: vertex inserts + edge polylines + traverse + table.</summary>
    public IEnumerable<Entity> Created =>
        Inserts.Cast<Entity>()
            .Concat(Lines.Select(l => l.Polyline)).Concat(Traverse is null ? [] : [Traverse]).Concat(Table);

    /// <summary>
    /// Set by init only, separate from the positional parameters, so callers may leave it at 0.
    /// </summary>
    public int ScaleDefined { get; init; }

    /// <summary>Labels arranged this run, skipped when the caller disabled them.</summary>
    public LabelArrangeResult? Labels { get; init; }
    /// <summary>
    /// Set when the caller disabled labels; Labels is then expected to stay null rather than hold
    /// an empty result.
    /// </summary>
    public bool LabelsSkipped { get; init; }

    /// <summary>
    /// Counts come from Types with GetValueOrDefault, so a vertex type absent from the dictionary
    /// reads as 0 rather than throwing.
    /// </summary>
    public string Summary =>
        $"Generated {Inserts.Count} points ({Types.GetValueOrDefault(SigefVertexType.Point)} normals, " +
        $"{Types.GetValueOrDefault(SigefVertexType.Virtual)} vertices, " +
        $"{Types.GetValueOrDefault(SigefVertexType.Monument)}{StringTable.BzO()}" +
        $"{Types.GetValueOrDefault(SigefVertexType.Unknown)}{StringTable.GetString165()}";
}
