/*
 * Shows a colour picker dialog that offers AutoCAD Color Index cells, optional ByLayer/ByBlock
 * buttons and RGB, HSL and hex text fields, all kept in step. Every path ends in WriteFields. It
 * stores the colour, then rewrites the other fields while the updating flag is raised, so the
 * PropertyChanged handlers ignore those programmatic writes. Typed text goes through TryEval,
 * which parses it and rejects kinds the allow flags forbid. OK evaluates the main text box again
 * and closes with that colour. Cancel closes with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Core.Colors;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

/// <summary>The colour picker dialog: the 256-colour AutoCAD Color Index grid (with a
/// ByLayer / ByBlock row when the caller allows it) and a True Color editor (RGB, HSL and
/// HTML hex). <see cref="SelectColorWindow.Color"/> is the colour currently shown;
/// <see cref="Result"/> carries the accepted pick, <c>null</c> for a decline (Cancel or close).</summary>
public sealed class SelectColorWindow : UmbrellaWindow {
	/// <summary>
	/// Parsing and formatting both use the invariant culture, so decimals always use '.' whatever
	/// the user's locale is.
	/// </summary>
	private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
	private readonly TextBox colorBox;
	private readonly Border currentSwatch;
	private readonly Border newSwatch;
	private readonly TextBox redBox, greenBox, blueBox;
	private readonly TextBox hueBox, saturationBox, lightnessBox;
	private readonly TextBox htmlBox;
	private readonly TextBlock hoverText;
	private readonly TextBlock errorText;
	private readonly Dictionary<int, Button> aciCells;
	private readonly TabItem trueColorTab;
	private readonly Panel byRow;
	/// <summary>
	/// Last colour passed to WriteFields; Color exposes it, and a failed parse leaves it at the
	/// previous valid value.
	/// </summary>
	private WindowColor color;
	/// <summary>
	/// updating is true only while WriteFields assigns field texts; each change handler returns
	/// early while it is set. The other three flags are read by TryEval, UpdateMain and
	/// RebuildByRow.
	/// </summary>
	private bool updating, aciOnly, allowByLayer, allowByBlock;
	private readonly WindowColor initial;

	/// <summary>
	/// The parameterless form starts from palette index 7.
	/// </summary>
	public SelectColorWindow() : this(WindowColor.FromAci(7)) { }

	/// <summary>
	/// Every text box is created before AciPage and TrueColorPage run, because those pages place
	/// the boxes; the final WriteFields call fills them all from the starting colour.
	/// </summary>
	public SelectColorWindow(WindowColor current) {
			colorBox = new TextBox { Name = "txtColor", Width = 120, Classes = { "Mono" } };
		// PropertyChanged fires for every property, so each handler first filters on TextProperty.
		colorBox.PropertyChanged += OnMainTextChanged;
		redBox = NumberBox("txtRed"); greenBox = NumberBox("txtGreen"); blueBox = NumberBox("txtBlue");
		redBox.PropertyChanged += OnRgbChanged;
		greenBox.PropertyChanged += OnRgbChanged;
		blueBox.PropertyChanged += OnRgbChanged;
			hueBox = NumberBox("txtHue"); saturationBox = NumberBox("txtSaturation"); lightnessBox = NumberBox("txtLightness");
		hueBox.PropertyChanged += OnHslChanged;
		saturationBox.PropertyChanged += OnHslChanged;
		lightnessBox.PropertyChanged += OnHslChanged;
			htmlBox = new TextBox { Name = "txtHtmlRgb", Width = 90, Classes = { "Mono" } };
		htmlBox.PropertyChanged += OnHtmlChanged;

			hoverText = new TextBlock { Name = "hoverText", Classes = { "Auxiliary" }, MinHeight = 18 };
			errorText = new TextBlock {
				Name = "hslError",
				IsVisible = false,
				TextWrapping = TextWrapping.Wrap
			};
			aciCells = new Dictionary<int, Button>();
			byRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
			Name = "win_SelColor";
			Title = "Select Color";
			Width = 470;
			SizeToContent = SizeToContent.Height;
			CanResize = false;
			ShowInTaskbar = false;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			// A dialog's *own* ForegroundProperty binding overrides the
			// UmbrellaWindow class style — the error tracks the theme.
			errorText.Bind(TextBlock.ForegroundProperty,
					this.GetResourceObservable("UmbrellaFgError"));
			// initial and currentSwatch keep the starting colour; WriteFields repaints only
			// newSwatch.
			initial = current;
			currentSwatch = WindowColorBox.Swatch(current, 46, 20);
			currentSwatch.Name = "boxAutoCAD";
			newSwatch = WindowColorBox.Swatch(current, 46, 20);
			newSwatch.Name = "boxTrueColor";
			// Kept in a field so the AciOnly setter can disable this tab later.
			trueColorTab = new TabItem { Header = "&True Color", Content = TrueColorPage() };
			// Index 1 is the True Color tab, so a true-colour start opens on it and any other
			// colour opens on the index grid.
			var tabs = new TabControl {
				Name = "tabSelection",
				Classes = { "Compact" },
				ItemsSource = new[] { new TabItem { Header = "AutoCAD &Color Index", Content = AciPage() }, trueColorTab },
				SelectedIndex = current.IsTrueColor ? 1 : 0
			};
			var footer = new DialogFooter("OK", "Cancel", 88, true);
			footer.Ok.Name = "btnOk";
			footer.Cancel.Name = "btnCancel";
			footer.Ok.Click += OnOk;
			footer.Cancel.Click += OnCancel;
			// Column 2 is the only star column and stays empty, pushing the swatch labels and
			// swatches to the right edge.
			var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto,Auto,Auto"), ColumnSpacing = 6 };
			InGrid(new TextBlock { Text = "Color:", VerticalAlignment = VerticalAlignment.Center }, 0);
			InGrid(colorBox, 1);
			InGrid(new TextBlock { Text = "Current:", Classes = { "Auxiliary" }, VerticalAlignment = VerticalAlignment.Center }, 3);
			InGrid(currentSwatch, 4);
			InGrid(new TextBlock { Text = "New:", Classes = { "Auxiliary" }, VerticalAlignment = VerticalAlignment.Center }, 5);
			InGrid(newSwatch, 6);
			var dock = new DockPanel();
			DockPanel.SetDock(footer, Dock.Bottom);
			dock.Children.Add(footer);
			dock.Children.Add(new StackPanel {
				Margin = new Thickness(10),
				Spacing = 8,
				Children = { tabs, row, errorText }
			});
			Content = dock;
			// The except argument is null, so every field is written, including the main box;
			// updating keeps the handlers quiet.
			WriteFields(current, null);

			/// <summary>Grid column helper (the SetColumn + Add dance).</summary>
			void InGrid(Control c, int column) {
				Grid.SetColumn(c, column);
				row.Children.Add(c);
			}
		}

	/// <summary>
	/// Returns the constructor's colour even after later picks.
	/// </summary>
	public WindowColor Initial => initial;

	/// <summary>The dialog's decision: the accepted colour, or null for a decline
	/// (Cancel or close).</summary>
	public WindowColor? Result { get; private set; }

	/// <summary>The colour currently shown (a WindowColor: ByBlock, ByLayer,
	/// an AutoCAD Color Index entry, or a true colour).</summary>
	public WindowColor Color => color;

	/// <summary>Restrict to AutoCAD Color Index colours (the True Color tab is disabled).</summary>
	public bool AciOnly {
		get => aciOnly;
		set {
			aciOnly = value;
			trueColorTab.IsEnabled = !value;
			ToolTip.SetTip(trueColorTab, value ? "Only True Color is allowed here" : null);
		}

	}

	/// <summary>Offer the ByLayer button and accept ByLayer as a selection.</summary>
	public bool AllowByLayer {
		get => allowByLayer;
		set {
			// Rebuilding is immediate; a colour already shown is not re-checked here, but OK
			// re-checks the text through TryEval.
			allowByLayer = value;
			RebuildByRow();
		}
	}

	/// <summary>Offer the ByBlock button and accept ByBlock as a selection.</summary>
	public bool AllowByBlock {
		get => allowByBlock;
		set {
			allowByBlock = value;
			RebuildByRow();
		}
	}

	/// <summary>Pick a palette entry.</summary>
	public void PickAci(int index) => WriteFields(WindowColor.FromAci(index), null);

	/// <summary>Narrate the entry under the pointer (hover text; not a selection).</summary>
	public void HoverAci(int index) {
		// Only the hover text changes; the stored colour and the cell borders are untouched.
		RgbColor rgb = AciPalette.ToRgb(index);
		this.hoverText.Text = string.Create(Invariant,
		$"AutoCAD Color Index {index}, RGB {rgb.R},{rgb.G},{rgb.B}");
	}

	/// <summary>Text currently narrated by the hover area (observers read it; tests too).</summary>
	public string HoverText => this.hoverText.Text ?? string.Empty;

	/// <summary>
	/// Returns null both for text that does not parse and for a kind the flags forbid. Since
	/// &amp;&amp; binds tighter than ||, the condition holds three independent rules.
	/// </summary>
	private WindowColor? TryEval(string s) {
		if (!WindowColor.TryParse(s, out WindowColor c))
			return null;
		// ByLayer / ByBlock only where the caller allows them; true colour
		// only where the dialog is not restricted to the index.
		if (c.IsByLayer && !this.allowByLayer || c.IsByBlock && !this.allowByBlock || c.IsTrueColor && this.aciOnly)
			return null;
		return c;
	}

	/// <summary>
	/// Shared by the main, RGB and HTML handlers. On failure it shows the error text and skips
	/// WriteFields, so the colour and other fields keep their last valid values.
	/// </summary>
	private void UpdateMain(string text, Control? except) {
		WindowColor? c = TryEval(text);
		this.errorText.IsVisible = c == null;
		this.errorText.Text = c != null ? null : this.aciOnly ? "Only True Color is allowed here" : "Not a valid color";
		if (c is { } cv)
			WriteFields(cv, except);
	}

	/// <summary>Recompute the other fields from the HSL text fields.</summary>
	private void UpdateHsl(Control except) {
		// All three texts must parse and be in range, hue 0-360 and saturation and lightness
		// 0-100. For example, 120, 100, 50 gives FromHsl(120, 1, 0.5) = (0, 255, 0).
		if (double.TryParse(this.hueBox.Text, NumberStyles.Float, Invariant, out double h)
			&& double.TryParse(this.saturationBox.Text, NumberStyles.Float, Invariant, out double s)
			&& double.TryParse(this.lightnessBox.Text, NumberStyles.Float, Invariant, out double l)
			&& h >= 0 && h <= 360 && s >= 0 && s <= 100 && l >= 0 && l <= 100) {
			(byte r, byte g, byte b) = FromHsl(h, s / 100, l / 100);
			this.errorText.IsVisible = false;
			WriteFields(WindowColor.FromRgb(r, g, b), except);
		} else {
			this.errorText.IsVisible = true;
			this.errorText.Text = "Invalid hue (0-360)";
		}
	}

	/// <summary>
	/// Order matters: updating is raised before any text write and lowered afterwards, and only
	/// then are the swatch and cell borders painted.
	/// </summary>
	private void WriteFields(WindowColor c, Control? except = null) {
		this.color = c;
		this.updating = true;
		string main = string.Create(Invariant, $"{c.Rgb.R},{c.Rgb.G},{c.Rgb.B}");
		// Main field: the string the picker accepts back. Refresh it from ANY
		// change EXCEPT when the caller is itself typing in it — ByLayer…
		// buttons and the ACI grid are choices, not edits, so they (and
		// programmatic writes) all refresh the display.
		SetTextIf(this.colorBox, c.IsByLayer || c.IsByBlock ? c.DisplayName : c.IsAci ? c.ToString() : main, except);
		SetTextIf(this.redBox, c.Rgb.R.ToString(Invariant), except);
		SetTextIf(this.greenBox, c.Rgb.G.ToString(Invariant), except);
		SetTextIf(this.blueBox, c.Rgb.B.ToString(Invariant), except);
		// If any HSL box is the one being typed in, all three are skipped, so editing hue does not
		// reformat saturation or lightness mid-entry.
		if (!ReferenceEquals(except, this.hueBox) && !ReferenceEquals(except, this.saturationBox) && !ReferenceEquals(except, this.lightnessBox)) {
			(double h, double s, double l) = ToHsl(c.Rgb.R, c.Rgb.G, c.Rgb.B);
			// Three decimals: ToHsl(255, 128, 0) gives hue about 0.50196 × 60, shown as "30.118",
			// with "100.000" and "50.000".
			this.hueBox.Text = h.ToString("0.000", Invariant);
			this.saturationBox.Text = (s * 100).ToString("0.000", Invariant);
			this.lightnessBox.Text = (l * 100).ToString("0.000", Invariant);
		}
		// Two uppercase hex digits per channel, e.g. 255,128,0 becomes "FF8000".
		SetTextIf(this.htmlBox, string.Create(Invariant, $"{c.Rgb.R:X2}{c.Rgb.G:X2}{c.Rgb.B:X2}"), except);
			this.updating = false;
			this.newSwatch.Background = new SolidColorBrush(WindowColorBox.ToAvalonia(c));
		// Only the cell whose index equals an index colour gets a 2-pixel border; a true colour
		// leaves every cell borderless.
		foreach ((int aci, Button btn) in this.aciCells)
			btn.BorderThickness = new(c.IsAci && c.Aci == aci ? 2 : 0);
	}

	/// <summary>Build/refresh the ByLayer/ByBlock row (each button only where
	/// it is allowed; the row is hidden when neither is).</summary>
	private void RebuildByRow() {
		// Clearing first means toggling the flags repeatedly never duplicates buttons; ByLayer is
		// always added before ByBlock.
		this.byRow.Children.Clear();
		this.byRow.IsVisible = this.allowByLayer || this.allowByBlock;
		(bool House, WindowColor Color, string Name)[] cells = {
			(this.allowByLayer, WindowColor.ByLayer, "btn_ByLayer"), (this.allowByBlock, WindowColor.ByBlock, "btn_ByBlock")
		};
		for (int i = 0; i < cells.Length; i++) {
			(bool House, WindowColor Color, string Name) cell = cells[i];
			if (!cell.House)
				continue;
			var button = new Button { Name = cell.Name, Content = cell.Color.DisplayName, MinWidth = 88 };
			// cell is declared inside the loop, so each lambda captures its own colour.
			button.Click += (_, _) => WriteFields(cell.Color, null);
			this.byRow.Children.Add(button);
		}
	}

	private static TextBox NumberBox(string name)
		=> new() { Name = name, Width = 52, Classes = { "Mono" } };

	private Control AciPage() {
		var grid = new Grid {
			ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("auto", 24))),
			RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("auto", 10)))
		};
		// 24 columns × 10 rows = 240 cells with index 10 + column × 10 + row, running down each
		// column. Column 0 row 0 is 10 and column 23 row 9 is 249. With 1-9 and 250-255 below, 255
		// cells are built, and index 0 has none.
		for (int column = 0; column < 24; column++) {
			for (int row = 0; row < 10; row++) {
				Button cell = AciCell(10 + column * 10 + row, 16);
				Grid.SetColumn(cell, column);
				Grid.SetRow(cell, row);
				grid.Children.Add(cell);
		}
		}
		var numbers = new StackPanel { Orientation = Orientation.Horizontal };
		for (int index = 1; index <= 9; index++)
			numbers.Children.Add(AciCell(index, 20));
		var mono = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0) };
		for (int index = 250; index <= 255; index++)
			mono.Children.Add(AciCell(index, 20));
			// Hidden until an allow flag is set; from then on RebuildByRow controls visibility.
			this.byRow.IsVisible = false;
		return new StackPanel {
			Spacing = 6,
			Margin = new(0, 6, 0, 0),
			Children = {
				new TextBlock { Text = "Standard Colors", Classes = { "Auxiliary" } },
				grid,
				this.hoverText,
				new StackPanel { Orientation = Orientation.Horizontal, Children = { numbers, mono } },
				this.byRow
			}
		};
	}

	private Control TrueColorPage() {
		var g = new FieldGrid(4) {
			{ "&RGB:", redBox },
			{ "&Hue:", hueBox,null, "(0 to 360)" },
			{ "&Green:", greenBox },
			{ "&Saturation:", saturationBox, null, "(0 to 100)" },
			{ "B&lue:", blueBox },
			{ "Li&ghtness:", lightnessBox, null, "(0 to 100)" },
			{ "&HTML RGB:", new StackPanel {
					Orientation = Orientation.Horizontal, Spacing = 4,
					Children = { new TextBlock {
								Text = "#", VerticalAlignment = VerticalAlignment.Center
							}
							, this.htmlBox
						}
				}
			}
		};
		return new StackPanel {
			Spacing = 6,
			Margin = new(0, 6, 0, 0),
			Children = {
				new TextBlock { Text = "True Color is red-green-blue (RGB) and hue-saturation-lightness (HSL)", Classes = { "Auxiliary" } },
				g
			}
		};
	}

	/// <summary>RGB (0-255) → HSL (H 0-360, S/L 0-1) and back.
	/// Kept as static helpers so they stay testable.</summary>
	public static (double H, double S, double L) ToHsl(byte r, byte g, byte b) {
		// Channels are scaled to 0-1. A grey, where max and min differ by less than 1e-9, returns
		// hue 0 and saturation 0 with only lightness set.
		double red = r / 255.0;
		double green = g / 255.0;
		double blue = b / 255.0;
		double max = Math.Max(red, Math.Max(green, blue));
		double min = Math.Min(red, Math.Min(green, blue));
		double l = (max + min) / 2;
		if (max - min < 1e-9)
			return (0, 0, l);
		double dmax = max - min;
		// Saturation divides by a different span on each side of half lightness.
		double s = l > 0.5 ? dmax / (2 - max - min) : dmax / (max + min);
		// The hue sector depends on which channel is largest. Adding 6 keeps red-led hues
		// positive, e.g. (255, 0, 128) gives (0 − 0.502) + 6 = 5.498, about 329.9°.
		double h = max == red
		? (green - blue) / dmax + (green < blue ? 6 : 0)
		: max == green ? (blue - red) / dmax + 2 : (red - green) / dmax + 4;
		return (h * 60, s, l);
	}

	public static (byte R, byte G, byte B) FromHsl(double h, double s, double l) {
		// Rounds to the nearest step of 255 and clamps, so slight float overshoot still fits a
		// byte.
		static byte B(double m) => (byte) Math.Clamp(Math.Round(m * 255), 0, 255);
		// Zero saturation is grey: all three channels equal the lightness.
		if (s <= 0)
			return (B(l), B(l), B(l));
		// q and p are the upper and lower channel levels that Hue interpolates between.
		double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
		double p = 2 * l - q;
		static double Hue(double p, double q, double t0) {
			// A single wrap is enough because the arguments range from −1/3 to 4/3 when h is
			// 0-360.
			t0 = t0 < 0 ? t0 + 1 : t0 > 1 ? t0 - 1 : t0;
			if (t0 < 1.0 / 6)
				return p + (q - p) * 6 * t0;
			if (t0 < 1.0 / 2)
				return q;
			if (t0 < 2.0 / 3)
				return p + (q - p) * (2.0 / 3 - t0) * 6;
			return p;
		}
		double hh = h / 360;
		// Red is sampled a third of a turn ahead of the hue and blue a third behind.
		return (B(Hue(p, q, hh + 1.0 / 3)), B(Hue(p, q, hh)), B(Hue(p, q, hh - 1.0 / 3)));
	}

	// ---- Wiring ----------------------------------------------------------

	private void OnMainTextChanged(object? sender,
		AvaloniaPropertyChangedEventArgs e) {
		if (e.Property != TextBox.TextProperty || this.updating)
			return;
		UpdateMain(this.colorBox.Text ?? string.Empty, this.colorBox);
	}

	private void OnRgbChanged(object? sender,
		AvaloniaPropertyChangedEventArgs e) {
		if (e.Property != TextBox.TextProperty || this.updating)
			return;
			// The three boxes are joined as "r,g,b" and parsed like main-box text; the sender is
			// the box being edited, so it is not overwritten.
			UpdateMain($"{this.redBox.Text},{this.greenBox.Text},{this.blueBox.Text}",
				(Control) sender!);
	}

	private void OnHslChanged(object? sender,
		AvaloniaPropertyChangedEventArgs e) {
		if (e.Property != TextBox.TextProperty || this.updating)
			return;
			UpdateHsl((Control) sender!);
	}

	private void OnHtmlChanged(object? sender,
		AvaloniaPropertyChangedEventArgs e) {
		if (e.Property != TextBox.TextProperty || this.updating)
			return;
			// Whitespace and any leading '#' are stripped and one '#' is added, so "ff8000" and
			// "#ff8000" reach the parser the same way.
			UpdateMain("#" + (this.htmlBox.Text ?? string.Empty).Trim().TrimStart('#'),
				this.htmlBox);
		}

	// ---- Dialogs: OK / Cancel --------------------------------------------

	private void OnOk(object? sender, RoutedEventArgs e) {
		// The main box text is evaluated rather than the stored colour; if it is invalid, nothing
		// is set and the dialog stays open.
		WindowColor? final = TryEval(this.colorBox.Text ?? string.Empty);
		if (final != null) {
			Result = final;
			// The colour is also passed to Close as the dialog's return value.
			Close(final);
		}
	}

	/// <summary>
	/// Result is not set here, so it stays null for a decline.
	/// </summary>
	private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

	/// <summary>Programmatic text write that never clobbers the field the
	/// caller is typing in.</summary>
	private static void SetTextIf(TextBox target, string value, Control? except) {
		if (!ReferenceEquals(target, except))
			target.Text = value;
	}

	private Button AciCell(int index, double size) {
		RgbColor rgb = AciPalette.ToRgb(index);
		var cell = new Button {
			Name = $"aci{index}",
			Width = size,
			Height = size,
			MinHeight = 0,
			MinWidth = 0,
			Padding = new(),
			Margin = new(0.5),
			CornerRadius = new(0),
			Background = new SolidColorBrush(Avalonia.Media.Color.FromRgb(
				rgb.R, rgb.G, rgb.B))
	};
		// Only the brush comes from the theme resource; the thickness is set by WriteFields.
		cell.Bind(Button.BorderBrushProperty, cell.GetResourceObservable("UmbrellaBorder"));
		ToolTip.SetTip(cell, $"Color {index}");
		cell.Click += (_, _) => PickAci(index);
		cell.PointerEntered += (_, _) => HoverAci(index);
		// Registration here is what lets WriteFields find and outline the selected cell.
		this.aciCells[index] = cell;
		return cell;
	}
}
