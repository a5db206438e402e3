namespace JalteTia.App.Controls;

/// <summary>One ribbon command button. <paramref name="Command"/> is the exact command text (e.g. "_.LINE"),
/// from which the button's id is derived (see <see cref="Ribbon.ItemId"/>). An item with
/// <see cref="Variants"/> is a drop-down split button: the normal face fires its own command, and the
/// variant choice is kept under <see cref="SplitKey"/>.
/// <para>
/// Large chips may carry extra stacked small drop-down rows, described by <see cref="Lines"/>, below the
/// normal label.
/// </para></summary>
public sealed record RibbonItem(string Icon, string Command, string Label,
                                string? Description = null)
{
    /// <summary>
    /// Computed on every read from the current Command, so a copy made with "with { Command = ...
    /// }" gets a matching id.
    /// </summary>
    public string Id => Ribbon.ItemId(Command);
    /// <summary>
    /// Never null by default; a non-empty array is what turns this item into a split button.
    /// </summary>
    public RibbonItem[] Variants { get; init; } = Array.Empty<RibbonItem>();
    public string? SplitKey { get; init; }
    /// <summary>
    /// Null leaves the state undecided here; callers must handle a missing callback as well as a
    /// false result.
    /// </summary>
    public Func<bool>? Enabled { get; init; }
    public Func<bool>? Checked { get; init; }
    public string? Lines { get; init; }
}

/// <summary>One ribbon panel. Large variant = icon over the 2-line command name; Small = icon + single
/// line; Overflow entries surface only in the panel "…" popover. When <see cref="SmallIconsOnly"/> is set
/// the panel's Large set is rendered with small icons; when <see cref="KeepLabels"/> is set those compacted
/// small icons keep their large labels.</summary>
/// <param name="Extra">Optional row control rendered inside the panel.</param>
/// <param name="OverflowExtra">Optional control shown in the "…" flyout.</param>
/// <param name="Launcher">Optional dialog-launcher command surfaced in the panel.</param>
public sealed record RibbonPanelDef(string Title, RibbonItem[] Large, RibbonItem[] Small,
                                    RibbonItem[] Overflow)
{
    /// <summary>
    /// A factory rather than a control instance, so the same panel definition can build a fresh
    /// control each time it is rendered.
    /// </summary>
    public Func<Avalonia.Controls.Control?>? Extra { get; init; }
    public Func<Avalonia.Controls.Control?>? OverflowExtra { get; init; }
    public string? Launcher { get; init; }
    /// <summary>
    /// Affects only the Large set; Small and Overflow entries are untouched.
    /// </summary>
    public bool SmallIconsOnly { get; init; }
    public bool KeepLabels { get; init; }
}

/// <summary>One ribbon tab. Contextual tabs appear only in a matching context.</summary>
public sealed record RibbonTabDef(string Key, string Title, RibbonPanelDef[] Panels,
                                  bool Contextual = false);
