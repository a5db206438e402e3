namespace JalteTia.App.Controls;

// Hidden-string getters the assistant panel reads and no table holds: each returns its own name; nothing is decoded here.
internal static class Name
{
    public static string ApprovalStep => nameof(ApprovalStep);
    public static string AssistantReadOnlyError => nameof(AssistantReadOnlyError);
    public static string QuestionRow => nameof(QuestionRow);
    public static string QuestionText => nameof(QuestionText);
    public static string QuestionToggle => nameof(QuestionToggle);
}
