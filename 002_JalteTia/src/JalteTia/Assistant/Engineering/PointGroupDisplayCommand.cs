/*
 * Lists the point groups and grid-kind terrain surfaces, asks for one by exact name, then asks
 * whether to show or hide its points and applies that inside one transaction. A point group is
 * checked first, so it wins over a grid surface with the same name. A point group changes through
 * PointGroups.SetVisible. A surface gets a rewritten definition whose style differs only in
 * ShowPoints.
 */
namespace JalteTia.Assistant.Engineering;

using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Editor.Commands;

/// <summary>
/// Shows or hides one feature's point markers together with the point numbers and
/// elevations written next to them.
/// </summary>
public sealed class PointGroupDisplayCommand : EditorCommand
{
    /// <summary>Command name.</summary>
    public override string Name => "POINTGROUPDISPLAY";

    /// <summary>Localized command name.</summary>
    public override string LocalName => "POINTGROUPDISPLAY";

    /// <summary>Alternative names.</summary>
    public override IReadOnlyList<string> Aliases => ["POINTDISPLAY"];

    /// <summary>Description.</summary>
    public override string Description =>
        "Shows or hides the point markers and numbers of a feature";

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        Document document = s.Document;
        IReadOnlyList<PointGroupInfo> features = PointGroups.All(document);

        List<TerrainSurface> surfaces = [.. TerrainSurfaces.All(document)
            .Where(surface => surface.Definition.Kind == TerrainKind.Grid)];

        // The command stops only when there are no grid surfaces and no point groups at all;
        // either one alone is enough to continue.
        if (surfaces.Count == 0 && !PointGroups.Any(document))
        {
            s.WriteLine("There are no features to show the points of.");

            return;
        }

        s.WriteLine("Features: " + string.Join(", ", features.Select(PointGroups.Label))
            + (surfaces.Count > 0
                ? "  Grid surfaces: " + string.Join(", ", surfaces.Select(
                    surface => surface.Name + (surface.Definition.Style.ShowPoints ? " (shown)" : " (hidden)")))
                : string.Empty)
            + ".");

        PromptResult nameResult = await s.GetStringAsync(
            "Which one (an exact name)?", true);

        if (nameResult.IsCancel)
        {
            return;
        }

        // A blank answer or "*" selects the group named "Features".
        string name = string.IsNullOrWhiteSpace(nameResult.Text)
            || nameResult.Text.Trim() == "*"
                ? "Features"
                : nameResult.Text.Trim();

        PointGroupInfo? feature = PointGroups.Find(document, name);
        // Surfaces are searched only when no point group matched. Their names are compared without
        // regard to case.
        TerrainSurface? surface = feature is null
            ? surfaces.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
            : null;

        if (feature is null && surface is null)
        {
            s.WriteLine($"There is no feature or grid called \"{name}\".");

            return;
        }

        // The current state: for a group it is the inverse of Hidden, for a surface it is
        // ShowPoints.
        bool now = feature is not null ? !feature.Hidden : surface!.Definition.Style.ShowPoints;

        PromptResult showResult = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = "Show the points and their numbers?",
            Keywords = KeywordList.Parse("Show/Hide", "Show/Hide"),
            Default = "Show",
        });

        if (showResult.IsCancel)
        {
            return;
        }

        // If the answer is neither SHOW nor HIDE, the current state is flipped. For example, now =
        // true gives show = false.
        bool show = showResult.IsKeyword("SHOW") || (!showResult.IsKeyword("HIDE")
            && !now);

        using Transaction t = s.StartTransaction(show
            ? "Show a feature's points"
            : "Hide a feature's points");

        if (feature is not null)
        {
            int symbols = PointGroups.SetVisible(s, t, feature.Name, show);

            t.Commit();

            // A zero count from SetVisible produces the message that the change takes effect at
            // the next rebuild. Any other count reports the change as already made.
            s.WriteLine(symbols != 0
                ? $"\"{feature.Name}\" — its points are now {(show ? "shown" : "hidden")} "
                    + $"({feature.Points} point numbers)."
                : $"\"{feature.Name}\" — from the next rebuild its points will be "
                    + $"{(show ? "shown" : "hidden")}.");
        }
        else
        {
            // When the surface already has the requested state, nothing is updated and the
            // transaction is not committed, but the state is still reported.
            if (surface!.Definition.Style.ShowPoints != show)
            {
                // The nested with-expressions copy the definition and its style, changing only
                // ShowPoints.
                await TerrainSurfaces.UpdateAsync(s, t, surface.Insert,
                    surface.Definition with
                    {
                        Style = surface.Definition.Style with { ShowPoints = show },
                    }, "repoint grid");

                t.Commit();
            }

            s.WriteLine($"\"{surface.Name}\" — its points are now "
                + $"{(show ? "shown" : "hidden")}.");
        }
    }
}
