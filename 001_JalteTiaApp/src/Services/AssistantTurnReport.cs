using JalteTia.Assistant.GallebexCode;

namespace JalteTia.App.Services;

/// <summary>One settled assistant turn, as the panel reports it when the turn ends.</summary>
public sealed record AssistantTurnReport(
    string Request,
    bool Completed,
    TimeSpan Elapsed,
    int EditCount,
    IReadOnlyList<string> Notes,
    IReadOnlyList<string> ToolNames,
    string Reply,
    TurnUsage? Usage,
    string? Model);
