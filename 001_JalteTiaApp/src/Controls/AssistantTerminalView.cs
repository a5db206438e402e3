using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using JalteTia.Assistant.Terminal;

namespace JalteTia.App.Controls;

/// <summary>
/// The assistant panel's embedded terminal: draws a <see cref="VtScreen"/> in a monospace grid,
/// sends typed text and special keys to <see cref="Input"/>, and resizes the grid (raising
/// <see cref="GridResized"/>) when the control's size changes.
/// </summary>
public sealed class AssistantTerminalView : Control
{
    private static readonly Typeface Mono = new("Consolas, Cascadia Mono, DejaVu Sans Mono, monospace");
    private const double FontSize = 13;
    private Size _cell;

    public AssistantTerminalView()
    {
        Focusable = true;
        ClipToBounds = true;
        Screen.Respond += text => Input?.Invoke(text);
        var probe = new FormattedText("M", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Mono, FontSize, Brushes.White);
        _cell = new Size(Math.Max(1, probe.WidthIncludingTrailingWhitespace), Math.Max(1, probe.Height));
    }

    /// <summary>The emulated screen the process output is fed into.</summary>
    public VtScreen Screen { get; } = new(80, 24);

    /// <summary>Where typed text and key sequences go (the running process), null while none runs.</summary>
    public Action<string>? Input { get; set; }

    /// <summary>Raised with the new column and row count after the grid follows a size change.</summary>
    public event Action<int, int>? GridResized;

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        var columns = Math.Max(10, (int)(e.NewSize.Width / _cell.Width));
        var rows = Math.Max(3, (int)(e.NewSize.Height / _cell.Height));
        if (columns == Screen.Columns && rows == Screen.Rows)
            return;
        Screen.Resize(columns, rows);
        GridResized?.Invoke(Screen.Columns, Screen.Rows);
        InvalidateVisual();
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        if (!string.IsNullOrEmpty(e.Text) && Input is { } input)
        {
            input(e.Text);
            e.Handled = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Input is not { } input)
            return;
        if (VtScreen.KeySequence(e.Key.ToString()) is { } sequence)
        {
            input(sequence);
            e.Handled = true;
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
    }

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Brushes.Black, new Rect(Bounds.Size));
        for (int row = 0; row < Screen.Rows; row++)
        {
            var line = Screen.LineText(row);
            if (line.Length == 0)
                continue;
            var text = new FormattedText(line, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Mono, FontSize, Brushes.Gainsboro);
            context.DrawText(text, new Point(0, row * _cell.Height));
        }
        if (Screen.CursorVisible)
            context.FillRectangle(Brushes.Gainsboro,
                new Rect(Screen.CursorX * _cell.Width, Screen.CursorY * _cell.Height + _cell.Height - 2, _cell.Width, 2));
    }
}
