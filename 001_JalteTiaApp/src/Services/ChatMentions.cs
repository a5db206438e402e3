namespace JalteTia.App.Services;

/// <summary>What a chat mention points at.</summary>
public enum MentionKind { Selection, Layer, Block, Attachment, Drawing, View }

/// <summary>What the composer is completing: a slash command, a mention word, or the name after one.</summary>
public enum CompletionKind { Command, MentionKind, MentionName }

/// <summary>A mention word, its kind, whether a name follows it, and the hint shown for it.</summary>
public sealed record MentionInfo(string Word, MentionKind Kind, bool HasName, string Hint);

/// <summary>A mention parsed from the typed text: its kind, the name (if any), and its span.</summary>
public sealed record ChatMention(MentionKind Kind, string? Name, int Start, int Length);

/// <summary>What a mention resolved to: the text sent along and, for captures, a PNG image.</summary>
public sealed record MentionContext(string Text, byte[]? Png);
