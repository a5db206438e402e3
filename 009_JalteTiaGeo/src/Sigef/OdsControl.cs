namespace JalteTia.Geo.Sigef;

/// <summary>A <c>form:combobox</c> or <c>form:list-box</c> on a sheet: its linked cell, the source range of its items
/// and its declared options.</summary>
/// <param name="Sheet">The name of the sheet holding the control.</param>
/// <param name="Name">The control name.</param>
/// <param name="Kind">The control kind.</param>
/// <param name="LinkedCell">The linked cell.</param>
/// <param name="SourceRange">The cell range holding the items, or empty.</param>
/// <param name="Options">The declared options.</param>
/// <param name="Current">The current value.</param>
/// <param name="Enabled">Whether the control is enabled.</param>
public sealed record OdsControl(string Sheet, string Name, string Kind, string LinkedCell, string SourceRange, IReadOnlyList<string> Options, string Current = "", bool Enabled = true);
