using JalteTia.Core.Model;

namespace JalteTia.Assistant.Mcp;

/// <summary>A document's state before the assistant touched it — the
/// document instance together with the token of its snapshot.</summary>
public sealed record AssistantRestorePoint(Document Document, object? Token);

/// <summary>How many steps in a document's history were the assistant's and
/// how many came from the user afterwards.</summary>
public sealed record RestoreCheck(int AssistantSteps, int UserSteps);
