namespace JalteTia.App.Controls;

// Hidden-string getters the assistant panel reads and no table holds: each returns its own name; nothing is decoded here.
internal static class Class
{
    public static string HeaderAction => nameof(HeaderAction);
    public static string Icon => nameof(Icon);
    public static string LongMessage => nameof(LongMessage);
    public static string PreviewModified => nameof(PreviewModified);
    public static string PreviewModifiedRow => nameof(PreviewModifiedRow);
    public static string PreviewRemoved => nameof(PreviewRemoved);
    public static string QuestionAction => nameof(QuestionAction);
    public static string QuestionRow => nameof(QuestionRow);
    public static string RelationsBlock => nameof(RelationsBlock);
}
