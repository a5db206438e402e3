namespace JalteTia.App.Controls;

// Hidden-string getters the assistant panel reads and no table holds: each returns its own name; nothing is decoded here.
internal static class AssistantTypography
{
    public static string TextBlockCaption => nameof(TextBlockCaption);
    public static string TextBlockMuted => nameof(TextBlockMuted);
}
