namespace JalteTia.App.Dialogs;

/// <summary>Immutable description of one modal message.</summary>
public sealed record MessageRequest
{
    public required string Title { get; init; }
    public required string Heading { get; init; }
    public string? Text { get; init; }
    public MessageIcon Icon { get; init; } = MessageIcon.None;
    /// <summary>
    /// Without explicit choices a message shows a single OK button.
    /// </summary>
    public IReadOnlyList<MessageChoice> Choices { get; init; } = [MessageChoice.Ok];
    public string? Details { get; init; }
    public string? RememberKey { get; init; }
}

/// <summary>One button of a message.</summary>
public sealed record MessageChoice(string Id, string Text,
    bool IsDefault = false, bool IsCancel = false)
{
    /// <summary>
    /// Both properties build a new instance on each read; OK is both default and cancel so Enter
    /// and Escape each pick it.
    /// </summary>
    public static MessageChoice Ok => new("ok", "_OK", IsDefault: true, IsCancel: true);
    public static MessageChoice Cancel => new("cancel", "_Cancel", IsCancel: true);

    /// <summary>The label with its keyboard marker removed, as visible text.</summary>
    public string PlainText => Text.Replace("_", string.Empty, StringComparison.Ordinal);
}
