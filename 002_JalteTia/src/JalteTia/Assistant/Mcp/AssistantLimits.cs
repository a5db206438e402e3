using System;

namespace JalteTia.Assistant.Mcp;

/// <summary>
/// Request limits enforced by the assistant during one JalteTia session.
/// </summary>
public sealed record AssistantLimits
{
    /// <summary>
    /// Smallest accepted entity limit for a call.
    /// </summary>
    public const int MinEntitiesSetting = 10;

    /// <summary>
    /// Largest accepted entity limit for a call.
    /// </summary>
    public const int MaxEntitiesSetting = 20000;

    /// <summary>
    /// Smallest accepted call timeout in seconds.
    /// </summary>
    public const int MinSecondsSetting = 5;

    /// <summary>
    /// Largest accepted call timeout in seconds.
    /// </summary>
        public const int MaxSecondsSetting = 120;

    /// <summary>
    /// Largest entity set accepted by one call.
    /// </summary>
    public int MaxEntitiesPerCall { get; init; } = 2000;

    /// <summary>
    /// Largest query result returned in full.
    /// </summary>
    public int MaxQueryResults { get; init; } = 500;

    /// <summary>
    /// Largest command set accepted by one call.
    /// </summary>
    public int MaxCommandsPerCall { get; init; } = 50;

    /// <summary>
    /// Longest scripted command accepted by the server.
    /// </summary>
    public int MaxScriptLength { get; init; } = 8000;

    /// <summary>
    /// Time allowed for one tool call.
    /// </summary>
    public TimeSpan CallTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Longest image side produced from a drawing.
    /// </summary>
    public int MaxImageSize { get; init; } = 1600;
}
