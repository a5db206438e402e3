using System.Globalization;
using JalteTia.Core;
namespace JalteTia.App.Commands;

/// <summary>
/// The ZOOM command. Zoom is a *view* operation (like Pan). It changes
/// only what the user sees, never the drawing. Options are typed at the prompt,
/// and plain number entry is accepted without a keyword, so `1.5` zooms to 1.5 scale:
/// <list type="bullet">
/// <item><description><c>E</c> / <c>A</c> (Extents / All): fit the drawing.</description></item>
/// <item><description><c>W</c> / <c>Window</c>: type two corners to frame exactly that region.</description></item>
/// <item><description><c>P</c> / <c>Previous</c>: the last view.</description></item>
/// <item><description>An "x,y" point: the first corner of a window. The opposite
/// corner is prompted for.</description></item>
/// <item><description>A number, optionally with a trailing <c>X</c>: a scale factor.</description></item>
/// </list>
/// </summary>
public sealed class ZoomCommand : CadCommand
{
    public override string Name => "ZoomExtents";
    public override IReadOnlyList<string> Aliases => new[] { "ZOOM" };
    public override string Description =>
        "Zooms the view: options are Scale (EXTENTS, 2X, WINDOW, PREVIOUS, ALL).";

    public override async Task ExecuteAsync(CommandContext context)
    {
        var option = await context.GetStringAsync(
            "Specify corner of window, enter a scale factor (nX or nXP), or " +
            "[All/Center/Dynamic/Extents/Previous/Scale/Window/Object/left] <Extents>:");
        // A null answer means the prompt was canceled, so nothing is printed and the view stays as
        // it is.
        if (option is null) return;

        // Leading underscores are stripped and case is folded, so "_zoom", "e" and "Extents" all
        // match the same keywords. The raw option is still used below for pair parsing and
        // messages.
        var key = option.Trim().TrimStart('_').ToUpperInvariant();
        var canvas = context.Host.Canvas;
        switch (key)
        {
            // An empty answer (Enter, or only spaces/underscores) ends the command without
            // changing the view, even though the prompt shows Extents as its default.
            case "":
                context.WriteLine("Zoom canceled.");
                break;
            case "E" or "EXT" or "EXTENTS" or "ZOOM" or "A" or "ALL" or "T":
                canvas.ZoomExtents();
                break;
            case "P" or "PREVIOUS":
                // ZoomPrevious reports false when there is no stored view, and only then is the
                // message shown.
                if (!canvas.ZoomPrevious())
                    context.WriteLine("No previous view.");
                break;
            case "W" or "WINDOW" or "J" or "JOJKJI":
                await ZoomWindowAsync(context, null);
                break;
            default:
                // A comma-separated pair is tried before a number, so "1,5" is read as a window
                // corner, not as 1.5. Only a single token like "1.5" or "2X" reaches the scale
                // parse.
                if (ParsePair(option) is { } corner)
                    await ZoomWindowAsync(context, corner);
                else if (double.TryParse(
                        (key.EndsWith('X') ? key[..^1] : key).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var factor)
                         && factor > 0)
                    canvas.ZoomScale(factor);
                else
                    context.WriteLine($"Invalid point \"{option}\".");
                break;
        }
    }

    /// <summary>Frames the region between two typed corners. If the first corner
    /// didn't come with the option, it is prompted for. A canceled or unparseable
    /// answer at either prompt leaves the view unchanged.</summary>
    private static async Task ZoomWindowAsync(CommandContext context, (double x, double y)? first)
    {
        if (first is null)
        {
            var corner1 = await context.GetStringAsync("Specify first corner:");
            // A canceled prompt and an unparseable answer both become null here, so either one
            // returns with no message.
            first = corner1 is null ? null : ParsePair(corner1);
            if (first is null)
                return;
        }

        var corner2 = await context.GetStringAsync("Specify opposite corner:");
        // The second corner is parsed only after the null check. A bad or canceled answer returns
        // without printing anything.
        if (corner2 is null || ParsePair(corner2) is not (var mx, var my))
            return;
        context.Host.Canvas.ZoomWindow(first.Value.x, first.Value.y, mx, my);
    }

    /// <summary>The two numbers of an "x,y" pair, or null (wrong token count, or
    /// unparseable). The caller decides whether that's a scale string or an
    /// unrecognized-value message.</summary>
    private static (double x, double y)? ParsePair(string text)
    {
        var parts = text.Split(',');
        // Three parts are accepted so that an "x,y,z" entry still works. The third value is never
        // parsed and is dropped, so "1,2,abc" gives (1, 2).
        if (parts.Length is not (2 or 3)
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            return null;
        return (x, y);
    }
}

/// <summary>The REGEN command. It regenerates everything shown on screen from the
/// drawing database, then repaints. Nothing destructive happens: the document,
/// selection and view are all kept.</summary>
public sealed class RegenCommand : CadCommand
{
    public override string Name => "REGEN";
    public override IReadOnlyList<string> Aliases => ["Re", "R", "RE"];
    public override string Description =>
        "Regenerates everything shown on screen from the drawing database.";

    public override async Task ExecuteAsync(CommandContext context)
    {
        // Regeneration needs an open document. Without one, only the message is shown and
        // RegenAsync is never called.
        if (context.Host.Document is null)
        {
            context.WriteLine("No drawing open.");
            return;
        }

        context.WriteLine("Regenerating drawing…");
        await context.Host.RegenAsync();
    }
}
