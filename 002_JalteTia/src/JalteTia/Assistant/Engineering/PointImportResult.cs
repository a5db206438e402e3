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

    /// <summary>For one file of a multi-file import: what became of it.</summary>
    public ImportFileOutcome Outcome { get; init; }

    /// <summary>For one file of a multi-file import: the file.</summary>
    public string File { get; init; } = string.Empty;

    /// <summary>The profile the file was read with.</summary>
    public PointProfile? ProfileUsed { get; init; }

    /// <summary>The file's points and unreadable lines as read, before they are placed.</summary>
    public PointParseResult? Coordinates { get; init; }

    /// <summary>The points read from the file.</summary>
    public IReadOnlyList<SurveyPoint> Points => Coordinates?.Points ?? [];

    /// <summary>One file's reading, not yet in the drawing: <see cref="ImportFileOutcome.NotPointData"/> when it holds no points.</summary>
    public static PointImportResult ForFile(string file, PointProfile profile, PointParseResult coordinates) =>
        new([], [], null, [], 0, new Dictionary<SigefVertexType, int>(), new Dictionary<string, int>(), 0, 0, 0, string.Empty)
        {
            File = file,
            ProfileUsed = profile,
            Coordinates = coordinates,
            Outcome = coordinates.Points.Count > 0 ? ImportFileOutcome.Imported : ImportFileOutcome.NotPointData,
        };
}
