namespace JalteTia.App.Controls;

// Hidden-string getters the assistant panel reads and no table holds: each returns its own name; nothing is decoded here.
internal static class Theme
{
    public static string ActionsBlock => nameof(ActionsBlock);
    public static string AssistantText => nameof(AssistantText);
    public static string CautiousText => nameof(CautiousText);
    public static string DangerText => nameof(DangerText);
    public static string Muted => nameof(Muted);
    public static string StageDetail => nameof(StageDetail);
    public static string StageDetailToggle => nameof(StageDetailToggle);
}
