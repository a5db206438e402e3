/*
 * Adds breaklines to an object-cut terrain surface, or removes them, and rebuilds it. RunAsync
 * starts from any surface and selection already picked, lists the surface's current breaklines and
 * asks for a keyword. It then picks a surface if it still has none. The removal branch filters the
 * breakline list by name. The adding branch turns linear entities into new breaklines, skipping
 * entities whose handle is already present. Both branches build an edited copy of the definition
 * with a `with` expression and pass it to ApplyBuildAsync, so the original definition stays in
 * `before`.
 */
using Localization;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Attaches breaklines to a terrain surface, or takes them off.
/// </summary>
public sealed class SurfaceBreaklineCommand : EditorCommand
{
    public override string Name => StringTable.GetString9186();

    public override string LocalName => StringTable.GetString9187();

    public override IReadOnlyList<string> Aliases => [StringTable.GetString9188(), StringTable.GetString9189()];

    public override string Description => StringTable.GetString9190();

    public override async Task RunAsync(EditorSession s)
    {
        (TerrainSurface? surface, List<Core.Entities.Entity> selection) = TerrainBreaklines.PickSurfaceSelection(s);
        // Stops early only when nothing was picked and the document has no terrain surfaces at
        // all; otherwise a surface can still be picked later.
        if (surface == null && !TerrainSurfaces.All(s.Document).Any())
        {
            s.WriteLine(StringTable.GetString4508());
            return;
        }

        if (surface != null)
        {
            // Breaklines of the GetString9179 kind are left out of this listing.
            List<TerrainBreakline> existing = [.. surface.Definition.Breaklines.Where(d => d.Kind != StringTable.GetString9179())];
            s.WriteLine(existing.Count == 0
                ? StringTable.GetString9822() + surface.Name + StringTable.GetString15978()
                : StringTable.GetString15977() + surface.Name + StringTable.GetString2015()
                    + string.Join(StringTable.GetString208(), existing.Select(TerrainBreaklines.Label)) + StringTable.GetString165());
        }

        PromptResult kind = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = StringTable.GetString15979(),
            Keywords = KeywordList.Parse(StringTable.GetString15980(), StringTable.GetString15981()),
            Default = StringTable.GetString15982()
        });
        // Cancelling, or choosing the GetString15705 keyword, ends the command before any surface
        // is picked.
        if (kind.IsCancel || kind.IsKeyword(StringTable.GetString15705()))
            return;

        surface ??= await TerrainPick.PickAsync(s, StringTable.GetString15983());
        if (surface == null)
            return;

        TerrainDefinition before = surface.Definition;
        // Only ObjectCut surfaces accept breakline edits; any other kind ends the command without
        // changes.
        if (before.Kind != TerrainKind.ObjectCut)
        {
            s.WriteLine(StringTable.GetString15984());
            return;
        }

        if (kind.IsKeyword(StringTable.GetString15712()))
        {
            PromptResult removeName = await s.GetStringAsync(StringTable.GetString15985(), true);
            if (!removeName.IsOk)
                return;

            string target = removeName.Text.Trim();
            bool every = string.Equals(target, StringTable.GetString15986(), StringComparison.OrdinalIgnoreCase);
            // A breakline is kept only if it does not match the target. Matching every name drops
            // all breaklines. A target equal to GetString2525 drops all breaklines except those of
            // the GetString9179 kind. Any other target drops breaklines whose names match,
            // ignoring case, and never drops the GetString9179 kind.
            List<TerrainBreakline> kept = [.. before.Breaklines.Where(d => d.Kind != StringTable.GetString9179()
                ? !every && (target != StringTable.GetString2525() && !string.Equals(d.Name, target, StringComparison.OrdinalIgnoreCase))
                : !every)];

            // An unchanged count means nothing matched, so no rebuild is attempted.
            if (kept.Count == before.Breaklines.Count)
            {
                s.WriteLine(every
                    ? StringTable.GetString15989()
                    : StringTable.GetString15987() + target + StringTable.GetString15988());
                return;
            }
            await TerrainBreaklines.ApplyBuildAsync(s, surface, before with { Breaklines = kept }, StringTable.GetString15990());
            return;
        }

        // If the preselection has no linear entities, the user is asked to select again; a null
        // result means the selection was cancelled.
        List<Core.Entities.Entity> linear = [.. selection.Where(TerrainBreaklines.IsLinear)];
        if (linear.Count == 0)
        {
            s.WriteLine(StringTable.GetString15991());
            List<Core.Entities.Entity>? picked = await ObjectSelector.SelectAsync(s);
            if (picked == null)
                return;
            linear = [.. picked.Where(TerrainBreaklines.IsLinear)];
        }

        HashSet<string> existingHandles = TerrainBreaklines.Handles(before).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<TerrainBreakline> breaklines = [.. before.Breaklines];
        int attached = 0, alreadyInside = 0, stub = 0;

        foreach (Core.Entities.Entity entity in linear)
        {
            // HashSet.Add returns false for a handle already on the surface or repeated in this
            // selection, so each entity is attached at most once.
            if (!existingHandles.Add(TerrainBreaklines.Hex(entity)))
            {
                alreadyInside++;
                continue;
            }

            // The unique name is computed against the growing list, so two new breaklines never
            // share a name. Entities for which BreaklineOf returns null are counted in no total.
            TerrainBreakline? line = TerrainBreaklines.BreaklineOf(entity, TerrainBreaklines.UniqueName(breaklines.Select(d => d.Name),
                StringTable.GetString15889()), null);
            if (line != null)
            {
                breaklines.Add(line);
                // Breaklines of the GetString1049 kind count as attached; every other kind counts
                // as a stub.
                if (line.Kind == StringTable.GetString1049()) attached++;
                else stub++;
            }
        }

        if (alreadyInside > 0)
            s.WriteLine($"{alreadyInside}{StringTable.GetString15992()}");
        if (attached + stub == 0)
        {
            s.WriteLine(StringTable.GetString15993());
            return;
        }

        TerrainDefinition after = before with { Breaklines = breaklines };
        // When the rebuild reports failure, the summary is skipped.
        if (!await TerrainBreaklines.ApplyBuildAsync(s, surface, after, StringTable.GetString9492()))
            return;
        s.WriteLine($"{attached + stub}{StringTable.GetString15994()}{before.Name}{StringTable.GetString2015()}{attached}{StringTable.GetString15995()}{stub}{StringTable.GetString15996()}");
    }
}
