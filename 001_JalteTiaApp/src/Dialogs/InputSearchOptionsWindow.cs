/*
 * A modal dialog that loads input-search settings from an options section into checkboxes, radio
 * buttons and text boxes, lets the user edit them, and on OK closes with a delegate that writes
 * the edited values into a settings section. The constructor builds the controls, copies the
 * option values into them, attaches handlers to the parent toggles, and lays out two columns with
 * OK and Cancel docked at the bottom. UpdateEnabledState enables each dependent control only while
 * its parent toggle is checked. Accept parses and clamps the numeric fields before closing, and
 * Cancel closes with null.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Layout;
using JalteTia.Rendering.Settings;

namespace JalteTia.App.Dialogs;

public sealed class InputSearchOptionsWindow : Controls.UmbrellaWindow {
	private readonly CheckBox inputSearchAutoAppend;
	private readonly CheckBox inputSearchMidString;
	private readonly RadioButton inputSearchSortByUsage;
	private readonly RadioButton inputSearchSortByMatchQuality;
	private readonly CheckBox inputSearchAutoCorrect;
	private readonly CheckBox inputSearchRememberCorrectionsAfter;
	private readonly TextBox inputSearchRememberCorrectionsAfterText;
	private readonly CheckBox inputSearchSysVars;
	private readonly CheckBox inputSearchSeparateSysVars;
	private readonly TextBox inputSearchDelayText;
	private readonly CheckBox inputSearchContent;
	/// <summary>
	/// Keyed by the kind string from InputSearchContentKinds. Accept saves the checked keys, not
	/// the checkbox names.
	/// </summary>
	private readonly Dictionary<string, CheckBox> contentTypeChecks = [];
	/// <summary>
	/// Supplies the initial control values. Accept also reads it again as the fallback when the
	/// delay text does not parse.
	/// </summary>
	private readonly JalteTiaSettings.OptionsSection options;

	/// <summary>
	/// Passes a freshly constructed OptionsSection, so the dialog shows whatever values a new
	/// section starts with.
	/// </summary>
	public InputSearchOptionsWindow()
		: this(new JalteTiaSettings.OptionsSection()) {
	}

	public InputSearchOptionsWindow(JalteTiaSettings.OptionsSection options) {
		this.options = options;
		Name = "inputSearchOptionsWindow";
		Title = "Search Options";
		HelpCommand = "INPUTSEARCHOPTIONS";
		Width = 872;
		SizeToContent = SizeToContent.Height;
		CanResize = false;
		ShowInTaskbar = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		inputSearchAutoAppend = Checkbox("inputSearchOptionsWindow:inputSearchAutoAppendCheckBox", "Automatically &append letters");
		inputSearchMidString = Checkbox("inputSearchOptionsWindow:inputSearchMidStringCheckBox", "Suggest wor&ds containing letters");
		// Both radio buttons share the "InputSearchSort" group, so checking one unchecks the
		// other. Their initial states are set as complements further down.
		inputSearchSortByUsage = new RadioButton {
			Name = "inputSearchOptionsWindow:inputSearchSortByUsageRadioButton",
			Content = "Most _frequently used commands or variables at the top",
			GroupName = "InputSearchSort",
		};
		inputSearchSortByMatchQuality = new RadioButton {
			Name = "inputSearchOptionsWindow:inputSearchSortByMatchQualityRadioButton",
			Content = "Best _match first",
			GroupName = "InputSearchSort",
		};
		inputSearchAutoCorrect = Checkbox("inputSearchOptionsWindow:inputSearchAutoCorrectCheckBox", "Autocorrect _spelling");
		inputSearchRememberCorrectionsAfter = Checkbox("inputSearchOptionsWindow:inputSearchRememberCorrectionsAfterCheckBox", "_Remember corrections after");
		inputSearchRememberCorrectionsAfterText = new TextBox {
			Name = "inputSearchOptionsWindow:inputSearchRememberCorrectionsAfterTextBox",
			Width = 44,
		} ;
		var inputSearchRememberCorrectionsAfterLabel = new TextBlock {
			Text = "misspellings",
			VerticalAlignment = VerticalAlignment.Center,
		} ;
		inputSearchSysVars = Checkbox("inputSearchOptionsWindow:inputSearchSysVarsCheckBox", "Show t_he current value of system variables in input search");
		inputSearchSeparateSysVars = Checkbox("inputSearchOptionsWindow:inputSearchSeparateSysVarsCheckBox", "_List variables separately from their current values");
		var inputSearchDelayLabel = new TextBlock {
			Text = "Input search _delay",
			VerticalAlignment = VerticalAlignment.Center,
		} ;
		inputSearchDelayText = new TextBox {
			Name = "inputSearchOptionsWindow:inputSearchDelayTextBox",
			Width = 60,
		} ;
		var inputSearchDelayMs = new TextBlock {
			Text = "ms",
			VerticalAlignment = VerticalAlignment.Center,
		} ;
		inputSearchContent = Checkbox("inputSearchOptionsWindow:inputSearchContentCheckBox", "Search in _content");
		var contentTypeStack = new StackPanel { Name = "inputSearchOptionsWindow:inputSearchContentSearchContentTypesStackPanel", Spacing = 4 };
		foreach (var contentType in JalteTiaSettings.OptionsSection.InputSearchContentKinds) {
			// The control name drops spaces from the kind, while the shown text keeps them. For
			// example, a kind "A B" gives a name ending in "SearchABCheckBox".
			var check = Checkbox($"inputSearchOptionsWindow:inputSearchContentSearch{contentType.Replace(" ", "", StringComparison.Ordinal)}CheckBox", contentType);
			// The match ignores case, so a saved kind with different casing still checks its box.
			// Accept saves the casing from InputSearchContentKinds.
			check.IsChecked = options.InputSearchContentTypes.Contains(contentType, StringComparer.OrdinalIgnoreCase);
			contentTypeChecks[contentType] = check;
			contentTypeStack.Children.Add(check);
		}

		inputSearchAutoAppend.IsChecked = options.InputSearchAutoAppend;
		inputSearchMidString.IsChecked = options.InputSearchMidString;
		inputSearchSortByUsage.IsChecked = options.InputSearchSortByUsage;
		inputSearchSortByMatchQuality.IsChecked = !options.InputSearchSortByUsage;

		inputSearchAutoCorrect.IsChecked = options.InputSearchAutoCorrect;
		// A stored count of zero means remembering is off, and any positive count checks the box.
		inputSearchRememberCorrectionsAfter.IsChecked = options.InputSearchRememberCorrections > 0;
		// A zero count shows 3, so that re-enabling the option offers a starting value. Math.Max
		// raises a negative count to 1. For example, 0 shows "3", -5 shows "1" with the box
		// unchecked, and 7 shows "7".
		inputSearchRememberCorrectionsAfterText.Text = Math.Max(1, options.InputSearchRememberCorrections == 0 ? 3 : options.InputSearchRememberCorrections).ToString(System.Globalization.CultureInfo.InvariantCulture);

		inputSearchSysVars.IsChecked = options.InputSearchSysVars;
		inputSearchSeparateSysVars.IsChecked = options.InputSearchSeparateSysVars;

		inputSearchDelayText.Text = options.InputSearchDelay.ToString(System.Globalization.CultureInfo.InvariantCulture);

		inputSearchContent.IsChecked = options.InputSearchContent;

		// Only these five toggles change which controls are enabled. The controls they govern need
		// no handlers of their own.
		foreach (var toggle in new ToggleButton[] {
					 inputSearchAutoAppend, inputSearchAutoCorrect, inputSearchRememberCorrectionsAfter, inputSearchSysVars, inputSearchContent
				 }) {
			toggle.IsCheckedChanged += (_, _) => UpdateEnabledState();
		}

		// The values above were set before any handler was attached, so no change events ran. This
		// explicit call puts the dependent controls in the matching enabled state at startup.
		UpdateEnabledState();

		var autocompletePanel = new StackPanel { Spacing = 8 };
		autocompletePanel.Children.Add(Group(
			"Autocomplete",
			inputSearchAutoAppend,
			Indent(inputSearchMidString),
			Indent(new TextBlock { Text = "When searching:" }),
			Indent(Indent(inputSearchSortByUsage)),
			Indent(Indent(inputSearchSortByMatchQuality))
		));
		autocompletePanel.Children.Add(Group(
			"AutoCorrect",
			inputSearchAutoCorrect,
			Indent(Horizontal(inputSearchRememberCorrectionsAfter, inputSearchRememberCorrectionsAfterText, inputSearchRememberCorrectionsAfterLabel))
		));
		autocompletePanel.Children.Add(inputSearchSysVars);
		autocompletePanel.Children.Add(Indent(inputSearchSeparateSysVars));
		autocompletePanel.Children.Add(Horizontal(inputSearchDelayLabel, inputSearchDelayText, inputSearchDelayMs));

		// Grid.SetColumn below places this panel in the star-width second column. The autocomplete
		// panel stays in column 0, which is 330 pixels wide.
		var contentSearchPanel = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(16, 0, 0, 0) };
		contentSearchPanel.Children.Add(inputSearchContent);
		contentSearchPanel.Children.Add(new Border {
			BorderBrush = new SolidColorBrush(Avalonia.Media.Color.FromRgb(58, 65, 75)),
			BorderThickness = new Avalonia.Thickness(1),
			Padding = new Avalonia.Thickness(8),
			Child = contentTypeStack,
		});
		Grid.SetColumn(contentSearchPanel, 1);

		var okButton = new Button { Name = "ButtonOK", Content = "OK", MinWidth = 80, IsDefault = true };
		var cancelButton = new Button { Name = "ButtonCancel", Content = "Cancel", MinWidth = 80, IsCancel = true, Margin = new Avalonia.Thickness(8, 0, 0, 0) };
		okButton.Click += (_, _) => Accept();
		// Closing with null is the cancel result. IsCancel also lets Escape trigger this button,
		// just as IsDefault lets Enter trigger OK.
		cancelButton.Click += (_, _) => Close(null);

		Content = new DockPanel {
			Margin = new Avalonia.Thickness(12),
			Children = {
				new StackPanel {
					// The bottom-docked button row is listed first, so the Grid, as the
					// DockPanel's last child, fills the remaining space.
					[DockPanel.DockProperty] = Avalonia.Controls.Dock.Bottom,
					Orientation = Orientation.Horizontal,
					HorizontalAlignment = HorizontalAlignment.Right,
					Margin = new Avalonia.Thickness(0, 12, 0, 0),
					Children = { okButton, cancelButton },
				},
				new Grid {
					ColumnDefinitions = new ColumnDefinitions("330,*"),
					Children = { autocompletePanel, contentSearchPanel },
				},
			},
		};
	}

	/// <summary>
	/// Reads every control, converts the values into plain locals, and closes with a delegate that
	/// applies them. The options section passed in is not modified here.
	/// </summary>
	public void Accept() {
		var autoAppend = inputSearchAutoAppend.IsChecked == true;
		var midString = inputSearchMidString.IsChecked == true;
		var sortByUsage = inputSearchSortByUsage.IsChecked == true;
		var autoCorrect = inputSearchAutoCorrect.IsChecked == true;
		// Enabled state is not consulted, only IsChecked. The result is 0 (off) if the box is
		// unchecked or the text does not parse. Otherwise it is clamped to the range 1 to 10. For
		// example, "25" gives 10, "0" gives 1, and "abc" gives 0.
		var rememberCorrections = inputSearchRememberCorrectionsAfter.IsChecked == true && int.TryParse(inputSearchRememberCorrectionsAfterText.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var remembered) ? Math.Clamp(remembered, 1, 10) : 0;
		var sysVars = inputSearchSysVars.IsChecked == true;
		var separateSysVars = inputSearchSeparateSysVars.IsChecked == true;
		// A parsed delay is clamped to the range 100 to 10000 ms, so "50" gives 100 and "20000"
		// gives 10000. Unparseable text keeps the delay from the options this dialog was opened
		// with. NumberStyles.Integer allows surrounding whitespace and a leading sign.
		var searchDelay = int.TryParse(inputSearchDelayText.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var delay) ? Math.Clamp(delay, 100, 10000) : options.InputSearchDelay;
		var content = inputSearchContent.IsChecked == true;
		// Collects only the kinds whose boxes are checked. An empty list results when none are
		// checked.
		var contentTypes = contentTypeChecks.Where(kvp => kvp.Value.IsChecked == true).Select(kvp => kvp.Key).ToList();
		// The delegate captures snapshots taken at this point, so it does not depend on the
		// controls' state after the window closes. It writes to whatever target the caller passes
		// in.
		Action<JalteTiaSettings.OptionsSection> apply = target => {
			target.InputSearchAutoAppend = autoAppend;
			target.InputSearchMidString = midString;
			target.InputSearchSortByUsage = sortByUsage;
			target.InputSearchAutoCorrect = autoCorrect;
			target.InputSearchRememberCorrections = rememberCorrections;
			target.InputSearchSysVars = sysVars;
			target.InputSearchSeparateSysVars = separateSysVars;
			target.InputSearchDelay = searchDelay;
			target.InputSearchContent = content;
			target.InputSearchContentTypes = contentTypes;
		};
		// The delegate becomes the dialog result, which lets the caller tell OK apart from
		// Cancel's null.
		Close(apply);
	}

	private static CheckBox Checkbox(string name, string content) {
		return new CheckBox { Name = name, Content = content };
	}

	private static Control Indent(Control control) {
		// Mutates the given control and returns it. Nested calls add up, so Indent(Indent(x)) adds
		// 40 to the left margin.
		control.Margin = new Avalonia.Thickness(control.Margin.Left + 20, control.Margin.Top, control.Margin.Right, control.Margin.Bottom);
		return control;
	}

	private static StackPanel Horizontal(params Control[] children) {
		var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		panel.Children.AddRange(children);
		return panel;
	}

	/// <summary>
	/// Wraps a semibold title and the given controls in a bordered stack. It uses the same border
	/// colour, thickness and padding as the content-type box.
	/// </summary>
	private static Border Group(string title, params Control[] children) {
		var panel = new StackPanel { Spacing = 4 };
		panel.Children.Add(new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.SemiBold });
		panel.Children.AddRange(children);
		return new Border {
			BorderBrush = new SolidColorBrush(Avalonia.Media.Color.FromRgb(58, 65, 75)),
			BorderThickness = new Avalonia.Thickness(1),
			Padding = new Avalonia.Thickness(8),
			Child = panel,
		};
	}

	/// <summary>
	/// Disabling a control does not uncheck it or clear its text, so hidden choices keep their
	/// values. The remember-count text box needs both AutoCorrect and its own checkbox to be
	/// checked.
	/// </summary>
	private void UpdateEnabledState() {
		var autoAppend = inputSearchAutoAppend.IsChecked == true;
		inputSearchMidString.IsEnabled = autoAppend;
		inputSearchSortByUsage.IsEnabled = autoAppend;
		inputSearchSortByMatchQuality.IsEnabled = autoAppend;
		inputSearchRememberCorrectionsAfter.IsEnabled = inputSearchAutoCorrect.IsChecked == true;
		inputSearchRememberCorrectionsAfterText.IsEnabled = inputSearchAutoCorrect.IsChecked == true && inputSearchRememberCorrectionsAfter.IsChecked == true;
		inputSearchSeparateSysVars.IsEnabled = inputSearchSysVars.IsChecked == true;
		foreach (var check in contentTypeChecks.Values) {
			check.IsEnabled = inputSearchContent.IsChecked == true;
		}
	}
}
