/*
 * Builds a collapsible section: a bar with a caret, an optional icon and an uppercased title,
 * above a padded border that holds the body. A left click on the bar toggles the body's visibility
 * and saves the new state through SectionMemory under the dialog and key. It also passes the
 * section's help topic to the enclosing UmbrellaWindow, as focus entering the section does.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace JalteTia.App.Controls;

/// <summary>
/// Sektion i Åtgärder-tab-stil: en SEKTIONSBALK (▾ Titel) och sektionens innehåll under den.
/// Klick på balken fäller ihop/ut innehållet; läget minns per dialog och sektion (SectionMemory).
/// Innehållet är ett eget SharedSizeScope.
/// </summary>
public sealed class SectionHeader : StackPanel
{
	public const double BarHeight = 22;
	readonly TextBlock fCaret;
	readonly Border fBar;
	readonly Border fContent;
	bool fExpanded;
	public SectionHeader(string dialog, string key, string title, string? icon, Control body, bool expanded = true)
	{
		fCaret = new TextBlock { MinWidth = 12, VerticalAlignment = VerticalAlignment.Center }; fCaret.Classes.Add("secCaret");
		Dialog = dialog; Key = key; Body = body;
		Name = "section." + key;
		var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { fCaret } };
		if (icon != null) head.Children.Add(new Icon { Kind = icon, VerticalAlignment = VerticalAlignment.Center });
		head.Children.Add(new TextBlock { Text = title.ToUpper(CultureInfo.CurrentUICulture), FontWeight = Avalonia.Media.FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
		Avalonia.Controls.Controls controls;
		var bar = fBar = new Border { Name = "secBar." + key, Classes = { "secBar", "secHead" }, Height = BarHeight, Padding = new Avalonia.Thickness(6, 0), Child = head, Cursor = new Cursor(StandardCursorType.Hand) };
		// The pointer position is taken relative to the bar. Marking the event handled stops the
		// press from bubbling to parent controls.
		bar.PointerPressed += (_, e) => { if (e.GetCurrentPoint(Bar).Properties.IsLeftButtonPressed) { Toggle(); e.Handled = true; } };
		fContent = new Border { Child = body, Padding = new Avalonia.Thickness(8, 6, 8, 8) };
		// Shared-size groups inside this section, such as FieldGrid label columns, align with each
		// other but not with other sections.
		Grid.SetIsSharedSizeScope(fContent, true);
		controls = Children;
		controls.Add(bar);
		controls.Add(fContent);
		// Assigning through the property rather than to fExpanded updates the content's visibility
		// and the caret glyph together.
		IsExpanded = SectionMemory.IsExpanded(dialog, key, expanded);
		// The final true also receives focus events already handled by child controls, so the help
		// topic still updates.
		AddHandler(GotFocusEvent, (_, _) => UpdateHelpSection(), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
	}
	public string Dialog { get; }
	public string Key { get; }
	public Control Body { get; }
	public Border Bar => fBar;
	public string? HelpTopic { get; set; }
	public bool IsExpanded
	{
		get => fExpanded;
		// ▾ marks an expanded section and ▸ a collapsed one.
		set { fExpanded = value; fContent.IsVisible = value; fCaret.Text = value ? "▾" : "▸"; }
	}
	/// <summary>
	/// Only Toggle saves the state to SectionMemory; setting IsExpanded directly does not.
	/// </summary>
	public void Toggle() { IsExpanded = !IsExpanded; SectionMemory.Set(Dialog, Key, IsExpanded); UpdateHelpSection(); }
	/// <summary>F1 = den här sektionens hjälpsida (den senast växlade eller fokuserade sektionen).</summary>
	void UpdateHelpSection() { if (HelpTopic is { } t && TopLevel.GetTopLevel(this) is UmbrellaWindow uw) uw.HelpSection = t; }
}
