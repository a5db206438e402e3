namespace JalteTia.Assistant.GallebexCode;

/// <summary>
/// One event the UI can render while a turn is running.
/// </summary>
public abstract record ChatEvent;

/// <summary>A chunk of the assistant's reply, in arrival order.</summary>
/// <param name="Text">Text to append to the current reply. May be partial — never assume line boundaries.</param>
public sealed record TextDelta(string Text) : ChatEvent;

/// <summary>
/// The assistant invoked a tool. Worth surfacing because during a long turn
/// "it is working" and "it is stuck" look identical without it.
/// </summary>
/// <param name="Name">The tool name, e.g. <c>Bash</c> or an <c>mcp__</c>-prefixed server tool.</param>
/// <param name="Input">The raw JSON the tool was called with.</param>
public sealed record ToolUse(string Name, string Input) : ChatEvent;

/// <summary>An MCP server reported its state.</summary>
/// <param name="Connected">Whether every server that had to connect did.</param>
/// <param name="Detail">A display string naming the servers that failed, or null on success.</param>
public sealed record McpStatus(bool Connected, string? Detail) : ChatEvent;

/// <summary>
/// The turn ended, whether it succeeded, failed, was cancelled, or was refused.
/// </summary>
/// <param name="Success">Whether the turn succeeded.</param>
/// <param name="Error">What went wrong; null when <paramref name="Success"/> is true.</param>
public sealed record TurnFinished(bool Success, string? Error) : ChatEvent;

/// <summary>
/// gallebex is retrying a failed model request and is still working. Surfaced so the chat can say
/// what is happening instead of sitting silent for the length of the backoff.
/// </summary>
public sealed record Retrying(string Detail) : ChatEvent;

/// <summary>
/// How much of the context window is in use, so the host can warn before it runs out.
/// </summary>
public sealed record ContextUsage(int Tokens) : ChatEvent;
