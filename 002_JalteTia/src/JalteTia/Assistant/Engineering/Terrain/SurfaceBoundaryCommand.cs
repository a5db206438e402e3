/*
 * An interactive editor command that prints a terrain surface's boundary list and then, by
 * keyword, removes, reorders or adds boundaries, or sets or clears the clip polygon of a mask
 * surface. RunAsync takes the surface from the current selection, or asks for it only after an
 * option is chosen, so exit or cancel never prompts for a surface. Each change is made on a `with`
 * copy of the surface definition, which is handed to TerrainBreaklines.ApplyBuildAsync together
 * with a label. Boundaries are matched by name ignoring case, and a new boundary is refused when
 * its handle is already in the surface.
 */
namespace JalteTia.Assistant.Engineering.Terrain;

using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

/// <summary>
/// Adds, removes or re-orders the named breaklines and boundaries of a terrain surface.
/// A mask is clipped to one closed polyline instead. Select the surface first, or pick it
/// once an option is chosen.
/// </summary>
public sealed class SurfaceBoundaryCommand : EditorCommand
{
    public override string Name => StringTable.CommandName();

    public override string LocalName => StringTable.CommandLocalName();

    /// <summary>
    /// A new read-only wrapper around both aliases is built on each access.
    /// </summary>
    public override IReadOnlyList<string> Aliases => new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] { StringTable.CommandAlias(), StringTable.CommandShortAlias() });

    public override string Description => StringTable.CommandDescription();

    public override async Task RunAsync(EditorSession s)
    {
        // The other selected entities are kept so that a closed polyline selected along with the
        // surface can be used as the boundary later.
        var (target, entities) = TerrainBreaklines.PickSurfaceSelection(s);
        // The command stops here only when nothing is selected and the drawing has no surfaces at
        // all; otherwise a surface can still be picked after the option prompt.
        if (target == null && !TerrainSurfaces.All(s.Document).Any())
        {
            s.WriteLine(StringTable.NoSurfacesInDrawing());
            return;
        }

        if (target != null)
        {
            var current = target.Definition;
            // Ordinary surfaces list their boundaries numbered from 1. A mask counts as clipped
            // when Clip holds at least six values, which is three X,Y pairs in the flattened form
            // written further down.
            s.WriteLine(current.Kind != TerrainKind.SurfaceMask
                ? current.Boundaries.Count != 0
                    ? StringTable.BoundaryListPrefix() + current.Name + StringTable.BoundaryListInfix() + string.Join(StringTable.GetString208(), current.Boundaries.Select((d, i) => $"{i + 1}{StringTable.ListNumberSeparator()}{TerrainBreaklines.Label(d)}")) + StringTable.GetString165()
                    : StringTable.SurfacePrefix() + current.Name + StringTable.NoBoundariesSuffix()
                : current.Raster is { Clip.Count: >= 6 }
                    ? StringTable.MaskPrefix() + current.Name + StringTable.MaskClippedSuffix()
                    : StringTable.MaskPrefix() + current.Name + StringTable.MaskUnclippedSuffix());
        }

        var choice = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = StringTable.OptionPrompt(),
            Keywords = KeywordList.Parse(StringTable.OptionKeywords(), StringTable.OptionLocalKeywords()),
            Default = StringTable.OptionDefault()
        });
        if (choice.IsCancel || choice.IsKeyword(StringTable.ExitKeyword()))
        {
            return;
        }

        // No surface selected yet: ask for it now that the option is known.
        target ??= await TerrainPick.PickAsync(s, StringTable.SelectTargetSurfacePrompt());
        if (target == null)
        {
            return;
        }

        var doc = s.Document;
        var def = target.Definition;
        var mask = def.Kind == TerrainKind.SurfaceMask;

        if (choice.IsKeyword(StringTable.RemoveKeyword()))
        {
            if (mask)
            {
                // On a mask, removing clears its clip polygon.
                var raster = def.Raster;
                // A missing raster, or a clip of fewer than three vertices, is already treated as
                // unclipped, so there is nothing to rebuild.
                if (raster is not { Clip.Count: >= 6 })
                {
                    return;
                }
                await TerrainBreaklines.ApplyBuildAsync(s, target, def with { Raster = raster with { Clip = Array.Empty<double>() } }, StringTable.RemoveBoundaryLabel());
                return;
            }

            var name = await s.GetStringAsync(StringTable.BoundaryToRemovePrompt(), true);
            if (!name.IsOk)
            {
                return;
            }
            var removed = name.Text.Trim();
            // When the trimmed text is the all-boundaries token, the filter rejects every entry,
            // so kept is empty and the whole list goes. Otherwise every boundary with that name is
            // dropped, ignoring case, including duplicates.
            var kept = def.Boundaries.Where(d => removed != StringTable.AllBoundariesToken() && !string.Equals(d.Name, removed, StringComparison.OrdinalIgnoreCase)).ToList();
            // Equal counts mean nothing matched. A surface with no boundaries also ends here, even
            // when the all-boundaries token was entered.
            if (kept.Count == def.Boundaries.Count)
            {
                s.WriteLine(StringTable.NoBoundaryCalledPrefix() + removed + StringTable.NotInSurfaceSuffix());
                return;
            }
            await TerrainBreaklines.ApplyBuildAsync(s, target, def with { Boundaries = kept }, StringTable.RemoveBoundaryLabel());
            return;
        }

        if (choice.IsKeyword(StringTable.ReorderKeyword()))
        {
            if (def.Boundaries.Count < 2)
            {
                s.WriteLine(StringTable.NothingToReorder());
                return;
            }
            var response = await s.GetStringAsync(StringTable.BoundaryToMovePrompt(), true);
            // Only the first boundary with a matching name is moved when several share it.
            var moved = response.IsOk
                ? def.Boundaries.FirstOrDefault(d => string.Equals(d.Name, response.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                : null;
            if (moved == null)
            {
                if (response.IsOk)
                {
                    s.WriteLine(StringTable.NoBoundaryCalledPrefix() + response.Text.Trim() + StringTable.NotInSurfaceSuffix());
                }
                return;
            }
            var pos = await s.GetIntegerAsync(new IntegerPrompt
            {
                Message = $"{StringTable.NewPositionPromptPrefix()}{def.Boundaries.Count}{StringTable.NewPositionPromptSuffix()}",
                Default = 1
            });
            if (!pos.IsOk)
            {
                return;
            }
            // Reference equality removes exactly the chosen instance, even if another entry is
            // equal in value.
            var rest = def.Boundaries.Where(d => !ReferenceEquals(d, moved)).ToList();
            // The entered position is 1-based and is clamped into 0..rest.Count. For example, with
            // four boundaries rest holds three, so entering 9 gives index 8, clamped to 3, which
            // is the end of the list, and entering 0 gives -1, clamped to 0, which is the front.
            rest.Insert(Math.Clamp((int)pos.Value! - 1, 0, rest.Count), moved);
            await TerrainBreaklines.ApplyBuildAsync(s, target, def with { Boundaries = rest }, StringTable.ReorderLabel());
            return;
        }

        // Any option that is not breakline or hole, including perimeter, produces an outer
        // boundary.
        var kind = choice.IsKeyword(StringTable.BreaklineKeyword()) ? StringTable.BreaklineKind()
            : choice.IsKeyword(StringTable.HoleKeyword()) ? StringTable.HoleKind()
            : StringTable.OuterKind();

        Polyline? polyline;
        if (choice.IsKeyword(StringTable.PerimeterKeyword()))
        {
            // For the perimeter option the polyline comes from the document, not from the
            // selection.
            polyline = GeoPerimeter.Find(doc);
            if (polyline == null)
            {
                s.WriteLine(StringTable.NoPerimeterFound());
                return;
            }
        }
        else
        {
            // A closed polyline already in the selection is used before asking for one.
            polyline = entities.OfType<Polyline>().FirstOrDefault(p => p.IsClosed);
            if (polyline == null)
            {
                var picked = await ObjectSelector.PickOneAsync(s,
                    PickFilters.Of<Polyline>(StringTable.ClosedPolylineFilterName(), p => p.IsClosed, null, StringTable.NotClosedPolylineMessage()),
                    StringTable.PickBoundaryPolylinePrompt(), false);
                polyline = picked?.Item1 as Polyline;
                if (polyline == null)
                {
                    return;
                }
            }
        }

        // On a mask, only an outer boundary is accepted, and the mask's raster must be present.
        if (mask)
        {
            // A mask is clipped to its one outer boundary.
            if (kind != StringTable.OuterKind() || def.Raster is not { } raster)
            {
                s.WriteLine(StringTable.MaskNeedsOuterBoundary());
                return;
            }
            // The clip is stored as a flat list of world-coordinate values, X then Y for each
            // vertex, so a square gives eight numbers.
            var clip = polyline.GetVerticesWcs().SelectMany(v => new[] { v.X, v.Y }).ToList();
            TerrainSurfaces.Forget(target.Insert);
            if (await TerrainBreaklines.ApplyBuildAsync(s, target, def with { Raster = raster with { Clip = clip } }, StringTable.OuterBoundaryLabel()))
            {
                s.WriteLine(StringTable.SurfacePrefix() + def.Name + StringTable.MaskClipUpdatedSuffix());
            }
            return;
        }

        var baseName = choice.IsKeyword(StringTable.PerimeterKeyword()) ? StringTable.PerimeterBoundaryName()
            : kind == StringTable.BreaklineKind() ? StringTable.BreaklineBaseName()
            : kind == StringTable.HoleKind() ? StringTable.HoleBaseName()
            : StringTable.OuterBoundaryLabel();
        // A perimeter keeps its plain base name while that name is unused. Every other kind always
        // goes through UniqueName, even when the base name is still free.
        var boundaryName = !def.Boundaries.Any(d => string.Equals(d.Name, baseName, StringComparison.OrdinalIgnoreCase)) && choice.IsKeyword(StringTable.PerimeterKeyword())
            ? baseName
            : TerrainBreaklines.UniqueName(def.Boundaries.Select(d => d.Name), baseName);

        var boundary = TerrainBreaklines.BoundaryOf(polyline, boundaryName, kind);
        if (boundary == null)
        {
            s.WriteLine(StringTable.NotAValidBoundary());
            return;
        }
        // Handles are compared ignoring case against those the surface already references, so the
        // same polyline cannot be added twice.
        if (TerrainBreaklines.Handles(def).Contains(boundary.Handle, StringComparer.OrdinalIgnoreCase))
        {
            s.WriteLine(StringTable.AlreadyInSurface());
            return;
        }

        // The outer boundary goes first; everything else is appended.
        List<TerrainBoundary> boundaries = kind != StringTable.OuterKind()
            ? [.. def.Boundaries, boundary]
            : [boundary, .. def.Boundaries];
        // Nothing is reported when the build does not succeed.
        if (!await TerrainBreaklines.ApplyBuildAsync(s, target, def with { Boundaries = boundaries }, StringTable.AddBoundaryLabel()))
        {
            return;
        }
        // The confirmation wording depends on the kind: breakline, hole or outer boundary.
        s.WriteLine(kind == StringTable.BreaklineKind()
            ? $"{StringTable.BreaklineAddedPrefix()}{boundaryName}{StringTable.BreaklineAddedInfix()}{def.Name}{StringTable.GetString199()}"
            : kind == StringTable.HoleKind()
                ? $"{StringTable.HoleAddedPrefix()}{boundaryName}{StringTable.HoleAddedInfix()}{def.Name}{StringTable.GetString199()}"
                : $"{StringTable.SurfacePrefix()}{def.Name}{StringTable.OuterSetInfix()}{boundaryName}{StringTable.OuterSetSuffix()}");
    }
}
