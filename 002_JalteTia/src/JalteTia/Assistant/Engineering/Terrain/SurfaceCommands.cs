/*
 * Three editor commands for terrain surfaces. Each one starts by picking a surface through
 * TerrainPick.PickAsync and ends quietly when that returns null. SURFPROP shows the surface in a
 * dialog when the host provides one, and prints a text report otherwise. INSERTSURF adds or
 * removes one point group, or clears the edit list, on a copy of the surface definition. It then
 * rebuilds the surface inside a transaction and reports the result. SURFLOW builds the surface
 * model and prints its lowest points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// <c>SURFPROP</c> — pick a surface and open its <b>properties</b> dialog, or print its report where
/// no dialog is available.
/// </summary>
public sealed class SurfacePropertiesCommand : EditorCommand
{
    public override string Name => "SURFPROP";
    public override string LocalName => "SURFPROP";
    public override IReadOnlyList<string> Aliases => ["SURFPROPERTIES"];
    public override string Description => "Pick a surface and view its properties and statistics.";

    public override async Task RunAsync(EditorSession s)
    {
        var surface = await TerrainPick.PickAsync(s, TerrainText.PickSurface);
        if (surface == null)
            return;

        // The properties dialog when the app hosts one; the text report otherwise.
        if (TerrainForms.Available(s))
        {
            await TerrainForms.EditAsync(s, surface, null, TerrainText.PropsTitle);
            return;
        }

        // Warnings are echoed while the model is built. The report needs a model, but the closing
        // line is printed even when no model could be built.
        var model = TerrainPick.Model(s, surface, echoWarnings: true);
        if (model != null)
            TerrainPick.Report(s, surface, model);
        s.WriteLine(TerrainText.Props10);
    }
}

/// <summary>
/// <c>INSERTSURF</c> — pick a surface built from points and add or remove one of its point groups,
/// or clear its edits, then rebuild the surface from the changed definition.
/// </summary>
public sealed class SurfaceDefinitionCommand : EditorCommand
{
    public override string Name => "INSERTSURF";
    public override string LocalName => "INSERTSURF";
    public override string Description => "Bring an existing surface into the drawing, editable.";

    public override async Task RunAsync(EditorSession s)
    {
        var surface = await TerrainPick.PickAsync(s, TerrainText.PickSurface);
        if (surface == null)
            return;

        var doc = s.Document;
        var def = surface.Definition;
        // Without point data there are no groups, so the listing falls back to an empty sequence
        // rather than null.
        var available = def.Points?.Groups ?? Array.Empty<string>();
        s.WriteLine(TerrainText.InsMake + def.Name +
                    TerrainText.GroupsListed + (available.Count == 0 ? TerrainText.GroupsNone : string.Join(TerrainText.ListSep, available)) +
                    TerrainText.ListSep + def.Edits.Count + TerrainText.GroupsEnd);

        var what = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = TerrainText.InsMsg,
            Keywords = KeywordList.Parse(TerrainText.InsKeysLocal, TerrainText.InsKeys),
            Default = TerrainText.KwExit
        });
        // A cancel, the Exit keyword, or a reply that matches no keyword all end the command
        // without changing anything.
        if (what.IsCancel || what.IsKeyword(TerrainText.KwExit) || what.Keyword == null)
            return;

        if (what.IsKeyword(TerrainText.KwNone))
        {
            if (def.Edits.Count == 0)
            {
                s.WriteLine(TerrainText.InsNoEdits);
                return;
            }
            // The with-expression gives a new record, so surface.Definition keeps its edits until
            // the rebuild below uses def.
            def = def with { Edits = Array.Empty<TerrainEdit>() };
        }
        else
        {
            // Group changes only make sense for a definition that is point-based and has point
            // data.
            if (def.Kind != TerrainKind.Points || def.Points is not { } points)
            {
                s.WriteLine(TerrainText.InsNoPoints);
                return;
            }

            s.WriteLine(TerrainText.InsGroupsLine + string.Join(TerrainText.ListSep, PointGroups.All(doc).Select(PointGroups.Label)));
            var name = await s.GetStringAsync(TerrainText.InsAskGroup, allowSpaces: true);
            // A cancelled prompt leaves group null and prints nothing. A typed name that matches
            // no group in the document prints a message first.
            var group = name.IsOk ? PointGroups.Find(doc, name.Text) : null;
            if (group == null)
            {
                if (name.IsOk)
                    s.WriteLine(TerrainText.InsNoGroup + name.Text.Trim() + TerrainText.Dot);
                return;
            }

            // Group membership ignores case, so "Ground" and "GROUND" count as the same group,
            // both here and in Same.
            var held = points.Groups.Contains(group.Name, StringComparer.OrdinalIgnoreCase);
            bool Same(string g) => string.Equals(g, group.Name, StringComparison.OrdinalIgnoreCase);

            // Any keyword other than Add counts as removal here. For example, Add on a group that
            // is already held gives true == true and stops. Remove on a group that is not held
            // gives false == false and also stops.
            if (what.IsKeyword(TerrainText.KwAdd) == held)
            {
                s.WriteLine(held
                    ? TerrainText.InsAlreadyGroup + group.Name + TerrainText.InsIgnore
                    : TerrainText.InsAlreadyGroup + group.Name + TerrainText.InsNot);
                return;
            }

            // Removal drops every case-insensitive match. Adding appends the name as the document
            // spells it.
            var groups = held
                ? points.Groups.Where(g => !Same(g)).ToList()
                : [.. points.Groups, group.Name];
            // Only removal can empty the list. A definition with no point groups left is refused
            // before anything is rebuilt.
            if (groups.Count == 0)
            {
                s.WriteLine(TerrainText.InsNoneLeft);
                return;
            }

            def = def with { Points = points with { Groups = groups } };
        }

        // The transaction is disposed at the end of the method. If UpdateAsync throws, Commit is
        // never reached.
        using var t = s.StartTransaction(TerrainText.Transaction);
        var built = await TerrainSurfaces.UpdateAsync(s, t, surface.Insert, def, TerrainText.Op);
        t.Commit();
        // The report uses a new TerrainSurface built from the changed def, because surface still
        // carries the old definition.
        if (built.Model is { } model)
            TerrainPick.Report(s, new TerrainSurface(surface.Insert, def), model);
    }
}

/// <summary>
/// <c>SURFLOW</c> — pick any surface and list its lowest points.
/// </summary>
public sealed class SurfaceLowPointsCommand : EditorCommand
{
    public override string Name => "SURFLOW";
    public override string LocalName => "SURFLOW";
    public override string Description => "Pick a surface and mark its lowest points.";

    public override async Task RunAsync(EditorSession s)
    {
        var surface = await TerrainPick.PickAsync(s, TerrainText.PickSurface);
        if (surface == null)
            return;

        var model = TerrainPick.Model(s, surface);
        if (model == null)
            return;

        // At most 20 points are requested. An empty result is treated as a surface with no
        // elevations.
        var lows = model.LowestPoints(20);
        if (lows.Count == 0)
        {
            s.WriteLine(TerrainText.NothingHasElevation);
            return;
        }

        s.WriteLine(lows.Count + TerrainText.LowestMarkers);
        foreach (var low in lows)
        {
            s.WriteLine(TerrainText.LMark + TerrainPick.FormatNumber(low.X, 3) + TerrainText.XY + TerrainPick.FormatNumber(low.Y, 3) + TerrainText.Eq + TerrainPick.FormatNumber(low.Z, 3));
        }
    }
}
