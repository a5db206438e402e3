using SkiaSharp;

namespace JalteTia.Assistant.Engineering;

/// <summary>One drawn vertex label of a document: its text, the vertex it names,
/// its box and whether it is drawn with a leader.</summary>
public sealed record SketchLabel : IEquatable<SketchLabel> {
    /// <summary>
    /// A hand-written positional constructor paired with the Deconstruct below, so the record
    /// builds and unpacks in the order Name, Vertex, Box, Leader.
    /// </summary>
    public SketchLabel(string Name, SKPoint Vertex, SKRect Box, bool Leader) {
        this.Name = Name;
        this.Vertex = Vertex;
        this.Box = Box;
        this.Leader = Leader;
    }
    /// <summary>
    /// All four properties are init-only, so a changed label is made with a with-expression rather
    /// than edited in place.
    /// </summary>
    public string Name { get; init; }
    public SKPoint Vertex { get; init; }
    public SKRect Box { get; init; }

    /// <summary>Whether the label is drawn with a leader.</summary>
    public bool Leader { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order, so positional patterns and tuple
    /// deconstruction line up with construction.
    /// </summary>
    public void Deconstruct(out string Name, out SKPoint Vertex, out SKRect Box, out bool Leader)
        => (Name, Vertex, Box, Leader) = (this.Name, this.Vertex, this.Box, this.Leader);
}
