using Localization;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>What one lot's regularization document shows: title,
/// identification, description, the data table, the occupant lines, place and
/// date, the technician, the signers, the sketch and the footer.</summary>
public sealed class ReurbPiece {
    public required string Title { get; init; }
    public IReadOnlyList<string> Identification { get; init; } = [];
    public string DescriptionTitle { get; init; } = string.Empty;
    public IReadOnlyList<string> Description { get; init; } = [];
    public string TableTitle { get; init; } = string.Empty;
    /// <summary>
    /// The first row is the table header when the piece comes from ToPiece.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } = [];
    /// <summary>
    /// Null means no occupant section; ToPiece never sets an empty list here.
    /// </summary>
    public IReadOnlyList<string>? Occupant { get; init; }
    public string PlaceDate { get; init; } = string.Empty;
    public string Technician { get; init; } = string.Empty;
    public IReadOnlyList<string> Signers { get; init; } = [];
    public string FileTitle { get; init; } = string.Empty;
    public DocSketchData? Sketch { get; init; }
    /// <summary>
    /// Unlike the other texts, the sketch title has a preset default rather than an empty string.
    /// </summary>
    public string SketchTitle { get; init; } = StringTable.GetString5367();
    public string Footer { get; init; } = string.Empty;
    public string Nucleus { get; init; } = string.Empty;
}

/// <summary>The composed document: its bytes and the named vector drawings
/// that are painted into it.</summary>
public sealed record ReurbComposed(byte[] Bytes, IReadOnlyDictionary<string, Action<SKCanvas, SKRect>> Vectors);
