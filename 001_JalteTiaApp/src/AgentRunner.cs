namespace JalteTia.App;

/// <summary>The assistant's edits: their transactions are named with this prefix.</summary>
internal static class AgentRunner
{
    public const string TransactionPrefix = "Assistant: ";
}
