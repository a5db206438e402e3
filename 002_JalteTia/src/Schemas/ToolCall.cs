using System.Text.Json.Nodes;

namespace Schemas;

/// <summary>
/// One proposed tool call: its position, the tool's name, its arguments,
/// a short summary and the reason given for it.
/// </summary>
internal sealed record ToolCall(
    int Index,
    string Tool,
    JsonObject Args,
    string Summary,
    string Reason);
