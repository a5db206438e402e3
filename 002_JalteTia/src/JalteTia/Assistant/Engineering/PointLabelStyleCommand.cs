namespace JalteTia.Assistant.Engineering;

using JalteTia.Core.Entities;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

/// <summary>
/// Chooses what the survey points show under their markers — one of the label style presets —
/// and applies it to every point.
/// </summary>
public sealed class PointLabelStyleCommand : EditorCommand
{
    /// <summary>Command name.</summary>
    public override string Name => "POINTLABELSTYLE";

    /// <summary>Localized command name.</summary>
    public override string LocalName => "POINTLABELSTYLE";

    /// <summary>Description.</summary>
    public override string Description => "Chooses what the point labels show";

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        List<Insert> points = [.. PointSurvey.Points(s.Document).Select(static p => p.Insert)];
        if (points.Count == 0)
        {
            s.WriteLine("There are no survey points.");
            return;
        }

        s.WriteLine("Styles: " + string.Join(", ", PointLabelStyle.Presets.Select(static p => p.Name)) + ".");
        PromptResult answer = await s.GetStringAsync("Which style <" + PointLabelStyle.Default.Name + ">?", true);
        if (answer.IsCancel) return;
        // An empty answer takes the default style.
        PointLabelStyle? style = string.IsNullOrWhiteSpace(answer.Text) ? PointLabelStyle.Default : PointLabelStyle.Find(answer.Text);
        if (style is null)
        {
            s.WriteLine($"There is no style called \"{answer.Text!.Trim()}\".");
            return;
        }

        using Transaction tr = s.StartTransaction(Name);
        foreach (Insert point in points)
        {
            tr.Modify(point);
            style.Apply(point);
        }
        tr.Commit();
        s.WriteLine($"{points.Count} points show: {style.Name}.");
    }
}
