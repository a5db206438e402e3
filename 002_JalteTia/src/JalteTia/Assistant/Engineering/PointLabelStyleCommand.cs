/*
 * Sets which attributes of each point marker are shown, for every marker in model space. The user
 * picks a preset from a numbered list, either by number or by name. A marker is any insert with an
 * attribute under one of the number tags. All markers change inside one transaction: the number,
 * elevation and description attributes are shown or hidden as the style says, and numeric
 * elevations are rewritten with the style's decimals.
 */
namespace JalteTia.Assistant.Engineering;

using System.Globalization;
using JalteTia.Core.Entities;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Geo.Points;

/// <summary>
/// Sets what is written under every point marker of the drawing — number, elevation,
/// description — to one of the <see cref="PointLabelStyle.Presets"/>, and rounds the elevations
/// to the style's decimals.
/// </summary>
public sealed class PointLabelStyleCommand : EditorCommand
{
    /// <summary>The attribute tags of a point marker that hold its number.</summary>
    static readonly string[] NumberTags = [SigefCatalog.IdTag, "NUMERO"];

    public override string Name => "POINTLABELSTYLE";
    public override string LocalName => "POINTLABELSTYLE";
    public override IReadOnlyList<string> Aliases => ["POINTLABELS"];
    public override string Description => "Chooses what is written under the point markers";

    public override async Task RunAsync(EditorSession s)
    {
        var presets = PointLabelStyle.Presets;
        for (int i = 0; i < presets.Count; i++) s.WriteLine($"{i + 1}. {presets[i].Name}");
        var answer = await s.GetStringAsync("Label style (number or name)", true);
        if (answer.IsCancel) return;
        string text = answer.Text?.Trim() ?? string.Empty;
        // An empty answer takes the default style. A number from 1 to the preset count picks by
        // position, so "2" gives presets[1]. Any other text, including "0" or a number past the
        // end, is looked up as a name.
        var style = text.Length == 0 ? PointLabelStyle.Default
            : int.TryParse(text, out int n) && n >= 1 && n <= presets.Count ? presets[n - 1]
            : PointLabelStyle.Find(text);
        if (style is null)
        {
            s.WriteLine($"There is no label style called \"{text}\".");
            return;
        }

        var d = s.Document;
        // Only inserts with a number attribute count as markers, so other blocks in model space
        // are never touched.
        var marks = d.ModelSpace.Entities.OfType<Insert>()
            .Where(i => i.Attributes.Any(a => NumberTags.Contains(a.Tag))).ToList();
        if (marks.Count == 0)
        {
            s.WriteLine("There are no point markers in the drawing.");
            return;
        }

        using var tr = s.StartTransaction("Point label style");
        foreach (var mark in marks)
        {
            tr.Modify(mark, d.ModelSpace);
            foreach (var a in mark.Attributes)
            {
                // Attributes with any other tag get null here and are skipped unchanged.
                bool? visible = NumberTags.Contains(a.Tag) ? style.Number
                    : a.Tag == SigefCatalog.ElevationTag ? style.Elevation
                    : a.Tag == SigefCatalog.DescriptionTag ? style.Description
                    : null;
                if (visible is not { } v) continue;
                // Only the Invisible bit changes; every other mode flag keeps its value.
                a.Modes = v ? a.Modes & ~AttributeModes.Invisible : a.Modes | AttributeModes.Invisible;
                // Values that don't parse as numbers stay as they are. With Decimals 2, "12.3456"
                // becomes "12.35" through the F2 format.
                if (a.Tag == SigefCatalog.ElevationTag
                    && double.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
                    a.Value = z.ToString("F" + style.Decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
        }
        tr.Commit();
        s.WriteLine($"{marks.Count} point markers labelled \"{style.Name}\".");
    }
}
