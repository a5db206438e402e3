namespace JalteTia.App.Controls;

/// <summary>The tabs of the assistant panel.</summary>
public enum AssistantTab { Chat, History, Knowledge, Settings }
