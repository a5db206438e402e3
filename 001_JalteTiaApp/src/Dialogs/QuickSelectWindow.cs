/*
 * Builds a modal Quick Select dialog that turns a property filter into a QuickSelectRequest. The
 * dialog returns that request through Close, or null when cancelled. The constructor creates the
 * controls and wires them so that changing the scope rebuilds the type list, changing the property
 * swaps the value field, and changing the operator enables or disables the value fields. OK reads
 * the controls with Build and checks the request with Validate, which runs QSelectCommand.Filter
 * over an empty list. If Filter rejects the request, its message is shown and the dialog stays
 * open. The static Apply runs the same filter on real entities and can merge the result into the
 * current selection.
 */
using System.Collections.Generic;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

using JalteTia.App.Controls;
using JalteTia.Core.Entities;
using JalteTia.Editor.Commands;

namespace JalteTia.App.Dialogs;

/// <summary>The result of <see cref="QuickSelectWindow"/>.</summary>
/// <param name="CurrentSelection">Filter the current selection (otherwise the whole drawing).</param>
public sealed record QuickSelectRequest(
    bool CurrentSelection,
    string Type,
    string Property,
    string Operator,
    string Value,
    bool Include,
    bool Append);

/// <summary>Quick Select dialog – build a selection set from properties.</summary>
public sealed class QuickSelectWindow : UmbrellaWindow
{
    /// <summary>The filterable properties of the property list.</summary>
    public static readonly (string Key, string Label)[] Properties =
    [
        (Strings.QPropColor, Strings.QQSelectPropColor),
        (Strings.QPropLayer, Strings.QQSelectPropLayer),
        (Strings.QPropLineType, Strings.QQSelectPropLineType),
        (Strings.QPropLineWeight, Strings.QQSelectPropLineWeight),
        (Strings.QPropGeometry, Strings.QQSelectPropGeometry),
    ];

    /// <summary>The selectable comparison operators.</summary>
    public static readonly (string Key, string Label)[] Operators =
    [
        (Strings.QOpEqual, Strings.QQSelectOpEqual),
        (Strings.QOpNotEqual, Strings.QQSelectOpNotEqual),
        (Strings.QOpGreater, Strings.QQSelectOpGreater),
        (Strings.QOpLess, Strings.QQSelectOpLess),
        (Strings.QOpAny, Strings.QQSelectOpAny),
    ];

    /// <summary>
    /// Kept as given; Scope picks between the drawing and the current selection at read time, so a
    /// scope change needs no copy.
    /// </summary>
    private readonly IReadOnlyList<Entity> _drawing;
    private readonly IReadOnlyList<Entity> _current;
    private readonly IReadOnlyList<string> _layers;
    private readonly ComboBox _scopeBox;
    private readonly ComboBox _typeBox;
    private readonly ListBox _propertyBox;
    private readonly ComboBox _operatorBox;
    private readonly ComboBox _layerValues;
    private readonly TextBox _valueBox;
    private readonly RadioButton _include;
    private readonly RadioButton _exclude;
    private readonly CheckBox _append;
    private readonly TextBlock _error;

    /// <summary>Creates the design-time instance.</summary>
    public QuickSelectWindow()
        : this([], [], []) { }

