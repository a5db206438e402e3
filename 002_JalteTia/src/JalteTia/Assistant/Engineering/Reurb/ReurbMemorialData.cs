/*
 * Carries one memorial's text, vertices, courses, area and perimeter, and can nest further
 * memorials of the same shape through Parts.
 */
namespace JalteTia.Assistant.Engineering.Reurb;

public sealed class ReurbMemorialData
{
    public required string Title { get; init; }
    public required string Subject { get; init; }
    public required IReadOnlyList<string> Identification { get; init; }
    public required IReadOnlyList<ReurbVertex> Vertices { get; init; }
    public required IReadOnlyList<ReurbCourse> Courses { get; init; }
    public required double Area { get; init; }
    public required double Perimeter { get; init; }
    public required string System { get; init; }
    public required IReadOnlyList<string> Description { get; init; }
    /// <summary>
    /// Optional: it defaults to an empty string when not set.
    /// </summary>
    public string Place { get; init; } = string.Empty;
    /// <summary>
    /// Uses set rather than init, so it can be replaced after construction; it starts empty.
    /// </summary>
    public IReadOnlyList<ReurbMemorialData> Parts { get; set; } = [];
}
