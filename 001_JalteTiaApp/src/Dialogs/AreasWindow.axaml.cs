/*
 * Builds the whole visual tree of the areas window in code and returns it as the window's root. It
 * takes controls that already exist as fields (map, panels, buttons, captions), wraps them in
 * grids, stack panels and borders, and hooks up their event handlers. It also creates one checkbox
 * row per area theme and stores each row's checkbox and meta text by theme id, so later code can
 * update them. The left panel width and the collapsed state of the map panel and the layer side
 * are restored from SectionMemory before the tree is handed back.
 */
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

using JalteTia.App.Controls;
using JalteTia.Geo.Areas;

using Control = Avalonia.Controls.Control;

namespace JalteTia.App.Dialogs;

public sealed partial class AreasWindow : UmbrellaWindow
{
	/// <summary>
	/// Composes the layout and returns a DockPanel root, also storing the grid in Body. Every
	/// shared field control is added as a child here, and an Avalonia control can have only one
	/// parent, so this expects to run once per window instance.
	/// </summary>
	private Control Admin()
	{
		ZoomOut.Click += ZoomOut_Click;
		// Enter and Space are marked handled on ZoomIn and move keyboard focus to the next
		// focusable element instead, or to the previous one when Shift is held.
		ZoomIn.KeyDown += (_, e) => { if (e.Key == Key.Enter || e.Key == Key.Space) { e.Handled = true; Control? focused = FocusManager?.GetFocusedElement() as Control; if (focused is not null) { (KeyboardNavigationHandler.GetNext(focused, e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? NavigationDirection.Previous : NavigationDirection.Next) as InputElement)?.Focus(); } } };
		ToolTip.SetTip(ZoomIn, "Increase font size");
		ToolTip.SetTip(ZoomOut, "Decrease font size");
		// In the "Auto,*" columns, ZoomIn keeps its natural width and ZoomOut in column 1 takes
		// the remaining width.
		Grid zoom = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 2 };
		_ = zoom.Children.Add(ZoomIn);
		_ = zoom.Children.Add(ZoomOut);
		Grid.SetColumn(ZoomOut, 1);

		_ = OutputFooter.Children.Add(zoom);
		_ = OutputFooter.Children.Add(OutputSide);

		// Floating card with the zoom controls and the footer content; top-left alignment and a
		// fixed width keep it from stretching over the map.
		Border camera = new()
		{
			Name = "camera",
			Width = 340,
			Margin = new Thickness(12),
			Padding = new Thickness(3),
			CornerRadius = new CornerRadius(4),
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Top,
			BoxShadow = BoxShadows.Parse("0 4 24 0 #33000000, 0 1 4 0 #22000000"),
			Child = OutputFooter
		};
		// Binding to the resource observable, rather than reading the brush once, lets the
		// background follow theme changes at runtime.
		camera.Bind(Border.BackgroundProperty, camera.GetResourceObservable("UmbrellaToolbar"));
		// Map is added before camera, so within the shared host the card is drawn on top of the
		// map.
		_ = MapHost.Children.Add(Map);
		_ = MapHost.Children.Add(camera);

		Button close = SideMark("", "close", () => Close());
		Grid title = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
		_ = title.Children.Add(OutputMark);
		_ = title.Children.Add(close);
		Grid.SetColumn(close, 1);
		StackPanel navigation = new() { Spacing = 1 };
		_ = navigation.Children.Add(OutputTitle);
		_ = navigation.Children.Add(OutputHost);
		_ = navigation.Children.Add(OutputNav);
		Grid.SetColumn(navigation, 1);
		_ = OutputHead.Children.Add(OutputBack);
		_ = OutputHead.Children.Add(navigation);

