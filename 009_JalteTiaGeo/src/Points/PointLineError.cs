/*
 * Holds a message tied to one numbered line of text from a named source.
 */
namespace JalteTia.Geo.Points;

public sealed record PointLineError(
    string Source,
    int    Line,
    string Text,
    string Message);
