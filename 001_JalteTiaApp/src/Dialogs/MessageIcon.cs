namespace JalteTia.App.Dialogs;

/// <summary>The badge shown beside a message's heading; None shows the plain info badge.</summary>
public enum MessageIcon
{
    None,
    Info,
    Warning,
    Error,
    Question,
}