		WrapPanel theme_row = new() { Name = "theme-row", Margin = new Thickness(0, 6, 0, 0) };
		_ = theme_row.Children.Add(Seg("theme_system", "system", "System", "System theme (dark or light)", true));
		_ = theme_row.Children.Add(Seg("theme_light", "light", "Light", "Light theme", false));
		_ = theme_row.Children.Add(Seg("theme_dark", "dark", "Dark", "Dark theme", false));
		// Right and bottom margins are set after the buttons are created, so wrapped lines of
		// segment buttons keep a gap between them.
		foreach (Control item in theme_row.Children)
		{
			item.Margin = new Thickness(0, 0, 6, 6);
		}

		_ = OutputAppearance.Children.Add(Divider());
		_ = OutputAppearance.Children.Add(Heading("Color scheme"));
		_ = OutputAppearance.Children.Add(ThemeCaption);

		See.Click += See_Click;
		ToolTip.SetTip(See, "Show all");
		// Registers the button under a string key; assigning through the indexer replaces any
		// earlier entry with the same key.
		Buttons["see"] = See;
		Grid actions = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
		_ = actions.Children.Add(Locked);
		_ = actions.Children.Add(See);
		Grid.SetColumn(See, 1);
		_ = SelectionPanel.Children.Add(Divider());
		_ = SelectionPanel.Children.Add(actions);
		_ = SelectionPanel.Children.Add(SelectionInfo);

		ModeButton.Click += ModeButton_Click;
		ToolTip.SetTip(ModeButton, "Change mode");
		Buttons["mode"] = ModeButton;
		Grid mode_head = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
		_ = mode_head.Children.Add(Heading("back"));
		_ = mode_head.Children.Add(ModeButton);
		Grid.SetColumn(ModeButton, 1);
		WrapPanel mode_row = new() { Name = "mode-row" };
		_ = mode_row.Children.Add(Seg("mode_single", "single", "Single", "Single selection", false));
		_ = mode_row.Children.Add(Seg("mode_dark", "dark", "Dark", "Dark selection", false));
		foreach (Control item in mode_row.Children)
		{
			item.Margin = new Thickness(0, 0, 6, 2);
		}

		_ = ModePanel.Children.Add(Divider());
		_ = ModePanel.Children.Add(mode_head);
		_ = ModePanel.Children.Add(ModeOptions);
		_ = ModePanel.Children.Add(ModeDetails);
		_ = ModePanel.Children.Add(mode_row);
		_ = ModePanel.Children.Add(ModeHint);
		_ = ModePanel.Children.Add(ModeFooter);

		// Four columns per theme row: checkbox, colour swatch, name (stretching column), and
		// right-aligned meta text.
		Grid theme_grid = new() { Name = "theme-grid" };
		theme_grid.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto");
		theme_grid.RowSpacing = 1;
		int data_row = 0;
		foreach (AreaTheme theme in AreaCatalog.Themes.Themes)
		{
			theme_grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			(byte red, byte green, byte blue) = AreaLayer.Rgb(theme.Color);
			string id = theme.Id;
			// The initial checked state comes from _MapvisTriggered and is set before the
			// IsCheckedChanged handler is attached, so building the row does not call MapVisCheck.
			CheckBox check = new()
			{
				Name = "rcw_" + id,
				IsChecked = _MapvisTriggered.Contains(id),
				MinWidth = 0,
				VerticalAlignment = VerticalAlignment.Center
			};
			Border swatch = new()
			{
				Width = 12,
				Height = 12,
				CornerRadius = new CornerRadius(2),
				Margin = new Thickness(0, 0, 8, 0),
				Background = new SolidColorBrush(Color.FromRgb(red, green, blue)),
				VerticalAlignment = VerticalAlignment.Center
			};
			TextBlock name = new() { Text = theme.Name, VerticalAlignment = VerticalAlignment.Center };
			// The rcw_/rcm_ names plus the id let each row's controls be identified per theme.
			TextBlock meta = new() { Name = "rcm_" + id, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Classes = { "UmbrellaMeta" } };
			ToolTip.SetTip(check, theme.Description);
			ToolTip.SetTip(name, theme.Description);
			check.IsCheckedChanged += async (_, _) => await MapVisCheck(id, check.IsChecked == true);
			// Clicking the theme name selects that theme for output; it does not toggle the
			// checkbox.
			name.PointerPressed += async (_, _) => await OutputSelect(id);
			// Rows are indexed by theme id; a repeated id would leave only the last row's controls
			// in these maps.
			_MapvisChecks[id] = check;
			_MapvisMeta[id] = meta;
			// Each tuple pairs a control with its column; all four share the current row, so with
			// three themes the rows are 0, 1 and 2.
			foreach ((Control item, int column) in new[] { ((Control)check, 0), ((Control)swatch, 1), ((Control)name, 2), ((Control)meta, 3) })
			{
				Grid.SetRow(item, data_row);
				Grid.SetColumn(item, column);
				_ = theme_grid.Children.Add(item);
			}
			data_row++;
		}

