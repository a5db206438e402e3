using JalteTia.Editor;
using JalteTia.Editor.Scripting;

namespace JalteTia.Assistant.Mcp;

/// <summary>What the one tool that asks the user is handed.</summary>
public sealed class AskToolContext
{
    /// <summary>
    /// The token is taken as given; its wiring to connection, application and deadline is done by
    /// the caller.
    /// </summary>
    internal AskToolContext(IAssistantHost host, IAssistantDialogs dialogs, ToolArgs args, CancellationToken cancellation)
    {
        Host = host;
        Dialogs = dialogs;
        Args = args;
        CancellationToken = cancellation;
    }

    public IAssistantHost Host { get; }

    /// <summary>
    /// The only route to the user, so a card must be cancelled through the token rather than left
    /// open.
    /// </summary>
    public IAssistantDialogs Dialogs { get; }

    public ToolArgs Args { get; }

    /// <summary>Dies with the connection, the application, and this tool's own
    /// deadline — a card nobody is watching must not stay armed forever.</summary>
    public CancellationToken CancellationToken { get; }
}
