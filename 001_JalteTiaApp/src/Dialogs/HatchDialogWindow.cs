/*
 * Builds a fixed-size hatch dialog over a HatchDialogState: a pattern box, a 64-pixel swatch,
 * scale and angle text boxes, and two boundary buttons. Every button except Cancel closes the
 * window with Result. Result copies the state with the edited pattern, scale and angle, so the
 * state passed in is left as it was. The swatch is redrawn from PatternSegments when the window
 * opens and on each pattern change. With no PatternSegments set, the swatch stays blank.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.App.Dialogs;

/// <summary>The hatch dialog (BHATCH): pattern, scale and angle, and the boundary actions. It closes with the
/// chosen action and the edited state, or with null when cancelled.</summary>
public sealed class HatchDialogWindow : Window
{
    /// <summary>
    /// The starting values. Result copies this with `with` and never writes to it, so Cancel needs
    /// no undo.
    /// </summary>
    private readonly HatchDialogState state;
    private readonly ComboBox pattern = new() { Name = "HatchPattern", Width = 180 };
    /// <summary>
    /// Result keeps the old scale unless the text parses as a positive number, so "0", "-2" or
    /// "abc" all leave state.Scale. The angle box takes any parsed value, negatives included.
    /// </summary>
    private readonly TextBox scale = new() { Name = "HatchScale", Width = 90 };
    private readonly TextBox angle = new() { Name = "HatchAngle", Width = 90 };
    /// <summary>
    /// ClipToBounds cuts off any segment that reaches outside the 64 by 64 square.
    /// </summary>
    private readonly Canvas swatch = new() { Name = "HatchSwatch", Width = 64, Height = 64, ClipToBounds = true, Background = Brushes.White };

    /// <summary>Shows entities on the canvas for a moment (the preview).</summary>
    public Action<IReadOnlyList<Entity>>? ShowPreview { get; init; }

    /// <summary>The line segments of a pattern's swatch, by pattern name.</summary>
    public Func<string, List<(Vector3d Start, Vector3d End)>>? PatternSegments { get; init; }

    public HatchDialogWindow() : this(new HatchDialogState()) { }

    public HatchDialogWindow(HatchDialogState state)
    {
        this.state = state;
        Name = "HatchDialogWindow";
        Title = "Hatch";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // If nothing ends up selected, Result falls back to state.PatternName.
        pattern.ItemsSource = state.PatternNames;
        pattern.SelectedItem = state.PatternName;
        // This handler is attached after SelectedItem is set, so the first draw comes from Opened,
        // when an init-set PatternSegments is already in place.
        pattern.SelectionChanged += (_, _) => DrawSwatch();
        Opened += (_, _) => DrawSwatch();
        // Written in the invariant culture, the same one Result parses with, so a value such as
        // 2.5 reads back unchanged whatever the user's locale.
        scale.Text = state.Scale.ToString(CultureInfo.InvariantCulture);
        angle.Text = state.AngleDegrees.ToString(CultureInfo.InvariantCulture);

        var pick = new Button { Name = "HatchPickPoints", Content = "Pick points" };
        pick.Click += (_, _) => Close(Result(HatchDialogAction.PickPoints));
        var select = new Button { Name = "HatchSelectObjects", Content = "Select objects" };
        select.Click += (_, _) => Close(Result(HatchDialogAction.SelectObjects));
        var footer = new DialogFooter();
        footer.Ok.Click += (_, _) => Close(Result(HatchDialogAction.Ok));
        // Cancel closes with null rather than a result, so none of the edits are returned.
        footer.Cancel.Click += (_, _) => Close(null);

        Content = new StackPanel
        {
            Children =
            {
                new StackPanel
                {
                    Margin = new Avalonia.Thickness(12, 10), Spacing = 6,
                    Children =
                    {
                        Row("Pattern", pattern), Row(string.Empty, swatch), Row("Scale", scale), Row("Angle", angle),
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { pick, select } },
                    },
                },
                footer,
            },
        };
    }

    private static StackPanel Row(string label, Control field) => new()
    {
        Orientation = Orientation.Horizontal, Spacing = 8,
        Children = { new TextBlock { Text = label, Width = 70, VerticalAlignment = VerticalAlignment.Center }, field },
    };

    /// <summary>Draws the chosen pattern's swatch (its unit-square segments, y up).</summary>
    private void DrawSwatch()
    {
        // Cleared first so that switching patterns replaces the old lines instead of stacking
        // them.
        swatch.Children.Clear();
        if (pattern.SelectedItem is not string name || PatternSegments is null) return;
        // Segment ends are unit-square fractions with y up, but the canvas has y down, hence the 1
        // - Y. For example, a point (0.25, 0.75) lands at (16, 16) on the 64-pixel swatch.
        foreach (var (start, end) in PatternSegments(name))
            swatch.Children.Add(new Avalonia.Controls.Shapes.Line
            {
                StartPoint = new Avalonia.Point(start.X * swatch.Width, (1 - start.Y) * swatch.Height),
                EndPoint = new Avalonia.Point(end.X * swatch.Width, (1 - end.Y) * swatch.Height),
                Stroke = Brushes.Black, StrokeThickness = 1,
            });
    }

    /// <summary>The state as edited; unreadable numbers keep their old values.</summary>
    private HatchDialogResult Result(HatchDialogAction action) => new(action, state with
    {
        PatternName = pattern.SelectedItem as string ?? state.PatternName,
        Scale = double.TryParse(scale.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double s) && s > 0 ? s : state.Scale,
        AngleDegrees = double.TryParse(angle.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double a) ? a : state.AngleDegrees,
    });
}