    /// <summary>Creates the dialog from the drawing, the current selection and the drawing's layer names.</summary>
    public QuickSelectWindow(
        IReadOnlyList<Entity> drawing,
        IReadOnlyList<Entity> current,
        IReadOnlyList<string> layers)
    {
        _drawing = drawing;
        _current = current;
        _layers = layers;

        Name = "QuickSelect";
        Title = Strings.QQSelectTitle;
        HelpCommand = Strings.QQSelectCommand;
        Width = 400;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The current-selection entry exists only when the selection has entities, so index 1 can
        // only ever mean the current selection.
        _scopeBox = new ComboBox
        {
            Name = "Scope",
            MinWidth = 200,
            ItemsSource = current.Count > 0
                ? new[] { Strings.QQSelectEntireDrawing, Strings.QQSelectCurrentSelection }
                : new[] { Strings.QQSelectEntireDrawing },
        };
        // Index is set before the handler below is attached, so no rebuild runs while _typeBox is
        // still unassigned.
        _scopeBox.SelectedIndex = current.Count > 0 ? 1 : 0;
        _scopeBox.SelectionChanged += (_, _) => RebuildTypes();
        _typeBox = new ComboBox { Name = "ObjectType", MinWidth = 200 };
        // Index 1 is the layer entry of Properties, so the dialog opens on layer filtering; the
        // handler is attached only afterwards for the same reason as the scope box.
        _propertyBox = new ListBox
        {
            Name = "Property",
            Height = 110,
            MinWidth = 200,
            ItemsSource = Properties.Select(o => o.Label).ToList(),
            SelectedIndex = 1,
        };
        _propertyBox.SelectionChanged += (_, _) => RebuildValues();
        _operatorBox = new ComboBox
        {
            Name = "Operator",
            MinWidth = 200,
            ItemsSource = Operators.Select(o => o.Label).ToList(),
            SelectedIndex = 0,
        };
        // Not called at start-up; the initial operator is index 0 (equal), which leaves the value
        // fields enabled as created.
        _operatorBox.SelectionChanged += (_, _) => SetOperatorReadyState();
        _layerValues = new ComboBox { Name = "LayerValues", MinWidth = 200, IsTextSearchEnabled = true };
        _valueBox = new TextBox { Name = "TypedValue", MinWidth = 200 };
        _include = new RadioButton
        {
            Name = "Include",
            Content = Strings.QQSelectInclude,
            GroupName = "IncludeExclude",
            IsChecked = true,
        };
        _exclude = new RadioButton
        {
            Name = "Exclude",
            Content = Strings.QQSelectExclude,
            GroupName = "IncludeExclude",
        };
        _append = new CheckBox { Name = "Append", Content = Strings.QQSelectAppend };
        _error = new TextBlock
        {
            Name = "Error",
            Classes = { PageSetupWindow.ErrorClass },
            TextWrapping = TextWrapping.Wrap
        };

        // Both rebuilds need every value and type control assigned, so they run only after all are
        // created.
        RebuildTypes();
        RebuildValues();

        var ok = new Button { Name = "OK", Content = Strings.QOk, MinWidth = 80, IsDefault = true };
        var cancel = new Button
        {
            Name = "Cancel",
            Content = Strings.QCancel,
            MinWidth = 80,
            IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0)
        };
        ok.Click += (_, _) =>
        {
            var request = Build();
            // A non-null message means the request would be rejected; it is shown and the window
            // stays open for correction.
            if (Validate(request) is { } error) _error.Text = error;
            else Close(request);
        };
        // A null result tells the caller nothing was chosen.
        cancel.Click += (_, _) => Close(null);

