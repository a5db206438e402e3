namespace JalteTia.App.Services;

/// <summary>One topic of the manual: its heading and its text (markdown), as TitleSearch.ParseManual cuts them.</summary>
public sealed record ManualTopic(string Title, string Body);