		OutputsSection.Margin = new Thickness(28, 0, 0, 6);
		_ = OutputsSection.Children.Add(new TextBlock { Text = "Themes", FontWeight = FontWeight.SemiBold });
		_ = OutputsSection.Children.Add(theme_grid);
		_ = OutputsSection.Children.Add(OutputsSectionHint);

		StackPanel nav_panel = new() { Spacing = 4, Margin = new Thickness(14, 10, 14, 14) };
		_ = nav_panel.Children.Add(title);
		_ = nav_panel.Children.Add(OutputHead);
		_ = nav_panel.Children.Add(OutputTheme);
		_ = nav_panel.Children.Add(theme_row);
		_ = nav_panel.Children.Add(OutputAppearance);
		_ = nav_panel.Children.Add(SelectionPanel);
		_ = nav_panel.Children.Add(ModePanel);

		ScrollViewer output_scroll = new() { Content = nav_panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
		NavSide.Child = output_scroll;
		NavSide.BorderThickness = new Thickness(0, 0, 1, 0);
		NavSide.Bind(Border.BorderBrushProperty, NavSide.GetResourceObservable("UmbrellaBorderStrong"));
		NavSide.Bind(Border.BackgroundProperty, NavSide.GetResourceObservable("UmbrellaToolbar"));

		Icon outputs_icon = new() { Kind = "plot", Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center };
		TextBlock outputs_title = new() { Text = "Map Presentation", FontWeight = FontWeight.SemiBold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
		Button outputs_close = SideMark("", "close", () => Close());
		Grid outputs_title_grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
		_ = outputs_title_grid.Children.Add(outputs_icon);
		_ = outputs_title_grid.Children.Add(outputs_title);
		_ = outputs_title_grid.Children.Add(outputs_close);
		Grid.SetColumn(outputs_title, 1);
		Grid.SetColumn(outputs_close, 2);
		StackPanel outputs_panel = new() { Name = "areas-side", Margin = new Thickness(14, 10, 14, 14) };
		_ = outputs_panel.Children.Add(outputs_title_grid);

		// Each group shows a heading followed by every catalog layer whose id its predicate
		// accepts. A layer accepted by two predicates would get a checkbox under both headings.
		foreach ((string heading, System.Func<string, bool> member) in LayerGroups)
		{
			_ = outputs_panel.Children.Add(new TextBlock { Text = heading, Classes = { "UmbrellaMeta" }, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 14, 0, 2) });
			foreach (AreaLayer layer in AreaCatalog.Layers.Where(layer => member(layer.Id)))
			{
				_ = outputs_panel.Children.Add(OutputsCheck(layer));
				// The theme list is placed directly beneath the indoor_layers checkbox, so it
				// appears inside that layer's group.
				if (layer.Id == "indoor_layers")
				{
					_ = outputs_panel.Children.Add(OutputsSection);
				}
			}
		}

		ScrollViewer side_scroll = new() { Content = outputs_panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
		LayerSide.Child = side_scroll;
		LayerSide.BorderThickness = new Thickness(1, 0, 0, 0);
		LayerSide.Bind(Border.BorderBrushProperty, LayerSide.GetResourceObservable("UmbrellaBorderStrong"));
		LayerSide.Bind(Border.BackgroundProperty, LayerSide.GetResourceObservable("UmbrellaToolbar"));

		// The stored width is parsed with invariant culture, so "355.5" reads the same in every
		// locale, and it is then clamped into SideMin..SideMax. A missing or unparseable value
		// falls back to 340 pixels.
		double saved_side = double.TryParse(SectionMemory.Value("areas", "side"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double width) ? System.Math.Clamp(width, SideMin, SideMax) : 340;
		// The column limits keep the left panel within SideMin..SideMax while dragging, and the
		// star column leaves the map at least 320 pixels.
		Grid body = new() { Name = "areas-body", ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(saved_side, GridUnitType.Pixel) { MinWidth = SideMin, MaxWidth = SideMax }, new ColumnDefinition(GridLength.Auto), new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 320 }, new ColumnDefinition(GridLength.Auto) }
		};
		// NavSide keeps the default column 0, so only the other three children need a column set.
		Grid.SetColumn(SideSplitter, 1);
		Grid.SetColumn(MapArea, 2);
		Grid.SetColumn(LayerSide, 3);
		_ = body.Children.Add(NavSide);
		_ = body.Children.Add(SideSplitter);
		_ = body.Children.Add(MapArea);
		_ = body.Children.Add(LayerSide);
		Body = body;

		// LayoutSplit runs once when a splitter drag ends, not on each movement.
		SideSplitter.DragCompleted += (_, _) => LayoutSplit();
		// Only a stored "1" collapses these; any other value, including no stored value, leaves
		// the map panel open and the layer side visible.
		MapPanelOpen = SectionMemory.Value("areas", "mapcollapsed") != "1";
		LayerSide.IsVisible = SectionMemory.Value("areas", "sidecollapsed") != "1";

		StackPanel output_dock = new() { Name = "mapsurface-dock", Orientation = Orientation.Horizontal, Spacing = 2 };
		_ = output_dock.Children.Add(Seg("in", "nav_inside", "bld", "Inside layers from the tree", false));
		_ = output_dock.Children.Add(Seg("out", "plot", "Map Presentation", "Outside layers from the tree", false));
		// Dock_Icon separates groups of dock buttons: inside/outside layers, 2D/3D views, and the
		// back button.
		_ = output_dock.Children.Add(Dock_Icon());
		_ = output_dock.Children.Add(Seg("2d", "nav_2d", "node", "Plan the 2D map", false));
		_ = output_dock.Children.Add(Seg("3d", "nav_3d", "tree", "Layers in three dimensions", false));
		_ = output_dock.Children.Add(Dock_Icon());
		_ = output_dock.Children.Add(Seg("back", "back", "back", "Back to working AOI visuals", false));

		// FooterStatus sits in the stretching middle column, between the dock on the left and
		// FooterInfo on the right.
		FooterStatus.Margin = new Thickness(12, 0, 0, 0);
		Grid footer = new() { Name = "areas-foot", ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(8, 4, 10, 4) };
		_ = footer.Children.Add(output_dock);
		_ = footer.Children.Add(FooterStatus);
		_ = footer.Children.Add(FooterInfo);
		Grid.SetColumn(FooterStatus, 1);
		Grid.SetColumn(FooterInfo, 2);
		FooterInfo.Margin = new Thickness(12, 0, 0, 0);

		Border footer_border = new() { BorderThickness = new Thickness(0, 1, 0, 0), Child = footer };
		footer_border.Bind(Border.BorderBrushProperty, footer_border.GetResourceObservable("UmbrellaBorderStrong"));
		footer_border.Bind(Border.BackgroundProperty, footer_border.GetResourceObservable("UmbrellaStatusBar"));

		// The footer is docked to the bottom first, so the body, as the last child, fills the
		// remaining space.
		DockPanel root = new();
		DockPanel.SetDock(footer_border, Dock.Bottom);
		_ = root.Children.Add(footer_border);
		_ = root.Children.Add(body);
		return root;
	}
}