        var content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 6,
            Children =
            {
                PageSetupWindow.Row(Strings.QQSelectApplyTo, _scopeBox),
                PageSetupWindow.Row(Strings.QQSelectObjectType, _typeBox),
                PageSetupWindow.Row(Strings.QQSelectProperty, _propertyBox),
                PageSetupWindow.Row(Strings.QQSelectOperator, _operatorBox),
                PageSetupWindow.Row(
                    Strings.QQSelectValue,
                    new Panel { Children = { _layerValues, _valueBox } }),
                PageSetupWindow.Section(Strings.QQSelectHow),
                _include,
                _exclude,
                _append,
                _error,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { ok, cancel },
                },
            }
        };

        Content = content;
    }

    /// <summary>The chosen property key (see <see cref="Properties"/>).</summary>
    private string PropertyKey =>
        Properties[System.Math.Max(_propertyBox.SelectedIndex, 0)].Key;

    /// <summary>The chosen operator key (see <see cref="Operators"/>).</summary>
    private string OperatorKey =>
        Operators[_operatorBox.SelectedIndex < 0 ? 0 : _operatorBox.SelectedIndex].Key;

    /// <summary>The entities to filter – current selection or the whole drawing.</summary>
    private IReadOnlyList<Entity> Scope => _scopeBox.SelectedIndex == 1 ? _current : _drawing;

    /// <summary>Fills the type list from the drawing / current selection.</summary>
    private void RebuildTypes()
    {
        // Duplicates are removed by exact ordinal text, then sorted for display; for names Line,
        // Circle, Line the list becomes [any, Circle, Line] after the insert below.
        var types = Scope.Select(e => e.DisplayName).Distinct(System.StringComparer.Ordinal)
            .OrderBy(t => t, System.StringComparer.CurrentCulture).ToList();
        // The any-type entry sits at index 0, which Build relies on to map index 0 to
        // Strings.AnyObjectType.
        types.Insert(0, Strings.QAnyType);
        _typeBox.ItemsSource = types;
        // Each scope change resets the type to any, since the old type may not occur in the new
        // scope.
        _typeBox.SelectedIndex = 0;
    }

    /// <summary>Shows the value field that fits the chosen property.</summary>
    private void RebuildValues()
    {
        bool layer = PropertyKey == Strings.QPropLayer;
        _layerValues.IsVisible = layer;
        _valueBox.IsVisible = !layer;
        if (layer)
        {
            // With no layers the index is -1, so Build reads no item and sends an empty value.
            _layerValues.ItemsSource = _layers;
            _layerValues.SelectedIndex = _layers.Count > 0 ? 0 : -1;
            return;
        }
        // Each property change overwrites whatever was typed with that property's default text;
        // geometry and any unmatched key use the colour default.
        _valueBox.Text = PropertyKey switch
        {
            Strings.QPropColor => Strings.QQSelectColor256,
            Strings.QPropLineType => Strings.QQSelectJustifiedText,
            Strings.QPropLineWeight => Strings.QQSelectWeight100,
            _ => Strings.QQSelectColor256,
        };
    }

    /// <summary>Reads the dialog into a request (checked by <see cref="Validate"/> and the command).</summary>
    public QuickSelectRequest Build()
    {
        bool current = _scopeBox.SelectedIndex == 1;
        // Index 0 (the any entry) and -1 (nothing selected) both become the backend's any-type key
        // rather than the display label.
        string type = _typeBox.SelectedIndex <= 0 ? Strings.AnyObjectType : (string)_typeBox.SelectedItem!;
        string property = PropertyKey;
        string op = OperatorKey;
        // A missing layer item or null text becomes an empty string, so the request never carries
        // a null value.
        string value = property == Strings.QPropLayer
            ? _layerValues.SelectedItem as string ?? string.Empty
            : _valueBox.Text ?? string.Empty;
        // IsChecked is a nullable bool; comparing with true treats an indeterminate state as
        // false, so Include false means the exclude option.
        return new QuickSelectRequest(current, type, property, op, value, _include.IsChecked == true, _append.IsChecked == true);
    }

    /// <summary>The backend's message for a request it would reject, or null when it is valid.</summary>
    private string? Validate(QuickSelectRequest request)
    {
        // An empty entity list is enough, because only whether Filter returns null (rejected)
        // matters here, not which entities match.
        var result = QSelectCommand.Filter([], request.Type, request.Property, request.Operator, request.Value,
            request.Include, out string message);
        return result is not null ? null : message;
    }

    /// <summary>Applies a request to <paramref name="drawing"/> / <paramref name="current"/>, returning the result (testable).</summary>
    public static List<Entity> Apply(QuickSelectRequest r, IReadOnlyList<Entity> drawing, IReadOnlyList<Entity> current)
    {
        var scope = r.CurrentSelection ? current : drawing;
        // A rejected request yields null, which becomes an empty list instead of propagating null.
        var result = QSelectCommand.Filter(scope, r.Type, r.Property, r.Operator, r.Value, r.Include, out _)
            ?? [];
        // Append keeps the current selection first and drops repeats by reference: current [A, B]
        // plus result [B, C] gives [A, B, C]. The comparer works on objects, so Cast restores the
        // Entity type. Append always merges into the current selection, whatever scope was
        // filtered.
        return r.Append ? current.Concat(result).Distinct(ReferenceEqualityComparer.Instance).Cast<Entity>().ToList() : result;
    }

    /// <summary>Disables the value fields when the operator matches any value.</summary>
    private void SetOperatorReadyState() => _layerValues.IsEnabled = _valueBox.IsEnabled =
        OperatorKey != Strings.QOpAny;
}
