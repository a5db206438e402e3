/*
 * Holds one precheck result as an immutable record (key, name, status, detail and command), plus
 * an optional target and a list of vertex indices.
 */
namespace JalteTia.Assistant.Engineering;

public sealed record GeoPrecheckItem(string Key, string Name, string Status, string Detail, string Command)
{
    public string Key { get; init; } = Key;

    public string Name { get; init; } = Name;

    public string Status { get; init; } = Status;

    public string Detail { get; init; } = Detail;

    public string Command { get; init; } = Command;

    public string? Target { get; init; }

    /// <summary>
    /// Defaults to an empty array when no initializer sets it.
    /// </summary>
    public IReadOnlyList<int> Vertices { get; init; } = Array.Empty<int>();
}
