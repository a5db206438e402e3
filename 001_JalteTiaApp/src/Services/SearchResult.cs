namespace JalteTia.App.Services;

/// <summary>What a search result is: a command, a system variable or a manual topic.</summary>
public enum SearchResultKind { Command, Variable, Manual }

/// <summary>One command-search hit: its kind, the key it runs or opens, the title shown and the detail line.</summary>
public sealed record SearchResult(SearchResultKind Kind, string Key, string Title, string? Detail);
