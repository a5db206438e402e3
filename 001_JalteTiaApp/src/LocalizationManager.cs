/*
 * Holds the Assistant's and other panels' key constants, grouped by the prefix before the
 * underscore. Passing a key to Text returns it unchanged: Text(CodingKeys.Assistant_You) gives
 * "Assistant_You".
 */
namespace JalteTia.App;

// Keyed text lookup of the panels, windows and the Assistant: no text table ships, so Text returns the key
// it is given and each coding key is its own name; nothing is decoded here.
internal static class LocalizationManager
{
    /// <summary>
    /// Returns its argument as is: an empty key gives an empty text, and a null key passes through
    /// as null.
    /// </summary>
    public static string Text(string key) => key;

    /// <summary>
    /// The keys are const, so callers can use them in switch cases and attribute arguments; ten
    /// start with Assistant_ and eight with Mcp_.
    /// </summary>
    public static class CodingKeys
    {
        public const string Assistant_Answer = nameof(Assistant_Answer);
        public const string Assistant_AppliedChange = nameof(Assistant_AppliedChange);
        public const string Assistant_Change = nameof(Assistant_Change);
        public const string Assistant_Changes = nameof(Assistant_Changes);
        public const string Assistant_Process = nameof(Assistant_Process);
        public const string Assistant_Retrying = nameof(Assistant_Retrying);
        public const string Assistant_Thinking = nameof(Assistant_Thinking);
        public const string Assistant_ThisAnswer = nameof(Assistant_ThisAnswer);
        public const string Assistant_Writing = nameof(Assistant_Writing);
        public const string Assistant_You = nameof(Assistant_You);
        public const string Common_Stop = nameof(Common_Stop);
        public const string MainWindow_ShowAll = nameof(MainWindow_ShowAll);
        public const string Materials_Added = nameof(Materials_Added);
        public const string Mcp_ApprovalWantsTo = nameof(Mcp_ApprovalWantsTo);
        public const string Mcp_Changes = nameof(Mcp_Changes);
        public const string Mcp_DidNotConnect = nameof(Mcp_DidNotConnect);
        public const string Mcp_FromLocal = nameof(Mcp_FromLocal);
        public const string Mcp_FromRemote = nameof(Mcp_FromRemote);
        public const string Mcp_Part = nameof(Mcp_Part);
        public const string Mcp_Server = nameof(Mcp_Server);
        public const string Mcp_WantsToRun = nameof(Mcp_WantsToRun);
        public const string Preview_Removed = nameof(Preview_Removed);
        /// <summary>
        /// Preview_ThisAnswer and Assistant_ThisAnswer are distinct keys, so they yield different
        /// texts despite the shared suffix.
        /// </summary>
        public const string Preview_ThisAnswer = nameof(Preview_ThisAnswer);
        public const string Shapes_Modified = nameof(Shapes_Modified);
    }
}
